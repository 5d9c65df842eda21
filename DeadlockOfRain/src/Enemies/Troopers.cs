using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using DeadlockOfRain.Sheets;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.ExpansionManagement;
using UnityEngine;

namespace DeadlockOfRain.Enemies
{
    // Puts the Troopers into every stage's monster pool through the installed R2API.Director.
    // Every vanilla monster and event stays and still spawns; this only adds Troopers to a stage.
    public static class TrooperDirector
    {
        /// <summary>
        /// Init checks this key before anything touches DirectorAPI.
        /// </summary>
        public const string DirectorGuid = "com.bepis.r2api.director";
        // group key -> the family event, hung off the pool's Family category
        static readonly Dictionary<string, FamilyDirectorCardCategorySelection> families =
            new Dictionary<string, FamilyDirectorCardCategorySelection>();

        public static void Init()
        {
            // Without the director plugin nothing is hooked, so Troopers never join a pool and
            // OnMonsters never runs.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(DirectorGuid))
            {
                Log.Warn("Enemies: R2API.Director is not installed, so the Troopers never spawn (install R2API_Director in r2modman)");
                return;
            }
            Hook();
        }

        /// <summary>
        /// Kept apart from Init so DirectorAPI is only reached once the plugin is known to be
        /// loaded.
        /// </summary>
        static void Hook()
        {
            DirectorAPI.MonsterActions += OnMonsters;
            Log.Info("Enemies: R2API.Director found; the Troopers join every stage's monsters");
        }

        /// <summary>
        /// Keeps the text after the last '/', drops ".asset" and lowercases, e.g.
        /// "Spawn/cscFoo.asset" gives "cscfoo". With no '/', LastIndexOf gives -1 and the whole
        /// string is kept.
        /// </summary>
        static string VanillaName(string costFrom)
        {
            var name = costFrom[(costFrom.LastIndexOf('/') + 1)..];
            return name.Replace(".asset", "").ToLowerInvariant();
        }

        // Whether Troopers may spawn on the current stage; MedicSpawnGate reads it.
        public static bool StageAllowed = true;
        public static int StagesTouched;
        public static string StageKey;

        static void OnMonsters(DccsPool pool, List<DirectorAPI.DirectorCardHolder> mix,
                               DirectorAPI.StageInfo stage)
        {
            // Nothing is added or removed while the mod is off or no Trooper card was built.
            if (!Enemies.Enabled.Value || Enemies.Cards.Count == 0 || !pool) return;

            // Falls back to the most recent scene when the stage name has no SceneDef.
            var scene = SceneCatalog.FindSceneDef(stage.ToInternalStageName())
                     ?? SceneCatalog.mostRecentSceneDef;

            // The lobby can leave Troopers off, for the run or for this stage;
            // then the Trooper cards come back out of the pool.
            StageAllowed = TrooperRule.OnThisRun() && TrooperStages.Allowed(scene);
            // Set before the check so the refusal log can name the stage.
            StageKey = TrooperStages.KeyOf(scene);
            if (!StageAllowed)
            {
                RemoveFrom(pool);
                Log.Info($"Enemies: no Troopers on {StageKey} " +
                         "(" + (TrooperRule.OnThisRun() ? "not ticked in the lobby's stage list" : "switched off in the lobby") + ")");
                return;
            }
            // Counts only stages that received Troopers.
            StagesTouched++;

            // Each Trooper takes the highest weight its vanilla counterpart already has in any
            // category of this pool (1 if the pool does not carry it), times its own multiplier.
            var dccsList = new List<DirectorCardCategorySelection>();
            R2API.DirectorAPI.Helpers.ForEachPoolEntryInDccsPool(pool, (e) =>
            {
                if (e?.dccs) dccsList.Add(e.dccs);
            });
            foreach (var row in EnemyRow.All)
            {
                if (!Enemies.Cards.TryGetValue(row.Id, out var card)) continue;
                var cost = VanillaName(row.CostFrom);
                // Starts at 1, so an absent counterpart still gives a usable weight.
                int weight = 1;
                foreach (var dccs in dccsList)
                    foreach (var cat in dccs.categories)
                        foreach (var c in cat.cards ?? Array.Empty<DirectorCard>())
                            if (c?.spawnCard && c.spawnCard.name.ToLowerInvariant() == cost)
                                weight = Mathf.Max(weight, c.selectionWeight);
                // E.g. counterpart weight 2 with WeightMult 1.5 gives 3; weight 1 with 0.2 rounds
                // to 0 and is raised to 1.
                var holder = new DirectorAPI.DirectorCardHolder
                {
                    Card = new DirectorCard
                    {
                        spawnCard = card,
                        selectionWeight = Mathf.Max(1, Mathf.RoundToInt(weight * row.WeightMult)),
                        spawnDistance = DirectorCore.MonsterSpawnDistance.Standard,
                        minimumStageCompletions = 0,
                        preventOverhead = false,
                    },
                    MonsterCategory = R2API.DirectorAPI.MonsterCategory.BasicMonsters,
                };
                R2API.DirectorAPI.Helpers.AddNewMonster(pool, mix, holder);
            }
            AddFamilies(pool);
        }

