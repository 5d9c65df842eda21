using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using RoR2.UI;
using RoR2.UI.MainMenu;

namespace DeadlockOfRain
{
    /// <summary>
    /// The link buttons bottom right of the title menu, stacked upward from the corner. Each is a copy of one of
    /// the title menu's own buttons, taken out of its layout, recoloured, given its own label, hover text and
    /// icon, and opening a web page when clicked. Mouse or keyboard, same as every other title button
    /// </summary>
    public sealed class CommunityButton : MonoBehaviour
    {
        public const string Invite = "https://community.example/invite";
        public const string Pages = "https://heroes.example/info";

        private const float HeightScale = 2.2f;
        private const float Margin = 48f;
        private const float Gap = 16f;

        public static void Init()
        {
            Survivors.Tokens["DLR_DISCORD_JOIN"] = "Join the Risk of Deadlock Discord";
            Survivors.Tokens["DLR_DISCORD_HOVER"] = "The Risk of Deadlock community: FAQ, hero requests and news from the mod's maker.";
            Survivors.Tokens["DLR_PAGES_OPEN"] = "Deadlock Hero Info";
            Survivors.Tokens["DLR_PAGES_HOVER"] = "Every hero's abilities and numbers, and their damage next to their Risk of Rain 2 match (opens in your browser).";
            var holder = new GameObject("DeadlockOfRainCommunity");
            DontDestroyOnLoad(holder);
            holder.AddComponent<CommunityButton>();
        }

        // the buttons' background colours
        private static readonly Color Blurple = new Color(0.345f, 0.396f, 0.949f);
        private static readonly Color Brass = new Color(0.788f, 0.639f, 0.357f);

        /// <summary>
        /// Builds whichever of the buttons the title menu screen is missing, copying the first of its own buttons
        /// that has a translated label
        /// </summary>
        private void LateUpdate()
        {
            var mmc = MainMenuController.instance;
            if (!mmc || !mmc.titleMenuScreen || LorviroTest.Active) return;
            var screen = mmc.titleMenuScreen.transform;
            if (screen.Find("DeadlockOfRainDiscord") && screen.Find("DeadlockOfRainPages")) return;
            var template = screen.GetComponentsInChildren<HGButton>(true)
                .FirstOrDefault(b => b.GetComponentInChildren<RoR2.UI.LanguageTextMeshController>(true) && !b.name.StartsWith("DeadlockOfRain"));
            if (!template) return;
            if (!screen.Find("DeadlockOfRainDiscord")) Build(screen, template, "DeadlockOfRainDiscord", "DLR_DISCORD_JOIN", "DLR_DISCORD_HOVER", Invite, Blurple, 0, Embedded("discord.png"));
            if (!screen.Find("DeadlockOfRainPages")) Build(screen, template, "DeadlockOfRainPages", "DLR_PAGES_OPEN", "DLR_PAGES_HOVER", Pages, Brass, 1, Embedded("heroes.png"));
        }

