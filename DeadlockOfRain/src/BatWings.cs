using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;


namespace DeadlockOfRain
{
    /// One bat of the swarm — a mesh filter, its renderer, and its flap state.
    /// Scale is carried on the transform so every bat shares the few meshes
    /// `BatFlock` bakes.
    public sealed class Bat
    {
        public GameObject Go;
        public MeshFilter Filter;
        public MeshRenderer Renderer;
        public float Phase;       // 0..1 through the cycle
        public float Rate = 1f;   // per-bat hurry
        public float Size = 1f;   // per-bat grow
        public bool Hidden, Angry;

        /// Put the bat where it is asked for, and make sure it is drawn.
        public void Pose(Vector3 at, Quaternion rot)
        {
            Show(true);
            Go.transform.SetPositionAndRotation(at, rot);
        }

        /// Off the draw list until asked — state, and the one place the renderer
        /// follows it.
        public void Show(bool on)
        {
            Hidden = !on;
            if (Renderer.enabled != on) Renderer.enabled = on;
        }
    }

    /// The pooled bats: one set of baked flap meshes and a stack of reusable bats.
    public sealed class BatFlock : MonoBehaviour
    {
        const float FlapTime = 0.28f;      // one wingbeat, at rate 1.0
        const int FramesPerFlap = 14;
        /// Metres across the wings.
        const float Wingspan = 0.42f;

        /// The prop whose poses the wings are baked from.
        const string PropId = "mina_bat_prop";

        static BatFlock instance;
        /// <summary>
        /// Reading this bakes first, because standIn is only known after Bake.
        /// </summary>
        public static bool UsingStandIn { get { Bake(); return standIn; } }
        static Mesh[] frames;
        static Material dark, angry, lit;
        /// How far the poses reach, wingtip to wingtip — the scale that puts
        /// `Wingspan` metres on a bat.
        static float meshSpan = 1f;
        /// <summary>
        /// These stay set for the whole process, even after the flock object is destroyed; a new
        /// flock reuses the same frames.
        /// </summary>
        static bool baked, standIn;
        public static int Live { get { return instance ? instance.live.Count : 0; } }

        readonly List<Bat> free = new List<Bat>(), live = new List<Bat>();

        static BatFlock Instance
        {
            get
            {
                if (instance) return instance;
                instance = new GameObject("DeadlockBatFlock").AddComponent<BatFlock>();
                return instance;
            }
        }

