// Plain stand-in for the host game's lobby rules (RuleCatalog, RuleCategoryDef, RuleDef, RuleChoiceDef, RuleBook), with only the members the mod calls: the catalog keeps what is registered, in order.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class RuleCategoryDef
    {
        public class GridFormattingOverride { }
        public int position;
        public string displayToken;
        public string subtitleToken;
        public Color color;
        public string emptyTipToken;
        public string editToken;
        public Func<bool> hiddenTest;
        public RuleCatalog.RuleCategoryType ruleCategoryType;
        public GridFormattingOverride gridFormattingOverride;
        public readonly List<RuleDef> children = new List<RuleDef>();
    }

    public class RuleChoiceDef
    {
        public RuleDef ruleDef;
        public string localName;
        public string globalName;
        public int localIndex;
        public int globalIndex = -1;
        public object extraData;
        public Sprite sprite;
        public string tooltipNameToken;
        public string tooltipBodyToken;
        public Color tooltipNameColor = Color.white;
        public bool onlyShowInGameBrowserIfNonDefault;
    }

    public class RuleDef
    {
        public readonly string globalName;
        public readonly string displayToken;
        public readonly List<RuleChoiceDef> choices = new List<RuleChoiceDef>();
        public int defaultChoiceIndex;
        public int globalIndex = -1;
        public RuleCategoryDef category;
        public bool forceLobbyDisplay;
        public bool hideLobbyDisplay;

        public RuleDef(string globalName, string displayToken) { this.globalName = globalName; this.displayToken = displayToken; }

        public RuleChoiceDef AddChoice(string choiceName, object extraData = null)
        {
            var c = new RuleChoiceDef { ruleDef = this, localName = choiceName, globalName = globalName + "." + choiceName, localIndex = choices.Count, extraData = extraData };
            choices.Add(c);
            return c;
        }

        public RuleChoiceDef defaultChoice => defaultChoiceIndex >= 0 && defaultChoiceIndex < choices.Count ? choices[defaultChoiceIndex] : null;
    }

    public static class RuleCatalog
    {
        public enum RuleCategoryType { VoteResultGrid, StripVote }

        public static readonly List<RuleCategoryDef> allCategoryDefs = new List<RuleCategoryDef>();
        static readonly List<RuleDef> allRuleDefs = new List<RuleDef>();
        static readonly List<RuleChoiceDef> allChoiceDefs = new List<RuleChoiceDef>();

        public static int ruleCount => allRuleDefs.Count;
        public static RuleDef GetRuleDef(int ruleIndex) => ruleIndex >= 0 && ruleIndex < allRuleDefs.Count ? allRuleDefs[ruleIndex] : null;

        // A new category; the rules added after it belong to it.
        public static RuleCategoryDef AddCategory(string displayToken, string subtitleToken, Color color, string description, string editToken,
            Func<bool> hiddenTest, RuleCategoryType ruleCategoryType, RuleCategoryDef.GridFormattingOverride gridFormattingOverride)
        {
            var c = new RuleCategoryDef
            {
                position = allCategoryDefs.Count, displayToken = displayToken, subtitleToken = subtitleToken, color = color,
                emptyTipToken = description, editToken = editToken, hiddenTest = hiddenTest, ruleCategoryType = ruleCategoryType,
                gridFormattingOverride = gridFormattingOverride
            };
            allCategoryDefs.Add(c);
            return c;
        }

        // Numbers the rule and its choices and puts it in the last category added.
        private static void AddRule(RuleDef ruleDef)
        {
            if (allRuleDefs.Contains(ruleDef)) return;
            ruleDef.globalIndex = allRuleDefs.Count;
            allRuleDefs.Add(ruleDef);
            var category = allCategoryDefs.Count > 0 ? allCategoryDefs[allCategoryDefs.Count - 1] : null;
            ruleDef.category = category;
            category?.children.Add(ruleDef);
            foreach (var c in ruleDef.choices) { c.globalIndex = allChoiceDefs.Count; allChoiceDefs.Add(c); }
        }
    }

    // One choice per rule: the one applied, else the rule's default.
    public class RuleBook
    {
        readonly Dictionary<RuleDef, RuleChoiceDef> chosen = new Dictionary<RuleDef, RuleChoiceDef>();

        public void ApplyChoice(RuleChoiceDef choiceDef) { if (choiceDef?.ruleDef != null) chosen[choiceDef.ruleDef] = choiceDef; }

        public RuleChoiceDef GetRuleChoice(RuleDef ruleDef)
        {
            if (ruleDef == null) return null;
            return chosen.TryGetValue(ruleDef, out var c) ? c : ruleDef.defaultChoice;
        }
    }
}
