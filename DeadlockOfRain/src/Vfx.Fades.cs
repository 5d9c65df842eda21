/*
 * Per-frame components that animate short-lived visual effects, most of them driven by an age they
 * add up from Time.deltaTime. Some move or scale a transform (spikes, rocks, nails, the rising
 * sword, drifting and tumbling props). Others fade colour through vertex colours, a property
 * block, a line gradient or a material instance. ChainFx stretches lines and link objects toward
 * each victim. NoxStreamFx is set up once by Build, moves pooled bats along a cone every frame
 * until Release scatters them, and hands them back in OnDestroy. Components that create a mesh or
 * material instance destroy it in their own OnDestroy.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain
{
    public static partial class Vfx
    {
        private sealed partial class ChainFx : UnityEngine.MonoBehaviour
        {
            /// <summary>
            /// One list of link objects per victim, kept across frames so links are reused; indexes
            /// line up with lines, repeat and Victims.
            /// </summary>
            private readonly List<List<UnityEngine.GameObject>> links = new List<List<UnityEngine.GameObject>>();
            private readonly List<UnityEngine.LineRenderer> lines = new List<UnityEngine.LineRenderer>();
            /// <summary>
            /// Per-victim count; a value above 0 moves that line's end off the body's core so
            /// repeated lines to one victim don't overlap.
            /// </summary>
            private readonly List<int> repeat = new List<int>();

            private void LateUpdate()
            {
                age += UnityEngine.Time.deltaTime;
                // The start point is From if set, else the owner's core, else this object's own
                // position.
                UnityEngine.Vector3 a = From ? From.position : (Owner ? Owner.corePosition : transform.position);
                // Throw progress from 0 to 1: with Throw 0.2 s and age 0.1 s, f is 0.5 and each
                // line reaches halfway to its victim.
                float f = UnityEngine.Mathf.Clamp01(age / Throw);
                for (int i = 0; i < Victims.Count; i++)
                {
                    RoR2.CharacterBody v = Victims[i];
                    // A destroyed victim hides its line and links but keeps its slot, so the
                    // parallel lists stay aligned.
                    if (!v)
                    {
                        lines[i].enabled = false;
                        foreach (UnityEngine.GameObject o in links[i]) if (o) o.SetActive(false);
                        continue;
                    }
                    UnityEngine.Vector3 to = v.corePosition;
                    if (repeat[i] > 0)
                    {
                        // The offset turns 72° per repeat around up, giving five directions before
                        // they repeat. It lies 0.6 radii out and 0.3 radii up for even counts,
                        // down for odd ones; repeat 1 sits at 72° and below the core.
                        to += UnityEngine.Quaternion.AngleAxis(repeat[i] * 72f, UnityEngine.Vector3.up)
                              * UnityEngine.Vector3.forward * v.radius * 0.6f
                              + UnityEngine.Vector3.up * v.radius * 0.3f * (repeat[i] % 2 == 0 ? 1f : -1f);
                    }
                    UnityEngine.Vector3 end = UnityEngine.Vector3.Lerp(a, to, f);
                    lines[i].SetPosition(0, a);
                    lines[i].SetPosition(1, end);
                    // Without a link template only the line is drawn.
                    if (!Template) continue;

                    // the gap is covered in links of a set size
                    UnityEngine.Vector3 d = end - a;
                    float L = d.magnitude;
                    // A near-zero length would give zero links and a divide by L just below.
                    if (L < 0.05f) continue;
                    float size = BigLink, s = size / LinkLength;
                    // Links needed to span the gap, capped at MaxLinks: with L 3 and size 0.5 that
                    // is 6.
                    int n = UnityEngine.Mathf.Min(MaxLinks, UnityEngine.Mathf.CeilToInt(L / size));
                    List<UnityEngine.GameObject> bench = links[i];
                    // The bench only grows; links past n are kept but deactivated in the loop
                    // below.
                    while (bench.Count < n)
                    {
                        UnityEngine.GameObject c = UnityEngine.Object.Instantiate(Template, transform);
                        c.SetActive(true);
                        bench.Add(c);
                    }
                    UnityEngine.Vector3 dir = d / L;
                    for (int k = 0; k < bench.Count; k++)
                    {
                        UnityEngine.GameObject o = bench[k];
                        bool on = k < n;
                        o.SetActive(on);
                        if (!on) continue;
                        // Links are centred at (k + 0.5) / n of the way, so n equal links cover
                        // the gap end to end.
                        o.transform.position = a + dir * (k + 0.5f) * L / n;
                        // Every other link is rolled 90° about the chain direction so neighbours
                        // look interlocked.
                        o.transform.rotation = UnityEngine.Quaternion.AngleAxis(k % 2 == 0 ? 0f : 90f, dir)
                                               * UnityEngine.Quaternion.FromToRotation(LinkAxis, dir);
                        // Since n is CeilToInt(L / size), L / n is at most size and links shrink
                        // to fit: L 1.2 with size 0.5 gives n 3 and a factor of 0.8. Only when
                        // MaxLinks caps n does L / n exceed size, and then links stay full size
                        // with gaps between them.
                        o.transform.localScale = UnityEngine.Vector3.one * s * UnityEngine.Mathf.Min(1f, L / n / size);
                    }
                }
            }
        }

        /// <summary>
        /// Grows in height over Up seconds, holds over Stand, then shrinks over Down; it stays in
        /// place at zero height afterwards.
        /// </summary>
        private sealed class SpikeRise : UnityEngine.MonoBehaviour
        {
            public UnityEngine.Vector3 Size;
            private float age;
            private const float Up = 0.1f, Stand = 0.8f, Down = 0.5f;
            private UnityEngine.Vector3? basePos;
            private void Update()
            {
                age += UnityEngine.Time.deltaTime;
                float f = age < Up ? age / Up
                        : age < Up + Stand ? 1f
                        : 1f - (age - Up - Stand) / Down;
                f = UnityEngine.Mathf.Clamp01(f);
                // The base position is taken on the first Update, after whatever placed the
                // object.
                if (!basePos.HasValue) basePos = transform.position;
                transform.localScale = new UnityEngine.Vector3(Size.x, Size.y * f, Size.z);
                // The centre is lifted by half the current height along the object's up, so a
                // centre-pivoted mesh keeps its bottom at the base while it grows.
                transform.position = basePos.Value + transform.up * (Size.y * f * 0.5f);
            }
        }

        private sealed class RockFade : UnityEngine.MonoBehaviour
        {
            public float Over = 2f;
            private float age;
            private UnityEngine.Vector3 size;

            /// <summary>
            /// The starting scale is read in Start so a scale set right after AddComponent is the
            /// one that shrinks.
            /// </summary>
            private void Start() { size = transform.localScale; }
            private void Update()
            {
                age += UnityEngine.Time.deltaTime;
                float f = UnityEngine.Mathf.Clamp01(age / Over);
                // Full size for the first 60% of Over, then a linear shrink to 0.05 times its
                // size. With Over 2 it shrinks from 1.2 s to 2 s.
                transform.localScale = size * (f < 0.6f ? 1f : UnityEngine.Mathf.Lerp(1f, 0.05f, (f - 0.6f) / 0.4f));
            }
        }

        private sealed class NailSink : UnityEngine.MonoBehaviour
        {
            public float Delay = 1f;
            private float age;

            private void Update()
            {
                age += UnityEngine.Time.deltaTime;
                // After Delay seconds it sinks at 2 units per second with no end; something else
                // has to remove it.
                if (age > Delay) transform.position += UnityEngine.Vector3.down * UnityEngine.Time.deltaTime * 2f;
            }
        }

        /// <summary>
        /// Plain settings with defaults and no logic of its own.
        /// </summary>
        internal sealed class P
        {
            public float LifeMin = .4f, LifeMax = .6f, SizeMin = .4f, SizeMax = .6f, Rate, Radius = .1f, Angle = 25, FadeIn = .1f, FadeOutFrom = .5f, Noise;
            public int Count, TilesX = 1, TilesY = 1, FrameMin, FrameMax = -1, Max = 200;
            public float Delay, Duration = 1, SpeedMin, SpeedMax, Gravity, Drag, Alpha = 1f, Size0 = 1f, Size1 = 1f, SizePeakAt = -1f, SizePeak = 1f, NoiseFreq = .6f;
            public bool Flat, FaceVelocity, Animate, World = true, Loop = true, RandomRoll = true;
            public float SpinMin, SpinMax, Stretch;
            public Shape Shape;
            public Vector3 Box = Vector3.one, Velocity;
            public float Orbit, Radial;
            public UnityEngine.Color A = UnityEngine.Color.white, B = UnityEngine.Color.white;
            public UnityEngine.Material Mat;
        }

        // a quad that scales from Size0 to Size1 and fades in, holds, then fades out
        private sealed class QuadFx : UnityEngine.MonoBehaviour
        {
            /// <summary>
            /// FadeIn and Hold are fractions of the normalised life t, not seconds; Hold is the t
            /// where the fade-out starts, so a Hold below FadeIn skips the hold step. Life counts
            /// from Delay.
            /// </summary>
            public float Size0, Size1, Life, Spin, FadeIn, Hold, Roll, Delay;
            public Face FaceMode;
            public bool Loop, Additive;
            private float age;
            private UnityEngine.MeshRenderer mr;
            private UnityEngine.MaterialPropertyBlock block;
            private UnityEngine.Color vertex = UnityEngine.Color.white;
            private UnityEngine.Color baseColor;
            private bool hasColor;
            private readonly UnityEngine.Color[] cols = new UnityEngine.Color[4];
            private static readonly int ColorId = UnityEngine.Shader.PropertyToID("_Color");
            private bool additive;

            public void FadeOut(float over)
            {
                if (!Loop && Life > 0f && age - Delay > Life) return; // already over
                // Freezes the current size and restarts at Delay with no fade-in or hold. Alpha
                // then falls linearly from 1 to 0 over `over` seconds, at least 0.05.
                Size0 = Size1 = transform.localScale.x;
                Loop = false;
                Life = UnityEngine.Mathf.Max(0.05f, over);
                // Resetting age to Delay restarts t at 0 without hiding the renderer, and with
                // FadeIn and Hold 0 the alpha becomes 1 - t.
                age = Delay;
                FadeIn = Hold = 0f;
            }

            private float angle;
            private UnityEngine.Mesh mesh;
            private void OnDestroy() { if (mesh) Destroy(mesh); }
            /// <summary>
            /// Begin must run before the first LateUpdate, since LateUpdate and Apply use mr, block
            /// and mesh, which only it sets.
            /// </summary>
            public void Begin()
            {
                mr = GetComponent<UnityEngine.MeshRenderer>();
                block = new UnityEngine.MaterialPropertyBlock();
                UnityEngine.Material m = mr.sharedMaterial;
                // MeshFilter.mesh gives this object its own mesh instance, so vertex colours
                // written here don't reach other quads; OnDestroy destroys that instance.
                mesh = GetComponent<UnityEngine.MeshFilter>().mesh;
                // A material found in glowColor counts as additive and its listed colour becomes
                // the vertex tint.
                additive = m && glowColor.TryGetValue(m, out vertex);
                if (!additive) vertex = UnityEngine.Color.white;
                // A quad asked to be additive fades through its vertex colours too, white where the
                // material has no glow tint.
                additive |= Additive && m;
                // A material that is not additive but has _Color fades through a property block
                // instead.
                hasColor = !additive && m && m.HasProperty(ColorId);
                if (hasColor) baseColor = m.GetColor(ColorId);
                angle = Roll;
                Apply(0f);
            }

            private void LateUpdate()
            {
                age += UnityEngine.Time.deltaTime;
                // Normalised life: with Delay 0.2, Life 1 and age 0.7, t0 is 0.5. Before Delay t0
                // is negative, and it is raised to 0 below while Apply keeps the renderer off.
                float t0 = Life > 0 ? (age - Delay) / Life : 0f;
                if (t0 >= 1f)
                {
                    // A finished one-shot hides its renderer and stops updating, but the object
                    // remains.
                    if (!Loop) { mr.enabled = false; return; }
                    age = Delay; // loops restart
                    t0 = 0f;
                }
                angle += Spin * UnityEngine.Time.deltaTime;
                Apply(UnityEngine.Mathf.Max(0f, t0));
            }

            private void Apply(float t)
            {
                mr.enabled = age >= Delay;
                // Ease-out on size: at t 0.5 k is 0.75, so the quad is already three quarters of
                // the way from Size0 to Size1.
                float k = 1f - (1f - t) * (1f - t);
                float s = UnityEngine.Mathf.Lerp(Size0, Size1, k);
                transform.localScale = new UnityEngine.Vector3(s, s, s);
                // Ground lays the quad flat and spins it about up, Camera turns it to the main
                // camera's rotation and rolls it, and any other mode only rolls it locally.
                if (FaceMode == Face.Ground) transform.localRotation = UnityEngine.Quaternion.Euler(90f, angle, 0f);
                else if (FaceMode == Face.Camera)
                {
                    UnityEngine.Camera cam = UnityEngine.Camera.main;
                    if (cam) transform.rotation = cam.transform.rotation * UnityEngine.Quaternion.Euler(0f, 0f, angle);
                }
                else transform.localRotation = UnityEngine.Quaternion.Euler(0f, 0f, angle);
                // Looping quads stay fully opaque. Otherwise, with FadeIn 0.1 and Hold 0.5, t 0.75
                // gives 1 - 0.25 / 0.5 = 0.5. The 0.0001 floors avoid a divide by zero when FadeIn
                // is 0 or Hold is 1.
                float alpha = Loop ? 1f
                        : t < FadeIn ? t / UnityEngine.Mathf.Max(0.0001f, FadeIn)
                        : t < Hold ? 1f
                        : 1f - (t - Hold) / UnityEngine.Mathf.Max(0.0001f, 1f - Hold);
                if (additive)
                {
                    UnityEngine.Color c = new UnityEngine.Color(vertex.r, vertex.g, vertex.b, vertex.a * alpha);
                    // The same colour goes on all four corners of the quad.
                    cols[0] = cols[1] = cols[2] = cols[3] = c;
                    mesh.colors = cols;
                    return;
                }
                if (hasColor)
                {
                    block.SetColor(ColorId, new UnityEngine.Color(baseColor.r, baseColor.g, baseColor.b,
                        baseColor.a * alpha));
                    // The property block changes the colour on this renderer only and leaves the
                    // shared material as it is.
                    mr.SetPropertyBlock(block);
                }
            }
        }

        // a beam that fades in width and alpha over its life
        private sealed class BeamFade : UnityEngine.MonoBehaviour
        {
            public float Life, Width;
            public UnityEngine.Color C;
            private float age;
            private UnityEngine.LineRenderer lr;

            private void Awake() { lr = GetComponent<UnityEngine.LineRenderer>(); }
            private void Update()
            {
                age += UnityEngine.Time.deltaTime;
                float t = UnityEngine.Mathf.Clamp01(age / UnityEngine.Mathf.Max(0.01f, Life));
                // Width falls with 1 - t² while alpha falls linearly: at t 0.5 the width is 0.75
                // of Width and the alpha is half. Once Life is reached the beam has zero width,
                // but the object stays.
                lr.widthMultiplier = Width * (1f - t * t);
                UnityEngine.Color c = new UnityEngine.Color(C.r, C.g, C.b, C.a * (1f - t));
                lr.startColor = lr.endColor = c;
            }
        }

        // a sword swipe: a bright core runs along the line over the sweep,
        // and the whole line fades out from half the sweep to the end of its life
        private sealed class SwooshFx : UnityEngine.MonoBehaviour
        {
            public float Sweep, Life, Width;
            public UnityEngine.Color C;
            private float age;
            private UnityEngine.LineRenderer lr;

            private void Awake() { lr = GetComponent<UnityEngine.LineRenderer>(); Set(0f); }
            private void Update() { age += UnityEngine.Time.deltaTime; Set(age); }
            private void Set(float t)
            {
                if (!lr) return;
                // Position of the bright head along the line, from 0 to 1 over Sweep seconds.
                float a = UnityEngine.Mathf.Clamp01(t / UnityEngine.Mathf.Max(0.01f, Sweep));
                // The fade starts at half the sweep and reaches 0 at Life: with Sweep 0.2 and Life
                // 0.5, t 0.3 gives 1 - 0.2 / 0.4 = 0.5.
                float fade = 1f - UnityEngine.Mathf.Clamp01((t - Sweep * 0.5f) / UnityEngine.Mathf.Max(0.01f, Life - Sweep * 0.5f));
                // A new gradient is built each frame. Alpha rises from 0 at the start to full at
                // 0.9 a, holds to the head at a, then drops to 0 by a + 0.02. The clamps keep
                // every key inside 0 to 1 and in order.
                UnityEngine.Gradient g = new UnityEngine.Gradient();
                g.SetKeys(
                    new[]
                    {
                        new UnityEngine.GradientColorKey(C, 0f),
                        new UnityEngine.GradientColorKey(UnityEngine.Color.Lerp(C, UnityEngine.Color.white, .5f),
                            UnityEngine.Mathf.Clamp(a, .01f, .99f)),
                        new UnityEngine.GradientColorKey(C, 1f),
                    },
                    new[]
                    {
                        new UnityEngine.GradientAlphaKey(0f, 0f),
                        new UnityEngine.GradientAlphaKey(fade * C.a, UnityEngine.Mathf.Clamp(a * .9f, .01f, .97f)),
                        new UnityEngine.GradientAlphaKey(fade * C.a, UnityEngine.Mathf.Clamp(a, .02f, .98f)),
                        new UnityEngine.GradientAlphaKey(0f, UnityEngine.Mathf.Clamp(a + .02f, .03f, 1f)),
                    });
                lr.colorGradient = g;
                // When fully faded the line renderer is turned off; the object stays.
                if (fade <= 0f) lr.enabled = false;
            }
        }

        // the blood arc's cut: points laid along a half circle as the sweep runs,
        // rising a little along the way, then faded out
        private sealed class ArcSweep : UnityEngine.MonoBehaviour
        {
            public float Radius, Sweep;
            public UnityEngine.LineRenderer Line;
            public UnityEngine.Color Tint;
            private float age;

            private void Update()
            {
                age += UnityEngine.Time.deltaTime;
                float f = UnityEngine.Mathf.Clamp01(age / UnityEngine.Mathf.Max(0.01f, Sweep));
                // The point count grows with progress up to 24, and never goes below 2: f 0.5
                // gives 12 points.
                int n = UnityEngine.Mathf.Max(2, (int)(24 * f)), i;
                Line.positionCount = n;
                for (i = 0; i < n; i++)
                {
                    // Yaw runs from 90° down to 90 - 180f, so at the end of the sweep the points
                    // span a half circle from +X round through forward to -X.
                    float a = UnityEngine.Mathf.Lerp(90f, 90f - 180f * f, i / (float)(n - 1));
                    UnityEngine.Vector3 p = UnityEngine.Quaternion.Euler(0f, a, 0f) * UnityEngine.Vector3.forward * Radius;
                    // Height climbs from -0.1 at the first point to just under 0.15 at the last.
                    Line.SetPosition(i, p + UnityEngine.Vector3.up * (0.25f * i / n - .1f));
                }
                // After the sweep ends, alpha falls to 0 over 0.3 s.
                float fade = 1f - UnityEngine.Mathf.Clamp01((age - Sweep) / .3f);
                UnityEngine.Color c = new UnityEngine.Color(Tint.r, Tint.g, Tint.b, Tint.a * fade);
                Line.startColor = c;
                Line.endColor = c;
            }
        }

        private sealed class Tumble : UnityEngine.MonoBehaviour
        {
            public float DegPerSec;
            public bool Rattle;
            private UnityEngine.Vector3 axis;
            /// <summary>
            /// The spin axis is chosen at random once and then kept.
            /// </summary>
            private void Awake() { axis = UnityEngine.Random.onUnitSphere; }
            private void Update()
            {
                // Rattle overwrites rotation and position every frame, up to 12° per axis and
                // within 0.05 of the origin. DegPerSec is ignored then.
                if (Rattle)
                {
                    transform.localRotation = UnityEngine.Quaternion.Euler(
                        UnityEngine.Random.Range(-12f, 12f), UnityEngine.Random.Range(-12f, 12f), UnityEngine.Random.Range(-12f, 12f));
                    transform.localPosition = UnityEngine.Random.insideUnitSphere * 0.05f;
                    return;
                }
                // It spins about the random axis at DegPerSec in local space, with no end.
                transform.Rotate(axis, DegPerSec * UnityEngine.Time.deltaTime, UnityEngine.Space.Self);
            }
        }

        private sealed class FadeMaterial : UnityEngine.MonoBehaviour
        {
            public float Life = 3f;
            private float age;
            private UnityEngine.Material m;
            private UnityEngine.Color c;
            private void Awake()
            {
                UnityEngine.Renderer r = GetComponent<UnityEngine.Renderer>();
                // Renderer.material gives this object its own material instance, so fading it
                // leaves other renderers alone; OnDestroy destroys that instance.
                m = r ? r.material : null;
                if (m) c = m.color;
            }
            private void Update()
            {
                age += UnityEngine.Time.deltaTime;
                // Alpha falls linearly from the starting alpha to 0 at Life seconds; the object is
                // not removed.
                if (m) { UnityEngine.Color col = c; col.a = c.a * UnityEngine.Mathf.Clamp01(1f - age / Life); m.color = col; }
            }
            private void OnDestroy() { if (m) Destroy(m); }
        }

        /// <summary>
        /// A stream of bats flying from the caster to an impact point inside a widening cone, with a
        /// dome, a ground-hugging ring and a glow at the impact. On release the bats scatter outward.
        /// </summary>
        public sealed class NoxStreamFx : UnityEngine.MonoBehaviour
        {
            private const float BatsPerMetre = 2.5f; // bats per metre of stream
            private const float BatSize = 2f;
            private const float Speed = 15f;  // metres a bat flies in a second, near or far
            private const float ConeEnd = .95f;
            private const float DiveFrom = .88f; // the last stretch dives to the ground
            private const float DiveShrink = .75f;
            private const int MinBats = 50;
            private const int MaxBats = 110;
            private const int RingPoints = 64;
            private const float RingWidth = .16f;
            private const float RingLift = .08f;
            private const float RingEvery = .1f;
            private const float DomeAlpha = .25f;
            private const float GlowRate = 3f;

            private sealed class Flier
            {
                public global::DeadlockOfRain.Bat Bat;
                public float T, Angle, R, Rate, Spin, Wobble;
                public UnityEngine.Vector3 Out, Scale; // its way out once released
            }

            private readonly System.Collections.Generic.List<Flier> fliers = new System.Collections.Generic.List<Flier>();
            /// <summary>
            /// near and far are the cone's radius at the caster and at the impact; left scales the
            /// dome and glow; nextRing is the time of the next ground probe.
            /// </summary>
            private float near = 1f, far = 10f, left = 1f, nextRing;
            private UnityEngine.Vector3 from, to;
            private bool released;
            private UnityEngine.Transform impact;
            private UnityEngine.LineRenderer ring;
            private UnityEngine.Material domeMat;
            private UnityEngine.Color domeColor;
            private UnityEngine.ParticleSystem glow;
            /// <summary>
            /// Cached ground heights under each ring point, relative to the impact point's height.
            /// </summary>
            private readonly float[] ringY = new float[RingPoints];

            /// <summary>
            /// Called once after the component is added. It builds the impact child with glow and
            /// dome, the ring, and an initial ground ring, takes the bats, and places everything
            /// once.
            /// </summary>
            public void Build(UnityEngine.Vector3 a, UnityEngine.Vector3 b, float radius, float nearWidth)
            {
                from = a; to = b;
                // far is at least 1 and near at least 0.2, so the cone and the ring never
                // collapse.
                far = UnityEngine.Mathf.Max(1f, radius);
                near = UnityEngine.Mathf.Max(.2f, nearWidth);
                UnityEngine.GameObject g = new UnityEngine.GameObject("impact");
                g.transform.SetParent(transform, false);
                impact = g.transform;
                glow = Particles(g, "mat_glow", minaBlood, GlowRate, 0, .9f, 0f,
                    far * .6f, far * .3f, false, false, false, false, 0f, 0f, false);
                UnityEngine.GameObject bump = UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Sphere);
                // The dome's collider is removed so the dome has no physical presence.
                Destroy(bump.GetComponent<UnityEngine.Collider>());
                bump.transform.SetParent(g.transform, false);
                // A flattened sphere 2 × far across and half far tall, matching the ring's radius
                // of far.
                bump.transform.localScale = new UnityEngine.Vector3(far * 2f, far * .5f, far * 2f);
                domeColor = new UnityEngine.Color(minaBlood.r, minaBlood.g, minaBlood.b, DomeAlpha);
                // The dome gets its own material copy so its alpha can change per stream;
                // OnDestroy destroys it.
                domeMat = new UnityEngine.Material(Mat("mat_area", domeColor));
                bump.GetComponent<UnityEngine.MeshRenderer>().sharedMaterial = domeMat;
                UnityEngine.GameObject r = new UnityEngine.GameObject("ring");
                r.transform.SetParent(transform, false);
                ring = r.AddComponent<UnityEngine.LineRenderer>();
                ring.useWorldSpace = true;
                ring.loop = true;
                ring.positionCount = RingPoints;
                ring.sharedMaterial = Mat("mat_tracer", minaCrimson);
                ring.startColor = ring.endColor = minaCrimson;
                ring.widthMultiplier = RingWidth;
                ring.numCornerVertices = 2;
                Ring(b + UnityEngine.Vector3.up * RingEvery, minaRing, .5f, far * 1.2f, .5f, .4f, false);
                UnityEngine.Vector3 v = b - a;
                // One bat per 0.4 m, clamped: 30 m gives 75 bats, 10 m gives 25 raised to 50, and
                // 60 m gives 150 cut to 110.
                int n = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(v.magnitude * BatsPerMetre), MinBats, MaxBats);
                foreach (Bat bat in BatFlock.Take(n, false, BatSize, true))
                    fliers.Add(new Flier
                    {
                        Bat = bat,
                        T = UnityEngine.Random.value,
                        Angle = UnityEngine.Random.value * 360f,
                        R = UnityEngine.Mathf.Sqrt(UnityEngine.Random.value), // uniform over the disc's area
                        Rate = UnityEngine.Random.Range(.85f, 1.15f), // bats don't move in lockstep
                        Spin = UnityEngine.Random.Range(30f, 90f) * (UnityEngine.Random.value < .5f ? -1f : 1f),
                        Wobble = UnityEngine.Random.value * 6f,
                        Scale = bat.Go.transform.localScale,
                    });
                Place();
            }

            /// <summary>Retarget the stream, keeping the bats already in flight.</summary>
            public void Aim(UnityEngine.Vector3 a, UnityEngine.Vector3 b) { from = a; to = b; }
            /// <summary>How much of the cast is left, 0 (none) to 1: fades the dome and the glow.</summary>
            public void TimeLeft(float k) { left = UnityEngine.Mathf.Clamp01(k); }
            /// <summary>A fresh ring going out over the ground and a puff of smoke at the impact.</summary>
            public void Pulse()
            {
                // After Release, pulses do nothing.
                if (released) return;
                Ring(to + UnityEngine.Vector3.up * RingEvery, minaRing, far * .3f, far * 1.1f, .35f, DomeAlpha, false);
                Burst(to, "mat_smoke", minaSmoke, 4, .7f, 2f, 1.2f, far * .5f, true, false, 0f);
            }
            /// <summary>
            /// Let go: the ring is hidden and every bat flies off outward, slightly upward, slowing down.
            /// </summary>
            public void Release()
            {
                // Release works only once.
                if (released) return;
                released = true;
                if (ring) ring.enabled = false;
                foreach (Flier f in fliers)
                {
                    // Each bat gets an outward speed of 6 to 14 m/s, tilted upward by adding 0.4
                    // up before normalising.
                    f.Out = (UnityEngine.Random.onUnitSphere + UnityEngine.Vector3.up * .4f).normalized * UnityEngine.Random.Range(6f, 14f);
                    if (f.Bat != null && f.Bat.Go) f.Bat.Go.transform.localScale = f.Scale; // the dive's shrink is over
                }
            }

            /// <summary>
            /// Moves the impact to the target, scales dome alpha and glow rate by left, and lays
            /// the ring over the ground around the impact.
            /// </summary>
            private void Place()
            {
                if (impact) impact.position = to;
                if (domeMat)
                {
                    UnityEngine.Color c = domeColor;
                    c.a = DomeAlpha * left;
                    if (domeMat.HasProperty("_TintColor")) domeMat.SetColor("_TintColor", c);
                    if (domeMat.HasProperty("_Color")) domeMat.SetColor("_Color", c);
                }
                if (glow)
                {
                    UnityEngine.ParticleSystem.EmissionModule e = glow.emission;
                    e.rateOverTime = GlowRate * left;
                }
                if (!ring) return;
                // Ground is probed only every RingEvery seconds (0.1) to limit raycasts. Between
                // probes the ring follows `to` using the cached heights.
                if (UnityEngine.Time.time >= nextRing)
                {
                    nextRing = UnityEngine.Time.time + RingEvery;
                    for (int i = 0; i < RingPoints; i++)
                    {
                        float a = i * UnityEngine.Mathf.PI * 2f / RingPoints;
                        UnityEngine.Vector3 p = to + new UnityEngine.Vector3(UnityEngine.Mathf.Cos(a), 0f, UnityEngine.Mathf.Sin(a)) * far;
                        // The ray starts 4 m above each ring point and reaches 10 m down, so it
                        // finds ground from 4 m above to 6 m below. A miss leaves the point at the
                        // impact's height.
                        ringY[i] = UnityEngine.Physics.Raycast(p + UnityEngine.Vector3.up * 4f, UnityEngine.Vector3.down, out UnityEngine.RaycastHit hit,
                            10f, (int)RoR2.LayerIndex.world.mask, UnityEngine.QueryTriggerInteraction.Ignore)
                            ? hit.point.y - to.y : 0f;
                    }
                }
                for (int i = 0; i < RingPoints; i++)
                {
                    float a = i * UnityEngine.Mathf.PI * 2f / RingPoints;
                    ring.SetPosition(i, to + new UnityEngine.Vector3(
                        UnityEngine.Mathf.Cos(a) * far, ringY[i] + RingLift, UnityEngine.Mathf.Sin(a) * far));
                }
            }

            private void Update()
            {
                float dt = UnityEngine.Time.deltaTime;
                // Until release the impact, dome, glow and ring follow the target each frame.
                if (!released) Place(); // the released state keeps the last impact
                UnityEngine.Vector3 v = to - from;
                // The length is held at 0.5 m or more, so progress and direction never divide by
                // zero.
                float L = UnityEngine.Mathf.Max(.5f, v.magnitude);
                // n1 and n2 form a frame across the stream's axis, used to spread the bats around
                // the cone.
                UnityEngine.Vector3 axis = v / L, n1 = UnityEngine.Vector3.Cross(axis, UnityEngine.Vector3.up);
                if (n1.sqrMagnitude < .001f) n1 = UnityEngine.Vector3.right; // aimed straight up: any side will do
                n1.Normalize();
                UnityEngine.Vector3 n2 = UnityEngine.Vector3.Cross(n1, axis);
                foreach (Flier f in fliers)
                {
                    if (f.Bat == null || !f.Bat.Go) continue;
                    UnityEngine.Vector3 p = f.Bat.Go.transform.position;
                    if (released)
                    {
                        // The outward speed decays by e^(-1.5) per second, to about 22% after one
                        // second. Under 0.1 m/s a bat is no longer posed.
                        f.Out *= UnityEngine.Mathf.Exp(-1.5f * dt); // slowing down as it flies off
                        if (f.Out.sqrMagnitude > .01f) f.Bat.Pose(p + f.Out * dt, UnityEngine.Quaternion.LookRotation(f.Out.normalized));
                        continue;
                    }
                    // Progress moves at Speed m/s whatever the length: with L 30 and Rate 1, T
                    // gains 0.5 per second, so the trip takes 2 s.
                    f.T += dt * Speed * f.Rate / L;
                    bool wrapped = f.T >= 1f;
                    // A bat that reaches the end starts again at the caster with a new radius, so
                    // each trip takes a different path.
                    if (wrapped) { f.T -= 1f; f.R = UnityEngine.Mathf.Sqrt(UnityEngine.Random.value); }
                    f.Angle += f.Spin * dt;
                    f.Wobble += dt * 5f;
                    // The cone widens from near at the caster to 0.95 × far at the impact, and R
                    // picks the bat's place across that width.
                    float rad = UnityEngine.Mathf.Lerp(near, far * ConeEnd, f.T) * f.R; // the cone's width at this part of the stream
                    float ang = f.Angle * UnityEngine.Mathf.Deg2Rad;
                    UnityEngine.Vector3 pos = from + v * f.T + (UnityEngine.Mathf.Cos(ang) * n1 + UnityEngine.Mathf.Sin(ang) * n2) * rad
                              + n2 * (UnityEngine.Mathf.Sin(f.Wobble) * .2f); // a flapping flight
                    // The dive runs 0 to 1 over the last 12% of the trip. At T 0.94 it is 0.5, so
                    // y moves a quarter of the way down and the scale is 1 - 0.75 × 0.5 = 0.625.
                    float dive = UnityEngine.Mathf.Clamp01((f.T - DiveFrom) / (1f - DiveFrom));
                    if (dive > 0f) pos.y = UnityEngine.Mathf.Lerp(pos.y, to.y - .2f, dive * dive); // ends on the ground, not past it
                    f.Bat.Go.transform.localScale = f.Scale * (1f - DiveShrink * dive); // shrinks as it dives
                    // After a wrap, or with no movement, the bat faces along the stream instead of
                    // along its jump or a zero vector.
                    UnityEngine.Vector3 who = wrapped || (pos - p).sqrMagnitude <= .0001f ? axis : (pos - p).normalized;
                    f.Bat.Pose(pos, UnityEngine.Quaternion.LookRotation(who, UnityEngine.Vector3.up));
                }
            }

            private void OnDestroy()
            {
                // Every bat still held goes back in one call to BatFlock.Give, and the list is
                // cleared so none is handed back twice.
                System.Collections.Generic.List<global::DeadlockOfRain.Bat> flock = new System.Collections.Generic.List<global::DeadlockOfRain.Bat>();
                foreach (Flier f in fliers)
                    if (f.Bat != null)
                    {
                        if (f.Bat.Go) f.Bat.Go.transform.localScale = f.Scale; // undo the dive's shrink before the pool takes it back
                        flock.Add(f.Bat);
                    }
                global::DeadlockOfRain.BatFlock.Give(flock);
                fliers.Clear();
                if (domeMat) Destroy(domeMat);
            }
        }

        /// <summary>
        /// Destroys the meshes of every mesh filter under this object when it goes away.
        /// </summary>
        private sealed class PropMeshCleanup : UnityEngine.MonoBehaviour
        {
            private void OnDestroy()
            {
                // Inactive children are included as well, so every mesh in the hierarchy is
                // destroyed.
                foreach (UnityEngine.MeshFilter f in GetComponentsInChildren<UnityEngine.MeshFilter>(true))
                    if (f.sharedMesh) Destroy(f.sharedMesh);
            }
        }

        // destroys the linked child along with this object
        private sealed class PaigeChildCleanup : UnityEngine.MonoBehaviour
        {
            public UnityEngine.GameObject Child;
            /// <summary>
            /// Destroying this object also destroys the linked child, even if it is not parented
            /// here.
            /// </summary>
            private void OnDestroy() { if (Child) Destroy(Child); }
        }

        /// <summary>
        /// The overhead sword: rises from Low to High, then slams down to Rest and hides itself.
        /// </summary>
        private sealed class PaigeSwordRiseSlam : UnityEngine.MonoBehaviour
        {
            public float Rise = 1.0f, Slam = 0.25f;
            public UnityEngine.Vector3 Low, High, Rest;
            private float age;
            private void Update()
            {
                age += UnityEngine.Time.deltaTime;
                if (age < Rise)
                {
                    // ease out (fast start, brakes into the top)
                    float p = age / UnityEngine.Mathf.Max(0.01f, Rise);
                    // Ease-out rise: halfway through Rise the sword has covered 75% of the way
                    // from Low to High.
                    transform.position = UnityEngine.Vector3.LerpUnclamped(Low, High, 1f - (1f - p) * (1f - p));
                    return;
                }
                // The slam runs over Slam seconds; at half of it, t³ is 0.125, so the sword speeds
                // up into Rest.
                float t = UnityEngine.Mathf.Clamp01((age - Rise) / UnityEngine.Mathf.Max(0.01f, Slam));
                // cubic ease-in down to rest
                transform.position = UnityEngine.Vector3.LerpUnclamped(High, Rest, t * t * t);
                // Deactivating the object also stops this Update.
                if (t >= 1f) gameObject.SetActive(false);
            }
        }

        // moves at a constant velocity
        private sealed class PaigeDrift : UnityEngine.MonoBehaviour
        {
            public UnityEngine.Vector3 Velocity;
            /// <summary>
            /// Velocity is in world units per second and has no end.
            /// </summary>
            private void Update() { transform.position += Velocity * UnityEngine.Time.deltaTime; }
        }
        private sealed class PaigeFadeIn : UnityEngine.MonoBehaviour
        {
            private UnityEngine.Vector3 full;
            private float age;
            private const float Time = .25f;
            /// <summary>
            /// The full scale is read in Start, then cut to 20% so the object grows back to full
            /// over 0.25 s.
            /// </summary>
            private void Start() { full = transform.localScale; transform.localScale = full * 0.2f; }
            private void Update()
            {
                // Because this class declares a constant named Time, Unity's Time class is written
                // out in full. Once full size is reached, Update does nothing more.
                if (age >= Time) return;
                age += UnityEngine.Time.deltaTime;
                transform.localScale = full * UnityEngine.Mathf.Lerp(0.2f, 1f, UnityEngine.Mathf.Clamp01(age / Time));
            }
        }
        private sealed class PaigeFadeOut : UnityEngine.MonoBehaviour
        {
            private float hold, over, age;
            private UnityEngine.Vector3 full;
            /// <summary>
            /// Begin sets the hold time, the fade time and the full scale to shrink from, and
            /// Update reads all three.
            /// </summary>
            public void Begin(float holdFor, float fadeOver)
            {
                hold = holdFor; over = fadeOver; full = transform.localScale;
            }
            private void Update()
            {
                age += UnityEngine.Time.deltaTime;
                if (age < hold) return;
                // With hold 1 and over 0.5, age 1.25 gives t 0.5 and half scale. At t 1 the whole
                // object is destroyed.
                float t = UnityEngine.Mathf.Clamp01((age - hold) / UnityEngine.Mathf.Max(0.01f, over));
                transform.localScale = full * (1f - t);
                if (t >= 1f) Destroy(gameObject);
            }
        }

        private sealed partial class StormBolts : UnityEngine.MonoBehaviour
        {
            public float Radius;
            public float Height;
            private float next;
        }
    }
}
