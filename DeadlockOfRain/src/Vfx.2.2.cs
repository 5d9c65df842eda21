/*
 * Builds and recolours the particle, line, trail and light effects for the Mokrill skills and the
 * sand wave. Each Mokrill method switches on a moment name: one-shot moments spawn short-lived
 * roots through Burst, Ring, Flash and similar helpers and return null, while held moments build a
 * root with lifetime 0 and hand it back to the caller. Every particle system comes from Particles,
 * which gets its material from Mat. Mat, Remapped and Solid share the `tinted` cache, base
 * materials are cached in `baseMats`, and rebuilt remap ramps are cached in `ramps`. Calling
 * Preload early loads the base materials before any effect asks for them.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DeadlockOfRain
{
    public static partial class Vfx
    {
        /// <summary>
        /// Places the sand wave at its front, faces it along <paramref name="dir"/>, and widens
        /// its emitters and edge markers to <paramref name="halfWidth"/>.
        /// </summary>
        public static void SetWave(GameObject wave, Vector3 front, Vector3 dir, float halfWidth)
        {
            // The implicit bool test on a Unity object also rejects destroyed objects, so a wave
            // destroyed elsewhere is ignored.
            if (!wave) return;
            wave.transform.position = front + Vector3.up * 1.2f;
            // LookRotation needs a non-zero direction, so a direction shorter than 0.1 leaves the
            // wave facing the way it last faced.
            if (dir.sqrMagnitude > 0.01f) wave.transform.rotation = Quaternion.LookRotation(dir);
            // Transform.Find with a plain name searches only direct children, so only emitters
            // under the children named "wave" and "trail" are widened.
            foreach (var name in new[] { "wave", "trail" })
            {
                var t = wave.transform.Find(name);
                if (!t) continue;
                foreach (var ps in t.GetComponentsInChildren<ParticleSystem>())
                {
                    var shape = ps.shape;
                    // The shape's X scale is the full width: for example, halfWidth 5 gives a
                    // width of 10 and keeps the Y and Z scale as they were.
                    shape.scale = new Vector3(halfWidth * 2f, shape.scale.y, shape.scale.z);
                    var emission = ps.emission;
                    // Emission grows with width but never drops below the authored rate: halfWidth
                    // 5 gives a multiplier of 2, and halfWidth 1 gives max(1, 0.4) = 1.
                    emission.rateMultiplier = Mathf.Max(1f, halfWidth / 2.5f);
                }
            }
            var left = wave.transform.Find("edgeL");
            // The edge markers sit exactly at ±halfWidth on local X, 0.2 above the wave's origin.
            if (left) left.localPosition = new Vector3(-halfWidth, 0.2f, 0f);
            var right = wave.transform.Find("edgeR");
            if (right) right.localPosition = new Vector3(halfWidth, 0.2f, 0f);
        }

        /// <summary>
        /// A forward spray of smoke, dust and grains fired along <paramref name="dir"/>.
        /// </summary>
        private static void Spray(Vector3 at, Vector3 dir, Color cloud, Color grains)
        {
            // A near-zero direction cannot give a LookRotation, so no spray is spawned at all.
            if (dir.sqrMagnitude < 0.01f) return;
            var root = Root(at, lifetime: 1.2f);
            // Rotating the root makes its forward axis point along dir, and each cone's axis
            // follows that forward axis.
            root.transform.rotation = Quaternion.LookRotation(dir);
            foreach (var ps in new[]
            {
                Particles(root, "mat_smoke", cloud, rate: 0, count: 18, life: 0.7f, speed: 22f, size: 2.2f, world: true),
                Particles(root, "mat_dust", cloud, rate: 0, count: 16, life: 0.6f, speed: 24f, size: 0.5f, world: true, gravity: 1.5f),
                Particles(root, "mat_spark", grains, rate: 0, count: 60, life: 0.5f, speed: 30f, size: 0.12f, world: true, gravity: 1f, stretch: 0.25f),
            })
            {
                // A cone along the line it was fired down.
                var shape = ps.shape;
                // Each emitter was built with a count, so it fires a single burst, and the cone
                // here replaces the sphere shape Particles gave it.
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 18f;
                shape.radius = 0.4f;
                // A zero shape rotation keeps the cone on the root's forward axis instead of an
                // offset angle.
                shape.rotation = Vector3.zero;
            }
        }

        // ------------------------------------------------------------------
        // Mokrill - one effect recipe per skill, picked by moment, in the palette colours.
        // ------------------------------------------------------------------

        /// <summary>
        /// Burrow. `cast`: dust bursts and a ring as the ground opens. `under`: a small puff
        /// and a closing ring. `loop`: a held cloud over the fighter. `hit`: the eruption.
        /// </summary>
        private static GameObject MokrillBurrow(string moment, Vector3 at, float radius, Transform follow)
        {
            // An unrecognised moment spawns nothing and returns null; only "loop" returns an
            // object.
            switch (moment)
            {
                case "cast":
                    Burst(at, "mat_smoke", sandTan, 14, life: 1.0f, speed: 6f, size: 1.8f, shapeRadius: 1.4f, flat: true);
                    Burst(at, "mat_spark", dirt, 40, life: 1.0f, speed: 10f, size: 0.14f, upward: true, gravity: 2.5f);
                    Burst(at, "mat_dust", sandTan, 8, life: 0.8f, speed: 5f, size: 0.45f, shapeRadius: 1f, upward: true, gravity: 2f);
                    Ring(at + Vector3.up * 0.2f, sandDark, 0.5f, 3.5f, 0.35f, 0.4f, false);
                    // The opening also shakes the camera near the point; only the "hit" case
                    // scales its shake with radius.
                    Shake(at, 12f, 1.5f, 0.25f);
                    return null;
                case "under":
                    Burst(at, "mat_spark", dirt, 20, life: 0.6f, speed: 4f, size: 0.12f, shapeRadius: 1.2f, upward: true, gravity: 3f);
                    Burst(at, "mat_smoke", sandTan, 6, life: 0.8f, speed: 1.5f, size: 1.5f, shapeRadius: 1f, flat: true);
                    Ring(at + Vector3.up * 0.15f, crack, 2.5f, 0.3f, 0.3f, 0.35f, false);
                    return null;
                case "loop":
                {
                    // The held cloud follows the fighter and is returned so the caller decides
                    // when it ends.
                    var loop = Root(at, lifetime: 0f, follow: follow);
                    // World simulation space leaves emitted particles behind as the followed
                    // fighter moves, so the cloud trails the fighter.
                    Particles(loop, "mat_smoke", sandTan, rate: 18f, life: 0.8f, speed: 1.6f, size: 1.4f, shapeRadius: 1f, world: true, upward: true);
                    Particles(loop, "mat_dust", sandTan, rate: 10f, life: 0.6f, speed: 2f, size: 0.4f, shapeRadius: 0.8f, world: true, upward: true, gravity: 2f);
                    Particles(loop, "mat_spark", dirt, rate: 35f, life: 0.6f, speed: 3.5f, size: 0.14f, shapeRadius: 0.9f, world: true, upward: true, gravity: 2f);
                    Particles(loop, "mat_glow", new Color32(162, 93, 34, 255), rate: 12f, life: 0.4f, speed: 0.5f, size: 0.8f, shapeRadius: 0.8f, world: true, flat: true);
                    return loop;
                }
                case "hit":
                    // Ring size, smoke speed, glow size, flash and shake all scale with radius:
                    // radius 10 gives the smoke speed 8 and the glow size 7, and passes 10, 6, 25
                    // and 30 to the two rings, the flash and the shake.
                    Ring(at + Vector3.up * 0.2f, hotCrack, 0.5f, radius, 0.45f, 0.8f, false);
                    Ring(at + Vector3.up * 0.2f, new Color32(254, 132, 62, 255), 0.5f, radius * 0.6f, 0.3f, 0.5f, false);
                    Burst(at, "mat_smoke", sandTan, 16, life: 1.2f, speed: radius * 0.8f, size: 2.2f, shapeRadius: 1.5f, flat: true);
                    Burst(at, "mat_spark", dirt, 50, life: 1.1f, speed: 13f, size: 0.15f, upward: true, gravity: 2.5f);
                    Burst(at, "mat_dust", sandTan, 14, life: 1.4f, speed: 16f, size: 0.4f, shapeRadius: 0.8f, upward: true, gravity: 3f);
                    Burst(at + Vector3.up * 0.5f, "mat_smoke", sandTan, 10, life: 1f, speed: 9f, size: 2f, shapeRadius: 0.6f, upward: true);
                    Burst(at + Vector3.up * 0.1f, "mat_glow", hotCrack, 3, life: 0.4f, speed: 0f, size: radius * 0.7f);
                    Flash(at + Vector3.up * 1.5f, moLight, radius * 2.5f, 0.5f, 8f);
                    Shake(at, radius * 3f, 4f, 0.5f);
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Devil. `loop`: four spinning smoke arms with trails, a flat cloud, an area sphere,
        /// an inward-pulling ring of sparks when the pull reaches past the radius, and a light.
        /// `cast` / `end`: a puff and a ring. `hit`: a small dust burst.
        /// </summary>
        private static GameObject MokrillDevil(string moment, Vector3 at, float radius, Transform follow, float pull)
        {
            switch (moment)
            {
                case "loop":
                {
                    // The root follows the given transform. Its "spin" child carries the four
                    // arms, so all four turn together.
                    var root = Root(at, lifetime: 0f, follow: follow);
                    var spin = new GameObject("spin");
                    spin.transform.SetParent(root.transform, false);
                    spin.AddComponent<Spin>().DegPerSec = 720f;
                    // The four arms sit 90° apart and step outward and upward. For example, i = 2
                    // has angle 180°, giving (-1, 2.4, 0) + (-1, 0, 0) × 2.2 = (-3.2, 2.4, 0).
                    for (var i = 0; i < 4; i++)
                    {
                        var arm = new GameObject("arm" + i);
                        arm.transform.SetParent(spin.transform, false);
                        var a = i * 90f * Mathf.Deg2Rad;
                        arm.transform.localPosition =
                            new Vector3(Mathf.Cos(a), 0.6f + i * 0.9f, Mathf.Sin(a)) * 1f +
                            new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (1.2f + i * 0.5f);
                        // Each arm's smoke is simulated in world space, so the spinning arm leaves
                        // a swirl behind it instead of carrying its puffs round.
                        Particles(arm, "mat_smoke", new Color32(214, 183, 125, 255), rate: 18f,
                            life: 0.5f, speed: 0.4f, size: 1f + i * 0.3f, world: true);
                        Trail(arm, sandEdge, width: 0.3f, time: 0.25f);
                    }
                    Particles(root, "mat_smoke", sandTan, rate: 16f, life: 0.8f, speed: 2.5f,
                        size: 1.6f, shapeRadius: 2f, world: true, flat: true);
                    // CreatePrimitive adds a collider along with the mesh. It is destroyed so the
                    // area sphere is visual only and cannot block anything.
                    var area = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    UnityEngine.Object.Destroy(area.GetComponent<Collider>());
                    area.transform.SetParent(root.transform, false);
                    // The primitive sphere has diameter 1, so scaling by twice the radius makes
                    // its surface lie at radius.
                    area.transform.localScale = Vector3.one * radius * 2f;
                    area.GetComponent<MeshRenderer>().sharedMaterial = Mat("mat_area", sandEdge);

                    // A ring at the pull range whose sparks are drawn inward over their 0.7 s life.
                    if (pull > radius)
                    {
                        // The rim lifts 0.6 above the root and sparks from the very edge of a
                        // circle of radius pull.
                        var rim = new GameObject("pull");
                        rim.transform.SetParent(root.transform, false);
                        rim.transform.localPosition = Vector3.up * 0.6f;
                        var gather = Particles(rim, "mat_spark", sandEdge, rate: 120f,
                            life: 0.7f, speed: 0f, size: 0.12f, shapeRadius: pull, stretch: 0.25f, ring: true).velocityOverLifetime;
                        gather.enabled = true;
                        gather.space = ParticleSystemSimulationSpace.Local;
                        // A radial speed of -pull / 0.7 carries a spark across the full pull
                        // distance in the 0.7 s maximum life. For example, pull 12 gives about
                        // -17.1 per second; sparks rolled with a shorter life end before reaching
                        // the centre.
                        gather.radial = new ParticleSystem.MinMaxCurve(-pull / 0.7f);
                        gather.x = new ParticleSystem.MinMaxCurve(0f);
                        gather.y = new ParticleSystem.MinMaxCurve(0f);
                        // Zeroing the linear axes leaves the radial term as the only velocity the
                        // module adds.
                        gather.z = new ParticleSystem.MinMaxCurve(0f);
                    }
                    // The light's range is 1.5 × radius and it sits 2 above the root.
                    Light(root, moLight, radius * 1.5f, 1.2f, Vector3.up * 2f);
                    return root;
                }
                case "cast":
                // "cast" and "end" share one puff and a ring out to radius.
                case "end":
                    Burst(at, "mat_smoke", sandTan, 10, life: 0.8f, speed: 6f, size: 1.6f, shapeRadius: 1.5f, flat: true);
                    Ring(at + Vector3.up * 0.3f, sandEdge, 0.5f, radius, 0.35f, 0.5f, false);
                    return null;
                case "hit":
                    Burst(at, "mat_dust", sandTan, 2, life: 0.35f, speed: 2f, size: 0.5f, shapeRadius: 0.3f);
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Krill. `cast`: a glow and a puff. `hop`: a spinning figure with a trail and sparks
        /// arcing from <paramref name="to"/> (or the point itself) onto the point over
        /// <paramref name="radius"/> seconds. `hit`: a ring, sparks, three bolts, a glow and a
        /// flash. `end`: a puff.
        /// </summary>
        private static GameObject MokrillKrill(string moment, Vector3 at, float radius, Vector3? to)
        {
            switch (moment)
            {
                case "cast":
                    Burst(at, "mat_glow", krillOrange, 3, life: 0.2f, speed: 0f, size: 1.2f);
                    Burst(at, "mat_dust", sandTan, 4, life: 0.5f, speed: 3f, size: 0.6f);
                    return null;
                case "hop":
                {
                    // The hop starts at `to` when one is given, else at `at`, and always lands on
                    // `at`.
                    var from = to ?? at;
                    // radius is the flight time here, clamped to at least 0.1 s. The root outlives
                    // the flight by 0.05 s.
                    float time = Mathf.Max(0.1f, radius);
                    var root = Root(from, lifetime: time + 0.05f);
                    var planet = Equipment.FigureFor("mokrill_krill");
                    // Without a figure for "mokrill_krill", the hop still shows its trail and
                    // sparks.
                    if (planet)
                    {
                        // The copy is parented to the root, so it rides the arc. It is activated
                        // and shrunk to 0.6, then given its own spin.
                        var spin = UnityEngine.Object.Instantiate(planet, root.transform);
                        spin.SetActive(true);
                        spin.transform.localPosition = Vector3.zero;
                        spin.transform.localScale = Vector3.one * 0.6f;
                        spin.AddComponent<Spin>().DegPerSec = 540f;
                    }
                    Trail(root, krillOrange, width: 0.4f, time: 0.3f);
                    Particles(root, "mat_spark", krillArc, rate: 60f, life: 0.3f, speed: 1f, size: 0.08f, world: true);
                    var mover = root.AddComponent<ArcMover>();
                    mover.From = from;
                    mover.To = at;
                    mover.Time = time;
                    // The arc rises more on longer hops: a 20-unit hop gives a height of 2 + 3 =
                    // 5.
                    mover.Height = 2f + Vector3.Distance(from, at) * 0.15f;
                    return null;
                }
                case "hit":
                    Ring(at, krillOrange, 0.3f, radius, 0.35f, 0.4f, false);
                    Burst(at, "mat_spark", krillArc, 20, life: 0.35f, speed: 9f, size: 0.08f);
                    // Three bolts run from the point to random points on a sphere of radius 0.6 ×
                    // radius, so they land differently on each hit.
                    for (var i = 0; i < 3; i++)
                        Bolt(at, at + UnityEngine.Random.onUnitSphere * radius * 0.6f, new Color32(255, 155, 34, 255), 0.15f, 0.15f, 5, 0f, false);
                    Burst(at, "mat_glow", krillOrange, 2, life: 0.2f, speed: 0f, size: radius);
                    Flash(at, krillOrange, radius * 3f, 0.25f, 5f);
                    return null;
                case "end":
                    Burst(at, "mat_dust", sandTan, 5, life: 0.5f, speed: 3f, size: 0.6f);
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Punch. `hit`: dust, a red glow, embers, a ring and a flash. `frenzy`: a held glow,
        /// sparks and a pulsing ring at the feet with a flickering light.
        /// </summary>
        private static GameObject MokrillPunch(string moment, Vector3 at, float radius, Transform follow)
        {
            // Only "hit" returns from inside the switch; "frenzy" breaks out to build the held
            // effect below, and anything else returns null.
            switch (moment)
            {
                case "hit":
                    Burst(at, "mat_dust", sandTan, 4, life: 0.5f, speed: 5f, size: 0.7f, shapeRadius: 0.3f);
                    Burst(at, "mat_glow", frenzyRed, 2, life: 0.2f, speed: 0f, size: 2.4f);
                    Burst(at, "mat_spark", frenzyEmber, 18, life: 0.35f, speed: 11f, size: 0.08f);
                    Ring(at, frenzyEmber, 0.3f, 2.5f, 0.25f, 0.3f, true);
                    Flash(at, frenzyRed, 6f, 0.15f, 4f);
                    return null;
                case "frenzy":
                    break;
                default:
                    return null;
            }
            // The frenzy effect is held: it follows the given transform and is returned so the
            // caller can end it.
            var root = Root(at, lifetime: 0f, follow: follow);
            var feet = new GameObject("feet");
            feet.transform.SetParent(root.transform, false);
            // The feet are offset by the gap between the followed transform's position and `at`,
            // so while the root sits on the followed position they sit at `at`. With no follow,
            // they stay on the root.
            if (follow) feet.transform.localPosition = at - follow.position;
            // Coverage never drops below 1: radius 0.5 gives coverage 1, a ring of radius 1.3 and
            // a light range of 5.
            float coverage = Mathf.Max(1f, radius);
            Particles(feet, "mat_glow", frenzyEmber, rate: 30f, life: 0.9f, speed: 2.5f, size: 0.3f, shapeRadius: coverage, world: true, upward: true);
            Particles(feet, "mat_spark", frenzyRed, rate: 45f, life: 0.5f, speed: 4f, size: 0.07f, shapeRadius: coverage, world: true, upward: true, stretch: 0.2f);
            Particles(feet, "mat_glow", frenzyRed, rate: 6f, life: 0.5f, speed: 0f, size: coverage * 2.2f);
            var band = new GameObject("ring");
            band.transform.SetParent(feet.transform, false);
            band.transform.localPosition = Vector3.up * 0.1f;
            // The ring lies in the feet's XZ plane, 0.1 above them.
            Circle(band.transform, frenzyRed, radius: coverage * 1.3f, width: 0.15f);
            band.AddComponent<Pulse>().Speed = 4f;
            Light(feet, frenzyRed, coverage * 5f, 2.5f, Vector3.up * 1.5f).gameObject.AddComponent<Flicker>();
            return root;
        }

        /// <summary>The material for an effect id, tinted as asked - cached per colour.</summary>
        public static Material Mat(string id, Color tint)
        {
            // The cache key is the id plus the RGBA hex of the tint, so each id and colour pair
            // gets its own material.
            var key = id + "|" + ColorUtility.ToHtmlStringRGBA(tint);
            // A cached material is reused only if it still exists; a destroyed one is rebuilt and
            // replaces its entry.
            if (tinted.TryGetValue(key, out var got) && got) return got;
            if (!baseMats.TryGetValue(id, out var source) || !source)
            {
                var row = Sheet.Effect(id);
                // A missing row, an Addressable of "none" or a load that throws all leave source
                // unset. Only the exception is logged.
                try { if (row != null && row.Addressable != "none") source = Addressables.LoadAssetAsync<Material>(row.Addressable).WaitForCompletion(); }
                catch (Exception e) { Log.Warn("vfx material " + id + ": " + e.Message); }
                // The fallback Sprites/Default material is stored in baseMats like a loaded one,
                // so a failed id is not loaded again.
                if (!source) source = new Material(Shader.Find("Sprites/Default"));
                baseMats[id] = source;
            }
            // The base material is copied before tinting, so the shared base stays untouched for
            // other tints.
            var material = new Material(source);
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", tint);
            // Both tint properties are set when present. A shader with neither keeps its own
            // colours.
            if (material.HasProperty("_Color")) material.SetColor("_Color", tint);
            tinted[key] = material;
            return material;
        }

        /// <summary>
        /// The material for an effect id recoloured to <paramref name="c"/> - through its remap
        /// ramp when it has one, else through its tint colours - optionally with culling off.
        /// Cached per id, colour and sidedness.
        /// </summary>
        public static Material Remapped(string id, Color c, bool twoSided = false)
        {
            // The "remap|" prefix keeps these entries apart from Mat's in the shared cache, and
            // "|2" separates the two-sided copy.
            var key = "remap|" + id + "|" + ColorUtility.ToHtmlStringRGBA(c) + (twoSided ? "|2" : "");
            if (tinted.TryGetValue(key, out var got) && got) return got;
            // Mat with white gives the untinted base, and RecolorMat copies it again, so the
            // cached white material is not changed.
            var material = RecolorMat(Mat(id, Color.white), c);
            // _Cull is set only if the shader exposes it. Otherwise the two-sided request has no
            // effect.
            if (twoSided && material.HasProperty("_Cull")) material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            tinted[key] = material;
            return material;
        }

        private static Material RecolorMat(Material src, Color c)
        {
            // Working on a copy leaves the source material as it was, including a cached one.
            var material = new Material(src);
            var remap = material.HasProperty("_RemapTex") ? material.GetTexture("_RemapTex") : null;
            // With a remap ramp, the ramp is rebuilt in the target colour and the tint goes
            // white. Without one, only the tint colours change, each keeping its alpha.
            if (remap)
            {
                // Ramps are keyed by texture name and RGB only. The target's alpha is applied
                // through _TintColor instead, so one ramp serves every alpha.
                var key = remap.name + "|" + ColorUtility.ToHtmlStringRGB(c);
                if (!ramps.TryGetValue(key, out var ramp) || !ramp)
                {
                    // Read the ramp back as 128 texels in one row.
                    var rt = RenderTexture.GetTemporary(128, 1, 0, RenderTextureFormat.ARGB32);
                    // ReadPixels reads from the active render texture. The previous active one is
                    // saved here and restored right after the read.
                    var previous = RenderTexture.active;
                    // Blitting first gives a readable copy of the ramp even when the source
                    // texture itself cannot be read on the CPU.
                    Graphics.Blit(remap, rt);
                    RenderTexture.active = rt;
                    ramp = new Texture2D(128, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                    ramp.ReadPixels(new Rect(0, 0, 128, 1), 0, 0);
                    RenderTexture.active = previous;
                    RenderTexture.ReleaseTemporary(rt);
                    for (var i = 0; i < 128; i++)
                    {
                        var pixel = ramp.GetPixel(i, 0);
                        // Brightness is the largest channel, so (0.6, 0, 0) has brightness 0.6.
                        var luminosity = Mathf.Max(pixel.r, Mathf.Max(pixel.g, pixel.b));
                        // Each texel takes the target colour at its own brightness; the greyer
                        // it was, the more it is lifted toward white (up to 40%). Alpha is kept.
                        var neutral = luminosity > 0.001f ? (Mathf.Min(pixel.r, Mathf.Min(pixel.g, pixel.b)) / luminosity) : 0f;
                        // With target red (1, 0, 0), a grey texel (0.8, 0.8, 0.8) has neutral 1,
                        // so the target is lerped 40% to white, (1, 0.4, 0.4), then scaled to
                        // (0.8, 0.32, 0.32). A pure red texel (0.6, 0, 0) has neutral 0 and
                        // becomes (0.6, 0, 0). A black texel has brightness 0 and stays black.
                        var tone = Color.Lerp(new Color(c.r, c.g, c.b), Color.white, neutral * 0.4f) * luminosity;
                        tone.a = pixel.a;
                        ramp.SetPixel(i, 0, tone);
                    }
                    // Apply uploads the edited texels to the GPU; without it the material would
                    // sample the unedited ramp.
                    ramp.Apply();
                    ramps[key] = ramp;
                }
                material.SetTexture("_RemapTex", ramp);
                if (material.HasProperty("_TintColor"))
                {
                    var tint = material.GetColor("_TintColor");
                    // The ramp now carries the colour, so the tint turns white and only multiplies
                    // alpha by the target's alpha.
                    material.SetColor("_TintColor", new Color(1f, 1f, 1f, tint.a * c.a));
                }
            }
            else
            {
                if (material.HasProperty("_TintColor"))
                {
                    var tint = material.GetColor("_TintColor");
                    material.SetColor("_TintColor", new Color(c.r, c.g, c.b, tint.a));
                }
                if (material.HasProperty("_Color"))
                {
                    var clr = material.GetColor("_Color");
                    material.SetColor("_Color", new Color(c.r, c.g, c.b, clr.a));
                }
            }
            return material;
        }

        /// <summary>Re-colour everything under a figure - materials, line and trail colours,
        /// particle start colours and lights - keeping each colour's own alpha.</summary>
        public static void Recolor(GameObject root, Color c)
        {
            // Keep takes the RGB of c but the alpha of the colour it replaces.
            Color Keep(Color s) => new Color(c.r, c.g, c.b, s.a);
            // The true argument also covers inactive children, so hidden parts are recoloured too.
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                var mats = renderer.sharedMaterials;
                // Each renderer gets new material copies, which are not cached, and empty slots
                // stay empty.
                for (var i = 0; i < mats.Length; i++) if (mats[i]) mats[i] = RecolorMat(mats[i], c);
                // The array from sharedMaterials is a copy, so it has to be assigned back for the
                // change to take effect.
                renderer.sharedMaterials = mats;
            }
            foreach (var line in root.GetComponentsInChildren<LineRenderer>(true))
            {
                line.startColor = Keep(line.startColor);
                line.endColor = Keep(line.endColor);
            }
            foreach (var trail in root.GetComponentsInChildren<TrailRenderer>(true))
            {
                trail.startColor = Keep(trail.startColor);
                trail.endColor = Keep(trail.endColor);
            }
            foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // Only the constant colour of the start colour is kept. Its RGB becomes c and its
                // alpha is preserved.
                main.startColor = Keep(main.startColor.color);
            }
            // Lights take c as it is, alpha included.
            foreach (var l in root.GetComponentsInChildren<Light>(true)) l.color = c;
        }

        private static Material Solid(Color tint)
        {
            var key = "solid|" + ColorUtility.ToHtmlStringRGBA(tint);
            if (tinted.TryGetValue(key, out var got) && got) return got;
            // A plain Sprites/Default material in one colour, cached under its own "solid|" key.
            var material = new Material(Shader.Find("Sprites/Default")) { color = tint };
            tinted[key] = material;
            return material;
        }

        /// <summary>Load every material effect up front.</summary>
        public static void Preload()
        {
            // Loading each material-kind row with a white tint fills baseMats and the white
            // entries of the tinted cache ahead of the first effect.
            foreach (var row in Sheets.EffectRow.All)
                if (row.Kind == "material") Mat(row.Id, Color.white);
        }

        /// <summary>
        /// An effect root at a point with a lifetime, optionally following a transform.
        /// </summary>
        private static GameObject Root(Vector3 at, float lifetime, Transform follow = null)
        {
            // The root starts at `at`. VfxLife receives the followed transform and the lifetime
            // that the effects above choose.
            var root = new GameObject("DlrVfx") { transform = { position = at } };
            var life = root.AddComponent<VfxLife>();
            life.Follow = follow;
            life.Following = follow;
            life.Life = lifetime;
            return root;
        }

        /// <summary>
        /// A particle system under <paramref name="parent"/>: a one-shot burst when
        /// <paramref name="count"/> is set, else a looping emitter at <paramref name="rate"/>.
        /// The shape is an edge ring, a flat disc, an upward hemisphere, a falling disc or a
        /// sphere, sized to <paramref name="shapeRadius"/>.
        /// </summary>
        private static ParticleSystem Particles(GameObject parent, string mat, Color c,
            float rate = 0f, int count = 0, float life = 0.5f, float speed = 1f, float size = 0.5f, float shapeRadius = 0f,
            bool world = false, bool flat = false, bool upward = false, bool down = false, float gravity = 0f, float stretch = 0f,
            bool ring = false)
        {
            var go = new GameObject("ps");
            go.transform.SetParent(parent.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // A newly added ParticleSystem may already be playing, and its main duration can only
            // be changed while stopped, so it is stopped and cleared first.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            // A burst system gets a short, non-looping run. A rate system loops for as long as its
            // root lives.
            main.duration = count > 0 ? 0.1f : 1f;
            main.loop = count == 0;
            // Start values are randomised below the given maximum: life 1.0 gives 0.7 to 1.0 s,
            // speed 10 gives 5 to 10, and size 2 gives 1.4 to 2.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.5f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.7f, size);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = c;
            main.gravityModifier = gravity;
            // No system keeps more than 500 particles alive at once, whatever the rate or count.
            main.maxParticles = 500;
            main.simulationSpace = world ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            // Hierarchy scaling lets parent scale resize both the shape and the particles.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;

            var emission = ps.emission;
            emission.rateOverTime = rate;
            // The whole count is emitted at time 0 in one burst. The rate is 0 for every burst
            // this file creates.
            if (count > 0) emission.SetBursts(new ParticleSystem.Burst[] { new(0f, (short)count) });
            var shape = ps.shape;
            shape.enabled = true;
            // The shape flags are checked in order ring, flat, upward, down, so the first one set
            // wins; none set gives a sphere.
            if (ring)
            {
                shape.shapeType = ParticleSystemShapeType.Circle;
                // Rotating the circle 90° about X lays it flat in the horizontal plane.
                shape.rotation = new Vector3(90f, 0f, 0f);
                // Zero thickness emits only from the circle's edge, not its interior.
                shape.radiusThickness = 0f;
            }
            else if (flat)
            {
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.rotation = new Vector3(90f, 0f, 0f);
            }
            else if (upward)
            {
                shape.shapeType = ParticleSystemShapeType.Hemisphere;
                // The -90° rotation turns the hemisphere's dome upward, so particles spray up and
                // out.
                shape.rotation = new Vector3(-90f, 0f, 0f);
            }
            else if (down)
            {
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.rotation = new Vector3(90f, 0f, 0f);
            }
            else
            {
                shape.shapeType = ParticleSystemShapeType.Sphere;
            }
            // The radius is clamped to at least 0.01, so a zero radius still gives a valid
            // point-like shape.
            shape.radius = Mathf.Max(0.01f, shapeRadius);

            if (down)
            {
                // Falling particles: a constant downward velocity instead of a start speed.
                var velocity = ps.velocityOverLifetime;
                velocity.enabled = true;
                velocity.space = ParticleSystemSimulationSpace.World;
                velocity.x = new ParticleSystem.MinMaxCurve(0f);
                velocity.z = new ParticleSystem.MinMaxCurve(0f);
                velocity.y = new ParticleSystem.MinMaxCurve(-speed);
                // The start speed is zeroed so the downward velocity is the only motion.
                main.startSpeed = 0f;
            }

            var color = ps.colorOverLifetime;
            color.enabled = true;
            // Fade in, hold, then fade out.
            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(0.8f, 0.6f), new GradientAlphaKey(0f, 1f) });
            color.color = gradient;
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.6f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0.4f)));

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            // The material is tinted with the same colour as the particles, through Mat's cache.
            renderer.sharedMaterial = Mat(mat, c);
            if (stretch > 0f)
            {
                renderer.renderMode = ParticleSystemRenderMode.Stretch;
                // A stretch above zero switches to stretched billboards, with lengthScale setting
                // how long each streak is.
                renderer.lengthScale = stretch;
            }

            ps.Play();
            return ps;
        }

        /// <summary>One-shot particle burst at a point.</summary>
        public static void Burst(Vector3 at, string mat, Color c, int count, float life, float speed, float size, float shapeRadius = 0.2f,
            bool flat = false, bool upward = false, float gravity = 0f)
        {
            // The root outlives the longest particle life by 0.2 s. The burst runs in world space,
            // so particles stay where they were fired.
            Particles(Root(at, lifetime: life + 0.2f), mat, c, 0f, count: count, life: life, speed: speed, size: size,
                shapeRadius: shapeRadius, world: true, flat: flat, upward: upward, gravity: gravity);
        }

        private static TrailRenderer Trail(GameObject parent, Color c, float width, float time)
        {
            var trail = parent.AddComponent<TrailRenderer>();
            trail.sharedMaterial = Mat("mat_tracer", c);
            trail.time = time;
            trail.minVertexDistance = 0.1f;
            // The trail tapers from the given width at its head to zero at its tail and fades from
            // opaque to clear.
            trail.widthCurve = new AnimationCurve(new Keyframe(0f, width), new Keyframe(1f, 0f));
            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(c, 0f), new GradientColorKey(c, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            trail.colorGradient = gradient;
            return trail;
        }

        /// <summary>A straight line between two points in the parent's space.</summary>
        private static LineRenderer Line(Transform parent, Color c, float width, Vector3 a, Vector3 b,
            string mat = "mat_tracer")
        {
            var go = new GameObject("line");
            go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            // Positions are in the parent's local space, so the line moves, turns and scales with
            // its parent.
            lr.useWorldSpace = false;
            lr.sharedMaterial = Mat(mat, c);
            lr.startColor = lr.endColor = c;
            lr.widthMultiplier = width;
            lr.positionCount = 2;
            lr.SetPosition(0, a);
            lr.SetPosition(1, b);
            return lr;
        }

        /// <summary>A ring of line segments lying flat in the XZ plane.</summary>
        private static LineRenderer Circle(Transform parent, Color c, float radius, float width, int segments = 48,
            bool dashed = false)
        {
            var go = new GameObject(dashed ? "dashes" : "circle");
            go.transform.SetParent(parent, false);
            if (dashed)
            {
                // Every other segment as its own line.
                for (var i = 0; i < segments; i += 2)
                {
                    var a0 = i * Mathf.PI * 2f / segments;
                    var a1 = (i + 1) * Mathf.PI * 2f / segments;
                    Line(go.transform, c, width, new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * radius,
                         new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * radius);
                }
                // Only the first dash is returned, so changing it does not change the other
                // dashes.
                return go.GetComponentInChildren<LineRenderer>();
            }
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = false;
            // loop joins the last point back to the first, so the circle closes without repeating
            // a point.
            lr.loop = true;
            lr.sharedMaterial = Mat("mat_tracer", c);
            lr.startColor = lr.endColor = c;
            lr.widthMultiplier = width;
            lr.positionCount = segments;
            for (var i = 0; i < segments; i++)
            {
                var a = i * Mathf.PI * 2f / segments;
                // The points are spaced evenly around the circle: 48 segments give one point every
                // 7.5°, each at distance radius from the centre.
                lr.SetPosition(i, new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius);
            }
            return lr;
        }
    }
}