        /// The baked art: the prop's poses, sorted by wingtip height and
        /// cross-lerped into a fixed set of flap frames. Falls back to a
        /// self-made stand-in when the prop has no poses to read.
        static void Bake()
        {
            if (baked) return;
            baked = true;

            dark = BatMaterial("matDeadlockBat", new Color(0.16f, 0.03f, 0.05f),
                               new Color(0.70f, 0.04f, 0.10f), 1.2f);
            angry = BatMaterial("matDeadlockBatAngry", new Color(0.40f, 0.03f, 0.06f),
                                new Color(1.00f, 0.10f, 0.14f), 3.0f);
            lit = BatMaterial("matDeadlockBatLit", new Color(0.20f, 0.03f, 0.05f),
                              new Color(0.95f, 0.08f, 0.12f), 2.0f);

            var prop = DeadlockCache.PropAsset(PropId);
            var poses = new List<Vector3[]>();
            if (prop != null && prop.Positions != null && prop.Positions.Length > 0)
            {
                poses.Add(prop.Positions);
                for (int k = 0; k < 8; k++)
                {
                    var extra = DeadlockCache.PropPose(PropId, k);
                    // Indices must be contiguous: the first missing pose ends the scan, and later
                    // indices are never read.
                    if (extra == null) break;                            // contiguous set
                    // Frames lerp vertex by vertex, so a pose with a different vertex count cannot
                    // be used.
                    if (extra.Length != prop.Positions.Length) continue; // a clip we don't know
                    // Poses that match the rest pose are dropped, so the rest pose is never
                    // doubled.
                    if (Differs(extra, prop.Positions)) poses.Add(extra);
                }
            }
            if (poses.Count == 0) { BakeStandIn(); return; }
            // Descending tip height, so poses[0] has the wings highest.
            poses.Sort((a, b) => TipHeight(b).CompareTo(TipHeight(a)));

            // Fold first to last and back so the set loops.
            var scan = new List<Vector3[]>(poses);
            // Three poses p0,p1,p2 give scan p0,p1,p2,p1; the wrap from the last index back to 0
            // closes the loop at p0.
            for (int k = poses.Count - 2; k > 0; k--) scan.Add(poses[k]);
            var tris = new List<int>();
            // prop is non-null here, since poses is only filled inside the check above. All
            // submeshes merge into one index list, so one material covers the whole bat.
            foreach (var sm in prop.Submeshes) tris.AddRange(sm.Value);
            var bnd = Bounds(poses[0]);
            // Floored at 0.05 so a degenerate pose cannot blow up the scale in Take.
            meshSpan = Mathf.Max(0.05f, Mathf.Max(Bounds(prop.Positions).size.x, bnd.size.x));
            frames = new Mesh[FramesPerFlap];
            for (int k = 0; k < FramesPerFlap; k++)
            {
                float f = (float)k / FramesPerFlap;
                // The first 45% of the frames cover the first half of the scan and the rest cover
                // the second half. For k = 7: f = 0.5, u = 0.5 + 0.05/0.55*0.5 ≈ 0.545.
                float u = f < 0.45f ? (f / 0.45f) * 0.5f : 0.5f + (f - 0.45f) / 0.55f * 0.5f;
                float y = u * scan.Count;
                int i = (int)y % scan.Count, j = (i + 1) % scan.Count;
                float t = y - Mathf.Floor(y);
                var v = new Vector3[scan[i].Length];
                for (int n = 0; n < v.Length; n++)
                    v[n] = Vector3.LerpUnclamped(scan[i][n], scan[j][n], t * t * (3f - 2f * t));
                var m = new Mesh { name = "bat_" + k };
                m.vertices = v;
                m.uv = prop.Uvs;   // each pose shares the prop's UVs
                m.SetTriangles(tris, 0, true);
                m.RecalculateNormals();
                m.RecalculateBounds();
                // Drops the CPU copy of the mesh, so these frames can no longer be read or edited
                // after baking.
                m.UploadMeshData(true);
                frames[k] = m;
            }
            Log.Info($"bat flock: {poses.Count} wing poses, {FramesPerFlap} frames, " +
                     $"{prop.Positions.Length} verts, span {meshSpan:F2} m");
        }

        /// A clone of the game's template material with every keyword off, a
        /// white base, and our own colour and glow.
        static Material BatMaterial(string name, Color c, Color glow, float power)
        {
            var m = new Material(ModelBuilder.Template) { name = name };
            // Copy the keyword list first, so disabling keywords never changes the collection
            // being iterated.
            foreach (var kw in m.shaderKeywords) m.DisableKeyword(kw);
            m.mainTexture = Texture2D.whiteTexture;
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_NormalTex")) m.SetTexture("_NormalTex", null);
            if (m.HasProperty("_FresnelMask")) m.SetTexture("_FresnelMask", null);
            if (m.HasProperty("_EmTex")) m.SetTexture("_EmTex", Texture2D.whiteTexture);
            if (m.HasProperty("_EmColor")) m.SetColor("_EmColor", glow);
            if (m.HasProperty("_EmPower")) m.SetFloat("_EmPower", power);
            // 0 is CullMode.Off, so both faces of the thin wings are drawn.
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
            if (m.HasProperty("_LimbRemovalOn")) m.SetFloat("_LimbRemovalOn", 0f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.1f); // leather
            return m;
        }

        static bool Differs(Vector3[] a, Vector3[] b)
        {
            float worst = 0f;
            for (int i = 0; i < a.Length; i++) worst = Mathf.Max(worst, (a[i] - b[i]).sqrMagnitude);
            // The threshold is on squared distance: a pose counts as different once some vertex
            // moves more than 1 cm.
            return worst > 1e-4f;
        }

        static float TipHeight(Vector3[] v)
        {
            float h = float.MinValue;
            foreach (var x in v) h = Mathf.Max(h, x.y);
            return h;
        }

        static Bounds Bounds(Vector3[] v)
        {
            var b = new Bounds(v[0], Vector3.zero);
            foreach (var x in v) b.Encapsulate(x);
            return b;
        }

