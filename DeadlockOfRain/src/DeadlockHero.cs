using UnityEngine;

namespace DeadlockOfRain;

/// <summary>Tags a spawned hero with its id.</summary>
public sealed class DeadlockHero : MonoBehaviour
{
    /// <summary>
    /// The id of the hero this object was spawned as.
    /// </summary>
    public string HeroId;
}

/// <summary>
/// Marks a class as the behaviour for the given kind.
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Class)]
public sealed class KindAttribute : System.Attribute
{
    /// <summary>
    /// The kind named in the attribute, exactly as passed.
    /// </summary>
    public readonly string Kind;

    public KindAttribute(string kind)
    {
        Kind = kind;
    }
}
