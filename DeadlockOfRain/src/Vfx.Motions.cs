/*
 * Nested Vfx components that animate spawned effects each frame. Most keep an age counter of their
 * own and turn it into a scale, position, line width or light intensity, with public fields set by
 * the spawner. ConeMarker builds a ground cone once in Start from an outline, cross hatches and a
 * mesh fill, then sweeps a line outward and fades everything. BoltFx, Crackle, StormFlash and
 * Flicker add randomness each frame or on a timer. EmberFx, BabaTendrils and BabaTornado read live
 * state (a character body's buffs, positions passed to Set, a stack count) and reshape their
 * children to match it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DeadlockOfRain
{
    public static partial class Vfx
    {
        private sealed partial class ConeMarker : MonoBehaviour
        {
            /// <summary>
            /// One line per cross hatch; Update scales each of their widths by the same fade as the
            /// outline.
            /// </summary>
            private readonly List<LineRenderer> hatch = new List<LineRenderer>();
            private readonly List<float> centreY = new List<float>();
            /// <summary>
            /// Kept so OnDestroy can release the mesh Fill creates, because a Mesh made at runtime
            /// is not freed along with its GameObject.
            /// </summary>
            private Mesh runtimeFillMesh;

            /// <summary>
            /// Adds a child line under the marker. Positions are in world space, so the Ground
            /// points go in unchanged and moving the child does not shift them. solid picks
            /// Vfx.Solid, otherwise the tinted "mat_tracer" material.
            /// </summary>
            private LineRenderer World(Color c, float width, int points, bool solid)
            {
                GameObject go = new GameObject("line");
                go.transform.SetParent(transform, false);
                LineRenderer lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.sharedMaterial = solid ? Vfx.Solid(c) : Vfx.Mat("mat_tracer", c);
                lr.startColor = lr.endColor = c;
                lr.widthMultiplier = width;
                lr.positionCount = points;
                return lr;
            }

            private void Start()
            {
                // Runs before any Ground call in Start or Fill.
                MarchCentre();
                // The outline has 37 points. There are 13 up the left edge, 11 across the far edge
                // and 13 back down the right edge. The far-edge loop skips i = 0 and i = 12
                // because the side loops already hold Ground(Range, ∓Half(Range)). loop = true
                // closes the path.
                List<Vector3> edge = new List<Vector3>();
                for (int i = 0; i <= 12; i++)
                {
                    float dist = Range * i / 12f;
                    edge.Add(Ground(dist, -Half(dist)));
                }
                for (int i = 1; i < 12; i++)
                {
                    float across = Mathf.Lerp(-Half(Range), Half(Range), i / 12f);
                    edge.Add(Ground(Range, across));
                }
                for (int i = 12; i >= 0; i--)
                {
                    float dist = Range * i / 12f;
                    edge.Add(Ground(dist, Half(dist)));
                }
                outline = World(Vfx.moOrange, Width, edge.Count, true);
                outline.loop = true;
                outline.SetPositions(edge.ToArray());
                // Hatches sit every 2.5 units and stop 0.5 short of Range. With Range 10 they fall
                // at 2.5, 5 and 7.5, because 10 fails 10 < 9.5. Each hatch has 5 points spread
                // evenly from -Half(dist) to Half(dist) at alpha 0.45.
                for (float dist = 2.5f; dist < Range - 0.5f; dist += 2.5f)
                {
                    LineRenderer line = World(new Color(Vfx.moOrange.r, Vfx.moOrange.g, Vfx.moOrange.b, 0.45f), HatchWidth, 5, true);
                    for (int j = 0; j < 5; j++)
                    {
                        line.SetPosition(j, Ground(dist, Mathf.Lerp(-Half(dist), Half(dist), j / 4f)));
                    }
                    hatch.Add(line);
                }
                Fill();
                // The sweep line is created last and uses the non-solid tracer material.
                sweep = World(Vfx.tracerHot, 0.35f, 5, false);
                // Calling Update here places the sweep points and sets the widths before the first
                // frame draws them.
                Update();
            }

            private void Fill()
            {
                // A 17 × 9 grid, 153 vertices, indexed row * 9 + col. Rows step along the distance
                // in 16 equal parts, and columns span the width at that distance in 8 parts.
                Vector3[] verts = new Vector3[17 * 9];
                for (int row = 0; row <= 16; row++)
                {
                    float dist = Range * row / 16f;
                    for (int col = 0; col <= 8; col++)
                    {
                        // Sits 0.04 below the Ground points, so the fill stays under the outline
                        // and hatch lines.
                        verts[row * 9 + col] = Ground(dist, Mathf.Lerp(-Half(dist), Half(dist), col / 8f)) - Vector3.up * 0.04f;
                    }
                }
                List<int> tris = new List<int>();
                // Each of the 16 × 8 cells adds two triangles that share the near1–far0 diagonal,
                // giving 768 indices. far0 is the same column one row farther out, which is 9
                // indices on.
                for (int row = 0; row < 16; row++)
                {
                    for (int col = 0; col < 8; col++)
                    {
                        int near0 = row * 9 + col;
                        int near1 = near0 + 1;
                        int far0 = near0 + 9;
                        int far1 = far0 + 1;
                        tris.AddRange(new[] { near0, far0, near1, near1, far0, far1 });
                    }
                }
                Mesh mesh = new Mesh { vertices = verts, triangles = tris.ToArray() };
                // Stored right away so OnDestroy can free it.
                runtimeFillMesh = mesh;
                mesh.RecalculateBounds();
                GameObject go = new GameObject("fill");
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = ShadowCastingMode.Off;
                // new Material copies the Vfx.Solid material, so the alpha changes in Update touch
                // only this marker's copy.
                fillMat = new Material(Vfx.Solid(new Color(Vfx.sandEdge.r, Vfx.sandEdge.g, Vfx.sandEdge.b, FillAlpha)));
                mr.sharedMaterial = fillMat;
                // The vertices were built from world-space Ground points. Parenting with
                // worldPositionStays and then resetting position and rotation makes them render
                // where they were computed.
                go.transform.SetParent(transform, true);
                go.transform.position = Vector3.zero;
                go.transform.rotation = Quaternion.identity;
            }

            /// <summary>
            /// Both checks are needed because either object may not exist if Start never ran.
            /// </summary>
            private void OnDestroy()
            {
                if (fillMat)
                {
                    Destroy(fillMat);
                }
                if (runtimeFillMesh)
                {
                    Destroy(runtimeFillMesh);
                }
            }

            private void Update()
            {
                age += Time.deltaTime;
                // t runs from 0 to 1 over Sweep seconds and then holds at 1.
                float t = Mathf.Clamp01(age / Sweep);
                // Ease-out reach: fast at first, slowing near the end. With Range 10 and t = 0.5,
                // reach is 10 × (1 − 0.25) = 7.5.
                float reach = Range * (1f - (1f - t) * (1f - t));
                if (sweep)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        sweep.SetPosition(i, Ground(reach, Mathf.Lerp(-Half(reach), Half(reach), i / 4f)));
                    }
                    // Once the sweep is over its line stays in place but is drawn at zero width.
                    sweep.widthMultiplier = age < Sweep ? 0.35f : 0f;
                }
                // Before age reaches Sweep the value is above 1 and clamps to 1. After that it
                // falls to 0 over one second. With Sweep 0.6 and age 1.1, fade is 0.5.
                float fade = Mathf.Clamp01(1f - (age - Sweep) / 1f);
                if (outline)
                {
                    outline.widthMultiplier = Width * fade;
                }
                if (fillMat)
                {
                    Color c = fillMat.color;
                    c.a = FillAlpha * fade;
                    fillMat.color = c;
                }
                foreach (LineRenderer line in hatch)
                {
                    if (line)
                    {
                        line.widthMultiplier = HatchWidth * fade;
                    }
                }
            }
        }

        /// <summary>
        /// Turns about local Y at DegPerSec. Scaling by deltaTime keeps the turn rate the same at
        /// any frame rate.
        /// </summary>
        private sealed class Spin : MonoBehaviour
        {
            public float DegPerSec;

            private void Update()
            {
                transform.Rotate(0f, DegPerSec * Time.deltaTime, 0f, Space.Self);
            }
        }

        /// <summary>
        /// Overwrites localScale each frame, swinging it between 0.85 and 1.15. One cycle takes 2 /
        /// Speed seconds, so 0.67 s at the default Speed of 3.
        /// </summary>
        private sealed class Pulse : MonoBehaviour
        {
            public float Speed = 3f;

            private void Update()
            {
                transform.localScale = Vector3.one * (1f + 0.15f * Mathf.Sin(Time.time * Speed * Mathf.PI));
            }
        }

        /// <summary>
        /// Scale goes from 1 to To over Over seconds and then holds. With Over 0, age / Over is
        /// infinite and clamps to 1, so it jumps straight to To.
        /// </summary>
        private sealed class Shrink : MonoBehaviour
        {
            public float To = 0.1f;
            public float Over = 1.5f;
            private float age;

            private void Update()
            {
                age += Time.deltaTime;
                transform.localScale = Vector3.one * Mathf.Lerp(1f, To, Mathf.Clamp01(age / Over));
            }
        }

        /// <summary>
        /// Needs a LineRenderer on the same object when Awake runs.
        /// </summary>
        private sealed class RingGrow : MonoBehaviour
        {
            public float From;
            public float To;
            public float Life;
            public float Width;
            private float age;
            private LineRenderer lr;

            private void Awake()
            {
                lr = GetComponent<LineRenderer>();
            }

            private void Update()
            {
                age += Time.deltaTime;
                float t = Mathf.Clamp01(age / Life);
                // Ease-out growth: with t = 0.5 the scale is 75% of the way from From to To.
                float eased = 1f - (1f - t) * (1f - t);
                transform.localScale = Vector3.one * Mathf.Lerp(From, To, eased);
                // Width shrinks linearly to zero over Life and is divided by the current scale,
                // which is floored at 0.01. With Width 0.2, t = 0.5 and scale 4, that gives 0.2 ×
                // 0.5 / 4 = 0.025.
                lr.widthMultiplier = Width * (1f - t) / Mathf.Max(0.01f, transform.localScale.x);
            }
        }

        private sealed class DomeSweep : MonoBehaviour
        {
            public float From;
            public float To;
            public float Period = 1f;
            private float age;

            private void Update()
            {
                age += Time.deltaTime;
                // A sawtooth that climbs from 0 to 1 each Period and then restarts. Scale eases in
                // with t * t and snaps back to From at each restart.
                float t = age % Period / Period;
                transform.localScale = Vector3.one * Mathf.Lerp(From, To, t * t);
            }
        }

        /// <summary>
        /// Needs a LineRenderer on the same object at Awake. Width fades every frame, but the
        /// jagged path is rebuilt only every 0.04 s. next starts at 0, so the first frame builds
        /// it.
        /// </summary>
        private sealed class BoltFx : MonoBehaviour
        {
            public Vector3 A;
            public Vector3 B;
            public int Segments;
            public float Jitter;
            public float Life;
            public float Width;
            public bool Flat;
            private float age;
            private float next;
            private LineRenderer lr;

            private void Awake()
            {
                lr = GetComponent<LineRenderer>();
            }

            private void Update()
            {
                age += Time.deltaTime;
                lr.widthMultiplier = Width * Mathf.Clamp01(1f - age / Life);
                if (age < next)
                {
                    return;
                }
                next = age + 0.04f;
                lr.positionCount = Segments + 1;
                // side is at right angles to both the bolt and world up. A vertical bolt gives a
                // near-zero cross product, and the check below swaps in Vector3.right.
                Vector3 side = Vector3.Cross(B - A, Vector3.up).normalized;
                if (Flat)
                {
                    side.y = 0f;
                }
                if (side.sqrMagnitude < 0.01f)
                {
                    side = Vector3.right;
                }
                // lift is at right angles to both side and the bolt, giving a second axis for the
                // jitter.
                Vector3 lift = Vector3.Cross(side, B - A).normalized;
                for (int i = 0; i <= Segments; i++)
                {
                    float t = (float)i / Segments;
                    Vector3 p = Vector3.Lerp(A, B, t);
                    // The end points stay on A and B. Interior points are pushed by up to Jitter
                    // on each axis, scaled by sin(tπ), so the bend is largest mid-bolt. Flat bolts
                    // use only side.
                    if (i > 0 && i < Segments)
                    {
                        p += (side * Random.Range(-1f, 1f) + (Flat ? Vector3.zero : lift * Random.Range(-1f, 1f))) * Jitter * Mathf.Sin(t * Mathf.PI);
                    }
                    lr.SetPosition(i, p);
                }
            }
        }

        private sealed class Crackle : MonoBehaviour
        {
            public Color Color;
            public bool Recolor;
            public float Radius = 2f;
            public int Count = 3;
            private float next;

            private void Update()
            {
                if (Time.time < next)
                {
                    return;
                }
                // next starts at 0, so bolts fire on the first frame. After that, Count bolts go
                // out every 0.05 to 0.12 s, each between half and full Radius long.
                next = Time.time + Random.Range(0.05f, 0.12f);
                for (int i = 0; i < Count; i++)
                {
                    // Each bolt starts at the object's current position and heads in a random
                    // direction.
                    Vector3 end = transform.position + Random.onUnitSphere * Radius * Random.Range(0.5f, 1f);
                    Vfx.Bolt(transform.position, end, Color, 0.12f, 0.08f, 5, Radius * 0.2f, Recolor, false);
                }
            }
        }

        /// <summary>
        /// Moves the object from From to To over Time seconds and then holds at To.
        /// </summary>
        private sealed class Mover : MonoBehaviour
        {
            public Vector3 From;
            public Vector3 To;
            public float Time = 0.1f;
            private float age;

            private void Update()
            {
                // The Time field hides UnityEngine.Time, so the engine class must be written out
                // in full here.
                age += UnityEngine.Time.deltaTime;
                transform.position = Vector3.Lerp(From, To, Mathf.Clamp01(age / Time));
            }
        }

        /// <summary>
        /// Takes the first LineRenderer on this object or its children. It fades that line from the
        /// width it had at Start down to zero over Life.
        /// </summary>
        private sealed class FadeLine : MonoBehaviour
        {
            public float Life = 0.25f;
            private float age;
            private float w;
            private LineRenderer lr;

            private void Start()
            {
                lr = GetComponentInChildren<LineRenderer>();
                if (lr)
                {
                    w = lr.widthMultiplier;
                }
            }

            private void Update()
            {
                age += Time.deltaTime;
                if (lr)
                {
                    lr.widthMultiplier = w * Mathf.Clamp01(1f - age / Life);
                }
            }
        }

        /// <summary>
        /// Intensity climbs from its value at Awake to To over Over seconds. The random 0.85–1.1
        /// factor is applied each frame, so it can briefly pass To by 10%.
        /// </summary>
        private sealed class GrowLight : MonoBehaviour
        {
            public float To = 8f;
            public float Over = 3f;
            private float age;
            private float from;
            private Light l;

            private void Awake()
            {
                l = GetComponent<Light>();
                from = l ? l.intensity : 0f;
            }

            private void Update()
            {
                age += Time.deltaTime;
                if (l)
                {
                    l.intensity = Mathf.Lerp(from, To, Mathf.Clamp01(age / Over)) * Random.Range(0.85f, 1.1f);
                }
            }
        }

        /// <summary>
        /// Destroy is deferred to the end of the frame, so the Stop call below still runs. Removing
        /// the component means Stop is reached only once.
        /// </summary>
        private sealed class StopAfter : MonoBehaviour
        {
            public float After;
            private float age;

            private void Update()
            {
                age += Time.deltaTime;
                if (age >= After)
                {
                    Destroy(this);
                    Vfx.Stop(gameObject, 1f);
                }
            }
        }

        /// <summary>
        /// The intensity read at Awake is the base value; each frame it is set to a random 60%–120%
        /// of that.
        /// </summary>
        private sealed class Flicker : MonoBehaviour
        {
            private Light l;
            private float base_;

            private void Awake()
            {
                l = GetComponent<Light>();
                base_ = l.intensity;
            }

            private void Update()
            {
                if (l)
                {
                    l.intensity = base_ * Random.Range(0.6f, 1.2f);
                }
            }
        }

        private sealed class StormFlash : MonoBehaviour
        {
            private Light l;
            private float next;
            private float until;

            private void Awake()
            {
                l = GetComponent<Light>();
            }

            private void Update()
            {
                if (!l)
                {
                    return;
                }
                // next starts at 0, so the first flash is scheduled on the first frame.
                if (Time.time >= next)
                {
                    next = Time.time + Random.Range(0.15f, 0.6f);
                    until = Time.time + Random.Range(0.05f, 0.12f);
                }
                // Between flashes the light rests at 0.2. As 0.05 and 0.12 are below 0.15, each
                // flash ends before the next one is scheduled.
                l.intensity = Time.time < until ? Random.Range(1.2f, 2.5f) : 0.2f;
            }
        }

        /// <summary>
        /// Starts from From rather than the light's own intensity and falls linearly to zero over
        /// Life.
        /// </summary>
        private sealed class FadeLight : MonoBehaviour
        {
            public float Life = 0.3f;
            public float From = 4f;
            private float age;
            private Light l;

            private void Awake()
            {
                l = GetComponent<Light>();
            }

            private void Update()
            {
                age += Time.deltaTime;
                if (l)
                {
                    l.intensity = From * Mathf.Clamp01(1f - age / Life);
                }
            }
        }

        /// <summary>
        /// Shows afterburn buildup and burning on a character body through embers, flames and a
        /// light under one root. Update sets their rates from the buff state. The effect ends when
        /// the body dies or after more than a second with no buildup and no burning.
        /// </summary>
        private sealed class EmberFx : MonoBehaviour
        {
            private RoR2.CharacterBody body;
            private ParticleSystem embers;
            private ParticleSystem flames;
            private Light glow;
            private float idle;
            private GameObject root;

            private void Start()
            {
                body = GetComponent<RoR2.CharacterBody>();
                // Effect size is the body radius with a floor of 0.6, or 1 if there is no body.
                float size = Mathf.Max(0.6f, body ? body.radius : 1f);
                // The root follows coreTransform when the body has one, otherwise this object.
                root = Vfx.Root(body ? body.corePosition : transform.position, 0f,
                    body != null && body.coreTransform != null ? body.coreTransform : transform);
                embers = Vfx.Particles(root, "mat_spark", Vfx.fireOrange, 0f, 0, 0.8f, 1.5f, 0.1f, size, true, false, true, false, -0.3f, 0f, false);
                flames = Vfx.Particles(root, "mat_fire_large", Vfx.fireOrange, 0f, 0, 0.7f, 2f, 1.3f * size, size * 0.7f, true, false, true, false, 0f, 0f, false);
                glow = Vfx.Light(root, Vfx.fireOrange, 4f * size, 0f, Vector3.zero);
            }

            private void Update()
            {
                if (!body || !body.healthComponent || !body.healthComponent.alive)
                {
                    Done();
                    return;
                }
                Sheets.BuffRow row = Sheet.Buff("afterburn_buildup");
                // Buildup is the stack count divided by TriggerStacks: 3 of 6 gives 0.5, so embers
                // 30/s, flames 4/s and glow 1. A missing row or a non-positive TriggerStacks gives
                // 0. The value can pass 1 if stacks exceed the trigger.
                float buildup = row != null && row.TriggerStacks > 0f ? Buffs.Count(body, row.Id) / row.TriggerStacks : 0f;
                bool burning = body.HasBuff(RoR2.RoR2Content.Buffs.OnFire);
                ParticleSystem.EmissionModule emberEmission = embers.emission;
                emberEmission.rateOverTime = buildup * 60f;
                ParticleSystem.EmissionModule flameEmission = flames.emission;
                // OnFire overrides buildup, giving 40 flames/s and a glow picked at random from 3
                // to 5 each frame.
                flameEmission.rateOverTime = burning ? 40f : buildup * 8f;
                glow.intensity = burning ? Random.Range(3f, 5f) : buildup * 2f;
                // idle counts only unbroken quiet time, because any buildup or burning resets it
                // to zero.
                if (buildup <= 0f && !burning)
                {
                    idle += Time.deltaTime;
                    if (idle > 1f)
                    {
                        Done();
                        return;
                    }
                }
                else
                {
                    idle = 0f;
                }
            }

            private void Done()
            {
                Vfx.Stop(root, 1.5f);
                Destroy(this);
            }

            /// <summary>
            /// Also stops the root when the component goes away by another route, such as its
            /// object being destroyed.
            /// </summary>
            private void OnDestroy()
            {
                if (root)
                {
                    Vfx.Stop(root, 1.5f);
                }
            }
        }

        /// <summary>
        /// Draws 7 strands, 3 bright cores and 8 claws from a hand point to a tip. They are built
        /// disabled in Awake and first shown in LateUpdate after Set has been called. phase sets
        /// wave size, claw reach and the Sweep emission.
        /// </summary>
        private sealed class BabaTendrils : MonoBehaviour
        {
            private const int Count = 7;
            private const int Claws = 8;
            private const int Pts = 20;
            public Transform Tip;
            public float Radius;
            public ParticleSystem Sweep;
            private LineRenderer[] strands;
            private LineRenderer[] cores;
            private LineRenderer[] claws;
            private float[] seed;
            private Vector3 hand;
            private Vector3 tip;
            private int phase;
            private bool set;
            private float amp = 0.6f;

            private LineRenderer Make(string name, Material m, Color c, float width, int pts, AnimationCurve curve)
            {
                LineRenderer lr = new GameObject(name).AddComponent<LineRenderer>();
                lr.transform.SetParent(transform, false);
                lr.useWorldSpace = true;
                lr.sharedMaterial = m;
                lr.startColor = lr.endColor = c;
                lr.widthMultiplier = width;
                lr.widthCurve = curve;
                lr.positionCount = pts;
                lr.numCapVertices = 3;
                lr.numCornerVertices = 2;
                lr.textureMode = LineTextureMode.Stretch;
                lr.shadowCastingMode = ShadowCastingMode.Off;
                lr.enabled = false;
                return lr;
            }

            private void Awake()
            {
                // 15 seeds. Strands use seeds 0–6, cores reuse 0, 2 and 4 (i * 2), and claws use
                // 7–14.
                seed = new float[Count + Claws];
                for (int i = 0; i < seed.Length; i++)
                {
                    seed[i] = Random.Range(0f, 100f);
                }
                // Strands are thin at both ends and fullest at the middle. Claws taper from full
                // width at the tip to 5%.
                AnimationCurve strandCurve = new AnimationCurve(new Keyframe(0f, 0.35f), new Keyframe(0.5f, 1f), new Keyframe(0.85f, 0.9f), new Keyframe(1f, 0.25f));
                AnimationCurve clawCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.05f));
                Material dark = Vfx.Soft("fx_beam", Vfx.Hex("3A0A6B", 0.95f), null);
                Material bright = Vfx.Soft("fx_beam", Vfx.Hex("5B1499", 0.9f), null);
                strands = new LineRenderer[Count];
                for (int i = 0; i < Count; i++)
                {
                    // Every third strand (0, 3, 6) gets the brighter material.
                    strands[i] = Make("tendril", i % 3 == 0 ? bright : dark, Color.white, Random.Range(0.28f, 0.5f), Pts, strandCurve);
                }
                cores = new LineRenderer[3];
                for (int i = 0; i < cores.Length; i++)
                {
                    cores[i] = Make("core", Vfx.Glow("fx_beam", Vfx.babaHot, null, false), Vfx.babaHot, 0.09f, Pts, strandCurve);
                }
                claws = new LineRenderer[Claws];
                for (int i = 0; i < Claws; i++)
                {
                    claws[i] = Make("claw", i % 2 == 0 ? dark : bright, Color.white, Random.Range(0.25f, 0.4f), 8, clawCurve);
                }
            }

            /// <summary>
            /// Only stores the values. LateUpdate draws with the latest ones, and nothing shows
            /// until this has run once.
            /// </summary>
            public void Set(Vector3 h, Vector3 tp, int ph)
            {
                hand = h;
                tip = tp;
                phase = ph;
                set = true;
            }

            private void LateUpdate()
            {
                if (!set)
                {
                    return;
                }
                if (Tip)
                {
                    Tip.position = tip;
                }
                // Phase 1 gives the largest waves and phase 2 the smallest. amp moves at most 3
                // per second, so going from 0.7 to 1.1 takes about 0.13 s.
                float target = phase == 1 ? 1.1f : phase == 2 ? 0.35f : 0.7f;
                amp = Mathf.MoveTowards(amp, target, Time.deltaTime * 3f);
                float time = Time.time;
                Vector3 span = tip - hand;
                float len = span.magnitude;
                // fwd, side and up form a frame along the hand-to-tip span. fwd falls back to
                // forward under 0.01 length, and side falls back to right when fwd is near
                // vertical.
                Vector3 fwd = len > 0.01f ? span / len : Vector3.forward;
                Vector3 side = Vector3.Cross(fwd, Vector3.up);
                if (side.sqrMagnitude < 0.01f)
                {
                    side = Vector3.right;
                }
                side.Normalize();
                Vector3 up = Vector3.Cross(side, fwd).normalized;
                // Bulge reaches full size once the span is 6 or longer; a span of 3 gives half.
                float spread = Mathf.Min(1f, len / 6f);
                for (int i = 0; i < strands.Length; i++)
                {
                    Strand(strands[i], i, time, fwd, side, up, len, spread, 1f);
                }
                for (int i = 0; i < cores.Length; i++)
                {
                    // Cores share the seeds of strands 0, 2 and 4 with a 0.8 wave scale, so each
                    // one runs close to its matching strand.
                    Strand(cores[i], i * 2, time, fwd, side, up, len, spread, 0.8f);
                }
                float reach = phase == 1 ? 2.8f : phase == 2 ? 1.4f : 1.9f;
                for (int i = 0; i < claws.Length; i++)
                {
                    LineRenderer claw = claws[i];
                    float s = seed[Count + i];
                    claw.enabled = true;
                    // Claws are spread evenly around the fwd axis, 45° apart for 8. They turn at
                    // 1.7 rad/s with a ±0.6 rad wobble, and the 0.35 forward part tilts them ahead
                    // of the tip.
                    float angle = i * Mathf.PI * 2f / claws.Length + time * 1.7f + Mathf.Sin(time * 3f + s) * 0.6f;
                    Vector3 dir = (Mathf.Cos(angle) * side + Mathf.Sin(angle) * up + fwd * 0.35f).normalized;
                    for (int p = 0; p < claw.positionCount; p++)
                    {
                        float t = p / (claw.positionCount - 1f);
                        // The wobble grows with t, so each claw stays fixed where it meets the
                        // tip.
                        Vector3 wobble = (Mathf.Sin(time * 11f + s + t * 5f) * side + Mathf.Cos(time * 9f + s * 1.3f + t * 4f) * up) * t * 0.6f;
                        claw.SetPosition(p, tip + dir * reach * t + wobble);
                    }
                }
                if (Sweep)
                {
                    ParticleSystem.EmissionModule emission = Sweep.emission;
                    // The Sweep particles emit only during phase 2.
                    emission.rateOverTime = phase == 2 ? Vfx.N(160f) : 0f;
                }
            }

            /// <summary>
            /// Spaces points evenly from hand to tip. bulge is zero at both ends, so every line
            /// stays pinned there. A twisting offset of radius 0.1 to 0.6 adds a wave whose speed
            /// (6 to 11) and count (3 to 6) come from the seed.
            /// </summary>
            private void Strand(LineRenderer lr, int i, float time, Vector3 fwd, Vector3 side, Vector3 up, float len, float spread, float scale)
            {
                lr.enabled = true;
                float s = seed[i % seed.Length];
                float freq = 6f + s % 5f;
                float waves = 3f + s % 3f;
                int count = lr.positionCount;
                for (int p = 0; p < count; p++)
                {
                    float t = p / (count - 1f);
                    float bulge = Mathf.Sin(t * Mathf.PI) * spread;
                    float twist = s + t * 4f + time * 2.5f;
                    Vector3 offset = (Mathf.Cos(twist) * side + Mathf.Sin(twist) * up) * (0.35f + 0.25f * Mathf.Sin(s)) * bulge;
                    offset += (Mathf.Sin(time * freq + t * waves * 3f + s) * side + Mathf.Cos(time * freq * 0.8f + t * waves * 2f + s) * up) * amp * bulge * scale;
                    lr.SetPosition(p, hand + fwd * len * t + offset);
                }
            }
        }

        private sealed class BabaTornado : MonoBehaviour
        {
            public RoR2.CharacterBody Body;
            public float Radius;
            private const int Max = 60;
            private const float Height = 7f;
            private GameObject template;
            private bool tried;
            private readonly List<Transform> birds = new List<Transform>();
            private readonly List<Vector3> param = new List<Vector3>();

            private void Update()
            {
                // Without a Body the count defaults to 20 stacks.
                int stacks = Body ? Buffs.Count(Body, "baba_birds") : 20;
                // Birds wanted equals stacks times Quality, with Quality floored at 0.4 and the
                // result capped at 60. For example, 50 stacks at Quality 0.5 gives 25, and Quality
                // 0.2 still counts as 0.4.
                int want = Mathf.Min(Max, Mathf.RoundToInt(Mathf.Min(stacks, Max) * Mathf.Max(0.4f, Vfx.Quality)));
                // Adds birds until there are enough or Make fails. Birds are never removed, and
                // any beyond want are deactivated below.
                while (birds.Count < want && Make())
                {
                }
                float fill = Mathf.Clamp01(stacks / 100f);
                // The top radius grows from 55% to 100% of Radius as stacks go from 0 to 100.
                float outer = Radius * (0.55f + 0.45f * fill);
                float time = Time.time;
                for (int i = 0; i < birds.Count; i++)
                {
                    Transform bird = birds[i];
                    if (bird)
                    {
                        bool on = i < want;
                        if (bird.gameObject.activeSelf != on)
                        {
                            bird.gameObject.SetActive(on);
                        }
                        if (on)
                        {
                            // param packs each bird's values: x is the start angle, y is a 0–1
                            // height fraction, and z is the angular speed in rad/s, whose sign
                            // sets the direction.
                            Vector3 p = param[i];
                            float height = p.y;
                            // The funnel widens from 1.2 at the bottom to outer at the top. The
                            // 0.8 power widens it faster low down.
                            float r = Mathf.Lerp(1.2f, outer, Mathf.Pow(height, 0.8f));
                            float angle = p.x + time * p.z;
                            bird.localPosition = new Vector3(Mathf.Cos(angle) * r, 0.6f + height * Height + Mathf.Sin(time * 3f + i) * 0.3f, Mathf.Sin(angle) * r);
                            // (-sin, cos) is the tangent of the circle, so the bird faces along
                            // its path, flipped for reversed birds and tilted up slightly. The
                            // roll of ±25° gives a flapping sway.
                            Vector3 heading = new Vector3(-Mathf.Sin(angle), 0.15f, Mathf.Cos(angle)) * Mathf.Sign(p.z);
                            bird.localRotation = Quaternion.LookRotation(heading) * Quaternion.Euler(0f, 0f, Mathf.Sin(time * 14f + i) * 25f);
                        }
                    }
                }
            }

            /// <summary>
            /// Builds the pigeon template on first need and keeps it as an inactive child for
            /// cloning. tried limits the build to one attempt, so a failed build makes every later
            /// call return false and ends the while loop in Update.
            /// </summary>
            private bool Make()
            {
                if (!template)
                {
                    if (tried)
                    {
                        return false;
                    }
                    tried = true;
                    PropModels.Built built = PropModels.Build("baba_pigeon");
                    if (built == null)
                    {
                        return false;
                    }
                    template = built.Root;
                    template.SetActive(false);
                    template.transform.SetParent(transform, false);
                }
                GameObject bird = Instantiate(template, transform);
                bird.SetActive(true);
                bird.transform.localScale = Vector3.one * Random.Range(2.1f, 2.8f);
                birds.Add(bird.transform);
                // About 15% of birds circle the other way.
                param.Add(new Vector3(Random.Range(0f, Mathf.PI * 2f), Random.value, Random.Range(2.2f, 4f) * (Random.value < 0.85f ? 1f : -1f)));
                return true;
            }
        }

        private sealed class BabaSpin : MonoBehaviour
        {
            public float DegPerSec;

            private void Update()
            {
                transform.Rotate(0f, DegPerSec * Time.deltaTime, 0f, Space.Self);
            }
        }

        /// <summary>
        /// Rises at 1.2 units per second. Scale holds at 1 until 0.7 s and then shrinks to 0 at 1.3
        /// s.
        /// </summary>
        private sealed class BabaRise : MonoBehaviour
        {
            private float age;

            private void Update()
            {
                age += Time.deltaTime;
                transform.position += Vector3.up * Time.deltaTime * 1.2f;
                float s = Mathf.Clamp01(1f - (age - 0.7f) / 0.6f);
                transform.localScale = Vector3.one * s;
            }
        }

        private sealed class SweepLine : MonoBehaviour
        {
            public Vector3[] Points;
            public LineRenderer Line;
            private float age;
            private float w;

            private void Start()
            {
                if (Line)
                {
                    w = Line.widthMultiplier;
                }
                // The width is captured first so that this first Update already draws the line.
                Update();
            }

            private void Update()
            {
                if (!Line || Points == null)
                {
                    return;
                }
                age += Time.deltaTime;
                // Over the first 0.1 s the line grows from 2 points to all of them, always taking
                // the last points of the array. With 10 points and age 0.05, shown is 5, so points
                // 5–9 are drawn.
                int shown = Mathf.Clamp(Mathf.CeilToInt(Points.Length * Mathf.Clamp01(age / 0.1f)), 2, Points.Length);
                Line.positionCount = shown;
                for (int i = 0; i < shown; i++)
                {
                    Line.SetPosition(i, Points[Points.Length - shown + i]);
                }
                // Full width until 0.08 s, then a linear fade that reaches zero at 0.3 s.
                Line.widthMultiplier = w * Mathf.Clamp01(1f - Mathf.Max(0f, age - 0.08f) / 0.22f);
            }
        }

        private sealed partial class ChainFx : MonoBehaviour
        {
            public Transform From;
            public RoR2.CharacterBody Owner;
            public List<RoR2.CharacterBody> Victims;
            public GameObject Template;
            public float LinkLength;
            public Vector3 LinkAxis;
            public float Throw;
            private float age;
            private const int MaxLinks = 40;
            private const float BigLink = 0.55f;

            /// <summary>
            /// Each victim gets its own link list and world-space line. A Template gives a pink
            /// 0.16 tracer; without one it is a grey 0.2 line with a solid material.
            /// </summary>
            private void Start()
            {
                for (int i = 0; i < Victims.Count; i++)
                {
                    // Counts earlier entries for the same victim: Victims [A, B, A] gives repeat
                    // [0, 0, 1].
                    int seen = 0;
                    for (int j = 0; j < i; j++)
                    {
                        if (Victims[j] == Victims[i])
                        {
                            seen++;
                        }
                    }
                    repeat.Add(seen);
                    links.Add(new List<GameObject>());
                    LineRenderer line = Vfx.Line(transform, Template ? Vfx.billyPink : new Color(0.25f, 0.24f, 0.24f), Template ? 0.16f : 0.2f, Vector3.zero, Vector3.zero, "mat_tracer");
                    if (!Template)
                    {
                        line.sharedMaterial = Vfx.Solid(new Color(0.22f, 0.21f, 0.2f, 1f));
                    }
                    line.useWorldSpace = true;
                    lines.Add(line);
                }
            }
        }
    }
}
