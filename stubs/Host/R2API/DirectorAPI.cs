// Plain stand-in for the mod-loader helper library's DirectorAPI, with only the members the mod calls:
// the monster-pool event, the card holder, the stage info and the category names. The pool walking and
// adding is in DirectorAPI.Pools.cs.
namespace R2API
{
    public static partial class DirectorAPI
    {
        /// <summary>The monster categories a card can be put into.</summary>
        public enum MonsterCategory
        {
            BasicMonsters,
        }

        /// <summary>The stage whose monster pool is being handed out.</summary>
        public struct StageInfo
        {
            readonly string internalStageName;

            internal StageInfo(string internalStageName)
            {
                this.internalStageName = internalStageName;
            }

            /// <summary>The stage's scene name, as it was given when the pool was handed out ("" if none).</summary>
            public string ToInternalStageName() => internalStageName ?? "";
        }

        public static partial class Helpers
        {
            /// <summary>Names of the categories of a stage's monster pool.</summary>
            public static class MonsterPoolCategories
            {
                public const string Family = "Family";
            }

            /// <summary>The name of the card category inside a card selection that a monster category goes to.</summary>
            internal static string CategoryName(MonsterCategory category)
            {
                switch (category)
                {
                    case MonsterCategory.BasicMonsters: return "Basic Monsters";
                    default: return category.ToString();
                }
            }
        }
    }
}
