using RoR2;
using System;
using System.Linq;
using UnityEngine;

namespace DeadlockOfRain;

/// <summary>
/// Networking: the join hooks, the network mod list entry and the relay effect.
/// </summary>
public static class Net
{
    /// <summary>The relay effect's definition, set by Build.</summary>
    public static EffectDef RelayDef;

    /// <summary>The wire version in the network mod list entry.</summary>
    public const string CoopVersion = "1.5.0";

    /// <summary>Sets up the join hooks.</summary>
    public static void Init()
    {
        LorviroJoin.Init();
    }

    public static void RegisterModList()
    {
        // Entry format: id;version;comma list of the released heroes that have a body. Changing
        // the version or the hero set changes the entry.
        var entry = "lorviro.deadlockofrain;" + CoopVersion + ";" + string.Join(",",
            Survivors.Released.Where(h => Survivors.Bodies.ContainsKey(h.Id)).Select(h => h.Id));
        // The Contains check keeps repeat calls from adding the entry twice; the list is replaced
        // with a new array.
        if (!RoR2.NetworkModCompatibilityHelper.networkModList.Contains(entry))
            RoR2.NetworkModCompatibilityHelper.networkModList =
                RoR2.NetworkModCompatibilityHelper.networkModList.Concat(new[] { entry }).ToArray();
        Log.Info("Mod list entry: " + entry);
    }

    // ---------------------------------------------------------------- relay

    /// <summary>Builds the relay effect object under the holder and keeps its EffectDef.</summary>
    public static void Build(Transform holder)
    {
        var go = new GameObject("DeadlockOfRainRelay");
        go.transform.SetParent(holder, false);
        go.AddComponent<EffectComponent>();
        var av = go.AddComponent<VFXAttributes>();
        av.DoNotPool = true;
        av.vfxPriority = VFXAttributes.VFXPriority.Always;
        av.vfxIntensity = VFXAttributes.VFXIntensity.Low;
        go.AddComponent<RelayFx>();
        // The definition is made after all components are on the object.
        RelayDef = new EffectDef(go);
    }
}
