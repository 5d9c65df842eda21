// Stand-in for the host game's skill definitions (RoR2.Skills SkillDef/SkillFamily, RoR2 GenericSkill/SkillSlot/ISkillState,
// SkillLocator). A GenericSkill holds the stock of its current skill def (its base one, or the strongest override set on
// it), recharges it in FixedUpdate and, asked to execute, puts the def's activation state on the body's state machine
// of the def's name.
using System;
using System.Collections.Generic;
using EntityStates;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName = "";
        public string skillNameToken = "";
        public string skillDescriptionToken = "";
        public string[] keywordTokens = Array.Empty<string>();
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName = "";
        public InterruptPriority interruptPriority = InterruptPriority.Any;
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

    public class SkillFamily : ScriptableObject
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
        // Ordered: of the overrides set on a skill, the highest priority (the latest among equals) is the one used.
        public enum SkillOverridePriority { Default, Loadout, Upgrade, Network, Replacement, Contextual }

        struct SkillOverride
        {
            public object source;
            public Skills.SkillDef skillDef;
            public SkillOverridePriority priority;
        }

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

        List<SkillOverride> overrides = new List<SkillOverride>();
        // The stock and recharge of a def the skill switched away from, given back when it switches to it again.
        Dictionary<Skills.SkillDef, (int stock, float stopwatch)> kept = new Dictionary<Skills.SkillDef, (int, float)>();
        // The state this skill last started; with beginSkillCooldownOnSkillEnd the recharge waits while it runs.
        EntityState startedState;
        CharacterBody body;

        public CharacterBody characterBody => body ? body : body = GetComponent<CharacterBody>();

        // The body's state machine the current def runs its state on.
        public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;

        // The family's default def becomes the base skill. A copy of a prefab keeps overrides of its own.
        void Awake()
        {
            overrides = new List<SkillOverride>(overrides);
            kept = new Dictionary<Skills.SkillDef, (int, float)>(kept);
            var def = skillFamily ? skillFamily.defaultSkillDef : null;
            if (def) SetBaseSkill(def);
        }

        public void SetBaseSkill(Skills.SkillDef def)
        {
            baseSkill = def;
            Refresh();
        }

        public void SetSkillOverride(object source, Skills.SkillDef skillDef, SkillOverridePriority priority)
        {
            foreach (var o in overrides)
                if (Equals(o.source, source) && o.skillDef == skillDef && o.priority == priority) return;
            overrides.Add(new SkillOverride { source = source, skillDef = skillDef, priority = priority });
            Refresh();
        }

        public void UnsetSkillOverride(object source, Skills.SkillDef skillDef, SkillOverridePriority priority)
        {
            int at = overrides.FindIndex(o => Equals(o.source, source) && o.skillDef == skillDef && o.priority == priority);
            if (at < 0) return;
            overrides.RemoveAt(at);
            Refresh();
        }

        // Picks the def in force and, when it changed, swaps the stock: the old def's is kept, the new def's comes
        // back (or is full for a def that restocks on assign, empty otherwise).
        void Refresh()
        {
            var next = baseSkill;
            var best = SkillOverridePriority.Default;
            bool any = false;
            foreach (var o in overrides)
                if (!any || o.priority >= best) { next = o.skillDef; best = o.priority; any = true; }
            if (next == skillDef) return;
            if (skillDef) kept[skillDef] = (stock, rechargeStopwatch);
            skillDef = next;
            if (next && kept.TryGetValue(next, out var k)) { stock = k.stock; rechargeStopwatch = k.stopwatch; }
            else { stock = next && next.fullRestockOnAssign ? next.baseMaxStock : 0; rechargeStopwatch = 0f; }
        }

        public void Reset() { if (skillDef) stock = skillDef.baseMaxStock; rechargeStopwatch = 0f; }

        // Ready: a def with an activation state, enough stock, a body not disarmed (DisableAllSkills), and a state
        // machine whose state yields to the def.
        public bool IsReady()
        {
            if (!skillDef || skillDef.activationState.stateType == null || stock < skillDef.requiredStock) return false;
            if (characterBody && characterBody.HasBuff(DLC2Content.Buffs.DisableAllSkills)) return false;
            var machine = stateMachine;
            return machine && machine.CanInterruptState(skillDef.interruptPriority);
        }

        public bool ExecuteIfReady()
        {
            if (!IsReady()) return false;
            OnExecute();
            return true;
        }

        // Starts the def's state on its machine, takes the stock it costs and tells the body.
        void OnExecute()
        {
            var state = skillDef.activationState.Instantiate();
            if (state == null) return;
            if (state is ISkillState skillState) skillState.activatorSkillSlot = this;
            if (!stateMachine.SetInterruptState(state, skillDef.interruptPriority)) return;
            startedState = state;
            DeductStock(skillDef.stockToConsume);
            if (skillDef.resetCooldownTimerOnUse) rechargeStopwatch = 0f;
            var b = characterBody;
            if (!b) return;
            if (skillDef.cancelSprintingOnActivation) b.isSprinting = false;
            b.OnSkillActivated(this);
        }

        public void DeductStock(int count) => stock = Mathf.Max(0, stock - count);

        // One more stock; past the maximum only for defs that allow it.
        public void AddOneStock()
        {
            stock++;
            if (skillDef && skillDef.dontAllowPastMaxStocks && stock > maxStock) stock = maxStock;
        }

        // Runs the recharge forward by the time given: each full interval gives the def's recharge stock, up to the
        // maximum; a def without an interval is full at once.
        public void RunRecharge(float dt)
        {
            if (!skillDef || stock >= maxStock) return;
            float interval = baseRechargeInterval;
            if (interval <= 0f) { stock = maxStock; rechargeStopwatch = 0f; return; }
            rechargeStopwatch += dt;
            while (rechargeStopwatch >= interval && stock < maxStock)
            {
                rechargeStopwatch -= interval;
                stock = Mathf.Min(maxStock, stock + Mathf.Max(1, skillDef.rechargeStock));
            }
            if (stock >= maxStock) rechargeStopwatch = 0f;
        }

        void FixedUpdate()
        {
            if (skillDef && skillDef.beginSkillCooldownOnSkillEnd && startedState != null)
            {
                var machine = startedState.outer;
                if (machine && machine.state == startedState) return;
                startedState = null;
            }
            RunRecharge(Time.deltaTime);
        }
    }

    // A body's four skill slots and the passive it shows.
    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public string keywordToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;
    }
}
