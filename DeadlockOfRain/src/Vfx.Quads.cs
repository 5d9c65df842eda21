/*
 * Builds Unity visual effects for one character's ability moments: particle systems from a P
 * settings record, camera or ground quads, trails, line beams and arcs, plus a dispatcher that
 * turns an ability id and moment name into the matching effect. Most helpers either attach a child
 * to a given parent or create a self-timed root with Root, whose second argument is treated as the
 * root's lifetime, so one-shot effects clean up on their own. The shared quad mesh, the
 * bullet-mark material and the bite material are built lazily on first use and cached in static
 * fields. Effects that animate after creation hand their values to components such as QuadFx,
 * BeamFade, SwooshFx, QuadPulse and ArcMover.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace DeadlockOfRain
{
    /// <summary>
    /// Particle and quad helpers for Mina's moments.
    /// </summary>
    public static partial class Vfx
    {
        // --- particles -------------------------------------------------------

        internal static ParticleSystem Emit(GameObject parent, P p, string name = "ps")
        {
            // Builds one ParticleSystem on a new child of parent from the settings in p, then
            // starts it. The child keeps local coordinates, so it sits at the parent's origin and
            // inherits its rotation and scale.
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared first because Unity refuses to change
            // main.duration while a system is playing, and a freshly added system may already be
            // running.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            bool bursts = p.Count > 0;
            // A burst-only system (Count > 0 and Rate <= 0) only needs to last until its burst
            // fires. For example, Delay 0.2 gives duration 0.3, and Delay 0 gives the 0.1 floor.
            // Every other system uses p.Duration.
            main.duration = bursts && p.Rate <= 0f ? Mathf.Max(0.1f, p.Delay + 0.1f) : p.Duration;
            // Looping needs a positive rate as well as p.Loop, so a burst-only system never
            // repeats its burst.
            main.loop = p.Rate > 0f && p.Loop;
            main.startDelay = 0f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(p.LifeMin, p.LifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(p.SpeedMin, p.SpeedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(p.SizeMin, p.SizeMax);
            // RandomRoll spreads the start rotation over a full turn (0 to 2π radians). Otherwise
            // every particle starts unrotated.
            main.startRotation = p.RandomRoll ? new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f) : new ParticleSystem.MinMaxCurve(0f);
            main.startColor = Color.white; // the gradient below carries the hue
            main.gravityModifier = p.Gravity;
            // Quality scales the particle pool rather than the emission rate, so bursts stay intact.
            main.maxParticles = Mathf.Max(4, Mathf.RoundToInt(p.Max * Mathf.Max(0.35f, Quality)));
            main.simulationSpace = p.World ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            // Hierarchy scaling lets parent transform scale resize the whole effect.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;

            var em = ps.emission;
            em.rateOverTime = N(p.Rate);
            // A single burst fires at p.Delay seconds. Its count is cast to short, so it must fit
            // in that range.
            if (bursts) em.SetBursts(new[] { new ParticleSystem.Burst(p.Delay, (short)N(p.Count)) });

            var sh = ps.shape;
            // Point disables the shape module, so particles are born at the child's origin and
            // travel along the system's default direction.
            sh.enabled = p.Shape != Shape.Point;
            switch (p.Shape)
            {
                case Shape.Ring:
                    // Unity's Circle lies in the local XY plane. The 90° tilt about X lays it flat
                    // on the ground plane, and radiusThickness 0 emits only from the rim, which is
                    // what makes it a ring.
                    sh.shapeType = ParticleSystemShapeType.Circle; sh.rotation = new Vector3(90, 0, 0); sh.radiusThickness = 0f; break;
                case Shape.Disc:
                    // Same flat circle as Ring, but with default thickness, so particles fill the
                    // disc.
                    sh.shapeType = ParticleSystemShapeType.Circle; sh.rotation = new Vector3(90, 0, 0); break;
                case Shape.Cone:
                    sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = p.Angle; break;
                case Shape.Up:
                    // The cone normally opens along local +Z. Rotating it -90° about X points it
                    // along +Y, so particles rise.
                    sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = p.Angle; sh.rotation = new Vector3(-90, 0, 0); break;
                case Shape.Box:
                    sh.shapeType = ParticleSystemShapeType.Box; sh.scale = p.Box; break;
                default:
                    sh.shapeType = ParticleSystemShapeType.Sphere; break;
            }
            // The radius is floored at 0.01 so a zero radius still gives a valid shape.
            sh.radius = Mathf.Max(0.01f, p.Radius);

            // The velocity module is enabled only when at least one of linear, orbital or radial
            // velocity is non-zero. Its linear part is in world space, so p.Velocity.y always
            // means world up whatever the parent's rotation.
            if (p.Velocity != Vector3.zero || p.Orbit != 0f || p.Radial != 0f)
            {
                var vo = ps.velocityOverLifetime;
                vo.enabled = true; vo.space = ParticleSystemSimulationSpace.World;
                vo.x = new ParticleSystem.MinMaxCurve(p.Velocity.x);
                vo.y = new ParticleSystem.MinMaxCurve(p.Velocity.y);
                vo.z = new ParticleSystem.MinMaxCurve(p.Velocity.z);
                if (p.Orbit != 0f) vo.orbitalY = new ParticleSystem.MinMaxCurve(p.Orbit);
                if (p.Radial != 0f) vo.radial = new ParticleSystem.MinMaxCurve(p.Radial);
            }
            if (p.Drag > 0f)
            {
                var lv = ps.limitVelocityOverLifetime;
                lv.enabled = true; lv.drag = new ParticleSystem.MinMaxCurve(p.Drag);
                lv.multiplyDragByParticleSize = false; lv.multiplyDragByParticleVelocity = false;
                // The limit is set so high (1000) and dampen to 0 so that the speed cap is in
                // effect never reached. Only the flat drag slows particles.
                lv.limit = new ParticleSystem.MinMaxCurve(1000f); lv.dampen = 0f;
            }
            if (p.Noise > 0f)
            {
                var no = ps.noise;
                no.enabled = true; no.strength = new ParticleSystem.MinMaxCurve(p.Noise);
                // Noise scrolls at a fixed 0.4 at low quality, so only strength and frequency vary
                // between presets.
                no.frequency = p.NoiseFreq; no.scrollSpeed = new ParticleSystem.MinMaxCurve(0.4f);
                no.quality = ParticleSystemNoiseQuality.Low;
            }

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(p.A, 0f), new GradientColorKey(p.B, 1f) },
                new[] { new GradientAlphaKey(p.FadeIn <= 0f ? p.Alpha * p.A.a : 0f, 0f),
                        new GradientAlphaKey(p.Alpha * p.A.a, Mathf.Clamp(p.FadeIn, 0.001f, 0.9f)),
                        new GradientAlphaKey(p.Alpha * Mathf.Lerp(p.A.a, p.B.a, p.FadeOutFrom), Mathf.Clamp(p.FadeOutFrom, p.FadeIn + 0.001f, 0.99f)),
                        new GradientAlphaKey(0f, 1f) });
            col.color = g;

            // The size module is enabled only when the size changes over life or a peak is
            // requested. A negative SizePeakAt means no peak.
            if (p.Size0 != 1f || p.Size1 != 1f || p.SizePeakAt >= 0f)
            {
                var szo = ps.sizeOverLifetime; szo.enabled = true;
                // With a peak, size passes Size0, then SizePeak at SizePeakAt, then Size1. Without
                // one, the first key leaves with slope 2×(Size1−Size0) and the last arrives flat.
                // For example, Size0 0.5 and Size1 1.5 grow fast at first and ease into 1.5.
                var curve = p.SizePeakAt >= 0f
                    ? new AnimationCurve(new Keyframe(0f, p.Size0), new Keyframe(p.SizePeakAt, p.SizePeak), new Keyframe(1f, p.Size1))
                    : new AnimationCurve(new Keyframe(0f, p.Size0, 0f, (p.Size1 - p.Size0) * 2f), new Keyframe(1f, p.Size1, 0f, 0f));
                szo.size = new ParticleSystem.MinMaxCurve(1f, curve);
            }
            if (p.SpinMin != 0f || p.SpinMax != 0f)
            {
                var ro = ps.rotationOverLifetime; ro.enabled = true;
                ro.z = new ParticleSystem.MinMaxCurve(p.SpinMin, p.SpinMax);
            }

            // The texture-sheet module turns on only for sheets larger than 1×1. A negative
            // FrameMax means "up to the last tile".
            if (p.TilesX > 1 || p.TilesY > 1)
            {
                var tsa = ps.textureSheetAnimation;
                tsa.enabled = true; tsa.numTilesX = p.TilesX; tsa.numTilesY = p.TilesY; tsa.animation = ParticleSystemAnimationType.WholeSheet;
                // Example: a 2×2 sheet with FrameMin 1 and FrameMax -1 gives total 4 and end 3.
                // The frame curve then runs from 0.25 to 3.999/4, about 0.9998, so it plays tiles
                // 1 to 3.
                int total = p.TilesX * p.TilesY, end = p.FrameMax < 0 ? total - 1 : p.FrameMax;
                // Frame range as fractions of the sheet; the +0.999 keeps the last frame shown
                // until the particle dies.
                if (p.Animate)
                    tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f,
                        AnimationCurve.Linear(0f, (float)p.FrameMin / total, 1f, (end + 0.999f) / total));
                else
                {
                    // Without animation the frame is frozen, and each particle instead picks a
                    // random start tile within the same fractional range.
                    tsa.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
                    tsa.startFrame = new ParticleSystem.MinMaxCurve((float)p.FrameMin / total, (end + 0.999f) / total);
                }
            }

            var rend = go.GetComponent<ParticleSystemRenderer>();
            // If p has no material, a glow material tinted with the start color A is used.
            rend.sharedMaterial = p.Mat ? p.Mat : Mat("mat_glow", p.A);
            // Only one render mode applies, in this order: Stretch, then Flat, then FaceVelocity.
            // Stretch sets velocityScale to 0, so streak length comes only from lengthScale and
            // not from particle speed.
            if (p.Stretch > 0f) { rend.renderMode = ParticleSystemRenderMode.Stretch; rend.lengthScale = p.Stretch; rend.velocityScale = 0f; }
            else if (p.Flat) rend.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            else if (p.FaceVelocity) rend.alignment = ParticleSystemRenderSpace.Velocity;
            rend.shadowCastingMode = ShadowCastingMode.Off; rend.receiveShadows = false;

            // The system is played only after every module is set, because it was stopped at
            // creation.
            ps.Play();
            return ps;
        }

        /// <summary>One-shot burst that owns its own lifetime: the root lives for `p.LifeMax + p.Delay + 0.3s`.</summary>
        internal static void Puff(Vector3 at, P p, Quaternion? rot = null)
        {
            // The extra 0.3 s of lifetime is headroom so the last particle fades out before the
            // root is removed.
            var root = Root(at, p.LifeMax + p.Delay + 0.3f);
            // The rotation is applied to the root before Emit. Because the child is parented in
            // local space, shapes such as Cone and Up follow rot.
            if (rot.HasValue) root.transform.rotation = rot.Value;
            Emit(root, p);
        }

        // --- quads -----------------------------------------------------------

        /// <summary>Shared quad mesh, drawn from both sides.</summary>
        static Mesh QuadMesh()
        {
            // The mesh is built once and cached in quadMesh. Later calls return the same instance,
            // which is why Quad clones it before use.
            if (quadMesh) return quadMesh;
            quadMesh = new Mesh { name = "dlrFxQuad" };
            // This is a unit quad centered on the origin in the local XY plane, with UVs spanning
            // the whole texture and white vertex colors.
            quadMesh.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) };
            quadMesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            quadMesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            // Each face is listed twice with opposite winding (0-2-1/0-3-2 and 0-1-2/0-2-3), so
            // the quad stays visible from behind even under back-face culling.
            quadMesh.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
            quadMesh.RecalculateBounds();
            return quadMesh;
        }

        /// <summary>
        /// Creates a child quad whose size, facing, spin, fade and lifetime are driven by a QuadFx
        /// component. size0 and size1 are the start and end sizes, and life is the duration.
        /// </summary>
        internal static GameObject Quad(GameObject parent, Material mat, float size0, float size1, float life,
            Face face = Face.Camera, float spin = 0f, float fadeIn = 0.08f, float holdUntil = 0.3f,
            Vector3 offset = default, float roll = 0f, float delay = 0f, bool loop = false, float? fadeOut = null,
            bool followAlpha = false, bool follow = false, bool additive = false)
        {
            // fadeOut names where the fade-out starts, holdUntil. A quad that follows its holder's
            // alpha loops at full until Stop fades it with the holder.
            holdUntil = fadeOut ?? holdUntil; loop |= followAlpha || follow;
            var go = new GameObject("quad");
            go.transform.SetParent(parent.transform, false);
            // offset is in the parent's local space.
            go.transform.localPosition = offset;
            // Per-instance mesh copy, so the shared quad is never mutated.
            go.AddComponent<MeshFilter>().mesh = Object.Instantiate(QuadMesh());
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
            var fx = go.AddComponent<QuadFx>();
            fx.Size0 = size0; fx.Size1 = size1; fx.Life = life; fx.FaceMode = face; fx.Spin = spin;
            fx.FadeIn = fadeIn; fx.Hold = holdUntil; fx.Roll = roll; fx.Delay = delay; fx.Loop = loop; fx.Additive = additive;
            // Begin is called only after every field is assigned, so QuadFx starts from these
            // values and not from its defaults.
            fx.Begin();
            return go;
        }

        /// <summary>The form the Mo'Krill effects call it in: up for offset, fade for followAlpha, and life
        /// named in the slot where the other quads pass holdUntil, after the positional life.</summary>
        internal static GameObject Quad(GameObject parent, Material mat, float size0, float size1, float span, Face face, bool fade,
            float spin = 0f, float fadeIn = 0.08f, float life = 0.3f, Vector3 up = default)
            => Quad(parent, mat, size0, size1, span, face, spin, fadeIn, life, up, followAlpha: fade);

        /// <summary>Quad at a world point with its own short-lived root.</summary>
        internal static void QuadAt(Vector3 at, Material mat, float size0, float size1, float life,
            Face face = Face.Camera, float spin = 0f, float fadeIn = 0.08f, float holdUntil = 0.3f, float roll = 0f, float delay = 0f,
            float? growth = null, float? slowAt = null, float? fadeOut = null, float? yaw = null, float yOffset = 0f, float? fadeFrom = null)
        {
            // Other names the callers use: growth for fadeIn, slowAt and fadeOut for holdUntil,
            // yaw for roll. fadeFrom, like the particles' FadeOutFrom, names where the fade-out
            // starts and goes before fadeOut.
            fadeIn = growth ?? fadeIn; holdUntil = slowAt ?? fadeFrom ?? fadeOut ?? holdUntil; roll = yaw ?? roll;
            // The root lives 0.1 s past the quad's delay plus its life, so the quad finishes
            // before it is destroyed.
            var root = Root(at, life + delay + 0.1f);
            if (face == Face.Ground)
            {
                // Sit on the surface under the point and follow its slope.
                var ray = new Ray(at + Vector3.up * 1.5f, Vector3.down);
                // The ray starts 1.5 above the point and reaches 8 down, so it finds world
                // geometry up to 6.5 below the point. It ignores triggers. On a miss the root
                // stays at the point, level.
                if (Physics.Raycast(ray, out var hit, 8f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    // The quad is lifted 0.06 along the surface normal to avoid z-fighting, and
                    // rotated so its up matches the normal, which tilts it with slopes.
                    root.transform.position = hit.point + hit.normal * 0.06f;
                    root.transform.rotation = Quaternion.FromToRotation(Vector3.up, hit.normal);
                }
            }
            // yOffset lifts the quad above where it was placed.
            root.transform.position += Vector3.up * yOffset;
            // fadeOut and the other alternate names have already been folded into fadeIn,
            // holdUntil and roll, so only the resolved values are passed on.
            Quad(root, mat, size0, size1, life, face, spin, fadeIn, holdUntil, roll: roll, delay: delay);
        }

        // --- ribbons and beams -----------------------------------------------

        /// <summary>Trail that follows the parent.</summary>
        internal static TrailRenderer Ribbon(GameObject parent, Material mat, Color head, Color tail,
            float width, float time, float endWidth = 0f)
        {
            // The trail is a child in local space, so it records the parent's path as the parent
            // moves.
            var go = new GameObject("ribbon");
            go.transform.SetParent(parent.transform, false);
            var tr = go.AddComponent<TrailRenderer>();
            // A new vertex is added after every 0.15 units of movement. The texture is stretched
            // once over the whole trail instead of tiled.
            tr.sharedMaterial = mat; tr.time = time; tr.minVertexDistance = 0.15f; tr.numCapVertices = 2; tr.textureMode = LineTextureMode.Stretch;
            // Width tapers linearly from width at the head to endWidth at the tail, which is 0
            // unless given.
            tr.widthCurve = new AnimationCurve(new Keyframe(0f, width), new Keyframe(1f, endWidth));
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(head, 0f), new GradientColorKey(tail, 1f) },
                new[] { new GradientAlphaKey(head.a, 0f), new GradientAlphaKey(tail.a * 0.7f, 0.5f), new GradientAlphaKey(0f, 1f) });
            tr.colorGradient = g;
            tr.shadowCastingMode = ShadowCastingMode.Off;
            return tr;
        }

        /// <summary>Solid beam from a point to a point (shot streak), faded out by BeamFade.</summary>
        internal static void Beam(Vector3 a, Vector3 b, Material mat, Color c, float width, float life)
        {
            // The root sits at a and lives 0.05 s past the fade, so BeamFade finishes before
            // removal.
            var root = Root(a, life + 0.05f);
            var lr = root.AddComponent<LineRenderer>();
            // The line is in world space, so its end points stay at a and b even though it is
            // attached to a root placed at a.
            lr.useWorldSpace = true;
            lr.sharedMaterial = mat;
            lr.startColor = lr.endColor = c;
            lr.textureMode = LineTextureMode.Stretch;
            lr.numCapVertices = 2;
            lr.positionCount = 2;
            lr.SetPosition(0, a);
            lr.SetPosition(1, b);
            lr.widthMultiplier = width;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            var fade = root.AddComponent<BeamFade>();
            // BeamFade gets the starting width and color so it can fade from them over Life.
            fade.Life = life; fade.Width = width; fade.C = c;
        }

        /// <summary>
        /// Arc swept around parent-local Y from startDeg to endDeg, tilted about local Z;
        /// SwooshFx animates it over its life.
        /// </summary>
        internal static GameObject Swoosh(GameObject parent, Material mat, Color c,
            float radius, float width, float startDeg, float endDeg, float sweep, float life, float tilt = 0f)
        {
            // Builds an 18-point arc as a local-space line on a child of parent and hands its
            // animation to SwooshFx.
            var go = new GameObject("swoosh");
            go.transform.SetParent(parent.transform, false);
            go.transform.localRotation = Quaternion.Euler(0f, 0f, tilt);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = false;
            lr.sharedMaterial = mat;
            lr.textureMode = LineTextureMode.Stretch;
            lr.alignment = LineAlignment.TransformZ;
            lr.positionCount = 18;
            for (int v = 0; v < 18; v++)
            {
                // The angle runs by v/17, so point 0 is exactly startDeg and point 17 is exactly
                // endDeg. Sin goes to x and cos to z, so 0° points along local +Z and 90° along
                // +X.
                float a = Mathf.Lerp(startDeg, endDeg, v / 17f) * Mathf.Deg2Rad;
                lr.SetPosition(v, new Vector3(Mathf.Sin(a) * radius, 0f, Mathf.Cos(a) * radius));
            }
            // This alignment replaces the TransformZ set above, so the finished line faces the
            // camera.
            lr.alignment = LineAlignment.View;
            go.transform.localRotation = Quaternion.Euler(0f, 0f, tilt) * Quaternion.Euler(0f, 0f, 0f);
            lr.widthMultiplier = width;
            // Width (times widthMultiplier) grows from 5% at the start to full at 55% of the
            // length, then narrows to 10% at the end.
            lr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.05f), new Keyframe(0.55f, 1f), new Keyframe(1f, 0.1f));
            lr.shadowCastingMode = ShadowCastingMode.Off;
            var fx = go.AddComponent<SwooshFx>();
            // SwooshFx gets the sweep, lifetime, color and width to animate the arc from.
            fx.Sweep = sweep; fx.Life = life; fx.C = c; fx.Width = width;
            return go;
        }

        static Color Hex(string rgb, float a = 1f)
        {
            // A leading '#' is added when missing, so "ff0000" and "#ff0000" parse alike. The
            // parse result is ignored, and the alpha is always replaced by a.
            ColorUtility.TryParseHtmlString(rgb.StartsWith("#") ? rgb : "#" + rgb, out var c);
            c.a = a;
            return c;
        }

        /// <summary>The world surface under a point, lifted by `lift`; the point itself if nothing is hit.</summary>
        static Vector3 Ground(Vector3 at, float lift = 0.08f)
        {
            // The ray starts 2 above the point and is 12 long, so it finds world surfaces down to
            // 10 below the point. It ignores triggers.
            if (!Physics.Raycast(at + Vector3.up * 2f, Vector3.down, out var hit, 12f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return at;
            // The lift is along world up, not the surface normal.
            return hit.point + Vector3.up * lift;
        }

        /// <summary>Flash light, skipped while too many effects are alive.</summary>
        static void Glint(Vector3 at, Color c, float range, float life, float intensity = 4f)
        {
            // Above 59 live effects the flash is skipped entirely; Alive is compared directly to
            // 60.
            if (Alive < 60) Flash(at, c, range, life, intensity);
        }

        // --- Mina ------------------------------------------------------------

        static GameObject Mina(string id, string moment, Vector3 at, float radius, Transform follow, Vector3? to, float life)
        {
            // Each ability id maps to one builder. An unknown id returns null, as do unknown
            // moments inside the builders. Only some builders use radius, to or life.
            switch (id)
            {
                case "mina_gun": return MinaGun(moment, at, follow, to);
                case "mina_bites": return MinaBites(moment, at, follow, to);
                case "mina_umbrella": return MinaUmbrella(moment, at, follow);
                case "mina_rake": return MinaRake(moment, at, radius, follow, to);
                case "mina_bats": return MinaBats(moment, at, radius, follow);
                case "mina_nox": return MinaNox(moment, at, radius, follow, to, life);
                case "mina_mist": return MinaMist(moment, at, radius, follow);
                default: return null;
            }
        }

        static BatSwarm Swarm(GameObject root, int count, Vector3 at, Transform follow, float radius, bool furious = false, float scale = 1f, bool circle = false)
        {
            // The swarm is reparented keeping its world position, so it stays where Make placed
            // it. The root then controls its lifetime.
            var swarm = BatSwarm.Make(count, at, follow, radius, furious, scale, circle);
            swarm.transform.SetParent(root.transform, true);
            return swarm;
        }

        /// <summary>Glowing motes that arc from one point to another.</summary>
        static void Motes(Vector3 from, Vector3 to, Color c, int count, float time)
        {
            // Each mote gets its own root, lifetime, emitter and ArcMover, so motes fly
            // independently.
            for (int i = 0; i < count; i++)
            {
                var root = Root(from, time + 0.3f);
                Particles(root, "mat_glow", c, 70f, 0, 0.18f, 0f, 0.2f, 0f, true, false, false, false, 0f, 0f, false);
                var mover = root.AddComponent<ArcMover>();
                mover.From = from + Random.insideUnitSphere * 0.4f;
                mover.To = to + Random.insideUnitSphere * 0.2f;
                // With time 0.4 each mote flies for 0.32 to 0.48 s. Its root lives time + 0.3 =
                // 0.7 s, which outlasts the slowest flight. The start and end points are jittered
                // by up to 0.4 and 0.2 respectively, and the arc height by 0.6 to 1.6.
                mover.Time = time * Random.Range(0.8f, 1.2f);
                mover.Height = Random.Range(0.6f, 1.6f);
            }
        }

        static GameObject MinaGun(string moment, Vector3 at, Transform follow, Vector3? to)
        {
            switch (moment)
            {
                case "muzzle":
                {
                    // The muzzle root follows the given transform so the flash stays on a moving
                    // weapon. It lives 0.25 s, and this is the only branch that returns its root.
                    var root = Root(at, 0.25f, follow);
                    Quad(root, Glow("fx_glow", minaRose, null, false), 0.3025f, 0.6875f, 0.06f, Face.Camera, 0f, 0.1f, 0.3f);
                    Particles(root, "mat_spark", minaCrimson, 0f, 6, 0.12f, 6f, 0.05f, 0.03f, false, false, false, false, 0f, 3f, false);
                    var fade = Light(root, minaGlow, 5f, 6f, Vector3.zero).gameObject.AddComponent<FadeLight>();
                    // The light fades from intensity 6 over 0.06 s, well within the root's 0.25 s.
                    fade.Life = 0.06f;
                    fade.From = 6f;
                    return root;
                }
                // The bursts need no root of their own, so this branch returns null.
                case "hit":
                    Burst(at, "mat_spark", minaCrimson, 10, 0.25f, 7f, 0.07f, 0.05f, false, false, 0f);
                    Burst(at, "mat_glow", minaRose, 2, 0.12f, 0f, 0.6f, 0.2f, false, false, 0f);
                    Burst(at, "mat_smoke", minaSmoke, 2, 0.4f, 0.8f, 0.35f, 0.1f, false, false, 0f);
                    return null;
                case "impact":
                {
                    // The impact normal points from the hit toward to when to is given, and is
                    // straight up otherwise. It orients the dust offset and the mark.
                    var normal = to.HasValue ? (to.Value - at).normalized : Vector3.up;
                    Burst(at, "mat_spark", new Color(1f, 0.75f, 0.55f), 7, 0.2f, 6f, 0.05f, 0.03f, false, false, 0f);
                    Burst(at + normal * 0.05f, "mat_dust", new Color(0.6f, 0.55f, 0.5f, 0.7f), 2, 0.5f, 0.6f, 0.3f, 0.05f, false, false, 0f);
                    BulletMark(at, normal);
                    return null;
                }
                default:
                    return null;
            }
        }

        /// <summary>Dark soft-edged mark on the hit surface, lasting a few seconds.</summary>
        static void BulletMark(Vector3 at, Vector3 normal)
        {
            // The mark material and its 32×32 texture are built once and cached in markMat.
            if (!markMat)
            {
                var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
                for (int y = 0; y < 32; y++)
                {
                    for (int x = 0; x < 32; x++)
                    {
                        // r is distance from the texture center divided by 16. Alpha is 0.85 × (1
                        // − r²) clamped to 0..1: 0.85 at the center, 0 at r = 1, and also 0 in the
                        // corners where r is about 1.37.
                        float r = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 16f;
                        tex.SetPixel(x, y, new Color(0.05f, 0.03f, 0.03f, Mathf.Clamp01(1f - r * r) * 0.85f));
                    }
                }
                tex.Apply();
                // Queue 2990 sits just below Unity's Transparent queue (3000), so the mark draws
                // before transparent effects.
                markMat = new Material(SpriteShader()) { mainTexture = tex, renderQueue = 2990 };
            }
            var root = Root(at + normal * 0.02f, 4f);
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The primitive's collider is removed so the mark cannot block physics.
            Object.Destroy(quad.GetComponent<Collider>());
            quad.transform.SetParent(root.transform, false);
            // Unity's Quad faces -Z, so looking along -normal turns its visible side outward. It
            // floats 0.02 off the surface.
            quad.transform.rotation = Quaternion.LookRotation(-normal);
            quad.transform.localScale = Vector3.one * 0.18f;
            var mr = quad.GetComponent<MeshRenderer>();
            mr.sharedMaterial = markMat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            var pulse = quad.AddComponent<QuadPulse>();
            pulse.From = 0.18f;
            pulse.To = 0.2f;
            // The pulse lasts the same 4 s as the root, growing the mark from 0.18 to 0.2.
            pulse.Life = 4f;
            pulse.Tint = Color.white;
        }

        /// <summary>The bite sheet recolored into Mina's palette, with brightness as alpha.</summary>
        static Material BiteMat()
        {
            // The cached material is returned once built. A failure returns null without caching,
            // so the next call tries again.
            if (biteMat) return biteMat;
            Sheets.EffectRow row = Sheet.Effect("mina_bite_tex");
            var tex = row != null ? DeadlockCache.Image(row.Addressable) : null;
            if (!tex) return null;
            Color[] src;
            // GetPixels throws on textures that are not CPU-readable. That case yields null, and
            // callers skip the bite quad.
            try { src = tex.GetPixels(); }
            catch { return null; }
            var dst = new Color[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                var p = src[i];
                // Alpha is the brightest channel, so black pixels become fully transparent.
                float a = Mathf.Max(p.r, Mathf.Max(p.g, p.b));
                Color o;
                // Pixels whose strongest channels mark them as red+green or red+blue become
                // near-white. Mainly blue becomes dark red, mainly green becomes mid red, and
                // anything else becomes bright crimson. Example: (0.8, 0.7, 0.1) becomes
                // near-white with alpha 0.8.
                if ((p.g > 0.5f && p.r > 0.5f) || (p.r > 0.5f && p.b > 0.5f)) o = new Color(1f, 0.96f, 0.94f);
                else if (p.b > 0.5f) o = new Color(0.3f, 0.02f, 0.06f);
                else if (p.g > 0.5f) o = new Color(0.6f, 0.04f, 0.1f);
                else o = new Color(0.9f, 0.08f, 0.2f);
                o.a = a;
                dst[i] = o;
            }
            // The recolored copy is built with mipmaps and clamped edges so the sprite does not
            // bleed at its borders.
            var copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, true);
            copy.SetPixels(dst);
            copy.Apply();
            copy.wrapMode = TextureWrapMode.Clamp;
            // Queue 3100 draws the bite after standard transparent effects.
            biteMat = new Material(SpriteShader()) { mainTexture = copy, renderQueue = 3100 };
            return biteMat;
        }

        static GameObject MinaBites(string moment, Vector3 at, Transform follow, Vector3? to)
        {
            switch (moment)
            {
                case "trigger":
                {
                    // The bite sits 1.2 above the point in a 0.9 s root. If BiteMat is null, only
                    // the glow and the motes appear.
                    var root = Root(at + Vector3.up * 1.2f, 0.9f);
                    var mat = BiteMat();
                    if (mat)
                    {
                        var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                        Object.Destroy(quad.GetComponent<Collider>());
                        quad.transform.SetParent(root.transform, false);
                        quad.AddComponent<FaceCamera>();
                        var mr = quad.GetComponent<MeshRenderer>();
                        mr.sharedMaterial = mat;
                        mr.shadowCastingMode = ShadowCastingMode.Off;
                        var pulse = quad.AddComponent<QuadPulse>();
                        pulse.From = 0.5f;
                        pulse.To = 1.1f;
                        pulse.Life = 0.8f;
                        pulse.Tint = Color.white;
                    }
                    Quad(root, Glow("fx_glow", minaCrimson, null, false), 0.495f, 1.125f, 0.25f, Face.Camera, 0f, 0.1f, 0.3f);
                    // Motes flow from the bite point to the target only when one is given.
                    if (to.HasValue) Motes(at, to.Value, minaRose, 3, 0.4f);
                    return root;
                }
                case "jump":
                {
                    Ring(at + Vector3.up * 0.1f, minaRing, 0.3f, 1.6f, 0.35f, 0.08f, false);
                    var root = Root(at, 1.2f);
                    // Four bats spread around a point 0.5 above the jump spot with no follow
                    // target, then burst outward.
                    Swarm(root, 4, at + Vector3.up * 0.5f, null, 0.5f, false, 0.6f).Burst(4f, 0.9f);
                    return root;
                }
                default:
                    return null;
            }
        }

        static GameObject MinaUmbrella(string moment, Vector3 at, Transform follow)
        {
            // Only the "loop" moment is handled; any other moment returns null.
            if (moment != "loop") return null;
            var root = Root(at, 0f, follow);
            Light(root, minaGlow, 3.5f, 1.4f, Vector3.down * 0.3f);
            // The glow quad loops, so it stays until something else removes it.
            Quad(root, Glow("fx_glow", minaCrimson, null, false), 0.8f, 0.8f, 1f, Face.Camera, 0f, 0.08f, 0.3f, loop: true);
            Particles(root, "mat_glow", minaRose, 14f, 0, 1.1f, 0.3f, 0.08f, 0.6f, true, false, false, false, 0.05f, 0f, true);
            Particles(root, "mat_smoke", minaDark, 5f, 0, 1.2f, 0.2f, 0.18f, 0.65f, true, false, false, false, 0.08f, 0f, true);
            return root;
        }
    }
}
