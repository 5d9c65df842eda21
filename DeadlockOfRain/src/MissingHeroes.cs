using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace DeadlockOfRain;

/// <summary>
/// Stand-in characters for heroes that couldn't be built or aren't playable yet.
///
/// Each stand-in is a copy of the Commando body with the hero's name. In character select it shows as a
/// locked tile whose tooltip says why the hero can't be picked. It never counts as unlocked, so it can't
/// be chosen.
/// </summary>
public static class MissingHeroes
{
    public static readonly Dictionary<string, GameObject> Bodies = new Dictionary<string, GameObject>();

    /// <summary>Stand-in survivor definitions, by hero id.</summary>
    public static readonly Dictionary<string, SurvivorDef> Defs = new Dictionary<string, SurvivorDef>();

    /// <summary>Each stand-in's locked UnlockableDef, by hero id.</summary>
    public static readonly Dictionary<string, UnlockableDef> Unlockables = new Dictionary<string, UnlockableDef>();

    /// <summary>
    /// Badge radius as a share of the icon's shorter side. DevBadge and DevBadgeArea both use it,
    /// so they agree on the badge's size.
    /// </summary>
    internal const float DevBadgeRadius = 0.22f;

    private static Texture2D icon;

    private static readonly HashSet<SurvivorDef> placeholders = new HashSet<SurvivorDef>();
    private static readonly HashSet<SurvivorDef> soon = new HashSet<SurvivorDef>();

    /// <summary>
    /// Unity's bool conversion makes this false for a null or destroyed def.
    /// </summary>
    public static bool Is(SurvivorDef def) => def && placeholders.Contains(def);

    /// <summary>
    /// A null why means the hero isn't ready yet. Any other value is the failure reason and is
    /// shown to the player.
    /// </summary>
    public static void Add(GameObject commando, Transform holder, Sheets.HeroRow hero, string why)
    {
        string cls = Survivors.CodeName(hero);
        var body = Object.Instantiate(commando, holder);
        body.name = "Deadlock" + cls + "MissingBody";

        // Each stand-in gets its own network asset id, derived from its name, instead of sharing the
        // copied body's id.
        if (body.TryGetComponent<NetworkIdentity>(out var identity))
        {
            // The same name always hashes to the same id, so every run and every peer derive an
            // equal asset id. Two heroes with the same code name would collide.
            var bytes = System.Text.Encoding.UTF8.GetBytes("DeadlockOfRain." + body.name);
            var md5   = System.Security.Cryptography.MD5.Create().ComputeHash(bytes);
            // The 16 MD5 bytes become 32 lowercase hex digits with no dashes, which is the text
            // NetworkHash128.Parse reads. m_AssetId is private, so it is set through reflection.
            AccessTools.Field(typeof(NetworkIdentity), "m_AssetId")
                .SetValue(identity, NetworkHash128.Parse(BitConverter.ToString(md5).Replace("-", "").ToLowerInvariant()));
        }

        // The body carries the hero's own name and a portrait: the red "!" icon for a hero that failed,
        // the hero's silhouette for one that isn't ready yet.
        var cb = body.GetComponent<CharacterBody>();
        cb.baseNameToken = "DLR_MISSING_NAME_" + hero.Id.ToUpperInvariant();
        cb.subtitleNameToken = cb.baseNameToken;
        // A failed hero always gets the red icon. A hero that isn't ready falls back to it when
        // its image can't be loaded.
        cb.portraitIcon = why != null ? Icon() : (Silhouette(DeadlockCache.Image(hero.ImageSmall)) ?? Icon());
        Survivors.Tokens[cb.baseNameToken] = hero.DisplayName;

        string message = why == null
            ? LocalHero.Dir != null
                ? hero.DisplayName + " is in development and left out of this build."
                : hero.DisplayName + " is coming in a later update."
            : hero.DisplayName + " couldn't be read from your Deadlock (" + why + "). " +
              "The other heroes are ready to play.\n\n" + BuiltWith.Versions();

        var locked = ScriptableObject.CreateInstance<UnlockableDef>();
        locked.cachedName = "DeadlockOfRain.Missing." + hero.Id;
        locked.nameToken = cb.baseNameToken;
        locked.hidden = true;
        // The closures capture message, so both strings stay fixed to the text built above.
        locked.getHowToUnlockString = () => message;
        locked.getUnlockedString = () => message;

        // An empty object serves as the display prefab. Passing false keeps its local transform
        // unchanged under holder.
        var panel = new GameObject("Deadlock" + cls + "MissingDisplay");
        panel.transform.SetParent(holder, false);

        var def = ScriptableObject.CreateInstance<SurvivorDef>();
        def.name = "Deadlock" + cls + "Missing";
        def.cachedName = "Deadlock" + cls + "Missing";
        def.bodyPrefab = body;
        def.displayPrefab = panel;
        def.displayNameToken = cb.baseNameToken;
        def.descriptionToken = cb.baseNameToken;
        def.primaryColor = why == null ? Color.black : Color.red;
        def.desiredSortPosition = hero.SortPosition;
        def.unlockableDef = locked;

        Bodies[hero.Id] = body;
        Defs[hero.Id] = def;
        Unlockables[hero.Id] = locked;
        placeholders.Add(def);
        if (why == null)
        {
            soon.Add(def);
            Log.Info(hero.DisplayName + ": shown as a blacked-out " +
                     (LocalHero.Dir != null ? "\"in development\" tile with the dev badge" : "\"coming soon\" tile") +
                     " in character select");
        }
        else
        {
            Log.Warn(hero.DisplayName + ": shown as a locked red ! tile in character select (" + why + ")");
        }
    }

