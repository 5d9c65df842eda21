/*
 * Builds the ability effects for Abrams (Charge, Haymaker, Slam) and routes Baba ability ids to
 * per-ability builders, with the Baba gun shown in full. Each builder switches on a moment string
 * such as "loop", "cast", "aim", "hit", "wave", "ring" or "muzzle". Each case assembles an effect
 * at a world position from the shared Vfx helpers: quads, emitters, puffs, ribbons, beams, lights
 * and shakes. Many sizes and speeds scale with the radius argument. Moments that leave something
 * standing return the root object they built under, while one-shot moments, unknown moments and
 * unknown Baba ids return null. Several hit and muzzle moments are rate-limited through Every with
 * a per-effect key, and the Rich flag adds extra pieces.
 */
using System;
using System.Linq;
using UnityEngine;

namespace DeadlockOfRain
{
    public static partial class Vfx
    {
        // ------------------------------------------------------------------
        // ABRAMS

        // ── Charge ───────────────────────────────────────────────────────
        // Hold: lantern eyes and arcs in front, a ribbon off each shoulder,
        // a cold ribbon and a dust ring at the feet. Cast: ground rings,
        // dust and a glint. Hit: a burst, a soft glow, sparks and dust.
        static GameObject AbramsCharge(string moment, Vector3 at, Transform follow)
        {
            // Only "loop" returns an object here; "cast" and "hit" spawn and return null, and any
            // other moment string falls through to the null at the end.
            switch (moment)
            {
                case "loop":
                    {
                        // Every piece of the held charge hangs under this root, directly or
                        // through the child objects below, so the returned root is the single
                        // handle to the whole loop effect.
                        var root = Root(at, 0, follow);
                        var front = new GameObject("front");
                        // Passing false keeps the new child's identity local transform, so it
                        // starts at the root's origin and the localPosition below is an offset in
                        // the root's own space rather than from the world origin.
                        front.transform.SetParent(root.transform, false);
                        // One unit along the root's local forward and 0.1 up, which puts the eyes,
                        // arcs, streaks and light in front of the body.
                        front.transform.localPosition = new Vector3(0f, 0.1f, 1f);
                        // Lantern eyes: a spinning thick ring over a soft glow.
                        const float Eye = 4.2f;
                        Quad(front, Glow("fx_ring_thick", abBlue), Eye, Eye, 1f, Vfx.Face.Camera,
                             240f, 0.08f, 0.3f, additive: true);
                        Quad(front, Glow("fx_glow", Hex("5D87BB")), 2.6f, 2.6f, 1f,
                             Vfx.Face.Camera, 0f, 0.08f, 0.3f, additive: true);
                        // just a hint of wind
                        Emit(front, new P { Mat = Glow("fx_arc", abSky, rect: new Rect(0.015f, 0.005f, 0.241f, 0.891f)), Rate = 11f,
                            LifeMin = 0.12f, LifeMax = 0.2f, SizeMin = 0.9f, SizeMax = 1.7f,
                            A = abSky, B = Hex("239BEB", 1f), Radius = 0.8f,
                            FadeIn = 0.02f, FadeOutFrom = 0.5f, World = false, Max = 6 }, "arcs");
                        Emit(front, new P
                        {
                            Mat = Spark(abPale),
                            Rate = 60, LifeMin = 0.25f, LifeMax = 0.35f,
                            SpeedMin = 4, SpeedMax = 8,
                            SizeMin = 0.05f, SizeMax = 0.1f,
                            A = abPale, B = Hex("278FFF", 1f), Radius = 0.9f, Stretch = 3,
                            Max = 30
                        }, "streaks");
                        // Light returns a component, so Flicker is added to that light's own game
                        // object rather than to front.
                        Light(front, Hex("28A6EA"), 9f, 3.5f, Vector3.zero)
                            .gameObject.AddComponent<Flicker>();
                        // The two opposite offsets mirror the same shoulder setup, so each pass
                        // creates its own "shoulder" child carrying one ribbon.
                        foreach (float side in new[] { -0.55f, 0.55f })
                        {
                            var shoulder = new GameObject("shoulder");
                            shoulder.transform.SetParent(root.transform, false);
                            shoulder.transform.localPosition = new Vector3(side, 0.6f, 0);
                            // One ribbon dragging past, cooler end trailing.
                            Ribbon(shoulder, Glow("fx_beam", abBlue), Hex("0789E0"), Hex("070F2C"),
                                   0.32f, 0.45f, 0f);
                        }
                        // A cold ribbon at the feet.
                        {
                            var gnd = new GameObject("ground");
                            gnd.transform.SetParent(root.transform, false);
                            // 0.95 below the root and 0.2 behind it, in root-local space, so the
                            // cold ribbon trails at the feet.
                            gnd.transform.localPosition = new Vector3(0, -0.95f, -0.2f);
                            Ribbon(gnd, Glow("fx_beam", Hex("1E76CF")), Hex("1E76CF"), abDeep,
                                   1.1f, 0.8f, 0.5f);
                        }
                        // A faded dust ring rising slowly around the feet.
                        Emit(root, new P
                        {
                            Mat = Soft("fx_cloud", Color.white),
                            Rate = 14, LifeMin = 1.1f, LifeMax = 1.8f,
                            SpeedMin = 0.4f, SpeedMax = 1.4f, SizeMin = 1.1f, SizeMax = 1.8f,
                            A = Hex("CBC7C1", 0.55f), B = Hex("A0A0A0", 0.25f),
                            Shape = Shape.Disc, Radius = 0.7f,
                            Size0 = 0.4f, Size1 = 1.5f,
                            FadeIn = 0.08f, FadeOutFrom = 0.35f,
                            Velocity = Vector3.up * 0.7f,
                            SpinMin = -0.5f, SpinMax = 0.5f,
                            Max = 26
                        }, "dust");
                        // The dust emitter is attached straight to root rather than to a child, so
                        // it sits at the root's origin.
                        return root;
                    }
                case "cast":
                    // The second ring passes 0.05 in the last slot, the same slot the Haymaker
                    // wave fills with its ring stagger.
                    QuadAt(Ground(at, 0.08f), Glow("fx_ring_thick", Hex("0054FF")),
                           1.2f, 6.5f, 0.4f, Vfx.Face.Ground, 0f, 0.05f, 0.3f, 0f, 0f);
                    QuadAt(Ground(at, 0.08f), Glow("fx_ring", abSky),
                           0.8f, 4.5f, 0.3f, Vfx.Face.Ground, 0f, 0.05f, 0.3f, 0f, 0.05f);
                    DustPuffs(at + Vector3.up * 0.2f, 8, 1.8f, 6, 1.2f, abDust, abDustDark, true, 0.6f);
                    Glint(at + Vector3.up * 1.2f, Hex("28A6EA"), 8, 0.3f, 5);
                    return null;
                case "hit":
                    // Hits arriving faster than the 0.08 interval for this key get no effect at
                    // all; the early return skips every piece below.
                    if (!Every("abrams_charge_hit", 0.08f)) return null;
                    QuadAt(at, Glow("fx_ring_burst", abSky), 0.6f, 4.2f, 0.28f,
                           Vfx.Face.Camera, 0f, 0f, 0.3f, UnityEngine.Random.Range(0f, 360f), 0f);
                    QuadAt(at, Glow("fx_glow_soft", abPale), 1.2f, 3f, 0.15f,
                           Vfx.Face.Camera, 0f, 0f, 0.2f, 0f, 0f);
                    Puff(at, new P
                    {
                        Mat = Spark(abPale), Count = 14,
                        LifeMin = 0.3f, LifeMax = 0.7f,
                        SpeedMin = 3, SpeedMax = 11,
                        SizeMin = 0.05f, SizeMax = 0.1f,
                        A = Hex("EEDDBD"), B = abBlue, Stretch = 3,
                        Gravity = 1.6f, Max = 16
                    });
                    DustPuffs(at, 5, 1.3f, 3.5f, 0.7f, abDustDark, Hex("504133", 0.4f), false, 0.4f);
                    return null;
            }
            return null;
        }

