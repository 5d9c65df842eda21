// Stand-in for the host game's skill definitions (RoR2.Skills SkillDef/SkillFamily, RoR2 GenericSkill/SkillSlot/ISkillState).
using System;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : UnityEngine.Object
    {
        public string skillName = "";
        public string skillNameToken = "";
        public string skillDescriptionToken = "";
        public string[] keywordTokens = Array.Empty<string>();
        public Sprite icon;
        public string activationStateMachineName = "";
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool beginSkillCooldownOnSkillEnd;
        public bool canceledFromSprinting;
        public bool cancelSprintingOnActivation = true;
        public bool fullRestockOnAssign = true;
        public bool dontAllowPastMaxStocks;
        public bool resetCooldownTimerOnUse;
        public bool isCombatSkill = true;
        public bool mustKeyPress;
        public bool hideStockCount;
        public bool hideCooldown;
        public int skillIndex { get; internal set; } = -1;
    }

    public class SkillFamily : UnityEngine.Object
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = Array.Empty<Variant>();
        public int defaultVariantIndex;
        public SkillDef defaultSkillDef => variants.Length > defaultVariantIndex ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public interface ISkillState
    {
        GenericSkill activatorSkillSlot { get; set; }
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; }
        }
    }

    public class GenericSkill : MonoBehaviour
    {
        public string skillName = "";
        public Skills.SkillFamily _skillFamily;
        public Skills.SkillFamily skillFamily => _skillFamily;
        public bool hideInCharacterSelect;
        public Skills.SkillDef skillDef { get; private set; }
        public Skills.SkillDef baseSkill { get; private set; }
        public int stock;
        public float rechargeStopwatch;
        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;
        public float baseRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;
        public float cooldownRemaining => stock >= maxStock ? 0f : Mathf.Max(0f, baseRechargeInterval - rechargeStopwatch);

        public void SetBaseSkill(Skills.SkillDef def)
        {
            baseSkill = def;
            skillDef = def;
            if (def && def.fullRestockOnAssign) stock = def.baseMaxStock;
        }

        public void Reset() { if (skillDef) stock = skillDef.baseMaxStock; rechargeStopwatch = 0f; }
    }
}
