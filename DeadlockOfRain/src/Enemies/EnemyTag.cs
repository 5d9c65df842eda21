using RoR2;
using UnityEngine;

namespace DeadlockOfRain.Enemies;

/// <summary>Marks an enemy BODY with its sheet id and its look.</summary>
public sealed class EnemyTag : MonoBehaviour
{
    public string Id;
    public EnemyLook Look;

    /// <summary>
    /// Null for a missing or untagged body.
    /// </summary>
    public static string Of(CharacterBody b) => b ? b.GetComponent<EnemyTag>()?.Id : null;
}
