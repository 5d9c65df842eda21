/*
 * Turns named effect moments for the Pocket Satchel, the Pocket Frogs and the Rat King's shapes
 * into particle bursts, rings, flashes, lights, quads and short-lived physics debris. Each entry
 * switches on a moment string. Moments that build a lasting object (satchel loop, tether and
 * drain; grenade aim, loop and fuse; ring loop) return its root GameObject. Every other moment,
 * and any unrecognised id or moment, returns null. RatKing routes by id to one method per shape.
 * The grenade's fuse reaches back into its flight object to set Rattle on its Tumble, and Scrap
 * keeps one lazily built material array in a static field shared by every blast.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace DeadlockOfRain
{
    public static partial class Vfx
    {
        // ---- Pocket Satchel --------------------------------------------------

        /// <summary>Pocket Satchel's moments. `to` is where a drain ends (only "drain" uses it).</summary>
        static GameObject PocketSatchel(string moment, Vector3 at, float radius, Transform follow, Vector3? to)
        {
            // Only "loop", "tether" and "drain" hand back a root. "cast", "enter" and "end" spawn
            // their pieces and return null, as does any unknown moment.
            switch (moment)
            {
                case "cast":
                    Burst(at, "mat_smoke", pocketSmoke, 14, 0.7f, 2f, 0.8f, 0.6f);
                    Burst(at, "mat_glow", pocketSpirit, 10, 0.4f, 3f, 0.3f, 0.5f);
                    return null;
                case "loop":
                    {
                        // The loop is the one satchel moment passed the follow transform. The
                        // returned g is the only handle to everything parented under it below.
                        var g = Root(at, 0f, follow);
                        // Quiet: at this size, peak intensity does not read as light, it reads as a torch.
                        Particles(g, "mat_glow", pocketSpirit, 30f, 0, 0.5f, 0.4f, 0.5f, 0.5f);
                        Particles(g, "mat_smoke", pocketSmoke, 6f, 0, 1f, 0.3f, 0.6f, 0.4f, true);
                        Light(g, pocketSpirit, 7f, 2.5f);
                        // The enlarged satchel's mark: a larger floored ring under it, flecked with little fires.
                        var gnd = new GameObject("ground");
                        gnd.transform.SetParent(g.transform, false);
                        // The 0.1 lift above the floor keeps the ring off the surface it lies on.
                        gnd.transform.position = PocketParts.Floor(at) + Vector3.up * 0.1f;
                        // The Spin goes on a separate "turn" child so only the circle rotates; the
                        // flecks emitted from gnd below stay unrotated.
                        var turn = new GameObject("turn");
                        turn.transform.SetParent(gnd.transform, false);
                        turn.AddComponent<Spin>().DegPerSec = 20f;
                        Circle(turn.transform, pocketPale, radius, 0.07f);
                        Particles(gnd, "mat_glow", pocketSpirit, 30f, 0, 0.8f, 0.6f, 0.25f, radius, false, false, false, false, 0f, 0f, true);
                        return g;
                    }
                case "enter":
                    // Enlarging: widest point of the animation, the one moment that reads as the whole thing.
                    Flash(at, pocketSpirit, 8f, 0.2f, 5f);
                    // The floor ring is sized from radius * 0.6, so a radius of 10 reaches 6,
                    // lifted 0.15 above the floor.
                    Ring(PocketParts.Floor(at) + Vector3.up * 0.15f, pocketPale, 0.5f, radius * 0.6f, 0.4f, 0.3f);
                    Burst(at, "mat_smoke", pocketSmoke, 20, 0.8f, 3.5f, 0.9f, 0.6f);
                    Burst(at, "mat_glow", pocketSpirit, 16, 0.4f, 5f, 0.3f, 0.4f);
                    Burst(at, "mat_spark", pocketPale, 14, 0.35f, 6f, 0.07f, 0.3f);
                    Shake(at, 25f, 2.5f, 0.25f);
                    return null;
                case "tether":
                    {
                        // The tether gets no follow; its look comes from PocketTendrils, given a
                        // tracer material in the spirit colour.
                        var g = Root(at, 0f, null);
                        g.AddComponent<PocketTendrils>().Mat = Mat("mat_tracer", pocketSpirit);
                        return g;
                    }
                case "drain":
                    {
                        // Root gets 0.45 here while the Mover runs for 0.4 seconds.
                        var g = Root(at, 0.45f, null);
                        var m = g.AddComponent<Mover>();
                        // With no `to`, the mover's end equals its start, so the drain glow stays
                        // at `at` instead of failing.
                        m.From = at; m.To = to ?? at; m.Time = 0.4f;
                        Particles(g, "mat_glow", pocketRed, 40f, 0, 0.15f, 0f, 0.3f, 0f, true);
                        return g;
                    }
                case "end":
                    // Collapsing: bursting outward, then everything lifts and the satchel is gone.
                    Flash(at, pocketPale, radius * 1.5f, 0.35f, 6f);
                    // Everything in the collapse scales with radius. For radius 5: splat 3, floor
                    // ring out to 5, glow burst speed 8, sparks 10, shake range 10.
                    PocketSplat(PocketParts.Floor(at) + Vector3.up * 0.3f, radius * 0.6f, pocketSlime, pocketSlimeDark, 4.5f);
                    Ring(PocketParts.Floor(at) + Vector3.up * 0.2f, pocketPale, 1f, radius, 0.45f, 0.35f);
                    Ring(at, pocketSpirit, 0.5f, radius * 0.8f, 0.35f, 0.25f, true);
                    Burst(at, "mat_glow", pocketSpirit, 40, 0.6f, radius * 1.6f, 0.4f, 0.5f);
                    Burst(at, "mat_smoke", pocketSmoke, 18, 1f, radius * 0.5f, 1f, 0.8f);
                    Burst(at, "mat_spark", pocketPale, 30, 0.5f, radius * 2f, 0.08f, 0.4f);
                    Shake(at, radius * 2f, 2f, 0.25f);
                    return null;
            }
            return null;
        }

        // ---- The Pocket Frogs ------------------------------------------------
        // Green and gold, against the satchel's pale smoke: the treasure here is gold.
        static GameObject PocketFrog(string id, string moment, Vector3 at, float radius, float angle)
        {
            // "cast" and "end" share one body, so a frog's arrival and its end look the same.
            switch (moment)
            {
                case "cast":
                case "end":
                    // Poison pools: these frogs are made of it, and tongues drip.
                    PocketSplat(at, Mathf.Max(2f, radius * 0.5f), frogSlime, frogSlimeDark, 4f);
                    Burst(at, "mat_smoke", new Color(0.75f, 0.9f, 0.7f, 1f), 16, 0.8f, 2.5f, radius * 0.4f, radius * 0.3f);
                    Burst(at, "mat_glow", pocketSpirit, 10, 0.4f, 3f, 0.3f, 0.4f);
                    return null;
                case "land":
                    // The double jump lands: the first loud punctuation mark.
                    Burst(at, "mat_dust", new Color(0.55f, 0.5f, 0.45f), 6, 0.6f, 2f, 0.4f, 0.5f, true);
                    PocketSplat(at, 1.6f, frogSlime, frogSlimeDark, 3f);
                    Shake(at, 15f, 1f, 0.15f);
                    return null;
                case "jolt":
                    // The super field ticking: little gold discharges.
                    Burst(at, "mat_smoke", pocketSmoke, 4, 0.5f, 2f, radius * 0.15f, radius * 0.2f, true);
                    // The gold glow is lifted radius * 0.3 above the smoke, e.g. 1.2 units for
                    // radius 4.
                    Burst(at + Vector3.up * radius * 0.3f, "mat_glow", treasure, 4, 0.3f, 3f, 0.25f, radius * 0.2f);
                    Shake(at, 20f, 0.8f, 0.1f);
                    return null;
                case "burst":
                    // The golden blast. The centerpiece of the super.
                    {
                        // top, a quarter radius above `at`, anchors the flashes, the upper ring
                        // and the glow and spark bursts. The floor ring and smoke stay at `at`.
                        var top = at + Vector3.up * radius * 0.25f;
                        Flash(top, treasure, radius * 3f, 0.6f, 8f);
                        Flash(top, gold, radius * 2f, 0.4f, 4f);
                        Ring(at + Vector3.up * 0.2f, treasure, 1f, radius * 1.6f, 0.6f, 0.45f);
                        Ring(top, gold, 0.5f, radius * 1.2f, 0.45f, 0.3f, true);
                        Burst(top, "mat_glow", treasure, 60, 1.1f, radius * 2.2f, 0.5f, radius * 0.2f, false, true, 0.6f);
                        Burst(top, "mat_spark", gold, 70, 1.3f, radius * 2.8f, 0.12f, radius * 0.2f, false, true, 1.2f);
                        Burst(top, "mat_glow", new Color(0.85f, 1f, 0.6f), 30, 1.6f, radius * 0.6f, 0.3f, radius * 0.3f);
                        Burst(at, "mat_smoke", new Color(0.6f, 0.95f, 0.55f, 1f), 30, 1.4f, radius * 0.8f, radius * 0.3f, radius * 0.3f, true);
                        // The golden bar is a line on its own fresh root, from the root's origin
                        // straight up radius * 5, width radius * 0.5. The FadeLine with Life 1.1
                        // goes on the line's object.
                        var bar = Line(Root(at, 1.2f, null).transform, treasure, radius * 0.5f, Vector3.zero, Vector3.up * radius * 5f, "mat_glow");
                        bar.gameObject.AddComponent<FadeLine>().Life = 1.1f;
                        Shake(at, 40f, 4f, 0.4f);
                    }
                    return null;
                case "slam":
                    // Downward Slam / Slam Dunk.
                    {
                        // In this method angle is read only here, as a flag. Above 0.5 selects
                        // Slam Dunk, which raises flash intensity 5 to 8, particle counts (sparks
                        // 50 to 80), shake 5 to 9 and scattered props 4 to 6.
                        var dunk = angle > 0.5f;
                        PocketSplat(at, radius * 0.55f, frogSlime, frogSlimeDark, 5f);
                        // rr is the outer ring's reach and sets the shake range: rr * 3 is radius
                        // * 4.5.
                        float rr = radius * 1.5f;
                        // The floor is found from half a unit above `at`, then lifted 0.15, and
                        // every ring, burst and prop below uses this point.
                        var ground = PocketParts.Floor(at + Vector3.up * 0.5f) + Vector3.up * 0.15f;
                        Flash(ground + Vector3.up, treasure, radius * 2.5f, 0.3f, dunk ? 8f : 5f);
                        Ring(ground, slime, 0.8f, radius, 0.45f, 0.5f);
                        Ring(ground, water, 0.5f, radius * 0.75f, 0.35f, 0.3f);
                        Ring(ground + Vector3.up * 0.1f, new Color(0.9f, 1f, 0.7f), radius, rr, 0.6f, 0.2f);
                        Ring(ground + Vector3.up * 1f, slime, 0.5f, radius * 0.6f, 0.3f, 0.25f, true);
                        Burst(ground, "mat_spark", water, dunk ? 80 : 50, 0.9f, radius * 1.6f, 0.14f, 0.8f, false, true, 2f);
                        Burst(ground, "mat_glow", slime, dunk ? 30 : 20, 0.7f, radius * 1.3f, 0.45f, 0.8f, true);
                        Burst(ground, "mat_smoke", new Color(0.7f, 0.75f, 0.6f, 1f), dunk ? 26 : 16, 1.2f, radius * 0.5f, radius * 0.25f, radius * 0.3f, false, true);
                        Burst(ground, "mat_dust", new Color(0.42f, 0.4f, 0.32f), dunk ? 14 : 9, 1f, radius * 1.2f, 0.18f, 0.6f, false, true, 2.5f);
                        Shake(ground, rr * 3f, dunk ? 9f : 5f, 0.45f);
                        // Props are scattered under the id plus "_prop", so each frog id names its
                        // own prop set.
                        PocketFrogs.Scatter(id + "_prop", ground, radius, dunk ? 6 : 4);
                    }
                    return null;
            }
            return null;
        }

        // ---- The Rat King ----------------------------------------------------

        /// <summary>A little hot puff of sparks.</summary>
        static void RatSparks(Vector3 at, int count, float speed, float life = 0.7f, float angle = 70f)
        {
            // Lifetimes run from 35% of life up to life, speeds from 30% of speed up to speed, and
            // the cap is count + 2. For count 5, speed 6, life 0.35: lifetimes 0.12 to 0.35,
            // speeds 1.8 to 6, at most 7 particles.
            Puff(at, new P { Mat = Mat("mat_spark", ratHot), Count = count, LifeMin = life * 0.35f, LifeMax = life,
                SpeedMin = speed * 0.3f, SpeedMax = speed, SizeMin = 0.05f, SizeMax = 0.10f, A = ratSparkA, B = ratSparkB,
                Shape = Shape.Up, Angle = angle, Radius = 0.2f, Stretch = 3f, Gravity = 2f, Max = count + 2 });
        }

        // ---- The Rat King shapes, and their moments ------------------------------
        // One shape each for the gun, the grenade, the ring, the banner and the swarm.
        static GameObject RatKing(string id, string moment, Vector3 at, float radius, Transform follow)
        {
            // An id outside these five shapes returns null with nothing spawned.
            switch (id)
            {
                case "ratking_gun": return RatKingGun(moment, at, follow);
                case "ratking_scrap": return RatKingScrap(moment, at, radius, follow);
                case "ratking_ring": return RatKingRing(moment, at, radius);
                case "ratking_banner": return RatKingBanner(moment, at, radius, follow);
                case "ratking_swarm": return RatKingSwarm(moment, at);
            }
            return null;
        }

        static GameObject RatKingGun(string moment, Vector3 at, Transform follow)
        {
            switch (moment)
            {
                case "muzzle":
                    // When Every says no for this key and interval, the shot draws nothing at all.
                    if (!Every("ratking_mz", 0.07f)) return null;
                    // A random roll per shot keeps repeated flashes from looking stamped.
                    QuadAt(at, Glow("fx_muzzle", ratHot), 0.6f, 1.6f, 0.09f, Face.Camera, 0f, 0f, 0.25f, Random.Range(0f, 360f));
                    QuadAt(at, Glow("fx_ring_burst", Hex("BC6B2D", 1f)), 0.3f, 1.5f, 0.12f, Face.Camera, 0f, 0f, 0.3f, Random.Range(0f, 360f));
                    // The paper flecks and smoke are extras drawn only when Rich is set; the flash
                    // and ring above always draw.
                    if (Rich)
                    {
                        // A fleck of torn paper, and the breath of the shot behind it.
                        Puff(at, new P { Mat = Glow("fx_fleks", Hex("F6E2B8", 1f)), Count = 4, LifeMin = 0.3f, LifeMax = 0.9f,
                            SpeedMin = 2f, SpeedMax = 7f, SizeMin = 0.05f, SizeMax = 0.10f, A = Hex("F6E2B8", 1f), B = Hex("F48014", 1f),
                            Gravity = 0.8f, Drag = 2f, TilesX = 8, TilesY = 8, SpinMin = -6f, SpinMax = 6f, Max = 5 });
                        // Smoke sits behind a second Every key with a longer interval than the
                        // flash, so it can be skipped on shots that still draw flecks.
                        if (Every("ratking_mz_smoke", 0.2f))
                            Puff(at, new P { Mat = Soft("fx_cloud"), Count = 2, LifeMin = 0.4f, LifeMax = 0.7f,
                                SpeedMin = 0.5f, SpeedMax = 1.5f, SizeMin = 0.4f, SizeMax = 0.6f, A = Hex("9C9C9C", 0.4f), B = Hex("606060", 0.15f),
                                Size0 = 0.5f, Size1 = 1.6f, Drag = 2f, Max = 3 });
                    }
                    // Both gun moments break to the final return null; the gun never hands back a
                    // root.
                    break;

                case "hit":
                    if (!Every("ratking_hit", 0.06f)) return null;
                    QuadAt(at, Glow("fx_star", Hex("FFE8C8", 1f)), 0.3f, 0.9f, 0.1f, Face.Camera, 0f, 0f, 0.3f, Random.Range(0f, 360f));
                    RatSparks(at, 5, 6f, 0.35f);
                    break;
            }
            return null;
        }

        /// <summary>The grenade: its aim, its flight, its fuse, and the blast that ends it.</summary>
        static GameObject RatKingScrap(string moment, Vector3 at, float radius, Transform follow)
        {
            switch (moment)
            {
                case "aim":
                    {
                        // The aim marker: a flattened area sphere, a glowing edge with sparks, and
                        // an arc line, all under one root with no follow.
                        var g = Root(at, 0f, null);
                        var pool = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                        // The primitive's collider is removed so the marker is only seen and takes
                        // no part in collisions.
                        Object.Destroy(pool.GetComponent<Collider>());
                        pool.transform.SetParent(g.transform, false);
                        // Scale is a diameter, so radius * 2 makes the sphere match the blast
                        // radius.
                        pool.transform.localScale = Vector3.one * radius * 2f;
                        pool.GetComponent<MeshRenderer>().sharedMaterial = Mat("mat_area", ratGold);
                        var edge = new GameObject("edge"); edge.transform.SetParent(g.transform, false);
                        edge.transform.localPosition = Vector3.up * 0.3f;
                        // The edge ring is 2.15 radii across, a little wider than the pool, so it
                        // frames the area.
                        Quad(edge, Glow("fx_ring_soft", ratDeepAmber), radius * 2.15f, radius * 2.15f, 1f, Face.Ground, 30f, 0.08f, 0.3f);
                        Emit(edge, new P { Mat = Mat("mat_spark", ratHot), Rate = 18, LifeMin = 0.3f, LifeMax = 0.4f,
                            SpeedMin = 1f, SpeedMax = 1.8f, SizeMin = 0.05f, SizeMax = 0.07f, A = ratSparkA, B = ratSparkB,
                            Shape = Shape.Ring, Radius = radius, Max = 10 }, "sparks");
                        // The arc's two points start at zero, so as built here it has no length.
                        var arc = Line(g.transform, ratBrass, 0.1f, Vector3.zero, Vector3.zero, "mat_tracer");
                        arc.name = "arc";
                        // World space means later positions for the arc are world points, not
                        // offsets from g.
                        arc.useWorldSpace = true;
                        // Width starts at 30% and is full by 15% along the line, so the throw end
                        // tapers.
                        arc.widthCurve = new AnimationCurve(new Keyframe(0f, 0.3f), new Keyframe(0.15f, 1f), new Keyframe(1f, 1f));
                        return g;
                    }

                case "loop":
                    {
                        var g = Root(at, 0f, follow);
                        // Build may return null; the else branch stands in a cube.
                        var model = PropModels.Build("ratking_grenade_prop");
                        if (model != null)
                        {
                            model.Root.transform.SetParent(g.transform, false);
                            model.Root.transform.localScale = Vector3.one * ModelBuilder.GlobalScale;
                            var tumble = new GameObject("tumble");
                            tumble.transform.SetParent(g.transform, false);
                            // The model is reparented under a "tumble" wrapper with its local
                            // values kept, so the spin is applied to the wrapper and the model
                            // keeps its GlobalScale.
                            model.Root.transform.SetParent(tumble.transform, false);
                            tumble.AddComponent<Tumble>().DegPerSec = 420f;
                        }
                        else
                        {
                            // Without the model: a small tumbling block.
                            var can = GameObject.CreatePrimitive(PrimitiveType.Cube);
                            Object.Destroy(can.GetComponent<Collider>());
                            can.transform.SetParent(g.transform, false);
                            can.transform.localScale = Vector3.one * 0.45f;
                            // The cube gets a fresh Material on every call, unlike the cached
                            // scrap materials.
                            can.GetComponent<MeshRenderer>().sharedMaterial = new Material(ModelBuilder.Template) { color = ratGrime };
                            can.AddComponent<Tumble>().DegPerSec = 420f;
                        }
                        Ribbon(g, Glow("fx_beam", Hex("FF993F", 1f)), Hex("FF993F", 1f), Hex("3D2013", 1f), 0.35f, 0.4f, 0f);
                        Emit(g, new P { Mat = Mat("mat_spark", ratHot), Rate = 26f, LifeMin = 0.3f, LifeMax = 0.7f,
                            SpeedMin = 1f, SpeedMax = 2.5f, SizeMin = 0.04f, SizeMax = 0.07f, A = Hex("FFBB74", 1f), B = Hex("F23E0D", 1f),
                            Stretch = 2f, Gravity = 1f, Max = 16 }, "sparks");
                        Quad(g, Glow("fx_glow", new Color(1f, 0.55f, 0.2f, 0.8f)), 0.8f, 0.8f, 1f, Face.Camera, 0f, 0.08f, 0.3f);
                        // Flicker goes on the light's own object.
                        Light(g, new Color(1f, 0.6f, 0.25f), 4f, 1.5f).gameObject.AddComponent<Flicker>();
                        return g;
                    }

                case "sit":
                    {
                        // The fuse: a growing light, a fountain of sparks, and a spiral on the ground.
                        var g = Root(at, 1.5f, follow);
                        // The fuse light starts from radius * 0.8, and GrowLight is set to reach 9
                        // over 0.8 seconds.
                        var grow = Light(g, new Color(1f, 0.45f, 0.15f), radius * 0.8f, 1f, Vector3.up * 0.5f).gameObject.AddComponent<GrowLight>();
                        grow.To = 9f;
                        grow.Over = 0.8f;
                        Emit(g, new P { Mat = Mat("mat_spark", ratHot), Rate = 50f, LifeMin = 0.25f, LifeMax = 0.4f,
                            SpeedMin = 2f, SpeedMax = 4.5f, SizeMin = 0.05f, SizeMax = 0.07f, A = ratSparkA, B = ratSparkB,
                            Shape = Shape.Up, Angle = 50f, Stretch = 2.5f, Gravity = 1.5f, Max = 22 }, "sparks");
                        Quad(g, Glow("fx_glow", new Color(1f, 0.4f, 0.1f, 0.8f)), 1.6f, 1.6f, 1f, Face.Camera, 0f, 0.08f, 0.3f);
                        // The spiral lies on the ground 0.1 up and turns at -400, against the aim
                        // ring's positive spin.
                        Quad(g, Glow("fx_ring_spiral", new Color(1f, 0.56f, 0.18f, 0.7f)), 2.4f, 2.4f, 1f, Face.Ground, -400f, 0.08f, 0.3f, Vector3.up * 0.1f);
                        // The fuse reaches into the follow transform for a Tumble, such as the one
                        // the "loop" moment adds, and sets Rattle. Without a follow, or without a
                        // Tumble under it, nothing rattles.
                        if (follow)
                        {
                            var tumble = follow.GetComponentInChildren<Tumble>();
                            if (tumble) tumble.Rattle = true;
                        }
                        return g;
                    }

                case "hit":
                    // A hit gives the small blast; "end" gives the big one.
                    ScrapBlast(at, radius, false);
                    return null;

                case "end":
                    ScrapBlast(at, radius, true);
                    return null;
            }
            return null;
        }

        /// <summary>The grenade's blast; `big` is the final one.</summary>
        static void ScrapBlast(Vector3 at, float radius, bool big)
        {
            // k scales counts for the big blast. Truncation gives 6 to 9 fire puffs, 26 to 41
            // sparks, 10 to 16 flecks and 7 to 11 dust puffs.
            float k = big ? 1.6f : 1f;
            // Only the centre glow and star quads use the capped r. For radius 12 the big glow
            // reaches 12 (8 * 1.5), while the ground ring still reaches 24.
            float r = Mathf.Min(radius, 8f);
            var ground = Ground(at, 0.08f);
            QuadAt(at + Vector3.up * 0.5f, Glow("fx_glow", new Color(1f, 0.6f, 0.25f, 0.8f)), r * 0.4f, r * (big ? 1.5f : 1.1f), 0.2f, Face.Camera, 0f, 0f, 0.2f, 0f);
            if (big)
                QuadAt(at + Vector3.up * 0.5f, Glow("fx_star", Hex("FFF0DC", 0.8f)), r * 0.3f, r * 1.1f, 0.16f, Face.Camera, 0f, 0f, 0.2f, Random.Range(0f, 360f));
            // The ground ring and burst use the raw radius. The small blast's ring fades in 0.3
            // against the big one's 0.4.
            QuadAt(ground, Glow("fx_ring", Hex("FF902F", 1f)), 0.6f, radius * 2f, big ? 0.4f : 0.3f, Face.Ground, 0f, 0.04f, 0.3f, 0f);
            QuadAt(ground, Glow("fx_ring_burst", Hex("FFF0DC", 0.8f)), 0.5f, radius * 1.3f, 0.25f, Face.Ground, 0f, 0.04f, 0.3f, Random.Range(0f, 360f));
            // The dark puff is the blast's scorch: 3.5 on a small blast, 5 on the big one.
            QuadAt(ground, Soft("fx_puff", Hex("121212", 0.7f)), radius * 0.7f, radius * 0.95f, big ? 5f : 3.5f, Face.Ground, 0f, 0.03f, 0.7f, Random.Range(0f, 360f));
            Burst(at, "mat_fire_puff", new Color(1f, 0.55f, 0.2f), N((int)(6f * k)), 0.4f, radius * 1.2f, 1.2f * k, 0.4f, false, true);
            RatSparks(at + Vector3.up * 0.2f, (int)(26f * k), radius * 2.2f, 0.9f);
            Puff(at + Vector3.up * 0.3f, new P { Mat = Soft("fx_fleks", Color.white), Count = (int)(10f * k), LifeMin = 0.5f, LifeMax = 1f,
                SpeedMin = radius * 0.6f, SpeedMax = radius * 1.8f, SizeMin = 0.1f, SizeMax = 0.26f, A = Hex("D5D5D5", 1f), B = Hex("7D99FF", 1f),
                Shape = Shape.Up, Angle = 60f, Gravity = 2.4f, FadeIn = 0.02f, FadeOutFrom = 0.8f, TilesX = 8, TilesY = 8,
                SpinMin = -9f, SpinMax = 9f, Max = (int)(10f * k) + 2 });
            DustPuffs(at + Vector3.up * 0.3f, (int)(7f * k), 2f * k, radius * 0.9f, 1.5f, Hex("AC9371", 0.7f), Hex("535353", 0.4f), true, 0.6f);
            // The big blast gets a Flash at intensity 7; the small one a Glint at 5, both reaching
            // radius * 3.
            if (big)
                Flash(at + Vector3.up, new Color(1f, 0.6f, 0.25f), radius * 3f, 0.45f, 7f);
            else
                Glint(at + Vector3.up, new Color(1f, 0.6f, 0.25f), radius * 3f, 0.3f, 5f);
            Scrap(at, big ? 10 : 6, radius);
            // Shake reaches radius * 4; the big blast is stronger (3.5 against 1.6) and longer
            // (0.55 against 0.3).
            Shake(at, radius * 4f, big ? 3.5f : 1.6f, big ? 0.55f : 0.3f);
        }

        /// <summary>A dark burn mark on the ground.</summary>
        static void Scorch(Vector3 at, float radius, float life)
        {
            // The burn quad grows from 1.8 to 2.2 radii on the ground under `at`, with a random
            // turn.
            QuadAt(Ground(at, 0.08f), Soft("fx_puff", new Color(0.06f, 0.05f, 0.04f, 0.6f)), radius * 1.8f, radius * 2.2f, life, Face.Ground, 0f, 0.03f, 0.7f, Random.Range(0f, 360f));
        }

        /// <summary>Bits of metal flung out by a blast, left to physics for a few seconds.</summary>
        static void Scrap(Vector3 at, int count, float radius)
        {
            // The three scrap materials are built once and kept in scrapMats for every later
            // blast.
            if (scrapMats == null)
            {
                var colors = new[] { new Color(0.45f, 0.43f, 0.4f), new Color(0.6f, 0.5f, 0.3f), new Color(0.3f, 0.28f, 0.26f) };
                scrapMats = new Material[colors.Length];
                for (int i = 0; i < colors.Length; i++)
                    scrapMats[i] = new Material(ModelBuilder.Template) { color = colors[i] };
            }
            for (int i = 0; i < count; i++)
            {
                // i % 3 picks the piece: 0 is a flat disc cylinder, 1 a thin plate, 2 a small rod.
                // With three materials, each shape always gets the same colour.
                var bit = GameObject.CreatePrimitive(i % 3 == 0 ? PrimitiveType.Cylinder : PrimitiveType.Cube);
                // Pieces go on RoR2's debris layer.
                bit.layer = LayerIndex.debris.intVal;
                // Pieces start 0.4 above the blast point, jittered within 0.3, so they don't all
                // spawn at one spot.
                bit.transform.position = at + Vector3.up * 0.4f + Random.insideUnitSphere * 0.3f;
                bit.transform.rotation = Random.rotation;
                bit.transform.localScale = i % 3 == 1 ? new Vector3(0.35f, 0.03f, 0.25f)
                    : i % 3 == 0 ? new Vector3(0.18f, 0.03f, 0.18f)
                    : new Vector3(0.07f, 0.07f, 0.2f);
                var mr = bit.GetComponent<MeshRenderer>();
                mr.sharedMaterial = scrapMats[i % scrapMats.Length];
                // Shadows are off for these short-lived pieces.
                mr.shadowCastingMode = ShadowCastingMode.Off;
                var body = bit.AddComponent<Rigidbody>();
                body.mass = 0.2f;
                var dir = Random.onUnitSphere;
                // abs(y) + 0.4 keeps every launch direction at least partly upward before
                // normalising.
                dir.y = Mathf.Abs(dir.y) + 0.4f;
                // Speed is 0.6 to 1.2 times radius * 1.4, so radius 5 flings pieces at 4.2 to 8.4.
                body.velocity = dir.normalized * Random.Range(0.6f, 1.2f) * radius * 1.4f;
                body.angularVelocity = Random.insideUnitSphere * 20f;
                // Each piece is destroyed after 2 to 3 seconds.
                Object.Destroy(bit, Random.Range(2f, 3f));
            }
        }

        /// <summary>The area on the ground, its bites, and the dust when it ends.</summary>
        static GameObject RatKingRing(string moment, Vector3 at, float radius)
        {
            switch (moment)
            {
                case "loop":
                    {
                        // The ring area follows the grenade aim's build (collider-less sphere,
                        // raised edge ring) but uses dust clouds instead of sparks.
                        var g = Root(at, 0f, null);
                        var pool = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                        Object.Destroy(pool.GetComponent<Collider>());
                        pool.transform.SetParent(g.transform, false);
                        pool.transform.localScale = Vector3.one * radius * 2f;
                        pool.GetComponent<MeshRenderer>().sharedMaterial = Mat("mat_area", new Color(0.62f, 0.5f, 0.3f));
                        var edge = new GameObject("edge"); edge.transform.SetParent(g.transform, false);
                        edge.transform.localPosition = Vector3.up * 0.2f;
                        // The edge reuses ratDeepAmber at half alpha and turns at 25, against the
                        // aim ring's 30.
                        Quad(edge, Glow("fx_ring_soft", new Color(ratDeepAmber.r, ratDeepAmber.g, ratDeepAmber.b, 0.5f)), radius * 2.1f, radius * 2.1f, 1f, Face.Ground, 25f, 0.08f, 0.3f);
                        // Dust clouds rise from a ring of the area's radius, capped at 14 at a
                        // time.
                        Emit(edge, new P { Mat = Soft("fx_cloud"), Rate = 10, LifeMin = 0.8f, LifeMax = 1.2f,
                            SpeedMin = 0.3f, SpeedMax = 0.8f, SizeMin = 0.8f, SizeMax = 1.3f, A = ratDust, B = ratDustDark,
                            Shape = Shape.Ring, Radius = radius, Size0 = 0.5f, Size1 = 1.4f,
                            FadeIn = 0.15f, FadeOutFrom = 0.4f, SpinMin = -0.5f, SpinMax = 0.5f, Max = 14 }, "dust");
                        return g;
                    }

                case "hit":
                    // Bites share one Every key with a short interval, so many hits in one moment
                    // draw only the first.
                    if (!Every("ratking_nip", 0.05f)) return null;
                    QuadAt(at, Glow("fx_star", ratBite), 0.2f, 0.8f, 0.1f, Face.Camera, 0f, 0f, 0.3f, Random.Range(0f, 360f));
                    Burst(at, "mat_spark", ratBlood, 4, 0.25f, 3f, 0.06f, 0.2f, false, false, 1f);
                    break;

                case "end":
                    // The closing dust uses a fixed count of 8 and spreads to radius * 0.7, lifted
                    // 0.2 off `at`.
                    DustPuffs(at + Vector3.up * 0.2f, 8, 1.4f, radius * 0.7f, 1f, ratDust, ratDustDark, true, radius * 0.6f);
                    return null;
            }
            return null;
        }
    }
}
