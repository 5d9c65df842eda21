using System;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace DeadlockOfRain;

/// <summary>
/// The scripted visuals. One method per effect, each answering the moments
/// (aim, telegraph, cast, loop, hit, end...) its effect asks for.
/// </summary>
public static partial class Vfx
{
    /// <summary>Goo punch: "aim" draws the zone with its edge and motes, "telegraph"
    /// spins rings over it, "hit" raises the fist, splashes, shakes and stains.</summary>
    private static GameObject ViscousPunch(string moment, Vector3 at, float radius)
    {
        switch (moment)
        {
            case "aim": // the windup: the zone already there, edge lit, ribbon drawn
            {
                var fx = Root(at, 0);
                Dome(fx.transform, radius, gooRim);
                var edge = new GameObject("edge");
                edge.transform.SetParent(fx.transform, false);
                edge.transform.localPosition = Vector3.up * 0.3f;
                // A width of 2.15 × radius puts the ring's edge at 1.075 × radius, just outside a
                // zone of that radius.
                Quad(edge, Glow("fx_ring_soft", gooRim), radius * 2.15f, radius * 2.15f, 1f, Face.Ground, 40f, 0.08f, 0.3f);
                Emit(edge, new P
                {
                    Mat = Glow("fx_glow", gooRim), Rate = 20f, LifeMin = 0.35f, LifeMax = 0.45f,
                    SpeedMin = 0.4f, SpeedMax = 0.7f, SizeMin = 0.35f, SizeMax = 0.5f,
                    A = gooRim, B = gooBit, Shape = Shape.Ring, Radius = radius, Max = 12,
                }, "motes");
                // The width curve tapers the ribbon from full width at its base to nothing at 6
                // units up.
                Line(fx.transform, gooRim, 0.25f, Vector3.up * 0.2f, Vector3.up * 6f, "mat_tracer").widthCurve =
                    new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
                return fx;
            }
            case "telegraph":
            {
                var fx = Root(at, 0);
                Dome(fx.transform, radius, gooBase);
                // The offsets 0.12 and 0.14 keep the two spiral quads at different heights over
                // the ground.
                Quad(fx, Soft("fx_ring_spiral", Hex("3A9721", 0.85f)), radius * 1.9f, radius * 1.9f, 1f,
                    Face.Ground, 260f, 0.08f, 0.3f, Vector3.up * 0.12f);
                Quad(fx, Glow("fx_ring_spiral", new Color(gooBit.r, gooBit.g, gooBit.b, 0.6f)), radius * 1.3f, radius * 1.3f,
                    1f, Face.Ground, -340f, 0.08f, 0.3f, Vector3.up * 0.14f);
                var rays = fx.AddComponent<Bubbler>();
                rays.Radius = radius * 0.7f;
                // The bubble rate grows with the zone: radius 3 gives 24.
                rays.Rate = radius * 8f;
                return fx;
            }
            case "hit":
            {
                var fx = Root(at, 1.7f, null); // turned flat towards the camera
                var cam = Camera.main;
                if (cam)
                    {
                        // Only the horizontal direction is kept, so the fist stays upright while
                        // turning towards the camera.
                        var look = cam.transform.position - at;
                        look.y = 0f;
                        // With the camera within 0.1 units horizontally, the direction is too
                        // short to normalise, so the root keeps its rotation from Root.
                        if (look.sqrMagnitude > 0.01f)
                            fx.transform.rotation = Quaternion.LookRotation(look.normalized);
                    }
                // The fist never goes below 2.5: radius 2 gives 2.5, radius 4 gives 3.6.
                var size = Mathf.Max(2.5f, radius * 0.9f);
                var rise = new GameObject("rise");
                rise.transform.SetParent(fx.transform, false);
                Fist(rise.transform, size);
                rise.AddComponent<Riser>().Size = size;
                Splash(at, radius, 22);
                Shake(at, radius * 3f, 0.25f, 0.3f);
                Stain(at, Vector3.up, radius * 0.6f);
                return fx;
            }
        }
        return null;
    }

