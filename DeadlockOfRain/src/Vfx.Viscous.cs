using System;
using System.Collections.Generic;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using Rnd = UnityEngine.Random;

namespace DeadlockOfRain;

/// <summary>
/// The Victor's wire and reanimation, and Vasa's viscous goo.
/// </summary>
public static partial class Vfx
{
    private static GameObject VictorWire(string moment, Vector3 at, Transform follow)
    {
        // Only the loop moment builds anything. Every other moment returns null.
        if (moment != "loop")
        {
            return null;
        }
        var root = Root(at, 0f, follow);
        var crackle = root.AddComponent<Crackle>();
        crackle.Color = victorArc;
        crackle.Radius = 0.35f;
        crackle.Count = 1;
        Particles(root, "mat_spark", victorArc, 12f, 0, 0.2f, 2f, 0.03f, 0.15f, true, false, false, false, 0f, 2f);
        Light(root, victorViolet, 2f, 1.2f).gameObject.AddComponent<Flicker>();
        return root;
    }

    private static GameObject VictorReanimation(string moment, Vector3 at, float radius, Transform follow)
    {
        switch (moment)
        {
            case "cast":
            {//the channel before the wave
                var root = Root(at, 3.3f, follow);
                var crackle = root.AddComponent<Crackle>();
                crackle.Color = victorBolt;
                crackle.Radius = 1.6f;
                crackle.Count = 2;
                Particles(root, "mat_spark", victorBolt, 40f, 0, 0.3f, 3f, 0.05f, 1f, true, false, false, false, 0f, 2f);
                var grow = Light(root, victorBolt, 8f, 1f).gameObject.AddComponent<GrowLight>();
                grow.To = 8f;
                grow.Over = 3f;
                return null;
            }
            case "hit":
            {//the wave coming down over the blast: bolt, flash, shockwave, then the camera shake
                // Both bolts drop from 40 units straight up. The second one's top is jittered
                // within 3 units so the two don't overlap.
                Vector3 high = at + Vector3.up * 40f;
                Bolt(high, at, Color.white, 1.4f, 0.4f, 18, 2f);
                Bolt(high + Rnd.insideUnitSphere * 3f, at, victorBolt, 0.7f, 0.35f, 16, 2.5f);
                Flash(at, Color.white, radius, 0.5f, 8f);
                Burst(at, "mat_glow", victorBolt, 4, 0.5f, 0f, 6f, 0.2f, false);
                Burst(at, "mat_spark", victorBolt, 60, 0.8f, 30f, 0.12f, 1f);
                Ring(at, victorBolt, 1f, radius, 0.7f, 0.8f);
                Ring(at, victorArc, 1f, radius, 0.7f, 0.6f, true);
                for (int i = 0; i < 10; i++)
                {
                    // Ten bolts fan out from the blast, each reaching 40% to 100% of the radius.
                    Bolt(at, at + Rnd.onUnitSphere * radius * Rnd.Range(0.4f, 1f), victorBolt, 0.3f, 0.3f, 10, 1.5f);
                }
                // The shake reaches half again as far as the blast.
                Shake(at, radius * 1.5f, 3f, 0.6f);
                return null;
            }
            case "loop":
            {//the ball of reanimating ghosts, crackling until the wave lands
                var root = Root(at, 0f, follow);
                var crackle = root.AddComponent<Crackle>();
                crackle.Color = victorBolt;
                crackle.Radius = 1.2f;
                crackle.Count = 1;
                Particles(root, "mat_glow", victorBolt, 8f, 0, 0.4f, 0.5f, 0.3f, 0.8f);
                Light(root, victorBolt, 5f, 1.2f).gameObject.AddComponent<Flicker>();
                return root;
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Returns a copy of the colour with only its alpha replaced.
    /// </summary>
    private static Color WithAlpha(Color c, float a)
    {
        return new Color(c.r, c.g, c.b, a);
    }

    private static Material CelMat()
    {
        // Built once and shared by every goo blob. It is rebuilt only if destroyed.
        if (!celMat)
        {
            celMat = new Material(SpriteShader()) { name = "matDlrCelGoo", color = Color.white };
        }
        return celMat;
    }

    // The droplet material: a round blob, shaded on its underside, with a catchlight near the top.
    private static Material DropMat()
    {
        const string key = "gooDrop";
        // A cached entry is reused only while it still exists; a destroyed material tests false
        // here and is rebuilt below.
        if (tinted.TryGetValue(key, out var existing) && existing)
        {
            return existing;
        }
        const int W = 64, H = 64;
        // The texture is built once and shared. A rebuilt material points at the existing texture
        // rather than painting a new one.
        if (!dropTex)
        {
            dropTex = new Texture2D(W, H, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                name = "texDlrGooDrop"
            };
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    // Samples pixel centres and maps them into -1..1. For example, x = 0 gives
                    // -0.984 and x = 63 gives 0.984, so the disc is symmetric.
                    float u = ((x + 0.5f) / W) * 2f - 1f;
                    float v = ((y + 0.5f) / H) * 2f - 1f;
                    float rad = Mathf.Sqrt(u * u + v * v);
                    // Opaque out to rad ≈ 0.944 (1 - 1/18), then fading to clear at rad 1. On 64
                    // pixels that edge is about 1.8 pixels wide, which softens the disc without
                    // blurring it.
                    float coverage = Mathf.Clamp01((1f - rad) * 18f);
                    // the shaded underside below the body
                    float body = v < -0.45f + 0.3f * u * u ? 0.6f : 1f;
                    // the bright catchlight up and to the side
                    float sheen = Mathf.Sqrt((u + 0.32f) * (u + 0.32f) + (v - 0.35f) * (v - 0.35f)) < 0.2f ? 1.6f : 1f;
                    // Worked values: plain body 0.8, catchlight min(1, 1.28) = 1, shaded underside
                    // 0.48, shaded with catchlight 0.768.
                    float light = Mathf.Min(1f, body * sheen * 0.8f);
                    dropTex.SetPixel(x, y, new Color(light, light, light, coverage));
                }
            }
            dropTex.Apply();
        }
        var mat = new Material(SpriteShader())
        {
            name = "matDlrGooDrop",
            mainTexture = dropTex,
            color = Color.white
        };
        // Overwrites any stale entry for the key.
        tinted[key] = mat;
        return mat;
    }

    // Droplets flung out of the goo, drawn with the droplet material.
    private static ParticleSystem Drops(GameObject parent, Color c, float rate = 0f, int count = 0,
        float life = 0.6f, float speed = 1f, float size = 0.2f, float shapeRadius = 0f,
        bool upward = false, float gravity = 1.5f)
    {
        var drops = Particles(parent, "mat_glow", c, rate, count, life, speed, size, shapeRadius, true, false, upward, false, gravity, 0f);
        // Particles is handed "mat_glow", and that material is replaced here, so every droplet
        // draws with the droplet texture.
        drops.GetComponent<ParticleSystemRenderer>().sharedMaterial = DropMat();
        return drops;
    }

    // A one-shot burst of droplets, for the hits and the pours.
    private static void DropBurst(Vector3 at, Color c, int count, float life, float speed, float size,
        float shapeRadius = 0.2f, float gravity = 1.6f)
    {
        Drops(Root(at, life + 0.3f, null), c, 0f, count,
            life, speed, size, shapeRadius, true, gravity);
    }

    // The sphere mesh, borrowed once from a throwaway primitive.
    private static Mesh SphereMesh()
    {
        if (sphereMesh)
        {
            return sphereMesh;
        }
        // The primitive's mesh is a built-in asset, so it outlives the throwaway object it is
        // taken from.
        var temp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        sphereMesh = temp.GetComponent<MeshFilter>().sharedMesh;
        UnityEngine.Object.Destroy(temp);
        return sphereMesh;
    }

    /// <summary>
    /// A cel-lit goo blob that wobbles on its own: a mesh child for the squash and a scale
    /// parent for the size, so the melt shrinks cleanly.
    /// </summary>
    private static CelGoo Goo(Transform parent, Mesh mesh, float size,
        bool shell = false, float ooze = 0.05f)
    {
        if (!mesh)
        {
            mesh = SphereMesh();
        }
        var scaler = new GameObject("goo");
        scaler.transform.SetParent(parent, false);
        var bounds = mesh.bounds;
        // A size of zero or less keeps the mesh at its own scale and position, as body pieces on
        // bones and the drape need. Otherwise the largest extent is fitted to size. For example, a
        // mesh 2 units tall at size 1 gets scale 0.5. The 0.01 floor keeps a flat mesh from
        // dividing by zero.
        float scale = size <= 0f
            ? 1f
            : size / Mathf.Max(0.01f, Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)));
        var child = new GameObject("mesh");
        child.transform.SetParent(scaler.transform, false);
        child.transform.localScale = Vector3.one * scale;
        // Recentres the fitted mesh on the scaler's pivot. For example, bounds centred at (0, 1,
        // 0) with scale 0.5 shift by (0, -0.5, 0).
        child.transform.localPosition = size <= 0f ? Vector3.zero : -bounds.center * scale;
        var rend = child.AddComponent<MeshRenderer>();
        rend.sharedMaterial = CelMat();
        rend.shadowCastingMode = ShadowCastingMode.Off;
        rend.receiveShadows = false;
        var blob = child.AddComponent<CelGoo>();
        blob.Source = mesh;
        blob.Shell = shell;
        blob.Ooze = ooze;
        return blob;
    }

    // A cel-lit goo blob made from a body piece on a bone, so it wobbles and ripples on its
    // own, bright, or glass, which holds still. Returns false for a missing bone or mesh so
    // the caller can fall back.
    public static bool GooPart(Transform bone, Mesh mesh, bool glass = false)
    {
        if (!bone || !mesh)
        {
            return false;
        }
        // Glass gets no ooze and no pulse, so it holds its shape exactly.
        var blob = Goo(bone, mesh, 0f, glass, glass ? 0f : 0.012f);
        if (glass)
        {
            blob.Pulse = 0f; //transparency is the point, don't blow it up
            blob.Glass = true;
        }
        else
        {
            blob.Gel = true;
            blob.Pulse = 0.015f;
            blob.Bright = true;
        }
        return true;
    }

    // Retimes a puddle's sink: it stands for the hold, then shrinks over the given time.
    public static void SetShrink(GameObject puddle, float hold, float shrink)
    {
        // The bool conversion also treats a destroyed puddle or Sink as absent, so this does
        // nothing then.
        var sink = (bool)puddle ? puddle.GetComponent<Sink>() : null;
        if ((bool)sink)
        {
            sink.After = hold;
            // The shrink is never shorter than 0.05, even when 0 is asked for.
            sink.Over = Mathf.Max(0.05f, shrink);
        }
    }

    private static CelGoo GooBall(Transform parent, float size, bool shell = false, float ooze = 0.05f)
    {
        return Goo(parent, SphereMesh(), size, shell, ooze);
    }

    private static Mesh DrapeMesh(Vector3 centre, float radius, int rings = 10, int segs = 40)
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        var tris = new List<int>();
        // Vertex layout: index 0 is the centre, and ring r (1..rings), segment s sits at 1 + (r -
        // 1) * segs + s. The defaults give 401 vertices and 40 + 9 * 40 * 2 = 760 triangles. With
        // the default 16-bit index format, rings * segs + 1 must stay under 65536.
        verts.Add(GroundAt(centre, out var n, centre, radius));
        normals.Add(n);
        for (int r = 1; r <= rings; r++)
        {
            for (int s = 0; s < segs; s++)
            {
                float ang = s * Mathf.PI * 2f / segs;
                float rr = radius * r / rings;
                verts.Add(GroundAt(centre + new Vector3(
                    Mathf.Cos(ang) * rr, 0f, Mathf.Sin(ang) * rr), out n, centre, radius));
                normals.Add(n);
            }
        }
        for (int s = 0; s < segs; s++)
        {
            // Seen from above, the angle runs from +x toward +z, so (centre, next, this) winds
            // clockwise and the sheet faces up in Unity.
            tris.Add(0);
            tris.Add(1 + ((s + 1) % segs));
            tris.Add(1 + s);
        }
        for (int r = 1; r < rings; r++)
        {
            for (int s = 0; s < segs; s++)
            {
                int a = 1 + ((r - 1) * segs) + s;
                int b = 1 + ((r - 1) * segs) + ((s + 1) % segs);
                int c = a + segs;
                int d = b + segs;
                // Each ring quad is split into two triangles. They use the same clockwise order as
                // the centre fan, so the whole sheet faces one way.
                tris.Add(a);
                tris.Add(b);
                tris.Add(c);
                tris.Add(b);
                tris.Add(d);
                tris.Add(c);
            }
        }
        var mesh = new Mesh { name = "mshDlrGooDrape" };
        mesh.SetVertices(verts);
        mesh.SetNormals(normals);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    // One glob puddle on the ground, flattened and melting away. MaxStains caps how
    // many linger at once; the oldest goes first.
    private static void Stain(Vector3 at, Vector3 normal, float size, Transform follow = null, float life = 2f)
    {
        // Eviction happens before adding, so at most MaxStains stay queued. Entries that have
        // already gone test false and are only dequeued.
        while (stains.Count >= MaxStains)
        {
            var old = stains.Dequeue();
            if ((bool)old)
            {
                UnityEngine.Object.Destroy(old);
            }
        }
        var stain = new GameObject("DlrGooStain");
        stain.transform.position = at;
        stain.transform.rotation = Quaternion.FromToRotation(Vector3.up,
            normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.up);
        var blob = GooBall(stain.transform, size, false, 0.04f);
        // Flattens the scale parent, not the mesh child, so the blob's own fitted scale and wobble
        // stay intact.
        blob.transform.parent.localScale = new Vector3(1f, 0.16f, 1f);
        if ((bool)follow)
        {
            // Parented only after being placed, and with world position kept, so the stain stays
            // where it landed.
            stain.transform.SetParent(follow, true);
        }
        stain.AddComponent<StainFade>().Life = life;
        stains.Enqueue(stain);
    }

    private static GameObject Dome(Transform parent, float radius, Color c)
    {
        var dome = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // The primitive's collider is removed so the dome is purely visual. Unity destroys it at
        // the end of the frame.
        UnityEngine.Object.Destroy(dome.GetComponent<Collider>());
        dome.transform.SetParent(parent, false);
        // The primitive sphere is 1 unit across, so the radius is doubled.
        dome.transform.localScale = Vector3.one * radius * 2f;
        dome.GetComponent<MeshRenderer>().sharedMaterial = Mat("mat_area", c);
        return dome;
    }

    private static void Globs(Vector3 at, int count, float speed, float size)
    {
        var root = Root(at, 2f, null);
        for (int i = 0; i < count; i++)
        {
            var glob = new GameObject("glob");
            glob.transform.SetParent(root.transform, false);
            GooBall(glob.transform, size * Rnd.Range(0.6f, 1.2f), false, 0.08f);
            var drift = glob.AddComponent<Glob>();
            var dir = Rnd.onUnitSphere;
            // Forces every glob upward: y ends up between 0.3 and 1.7 before normalising. A flat
            // direction (1, 0, 0) becomes (1, 0.3, 0), about 17° up.
            dir.y = Mathf.Abs(dir.y) * 1.4f + 0.3f;
            drift.Velocity = dir.normalized * speed * Rnd.Range(0.5f, 1f);
        }
    }

    // One viscous burst: the flash and ring on the ground under it, the bright ball of gas
    // rising out of the centre, and the steam, starburst and spores drifting off the top.
    private static void GooBurstLayers(Vector3 at, float radius, bool big)
    {
        // Keeps the gas and flare a readable size on tiny or huge hits. For example, radius 20 is
        // held to 8, so the big gas grows from 3.2 to 12.
        float holdRadius = Mathf.Clamp(radius, 1.5f, 8f);
        // the gas, lit by its hot colour rather than a white bloom
        QuadAt(at + Vector3.up * 0.6f, Glow("fx_glow",
                new(gooFlash.r, gooFlash.g, gooFlash.b, 0.75f)), holdRadius * 0.4f,
            holdRadius * (big ? 1.5f : 1.1f), 0.2f, Face.Camera, 0f, 0f, 0.2f);
        // the flare: a centre-out burst on the big one
        if (big)
        {
            QuadAt(at + Vector3.up * 0.6f, Glow("fx_flare", Hex("6DDA14", 0.8f)),
                holdRadius * 0.3f, holdRadius * 1.1f, 0.18f, Face.Camera, 0f, 0f, 0.2f);
        }
        // the ring on the ground, then a burst ring on the big one
        QuadAt(Ground(at, 0.08f), Glow("fx_ring", gooShock), 0.6f, radius * 2f,
            big ? 0.4f : 0.3f, Face.Ground, 0f, 0.04f, 0.3f);
        if (big)
        {
            QuadAt(Ground(at, 0.08f), Glow("fx_ring_burst", new(gooBit.r, gooBit.g, gooBit.b, 0.7f)),
                0.5f, radius * 1.3f, 0.3f, Face.Ground, 0f, 0.04f, 0.3f, Rnd.Range(0f, 360f));
        }
        Puff(at + Vector3.up * 0.3f, new()
        {
            Mat = Glow("fx_fleks", gooBit),
            Count = big ? 26 : 14,
            LifeMin = 0.5f,
            LifeMax = big ? 1.6f : 1.1f,
            SpeedMin = 3f,
            SpeedMax = Mathf.Clamp(radius * 1.4f, 5f, 15f),
            SizeMin = 0.08f,
            SizeMax = 0.2f,
            A = gooBit,
            B = gooBitDeep,
            Shape = Shape.Up,
            Angle = 65f,
            Radius = radius * 0.15f,
            Gravity = 1.4f,
            Drag = 0.6f,
            TilesX = 8,
            TilesY = 8,
            SpinMin = -6f,
            SpinMax = 6f,
            Max = big ? 28 : 16
        });
        if (big && Rich)
        {
            //the hanging steam, a gentle rising puff
            Puff(at + Vector3.up * 0.4f, new()
            {
                Mat = Soft("fx_dust", Color.white),
                Count = 7,
                LifeMin = 1f,
                LifeMax = 2.2f,
                SpeedMin = 0.5f,
                SpeedMax = 2f,
                SizeMin = radius * 0.3f,
                SizeMax = radius * 0.5f,
                A = gooSteam,
                B = new(0.09f, 0.72f, 0.05f, 0f),
                Shape = Shape.Disc,
                Radius = radius * 0.4f,
                Size0 = 0.6f,
                Size1 = 1.5f,
                FadeIn = 0.2f,
                FadeOutFrom = 0.4f,
                Velocity = Vector3.up * 0.9f,
                SpinMin = -0.3f,
                SpinMax = 0.3f,
                Max = 8
            });
        }
    }

    // The splash that goes with that burst on the hits: globs flung off the impact,
    // droplets and spray off the falling goo, and the gas and ground of the burst.
    private static void Splash(Vector3 at, float radius, int globs)
    {
        // At most 14 glob objects are built, but the droplet bursts still use the full count.
        Globs(at + Vector3.up * 0.3f, Mathf.Min(globs, 14),
            Mathf.Clamp(radius * 1.2f, 4f, 14f),
            Mathf.Clamp(radius * 0.08f, 0.25f, 0.8f));
        DropBurst(at, gooBase, globs, 0.9f, radius * 1.2f,
            Mathf.Clamp(radius * 0.06f, 0.2f, 0.6f), radius * 0.2f);
        // Integer division: an odd count rounds down, and a count of 1 gives no sheen droplets.
        DropBurst(at, gooSheen, globs / 2, 0.7f, radius * 0.9f, 0.18f, radius * 0.2f);
        GooBurstLayers(at, radius, false);
        Glint(at + Vector3.up, gooSheen, radius * 1.5f, 0.25f, 2.5f);
    }

    // The full viscous hit: a ball of goo that balloons out, a burst of the billboard
    // flipbooks, and globs flying off in every direction.
    private static void BigSplash(Vector3 at, float radius)
    {
        var root = Root(at, 0.6f, null);
        var bloom = new GameObject("bloom");
        bloom.transform.SetParent(root.transform, false);
        GooBall(bloom.transform, 1f, true, 0.12f);
        var grower = bloom.AddComponent<Bloom>();
        // The bloom swells to between 3 and 12 whatever the radius. For example, radius 5 gives
        // 4.5.
        grower.To = Mathf.Clamp(radius * 0.9f, 3f, 12f);
        grower.Life = 0.45f;
        Globs(at + Vector3.up * 0.5f, 12, Mathf.Clamp(radius * 1.8f, 9f, 22f), Mathf.Clamp(radius * 0.11f, 0.4f, 1.1f));
        Globs(at + Vector3.up * 0.3f, 18, Mathf.Clamp(radius * 1.3f, 5f, 16f), Mathf.Clamp(radius * 0.08f, 0.25f, 0.8f));
        DropBurst(at, gooBase, N(40), 1.1f, radius * 1.6f, Mathf.Clamp(radius * 0.07f, 0.25f, 0.7f), radius * 0.25f, 2f);
        DropBurst(at, gooSheen, N(20), 0.8f, radius * 1.1f, 0.25f, radius * 0.2f);
        GooBurstLayers(at, radius, true);
        Flash(at + Vector3.up, gooSheen, radius * 2.2f, 0.35f, 4f);
        // The lingering stain is capped at 6 across, and it lasts 4 against the 2 of a small hit.
        Stain(at, Vector3.up, Mathf.Min(radius * 0.45f, 6f), null, 4f);
    }

    private static GameObject ViscousGoo(string moment, Vector3 at, float radius, Transform follow, Vector3? to)
    {
        switch (moment)
        {
            case "muzzle":
            {//cast: the splash where the goo leaves the palm
                DropBurst(at, gooSheen, 3, 0.15f, 2f, 0.1f, 0.05f);
                if (Every("viscous_mz", 0.06f))
                {
                    QuadAt(at, Glow("fx_muzzle", Hex("ADDD13", 0.8f)),
                        0.35f, 0.9f, 0.09f, Face.Camera, 0f, 0f, 0.25f, Rnd.Range(0f, 360f));
                    QuadAt(at, Glow("fx_glow", Hex("60D51C", 0.7f)), 0.3f, 0.7f,
                        0.1f, Face.Camera, 0f, 0f, 0.2f);
                }
                return null;
            }
            case "hit":
            {//the little shock at each hit point; the puddle spreading is Viscous Splatter's "puddle"
                // With no target point, the stain lies flat on the ground.
                var dir = to.HasValue ? to.Value - at : Vector3.up;
                DropBurst(at, gooBase, 7, 0.45f, 3f, 0.14f, 0.1f);
                Stain(at, dir, 0.6f, follow, 2f);
                if (Every("viscous_goo_hit", 0.06f))
                {
                    QuadAt(at, Glow("fx_glow", new(gooFlash.r, gooFlash.g, gooFlash.b, 0.7f)),
                        0.3f, 1.1f, 0.12f, Face.Camera, 0f, 0f, 0.25f);
                    Puff(at, new()
                    {
                        Mat = Glow("fx_fleks", gooBit),
                        Count = 4,
                        LifeMin = 0.3f,
                        LifeMax = 0.6f,
                        SpeedMin = 2f,
                        SpeedMax = 5f,
                        SizeMin = 0.06f,
                        SizeMax = 0.12f,
                        A = gooBit,
                        B = gooBitDeep,
                        Gravity = 1.4f,
                        TilesX = 8,
                        TilesY = 8,
                        SpinMin = -6f,
                        SpinMax = 6f,
                        Max = 5
                    });
                }
                return null;
            }
            case "loop":
            {//the wobbling ball and the little drips off it
                var root = Root(at, 0f, follow);
                // The 0.25 floor keeps a zero radius from producing an invisible ball.
                var blob = GooBall(root.transform, Mathf.Max(0.25f, radius * 1.3f), false, 0.1f);
                blob.transform.parent.gameObject.AddComponent<Wobble>().Base = new Vector3(0.85f, 0.85f, 1.5f);
                Drops(root, gooBase, 14f, 0, 0.4f, 0.1f, 0.12f, 0f, false, 1.2f);
                return root;
            }
            default:
                return null;
        }
    }

    // Vasa's second loadout, Viscous Splatter: own moments, own kit. The aim disc and arc,
    // the clinging ball, the hit, the refill and the puddle.
    private static GameObject ViscousSplatter(string moment, Vector3 at, float radius, Transform follow, float life)
    {
        switch (moment)
        {
            case "aim":
            {//the wind-up: a floor disc where the throw will land, a soft ring and motes round
                // its edge, and an arc of goo stretching out to it
                var root = Root(at, 0f, null);
                root.AddComponent<FloorDisc>().Radius = radius;
                var wind = new GameObject("edge");
                wind.transform.SetParent(root.transform, false);
                wind.transform.localPosition = Vector3.up * 0.3f;
                Quad(wind, Glow("fx_ring_soft", gooRim), radius * 2.15f, radius * 2.15f, 1f,
                    Face.Ground, 40f, 0.08f, 0.3f, default, 0f, 0f, true);
                Emit(wind, new()
                {
                    Mat = Glow("fx_glow", gooRim),
                    Rate = 24f,
                    LifeMin = 0.4f,
                    LifeMax = 0.5f,
                    SpeedMin = 0.5f,
                    SpeedMax = 0.9f,
                    SizeMin = 0.4f,
                    SizeMax = 0.6f,
                    A = gooRim,
                    B = gooBit,
                    Shape = Shape.Ring,
                    Radius = radius,
                    Max = 14
                }, "motes");
                var arc = Line(root.transform, gooRim, 0.12f, Vector3.zero, Vector3.zero, "mat_tracer");
                arc.name = "arc";
                // The endpoints start at zero. World space means later updates set them as world
                // points, independent of the root's position.
                arc.useWorldSpace = true;
                arc.sharedMaterial = Solid(gooRim);
                // Width runs from 30% at the thrower's end to full by 15% of the way along.
                arc.widthCurve = new AnimationCurve(new Keyframe(0f, 0.3f), new Keyframe(0.15f, 1f), new Keyframe(1f, 1f));
                return root;
            }
            case "loop":
            {//the sticky goo clinging to a target
                var root = Root(at, 0f, follow);
                var blob = GooBall(root.transform, 1f, false, 0.1f);
                blob.transform.parent.gameObject.AddComponent<Wobble>().Base = Vector3.one;
                root.AddComponent<Dripper>().Radius = 0.4f;
                return root;
            }
            case "hit":
            {//the hit's face is the BigSplash of expanding globs and flipbooks under the impact
                BigSplash(at, radius);
                Shake(at, radius * 2f, 0.3f, 0.3f);
                return null;
            }
            case "refill":
            {//a spiral of motes rising round the target, droplets, a ring and a flash
                var root = Root(at, 1f, follow);
                Emit(root, new()
                {
                    Mat = Glow("fx_glow", gooRim),
                    Count = 16,
                    LifeMin = 0.5f,
                    LifeMax = 0.65f,
                    SizeMin = 0.3f,
                    SizeMax = 0.45f,
                    A = gooRim,
                    B = gooBit,
                    Shape = Shape.Ring,
                    Radius = 1.2f,
                    Velocity = Vector3.up * 3f,
                    Orbit = 4f,
                    World = false,
                    Max = 18
                }, "spiral");
                Drops(root, gooSheen, 0f, 14, 0.7f, 4f, 0.25f, 0.8f, true, 0.5f);
                QuadAt(Ground(at, 0.08f), Glow("fx_ring_spiral", gooRim), 3.4f, 0.6f,
                    0.4f, Face.Ground, -300f, 0.05f, 0.5f);
                QuadAt(at + Vector3.up, Glow("fx_glow", new(gooFlash.r, gooFlash.g, gooFlash.b, 0.7f)), 0.8f, 2.6f,
                    0.25f, Face.Camera, 0f, 0f, 0.2f);
                Glint(at + Vector3.up, gooRim, 6f, 0.3f, 3f);
                return root;
            }
            case "puddle":
            {//what the goo spreads into where it lands: a sheet of it, bubbling and held for
                // most of its life before it sinks away. The sheet is the drape, a mesh laid
                // over the ground round where the goo lands.
                float hold = Mathf.Max(0.5f, life - 1f);
                var puddle = Root(at, life + 1.5f, null);
                var pool = new GameObject("pool");
                pool.transform.SetParent(puddle.transform, false);
                // A fresh mesh is made per puddle. Unity does not free a runtime Mesh together
                // with the object using it, and it is handed to DestroyMesh below.
                var drape = DrapeMesh(at, radius);
                var sheet = Goo(pool.transform, drape, 0f, false, 0.03f);
                sheet.Pulse = 0.01f;
                sheet.Flat = true;
                puddle.AddComponent<DestroyMesh>().Mesh = drape;
                var boils = puddle.AddComponent<Bubbler>();
                boils.Radius = radius * 0.8f;
                // At least 2 bubbles, rising with the puddle's size. For example, radius 10 gives
                // 6.
                boils.Rate = Mathf.Max(2f, radius * 0.6f);
                var sink = puddle.AddComponent<Sink>();
                sink.After = hold;
                sink.Over = 1f;
                sink.Target = pool.transform;
                return puddle;
            }
            default:
                return null;
        }
    }

    // Vasa's third loadout, Viscous Cube: a slab of congealed green goo set down on the ground,
    // its tethers, and the burst of a cube blowing.
    private static GameObject ViscousCube(string moment, Vector3 at, float radius, Transform follow)
    {
        switch (moment)
        {
            case "loop":
            {//the slab set down on its spot: gel over the cube prop, its whole body wobbling
                // as one lump, with bubbles, drips and a light
                var root = Root(at, 0f, follow);
                var feet = new GameObject("feet");
                feet.transform.SetParent(root.transform, false);
                if ((bool)follow)
                {
                    // Sets the feet at the given spot's offset from the followed transform.
                    feet.transform.localPosition = at - follow.position;
                }
                var lump = Goo(feet.transform, DeadlockCache.Prop("viscous_cube_prop") ?? CubeMesh(),
                    radius, false, 0.03f);
                lump.Gel = true;
                lump.transform.parent.localPosition = Vector3.up * radius * 0.45f;
                lump.transform.parent.gameObject.AddComponent<Jiggle>();
                var bubbles = new GameObject("bubbles");
                bubbles.transform.SetParent(feet.transform, false);
                Drops(bubbles, gooSheen, 10f, 0,
                    1.6f, radius * 0.5f, 0.16f, radius * 0.35f, true, -0.05f);
                var dripper = feet.AddComponent<Dripper>();
                dripper.Radius = radius * 0.45f;
                dripper.Height = radius * 0.2f;
                dripper.Rate = 4f;
                Light(feet, gooSheen, radius * 2.5f, 1.2f, Vector3.up * radius * 0.5f);
                return root;
            }
            case "tether":
            {//the tether lines, set each frame through SetTethers
                var root = Root(at, 0f, null);
                root.AddComponent<TetherSet>();
                return root;
            }
            case "hit":
            {//the burst of the cube blowing: the wide splash and a shake
                BigSplash(at + Vector3.up * 0.4f, radius);
                Shake(at, radius * 2f, 0.35f, 0.35f);
                return null;
            }
            default:
                return null;
        }
    }

    // A fist built out of a few cel goo blobs: a forearm going back from the palm, a knuckle
    // pile, four fingers standing up out of it, and a thumb out to the side.
    private static void Fist(Transform parent, float size)
    {
        void P(Vector3 at, Vector3 scale, float ooze, bool inner)
        {
            var blob = Goo(parent, SphereMesh(), 0f, false, ooze);
            blob.Gel = true;
            blob.Bright = inner;
            blob.Pulse = 0.02f;
            // Positions and scales go on the scale parent and are multiplied by size, so the whole
            // fist scales as one.
            blob.transform.parent.localPosition = at * size;
            blob.transform.parent.localScale = scale * size;
            blob.transform.parent.localRotation = Quaternion.Euler(Rnd.Range(-6f, 6f), Rnd.Range(-180f, 180f), 0f);
        }
        // the forearm, below the palm
        P(new(0f, -0.75f, 0f), new(0.42f, 1.7f, 0.42f), 0.04f, false);
        // the knuckle pile the four fingers grow out of
        P(new(0f, 0.42f, 0f), new(0.82f, 0.72f, 0.66f), 0.05f, true);
        // the four fingers along it, a knuckle and a finger segment each
        for (int i = 0; i < 4; i++)
        {
            // Fingers sit at x = -0.30, -0.10, 0.10 and 0.30, all in units of size.
            float x = -0.30f + (i * 0.20f);
            // The outer knuckles sit lower: 0.745 at the edges against 0.795 in the middle.
            P(new(x, 0.82f - Mathf.Abs(x) * 0.25f, 0.08f), Vector3.one * 0.30f, 0.03f, false);
            P(new(x, 0.55f - Mathf.Abs(x) * 0.2f, 0.33f), new Vector3(0.19f, 0.34f, 0.24f), 0.03f, false);
        }
        // the thumb out to the side, lower down the palm
        P(new(0.38f, 0.38f, 0.3f), new(0.22f, 0.22f, 0.5f), 0.03f, false);
    }

    // A one unit cube, built once out of a primitive.
    private static Mesh CubeMesh()
    {
        if (cubeMesh)
        {
            return cubeMesh;
        }
        // As with the sphere, the built-in mesh survives destroying the temporary primitive.
        var temp = GameObject.CreatePrimitive(PrimitiveType.Cube);
        cubeMesh = temp.GetComponent<MeshFilter>().sharedMesh;
        UnityEngine.Object.Destroy(temp);
        return cubeMesh;
    }

    // The cube's tether readout: one line per tethered victim, fanned from the cube
    // out to where each sits.
    public static void SetTethers(GameObject tethers, Vector3 from, List<Vector3> to)
    {
        // A missing or destroyed object, or one with no TetherSet, is ignored.
        if (!(bool)tethers)
        {
            return;
        }
        var set = tethers.GetComponent<TetherSet>();
        if ((bool)set)
        {
            set.Set(from, to);
        }
    }
}