        // ── Haymaker ─────────────────────────────────────────────────────
        // Cast: a wind-up glow on the fist. Hit: burst rings, a star and a
        // cone of sparks along the swing. Wave: a dust and spark cone with
        // rings marching out. Ring: a ground shockwave around the caster.
        static GameObject AbramsHaymaker(string moment, Vector3 at, float radius,
            Transform follow, Vector3? to, float angle)
        {
            // Only "cast" returns an object; "hit", "wave" and "ring" are one-shot and return
            // null, as does any other moment.
            switch (moment)
            {
                case "cast":
                {
                    // The wind-up glow is built on a root that takes the follow transform, and it
                    // is the only Haymaker piece handed back to the caller.
                    var wind = Root(at, 0, follow);
                    Quad(wind, Glow("fx_glow", abBlue), 1.1f, 1.1f, 1f, Vfx.Face.Camera,
                         0f, 0.08f, 0.3f, additive: true);
                    Quad(wind, Glow("fx_ring_spiral", abSky), 1.5f, 1.5f, 1f, Vfx.Face.Camera,
                         -540f, 0.08f, 0.3f, additive: true);
                    Emit(wind, new P
                    {
                        Mat = Spark(abPale),
                        Rate = 34,
                        LifeMin = 0.25f, LifeMax = 0.4f,
                        SpeedMin = 1f, SpeedMax = 3f,
                        SizeMin = 0.05f, SizeMax = 0.08f,
                        A = abPale,
                        B = abBlue,
                        Radius = 0.9f,
                        Radial = -4,
                        Stretch = 2,
                        Max = 16
                    }, "ps");
                    Light(wind, abBlue, 5f, 3f, Vector3.zero);
                    return wind;
                }
                case "hit":
                {
                    // With no target point the fallback is one unit along world forward, which
                    // gives a forward swing direction.
                    var hitDir = to ?? at + Vector3.forward;
                    var from = hitDir - at;
                    // Flattening drops height, so the spark cone stays level even when the target
                    // sits above or below the hit point.
                    from.y = 0;
                    // A target almost straight above or below leaves a tiny horizontal vector. For
                    // example, to = at + (0.05, 3, 0.05) flattens to (0.05, 0, 0.05), whose
                    // squared length 0.005 is under 0.01, so it falls back to forward before
                    // normalizing.
                    if (from.sqrMagnitude < 0.01f) from = Vector3.forward;
                    from.Normalize();
                    // All three quads scale with radius; at radius 1.5 the burst ring reaches 3.9,
                    // the plain ring 5.4 and the star 2.4.
                    QuadAt(at, Glow("fx_ring_burst", abSky), 0.6f, radius * 2.6f, 0.3f,
                           Vfx.Face.Camera, 0f, 0f, 0.3f, UnityEngine.Random.Range(0f, 360f), 0f);
                    QuadAt(at, Glow("fx_ring", abBlue), 0.4f, radius * 3.6f, 0.26f,
                           Vfx.Face.Camera, 0f, 0f, 0.3f, 0f, 0f);
                    QuadAt(at, Glow("fx_star", abPale), 0.8f, radius * 1.6f, 0.14f,
                           Vfx.Face.Camera, 0f, 0f, 0.3f, 0f, 0f);
                    // The rotation from LookRotation(from) aims the 30-degree spark cone along the
                    // flattened swing direction.
                    Puff(at, new P
                    {
                        Mat = Spark(abPale), Count = 26,
                        LifeMin = 0.25f, LifeMax = 0.4f,
                        SpeedMin = 8, SpeedMax = 19,
                        SizeMin = 0.06f, SizeMax = 0.1f,
                        A = abPale, B = abBlue,
                        Shape = Shape.Cone, Angle = 30, Radius = 0.2f,
                        Stretch = 3, Max = 28
                    }, Quaternion.LookRotation(from));
                    // The dust is placed 0.8 below the hit point, near ground level rather than at
                    // fist height.
                    DustPuffs(at + Vector3.down * 0.8f, 7, 1.7f, 4.5f, 1.1f, abDust, abDustDark, true, 0.6f);
                    Glint(at, abBlue, radius * 3f, 0.3f, 7f);
                    // The shake reach is six times the radius, the widest of any Haymaker moment.
                    Shake(at, radius * 6f, 4.5f, 0.45f);
                    return null;
                }
                case "wave":
                {
                    // The same direction rule as "hit": default forward, height dropped,
                    // near-vertical falls back to forward.
                    var dir = (to ?? at + Vector3.forward) - at;
                    dir.y = 0;
                    if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
                    dir.Normalize();
                    const float dur = 0.35f;
                    // The spread is floored at 5 degrees, so an angle of 0 or less still yields a
                    // visible cone and nonzero ring widths.
                    float spread = Mathf.Max(5f, angle);
                    var feet = at + Vector3.down * 0.8f;
                    var look = Quaternion.LookRotation(dir);
                    // Speeds are radius / dur so the fastest particles cover about the radius
                    // within dur. For radius 6, SpeedMax is 6 / 0.35 ≈ 17.1 and SpeedMin ≈ 8.6.
                    Puff(feet, new P
                    {
                        Mat = Soft("fx_cloud", Color.white), Count = 22,
                        LifeMin = dur * 1.6f, LifeMax = dur * 2.6f,
                        SpeedMin = radius / dur * 0.5f, SpeedMax = radius / dur,
                        SizeMin = 1.1f, SizeMax = 1.9f,
                        A = abDust, B = Hex("8E8376", 0.25f),
                        Shape = Shape.Cone, Angle = spread, Radius = 0.4f,
                        Drag = 3.5f, Size0 = 0.5f, Size1 = 1.5f,
                        FadeOutFrom = 0.35f, Max = 24
                    }, look);
                    Puff(feet, new P
                    {
                        Mat = Spark(abPale), Count = 30,
                        LifeMin = dur * 0.7f, LifeMax = dur,
                        SpeedMin = radius / dur * 0.6f, SpeedMax = radius / dur,
                        SizeMin = 0.06f, SizeMax = 0.1f,
                        A = abPale, B = abBlue,
                        Shape = Shape.Cone, Angle = spread, Radius = 0.3f,
                        Stretch = 3, Max = 32
                    }, look);
                    // Three rings stepping out along the cone, each one later and wider.
                    for (int j = 1; j <= 3; j++)
                    {
                        // The rings sit at one, two and three thirds of the radius along dir.
                        float dist = radius * j / 3f;
                        // Width is 2 · dist · tan(spread), floored at 1.5. With radius 6 and
                        // spread 30°: j=1 gives dist 2 and width ≈ 2.31, j=2 gives 4 and ≈ 4.62,
                        // j=3 gives 6 and ≈ 6.93. A spread near 5° would hit the 1.5 floor for the
                        // first ring.
                        float width = Mathf.Max(1.5f, 2f * dist * Mathf.Tan(spread * Mathf.Deg2Rad));
                        // The last ring is tinted abSky and the others abBlue. The last argument
                        // dur·(j−1)/3 gives 0, ≈0.117 and ≈0.233, staggering the three rings.
                        QuadAt(Ground(feet + dir * dist + Vector3.up, 0.08f),
                               Glow("fx_ring", j == 3 ? abSky : abBlue),
                               width * 0.4f, width * 1.15f, dur * 1.1f, Vfx.Face.Ground,
                               0f, 0.1f, 0.3f, 0f, dur * (j - 1) / 3f);
                    }
                    // The shake is centred halfway along the cone, not at the caster.
                    Shake(at + dir * radius * 0.5f, radius * 3f, 2f, 0.3f);
                    return null;
                }
                case "ring":
                {
                    // The ring case puts every piece around one ground point and aims nothing, so
                    // neither to nor angle is read here.
                    var gnd = Ground(at, 0.08f);
                    // span is the diameter implied by radius; the quad end sizes are fractions and
                    // multiples of it.
                    float span = radius * 2f;
                    const float dur = 0.35f;
                    QuadAt(gnd, Glow("fx_ring", abSky), 1f, span * 1.05f, dur * 1.3f,
                           Vfx.Face.Ground, 0f, 0.04f, 0.3f, 0f, 0f);
                    QuadAt(gnd, Glow("fx_ring_thick", abBlue), 0.8f, span * 0.9f, dur,
                           Vfx.Face.Ground, 0f, 0.03f, 0.3f, 0f, 0.05f);
                    // This copies abBlue with alpha forced to 0.5, so the soft glow stays half
                    // transparent whatever alpha abBlue carries.
                    QuadAt(gnd, Glow("fx_glow_soft", new Color(abBlue.r, abBlue.g, abBlue.b, 0.5f)),
                           span * 0.4f, span * 0.8f, dur * 1.6f,
                           Vfx.Face.Ground, 0f, 0.02f, 0.2f, 0f, 0f);
                    // Shape.Ring with the same radius / dur speed rule as the wave, so the dust
                    // pushes outward in every direction instead of along a cone.
                    Puff(gnd + Vector3.up * 0.3f, new P
                    {
                        Mat = Soft("fx_cloud", Color.white), Count = 26,
                        LifeMin = dur * 1.6f, LifeMax = dur * 2.6f,
                        SpeedMin = radius / dur * 0.5f, SpeedMax = radius / dur,
                        SizeMin = 1f, SizeMax = 1.8f,
                        A = abDust, B = Hex("8E8376", 0.25f),
                        Shape = Shape.Ring, Radius = 0.6f,
                        Drag = 3.5f, Size0 = 0.5f, Size1 = 1.5f,
                        FadeOutFrom = 0.35f, Max = 28
                    });
                    Puff(gnd + Vector3.up * 0.3f, new P
                    {
                        Mat = Spark(abPale), Count = 30,
                        LifeMin = dur * 0.7f, LifeMax = dur,
                        SpeedMin = radius / dur * 0.6f, SpeedMax = radius / dur,
                        SizeMin = 0.06f, SizeMax = 0.1f,
                        A = abPale, B = abBlue,
                        Shape = Shape.Ring, Radius = 0.4f,
                        Stretch = 3, Max = 32
                    });
                    Shake(gnd, radius * 3f, 2.5f, 0.35f);
                    return null;
                }
            }
            return null;
        }

