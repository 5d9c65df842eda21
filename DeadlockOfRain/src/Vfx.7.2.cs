/*
 * A set of small MonoBehaviours nested in the static partial Vfx class, each animating one effect
 * frame by frame from its own age counter or Time.time. They cover lights that flicker or fade,
 * particles that follow a body's buff stacks, chains thrown toward victims, pieces that rise,
 * sink, shrink or wobble by rewriting scale and position, and goo meshes recoloured per vertex
 * against the camera. Public fields are filled by whoever adds the component and are read from
 * Start onward, so they must be set before Start runs. Components that make runtime meshes or
 * materials destroy them in OnDestroy.
 */
using System.Collections.Generic;
using HG;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace DeadlockOfRain;

/// <summary>Every effect the mod puts in the world. Spawn-and-forget.</summary>
public static partial class Vfx
{
    // Storm light: short random strikes over a dim base glow.
    sealed class StormFlash : MonoBehaviour
    {
        /// <summary>
        /// Cached in Awake; if the object has no Light, Update does nothing.
        /// </summary>
        Light lamp;
        float nextStrike;
        float strikeEnds;

        void Awake() => lamp = GetComponent<Light>();

        void Update()
        {
            if (!lamp) return;
            if (Time.time >= nextStrike)
            {
                // The next strike comes 0.15 to 0.6 s later and each strike lasts 0.05 to 0.12 s,
                // so a strike always ends before the next one is scheduled.
                nextStrike = Time.time + Random.Range(0.15f, 0.6f);
                strikeEnds = Time.time + Random.Range(0.05f, 0.12f);
            }
            // During a strike the intensity is re-rolled every frame between 1.2 and 2.5, which
            // makes it flicker; between strikes it rests at 0.2.
            lamp.intensity = Time.time < strikeEnds ? Random.Range(1.2f, 2.5f) : 0.2f;
        }
    }

    // Light that dims linearly from From to nothing over Life seconds.
    sealed class FadeLight : MonoBehaviour
    {
        public float Life = 0.3f;
        public float From = 4f;
        float age;
        Light lamp;

        void Awake() => lamp = GetComponent<Light>();

        void Update()
        {
            age += Time.deltaTime;
            // For example, with From 4 and Life 0.3, intensity is 2 at 0.15 s and is clamped to 0
            // from 0.3 s on; the component keeps running after that.
            if (lamp) lamp.intensity = From * Mathf.Clamp01(1f - age / Life);
        }
    }

    // Afterburn build-up sparks and burning flames on a body; stops once
    // the body dies or has been quiet for a second.
    sealed class EmberFx : MonoBehaviour
    {
        CharacterBody body;
        ParticleSystem embers;
        ParticleSystem flames;
        Light glow;
        float idle;
        GameObject root;

        void Start()
        {
            body = GetComponent<CharacterBody>();
            // Uses a floor of 0.6 and a default of 1 when there is no body, so small or missing
            // bodies still get visible effects.
            float radius = Mathf.Max(0.6f, body ? body.radius : 1f);
            // The root is parented to the core transform when there is one, so the effects move
            // with the body.
            root = Vfx.Root(body ? body.corePosition : transform.position, 0f,
                body && body.coreTransform ? body.coreTransform : transform);
            // Ember and flame emission is set on every frame by Update, so nothing shows until
            // build-up stacks or fire appear.
            embers = Vfx.Particles(root, "mat_spark", fireOrange, 0f, 0, 0.8f, 1.5f, 0.1f, radius,
                true, false, true, false, -0.3f, 0f, false);
            flames = Vfx.Particles(root, "mat_fire_large", fireOrange, 0f, 0, 0.7f, 2f, 1.3f * radius, radius * 0.7f,
                true, false, true, false, 0f, 0f, false);
            glow = Vfx.Light(root, fireOrange, 4f * radius, 0f, Vector3.zero);
        }

