// Stand-in for the host game's HealthComponent: health, shield and barrier of a body; hits lower them (barrier, then
// shield, then health, after armor), heals raise health up to the body's maximum, and at zero health it dies.
// The damage, heal and death events fire through GlobalEventManager and HealthComponent.onCharacterHealServer.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class HealthComponent : MonoBehaviour
    {
        public static event Action<HealthComponent, float, ProcChainMask> onCharacterHealServer;

        public float health;
        public float shield;
        public float barrier;
        public bool godMode;
        public bool dontShowHealthbar;
        public GameObject lastHitAttacker { get; private set; }
        public float lastHitTime { get; private set; }
        internal bool killed;

        CharacterBody bodyComponent;
        public CharacterBody body => bodyComponent ? bodyComponent : bodyComponent = GetComponent<CharacterBody>();

        public float Networkhealth { get => health; set => health = value; }
        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 0f;
        public float fullShield => body ? body.maxShield : 0f;
        public float fullBarrier => fullCombinedHealth;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => health + shield + barrier;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;

        // One hit, from the damage info: armor, then barrier, shield and health in that order.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null || !alive || godMode || damageInfo.rejected) return;
            if (body && body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) { damageInfo.rejected = true; return; }
            var attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            float amount = damageInfo.damage;
            if (damageInfo.crit) amount *= attackerBody ? attackerBody.critMultiplier : 2f;
            float armor = body ? body.armor : 0f;
            if ((damageInfo.damageType.damageType & DamageType.BypassArmor) == 0 && armor != 0f)
                amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            amount = Mathf.Max(0f, amount);
            if (damageInfo.force != Vector3.zero) TakeDamageForce(damageInfo.force, false, false);

            float before = combinedHealth;
            float left = amount;
            float fromBarrier = Mathf.Min(barrier, left); barrier -= fromBarrier; left -= fromBarrier;
            float fromShield = Mathf.Min(shield, left); shield -= fromShield; left -= fromShield;
            health -= left;
            if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0 && health < 1f) health = Mathf.Min(1f, before - barrier - shield);
            if (health < 0f) health = 0f;
            lastHitAttacker = damageInfo.attacker;
            lastHitTime = Time.time;

            var report = new DamageReport(damageInfo, this, before - combinedHealth, before);
            GlobalEventManager.ServerDamageDealt(report);
            if (!alive) Die(report);
        }

        void Die(DamageReport report)
        {
            killed = true;
            health = 0f;
            shield = 0f;
            barrier = 0f;
            GlobalEventManager.ServerCharacterDeath(report);
            var death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath();
            if (body && body.master) body.master.OnBodyDeath();
        }

        // Pushes the body: its motor takes the force as a velocity change over its mass, else its rigidbody.
        public void TakeDamageForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (body && body.HasBuff(RoR2Content.Buffs.ImmuneToPhysicsForces) && !alwaysApply) return;
            var motor = body ? body.characterMotor : null;
            if (motor) { motor.ApplyForce(force, alwaysApply, disableAirControlUntilCollision); return; }
            var rb = body ? body.rigidbody : GetComponent<Rigidbody>();
            if (rb) rb.AddForce(force, ForceMode.Impulse);
        }

        public void TakeDamageForce(DamageInfo damageInfo, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
            => TakeDamageForce(damageInfo.force, alwaysApply, disableAirControlUntilCollision);

        // Heals up to full health; returns what was healed.
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(fullHealth, health + amount);
            float healed = health - before;
            onCharacterHealServer?.Invoke(this, healed, procChainMask);
            return healed;
        }

        public float HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth, procChainMask, true);

        public void AddBarrier(float value)
        {
            if (!alive) return;
            barrier = Mathf.Clamp(barrier + value, 0f, fullBarrier);
        }

        public void RechargeShieldFull() => shield = fullShield;

        // Dies at once, as if hit for all that is left.
        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!alive) return;
            var info = new DamageInfo { attacker = killerOverride, inflictor = inflictorOverride, damageType = damageType, damage = combinedHealth, position = transform.position, procCoefficient = 0f };
            float before = combinedHealth;
            health = 0f; shield = 0f; barrier = 0f;
            var report = new DamageReport(info, this, before, before);
            GlobalEventManager.ServerDamageDealt(report);
            Die(report);
        }
    }

    // What a body does when it dies: it notes the time and tells its listeners.
    public class CharacterDeathBehavior : MonoBehaviour
    {
        // The state the death machine (the one named "Body" when none is set) goes to on death.
        public EntityStateMachine deathStateMachine;
        public EntityStates.SerializableEntityStateType deathState;
        public float deathTime { get; private set; } = -1f;
        public event Action<CharacterDeathBehavior> onDeath;
        internal void OnDeath()
        {
            deathTime = Time.time;
            var machine = deathStateMachine ? deathStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");
            var state = deathState.Instantiate();
            if (machine && state != null) machine.SetNextState(state);
            onDeath?.Invoke(this);
        }
    }
}