        // ── Slam ─────────────────────────────────────────────────────────
        // Aim: an area sphere, ground rings, rising motes and a tracer.
        // Cast: ground rings, a beam, dust. Loop: a ribbon spine while
        // airborne. Hit: the landing, the loudest thing in the kit.
        static GameObject AbramsSlam(string moment, Vector3 at, float radius,
            Transform follow)
        {
            // "aim" and "loop" return their roots; "cast" and "hit" spawn and return null, as does
            // any other moment.
            switch (moment)
            {
                case "aim":
                {
                    // The aim marker is given null instead of follow, unlike the loop.
                    var root = Root(at, 0, null);

                    // one backing sphere sized to the hit area
                    var blob = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    // Removing the collider keeps the marker sphere out of physics. Object.Destroy
                    // takes effect at the end of the frame.
                    UnityEngine.Object.Destroy(blob.GetComponent<Collider>());
                    blob.transform.SetParent(root.transform, false);
                    // A Unity primitive sphere has diameter 1, so a scale of radius·2 gives a
                    // diameter matching the hit area; radius 4 gives scale 8.
                    blob.transform.localScale = Vector3.one * radius * 2;
                    // Assigning sharedMaterial sets the material without making a per-renderer
                    // copy.
                    blob.GetComponent<MeshRenderer>().sharedMaterial =
                        Mat("mat_area", Hex("2C70F7"));
                    // A spiral crosshair and a soft ring on the ground.
                    Quad(root, Glow("fx_ring_spiral", Hex("2C70F7")), 7f, 7f, 1f,
                        Vfx.Face.Ground, 140f, 0.08f, 0.3f, Vector3.up * 0.35f, additive: true);
                    Quad(root, Glow("fx_ring_soft", abSky), 3.4f, 3.4f, 1f,
                        Vfx.Face.Ground, -90f, 0.08f, 0.3f,
                        Vector3.up * 0.4f, additive: true);
                    // motes riding the edge of the area
                    var edge = new GameObject("edge");
                    edge.transform.SetParent(root.transform, false);
                    edge.transform.localPosition = Vector3.up * 0.4f;
                    // The motes spawn on a ring of the full area radius at the edge child's height
                    // of 0.4 and drift upward, tracing the area's outline.
                    Emit(edge, new P
                    {
                        Mat = Glow("fx_glow", Hex("2C70F7")),
                        Rate = 44f, LifeMin = 0.6f, LifeMax = 0.9f,
                        SizeMin = 0.25f, SizeMax = 0.5f,
                        A = abSky, B = Hex("2C70F7"),
                        Shape = Shape.Ring, Radius = radius,
                        Velocity = Vector3.up * 2.2f, Max = 44
                    }, "motes");

                    // A vertical tracer marking the landing spot, tapering upward.
                    {
                        // The tracer runs from 0.2 to 14 units above the root's origin.
                        var wire = Line(root.transform, Hex("2890FF"), 0.4f,
                            Vector3.up * 0.2f, Vector3.up * 14f, "mat_tracer");
                        // The width curve scales the line from full width at its start to zero at
                        // its end, so it tapers to a point at the top.
                        wire.widthCurve = new AnimationCurve(
                            new Keyframe(0, 1), new Keyframe(1, 0));
                    }
                    Light(root, Hex("2C70F7"), radius, 3f, Vector3.up * 2f);
                    return root;
                }

                case "cast":
                {
                    var gnd = Ground(at, 0.08f);
                    QuadAt(gnd, Glow("fx_ring", Hex("52A7EE")), 0.8f, 6f, 0.4f,
                           Vfx.Face.Ground, 0f, 0.05f, 0.3f, 0f, 0f);
                    QuadAt(gnd, Glow("fx_ring_soft", Hex("334FFF")), 0.6f, 3.6f, 0.6f,
                           Vfx.Face.Ground, 0f, 0.05f, 0.3f, 0f, 0.06f);
                    // The vertical beam spans 0.3 to 10 units above the cast point.
                    Beam(at + Vector3.up * 0.3f, at + Vector3.up * 10f,
                         Glow("fx_beam", Hex("6FADFF")), Hex("B1CAFF"), 1.4f, 0.5f);
                    DustPuffs(at + Vector3.up * 0.2f, 12, 2.2f, 6f, 1.7f,
                              Hex("AEA9A3", 0.7f), Hex("7D7975", 0.5f), true, 1.2f);
                    Glint(at + Vector3.up, Hex("328AD3"), 10f, 0.6f, 5f);
                    return null;
                }

                case "loop":
                    // A steering thrust: a ribbon spine with a glow and sparks.
                    {
                        // Unlike the aim marker, the airborne loop is rooted with follow.
                        var root = Root(at, 0, follow);
                        var mid = new GameObject("mid");
                        mid.transform.SetParent(root.transform, false);
                        // The spine, glow and sparks all sit on a child one unit above the root's
                        // origin.
                        mid.transform.localPosition = Vector3.up * 1f;
                        Ribbon(mid, Glow("fx_beam", abLeap), Hex("59A8F8"),
                               Hex("1C49A4"), 1.7f, 0.4f, 0.3f);
                        Quad(
                            mid, Glow("fx_glow_soft", abLeap),
                            3.2f, 3.2f, 1f, Vfx.Face.Camera, 0f, 0.08f, 0.3f,
                            additive: true
                        );
                        Emit(mid, new P
                        {
                            Mat = Spark(abPale),
                            Rate = 50, LifeMin = 0.25f, LifeMax = 0.4f,
                            SpeedMin = 1, SpeedMax = 4,
                            SizeMin = 0.06f, SizeMax = 0.12f,
                            A = abPale, B = abLeap, Radius = 0.7f, Stretch = 3,
                            Max = 28
                        }, "ps");
                        return root;
                    }

                // ── Slam lands ───────────────────────────────────────────
                // Ground rings and a spiral, a glow column, a beam, debris,
                // sparks, a dust cloud, pages, a flash and a shake.
                case "hit":
                    {
                        var gnd = Ground(at, 0.08f);
                        // span is the landing diameter; the three expanding rings end at 1.15, 0.8
                        // and 0.55 of it.
                        float span = radius * 2f;
                        QuadAt(gnd, Glow("fx_ring", abLeap), 2f, span * 1.15f, 0.5f,
                               Vfx.Face.Ground, 0f, 0.03f, 0.3f, 0f, 0f);
                        QuadAt(gnd, Glow("fx_ring_thick", Hex("3E65FE")), 1f, span * 0.8f, 0.4f,
                               Vfx.Face.Ground, 0f, 0.03f, 0.3f, 0f, 0.04f);
                        QuadAt(gnd, Glow("fx_ring_burst", abSky), 1f, span * 0.55f, 0.3f,
                               Vfx.Face.Ground, 0f, 0.02f, 0.3f, 0f, 0f);
                        // The spiral's third size value 2.6 is far longer than the other rings'
                        // 0.3 to 0.5.
                        QuadAt(gnd, Glow("fx_ring_spiral", Hex("4870FF", 0.6f)), span * 0.5f, span * 0.6f, 2.6f,
                               Vfx.Face.Ground, 20f, 0.02f, 0.25f, 0f, 0f);
                        // The glow size is capped at 9. With radius 12 the glow quad goes from 4.5
                        // to 13.5 instead of 6 to 18, and the Rich star from 2.7 to 8.1.
                        float glow = Mathf.Min(radius, 9f);
                        QuadAt(at + Vector3.up * 2f, Glow("fx_glow", new Color(abLeap.r, abLeap.g, abLeap.b, 0.7f)),
                               glow * 0.5f, glow * 1.5f, 0.3f, Vfx.Face.Camera, 0f, 0f, 0.2f, 0f, 0f);
                        // The magenta star is added only when Rich is set.
                        if (Rich)
                            QuadAt(at + Vector3.up * 1.5f, Glow("fx_star", Hex("FF3FCC", 0.8f)),
                                   glow * 0.3f, glow * 0.9f, 0.2f, Vfx.Face.Camera, 0f, 0f, 0.2f, 0f, 0f);
                        Beam(at + Vector3.up * 0.2f, at + Vector3.up * 16f,
                             Glow("fx_beam", Hex("4B7EFF")), abSky, radius * 0.35f, 0.55f);
                        // The debris puff's spawn radius is 0.3 of the landing radius, while its
                        // speeds are fixed.
                        Puff(at + Vector3.up * 0.3f, new P
                        {
                            Mat = Soft("fx_fleks", Color.white), Count = 28,
                            LifeMin = 0.7f, LifeMax = 1.2f,
                            SpeedMin = 6, SpeedMax = 17,
                            SizeMin = 0.12f, SizeMax = 0.4f,
                            A = Hex("8E8E8E"), B = Hex("697082"),
                            Shape = Shape.Up, Angle = 50, Radius = radius * 0.3f,
                            Gravity = 2.6f, TilesX = 8, TilesY = 8,
                            SpinMin = -8, SpinMax = 8, Max = 30
                        });
                        Puff(at + Vector3.up * 0.3f, new P
                        {
                            Mat = Spark(abPale), Count = 36,
                            LifeMin = 0.5f, LifeMax = 1.1f,
                            SpeedMin = 6, SpeedMax = 18,
                            SizeMin = 0.08f, SizeMax = 0.18f,
                            A = abPale, B = Hex("1C49A4"),
                            Shape = Shape.Up, Angle = 60, Radius = 0.5f,
                            Stretch = 3, Gravity = 2.2f, Max = 38
                        });
                        // The dust cloud's speeds scale with radius, 0.4 to 0.95 times it, so
                        // wider landings throw the cloud farther.
                        Puff(at + Vector3.up * 0.4f, new P
                        {
                            Mat = Soft("fx_cloud", Color.white), Count = 18,
                            LifeMin = 1.1f, LifeMax = 2f,
                            SpeedMin = radius * 0.4f, SpeedMax = radius * 0.95f,
                            SizeMin = 2.2f, SizeMax = 3.6f,
                            A = Hex("ADACAA", 0.75f), B = Hex("6891DA", 0.3f),
                            Shape = Shape.Disc, Radius = 1.5f,
                            Drag = 2.4f, Size0 = 0.45f, Size1 = 1.5f,
                            FadeOutFrom = 0.35f, Velocity = Vector3.up * 0.8f,
                            SpinMin = -0.4f, SpinMax = 0.4f, Max = 20
                        });
                        // The page burst count of 16 is fixed, while its fourth argument scales
                        // with radius at 0.25.
                        Pages(at + Vector3.up * 0.5f, 16, 13f, radius * 0.25f, abPage, 2.2f, 0f);
                        // The flash's third argument is 2.5 times the radius, and the shake after
                        // it uses 3 times.
                        Flash(at + Vector3.up * 2f, Hex("D6E2FF"), radius * 2.5f, 0.5f, 4f);
                        Shake(at, radius * 3f, 3f, 0.6f);
                        return null;
                    }
            }

            return null;
        }


