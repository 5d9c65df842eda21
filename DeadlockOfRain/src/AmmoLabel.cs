using R2API;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DeadlockOfRain
{
    /// A TextMeshPro line above the skill icon showing the clip, any bonus rounds, and
    /// the clip size. It is greyed out while reloading.
    internal sealed class AmmoLabel : MonoBehaviour
    {
        TextMeshProUGUI text;
        /// <summary>
        /// int.MinValue never matches a real count (ammo is never negative by the time it is
        /// compared), so the first Show always writes the text.
        /// </summary>
        int shownAmmo = int.MinValue, shownClip = -1, shownExtra = -1;
        bool shownReload;

        static readonly Color Full = Color.white;
        static readonly Color Reload = new Color(0.6f, 0.6f, 0.6f);

        /// What is on screen, and which body's skill it belongs to.
        public static string Shown;
        public static CharacterBody ShownFor;
        public static float LastShow = -1f;

        public void Show(SkillIcon icon)
        {
            var skill = icon.targetSkill;
            var body = skill ? skill.characterBody : null;
            var row = Survivors.RowFor(skill);
            var rt = body ? body.GetComponent<HeroRuntime>() : null;
            // Only the body this client has authority over gets a readout. A missing HeroRuntime,
            // or a clip size of zero or less, hides the label instead.
            if (row == null || row.ClipSize <= 0 || rt == null || !body.hasEffectiveAuthority)
            {
                // Not a slot of ours — don't stamp a clip number on someone else's skill
                if (text) text.gameObject.SetActive(false);
                return;
            }
            // Stamped before Build, so it is set even if no text ends up being built.
            LastShow = Time.unscaledTime;
            if (!text) Build(icon);
            if (!text) return;

            // A negative Ammo reads as a full clip: ClipSize 12 with Ammo -1 shows "12/12".
            int clip = (int)row.ClipSize, ammo = rt.Ammo < 0 ? clip : rt.Ammo;
            int extra = rt.Extra;
            if (!text.gameObject.activeSelf) text.gameObject.SetActive(true);

            // Nothing changed, so skip the text rebuild. The cache survives a hide, so a label
            // re-shown with the same values keeps its old text.
            if (ammo == shownAmmo && clip == shownClip && extra == shownExtra
                && rt.Reloading == shownReload) return;
            shownAmmo = ammo; shownClip = clip; shownExtra = extra; shownReload = rt.Reloading;
            string bonus = extra > 0 ? $"{extra}+" : "";
            text.SetText(extra > 0 ? $"<color=#8CFF5A>{bonus}</color>{ammo}/{clip}"
                                   : $"{ammo}/{clip}");
            // The plain copy has no colour tag: 3 bonus rounds, 7 left of 12 gives "3+7/12".
            Shown = $"{bonus}{ammo}/{clip}";
            ShownFor = body;
            text.color = rt.Reloading ? Reload : Full;
        }

        void Build(SkillIcon icon)
        {
            var go = new GameObject("DlrAmmo", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(icon.transform, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);   // top centre
            rt.pivot = new Vector2(0.5f, 0f);                      // grows upward
            // Pivot at the bottom, so the line sits 4 units above the icon's top edge.
            rt.anchoredPosition = new Vector2(0f, 4f);
            rt.sizeDelta = new Vector2(160f, 28f);

            // RoR2's own TMP subclass: it applies the HG font asset that the bare
            // generic component does not. Borrow a font and material from the icon's
            // existing count text so the line matches the game's typography.
            text = go.AddComponent<HGTextMeshProUGUI>();
            var stock = icon.stockText ? icon.stockText : icon.cooldownText;
            if (stock) { text.font = stock.font; text.fontSharedMaterial = stock.fontSharedMaterial; }
            text.fontSize = 22f;
            text.alignment = TextAlignmentOptions.Bottom;
            text.enableWordWrapping = false;
            text.raycastTarget = false;
        }
    }
}