        // FAMILY EVENTS: one dccs per family, carrying every Trooper of that metadata group;
        // hung off the pool's Family category beside the vanilla family events.
        static void AddFamilies(DccsPool pool)
        {
            // Rows marked "none", or whose card was never built, get no family event.
            var groups = EnemyRow.All
                .Where(r => r.Family != "none" && Enemies.Cards.ContainsKey(r.Id)).GroupBy(r => r.Family);
            foreach (var group in groups)
            {
                // One event per group is reused across stages; it is rebuilt only if the cached
                // object was destroyed.
                if (!families.TryGetValue(group.Key, out var fam) || !fam)
                {
                    fam = ScriptableObject.CreateInstance<FamilyDirectorCardCategorySelection>();
                    fam.name = "dccsDeadlock" + group.Key + "Family";
                    var chat = Sheet.Token("family", group.Key);
                    // the chat line shown when the family event is chosen
                    Survivors.Tokens[chat] =
                        "<style=cWorldEvent>You hear the march of candles...</style>";
                    AccessTools.Field(typeof(FamilyDirectorCardCategorySelection), "selectionChatString").SetValue(fam, chat);
                    // Set by field name; 1 keeps the family event off the first stage.
                    AccessTools.Field(typeof(FamilyDirectorCardCategorySelection), "minimumStageCompletion").SetValue(fam, 1);
                    int c = fam.AddCategory("Basic Monsters", 1f);
                    foreach (var row in group)
                        fam.AddCard(c, new DirectorCard { spawnCard = Enemies.Cards[row.Id],
                            selectionWeight = Mathf.Max(1, Mathf.RoundToInt(3f * row.WeightMult)),
                            spawnDistance = DirectorCore.MonsterSpawnDistance.Standard });
                    families[group.Key] = fam;
                }
                foreach (var cat in pool.poolCategories)
                {
                    if (cat.name != DirectorAPI.Helpers.MonsterPoolCategories.Family) continue;
                    var conds = cat.includedIfConditionsMet;
                    if (conds == null) continue;
                    // A pool already carrying this event is left alone, so handling it again adds
                    // no duplicate.
                    if (conds.Any(defs => defs.dccs == fam)) continue;
                    // The new event weighs the mean of the existing ones, e.g. 1 and 3 give 2; an
                    // empty list gives 1.
                    float weight = conds.Length > 0 ? conds.Average(e => e.weight) : 1f;
                    // Arrays cannot grow, so a longer copy replaces the old one.
                    cat.includedIfConditionsMet = conds.Concat(new[]
                    {
                        new DccsPool.ConditionalPoolEntry { dccs = fam, weight = weight,
                            requiredExpansions = Array.Empty<ExpansionDef>() }
                    }).ToArray();
                }
            }
        }

