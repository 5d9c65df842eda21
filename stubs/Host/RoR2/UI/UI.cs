// Plain stand-in for the host game's UI components (RoR2.UI), with only the members the mod calls: they keep their fields,
// buttons fire onClick, the HUD list holds the enabled HUDs; nothing is drawn.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class HGTextMeshProUGUI : TextMeshProUGUI { }

    public class LanguageTextMeshController : MonoBehaviour
    {
        public string token { get; set; } = "";
    }

    public class ViewableTag : MonoBehaviour { }

    public class HGButton : Button
    {
        public string hoverToken = "";
        public bool allowAllEventSystems;
        public GameObject hoverHighlightGameObject;
    }

    public class TooltipProvider : MonoBehaviour
    {
        public string overrideTitleText = "";
        public string overrideBodyText = "";
        public Color titleColor = Color.white;
    }

    public class MPEventSystem : MonoBehaviour
    {
        public enum InputSource { MouseAndKeyboard, Gamepad }
        public InputSource currentInputSource { get; set; }
    }

    public class SkillIcon : MonoBehaviour
    {
        public GenericSkill targetSkill;
        public SkillSlot targetSkillSlot = SkillSlot.None;
        public TextMeshProUGUI stockText;
        public TextMeshProUGUI cooldownText;

        // Each frame the readouts follow the skill: stock when it holds more than one, seconds left while recharging.
        private void LateUpdate()
        {
            if (!targetSkill) return;
            if (stockText) stockText.text = targetSkill.maxStock > 1 ? targetSkill.stock.ToString() : "";
            if (cooldownText) cooldownText.text = targetSkill.cooldownRemaining > 0f ? Mathf.CeilToInt(targetSkill.cooldownRemaining).ToString() : "";
        }
    }

    public class EquipmentIcon : MonoBehaviour
    {
        public TextMeshProUGUI stockText;
        public TextMeshProUGUI cooldownText;
    }

    public class HUD : MonoBehaviour
    {
        static readonly List<HUD> instancesList = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = instancesList.AsReadOnly();
        public GameObject mainContainer;
        public GameObject targetBodyObject { get; set; }
        public EquipmentIcon[] equipmentIcons = new EquipmentIcon[0];

        private void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        private void OnDisable() => instancesList.Remove(this);
    }

    public class SurvivorIconController : MonoBehaviour
    {
        SurvivorDef def;
        bool dirty;
        public SurvivorDef survivorDef { get => def; set { def = value; dirty = true; } }
        public RawImage survivorIcon;
        public TooltipProvider tooltipProvider;

        private void Update() { if (dirty) Rebuild(); }

        // Shows the survivor's body portrait.
        public void Rebuild()
        {
            dirty = false;
            var body = def && def.bodyPrefab ? def.bodyPrefab.GetComponent<CharacterBody>() : null;
            if (survivorIcon) survivorIcon.texture = body ? body.portraitIcon : null;
        }
    }

    public class RuleChoiceController : MonoBehaviour
    {
        public RuleChoiceDef choiceDef { get; private set; }
        public Image image;

        public void SetChoice(RuleChoiceDef newChoiceDef)
        {
            choiceDef = newChoiceDef;
            if (image) image.sprite = newChoiceDef?.sprite;
        }
    }

    public class RuleCategoryController : MonoBehaviour
    {
        public RectTransform voteResultGridContainer;
        public LanguageTextMeshController categoryHeaderLanguageController;
        public RuleCategoryDef currentCategory { get; private set; }

        // Shows the category: its header, and one choice controller per lobby rule holding the book's choice.
        public void SetData(RuleCategoryDef categoryDef, RuleBook ruleBook)
        {
            currentCategory = categoryDef;
            if (categoryDef == null) return;
            if (categoryHeaderLanguageController) categoryHeaderLanguageController.token = categoryDef.displayToken;
            var parent = voteResultGridContainer ? (Transform)voteResultGridContainer : transform;
            foreach (var rule in categoryDef.children)
            {
                if (rule.hideLobbyDisplay) continue;
                var go = new GameObject("Rule " + rule.globalName, typeof(RectTransform));
                go.transform.SetParent(parent, false);
                go.AddComponent<RuleChoiceController>().SetChoice(ruleBook != null ? ruleBook.GetRuleChoice(rule) : rule.defaultChoice);
            }
        }
    }

    public class InputBindingControl : MonoBehaviour
    {
        public string actionName = "";
        public AxisRange axisRange = AxisRange.Full;
        string shownAction;
        string shownLabel = "";

        // The row takes up the action it is set to, and the catalog's label for it.
        public void Awake() { shownAction = actionName; shownLabel = InputCatalog.GetActionNameToken(actionName, axisRange); }
    }

    public class LoadoutPanelController : MonoBehaviour
    {
        private class Row
        {
            public class ButtonData
            {
                public HGButton button;
                public string titleToken, bodyToken, unlockableName;
                public Sprite icon;
                public Color tooltipColor;
                public ViewablesCatalog.Node viewableNode;
                public bool isWIP;
                public int defIndex;
            }

            public readonly LoadoutPanelController owner;
            public readonly BodyIndex bodyIndex;
            public readonly string titleToken;
            public readonly GameObject rowPanel;
            public readonly List<ButtonData> rowData = new List<ButtonData>();

            Row(LoadoutPanelController owner, BodyIndex bodyIndex, string titleToken)
            {
                this.owner = owner; this.bodyIndex = bodyIndex; this.titleToken = titleToken;
                rowPanel = new GameObject("Row " + titleToken, typeof(RectTransform));
                if (owner) rowPanel.transform.SetParent(owner.transform, false);
            }

            // The skin row; the stand-ins keep no skins, so its buttons are the ones added to it.
            public static Row FromSkin(LoadoutPanelController owner, BodyIndex bodyIndex) => new Row(owner, bodyIndex, "LOADOUT_SKIN");

            public void AddButton(LoadoutPanelController owner, Sprite icon, string titleToken, string bodyToken, Color tooltipColor,
                UnityAction callback, string unlockableName, ViewablesCatalog.Node viewableNode, bool isWIP, int defIndex)
            {
                var go = new GameObject("Button " + titleToken, typeof(RectTransform));
                go.transform.SetParent(rowPanel.transform, false);
                var button = go.AddComponent<HGButton>();
                if (callback != null) button.onClick.AddListener(callback);
                rowData.Add(new ButtonData { button = button, icon = icon, titleToken = titleToken, bodyToken = bodyToken, tooltipColor = tooltipColor,
                    unlockableName = unlockableName, viewableNode = viewableNode, isWIP = isWIP, defIndex = defIndex });
            }
        }
    }

    public class SimpleDialogBox : MonoBehaviour
    {
        public struct TokenParamsPair
        {
            public string token;
            public object[] formatParams;
            public TokenParamsPair(string token, params object[] formatParams) { this.token = token; this.formatParams = formatParams; }
        }

        public static readonly List<SimpleDialogBox> instancesList = new List<SimpleDialogBox>();
        public TokenParamsPair headerToken;
        public TokenParamsPair descriptionToken;
        public readonly List<HGButton> buttons = new List<HGButton>();

        public static SimpleDialogBox Create()
        {
            var go = new GameObject("SimpleDialogBox", typeof(RectTransform));
            return go.AddComponent<SimpleDialogBox>();
        }

        private void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        private void OnDisable() => instancesList.Remove(this);

        // A button labelled with the token that closes the box.
        public HGButton AddCancelButton(string token)
        {
            var go = new GameObject("Button " + token, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            go.AddComponent<LanguageTextMeshController>().token = token;
            var button = go.AddComponent<HGButton>();
            button.onClick.AddListener(() => Destroy(gameObject));
            buttons.Add(button);
            return button;
        }
    }
}

namespace RoR2.UI.MainMenu
{
    public class BaseMainMenuScreen : MonoBehaviour { }

    public class MainMenuController : MonoBehaviour
    {
        public static MainMenuController instance { get; private set; }
        public BaseMainMenuScreen titleMenuScreen;

        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }
    }
}

namespace RoR2.HudOverlay
{
    // The mod imports this namespace; it uses none of its members.
    public static class HudOverlayManager { }
}