    /// <summary>Goo ball: the dripping core while it flies; cast, hits, slam,
    /// wall bounces and the end splash, dim or ink the floor per outcome.</summary>
    private static GameObject ViscousBall(string moment, Vector3 at, float radius)
    {
        switch (moment)
        {
            case "loop":
            {
                var fx = Root(at);
                var spin = new GameObject("spin");
                spin.transform.SetParent(fx.transform, false);
                GooBall(spin.transform, radius * 2f, true, 0.035f).Pulse = 0.02f;
                var drip = fx.AddComponent<Dripper>();
                drip.Radius = radius * 0.8f;
                // A negative height starts the drips 0.6 × radius below the ball's centre.
                drip.Height = -radius * 0.6f;
                drip.Rate = 5f;
                Light(fx, gooSheen, radius * 2.5f);
                return fx;
            }
            case "cast":
                Splash(at, radius * 1.5f, 16);
                return null;
            case "hit":
                // A hit draws its globs, drops and flash only when Every passes this key.
                // Otherwise it draws nothing at all.
                if (!Every("viscous_ball_hit", 0.06f)) return null;
                Globs(at, 5, 7f, 0.35f);
                DropBurst(at, gooBase, 12, 0.6f, 7f, 0.22f, 0.3f, 1.6f);
                QuadAt(at, Glow("fx_glow", new Color(gooFlash.r, gooFlash.g, gooFlash.b, 0.7f)),
                    0.6f, 2.2f, 0.15f, Face.Camera, 0f, 0f, 0.2f);
                return null;
            case "slam":
                Splash(at, radius, 26);
                Shake(at, radius * 3f, 0.3f, 0.35f);
                Stain(at, Vector3.up, radius * 0.5f);
                return null;
            case "bounce": // wall bounce onto another surface: small splat, small stain
                // Only the ring splat is gated; the drops and the stain run on every bounce.
                if (Every("viscous_bounce", 0.08f))
                    QuadAt(Ground(at, 0.08f), Soft("fx_ring", Hex("768E76", 0.7f)), radius * 0.8f, radius * 3.2f,
                        0.45f, Face.Ground, 0f, 0.05f, 0.3f);
                DropBurst(at, gooBase, 6, 0.5f, 4f, 0.2f, radius * 0.4f, 1.6f);
                Stain(at, Vector3.up, radius * 0.7f, null, 2f);
                return null;
            case "end":
                Globs(at, 12, radius * 4f, 0.45f);
                DropBurst(at, gooBase, 24, 0.8f, radius * 3f, 0.3f, radius * 0.6f, 1.6f);
                GooBurstLayers(at, radius * 2.5f, true);
                Glint(at, gooSheen, radius * 3f, 0.3f, 2.5f); // a light note over the settling goo
                return null;
        }
        return null;
    }

    /// <summary>Gooed: on the hit, the character gets its clinging goo component once.</summary>
    private static GameObject ViscousGooed(string moment, Transform follow)
    {
        var body = follow ? follow.GetComponent<CharacterBody>() : null;
        // Checking for an existing GooedFx keeps repeated hits from adding copies. A null follow,
        // or one without a CharacterBody, does nothing.
        if (moment == "hit" && body && !body.GetComponent<GooedFx>())
            body.gameObject.AddComponent<GooedFx>();
        return null;
    }

    /// <summary>The card tint per suit.</summary>
    private static Color CardColor(float suit) =>
        cardColors[Mathf.Clamp(Mathf.RoundToInt(suit), 0, cardColors.Length - 1)];

    /// <summary>
    /// The suit is rounded, then clamped, so -1 maps to the first entry and 7 to the last.
    /// RoundToInt rounds halves to even, so 2.5 gives 2 and 1.5 gives 2. CardColor follows the same
    /// rule.
    /// </summary>
    private static int CardSuitFrame(float suit) =>
        cardSuits[Mathf.Clamp(Mathf.RoundToInt(suit), 0, cardSuits.Length - 1)];