        /// <summary>
        /// A copy of `template`, made interactable and stacked above the bottom right corner: `row` 0 is the bottom
        /// one. `icon`, if any, sits left of the label
        /// </summary>
        private static void Build(Transform screen, HGButton template, string name, string token, string hover, string url,
            Color colour, int row, Sprite icon)
        {
            var tr = (RectTransform)template.transform;
            var copy = Object.Instantiate(template.gameObject, screen, false);
            copy.name = name;
            foreach (var tag in copy.GetComponentsInChildren<RoR2.UI.ViewableTag>(true)) Object.DestroyImmediate(tag);
            copy.SetActive(true);
            // out of the menu's layout: this copy is placed by hand below
            (copy.GetComponent<LayoutElement>() ?? copy.AddComponent<LayoutElement>()).ignoreLayout = true;
            foreach (var layout in copy.GetComponentsInChildren<LayoutGroup>(true)) layout.enabled = false;
            foreach (var fit in copy.GetComponentsInChildren<ContentSizeFitter>(true)) fit.enabled = false;
            var copyRect = (RectTransform)copy.transform;
            copyRect.pivot = copyRect.anchorMin = copyRect.anchorMax = new Vector2(1f, 0f);
            float width = tr.rect.width, height = tr.rect.height * HeightScale;
            copyRect.sizeDelta = new Vector2(width, height);
            copyRect.anchoredPosition = new Vector2(-Margin, Margin + row * (height + Gap));
            // the same on-screen scale as the template
            copyRect.localScale = tr.lossyScale.x > 0f && screen.lossyScale.x > 0f ? tr.lossyScale / screen.lossyScale.x : Vector3.one;
            var button = copy.GetComponent<HGButton>();
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => Application.OpenURL(url));
            button.interactable = true;
            button.hoverToken = hover;
            if (button.targetGraphic) button.targetGraphic.color = colour;
            if (button.hoverHighlightGameObject) button.hoverHighlightGameObject.SetActive(false);
            var label = copy.GetComponentInChildren<RoR2.UI.LanguageTextMeshController>(true);
            label.token = token;
            // the text the label controller drives, or failing that the button's text
            var text = label.GetComponent<TMPro.TMP_Text>() ?? copy.transform.Find("ButtonText")?.GetComponent<TMPro.TMP_Text>()
                ?? copy.GetComponentInChildren<TMPro.TMP_Text>(true);
            var pole = icon && icon.rect.width / icon.rect.height > 1.5f;   // a wide icon
            float iconH = height * (pole ? 0.82f : 0.62f);
            float iconW = icon ? iconH * icon.rect.width / icon.rect.height : 0f;
            float pad0 = height * (pole ? 0.09f : 0.22f);
            foreach (var t in copy.GetComponentsInChildren<TMPro.TMP_Text>(true))
            {
                if (t != text) { t.gameObject.SetActive(false); continue; }
                t.gameObject.SetActive(true);
                float stock = t.fontSize * 1.6f;
                // long languages compress to fit instead of pushing past the button's edge
                t.enableWordWrapping = true;
                t.enableAutoSizing = true;
                t.fontSizeMax = stock;
                t.fontSizeMin = stock * 0.5f;
                t.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
                t.color = Color.white;
                var rt = t.rectTransform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.pivot = new Vector2(0.5f, 0.5f);
                // room on the left for the icon
                rt.offsetMin = new Vector2(icon ? pad0 + iconW + pad0 * 0.8f : pad0, 0f);
                rt.offsetMax = new Vector2(-8f, 0f);
                // white does not read on brass: dark text there
                if (colour == Brass) t.color = new Color(0.051f, 0.067f, 0.071f);
            }
            if (!icon)
            {
                Log.Info($"{name} added to the title screen, row {row} above the bottom-right corner ({width:F0}x{height:F0})");
                return;
            }
            var iconObj = new GameObject(name + "Image", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            var rtIcon = (RectTransform)iconObj.transform;
            rtIcon.SetParent(copyRect, false);
            rtIcon.pivot = rtIcon.anchorMin = rtIcon.anchorMax = new Vector2(0f, 0.5f);
            rtIcon.sizeDelta = new Vector2(iconW, iconH);
            rtIcon.anchoredPosition = new Vector2(pad0, 0f);
            var img = iconObj.GetComponent<UnityEngine.UI.Image>();
            img.sprite = icon;
            img.preserveAspect = true;   // the PNG's own shape
            img.raycastTarget = false;
            Log.Info($"{name} added to the title screen, row {row} above the bottom-right corner (copied from {template.name}, {width:F0}x{height:F0}, text '{text?.text}' at {text?.fontSize:F0} pt)");
        }

        private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

        /// <summary>
        /// A picture embedded in the DLL, loaded once and cached
        /// </summary>
        private static Sprite Embedded(string file)
        {
            if (sprites.TryGetValue(file, out var cached) && cached) return cached;
            using (var stream = typeof(CommunityButton).Assembly.GetManifestResourceStream("DeadlockOfRain." + file))
            {
                var data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                ImageConversion.LoadImage(tex, data);
                return sprites[file] = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
        }
    }
}
