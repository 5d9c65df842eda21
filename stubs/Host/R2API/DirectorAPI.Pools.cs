// Plain stand-in for the mod-loader helper library's DirectorAPI monster pools: the event handed each
// stage's monster pool when its stage info wakes, the card holder, and the pool walking and adding helpers.
using System;
using System.Collections.Generic;
using RoR2;

namespace R2API
{
    public static partial class DirectorAPI
    {
        /// <summary>A card with the monster category it goes into.</summary>
        public class DirectorCardHolder
        {
            public DirectorCard Card;
            public MonsterCategory MonsterCategory;
        }

        /// <summary>Fired with each stage's monster pool, the stage's own monster cards and the stage.</summary>
        public static event Action<DccsPool, List<DirectorCardHolder>, StageInfo> MonsterActions;

        /// <summary>Called by a stage info as it wakes: hands its pool to MonsterActions.</summary>
        internal static void OnStageInfoAwake(ClassicStageInfo info, string stageName)
        {
            if (MonsterActions == null) return;
            var mix = new List<DirectorCardHolder>();
            if (info.monsterCategories)
                foreach (var cat in info.monsterCategories.categories)
                    foreach (var card in cat.cards ?? Array.Empty<DirectorCard>())
                        if (card != null)
                            mix.Add(new DirectorCardHolder { Card = card, MonsterCategory = MonsterCategory.BasicMonsters });
            MonsterActions(info.monsterDccsPool, mix, new StageInfo(stageName));
        }

        public static partial class Helpers
        {
            /// <summary>Calls the action on every entry of every category of the pool.</summary>
            public static void ForEachPoolEntryInDccsPool(DccsPool pool, Action<DccsPool.PoolEntry> action)
            {
                if (!pool) return;
                foreach (var cat in pool.poolCategories)
                {
                    foreach (var e in cat.alwaysIncluded ?? Array.Empty<DccsPool.PoolEntry>()) action(e);
                    foreach (var e in cat.includedIfConditionsMet ?? Array.Empty<DccsPool.ConditionalPoolEntry>()) action(e);
                    foreach (var e in cat.includedIfNoConditionsMet ?? Array.Empty<DccsPool.PoolEntry>()) action(e);
                }
            }

            /// <summary>Adds the card to the holder's category in every card selection of the pool
            /// (family events left out) and to the stage's card list.</summary>
            public static void AddNewMonster(DccsPool pool, List<DirectorCardHolder> mix, DirectorCardHolder holder)
            {
                mix?.Add(holder);
                if (!pool) return;
                var name = CategoryName(holder.MonsterCategory);
                foreach (var cat in pool.poolCategories)
                {
                    if (cat.name == MonsterPoolCategories.Family) continue;
                    foreach (var e in cat.alwaysIncluded ?? Array.Empty<DccsPool.PoolEntry>()) AddTo(e, name, holder.Card);
                    foreach (var e in cat.includedIfConditionsMet ?? Array.Empty<DccsPool.ConditionalPoolEntry>()) AddTo(e, name, holder.Card);
                    foreach (var e in cat.includedIfNoConditionsMet ?? Array.Empty<DccsPool.PoolEntry>()) AddTo(e, name, holder.Card);
                }
            }

            static void AddTo(DccsPool.PoolEntry e, string category, DirectorCard card)
            {
                if (e == null || !e.dccs) return;
                int index = Array.FindIndex(e.dccs.categories, c => c.name == category);
                if (index < 0) index = e.dccs.AddCategory(category, 1f);
                e.dccs.AddCard(index, card);
            }
        }
    }
}
