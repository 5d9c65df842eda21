using System;
using System.Reflection;
using HarmonyLib;

namespace DeadlockOfRain;

/// <summary>
/// Co-op test only (HookRow coop_test_auth): the two copies of the game on one PC share one Steam
/// account, so the joining copy presents another id and the host skips the Steam ticket check.
/// The methods are private and patched by name; never applied outside the co-op test.
/// </summary>
public static class CoopTestPatches
{
    public static void Apply(Harmony harmony, bool joiner)
    {
        if (joiner)
            Patch(harmony, "RoR2.Networking.NetworkManagerSystemSteam", "PlatformAuth", null, nameof(OtherId));
        else
        {
            Patch(harmony, "RoR2.SteamworksServerManager", "OnAuthDataReceivedFromClient", nameof(Skip), null);
            Patch(harmony, "RoR2.SteamworksServerManager", "OnAuthChange", nameof(Skip), null);
        }
    }

    static void Patch(Harmony harmony, string type, string method, string prefix, string postfix)
    {
        MethodInfo target = AccessTools.Method(AccessTools.TypeByName(type), method);
        if (target == null) { Log.Warn($"co-op test: {type}.{method} not found, not patched"); return; }
        harmony.Patch(target,
            prefix != null ? new HarmonyMethod(typeof(CoopTestPatches), prefix) : null,
            postfix != null ? new HarmonyMethod(typeof(CoopTestPatches), postfix) : null);
        Log.Info($"co-op test: patched {type}.{method}");
    }

    /// <summary>Host: the Steam ticket check is skipped.</summary>
    static bool Skip() => false;

    /// <summary>Joiner: the id the auth data presents is made another one than the host's (its
    /// first unsigned 64-bit field, plus one), so the two copies don't read as one player.</summary>
    static void OtherId(object __result)
    {
        if (__result == null) return;
        foreach (FieldInfo f in __result.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (f.FieldType != typeof(ulong)) continue;
            f.SetValue(__result, (ulong)f.GetValue(__result) + 1UL);
            return;
        }
    }
}