        // ================================================================
        // BABA

        static GameObject Baba(string id, string moment, Vector3 at, float radius,
            Transform follow, Vector3? to)
        {
            // Routes a Baba ability id to its builder, passing only the arguments that builder
            // takes.
            switch (id)
            {
                case "baba_gun": return BabaGun(moment, at, follow, to);
                case "baba_threadsap": return BabaThreadsap(moment, at, radius, follow, to);
                case "baba_hex": return BabaHex(moment, at, radius, follow);
                case "baba_legs": return BabaLegs(moment, at, radius, follow);
                case "baba_birds": return BabaBirds(moment, at, radius, follow);
            }
            // Unrecognised ids build nothing and return null.
            return null;
        }

        // ── Baba: Gun ────────────────────────────────────────────────────
        // Muzzle flash, hit pop and impact puff, each throttled.
        static GameObject BabaGun(string moment, Vector3 at, Transform follow, Vector3? to)
        {
            switch (moment)
            {
                // Rate-limited through Every with key "baba_muzzle" at 0.05. When refused, it
                // returns null before any object is created, so callers can receive null even for
                // this moment.
                case "muzzle":
                    {
                        // A violet ring, the circle texture and a short flare;
                        // on rich settings now and then a rune.
                        if (!Every("baba_muzzle", 0.05f)) return null;
                        // The muzzle is the only gun moment that returns an object; its ring,
                        // circle and flare all hang under this root.
                        var root = Root(at, 0.35f, follow);
                        Quad(root, Glow("fx_ring", babaViolet), 0.2f, 1.1f, 0.14f, Vfx.Face.Camera,
                             0f, 0.02f, 0.2f, Vector3.zero, 0f, 0f, false);
                        Quad(root, Glow("baba_circle_tex", Hex("9740F4", 0.85f)), 0.5f, 0.95f, 0.2f, Vfx.Face.Camera,
                             180f, 0.02f, 0.3f, Vector3.zero, 0f, 0f, false);
                        Quad(root, Glow("fx_flare", babaLilac), 0.5f, 0.2f, 0.08f, Vfx.Face.Camera,
                             0f, 0f, 0.3f, Vector3.zero, 0f, 0f, false);
                        // Because of the short-circuit, the "baba_rune" timer is consulted only
                        // when Rich is set. The rune cell is picked at random from 0 to 15, as
                        // Random.Range with int arguments excludes the upper bound.
                        if (Rich && Every("baba_rune", 0.18f))
                            Quad(root, Glow("fx_glyphs", babaHot, rect: GlyphRect(UnityEngine.Random.Range(0, 16))),
                                 0.35f, 0.5f, 0.5f, Vfx.Face.Camera,
                                 40f, 0.05f, 0.4f, Vector3.up * 0.25f, 0f, 0f, false);
                        return root;
                    }

                // The hit is throttled under its own key "baba_hit" at 0.04, independent of the
                // muzzle and impact timers.
                case "hit":
                    // A star, a few sparks, and flecks on rich settings.
                    if (!Every("baba_hit", 0.04f)) return null;
                    QuadAt(at, Glow("fx_star", Hex("FF6BDF", 0.9f)), 0.3f, 1.3f, 0.15f,
                           Vfx.Face.Camera, 0f, 0f, 0.3f, 0f, 0f);
                    Puff(at, new P
                    {
                        Mat = Spark(babaMagenta), Count = 5,
                        LifeMin = 0.2f, LifeMax = 0.4f,
                        SpeedMin = 3, SpeedMax = 7,
                        SizeMin = 0.05f, SizeMax = 0.1f,
                        A = Hex("CE5DFF"), B = Hex("351276"),
                        Stretch = 2.5f, Radius = 0.1f, Max = 6
                    });
                    // The extra flecks are added only when Rich is set; the star and sparks above
                    // play regardless.
                    if (Rich)
                        Puff(at, new P
                        {
                            Mat = Soft("fx_fleks", Color.white), Count = 3,
                            LifeMin = 0.3f, LifeMax = 0.8f,
                            SpeedMin = 2, SpeedMax = 5,
                            SizeMin = 0.08f, SizeMax = 0.18f,
                            A = Hex("AC38FF"), B = Hex("351276"),
                            TilesX = 8, TilesY = 8, Gravity = 1.5f, Max = 4
                        });
                    return null;

                // The impact is throttled under "baba_impact" at 0.05. Without Rich, only the
                // faint star plays.
                case "impact":
                    // A faint star and, on rich settings, a wisp of smoke.
                    if (!Every("baba_impact", 0.05f)) return null;
                    QuadAt(at, Glow("fx_star", Hex("CE86E1", 0.7f)), 0.2f, 0.8f, 0.12f,
                           Vfx.Face.Camera, 0f, 0f, 0.3f, 0f, 0f);
                    if (Rich)
                        Puff(at, new P
                        {
                            Mat = Soft("fx_cloud", Color.white), Count = 2,
                            LifeMin = 0.5f, LifeMax = 0.8f,
                            SpeedMin = 0.3f, SpeedMax = 0.8f,
                            SizeMin = 0.4f, SizeMax = 0.7f,
                            A = Hex("A47EB1", 0.6f), B = Hex("785D73", 0.2f),
                            Size0 = 0.5f, Size1 = 1.3f, Max = 3
                        });
                    return null;
            }
            // Any other gun moment builds nothing.
            return null;
        }

        /// <summary>
        /// Maps a glyph index onto one cell of a 4×4 grid in UV space, each cell a quarter of the
        /// texture wide and high.
        /// </summary>
        static Rect GlyphRect(int i)
        {
            // Folds the index into 0–15. The call above already passes 0–15, so there it is
            // unchanged, while −3 becomes 3 and 18 becomes 2.
            i = Mathf.Abs(i) % 16;
            // The column is i % 4 and the row is i / 4. For example, i = 6 gives column 2 and row
            // 1, so Rect(0.5, 0.25, 0.25, 0.25); i = 3 gives Rect(0.75, 0, 0.25, 0.25).
            return new Rect((i % 4) / 4f, (i / 4) / 4f, 0.25f, 0.25f);
        }
    }
}