        // A stage the lobby leaves out: take the Trooper cards back out of the pool, and the
        // family events built on them. (MedicSpawnGate also refuses their spawns.)
        static void RemoveFrom(DccsPool pool)
        {
            var ours = new HashSet<SpawnCard>(Enemies.Cards.Values);
            int cards = 0, events = 0;
            R2API.DirectorAPI.Helpers.ForEachPoolEntryInDccsPool(pool, e =>
            {
                if (e == null || !e.dccs) return;
                // The cached family events keep their cards; they are unhooked below instead.
                if (families.ContainsValue(e.dccs as FamilyDirectorCardCategorySelection)) return;
                for (int c = 0; c < e.dccs.categories.Length; c++)
                {
                    var all = e.dccs.categories[c].cards;
                    if (all == null) continue;
                    // Null cards and cards without a spawn card stay in place; only Trooper cards
                    // go.
                    var keep = all.Where(x => x == null || !x.spawnCard || !ours.Contains(x.spawnCard)).ToArray();
                    cards += all.Length - keep.Length;
                    e.dccs.categories[c].cards = keep;
                }
            });
            // Destroyed family objects are skipped.
            var famSet = new HashSet<DirectorCardCategorySelection>(families.Values.Where(f => f));
            foreach (var cat in pool.poolCategories)
            {
                if (cat.includedIfConditionsMet == null) continue;
                int before = cat.includedIfConditionsMet.Length;
                cat.includedIfConditionsMet = cat.includedIfConditionsMet
                    .Where(e => e == null || !famSet.Contains(e.dccs)).ToArray();
                events += before - cat.includedIfConditionsMet.Length;
            }
            if (cards + events > 0)
                Log.Info($"Enemies: took {cards} Trooper cards and {events} family events out of this stage's pool");
        }

        /// <summary>
        /// Null until that group's event has been built.
        /// </summary>
        public static FamilyDirectorCardCategorySelection Family(string name)
        {
            return families.TryGetValue(name, out var f) ? f : null;
        }
    }

    // A Medic Trooper only spawns when another, non-medic monster is within Range of where it
    // would appear. When the lobby leaves Troopers off for the run or the stage, no Trooper card
    // spawns at all. A refused card is cleared so its credit stays in the budget.
    [HarmonyPatch(typeof(CombatDirector), "AttemptSpawnOnTarget")]
    static class MedicSpawnGate
    {
        public const float Range = 30f;
        // the director's current card, read and cleared by field name
        static readonly AccessTools.FieldRef<CombatDirector, DirectorCard> current =
            AccessTools.FieldRefAccess<CombatDirector, DirectorCard>("currentMonsterCard");
        public static int Refused;

        /// <summary>
        /// Returning false skips the original, and __result then becomes its return value.
        /// </summary>
        static bool Prefix(CombatDirector __instance, Transform spawnTarget, ref bool __result)
        {
            var card = current(__instance);
            // With no card the original runs untouched.
            if (card == null || !card.spawnCard) return true;

            // Troopers switched off for this run or this stage: no Trooper spawns
            if (!TrooperRule.OnThisRun() || !TrooperDirector.StageAllowed)
                if (Enemies.Cards.ContainsValue(card.spawnCard as CharacterSpawnCard))
                {
                    current(__instance) = null;   // the card comes out, its credit with it
                    __result = false;
                    return false;
                }

            // If no medic card was built, every other card passes here.
            if (!Enemies.Cards.TryGetValue("trooper_medic", out var medic)
                || card.spawnCard != medic) return true;

            // With no spawn target, the director's own position is tested.
            if (AlliesNear(spawnTarget ? spawnTarget.position : __instance.transform.position))
                return true;

            // the card is cleared and the credit stays in the budget for whatever spawns instead
            current(__instance) = null;
            // Counts only medic refusals, not the stage or run switch-off.
            Refused++;
            __result = false;
            return false;
        }

        public static bool AlliesNear(Vector3 at)
        {
            foreach (var member in TeamComponent.GetTeamMembers(TeamIndex.Monster))
            {
                var body = member ? member.body : null;
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                if (Enemies.IsMedic(body)) continue;   // other medics do not count
                // Squared distances avoid a square root; 30 gives 900, and exactly 30 away does
                // not count.
                if ((body.corePosition - at).sqrMagnitude < Range * Range) return true;
            }
            return false;
        }
    }
}
