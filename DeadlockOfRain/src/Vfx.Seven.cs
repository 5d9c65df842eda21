/*
 * Builds the visual effects for the Rat King banner and swarm abilities and for the "seven" family
 * of abilities out of shared helpers: glowing quads, particle emitters, lights, beams, bolts,
 * spheres and ground cracks. Each builder switches on a moment string such as "cast", "loop",
 * "hit" or "end". Loop and banner moments return a root object built with the caller's follow
 * transform. The one-shot moments spawn their pieces and return null, and so does any moment a
 * builder does not handle. Hit effects are throttled through Every with per-effect keys, and the
 * ball and flight hits share the nextBallImpact timestamp.
 */
namespace DeadlockOfRain;

using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HG;
using RoR2;
using RoR2.Audio;
using RoR2.Items;
using R2API;
using Rewired;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public static partial class Vfx
{
    /// <summary>
    /// Returns a root only for "loop" and "banner", the moments that pass follow to Root; "cast"
    /// and "hit" return null after spawning their pieces, and so does any other moment string.
    /// </summary>
    static GameObject RatKingBanner(string moment, Vector3 at, float radius, Transform follow)
    {
        switch (moment)
        {
            case "cast":
                // Both quads sit 1.5 units above the cast point, and the ring gets a random spin
                // so successive casts differ.
                QuadAt(at + Vector3.up * 1.5f, Glow("fx_star", ratCream), 0.5f, 2.4f, 0.3f, Face.Camera);
                QuadAt(at + Vector3.up * 1.5f, Glow("fx_ring_burst", ratDeepAmber), 0.5f, 3f, 0.3f, Face.Camera, spin: Random.Range(0f, 360f));
                RatSparks(at + Vector3.up * 1.5f, 10, 5f, 0.5f, 85f);
                return null;
            case "loop":
            {
                GameObject root = Root(at, 0f, follow);
                // Sets local rather than world position, so the one-unit lift is measured in the
                // root's own parent space.
                root.transform.localPosition = Vector3.up;
                Ribbon(root, Glow("fx_beam", ratAmber), ratCream, Hex("765028"), 0.35f, 0.3f);
                var p = new P { Mat = Mat("mat_spark", ratHot), Rate = 24f, LifeMin = 0.3f, LifeMax = 0.45f, SpeedMin = 0.5f, SpeedMax = 1.5f, SizeMin = 0.05f, SizeMax = 0.07f, A = ratSparkA, B = ratSparkB, Radius = 0.5f, Max = 12 };
                Emit(root, p, "sparks");
                return root;
            }
            case "hit":
            {
                Vector3 floor = Ground(at);
                // d is the area's diameter, and the glow is capped at a radius of 9; with radius
                // 12, d is 24, the three rings are about 24.5, 14.4 and 8.4 wide, and explosion is
                // 9, so the glow runs from 3.6 to 11.7.
                float d = radius * 2f;
                float explosion = Mathf.Min(radius, 9f);
                QuadAt(floor, Glow("fx_ring", ratCream), 1f, d * 1.02f, 0.45f, Face.Ground, yOffset: 0.03f);
                QuadAt(floor, Glow("fx_ring_thick", ratDeepAmber), 0.8f, d * 0.6f, 0.4f, Face.Ground, 0f, 0.03f, 0.3f, 0f, 0.04f);
                QuadAt(floor, Glow("fx_ring_burst", ratAmber), 0.6f, d * 0.35f, 0.3f, Face.Ground, spin: Random.Range(0f, 360f), yOffset: 0.03f);
                QuadAt(at + Vector3.up * 1.5f, Glow("fx_glow", new Color(ratCream.r, ratCream.g, ratCream.b, 0.75f)), explosion * 0.4f, explosion * 1.3f, 0.3f, Face.Camera, fadeIn: 0.2f);
                // Lights radiating from the cast.
                int rays = Rich ? 6 : 3;
                for (int i = 0; i < rays; i++)
                {
                    // The rays are spaced evenly around the circle (60 degrees apart, or 120 with
                    // three rays) with 15 degrees of jitter each way, and they start 0.8 to 2.2
                    // units out from the centre.
                    Vector3 dir = Quaternion.Euler(0f, i * 360f / rays + Random.Range(-15f, 15f), 0f) * Vector3.forward * Random.Range(0.8f, 2.2f);
                    Color ray = Hex("FFC98A", 0.8f);
                    // Each ray starts 0.2 up at its offset and ends 1.6 times as far out and 5 to
                    // 8 units up, so it leans outward; an offset of 1 unit puts the top 1.6 units
                    // from the centre.
                    Beam(at + dir + Vector3.up * 0.2f, at + dir * 1.6f + Vector3.up * Random.Range(5f, 8f), Glow("fx_beam", ratAmber), ray, 0.26f, Random.Range(0.4f, 0.6f));
                }
                // The dust spread, crack length, flash size and shake range all scale with radius,
                // so a larger area gets a wider aftermath.
                DustPuffs(at + Vector3.up * 0.3f, 16, 2.6f, radius * 0.9f, 1.6f, ratDust, ratDustDark, true, 1.5f);
                RatSparks(at + Vector3.up * 0.3f, N(30), 16f, 1f, 60f);
                Cracks(at, radius * 0.45f, 9);
                Flash(at + Vector3.up * 2f, ratAmber, radius * 2f, 0.5f, 6f);
                Shake(at, radius * 3f, 3f, 0.6f);
                GameObject root = Root(at, 0.9f);
                // The dome's scale of radius times two makes its diameter match the outer ground
                // ring, and its collider is removed so the sphere takes no part in physics or
                // raycasts.
                GameObject dome = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Object.Destroy(dome.GetComponent<Collider>());
                dome.transform.SetParent(root.transform, false);
                dome.transform.localScale = Vector3.one * radius * 2f;
                dome.GetComponent<MeshRenderer>().sharedMaterial = Mat("mat_area", ratAmber);
                // The dome lives under the root built with 0.9, yet this moment still returns null
                // to the caller.
                return null;
            }
            case "banner":
            {
                GameObject root = Root(at, 0f, follow);
                // The light and the soft glow both sit 5 units up, and the flare emitter is moved
                // 4 units up; with World false its particles stay in the root's local space.
                Light(root, ratAmber, 9f, 2.5f, Vector3.up * 5f).gameObject.AddComponent<Flicker>();
                Quad(root, Glow("fx_glow_soft", new Color(ratAmber.r, ratAmber.g, ratAmber.b, 0.6f)), 2.2f, 2.2f, 1f, Face.Camera, 0f, 0.08f, 0.3f, Vector3.up * 5f, 0f, 0f, true);
                Emit(root, new P { Mat = Glow("fx_flare", Hex("FFC17F")), Rate = 3f, LifeMin = 1f, LifeMax = 2f, SizeMin = 0.5f, SizeMax = 1f, A = Hex("FFAB36"), B = Hex("96601F"), Radius = 0.6f, Velocity = Vector3.up * 0.8f, FadeIn = 0.3f, FadeOutFrom = 0.5f, World = false, Max = 8 }, "rays").transform.localPosition = Vector3.up * 4f;
                Particles(root, "mat_spark", ratSewer, 8f, 0, 1.2f, 0.8f, 0.12f, 2.5f, true, true, false, false, 0.5f, 0f, false);
                return root;
            }
        }
        return null;
    }

    // Cracks radiating out along the ground, each one a jagged line snapped to the floor, fading
    // out over three seconds.
    static void Cracks(Vector3 at, float length, int count)
    {
        // The root's 3 matches the FadeLine life set on each crack below.
        GameObject root = Root(at, 3f);
        for (int i = 0; i < count; i++)
        {
            // Cracks are spread evenly around the circle, with 12 degrees of jitter each way.
            Vector3 direction = Quaternion.Euler(0f, i * 360f / count + Random.Range(-12f, 12f), 0f) * Vector3.forward;
            var points = new List<Vector3>();
            // Six points per crack, from j = 0 at the centre to j = 5 near full length.
            for (int j = 0; j <= 5; j++)
            {
                // The 0.6 to 1 factor is drawn again for each point, so the points do not have to
                // move steadily outward: j = 2 can reach 0.4 of the length while j = 3 lands at
                // 0.36. Cross(up, direction) is the horizontal sideways axis for the 0.3 jitter,
                // and the (j > 0) factor keeps the first point exactly at the centre.
                Vector3 point = at + direction * length * Random.Range(0.6f, 1f) * j / 5f
                              + Vector3.Cross(Vector3.up, direction) * Random.Range(-0.3f, 0.3f) * (j > 0 ? 1 : 0);
                // Casts from 2 units above the point down 4 units against world geometry, ignoring
                // triggers. A hit lifts the point 0.05 above the floor to avoid z-fighting; with
                // no hit, the point keeps its computed height.
                if (Physics.Raycast(point + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    point = hit.point + Vector3.up * 0.05f;
                points.Add(point);
            }
            var go = new GameObject("crack");
            go.transform.SetParent(root.transform, false);
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.sharedMaterial = Solid(new Color(0.08f, 0.06f, 0.05f, 0.85f));
            // The width tapers from 0.35 at the centre to 0.04 at the tip.
            line.widthCurve = new AnimationCurve(new Keyframe(0f, 0.35f), new Keyframe(1f, 0.04f));
            line.positionCount = points.Count;
            line.SetPositions(points.ToArray());
            go.AddComponent<FadeLine>().Life = 3f;
        }
    }

    /// <summary>
    /// Both moments return null. All bites share one throttle key, so bites arriving within HitGap
    /// of each other draw once.
    /// </summary>
    static GameObject RatKingSwarm(string moment, Vector3 at)
    {
        switch (moment)
        {
            case "cast":
                QuadAt(Ground(at), Glow("fx_ring_burst", ratAmber), 0.6f, 6f, 0.35f, Face.Ground, yOffset: 0.04f, spin: Random.Range(0f, 360f));
                QuadAt(Ground(at), Soft("fx_puff", Hex("070606", 0.6f)), 2f, 3.6f, 1.5f, Face.Ground, yOffset: 0.05f, fadeIn: 0.6f, spin: Random.Range(0f, 360f));
                DustPuffs(at + Vector3.up * 0.2f, 8, 1.5f, 3f, 0.9f, ratDust, ratDustDark, true, 1f);
                RatSparks(at + Vector3.up * 0.2f, 10, 4f, 0.6f, 70f);
                return null;
            case "hit":
                if (!Every("ratking_bite", HitGap)) return null;
                QuadAt(at, Glow("fx_star", ratBite), 0.2f, 0.7f, 0.1f, Face.Camera, spin: Random.Range(0f, 360f));
                Burst(at, "mat_spark", ratBlood, 3, 0.2f, 2.5f, 0.05f, 0.2f, false, false, 1f);
                return null;
        }
        return null;
    }

    /// <summary>
    /// Maps an id to its builder and passes only the arguments that builder uses; an unknown id
    /// yields null.
    /// </summary>
    static GameObject Seven(string id, string moment, Vector3 at, float radius, Transform follow, Vector3? to)
    {
        return id switch
        {
            "seven_gun" => SevenGun(moment, at),
            "seven_ball" => SevenBall(moment, at, radius, follow, to),
            "seven_static" => SevenStatic(moment, at, radius, follow),
            "seven_flight" => SevenFlight(moment, at, radius, follow, to),
            "seven_storm" => SevenStorm(moment, at, radius, to),
            _ => null
        };
    }

    // Jagged arcs in two halves from one point.
    static void Arcs(Vector3 at, Color a, Color b, int count, float size, float spread, float life = 0.2f)
    {
        // Splits count between the two arc materials: the first burst gets count / 2, the second
        // gets the rest and starts life × 0.4 later, and each gets at least 1. Count 5 gives 2 and
        // 3; count 1 gives 1 and 1.
        Puff(at, new P { Mat = Glow("fx_arc", a, arcA), Count = Mathf.Max(1, count / 2), LifeMin = life * 0.6f, LifeMax = life, SizeMin = size * 0.6f, SizeMax = size, A = a, B = b, Radius = spread, FadeIn = 0.02f, FadeOutFrom = 0.5f, Max = count });
        Puff(at, new P { Mat = Glow("fx_arc", a, arcB), Count = Mathf.Max(1, count - count / 2), LifeMin = life * 0.6f, LifeMax = life, SizeMin = size * 0.6f, SizeMax = size, A = a, B = b, Radius = spread, FadeIn = 0.02f, FadeOutFrom = 0.5f, Delay = life * 0.4f, Max = count });
    }

    /// <summary>
    /// Adds a spinning translucent sphere of diameter radius × 2 under root, plus flares on its
    /// surface. With inside false it also adds a second sphere using the area material; SevenFlight
    /// passes false and SevenBall uses the default.
    /// </summary>
    static void Shell(GameObject root, float radius, Color c, bool inside = true)
    {
        GameObject dome = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        Object.Destroy(dome.GetComponent<Collider>());
        dome.transform.SetParent(root.transform, false);
        dome.transform.localScale = Vector3.one * radius * 2f;
        var renderer = dome.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = Remapped("mat_shell", new Color(c.r, c.g, c.b, 0.5f), inside);
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        dome.AddComponent<Spin>().DegPerSec = 25f;
        // The flare rate and cap scale with radius: radius 5 gives a rate of 20 and a max of
        // round(15) + 4 = 19.
        var edge = Emit(root, new P { Mat = Glow("fx_flare", c), Rate = 4f * radius, LifeMin = 0.35f, LifeMax = 0.5f, SizeMin = 0.4f, SizeMax = 0.7f, A = c, B = c, Radius = radius, World = false, Max = Mathf.RoundToInt(3f * radius) + 4 }, "edge");
        var shape = edge.shape;
        // The shape module is a handle onto the particle system, so setting radiusThickness
        // through the copy applies it; a value of 0 emits only from the sphere's surface.
        shape.radiusThickness = 0f;
        if (inside) return;
        GameObject area = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        Object.Destroy(area.GetComponent<Collider>());
        area.transform.SetParent(root.transform, false);
        area.transform.localScale = Vector3.one * radius * 2f;
        area.GetComponent<MeshRenderer>().sharedMaterial = Mat("mat_area", c);
    }

    static GameObject SevenGun(string moment, Vector3 at)
    {
        switch (moment)
        {
            case "muzzle":
                // Muzzle flashes are throttled under their own key, and each shown flash picks
                // arcA or arcB at random.
                if (!Every("seven_mz", HitGap)) return null;
                QuadAt(at, Glow("fx_flare_wide", Hex("FFAE23")), 0.5f, 1.3f, 0.08f, Face.Camera, fadeIn: 0.2f, spin: Random.Range(-25f, 25f));
                QuadAt(at, Glow("fx_arc", Hex("FECF78"), Random.value < 0.5f ? arcA : arcB), 0.5f, 0.9f, 0.09f, Face.Camera, spin: Random.Range(0f, 360f));
                return null;
            case "hit":
                // The hit throttle is a fixed 0.06 seconds rather than HitGap.
                if (!Every("seven_hit", 0.06f)) return null;
                QuadAt(at, Glow("fx_star", sevenGold), 0.3f, 0.9f, 0.1f, Face.Camera, spin: Random.Range(0f, 360f));
                QuadAt(at, Glow("fx_arc", sevenAmber, arcA), 0.5f, 1.1f, 0.12f, Face.Camera, spin: Random.Range(0f, 360f));
                Puff(at, new P { Mat = Mat("mat_spark", sevenAmber), Count = 5, LifeMin = 0.15f, LifeMax = 0.3f, SpeedMin = 3f, SpeedMax = 8f, SizeMin = 0.04f, SizeMax = 0.08f, A = sevenGold, B = sevenDeep, Stretch = 3f, Gravity = 1.2f, Max = 6 });
                return null;
        }
        return null;
    }

    static GameObject SevenBall(string moment, Vector3 at, float radius, Transform follow, Vector3? to)
    {
        switch (moment)
        {
            case "loop":
            {
                GameObject root = Root(at, 0f, follow);
                // The three stacked camera quads widen from 1.5 to 2.4 to 3.6, each with its own
                // spin argument, around one centre.
                Quad(root, Glow("fx_glow", sevenGold), 1.5f, 1.5f, 1f, Face.Camera, 0f, 0.08f, 0.3f, Vector3.zero, 0f, 0f, true);
                Quad(root, Glow("fx_ring_thick", sevenAmber), 2.4f, 2.4f, 1f, Face.Camera, 300f, 0.08f, 0.3f, Vector3.zero, 0f, 0f, true);
                Quad(root, Glow("fx_plasma", sevenDeep), 3.6f, 3.6f, 1f, Face.Camera, -120f, 0.08f, 0.3f, Vector3.zero, 0f, 0f, true);
                Emit(root, new P { Mat = Glow("fx_arc", sevenAmber, arcA), Rate = 7f, LifeMin = 0.2f, LifeMax = 0.35f, SizeMin = 1.4f, SizeMax = 2.4f, A = Hex("FF9035"), B = Hex("DA6425"), Radius = 0.9f, FadeIn = 0.02f, FadeOutFrom = 0.5f, World = false, Max = 5 }, "arcs");
                Emit(root, new P { Mat = Mat("mat_spark", sevenAmber), Rate = 24f, LifeMin = 0.2f, LifeMax = 0.35f, SpeedMin = 2f, SpeedMax = 5.5f, SizeMin = 0.05f, SizeMax = 0.08f, A = sevenGold, B = sevenDeep, Radius = 0.5f, Stretch = 2.5f, Max = 14 }, "sparks");
                var crackle = root.AddComponent<Crackle>();
                crackle.Color = sevenAmber;
                crackle.Recolor = true;
                crackle.Radius = 2.2f;
                crackle.Count = 3;
                Light(root, Hex("FF8D41"), 12f, 4f, Vector3.zero).gameObject.AddComponent<Flicker>();
                // Shell runs last, with the default inside of true, so this ball gets no area
                // sphere.
                Shell(root, radius, sevenAmber);
                return root;
            }
            case "hit":
                // Needs a target point; without to, nothing is drawn.
                if (to == null) return null;
                // The two bolts are drawn on every call. Only the flare and sparks below are
                // throttled by key, and the impact is throttled by time.
                Bolt(at, to.Value, sevenGold, 0.25f, 0.16f, 10, 0.6f, true);
                Bolt(at, to.Value, sevenZap, 0.7f, 0.12f, 8, 0.9f, true);
                if (Every("seven_ball_hit", HitGap))
                {
                    QuadAt(to.Value, Glow("fx_flare", sevenGold), 0.5f, 1.8f, 0.14f, Face.Camera, fadeIn: 0.25f);
                    Puff(to.Value, new P { Mat = Mat("mat_spark", sevenAmber), Count = 7, LifeMin = 0.25f, LifeMax = 0.5f, SpeedMin = 3f, SpeedMax = 8f, SizeMin = 0.05f, SizeMax = 0.08f, A = Hex("F38116"), B = Hex("E96915"), Stretch = 3f, Gravity = 1f, Max = 8 });
                }
                // nextBallImpact is also checked and set by SevenFlight, so impacts from both
                // share one 0.1-second gap: hits at 1.00, 1.05 and 1.12 seconds give impacts at
                // 1.00 and 1.12.
                if (Time.time >= nextBallImpact)
                {
                    nextBallImpact = Time.time + 0.1f;
                    Fx.Impact("storm_strike_seven", to.Value);
                    Glint(to.Value, sevenAmber, 5f, 0.12f, 2f);
                }
                return null;
            case "end":
                // The end burst layers a wide flare, a glow and a 9-wide ring, then tumbling
                // flakes, sparks and four arcs.
                QuadAt(at, Glow("fx_flare_wide", Hex("EC8831")), 1.5f, 7f, 0.2f, Face.Camera, fadeIn: 0.2f);
                QuadAt(at, Glow("fx_glow", Hex("FF8D40")), 1.5f, 5.5f, 0.28f, Face.Camera, fadeIn: 0.2f);
                QuadAt(at, Glow("fx_ring", sevenAmber), 1f, 9f, 0.35f, Face.Camera);
                Puff(at, new P { Mat = Glow("fx_fleks", sevenAmber), Count = 16, LifeMin = 0.2f, LifeMax = 0.5f, SpeedMin = 5f, SpeedMax = 15f, SizeMin = 0.14f, SizeMax = 0.28f, A = Hex("FC9E4D"), B = Hex("BB480A"), TilesX = 8, TilesY = 8, SpinMin = -8f, SpinMax = 8f, Drag = 2f, Max = 18 });
                Puff(at, new P { Mat = Mat("mat_spark", sevenAmber), Count = 26, LifeMin = 0.3f, LifeMax = 0.5f, SpeedMin = 5f, SpeedMax = 15f, SizeMin = 0.06f, SizeMax = 0.11f, A = sevenGold, B = sevenDeep, Stretch = 3f, Max = 28 });
                Arcs(at, Hex("FCC258"), Hex("F9762A"), 4, 2.4f, 1.2f, 0.3f);
                // The extra blue arc appears only when Rich is set.
                if (Rich) QuadAt(at, Glow("fx_arc", Hex("309AF2"), arcB), 1.5f, 3.2f, 0.2f, Face.Camera, spin: Random.Range(0f, 360f));
                Glint(at, Hex("FF8D41"), 14f, 0.3f, 6f);
                return null;
        }
        return null;
    }

    static GameObject SevenFlight(string moment, Vector3 at, float radius, Transform follow, Vector3? to)
    {
        switch (moment)
        {
            case "cast":
                // The cast ring's width of radius × 1.2 matches the ring burst in the end moment.
                QuadAt(Ground(at), Glow("fx_ring", sevenDeep), 1f, radius * 1.2f, 0.45f, Face.Ground, yOffset: 0.05f);
                Beam(at, at + Vector3.up * 9f, Glow("fx_beam", Hex("FA9C55")), sevenGold, 1.2f, 0.5f);
                Arcs(at + Vector3.up, sevenGold, sevenDeep, 6, 2.2f, 1.2f, 0.25f);
                // Shape.Up with a 50-degree angle throws the sparks upward along the 9-unit beam.
                Puff(at, new P { Mat = Mat("mat_spark", sevenAmber), Count = 22, LifeMin = 0.3f, LifeMax = 0.5f, SpeedMin = 4f, SpeedMax = 11f, SizeMin = 0.05f, SizeMax = 0.09f, A = sevenGold, B = sevenDeep, Shape = Shape.Up, Angle = 50f, Stretch = 3f, Max = 24 });
                Glint(at, sevenAmber, 12f, 0.35f, 6f);
                return null;
            case "loop":
            {
                GameObject root = Root(at, 0f, follow);
                Quad(root, Glow("fx_plasma", new Color(sevenDeep.r, sevenDeep.g, sevenDeep.b, 0.7f)), 2.6f, 2.6f, 1f, Face.Camera, 90f, 0.08f, 0.3f, Vector3.zero, 0f, 0f, true);
                Quad(root, Glow("fx_glow_soft", new Color(sevenAmber.r, sevenAmber.g, sevenAmber.b, 0.6f)), 2.2f, 2.2f, 1f, Face.Camera, 0f, 0.08f, 0.3f, Vector3.zero, 0f, 0f, true);
                Emit(root, new P { Mat = Glow("fx_arc", sevenAmber, arcB), Rate = 6f, LifeMin = 0.15f, LifeMax = 0.3f, SizeMin = 1.6f, SizeMax = 2.6f, A = sevenGold, B = sevenDeep, Radius = 1f, FadeIn = 0.02f, FadeOutFrom = 0.5f, World = false, Max = 4 }, "arcs");
                Emit(root, new P { Mat = Mat("mat_spark", sevenAmber), Rate = 22f, LifeMin = 0.25f, LifeMax = 0.4f, SpeedMin = 2f, SpeedMax = 4.5f, SizeMin = 0.05f, SizeMax = 0.08f, A = sevenGold, B = sevenDeep, Radius = 0.8f, Stretch = 2.5f, Max = 14 }, "sparks");
                var crackle = root.AddComponent<Crackle>();
                crackle.Color = sevenAmber;
                crackle.Recolor = true;
                crackle.Radius = 1.8f;
                crackle.Count = 3;
                // The light's range follows the radius. Shell with inside false adds the area
                // sphere as well as the spinning shell.
                Light(root, sevenAmber, radius, 3f, Vector3.zero).gameObject.AddComponent<Flicker>();
                Shell(root, radius, sevenAmber, false);
                return root;
            }
            case "hit":
                if (to == null) return null;
                // These bolts are thicker and more segmented than the ball's, and they also draw
                // on every call.
                Bolt(at, to.Value, sevenGold, 0.3f, 0.18f, 12, 0.8f, true);
                Bolt(at, to.Value, sevenZap, 0.8f, 0.14f, 10, 1.2f, true);
                if (Every("seven_flight_hit", HitGap))
                {
                    QuadAt(to.Value, Glow("fx_flare", sevenGold), 0.6f, 2f, 0.14f, Face.Camera, fadeIn: 0.25f);
                    Puff(to.Value, new P { Mat = Mat("mat_spark", sevenAmber), Count = 8, LifeMin = 0.2f, LifeMax = 0.4f, SpeedMin = 3f, SpeedMax = 9f, SizeMin = 0.05f, SizeMax = 0.08f, A = sevenGold, B = sevenDeep, Stretch = 3f, Max = 10 });
                }
                // This shares the timestamp with SevenBall, so a ball and a flight hitting
                // together still produce at most one impact per 0.1 seconds.
                if (Time.time >= nextBallImpact)
                {
                    nextBallImpact = Time.time + 0.1f;
                    Fx.Impact("storm_strike_seven", to.Value);
                    Glint(to.Value, sevenAmber, 6f, 0.15f, 2.5f);
                }
                return null;
            case "end":
                QuadAt(at, Glow("fx_glow", sevenGold), 2f, 6.5f, 0.3f, Face.Camera, fadeIn: 0.2f);
                QuadAt(at, Glow("fx_ring_burst", sevenAmber), 1f, radius * 1.2f, 0.4f, Face.Camera);
                // The spark count and speed are higher than in the ball's end burst, and the ring
                // burst uses the same radius × 1.2 size as the cast ring.
                Puff(at, new P { Mat = Mat("mat_spark", sevenAmber), Count = 34, LifeMin = 0.3f, LifeMax = 0.5f, SpeedMin = 6f, SpeedMax = 17f, SizeMin = 0.06f, SizeMax = 0.11f, A = sevenGold, B = sevenDeep, Stretch = 3f, Max = 36 });
                Arcs(at, sevenGold, sevenDeep, 4, 2.6f, 1.4f, 0.3f);
                Glint(at, sevenAmber, 16f, 0.3f, 6f);
                return null;
        }
        return null;
    }
}
