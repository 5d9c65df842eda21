/*
 * Looks up rows in the compiled sheet tables by id, hero, enemy or slot, and turns hex colours and
 * ids into values the game uses. Hero and Enemy scan their table and return null on a null or
 * unknown id. Stats, Anims and SkillOf use First, so they throw when no row matches. Skill, Buff,
 * Effect and Sound build a dictionary over their table on first call and reuse it after that;
 * ToDictionary throws if two rows share a key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeadlockOfRain.Sheets;
using UnityEngine;

namespace DeadlockOfRain
{
    // Lookups over the compiled sheet.
    public static class Sheet
    {
        /// <summary>
        /// Only the first reload row is read, and an empty table throws.
        /// </summary>
        public static ReloadRow Reload => ReloadRow.All[0];

        public static HeroRow Hero(string id) => id == null ? null : HeroRow.All.FirstOrDefault(h => h.Id == id);
        public static StatRow Stats(string hero) => StatRow.All.First(s => s.Hero == hero);
        public static AnimRow Anims(string hero) => AnimRow.All.First(a => a.Hero == hero);

        public static IEnumerable<SkillRow> SkillsOf(string hero) => SkillRow.All.Where(s => s.Hero == hero);
        public static SkillRow SkillOf(string hero, string slot) => SkillRow.All.First(s => s.Hero == hero && s.Slot == slot);

        public static EnemyRow Enemy(string id) => id == null ? null : EnemyRow.All.FirstOrDefault(e => e.Id == id);
        public static IEnumerable<EnemySkillRow> EnemySkillsOf(string enemy) =>
            EnemySkillRow.All.Where(s => s.Enemy == enemy);

        // Indexes built on first use.
        static Dictionary<string, SkillRow> skills;
        static Dictionary<string, BuffRow> buffs;
        static Dictionary<string, EffectRow> effects;
        static Dictionary<string, SoundRow> sounds;
        public static SkillRow Skill(string id) =>
            id != null && (skills ?? (skills = SkillRow.All.ToDictionary(s => s.Id))).TryGetValue(id, out SkillRow r) ? r : null;
        public static BuffRow Buff(string id) =>
            id != null && (buffs ?? (buffs = BuffRow.All.ToDictionary(s => s.Id))).TryGetValue(id, out BuffRow b) ? b : null;
        public static EffectRow Effect(string id) =>
            id != null && (effects ?? (effects = EffectRow.All.ToDictionary(s => s.Id))).TryGetValue(id, out EffectRow v) ? v : null;
        /// <summary>
        /// Keyed by the row's Skill rather than an Id, so each skill has at most one sound row.
        /// </summary>
        public static SoundRow Sound(string skill) =>
            skill != null && (sounds ?? (sounds = SoundRow.All.ToDictionary(s => s.Skill))).TryGetValue(skill, out SoundRow w) ? w : null;

        /// <summary>
        /// A string ColorUtility can't parse, such as "#zz", gives white rather than an error.
        /// </summary>
        public static Color Color(string hex) =>
            UnityEngine.ColorUtility.TryParseHtmlString(hex, out Color c) ? c : UnityEngine.Color.white;

        /// <summary>
        /// Token("skill", "abc_1") gives "DLR_SKILL_ABC_1".
        /// </summary>
        public static string Token(string kind, string id) => $"DLR_{kind}_{id}".ToUpperInvariant();
    }
}
