using System;
using System.Collections.Generic;
using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace DeadlockOfRain
{
    /// <summary>
    /// The visual effects the mod draws: goo blobs, drips, bubbles, tethers, lightning, rings and pulses.
    /// </summary>
    public static partial class Vfx
    {
        /// <summary>Lightning that comes down at random spots around it every so often.</summary>
        private sealed partial class StormBolts : MonoBehaviour
        {
            /// <summary>Picks a spot in the radius, finds the ground under it and strikes down to it.</summary>
            private void Update()
            {
                if (Time.time < next) return;
                // A strike every 0.15 to 0.45 s, 0.3 on average.
                next = Time.time + UnityEngine.Random.Range(0.15f, 0.45f);
                Vector2 off = UnityEngine.Random.insideUnitCircle * Radius;
                Vector3 top = transform.position + new Vector3(off.x, Height, off.y);
                // Used if nothing is hit: level with the object, straight under the start.
                Vector3 bottom = top + Vector3.down * Height;
                // The ray starts Height above and reaches 2 × Height, so it finds ground up to
                // Height below the object. Triggers are skipped.
                if (Physics.Raycast(top, Vector3.down, out RaycastHit hit, Height * 2f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    bottom = hit.point;
                }
                StrikeDown(top, bottom, false);
            }
        }

        /// <summary>
        /// Bolts thrown out along the ground in a ring, twice a beat in time with the heartbeat, with
        /// small ones in between.
        /// </summary>
        private sealed class AuraStrikes : MonoBehaviour
        {
            /// <summary>How far out they reach, before the parent's scale.</summary>
            public float BaseRadius = 9f;

            private float age;
            private float nextSmall;
            /// <summary>
            /// Starts below zero so the first strong beat, count 0, still fires.
            /// </summary>
            private int beats = -1;

            private void Update()
            {
                age += Time.deltaTime;
                // Follows only the parent's x scale.
                float radius = BaseRadius * (transform.parent ? transform.parent.lossyScale.x : 1f);
                // 1.15 down then 0.12 back up, 1.03 below the object in all.
                Vector3 ground = transform.position - Vector3.up * 1.15f + Vector3.up * 0.12f;
                Vector3 from = ground;

                // Two beats every 1.1 seconds, the strong one and the weak one.
                int beat = Mathf.FloorToInt(age / 1.1f) * 2 + (age % 1.1f >= 0.32f ? 1 : 0);
                // Inside the first 0.1 s of each 1.1 s cycle the count is held back one. This puts
                // the strong beat at phase 0.1 and the weak one at 0.32, the same peaks Heartbeat
                // uses. Starting from -1, age 0.1 gives 0, age 0.32 gives 1 and age 1.2 gives 2.
                // Even counts are strong.
                if (age % 1.1f < 0.1f) beat--;
                // Only the newest beat fires. If a long frame skips one, it is dropped rather than
                // played late.
                if (beat > beats)
                {
                    beats = beat;
                    bool strong = beat % 2 == 0;
                    int count = strong ? 16 : 9;
                    float start = UnityEngine.Random.value * Mathf.PI * 2f;
                    for (int i = 0; i < count; i++)
                    {
                        // Evenly spread from a random start, each jittered by up to 0.25 rad.
                        float angle = start + (float)i / count * Mathf.PI * 2f + UnityEngine.Random.Range(-0.25f, 0.25f);
                        // Reaches 75% to 105% of the radius.
                        Vector3 end = ground + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius * UnityEngine.Random.Range(0.75f, 1.05f);
                        Bolt(from, end, victorBolt, strong ? 0.16f : 0.11f, 0.3f, 28, 0.35f, true, true);
                        if (strong)
                        {
                            Bolt(from, end, victorArc, 0.06f, 0.22f, 24, 0.45f, true, true);
                        }
                        if (UnityEngine.Random.value < 0.5f)
                        {
                            // A fork off part way along.
                            Vector3 fork = Vector3.Lerp(from, end, UnityEngine.Random.Range(0.4f, 0.7f));
                            // Sideways in the ground plane, up to 0.3 × radius either way.
                            Vector3 side = Vector3.Cross(Vector3.up, end - from).normalized * radius * UnityEngine.Random.Range(-0.3f, 0.3f);
                            Bolt(fork, fork + side + (end - from) * 0.25f, victorBolt, 0.07f, 0.2f, 12, 0.25f, true, true);
                        }
                    }
                    Ring(ground, victorBolt, 0.8f, radius, 0.35f, strong ? 0.45f : 0.25f, false);
                    Flash(from + Vector3.up, victorBolt, radius * 1.2f, 0.18f, strong ? 7f : 4f);
                }

                // Independent of the beat. nextSmall starts at zero, so one fires on the first
                // frame.
                if (Time.time >= nextSmall)
                {
                    nextSmall = Time.time + UnityEngine.Random.Range(0.08f, 0.18f);
                    float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                    Vector3 end = ground + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius * UnityEngine.Random.Range(0.4f, 1f);
                    Bolt(from, end, victorBolt, 0.09f, 0.15f, 20, 0.3f, true, true);
                }
            }
        }

        /// <summary>Swells with a double beat, once every 1.1 seconds.</summary>
        private sealed class Heartbeat : MonoBehaviour
        {
            private Vector3 size;
            private float age;

            /// <summary>Its own size, to beat about.</summary>
            private void Start() => size = transform.localScale;

            private void Update()
            {
                age += Time.deltaTime;
                float phase = age % 1.1f;
                // Two Gaussian bumps, at 0.1 s and 0.32 s into each 1.1 s cycle, the second at 0.6
                // of the height. They line up with the strong and weak beats of AuraStrikes. At
                // 0.055 s off a peak a bump is down to about 0.37 of its height.
                float beat = Mathf.Exp(-Mathf.Pow((phase - 0.1f) * 18f, 2f)) + 0.6f * Mathf.Exp(-Mathf.Pow((phase - 0.32f) * 18f, 2f));
                transform.localScale = size * (1f + 0.05f * beat);
            }
        }

        /// <summary>Goo dripping off a body for as long as it carries the gooed buff, more with more stacks.</summary>
        private sealed class GooedFx : MonoBehaviour
        {
            private CharacterBody body;
            private GameObject root;
            private ParticleSystem drips;
            private float idle;
            private string buff;

            private void Start()
            {
                body = GetComponent<CharacterBody>();
                // The buff is found by its vfx tag. With no match, or no body, the component
                // removes itself before making anything.
                foreach (BuffRow row in BuffRow.All)
                {
                    if (row.Vfx == "viscous_gooed")
                    {
                        buff = row.Id;
                        break;
                    }
                }
                if (!body || buff == null)
                {
                    Destroy(this);
                    return;
                }
                float radius = Mathf.Max(0.5f, body.radius);
                root = Root(body.corePosition, 0f, body.coreTransform ? body.coreTransform : transform);
                // Created with no emission; Update sets the rate from the stack count.
                drips = Drops(root, gooSheen, 0f, 0, 0.7f, 0.2f, 0.12f, radius * 0.5f, false, 1.6f);
            }

            /// <summary>Drips by the stack, and goes once the body is dead or the buff has been gone a moment.</summary>
            private void Update()
            {
                // A dead or missing body ends it at once, without the grace period below.
                if (!body || !body.healthComponent || !body.healthComponent.alive)
                {
                    Done();
                    return;
                }
                int stacks = Buffs.Count(body, buff);
                ParticleSystem.EmissionModule emission = drips.emission;
                // The emission module is a struct that writes through to the system. 3 drips a
                // second per stack, so 2 stacks give 6.
                emission.rateOverTime = stacks * 3f;
                // The buff must stay off for 0.5 s before this ends, so a quick reapply doesn't
                // cut the drips.
                if (stacks <= 0)
                {
                    idle += Time.deltaTime;
                    if (idle > 0.5f)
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

            /// <summary>
            /// Removes only this component; the object it sits on stays.
            /// </summary>
            private void Done() => Destroy(this);

            /// <summary>Lets the drips run out rather than cutting them off.</summary>
            private void OnDestroy()
            {
                if (root) Stop(root, 1.5f);
            }
        }

        /// <summary>
        /// Cel-shades its own copy of a mesh through vertex colours every frame, with a slow ooze over the
        /// surface and a gentle pulse, lit from above and to the left of the camera.
        /// </summary>
        private sealed class CelGoo : MonoBehaviour
        {
            /// <summary>The mesh it copies.</summary>
            public Mesh Source;

            public bool Shell;
            public bool Flat;
            public bool Gel;
            public bool Glass;
            public bool Bright;

            /// <summary>How far the surface ripples.</summary>
            public float Ooze = 0.05f;

            /// <summary>How much it swells and shrinks.</summary>
            public float Pulse = 0.04f;

            private const float Threshold = 0.86f;
            private const float RimBand = 0.7f;
            private const float Glint = 0.985f;
            private const float ShellAlpha = 0.16f;

            private Mesh mesh;
            private Vector3[] v0;
            private Vector3[] n0;
            private Vector3[] verts;
            private Color32[] cols;
            private float seed;
            private float maxR = 1f;
            private float maxH = 1f;

            private void Start()
            {
                seed = UnityEngine.Random.value * 20f;
                if (!Source)
                {
                    enabled = false;
                    return;
                }
                // A private copy, so the shared source mesh is never changed. It is destroyed in
                // OnDestroy, since a runtime mesh isn't freed with its object.
                mesh = Instantiate(Source);
                mesh.MarkDynamic();
                // Rest positions and normals come from the source, so each frame starts from the
                // same shape and the ooze never builds up.
                v0 = Source.vertices;
                n0 = Source.normals;
                // Normals that are missing, or not one per vertex, would break the lookup by index
                // in LateUpdate, so they are rebuilt on the copy.
                if (n0 == null || n0.Length != v0.Length)
                {
                    mesh.RecalculateNormals();
                    n0 = mesh.normals;
                }
                verts = new Vector3[v0.Length];
                cols = new Color32[v0.Length];
                // The floor keeps the puddle's r and ripple from dividing by zero when every
                // vertex lies on the axis.
                maxR = 0.001f;
                foreach (Vector3 v in v0)
                {
                    maxR = Mathf.Max(maxR, new Vector2(v.x, v.z).magnitude);
                }
                // Height in world units, read once. Scale changes after Start don't reach the gel
                // depth.
                maxH = Mathf.Max(0.01f, Source.bounds.size.y * Mathf.Abs(transform.lossyScale.y));
                gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                // Run once now so the first drawn frame already has its shape and colours.
                LateUpdate();
            }

            private void LateUpdate()
            {
                if (mesh == null) return;
                Camera main = Camera.main;
                Transform cam = main ? main.transform : null;
                Vector3? studio = StudioView;
                // The eye comes from the studio view first, then the main camera, then a point 10
                // units back along world z.
                Vector3 eye = studio.HasValue ? studio.Value : cam ? cam.position : transform.position + Vector3.back * 10f;
                // With no camera at all, forward and right are zero and the light points straight
                // up.
                Vector3 forward = StudioView.HasValue ? (transform.position - eye).normalized : cam ? cam.forward : Vector3.zero;
                Vector3 right = StudioView.HasValue ? Vector3.Cross(Vector3.up, forward).normalized : cam ? cam.right : Vector3.zero;
                // Mostly from above, tipped toward the camera's left and back toward the camera.
                Vector3 light = (-right * 0.35f - forward * 0.25f + Vector3.up).normalized;
                float time = Time.time;
                Transform tr = transform;
                // 1.2π radians a second, one swell every 1.67 s. The seed keeps copies out of
                // step.
                float pulse = 1f + Pulse * Mathf.Sin(time * 1.2f * Mathf.PI * 2f * 0.5f + seed);
                Vector3 ls = tr.lossyScale;
                // Mean absolute scale, floored so the divisions below never hit zero.
                float scale = Mathf.Max(0.001f, (Mathf.Abs(ls.x) + Mathf.Abs(ls.y) + Mathf.Abs(ls.z)) / 3f);

                for (int i = 0; i < v0.Length; i++)
                {
                    Vector3 v = v0[i];
                    Vector3 n = n0[i];
                    // Three sines sum to between -3 and 3, and the division by 3 brings that back
                    // to -1..1. Multiplying the spatial frequency by scale and dividing the offset
                    // by it keeps ripple size and depth about the same in world units at any
                    // scale.
                    float wave = Mathf.Sin(v.x * 2.5f * scale + time * 0.8f * 3f + seed)
                        + Mathf.Sin(v.y * 2.1f * scale - time * 0.8f * 2.2f)
                        + Mathf.Sin(v.z * 2.9f * scale + time * 0.8f * 2.6f + seed * 0.5f);
                    verts[i] = v * pulse + n * (wave * Ooze / 3f / scale);

                    Vector3 normal = tr.TransformDirection(n).normalized;
                    Vector3 world = tr.TransformPoint(verts[i]);
                    Vector3 toEye = (eye - world).normalized;
                    float facing = Vector3.Dot(normal, toEye);
                    // Maps the light's cosine from -1..1 to 0..1. The 0.86 threshold is a cosine
                    // of 0.72, about 44 degrees off the light.
                    float lit = Vector3.Dot(normal, light) * 0.5f + 0.5f;
                    // 1 at the silhouette and 0 face on. The 0.7 rim band covers where |facing| is
                    // under 0.3.
                    float rim = 1f - Mathf.Abs(facing);
                    Color c;

                    if (Flat)
                    {
                        // A puddle: a dark edge, a lighter middle, and patches of sheen drifting over it.
                        float r = new Vector2(v.x, v.z).magnitude / maxR;
                        // A product of two sines passes the 0.86 threshold only where both are
                        // near their peaks, so the sheen stays in small drifting patches.
                        float ripple = Mathf.Sin(v.x / maxR * 7f + time * 0.6f + seed) * Mathf.Sin(v.z / maxR * 6f - time * 0.5f);
                        // The edge test comes first, so the outer 8% is always dark whatever the
                        // ripple does.
                        c = r > 0.92f ? sheenDeep : ripple > Threshold ? sheenDeep : r < 0.35f ? Color.Lerp(gooDeep, gooBase, 0.5f) : gooBase;
                        // Faces whose world normal points less than 0.3 upward are fully clear,
                        // leaving only the top of the puddle.
                        cols[i] = new Color(c.r, c.g, c.b, normal.y < 0.3f ? 0f : 0.95f);
                        continue;
                    }

                    c = lit > Threshold ? (Bright ? gooSheen : sheenDeep)
                        : normal.y < -0.35f ? (Bright ? gooBase : gooDeep)
                        : (Bright ? sheenDeep : gooBase);
                    // A half-vector highlight, only on faces toward the eye. 0.985 means within
                    // about 10 degrees. It wins over the rim tint.
                    if (Vector3.Dot(normal, (light + toEye).normalized) > Glint && facing > 0f)
                    {
                        c = Color.Lerp(gooRim, Color.white, 0.5f);
                    }
                    else if (rim > RimBand && facing > 0f)
                    {
                        c = Color.Lerp(c, gooRim, 0.55f);
                    }

                    float alpha;
                    if (Gel)
                    {
                        // Darker and more solid toward the bottom.
                        float depth = Mathf.Clamp01(0.5f - (world.y - tr.position.y) / Mathf.Max(0.5f, maxH) * 0.5f);
                        // Highlights and rim keep their colour. Only the plain body takes the
                        // depth shade.
                        if (lit <= Threshold && rim <= RimBand)
                        {
                            c = Color.Lerp(gooBase, gooDeep, depth * 0.6f);
                        }
                        // Back faces stay faintly visible, 0.3 to 0.5 by depth. Front faces
                        // thicken toward the rim.
                        alpha = facing < 0f ? 0.3f + 0.2f * depth : Mathf.Lerp(0.5f + 0.2f * depth, 0.95f, Mathf.Pow(rim, 1.6f)) + (lit > Threshold ? 0.1f : 0f);
                    }
                    else if (Glass)
                    {
                        c = Color.Lerp(Color.white, gooRim, 0.4f);
                        alpha = facing < 0f ? 0f : Mathf.Lerp(0.04f, 0.5f, Mathf.Pow(rim, 2.2f)) + (Vector3.Dot(normal, (light + toEye).normalized) > Glint ? 0.5f : 0f);
                    }
                    else if (Shell)
                    {
                        // Almost clear face on at 0.16, nearly solid at the rim.
                        alpha = facing < 0f ? 0.08f : Mathf.Lerp(ShellAlpha, 0.95f, Mathf.Pow(rim, 1.6f)) + (lit > Threshold ? 0.12f : 0f);
                    }
                    else
                    {
                        // The cut sits just below zero so vertices on the silhouette keep full
                        // alpha.
                        alpha = facing < -0.02f ? 0f : 1f;
                    }
                    // The highlight bonuses can push alpha past 1, for example 0.95 plus 0.12 on a
                    // shell.
                    cols[i] = new Color(c.r, c.g, c.b, Mathf.Clamp01(alpha));
                }

                mesh.vertices = verts;
                mesh.colors32 = cols;
                // Pulse and ooze move vertices past the source's bounds. Without this the mesh
                // could be culled while still on screen. Normals are not recalculated; lighting
                // uses the rest normals.
                mesh.RecalculateBounds();
            }

            private void OnDestroy()
            {
                if (mesh) Destroy(mesh);
            }
        }

        /// <summary>A disc of goo draped over the ground beneath it, laid again whenever it has moved.</summary>
        private sealed class FloorDisc : MonoBehaviour
        {
            /// <summary>How wide the disc is.</summary>
            public float Radius = 5f;

            private Mesh mesh;
            private MeshFilter mf;
            /// <summary>
            /// Starts far away so the first LateUpdate always lays a disc.
            /// </summary>
            private Vector3 laid = new Vector3(float.MaxValue, 0f, 0f);

            private void Start()
            {
                var go = new GameObject("floorDisc");
                go.transform.SetParent(transform, false);
                mf = go.AddComponent<MeshFilter>();
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = CelMat();
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }

            /// <summary>Re-drapes the disc once it has moved more than a little, see-through in the middle with a solid rim.</summary>
            private void LateUpdate()
            {
                // 0.09 is 0.3 squared, so it re-lays only after moving more than 0.3 units.
                if (!mf || (transform.position - laid).sqrMagnitude < 0.09f) return;
                laid = transform.position;
                // The old mesh is destroyed before being replaced, so each re-lay doesn't leave
                // one behind.
                if (mesh) Destroy(mesh);
                mesh = DrapeMesh(laid, Radius, 8, 48);
                Vector3[] vertices = mesh.vertices;
                Vector3[] normals = mesh.normals;
                var colors = new Color32[vertices.Length];
                for (int i = 0; i < vertices.Length; i++)
                {
                    // r is 0 at the mesh origin and 1 at Radius. The floor keeps a tiny radius
                    // from dividing by zero.
                    float r = new Vector2(vertices[i].x, vertices[i].z).magnitude / Mathf.Max(0.1f, Radius);
                    // The underside is clear, the outer 7% is a near-solid rim and the inside is
                    // see-through. At r = 0.5, alpha is 0.32 and the colour is 30% of the way
                    // toward the rim.
                    colors[i] = normals[i].y < 0f ? WithAlpha(gooRim, 0f)
                        : r > 0.93f ? WithAlpha(gooRim, 0.95f)
                        : WithAlpha(Color.Lerp(gooBase, gooRim, r * 0.6f), 0.22f + 0.2f * r);
                }
                mesh.colors32 = colors;
                mf.sharedMesh = mesh;
            }

            private void OnDestroy()
            {
                if (mesh) Destroy(mesh);
            }
        }

        /// <summary>Destroys a mesh along with the object that carries it.</summary>
        private sealed class DestroyMesh : MonoBehaviour
        {
            public Mesh Mesh;

            private void OnDestroy()
            {
                // A mesh made at runtime outlives the object that shows it unless it is destroyed
                // by hand.
                if (Mesh) Destroy(Mesh);
            }
        }

        /// <summary>A wobble.</summary>
        private sealed class Wobble : MonoBehaviour
        {
            public Vector3 Base = Vector3.one;

            private float seed;

            /// <summary>A random phase, so copies don't move together.</summary>
            private void Awake() => seed = UnityEngine.Random.value * 10f;

            /// <summary>Jiggles about its starting shape, never drifts.</summary>
            private void Update()
            {
                // 9 rad/s, about 1.4 Hz. The 1.3 and 0.7 multipliers keep the axes out of step, so
                // the shape never simply grows and shrinks.
                float phase = Time.time * 9f + seed;
                // Scaled from Base, never from the current scale, so errors can't accumulate.
                transform.localScale = new Vector3(
                    Base.x * (1f + 0.08f * Mathf.Sin(phase)),
                    Base.y * (1f + 0.08f * Mathf.Sin((phase * 1.3f) + 1f)),
                    Base.z * (1f + 0.06f * Mathf.Sin((phase * 0.7f) + 2f)));
            }
        }

        /// <summary>
        /// A blob with a hint of a pulse about its own shape, kicked at random intervals, which is what keeps
        /// it from looking like every other copy of it on screen.
        /// </summary>
        private sealed class Jiggle : MonoBehaviour
        {
            private Vector3 base_;
            private float kick;
            private float nextKick;

            /// <summary>The shape it has, as far as the bounce is concerned.</summary>
            private void Start() => base_ = transform.localScale;

            /// <summary>Every now and then it gets a kick, then settles back down.</summary>
            private void Update()
            {
                // nextKick starts at zero, so the first frame kicks.
                if (Time.time >= nextKick)
                {
                    nextKick = Time.time + UnityEngine.Random.Range(0.4f, 0.9f);
                    kick = 0.06f;
                }
                // Decays 0.1 per second toward a floor of 0.015, so a full settle takes 0.45 s.
                // With kicks 0.4 to 0.9 s apart, it often hasn't settled before the next.
                kick = Mathf.MoveTowards(kick, 0.015f, Time.deltaTime * 0.1f);
                float p = Time.time * 12f;
                // Y moves against x, so it squashes as it widens rather than just swelling.
                transform.localScale = new Vector3(
                    base_.x * (1f + kick * Mathf.Sin(p)),
                    base_.y * (1f - kick * Mathf.Sin(p)),
                    base_.z * (1f + kick * Mathf.Sin(p + 1.5f)));
            }
        }

        /// <summary>
        /// Rises out of the ground, then sinks back into it, which is what lets the goo go when it's done
        /// rather than pop.
        /// </summary>
        private sealed class Riser : MonoBehaviour
        {
            /// <summary>How far out of the ground it comes and then back into it.</summary>
            public float Size = 2f;

            private float age;
            private Vector3 scale;

            /// <summary>Hides it underground before the first frame is drawn.</summary>
            private void Start()
            {
                scale = transform.localScale;
                // Local position is overwritten here and every frame, so the parent decides where
                // it stands. A Size of 2 starts it 3.2 below.
                transform.localPosition = (Vector3.down * Size) * 1.6f;
            }

            /// <summary>Up out of the ground, a beat where it's found, then down and back in.</summary>
            private void Update()
            {
                age += Time.deltaTime;
                float height;
                // It rises to 0.18 × Size above in 0.12 s, is back at 0 by 0.25 s and holds until
                // 0.7 s, then goes down over 0.75 s. Lerp clamps, so after 1.45 s it stays sunk;
                // nothing here destroys it.
                if (age < 0.12f) height = Mathf.Lerp(-Size * 1.6f, Size * 0.18f, age / 0.12f);
                else if (age < 0.25f) height = Mathf.Lerp(Size * 0.18f, 0f, (age - 0.12f) / 0.13f);
                else if (age < 0.7f) height = 0f;
                else height = Mathf.Lerp(0f, -Size * 1.8f, (age - 0.7f) / 0.75f);
                transform.localPosition = Vector3.up * height;
                // Stretched tall as it leaves the ground, a little squashed as it settles, then its own shape.
                float squash = age < 0.12f ? 1.2f : age < 0.25f ? 1f - 0.1f * Mathf.Sin((age - 0.12f) / 0.13f * Mathf.PI) : 1f;
                // Y is scaled by squash and the other two axes by its inverse, so the volume stays
                // about the same.
                transform.localScale = new Vector3(scale.x / squash, scale.y * squash, scale.z / squash);
            }
        }

        /// <summary>A stain shrinks to nothing and is gone, rather than disappearing.</summary>
        private sealed class StainFade : MonoBehaviour
        {
            /// <summary>How long it lasts.</summary>
            public float Life = 2f;

            private float age;
            private Vector3 scale;

            /// <summary>Its own size, to shrink from.</summary>
            private void Start() => scale = transform.localScale;

            /// <summary>Shrinks away over the last 0.6 seconds of it.</summary>
            private void Update()
            {
                age += Time.deltaTime;
                // Full size until 0.6 s before the end, then linear down to zero. With Life under
                // 0.6 it starts already shrunk: a Life of 0.3 starts at half size.
                float k = Mathf.Clamp01((Life - age) / 0.6f);
                transform.localScale = scale * k;
                // Takes the whole object, not only this component.
                if (age >= Life) Destroy(gameObject);
            }
        }

        /// <summary>Shrinks a target away sideways after a delay.</summary>
        private sealed class Sink : MonoBehaviour
        {
            /// <summary>What gets shrunk.</summary>
            public Transform Target;

            /// <summary>How long before it starts.</summary>
            public float After = 5f;

            /// <summary>How long the shrink takes.</summary>
            public float Over = 1f;

            private float age;
            private Vector3 scale;

            /// <summary>The target's size, to shrink from.</summary>
            private void Start()
            {
                if (Target) scale = Target.localScale;
            }

            /// <summary>The scale comes off the target until it has gone, and the bubbles with it.</summary>
            private void Update()
            {
                age += Time.deltaTime;
                if (!Target || age < After) return;
                // The floor on the duration keeps a zero Over from dividing by zero. Height is
                // left alone; only x and z shrink.
                float k = Mathf.Clamp01(1f - ((age - After) / Mathf.Max(0.05f, Over)));
                // Sideways into it, like a drain does, it isn't going straight down.
                Target.localScale = new Vector3(scale.x * k, scale.y, scale.z * k);
                // Once at zero it stays there, and the Bubblers on this same object are switched
                // off every frame after.
                if (k <= 0f)
                {
                    // And stop bubbling from somewhere that isn't there any more.
                    foreach (Bubbler bubbler in GetComponents<Bubbler>()) bubbler.enabled = false;
                }
            }
        }

        /// <summary>The disc opens up, then shrinks away.</summary>
        private sealed class Bloom : MonoBehaviour
        {
            /// <summary>How wide it opens.</summary>
            public float To = 4f;

            /// <summary>How long it takes.</summary>
            public float Life = 0.45f;

            private float age;

            private void Update()
            {
                age += Time.deltaTime;
                float t = age / Life;
                // A quarter sine eases it open to full width at 70% of Life, then a straight line
                // closes it. With a Life of 0.45 it is full at 0.315 s and gone at 0.45 s. Lerp
                // clamps, so it stays at zero afterwards; nothing here destroys it.
                float k = t < 0.7f ? Mathf.Sin((t / 0.7f) * Mathf.PI * 0.5f) : Mathf.Lerp(1f, 0f, (t - 0.7f) / 0.3f);
                transform.localScale = new Vector3(1f, 0.6f, 1f) * (To * Mathf.Max(0f, k));
            }
        }

        /// <summary>A lump thrown off that arcs under gravity, shrinks and goes.</summary>
        private sealed class Glob : MonoBehaviour
        {
            /// <summary>Direction and speed it left at, which is what makes it arc.</summary>
            public Vector3 Velocity;

            private float age;
            private float life;

            /// <summary>Lasts a little more or less than the next one, so they don't all go at once.</summary>
            private void Start() => life = UnityEngine.Random.Range(0.6f, 1.1f);

            /// <summary>Gravity, the shrink, and it stretches to show which way it's going.</summary>
            private void Update()
            {
                float dt = Time.deltaTime;
                age += dt;
                // 0.6 of gravity, so globs stay in the air longer than a plain fall.
                Velocity += Physics.gravity * 0.6f * dt;
                transform.position += Velocity * dt;
                float k = Mathf.Clamp01(1f - (age / life));
                // Stretch grows with speed and caps at 2.2 long at 20 units a second.
                float stretch = 1f + Mathf.Min(1.2f, Velocity.magnitude * 0.06f);
                // Long ways with it, with the speed, and gone by the end.
                transform.rotation = Quaternion.FromToRotation(Vector3.up, Velocity.sqrMagnitude > 0.01f ? Velocity.normalized : Vector3.up);
                // Local y is the long axis. The rotation above points it along the velocity, or
                // straight up when it is nearly still.
                transform.localScale = new Vector3(k, k * stretch, k);
                if (age >= life) Destroy(gameObject);
            }
        }

        /// <summary>Drops of goo form above it every so often, here and there, and fall.</summary>
        private sealed class Dripper : MonoBehaviour
        {
            /// <summary>How far out from it they form.</summary>
            public float Radius = 0.5f;

            /// <summary>How often, in an average way.</summary>
            public float Rate = 3f;

            /// <summary>How high above it they form.</summary>
            public float Height;

            private float next;

            private void Update()
            {
                if (Time.time < next) return;
                // 0.5 to 1.5 divided by Rate averages 1/Rate seconds. The floor of 0.1 caps the
                // gap at 15 s.
                next = Time.time + (UnityEngine.Random.Range(0.5f, 1.5f) / Mathf.Max(0.1f, Rate));
                Vector2 off = UnityEngine.Random.insideUnitCircle * Radius;
                Vector3 from = transform.position + new Vector3(off.x, Height, off.y);
                // Not parented, so drops stay where they formed when the dripper moves.
                var blob = new GameObject("drip") { transform = { position = from } };
                // Drops grow with the radius only above 1.67, where Radius × 0.6 passes 1.
                GooBall(blob.transform, UnityEngine.Random.Range(0.12f, 0.22f) * Mathf.Max(1f, Radius * 0.6f), false, 0.06f);
                // A blob that hangs, lets go and falls.
                blob.AddComponent<Drip>();
            }
        }

        /// <summary>One drop on its way down: hangs a moment, falls, and shrinks away as it goes.</summary>
        private sealed class Drip : MonoBehaviour
        {
            private float age;
            private float hang;
            private Vector3 velocity;
            private Vector3 start;

            /// <summary>How long it hangs before it lets go.</summary>
            private void Start()
            {
                hang = UnityEngine.Random.Range(0.25f, 0.5f);
                start = transform.position;
            }

            /// <summary>Hangs a moment, then falls and shrinks away.</summary>
            private void Update()
            {
                float dt = Time.deltaTime;
                age += dt;
                if (age < hang)
                {
                    // The blob stretches down as it hangs.
                    float p = age / hang;
                    // Over the hang it goes from 0.6 all round to 1 wide and 2.2 tall, and drops
                    // 0.15 below where it formed.
                    transform.localScale = new Vector3(0.6f + 0.4f * p, 0.6f + 1.6f * p, 0.6f + 0.4f * p);
                    transform.position = start + Vector3.down * 0.15f * p;
                    return;
                }
                // Velocity starts at zero, so it falls from rest once it lets go.
                velocity += Physics.gravity * 0.7f * dt;
                // Falls a little slower than gravity.
                transform.position += velocity * dt;
                // Shrinks to nothing over the 0.6 s after release, then is destroyed.
                float k = Mathf.Clamp01(1f - ((age - hang) / 0.6f));
                transform.localScale = new Vector3(k, k * 1.8f, k);
                if (k <= 0f) Destroy(gameObject);
            }
        }

        /// <summary>Bubbles come up at random places around it every so often.</summary>
        private sealed class Bubbler : MonoBehaviour
        {
            /// <summary>How far out they come up.</summary>
            public float Radius = 2f;

            /// <summary>How often, in an average way.</summary>
            public float Rate = 4f;

            private float next;

            /// <summary>Spawns a bubble at a random spot within the radius.</summary>
            private void Update()
            {
                if (Time.time < next) return;
                // Averages 1/Rate seconds between bubbles, at most 15 s apart.
                next = Time.time + (UnityEngine.Random.Range(0.5f, 1.5f) / Mathf.Max(0.1f, Rate));
                Vector2 off = UnityEngine.Random.insideUnitCircle * Radius;
                // Unparented, so bubbles stay put in the world.
                var bubble = new GameObject("bubble") { transform = { position = transform.position + new Vector3(off.x, 0.05f, off.y) } };
                GooBall(bubble.transform, UnityEngine.Random.Range(0.3f, 0.7f), false, 0.05f);
                bubble.AddComponent<Bubble>();
            }
        }

        /// <summary>A bubble that swells up, then bursts into a few drops.</summary>
        private sealed class Bubble : MonoBehaviour
        {
            private float age;
            private float life;

            /// <summary>A life a little different each, so not every one lasts the same time.</summary>
            private void Start()
            {
                life = UnityEngine.Random.Range(0.5f, 0.9f);
                transform.localScale = Vector3.one * 0.1f;
            }

            /// <summary>Swells, then bursts.</summary>
            private void Update()
            {
                age += Time.deltaTime;
                float p = Mathf.Clamp01(age / life);
                // Flattened while it swells.
                transform.localScale = new Vector3(1f, 0.55f, 1f) * Mathf.Lerp(0.1f, 1f, p);
                if (age < life) return;
                // Bursts into a few drops.
                DropBurst(transform.position + Vector3.up * 0.2f, gooBase, 4, 0.4f, 2f, 0.1f, 0.1f, 1.6f);
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// A set of strands strung from one point to each of its targets at once. Each one sags in the
        /// middle and has a bulge moving along it, a part that swells up while the rest stays thin, which
        /// is what makes it read as being under pressure rather than as held there.
        /// </summary>
        private sealed class TetherSet : MonoBehaviour
        {
            private readonly List<LineRenderer> lines = new List<LineRenderer>();
            private readonly List<Vector3> to = new List<Vector3>();
            private Vector3 from;
            private const int Points = 12;

            /// <summary>Where they come from and where they go, several if there are several of them.</summary>
            public void Set(Vector3 a, List<Vector3> b)
            {
                // The targets are copied, so the caller can reuse or clear its list.
                from = a;
                to.Clear();
                to.AddRange(b);
            }

            /// <summary>Makes one strand.</summary>
            private LineRenderer Make()
            {
                var go = new GameObject("tether");
                go.transform.SetParent(transform, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.sharedMaterial = Solid(Color.white);
                lr.startColor = lr.endColor = gooBase;
                // Points run from the target at index 0 to the source at the last. Gradient
                // position 0 and width key 0 are therefore the target's end.
                lr.positionCount = Points;
                // Thin, with rounded caps.
                lr.widthMultiplier = 0.16f;
                lr.numCapVertices = 3;
                // Dark at the target's end and lighter toward the source, fully opaque throughout.
                var grad = new Gradient();
                grad.SetKeys(
                    new[] { new GradientColorKey(gooDeep, 0f), new GradientColorKey(gooBase, 0.3f), new GradientColorKey(gooSheen, 0.85f), new GradientColorKey(gooBase, 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
                // Setting the gradient replaces the start and end colours set above.
                lr.colorGradient = grad;
                lines.Add(lr);
                return lr;
            }

            /// <summary>Re-points all of them every frame, and swells a point along each one.</summary>
            private void LateUpdate()
            {
                while (lines.Count < to.Count) Make();
                for (int i = 0; i < lines.Count; i++)
                {
                    LineRenderer lr = lines[i];
                    // Strands beyond the current count are only hidden and kept for reuse.
                    lr.enabled = i < to.Count;
                    if (!lr.enabled) continue;

                    Vector3 far = to[i];
                    // Longer ones sag more, up to a limit.
                    float sag = Mathf.Min(2f, Vector3.Distance(from, far) * 0.12f);
                    for (int p = 0; p < Points; p++)
                    {
                        float t = p / (float)(Points - 1);
                        // 4t(1 - t) is 1 at the middle and 0 at both ends, so the middle hangs sag
                        // below the straight line. Ends 10 units apart sag 1.2; the cap of 2 is
                        // reached at about 16.7.
                        lr.SetPosition(p, Vector3.Lerp(far, from, t) + Vector3.down * sag * 4f * t * (1f - t));
                    }

                    // A bulge travels along it, each strand a little out of step with the last.
                    float at = Mathf.Lerp(0.12f, 0.88f, Mathf.Repeat((Time.time * 1.6f) + i * 0.3f, 1f));
                    // The bulge centre runs from 0.12 to 0.88, so the keys at ±0.1 stay inside
                    // 0..1 and in order. One pass takes 0.625 s, and each strand runs 0.3 of a
                    // pass behind the last. Widths come to 0.096 along the strand, 0.304 at the
                    // bulge and 0.144 at the source.
                    lr.widthCurve = new AnimationCurve(
                        new Keyframe(0f, 0.6f),
                        new Keyframe(at - 0.1f, 0.6f),
                        new Keyframe(at, 1.9f),
                        new Keyframe(at + 0.1f, 0.6f),
                        new Keyframe(1f, 0.9f));
                }
            }
        }

        /// <summary>Keeps facing the camera while it moves round it.</summary>
        private sealed class FaceCamera : MonoBehaviour
        {
            private void LateUpdate()
            {
                Camera cam = Camera.main;
                // Forward points from the camera to the object and the camera's up is kept, so it
                // turns and rolls with the view.
                if (cam) transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position, cam.transform.up);
            }
        }

        /// <summary>A quad that pulses between two values.</summary>
        private sealed partial class QuadPulse : MonoBehaviour
        {
            /// <summary>The two values it pulses between, over <see cref="Life"/> seconds, and how long it's there.</summary>
            public float From, To, Life;

            /// <summary>Its colour.</summary>
            public Color Tint;

            private float age;
            private MeshRenderer mr;
            private MaterialPropertyBlock mpb;
        }
    }
}
