/*
 * Builds the visual effects for Haze and Infernus abilities out of textured quads, particle
 * bursts, emitters, glints and lights, and creates the textures and materials they draw with. Each
 * effect method either picks a branch from a moment string or draws right away. Bursts are gated
 * by Every so rapid repeats are dropped, and optional or counted layers are scaled by Rich and N
 * from Quality and the Alive count. Glow, Soft and Raw cache one Material per texture id, tint,
 * crop rect and flag in fxMats. They draw on FxTex, which turns sheet images into alpha or grey
 * additive masks and caches them in fxTex; WarmKit fills that cache ahead of time.
 */
using System;
using System.Linq;
using BepInEx;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Random = UnityEngine.Random;

namespace DeadlockOfRain;

public static partial class Vfx
{
    // --- Haze ------------------------------------------------------------------

    static GameObject HazeDance(string moment, Vector3 at, float radius, Transform follow)
    {
        // Only "loop" falls through to build a persistent object. "cast", "hit" and "end" draw
        // fire-and-forget pieces and return null, and any other moment string returns null without
        // drawing anything.
        switch (moment)
        {
            // One flash on the spinning dagger.
            case "cast":
                // The throttle key is shared by every caller, so at 60 fps (calls about 0.0167 s
                // apart) only about every third frame's cast gets a flash.
                if (!Every("haze_dance_mz", 0.04f)) return null;
                QuadAt(at, Glow("fx_flare_wide", hazeHot), 0.5f, 1.2f, 0.07f, Face.Camera, 0f, 0f, 0.2f, Random.Range(-30f, 30f));
                return null;

            // A little spark where a swing connects, so DPS still reads.
            case "hit":
                // Throttled separately from the cast flash, so hit sparks and cast flashes do not
                // suppress each other.
                if (!Every("haze_dance_hit", 0.035f)) return null;
                QuadAt(at, Glow("fx_star", hazeHot), 0.3f, 0.95f, 0.1f, Face.Camera, 0f, 0f, 0.3f, Random.Range(0f, 360f));
                Puff(at, new P
                {
                    Mat = Mat("mat_spark", hazeAmber), Count = 6, LifeMin = 0.15f, LifeMax = 0.3f, SpeedMin = 3f, SpeedMax = 8f,
                    SizeMin = 0.05f, SizeMax = 0.08f, A = Hex("FFBC57"), B = Hex("F07C2F"), Stretch = 3f, Gravity = 1.2f, Max = 8
                });
                return null;

            // The dance fading out with the ability.
            case "end":
                // The ring lies flat on the ground point while the flare sits one unit higher and
                // faces the camera. The end moment has no throttle, so each call draws the full
                // fade-out.
                QuadAt(Ground(at), Glow("fx_ring", hazeAmber), 0.8f, 9f, 0.45f, Face.Ground, 0f, 0.05f, 0.25f);
                QuadAt(at + Vector3.up, Glow("fx_flare", hazeHot), 0.8f, 3.5f, 0.2f, Face.Camera, 0f, 0f, 0.2f);
                InkPuff(at + Vector3.up * 0.8f, 5, 1.8f, 3f, 0.8f);
                Glint(at + Vector3.up, hazeAmber, 10f, 0.3f, 4f);
                return null;

            case "loop":
                break;

            default:
                return null;
        }

        // Every layer below is parented to this root, which is returned for the "loop" moment. The
        // follow transform is passed along so the whole swirl can track a moving caster.
        GameObject root = Root(at, 0f, follow);

        // Spiral swirl and a dark ring, counter-rotating at two speeds.
        Quad(root, Glow("fx_ring_spiral", hazeAmber), 5f, 5f, 1f, Face.Ground,
            spin: 620f, fadeIn: 0.08f, fadeOut: 0.30f, offset: Vector3.up * 0.12f);
        // Its negative spin turns against the 620 of the spiral above. The smaller size and lower
        // offset keep it tucked under the spiral.
        Quad(root, Soft("fx_spin", new Color(0.08f, 0.04f, 0.13f, 0.45f)), 4.2f, 4.2f, 1f, Face.Ground,
            spin: -480f, fadeIn: 0.08f, fadeOut: 0.30f, offset: Vector3.up * 0.08f);
        // Two bright swoops spinning in opposite directions.
        Quad(root, Glow("fx_swoop", new Color(0.8f, 0.42f, 0.14f, 0.7f)), 3.4f, 3.4f, 1f, Face.Ground,
            spin: 900f, fadeIn: 0.08f, fadeOut: 0.30f, offset: Vector3.up * 1.0f);
        // Opposite spin to the swoop above it, and raised to 1.45 against 1.0, so the two swoops
        // read as separate bands.
        Quad(root, Glow("fx_swoop", new Color(0.75f, 0.3f, 0.08f, 0.7f)), 2.8f, 2.8f, 1f, Face.Ground,
            spin: -760f, fadeIn: 0.08f, fadeOut: 0.30f, offset: Vector3.up * 1.45f);

        // Wide rings erupting off the dagger.
        Emit(root, new P
        {
            Mat = Glow("fx_ring", hazeAmber), Rate = 3f, LifeMin = 0.7f, LifeMax = 0.7f, SizeMin = 9f, SizeMax = 9f,
            A = hazeAmber, B = hazeDeep, Shape = Shape.Point, Flat = true, Size0 = 0.15f, Size1 = 1f,
            FadeIn = 0.05f, FadeOutFrom = 0.3f, World = false, RandomRoll = false, Max = 4
        }, "rings").transform.localPosition = Vector3.up * 0.15f;

        // Gold streaks rising around the dancer.
        Emit(root, new P
        {
            Mat = Mat("mat_spark", hazeAmber), Rate = 34f, LifeMin = 0.3f, LifeMax = 0.5f, SizeMin = 0.07f, SizeMax = 0.13f,
            A = hazeHot, B = hazeDeep, Shape = Shape.Ring, Radius = 1.5f, Velocity = Vector3.up * 5.5f, Stretch = 4f,
            World = false, Max = 24
        }, "streaks");

        // The sand layer is skipped unless Quality is at least 0.5 and Alive is under 70. Without
        // it the loop still has its rings, streaks and light.
        if (Rich) Emit(root, new P
        {
            Mat = Glow("fx_glow", hazeSand), Rate = 14f, LifeMin = 0.6f, LifeMax = 1f, SizeMin = 0.05f, SizeMax = 0.1f,
            A = hazeSand, B = hazeAmber, Shape = Shape.Disc, Radius = 2.2f, Velocity = Vector3.up * 1.2f, Orbit = 2.5f,
            World = false, Max = 16
        }, "sand");

        // Warm light in Haze's theme color.
        Light(root, hazeAmber, 9f, 2.6f, Vector3.up);
        // The caller gets the root so it can keep the loop alive or end it. The other moments
        // handed back null.
        return root;
    }

