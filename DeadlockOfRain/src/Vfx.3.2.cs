/*
 * Builds short-lived visual effects from lights, line renderers, primitives and the particle
 * helpers: swelling rings, lightning bolts, flashes, camera shake, flying rocks, ground spikes and
 * chain links. The Billy and RatKing dispatchers send a skill id to a per-skill method, which
 * switches on a moment name such as "cast", "loop", "hit" or "end" and layers several of these
 * effects at one point. One-shot moments return null. Most continuing moments build a root with a
 * life of 0, optionally following a transform, and return it so the caller can end it with Stop.
 * Rock materials and the chain link template are cached in shared static state and rebuilt once
 * the cached object has been destroyed.
 */
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DeadlockOfRain
{
    public static partial class Vfx
    {
        /// <summary>A flat ring that swells.</summary>
        public static void Ring(Vector3 at, Color c, float from, float to, float life, float width, bool vertical = false)
        {
            // The circle is created with 1 as its size argument, so the scale of from set below
            // gives its starting size; RingGrow receives the from/to range, life and width.
            var r = Circle(Root(at, life).transform, c, 1f, width, 64);
            // A 90 degree turn about X stands the ring upright instead of lying flat.
            if (vertical) r.transform.localRotation = Quaternion.Euler(90, 0, 0);
            var g = r.gameObject.AddComponent<RingGrow>();
            g.From = from; g.To = to; g.Life = life; g.Width = width;
            // Set at once so the ring does not show at size 1 for a frame before RingGrow first
            // runs.
            r.transform.localScale = Vector3.one * from;
        }

        /// <summary>Lightning stroke from A to B.</summary>
        public static void Bolt(Vector3 a, Vector3 b, Color c, float width, float life, int segments = 8, float jitter = 0f, bool recolor = false)
        {
            // The line starts at a local zero with b - a as its local end, but the next lines
            // switch it to world space and set both ends to a and b.
            var l = Line(Root(a, life, null).transform, c, width, Vector3.zero, b - a, "mat_lightning");
            // Only with recolor is the lightning material swapped for a remapped copy tinted by c;
            // otherwise it keeps what Line gave it.
            if (recolor) l.sharedMaterial = Remapped("mat_lightning", c, false);
            l.useWorldSpace = true;
            l.SetPosition(0, a);
            l.SetPosition(1, b);
            var f = l.gameObject.AddComponent<BoltFx>();
            f.A = a; f.B = b; f.Segments = segments;
            // A jitter of 0 or less is replaced by 8% of the bolt length, never below 0.3: a 10
            // unit bolt gets 0.8, while a 2 unit bolt gets 0.16, which is raised to 0.3.
            f.Jitter = jitter > 0f ? jitter : Mathf.Max(0.3f, Vector3.Distance(a, b) * 0.08f);
            f.Life = life; f.Width = width;
        }

        /// <summary>A light at a point that fades out over its life.</summary>
        public static void Flash(Vector3 at, Color c, float range, float life, float intensity = 4)
        {
            // The fade starts from the same intensity the light was created with, so there is no
            // jump on the first frame.
            var l = Light(Root(at, life), c, range, intensity, Vector3.zero).gameObject.AddComponent<FadeLight>();
            l.Life = life; l.From = intensity;
        }

        static Light Light(GameObject parent, Color c, float range, float intensity, Vector3 offset)
        {
            var go = new GameObject("light");
            // worldPositionStays false makes the offset below a local offset from the parent.
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = offset;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.range = range;
            l.intensity = intensity;
            // Shadows are turned off for every light made here.
            l.shadows = LightShadows.None;
            return l;
        }

        static void Shake(Vector3 at, float radius, float amplitude, float duration)
        {
            // The amplitude, duration and radius come from the caller; the frequency is fixed at
            // 30.
            ShakeEmitter.CreateSimpleShakeEmitter(at, new Wave { amplitude = amplitude, frequency = 30f, cycleOffset = 0f }, duration, radius, true);
        }

        /// <summary>Stop what Root spawned and let the tail finish.</summary>
        public static void Stop(GameObject go, float linger = 1.5f)
        {
            // Unity's bool check returns early on both a null and an already destroyed object.
            if (!go) return;
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>())
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            foreach (var l in go.GetComponentsInChildren<Light>())
            {
                // Each light fades to nothing over 0.3 seconds from the intensity it has at this
                // moment, not from the intensity it started with.
                var f = l.gameObject.AddComponent<FadeLight>();
                f.Life = 0.3f; f.From = l.intensity;
            }
            // Line and mesh renderers have no tail, so they are hidden at once.
            foreach (var lr in go.GetComponentsInChildren<LineRenderer>()) lr.enabled = false;
            foreach (var mr in go.GetComponentsInChildren<MeshRenderer>()) mr.enabled = false;
            var life = go.GetComponent<VfxLife>();
            // Turning off Following leaves the root where it is while the tails play out.
            if (life) life.Following = false;
            Object.Destroy(go, linger);
        }

        static Material RockMat(Color c)
        {
            Material m;
            // Materials are cached per colour; a cached entry whose material has been destroyed
            // fails the Unity bool check and is replaced.
            if (!rockMats.TryGetValue(c, out m) || !m)
                rockMats[c] = m = new Material(ModelBuilder.Template) { color = c };
            return m;
        }

        static GameObject Billy(string id, string moment, Vector3 at, float radius, Transform follow, Vector3? to, float angle)
        {
            // An unknown id yields null and no effect. BillyFloat receives radius as its seconds
            // argument, and BillyChainSlam is given no follow transform.
            switch (id)
            {
                case "billy_gun": return BillyGun(moment, at, follow);
                case "billy_bat": return BillyBat(moment, at, radius, to, angle);
                case "billy_bashdown": return BillyBashdown(moment, at, radius, follow);
                case "billy_ram": return BillyRam(moment, at, radius, follow);
                case "billy_float": return BillyFloat(moment, at, radius, follow);
                case "billy_dodge": return BillyDodge(moment, at, follow);
                case "billy_chains": return BillyChainSlam(moment, at, radius);
                default: return null;
            }
        }

        static GameObject BillyGun(string moment, Vector3 at, Transform follow)
        {
            switch (moment)
            {
                case "muzzle":
                    // Muzzle and hit each layer a spark burst with a smoke puff; moments other
                    // than these two do nothing.
                    Burst(at, "mat_spark", billyPink, 4, 0.12f, 6f, 0.05f, 0.2f, false, false, 0f);
                    Burst(at, "mat_smoke", new Color(0.6f, 0.58f, 0.56f, 0.35f), 1, 0.4f, 0.6f, 0.4f, 0.2f, false, false, 0f);
                    return null;
                case "hit":
                    Burst(at, "mat_spark", billyGrit, 4, 0.3f, 4f, 0.05f, 0.2f, false, false, 1.5f);
                    Burst(at, "mat_smoke", billyDust, 1, 0.5f, 0.4f, 0.35f, 0.2f, false, false, 0f);
                    return null;
                default:
                    return null;
            }
        }

        static GameObject BillyBat(string moment, Vector3 at, float radius, Vector3? to, float angle)
        {
            switch (moment)
            {
                case "cast":
                {
                    // With no target, or with a target closer than 0.01 units, the direction falls
                    // back to world forward so normalizing never works on a zero vector.
                    Vector3 dir = to.HasValue ? to.Value - at : Vector3.forward;
                    if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
                    // The arc width comes from the first skill row whose Vfx is "billy_bat",
                    // searched on every cast; with no such row 60 is used.
                    var row = Sheets.SkillRow.All.FirstOrDefault(r => r.Vfx == "billy_bat");
                    float spread = row != null ? row.SpreadDeg : 60f;
                    Sweep(at, dir.normalized, radius, spread, angle, billyPink, 0.35f);
                    // The inner sweep uses 70% of the radius, 90% of the spread and a thinner line
                    // in the hotter colour, so it reads as the core of the outer arc.
                    Sweep(at, dir.normalized, radius * 0.7f, spread * 0.9f, angle, billyHot, 0.22f);
                    // Both slashes sit 35% of the way along the swing direction, with tilts three
                    // times the swing angle; the second is turned 8 degrees further.
                    Vector3 mid = at + dir.normalized * radius * 0.35f;
                    Slash(mid, billyPink, 0.45f * radius, angle * 3f);
                    Slash(mid, billyHot, 0.33f * radius, angle * 3f + 8f);
                    return null;
                }
                case "hit":
                {
                    // The hit normal points from at toward the target, or straight up when there
                    // is none; the rocks start 0.3 units along it.
                    Vector3 n = to.HasValue ? (to.Value - at).normalized : Vector3.up;
                    Burst(at, "mat_glow", billyPink, 2, 0.15f, 0f, 1.2f * radius, 0.2f, false, false, 0f);
                    // Counts scale with radius and are truncated: at radius 0.5 this gives 7 grit
                    // sparks, then 4 pink sparks and 1 rock, and below a radius of one third no
                    // rocks spawn.
                    Burst(at, "mat_spark", billyGrit, (int)(14f * radius), 0.5f, 9f, 0.08f, 0.3f, false, false, 2.5f);
                    Burst(at, "mat_spark", billyPink, (int)(8f * radius), 0.25f, 7f, 0.06f, 0.2f, false, false, 0f);
                    Burst(at, "mat_smoke", billyDust, 3, 0.6f, 1.5f, 0.8f * radius, 0.3f, false, false, 0f);
                    Rocks(at + n * 0.3f, (int)(3f * radius), 0.6f, 0.12f);
                    Flash(at, billyPink, 5f * radius, 0.15f, 4f);
                    Shake(at, 8f, 0.6f * radius, 0.12f);
                    return null;
                }
                case "end":
                {
                    RaycastHit hit;
                    // The ray starts 2 units above and reaches 5 down, so only ground within 3
                    // units below at is found; with no ground hit the end moment shows nothing.
                    if (Physics.Raycast(at + Vector3.up * 2f, Vector3.down, out hit, 5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    {
                        Cracks(hit.point, 1.6f, 4);
                        Burst(hit.point, "mat_smoke", billyDust, 5, 0.7f, 2f, 0.9f, 0.4f, true, false, 0f);
                        Rocks(hit.point, 3, 0.5f, 0.1f);
                    }
                    return null;
                }
                default:
                    return null;
            }
        }

        static void Sweep(Vector3 at, Vector3 fwd, float radius, float half, float tilt, Color c, float width)
        {
            // The forward vector is flattened only to test whether it is nearly vertical; in that
            // case LookRotation uses world forward instead.
            var flat = new Vector3(fwd.x, 0f, fwd.z);
            // The tilt rolls the arc about its own forward axis after it is aimed.
            var rot = Quaternion.LookRotation(flat.sqrMagnitude > 0.0001f ? fwd : Vector3.forward, Vector3.up) * Quaternion.Euler(0f, 0f, tilt);
            // Every sweep root gets a life of 0.35 whatever the width or radius.
            var root = Root(at, 0.35f, null);
            root.transform.rotation = rot;
            var line = new GameObject("sweep").AddComponent<LineRenderer>();
            line.transform.SetParent(root.transform, false);
            line.useWorldSpace = false;
            line.sharedMaterial = Mat("mat_tracer", c);
            line.startColor = line.endColor = c;
            var points = new Vector3[24];
            for (int i = 0; i < 24; i++)
            {
                // Dividing by 23 puts the first and last of the 24 points exactly on -half and
                // +half: with half 60 the arc runs from -60 to +60 degrees around the root's
                // forward axis.
                float a = Mathf.Lerp(-half, half, i / 23f) * Mathf.Deg2Rad;
                points[i] = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * radius;
            }
            // The width rises from 0.1 to full at three quarters along the line, then tapers to 0
            // at the far end.
            line.widthCurve = new AnimationCurve(new Keyframe(0f, 0.1f), new Keyframe(0.75f, 1f), new Keyframe(1f, 0f));
            // Large arcs are drawn thicker: radius 6 doubles the width, while any radius up to 3
            // keeps it as given.
            line.widthMultiplier = width * Mathf.Max(1f, radius / 3f);
            var sweep = root.AddComponent<SweepLine>();
            // The arc points go to SweepLine together with the line, rather than being set on the
            // line here.
            sweep.Points = points;
            sweep.Line = line;
        }

        static GameObject BillyBashdown(string moment, Vector3 at, float radius, Transform follow)
        {
            switch (moment)
            {
                case "cast":
                    Burst(at, "mat_smoke", billyDust, 6, 0.7f, 2.5f, 1f, 0.6f, true, false, 0f);
                    Burst(at + Vector3.up * 2f, "mat_spark", billyPink, 10, 0.35f, 3f, 0.06f, 0.2f, false, false, 0f);
                    return null;
                case "loop":
                {
                    // The loop root has a life of 0 and follows the given transform; the caller
                    // keeps it and ends it with Stop.
                    var root = Root(at, 0f, follow);
                    var streak = new GameObject("streak");
                    streak.transform.SetParent(root.transform, false);
                    // The trail sits one unit above the root so it streaks at body height rather
                    // than along the ground.
                    streak.transform.localPosition = Vector3.up;
                    Trail(streak, billyPink, 0.35f, 0.25f);
                    Particles(root, "mat_spark", billyGrit, 60f, 0, 0.4f, 2f, 0.07f, 0.5f, true, false, false, false, 1f, 0f, false);
                    return root;
                }
                case "hit":
                    // A radius of 6 or more picks the big variant of the smash.
                    Smash(at, radius, radius >= 6f);
                    Nail(at);
                    return null;
                case "wave":
                    Ring(at + Vector3.up * 0.2f, billyPink, 0.5f, radius, 0.3f, 0.5f, false);
                    // This smoke gets its own 1.2 second root, 0.2 units up, separate from the
                    // ring.
                    Particles(Root(at + Vector3.up * 0.2f, 1.2f, null), "mat_smoke", billyDust, 0f, 18, 0.9f, radius * 1.6f, 0.9f, 0.5f, true, false, false, false, 0f, 0f, true);
                    Rocks(at, 6, radius * 0.5f, 0.12f);
                    return null;
                default:
                    return null;
            }
        }

        static void Smash(Vector3 at, float radius, bool big)
        {
            // The big variant multiplies sizes and counts by 1.6: the smoke count 22 becomes 35
            // after truncation, grit sparks 40 become 64 and pink sparks 20 become 32.
            float k = big ? 1.6f : 1f;
            Burst(at + Vector3.up * 0.5f, "mat_glow", billyHot, 3, 0.2f, 0f, 2.5f * k, 0.2f, false, false, 0f);
            Flash(at + Vector3.up, billyPink, radius * 2.5f, 0.4f, 7f);
            Ring(at + Vector3.up * 0.25f, billyPink, 0.5f, radius, 0.4f, big ? 1f : 0.6f, false);
            Ring(at + Vector3.up * 0.25f, billyHot, 0.3f, radius * 0.4f, 0.25f, 0.5f, false);
            Burst(at, "mat_smoke", billyDust, (int)(22f * k), 1.4f, radius * 1.1f, 2f * k, 1f, true, false, 0f);
            Burst(at, "mat_smoke", billyDust, (int)(8f * k), 1.2f, 3f, 1.6f * k, 0.8f, false, true, 0f);
            Burst(at, "mat_spark", billyGrit, (int)(40f * k), 0.9f, 14f, 0.1f, 0.5f, false, true, 2.5f);
            Burst(at, "mat_spark", billyPink, (int)(20f * k), 0.4f, 10f, 0.07f, 0.4f, false, true, 0f);
            Scorch(at, 1.4f * k, 4f);
            // Crack length, rock spread and shake range follow radius, while the big flag sets the
            // crack, spike and rock counts and the shake strength.
            Cracks(at, radius * 0.55f, big ? 10 : 7);
            Spikes(at, 1.6f * k, big ? 9 : 6, 1.1f * k);
            Rocks(at, big ? 14 : 8, radius * 0.6f, 0.22f);
            Shake(at, radius * 3f, big ? 2.2f : 1.4f, big ? 0.45f : 0.3f);
        }

        static void Nail(Vector3 at)
        {
            var built = PropModels.Build("billy_nail_prop");
            // When the nail prop cannot be built, nothing is spawned.
            if (built == null) return;
            var root = Root(at, 1.4f, null);
            built.Root.transform.SetParent(root.transform, false);
            // Each nail gets a random yaw and up to 8 degrees of random tilt on X and Z so
            // repeated hits do not look identical.
            built.Root.transform.localRotation = Quaternion.Euler(Random.Range(-8f, 8f), Random.Range(0f, 360f), Random.Range(-8f, 8f));
            // NailSink gets a 0.9 second delay, inside the 1.4 second life of its root.
            built.Root.AddComponent<NailSink>().Delay = 0.9f;
        }

        static GameObject BillyRam(string moment, Vector3 at, float radius, Transform follow)
        {
            switch (moment)
            {
                case "cast":
                {
                    var root = Root(at, 0f, follow);
                    var horns = new GameObject("horns");
                    horns.transform.SetParent(root.transform, false);
                    // The horn anchor sits 2.1 units above the root and holds a glow and a point
                    // light.
                    horns.transform.localPosition = Vector3.up * 2.1f;
                    Particles(horns, "mat_glow", billyPink, 14f, 0, 0.25f, 0f, 0.9f, 0.2f, false, false, false, false, 0f, 0f, false);
                    Light(horns, billyPink, 4f, 2.5f, Vector3.zero);
                    Particles(root, "mat_smoke", billyDust, 18f, 0, 0.6f, 1.5f, 0.6f, 0.4f, true, false, true, false, 0f, 0f, false);
                    Particles(root, "mat_spark", billyGrit, 40f, 0, 0.5f, 3f, 0.06f, 0.3f, true, false, true, false, 2f, 0f, false);
                    // The cast root is returned so the caller can end it with Stop when the charge
                    // ends.
                    return root;
                }
                case "loop":
                {
                    var root = Root(at, 0f, follow);
                    foreach (float x in new[] { -0.35f, 0.35f })
                    {
                        var horn = new GameObject("horn");
                        horn.transform.SetParent(root.transform, false);
                        // Two trails mirrored at x = -0.35 and x = 0.35, 2 units up and 0.4
                        // forward, trace horn tips while the ram continues.
                        horn.transform.localPosition = new Vector3(x, 2f, 0.4f);
                        Trail(horn, billyPink, 0.18f, 0.2f);
                    }
                    Particles(root, "mat_smoke", billyDust, 30f, 0, 0.7f, 1.2f, 0.7f, 0.5f, true, false, false, false, 0f, 0f, false);
                    Particles(root, "mat_spark", billyGrit, 70f, 0, 0.45f, 4f, 0.07f, 0.5f, true, false, true, false, 2f, 0f, false);
                    return root;
                }
                case "hit":
                {
                    Burst(at + Vector3.up * 1.2f, "mat_glow", billyHot, 3, 0.2f, 0f, 3f, 0.2f, false, false, 0f);
                    Flash(at + Vector3.up * 1.5f, billyPink, radius * 2.5f, 0.45f, 8f);
                    Ring(at + Vector3.up * 0.25f, billyPink, 0.5f, radius, 0.45f, 1f, false);
                    Burst(at, "mat_smoke", billyDust, 26, 1.5f, radius * 1.1f, 2.2f, 1.2f, true, false, 0f);
                    Burst(at, "mat_spark", billyGrit, 45, 1f, 15f, 0.1f, 0.6f, false, true, 2.5f);
                    Burst(at + Vector3.up, "mat_spark", billyPink, 24, 0.4f, 12f, 0.07f, 0.3f, false, false, 0f);
                    Cracks(at, radius, 10);
                    Rocks(at, 12, radius * 0.7f, 0.26f);
                    Shake(at, radius * 3f, 2f, 0.4f);
                    var root = Root(at, 0.9f, null);
                    var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    // The collider is removed so the sphere cannot block characters or physics.
                    Object.Destroy(sphere.GetComponent<Collider>());
                    sphere.transform.SetParent(root.transform, false);
                    // Unity's sphere primitive has a diameter of 1, so scaling by twice the radius
                    // gives a sphere with the hit radius. It lives under a root with a 0.9 second
                    // life.
                    sphere.transform.localScale = Vector3.one * radius * 2f;
                    sphere.GetComponent<MeshRenderer>().sharedMaterial = Mat("mat_area", billyPink);
                    return null;
                }
                default:
                    return null;
            }
        }

        static GameObject BillyFloat(string moment, Vector3 at, float seconds, Transform follow)
        {
            // Only the loop moment has an effect; every other moment returns null.
            if (moment != "loop") return null;
            // The root outlives the emission by 0.3 seconds so particles can fade: seconds 2 gives
            // a life of 2.3 and a stop at 2, while seconds 0 gives a life of 0.8 and a stop at
            // 0.3.
            var root = Root(at, Mathf.Max(0.5f, seconds) + 0.3f, follow);
            Particles(root, "mat_spark", billyGrit, 30f, 0, 0.8f, 0.5f, 0.07f, 0.6f, true, false, false, false, 2f, 0f, false);
            Particles(root, "mat_smoke", billyDust, 5f, 0, 0.9f, 0.3f, 0.6f, 0.5f, true, false, false, false, 0.3f, 0f, false);
            Particles(root, "mat_glow", billyMagenta, 5f, 0, 0.4f, 0f, 1.6f, 0.2f, false, false, false, false, 0f, 0f, false);
            // StopAfter receives the emission time, so this effect does not depend on the caller
            // calling Stop.
            root.AddComponent<StopAfter>().After = Mathf.Max(0.3f, seconds);
            return root;
        }

        static GameObject BillyDodge(string moment, Vector3 at, Transform follow)
        {
            switch (moment)
            {
                case "cast":
                {
                    Burst(at, "mat_smoke", billyDust, 6, 0.6f, 2.5f, 0.8f, 0.4f, false, false, 0f);
                    Burst(at, "mat_spark", billyPink, 10, 0.25f, 6f, 0.06f, 0.2f, false, false, 0f);
                    // The dodge cast plays a burst at the start point and also returns a following
                    // root with two horn trails, which the caller can end with Stop.
                    var root = Root(at, 0f, follow);
                    foreach (float x in new[] { -0.3f, 0.3f })
                    {
                        var horn = new GameObject("horn");
                        horn.transform.SetParent(root.transform, false);
                        horn.transform.localPosition = new Vector3(x, 1f, 0.3f);
                        Trail(horn, billyPink, 0.15f, 0.25f);
                    }
                    return root;
                }
                case "hit":
                    Burst(at, "mat_spark", billyGrit, 12, 0.45f, 8f, 0.07f, 0.2f, false, false, 2f);
                    Burst(at, "mat_glow", billyPink, 2, 0.15f, 0f, 1.2f, 0.2f, false, false, 0f);
                    Rocks(at, 3, 0.5f, 0.1f);
                    return null;
                default:
                    return null;
            }
        }

        static GameObject BillyChainSlam(string moment, Vector3 at, float radius)
        {
            // Only the hit moment has an effect; every other moment returns null.
            if (moment != "hit") return null;
            Burst(at, "mat_smoke", billyDust, 14, 1.3f, 3f, 1.6f, 0.8f, true, false, 0f);
            Burst(at, "mat_smoke", billyDust, 6, 1f, 4f, 1.2f, 0.4f, false, true, 0f);
            Burst(at, "mat_spark", billyGrit, 20, 0.8f, 10f, 0.08f, 0.4f, false, true, 2.5f);
            // The ring grows to 1.5 times the radius, wider than the cracks and the rock spread.
            Ring(at + Vector3.up * 0.2f, billyPink, 0.3f, radius * 1.5f, 0.3f, 0.5f, false);
            Scorch(at, radius * 0.5f, 3f);
            Cracks(at, radius, 5);
            Rocks(at, 5, radius, 0.18f);
            // The shake range here is a fixed 25 units rather than scaled by radius.
            Shake(at, 25f, 1.2f, 0.3f);
            return null;
        }

        public static GameObject Chains(CharacterBody owner, List<CharacterBody> victims, float throwTime, float life, Transform from = null)
        {
            // A missing owner or a null or empty victim list yields null and no effect.
            if (!owner || victims == null || victims.Count == 0) return null;
            var root = Root(owner.corePosition, life, null);
            var fx = root.AddComponent<ChainFx>();
            var muzzle = Fx.Muzzle(owner, false);
            // The chains start from the explicit transform when it is given, else from the owner's
            // muzzle, else from the owner's core.
            fx.From = from ? from : muzzle ? muzzle : owner.coreTransform;
            fx.Owner = owner;
            // The throw time is kept at 0.05 or more so it is never zero.
            fx.Throw = Mathf.Max(0.05f, throwTime);
            // The victims are copied into a new list, so later changes to the caller's list do not
            // reach ChainFx.
            fx.Victims = new List<CharacterBody>(victims);
            // ChainTemplate writes the link length and axis straight into ChainFx's fields.
            fx.Template = ChainTemplate(out fx.LinkLength, out fx.LinkAxis);
            foreach (var v in victims)
            {
                // Destroyed or null victims are skipped for the bursts; they stay in the copied
                // list.
                if (!v) continue;
                Burst(v.corePosition, "mat_spark", billyPink, 14, 0.35f, 6f, 0.09f, 0.2f, false, false, 0f);
                // Each victim gets a glow that follows its core for the whole life, sized 1.6 plus
                // the body radius.
                Particles(Root(v.corePosition, life, v.coreTransform), "mat_glow", billyPink, 10f, 0, 0.25f, 0f, 1.6f + v.radius, 0.2f, false, false, false, false, 0f, 0f, false);
            }
            if (fx.From) Burst(fx.From.position, "mat_glow", billyPink, 2, 0.25f, 0f, 1.8f, 0.2f, false, false, 0f);
            return root;
        }

        static GameObject ChainTemplate(out float length, out Vector3 axis)
        {
            // The template is built lazily and rebuilt after it has been destroyed. If the build
            // fails, the cached value is returned, together with the length and axis from the last
            // successful build.
            if (!chainTemplate)
            {
                var built = PropModels.Build("billy_chain_prop");
                if (built != null)
                {
                    chainTemplate = built.Root;
                    // Kept inactive and marked DontDestroyOnLoad, the template persists across
                    // scene loads.
                    chainTemplate.SetActive(false);
                    Object.DontDestroyOnLoad(chainTemplate);
                    var bounds = default(Bounds);
                    bool first = true;
                    // The pass includes inactive children because the template has just been
                    // deactivated. The first valid mesh sets the bounds and the rest are
                    // encapsulated into them, so the union does not also take in the origin from
                    // default bounds.
                    foreach (var mf in chainTemplate.GetComponentsInChildren<MeshFilter>(true))
                    {
                        if (!mf.sharedMesh) continue;
                        if (first) { bounds = mf.sharedMesh.bounds; first = false; }
                        else bounds.Encapsulate(mf.sharedMesh.bounds);
                    }
                    Vector3 size = bounds.size;
                    // The link axis is the longest side of the bounds, with ties going to X and
                    // then Y: a size of (0.2, 0.2, 0.6) picks forward, and the length is then 0.6.
                    chainAxis = size.x >= size.y && size.x >= size.z ? Vector3.right : size.y >= size.z ? Vector3.up : Vector3.forward;
                    // The length is kept at 0.05 or more, so a template without meshes still
                    // reports a positive length.
                    chainLength = Mathf.Max(0.05f, Vector3.Dot(size, chainAxis));
                }
            }
            length = chainLength;
            axis = chainAxis;
            return chainTemplate;
        }

        static void Rocks(Vector3 at, int count, float spread, float size)
        {
            for (int i = 0; i < count; i++)
            {
                var rock = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // Rocks sit on the debris layer and keep the cube's collider, so they fall and
                // bounce as rigidbodies.
                rock.layer = LayerIndex.debris.intVal;
                rock.transform.position = at + Vector3.up * 0.4f + Random.insideUnitSphere * 0.3f;
                rock.transform.rotation = Random.rotation;
                float s = size * Random.Range(0.6f, 1.5f);
                rock.transform.localScale = new Vector3(s * Random.Range(0.8f, 1.4f), s * Random.Range(0.5f, 1f), s * Random.Range(0.8f, 1.3f));
                // Colours cycle through rockColors by index, and every rock of one colour shares a
                // single cached material.
                rock.GetComponent<MeshRenderer>().sharedMaterial = RockMat(rockColors[i % rockColors.Length]);
                var body = rock.AddComponent<Rigidbody>();
                body.mass = 0.5f;
                Vector3 dir = Random.onUnitSphere;
                // The vertical part is made positive and raised by 0.6, so every rock is thrown
                // upward even when the random direction pointed down.
                dir.y = Mathf.Abs(dir.y) + 0.6f;
                // Speed is 4 to 9 times a factor of spread × 0.25 + 0.5, kept at 0.6 or more:
                // spread 0 gives 0.6, 0.5 gives 0.625 and 4 gives 1.5.
                body.velocity = dir.normalized * Random.Range(4f, 9f) * Mathf.Max(0.6f, spread * 0.25f + 0.5f);
                body.angularVelocity = Random.insideUnitSphere * 15f;
                float over = Random.Range(1.8f, 2.8f);
                rock.AddComponent<RockFade>().Over = over;
                // RockFade and Destroy use the same random span of 1.8 to 2.8 seconds, so the fade
                // ends as the rock is removed.
                Object.Destroy(rock, over);
            }
        }

        static void Spikes(Vector3 at, float ringRadius, int count, float height)
        {
            var root = Root(at, 1.6f, null);
            for (int i = 0; i < count; i++)
            {
                // Spikes are spread evenly around the circle, each moved by up to a fifth of a
                // step: with 6 spikes the step is 60 degrees and each can shift 12 degrees.
                float a = (i + Random.Range(-0.2f, 0.2f)) * Mathf.PI * 2f / count;
                Vector3 offset = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * ringRadius * Random.Range(0.8f, 1.15f);
                Vector3 pos = at + offset;
                RaycastHit hit;
                // The ray starts 2 units above the ring point and reaches 4 down, so spikes snap
                // to ground up to 2 units above or below; with no ground hit they stay at the
                // height of at.
                if (Physics.Raycast(pos + Vector3.up * 2f, Vector3.down, out hit, 4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    pos = hit.point;
                var spike = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(spike.GetComponent<Collider>());
                // Parenting keeps world position, and the position is then set directly in world
                // space.
                spike.transform.SetParent(root.transform, true);
                spike.transform.position = pos;
                // A random yaw of up to 90 degrees is applied first, then a 15 to 35 degree tilt
                // about the horizontal axis at right angles to the spike's direction from the
                // centre.
                spike.transform.rotation = Quaternion.AngleAxis(Random.Range(15f, 35f), Vector3.Cross(Vector3.up, offset.normalized)) * Quaternion.Euler(0f, Random.Range(0f, 90f), 0f);
                spike.GetComponent<MeshRenderer>().sharedMaterial = RockMat(rockColors[i % rockColors.Length]);
                // The final size is handed to SpikeRise; the height varies by 0.8 to 1.3 and the
                // whole size by a further 0.8 to 1.2.
                spike.AddComponent<SpikeRise>().Size = new Vector3(0.45f, height * Random.Range(0.8f, 1.3f), 0.45f) * Random.Range(0.8f, 1.2f);
            }
        }

        static GameObject RatKing(string id, string moment, Vector3 at, float radius, Transform follow)
        {
            // An unknown id yields null and no effect.
            switch (id)
            {
                case "ratking_gun": return RatKingGun(moment, at, follow);
                case "ratking_scrap": return RatKingScrap(moment, at, radius, follow);
                case "ratking_ring": return RatKingRing(moment, at, radius);
                case "ratking_banner": return RatKingBanner(moment, at, radius, follow);
                case "ratking_swarm": return RatKingSwarm(moment, at);
                default: return null;
            }
        }

        static GameObject RatKingGun(string moment, Vector3 at, Transform follow)
        {
            switch (moment)
            {
                case "muzzle":
                    // The muzzle moment layers a brief glow, a smoke puff and fast sparks; the hit
                    // moment is a single small spark burst, and any other moment does nothing.
                    Burst(at, "mat_glow", ratBrass, 2, 0.08f, 0f, 0.7f, 0.2f, false, false, 0f);
                    Burst(at, "mat_smoke", ratSmoke, 3, 0.5f, 1.2f, 0.45f, 0.1f, false, false, 0f);
                    Burst(at, "mat_spark", ratBrass, 5, 0.15f, 9f, 0.05f, 0.2f, false, false, 0f);
                    return null;
                case "hit":
                    Burst(at, "mat_spark", ratBrass, 4, 0.2f, 5f, 0.05f, 0.2f, false, false, 1.5f);
                    return null;
                default:
                    return null;
            }
        }
    }
}
