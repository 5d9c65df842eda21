// Plain stand-in for the host game's SetStateOnHurt (puts a body's state machine into its hurt, stun or frozen
// state), AlterBuffDuration, HealNearbyController (heals allies around it each tick) and MapZone (an out-of-bounds
// zone that kills the bodies falling into it), with only the members the mod calls.
using System;
using System.Collections.Generic;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    // A part of a body that changes how long buffs on it last; SetStateOnHurt gathers these from its body.
    public class AlterBuffDuration : MonoBehaviour { }

    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
        public SerializableEntityStateType hurtState = new SerializableEntityStateType(typeof(HurtState));
        public bool canBeHitStunned = true;
        public bool canBeStunned = true;
        public bool canBeFrozen = true;
        // A hit of at least this fraction of the body's full health flinches it.
        public float hitThreshold = 0.1f;
        AlterBuffDuration[] buffDurationControllers;
        CharacterBody body;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            buffDurationControllers = GetComponents<AlterBuffDuration>();
            if (!targetStateMachine) targetStateMachine = EntityStateMachine.FindByCustomName(gameObject, "Body") ?? GetComponent<EntityStateMachine>();
        }

        void OnEnable() => GlobalEventManager.onServerDamageDealt += OnDamageDealt;
        void OnDisable() => GlobalEventManager.onServerDamageDealt -= OnDamageDealt;

        void OnDamageDealt(DamageReport report)
        {
            if (!this || report.victim == null || report.victim.gameObject != gameObject || !report.victim.alive) return;
            var hc = report.victim;
            if ((report.damageInfo.damageType.damageType & DamageType.Stun1s) != 0 && canBeStunned) { SetStun(1f); return; }
            if ((report.damageInfo.damageType.damageType & DamageType.Freeze2s) != 0 && canBeFrozen) { SetFrozen(2f); return; }
            if (canBeHitStunned && hc.fullCombinedHealth > 0f && report.damageDealt >= hitThreshold * hc.fullCombinedHealth) SetPain();
        }

        bool Interrupt(EntityState state, InterruptPriority priority)
        {
            if (!targetStateMachine || state == null) return false;
            if (!targetStateMachine.SetInterruptState(state, priority)) return false;
            foreach (var m in idleStateMachine) if (m) m.SetNextState(new Idle());
            return true;
        }

        public void SetPain() => Interrupt(hurtState.Instantiate() ?? new HurtState(), InterruptPriority.Pain);

        public void SetStun(float duration)
        {
            if (!canBeStunned || duration <= 0f) return;
            // A body already stunned stays so for the longer of the two stuns.
            if (targetStateMachine && targetStateMachine.state is StunState stun) { stun.duration = Mathf.Max(stun.duration, stun.fixedAge + duration); return; }
            Interrupt(new StunState { duration = duration }, InterruptPriority.Stun);
        }

        // Held in place for the duration, as a stun that only death or a vehicle interrupts.
        public void SetFrozen(float duration)
        {
            if (!canBeFrozen || duration <= 0f) return;
            Interrupt(new StunState { duration = duration }, InterruptPriority.Frozen);
        }

        public void Cleanse()
        {
            if (targetStateMachine && (targetStateMachine.state is StunState || targetStateMachine.state is HurtState))
                targetStateMachine.SetNextStateToMain();
        }
    }

    // Heals up to maxTargets living allies (its owner's team) within radius, a share of the owner's damage each
    // second, every tick; it is tethered while it has at least one to heal.
    public class HealNearbyController : MonoBehaviour
    {
        public float radius = 10f;
        public int maxTargets = 3;
        public float damagePerSecondCoefficient = 1f;
        public float tickRate = 1f;
        bool isTetheredToAtLeastOneObject;
        readonly List<HealthComponent> tethered = new List<HealthComponent>();
        float tickTimer;

        public CharacterBody ownerBody { get; set; }
        public IReadOnlyList<HealthComponent> tetheredHealthComponents => tethered;

        CharacterBody Owner() => ownerBody ? ownerBody : ownerBody = GetComponentInParent<CharacterBody>();

        void FixedUpdate()
        {
            var owner = Owner();
            tethered.Clear();
            var team = owner ? owner.teamIndex : TeamComponent.GetObjectTeam(gameObject);
            Vector3 at = owner ? owner.corePosition : transform.position;
            foreach (var member in TeamComponent.GetTeamMembers(team))
            {
                if (tethered.Count >= maxTargets) break;
                var b = member ? member.body : null;
                if (!b || b == owner || !b.healthComponent || !b.healthComponent.alive) continue;
                if ((b.corePosition - at).sqrMagnitude > radius * radius) continue;
                tethered.Add(b.healthComponent);
            }
            isTetheredToAtLeastOneObject = tethered.Count > 0;
            tickTimer -= Time.fixedDeltaTime;
            if (tickTimer > 0f || tickRate <= 0f) return;
            float interval = 1f / tickRate;
            tickTimer += interval;
            if (tickTimer <= 0f) tickTimer = interval;
            float amount = (owner ? owner.damage : 0f) * damagePerSecondCoefficient * interval;
            foreach (var hc in tethered) hc.Heal(amount, default);
        }
    }

    // A zone of the stage: an out-of-bounds zone kills a body whose collider enters it, after onOOBPreDeathServer; the
    // kill goes to the body's last attacker when it has one.
    public class MapZone : MonoBehaviour
    {
        public enum ZoneType { OutOfBounds, KickOutPlayers }
        public enum TriggerType { TriggerExit, TriggerEnter }

        public static event Action<CharacterBody, MapZone> onOOBPreDeathServer;

        public ZoneType zoneType = ZoneType.OutOfBounds;
        public TriggerType triggerType = TriggerType.TriggerEnter;

        void OnTriggerEnter(Collider other) { if (triggerType == TriggerType.TriggerEnter) TryZoneStart(other); }
        void OnTriggerExit(Collider other) { if (triggerType == TriggerType.TriggerExit) TryZoneStart(other); }

        public void TryZoneStart(Collider other)
        {
            if (!enabled || !other || zoneType != ZoneType.OutOfBounds) return;
            var body = other.GetComponentInParent<CharacterBody>();
            if (!body || !body.healthComponent || !body.healthComponent.alive) return;
            onOOBPreDeathServer?.Invoke(body, this);
            if (body.healthComponent.alive)
                body.healthComponent.Suicide(body.healthComponent.lastHitAttacker ? body.healthComponent.lastHitAttacker : gameObject, gameObject, DamageType.OutOfBounds);
        }
    }
}