    /// <summary>
    /// Never returns an object. Only "trigger" uses radius, and unknown moments draw nothing.
    /// </summary>
    static GameObject HazeFixation(string moment, Vector3 at, float radius)
    {
        switch (moment)
        {
            // Each shot that marks the target: a ring.
            case "hit":
                QuadAt(at, Glow("fx_ring", Hex("F8C272")), 1.6f, 0.7f, 0.25f, Face.Camera, fadeIn: 0.1f, fadeOut: 0.6f);
                return null;

            // It went off: a burst of sparks and a flare.
            case "trigger":
                // The burst never shrinks below 3 units. Radius 2 gives max(3, 2.2) = 3, while
                // radius 5 gives 5.5.
                QuadAt(at, Glow("fx_ring_burst", Hex("F19028")), 0.6f, Mathf.Max(3f, radius * 1.1f), 0.3f, Face.Camera,
                    fadeIn: 0f, fadeFrom: 0f, fadeOut: 0.3f, spin: Random.Range(0f, 360f));
                QuadAt(at, Glow("fx_flare", Hex("FF6982")), 0.5f, 2.2f, 0.16f, Face.Camera, fadeOut: 0.25f);
                Puff(at, new P
                {
                    Mat = Mat("mat_spark", hazeAmber), Count = 22, LifeMin = 0.25f, LifeMax = 0.5f, SpeedMin = 4f, SpeedMax = 13f,
                    SizeMin = 0.05f, SizeMax = 0.1f, A = Hex("FF8B24"), B = Hex("D83E06"), Stretch = 3.5f, Drag = 1.5f, Max = 24
                });
                Glint(at, Hex("E98616"), 7f, 0.25f, 5f);
                return null;
        }
        return null;
    }



