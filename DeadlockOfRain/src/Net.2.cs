using System.Linq;
using RoR2;
using UnityEngine;
namespace DeadlockOfRain;

/// <summary>
/// Networking setup: join handling, this mod's entry in the network mod list, and the relay
/// effect used for cosmetic replication.
/// </summary>
public static class Net
{
    public static EffectDef RelayDef;

    public static void Init() => LorviroJoin.Init();

    /// <summary>Adds this mod and the ids of its released heroes to the network mod list, so
    /// players with a different build are told of the mismatch.</summary>
    public static void RegisterModList()
    {
        string entry = "lorviro.deadlockofrain;1.0.0;" + string.Join(",",
            Survivors.Released.Where(h => Survivors.Bodies.ContainsKey(h.Id)).Select(h => h.Id));
        if (!NetworkModCompatibilityHelper.networkModList.Contains(entry))
            NetworkModCompatibilityHelper.networkModList =
                NetworkModCompatibilityHelper.networkModList.Concat(new[] { entry });
        Log.Info("Mod list entry: " + entry);
    }

    /// <summary>The relay effect: one unpooled prefab under the holder with an EffectComponent
    /// and a RelayFx that plays the received payload on each client.</summary>
    public static void Build(Transform holder)
    {
        var go = new GameObject("DeadlockOfRainRelay");
        go.transform.SetParent(holder, false);
        go.AddComponent<EffectComponent>();
        var a = go.AddComponent<VFXAttributes>();
        a.DoNotPool = true;
        a.vfxPriority = VFXAttributes.VFXPriority.Always;
        a.vfxIntensity = VFXAttributes.VFXIntensity.Low;
        go.AddComponent<RelayFx>();
        RelayDef = new EffectDef(go);
    }
}
