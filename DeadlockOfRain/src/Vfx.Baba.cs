/*
 * Builds the particle, quad, light and line effects for one character's abilities: a tether
 * ("thread"), a rune circle, a leg-powered leap and slam, and a thrown brew with a landing marker.
 * Each builder switches on a moment string. "loop", "leap" and the brew marker return a root
 * GameObject that the caller keeps, while the one-shot moments spawn quads and puffs at a point
 * and return null. SetThread and SetBrewMarker take those returned roots and push new positions,
 * phases or radii into them. A moment a builder does not handle falls through to return null and
 * spawns nothing.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace DeadlockOfRain;

public static partial class Vfx
{
    /// <summary>
    /// Tether effect. "loop" builds the rig, "catch" and "end" are single bursts, and "hit" is
    /// gated by Every. Any other moment returns null.
    /// </summary>
    private static GameObject BabaThreadsap(string moment, Vector3 at, float radius, Transform follow,
        Vector3? to)
    {
        switch (moment)
        {
            case "loop": {
                var root = Root(at);
                // The BabaTendrils component is what SetThread later finds on this root, so the
                // rig must stay on the root object itself.
                var rig  = root.AddComponent<BabaTendrils>();
                rig.Radius = radius;
                var tip = new GameObject("tip");
                tip.transform.SetParent(root.transform, false);
                // The tip starts at the target point when one is given. Otherwise it starts at the
                // origin point, which gives the thread zero length until SetThread moves it.
                tip.transform.position = to ?? at;
                rig.Tip = tip.transform;
                Quad(tip, Glow("fx_glow", Hex("E251FF", 0.9f)), 1.6f, 1.6f, 1f, Face.Camera, 0f, 0.08f, 0.3f);
                Quad(tip, Glow("baba_knot_tex", babaHot), 1.2f, 1.2f, 1f, Face.Camera, 260f, 0.08f, 0.3f);
                Quad(tip, Soft("fx_glow_soft", Hex("1A0433", 0.4f)), 2.2f, 2.2f, 1f, Face.Camera, 0f, 0.08f, 0.3f);
                Emit(tip, new P{ Mat = Mat("mat_smoke", Hex("B79AD6", 0.4f)), Rate = 7, LifeMin = 0.5f, LifeMax = 0.9f, SpeedMin = 0.5f, SpeedMax = 1.5f,
                    SizeMin = 0.6f, SizeMax = 1f, A = Hex("B79AD6", 0.35f), B = Hex("3A0A6B", 0f), Radius = 0.5f, Size0 = 0.5f, Size1 = 1.3f, Max = 8 }, "smoke");
                Emit(tip, new P{ Mat = Glow("fx_glow", babaLilac), Rate = 40, LifeMin = 0.25f, LifeMax = 0.55f, SpeedMin = 1f, SpeedMax = 4f, SizeMin = 0.08f, SizeMax = 0.18f,
                    A = babaLilac, B = Hex("29054C", 1f), Radius = 0.4f, Max = 30 }, "motes");
                // The sweep sphere scales with radius but has a floor of 0.5. For example, radius
                // 4 gives 3.2, while radius 0.3 gives 0.5.
                var sweep = Emit(tip, new P{ Mat = Glow("fx_glow", babaHot), Rate = 0, LifeMin = 0.3f, LifeMax = 0.6f, SpeedMin = 0.5f, SpeedMax = 2f,
                    SizeMin = 0.2f, SizeMax = 0.45f, A = babaHot, B = Hex("3A0A6B", 1f), Shape = Shape.Sphere, Radius = Mathf.Max(0.5f, radius * 0.8f), Max = 110 }, "sweep");
                // EmissionModule is a struct view, but setting a property on it writes through to
                // the particle system. This leaves the emitter with no continuous emission, and
                // the rig is handed the reference in Sweep.
                var se = sweep.emission;
                se.rateOverTime = 0f;
                rig.Sweep = sweep;
                Light(tip, babaMagenta, 6f, 2f, Vector3.zero);
                return root;
            }
            case "catch": {
                QuadAt(at, Glow("fx_ring", babaHot), 0.3f, 2.4f, 0.25f, Face.Camera, 0, 0.03f, 0.3f);
                QuadAt(at, Glow("fx_star", babaPink), 0.4f, 1.6f, 0.18f, Face.Camera, 0, 0.0f, 0.3f);
                Puff(at, new P{ Mat = Glow("fx_glow", babaLilac), Count = N(10), LifeMin = 0.4f, LifeMax = 0.9f, SpeedMin = 1f, SpeedMax = 3f, SizeMin = 0.1f, SizeMax = 0.3f,
                    A = Hex("8F2DFF", 1f), B = Hex("6D1FF5", 1f), Radius = 0.3f, Max = 12 });
                return null;
            }
            case "hit":
                // When Every returns false for this key and 0.03 value, the hit spawns nothing at
                // all.
                if (!Every("baba_sap_hit", 0.03f)) return null;
                QuadAt(at, Glow("fx_flare_wide", babaHot), 0.6f, 2.6f, 0.3f, Face.Camera, 0, 0.0f, 0.25f);
                Puff(at, new P{ Mat = Spark(babaMagenta), Count = 6, LifeMin = 0.25f, LifeMax = 0.5f, SpeedMin = 3f, SpeedMax = 8f,
                    SizeMin = 0.05f, SizeMax = 0.11f, A = Hex("D14CFE", 1f), B = Hex("4D040C", 1f), Stretch = 2.5f, Radius = 0.2f, Max = 8 });
                return null;
            case "end":
                QuadAt(at, Glow("fx_glow", babaLilac), 0.3f, 1.2f, 0.2f, Face.Camera, 0, 0.0f, 0.3f);
                return null;
        }
        return null;
    }

    /// <summary>
    /// Per-frame update for a root returned by the "loop" case. A destroyed or null root is
    /// ignored; Unity's bool conversion treats both as false. Any rig found receives hand, tip and
    /// phase first. Then extra bolts are added depending on phase: phase 2 gets bolts along the
    /// thread, phase 1 gets bolts around the tip, and other phases get none.
    /// </summary>
    public static void SetThread(GameObject root, Vector3 hand, Vector3 tip, int phase)
    {
        if (!root) return;
        var rig = root.GetComponent<BabaTendrils>();
        if (rig) rig.Set(hand, tip, phase);
        float length = Vector3.Distance(hand, tip);
        // Bolts along the thread appear only when it is longer than one unit, and only as often as
        // Every allows for the "baba_reel_bolt" key with HitGap.
        if (phase == 2 && length > 1f && Every("baba_reel_bolt", HitGap))
        {
            // A segment covers the fraction t to t+0.35 of the way from tip to hand. Because t is
            // at most 0.6, a segment ends by 0.95 at the latest and never quite reaches the hand.
            // For example, t=0.6 gives 0.6–0.95.
            float t = UnityEngine.Random.Range(0f, 0.6f);
            Bolt(Vector3.Lerp(tip, hand, t), Vector3.Lerp(tip, hand, t + 0.35f), babaHot, 0.35f, 0.12f, 6, 0.5f, true, false);
        }
        // In phase 1 the bolt runs from the tip to a random point 2.5 units away in any direction,
        // throttled under its own "baba_hold_bolt" key.
        if (phase == 1 && Every("baba_hold_bolt", 0.12f))
            Bolt(tip, tip + UnityEngine.Random.onUnitSphere * 2.5f, babaMagenta, 0.3f, 0.12f, 5, 0.5f, true, false);
    }

    /// <summary>
    /// Rune circle. "loop" returns a root attached to follow, and "hit" spawns a glyph flash plus a
    /// ground ring. Any other moment returns null.
    /// </summary>
    private static GameObject BabaHex(string moment, Vector3 at, float radius, Transform follow)
    {
        switch (moment)
        {
            case "loop": {
                var root = Root(at, 0, follow);
                var spin = new GameObject("runes");
                spin.transform.SetParent(root.transform, false);
                spin.transform.localPosition = Vector3.up * 0.1f;
                // Glyphs and the soft ring are parented to this child, so the DegPerSec of 90 set
                // on it applies to all of them together.
                spin.AddComponent<BabaSpin>().DegPerSec = 90f;
                // The glyph count is radius rounded and clamped to the range 1–5. Mathf.RoundToInt
                // sends halves to the even number, so 2.5 gives 2 and 3.5 gives 4. Radius 0 still
                // yields one glyph.
                var n = Mathf.Clamp(Mathf.RoundToInt(radius), 1, 5);
                for (int i = 0; i < n; i++)
                {
                    // The glyphs are spaced evenly around a circle of radius 1.05. With n=3, for
                    // example, they sit at 0°, 120° and 240°.
                    float a = i * Mathf.PI * 2f / n;
                    var off = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 1.05f;
                    // Only a fifth glyph (i=4) takes the FB36FF colour. The cell indices passed to
                    // GlyphRect step by three: 1, 4, 7, 10 and 13.
                    Quad(spin, Glow("fx_glyphs", Hex(i < 4 ? "E251FF" : "FB36FF", 0.75f), GlyphRect(i * 3 + 1)),
                        0.3f, 0.3f, 1f, Face.Camera, 0f, 0.08f, 0.3f, off);
                }
                // Ring alpha rises with glyph count, from 0.28 at n=1 to 0.6 at n=5.
                Quad(spin, Glow("fx_ring_soft", Hex("E251FF", 0.2f + 0.08f * n)), 2.4f, 2.4f, 1f, Face.Ground, 70f, 0.08f, 0.3f);
                return root;
            }
            case "hit":
                QuadAt(at + Vector3.up * 1.5f, Glow("fx_glyphs", babaHot, GlyphRect(5)), 0.6f, 2.6f, 0.45f, Face.Camera, 60, 0.03f, 0.3f);
                // The ground ring's final size never drops below 3, even for small radii.
                Ring(Ground(at), babaMagenta, 1f, Mathf.Max(3f, radius), 0.55f);
                return null;
        }
        return null;
    }

    /// <summary>
    /// Leg ability with six moments: cast, loop, end, windup, leap and hit. The unbraced cases
    /// share one declaration space, which is why their ground locals are named gUp, gSlam and g.
    /// The braced "loop" and "leap" blocks can each declare their own root and mid.
    /// </summary>
    private static GameObject BabaLegs(string moment, Vector3 at, float radius, Transform follow)
    {
        switch (moment)
        {
            case "cast":
                var gUp = Ground(at);
                QuadAt(gUp, Glow("fx_ring", babaPink), 0.6f, 5, 0.4f, Face.Ground, 0, 0.04f, 0.3f);
                QuadAt(at + Vector3.up * 1.4f, Glow("fx_glow", Hex("8D50AF", 0.7f)), 1, 3.5f, 0.35f, Face.Camera, 0, 0.0f, 0.25f);
                DustPuffs(gUp + Vector3.up * 0.2f, 10, 1.6f, 4f, 1.2f, Hex("C5C4C4", 0.7f), Hex("E27AEA", 0.35f), true, 0.8f);
                Puff(at + Vector3.up * 0.8f, new P{ Mat = Glow("fx_flare", babaPink), Count = N(14), LifeMin = 0.7f, LifeMax = 1.2f, SpeedMin = 1f, SpeedMax = 3f,
                    SizeMin = 0.12f, SizeMax = 0.3f, A = Hex("CC67FF", 1f), B = Hex("75119D", 1f), Radius = 0.8f, Velocity = Vector3.up * 1.5f, Max = 16 });
                Glint(at + Vector3.up, babaPink, 8f, 0.6f, 3f);
                return null;
            case "loop": {
                var root = Root(at, 0, follow);
                // There is one speed ribbon per side at ±0.45 local x, 1.1 units up. Both are
                // parented to the root, so they travel with follow.
                float[] xs = { -0.45f, 0.45f };
                for (int i = 0; i < xs.Length; i++)
                {
                    float x = xs[i];
                    var side = new GameObject("speed");
                    side.transform.SetParent(root.transform, false);
                    side.transform.localPosition = new Vector3(x, 1.1f, 0);
                    Ribbon(side, Glow("fx_beam", babaSpeed), Hex("B35CFF", 0.8f), Hex("20092B", 0.4f), 0.22f, 0.35f, 0f);
                }
                var mid = new GameObject("mid");
                mid.transform.SetParent(root.transform, false);
                mid.transform.localPosition = Vector3.up * 1.2f;
                Emit(mid, new P{ Mat = Glow("fx_flare", babaViolet), Rate = 10, LifeMin = 0.7f, LifeMax = 1.3f, SizeMin = 0.1f, SizeMax = 0.25f,
                    A = Hex("A83EFF", 1f), B = Hex("2C1E31", 1f), Radius = 0.7f, Velocity = Vector3.up * 0.6f, Max = 16 }, "motes");
                var feet = new GameObject("feet");
                feet.transform.SetParent(root.transform, false);
                feet.transform.localPosition = Vector3.up * 0.15f;
                // Dust is emitted from a disc near the feet (0.15 up) rather than from the body
                // motes' height.
                Emit(feet, new P{ Mat = Soft("fx_cloud", Color.white), Rate = 5, LifeMin = 0.6f, LifeMax = 1f, SpeedMin = 0.2f, SpeedMax = 0.8f, SizeMin = 0.5f, SizeMax = 0.9f,
                    A = Hex("B8B6C3", 0.55f), B = Hex("6E6A73", 0.15f), Size0 = 0.5f, Size1 = 1.4f, Shape = Shape.Disc, Radius = 0.6f, Max = 8 }, "dust");
                return root;
            }
            case "end":
                DustPuffs(Ground(at) + Vector3.up * 0.2f, 7, 1.3f, 3f, 1f, Hex("C5C4C4", 0.6f), Hex("939393", 0.3f), true, 0.6f);
                return null;
            case "windup":
                var gSlam = Ground(at);
                QuadAt(gSlam, Glow("fx_ring_burst", babaTeal), 3, 0.8f, 0.3f, Face.Ground, 0, 0.05f, 0.4f);
                Puff(at + Vector3.up * 0.6f, new P{ Mat = Spark(babaTeal), Count = N(10), LifeMin = 0.2f, LifeMax = 0.35f, SpeedMin = 4f, SpeedMax = 8f,
                    SizeMin = 0.05f, SizeMax = 0.1f, A = Hex("00FFBF", 1f), B = Hex("117C9D", 1f), Shape = Shape.Up, Angle = 25, Radius = 0.6f, Stretch = 4f, Max = 12 });
                return null;
            case "leap": {
                // Like "loop", the leap trail is a root attached to follow, returned so the caller
                // can keep or remove it.
                var root = Root(at, 0, follow);
                var mid = new GameObject("mid");
                mid.transform.SetParent(root.transform, false);
                mid.transform.localPosition = Vector3.up * 1.0f;
                Ribbon(mid, Glow("fx_beam", babaTeal), Hex("39E0D7", 0.8f), Hex("6D1EB7", 0.4f), 0.45f, 0.4f, 0.1f);
                Quad(mid, Glow("fx_glow_soft", Hex("9740F4", 0.5f)), 1.8f, 1.8f, 1f, Face.Camera, 0f, 0.08f, 0.3f);
                return root;
            }
            case "hit":
                var g = Ground(at);
                // Ground effects scale with spread, which is twice the radius. Textured quads are
                // capped so large slams don't tile huge decals. For example, radius 10 gives
                // spread 20: the outer ring is 22, the thick ring 15, the slam texture is capped
                // at 18 (10.8→11.7), and the puff is capped at 16 (7.2→8).
                float spread = radius * 2f;
                QuadAt(g, Glow("fx_ring", babaMagenta), 2f, spread * 1.1f, 0.5f, Face.Ground, 0, 0.03f, 0.3f);
                QuadAt(g, Glow("fx_ring_thick", Hex("6D1EB7", 1f)), 1f, spread * 0.75f, 0.45f, Face.Ground, 0, 0.03f, 0.3f, 0f, 0.04f);
                // A third, soft ring is added only for slams with radius above 12.
                if (radius > 12f) QuadAt(g, Glow("fx_ring_soft", Hex("E251FF", 0.6f)), 2f, spread, 0.8f, Face.Ground, 30, 0.03f, 0.3f, 0f, 0.1f);
                QuadAt(g, Glow("baba_slam_tex", Hex("E251FF", 0.8f)), Mathf.Min(spread, 18f) * 0.6f, Mathf.Min(spread, 18f) * 0.65f, 2.8f, Face.Ground, 0f, 0.02f, 0.3f);
                QuadAt(g, Soft("fx_puff", Hex("251957", 0.55f)), Mathf.Min(spread, 16f) * 0.45f, Mathf.Min(spread, 16f) * 0.5f, 3.5f, Face.Ground, 0, 0.02f, 0.4f);
                // Pillar height caps at 9. With radius 10 the glow goes from 3.6 to 11.7, and the
                // star, spawned only when Rich is true, goes from 2.7 to 7.65.
                float pillarH = Mathf.Min(radius, 9f);
                QuadAt(at + Vector3.up * 1.6f, Glow("fx_glow", Hex("E251FF", 0.7f)), pillarH * 0.4f, pillarH * 1.3f, 0.3f, Face.Camera, 0, 0.0f, 0.2f);
                if (Rich) QuadAt(at + Vector3.up * 1.2f, Glow("fx_star", Hex("E5D0A7", 0.75f)), pillarH * 0.3f, pillarH * 0.85f, 0.2f, Face.Camera, 0, 0.0f, 0.2f);
                Puff(at + Vector3.up * 0.3f, new P{ Mat = Soft("fx_fleks", Color.white), Count = 28,
                    LifeMin = 1.2f, LifeMax = 2.2f, SpeedMin = 5f, SpeedMax = 13f, SizeMin = 0.12f, SizeMax = 0.4f, A = Hex("8B8B8B", 1f), B = Hex("4F4F4F", 1f),
                    Shape = Shape.Up, Angle = 55, Radius = radius * 0.25f, Gravity = 1.8f, Drag = 0.6f, TilesX = 8, TilesY = 8, SpinMin = -6f, SpinMax = 6f, Max = 30 });
                Puff(at + Vector3.up * 0.3f, new P{ Mat = Spark(babaMagenta), Count = 30,
                    LifeMin = 0.4f, LifeMax = 0.9f, SpeedMin = 6f, SpeedMax = 16f, SizeMin = 0.07f, SizeMax = 0.15f, A = Hex("E251FF", 1f), B = babaNight,
                    Shape = Shape.Up, Angle = 65, Radius = 0.5f, Stretch = 3f, Gravity = 2f, Max = 32 });
                // Cloud speed follows radius up to a cap of 14. Radius 10, for example, gives
                // speeds of 4 to 9.5.
                Puff(at + Vector3.up * 0.4f, new P{ Mat = Soft("fx_cloud", Color.white), Count = 16,
                    LifeMin = 1f, LifeMax = 1.8f, SpeedMin = Mathf.Min(radius, 14f) * 0.4f, SpeedMax = Mathf.Min(radius, 14f) * 0.95f, SizeMin = 2f, SizeMax = 3.2f,
                    A = Hex("BCB6C3", 0.75f), B = Hex("A29DA7", 0.25f), Shape = Shape.Disc, Radius = 1.5f, Drag = 2.4f,
                    Size0 = 0.45f, Size1 = 1.5f, FadeOutFrom = 0.35f, Velocity = Vector3.up * 0.8f, SpinMin = -0.4f, SpinMax = 0.4f, Max = 18 });
                Flash(at + Vector3.up * 2f, babaMagenta, Mathf.Min(radius, 14f) * 2f, 0.5f, 3.5f);
                // The first Shake value grows linearly with radius, reaching 40 at radius 10.
                Shake(at, radius * 3f + 10f, 3f, 0.55f);
                return null;
        }
        return null;
    }

    // ------------------------------------------------------------------------- BabaBrew ---

    public static GameObject BabaBrewMarker(float radius, States.BabaBrews.Brew brew)
    {
        // Brew marker. The root is built at the world origin with no follow, and SetBrewMarker
        // positions it through the arc and rescales it later. The dome, circle and ring sit under
        // "scaled" so that one scale change resizes them together.
        var tint = States.BabaBrews.Tint(brew);
        var root = Root(Vector3.zero, 0, null);
        var scaled = new GameObject("scaled");
        scaled.transform.SetParent(root.transform, false);

        var dome = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // The primitive's collider is removed so the dome takes no part in physics or raycasts.
        // Destroy runs at the end of the frame.
        UnityEngine.Object.Destroy(dome.GetComponent<Collider>());
        dome.name = "dome";
        dome.transform.SetParent(scaled.transform, false);
        // Unity's sphere primitive has diameter 1. Scale 2 makes its local radius 1, so once
        // "scaled" is set to radius, the dome's world radius equals radius.
        dome.transform.localScale = Vector3.one * 2f;
        dome.GetComponent<MeshRenderer>().sharedMaterial = Mat("mat_area", tint);

        // Dividing the lift by max(1, radius) cancels the later radius scaling. At radius 8, for
        // example, 0.25/8 × 8 puts the circle 0.25 above ground. Below radius 1 the lift shrinks
        // with the scale.
        Quad(scaled, Glow("baba_circle_tex", new Color(tint.r, tint.g, tint.b, 0.8f)), 1.7f, 1.7f, 1f, Face.Ground, 50f, 0.08f, 0.3f,
            Vector3.up * 0.25f / Mathf.Max(1f, radius));
        Quad(scaled, Glow("fx_ring_soft", babaViolet), 2.05f, 2.05f, 1f, Face.Ground, -40f, 0.08f, 0.3f,
            Vector3.up * 0.3f / Mathf.Max(1f, radius));
        scaled.transform.localScale = Vector3.one * radius;

        // The arc is a direct child of the root, outside "scaled", so rescaling never affects its
        // width.
        var arc = new GameObject("arc").AddComponent<LineRenderer>();
        arc.transform.SetParent(root.transform, false);
        // Arc points are world coordinates, so the path drawn does not depend on where the root
        // sits.
        arc.useWorldSpace = true;
        arc.sharedMaterial = Mat("mat_tracer", tint);
        arc.startColor = arc.endColor = tint;
        arc.widthMultiplier = 0.08f;
        arc.shadowCastingMode = ShadowCastingMode.Off;

        var buff = States.BabaBrews.Icon(brew);
        // Unity's bool check skips the icon when there is no buff or no sprite, and the marker is
        // built without it.
        if (buff && buff.iconSprite)
        {
            var icon = GameObject.CreatePrimitive(PrimitiveType.Quad);
            UnityEngine.Object.Destroy(icon.GetComponent<Collider>());
            icon.name = "icon";
            icon.transform.SetParent(root.transform, false);
            icon.transform.localPosition = Vector3.up * 3f;
            icon.transform.localScale = Vector3.one * 1.1f;
            icon.AddComponent<FaceCamera>();
            // Each marker gets its own material with the buff's sprite and colour. Render queue
            // 3100 draws it after Unity's default transparent queue of 3000.
            icon.GetComponent<MeshRenderer>().sharedMaterial = new Material(SpriteShader())
            {
                mainTexture = buff.iconSprite.texture, color = buff.buffColor, renderQueue = 3100
            };
        }
        return root;
    }

    /// <summary>
    /// Per-frame update for a marker from BabaBrewMarker. It returns early if the marker is
    /// destroyed or null. The arc is rebuilt from path and landing.
    /// </summary>
    public static void SetBrewMarker(GameObject marker, List<Vector3> path, Vector3 landing, float radius)
    {
        if (!marker) return;
        SetArc(marker, path, landing);
        // The child is looked up by name, so this must match the "scaled" name given in
        // BabaBrewMarker.
        var scaled = marker.transform.Find("scaled");
        if (scaled) scaled.localScale = Vector3.one * radius;
    }

    /// <summary>
    /// Brew effects tinted by the brew type. Tint is read before the try, so a failure there
    /// reaches the caller. Failures inside the switch are logged and turn into a null return.
    /// "loop" returns a root attached to follow, while "hit" and unknown moments return null.
    /// </summary>
    public static GameObject BabaBrewFx(string moment, Vector3 at, float radius, Transform follow, States.BabaBrews.Brew brew)
    {
        var tint = States.BabaBrews.Tint(brew);
        try
        {
            switch (moment)
            {
                case "loop": {
                    var root = Root(at, 0, follow);
                    Quad(root, Glow("fx_glow_soft", new Color(tint.r, tint.g, tint.b, 0.9f)), 1.1f, 1.1f, 1f, Face.Camera, 0f, 0.08f, 0.3f);
                    Quad(root, Glow("baba_knot_tex", babaLilac), 0.75f, 0.75f, 1f, Face.Camera, 300f, 0.08f, 0.3f);
                    Ribbon(root, Glow("fx_beam", babaThread), Hex("B848F9", 0.9f), Hex("58368B", 0.3f), 0.3f, 0.35f, 0f);
                    Emit(root, new P{ Mat = Glow("fx_glow", tint), Rate = 40, LifeMin = 0.4f, LifeMax = 0.9f, SpeedMin = 0.2f, SpeedMax = 1f, SizeMin = 0.08f, SizeMax = 0.2f,
                        A = tint, B = Hex("6D1FF5", 1f), Radius = 0.25f, Max = 40 }, "motes");
                    Light(root, tint, 5f, 1.5f, Vector3.zero);
                    return root;
                }
                case "hit": {
                    var g = Ground(at);
                    // As in the leg slam, ground quads scale with spread = 2 × radius, but here
                    // the decals are capped at 24. Radius 15, for example, gives spread 30, so the
                    // cracks span 19.2→20.4.
                    float spread = radius * 2f;
                    QuadAt(g, Glow("fx_ring", tint), 1.5f, spread * 1.05f, 0.5f, Face.Ground, 0, 0.03f, 0.3f);
                    QuadAt(g, Glow("fx_ring_thick", babaViolet), 1f, spread * 0.8f, 0.45f, Face.Ground, 0, 0.03f, 0.3f, 0f, 0.05f);
                    QuadAt(g, Glow("baba_cracks_tex", new Color(tint.r, tint.g, tint.b, 0.85f)), Mathf.Min(spread, 24f) * 0.8f, Mathf.Min(spread, 24f) * 0.85f, 2.4f, Face.Ground, 0, 0.02f, 0.35f);
                    QuadAt(g, Soft("fx_puff", Hex("251957", 0.5f)), Mathf.Min(spread, 24f) * 0.7f, Mathf.Min(spread, 24f) * 0.75f, 3.5f, Face.Ground, 0, 0.02f, 0.45f);
                    float pillarH = Mathf.Min(radius, 9f);
                    QuadAt(at + Vector3.up * 1.2f, Glow("fx_glow", new Color(tint.r, tint.g, tint.b, 0.65f)), pillarH * 0.4f, pillarH * 1.2f, 0.3f, Face.Camera, 0, 0.0f, 0.2f);
                    // The pale colour is the tint blended 45% toward white. It is used for the
                    // smoke and as the sparks' start colour.
                    var pale = Color.Lerp(tint, Color.white, 0.45f);
                    // The smoke ring's radius follows the blast radius up to 20, at 85% of it.
                    // Radius 10, for example, gives 8.5.
                    Puff(g + Vector3.up * 0.5f, new P{ Mat = Mat("mat_smoke", new Color(pale.r, pale.g, pale.b, 0.6f)), Count = N(10),
                        LifeMin = 1.2f, LifeMax = 2f, SpeedMin = 0.5f, SpeedMax = 1.5f, SizeMin = 1.6f, SizeMax = 2.6f,
                        A = new Color(pale.r, pale.g, pale.b, 0.55f), B = new Color(tint.r, tint.g, tint.b, 0f), Shape = Shape.Ring,
                        Radius = Mathf.Min(radius, 20f) * 0.85f, Velocity = Vector3.up * 0.8f, Size0 = 0.6f, Size1 = 1.4f, Max = 12 });
                    Puff(at + Vector3.up * 0.3f, new P{ Mat = Spark(tint), Count = 24,
                        LifeMin = 0.4f, LifeMax = 0.9f, SpeedMin = 5f, SpeedMax = 12f, SizeMin = 0.07f, SizeMax = 0.14f, A = pale, B = babaDeep,
                        Shape = Shape.Up, Angle = 70, Radius = 0.5f, Stretch = 3f, Gravity = 1.6f, Max = 26 });
                    // The floating icon is built only when the brew has a buff with a sprite. It
                    // sits under its own holder, two units above ground, and BabaRise is attached
                    // to that holder rather than to the icon.
                    var buff = States.BabaBrews.Icon(brew);
                    if (buff && buff.iconSprite)
                    {
                        var holder = Root(g + Vector3.up * 2f, 1.3f, null);
                        var icon = GameObject.CreatePrimitive(PrimitiveType.Quad);
                        UnityEngine.Object.Destroy(icon.GetComponent<Collider>());
                        icon.transform.SetParent(holder.transform, false);
                        icon.transform.localScale = Vector3.one * 1.3f;
                        icon.AddComponent<FaceCamera>();
                        icon.GetComponent<MeshRenderer>().sharedMaterial = new Material(SpriteShader())
                        {
                            mainTexture = buff.iconSprite.texture, color = buff.buffColor, renderQueue = 3100
                        };
                        holder.AddComponent<BabaRise>();
                    }
                    Flash(at + Vector3.up * 2f, tint, Mathf.Min(radius, 14f) * 2f, 0.45f, 3f);
                    // The first Shake value is radius × 2 + 8, giving 20 at radius 6. This is
                    // smaller than the leg slam's radius × 3 + 10.
                    Shake(at, radius * 2f + 8f, 1.6f, 0.35f);
                    return null;
                }
            }
        }
        catch (Exception e)
        {
            // Only the moment and the exception message are logged, and execution continues to the
            // null return.
            Log.Warn("vfx baba_brew/" + moment + ": " + e.Message);
        }
        return null;
    }
}
