/*
 * Builds short-lived world-space effects from plain Unity components: particle systems, trail and
 * line renderers, point lights and camera-facing or ground-lying quads. The public calls (Burst,
 * Ring, Bolt, Flash) usually hang their parts under a holder that Root makes at a world point. The
 * private builders (Particles, Trail, Line, Circle, Light) set those parts up. Stop is the
 * matching teardown for any holder a caller kept, such as the Siphon loop. Shared switches change
 * the output: Rich adds or thins out detail, the Alive count can skip lights, and Every spaces out
 * repeated gun effects. Abrams sends an effect id to a per-ability method, which then picks its
 * pieces by a moment string.
 */
using R2API;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain;

// World-space effects: particle bursts, glowing quads, rings, lines, arcs and lights, a clean way to
// stop them, and the Abrams hero effects.
public static partial class Vfx
{
    #region particle system builder

    /// <summary>
    /// Fire materials go to FlameEmit first, and its result is used when it gives one; otherwise a
    /// new ParticleSystem is built on a child named "ps". A positive count makes a single burst at
    /// time zero, while a count of zero makes a loop that emits at rate. Start lifetime and size
    /// are picked between 70% of the given value and the full value, and start speed between 50%
    /// and full. For example, life 0.5 gives particles that live 0.35 to 0.5 s.
    /// </summary>
    private static ParticleSystem Particles(GameObject parent, string mat, Color c, float rate = 0, int count = 0, float life = 0.5f, float speed = 1, float size = 0.5f,
        float shapeRadius = 0, bool world = false, bool flat = false, bool upward = false, bool down = false, float gravity = 0, float stretch = 0, bool ring = false,
        bool circle = false, bool onSphere = false)
    {
        // Either flag gives the thin ring edge, so later code only has to test ring.
        ring |= circle;
        // FlameEmit takes no down flag, so falling effects always stay on the plain builder below.
        if (IsFireMat(mat) && !down)
        {
            ParticleSystem? fx = FlameEmit(parent, c, rate, count, life, speed, size, shapeRadius, world, flat, upward, ring);
            // This is Unity's object test, so a null or destroyed result falls through to the
            // plain builder.
            if (fx)
            {
                return fx!;
            }
        }
        GameObject go = new("ps");
        go.transform.SetParent(parent.transform, false);
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        // Unity won't let duration change while a system plays, and a freshly added system may
        // already be playing, so it is stopped and cleared before the main module is set.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = ps.main;
        // A burst needs only a short, non-looping duration, while a continuous emitter loops once
        // per second.
        main.duration = count > 0 ? 0.1f : 1f;
        main.loop = count == 0;
        main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.5f, speed);
        main.startSize = new ParticleSystem.MinMaxCurve(size * 0.7f, size);
        main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2);
        main.startColor = c;
        main.gravityModifier = gravity;
        // The 500 cap limits what a long-running loop can pile up.
        main.maxParticles = 500;
        main.simulationSpace = world ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
        // With Hierarchy scaling, the particles shrink and grow with any scale on the parents.
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        ParticleSystem.EmissionModule emission = ps.emission;
        // For bursts the rate is zero, so only the burst below emits.
        emission.rateOverTime = rate;
        if (count > 0)
        {
            emission.SetBursts(new[] { new ParticleSystem.Burst(0, (short)count) });
        }
        ParticleSystem.ShapeModule shape = ps.shape;
        shape.enabled = true;
        // The flags are checked in this order: ring, then flat, then upward, then down, and
        // otherwise a sphere.
        if (ring)
        {
            shape.shapeType = ParticleSystemShapeType.Circle;
            // A Circle shape lies in the local XY plane, so turning it 90° about X lays it flat on
            // the ground plane.
            shape.rotation = new Vector3(90, 0, 0);
            // A thickness of zero emits from the rim only, which gives a ring rather than a filled
            // disc.
            shape.radiusThickness = 0;
        }
        else if (flat)
        {
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.rotation = new Vector3(90, 0, 0);
        }
        else if (upward)
        {
            // A Hemisphere faces +Z, and turning it -90° about X points the dome straight up.
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.rotation = new Vector3(-90, 0, 0);
        }
        else if (down)
        {
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.rotation = new Vector3(90, 0, 0);
        }
        else
        {
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // A thickness of zero emits only from the surface of the sphere.
            if (onSphere) shape.radiusThickness = 0;
        }
        // The 0.01 floor keeps the shape from having zero size when no spread is given.
        shape.radius = Mathf.Max(0.01f, shapeRadius);
        // Falling particles get a world-space velocity of -speed on Y with no sideways drift, and
        // their start speed is zeroed so the shape does not push them outward. Speed 3 makes every
        // particle fall at 3 m/s.
        if (down)
        {
            ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(0);
            velocity.z = new ParticleSystem.MinMaxCurve(0);
            velocity.y = new ParticleSystem.MinMaxCurve(-speed);
            main.startSpeed = 0;
        }
        ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
        col.enabled = true;
        Gradient g = new();
        // The colour keys are white, so only startColor tints the particles. Alpha fades in over
        // the first 10% of life, eases from 1 to 0.8 by 60%, then fades to zero at the end.
        g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
            new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, 0.1f), new GradientAlphaKey(0.8f, 0.6f), new GradientAlphaKey(0, 1) });
        col.color = g;
        ParticleSystem.SizeOverLifetimeModule sz = ps.sizeOverLifetime;
        sz.enabled = true;
        // Size starts at 60% of the start size, peaks at 30% of life and ends at 40%.
        sz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, 0.6f), new Keyframe(0.3f, 1f), new Keyframe(1, 0.4f)));
        ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
        rend.sharedMaterial = Mat(mat, c);
        // A positive stretch draws the particles as billboards stretched along their velocity,
        // with lengthScale setting how long.
        if (stretch > 0)
        {
            rend.renderMode = ParticleSystemRenderMode.Stretch;
            rend.lengthScale = stretch;
        }
        // The system was stopped for setup, so it has to be started here.
        ps.Play();
        return ps;
    }

    // The form the Billy effects call it in: stretch on or off, on being a stretch of 2, as most
    // callers that stretch give. bool? keeps a plain bool in that place binding to world above.
    private static ParticleSystem Particles(GameObject parent, string mat, Color c, float rate, int count, float life, float speed, float size,
        float shapeRadius, bool? stretch, bool flat = false, float gravity = 0)
        => Particles(parent, mat, c, rate, count, life, speed, size, shapeRadius, flat: flat, gravity: gravity, stretch: stretch == true ? 2f : 0f);
    #endregion

    #region styled effects, so the mod feels like one thing

    // A one-shot effect: a still glow becomes a swelling quad (with a star on top when Rich), grey smoke
    // becomes soft cloud puffs, and anything else is a plain particle burst.
    public static void Burst(Vector3 at, string mat, Color c, int count, float life, float speed, float size, float spread = 0.2f, bool flat = false, bool upward = false, float gravity = 0, bool circle = false, bool additive = true)
    {
        float shapeRadius = spread;
        // additive picks the glow material for the quads below, else the plain alpha-blended one.
        Material M(string texId, Color k) => additive ? Glow(texId, k) : Soft(texId, k);
        // A glow with no speed and no gravity would be still particles, so it is drawn as quads
        // that swell instead.
        if (mat == "mat_glow" && speed <= 0.01f && gravity == 0)
        {
            // The width is capped at 14. Size 4 gives a glow that grows from 2 to 4.2, with its
            // alpha held at 0.65 or below.
            float w = Mathf.Min(size, 14f);
            QuadAt(at, M("fx_glow", new Color(c.r, c.g, c.b, Mathf.Min(c.a, 0.65f))), w * 0.5f, w * 1.05f, Mathf.Max(0.1f, life), Face.Camera, 0, 0.1f, 0.3f, 0);
            // The star goes on top only in Rich mode and only for counts of 3 or more, and it gets
            // a random roll.
            if (count >= 3 && Rich)
            {
                QuadAt(at, M("fx_star", new Color(c.r, c.g, c.b, Mathf.Min(c.a, 0.7f))), w * 0.3f, w * 0.9f, Mathf.Max(0.08f, life * 0.7f), Face.Camera, 0, 0.05f, 0.3f, Random.Range(0, 360f));
            }
            return;
        }
        // A near-grey colour means its highest and lowest channels differ by less than 0.22. For
        // example, (0.5, 0.5, 0.6) differs by 0.1 and becomes cloud puffs, while (0.8, 0.3, 0.2)
        // differs by 0.6 and stays particles.
        if (mat == "mat_smoke" && gravity == 0 && Mathf.Max(c.r, Mathf.Max(c.g, c.b)) - Mathf.Min(c.r, Mathf.Min(c.g, c.b)) < 0.22f)
        {
            // Puffs are larger than particles, so fewer are used, but never less than 2: a count
            // of 20 gives 9.
            int n = Mathf.Max(2, Mathf.RoundToInt(count * 0.45f));
            // The puffs start at an alpha of 0.5 or below and fade toward a colour 15% darker at
            // 35% of that alpha.
            float ca = Mathf.Min(c.a, 0.5f);
            Puff(at, new P
            {
                Mat = Soft("fx_cloud", Color.white), Count = n, LifeMin = life * 0.7f, LifeMax = life * 1.1f,
                SpeedMin = speed * 0.4f, SpeedMax = speed, SizeMin = size * 0.7f, SizeMax = size * 1.1f,
                A = new Color(c.r, c.g, c.b, ca), B = new Color(c.r * 0.85f, c.g * 0.85f, c.b * 0.85f, ca * 0.35f),
                FadeIn = 0.08f, FadeOutFrom = 0.4f, Size0 = 0.5f, Size1 = 1.45f,
                Shape = flat ? Shape.Ring : upward ? Shape.Up : Shape.Disc, Angle = 60f, Radius = Mathf.Max(0.05f, shapeRadius), Drag = 1.8f,
                SpinMin = -0.5f, SpinMax = 0.5f, Max = n + 2,
            }, null);
            return;
        }
        // The fallback is a world-space burst. Its holder from Root is given 0.2 s beyond the
        // particle life so the last particles can finish.
        Particles(Root(at, life + 0.2f), mat, c, 0, N(count), life, speed, size, shapeRadius, true, flat, upward, false, gravity, ring: circle);
    }

    // The form the Wraith effects call it in: gravity on or off, on being a gravity of 1, the
    // world's own fall, as other bursts give. bool? keeps a plain bool in that place binding to flat above.
    public static void Burst(Vector3 at, string mat, Color c, int count, float life, float speed, float size, float spread, bool? gravity)
        => Burst(at, mat, c, count, life, speed, size, spread, gravity: gravity == true ? 1f : 0f);

    /// <summary>
    /// The trail goes straight onto parent, not onto a child, so it draws wherever parent moves.
    /// Its width tapers to nothing and its alpha fades from 1 to 0 along the tail that is time
    /// seconds long.
    /// </summary>
    private static TrailRenderer Trail(GameObject parent, Color c, float width, float time)
    {
        TrailRenderer tr = parent.AddComponent<TrailRenderer>();
        tr.sharedMaterial = Mat("mat_tracer", c);
        tr.time = time;
        // A new trail point is added only after parent has moved 0.1 m.
        tr.minVertexDistance = 0.1f;
        tr.widthCurve = new AnimationCurve(new Keyframe(0, width), new Keyframe(1, 0));
        Gradient g = new();
        g.SetKeys(new[] { new GradientColorKey(c, 0), new GradientColorKey(c, 1) },
            new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0, 1) });
        tr.colorGradient = g;
        return tr;
    }

    /// <summary>
    /// The positions are in parent's local space, so the line moves with parent. Bolt switches this
    /// to world space afterward.
    /// </summary>
    private static LineRenderer Line(Transform parent, Color c, float width, Vector3 a, Vector3 b, string mat = "mat_tracer")
    {
        GameObject go = new("line");
        go.transform.SetParent(parent, false);
        LineRenderer lr = go.AddComponent<LineRenderer>();
        lr.useWorldSpace = false;
        lr.sharedMaterial = Mat(mat, c);
        lr.startColor = lr.endColor = c;
        lr.widthMultiplier = width;
        lr.positionCount = 2;
        lr.SetPosition(0, a);
        lr.SetPosition(1, b);
        return lr;
    }

    /// <summary>
    /// The points lie on the local XZ plane at radius. When dashed, every other segment becomes its
    /// own Line child, so 48 segments give 24 dashes of 7.5° each.
    /// </summary>
    private static LineRenderer Circle(Transform parent, Color c, float radius, float width, int segments = 48, bool dashed = false)
    {
        GameObject go = new(dashed ? "dashes" : "circle");
        go.transform.SetParent(parent, false);
        if (dashed)
        {
            for (int i = 0; i < segments; i += 2)
            {
                float a0 = i * Mathf.PI * 2f / segments;
                float a1 = (i + 1) * Mathf.PI * 2f / segments;
                Line(go.transform, c, width, new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0)) * radius, new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1)) * radius);
            }
            // For dashes, only the first dash's renderer is returned, even though all of them sit
            // under go.
            return go.GetComponentInChildren<LineRenderer>();
        }
        LineRenderer lr = go.AddComponent<LineRenderer>();
        lr.useWorldSpace = false;
        // loop joins the last point back to the first, so the segments close into a full circle.
        lr.loop = true;
        lr.sharedMaterial = Mat("mat_tracer", c);
        lr.startColor = lr.endColor = c;
        lr.widthMultiplier = width;
        lr.positionCount = segments;
        for (int i = 0; i < segments; i++)
        {
            float a = i * Mathf.PI * 2f / segments;
            lr.SetPosition(i, new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * radius);
        }
        return lr;
    }

    // A flat ring that grows and fades: on the ground under the feet (casting down from half a metre
    // up) or, when asked to stand up, facing the camera.
    public static void Ring(Vector3 at, Color c, float from, float to, float life, float width = 0.3f, bool vertical = false, bool circle = false)
    {
        // As a circle the ring is a swelling line loop instead of a textured quad.
        if (circle)
        {
            // The loop is drawn at radius 1 and scaled by the holder transform, so one scale value
            // sets its radius. Setting the scale to from makes the starting radius equal from.
            var r = Circle(Root(at, life).transform, c, 1f, width, 64);
            // Turning the loop 90° about X stands it upright instead of flat.
            if (vertical) r.transform.localRotation = Quaternion.Euler(90, 0, 0);
            var g = r.gameObject.AddComponent<RingGrow>();
            g.From = from; g.To = to; g.Life = life; g.Width = width;
            r.transform.localScale = Vector3.one * from;
            return;
        }
        // Rings with a width of 0.8 or more use the thick ring texture.
        Material m = Glow(width >= 0.8f ? "fx_ring_thick" : "fx_ring", c);
        if (vertical)
        {
            // from and to are radii while quad sizes are widths, so they are doubled: from 1 and
            // to 3 become a quad growing from 2 to 6.
            QuadAt(at, m, from * 2f, to * 2f, life, Face.Camera, 0, 0.05f, 0.3f, 0);
            return;
        }
        Vector3 hi = at + Vector3.up * 0.5f;
        // The ray starts 0.5 m above at and reaches 1.7 m down, so it finds ground no more than
        // 1.2 m below at, ignoring triggers.
        if (Physics.Raycast(hi, Vector3.down, 1.7f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
        {
            QuadAt(at, m, from * 2f, to * 2f, life, Face.Ground, 0, 0.05f, 0.3f, 0);
            return;
        }
        // Without ground in reach, the ring quad is parented under a holder that lasts 0.1 s
        // longer than the ring.
        Quad(Root(at, life + 0.1f), m, from * 2f, to * 2f, life, Face.Ground, 0, 0.05f, 0.3f);
    }

    // A forking arc between two points, animated by BoltFx.
    public static void Bolt(Vector3 a, Vector3 b, Color c, float width, float life,
        int segments = 8, float jitter = 0f, bool recolor = false, bool flat = false)
    {
        // The line is built under a holder at a, then switched to world space with both ends set
        // to a and b, so later movement of the holder won't shift the arc.
        LineRenderer lr = Line(Root(a, life).transform, c, width, Vector3.zero, b - a, "mat_lightning");
        if (recolor)
        {
            // With recolor, the lightning material is swapped for a copy remapped to c.
            lr.sharedMaterial = Remapped("mat_lightning", c, false);
        }
        lr.useWorldSpace = true;
        lr.SetPosition(0, a);
        lr.SetPosition(1, b);
        BoltFx fx = lr.gameObject.AddComponent<BoltFx>();
        fx.A = a;
        fx.B = b;
        fx.Segments = segments;
        // By default the jitter is 8% of the arc's length with a floor of 0.3: a 10 m arc gets
        // 0.8, and a 2 m arc gets 0.3.
        fx.Jitter = jitter > 0f ? jitter : Mathf.Max(0.3f, Vector3.Distance(a, b) * 0.08f);
        fx.Life = life;
        fx.Width = width;
        fx.Flat = flat;
    }

    public static void Flash(Vector3 at, Color c, float range, float life, float brightness = 4)
    {
        float intensity = brightness;
        // When the Alive count is above 110, no light is made at all.
        if (Alive > 110)
        {
            return;
        }
        Light l = Light(Root(at, life), c, range, intensity, Vector3.zero);
        // FadeLight is given the length and the starting intensity. GetComponent returns the same
        // FadeLight that was just added.
        l.gameObject.AddComponent<FadeLight>().Life = life;
        l.gameObject.GetComponent<FadeLight>().From = intensity;
    }

    /// <summary>
    /// The light is a shadowless point light placed at offset in parent's local space, so it moves
    /// with parent.
    /// </summary>
    private static Light Light(GameObject parent, Color c, float range, float intensity = 4, Vector3 offset = default)
    {
        GameObject go = new("light");
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = offset;
        Light l = go.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = c;
        l.range = range;
        l.intensity = intensity;
        l.shadows = LightShadows.None;
        return l;
    }

    // A camera shake around a point, for attack impacts.
    private static void Shake(Vector3 at, float radius, float amplitude, float duration = 0f, float sec = 0f)
    {
        // duration and sec are added together, so a caller can give the length through either one.
        duration += sec;
        ShakeEmitter.CreateSimpleShakeEmitter(at, new Wave { amplitude = amplitude, frequency = 30f }, duration, radius, worldShake: true);
    }

    #endregion

    #region lifetime

    // Stop an effect cleanly: the particle systems stop emitting and keep what they already have to
    // the end of their own life, the lights fade out, the lines and plain meshes cut, quads fade, and the
    // holder leaves the world after `linger`.
    public static void Stop(GameObject? go, float linger = 1.5f)
    {
        // This is Unity's object test, so null and already-destroyed holders both return here.
        if (!go)
        {
            return;
        }
        foreach (ParticleSystem ps in go!.GetComponentsInChildren<ParticleSystem>())
        {
            // StopEmitting leaves particles that are already alive to finish their life instead of
            // clearing them.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
        foreach (Light l in go.GetComponentsInChildren<Light>())
        {
            // Each light fades from its current intensity over 0.3 s.
            FadeLight f = l.gameObject.AddComponent<FadeLight>();
            f.Life = 0.3f;
            f.From = l.intensity;
        }
        foreach (LineRenderer lr in go.GetComponentsInChildren<LineRenderer>())
        {
            lr.enabled = false;
        }
        foreach (MeshRenderer m in go.GetComponentsInChildren<MeshRenderer>())
        {
            QuadFx? q = m.GetComponent<QuadFx>();
            if (q)
            {
                // Quads fade over 0.25 s, or over linger if that is shorter, so the fade ends
                // before the holder is destroyed.
                q!.FadeOut(Mathf.Min(0.25f, linger));
            }
            else
            {
                // Meshes that are not quads are hidden at once.
                m.enabled = false;
            }
        }
        VfxLife? vl = go.GetComponent<VfxLife>();
        if (vl)
        {
            vl!.Following = false;
        }
        // The holder and everything under it are destroyed after linger, which defaults to 1.5 s.
        Object.Destroy(go, linger);
    }
    #endregion

    // Abrams' effects, picked by id.
    private static GameObject? Abrams(string id, string moment, Vector3 at, float radius, Transform follow, Vector3? to, float angle, float life = 0)
    {
        // Ids that don't match give null. AbramsGun always returns null, and AbramsSiphon returns
        // a holder only for its loop.
        return id switch
        {
            "abrams_gun" => AbramsGun(moment, at),
            "abrams_siphon" => AbramsSiphon(moment, at, radius, follow, life),
            "abrams_charge" => AbramsCharge(moment, at, follow),
            "abrams_haymaker" => AbramsHaymaker(moment, at, radius, follow, to, angle),
            "abrams_slam" => AbramsSlam(moment, at, radius, follow),
            _ => null,
        };
    }

    /// <summary>
    /// These are soft cloud puffs that rise at 0.6 m/s. The end colour keeps 60% of b's alpha, and
    /// Max is at least 8, or the count plus 4 if that is more.
    /// </summary>
    private static void DustPuffs(Vector3 at, int count, float size, float speed, float life, Color a, Color b, bool flat = true, float radius = 0.6f)
    {
        Puff(at, new P
        {
            Mat = Soft("fx_cloud", Color.white), Count = count, LifeMin = life * 0.6f, LifeMax = life,
            SpeedMin = speed * 0.4f, SpeedMax = speed, SizeMin = size * 0.6f, SizeMax = size, A = a,
            B = new Color(b.r, b.g, b.b, b.a * 0.6f),
            FadeIn = 0.06f, FadeOutFrom = 0.4f, Size0 = 0.45f, Size1 = 1.5f, Shape = flat ? Shape.Ring : Shape.Disc, Radius = radius, Drag = 2.2f,
            SpinMin = -0.5f, SpinMax = 0.5f, Velocity = Vector3.up * 0.6f, Max = Mathf.Max(8, count + 4),
        }, null);
    }

    private static void Pages(Vector3 at, int count, float speed, float radius, Color tint, float life = 2.2f, float orbit = 0)
    {
        // Outside Rich mode the page count is halved, but never below 3: 16 becomes 8, and 4
        // becomes 3.
        if (!Rich)
        {
            count = Mathf.Max(3, count / 2);
        }
        // Paper pages flip through a 4×4 texture sheet and spin fast. They rise in a 55° cone,
        // then fall back under 0.55 gravity, and can circle by orbit.
        Puff(at, new P
        {
            Mat = Raw("abrams_paper_tex"), Count = count, LifeMin = life * 0.6f, LifeMax = life,
            SpeedMin = speed * 0.4f, SpeedMax = speed, SizeMin = 0.28f, SizeMax = 0.42f, A = tint, B = tint,
            FadeIn = 0.02f, FadeOutFrom = 0.75f, Shape = Shape.Up, Angle = 55f, Radius = radius, Gravity = 0.55f, Drag = 1.2f,
            Noise = 1.2f, SpinMin = -4f, SpinMax = 4f, TilesX = 4, TilesY = 4, Animate = true, Orbit = orbit, Max = count + 2,
        }, null);
    }

    /// Abrams' gun: the muzzle flash, the hit and the impact, each throttled so a stream of shots
    /// stays readable.
    private static GameObject? AbramsGun(string moment, Vector3 at)
    {
        // Each moment has its own Every key and gap, so rapid fire shows at most one hit every
        // 0.06 s and one impact every 0.10 s. A moment not named here skips the throttle and then
        // draws nothing.
        if ((moment == "muzzle" && !Every("abrams_mz", MuzzleGap))
            || (moment == "hit" && !Every("abrams_hit", 0.06f))
            || (moment == "impact" && !Every("abrams_imp", 0.10f)))
        {
            return null;
        }
        switch (moment)
        {
            case "muzzle":
                // A bright flash with a glow behind it and, when Rich, sparks and warm smoke.
                QuadAt(at, Glow("fx_muzzle", abMuzzle), 0.7f, 1.7f, 0.09f, Face.Camera, 0, 0, 0.25f, Random.Range(0, 360f));
                // A wider, slower orange glow sits under the short muzzle flash.
                QuadAt(at, Glow("fx_glow", Hex("E47413")), 0.6f, 1.2f, 0.12f, Face.Camera, 0, 0, 0.2f, 0);
                if (Rich)
                {
                    Puff(at, new P
                    {
                        Mat = Mat("mat_spark", abMuzzle), Count = 5, LifeMin = 0.15f, LifeMax = 0.6f, SpeedMin = 2, SpeedMax = 9,
                        SizeMin = 0.04f, SizeMax = 0.07f, A = Hex("FF885C"), B = Hex("4C1607"), Stretch = 2f, Gravity = 0.8f, Drag = 2f, Max = 6,
                    }, null);
                    Puff(at, new P
                    {
                        Mat = Soft("fx_cloud", Color.white), Count = 3, LifeMin = 0.25f, LifeMax = 0.5f, SpeedMin = 0.5f, SpeedMax = 2,
                        SizeMin = 0.35f, SizeMax = 0.6f, A = Hex("DEDEDE", 0.4f), B = Hex("F4C682", 0.15f), Size0 = 0.5f, Size1 = 1.6f, Drag = 2f, Max = 4,
                    }, null);
                }
                break;
            case "hit":
                // A hot star where the round landed and sparks thrown off it.
                QuadAt(at, Glow("fx_star", abMuzzleHot), 0.3f, 1f, 0.1f, Face.Camera, 0, 0, 0.3f, Random.Range(0, 360f));
                // Stretched sparks under 1.5 gravity give the hit a fast arc that falls away.
                Puff(at, new P
                {
                    Mat = Mat("mat_spark", abMuzzle), Count = 7, LifeMin = 0.15f, LifeMax = 0.3f, SpeedMin = 3, SpeedMax = 9,
                    SizeMin = 0.05f, SizeMax = 0.09f, A = abMuzzleHot, B = Hex("C6430B"),
                    Stretch = 3f, Gravity = 1.5f, Max = 8,
                }, null);
                break;
            case "impact":
                // When Rich, a few chips thrown off what it hit.
                if (Rich)
                {
                    // The chips use an 8×8 tile sheet and fall under 2.5 gravity.
                    Puff(at, new P
                    {
                        Mat = Soft("fx_fleks", Color.white), Count = 4, LifeMin = 0.3f, LifeMax = 0.6f, SpeedMin = 1.5f, SpeedMax = 5,
                        SizeMin = 0.07f, SizeMax = 0.13f, A = Hex("998877"), B = Hex("41332F"), Gravity = 2.5f,
                        TilesX = 8, TilesY = 8, SpinMin = -6, SpinMax = 6, Max = 6,
                    }, null);
                }
                break;
        }
        return null;
    }

    /// Siphon: "loop" is the held cast around his feet (glows, rings, rising bands, motes and pages, and
    /// a light), returned so it can be stopped; "cast" is the one-off burst of ground rings, a flare,
    /// a glyph, motes, plasma, pages and a glint.
    private static GameObject? AbramsSiphon(string moment, Vector3 at, float radius, Transform? follow = null, float life = 0)
    {
        if (moment == "loop")
        {
            // The loop holder lives at least 0.5 s and is passed follow, so it can travel with the
            // caster.
            GameObject loop = Root(at, Mathf.Max(0.5f, life), follow);
            GameObject feet = new("feet");
            feet.transform.SetParent(loop.transform, false);
            if (follow)
            {
                // When following, the feet node keeps the offset that at had from the followed
                // transform, so the circle stays where it was placed relative to him.
                feet.transform.localPosition = at - follow!.position;
            }
            // The outer soft ring's radius is clamped to 4–25 m, so a radius of 30 draws a ring 50
            // m across.
            float reach = Mathf.Clamp(radius, 4f, 25f);
            Quad(feet, Glow("fx_glow", Hex("2A96E9", 0.85f)), 4.4f, 4.4f, 1f, Face.Camera, 0, 0.08f, 0.3f, Vector3.up * 1.1f, 0, 0, true);
            Quad(feet, Glow("fx_ring_thick", Hex("5CD1FF", 0.7f)), 3.3f, 3.3f, 1f, Face.Camera, 90, 0.08f, 0.3f, Vector3.up * 1.1f, 0, 0, true);
            Quad(feet, Glow("fx_plasma", Hex("1F5DE2", 0.8f)), 4f, 4f, 1f, Face.Camera, -70, 0.08f, 0.3f, Vector3.up * 1.1f, 0, 0, true);
            // Rings rise at 2.1 m/s at 2.2 per second with a 1 s life, so only two or three bands
            // show at a time, and Max is 4.
            Emit(feet, new P
            {
                Mat = Glow("fx_ring", Hex("5CD1FF")), Rate = 2.2f, LifeMin = 1f, LifeMax = 1f, SizeMin = 2.3f, SizeMax = 2.3f,
                A = Hex("5CD1FF"), B = Hex("105CD0"), Shape = Shape.Point, Velocity = Vector3.up * 2.1f, Flat = true, RandomRoll = false,
                FadeIn = 0.15f, FadeOutFrom = 0.6f, World = false, Max = 4,
            }, "bands");
            // About 22 small motes a second drift upward from a 0.9 m disc with a little noise.
            Emit(feet, new P
            {
                Mat = Glow("fx_glow", Hex("1F5DE2")), Rate = 22f, LifeMin = 0.9f, LifeMax = 1.5f, SpeedMin = 0.1f, SpeedMax = 0.5f,
                SizeMin = 0.12f, SizeMax = 0.26f, A = Hex("5CD1FF"), B = Hex("1443C7"), Shape = Shape.Disc, Radius = 0.9f,
                Velocity = Vector3.up * 1.7f, Noise = 0.5f, World = false, Max = 26,
            }, "motes");
            Quad(feet, Glow("fx_ring_spiral", Hex("2A7BFF")), 5.2f, 5.2f, 1f, Face.Ground, 60, 0.08f, 0.3f, Vector3.up * 0.3f, 0, 0, true);
            Quad(feet, Glow("fx_ring_thick", Hex("188BFF", 0.9f)), 3.6f, 3.6f, 1f, Face.Ground, -45, 0.08f, 0.3f, Vector3.up * 0.32f, 0, 0, true);
            Quad(feet, Glow("fx_glow", Hex("FF3D64", 0.6f)), 0.9f, 0.9f, 1f, Face.Ground, 0, 0.08f, 0.3f, Vector3.up * 0.14f, 0, 0, true);
            // The pages circle the feet from a 1.5 m ring while rising, which gives the held cast
            // its swirl of paper.
            Emit(feet, new P
            {
                Mat = Raw("abrams_paper_tex"), Rate = 16f, LifeMin = 1.1f, LifeMax = 1.7f, SpeedMin = 0.1f, SpeedMax = 0.4f,
                SizeMin = 0.55f, SizeMax = 0.8f, A = Hex("C0D7FF"), B = Hex("7F9BFF"), FadeIn = 0.1f, FadeOutFrom = 0.7f, Shape = Shape.Ring, Radius = 1.5f,
                Velocity = Vector3.up * 1.1f, Orbit = 3.2f, Noise = 0.4f, SpinMin = -3, SpinMax = 3, TilesX = 4, TilesY = 4, Animate = true, World = false, Max = 30,
            }, "pages");
            // This is the only part sized by the radius; the other parts keep fixed sizes.
            Quad(feet, Glow("fx_ring_soft", Hex("105CD0", 0.6f)), reach * 2f, reach * 2f, 1f, Face.Ground, 12, 0.08f, 0.3f, Vector3.up * 0.1f, 0, 0, true);
            // The light sits 1.2 m above the feet with a range of 7 and an intensity of 1.6.
            Light(feet, abBlue, 7, 1.6f, Vector3.up * 1.2f);
            // The holder is returned so the caller can end the loop through Stop.
            return loop;
        }
        // Moments other than "loop" and "cast" draw nothing.
        if (moment != "cast")
        {
            return null;
        }
        // The cast rings are clamped to 4–9 m: a radius of 12 gives a thick ring growing from 1 to
        // 18 wide.
        float rr = Mathf.Clamp(radius, 4f, 9f);
        // Both ground rings are placed at the point that Ground gives for at.
        Vector3 hc = Ground(at, 0.08f);
        QuadAt(hc, Glow("fx_ring_thick", Hex("105CD0")), 1f, rr * 2f, 0.6f, Face.Ground, 0, 0.05f, 0.3f, 0);
        QuadAt(hc, Glow("fx_ring", Hex("208CBF")), 0.6f, rr * 1.4f, 0.45f, Face.Ground, 0, 0.05f, 0.3f, 0, 0.08f);
        QuadAt(at + Vector3.up * 1.2f, Glow("fx_flare", Hex("1F5DE2")), 0.8f, 3.2f, 0.25f, Face.Camera, 0, 0, 0.2f, 0);
        // A single glyph sits 2.6 m up and drifts upward while growing from 0.6 to 1.1 of its
        // size.
        Puff(at + Vector3.up * 2.6f, new P
        {
            Mat = Glow("fx_glyphs", abSky), Count = 1, LifeMin = 1.1f, LifeMax = 1.1f, SizeMin = 1.1f, SizeMax = 1.1f,
            A = abSky, B = Hex("1443C7"), Shape = Shape.Point, Velocity = Vector3.up * 0.5f, TilesX = 4, TilesY = 4, RandomRoll = false,
            Size0 = 0.6f, Size1 = 1.1f, FadeIn = 0.15f, Max = 2,
        }, null);
        // 28 motes burst upward from a 1.4 m disc near the ground.
        Puff(at + Vector3.up * 0.2f, new P
        {
            Mat = Glow("fx_glow", Hex("1F5DE2")), Count = 28, LifeMin = 0.8f, LifeMax = 1.6f, SpeedMin = 0.2f, SpeedMax = 1.2f,
            SizeMin = 0.06f, SizeMax = 0.14f, A = Hex("1F5DE2"), B = Hex("1443C7"), Shape = Shape.Disc, Radius = 1.4f,
            Velocity = Vector3.up * 1.8f, Noise = 0.7f, Max = 30,
        }, null);
        Puff(at + Vector3.up * 1.2f, new P
        {
            Mat = Glow("fx_plasma", abCrimson), Count = 4, LifeMin = 0.4f, LifeMax = 0.7f, SpeedMin = 0.5f, SpeedMax = 1.5f,
            SizeMin = 1.2f, SizeMax = 1.8f, A = abCrimson, B = Hex("8E0C3B"), Size0 = 0.5f, Size1 = 1.3f,
            SpinMin = -2, SpinMax = 2, Max = 5,
        }, null);
        // and up from the ground around his feet, pages too
        Pages(at + Vector3.up * 0.3f, 16, 5f, 1f, Hex("C0D7FF"), 1.8f, 2.5f);

        Glint(at + Vector3.up, abBlue, 9, 0.35f, 5f);
        // A cast leaves nothing to stop, so no holder is returned.
        return null;
    }

}