        void Update()
        {
            // A missing, health-less or dead body ends the effect at once.
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            {
                Done();
                return;
            }
            Sheets.BuffRow buildup = Sheet.Buff("afterburn_buildup");
            // fill is the number of build-up stacks as a fraction of the trigger count. For
            // example, 3 of 10 stacks gives 0.3: embers at 18 per second, flames at 2.4 per second
            // and a glow of 0.6. The value is not clamped, so more than TriggerStacks stacks push
            // it above 1.
            float fill = buildup != null && buildup.TriggerStacks > 0f
                ? Buffs.Count(body, buildup.Id) / buildup.TriggerStacks
                : 0f;
            bool burning = body.HasBuff(RoR2Content.Buffs.OnFire);
            ParticleSystem.EmissionModule emberRate = embers.emission;
            emberRate.rateOverTime = fill * 60f;
            ParticleSystem.EmissionModule flameRate = flames.emission;
            // While the body is on fire, flames switch to a fixed 40 per second and the glow
            // flickers between 3 and 5, whatever the build-up.
            flameRate.rateOverTime = burning ? 40f : fill * 8f;
            glow.intensity = burning ? Random.Range(3f, 5f) : fill * 2f;
            // Only a run of more than one second with no build-up and no fire ends the effect; any
            // activity resets the idle timer.
            if (fill <= 0f && !burning)
            {
                idle += Time.deltaTime;
                if (idle > 1f) Done();
            }
            else
            {
                idle = 0f;
            }
        }

        /// <summary>
        /// Hands the root to Vfx.Stop with 1.5 and removes only this component, leaving the body's
        /// object in place.
        /// </summary>
        void Done()
        {
            Vfx.Stop(root, 1.5f);
            Destroy(this);
        }

        /// <summary>
        /// Covers the case where the component or body is destroyed without Done running.
        /// </summary>
        void OnDestroy()
        {
            if (root) Vfx.Stop(root, 1.5f);
        }
    }

    // Draws a polyline in from its far end, then thins it away.
    sealed class SweepLine : MonoBehaviour
    {
        public Vector3[] Points;
        public LineRenderer Line;
        float age;
        float width;

        void Start()
        {
            // Stores the starting width before Update begins scaling it.
            if (Line) width = Line.widthMultiplier;
            // Runs Update once immediately so the first rendered frame shows the start of the
            // sweep instead of the full line.
            Update();
        }

        void Update()
        {
            if (!Line || Points == null) return;
            age += Time.deltaTime;
            // Shows a tail of the points that grows over 0.1 s, so the line extends from the far
            // end back toward the first point. For example, with 10 points at 0.05 s, 5 are shown
            // (indices 5 to 9). Points needs at least two entries.
            int shown = Mathf.Clamp(Mathf.CeilToInt(Points.Length * Mathf.Clamp01(age / 0.1f)), 2, Points.Length);
            Line.positionCount = shown;
            for (int i = 0; i < shown; i++)
                Line.SetPosition(i, Points[Points.Length - shown + i]);
            // Width holds full until 0.08 s, then falls linearly to zero at 0.30 s; at 0.19 s it
            // is half.
            Line.widthMultiplier = width * Mathf.Clamp01(1f - Mathf.Max(0f, age - 0.08f) / 0.22f);
        }
    }

    // Chains thrown from the owner to each victim: a line per victim, plus
    // alternating link models strung along it when a template is given.
    sealed class ChainFx : MonoBehaviour
    {
        /// <summary>
        /// Origin for every chain: From if set, else the owner's core, else this object's position.
        /// </summary>
        public Transform From;
        public CharacterBody Owner;
        public List<CharacterBody> Victims;
        public GameObject Template;
        public float LinkLength;
        public Vector3 LinkAxis;
        /// <summary>
        /// Seconds the chain tips take to travel from the origin to their targets.
        /// </summary>
        public float Throw;
        float age;
        /// <summary>
        /// MaxLinks caps the link models per chain; BigLink is the world length of one link.
        /// </summary>
        const int MaxLinks = 40;
        const float BigLink = 0.55f;
        /// <summary>
        /// These three lists are parallel to Victims and are built once in Start, so Victims must
        /// be set before Start and keep its count afterwards.
        /// </summary>
        readonly List<List<GameObject>> links = new();
        readonly List<LineRenderer> lines = new();
        readonly List<int> repeat = new();

        void Start()
        {
            // repeat holds how many earlier entries name the same body; Victims [A, B, A, A] gives
            // [0, 0, 1, 2].
            for (int i = 0; i < Victims.Count; i++)
            {
                int earlier = 0;
                for (int j = 0; j < i; j++)
                    if (Victims[j] == Victims[i]) earlier++;
                repeat.Add(earlier);
                links.Add(new List<GameObject>());
                // Chains with a template get a thin pink tracer; plain chains get a thicker grey
                // line that is given a solid material below.
                LineRenderer line = Vfx.Line(transform,
                    Template ? billyPink : new Color(0.25f, 0.24f, 0.24f),
                    Template ? 0.16f : 0.2f, Vector3.zero, Vector3.zero, "mat_tracer");
                if (!Template) line.sharedMaterial = Vfx.Solid(new Color(0.22f, 0.21f, 0.2f, 1f));
                // Positions are written in world space each frame while the line hangs under this
                // transform.
                line.useWorldSpace = true;
                lines.Add(line);
            }
        }