    // --- Infernus --------------------------------------------------------------

    static void InfernusEmbers(GameObject root, float rate, float radius, float speed)
    {
        // Fleks flame bursts drifting up and out, rising bright then going dark.
        Emit(root, new P
        {
            Mat = Glow("fx_fleks", infEmber), Rate = rate, LifeMin = 0.5f, LifeMax = 1.1f, SpeedMin = speed * 0.4f, SpeedMax = speed,
            SizeMin = 0.07f, SizeMax = 0.16f, A = infEmber, B = infEmberDeep, Shape = Shape.Up, Angle = 35f, Radius = radius,
            Gravity = -0.35f, Noise = 0.6f, TilesX = 8, TilesY = 8, SpinMin = -5f, SpinMax = 5f,
            Max = Mathf.RoundToInt(rate * 1.1f) + 4
        }, "embers");
    }

    /// <summary>
    /// The flash is throttled to one per 0.05 s on its own key.
    /// </summary>
    static void InfernusMuzzle(Vector3 at)
    {
        if (!Every("infernus_mz", 0.05f)) return;
        // Fire cone.
        QuadAt(at, Glow("fx_muzzle", Hex("FF4F23")), 0.5f, 1.25f, 0.08f, Face.Camera,
            fadeIn: 0f, fadeFrom: 0f, fadeOut: 0.25f, spin: Random.Range(0f, 360f));
        QuadAt(at, Glow("fx_glow", Hex("FF8B24")), 0.4f, 0.9f, 0.1f, Face.Camera);
        // Smoke needs Rich plus a separate 0.2 s throttle. At most one smoke puff follows every
        // four allowed flashes, and none on low quality or in crowded scenes.
        if (!Rich || !Every("infernus_mz_smoke", 0.2f)) return;
        Puff(at, new P
        {
            Mat = Soft("fx_cloud", Color.white), Count = 2, LifeMin = 0.5f, LifeMax = 0.9f, SpeedMin = 0.4f, SpeedMax = 1.2f,
            SizeMin = 0.35f, SizeMax = 0.6f, A = Hex("4E4B47", 0.4f), B = Hex("2E2D2C", 0.15f), Size0 = 0.5f, Size1 = 1.6f,
            Velocity = Vector3.up * 0.8f, Max = 3
        });
    }

    /// <summary>
    /// Both quads scale linearly with size, while the ember burst keeps fixed counts and speeds
    /// whatever size is passed.
    /// </summary>
    static void InfernusIgnite(Vector3 at, float size)
    {
        QuadAt(at, Glow("fx_glow", fireYellow), size, size * 3.4f, 0.25f, Face.Camera);
        QuadAt(at, Glow("fx_ring_burst", infRed), size * 0.5f, size * 4.5f, 0.35f, Face.Camera,
            fadeIn: 0f, fadeFrom: 0f, fadeOut: 0.3f, spin: Random.Range(0f, 360f));
        Puff(at, new P
        {
            Mat = Glow("fx_fleks", infEmber), Count = 20, LifeMin = 0.5f, LifeMax = 1.6f, SpeedMin = 2f, SpeedMax = 7f,
            SizeMin = 0.08f, SizeMax = 0.18f, A = Hex("FF885C"), B = Hex("7E2E03"),
            Gravity = 0.6f, Drag = 1f, TilesX = 8, TilesY = 8, SpinMin = -6f, SpinMax = 6f, Max = 22
        });
        Glint(at, fireOrange, 10f, 0.35f, 6f);
    }

