// Stand-in for the host game's CharacterBody: a character's stats (base + per level, recomputed by RecalculateStats),
// its buffs (stack counts by BuffIndex, timed buffs that run out in FixedUpdate) and links to its other parts.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags : uint
        {
            None = 0, IgnoreFallDamage = 1, Mechanical = 2, Masterless = 4, ImmuneToGoo = 8, ImmuneToExecutes = 16,
            SprintAnyDirection = 32, ResistantToAOE = 64, HasBackstabPassive = 128, HasBackstabImmunity = 256,
            OverheatImmune = 512, Void = 1024, ImmuneToVoidDeath = 2048, IgnoreItemUpdates = 4096, Devotion = 8192,
            IgnoreKnockback = 16384, ImmuneToLava = 32768, UsesAmbientLevel = 65536
        }

        // Fired when any body starts (its Start has run).
        public static event Action<CharacterBody> onBodyStartGlobal;
        public static event Action<CharacterBody> onBodyDestroyGlobal;
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances;

        public string baseNameToken;
        public string subtitleNameToken;
        public BodyFlags bodyFlags;
        public Texture portraitIcon;
        public Color bodyColor = Color.clear;
        public bool isChampion;
        public bool isPlayerControlled;
        public bool autoCalculateLevelStats;
        public Transform aimOriginTransform;
        public Transform coreTransform;
        public HurtBox mainHurtBox;
        public VehicleSeat currentVehicle;
        public float sprintingSpeedMultiplier = 1.45f;
        public int baseJumpCount = 1;

        public float baseMaxHealth, baseRegen, baseMaxShield, baseMoveSpeed, baseAcceleration, baseJumpPower, baseDamage;
        public float baseAttackSpeed = 1f, baseCrit, baseArmor;
        public float levelMaxHealth, levelRegen, levelMaxShield, levelMoveSpeed, levelJumpPower, levelDamage, levelAttackSpeed, levelCrit, levelArmor;

        public float level { get; set; } = 1f;
        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float maxShield { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float critMultiplier { get; private set; } = 2f;
        public float armor { get; private set; }
        public float aimTimer { get; private set; }

        bool sprinting;
        public bool isSprinting
        {
            get => sprinting;
            set { if (sprinting == value) return; sprinting = value; MarkAllStatsDirty(); }
        }
        bool statsDirty = true;
        int[] buffs = new int[0];
        List<TimedBuff> timedBuffs = new List<TimedBuff>();

        public class TimedBuff { public BuffIndex buffIndex; public float timer; public float totalDuration; }

        // How well a body of another team sees this one.
        public enum VisibilityLevel { Invisible, Cloaked, Revealed, Visible }

        // Shared skill assets: disabledSkill is the def a locked slot is overridden with (it starts no state).
        public static class CommonAssets
        {
            static Skills.SkillDef disabled;
            public static Skills.SkillDef disabledSkill
            {
                get
                {
                    if (disabled) return disabled;
                    disabled = ScriptableObject.CreateInstance<Skills.SkillDef>();
                    disabled.name = "DisabledSkill";
                    disabled.skillName = "Disabled";
                    disabled.baseMaxStock = 0;
                    disabled.requiredStock = 1;
                    disabled.stockToConsume = 0;
                    disabled.baseRechargeInterval = 0f;
                    disabled.isCombatSkill = false;
                    return disabled;
                }
            }
        }

        // A skill of this body started: told to the server side and to the owner's side (both here, one local game).
        public event Action<GenericSkill> onSkillActivatedServer;
        public event Action<GenericSkill> onSkillActivatedAuthority;
        internal void OnSkillActivated(GenericSkill skill)
        {
            onSkillActivatedServer?.Invoke(skill);
            if (hasEffectiveAuthority) onSkillActivatedAuthority?.Invoke(skill);
        }

        // Whether the main state moves the body by its model's root motion.
        public bool rootMotionInMainState;
        // Asks the equipment slot to use the equipment on its next FixedUpdate.
        public bool requestEquipmentFire;

        public CharacterMaster master { get; set; }
        public GameObject masterObject { get => master ? master.gameObject : null; set => master = value ? value.GetComponent<CharacterMaster>() : null; }
        public HealthComponent healthComponent { get; private set; }
        public TeamComponent teamComponent { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public CharacterMotor characterMotor { get; private set; }
        public CharacterDirection characterDirection { get; private set; }
        public ModelLocator modelLocator { get; private set; }
        public Rigidbody rigidbody { get; private set; }
        public EquipmentSlot equipmentSlot { get; private set; }
        public SkillLocator skillLocator { get; private set; }
        public NetworkIdentity networkIdentity { get; private set; }
        public Inventory inventory => master ? master.inventory : null;

        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        public Vector3 footPosition => transform.position - Vector3.up * halfHeight;
        float halfHeight;
        public float radius { get; private set; }
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;
        // No network here: the one local game owns every body.
        public bool hasEffectiveAuthority => true;
        public bool isElite { get; private set; }
        public bool isFlying => !characterMotor || characterMotor.isFlying;
        public bool hasCloakBuff => HasBuff(RoR2Content.Buffs.Cloak);
        public TeamIndex teamIndex => teamComponent ? teamComponent.teamIndex : TeamIndex.None;

        void Awake()
        {
            // A copy of a prefab keeps buffs of its own (the copied fields would share the prefab's).
            buffs = (int[])buffs.Clone();
            timedBuffs = timedBuffs.ConvertAll(t => new TimedBuff { buffIndex = t.buffIndex, timer = t.timer, totalDuration = t.totalDuration });
            healthComponent = GetComponent<HealthComponent>();
            teamComponent = GetComponent<TeamComponent>();
            inputBank = GetComponent<InputBankTest>();
            characterMotor = GetComponent<CharacterMotor>();
            characterDirection = GetComponent<CharacterDirection>();
            modelLocator = GetComponent<ModelLocator>();
            rigidbody = GetComponent<Rigidbody>();
            equipmentSlot = GetComponent<EquipmentSlot>();
            skillLocator = GetComponent<SkillLocator>();
            networkIdentity = GetComponent<NetworkIdentity>();
            // Without one set, the main hurt box is its model's group's.
            var group = !mainHurtBox && modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<HurtBoxGroup>() : null;
            if (group) mainHurtBox = group.mainHurtBox;
            var capsule = GetComponent<CapsuleCollider>();
            var sphere = GetComponent<SphereCollider>();
            radius = capsule ? capsule.radius : sphere ? sphere.radius : 1f;
            halfHeight = capsule ? capsule.height * 0.5f : sphere ? sphere.radius : 0f;
        }

        void Start()
        {
            instances.Add(this);
            RecalculateStats();
            if (healthComponent && healthComponent.health <= 0f && !healthComponent.killed)
            {
                healthComponent.health = healthComponent.fullHealth;
                healthComponent.shield = healthComponent.fullShield;
            }
            onBodyStartGlobal?.Invoke(this);
        }

        void OnDestroy()
        {
            instances.Remove(this);
            onBodyDestroyGlobal?.Invoke(this);
        }

        void FixedUpdate()
        {
            float dt = Time.deltaTime;
            aimTimer = Mathf.Max(0f, aimTimer - dt);
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var t = timedBuffs[i];
                t.timer -= dt;
                if (t.timer > 0f) continue;
                timedBuffs.RemoveAt(i);
                RemoveBuff(t.buffIndex);
            }
            if (statsDirty) RecalculateStats();
        }

        public void MarkAllStatsDirty() => statsDirty = true;

        // Stats from the base values and the level, then what the buffs on the body change.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            statsDirty = false;
            float lv = level - 1f;
            maxHealth = baseMaxHealth + levelMaxHealth * lv;
            regen = baseRegen + levelRegen * lv;
            maxShield = baseMaxShield + levelMaxShield * lv;
            moveSpeed = baseMoveSpeed + levelMoveSpeed * lv;
            acceleration = baseAcceleration;
            jumpPower = baseJumpPower + levelJumpPower * lv;
            maxJumpCount = baseJumpCount;
            damage = baseDamage + levelDamage * lv;
            attackSpeed = baseAttackSpeed + levelAttackSpeed * lv;
            crit = baseCrit + levelCrit * lv;
            armor = baseArmor + levelArmor * lv;
            if (sprinting) moveSpeed *= sprintingSpeedMultiplier;
            if (HasBuff(RoR2Content.Buffs.Slow80)) moveSpeed *= 0.2f;
            if (HasBuff(RoR2Content.Buffs.Entangle)) moveSpeed = 0f;
            if (healthComponent)
            {
                healthComponent.health = Mathf.Min(healthComponent.health, healthComponent.fullHealth);
                healthComponent.shield = Mathf.Min(healthComponent.shield, healthComponent.fullShield);
            }
        }

        // Seen fully by its own team; a cloaked body is only cloaked to the others.
        public VisibilityLevel GetVisibilityLevel(TeamIndex observerTeam)
        {
            if (observerTeam == teamIndex && teamIndex != TeamIndex.None) return VisibilityLevel.Visible;
            return hasCloakBuff ? VisibilityLevel.Cloaked : VisibilityLevel.Visible;
        }

        public void SetAimTimer(float duration) => aimTimer = duration;
        public bool RollCrit() => UnityEngine.Random.value * 100f < crit;
        public string GetUserName() => master && master.playerCharacterMasterController ? master.playerCharacterMasterController.GetDisplayName() : baseNameToken;
        public string GetDisplayName() => baseNameToken;

        // Buffs: a stack count per BuffIndex.
        int[] Counts()
        {
            if (buffs.Length < BuffCatalog.buffCount) Array.Resize(ref buffs, BuffCatalog.buffCount);
            return buffs;
        }

        public int GetBuffCount(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < buffs.Length ? buffs[(int)buffIndex] : 0;
        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        public bool HasBuff(BuffIndex buffIndex) => GetBuffCount(buffIndex) > 0;
        public bool HasBuff(BuffDef buffDef) => buffDef && HasBuff(buffDef.buffIndex);

        public void SetBuffCount(BuffIndex buffIndex, int newCount)
        {
            if (buffIndex < 0 || (int)buffIndex >= BuffCatalog.buffCount) return;
            var def = BuffCatalog.GetBuffDef(buffIndex);
            if (!def.canStack && newCount > 1) newCount = 1;
            Counts()[(int)buffIndex] = Math.Max(0, newCount);
            MarkAllStatsDirty();
        }

        public void AddBuff(BuffIndex buffIndex) => SetBuffCount(buffIndex, GetBuffCount(buffIndex) + 1);
        public void AddBuff(BuffDef buffDef) { if (buffDef) AddBuff(buffDef.buffIndex); }
        public void RemoveBuff(BuffIndex buffIndex) => SetBuffCount(buffIndex, GetBuffCount(buffIndex) - 1);
        public void RemoveBuff(BuffDef buffDef) { if (buffDef) RemoveBuff(buffDef.buffIndex); }

        public void AddTimedBuff(BuffDef buffDef, float duration) { if (buffDef) AddTimedBuffInternal(buffDef, duration); }
        public void AddTimedBuff(BuffIndex buffIndex, float duration) => AddTimedBuff(BuffCatalog.GetBuffDef(buffIndex), duration);
        public void AddTimedBuff(BuffDef buffDef, float duration, int maxStacks)
        {
            if (!buffDef) return;
            if (GetBuffCount(buffDef) < maxStacks) { AddTimedBuffInternal(buffDef, duration); return; }
            // At the cap: the oldest stack gets the new duration instead.
            TimedBuff oldest = null;
            foreach (var t in timedBuffs) if (t.buffIndex == buffDef.buffIndex && (oldest == null || t.timer < oldest.timer)) oldest = t;
            if (oldest != null) { oldest.timer = duration; oldest.totalDuration = duration; }
        }

        // A stackable buff gets one more timed stack; a non-stackable one has its timer raised to the new duration.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void AddTimedBuffInternal(BuffDef buffDef, float duration)
        {
            if (!buffDef || buffDef.buffIndex == BuffIndex.None) return;
            if (!buffDef.canStack)
            {
                foreach (var t in timedBuffs)
                    if (t.buffIndex == buffDef.buffIndex)
                    {
                        if (t.timer < duration) { t.timer = duration; t.totalDuration = duration; }
                        return;
                    }
                if (HasBuff(buffDef)) return; // held untimed already
            }
            timedBuffs.Add(new TimedBuff { buffIndex = buffDef.buffIndex, timer = duration, totalDuration = duration });
            AddBuff(buffDef);
        }

        public void ClearTimedBuffs(BuffIndex buffIndex)
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
                if (timedBuffs[i].buffIndex == buffIndex) { timedBuffs.RemoveAt(i); RemoveBuff(buffIndex); }
        }
        public void ClearTimedBuffs(BuffDef buffDef) { if (buffDef) ClearTimedBuffs(buffDef.buffIndex); }
        public void RemoveOldestTimedBuff(BuffDef buffDef)
        {
            if (!buffDef) return;
            int at = -1;
            for (int i = 0; i < timedBuffs.Count; i++)
                if (timedBuffs[i].buffIndex == buffDef.buffIndex && (at < 0 || timedBuffs[i].timer < timedBuffs[at].timer)) at = i;
            if (at < 0) return;
            timedBuffs.RemoveAt(at);
            RemoveBuff(buffDef);
        }

        internal void SetElite(bool elite) => isElite = elite;
    }
}
