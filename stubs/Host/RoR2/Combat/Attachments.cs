// Plain stand-in for the host game's small combat components, with only the members the mod calls (and what their
// plain behaviour needs): TeamFilter (an object's team), NetworkedBodyAttachment (an object that follows a body),
// SiphonNearbyController (drains enemies near its owner), BuffWard (buffs its team in a radius), HealthPickup (heals
// the first of its team that touches it), DestroyOnTimer, DeathRewards, RagdollController (its bones go limp),
// VehicleSeat and AimAnimator.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public class NetworkedBodyAttachment : MonoBehaviour
    {
        public GameObject attachedBodyObject { get; private set; }
        public CharacterBody attachedBody { get; private set; }

        // Follows the object given (as its child) and is spawned on the network when a server runs.
        public void AttachToGameObjectAndSpawn(GameObject newAttachedBodyObject, string attachedBodyChildName = null)
        {
            attachedBodyObject = newAttachedBodyObject;
            attachedBody = newAttachedBodyObject ? newAttachedBodyObject.GetComponent<CharacterBody>() : null;
            if (newAttachedBodyObject) transform.SetParent(newAttachedBodyObject.transform, true);
            if (NetworkServer.active && GetComponent<NetworkIdentity>()) NetworkServer.Spawn(gameObject);
        }
    }

    // Every tick, up to maxTargets living bodies of other teams (any team but the owner's own body with
    // ignoreTeamMasks) within radius take a share of the owner's damage a second, and the owner heals what was dealt.
    public class SiphonNearbyController : MonoBehaviour
    {
        public float radius = 10f;
        public int maxTargets = 3;
        public float damagePerSecondCoefficient = 1f;
        public float tickRate = 1f;
        public bool allowSiphonOutOfCombat;
        public bool ignoreTeamMasks;
        float tickTimer;

        public float Networkradius { get => radius; set => radius = value; }
        public int NetworkmaxTargets { get => maxTargets; set => maxTargets = value; }

        CharacterBody Owner()
        {
            var attachment = GetComponent<NetworkedBodyAttachment>();
            return attachment && attachment.attachedBody ? attachment.attachedBody : GetComponentInParent<CharacterBody>();
        }

        void FixedUpdate()
        {
            if (tickRate <= 0f) return;
            tickTimer -= Time.deltaTime;
            if (tickTimer > 0f) return;
            float interval = 1f / tickRate;
            tickTimer += interval;
            if (tickTimer <= 0f) tickTimer = interval;
            var owner = Owner();
            if (!owner) return;
            Vector3 at = owner.corePosition;
            var targets = new List<CharacterBody>();
            foreach (var b in CharacterBody.readOnlyInstancesList)
            {
                if (targets.Count >= maxTargets) break;
                if (!b || b == owner || !b.healthComponent || !b.healthComponent.alive) continue;
                if (!ignoreTeamMasks && b.teamIndex == owner.teamIndex) continue;
                if ((b.corePosition - at).sqrMagnitude > radius * radius) continue;
                targets.Add(b);
            }
            float damage = owner.damage * damagePerSecondCoefficient * interval;
            foreach (var b in targets)
            {
                float before = b.healthComponent.combinedHealth;
                b.healthComponent.TakeDamage(new DamageInfo { damage = damage, attacker = owner.gameObject, inflictor = gameObject, position = b.corePosition, procCoefficient = 0f });
                float dealt = before - b.healthComponent.combinedHealth;
                if (dealt > 0f && owner.healthComponent) owner.healthComponent.Heal(dealt, default);
            }
        }
    }

    // Every interval, the living bodies of its TeamFilter's team within radius get the buff for buffDuration; an
    // expiring ward is gone after expireDuration.
    public class BuffWard : MonoBehaviour
    {
        public float radius = 10f;
        public float interval = 1f;
        public BuffDef buffDef;
        public float buffDuration = 1.5f;
        public bool expires;
        public float expireDuration;
        float age, buffTimer;

        void FixedUpdate()
        {
            float dt = Time.deltaTime;
            age += dt;
            if (expires && age >= expireDuration) { Destroy(gameObject); return; }
            buffTimer -= dt;
            if (buffTimer > 0f) return;
            buffTimer = interval;
            var filter = GetComponent<TeamFilter>();
            if (!buffDef || !filter) return;
            foreach (var member in TeamComponent.GetTeamMembers(filter.teamIndex))
            {
                var b = member ? member.body : null;
                if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                if ((b.corePosition - transform.position).sqrMagnitude > radius * radius) continue;
                b.AddTimedBuff(buffDef, buffDuration);
            }
        }
    }

    // Heals the first living body of its team (the TeamFilter on it or a parent) that touches it by flatHealing plus
    // fractionalHealing of its full health, then the pickup (its base object when set) is gone.
    public class HealthPickup : MonoBehaviour
    {
        public GameObject baseObject;
        public TeamFilter teamFilter;
        public float flatHealing;
        public float fractionalHealing;
        bool used;

        void OnTriggerStay(Collider other)
        {
            if (used || !other) return;
            var body = other.GetComponent<CharacterBody>();
            var hc = body ? body.healthComponent : null;
            if (!hc || !hc.alive) return;
            var filter = teamFilter ? teamFilter : GetComponentInParent<TeamFilter>();
            if (filter && body.teamIndex != filter.teamIndex) return;
            used = true;
            hc.Heal(flatHealing + fractionalHealing * hc.fullHealth, default);
            Destroy(baseObject ? baseObject : gameObject);
        }
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        float age;

        void FixedUpdate()
        {
            age += Time.deltaTime;
            if (age >= duration) Destroy(gameObject);
        }
    }

    public class DeathRewards : MonoBehaviour
    {
        public UnlockableDef logUnlockableDef;
    }

    // A model's ragdoll: on BeginRagdoll the listed components stop and every bone's rigidbody is let go.
    public class RagdollController : MonoBehaviour
    {
        public Transform[] bones = new Transform[0];
        public MonoBehaviour[] componentsToDisableOnRagdoll = new MonoBehaviour[0];

        public void BeginRagdoll(Vector3 force)
        {
            foreach (var c in componentsToDisableOnRagdoll) if (c) c.enabled = false;
            foreach (var bone in bones)
            {
                var rb = bone ? bone.GetComponent<Rigidbody>() : null;
                if (!rb) continue;
                rb.isKinematic = false;
                rb.velocity = force;
            }
        }
    }

    // A seat a body rides in (the body's currentVehicle); ejecting its passenger frees the body.
    public class VehicleSeat : MonoBehaviour
    {
        public void EjectPassenger(GameObject passenger)
        {
            var body = passenger ? passenger.GetComponent<CharacterBody>() : null;
            if (body && body.currentVehicle == this) body.currentVehicle = null;
        }
    }

    // Turns a model toward the aim (nothing of it is called here but its presence).
    public class AimAnimator : MonoBehaviour { }
}
