/*
 * Sets key i's in and out tangents to the straight-line slope toward its neighbours, so the curve
 * runs linearly into and out of that key.
 */
using UnityEngine;

namespace DeadlockOfRain {
    /// <summary>Slope-alignment of one key's tangents.</summary>
    static class AnimationUtilityLite {
        public static void SetLinear(AnimationCurve curve, int i) {
            Keyframe[] keys = curve.keys;
            Keyframe k = keys[i];
            // Two keys at the same time give a flat tangent instead of dividing by zero.
            if (i > 0) { Keyframe p = keys[i - 1]; float dt = k.time - p.time; k.inTangent = dt > 0 ? (k.value - p.value) / dt : 0; }
            if (i < keys.Length - 1) { Keyframe n = keys[i + 1]; float dt = n.time - k.time; k.outTangent = dt > 0 ? (n.value - k.value) / dt : 0; }
            // The keys array is a copy, so the edited key only takes effect when written back.
            curve.MoveKey(i, k);
        }
    }
}