        void LateUpdate()
        {
            age += Time.deltaTime;
            Vector3 origin = From ? From.position : Owner ? Owner.corePosition : transform.position;
            float reach = Mathf.Clamp01(age / Throw);
            for (int i = 0; i < Victims.Count; i++)
            {
                CharacterBody victim = Victims[i];
                LineRenderer line = lines[i];
                // A destroyed victim hides its line and links but keeps its slot, so indices stay
                // aligned with the other lists.
                if (!victim)
                {
                    line.enabled = false;
                    foreach (GameObject gone in links[i])
                        if (gone) gone.SetActive(false);
                    continue;
                }
                Vector3 target = victim.corePosition;
                // Several chains on one body fan out around it.
                if (repeat[i] > 0)
                    target += Quaternion.AngleAxis(repeat[i] * 72f, Vector3.up) * Vector3.forward * victim.radius * 0.6f
                        + Vector3.up * victim.radius * 0.3f * (repeat[i] % 2 == 0 ? 1f : -1f);
                // The tip moves linearly from the origin to the target over Throw seconds and then
                // stays on the target.
                Vector3 tip = Vector3.Lerp(origin, target, reach);
                line.SetPosition(0, origin);
                line.SetPosition(1, tip);
                if (!Template) continue;
                Vector3 span = tip - origin;
                float length = span.magnitude;
                // Skips link layout for near-zero spans, which would otherwise divide by a tiny
                // length.
                if (length < 0.05f) continue;
                // Scales the template so its own LinkLength becomes BigLink in the world.
                float scale = BigLink / LinkLength;
                // For example, a 3-unit span gives ceil(3 / 0.55) = 6 links; very long spans stop
                // at 40.
                int count = Mathf.Min(MaxLinks, Mathf.CeilToInt(length / BigLink));
                List<GameObject> chain = links[i];
                // The pool only grows; links beyond the current count are deactivated in the loop
                // below.
                while (chain.Count < count)
                {
                    GameObject added = Instantiate(Template, transform);
                    added.SetActive(true);
                    chain.Add(added);
                }
                Vector3 dir = span / length;
                for (int k = 0; k < chain.Count; k++)
                {
                    GameObject link = chain[k];
                    bool on = k < count;
                    link.SetActive(on);
                    if (!on) continue;
                    // Each link sits at the centre of one of count equal segments, the first at
                    // half a segment from the origin.
                    link.transform.position = origin + dir * (k + 0.5f) * length / count;
                    // Turns the template's LinkAxis onto the chain direction, and turns every
                    // second link 90 degrees around it so neighbours alternate.
                    link.transform.rotation = Quaternion.AngleAxis(k % 2 == 0 ? 0f : 90f, dir)
                        * Quaternion.FromToRotation(LinkAxis, dir);
                    // Links shrink when segments are shorter than BigLink. A 3-unit span with 6
                    // links gives 0.5 / 0.55, about 0.91 of full scale. The Min keeps links at 40
                    // from growing past full size.
                    link.transform.localScale = Vector3.one * scale * Mathf.Min(1f, length / count / BigLink);
                }
            }
        }
    }

    // Spike that shoots up from its base, stands, then sinks back.
    sealed class SpikeRise : MonoBehaviour
    {
        public Vector3 Size;
        float age;
        const float Up = 0.1f;
        const float Stand = 0.8f;
        const float Down = 0.5f;
        Vector3? basePos;

        void Update()
        {
            age += Time.deltaTime;
            // The height fraction rises from 0 to 1 in 0.1 s, holds for 0.8 s, then falls back to
            // 0 over 0.5 s. From 1.4 s on it stays at 0, but the object is not removed.
            float height = age < Up ? age / Up
                : age < Up + Stand ? 1f
                : 1f - (age - Up - Stand) / Down;
            height = Mathf.Clamp01(height);
            // The base is captured on the first Update, after the spawner has placed the object.
            basePos ??= transform.position;
            transform.localScale = new Vector3(Size.x, Size.y * height, Size.z);
            // Lifts the centre by half the current height, so the bottom of a mesh centred on its
            // pivot stays on the base.
            transform.position = basePos.Value + transform.up * Size.y * height * 0.5f;
        }
    }

    // Holds full size for most of Over, then shrinks away.
    sealed class RockFade : MonoBehaviour
    {
        public float Over = 2f;
        float age;
        Vector3 size;