    static void InfernusNapalmSplash(Vector3 at, float radius)
    {
        // The ground point anchors the tar decal. The flash and the splatter bursts use offsets
        // from the raw hit point instead.
        Vector3 ground = Ground(at);

        // Tar circle left on the ground (throttled so wide abilities do not spam).
        if (Every("infernus_tar", 0.3f))
            QuadAt(ground, Soft("fx_puff", infTar), radius * 0.6f, radius * 1.9f, 3.2f, Face.Ground, 0f, 0.03f, 0.6f, Random.Range(0f, 360f));

        // Flash of fire.
        QuadAt(at + Vector3.up * 0.5f, Glow("fx_flare", Hex("FF7525")), radius * 0.4f, radius * 1.6f, 0.18f, Face.Camera);

        // Tar splattering out.
        Puff(at + Vector3.up * 0.3f, new P
        {
            Mat = Soft("fx_puff", Color.white), Count = 12, LifeMin = 0.5f, LifeMax = 0.9f, SpeedMin = radius * 0.6f, SpeedMax = radius * 1.6f,
            SizeMin = 0.8f, SizeMax = 1.5f, A = infTarBrown, B = infTar, Shape = Shape.Up, Angle = 70f, Radius = radius * 0.2f,
            Gravity = 1.6f, Drag = 1.5f, Size0 = 0.6f, Size1 = 1.3f, FadeOutFrom = 0.6f, Max = 14
        });

        // Jets of fire.
        Puff(at + Vector3.up * 0.3f, new P
        {
            Mat = Glow("fx_glow", infRed), Count = 14, LifeMin = 0.5f, LifeMax = 1f, SpeedMin = 2f, SpeedMax = radius * 1.4f,
            SizeMin = 0.08f, SizeMax = 0.2f, A = Hex("E24421"), B = Hex("760000"), Shape = Shape.Up, Angle = 70f, Gravity = 1.2f, Max = 16
        });
    }

    /// <summary>
    /// The soot and glow decals share one 0.2 s key across all burns, but the embers are added on
    /// every call. For radius 3 with Quality 1 and Alive at most 90, the ember rate is N(6) = 6 per
    /// second, and InfernusEmbers caps it at round(6.6) + 4 = 11 particles.
    /// </summary>
    static void InfernusGroundLayers(GameObject root, float radius, float life)
    {
        // Soot and glow under the burn (throttled so wide abilities do not spam), with embers rising.
        if (Every("infernus_scorch", 0.2f))
        {
            Quad(root, Soft("fx_puff", Hex("160806", 0.75f)), radius * 1.8f, radius * 2.6f, life + 1f, Face.Ground, 0f, 0.05f, 0.7f, default(Vector3), Random.Range(0f, 360f), 0f, false);
            Quad(root, Glow("fx_glow_soft", Hex("EA6A15", 0.7f)), radius * 2.2f, radius * 2.6f, life + 0.4f, Face.Ground, 12f, 0.1f, 0.75f, Vector3.up * 0.05f, 0f, 0f, false);
        }
        // The particle cap inside InfernusEmbers is computed from this already scaled rate, so
        // lower quality also lowers Max.
        InfernusEmbers(root, N(2f * radius), radius, 2.2f);
    }

    static void InfernusRingLayers(Vector3 at, float radius, float life)
    {
        // The ring lasts 0.15 s longer than the glint it pairs with, so it is the last piece to
        // fade.
        QuadAt(Ground(at), Glow("fx_ring", fireOrange), 1f, radius * 2.1f, life + 0.15f, Face.Ground, 0f, 0.05f, 0.35f);
        Glint(at + Vector3.up, fireOrange, radius * 1.5f, life, 4f);
    }

    // --- Infernus — Napalm Bomb ---------------------------------------------------