    /// <summary>
    /// The character's own art made flat black, for a character that isn't playable yet. The black is a
    /// colour, not a channel, so the art's own transparency is kept. With a local hero directory set, the
    /// development badge is drawn in the corner.
    /// </summary>
    private static Texture2D Silhouette(Texture2D src)
    {
        if (!src)
        {
            return null;
        }

        // The copy is the same size with no mipmaps, so the written pixels are exactly what gets
        // shown.
        var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false) { name = src.name + "_soon" };
        tex.wrapMode = TextureWrapMode.Clamp;
        var px = src.GetPixels32();
        for (int i = 0; i < px.Length; i++)
        {
            // Only the alpha is copied, so transparent areas stay transparent.
            px[i] = new Color32(0, 0, 0, px[i].a);
        }

        if (LocalHero.Dir != null)
        {
            DevBadge(px, src.width, src.height);
        }

        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// A white "&lt;/&gt;" on an amber disc with a dark rim, drawn into the bottom right corner, for
    /// characters still in development.
    /// </summary>
    private static void DevBadge(Color32[] px, int w, int h)
    {
        // On a 128×128 icon, r is 28.16, the centre is at (97.0, 31.0) and b is about 3.66.
        // Unity's pixel rows start at the bottom, so the badge sits bottom right.
        float r = DevBadgeRadius * Mathf.Min(w, h); // radius
        float cx = w - r * 1.1f, cy = r * 1.1f;     // center of the badge
        float b = r * 0.13f;                        // half-width of the glyph's strokes

        // Each stroke is a straight line (capsule) in units of the radius, so the glyph fills about the same
        // share of the badge at any icon size.
        var tools = new (float x0, float y0, float x1, float y1)[]
        {
            (-0.75f, +0.00f, -0.35f, +0.40f), // "<": upper stroke
            (-0.75f, +0.00f, -0.35f, -0.40f), // "<": lower stroke
            (-0.12f, -0.50f, +0.12f, +0.50f), // "/"
            (+0.75f, +0.00f, +0.35f, +0.40f), // ">": upper stroke
            (+0.75f, +0.00f, +0.35f, -0.40f), // ">": lower stroke
        };

        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            float dx = x - cx, dy = y - cy, d = Mathf.Sqrt(dx * dx + dy * dy);
            if (d > r)
            {
                continue;
            }

            // The outer b*0.6 of the disc, about 2.2 px at 128, forms the dark rim.
            Color32 c = d > r - b * 0.6f
                ? new Color32(30, 20, 0, 255)
                : new Color32(255, 176, 0, 255);

            foreach ((float x0, float y0, float x1, float y1) in tools)
            {
                float ax = cx + x0 * r, ay = cy + y0 * r, bx = cx + x1 * r, by = cy + y1 * r;
                float vx = bx - ax, vy = by - ay;
                // The pixel is projected onto the stroke and clamped to its ends, which gives
                // rounded caps. No stroke has equal endpoints, so the divisor is never zero.
                float t = Mathf.Clamp01(((x - ax) * vx + (y - ay) * vy) / (vx * vx + vy * vy));
                float ex = x - (ax + t * vx), ey = y - (ay + t * vy);
                if (ex * ex + ey * ey <= b * b)
                {
                    c = new Color32(255, 255, 255, 255);
                    break;
                }
            }

            // Every pixel in the disc is overwritten fully opaque, whatever the art had there.
            px[y * w + x] = c;
        }
    }

    /// <summary>
    /// True where <see cref="DevBadge"/> drew, with a margin of 1.5 pixels.
    /// </summary>
    internal static bool DevBadgeArea(int x, int y, int w, int h)
    {
        // This must keep the same radius and centre as DevBadge.
        float r  = DevBadgeRadius * Mathf.Min(w, h);
        float dx = x - (w - r * 1.1f);
        float dy = y - r * 1.1f;
        return dx * dx + dy * dy <= (r + 1.5f) * (r + 1.5f);
    }

    private static Texture2D Icon()
    {
        if (icon)
        {
            return icon;
        }

        var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = "DeadlockOfRainMissing" };
        tex.wrapMode = TextureWrapMode.Clamp;
        icon = tex;
        var px = new Color32[128 * 128];
        var disc = new Color32(70, 8, 8, 255);
        var mark = new Color32(235, 40, 40, 255);
        for (int y = 0; y < 128; y++)
        for (int x = 0; x < 128; x++)
        {
            // The centre is 63.5, so the disc is symmetric across the 128 pixels.
            float dx = x - 64 + 0.5f, dy = y - 64 + 0.5f;
            bool inDisc = dx * dx + dy * dy <= 62f * 62f;
            // Rows count up from the bottom, so the bar sits above the dot and the "!" reads
            // upright. The dot's radius is √110, about 10.5.
            bool bar    = Mathf.Abs(dx) <= 9f && y >= 46 && y <= 108;
            bool dot    = dx * dx + (y - 28f) * (y - 28f) <= 110f;
            px[y * 128 + x] = !inDisc ? new Color32(0, 0, 0, 0) : (bar || dot) ? mark : disc;
        }

        icon.SetPixels32(px);
        icon.Apply();
        return icon;
    }

    /// <summary>
    /// A stand-in never counts as unlocked for any profile, so it can't be picked.
    /// </summary>
    [HarmonyPatch(typeof(UserProfile), nameof(UserProfile.HasSurvivorUnlocked))]
    private static class LockPatch
    {
        /// <summary>
        /// Returning true runs the original check for real survivors. Returning false skips it and
        /// forces the result to false.
        /// </summary>
        private static bool Prefix(SurvivorIndex survivorIndex, ref bool __result)
        {
            if (!Is(SurvivorCatalog.GetSurvivorDef(survivorIndex)))
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Shows a stand-in's portrait in its own colours and gives its tooltip and hover text a title saying
    /// why it can't be picked: grey for a character still to come, red for one that failed to build.
    /// </summary>
    [HarmonyPatch(typeof(SurvivorIconController), nameof(SurvivorIconController.Rebuild))]
    private static class IconPatch
    {
        private static void Postfix(SurvivorIconController __instance)
        {
            var def = __instance.survivorDef;
            if (!Is(def))
            {
                return;
            }

            if (__instance.survivorIcon)
            {
                // White leaves the sprite's own colours untinted.
                __instance.survivorIcon.color = Color.white;
            }

            bool dev = soon.Contains(def);
            string title = Language.GetString(def.displayNameToken) + (dev ? ": coming soon" : ": not available");
            string body = def.unlockableDef ? def.unlockableDef.getHowToUnlockString() : "";
            var paint = dev ? new Color(0.6f, 0.6f, 0.6f, 1f) : new Color(0.9f, 0.2f, 0.2f, 1f);

            if (__instance.tooltipProvider)
            {
                __instance.tooltipProvider.enabled = true;
                __instance.tooltipProvider.overrideTitleText = title;
                __instance.tooltipProvider.titleColor = paint;
                __instance.tooltipProvider.overrideBodyText = body;
            }

            var button = __instance.GetComponent<HGButton>();
            if (button)
            {
                // A low alpha for the hover tint. Grey becomes "99999933".
                paint.a = 0.2f;
                button.hoverToken = Language.GetStringFormatted("LOGBOOK_HOVER_DESCRIPTION_FORMAT",
                    title, body, ColorUtility.ToHtmlStringRGBA(paint));
            }
        }
    }
}
