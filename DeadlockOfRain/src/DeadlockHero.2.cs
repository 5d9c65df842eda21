using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using HarmonyLib;
using RoR2;
using UnityEngine.Networking;
using RoR2.UI;
using DeadlockOfRain.Sheets;

namespace DeadlockOfRain
{
    /// <summary>
    /// Marks a body as a Deadlock hero and says which one.
    /// </summary>
    public sealed class DeadlockHero : MonoBehaviour
    {
        public string HeroId;
    }
}