    static void InfernusBombBlast(Vector3 at, float radius)
    {
        var ground = Ground(at);
        // rp works as a diameter, so the ground rings span the blast's full width.
        float rp = radius * 2f;
        QuadAt(ground, Glow("fx_ring_thick", Hex("FFBB5C")), 2f, rp * 1.05f, 0.5f, Face.Ground, 0f, 0.03f, 0.3f, 0f);
        QuadAt(ground, Glow("fx_ring", Hex("FBD9B4")), 1f, rp * 1.2f, 0.42f, Face.Ground, 0f, 0.03f, 0.3f, 0f, 0.04f);
        QuadAt(ground, Soft("fx_puff", Hex("3A0A0A", 0.8f)), rp * 0.5f, rp * 0.75f, 4f, Face.Ground, 0f, 0.03f, 0.6f, Random.Range(0f, 360f));
        var nova = Glow("fx_glow", new Color(fireYellow.r, fireYellow.g, fireYellow.b, 0.7f));
        // Only the camera-facing flare and star are capped. At radius 12 the ground rings use rp
        // 24 but the nova uses cap 9, which keeps the screen from being flooded.
        float cap = Mathf.Min(radius, 9f);
        QuadAt(at + Vector3.up * 1.5f, nova, cap * 0.5f, cap * 1.6f, 0.3f, Face.Camera);
        QuadAt(at + Vector3.up * 1.5f, Glow("fx_star", Hex("FFE8C3", 0.8f)), cap * 0.4f, cap * 1.1f, 0.2f, Face.Camera);
        Puff(at + Vector3.up * 0.5f, new P
        {
            Mat = Mat("mat_spark", fireYellow), Count = 22, LifeMin = 0.15f, LifeMax = 0.45f, SpeedMin = radius * 1.2f, SpeedMax = radius * 2.6f,
            SizeMin = 0.12f, SizeMax = 0.22f, A = Hex("FFDDB7"), B = Hex("C0390C"), Shape = Shape.Up, Angle = 80f, Stretch = 4f, Max = 24
        });
        Puff(at + Vector3.up * 0.5f, new P
        {
            Mat = Glow("fx_fleks", infEmber), Count = 30, LifeMin = 1.2f, LifeMax = 2.6f, SpeedMin = 4f, SpeedMax = radius * 0.9f,
            SizeMin = 0.1f, SizeMax = 0.24f, A = Hex("FFB76B"), B = Hex("763500"), Shape = Shape.Up, Angle = 65f, Gravity = 0.9f, Drag = 0.8f,
            TilesX = 8, TilesY = 8, SpinMin = -6f, SpinMax = 6f, Max = 32
        });
        Puff(at + Vector3.up * 0.4f, new P
        {
            Mat = Soft("fx_cloud", Color.white), Count = 16, LifeMin = 1.4f, LifeMax = 2.6f, SpeedMin = radius * 0.35f, SpeedMax = radius * 0.9f,
            SizeMin = 2.6f, SizeMax = 4.2f, A = Hex("D7B38A", 0.7f), B = Hex("3C3C3C", 0.3f), Shape = Shape.Disc, Radius = 2f, Drag = 2.2f,
            Size0 = 0.45f, Size1 = 1.5f, FadeOutFrom = 0.35f, Velocity = Vector3.up * 1.2f, SpinMin = -0.4f, SpinMax = 0.4f, Max = 18
        });
    }

    // --- Textures and materials --------------------------------------------------

