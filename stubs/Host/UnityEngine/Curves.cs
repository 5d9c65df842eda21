// Stand-in for the engine's animation curve (UnityEngine.AnimationCurve, Keyframe): keys kept in time order,
// Evaluate interpolates between them with cubic Hermite tangents. Only the members the mod calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    public class AnimationCurve
    {
        readonly List<Keyframe> list = new List<Keyframe>();
        public AnimationCurve(params Keyframe[] keys) { foreach (var k in keys) AddKey(k); }
        public Keyframe[] keys { get => list.ToArray(); set { list.Clear(); foreach (var k in value) AddKey(k); } }
        public int length => list.Count;
        public int AddKey(Keyframe key)
        {
            int i = list.FindIndex(k => k.time > key.time);
            if (i < 0) i = list.Count;
            list.Insert(i, key);
            return i;
        }
        public int MoveKey(int index, Keyframe key) { list.RemoveAt(index); return AddKey(key); }
        public float Evaluate(float t)
        {
            if (list.Count == 0) return 0f;
            if (t <= list[0].time) return list[0].value;
            if (t >= list[^1].time) return list[^1].value;
            int i = list.FindIndex(k => k.time > t);
            Keyframe a = list[i - 1], b = list[i];
            float dt = b.time - a.time, s = (t - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * a.outTangent * dt
                 + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * b.inTangent * dt;
        }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1)
        {
            float slope = t1 != t0 ? (v1 - v0) / (t1 - t0) : 0f;
            return new AnimationCurve(new Keyframe(t0, v0, 0f, slope), new Keyframe(t1, v1, slope, 0f));
        }
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1)
            => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
    }
}