    /// <summary>
    /// For wraith_card the angle argument is passed on as the suit index.
    /// </summary>
    private static GameObject Wraith(string id, string moment, Vector3 at, float radius,
        Transform follow, Vector3? to, float angle) => id switch
    {
        "wraith_gun" => WraithGun(moment, at),
        "wraith_card" => WraithCard(moment, at, radius, follow, angle),
        "wraith_mind" => WraithMind(moment, at, radius, to, follow),
        "wraith_fullauto" => WraithFullAuto(moment, at, radius, follow),
        "wraith_tk" => WraithTk(moment, at, radius, follow, to),
        _ => null,
    };

    // --- the wraith's marks: the sheet's drawings spoken as sprites ---
    // The suit marks come from the effect sheet's textures; the colour tints
    // them (white sheet, vertex-coloured).

    private static Material SymbolMat(string texId, Color tint)
    {
        // The key holds the tint as 8-bit RGBA hex. Each distinct tint gets its own cached
        // material, and tints that round to the same bytes share one.
        var key = texId + "|" + ColorUtility.ToHtmlStringRGBA(tint);
        if (symbolMats.TryGetValue(key, out var m)) return m;
        var off = Sheet.Effect(texId);
        var tex = off != null ? DeadlockCache.Image(off.Addressable) : null;
        m = tex
            ? new Material(SpriteShader()) { mainTexture = tex, color = tint, renderQueue = 3100 }
            : null;
        symbolMats[key] = m; // null cached too: a missing sheet stays a quiet no-op
        return m;
    }

    /// <summary>A sprite particle system: the sprite material, a sheet frame if
    /// given, tumbling.</summary>
    private static ParticleSystem Symbols(GameObject parent, string texId, int frame, Color c,
        float rate = 0f, int count = 0, float life = 0.5f, float speed = 1f, float size = 0.4f,
        float shapeRadius = 0f, bool world = false, bool upward = false, float gravity = 0f, bool ring = false)
    {
        // The material stays white and the colour c goes to the particles, so one cached material
        // per sheet serves every suit.
        var mat = SymbolMat(texId, Color.white);
        if (!mat) return null; // no symbol sheet: nothing to draw

        var ps = Particles(parent, "mat_glow", c, rate, count, life, speed, size,
            shapeRadius, world, upward: upward, gravity: gravity, ring: ring);
        ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
        // A negative frame leaves the sheet animation off, so each particle shows the whole
        // texture.
        if (frame >= 0)
        {
            var ts = ps.textureSheetAnimation;
            ts.enabled = true;
            // The sheet is a 4 × 4 grid of 16 tiles, so frame must lie in 0..15. startFrame is a
            // fraction of the sheet, so frame 5 starts at 5/16 = 0.3125. With frameOverTime held
            // at 0, each particle keeps that tile for its whole life.
            ts.numTilesX = 4;
            ts.numTilesY = 4;
            ts.animation = ParticleSystemAnimationType.WholeSheet;
            ts.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
            ts.startFrame = new ParticleSystem.MinMaxCurve(frame / 16f);
        }
        // a little spin so the marks read as marks, not wallpaper
        var rot = ps.rotationOverLifetime;
        rot.enabled = true;
        // From script, rotation over lifetime is set in radians per second, so ±1.5 is roughly ±86
        // degrees per second.
        rot.z = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f);