    // Sheet texture turned into a white-alpha or grey additive mask, optionally cropped to a cell.
    static Texture2D FxTex(string texId, bool lum, Rect? rect = null)
    {
        // The key separates grey and alpha variants and each crop rect, e.g. "fx_ring|l" versus
        // "fx_ring|a".
        string key = texId + (lum ? "|l" : "|a") + (rect.HasValue ? "|" + rect.Value.ToString() : "");
        // A stored null counts as a hit too. A texture that failed once returns null from then on
        // without retrying.
        if (fxTex.TryGetValue(key, out Texture2D tex)) return tex;
        // The beam strip is generated in code rather than read from the sheet.
        if (texId == "fx_beam") return fxTex[key] = Strip(lum);

        Sheets.EffectRow row = Sheet.Effect(texId);
        // Only sheet rows of kind "texture" are loaded. Anything else leaves source null, which
        // falls through to caching null.
        Texture2D source = row != null && row.Kind == "texture" ? DeadlockCache.Image(row.Addressable) : null;
        tex = null;
        if (source)
        {
            try
            {
                int x0 = 0;
                int y0 = 0;
                int w = source.width;
                int h = source.height;
                // The rect is normalized with yMin measured from the top, while texture rows start
                // at the bottom. For a 256-pixel-tall sheet with yMin 0.25 and height 0.5: h = 128
                // and y0 = 256 - 64 - 128 = 64.
                if (rect.HasValue)
                {
                    Rect r = rect.Value;
                    // The clamps keep the crop inside the image and at least one pixel wide and
                    // tall, even for out-of-range rects.
                    x0 = Mathf.Clamp(Mathf.RoundToInt(r.xMin * source.width), 0, source.width - 1);
                    w = Mathf.Clamp(Mathf.RoundToInt(r.width * source.width), 1, source.width - x0);
                    h = Mathf.Clamp(Mathf.RoundToInt(r.height * source.height), 1, source.height);
                    y0 = Mathf.Clamp(source.height - Mathf.RoundToInt(r.yMin * source.height) - h, 0, source.height - h);
                }
                // GetPixels32 throws on a texture that is not CPU-readable. The catch below then
                // logs the error and caches null.
                Color32[] pixels = source.GetPixels32();
                var outPixels = new Color32[w * h];
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        Color32 p = pixels[(y0 + y) * source.width + x0 + x];
                        // Brightness becomes coverage. A pixel (200,100,50,128) gives 200 * 128 /
                        // 255 = 100, so dark or transparent areas vanish.
                        byte alpha = (byte)(Mathf.Max((int)p.r, Mathf.Max((int)p.g, (int)p.b)) * p.a / 255);
                        // The grey variant stores 60% of that coverage in every channel, alpha
                        // included, for additive glow materials.
                        byte grey = (byte)(alpha * 0.6f);
                        outPixels[y * w + x] = lum ? new Color32(grey, grey, grey, grey) : new Color32(255, 255, 255, alpha);
                    }
                }
                // Mipmaps are enabled for the new texture. The next Apply builds them and then
                // marks the texture non-readable, which frees its CPU copy.
                tex = new Texture2D(w, h, TextureFormat.RGBA32, true)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    name = source.name + (lum ? "_lum" : "_alpha")
                };
                tex.SetPixels32(outPixels);
                tex.Apply(true, true);
            }
            catch (Exception e)
            {
                Log.Warn("fx texture " + texId + ": " + e.Message);
                tex = null;
            }
        }
        // Stored even when null, so a missing or failed sheet image is only attempted once.
        fxTex[key] = tex;
        return tex;
    }

    // Soft vertical strip for beams: bright in the middle, fading to both ends.
    static Texture2D Strip(bool lum)
    {
        // 4 columns by 64 rows gives 256 pixels.
        var pixels = new Color32[256];
        for (int y = 0; y < 64; y++)
        {
            // sin^1.6 is 0 at rows 0 and 63 and about 1 at the middle. Row 16 gives sin(0.80)^1.6
            // ≈ 0.59, which is alpha 149.
            float f = Mathf.Pow(Mathf.Sin(Mathf.PI * y / 63f), 1.6f);
            byte alpha = (byte)(f * 255f);
            byte grey = (byte)(f * 255f * 0.6f);
            for (int x = 0; x < 4; x++)
                pixels[y * 4 + x] = lum ? new Color32(grey, grey, grey, grey) : new Color32(255, 255, 255, alpha);
        }
        var tex = new Texture2D(4, 64, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            name = lum ? "dlrStrip_lum" : "dlrStrip_alpha"
        };
        tex.SetPixels32(pixels);
        // No mipmaps for this tiny strip. Apply still drops the CPU copy.
        tex.Apply(false, true);
        return tex;
    }

    /// <summary>
    /// Shorthand for a tinted plain glow material.
    /// </summary>
    static Material Spark(Color c) => Glow("fx_glow", c);

    static Material Glow(string texId, Color c, Rect? rect = null, bool wrap = false)
    {
        // The tint's RGBA hex is part of the key, so every distinct color builds and keeps its own
        // material.
        string key = "g|" + texId + "|" + ColorUtility.ToHtmlStringRGBA(c) + (rect.HasValue ? "|" + rect.Value.ToString() : "") + (wrap ? "|w" : "");
        // The truthiness check rebuilds the entry if the cached material was destroyed.
        if (fxMats.TryGetValue(key, out Material mat) && mat) return mat;

        Texture2D tex = FxTex(texId, true, rect);
        // Copying the base glow material means setting a texture here leaves the shared base
        // untouched.
        mat = new Material(Mat("mat_glow", c));
        // With no texture, the copy keeps whatever texture the base glow material already has.
        if (tex)
        {
            if (wrap)
            {
                // Repeat wrapping is set on a copy, because the cached clamp texture is also used
                // by other materials.
                tex = UnityEngine.Object.Instantiate(tex);
                tex.wrapMode = TextureWrapMode.Repeat;
            }
            mat.SetTexture("_MainTex", tex);
        }
        // Records the tint each glow material was built with.
        glowColor[mat] = c;
        fxMats[key] = mat;
        return mat;
    }

    static Material Soft(string texId) => Soft(texId, Color.white);

    static Material Soft(string texId, Color c, Rect? rect = null)
    {
        string key = "s|" + texId + "|" + ColorUtility.ToHtmlStringRGBA(c) + (rect.HasValue ? "|" + rect.Value.ToString() : "");
        if (fxMats.TryGetValue(key, out Material mat) && mat) return mat;

        Texture2D tex = FxTex(texId, false, rect);
        if (!tex)
        {
            // Falls back to the smoke material with the same tint when no mask texture exists.
            mat = Mat("mat_smoke", c);
        }
        else
        {
            // Queue 3050 places these materials in the transparent range.
            mat = new Material(SpriteShader())
            {
                mainTexture = tex,
                color = c,
                renderQueue = 3050
            };
        }
        fxMats[key] = mat;
        return mat;
    }

    // Sheet texture used as it is, tinted.
    static Material Raw(string texId) => Raw(texId, Color.white);

    static Material Raw(string texId, Color c)
    {
        string key = "r|" + texId + "|" + ColorUtility.ToHtmlStringRGBA(c);
        if (fxMats.TryGetValue(key, out Material mat) && mat) return mat;

        Sheets.EffectRow row = Sheet.Effect(texId);
        // Unlike Soft, the sheet image is used as-is, with no mask conversion.
        Texture2D tex = row != null && row.Kind == "texture" ? DeadlockCache.Image(row.Addressable) : null;
        if (!tex)
        {
            mat = Mat("mat_smoke", c);
        }
        else
        {
            mat = new Material(SpriteShader())
            {
                mainTexture = tex,
                color = c,
                renderQueue = 3050
            };
        }
        fxMats[key] = mat;
        return mat;
    }

    // Builds the effect textures up front so the first cast does not hitch.
    static void WarmKit()
    {
        // Fills the cache with both grey and alpha masks for "fx_" rows and the two named
        // textures, so later Glow and Soft calls only hit the cache.
        foreach (Sheets.EffectRow row in Sheets.EffectRow.All)
        {
            if (row.Kind != "texture") continue;
            if (!row.Id.StartsWith("fx_") && row.Id != "haze_dagger_tex" && row.Id != "abrams_paper_tex") continue;
            FxTex(row.Id, true);
            FxTex(row.Id, false);
        }
        // The arc crops are warmed in grey form only, since Glow requests the grey variant for a
        // rect.
        FxTex("fx_arc", true, arcA);
        FxTex("fx_arc", true, arcB);
    }

    // --- Throttling and quality --------------------------------------------------

    static bool Every(string key, float interval)
    {
        // Unscaled time keeps throttling working while the game's time scale is slowed or paused.
        float now = Time.unscaledTime;
        // The first call for a key always passes, and an allowed call restarts that key's
        // interval.
        if (lastPlayed.TryGetValue(key, out float last) && now - last < interval) return false;
        lastPlayed[key] = now;
        return true;
    }

    /// <summary>
    /// Gates optional layers such as sand, smoke and extra detail.
    /// </summary>
    static bool Rich => Quality >= 0.5f && Alive < 70;

    /// <summary>
    /// Halves counts when Alive is above 90 and never returns less than 1. For example, 20 at
    /// Quality 0.5 with Alive 100 gives 20 * 0.5 * 0.5 = 5.
    /// </summary>
    static int N(int count) => Mathf.Max(1, Mathf.RoundToInt(count * Quality * (Alive > 90 ? 0.5f : 1f)));

    /// <summary>
    /// Same scaling for rates, but with no floor, so a rate can reach 0 when Quality is 0.
    /// </summary>
    static float N(float rate) => rate * Quality * (Alive > 90 ? 0.5f : 1f);
}