        /// Self-made wings, for when there is no prop to read.
        static void BakeStandIn()
        {
            standIn = true;
            meshSpan = 1f;
            frames = new Mesh[FramesPerFlap];
            for (int k = 0; k < FramesPerFlap; k++)
            {
                // One full sine period over the frames, so the last frame flows back into the
                // first; the wings swing ±55°.
                float ang = Mathf.Sin(k / (float)FramesPerFlap * Mathf.PI * 2f) * 55f;
                var up = Quaternion.AngleAxis(ang, Vector3.forward);
                var dn = Quaternion.AngleAxis(-ang, Vector3.forward);
                var v = new[]
                {
                    new Vector3(0f, 0f, 0.25f), new Vector3(0f, 0.06f, -0.15f), new Vector3(0f, -0.04f, -0.1f),
                    Vector3.zero,
                    up * new Vector3(0.5f, 0f, 0.05f), up * new Vector3(0.45f, 0f, -0.25f), Vector3.zero,
                    dn * new Vector3(-0.5f, 0f, 0.05f), dn * new Vector3(-0.45f, 0f, -0.25f),
                };
                var m = new Mesh { name = "bat_standin_" + k };
                var both = new Vector3[v.Length * 2];
                v.CopyTo(both, 0);
                v.CopyTo(both, v.Length);
                m.vertices = both;
                // Each triangle is listed in both windings, so it shows from either side whatever
                // the material culls; the reversed copy uses its own vertices so normals stay whole.
                m.triangles = new[] { 0, 1, 2, 9, 11, 10, 3, 4, 5, 12, 14, 13, 6, 7, 8, 15, 17, 16 };
                m.RecalculateNormals();
                m.RecalculateBounds();
                frames[k] = m;
            }
        }

        /// Take `n` bats. `Hidden` until the first `Pose`, so a bat is never
        /// drawn before it has been put somewhere.
        public static List<Bat> Take(int n, bool furious = false, float size = 1f, bool glowing = false)
        {
            // Bake comes before Make, which reads frames[0].
            Bake();
            var flock = Instance;
            var bats = new List<Bat>(n);
            for (int k = 0; k < n; k++)
            {
                Bat b;
                // Reuse the most recently returned bat: popping from the end costs nothing.
                if (flock.free.Count > 0) { b = flock.free[flock.free.Count - 1]; flock.free.RemoveAt(flock.free.Count - 1); }
                else b = flock.Make();
                b.Phase = Random.value;
                b.Size = size * Random.Range(0.8f, 1.15f); // a colony, not clones
                // Rate is 0.85–1.2, or 1.36–1.92 when furious.
                b.Rate = Random.Range(0.85f, 1.2f) * (furious ? 1.6f : 1f);
                b.Angry = furious;
                b.Renderer.sharedMaterial = furious ? angry : glowing ? lit : dark;
                // Scaled so the wings span `Wingspan` metres, times the bat's own size.
                b.Go.transform.localScale = Vector3.one * Wingspan / meshSpan * b.Size;
                b.Show(false);
                // Give deactivates bats, so a pooled bat has to be switched back on.
                b.Go.SetActive(true);
                flock.live.Add(b);
                bats.Add(b);
            }
            return bats;
        }

        /// Return bats for the next cast. The GameObjects survive the cast
        /// that borrowed them.
        public static void Give(IEnumerable<Bat> bats)
        {
            // With no flock there is nothing to return the bats to; their objects were children of
            // the flock.
            if (!instance) return;
            foreach (var b in bats)
            {
                // Skip null bats and ones whose GameObject has been destroyed.
                if (b == null || !b.Go) continue;
                b.Show(false);
                b.Go.SetActive(false);
                instance.live.Remove(b);
                instance.free.Add(b);
            }
        }

        Bat Make()
        {
            var go = new GameObject("DeadlockBat");
            go.transform.SetParent(transform, false);
            var b = new Bat { Go = go, Filter = go.AddComponent<MeshFilter>(), Renderer = go.AddComponent<MeshRenderer>() };
            b.Filter.sharedMesh = frames[0];
            b.Renderer.shadowCastingMode = ShadowCastingMode.Off;
            b.Renderer.receiveShadows = false;
            return b;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            foreach (var b in live)
            {
                // Hidden bats hold their phase; bats that are drawn keep flapping even when off
                // screen.
                if (b.Hidden || !b.Go) continue;
                // At rate 1, one full flap takes 0.28 s.
                b.Phase += dt * b.Rate / FlapTime;
                // Only swap meshes on bats that are actually on screen.
                if (!b.Renderer.isVisible) continue;
                // Phase 2.5 repeats to 0.5, which is frame 7 of 14. The modulo keeps the index in
                // range.
                int f = (int)(Mathf.Repeat(b.Phase, 1f) * frames.Length) % frames.Length;
                if (b.Filter.sharedMesh != frames[f]) b.Filter.sharedMesh = frames[f];
            }
        }