        return ps;
    }

    /// <summary>A one-shot world burst of sheet marks; the root is dropped when
    /// there is no sheet.</summary>
    private static void SymbolBurst(Vector3 at, string texId, int frame, Color c,
        int count, float life, float speed, float size, float shapeRadius = 0.2f, bool upward = false)
    {
        // The root lasts the mark life plus 0.2 s, so the last marks can finish before it goes.
        var fx = Root(at, life + 0.2f);
        // Symbols returns null when the sheet is missing. The empty root is then destroyed instead
        // of being left in the scene.
        if (!Symbols(fx, texId, frame, c, count: count, life: life, speed: speed, size: size,
            shapeRadius: shapeRadius, world: true, upward: upward))
            Object.Destroy(fx);
    }

    private static GameObject SymbolQuad(GameObject parent, string texId, Color c, float size, bool billboard)
    {
        // white sheet, vertex-coloured
        var mat = SymbolMat(texId, c);
        if (!mat) return null;

        var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        // The primitive comes with a collider; removing it keeps the mark out of physics and
        // raycasts.
        Object.Destroy(quad.GetComponent<Collider>());
        quad.name = "sym_" + texId;
        quad.transform.SetParent(parent.transform, false);
        quad.transform.localScale = Vector3.one * size;
        if (billboard) quad.AddComponent<FaceCamera>();
        else quad.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);

        var mr = quad.GetComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;

        return quad;
    }

    /// <summary>One rune stamp that grows from one size to another and fades.</summary>
    private static void SymbolPulse(Vector3 at, string texId, Color c, float from, float to,
        float life, bool billboard = false)
    {
        var fx = Root(at, life + 0.05f);
        var quad = SymbolQuad(fx, texId, c, from, billboard);
        // As in SymbolBurst, with no sheet the root is dropped at once.
        if (!quad) { Object.Destroy(fx); return; }
        var pulse = quad.AddComponent<QuadPulse>();
        pulse.From = from;
        pulse.To = to;
        pulse.Life = life;
        pulse.Tint = c;
    }

    /// <summary>Purple smoke in one pass: big dark violet bodies rise and spread,
    /// lilac smoke over them, a thin violet glow threaded through and a few
    /// magenta sparks.</summary>
    private static void PurpleSmoke(Vector3 at, float size, int count, float life, float speed,
        float spread, bool upward = true)
    {
        // body: dark violet, big, slow, rising
        Burst(at, "mat_smoke", wraithSmokeDark, Mathf.Max(1, count / 2),
            life * 1.3f, speed * 0.6f, size * 1.9f, spread, false, upward);
        // body over it: lilac smoke
        Burst(at, "mat_smoke", wraithSmoke, count,
            life * 1.1f, speed, size * 1.5f, spread, false, upward);
        // thread: small violet glow through the body (not on top of it)
        Burst(at, "mat_glow", wraithViolet, Mathf.Max(2, count / 2),
            life * 0.8f, speed * 0.7f, size * 1.1f, spread, false, upward);
        // a few magenta sparks amid the smoke
        Burst(at, "mat_glow", wraithMagenta, Mathf.Max(1, count / 4),
            life * 0.5f, speed * 0.5f, size * 0.5f, spread, false, false);
    }

    /// <summary>A scatter of all four suit marks.</summary>
    private static void SuitScatter(Vector3 at, int count, float speed, float size, float spread)
    {
        // Frames 0..3 take turns, with even frames lilac and odd frames magenta. Each frame gets
        // count / 4 marks, at least 1. Count 10 gives 2 each, 8 in all; count 2 still gives 4.
        for (var f = 0; f < 4; f++)
            SymbolBurst(at, "wraith_suits_tex", f, f % 2 == 0 ? wraithLilac : wraithMagenta,
                Mathf.Max(1, count / 4), 0.9f, speed, size, spread, true);
    }

    /// <summary>Gun muzzle: flash, glow, a rate-capped puff of purple smoke on
    /// rich quality, and a flick of sparks.</summary>
    private static GameObject WraithGun(string moment, Vector3 at)
    {
        if (moment != "muzzle") return null;
        // This gate covers the whole muzzle, flash and sparks included.
        if (!Every("wraith_mz", 0.06f)) return null;
        QuadAt(at, Glow("fx_muzzle", Hex("FF8D22", 0.85f)), 0.3f, 0.85f, 0.07f, Face.Camera,
            0f, 0f, 0.25f, Random.Range(0f, 360f));
        QuadAt(at, Glow("fx_glow", new Color(1f, 0.79f, 0.97f, 0.7f)), 0.3f, 0.7f, 0.08f, Face.Camera, 0f, 0f, 0.2f);
        // Smoke needs rich quality and its own 0.15 s key on top of the 0.06 s muzzle gate. It
        // appears only on some of the shots that pass.
        if (Rich && Every("wraith_mz_smoke", 0.15f))
            Burst(at, "mat_smoke", wraithSmoke, 1, 0.45f, 0.8f, 0.25f, 0.05f, false, true);
        Burst(at, "mat_spark", wraithMagenta, 2, 0.1f, 6f, 0.04f, 0.2f);
        return null;
    }

    /// <summary>One card per suit: Spades (0), Diamonds (1), Spindle (2) and
    /// Hearts (3) each add their own touch to the hit, the splash and the mark.</summary>
    private static GameObject WraithCard(string moment, Vector3 at, float radius, Transform follow, float suit)
    {
        var suitColor = CardColor(suit);
        var frame = CardSuitFrame(suit);
        switch (moment)
        {
            case "cast":
                Burst(at, "mat_smoke", wraithSmoke, 6, 0.5f, 0.6f, 0.45f, 0.15f, false, true);
                Burst(at, "mat_glow", suitColor, 2, 0.15f, 0f, 0.6f, 0.2f);
                Burst(at, "mat_spark", wraithLilac, 8, 0.25f, 2.5f, 0.04f, 0.1f);
                SymbolBurst(at, "wraith_suits_tex", frame, suitColor, 3, 0.45f, 1.2f, 0.3f, 0.1f, true);
                return null;
            case "loop":
            {
                var fx = Root(at, 0, follow);
                var spin = new GameObject("spin");
                spin.transform.SetParent(fx.transform, false);
                var card = PropModels.Build("wraith_card_prop");
                // Without the card prop, a thin pale cube with card proportions stands in.
                if (card != null)
                {
                    card.Root.transform.SetParent(spin.transform, false);
                    card.Root.transform.localScale = Vector3.one * ModelBuilder.GlobalScale * 6f;
                }
                else
                {
                    var plane = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    Object.Destroy(plane.GetComponent<Collider>());
                    plane.transform.SetParent(spin.transform, false);
                    plane.transform.localScale = new Vector3(0.45f, 0.7f, 0.04f);
                    var pmr = plane.GetComponent<MeshRenderer>();
                    pmr.sharedMaterial = new Material(ModelBuilder.Template) { color = new Color(0.95f, 0.92f, 0.85f) };
                }
                // 900 degrees per second is two and a half turns a second.
                spin.AddComponent<Tumble>().DegPerSec = 900f;
                // the trace around the model, dimmer
                Particles(fx, "mat_smoke", wraithSmoke, N(34f), life: 0.7f, speed: 0.4f, size: 0.75f,
                    shapeRadius: 0.1f, world: true, ring: false);
                Particles(fx, "mat_glow", wraithViolet, N(22f), life: 0.35f, speed: 0.2f, size: 0.65f,
                    shapeRadius: 0.1f, world: true, ring: false);
                Quad(fx, Glow("fx_glow", suitColor), 0.7f, 0.7f, 1f, Face.Camera, 0f, 0.08f, 0.3f);
                // the sparks of the core
                Particles(fx, "mat_spark", wraithLilac, 30f, life: 0.25f, speed: 1f, size: 0.04f,
                    shapeRadius: 0f, world: true, ring: false);
                // its own suit marks tumble in the core
                Symbols(fx, "wraith_suits_tex", frame, suitColor, rate: 22f, life: 0.5f, speed: 0.6f, size: 0.32f,
                    shapeRadius: 0.1f, world: true);
                Trail(fx, wraithViolet, 0.22f, 0.3f);
                Trail(spin, wraithLilac, 0.08f, 0.18f); // the model's own edge glow
                Light(fx, suitColor, 3f, 1.2f);
                return fx;
            }
            case "hit":
                PurpleSmoke(at, 1.1f, 12, 0.9f, 2.2f, 0.3f);
                Burst(at, "mat_glow", suitColor, 3, 0.2f, 0f, 2.2f, 0.2f);
                Burst(at, "mat_spark", suitColor, 22, 0.45f, 7f, 0.07f, 0.2f, false, false, 0.5f);
                // + its suit's symbols at the hit
                SymbolBurst(at, "wraith_suits_tex", frame, suitColor, 8, 0.7f, 5f, 0.45f, 0.2f, false);
                SymbolPulse(at, "wraith_suits_tex", suitColor, 0.4f, 2.4f, 0.35f, true);
                Ring(at, suitColor, 0.3f, 2.5f, 0.3f, 0.25f, true);
                Flash(at, suitColor, 6f, 0.25f, 5f);
                // This switch rounds but does not clamp. A suit outside 0..3 still gets the
                // clamped tint and frame above, but no suit-specific touch. The switches for
                // splash and mark work the same way.
                switch (Mathf.RoundToInt(suit))
                {
                    case 3: // Hearts: the fire: licks at the hit
                        Burst(at, "mat_fire_puff", suitColor, 10, 0.6f, 2.5f, 0.9f, 0.3f,
                            false, true);
                        break;
                    case 0: // Spades: more cuts stabbing the spot
                        Burst(at, "mat_glow", new Color(0.6f, 0.02f, 0.05f), 14, 0.7f, 4f, 0.18f,
                            0.2f, false, false, 2.5f);
                        break;
                    case 1: // Diamonds: a shower of coins
                        Burst(at, "mat_spark", new Color(1f, 0.92f, 0.6f), 30, 0.6f, 11f,
                            0.09f, 0.2f);
                        Flash(at, CardColor(1f), 10f, 0.35f, 8f);
                        break;
                    case 2: // Spindle: bolts cross the hit zone
                        for (var i = 0; i < 4; i++)
                        {
                            // Bolt ends fall anywhere on a 1.8-unit sphere around the hit,
                            // including below the ground.
                            Bolt(at, at + Random.onUnitSphere * 1.8f, suitColor, 0.12f, 0.25f, 6, 0.3f);
                        }
                        break;
                }
                return null;
            case "end":
                PurpleSmoke(at, 0.7f, 6, 0.6f, 1.2f, 0.2f);
                Burst(at, "mat_spark", suitColor, 8, 0.3f, 4f, 0.05f, 0.2f);
                SymbolBurst(at, "wraith_suits_tex", frame, suitColor, 3, 0.5f, 1.5f, 0.3f, 0.2f);
                return null;
            case "splash":
                // Decree ground: bigger: the radius as loudness
                PurpleSmoke(at, 1.5f, 14, 1f, radius * 0.5f, 0.4f);
                Ring(at, suitColor, 0.5f, radius, 0.45f, 0.35f);
                Ring(at, wraithViolet, 0.5f, radius * 0.7f, 0.35f, 0.2f, true);
                // a ring rune grows over the blast
                SymbolPulse(at + Vector3.up * 0.1f, "wraith_ring_tex",
                    new Color(suitColor.r, suitColor.g, suitColor.b, 0.8f), radius * 0.4f, radius * 2.1f, 0.5f);
                SymbolBurst(at, "wraith_suits_tex", frame, suitColor, 18, 0.9f, radius * 0.9f, 0.55f, 0.3f, false);
                Flash(at, suitColor, radius * 2f, 0.35f, 7f);
                Shake(at, radius * 2f, 1.2f, 0.2f);
                switch (Mathf.RoundToInt(suit))
                {
                    case 3: // Hearts: fire: flames rolling across the blast
                        Burst(at, "mat_fire_puff", suitColor, 28, 0.8f, radius * 0.5f, 1.1f, radius * 0.4f,
                            true, false);
                        Burst(at, "mat_spark", new Color(1f, 0.7f, 0.3f), 30, 0.8f, 5f, 0.06f,
                            radius * 0.6f, false, true);
                        break;
                    case 0: // Spades: red cuts and smoke rising from the floor
                        Burst(at, "mat_glow", new Color(0.6f, 0.02f, 0.05f), 36, 0.9f, radius * 0.8f,
                            0.22f, 0.3f, false, false, 2.5f);
                        Burst(at, "mat_smoke", new Color(0.45f, 0.03f, 0.06f, 0.8f), 10, 1.1f,
                            radius * 0.3f, 1.2f, radius * 0.3f, true);
                        break;
                    case 1: // Diamonds: a rain of coins
                        Burst(at, "mat_spark", new Color(1f, 0.92f, 0.6f), 60, 0.7f, radius * 1.6f,
                            0.1f, 0.3f);
                        Ring(at, CardColor(1f), radius * 0.2f, radius * 1.1f, 0.6f, 0.2f);
                        SymbolPulse(at + Vector3.up * 1.5f, "wraith_suits_tex", CardColor(1f), 0.6f, 3.5f, 0.5f,
                            true);
                        break;
                    case 2: // Spindle: bolts webbing out across the ground
                    {
                        for (var i = 0; i < 8; i++)
                        {
                            // Eight spokes sit 45° apart, each jittered by up to 15°, so
                            // neighbours stay at least 15° apart. Each reaches 0.7 to 1 × radius,
                            // starting 0.5 above the floor.
                            var dir = Quaternion.Euler(0f, i * 45f + Random.Range(-15f, 15f), 0f)
                                      * Vector3.forward;
                            Bolt(at + Vector3.up * 0.5f, at + Vector3.up * 0.5f + dir * radius *
                                                         Random.Range(0.7f, 1f), suitColor,
                                0.14f, 0.35f, 8, 0.4f);
                        }

                        break;
                    }
                }

                return null;
            case "mark":
            {
                var fx = Root(at, 1.4f, follow);
                Symbols(fx, "wraith_suits_tex", frame, suitColor, rate: 0f, count: 4, life: 0.8f, speed: 1.5f,
                    size: 0.45f, shapeRadius: 0.3f, world: true, upward: true);
                Quad(fx, Glow("fx_glow", suitColor), 0.77f, 1.75f, 0.3f, Face.Camera, 0f, 0.1f, 0.3f,
                    Vector3.zero, 0f, 0f, false);
                Particles(fx, "mat_spark", suitColor, count: 12, life: 0.4f, speed: 4f, size: 0.05f,
                    shapeRadius: 0.2f, world: true);
                // SymbolPulse builds its own root at a fixed point, so this rune stays where the
                // mark began and does not follow the target like fx does.
                SymbolPulse(at + Vector3.up * 1.2f, "wraith_suits_tex", suitColor, 0.3f, 1.6f, 0.4f, true);
                switch (Mathf.RoundToInt(suit))
                {
                    case 3: // Hearts: fire
                        Burst(at, "mat_fire_puff", suitColor, 5, 0.5f, 1.5f, 0.6f, 0.3f, false, true);
                        break;
                    case 0: // Spades: a red burst
                        Burst(at, "mat_glow", new Color(0.6f, 0.02f, 0.05f), 8, 0.6f, 2.5f, 0.15f, 0.2f,
                            false, false, 2.5f);
                        break;
                    case 1: // Diamonds: a golden glow rising
                        Particles(fx, "mat_glow", CardColor(1f), 10f, life: 0.4f, speed: 0.5f, size: 0.5f,
                            shapeRadius: 0.3f, world: false, upward: true);
                        break;
                    case 2: // Spindle: a pair of bolts
                        for (var i = 0; i < 2; i++)
                        {
                            Bolt(at, at + Random.onUnitSphere * 1.2f, suitColor, 0.08f, 0.25f, 5, 0.2f);
                        }

                        break;
                }

                return fx;
            }
            case "halo":
            {
                var fx = Root(at, 0f, follow);
                Quad(fx, Glow("fx_glow", wraithLilac), 0.7f, 0.7f, 1f, Face.Camera, 0f, 0.08f, 0.3f);
                Quad(fx, Glow("fx_glow", wraithMagenta), 0.45f, 0.45f, 1f, Face.Camera, 0f, 0.08f, 0.3f);
                Particles(fx, "mat_spark", wraithLilac, 3f, life: 0.6f, speed: 0.3f, size: 0.025f,
                    shapeRadius: 0.1f, world: true, upward: true);
                return fx;
            }
        }

        return null;
    }
}
