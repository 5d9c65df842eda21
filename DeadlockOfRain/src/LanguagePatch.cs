using HarmonyLib;
using RoR2;

namespace DeadlockOfRain;

// The mod's own tokens come from its table; every other key goes on to the
// game's lookup.
[HarmonyPatch(typeof(Language), nameof(Language.GetLocalizedStringByToken))]
internal static class LanguagePatch
{
    /// <summary>
    /// Returning false skips the game's lookup and hands back __result. Null and non-"DLR_" tokens
    /// always fall through.
    /// </summary>
    static bool Prefix(string token, ref string __result)
    {
        // A mod token missing from the table falls through to the game.
        if (token != null && token.StartsWith("DLR_", System.StringComparison.Ordinal)
            && Survivors.Tokens.TryGetValue(token, out var text))
        {
            __result = text;
            return false;
        }
        return true;
    }
}
