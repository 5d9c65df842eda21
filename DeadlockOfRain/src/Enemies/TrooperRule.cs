/*
 * Registers two lobby rules in RuleCatalog by calling its AddRule method through reflection, then
 * answers at run time whether each rule is chosen. AddRules fills the text tokens and builds the
 * visible Troopers rule. It registers that rule and then calls AddTestScene, which builds the
 * hidden Play Test rule from the first sheet row. Def and TestDef are the shared state read by
 * OnThisRun and TestSceneOn. While they are null, Troopers count as on and the test scene as off.
 */
using System.Linq;
using HarmonyLib;
using RoR2;
using RoR2.ExpansionManagement;
using UnityEngine;

namespace DeadlockOfRain.Enemies
{
    // The lobby rules: Troopers in the run or not, and the hidden Play Test scene rule.
    internal static class TrooperRule
    {
        public const string Header = "DLR_RULE_HEADER_TROOPERS";
        public const string RuleName = "Deadlock.Troopers";
        public static RuleDef Def;
        // The Play Test scene rule: on, the run starts in the enemy test scene; off, a normal run.
        public static RuleDef TestDef;
        public const string TestRuleName = "Deadlock.EnemyTestScene";
        public static readonly Color Orange = LobbyBox.Orange;

        internal static void AddRules()
        {
            // Def is set only after registration, so this makes the method run once. When the
            // Enemies.Enabled setting is missing or false, nothing is added and Def stays null.
            if (Def != null || Enemies.Enabled == null || !Enemies.Enabled.Value) return;

            var loc = Survivors.Tokens;
            loc["DLR_RULE_TROOPERS_NAME"] = "Troopers";
            loc["DLR_RULE_TROOPERS_ON_DESC"] =
                "<style=cIsHealing>On:</style> Melee, Ranged and Medic Troopers spawn with the other monsters, from stage 1.";
            loc["DLR_RULE_TROOPERS_OFF_DESC"] =
                "<style=cDeath>Off:</style> no Troopers spawn in this run.";

            var def = new RuleDef(RuleName, "DLR_RULE_TROOPERS_NAME") { forceLobbyDisplay = true };
            // Each choice's extraData is the bool that OnThisRun and TestSceneOn read back with
            // "is bool".
            var on = def.AddChoice("On", true);
            on.tooltipNameToken = "DLR_RULE_TROOPERS_NAME";
            on.tooltipBodyToken = "DLR_RULE_TROOPERS_ON_DESC";
            on.tooltipNameColor = Orange;
            on.sprite = Box(true);
            on.onlyShowInGameBrowserIfNonDefault = true;
            var off = def.AddChoice("Off", false);
            off.tooltipNameToken = "DLR_RULE_TROOPERS_NAME";
            off.tooltipBodyToken = "DLR_RULE_TROOPERS_OFF_DESC";
            off.tooltipNameColor = Orange;
            off.sprite = Box(false);
            off.onlyShowInGameBrowserIfNonDefault = true;
            // Index 0 is On here because On was added first. In the Play Test rule, Off is added
            // first, so its index 0 is Off.
            def.defaultChoiceIndex = 0;

            // AddRule is found by name and invoked with a null target, so it is treated as a
            // static method.
            AccessTools.Method(typeof(RuleCatalog), "AddRule")
                .Invoke(null, new object[] { def });
            Def = def;
            LobbyBox.Labels[def] = "Troopers";
            // The Play Test rule is only ever added together with the Troopers rule, so it also
            // depends on Enemies.Enabled.
            AddTestScene();
            Log.Info("Enemies: the lobby has a Risk of Deadlock box: Troopers (on by default) and the stage list; Play Test scene under it");
        }

        static void AddTestScene()
        {
            // Only the first row of the sheet is used.
            var t = DeadlockOfRain.Sheets.EnemyTestSceneRow.All.FirstOrDefault();
            if (t == null) return;      // the sheet has no test scene row
            var loc = Survivors.Tokens;
            loc["DLR_RULE_ENEMYTEST_NAME"] = t.Name;
            // The "0.#" format keeps at most one decimal, so an Interval of 2.5 reads "2.5" and 3
            // reads "3".
            loc["DLR_RULE_ENEMYTEST_ON_DESC"] = string.Format(
                "<style=cIsHealing>On:</style> the run starts on an empty flat floor. With Troopers ticked, one of each appears every {0:0.#} seconds (at most {1} at once); with Ultimates as loot ticked, every hero's ultimate lies in a row in front of you. No other monsters, chests or teleporter.",
                t.Interval, t.MaxAlive);
            loc["DLR_RULE_ENEMYTEST_OFF_DESC"] = "<style=cDeath>Off:</style> a normal run.";

            // hideLobbyDisplay keeps this rule out of the normal rule list. It is reached through
            // the LobbyBox label set below.
            var def = new RuleDef(TestRuleName, "DLR_RULE_ENEMYTEST_NAME") { hideLobbyDisplay = true };
            var off = def.AddChoice("Off", false);
            off.tooltipNameToken = "DLR_RULE_ENEMYTEST_NAME";
            off.tooltipBodyToken = "DLR_RULE_ENEMYTEST_OFF_DESC";
            off.tooltipNameColor = Orange;
            off.sprite = Box(false);
            off.onlyShowInGameBrowserIfNonDefault = true;
            var on = def.AddChoice("On", true);
            on.tooltipNameToken = "DLR_RULE_ENEMYTEST_NAME";
            on.tooltipBodyToken = "DLR_RULE_ENEMYTEST_ON_DESC";
            on.tooltipNameColor = Orange;
            on.sprite = Box(true);
            on.onlyShowInGameBrowserIfNonDefault = true;
            def.defaultChoiceIndex = 0;

            AccessTools.Method(typeof(RuleCatalog), "AddRule")
                .Invoke(null, new object[] { def });
            TestDef = def;
            LobbyBox.Labels[def] = t.Name;
        }

        public static bool TestSceneOn()
        {
            // the run's rule book once a run exists, the lobby's before
            var book = Run.instance && Run.instance.ruleBook != null ? Run.instance.ruleBook
                     : PreGameController.instance ? PreGameController.instance.readOnlyRuleBook : null;
            // All three conditions must hold: TestDef exists, a rule book is found, and the chosen
            // extraData is true. Any missing piece gives false.
            return TestDef != null && book != null
                && book.GetRuleChoice(TestDef)?.extraData is bool on && on;
        }

        // Troopers are on unless the run's rule book says off.
        public static bool OnThisRun()
        {
            // This only consults the run's book, not the lobby's. Before a run exists it reports
            // true.
            if (Def == null || !Run.instance || Run.instance.ruleBook == null) return true;
            // A null choice or non-bool extraData also counts as on.
            return Run.instance.ruleBook.GetRuleChoice(Def)?.extraData is bool on ? on : true;
        }

        /// <summary>
        /// BoxSprite exposes the sprite to other classes, while Box serves the choices built here.
        /// </summary>
        internal static Sprite BoxSprite(bool ticked) => LobbyBox.Box(ticked);
        static Sprite Box(bool ticked) => LobbyBox.Box(ticked);
    }
}