        /// <summary>
        /// Only the current instance clears the static, so the next Take builds a new flock.
        /// </summary>
        void OnDestroy() { if (instance == this) instance = null; }
    }


    /// One bat of the swarm: where it is, and how it flies around the ring.
    sealed class BatSlot
    {
        public Bat Bat;
        public float Angle;          // around the ring
        public float Spin;           // its own way around, signed
        public float Radius;         // its own place in the ring
        public float Height;         // above/below the slot
        public float Bob, BobSpeed, Lag;
        public Vector3 Pos, Prev;
        public Vector3 Burst;        // set while the ring is tearing apart
        public bool Out;             // gone from the ring for good
        public Transform Lunge;      // flying at this for a moment
        public float LungeUntil;
    }

    /// A cloud of bats circling a point or a body.
    ///
    /// Each bat orbits its own way — its own distance, height, lag, bob and
    /// direction — and can be sent off in one of two ways:
    ///   Burst — the ring tears apart, each bat flying on its own line, and
    ///           the swarm is destroyed after a while;
    ///   Lunge — some bats leave their station, fly at a target, and return.
    /// `Stop` is a short burst.
    public sealed class BatSwarm : MonoBehaviour
    {
        readonly List<BatSlot> slots = new List<BatSlot>();
        public Transform Follow;       // orbit this while it lives
        public Vector3 Center;         // else, or once it is gone
        public Vector3 Offset;         // which part of the body to orbit
        public float Radius = 1f;      // ring radius, metres
        public float Spread = 0.6f;    // up/down scatter of the ring, metres
        public float Turns = 0.6f;     // turns per second at spin 1
        public float Tightness = 6f;   // how hard a bat is held at its station
        public float AutoStop = -1f;   // if set, disperse at this many seconds without being asked
        float age;
        float stopAt = -1f;

        public static BatSwarm Make(int count, Vector3 at, Transform follow, float radius,
                                    bool furious = false, float size = 1f, bool circle = false)
        {
            var go = new GameObject("DlrBatSwarm");
            go.transform.position = at;
            var swarm = go.AddComponent<BatSwarm>();
            swarm.Follow = follow;
            swarm.Center = at;
            swarm.Radius = radius;
            foreach (var b in BatFlock.Take(count, furious, size))
            {
                // Each bat orbits its own way, so a stopped cloud scatters
                // instead of freezing as identical copies on one ring.
                var s = new BatSlot
                {
                    Bat = b,
                    Angle = Random.value * 360f,
                    Spin = Random.Range(0.6f, 1.4f) * (Random.value < 0.5f ? -1f : 1f),
                    // On a circle every bat keeps to the ring's rim instead of somewhere inside it.
                    Radius = circle ? 1f : Random.Range(0.35f, 1.0f),
                    Height = Random.Range(-1f, 1f),
                    Bob = Random.value * 6f,
                    BobSpeed = Random.Range(2f, 5f),
                    Lag = Random.Range(0.6f, 1.4f),
                };
                // Bats start within 30% of the radius of the centre and fly out to their stations;
                // on a circle they start on the rim at their own angle.
                s.Pos = circle ? at + Quaternion.Euler(0f, s.Angle, 0f) * Vector3.forward * radius
                               : at + Random.insideUnitSphere * radius * 0.3f;
                swarm.slots.Add(s);
            }
            return swarm;
        }

        Vector3 Here { get { return (Follow ? Follow.position : Center) + Offset; } }

        /// The ring tears apart: every bat on its own line, each its own speed,
        /// twisting a little, for `life` seconds — and then the swarm is gone.
        public void Burst(float speed, float life)
        {
            var from = Here;
            foreach (var s in slots)
            {
                var away = s.Pos - from;
                // Flattened so the scatter spreads mostly sideways rather than up and down.
                away.y *= 0.4f;
                // A bat near the centre has no usable direction, so it gets a random one.
                if (away.sqrMagnitude < 0.01f) away = Random.onUnitSphere;
                s.Burst = (away.normalized + Random.insideUnitSphere * 0.35f + Vector3.up * 0.15f)
                          .normalized * speed * Random.Range(0.7f, 1.2f);
                s.Out = true;
            }
            stopAt = age + life;
        }