        void Start() => size = transform.localScale;

        void Update()
        {
            age += Time.deltaTime;
            float t = Mathf.Clamp01(age / Over);
            // Full size for the first 60% of Over, then a linear shrink to 5%. With Over 2 it
            // shrinks from 1.2 s to 2 s and then stays at 5%.
            transform.localScale = size * (t < 0.6f ? 1f : Mathf.Lerp(1f, 0.05f, (t - 0.6f) / 0.4f));
        }
    }

    // Sinks into the ground after a delay.
    sealed class NailSink : MonoBehaviour
    {
        public float Delay = 1f;
        float age;

        void Update()
        {
            age += Time.deltaTime;
            // Once the delay has passed, the object falls at 2 units per second with no end.
            if (age > Delay)
                transform.position += Vector3.down * Time.deltaTime * 2f;
        }
    }

    // Spins about a random axis, or shakes in place when rattling.
    sealed class Tumble : MonoBehaviour
    {
        public float DegPerSec;
        public bool Rattle;
        Vector3 axis;

        /// <summary>
        /// The spin axis is picked once per object.
        /// </summary>
        void Awake() => axis = Random.onUnitSphere;

        void Update()
        {
            if (Rattle)
            {
                // Rattling sets a fresh random tilt of up to 12 degrees per axis and an offset of
                // up to 0.05 every frame, replacing the local pose; DegPerSec is ignored in this
                // mode.
                transform.localRotation = Quaternion.Euler(Random.Range(-12f, 12f), Random.Range(-12f, 12f), Random.Range(-12f, 12f));
                transform.localPosition = Random.insideUnitSphere * 0.05f;
                return;
            }
            transform.Rotate(axis, DegPerSec * Time.deltaTime, Space.Self);
        }
    }

    // Fades the renderer's material alpha out over Life seconds.
    sealed class FadeMaterial : MonoBehaviour
    {
        public float Life = 3f;
        float age;
        Material mat;
        Color color;

        void Awake()
        {
            Renderer r = GetComponent<Renderer>();
            // Renderer.material gives this renderer its own material instance, which this
            // component then owns and destroys in OnDestroy.
            mat = r ? r.material : null;
            if (mat) color = mat.color;
        }

        void Update()
        {
            age += Time.deltaTime;
            if (!mat) return;
            Color faded = color;
            // Alpha is scaled from the original value, not from last frame's; with Life 3 it is
            // half at 1.5 s and zero from 3 s.
            faded.a = color.a * Mathf.Clamp01(1f - age / Life);
            mat.color = faded;
        }

        void OnDestroy()
        {
            if (mat) Destroy(mat);
        }
    }

    // Goo drips on a body, one stream per stack of the viscous buff.
    sealed class GooedFx : MonoBehaviour
    {
        CharacterBody body;
        GameObject root;
        ParticleSystem drips;
        float idle;
        string buff;

        void Start()
        {
            body = GetComponent<CharacterBody>();
            // Finds the first buff row whose Vfx is "viscous_gooed" and tracks that buff's stacks.
            foreach (Sheets.BuffRow row in Sheets.BuffRow.All)
            {
                if (row.Vfx == "viscous_gooed")
                {
                    buff = row.Id;
                    break;
                }
            }
            // With no body or no matching buff the component removes itself before creating a
            // root, so OnDestroy has nothing to stop.
            if (!body || buff == null)
            {
                Destroy(this);
                return;
            }
            float radius = Mathf.Max(0.5f, body.radius);
            root = Vfx.Root(body.corePosition, 0f, body.coreTransform ? body.coreTransform : transform);
            drips = Vfx.Drops(root, gooSheen, 0f, 0, 0.7f, 0.2f, 0.12f, radius * 0.5f, false, 1.6f);
        }

        void Update()
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            {
                Done();
                return;
            }
            int stacks = Buffs.Count(body, buff);
            ParticleSystem.EmissionModule rate = drips.emission;
            // Three drops per second for each stack.
            rate.rateOverTime = stacks * 3f;
            // Half a second with no stacks ends the effect.
            if (stacks <= 0)
            {
                idle += Time.deltaTime;
                if (idle > 0.5f) Done();
            }
            else
            {
                idle = 0f;
            }
        }

        /// <summary>
        /// Only destroys the component; stopping the root is left to OnDestroy, so every way of
        /// ending goes through the same path.
        /// </summary>
        void Done() => Destroy(this);

