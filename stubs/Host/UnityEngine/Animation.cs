// Stand-in for the engine's legacy animation (Animation, AnimationState, AnimationClip): clips keep their curves,
// the component keeps a state per added clip, and Play/CrossFade/Blend/Stop set which states are enabled and their
// weights; AnimationClip.SampleAnimation sets the transforms' local values from the curves at a time. The component
// itself samples nothing (no animation system is rebuilt); time moves only when set.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8, Repeat = 2 }
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }
    public enum QueueMode { CompleteOthers = 0, PlayNow = 2 }
    public enum AnimationBlendMode { Blend, Additive }
    public enum AnimationCullingType { AlwaysAnimate, BasedOnRenderers, BasedOnClipBounds, BasedOnUserBounds }

    public sealed class AnimationClip : Object
    {
        internal readonly Dictionary<(string path, Type type, string prop), AnimationCurve> curves = new Dictionary<(string, Type, string), AnimationCurve>();
        public bool legacy { get; set; }
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }
        // The clip lasts until its last key.
        public float length => curves.Values.Where(c => c.length > 0).Select(c => c.keys[c.length - 1].time).DefaultIfEmpty(0f).Max();
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            if (curve == null) curves.Remove((relativePath, type, propertyName));
            else curves[(relativePath, type, propertyName)] = curve;
        }
        public void ClearCurves() => curves.Clear();
        // Poses `go`'s hierarchy at `time`: each Transform curve sets its part of the local position, rotation
        // (normalised) or scale of the transform at its path under `go`.
        public void SampleAnimation(GameObject go, float time)
        {
            foreach (var group in curves.Where(kv => kv.Key.type == typeof(Transform)).GroupBy(kv => kv.Key.path))
            {
                var t = string.IsNullOrEmpty(group.Key) ? go.transform : go.transform.Find(group.Key);
                if (t == null) continue;
                Vector3 p = t.localPosition, sc = t.localScale;
                var r = t.localRotation;
                bool moved = false, turned = false, scaled = false;
                foreach (var kv in group)
                {
                    float v = kv.Value.Evaluate(time);
                    switch (kv.Key.prop)
                    {
                        case "localPosition.x": p.x = v; moved = true; break;
                        case "localPosition.y": p.y = v; moved = true; break;
                        case "localPosition.z": p.z = v; moved = true; break;
                        case "localRotation.x": r.x = v; turned = true; break;
                        case "localRotation.y": r.y = v; turned = true; break;
                        case "localRotation.z": r.z = v; turned = true; break;
                        case "localRotation.w": r.w = v; turned = true; break;
                        case "localScale.x": sc.x = v; scaled = true; break;
                        case "localScale.y": sc.y = v; scaled = true; break;
                        case "localScale.z": sc.z = v; scaled = true; break;
                    }
                }
                if (moved) t.localPosition = p;
                if (turned) t.localRotation = Quaternion.Normalize(r);
                if (scaled) t.localScale = sc;
            }
        }
        public void EnsureQuaternionContinuity() { }
    }

    public sealed class AnimationState
    {
        readonly HashSet<Transform> mixing = new HashSet<Transform>();
        internal AnimationState(AnimationClip clip, string name) { this.clip = clip; this.name = name; wrapMode = clip.wrapMode; }
        public AnimationClip clip { get; }
        public string name { get; set; }
        public bool enabled { get; set; }
        public float weight { get; set; }
        public float speed { get; set; } = 1f;
        public float time { get; set; }
        public int layer { get; set; }
        public WrapMode wrapMode { get; set; }
        public AnimationBlendMode blendMode { get; set; }
        public float length => clip.length;
        public float normalizedTime { get => length > 0 ? time / length : 0f; set => time = value * length; }
        public void AddMixingTransform(Transform mix) => AddMixingTransform(mix, true);
        public void AddMixingTransform(Transform mix, bool recursive) { mixing.Add(mix); if (recursive) foreach (Transform c in mix) AddMixingTransform(c, true); }
        public void RemoveMixingTransform(Transform mix) => mixing.Remove(mix);
        public static implicit operator bool(AnimationState s) => s != null;
    }

    public sealed class Animation : Behaviour, IEnumerable
    {
        readonly List<AnimationState> states = new List<AnimationState>();
        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }
        public AnimationCullingType cullingType { get; set; }
        public AnimationState this[string name] => states.FirstOrDefault(s => s.name == name);
        public IEnumerator GetEnumerator() => states.ToList().GetEnumerator();
        public int GetClipCount() => states.Count;
        public bool isPlaying => states.Any(s => s.enabled);
        public bool IsPlaying(string name) => this[name]?.enabled == true;

        public void AddClip(AnimationClip clip, string newName)
        {
            RemoveClip(newName);
            states.Add(new AnimationState(clip, newName));
        }
        public void RemoveClip(string name) => states.RemoveAll(s => s.name == name);

        public bool Play() => clip != null && Play(states.FirstOrDefault(s => s.clip == clip)?.name ?? "");
        public bool Play(PlayMode mode) => Play();
        public bool Play(string name) => Play(name, PlayMode.StopSameLayer);
        public bool Play(string name, PlayMode mode)
        {
            var s = this[name];
            if (s == null) return false;
            foreach (var o in states) if (o != s && (mode == PlayMode.StopAll || o.layer == s.layer)) { o.enabled = false; o.weight = 0f; }
            s.enabled = true; s.weight = 1f; s.time = 0f;
            return true;
        }
        // No blending happens over time here: the target state is on at full weight, the others of its layer off.
        public void CrossFade(string name) => CrossFade(name, 0.3f, PlayMode.StopSameLayer);
        public void CrossFade(string name, float fadeLength) => CrossFade(name, fadeLength, PlayMode.StopSameLayer);
        public void CrossFade(string name, float fadeLength, PlayMode mode)
        {
            var s = this[name];
            if (s == null) return;
            bool was = s.enabled; float t = s.time;
            Play(name, mode);
            if (was) s.time = t; // a state already playing keeps its place
        }
        public void Blend(string name) => Blend(name, 1f, 0.3f);
        public void Blend(string name, float targetWeight) => Blend(name, targetWeight, 0.3f);
        public void Blend(string name, float targetWeight, float fadeLength)
        {
            var s = this[name];
            if (s == null) return;
            s.enabled = true; s.weight = targetWeight;
        }
        public AnimationState PlayQueued(string name) => PlayQueued(name, QueueMode.CompleteOthers, PlayMode.StopSameLayer);
        public AnimationState PlayQueued(string name, QueueMode queue) => PlayQueued(name, queue, PlayMode.StopSameLayer);
        public AnimationState PlayQueued(string name, QueueMode queue, PlayMode mode)
        {
            var s = this[name];
            if (s == null) return null;
            if (queue == QueueMode.PlayNow || !states.Any(o => o.enabled && (mode == PlayMode.StopAll || o.layer == s.layer))) Play(name, mode);
            return s;
        }
        public void Stop() { foreach (var s in states) { s.enabled = false; s.weight = 0f; s.time = 0f; } }
        public void Stop(string name) { var s = this[name]; if (s != null) { s.enabled = false; s.weight = 0f; s.time = 0f; } }
        public void Sample() { }
    }
}