        /// Scatter the swarm, unless it is already on its way out.
        public void Stop(float scatter = 6f)
        {
            // stopAt is only set by Burst, so a swarm already bursting is left alone. Calling
            // Burst directly does reset the timer.
            if (stopAt >= 0f) return;
            Burst(scatter, 0.6f);
        }

        /// Up to `bats` bats leave their station and fly at the target for
        /// roughly `time` seconds, then return. Bats already bursting or
        /// lunging are skipped.
        public void Lunge(Transform target, int bats, float time)
        {
            if (!target) return;
            int done = 0;
            foreach (var s in slots)
            {
                // Each eligible bat is skipped 40% of the time, so fewer than `bats` may go. At
                // least one eligible bat goes even when `bats` is zero or less, because the count
                // is checked after the increment.
                if (s.Out || s.Lunge != null || Random.value < 0.4f) continue;
                s.Lunge = target;
                s.LungeUntil = age + time * Random.Range(0.7f, 1.1f);
                if (++done >= bats) return;
            }
        }

        void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            // Cleared first so the automatic stop fires only once.
            if (AutoStop > 0f && age >= AutoStop) { AutoStop = -1f; Stop(); }
            var here = Here;
            foreach (var s in slots)
            {
                if (s.Bat == null || s.Bat.Go == null) continue;
                Vector3 target;
                if (s.Out)
                {
                    s.Pos += s.Burst * dt;
                    // Speed falls to 30% after 1 s. Total travel is at most speed/1.2, so a
                    // scatter of 6 covers under 5 m.
                    s.Burst *= Mathf.Exp(-1.2f * dt);           // decelerates: flies away and dies down
                    target = s.Pos;
                }
                else if (s.Lunge != null && age < s.LungeUntil)
                {
                    target = s.Lunge.position + Random.insideUnitSphere * 0.3f;
                    // Lerping by 1 - exp(-k·dt) closes the same share of the gap per second at any
                    // frame rate.
                    s.Pos = Vector3.Lerp(s.Pos, target, 1f - Mathf.Exp(-14f * dt));
                }
                else
                {
                    // An expired lunge is cleared here, which makes the bat eligible for the next
                    // Lunge.
                    s.Lunge = null;
                    s.Angle += s.Spin * Turns * 360f * dt;
                    s.Bob += s.BobSpeed * dt;
                    var dir = Quaternion.Euler(0f, s.Angle, 0f) * Vector3.forward;
                    target = here + dir * Radius * s.Radius
                             + Vector3.up * (s.Height * Spread + Mathf.Sin(s.Bob) * Spread * 0.35f);
                    // Tightness 6 with Lag 1 closes about 99.75% of the gap to the station in one
                    // second.
                    s.Pos = Vector3.Lerp(s.Pos, target, 1f - Mathf.Exp(-Tightness * s.Lag * dt));
                }
                var vel = (s.Pos - s.Prev) / Mathf.Max(dt, 0.0001f);
                // Heading comes from motion above 0.2 m/s, then from the direction to the target,
                // and otherwise the bat keeps its current facing.
                var forward = vel.sqrMagnitude > 0.04f ? vel.normalized
                    : (target - s.Pos).sqrMagnitude > 0.0001f ? (target - s.Pos).normalized
                    : s.Bat.Go.transform.forward;
                // The up vector tilts toward the side of the turn, so each bat banks in the
                // direction it circles.
                var rot = Quaternion.LookRotation(forward, Vector3.up
                    + Vector3.Cross(forward, Vector3.up) * 0.3f * Mathf.Sign(s.Spin));
                s.Bat.Pose(s.Pos, rot);
                s.Prev = s.Pos;
            }
            // Destroyed after this frame's poses; OnDestroy then returns every bat to the pool.
            if (stopAt >= 0f && age >= stopAt) Object.Destroy(gameObject);
        }

        void OnDestroy()
        {
            var bats = new List<Bat>();
            foreach (var s in slots) if (s.Bat != null) bats.Add(s.Bat);
            BatFlock.Give(bats);
            slots.Clear();
        }
    }
}
