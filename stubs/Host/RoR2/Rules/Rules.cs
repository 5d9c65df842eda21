// Plain stand-in for the host game's lobby rules (RuleCatalog, RuleCategoryDef, RuleDef, RuleChoiceDef, RuleBook) and its
// lobby (PreGameController, PreGameRuleVoteController), with only the members the mod calls: the catalog keeps what is
// registered, in order; each player's votes are kept and the lobby's book holds the most voted choice of each rule;
// starting the run hands the book to the run and closes the lobby.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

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
        static bool started;

        // As the game loads, the catalog adds the game's categories (those the mod reads), in order: Karma, then Items.
        internal static void Init()
        {
            if (started) return;
            started = true;
            foreach (var header in new[] { "RULE_HEADER_KARMA", "RULE_HEADER_ITEMS" })
                AddCategory(header, header + "_SUBTITLE", Color.white, "", header + "_EDIT", null, RuleCategoryType.VoteResultGrid, null);
        }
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

        internal void CopyFrom(RuleBook other)
        {
            chosen.Clear();
            if (other == null) return;
            foreach (var kv in other.chosen) chosen[kv.Key] = kv.Value;
        }

        public RuleChoiceDef GetRuleChoice(RuleDef ruleDef)
        {
            if (ruleDef == null) return null;
            return chosen.TryGetValue(ruleDef, out var c) ? c : ruleDef.defaultChoice;
        }
    }

    // The lobby before a run: its rule book follows the players' votes.
    public class PreGameController : NetworkBehaviour
    {
        public static PreGameController instance { get; private set; }
        readonly RuleBook ruleBook = new RuleBook();
        public RuleBook readOnlyRuleBook => ruleBook;

        void OnEnable()
        {
            if (!instance) instance = this;
            foreach (var user in NetworkUser.readOnlyInstancesList) GiveVoteController(user);
            NetworkUser.onNetworkUserDiscovered += GiveVoteController;
            RecountVotes();
        }

        void OnDisable()
        {
            NetworkUser.onNetworkUserDiscovered -= GiveVoteController;
            if (instance == this) instance = null;
        }

        // Each player in the lobby votes through a controller of their own, held under the lobby.
        void GiveVoteController(NetworkUser user)
        {
            if (!user || PreGameRuleVoteController.FindForUser(user)) return;
            var go = new GameObject("PreGameRuleVoteController");
            go.transform.SetParent(transform, false);
            go.AddComponent<PreGameRuleVoteController>().networkUser = user;
        }

        // Each rule takes the choice with the most votes (the lower choice on a tie), or its default when nobody voted.
        internal void RecountVotes()
        {
            for (int i = 0; i < RuleCatalog.ruleCount; i++)
            {
                var rule = RuleCatalog.GetRuleDef(i);
                var counts = new int[rule.choices.Count];
                foreach (var voter in PreGameRuleVoteController.instances)
                {
                    int v = voter ? voter.GetVote(i) : -1;
                    if (v >= 0 && v < counts.Length) counts[v]++;
                }
                int best = -1;
                for (int c = 0; c < counts.Length; c++) if (counts[c] > 0 && (best < 0 || counts[c] > counts[best])) best = c;
                var choice = best >= 0 ? rule.choices[best] : rule.defaultChoice;
                if (choice != null) ruleBook.ApplyChoice(choice);
            }
        }

        /// <summary>The server starts the run with the lobby's rule book; the lobby closes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void StartRun()
        {
            if (!NetworkServer.active) return;
            RecountVotes();
            var run = new GameObject("Run").AddComponent<Run>();
            run.ruleBook.CopyFrom(ruleBook);
            foreach (var scene in SceneCatalog.allSceneDefs) if (scene.stageOrder == 1) run.startingScenes.Add(scene); // the game mode's first stages
            Destroy(gameObject);
        }

        // The pregame_start_run console command.
        [ConCommand("pregame_start_run")]
        static void CCPregameStartRun()
        {
            if (instance) instance.StartRun();
        }
    }

    // One player's votes in the lobby: a choice (its index within the rule) per rule.
    public class PreGameRuleVoteController : NetworkBehaviour
    {
        internal static readonly List<PreGameRuleVoteController> instances = new List<PreGameRuleVoteController>();
        internal NetworkUser networkUser;
        readonly Dictionary<int, int> votes = new Dictionary<int, int>();

        void OnEnable() { if (!instances.Contains(this)) instances.Add(this); }
        void OnDisable() => instances.Remove(this);

        public static PreGameRuleVoteController FindForUser(NetworkUser networkUser)
            => networkUser ? instances.Find(v => v && v.networkUser == networkUser) : null;

        /// <summary>Votes for a choice of the rule; a choice outside the rule takes the vote back. The lobby recounts.</summary>
        public void SetVote(int ruleIndex, int choiceValue)
        {
            var rule = RuleCatalog.GetRuleDef(ruleIndex);
            if (rule == null) return;
            if (choiceValue >= 0 && choiceValue < rule.choices.Count) votes[ruleIndex] = choiceValue;
            else votes.Remove(ruleIndex);
            if (PreGameController.instance) PreGameController.instance.RecountVotes();
        }

        internal int GetVote(int ruleIndex) => votes.TryGetValue(ruleIndex, out var v) ? v : -1;
    }
}
