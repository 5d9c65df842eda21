/*
 * Holds the colour palettes and static lookup tables shared by the partial Vfx class, plus two
 * placement helpers and a set of small MonoBehaviour components that drive effect objects frame by
 * frame. Each component keeps its own age counter from Time.deltaTime and rewrites a transform,
 * line width or light intensity every frame. Several call back into other Vfx members, such as
 * Stop, Bolt, StrikeDown, Particles, Mat and Solid, to spawn or end effects. SandedFx is the most
 * stateful: it builds its particles and model overlay in Start, then polls the body's buffs to
 * decide when to tear them down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HG;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace DeadlockOfRain
{
    public static partial class Vfx
    {
        /// <summary>
        /// Static string-keyed material tables; being static, they are shared by every effect for
        /// the life of the domain.
        /// </summary>
        static readonly Dictionary<string, Material> baseMats = new();
        static readonly Dictionary<string, Material> tinted = new();
        static readonly Color hazePink = new(1f, 0.37f, 0.64f);
        static readonly Color hazeViolet = new(0.62f, 0.42f, 1f);
        static readonly Color abramsRed = new(1f, 0.35f, 0.15f);
        static readonly Color abramsDust = new(0.62f, 0.52f, 0.42f);
        static readonly Color chargeYellow = new(1f, 0.80f, 0.20f);
        static readonly Color chargeHot = new(1f, 0.95f, 0.70f);
        static readonly Color sevenBlue = new(0.50f, 0.83f, 1f);
        static readonly Color sevenWhite = new(0.85f, 0.95f, 1f);
        static readonly Color sevenYellow = new(1f, 0.85f, 0.20f);
        static readonly Color sevenGold = new(1f, 0.97f, 0.75f);
        static readonly Color fireOrange = new(1f, 0.48f, 0.12f);
        static readonly Color fireYellow = new(1f, 0.80f, 0.35f);
        static readonly Color bombYellow = new(1f, 0.90f, 0.15f);

        // Shared palette
        static readonly Color sandTan = new Color32(236, 218, 186, 255);
        /// <summary>
        /// Color32 channels are bytes converted to 0–1 floats by dividing by 255, so 185 becomes
        /// about 0.725.
        /// </summary>
        static readonly Color sandDark = new Color32(185, 166, 132, 255);
        static readonly Color sandEdge = new Color32(220, 170, 114, 255);
        static readonly Color moOrange = new Color32(226, 132, 32, 255);
        static readonly Color moLight = new Color32(255, 145, 28, 255);
        static readonly Color dirt = new Color32(141, 88, 60, 255);
        /// <summary>
        /// Alpha byte 220 gives roughly 0.86 opacity, unlike the fully opaque entries around it.
        /// </summary>
        static readonly Color crack = new Color32(51, 46, 41, 220);
        static readonly Color hotCrack = new Color32(237, 107, 20, 255);
        static readonly Color krillOrange = new Color32(255, 147, 65, 255);
        static readonly Color krillArc = new Color32(254, 215, 118, 255);
        static readonly Color tracerHot = new Color32(255, 212, 85, 255);
        /// <summary>
        /// Alpha byte 160 gives about 0.63 opacity.
        /// </summary>
        static readonly Color smokeGrey = new Color32(156, 156, 156, 160);
        static readonly Color frenzyRed = new Color32(232, 38, 28, 255);
        static readonly Color frenzyEmber = new Color32(255, 92, 40, 255);
        /// <summary>
        /// Static texture table keyed by string, shared like the material tables above.
        /// </summary>
        static readonly Dictionary<string, Texture2D> ramps = new();

        // Billy's own set.
        static readonly Color billyPink = new(0.95f, 0.32f, 0.72f);
        static readonly Color billyHot = new(1f, 0.75f, 0.9f);
        static readonly Color billyMagenta = new(0.64f, 0.24f, 0.53f);
        static readonly Color billyDust = new(0.62f, 0.56f, 0.48f, 0.65f);
        static readonly Color billyGrit = new(0.72f, 0.66f, 0.58f);

        /// <summary>
        /// Four stone greys and browns.
        /// </summary>
        static readonly Color[] rockColors = { new(0.42f, 0.39f, 0.35f), new(0.55f, 0.50f, 0.44f), new(0.33f, 0.30f, 0.27f), new(0.48f, 0.42f, 0.36f) };
        /// <summary>
        /// Keyed by Color, which compares exact float values, so a lookup only matches an entry
        /// made with identical channels, such as a member of rockColors.
        /// </summary>
        static readonly Dictionary<Color, Material> rockMats = new();
        static readonly Color ratGold = new(0.79f, 0.64f, 0.15f);
        static readonly Color ratBrass = new(1f, 0.78f, 0.38f);
        static readonly Color ratGrime = new(0.36f, 0.31f, 0.24f);
        static readonly Color ratSewer = new(0.45f, 0.62f, 0.2f);
        static readonly Color ratBlood = new(0.75f, 0.12f, 0.1f);
        static readonly Color ratSmoke = new(0.42f, 0.40f, 0.37f, 0.8f);

        static readonly Color gooDeep = new Color32(12, 33, 8, 255);
        static readonly Color gooBase = new Color32(42, 110, 30, 255);
        static readonly Color gooSheen = new Color32(98, 216, 127, 255);
        static readonly Color gooRim = new Color32(115, 255, 150, 255);
        /// <summary>
        /// Sits 30 percent of the way from gooSheen toward gooBase: red 98 + (42 − 98) × 0.3 =
        /// 81.2, green 184.2, blue 97.9, out of 255.
        /// </summary>
        static readonly Color sheenDeep = Color.Lerp(new Color32(98, 216, 127, 255), new Color32(42, 110, 30, 255), 0.3f);
        /// <summary>
        /// Static queue of GameObjects, shared across all callers.
        /// </summary>
        static readonly Queue<GameObject> stains = new();

        // Violets, deep purples and lilac-magenta.
        static readonly Color wraithViolet = new(0.56f, 0.31f, 0.85f);
        static readonly Color wraithDeep = new(0.33f, 0.12f, 0.60f);
        static readonly Color wraithLilac = new(0.80f, 0.62f, 1f);
        static readonly Color wraithMagenta = new(0.86f, 0.42f, 1f);
        static readonly Color wraithSmoke = new Color(0.78f, 0.52f, 1f, 1f);
        static readonly Color wraithSmokeDark = new Color(0.55f, 0.30f, 0.90f, 0.95f);

        /// <summary>
        /// Four colours held in a static array.
        /// </summary>
        static readonly Color[] cardColors = { new(0.92f, 0.12f, 0.16f), new(1f, 0.80f, 0.28f), new(0.60f, 0.85f, 1f), new(1f, 0.50f, 0.15f) };

        /// Offset from an anchor's centre to the ground under a point, with the normal to lay
        /// a mark on: straight down when the hit is far off the centre's height or too steep.
        /// Falls back to the centre's height when nothing is hit.
        static Vector3 GroundOffset(Vector3 at, out Vector3 n, Vector3 centre, float radius)
        {
            // The ray starts max(3, 0.6 × radius) above the centre. For radius 10 that is 6 above,
            // and with length 15 it reaches 9 below the centre.
            var top = new Vector3(at.x, centre.y + Mathf.Max(3f, radius * 0.6f), at.z);
            if (Physics.Raycast(top, Vector3.down, out var r, Mathf.Max(3f, radius * 0.6f) * 2.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                // A hit more than max(1.5, 0.25 × radius) off the centre's height, or a slope
                // whose normal has y below 0.45 (steeper than about 63 degrees), swaps the normal
                // for straight down.
                n = Mathf.Abs(r.point.y - centre.y) > Mathf.Max(1.5f, radius * 0.25f) || r.normal.y < 0.45f
                    ? Vector3.down : r.normal;
                // Lifts the point 0.05 along the surface normal and returns it relative to the
                // centre, not as a world position.
                return r.point + r.normal * 0.05f - centre;
            }
            // On a miss the normal is world up and the point sits 0.05 above the centre's height,
            // directly under the requested x and z.
            n = Vector3.up;
            return new Vector3(at.x, centre.y + 0.05f, at.z) - centre;
        }

        /// One goo blob under a parent, placed and scaled by the shared size, optionally
        /// wobbling.
        static void GooPiece(Vector3 pos, Vector3 scale, Transform parent, float size, float ooze = 0.04f, bool wobble = false)
        {
            var piece = new GameObject("piece");
            piece.transform.SetParent(parent, false);
            // Both the position and, below, the scale are multiplied by size, so one size value
            // scales a whole cluster of pieces uniformly.
            piece.transform.localPosition = pos * size;
            GooBall(piece.transform, 1, false, ooze);
            // The scale is set after GooBall has run on this transform.
            piece.transform.localScale = scale * size;
            // Wobble receives the same final scale as its Base.
            if (wobble) piece.AddComponent<Wobble>().Base = scale * size;
        }

        /// Bolts from random points overhead straight down to the ground.
        class StormBolts : MonoBehaviour
        {
            public float Radius, Height;
            float next;
            void Update()
            {
                // Waits a random 0.15 to 0.45 seconds between bolts, roughly two to seven strikes
                // per second.
                if (Time.time < next) return; next = Time.time + UnityEngine.Random.Range(0.15f, 0.45f);
                // The unit-circle sample's x and y become world x and z, spreading bolt tops over
                // a horizontal disc of Radius.
                var at = UnityEngine.Random.insideUnitCircle * Radius;
                var from = transform.position + new Vector3(at.x, Height, at.y);
                var to = from + Vector3.down * Height;
                // The ray reaches Height × 2, so ground up to Height below the anchor is found. On
                // a miss the bolt ends at the anchor's own height.
                if (Physics.Raycast(from, Vector3.down, out var hit, Height * 2, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) to = hit.point;
                StrikeDown(from, to, false);
            }
        }

        /// While a disarming buff is on the body, its model wears a tan-orange overlay and
        /// sparks and dust spin about its core, so they move with it wherever it goes.
        class SandedFx : MonoBehaviour
        {
            /// <summary>
            /// body, root and coat are set in Start and Coat and cleared through Done, Uncoat and
            /// OnDestroy.
            /// </summary>
            CharacterBody body;
            GameObject root;
            float idle;
            TemporaryOverlayInstance coat;
            /// <summary>
            /// Static, so one overlay material is built on first use and reused by every SandedFx
            /// instance.
            /// </summary>
            static Material coatMat;

            void Start()
            {
                body = GetComponent<CharacterBody>();
                // Without a CharacterBody the component removes itself before building anything.
                if (!body) { Destroy(this); return; }
                // Radius is floored at 0.6, so small bodies still get a visible orbit.
                var r = Mathf.Max(0.6f, body.radius);
                var at = body.corePosition + Vector3.up * r;
                // Parents the effect root to the core transform when one exists, otherwise to this
                // object, so it follows the body.
                root = Vfx.Root(at, 0, body.coreTransform ? body.coreTransform : transform);
                // The spinning child is offset r above the root in local space and turned at 300
                // degrees per second by Spin.
                var spin = new GameObject("spin"); spin.transform.SetParent(root.transform, false); spin.transform.localPosition = Vector3.up * r;
                spin.AddComponent<Spin>().DegPerSec = 300;
                // The first two systems sit on the spinning child and orbit with it; the third is
                // on the root and does not rotate.
                Vfx.Particles(spin, "mat_dust", sandTan, 45, 0, 0.6f, 0.2f, 0.6f, r * 1.2f, false, false, false, false, 0, 0, true);
                Vfx.Particles(spin, "mat_spark", sandEdge, 60, 0, 0.5f, 0.3f, 0.09f, r * 1.2f, false, false, false, false, 0, 0, true);
                Vfx.Particles(root, "mat_dust", sandTan, 20, 0, 0.7f, 0.5f, 0.35f, r, true, false, false, false, 1.5f, 0, false);
                Coat();
            }

            /// The body's own model goes tan-orange for the duration.
            void Coat()
            {
                // Walks the model locator to its CharacterModel, returning quietly when any link
                // is missing.
                var modelTransform = body.modelLocator && body.modelLocator.modelTransform ? body.modelLocator.modelTransform : null;
                var model = modelTransform ? modelTransform.GetComponent<CharacterModel>() : null;
                if (!model) return;
                // The _TintColor property is set only when the shader has it.
                if (!coatMat) { coatMat = new Material(Mat("mat_sand_overlay", sandEdge)); if (coatMat.HasProperty("_TintColor")) coatMat.SetColor("_TintColor", sandEdge); }
                coat = TemporaryOverlayManager.AddOverlay(model.gameObject);
                // An infinite duration keeps the overlay on until Uncoat removes it explicitly.
                coat.duration = float.PositiveInfinity; coat.animateShaderAlpha = false;
                coat.destroyComponentOnEnd = false; coat.originalMaterial = coatMat;
                coat.AddToCharacterModel(model);
            }

            void Uncoat()
            {
                // Returns early once coat is cleared, so the calls from Done and then OnDestroy
                // remove the overlay only once.
                if (coat == null) return;
                // An instance with a manager index is removed through the manager; otherwise its
                // effect is cleaned up directly.
                if (coat.managerIndex >= 0) TemporaryOverlayManager.RemoveOverlay(coat.managerIndex);
                else coat.CleanupEffect();
                coat = null;
            }

            void Update()
            {
                // A missing or dead body ends the effect at once.
                if (!body || !body.healthComponent || !body.healthComponent.alive) { Done(); return; }
                var active = false;
                // Any buff row flagged Disarm with at least one stack on the body keeps the effect
                // alive.
                foreach (var r in Sheets.BuffRow.All) if (r.Disarm && Buffs.Count(body, r.Id) > 0) { active = true; break; }
                if (!active)
                {
                    idle += Time.deltaTime;
                    // The effect survives 0.3 seconds without such a buff before ending, about 18
                    // frames at 60 fps, so a buff reapplied within that gap keeps the same
                    // visuals.
                    if (idle > 0.3f) { Done(); return; }
                }
                else idle = 0;
            }

            void Done()
            {
                Uncoat();
                Vfx.Stop(root, 1.5f);
                // Destroying the component also runs OnDestroy, where Uncoat finds coat already
                // cleared.
                Destroy(this);
            }

            /// <summary>
            /// Also covers the case where the object is destroyed by other means, so the overlay
            /// and particles are not left behind.
            /// </summary>
            void OnDestroy()
            {
                Uncoat();
                if (root) Vfx.Stop(root, 1.5f);
            }
        }

        /// Carries its object from one point to another over Time seconds along an arc that
        /// peaks at Height halfway.
        class ArcMover : MonoBehaviour
        {
            public Vector3 From, To;
            public float Time = 0.3f, Height = 2;
            float age;

            void Update()
            {
                // The class's Time field hides UnityEngine.Time, hence the full name here.
                age += UnityEngine.Time.deltaTime;
                var t = Mathf.Clamp01(age / Time);
                // 4t(1 − t) is 0 at both ends and 1 at t = 0.5, so the lift peaks at Height
                // halfway. At t = 0.25 it is 0.75 × Height. Once t reaches 1 the object stays at
                // To.
                transform.position = Vector3.Lerp(From, To, t) + Vector3.up * Height * 4 * t * (1 - t);
            }
        }

        /// Follows a transform while Following is set and stops the effect once that transform
        /// is gone; destroys its object after Life seconds when Life is positive.
        class VfxLife : MonoBehaviour
        {
            public Transform Follow;
            public bool Following;
            public float Life;
            float age;

            /// <summary>
            /// Runs in LateUpdate, so it reads the target's position after that target has moved
            /// this frame.
            /// </summary>
            void LateUpdate()
            {
                age += UnityEngine.Time.deltaTime;
                if (Following)
                {
                    // When the followed transform is gone, the effect is stopped and this frame's
                    // Life check is skipped.
                    if (Follow) transform.position = Follow.position;
                    else { Vfx.Stop(gameObject, 1.5f); return; }
                }
                // A Life of zero or less never destroys the object here.
                if (Life > 0 && age >= Life) Destroy(gameObject);
            }
        }

        /// A cone laid on the ground: outline, hatch lines and a translucent fill, with a
        /// sweep line running out to the far edge, after which the rest fades out.
        class ConeMarker : MonoBehaviour
        {
            /// <summary>
            /// Tan widens the half-width per metre from Near at the origin. Sweep is the seconds
            /// the sweep line takes to reach Range.
            /// </summary>
            public Vector3 Origin, Dir;
            public float Range, Near, Tan, Sweep;
            readonly List<LineRenderer> hatch = new();
            /// <summary>
            /// Ground height at every Step along the centre line, filled once by MarchCentre before
            /// any other ground lookup.
            /// </summary>
            readonly List<float> centreY = new();
            LineRenderer outline, sweep;
            Material fillMat;
            Mesh fillMesh;
            const float FillAlpha = 0.38f, Step = 0.5f, Width = 0.28f, HatchWidth = 0.1f;
            float age;

            /// A point on the ground at a distance along the cone and an offset across it,
            /// searched from the height the centre line was marched at.
            Vector3 Ground(float along, float side)
            {
                // The cross product gives a horizontal vector across the cone; its length follows
                // Dir's, so side offsets are in metres only for a unit horizontal Dir.
                var seg = Vector3.Cross(Vector3.up, Dir);
                var pos = Origin + Dir * along + seg * side;
                // Picks the nearest marched sample: along = 3.2 with Step 0.5 rounds 6.4 to index
                // 6, the height found at 3.0 m.
                var i = Mathf.Clamp(Mathf.RoundToInt(along / Step), 0, centreY.Count - 1);
                pos.y = centreY.Count > 0 ? centreY[i] : Origin.y;
                // Casting from 4 above that height with length 10 finds ground up to 6 below it;
                // on a miss the marched height is kept.
                if (Physics.Raycast(pos + Vector3.up * 4, Vector3.down, out var gh, 10, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    pos = gh.point;
                // Every point is raised 0.12 so lines sit above the surface.
                return pos + Vector3.up * 0.12f;
            }

            void MarchCentre()
            {
                // Each sample casts from 3 above the previous ground height, so the march climbs
                // or descends slopes step by step, and a miss keeps the last height.
                var y = Origin.y;
                // Runs one Step past Range: Range 10 gives samples at 0 to 10.5, so the index for
                // the far edge is always filled.
                for (float d = 0; d <= Range + Step; d += Step)
                {
                    var p = Origin + Dir * d; p.y = y;
                    if (Physics.Raycast(p + Vector3.up * 3, Vector3.down, out var hit, 9, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) y = hit.point.y;
                    centreY.Add(y);
                }
            }

            /// <summary>
            /// Half-width at distance d: Near 1, Tan 0.5 and d 10 give 6.
            /// </summary>
            float Half(float d) => Near + d * Tan;

            /// A world-space line under this object.
            LineRenderer World(Color c, float width, int points, bool solid)
            {
                var go = new GameObject("line");
                go.transform.SetParent(transform, false);
                var line = go.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                // Solid lines use Vfx.Solid; the others use the tracer material.
                line.sharedMaterial = solid ? Vfx.Solid(c) : Mat("mat_tracer", c);
                line.startColor = line.endColor = c;
                line.widthMultiplier = width;
                line.positionCount = points;
                return line;
            }

            void Start()
            {
                MarchCentre();
                var spine = new List<Vector3>();
                // The outline runs up the left edge in 13 points, across the far edge in 11
                // interior points, and back down the right edge in 13 points, 37 in all, closed by
                // loop.
                for (int i = 0; i <= 12; i++) { var d = Range * i / 12; spine.Add(Ground(d, -Half(d))); }
                for (int i = 1; i < 12; i++) { var w = Mathf.Lerp(-Half(Range), Half(Range), i / 12f); spine.Add(Ground(Range, w)); }
                for (int i = 12; i >= 0; i--) { var d = Range * i / 12; spine.Add(Ground(d, Half(d))); }
                outline = World(moOrange, Width, spine.Count, true);
                outline.loop = true;
                outline.SetPositions(spine.ToArray());
                // Hatches fall every 2.5 m and stop at least 0.5 short of the far edge: Range 10
                // gives lines at 2.5, 5 and 7.5.
                for (float d = 2.5f; d < Range - 0.5f; d += 2.5f)
                {
                    var line = World(new Color(moOrange.r, moOrange.g, moOrange.b, 0.45f), HatchWidth, 5, true);
                    for (int i = 0; i < 5; i++)
                        line.SetPosition(i, Ground(d, Mathf.Lerp(-Half(d), Half(d), i / 4f)));
                    hatch.Add(line);
                }
                Fill();
                sweep = World(tracerHot, 0.35f, 5, false);
                // Running Update once here gives the sweep line real positions before its first
                // drawn frame.
                Update();
            }

            void Fill()
            {
                const int Rows = 16, Cols = 8;
                // A 17 by 9 vertex grid, 16 rows along the cone by 8 columns across.
                var v = new Vector3[(Rows + 1) * (Cols + 1)];
                for (int r = 0; r <= Rows; r++)
                {
                    var d = Range * r / Rows;
                    for (int c = 0; c <= Cols; c++)
                    {
                        var w = Mathf.Lerp(-Half(d), Half(d), c / (float)Cols);
                        // The fill sits 0.04 lower than the lines, 0.08 above ground in all, so
                        // the lines draw over it.
                        v[r * (Cols + 1) + c] = Ground(d, w) - Vector3.up * 0.04f;
                    }
                }
                var tris = new List<int>();
                for (int r = 0; r < Rows; r++)
                    for (int c = 0; c < Cols; c++)
                    {
                        var i = r * (Cols + 1) + c;
                        // Each cell becomes two triangles from its four corners, 256 triangles for
                        // the whole grid.
                        tris.AddRange(new[] { i, i + Cols + 1, i + 1, i + 1, i + Cols + 1, i + Cols + 2 });
                    }
                var mesh = fillMesh = new Mesh { vertices = v, triangles = tris.ToArray() };
                mesh.RecalculateBounds();
                var go = new GameObject("fill");
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = ShadowCastingMode.Off;
                // The material is a copy, so fading its alpha in Update changes only this cone's
                // fill.
                fillMat = new Material(Solid(new Color(sandEdge.r, sandEdge.g, sandEdge.b, FillAlpha)));
                mr.sharedMaterial = fillMat;
                // Vertices are already in world space, so the fill object is placed at the world
                // origin with no rotation to draw them where they were computed.
                go.transform.SetParent(transform, true);
                go.transform.position = Vector3.zero;
                go.transform.rotation = Quaternion.identity;
            }

            /// <summary>
            /// The mesh and material were created by this component and are destroyed with it.
            /// </summary>
            void OnDestroy() { if (fillMat) Destroy(fillMat); if (fillMesh) Destroy(fillMesh); }

            void Update()
            {
                age += UnityEngine.Time.deltaTime;
                var t = Mathf.Clamp01(age / Sweep);
                // Ease-out: halfway through Sweep, t = 0.5 gives 0.75, so the sweep line is
                // already three quarters of the way out.
                var ease = 1 - (1 - t) * (1 - t);
                var d = Range * ease;
                if (sweep)
                {
                    for (int i = 0; i < 5; i++)
                        sweep.SetPosition(i, Ground(d, Mathf.Lerp(-Half(d), Half(d), i / 4f)));
                    // After Sweep the line is kept at zero width instead of being destroyed.
                    sweep.widthMultiplier = age < Sweep ? 0.35f : 0;
                }
                // Stays 1 until Sweep ends, then falls to 0 over one second: Sweep 0.6 and age 1.1
                // give 0.5. The object itself is not destroyed here.
                var fade = Mathf.Clamp01(1 - (age - Sweep) / 1);
                if (outline) outline.widthMultiplier = Width * fade;
                if (fillMat)
                {
                    var fc = fillMat.color; fc.a = FillAlpha * fade; fillMat.color = fc;
                }
                foreach (var h in hatch)
                    if (h) h.widthMultiplier = HatchWidth * fade;
            }
        }

        /// Constant spin about the world up axis.
        class Spin : MonoBehaviour { public float DegPerSec; void Update() => transform.Rotate(0, DegPerSec * UnityEngine.Time.deltaTime, 0, Space.World); }

        /// Swells and shrinks the scale by 15 percent on a sine.
        class Pulse : MonoBehaviour
        {
            /// <summary>
            /// The sine period is 2 / Speed seconds, two thirds of a second at the default 3. Scale
            /// stays between 0.85 and 1.15.
            /// </summary>
            public float Speed = 3;
            /// <summary>
            /// Overwrites localScale outright, so any scale set before this component was added is
            /// lost.
            /// </summary>
            void Update() => transform.localScale = Vector3.one * (1 + 0.15f * Mathf.Sin(UnityEngine.Time.time * Speed * Mathf.PI));
        }

        /// Shrinks from full size to To over Over seconds.
        class Shrink : MonoBehaviour
        {
            /// <summary>
            /// Always starts from scale 1, not from the current scale.
            /// </summary>
            public float To = 0.1f, Over = 1.5f;
            float age;
            void Update() { age += UnityEngine.Time.deltaTime; transform.localScale = Vector3.one * Mathf.Lerp(1, To, Mathf.Clamp01(age / Over)); }
        }

        /// Expanding ring: scales out with ease out and thins as it goes.
        class RingGrow : MonoBehaviour
        {
            public float From, To, Life, Width;
            float age;
            LineRenderer lr;
            void Awake() { lr = GetComponent<LineRenderer>(); }
            void Update()
            {
                age += UnityEngine.Time.deltaTime;
                var t = Mathf.Clamp01(age / Life);
                var e = 1 - (1 - t) * (1 - t);
                transform.localScale = Vector3.one * Mathf.Lerp(From, To, e);
                // The width fades to zero and is divided by the current scale: From 1, To 5, Life
                // 1 and Width 0.4 at t = 0.5 give scale 4 and width 0.4 × 0.5 / 4 = 0.05. The 0.01
                // floor prevents dividing by a zero scale.
                lr.widthMultiplier = Width * (1 - t) / Mathf.Max(0.01f, transform.localScale.x);
            }
        }

        /// Grows from From to To over each Period, starting slow, then starts over.
        class DomeSweep : MonoBehaviour
        {
            public float From, To, Period = 1;
            float age;
            void Update()
            {
                age += UnityEngine.Time.deltaTime;
                // The remainder restarts every Period, and squaring t eases in: Period 1 and age
                // 1.5 give t = 0.5, a quarter of the way from From to To.
                var t = (age % Period) / Period;
                transform.localScale = Vector3.one * Mathf.Lerp(From, To, t * t);
            }
        }

        /// A jagged line between A and B, redrawn every 0.04 seconds and thinning out over
        /// its life.
        class BoltFx : MonoBehaviour
        {
            public Vector3 A, B;
            public int Segments;
            public float Jitter, Life, Width;
            float age, next;
            LineRenderer lr;
            void Awake() { lr = GetComponent<LineRenderer>(); }
            void Update()
            {
                age += UnityEngine.Time.deltaTime;
                // Width fades every frame, while the shape below is redrawn only every 0.04
                // seconds, 25 times a second.
                lr.widthMultiplier = Width * Mathf.Clamp01(1 - age / Life);
                if (age < next) return;
                next = age + 0.04f;
                lr.positionCount = Segments + 1;
                var side = Vector3.Cross(B - A, Vector3.up).normalized;
                // A vertical A to B makes the cross product zero, so world right is used instead.
                if (side.sqrMagnitude < 0.01f) side = Vector3.right;
                // A second axis perpendicular to both the segment and side, so jitter spreads in
                // two directions around the line.
                var along = Vector3.Cross(side, B - A).normalized;
                for (int i = 0; i <= Segments; i++)
                {
                    var u = (float)i / Segments;
                    var p = Vector3.Lerp(A, B, u);
                    // Endpoints stay fixed, and the sine tapers the jitter so the middle point (u
                    // = 0.5) gets the full Jitter on each axis.
                    if (i > 0 && i < Segments) p += (side * UnityEngine.Random.Range(-1f, 1f) + along * UnityEngine.Random.Range(-1f, 1f)) * Jitter * Mathf.Sin(u * Mathf.PI);
                    lr.SetPosition(i, p);
                }
            }
        }

        /// <summary>
        /// Every 0.05 to 0.12 seconds it fires Count bolts from its position to random points
        /// between half and the full Radius away in any direction, with jitter scaled to Radius ×
        /// 0.2.
        /// </summary>
        class Crackle : MonoBehaviour
        {
            public Color Color;
            public float Radius = 2;
            public int Count = 3;
            public bool Recolor;
            float next;
            void Update()
            {
                if (UnityEngine.Time.time < next) return; next = UnityEngine.Time.time + UnityEngine.Random.Range(0.05f, 0.12f);
                for (int i = 0; i < Count; i++)
                {
                    var t = transform.position + UnityEngine.Random.onUnitSphere * Radius * UnityEngine.Random.Range(0.5f, 1f);
                    Vfx.Bolt(transform.position, t, Color, 0.12f, 0.08f, 5, Radius * 0.2f, Recolor);
                }
            }
        }

        /// <summary>
        /// Moves linearly from From to To over Time seconds, then holds at To.
        /// </summary>
        class Mover : MonoBehaviour { public Vector3 From, To; public float Time = 0.1f; float age; void Update() { age += UnityEngine.Time.deltaTime; transform.position = Vector3.Lerp(From, To, Mathf.Clamp01(age / Time)); } }

        /// <summary>
        /// Captures the width of the first LineRenderer on itself or a child at Start and fades it
        /// linearly to zero over Life seconds.
        /// </summary>
        class FadeLine : MonoBehaviour { public float Life = 0.25f; float age, w; LineRenderer lr; void Start() { lr = GetComponentInChildren<LineRenderer>(); if (lr) w = lr.widthMultiplier; } void Update() { age += UnityEngine.Time.deltaTime; if (lr) lr.widthMultiplier = w * Mathf.Clamp01(1 - age / Life); } }

        /// <summary>
        /// Ramps intensity from the value found in Awake to To over Over seconds, then keeps
        /// flickering around To, with each frame scaled by a random 0.85 to 1.1.
        /// </summary>
        class GrowLight : MonoBehaviour { public float To = 8, Over = 3; float age, from; Light l; void Awake() { l = GetComponent<Light>(); from = l ? l.intensity : 0; } void Update() { age += UnityEngine.Time.deltaTime; if (l) l.intensity = Mathf.Lerp(from, To, Mathf.Clamp01(age / Over)) * UnityEngine.Random.Range(0.85f, 1.1f); } }

        /// Stops the effect it is on after a delay.
        class StopAfter : MonoBehaviour { public float After; float age; void Update() { age += UnityEngine.Time.deltaTime; if (age >= After) { Destroy(this); Vfx.Stop(gameObject, 1); } } }

        /// <summary>
        /// Each frame the intensity jumps to a random 0.6 to 1.2 times the intensity read in Awake,
        /// with no smoothing between frames.
        /// </summary>
        class Flicker : MonoBehaviour { Light l; float base_; void Awake() { l = GetComponent<Light>(); base_ = l.intensity; } void Update() { if (l) l.intensity = base_ * UnityEngine.Random.Range(0.6f, 1.2f); } }
    }
}
