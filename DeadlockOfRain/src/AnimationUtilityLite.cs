using UnityEngine;

namespace DeadlockOfRain;

/// <summary>
/// AnimationUtility's SetLinear without Unity's editor assembly, which cannot be loaded on a player.
/// </summary>
internal static class AnimationUtilityLite
{
    /// <summary>
    /// Sets key i's tangents to the slopes towards its neighbours, so the segments on both sides
    /// are straight lines. Keys that share a time get a flat tangent.
    /// </summary>
    public static void SetLinear(AnimationCurve curve, int i)
    {
        var keys = curve.keys;
        var k = keys[i];
        if (i > 0)
        {
            var p = keys[i - 1];
            float d = k.time - p.time;
            k.inTangent = d > 0f ? (k.value - p.value) / d : 0f;
        }
        if (i < keys.Length - 1)
        {
            var n = keys[i + 1];
            float d = n.time - k.time;
            k.outTangent = d > 0f ? (n.value - k.value) / d : 0f;
        }
        // curve.keys is a copy, so the change only reaches the curve through MoveKey.
        curve.MoveKey(i, k);
    }
}
