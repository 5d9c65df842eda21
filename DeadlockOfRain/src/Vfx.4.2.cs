using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain {
    public static partial class Vfx {
        static GameObject RatKingScrap (string moment, Vector3 at, float radius, Transform follow) {
            switch (moment) {
                case "aim": { // the target area: a gold sphere with brass sparks round its edge
                    GameObject r = Root (at, 0f);
                    GameObject area = GameObject.CreatePrimitive (PrimitiveType.Sphere);
                    Object.Destroy (area.GetComponent<Collider> ());
                    area.transform.SetParent (r.transform, false);
                    area.transform.localScale = Vector3.one * radius * 2f;
                    area.GetComponent<MeshRenderer> ().sharedMaterial = Mat ("mat_area", ratGold);
                    GameObject edge = new GameObject ("edge");
                    edge.transform.SetParent (r.transform, false);
                    edge.transform.localPosition = Vector3.up * 0.3f;
                    Particles (edge, "mat_spark", ratBrass, 50f, 0, 0.35f, 1.5f, 0.06f, radius, true, false, false, false, 0f, 0f, true);
                    // the throw arc, a brass line in world space
                    LineRenderer arc = Line (r.transform, ratBrass, 0.1f, Vector3.zero, Vector3.zero, "mat_tracer");
                    arc.name = "arc";
                    arc.useWorldSpace = true;
                    arc.widthCurve = new AnimationCurve (new Keyframe (0f, 0.3f), new Keyframe (0.15f, 1f), new Keyframe (1f, 1f));
                    return r;
                }
                case "loop": // the thrown plate: spinning, with sparks, a glow and a flickering light
                    GameObject f = Root (at, 0f, follow);
                    // the prop model when there is one
                    PropModels.Built built = PropModels.Build ("ratking_grenade_prop");
                    if (built != null) {
                        built.Root.transform.SetParent (f.transform, false);
                        built.Root.transform.localScale = Vector3.one * ModelBuilder.GlobalScale;
                        GameObject spin = new GameObject ("tumble");
                        spin.transform.SetParent (f.transform, false);
                        built.Root.transform.SetParent (spin.transform, false);
                        spin.AddComponent<Tumble> ().DegPerSec = 420f;
                    } else {
                        GameObject plate = GameObject.CreatePrimitive (PrimitiveType.Cube);
                        Object.Destroy (plate.GetComponent<Collider> ());
                        plate.transform.SetParent (f.transform, false);
                        plate.transform.localScale = Vector3.one * 0.45f;
                        plate.GetComponent<MeshRenderer> ().sharedMaterial = new Material (ModelBuilder.Template) { color = ratGrime };
                        plate.AddComponent<Tumble> ().DegPerSec = 420f;
                    }
                    Particles (f, "mat_spark", ratBrass, 40f, 0, 0.3f, 2f, 0.05f, 0f, true, false, false, false, 0f, 0f, false);
                    Particles (f, "mat_glow", new Color (1f, 0.55f, 0.2f), 12f, 0, 0.15f, 0f, 0.6f, 0f, false, false, false, false, 0f, 0f, false);
                    Light (f, new Color (1f, 0.6f, 0.25f), 4f, 1.5f, Vector3.zero).gameObject.AddComponent<Flicker> ();
                    return f;
                case "sit": { // on the ground: a growing warm light and rising sparks until it blows
                    GameObject fuse = Root (at, 1.5f, follow);
                    GrowLight grow = Light (fuse, new Color (1f, 0.45f, 0.15f), radius * 0.8f, 1f, Vector3.up * 0.5f).gameObject.AddComponent<GrowLight> ();
                    grow.To = 9f;
                    grow.Over = 0.8f;
                    Particles (fuse, "mat_spark", new Color (1f, 0.6f, 0.2f), 90f, 0, 0.35f, 4f, 0.06f, 0f, true, false, true, false, 1.5f, 0f, false);
                    Particles (fuse, "mat_glow", new Color (1f, 0.4f, 0.1f), 20f, 0, 0.2f, 0f, 1.4f, 0f, false, false, false, false, 0f, 0f, false);
                    if (follow) {
                        // set the plate it follows rattling while the fuse burns
                        Tumble t = follow.GetComponentInChildren<Tumble> ();
                        if (t) {
                            t.Rattle = true;
                        }
                    }
                    return fuse;
                }
                case "hit": // the blast
                    ScrapBlast (at, radius, false);
                    return null;
                case "end": // the bigger blast
                    ScrapBlast (at, radius, true);
                    return null;
            }
            return null;
        }
        static void ScrapBlast (Vector3 at, float radius, bool big) {
            float scale = big ? 1.6f : 1f;
            Burst (at, "mat_glow", new Color (1f, 0.6f, 0.25f), 3, 0.18f, 0f, radius * 0.7f, 0.2f, false, false, 0f);
            Burst (at, "mat_fire_puff", new Color (1f, 0.55f, 0.2f), (int) (10f * scale), 0.4f, radius * 1.2f, 1.2f * scale, 0.4f, false, true, 0f);
            Burst (at, "mat_spark", ratBrass, (int) (45f * scale), 0.9f, radius * 2.2f, 0.09f, 0.3f, false, true, 2f);
            Burst (at, "mat_smoke", ratSmoke, (int) (10f * scale), 1.6f, radius * 0.5f, 2.2f * scale, radius * 0.3f, false, true, 0f);
            Burst (at, "mat_smoke", new Color (0.55f, 0.48f, 0.38f, 0.7f), (int) (10f * scale), 1f, radius * 1.1f, 1.4f * scale, 0.5f, true, false, 0f);
            Ring (at + Vector3.up * 0.2f, ratBrass, 0.5f, radius, 0.3f, big ? 0.9f : 0.5f);
            Flash (at + Vector3.up, new Color (1f, 0.6f, 0.25f), radius * 3f, big ? 0.45f : 0.3f, big ? 9f : 6f);
            Scorch (at, radius * 0.45f, big ? 5f : 3.5f);
            Scrap (at, big ? 14 : 8, radius);
            Shake (at, radius * 4f, big ? 3.5f : 1.6f, big ? 0.55f : 0.3f);
        }
        // a dark fading disc on the floor below `at`, if there is floor there
        static void Scorch (Vector3 at, float radius, float life) {
            if (!Physics.Raycast (at + Vector3.up, Vector3.down, out RaycastHit hit, 3f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                return;
            }
            GameObject r = Root (hit.point + hit.normal * 0.03f, life, null);
            GameObject mark = GameObject.CreatePrimitive (PrimitiveType.Cylinder);
            Object.Destroy (mark.GetComponent<Collider> ());
            mark.transform.SetParent (r.transform, false);
            mark.transform.rotation = Quaternion.FromToRotation (Vector3.up, hit.normal);
            mark.transform.localScale = new Vector3 (radius * 2f, 0.005f, radius * 2f);
            MeshRenderer mr = mark.GetComponent<MeshRenderer> ();
            mr.sharedMaterial = new Material (Solid (new Color (0.06f, 0.05f, 0.04f, 0.55f)));
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mark.AddComponent<FadeMaterial> ().Life = life;
        }
        // flying bits of scrap metal with physics, cleaned up after a few seconds
        static void Scrap (Vector3 at, int count, float radius) {
            Color[] tints = { new Color (0.45f, 0.43f, 0.4f), new Color (0.6f, 0.5f, 0.3f), new Color (0.3f, 0.28f, 0.26f) };
            for (int i = 0; i < count; i++) {
                GameObject piece = GameObject.CreatePrimitive (i % 3 == 0 ? PrimitiveType.Cylinder : PrimitiveType.Cube);
                piece.layer = LayerIndex.debris.intVal;
                piece.transform.position = at + Vector3.up * 0.4f + Random.insideUnitSphere * 0.3f;
                piece.transform.rotation = Random.rotation;
                piece.transform.localScale = i % 3 == 1 ? new Vector3 (0.35f, 0.03f, 0.25f) : i % 3 == 0 ? new Vector3 (0.18f, 0.03f, 0.18f) : new Vector3 (0.07f, 0.07f, 0.2f);
                Material pieceMat = new Material (ModelBuilder.Template) { color = tints[i % tints.Length] };
                piece.GetComponent<MeshRenderer> ().sharedMaterial = pieceMat;
                Rigidbody body = piece.AddComponent<Rigidbody> ();
                body.mass = 0.2f;
                Vector3 dir = Random.onUnitSphere;
                dir.y = Mathf.Abs (dir.y) + 0.4f;
                body.velocity = dir.normalized * Random.Range (0.6f, 1.2f) * radius * 1.4f;
                body.angularVelocity = Random.insideUnitSphere * 20f;
                Object.Destroy (piece, Random.Range (2f, 3f));
                Object.Destroy (pieceMat, 3f);
            }
        }
        static GameObject RatKingRing (string moment, Vector3 at, float radius) {
            switch (moment) {
                case "loop": { // the area underfoot, with smoke round its edge
                    GameObject r = Root (at, 0f);
                    GameObject area = GameObject.CreatePrimitive (PrimitiveType.Sphere);
                    Object.Destroy (area.GetComponent<Collider> ());
                    area.transform.SetParent (r.transform, false);
                    area.transform.localScale = Vector3.one * radius * 2f;
                    area.GetComponent<MeshRenderer> ().sharedMaterial = Mat ("mat_area", new Color (0.62f, 0.5f, 0.3f));
                    GameObject edge = new GameObject ("edge");
                    edge.transform.SetParent (r.transform, false);
                    edge.transform.localPosition = Vector3.up * 0.2f;
                    Particles (edge, "mat_smoke", new Color (0.55f, 0.47f, 0.36f, 0.45f), 30f, 0, 0.8f, 0.6f, 0.7f, radius, true, false, false, false, 0f, 0f, true);
                    return r;
                }
                case "hit": // the place opening under a body
                    Burst (at, "mat_spark", ratBlood, 5, 0.25f, 3f, 0.06f, 0.2f, false, false, 1f);
                    return null;
                case "end": // a puff of smoke where the area was
                    Burst (at, "mat_smoke", new Color (0.55f, 0.47f, 0.36f, 0.6f), 16, 1f, radius * 0.8f, 1f, radius * 0.6f, true, false, 0f);
                    return null;
            }
            return null;
        }
        static GameObject RatKingBanner (string moment, Vector3 at, float radius, Transform follow) {
            switch (moment) {
                case "cast": // a gold glow and brass sparks above the caster
                    Burst (at + Vector3.up * 1.5f, "mat_glow", ratGold, 3, 0.35f, 0f, 1.4f, 0.2f, false, false, 0f);
                    Burst (at + Vector3.up * 1.5f, "mat_spark", ratBrass, 14, 0.4f, 5f, 0.07f, 0.2f, false, false, 0f);
                    return null;
                case "loop": // a gold trail with sparks, riding `follow`
                    GameObject s = Root (at, 0f, follow);
                    s.transform.localPosition = Vector3.up * 1f;
                    Trail (s, ratGold, 0.35f, 0.3f);
                    Particles (s, "mat_spark", ratBrass, 40f, 0, 0.4f, 1f, 0.06f, 0.5f, true, false, false, false, 0f, 0f, false);
                    return s;
                case "hit": // the place landing on them, so it's the compression and not the drift that reads
                    Ring (at + Vector3.up * 0.3f, ratGold, 0.5f, radius, 0.45f, 1.2f);
                    Ring (at + Vector3.up * 0.3f, ratBrass, 0.5f, radius * 0.3f, 0.3f, 0.7f);
                    Burst (at, "mat_smoke", new Color (0.55f, 0.48f, 0.38f, 0.75f), 36, 1.5f, radius * 0.9f, 2.6f, 1.5f, true, false, 0f);
                    Burst (at, "mat_spark", ratBrass, 50, 1f, 16f, 0.12f, 0.2f, false, true, 2.5f);
                    Burst (at, "mat_glow", ratGold, 4, 0.35f, 0f, radius * 0.5f, 0.2f, false, false, 0f);
                    Cracks (at, radius * 0.45f, 9); // floor caught in it, under the lingering area
                    Flash (at + Vector3.up * 2f, ratGold, radius * 2f, 0.5f, 8f);
                    Shake (at, radius * 3f, 3f, 0.6f);
                    GameObject plate = Root (at, 0.9f, null);
                    GameObject plateArea = GameObject.CreatePrimitive (PrimitiveType.Sphere);
                    Object.Destroy (plateArea.GetComponent<Collider> ());
                    plateArea.transform.SetParent (plate.transform, false);
                    plateArea.transform.localScale = Vector3.one * radius * 2f;
                    plateArea.GetComponent<MeshRenderer> ().sharedMaterial = Mat ("mat_area", ratGold);
                    return null;
                case "banner": { // the standard: a flickering gold light above, a glow and rising sparks
                    GameObject b = Root (at, 0f, follow);
                    Light (b, ratGold, 9f, 2.5f, Vector3.up * 5f).gameObject.AddComponent<Flicker> ();
                    Particles (b, "mat_glow", ratGold, 4f, 0, 1f, 0.2f, 0.8f, 0.3f, false, false, false, false, 0f, 0f, false);
                    Particles (b, "mat_spark", ratSewer, 14f, 0, 1.2f, 0.8f, 0.12f, 2.5f, true, true, false, false, 0.5f, 0f, false);
                    return b;
                }
                default:
                    return null;
            }
        }
        // jagged cracks spreading out across the floor from `at`, fading out
        static void Cracks (Vector3 at, float length, int count) {
            GameObject r = Root (at, 3f);
            for (int i = 0; i < count; i++) {
                Vector3 heading = Quaternion.Euler (0f, i * 360f / count + Random.Range (-12f, 12f), 0f) * Vector3.forward;
                List<Vector3> points = new List<Vector3> ();
                const int Points = 5;
                for (int p = 0; p <= Points; p++) { // a jagged line from the centre out, snapped to whatever the floor is there
                    Vector3 wanted = at + heading * length * Random.Range (0.6f, 1f) * p / Points + Vector3.Cross (Vector3.up, heading) * Random.Range (-0.3f, 0.3f) * (p > 0 ? 1 : 0);
                    Vector3 floor = wanted;
                    if (Physics.Raycast (wanted + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                        floor = hit.point + Vector3.up * 0.05f;
                    }
                    points.Add (floor);
                }
                GameObject crack = new GameObject ("crack");
                crack.transform.SetParent (r.transform, false);
                LineRenderer line = crack.AddComponent<LineRenderer> ();
                line.useWorldSpace = true;
                line.sharedMaterial = Solid (new Color (0.08f, 0.06f, 0.05f, 0.85f));
                line.widthCurve = new AnimationCurve (new Keyframe (0f, 0.35f), new Keyframe (1f, 0.04f)); // tapering toward the far end
                line.positionCount = points.Count;
                line.SetPositions (points.ToArray ());
                crack.AddComponent<FadeLine> ().Life = 3f;
            }
        }
        // the rat swarm around it: under his feet while it's going and from above where it lands
        static GameObject RatKingSwarm (string moment, Vector3 at) {
            switch (moment) {
                case "cast": // smoke and green sparks round his feet
                    Burst (at, "mat_smoke", new Color (0.25f, 0.22f, 0.18f, 0.7f), 14, 0.9f, 3f, 1.2f, 1f, true, false, 0f);
                    Burst (at, "mat_spark", ratSewer, 18, 0.6f, 4f, 0.08f, 0.2f, false, true, 1f);
                    return null;
                case "hit": // a small burst of blood on the one it reaches
                    Burst (at, "mat_spark", ratBlood, 3, 0.2f, 2.5f, 0.05f, 0.2f, false, false, 1f);
                    return null;
            }
            return null;
        }
        static Color A (Color c, float a) { return new Color (c.r, c.g, c.b, a); }
        #region goo cast: Earthquake
        // ---- goo material: a plain white `Sprites/Default` material, shared by every goo mesh
        static Material CelMat () {
            if (!celMat) {
                celMat = new Material (Shader.Find ("Sprites/Default")) { name = "matDlrCelGoo", color = Color.white };
            }
            return celMat;
        }
        // ---- proper droplet particles: a soft round blob with a teardrop tail (not square dust motes). A
        //      white droplet texture in a `Sprites/Default` material, tinted per puff - the splash/drool read.
        static Material DropMat () {
            const string key = "gooDrop";
            if (tinted.TryGetValue (key, out Material m) && m) {
                return m;
            }
            if (!dropTex) {
                dropTex = new Texture2D (64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "texDlrGooDrop" };
                for (int y = 0; y < 64; y++) {
                    for (int x = 0; x < 64; x++) {
                        float u = (x + 0.5f) / 64f * 2f - 1f, v = (y + 0.5f) / 64f * 2f - 1f;
                        float r = Mathf.Sqrt (u * u + v * v);
                        float alpha = Mathf.Clamp01 ((1f - r) * 18f); // round blob, hard-ish alpha falloff
                        float tail = v < -0.45f + 0.3f * u * u ? 0.6f : 1f; // teardrop: the lower half pulls in (v<0 is "below")
                        // a lit streak near the top-left, so the droplet reads as liquid, not a flat disc
                        float hi = Mathf.Sqrt ((u + 0.32f) * (u + 0.32f) + (v - 0.35f) * (v - 0.35f)) < 0.2f ? 1.6f : 1f;
                        float c = Mathf.Min (1f, tail * hi * 0.8f);
                        dropTex.SetPixel (x, y, new Color (c, c, c, alpha));
                    }
                }
                dropTex.Apply ();
            }
            Material mat = new Material (Shader.Find ("Sprites/Default")) { name = "matDlrGooDrop", mainTexture = dropTex, color = Color.white };
            tinted[key] = mat;
            return mat;
        }
        // goo droplets use the droplet texture (not light FX dust) and fall under a light up-biased gravity, so they drool off someone / arc as a flung-up spray
        static ParticleSystem Drops (GameObject parent, Color c, float rate = 0f, int count = 0, float life = 0.6f, float speed = 1f, float size = 0.2f, float shapeRadius = 0f, bool upward = false, float gravity = 1.5f) {
            ParticleSystem ps = Particles (parent, "mat_glow", c, rate, count, life, speed, size, shapeRadius, true, false, upward, false, gravity);
            ps.GetComponent<ParticleSystemRenderer> ().sharedMaterial = DropMat ();
            return ps;
        }
        static void DropBurst (Vector3 at, Color c, int count, float life, float speed, float size, float shapeRadius = 0.2f, float gravity = 1.6f) {
            Drops (Root (at, life + 0.3f), c, 0f, count, life, speed, size, shapeRadius, true, gravity);
        }
        // ---- the built-in sphere mesh, taken once from a primitive and cached ----
        static Mesh SphereMesh () {
            if (sphereMesh) {
                return sphereMesh;
            }
            GameObject src = GameObject.CreatePrimitive (PrimitiveType.Sphere);
            sphereMesh = src.GetComponent<MeshFilter> ().sharedMesh;
            Object.Destroy (src);
            return sphereMesh;
        }
        // a goo mesh parented under `parent`, given the goo material and the CelGoo.
        // This is the single shared creator - every goo prim funnels through here.
        // `size` > 0 scales the mesh's own bounds down to that width and centres it; <= 0 keeps
        // the mesh at its native size and position.
        static CelGoo Goo (Transform parent, Mesh mesh, float size, bool shell = false, float ooze = 0.05f) {
            if (!mesh) {
                mesh = SphereMesh ();
            }
            GameObject go = new GameObject ("goo");
            go.transform.SetParent (parent, false);
            Bounds b = mesh.bounds;
            float s = size <= 0f ? 1f : size / Mathf.Max (0.01f, Mathf.Max (b.size.x, Mathf.Max (b.size.y, b.size.z)));
            GameObject m = new GameObject ("mesh");
            m.transform.SetParent (go.transform, false);
            m.transform.localScale = Vector3.one * s;
            m.transform.localPosition = size <= 0f ? Vector3.zero : -b.center * s;
            MeshRenderer r = m.AddComponent<MeshRenderer> ();
            r.sharedMaterial = CelMat ();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            CelGoo cel = m.AddComponent<CelGoo> ();
            cel.Source = mesh;
            cel.Shell = shell;
            cel.Ooze = ooze;
            return cel;
        }

        public static bool GooPart (Transform bone, Mesh mesh, bool glass = false) {
            if (!bone || !mesh) {
                return false;
            }
            CelGoo cel = Goo (bone, mesh, 0f, glass, glass ? 0f : 0.012f);
            if (glass) {
                cel.Pulse = 0f;
                cel.Glass = true;
            } else {
                cel.Gel = true;
                cel.Pulse = 0.015f;
                cel.Bright = true;
            }
            return true;
        }

        // retimes a puddle's sink: held for `hold`, then shrunk away over `shrink`
        public static void SetShrink (GameObject puddle, float hold, float shrink) {
            Sink s = puddle ? puddle.GetComponent<Sink> () : null;
            if (s) {
                s.After = hold;
                s.Over = Mathf.Max (0.05f, shrink);
            }
        }
        #endregion

        #region Vfx internals: GooBall, DrapeMesh, Stain
        static CelGoo GooBall (Transform parent, float size, bool shell = false, float ooze = 0.05f) {
            return Goo (parent, SphereMesh (), size, shell, ooze);
        }

        // a sealed disc of goo, `rings` rings of `segs` segments, draped over a convex surface
        static Mesh DrapeMesh (Vector3 centre, float radius, int rings = 10, int segs = 40) {
            Vector3 Flatten (Vector3 at, out Vector3 normal) {
                // Distance is from the HULL CENTRE, not the wrist: the wrist sits under the inboard edge of the
                // plate, so a radius off it alone left a fat segment of goo hanging off that edge on every wing.
                // Clamped to a third of a radius, because past the wrist "outwards" is back over the back.
                float h = Mathf.Max (0.33f, Mathf.Sqrt (at.sqrMagnitude + radius * radius) / radius);
                normal = (at + new Vector3 (0f, radius / h, 0f)).normalized;
                return at / h;
            }
            List<Vector3> v = new List<Vector3> ();
            List<Vector3> n = new List<Vector3> ();
            List<int> t = new List<int> ();
            v.Add (Flatten (centre, out Vector3 up));
            n.Add (up);
            for (int ring = 1; ring <= rings; ring++) {
                for (int s = 0; s < segs; s++) {
                    float a = s * Mathf.PI * 2f / segs;
                    float d = radius * ring / rings;
                    v.Add (Flatten (centre + new Vector3 (Mathf.Cos (a) * d, 0f, Mathf.Sin (a) * d), out Vector3 nrm));
                    n.Add (nrm);
                }
            }
            for (int s = 0; s < segs; s++) {
                t.Add (0);
                t.Add (1 + (s + 1) % segs);
                t.Add (1 + s);
            }
            for (int ring = 1; ring < rings; ring++) {
                for (int s = 0; s < segs; s++) {
                    int a = 1 + (ring - 1) * segs + s, b = 1 + (ring - 1) * segs + (s + 1) % segs;
                    int c = a + segs, d = b + segs;
                    t.Add (a);
                    t.Add (b);
                    t.Add (c);
                    t.Add (b);
                    t.Add (d);
                    t.Add (c);
                }
            }
            Mesh mesh = new Mesh { name = "mshDlrGooDrape" };
            mesh.SetVertices (v);
            mesh.SetNormals (n);
            mesh.SetTriangles (t, 0);
            mesh.RecalculateBounds ();
            return mesh;
        }
        static void Stain (Vector3 at, Vector3 normal, float size, Transform follow = null, float life = 2f) {
            while (stains.Count >= MaxStains) {
                GameObject old = stains.Dequeue ();
                if (old) {
                    Object.Destroy (old);
                }
            }
            GameObject s = new GameObject ("DlrGooStain");
            s.transform.position = at;
            s.transform.rotation = Quaternion.FromToRotation (Vector3.up, normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.up);
            // proper flat blob: a wide, low, flattened sphere of gel lying on the surface (small upward ooze),
            // not a lifted tall ball - so secretions read as liquid puddles on the floor / a wall / overhead.
            CelGoo blob = GooBall (s.transform, size, shell: false, ooze: 0.04f);
            blob.transform.parent.localScale = new Vector3 (1f, 0.16f, 1f); // ooze wide & flat
            // carried along with `follow` when one is given
            if (follow) {
                s.transform.SetParent (follow, true);
            }
            s.AddComponent<StainFade> ().Life = life;
            stains.Enqueue (s);
        }
        #endregion

        #region Vfx internals: Dome, Globs, Splash, BigSplash
        // a sphere of area material around `parent`
        static GameObject Dome (Transform parent, float radius, Color c) {
            GameObject d = GameObject.CreatePrimitive (PrimitiveType.Sphere);
            Object.Destroy (d.GetComponent<Collider> ());
            d.transform.SetParent (parent, false);
            d.transform.localScale = Vector3.one * radius * 2f;
            d.GetComponent<MeshRenderer> ().sharedMaterial = Mat ("mat_area", c);
            return d;
        }

        // goo blobs thrown up and outwards
        static void Globs (Vector3 at, int count, float speed, float size) {
            GameObject g = Root (at, 2f);
            for (int i = 0; i < count; i++) {
                GameObject glob = new GameObject ("glob");
                glob.transform.SetParent (g.transform, false);
                GooBall (glob.transform, size * Random.Range (0.6f, 1.2f), ooze: 0.08f);
                Glob gl = glob.AddComponent<Glob> ();
                Vector3 dir = Random.onUnitSphere;
                dir.y = Mathf.Abs (dir.y) * 1.4f + 0.3f;
                gl.Velocity = dir.normalized * speed * Random.Range (0.5f, 1f);
            }
        }

        // a small goo splash: globs, droplets and a flash
        static void Splash (Vector3 at, float radius, int globs) {
            Globs (at + Vector3.up * 0.3f, Mathf.Min (globs, 14), Mathf.Clamp (radius * 1.2f, 4f, 14f), Mathf.Clamp (radius * 0.08f, 0.25f, 0.8f));
            DropBurst (at, gooBase, globs, 0.9f, radius * 1.2f, Mathf.Clamp (radius * 0.06f, 0.2f, 0.6f), radius * 0.2f, 1.6f);
            DropBurst (at, gooSheen, globs / 2, 0.7f, radius * 0.9f, 0.18f, radius * 0.2f, 1.6f);
            Flash (at + Vector3.up, gooSheen, radius * 1.5f, 0.25f, 2.5f);
        }

        static void BigSplash (Vector3 at, float radius) {
            GameObject near = Root (at, 0.6f);
            GameObject bloom = new GameObject ("bloom");
            bloom.transform.SetParent (near.transform, false);
            GooBall (bloom.transform, 1f, shell: true, ooze: 0.12f);
            Bloom b = bloom.AddComponent<Bloom> ();
            b.To = Mathf.Clamp (radius * 0.9f, 3f, 12f);
            b.Life = 0.45f;
            Globs (at + Vector3.up * 0.5f, 12, Mathf.Clamp (radius * 1.8f, 9f, 22f), Mathf.Clamp (radius * 0.11f, 0.4f, 1.1f));
            Globs (at + Vector3.up * 0.3f, 18, Mathf.Clamp (radius * 1.3f, 5f, 16f), Mathf.Clamp (radius * 0.08f, 0.25f, 0.8f));
            DropBurst (at, gooBase, 60, 1.1f, radius * 1.6f, Mathf.Clamp (radius * 0.07f, 0.25f, 0.7f), radius * 0.25f, 2f);
            DropBurst (at, gooSheen, 30, 0.8f, radius * 1.1f, 0.25f, radius * 0.2f, 1.6f);
            Ring (at + Vector3.up * 0.25f, gooRim, 0.5f, radius, 0.4f, 0.6f);
            Ring (at + Vector3.up * 0.2f, gooBase, 0.3f, radius * 0.75f, 0.55f, 1.1f);
            Flash (at + Vector3.up, gooSheen, radius * 2.2f, 0.35f, 5f);
            Stain (at, Vector3.up, Mathf.Min (radius * 0.45f, 6f), life: 4f);
        }
        #endregion
    }
}