        void OnDestroy()
        {
            if (root) Vfx.Stop(root, 1.5f);
        }
    }

    // Living goo: a copy of the source mesh that breathes and oozes, with
    // per-vertex toon colours worked out against the camera each frame.
    sealed class CelGoo : MonoBehaviour
    {
        /// <summary>
        /// Mode flags are checked in order: Flat first, then Gel, Glass and Shell; with none of
        /// them set the goo is opaque with back faces cut.
        /// </summary>
        public Mesh Source;
        public bool Shell;
        public bool Flat;
        public bool Gel;
        public bool Glass;
        public bool Bright;
        public float Ooze = 0.05f;
        public float Pulse = 0.04f;
        /// <summary>
        /// lit above 0.86 is the highlight band, edge above 0.7 is the rim, and a half-vector dot
        /// above 0.985 is a glint.
        /// </summary>
        const float Threshold = 0.86f;
        const float RimBand = 0.7f;
        const float Glint = 0.985f;
        const float ShellAlpha = 0.16f;
        Mesh mesh;
        Vector3[] rest;
        Vector3[] restNormals;
        Vector3[] verts;
        Color32[] cols;
        float seed;
        float maxR = 1f;
        float maxH = 1f;

        void Start()
        {
            seed = Random.value * 20f;
            // Without a source the component disables itself, and Unity then stops calling its
            // LateUpdate.
            if (!Source)
            {
                enabled = false;
                return;
            }
            // Vertex edits go to this private copy, never to Source; the copy is destroyed in
            // OnDestroy.
            mesh = Instantiate(Source);
            mesh.MarkDynamic();
            rest = Source.vertices;
            restNormals = Source.normals;
            // Falls back to recalculated normals when the source has none or has a different count
            // than its vertices.
            if (restNormals == null || restNormals.Length != rest.Length)
            {
                mesh.RecalculateNormals();
                restNormals = mesh.normals;
            }
            verts = new Vector3[rest.Length];
            cols = new Color32[rest.Length];
            maxR = 0.001f;
            // maxR is the widest horizontal radius in mesh space, used by Flat mode to normalise
            // its rings; the 0.001 start keeps it non-zero.
            foreach (Vector3 v in rest)
                maxR = Mathf.Max(maxR, new Vector2(v.x, v.z).magnitude);
            // The world height is taken once at Start from lossyScale, so later scaling is not
            // reflected in the Gel shading.
            maxH = Mathf.Max(0.01f, Source.bounds.size.y * Mathf.Abs(transform.lossyScale.y));
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Fills vertices and colours once before the first render.
            LateUpdate();
        }

        void LateUpdate()
        {
            if (mesh == null) return;
            Camera cam = Camera.main;
            Transform view = cam ? cam.transform : null;
            // The eye is StudioView when set, else the main camera, else a point 10 units behind
            // the object. With StudioView, forward and right are rebuilt toward the object around
            // world up.
            Vector3 eye = StudioView ?? (view ? view.position : transform.position + Vector3.back * 10f);
            Vector3 forward = StudioView.HasValue ? (transform.position - eye).normalized
                : view ? view.forward : Vector3.zero;
            Vector3 right = StudioView.HasValue ? Vector3.Cross(Vector3.up, forward).normalized
                : view ? view.right : Vector3.zero;
            // The key light points mostly up, tilted toward the camera's left and toward the
            // viewer.
            Vector3 key = (-right * 0.35f - forward * 0.25f + Vector3.up).normalized;
            float t = Time.time;
            Transform tr = transform;
            // Sin(1.2πt) gives a breath about every 1.67 s; with Pulse 0.04 the scale swings
            // between 0.96 and 1.04.
            float breathe = 1f + Pulse * Mathf.Sin(t * 1.2f * Mathf.PI * 2f * 0.5f + seed);
            Vector3 lossy = tr.lossyScale;
            // Wave frequency is multiplied and amplitude divided by the average scale, so the
            // ripple looks the same size in the world however the object is scaled.
            float avgScale = Mathf.Max(0.001f, (Mathf.Abs(lossy.x) + Mathf.Abs(lossy.y) + Mathf.Abs(lossy.z)) / 3f);
            for (int i = 0; i < rest.Length; i++)
            {
                Vector3 p = rest[i];
                Vector3 n = restNormals[i];
                // Three travelling sines add up to a value from -3 to 3, and the division by 3
                // below turns it into a push of at most Ooze along the rest normal.
                float wave = Mathf.Sin(p.x * 2.5f * avgScale + t * 0.8f * 3f + seed)
                    + Mathf.Sin(p.y * 2.1f * avgScale - t * 0.8f * 2.2f)
                    + Mathf.Sin(p.z * 2.9f * avgScale + t * 0.8f * 2.6f + seed * 0.5f);
                verts[i] = p * breathe + n * (wave * Ooze / 3f / avgScale);
                // Lighting uses the rest normal, not one recalculated after the push, so shading
                // stays steady while the surface oozes.
                Vector3 normal = tr.TransformDirection(n).normalized;
                Vector3 world = tr.TransformPoint(verts[i]);
                Vector3 toEye = (eye - world).normalized;
                // facing is 1 toward the eye, 0 at grazing angles and negative on back faces; lit
                // maps the key dot from -1..1 to 0..1.
                float facing = Vector3.Dot(normal, toEye);
                float lit = Vector3.Dot(normal, key) * 0.5f + 0.5f;
                float edge = 1f - Mathf.Abs(facing);
                Color c;
                if (Flat)
                {
                    // In Flat mode the outer 8% of the radius and moving ripple peaks are drawn
                    // dark, the inner 35% is a half-deep mix, and faces whose normal is not
                    // clearly upward become transparent.
                    float r = new Vector2(p.x, p.z).magnitude / maxR;
                    float ripple = Mathf.Sin(p.x / maxR * 7f + t * 0.6f + seed) * Mathf.Sin(p.z / maxR * 6f - t * 0.5f);
                    c = r > 0.92f ? sheenDeep
                        : ripple > Threshold ? sheenDeep
                        : r < 0.35f ? Color.Lerp(gooDeep, gooBase, 0.5f)
                        : gooBase;
                    cols[i] = new Color(c.r, c.g, c.b, normal.y < 0.3f ? 0f : 0.95f);
                    continue;
                }
                // Three-band toon colour: highlight, underside (normal.y below -0.35) and mid.
                // Bright moves each band one shade lighter.
                c = lit > Threshold ? Bright ? gooSheen : sheenDeep
                    : normal.y < -0.35f ? Bright ? gooBase : gooDeep
                    : Bright ? sheenDeep : gooBase;
                // The glint tests the normal against the half vector between the light and the
                // eye; it and the rim tint only apply to front faces.
                bool glint = Vector3.Dot(normal, (key + toEye).normalized) > Glint;
                if (glint && facing > 0f)
                    c = Color.Lerp(gooRim, Color.white, 0.5f);
                else if (edge > RimBand && facing > 0f)
                    c = Color.Lerp(c, gooRim, 0.55f);
                float alpha;
                if (Gel)
                {
                    // low is 0.5 at the pivot height, 0 at maxH above it, and rises toward 1 below
                    // it, so the lower part of the gel is darker and more opaque.
                    float low = Mathf.Clamp01(0.5f - (world.y - tr.position.y) / Mathf.Max(0.5f, maxH) * 0.5f);
                    if (lit <= Threshold && edge <= RimBand)
                        c = Color.Lerp(gooBase, gooDeep, low * 0.6f);
                    // Back faces stay faint at 0.3 to 0.5. Front faces go from 0.5–0.7 at the
                    // centre to 0.95 at the edge, plus 0.1 in the highlight, and everything is
                    // clamped to 1 below.
                    alpha = facing < 0f ? 0.3f + 0.2f * low
                        : Mathf.Lerp(0.5f + 0.2f * low, 0.95f, Mathf.Pow(edge, 1.6f)) + (lit > Threshold ? 0.1f : 0f);
                }
                else if (Glass)
                {
                    c = Color.Lerp(Color.white, gooRim, 0.4f);
                    // Glass hides back faces and is nearly clear facing the eye (0.04), rising to
                    // 0.5 at the edge; a glint adds 0.5.
                    alpha = facing < 0f ? 0f
                        : Mathf.Lerp(0.04f, 0.5f, Mathf.Pow(edge, 2.2f)) + (glint ? 0.5f : 0f);
                }
                else if (Shell)
                {
                    // The shell is faint at 0.16 facing the eye and nearly solid at 0.95 at the
                    // rim.
                    alpha = facing < 0f ? 0.08f
                        : Mathf.Lerp(ShellAlpha, 0.95f, Mathf.Pow(edge, 1.6f)) + (lit > Threshold ? 0.12f : 0f);
                }
                else
                {
                    // The small tolerance keeps silhouette vertices from flickering out.
                    alpha = facing < -0.02f ? 0f : 1f;
                }
                cols[i] = new Color(c.r, c.g, c.b, Mathf.Clamp01(alpha));
            }
            mesh.vertices = verts;
            mesh.colors32 = cols;
            // Bounds are recalculated because displaced vertices can leave the old bounds and
            // cause wrong culling.
            mesh.RecalculateBounds();
        }

        void OnDestroy()
        {
            if (mesh) Destroy(mesh);
        }
    }

    // Goo pool draped over the floor, re-laid whenever the holder moves.
    sealed class FloorDisc : MonoBehaviour
    {
        public float Radius = 5f;
        Mesh mesh;
        MeshFilter filter;
        /// <summary>
        /// Starts far away so the first LateUpdate always lays a mesh.
        /// </summary>
        Vector3 laid = new(float.MaxValue, 0f, 0f);

        void Start()
        {
            GameObject disc = new("floorDisc");
            disc.transform.SetParent(transform, false);
            filter = disc.AddComponent<MeshFilter>();
            MeshRenderer r = disc.AddComponent<MeshRenderer>();
            r.sharedMaterial = Vfx.CelMat();
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        void LateUpdate()
        {
            // The disc is only re-laid after the holder moves more than 0.3 units (0.09 squared)
            // from where it was last laid.
            if (!filter || (transform.position - laid).sqrMagnitude < 0.09f) return;
            laid = transform.position;
            // Each re-lay replaces the mesh, so the old one is destroyed first.
            if (mesh) Destroy(mesh);
            mesh = Vfx.DrapeMesh(laid, Radius, 8, 48);
            Vector3[] v = mesh.vertices;
            Vector3[] n = mesh.normals;
            Color32[] c = new Color32[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                // r is the vertex's horizontal distance from the centre as a fraction of Radius;
                // the 0.1 floor guards against a zero radius.
                float r = new Vector2(v[i].x, v[i].z).magnitude / Mathf.Max(0.1f, Radius);
                // Downward faces are hidden, the outer 7% forms a near-opaque rim, and the inside
                // tints from base toward rim as its alpha rises from 0.22 at the centre to 0.42 at
                // the edge.
                c[i] = n[i].y < 0f ? Vfx.A(gooRim, 0f)
                    : r > 0.93f ? Vfx.A(gooRim, 0.95f)
                    : Vfx.A(Color.Lerp(gooBase, gooRim, r * 0.6f), 0.22f + 0.2f * r);
            }
            mesh.colors32 = c;
            filter.sharedMesh = mesh;
        }

        void OnDestroy()
        {
            if (mesh) Destroy(mesh);
        }
    }

    // Frees a runtime mesh along with its holder.
    sealed class DestroyMesh : MonoBehaviour
    {
        /// <summary>
        /// Set by whoever creates the mesh; it is destroyed together with this object.
        /// </summary>
        public Mesh Mesh;

        void OnDestroy()
        {
            if (Mesh) Destroy(Mesh);
        }
    }

    // Steady squash-and-stretch around Base.
    sealed class Wobble : MonoBehaviour
    {
        public Vector3 Base = Vector3.one;
        float seed;

        void Awake() => seed = Random.value * 10f;

        void Update()
        {
            // At 9 radians per second one cycle takes about 0.7 s; each axis runs at its own rate
            // and offset, so x and y swing by 8% and z by 6% without moving in step.
            float phase = Time.time * 9f + seed;
            transform.localScale = new Vector3(
                Base.x * (1f + 0.08f * Mathf.Sin(phase)),
                Base.y * (1f + 0.08f * Mathf.Sin(phase * 1.3f + 1f)),
                Base.z * (1f + 0.06f * Mathf.Sin(phase * 0.7f + 2f)));
        }
    }

    // Squash-and-stretch that gets kicked at random and settles down.
    sealed class Jiggle : MonoBehaviour
    {
        Vector3 rest;
        float kick;
        float nextKick;

        void Start() => rest = transform.localScale;

        void Update()
        {
            // Every 0.4 to 0.9 s a kick resets the amplitude to 6%.
            if (Time.time >= nextKick)
            {
                nextKick = Time.time + Random.Range(0.4f, 0.9f);
                kick = 0.06f;
            }
            // The amplitude decays toward a 1.5% floor at 0.1 per second, reaching it in 0.45 s,
            // so slow kick intervals leave a short calm spell.
            kick = Mathf.MoveTowards(kick, 0.015f, Time.deltaTime * 0.1f);
            float phase = Time.time * 12f;
            // y moves opposite to x, so the shape squashes as it widens; z runs a quarter cycle
            // out of phase.
            transform.localScale = new Vector3(
                rest.x * (1f + kick * Mathf.Sin(phase)),
                rest.y * (1f - kick * Mathf.Sin(phase)),
                rest.z * (1f + kick * Mathf.Sin(phase + 1.5f)));
        }
    }

    // Pops up out of the ground with an overshoot, holds, then sinks away.
    sealed class Riser : MonoBehaviour
    {
        public float Size = 2f;
        float age;
        Vector3 scale;

        void Start()
        {
            scale = transform.localScale;
            // Starts buried 1.6 × Size below its parent.
            transform.localPosition = Vector3.down * Size * 1.6f;
        }

        void Update()
        {
            age += Time.deltaTime;
            float height;
            // Over 0.12 s it rises to 0.18 × Size, an overshoot, settles to 0 by 0.25 s, holds
            // until 0.7 s, then sinks to -1.8 × Size by 1.45 s. The Lerp clamps, so it stays there
            // afterwards.
            if (age < 0.12f)
                height = Mathf.Lerp(-Size * 1.6f, Size * 0.18f, age / 0.12f);
            else if (age < 0.25f)
                height = Mathf.Lerp(Size * 0.18f, 0f, (age - 0.12f) / 0.13f);
            else if (age < 0.7f)
                height = 0f;
            else
                height = Mathf.Lerp(0f, -Size * 1.8f, (age - 0.7f) / 0.75f);
            transform.localPosition = Vector3.up * height;
            // It is 1.2 times taller while rising and dips to 0.9 halfway through the settle; x
            // and z are divided by the same factor to roughly keep its volume.
            float stretch = age < 0.12f ? 1.2f
                : age < 0.25f ? 1f - 0.1f * Mathf.Sin((age - 0.12f) / 0.13f * Mathf.PI)
                : 1f;
            transform.localScale = new Vector3(scale.x / stretch, scale.y * stretch, scale.z / stretch);
        }
    }

    // Shrinks out over the last 0.6s of Life, then removes its object.
    sealed class StainFade : MonoBehaviour
    {
        public float Life = 2f;
        float age;
        Vector3 scale;

        void Start() => scale = transform.localScale;

        void Update()
        {
            age += Time.deltaTime;
            // With Life 2 the scale stays full until 1.4 s, is half at 1.7 s and reaches zero at 2
            // s, when the object is destroyed.
            transform.localScale = scale * Mathf.Clamp01((Life - age) / 0.6f);
            if (age >= Life) Destroy(gameObject);
        }
    }

    // After a delay, narrows the target to nothing and stops its bubbling.
    sealed class Sink : MonoBehaviour
    {
        public Transform Target;
        public float After = 5f;
        public float Over = 1f;
        float age;
        Vector3 scale;

        void Start()
        {
            // The target's scale is captured at Start, so Target must be set before then.
            if (Target) scale = Target.localScale;
        }

        void Update()
        {
            age += Time.deltaTime;
            if (!Target || age < After) return;
            // left falls from 1 to 0 over Over seconds, with a 0.05 s floor. Only x and z narrow;
            // height is kept.
            float left = Mathf.Clamp01(1f - (age - After) / Mathf.Max(0.05f, Over));
            Target.localScale = new Vector3(scale.x * left, scale.y, scale.z * left);
            // Disables the Bubbler components on this object, not on the target, once it is fully
            // narrowed; this repeats every later frame.
            if (left <= 0f)
                foreach (Bubbler bubbler in GetComponents<Bubbler>())
                    bubbler.enabled = false;
        }
    }

    // Flattened burst that swells to To, then collapses.
    sealed class Bloom : MonoBehaviour
    {
        public float To = 4f;
        public float Life = 0.45f;
        float age;

        void Update()
        {
            age += Time.deltaTime;
            float t = age / Life;
            // Grows with a sine ease-out to full size at 70% of Life, then shrinks linearly to
            // zero at Life. With Life 0.45 it peaks at 0.315 s; later negative values are clamped
            // to zero.
            float size = t < 0.7f ? Mathf.Sin(t / 0.7f * Mathf.PI * 0.5f) : Mathf.Lerp(1f, 0f, (t - 0.7f) / 0.3f);
            transform.localScale = new Vector3(1f, 0.6f, 1f) * (To * Mathf.Max(0f, size));
        }
    }

    sealed partial class Glob : MonoBehaviour
    {
        public Vector3 Velocity;
        float age;
        float life;

        /// <summary>
        /// Each glob draws its own life between 0.6 and 1.1 seconds once at Start.
        /// </summary>
        void Start() => life = Random.Range(0.6f, 1.1f);
    }
}
