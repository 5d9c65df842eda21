// Stand-in for the host game's buffs: BuffDef (one kind of buff), BuffIndex and BuffCatalog (every registered buff,
// numbered in order), and the game's own buffs in RoR2Content/DLC1Content/DLC2Content.Buffs.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum BuffIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public Color buffColor = Color.white;
        public bool canStack;
        public bool isDebuff;
        public bool isCooldown;
        public bool isHidden;
        public bool ignoreGrowthNectar;
        public bool isDOT;
        public Sprite iconSprite;
        public EliteDef eliteDef;
        public NetworkSoundEventDef startSfx;
    }

    public class EliteDef : Object { public BuffDef eliteEquipmentBuff; }
    public class NetworkSoundEventDef : Object { public string eventName; }

    public static class BuffCatalog
    {
        static readonly List<BuffDef> defs = new List<BuffDef>();
        static readonly Dictionary<string, BuffIndex> byName = new Dictionary<string, BuffIndex>();

        public static int buffCount => defs.Count;
        public static BuffDef[] buffDefs => defs.ToArray();

        // Adds the defs not yet in the catalog, numbering them after the ones already there.
        public static void SetBuffDefs(BuffDef[] newBuffDefs)
        {
            foreach (var d in newBuffDefs)
            {
                if (!d || d.buffIndex != BuffIndex.None && (int)d.buffIndex < defs.Count && defs[(int)d.buffIndex] == d) continue;
                d.buffIndex = (BuffIndex)defs.Count;
                defs.Add(d);
                if (d.name != null) byName[d.name] = d.buffIndex;
            }
        }

        public static BuffDef GetBuffDef(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < defs.Count ? defs[(int)buffIndex] : null;
        public static BuffIndex FindBuffIndex(string buffName) => buffName != null && byName.TryGetValue(buffName, out var i) ? i : BuffIndex.None;
    }

    static class VanillaBuffs
    {
        internal static BuffDef Make(string name, bool debuff = false, bool canStack = false)
        {
            var d = new BuffDef { name = name, isDebuff = debuff, canStack = canStack };
            BuffCatalog.SetBuffDefs(new[] { d });
            return d;
        }
    }

    public static partial class RoR2Content
    {
        public static class Buffs
        {
            public static BuffDef HiddenInvincibility = VanillaBuffs.Make("HiddenInvincibility");
            public static BuffDef Cloak = VanillaBuffs.Make("Cloak");
            public static BuffDef ImmuneToPhysicsForces = VanillaBuffs.Make("ImmuneToPhysicsForces");
            public static BuffDef Slow80 = VanillaBuffs.Make("Slow80", true);
            public static BuffDef Entangle = VanillaBuffs.Make("Entangle", true);
            public static BuffDef Cripple = VanillaBuffs.Make("Cripple", true);
            public static BuffDef Weak = VanillaBuffs.Make("Weak", true);
            public static BuffDef DeathMark = VanillaBuffs.Make("DeathMark", true);
            public static BuffDef Fruiting = VanillaBuffs.Make("Fruiting", true);
            public static BuffDef OnFire = VanillaBuffs.Make("OnFire", true, true);
            public static BuffDef Bleeding = VanillaBuffs.Make("Bleeding", true, true);
            public static BuffDef Blight = VanillaBuffs.Make("Blight", true, true);
        }
    }

    public static partial class DLC1Content
    {
        public static class Buffs
        {
            public static BuffDef Fracture = VanillaBuffs.Make("Fracture", true, true);
        }
    }

    public static partial class DLC2Content
    {
        public static class Buffs
        {
            public static BuffDef DisableAllSkills = VanillaBuffs.Make("DisableAllSkills", true);
            public static BuffDef Frost = VanillaBuffs.Make("Frost", true, true);
            public static BuffDef lunarruin = VanillaBuffs.Make("lunarruin", true, true);
        }
    }
}
