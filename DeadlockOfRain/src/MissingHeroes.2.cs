/*
 * For a hero that cannot be played, Add clones a given body prefab, gives the clone a
 * deterministic network asset id, and pairs it with a hidden unlockable whose text is the
 * explanation and with a SurvivorDef. All three are stored by hero id for registration elsewhere.
 * Two Harmony patches then always report these survivors as locked and restyle their
 * character-select tiles, using the unlockable's text as tooltip and hover body. A null reason
 * marks a coming-soon hero, with a blacked-out portrait and grey or black colouring; a reason
 * marks a failure, with the drawn red emblem and red colouring.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using DeadlockOfRain.Sheets;
using HarmonyLib;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine.UI;

namespace DeadlockOfRain
{
    /// <summary>
    /// A hero who could not be built this time round gets a locked tile in character select.
    /// </summary>
    public static class MissingHeroes
    {
        /// <summary>
        /// These three maps are keyed by hero id; calling Add again for the same id overwrites the
        /// entries.
        /// </summary>
        public static readonly Dictionary<string, GameObject> Bodies = new Dictionary<string, GameObject>();
        public static readonly Dictionary<string, SurvivorDef> Defs = new Dictionary<string, SurvivorDef>();
        public static readonly Dictionary<string, UnlockableDef> Unlockables = new Dictionary<string, UnlockableDef>();
        /// <summary>
        /// Both patches use this membership test to tell these tiles from every other survivor.
        /// </summary>
        public static bool Is(SurvivorDef def) { return def && placeholders.Contains(def); }

        private static readonly HashSet<SurvivorDef> placeholders = new HashSet<SurvivorDef>();
        /// <summary>
        /// The subset added with no reason; IconPatch uses it to choose between the coming-soon and
        /// not-available styling.
        /// </summary>
        private static readonly HashSet<SurvivorDef> soon = new HashSet<SurvivorDef>();

        // A hero without a reason is "coming soon" and shows as a black tile; one that failed
        // shows the red alert tile. Both stay locked, and the other heroes play without them.
        public static void Add(GameObject commando, Transform holder, HeroRow hero, string why)
        {
            string code = Survivors.CodeName(hero);
            // No model to wear: the body still needs one for the engine.
            GameObject body = UnityEngine.Object.Instantiate(commando, holder);
            body.name = "Deadlock" + code + "MissingBody";
            NetworkIdentity identity = body.GetComponent<NetworkIdentity>();
            if (identity)
            {
                // The id is an MD5 hash of a fixed prefix plus the body's name, so the same hero
                // gets the same id on every machine, distinct from the prefab it was cloned from.
                // It is written as lowercase hex with the dashes removed, the form
                // NetworkHash128.Parse reads.
                byte[] id = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("DeadlockOfRain." + body.name));
                AccessTools.Field(typeof(NetworkIdentity), "m_AssetId")
                    .SetValue(identity, NetworkHash128.Parse(BitConverter.ToString(id).Replace("-", "").ToLowerInvariant()));
            }
            CharacterBody character = body.GetComponent<CharacterBody>();
            character.baseNameToken = "DLR_MISSING_NAME_" + hero.Id.ToUpperInvariant();
            character.subtitleNameToken = character.baseNameToken;
            // Coming-soon heroes show their portrait blacked out; failed ones the red ! emblem.
            character.portraitIcon = why == null ? Silhouette(DeadlockCache.Image(hero.ImageSmall)) ?? Icon() : Icon();
            Survivors.Tokens[character.baseNameToken] = hero.DisplayName;
            // This one message serves as both unlock strings and, through them, as the tile's
            // tooltip body.
            string message = why == null
                ? hero.DisplayName + " is coming in a later update."
                : hero.DisplayName + " couldn't be read from your Deadlock (" + why + "). The other heroes are ready to play.\n\n" + BuiltWith.Versions();
            UnlockableDef unlock = ScriptableObject.CreateInstance<UnlockableDef>();
            unlock.cachedName = "DeadlockOfRain.Missing." + hero.Id;
            unlock.nameToken = character.baseNameToken;
            unlock.hidden = true;
            unlock.getHowToUnlockString = () => message;
            unlock.getUnlockedString = () => message;

            // The display prefab is an empty object, so selecting the tile shows no model.
            GameObject stand = new GameObject("Deadlock" + code + "MissingDisplay");
            stand.transform.SetParent(holder, false);
            SurvivorDef def = ScriptableObject.CreateInstance<SurvivorDef>();
            def.name = "Deadlock" + code + "Missing";
            def.cachedName = "Deadlock" + code + "Missing";
            def.bodyPrefab = body;
            def.displayPrefab = stand;
            def.displayNameToken = character.baseNameToken;
            def.descriptionToken = character.baseNameToken;
            def.primaryColor = why == null ? Color.black : Color.red;
            def.desiredSortPosition = hero.SortPosition;
            def.unlockableDef = unlock;

            Bodies[hero.Id] = body;
            Defs[hero.Id] = def;
            Unlockables[hero.Id] = unlock;
            placeholders.Add(def);
            if (why == null)
            {
                soon.Add(def);
                Log.Info(hero.DisplayName + ": shown as a blacked-out \"coming soon\" tile in character select");
            }
            else
            {
                Log.Warn(hero.DisplayName + ": shown as a locked red ! tile in character select (" + why + ")");
            }
        }

        // A black copy of the portrait that keeps its alpha.
        private static Texture2D Silhouette(Texture2D src)
        {
            // Returning null for a missing source lets the caller fall back to the emblem.
            if (!src) { return null; }
            Texture2D silhouette = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false)
                { name = src.name + "_soon", wrapMode = TextureWrapMode.Clamp };
            Color32[] pixels = src.GetPixels32();
            // Each pixel's colour is zeroed while its alpha is kept, so the outline survives.
            for (int i = 0; i < pixels.Length; i++) { pixels[i] = new Color32(0, 0, 0, pixels[i].a); }
            silhouette.SetPixels32(pixels);
            silhouette.Apply();
            return silhouette;
        }

        // The red ! emblem, drawn here.
        private static Texture2D icon;
        /// <summary>
        /// The emblem is drawn once and cached; later calls return the same texture while it
        /// exists.
        /// </summary>
        private static Texture2D Icon()
        {
            if (icon) { return icon; }
            icon = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = "DeadlockOfRainMissing", wrapMode = TextureWrapMode.Clamp };
            Color32[] pixels = new Color32[128 * 128];
            Color32 dark = new Color32(70, 8, 8, 255);
            Color32 red = new Color32(235, 40, 40, 255);
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // The half-pixel offset measures from pixel centres around the point (64,64).
                    float dx = x - 64 + 0.5f, dy = y - 64 + 0.5f;
                    // Pixels outside radius 62 stay transparent. Inside the disc, the bar (within
                    // 9 of the centre column, rows 46 to 108) and the dot (about 10.5 around row
                    // 28) are red, and the rest is dark. Texture rows count up from the bottom, so
                    // the dot sits below the bar.
                    bool disc = dx * dx + dy * dy <= 62f * 62f;
                    bool bar = Mathf.Abs(dx) <= 9f && y >= 46 && y <= 108;
                    bool dot = dx * dx + (y - 28) * (y - 28) <= 110f;
                    pixels[y * 128 + x] = !disc ? new Color32(0, 0, 0, 0) : bar || dot ? red : dark;
                }
            }
            icon.SetPixels32(pixels);
            icon.Apply();
            return icon;
        }

        // ---- locked, no matter what the save says ------------------------------------------

        [HarmonyPatch(typeof(UserProfile), "HasSurvivorUnlocked")]
        private static class LockPatch
        {
            private static bool Prefix(SurvivorIndex survivorIndex, ref bool __result)
            {
                // Survivors not made here pass through to the game's own check.
                if (!Is(SurvivorCatalog.GetSurvivorDef(survivorIndex))) { return true; }
                __result = false; // an earlier prefix may already have answered yes
                return false;
            }
        }

        // ---- tooltip and hover text for the placeholder tiles ------------------------------

        [HarmonyPatch(typeof(SurvivorIconController), "Rebuild")]
        private static class IconPatch
        {
            private static void Postfix(SurvivorIconController __instance)
            {
                SurvivorDef def = __instance.survivorDef;
                if (!Is(def)) { return; }

                // The tint is set to white so the portrait shows in its own colours.
                if (__instance.survivorIcon) { __instance.survivorIcon.color = Color.white; }
                bool soon = MissingHeroes.soon.Contains(def);
                string state = Language.GetString(def.displayNameToken) + (soon ? ": coming soon" : ": not available");
                // A def without an unlockable gets an empty body text.
                string why = def.unlockableDef ? def.unlockableDef.getHowToUnlockString() : "";
                Color accent = soon ? new Color(0.6f, 0.6f, 0.6f, 1f) : new Color(0.9f, 0.2f, 0.2f, 1f);
                if (__instance.tooltipProvider)
                {
                    __instance.tooltipProvider.enabled = true;
                    __instance.tooltipProvider.overrideTitleText = state;
                    __instance.tooltipProvider.titleColor = accent;
                    __instance.tooltipProvider.overrideBodyText = why;
                }
                HGButton button = __instance.GetComponent<HGButton>();
                if (button)
                {
                    // The hover format receives the accent at a fifth of full opacity, converted
                    // to an RGBA hex string.
                    accent.a = 0.2f;
                    button.hoverToken = Language.GetStringFormatted("LOGBOOK_HOVER_DESCRIPTION_FORMAT", state, why, ColorUtility.ToHtmlStringRGBA(accent));
                }
            }
        }
    }
}
