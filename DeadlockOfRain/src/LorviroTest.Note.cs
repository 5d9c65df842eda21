/*
 * Adds to LorviroTest a private Note struct holding T, What, Who and Dist.
 */
using RoR2;
using UnityEngine;

namespace DeadlockOfRain
{
  public sealed partial class LorviroTest : MonoBehaviour
  {
    struct Note { public float T; public string What, Who; public float Dist; }
  }
}
