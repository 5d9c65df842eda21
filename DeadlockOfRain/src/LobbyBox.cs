/*
 * Adds a "Risk of Deadlock" rule category to the lobby with one On/Off rule that decides whether
 * the heroes' ultimate equipment can drop as loot, and applies that choice to each run. A Harmony
 * prefix on RuleCatalog.AddCategory inserts the category and rule just before the items category
 * is registered, then hands on to TrooperRule for its own rules. When a run builds its drop table,
 * the Pool patch first puts the ultimates into or out of the Enigma and Bottled Chaos equipment
 * lists, then strips them from the run's equipment drop list if the rule is off. Two UI patches
 * give the category one column and draw text beside any choice whose rule is in Labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeadlockOfRain.Enemies;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DeadlockOfRain
{
    /// <summary>
    /// The patch targets the eight-argument AddCategory overload; the Prefix below runs before
    /// every call to it, including the one Add makes itself.
    /// </summary>
    [HarmonyPatch(typeof(RuleCatalog), nameof(RuleCatalog.AddCategory),
        new Type[] { typeof(string), typeof(string), typeof(Color), typeof(string), typeof(string), typeof(Func<bool>), typeof(RuleCatalog.RuleCategoryType), typeof(RuleCategoryDef.GridFormattingOverride) })]
    public static class LobbyBox
    {
        // Display token of the category; SelfTest checks Category.displayToken against it to
        // confirm the box was built.
        public const string Header = "DLR_RULE_HEADER_TROOPERS";
        public const string UltRuleName = "Deadlock.UltimateLoot";
        public const string UltLabel = "Ultimates as loot";
        public static readonly Color Orange = new Color32(236, 132, 32, 255);
        // Stays null until Add gets past AddRule, so it is both the "already added" test in Prefix
        // and the filter OneColumn uses to find this category.
        public static RuleCategoryDef Category;
        public static RuleDef UltDef;
        // Text the Label patch draws beside a choice, keyed by rule, so every choice of one rule
        // shows the same words.
        public static readonly Dictionary<RuleDef, string> Labels = new Dictionary<RuleDef, string>();
        // Add invokes AddCategory, which re-enters Prefix; this flag makes that nested call return
        // at once.
        private static bool adding;

        public static void Init()
        {
            Run.onRunStartGlobal += run =>
            {
                // The self-test only runs on the server and only while LorviroTest is active.
                if (LorviroTest.Active && UnityEngine.Networking.NetworkServer.active) SelfTest(run);
            };
        }

        private static void Prefix(string displayToken)
        {
            // Acts once, on the items header, so the new category is registered just before the
            // game adds its items category.
            if (adding || Category != null || displayToken != "RULE_HEADER_ITEMS") return;
            adding = true;
            // A failure is logged rather than thrown, so the game's own AddCategory call still
            // goes ahead; finally clears the flag either way.
            try { Add(); }
            catch (Exception e) { Log.Warn("The lobby's Risk of Deadlock box could not be added: " + e.Message); }
            finally { adding = false; }
        }

        private static void Add()
        {
            // The display, subtitle and edit tokens are registered before the category that names
            // them is created.
            var tokens = Survivors.Tokens;
            tokens[Header] = "Risk of Deadlock";
            tokens[Header + "_SUBTITLE"] = "Risk of Deadlock's extras for this run";
            tokens[Header + "_EDIT"] = "Tick or untick Risk of Deadlock's extras for this run";
            AccessTools.Method(typeof(RuleCatalog), nameof(RuleCatalog.AddCategory),
                new Type[] { typeof(string), typeof(string), typeof(Color), typeof(string), typeof(string), typeof(Func<bool>), typeof(RuleCatalog.RuleCategoryType), typeof(RuleCategoryDef.GridFormattingOverride) })
                .Invoke(null, new object[] { Header, Header + "_SUBTITLE", Orange, "", Header + "_EDIT", (Func<bool>)(() => false),
                    RuleCatalog.RuleCategoryType.StripVote, null });
            tokens["DLR_RULE_ULTLOOT_NAME"] = UltLabel;
            tokens["DLR_RULE_ULTLOOT_ON_DESC"] = "<style=cIsHealing>On:</style> every hero's ultimate can be found as equipment in chests, shops and other drops, by anyone.";
            tokens["DLR_RULE_ULTLOOT_OFF_DESC"] = "<style=cDeath>Off:</style> the ultimates stay out of the loot pool (and out of the Artifact of Enigma and Bottled Chaos). Each hero still starts the run holding their own.";
            var rule = new RuleDef(UltRuleName, "DLR_RULE_ULTLOOT_NAME") { forceLobbyDisplay = true };
            // The second argument is the choice's extraData, which UltLootOn reads back: true for
            // On, false for Off.
            var on = rule.AddChoice("On", true);
            on.tooltipNameToken = "DLR_RULE_ULTLOOT_NAME"; on.tooltipBodyToken = "DLR_RULE_ULTLOOT_ON_DESC"; on.tooltipNameColor = Orange;
            on.sprite = Box(true); on.onlyShowInGameBrowserIfNonDefault = true;
            var off = rule.AddChoice("Off", false);
            off.tooltipNameToken = "DLR_RULE_ULTLOOT_NAME"; off.tooltipBodyToken = "DLR_RULE_ULTLOOT_OFF_DESC"; off.tooltipNameColor = Orange;
            off.sprite = Box(false); off.onlyShowInGameBrowserIfNonDefault = true;
            // Index 0 is the On choice, so the rule is ticked by default.
            rule.defaultChoiceIndex = 0;
            // Called by reflection by name; the rule's category is read back from it afterwards
            // instead of from AddCategory's return value.
            AccessTools.Method(typeof(RuleCatalog), "AddRule").Invoke(null, new object[] { rule });
            UltDef = rule; Category = rule.category;
            Labels[rule] = UltLabel;
            Log.Info("The lobby has a Risk of Deadlock box: Ultimates as loot (on by default)");
            // The Troopers rules get their own try, so their failure leaves the ultimates rule in
            // place.
            try { TrooperRule.AddRules(); }
            catch (Exception e) { Log.Warn("Enemies: the lobby's Troopers box could not be added: " + e.Message); }
        }

        public static bool UltLootOn(Run run)
        {
            // Missing rule, run or rulebook counts as On, matching the default choice.
            if (UltDef == null || !run || run.ruleBook == null) return true;
            var choice = run.ruleBook.GetRuleChoice(UltDef);
            // A choice whose extraData is not a bool also counts as On; only extraData false turns
            // the rule off.
            return !(choice?.extraData is bool b) || b;
        }

        // The pickups holding our ultimates, and which lists carry them
        private static HashSet<EquipmentIndex> ours;
        // oursEnigma and oursRandom remember which ultimates the two catalog lists held on the
        // first Find, so Set can put exactly those back later.
        private static HashSet<EquipmentIndex> oursEnigma, oursRandom;

        private static void Find()
        {
            // Cached; rebuilt only while empty, for example if no ultimate had an equipment index
            // yet.
            if (ours != null && ours.Count > 0) return;
            ours = new HashSet<EquipmentIndex>(Equipment.Defs.Values.Where(d => d && d.equipmentIndex != EquipmentIndex.None).Select(d => d.equipmentIndex));
            oursEnigma = new HashSet<EquipmentIndex>(EquipmentCatalog.enigmaEquipmentList.Where(ours.Contains));
            oursRandom = new HashSet<EquipmentIndex>(EquipmentCatalog.randomTriggerEquipmentList.Where(ours.Contains));
        }

        // The two equipment lists outside the drop pool itself: Artifact of
        // Enigma and Bottled Chaos pick from the list, not the pool
        private static void Catalogue(bool on)
        {
            Find();
            Set(EquipmentCatalog.enigmaEquipmentList, oursEnigma, on);
            Set(EquipmentCatalog.randomTriggerEquipmentList, oursRandom, on);
        }

        private static void Set(List<EquipmentIndex> list, HashSet<EquipmentIndex> mine, bool on)
        {
            // Removing first means calling Set with on twice never adds duplicates.
            list.RemoveAll(mine.Contains);
            // The ultimates are appended in ascending index order, so after being restored they
            // sit at the end of the list.
            if (on) list.AddRange(mine.OrderBy(i => (int)i));
        }

        // Takes our ultimates out of the run's equipment drop list
        private static void Strip(Run run)
        {
            Find();
            var pickups = new HashSet<PickupIndex>(ours.Select(i => PickupCatalog.FindPickupIndex(i)));
            run.availableEquipmentDropList.RemoveAll(pickups.Contains);
        }

        private static int InPool(Run run)
        {
            Find();
            var pickups = new HashSet<PickupIndex>(ours.Select(i => PickupCatalog.FindPickupIndex(i)));
            return run.availableEquipmentDropList.Count(pickups.Contains);
        }

        // Prove the pool follows the box, and that it's back when it's
        // ticked again
        private static void SelfTest(Run run)
        {
            try
            {
                Find();
                // Every droppable ultimate should be in the pool while the box is ticked; this is
                // the count the checks compare against.
                var dropping = Equipment.Defs.Values.Count(d => d && d.canDrop);
                var on = UltLootOn(run);
                var before = InPool(run);
                // Unticking is simulated directly on the lists and pool; the rulebook itself is
                // left unchanged.
                Catalogue(false);
                Strip(run);
                var during = InPool(run);
                var enigma = EquipmentCatalog.enigmaEquipmentList.Count(ours.Contains);
                var random = EquipmentCatalog.randomTriggerEquipmentList.Count(ours.Contains);
                // Rebuilding runs the Pool patch again: its prefix restores the lists because the
                // rule is still on, and the rebuild refills the pool.
                run.BuildDropTable();
                var after = InPool(run);
                var enigmaAfter = EquipmentCatalog.enigmaEquipmentList.Count(ours.Contains);
                var ok = UltDef != null && Category != null && Category.displayToken == Header;
                // The test can only pass on a run where the box is ticked.
                LorviroTest.Check("ult-loot-rule", ok && on && dropping > 0 && before == dropping
                    && during == 0 && enigma == 0 && random == 0
                    && after == dropping && enigmaAfter == oursEnigma.Count,
                    $"box {ok}, ticked {on}; {dropping} ultimates can drop: in the pool {before}; unticked: pool " +
                    $"{during}, Enigma {enigma}, Bottled Chaos {random}; ticked again: pool {after}, Enigma {enigmaAfter}/{oursEnigma.Count}");
            }
            catch (Exception e) { LorviroTest.Check("ult-loot-rule", false, e.Message); }
        }

        // The pickup's own box in the card grid: orange frame, dark ground,
        // a pale tick when it's on.
        public static Sprite Box(bool ticked)
        {
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = ticked ? "texDeadlockRuleOn" : "texDeadlockRuleOff" };
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[128 * 128];
            var orange = (Color32)Orange;
            var ground = new Color32(40, 24, 10, 230);
            var pale = new Color32(255, 240, 220, 255);
            var clear = new Color32(0, 0, 0, 0);
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // Across each axis this gives pixels 0–13 transparent, 14–25 orange, 26–101
                    // dark ground, 102–113 orange and 114–127 transparent.
                    const int inset = 14, frame = 12;
                    var inside = x >= inset && x < 128 - inset && y >= inset && y < 128 - inset;
                    var edge = inside && (x < inset + frame || x >= 128 - inset - frame || y < inset + frame || y >= 128 - inset - frame);
                    var colour = !inside ? clear : edge ? orange : ground;
                    if (ticked && inside && !edge && OnTick(x, y, 128)) colour = pale;
                    // Rows are stored bottom to top in a Unity texture, so y = 0 is the bottom
                    // edge and the tick's low corner sits below its ends.
                    px[y * 128 + x] = colour;
                }
            tex.SetPixels32(px);
            // No mipmaps are generated and the CPU copy of the pixels is released after upload.
            tex.Apply(false, true);
            return Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
        }

        // A chunky tick mark, drawn as two thick strokes
        private static bool OnTick(int x, int y, int n)
        {
            // Dividing by the size makes the stroke coordinates fractions of the box, so they fit
            // any n.
            var p = new Vector2(x, y) / n;
            return Near(p, new Vector2(0.27f, 0.52f), new Vector2(0.43f, 0.33f)) ||
                   Near(p, new Vector2(0.43f, 0.33f), new Vector2(0.75f, 0.72f));
        }

        private static bool Near(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // Projects p onto segment a–b; clamping t to 0–1 measures to the nearest endpoint past
            // either end, which rounds the stroke ends.
            var t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            // 0.065 of the width is about 8.3 pixels at 128, so each stroke is roughly 17 pixels
            // thick; the shared corner (0.43, 0.33) is always inside.
            return (p - (a + ab * t)).magnitude < 0.065f;
        }

        // Before the run builds its drop tables, the equipment lists follow
        // the box; after, an unticked box strips the ultimates from the pool.
        [HarmonyPatch(typeof(Run), nameof(Run.BuildDropTable))]
        private static class Pool
        {
            private static void Prefix(Run __instance)
            {
                // Runs before BuildDropTable reads the lists, so Enigma and Bottled Chaos follow
                // the box for this run.
                try { Catalogue(UltLootOn(__instance)); }
                catch (Exception e) { Log.Warn("Ultimates as loot: " + e.Message); }
            }

            private static void Postfix(Run __instance)
            {
                try
                {
                    // Nothing to strip when the rule is on, since the ultimates stay in the
                    // rebuilt pool.
                    if (UltLootOn(__instance)) return;
                    Strip(__instance);
                    Log.Info("Ultimates as loot is off for this run: the heroes' ultimates are out of the equipment loot pool");
                }
                catch (Exception e) { Log.Warn("Ultimates as loot: " + e.Message); }
            }
        }

        // A category of one column: each tick on its own row. Every
        // category after it keeps the grid it had.
        [HarmonyPatch(typeof(RuleCategoryController), nameof(RuleCategoryController.SetData))]
        private static class OneColumn
        {
            private static void Postfix(RuleCategoryController __instance, RuleCategoryDef categoryDef)
            {
                try
                {
                    // Every other category returns here unchanged.
                    if (Category == null || categoryDef != Category) return;
                    var grid = __instance.voteResultGridContainer ? __instance.voteResultGridContainer.GetComponent<GridLayoutGroup>() : null;
                    if (!grid) return;
                    grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                    grid.constraintCount = 1;
                    grid.childAlignment = TextAnchor.UpperLeft;
                    // Only the vertical gap changes; the horizontal spacing stays as it was.
                    grid.spacing = new Vector2(grid.spacing.x, 6f);
                }
                catch (Exception e) { Log.Warn("Risk of Deadlock box: " + e.Message); }
            }
        }

        // The tick can't carry its own words, so the line sits in the empty
        // strip at the box's right, cut down to the tick's height.
        [HarmonyPatch(typeof(RuleChoiceController), nameof(RuleChoiceController.SetChoice))]
        private static class Label
        {
            private const string Name = "DeadlockTroopersLabel";

            private static void Postfix(RuleChoiceController __instance, RuleChoiceDef newChoiceDef)
            {
                try
                {
                    string text = null;
                    // A false result covers null choices and rules with no entry in Labels.
                    var has = newChoiceDef != null && newChoiceDef.ruleDef != null && Labels.TryGetValue(newChoiceDef.ruleDef, out text);
                    var existing = __instance.transform.Find(Name);
                    if (!has)
                    {
                        // Choice controllers are reused across rules, so a label left from an
                        // earlier rule is hidden rather than shown under the wrong choice.
                        if (existing) existing.gameObject.SetActive(false);
                        return;
                    }
                    // A label already on this controller is reused and only its text is updated,
                    // so repeated SetChoice calls never stack labels.
                    if (existing)
                    {
                        existing.gameObject.SetActive(true);
                        var shown = existing.GetComponent<TMP_Text>();
                        if (shown) shown.text = text;
                        return;
                    }
                    var category = __instance.GetComponentInParent<RuleCategoryController>();
                    var reference = category && category.categoryHeaderLanguageController
                        ? category.categoryHeaderLanguageController.GetComponent<TMP_Text>() : null;
                    // Without a category header to copy, the first TextMeshProUGUI found in the
                    // scene supplies the font.
                    if (!reference) reference = UnityEngine.Object.FindObjectOfType<TextMeshProUGUI>();
                    var go = new GameObject(Name, typeof(RectTransform));
                    var rect = (RectTransform)go.transform;
                    rect.SetParent(__instance.transform, false);
                    // Anchored at the middle of the choice's right edge with a left pivot, the
                    // label starts 10 pixels to the right of the tick.
                    rect.anchorMin = rect.anchorMax = new Vector2(1f, 0.5f);
                    rect.pivot = new Vector2(0f, 0.5f);
                    rect.anchoredPosition = new Vector2(10f, 0f);
                    rect.sizeDelta = new Vector2(260f, 40f);
                    // Kept out of layout so the grid does not count the label as another cell.
                    go.AddComponent<LayoutElement>().ignoreLayout = true;
                    var label = go.AddComponent<HGTextMeshProUGUI>();
                    if (reference)
                    {
                        label.font = reference.font;
                        label.fontSharedMaterial = reference.fontSharedMaterial;
                    }
                    label.text = text;
                    // Slightly smaller than the header with a floor of 18: a header of 30 gives
                    // 25.5, one of 16 gives 18; with no reference it is 24.
                    label.fontSize = reference ? Mathf.Max(18f, reference.fontSize * 0.85f) : 24f;
                    label.alignment = TextAlignmentOptions.MidlineLeft;
                    label.color = Color.white;
                    // Clicks pass through the label to the choice beneath it.
                    label.raycastTarget = false;
                    label.enableWordWrapping = false;
                }
                catch (Exception e) { Log.Warn("Risk of Deadlock box label: " + e.Message); }
            }
        }
    }
}
