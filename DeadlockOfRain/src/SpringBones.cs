using System.Collections.Generic;
using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain
{
    public sealed class SpringBones : MonoBehaviour
    {
        public string[] Roots;               // bone names the simulation takes over
        public float Stiffness, Damping, Gravity, Height;

        sealed class Chain
        {
            public Transform[] Bones;        // a root and, below it, the child with the most descendants at each step
            public Vector3[] Pos, Prev, Target;
            public Quaternion[] Rest, Written;
            public float[] Length;
        }
        readonly List<Chain> chains = new List<Chain>();
        readonly List<(Transform a, Transform b, float r)> capsules = new List<(Transform a, Transform b, float r)>();
        float groundY = float.NegativeInfinity, nextGround;
        Vector3 lastRoot;
        bool primed, built;
        DeadlockAnimator anim;

        const float MaxBend = 75f;

        public static SpringBones Add(GameObject model, AnimRow rows, float height)
        {
            // "none" in the first slot means no springs. Then nothing is added and the caller gets
            // null.
            if (rows.SpringRoots.Length == 0 || rows.SpringRoots[0] == "none") return null;
            SpringBones s = model.AddComponent<SpringBones>();
            s.Roots = rows.SpringRoots;
            s.Stiffness = rows.SpringStiffness;
            s.Damping = rows.SpringDamping;
            s.Gravity = rows.SpringGravity;
            s.Height = height;
            return s;
        }

        // Built on first use, not in Awake, so the rig (found by name) is in place by then.
        void Build()
        {
            built = true;
            Transform[] bones = GetComponentsInChildren<Transform>(true);
            Transform Find(string o) { foreach (Transform t in bones) if (t.name == o) return t; return null; }

            // A capsule between two body bones, its radius a share of the character's height
            void Cap(string a, string b, float share) { Transform p = Find(a), q = Find(b); if (p && q) capsules.Add((p, q, share * Height)); }

            foreach (string name in Roots ?? new string[0])
            {
                Transform root = Find(name);
                if (!root) { Log.Warn("springs: no bone " + name); continue; }
                List<Transform> line = new List<Transform> { root };
                Transform cur = root;
                while (cur.childCount > 0)
                {
                    Transform best = null; int longest = -1;
                    foreach (Transform c in cur)
                        if (System.Array.IndexOf(Roots, c.name) < 0 && c.GetComponentsInChildren<Transform>(true).Length > longest)
                        { longest = c.GetComponentsInChildren<Transform>(true).Length; best = c; }
                    if (!best) break;
                    line.Add(best);
                    cur = best;
                }
                // A root with no usable child has nothing to swing.
                if (line.Count < 2) continue;
                Chain chain = new Chain { Bones = line.ToArray() };
                int n = chain.Bones.Length;
                chain.Pos = new Vector3[n]; chain.Prev = new Vector3[n]; chain.Target = new Vector3[n]; chain.Length = new float[n];
                chain.Rest = new Quaternion[n];
                chain.Written = new Quaternion[n];
                // A zero quaternion matches no real rotation, so the first frame never swaps a
                // bone back to rest.
                for (int i = 0; i < n; i++) { chain.Rest[i] = chain.Bones[i].localRotation; chain.Written[i] = new Quaternion(0, 0, 0, 0); }
                chains.Add(chain);
            }
            // The body, as capsules the chains are pushed out of.
            Cap("pelvis", "spine_3", 0.11f);
            Cap("spine_3", "head", 0.08f);
            Cap("leg_upper_L", "leg_lower_L", 0.05f);
            Cap("leg_upper_R", "leg_lower_R", 0.05f);
            Cap("arm_upper_L", "arm_lower_L", 0.035f);
            Cap("arm_upper_R", "arm_lower_R", 0.035f);
        }

        /// <summary>The bones are rebuilt to their own pose when the character
        /// is shown from a new place (the preview, the select screen), rather
        /// than chase where they've come from at a speed.</summary>
        public void Reset() => primed = false;
        Vector3 kick;

        /// <summary>Adds a velocity that the next step applies to the chains,
        /// more strongly toward their tips.</summary>
        public void Kick(Vector3 velocity) => kick += velocity;

        // Runs the simulation itself only when there is no active animator.
        void LateUpdate()
        {
            if (!anim) anim = GetComponent<DeadlockAnimator>();
            if (!anim || !anim.isActiveAndEnabled) Step(Time.deltaTime);
        }

        /// <summary>One frame of simulation. LateUpdate runs it when there is
        /// no active animator.</summary>
        public void Step(float dt)
        {
            if (!built) Build();
            if (dt <= 0f || chains.Count == 0) return;
            // A long frame is stepped as 1/30 s. A 0.1 s hitch moves the hair as one 1/30 s step
            // would.
            dt = Mathf.Min(dt, 1f / 30f);
            Vector3 root = transform.position;
            // Compared squared: a jump of more than 5 units, such as a teleport, re-poses the
            // chains instead of whipping them.
            if (primed && (root - lastRoot).sqrMagnitude > 5f * 5f) primed = false;  // moved far: reset
            lastRoot = root;
            if (Time.time >= nextGround)
            {
                nextGround = Time.time + 0.2f;
                // Casts from 1.5 above the root for 4, so ground up to 2.5 below is found. A miss
                // leaves negative infinity, and the floor clamp then never applies.
                groundY = Physics.Raycast(root + Vector3.up * 1.5f, Vector3.down, out RaycastHit g, 4f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    ? g.point.y : float.NegativeInfinity;
            }
            float oneMinusDamp = 1f - Damping;
            // Stiffness 0.2 pulls 0.2 of the way at 60 fps and 1 - 0.8² = 0.36 at 30 fps, the same
            // as two 60 fps frames.
            float kTarget = 1f - Mathf.Pow(1f - Mathf.Clamp01(Stiffness), dt * 60f);  // per frame, whatever the frame rate
            Vector3 gravStep = Vector3.down * Gravity * dt * dt;

            foreach (Chain ch in chains)
            {
                int n = ch.Bones.Length;
                // A bone still at the rotation written last frame goes back to its rest
                // rotation; a rotation set elsewhere since then is kept.
                for (int k = 0; k < n; k++)
                {
                    Transform b = ch.Bones[k];
                    if (!b) return;   // a destroyed bone: stop
                    // Undoing only our own rotation lets animation written this frame through.
                    if (b.localRotation == ch.Written[k]) b.localRotation = ch.Rest[k];
                }
                for (int k = 0; k < n; k++) ch.Target[k] = ch.Bones[k].position;
                for (int k = 1; k < n; k++) ch.Length[k] = Vector3.Distance(ch.Target[k], ch.Target[k - 1]);

                if (!primed)
                {
                    for (int k = 0; k < n; k++) { ch.Pos[k] = ch.Target[k]; ch.Prev[k] = ch.Target[k]; }
                }
                else
                {
                    ch.Pos[0] = ch.Target[0];
                    for (int k = 1; k < n; k++)
                    {
                        Vector3 p = ch.Pos[k];
                        float t = (float)k / (n - 1);
                        // The kick scales with t, so the tip gets it all and bones near the root
                        // little.
                        Vector3 vel = (p - ch.Prev[k]) * oneMinusDamp + kick * dt * t;
                        ch.Prev[k] = p;
                        p += vel + gravStep;
                        // The tip swings; the root tracks, so the hair follows the body
                        p += (ch.Target[k] - p) * kTarget * Mathf.Lerp(1.8f, 0.45f, t);

                        // Keep the bone `Length[k]` from the simulated parent, bent at most
                        // MaxBend from its posed direction, outside the body and above the ground.
                        Vector3 par = ch.Pos[k - 1];
                        Vector3 dir = p - par, ru = ch.Target[k] - ch.Target[k - 1];
                        // A bone that has collapsed onto its parent takes the posed direction.
                        if (dir.sqrMagnitude < 1e-8f) dir = ru;
                        if (ru.sqrMagnitude > 1e-8f && Vector3.Angle(dir, ru) > MaxBend) dir = Vector3.RotateTowards(ru, dir, MaxBend * Mathf.Deg2Rad, 0f);
                        p = par + dir.normalized * ch.Length[k];
                        // The first simulated bone is never pushed out.
                        if (k >= 2) foreach (var c in capsules) p = PushOut(p, c.a.position, c.b.position, c.r);
                        // Kept 0.04 above the ground found by the last cast.
                        if (p.y < groundY + 0.04f) p.y = groundY + 0.04f;
                        ch.Pos[k] = p;
                    }
                    // Each bone is turned so its child points where the simulation put it, parent
                    // before child.
                    for (int k = 0; k < n - 1; k++)
                    {
                        Transform b = ch.Bones[k];
                        Vector3 from = ch.Bones[k + 1].position - b.position, to = ch.Pos[k + 1] - ch.Pos[k];
                        if (from.sqrMagnitude > 1e-8f && to.sqrMagnitude > 1e-8f)
                            b.rotation = Quaternion.FromToRotation(from, to) * b.rotation;
                    }
                    // Remember what was written, so next frame can tell it from a change made elsewhere
                    for (int k = 0; k < n; k++) ch.Written[k] = ch.Bones[k].localRotation;
                }
            }
            // A kick given while unprimed is kept for the first real step.
            if (primed) kick = Vector3.zero;
            primed = true;
        }

        // Out of a capsule (a segment swept by a radius)
        static Vector3 PushOut(Vector3 p, Vector3 a, Vector3 b, float r)
        {
            Vector3 ab = b - a;
            // The nearest point is clamped to the segment, so capsule ends are round. A segment of
            // zero length acts as a sphere around a.
            float t = ab.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            Vector3 near = a + ab * t, d = p - near;
            float dist = d.magnitude;
            // Only points inside are moved, out to the surface. A point almost on the axis has no
            // direction and is left where it is.
            return dist < r && dist >= 1e-5f ? near + d / dist * r : p;
        }
    }
}
