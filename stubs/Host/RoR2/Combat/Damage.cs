// Stand-in for the host game's damage description: DamageInfo (one hit), DamageReport (what a hit did), the damage
// type flags and their combination with the damage source, damage colours, proc chains and attacker filtering.
using System;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0, NonLethal = 1, BypassArmor = 2, ResetCooldownsOnKill = 4, SlowOnHit = 8, IgniteOnHit = 16,
        Stun1s = 32, BypassBlock = 64, Freeze2s = 128, BypassOneShotProtection = 256, OutOfBounds = 512, BleedOnHit = 1024,
        WeakOnHit = 2048, AOE = 4096, FallDamage = 8192, Silent = 16384, CrippleOnHit = 32768, PoisonOnHit = 65536,
        BlightOnHit = 131072, LunarRuin = 262144, WeakPointHit = 524288
    }

    [Flags]
    public enum DamageTypeExtended : uint { Generic = 0 }

    [Flags]
    public enum DamageSource : byte
    {
        NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16, DOT = 32, Hazard = 64,
        SkillMask = Primary | Secondary | Utility | Special
    }

    // A damage type with its extended flags and the source (which skill slot) it comes from.
    public struct DamageTypeCombo : IEquatable<DamageTypeCombo>
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageTypeExtended = damageTypeExtended;
            this.damageSource = damageSource;
        }

        public static DamageTypeCombo Generic => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static DamageTypeCombo GenericPrimary => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary);
        public static DamageTypeCombo GenericSecondary => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary);
        public static DamageTypeCombo GenericUtility => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Utility);
        public static DamageTypeCombo GenericSpecial => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special);

        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo(type, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageType b) { a.damageType |= b; return a; }
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageTypeCombo b)
            => new DamageTypeCombo(a.damageType | b.damageType, a.damageTypeExtended | b.damageTypeExtended, a.damageSource | b.damageSource);
        public static DamageTypeCombo operator &(DamageTypeCombo a, DamageType b) { a.damageType &= b; return a; }
        public static bool operator ==(DamageTypeCombo a, DamageTypeCombo b) => a.Equals(b);
        public static bool operator !=(DamageTypeCombo a, DamageTypeCombo b) => !a.Equals(b);
        public bool Equals(DamageTypeCombo o) => damageType == o.damageType && damageTypeExtended == o.damageTypeExtended && damageSource == o.damageSource;
        public override bool Equals(object o) => o is DamageTypeCombo c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(damageType, damageTypeExtended, damageSource);
        public override string ToString() => damageType + "/" + damageTypeExtended + "/" + damageSource;
    }

    public enum DamageColorIndex : byte { Default, Poison, Bleed, Heal, Item, DeathMark, WeakPoint, CritHeal, Void, Fragile, Sniper, Luminous }

    public enum ProcType { Behemoth, ChainLightning, Missile, Thorns, BleedOnHit, HealOnHit, LightningStrikeOnHit, BounceNearby, Count }

    // Which procs a hit has already set off (a bit per ProcType), so a proc doesn't trigger itself again.
    public struct ProcChainMask : IEquatable<ProcChainMask>
    {
        public uint mask;
        public void AddProc(ProcType procType) => mask |= 1u << (int)procType;
        public void RemoveProc(ProcType procType) => mask &= ~(1u << (int)procType);
        public bool HasProc(ProcType procType) => (mask & (1u << (int)procType)) != 0;
        public bool Equals(ProcChainMask o) => mask == o.mask;
        public override bool Equals(object o) => o is ProcChainMask m && Equals(m);
        public override int GetHashCode() => (int)mask;
    }

    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

    // One hit: who dealt it, how much, where, and of what kind.
    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject inflictor;
        public GameObject attacker;
        public Vector3 position;
        public Vector3 force;
        public bool rejected;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
        public HurtBox inflictedHurtbox;
        public bool canRejectForce = true;

        public void ModifyDamageInfo(HurtBox.DamageModifier damageModifier)
        {
            // A weak spot marks the hit as a weak-point hit and colours its number so.
            if (damageModifier != HurtBox.DamageModifier.Weak && damageModifier != HurtBox.DamageModifier.SniperTarget) return;
            damageType |= DamageType.WeakPointHit;
            damageColorIndex = DamageColorIndex.WeakPoint;
        }
    }

    // What a hit did to its victim, handed to the damage and death events.
    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly CharacterMaster victimMaster;
        public readonly TeamIndex victimTeamIndex;
        public readonly bool victimIsElite;
        public readonly bool victimIsChampion;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly TeamIndex attackerTeamIndex;
        public readonly float damageDealt;
        public readonly float combinedHealthBeforeDamage;
        // The damage over time that dealt it (None for a direct hit).
        public DotController.DotIndex dotType => damageInfo != null ? damageInfo.dotIndex : DotController.DotIndex.None;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            victimTeamIndex = victimBody && victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None;
            victimIsElite = victimBody && victimBody.isElite;
            victimIsChampion = victimBody && victimBody.isChampion;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerTeamIndex = attackerBody && attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
        }

        public bool isFallDamage => (damageInfo.damageType.damageType & DamageType.FallDamage) != 0;
    }
}
