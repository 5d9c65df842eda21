/*
 * Shared look data and small building blocks for the Vfx effects. Colour constants are built from
 * floats, Color32 bytes or Hex strings, alongside normalised rectangles and dictionaries keyed by
 * name, texture, colour or material, plus a ground-snap helper and a goo-piece builder. SandedFx
 * attaches to a character, spawns spinning sand emitters and a permanent overlay, and removes both
 * once the body dies or no disarm buff has been on it for 0.3 seconds. ArcMover carries an object
 * along a parabola, VfxLife keeps a count of live effects and handles following and timed
 * destruction, and ConeMarker samples terrain heights so its marks hug the ground.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain
{
    public static partial class Vfx
    {
        /// <summary>
        /// Finds the ground under the horizontal position of at and returns it as an offset from
        /// centre, not as a world point. The ray starts max(3, 0.6 × radius) above centre and
        /// travels 2.5 times that far. For radius 10 it starts 6 above centre and reaches 9 below
        /// it. On a miss the normal is up and the point sits 0.05 above centre height.
        /// </summary>
        private static Vector3 GroundAt(Vector3 at, out Vector3 normal, Vector3 centre, float radius)
        {
            var height = Mathf.Max(3f, radius * 0.6f);
            var from = new Vector3(at.x, centre.y + height, at.z);
            if (Physics.Raycast(from, Vector3.down, out var hit, height * 2.5f, LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore))
            {
                // A hit counts as unusable when it lies too far above or below centre, or on a
                // surface steeper than normal.y 0.45. It is then reported with a downward normal.
                // For radius 10 the height limit is max(1.5, 2.5) = 2.5.
                normal = Mathf.Abs(hit.point.y - centre.y) > Mathf.Max(1.5f, radius * 0.25f) || hit.normal.y < 0.45f
                    ? Vector3.down
                    : hit.normal;
                // The point is nudged 0.05 along the surface normal so anything placed there sits
                // just off the ground.
                return hit.point + hit.normal * 0.05f - centre;
            }

            normal = Vector3.up;
            return new Vector3(at.x, centre.y + 0.05f, at.z) - centre;
        }

        /// <summary>
        /// Builds one child named "piece" under parent, with position and scale both multiplied by
        /// size. For pos (1, 0, 0), scale (0.5, 0.5, 0.5) and size 2, the piece sits at local (2,
        /// 0, 0) with scale 1.
        /// </summary>
        private static void Piece(Vector3 pos, Vector3 scale, Transform parent, float size, float ooze = 0.04f,
            bool wobble = false)
        {
            var o = new GameObject("piece");
            o.transform.SetParent(parent, false);
            o.transform.localPosition = pos * size;
            // GooBall is called before the scale is assigned, so whatever it writes to localScale
            // is replaced by the next line.
            Vfx.GooBall(o.transform, 1f, false, ooze);
            o.transform.localScale = scale * size;
            if (wobble)
            {
                var w = o.AddComponent<Wobble>();
                // Wobble receives the same final scale as its Base, matching the scale just set on
                // the transform.
                w.Base = scale * size;
            }
        }

        /// <summary>
        /// Normalised rectangles given as x, y, width and height in 0..1. arcA spans x 0.015 to
        /// 0.256 and arcB spans x 0.501 to 0.723, so the two do not overlap.
        /// </summary>
        private static readonly Rect arcA = new Rect(0.015f, 0.005f, 0.241f, 0.891f);

        private static readonly Rect arcB = new Rect(0.501f, 0.026f, 0.222f, 0.942f);

        private static readonly Color victorRed = new Color(0.9f, 0.18f, 0.4f);

        private static readonly Color victorViolet = new Color(0.45f, 1f, 0.2f);

        private static readonly Color victorArc = new Color(0.82f, 1f, 0.55f);

        private static readonly Color victorBlood = new Color(0.7f, 0.05f, 0.12f);

        private static readonly Color victorDust = new Color(0.6f, 0.5f, 0.45f);

        private static readonly Color victorBolt = new Color(0.5f, 1f, 0.25f);

        private static readonly Color victorField = new Color(0.3f, 0.85f, 0.15f);

        /// <summary>
        /// Color32 bytes are divided by 255 on conversion, so 110 becomes about 0.431.
        /// </summary>
        private static readonly Color gooDeep = new Color32(12, 33, 8, 255);

        private static readonly Color gooBase = new Color32(42, 110, 30, 255);

        private static readonly Color gooSheen = new Color32(98, 216, 127, 255);

        private static readonly Color gooRim = new Color32(115, 255, 150, 255);

        /// <summary>
        /// Lerp at 0.3 keeps 70% of the first colour and takes 30% of the second. The red channel
        /// works out to 98 × 0.7 + 42 × 0.3 = 81.2 in byte terms. The byte values repeat those of
        /// gooSheen and gooBase rather than reading those fields.
        /// </summary>
        private static readonly Color sheenDeep =
            Color.Lerp(new Color32(98, 216, 127, 255), new Color32(42, 110, 30, 255), 0.3f);

        /// <summary>
        /// A first-in, first-out queue, so the oldest stored object is the first one dequeued.
        /// </summary>
        private static readonly Queue<GameObject> stains = new Queue<GameObject>();

        /// <summary>
        /// Hex takes a second argument for alpha. Where the second argument is left out, the
        /// overload's own default alpha applies.
        /// </summary>
        private static readonly Color gooFlash = Hex("47E83C", 1f);

        private static readonly Color gooShock = Hex("15AA15", 1f);

        private static readonly Color gooBit = Hex("24EB38", 1f);

        private static readonly Color gooBitDeep = Hex("073514", 1f);

        private static readonly Color gooSteam = Hex("42B419", 0.35f);

        private static readonly Color wraithViolet = new Color(0.56f, 0.31f, 0.85f);

        private static readonly Color wraithDeep = new Color(0.33f, 0.12f, 0.6f);

        private static readonly Color wraithLilac = new Color(0.8f, 0.62f, 1f);

        private static readonly Color wraithMagenta = new Color(0.86f, 0.42f, 1f);

        private static readonly Color wraithSmoke = new Color(0.78f, 0.52f, 1f, 1f);

        private static readonly Color wraithSmokeDark = new Color(0.55f, 0.3f, 0.9f, 0.95f);

        private static readonly Color wraithBad = new Color(1f, 0.3f, 0.35f, 0.8f);

        /// <summary>
        /// Four colours, the same count as cardSuits.
        /// </summary>
        private static readonly Color[] cardColors =
        {
            new Color(0.92f, 0.12f, 0.16f), new Color(1f, 0.8f, 0.28f),
            new Color(0.6f, 0.85f, 1f), new Color(1f, 0.5f, 0.15f),
        };

        /// <summary>
        /// Holds each of 0, 1, 2 and 3 exactly once.
        /// </summary>
        private static readonly int[] cardSuits = { 2, 1, 3, 0 };

        private static readonly Dictionary<string, Material> symbolMats = new Dictionary<string, Material>();

        private static readonly Dictionary<string, Material> baseMats = new Dictionary<string, Material>();

        private static readonly Dictionary<string, Material> tinted = new Dictionary<string, Material>();

        private static readonly Color fireOrange = new Color(1f, 0.48f, 0.12f);

        private static readonly Color fireYellow = new Color(1f, 0.8f, 0.35f);

        private static readonly Color bombYellow = new Color(1f, 0.9f, 0.15f);

        private static readonly Color sandTan = new Color32(0xEC, 0xDA, 0xBA, 0xFF);

        private static readonly Color sandDark = new Color32(0xB9, 0xA6, 0x84, 0xFF);

        private static readonly Color sandEdge = new Color32(0xDC, 0xAA, 0x72, 0xFF);

        private static readonly Color moOrange = new Color32(0xE2, 0x84, 0x20, 0xFF);

        private static readonly Color moLight = new Color32(0xFF, 0x91, 0x1C, 0xFF);

        private static readonly Color dirt = new Color32(0x8D, 0x58, 0x3C, 0xFF);

        private static readonly Color crack = new Color32(0x33, 0x2E, 0x29, 0xDC);

        private static readonly Color hotCrack = new Color32(0xED, 0x6B, 0x14, 0xFF);

        private static readonly Color krillOrange = new Color32(0xFF, 0x93, 0x41, 0xFF);

        private static readonly Color krillArc = new Color32(0xFE, 0xD7, 0x76, 0xFF);

        private static readonly Color tracerHot = new Color32(0xFF, 0xD4, 0x55, 0xFF);

        private static readonly Color smokeGrey = new Color32(0x9C, 0x9C, 0x9C, 0xA0);

        private static readonly Color frenzyRed = new Color32(0xE8, 0x26, 0x1C, 0xFF);

        private static readonly Color frenzyEmber = new Color32(0xFF, 0x5C, 0x28, 0xFF);

        private static readonly Color abBlue = Hex("2982EE");

        private static readonly Color abSky = Hex("5CD1FF");

        private static readonly Color abPale = Hex("C3DFFF");

        private static readonly Color abDeep = Hex("0D3871");

        private static readonly Color abLeap = Hex("5787FF");

        private static readonly Color abDust = Hex("AEA798", 0.7f);

        private static readonly Color abDustDark = Hex("8E8376", 0.6f);

        private static readonly Color abPage = Hex("EBDBC2");

        private static readonly Color abCrimson = Hex("CD3259");

        private static readonly Color abMuzzle = Hex("FF8B24");

        private static readonly Color abMuzzleHot = Hex("FFC95C");

        private static readonly Color babaViolet = Hex("9740F4");

        private static readonly Color babaDeep = Hex("6D1EB7");

        private static readonly Color babaNight = Hex("251957");

        private static readonly Color babaMagenta = Hex("E251FF");

        private static readonly Color babaHot = Hex("FB36FF");

        private static readonly Color babaPink = Hex("FF68FA");

        private static readonly Color babaThread = Hex("A813CA");

        private static readonly Color babaLilac = Hex("C665FF");

        private static readonly Color babaTeal = Hex("39E0D7");

        private static readonly Color babaDust = Hex("A29DA7");

        private static readonly Color babaSpeed = Hex("7E3F9C");

        private static readonly Color babaBread = Hex("ECE4D3");

        private static readonly Color babaCrust = Hex("D2B18E");

        private static readonly Color babaSmoke = Hex("73479D");

        private static readonly Color billyPink = new Color(0.95f, 0.32f, 0.72f);

        private static readonly Color billyHot = new Color(1f, 0.75f, 0.9f);

        private static readonly Color billyMagenta = new Color(0.64f, 0.24f, 0.53f);

        private static readonly Color billyDust = new Color(0.62f, 0.56f, 0.48f, 0.65f);

        private static readonly Color billyGrit = new Color(0.72f, 0.66f, 0.58f);

        private static readonly Color billySpike = Hex("FBEB79");

        private static readonly Color billyHorn = Hex("EFCF6F");

        private static readonly Color billyGold = Hex("F4C03F");

        private static readonly Color billyViolet = Hex("A24BFF");

        private static readonly Color billyRose = Hex("DF7494");

        private static readonly Color[] rockColors =
        {
            new Color(0.42f, 0.39f, 0.35f), new Color(0.55f, 0.5f, 0.44f),
            new Color(0.33f, 0.3f, 0.27f), new Color(0.48f, 0.42f, 0.36f),
        };

        /// <summary>
        /// Keys compare by exact channel values, so a colour that differs in any channel gets its
        /// own entry.
        /// </summary>
        private static readonly Dictionary<Color, Material> rockMats = new Dictionary<Color, Material>();

        private static readonly Color orbTrail = Hex("16C786", 1f);

        private static readonly Color orbMote = Hex("30DBBE", 1f);

        private static readonly Color orbMoteDeep = Hex("025C41", 1f);

        private static readonly Color orbClaim = Hex("11D9C8", 1f);

        private static readonly Color orbPale = Hex("9ED6F5", 1f);

        private static readonly Color infEmber = Hex("FFA23F");

        private static readonly Color infEmberDeep = Hex("4F0900");

        private static readonly Color infRed = Hex("DC143C");

        private static readonly Color infTar = Hex("0F0906", 0.9f);

        private static readonly Color infTarBrown = Hex("5E2700", 0.8f);

        private static readonly Dictionary<string, Texture2D> fxTex = new Dictionary<string, Texture2D>();

        private static readonly Dictionary<string, Material> fxMats = new Dictionary<string, Material>();

        private static readonly Color hazeAmber = Hex("F69936");

        private static readonly Color hazeHot = Hex("FFCF78");

        private static readonly Color hazeDeep = Hex("CC4F1A");

        private static readonly Color hazeSand = Hex("D9A066");

        private static readonly Color hazeInk = Hex("140A22", 0.85f);

        private static readonly Color hazeFleck = Hex("60308D");

        private static readonly Color hazeEdge = Hex("7895EE");

        private static readonly Color hazeFlash = Hex("F1D2AF");

        private static readonly Color paigeGhost = new Color(0.38f, 1f, 0.62f);

        private static readonly Color paigePale = new Color(0.78f, 1f, 0.86f);

        private static readonly Color paigeDeep = new Color(0.1f, 0.75f, 0.38f);

        private static readonly Color paigeFire = new Color(0.68f, 0.93f, 0.22f);

        private static readonly Color paigeMist = new Color(0.55f, 1f, 0.75f, 0.55f);

        /// <summary>
        /// Keyed by texture instance rather than by name, unlike the string-keyed dictionaries
        /// beside it.
        /// </summary>
        private static readonly Dictionary<Texture, Material> spiritMats = new Dictionary<Texture, Material>();

        private static readonly Dictionary<string, Material> paigeTexMats = new Dictionary<string, Material>();

        private static readonly Dictionary<string, Texture2D> paigeAlphaTex = new Dictionary<string, Texture2D>();

        private static readonly Color pocketSpirit = Hex("4CDECD");

        private static readonly Color pocketPale = Hex("8AFFEB");

        private static readonly Color pocketDeep = Hex("06534B");

        private static readonly Color pocketSmoke = new Color(0.37f, 0.9f, 0.84f, 1f);

        private static readonly Color pocketRed = new Color(1f, 0.22f, 0.28f);

        private static readonly Color pocketTeal = new Color(0.25f, 0.95f, 0.8f);

        private static readonly Color pocketTealDeep = new Color(0.1f, 0.6f, 0.55f);

        private static readonly Color treasure = new Color(0.4f, 1f, 0.35f);

        private static readonly Color gold = new Color(1f, 0.82f, 0.3f);

        private static readonly Color slime = new Color(0.5f, 0.66f, 0.32f);

        private static readonly Color water = new Color(0.66f, 0.85f, 0.95f);

        private static readonly Color pocketSlime = Hex("14A693", 0.8f);

        private static readonly Color pocketSlimeDark = Hex("06201D", 0.7f);

        private static readonly Color frogSlime = Hex("5FA01A", 0.8f);

        private static readonly Color frogSlimeDark = Hex("12200A", 0.7f);

        private static readonly Color ratGold = new Color(0.79f, 0.64f, 0.15f);

        private static readonly Color ratBrass = new Color(1f, 0.78f, 0.38f);

        private static readonly Color ratGrime = new Color(0.36f, 0.31f, 0.24f);

        private static readonly Color ratSewer = new Color(0.45f, 0.62f, 0.2f);

        private static readonly Color ratBlood = new Color(0.75f, 0.12f, 0.1f);

        private static readonly Color ratSmoke = new Color(0.42f, 0.4f, 0.37f, 0.8f);

        private static readonly Color ratAmber = Hex("F4A142");

        private static readonly Color ratDeepAmber = Hex("D5852A");

        private static readonly Color ratHot = Hex("FFB340");

        private static readonly Color ratSparkA = Hex("F9BF89");

        private static readonly Color ratSparkB = Hex("C7412A");

        private static readonly Color ratCream = Hex("FDD8A0");

        private static readonly Color ratDust = Hex("8D7F6E", 0.7f);

        private static readonly Color ratDustDark = Hex("51493D", 0.4f);

        private static readonly Color ratBite = Hex("F84909");

        private static readonly Color sevenAmber = Hex("FFA53F");

        private static readonly Color sevenGold = Hex("FFCE89");

        private static readonly Color sevenDeep = Hex("FA703E");

        private static readonly Color sevenZap = Hex("F3B137");

        private static readonly Color sevenBlue = Hex("6AB2FF");
        /// <summary>
        /// These declarations carry no access modifier, so they default to private like the fields
        /// around them. They use target-typed new instead of the Color constructor name.
        /// </summary>
        static readonly Color hazePink = new(1f, 0.37f, 0.64f);
        static readonly Color hazeViolet = new(0.62f, 0.42f, 1f);
        static readonly Color abramsRed = new(1f, 0.35f, 0.15f);
        static readonly Color abramsDust = new(0.62f, 0.52f, 0.42f);
        static readonly Color chargeYellow = new(1f, 0.80f, 0.20f);
        static readonly Color chargeHot = new(1f, 0.95f, 0.70f);
        static readonly Color sevenYellow = new(1f, 0.85f, 0.20f);

        private static readonly Color sevenWhite = Hex("CBDCFF");

        private static readonly Color sevenBoltBlue = Hex("53B8F8");

        private static readonly Dictionary<string, Texture2D> ramps = new Dictionary<string, Texture2D>();

        /// <summary>
        /// A public, mutable static that starts at 1 and is shared by all code that reads it.
        /// </summary>
        public static float Quality = 1f;

        private static readonly Color minaCrimson = new Color(0.88f, 0.07f, 0.2f);

        private static readonly Color minaBlood = new Color(0.55f, 0.02f, 0.07f);

        private static readonly Color minaRose = new Color(1f, 0.32f, 0.42f);

        private static readonly Color minaDark = new Color(0.22f, 0.02f, 0.05f, 0.9f);

        private static readonly Color minaSmoke = new Color(0.45f, 0.06f, 0.1f, 0.85f);

        private static readonly Color minaGlow = new Color(1f, 0.12f, 0.2f);

        private static readonly Color minaRing = new Color(0.5f, 0.02f, 0.06f, 0.7f);

        /// <summary>
        /// Maps a string key to a float value.
        /// </summary>
        private static readonly Dictionary<string, float> lastPlayed = new Dictionary<string, float>();

        private static readonly Dictionary<Material, Color> glowColor = new Dictionary<Material, Color>();

        private static readonly Color moSand = Hex("ECDABA", 0.55f);

        private static readonly Color moSandMid = Hex("C7B18D", 0.5f);

        private static readonly Color moSandDeep = Hex("AC9371", 0.5f);

        private static readonly Color moSandEnd = Hex("B9A684", 0.15f);

        private static readonly Color moDebris = Hex("8D583C", 1f);

        private static readonly Color moDebrisGrey = Hex("6A6A6A", 1f);

        private static readonly Color moDarkGround = Hex("19060C", 0.8f);

        private static readonly Color moBurst = Hex("FE843E", 1f);

        private static readonly Color moHotGround = Hex("ED6B14", 0.7f);

        private static readonly Color moRing = Hex("FC7208", 1f);

        private static readonly Color krillRing = Hex("F97D3A", 1f);

        private static readonly Color krillHot = Hex("FED776", 1f);

        private static readonly Color krillDeep = Hex("FF9B22", 1f);

        /// <summary>
        /// Three normalised rectangles in x, y, width and height form. The second starts at x 0.521
        /// and so lies to the right of the other two.
        /// </summary>
        private static readonly Rect[] flameLicks =
        {
            new Rect(0.093f, 0.005f, 0.3f, 0.475f),
            new Rect(0.521f, 0.068f, 0.263f, 0.356f),
            new Rect(0.138f, 0.534f, 0.24f, 0.442f),
        };

        /// <summary>
        /// Sand effect that lives on a character. Start builds the emitters and overlay, Update
        /// decides when the disarm state has lapsed, and Done or OnDestroy releases both.
        /// </summary>
        private sealed class SandedFx : MonoBehaviour
        {
            private CharacterBody body;
            private GameObject root;
            private float idle;
            private TemporaryOverlayInstance coat;
            /// <summary>
            /// Static, so every SandedFx instance shares one overlay material, created the first
            /// time any of them calls Coat.
            /// </summary>
            private static Material coatMat;

            private void Start()
            {
                body = GetComponent<CharacterBody>();
                if (!body)
                {
                    // Without a CharacterBody on the same object there is nothing to track, so the
                    // component removes itself before building any effects.
                    Destroy(this);
                    return;
                }

                // The radius is floored at 0.6, so small bodies still get a visible ring. The
                // effect root sits one radius above the body's core.
                var radius = Mathf.Max(0.6f, body.radius);
                var at = body.corePosition + Vector3.up * radius;
                // The root is parented to the core transform when there is one, otherwise to this
                // object, so the effect moves with the character.
                root = Vfx.Root(at, 0f, body.coreTransform ? body.coreTransform : transform);

                var spin = new GameObject("spin");
                spin.transform.SetParent(root.transform, false);
                // The spinning child is raised a further radius above the root and turns at 300
                // degrees per second.
                spin.transform.localPosition = Vector3.up * radius;
                spin.AddComponent<Spin>().DegPerSec = 300f;

                // The cloud and grit emitters are attached to the spinning child with World =
                // false. Their ring-shaped particles therefore rotate with it instead of being
                // left behind in world space.
                Vfx.Emit(spin, new P
                {
                    Mat = Vfx.Soft("fx_cloud", Color.white, null), Rate = 8f, LifeMin = 0.6f, LifeMax = 0.9f,
                    SpeedMin = 0.1f, SpeedMax = 0.3f, SizeMin = 0.5f, SizeMax = 0.85f,
                    A = moSand, B = moSandEnd, Shape = Vfx.Shape.Ring, Radius = radius * 1.2f, World = false,
                    Size0 = 0.6f, Size1 = 1.3f, FadeIn = 0.15f, FadeOutFrom = 0.4f, Max = 9,
                }, "clouds");
                Vfx.Emit(spin, new P
                {
                    Mat = Vfx.Mat("mat_spark", sandEdge), Rate = 22f, LifeMin = 0.4f, LifeMax = 0.5f,
                    SpeedMin = 0.2f, SpeedMax = 0.4f, SizeMin = 0.07f, SizeMax = 0.1f,
                    A = Hex("FFBF9A", 1f), B = Hex("EC9749", 1f), Shape = Vfx.Shape.Ring, Radius = radius * 1.2f,
                    World = false, Max = 12,
                }, "grit");
                // Falling flecks are emitted from the non-spinning root with gravity 1.5, using an
                // 8 × 8 tile sheet.
                Vfx.Emit(root, new P
                {
                    Mat = Vfx.Soft("fx_fleks", Color.white, null), Rate = 9f, LifeMin = 0.5f, LifeMax = 0.8f,
                    SpeedMin = 0.2f, SpeedMax = 0.6f, SizeMin = 0.08f, SizeMax = 0.16f,
                    A = sandTan, B = sandDark, Radius = radius, Gravity = 1.5f, FadeIn = 0.02f, FadeOutFrom = 0.8f,
                    TilesX = 8, TilesY = 8, Max = 8,
                }, "pour");

                Coat();
            }

            /// <summary>
            /// Adds a sand overlay to the character model. When the model locator or CharacterModel
            /// is missing it returns early, and the particle effects keep running without an
            /// overlay.
            /// </summary>
            private void Coat()
            {
                var model = body.modelLocator && body.modelLocator.modelTransform
                    ? body.modelLocator.modelTransform.GetComponent<CharacterModel>()
                    : null;
                if (!model)
                {
                    return;
                }

                if (!coatMat)
                {
                    // new Material(source) makes a copy, so setting _TintColor below changes only
                    // this overlay material and not the one Vfx.Mat returned.
                    coatMat = new Material(Vfx.Mat("mat_sand_overlay", sandEdge));
                    // The tint is set only when the shader exposes _TintColor, since other shaders
                    // would not have that property.
                    if (coatMat.HasProperty("_TintColor"))
                    {
                        coatMat.SetColor("_TintColor", sandEdge);
                    }
                }

                coat = TemporaryOverlayManager.AddOverlay(model.gameObject);
                // Infinite duration, no alpha animation and no self-removal mean the overlay stays
                // on the model until Uncoat takes it off.
                coat.duration = float.PositiveInfinity;
                coat.animateShaderAlpha = false;
                coat.destroyComponentOnEnd = false;
                coat.originalMaterial = coatMat;
                coat.AddToCharacterModel(model);
            }

            /// <summary>
            /// Removes the overlay by its manager index when it has one; otherwise it cleans up the
            /// overlay directly. Clearing coat afterwards makes a second call, such as Done
            /// followed by OnDestroy, do nothing.
            /// </summary>
            private void Uncoat()
            {
                if (coat == null)
                {
                    return;
                }

                if (coat.managerIndex >= 0)
                {
                    TemporaryOverlayManager.RemoveOverlay(coat.managerIndex);
                }
                else
                {
                    coat.CleanupEffect();
                }

                coat = null;
            }

            private void Update()
            {
                // Ends the effect at once when the body is gone or its health component reports it
                // dead.
                if (!body || !body.healthComponent || !body.healthComponent.alive)
                {
                    Done();
                    return;
                }

                var disarmed = false;
                // Scans every buff row and stops at the first one flagged Disarm that has at least
                // one stack on this body.
                foreach (var row in Sheets.BuffRow.All)
                {
                    if (row.Disarm && Buffs.Count(body, row.Id) > 0)
                    {
                        disarmed = true;
                        break;
                    }
                }

                if (!disarmed)
                {
                    // Gaps are tolerated for up to 0.3 seconds of accumulated frame time. A disarm
                    // buff that drops for 0.2 seconds and returns keeps the effect alive, because
                    // any disarmed frame resets idle to zero.
                    idle += Time.deltaTime;
                    if (idle > 0.3f)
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
            /// Removes the overlay, passes the root to Vfx.Stop with 1.5 seconds, then destroys
            /// this component. OnDestroy then runs with coat already cleared.
            /// </summary>
            private void Done()
            {
                Uncoat();
                Vfx.Stop(root, 1.5f);
                Destroy(this);
            }

            /// <summary>
            /// Covers removal that does not go through Done, such as the character being destroyed,
            /// so the overlay and emitters are still released. The root check guards against it
            /// having been destroyed together with its parent.
            /// </summary>
            private void OnDestroy()
            {
                Uncoat();
                if (root)
                {
                    Vfx.Stop(root, 1.5f);
                }
            }
        }

        /// <summary>
        /// Moves its object from From to To over Time seconds, adding an arc whose peak is Height.
        /// It sets the position every frame, so once t reaches 1 the object stays at To.
        /// </summary>
        private sealed class ArcMover : MonoBehaviour
        {
            public Vector3 From;
            public Vector3 To;
            private float age;

            private void Update()
            {
                // UnityEngine.Time is spelled out because the public field named Time below hides
                // the Time class inside this type.
                age += UnityEngine.Time.deltaTime;
                var t = Mathf.Clamp01(age / Time);
                // 4 × Height × t × (1 − t) is zero at both ends and equals Height at t = 0.5. With
                // Time 0.3 and Height 2, at age 0.15 the object is halfway along and 2 units up.
                transform.position = Vector3.Lerp(From, To, t) + Vector3.up * Height * 4f * t * (1f - t);
            }

            public float Time = 0.3f;
            public float Height = 2f;
        }

        /// <summary>
        /// Per-effect lifetime helper. It counts live instances in Vfx.Alive, can pin its object to
        /// a target each frame, and destroys the object after Life seconds.
        /// </summary>
        private sealed class VfxLife : MonoBehaviour
        {
            public Transform Follow;
            public bool Following;
            public float Life;
            private float age;

            private void OnEnable()
            {
                // Enable and disable are paired, and destroying an enabled object also fires
                // OnDisable, so Alive counts exactly the currently enabled instances.
                Vfx.Alive++;
            }

            private void OnDisable()
            {
                Vfx.Alive--;
            }

            /// <summary>
            /// Runs in LateUpdate so the follow happens after other scripts have moved the target
            /// that frame.
            /// </summary>
            private void LateUpdate()
            {
                age += Time.deltaTime;
                if (Following)
                {
                    if (Follow)
                    {
                        transform.position = Follow.position;
                    }
                    else
                    {
                        // When the followed target is destroyed, the effect is passed to Vfx.Stop
                        // with 1.5 seconds instead of being left floating. The return skips the
                        // lifetime check for that frame.
                        Vfx.Stop(gameObject, 1.5f);
                        return;
                    }
                }

                // A Life of zero or less disables timed destruction, leaving the object to be
                // ended by other code. age still accumulates meanwhile.
                if (Life > 0f && age >= Life)
                {
                    Destroy(gameObject);
                }
            }
        }

        private sealed partial class ConeMarker : MonoBehaviour
        {
            public Vector3 Origin;
            public Vector3 Dir;
            public float Range;
            public float Near;
            /// <summary>
            /// Half-width grows by Tan per unit of distance from Near at the origin; see Half.
            /// </summary>
            public float Tan;
            public float Sweep;
            private LineRenderer outline;
            private LineRenderer sweep;
            private Material fillMat;
            private const float FillAlpha = 0.38f;
            private float age;
            /// <summary>
            /// Spacing in world units between the terrain-height samples stored in centreY.
            /// </summary>
            private const float Step = 0.5f;
            private const float Width = 0.28f;
            private const float HatchWidth = 0.1f;

            /// <summary>
            /// Returns a ground point at distance along from Origin and offset side to the right of
            /// Dir. Right comes from Cross(up, Dir), so Dir is expected to have a horizontal
            /// component.
            /// </summary>
            private Vector3 Ground(float along, float side)
            {
                var right = Vector3.Cross(Vector3.up, Dir);
                var p = Origin + Dir * along + right * side;
                // Picks the nearest height sample, so along 3.3 gives 3.3 / 0.5 = 6.6, rounded to
                // sample 7. When centreY is empty the clamp range is inverted, but the index is
                // then ignored and Origin.y is used instead.
                var i = Mathf.Clamp(Mathf.RoundToInt(along / Step), 0, centreY.Count - 1);
                p.y = centreY.Count > 0 ? centreY[i] : Origin.y;
                // The ray covers 4 above to 6 below the sampled height. A hit replaces the point
                // entirely; on a miss the sampled height is kept.
                if (Physics.Raycast(p + Vector3.up * 4f, Vector3.down, out var hit, 10f, LayerIndex.world.mask,
                        QueryTriggerInteraction.Ignore))
                {
                    p = hit.point;
                }

                // The 0.12 lift keeps lines drawn at this point just above the surface.
                return p + Vector3.up * 0.12f;
            }

            /// <summary>
            /// Fills centreY with one height per Step from the origin out to Range + Step
            /// inclusive; Range 10 gives samples at 0, 0.5, … 10.5, which is 22 values. Each ray
            /// starts 3 above the previous sample's height and reaches 6 below it. On a miss the
            /// previous height is carried forward, so the profile follows slopes step by step. It
            /// appends rather than clears, and Ground relies on these samples being present.
            /// </summary>
            private void MarchCentre()
            {
                var y = Origin.y;
                for (var d = 0f; d <= Range + Step; d += Step)
                {
                    var p = Origin + Dir * d;
                    p.y = y;
                    if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out var hit, 9f, LayerIndex.world.mask,
                            QueryTriggerInteraction.Ignore))
                    {
                        y = hit.point.y;
                    }

                    centreY.Add(y);
                }
            }

            /// <summary>
            /// Half-width of the cone at distance d. With Near 1 and Tan 0.5, at d = 6 it is 1 + 6
            /// × 0.5 = 4.
            /// </summary>
            private float Half(float d)
            {
                return Near + d * Tan;
            }
        }
    }
}
