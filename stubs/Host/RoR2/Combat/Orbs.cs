// Plain stand-in for the host game's orbs (RoR2.Orbs: Orb, LightningOrb, OrbManager), with only the members the mod
// calls. An orb travels from its origin to its target hurt box at a fixed speed; on arrival a lightning orb damages
// the target and, while it has bounces left, sends itself on to the nearest enemy in range not yet struck.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Orbs
{
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float duration { get; protected set; }
        internal float age;

        public virtual void Begin() { }
        public virtual void OnArrival() { }
        protected float distanceToTarget => target ? Vector3.Distance(origin, target.transform.position) : 0f;
    }

    public class LightningOrb : Orb
    {
        public enum LightningType { Ukulele, Tesla, BFG, CrocoDisease, HuntressGlaive, Loader, RazorWire, LunarSunExplosion, Count }

        public float damageValue;
        public GameObject attacker;
        public GameObject inflictor;
        public int bouncesRemaining;
        public List<HealthComponent> bouncedObjects;
        public TeamIndex teamIndex = TeamIndex.None;
        public bool isCrit;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public float range = 20f;
        public float damageCoefficientPerBounce = 1f;
        public float speed = 100f;
        public LightningType lightningType;

        public override void Begin() => duration = speed > 0f ? distanceToTarget / speed : 0f;

        public override void OnArrival()
        {
            if (!target || !target.healthComponent) return;
            var hc = target.healthComponent;
            var info = new DamageInfo
            {
                damage = damageValue, crit = isCrit, attacker = attacker, inflictor = inflictor,
                position = target.transform.position, procChainMask = procChainMask, procCoefficient = procCoefficient,
                damageColorIndex = damageColorIndex, damageType = damageType, inflictedHurtbox = target,
            };
            hc.TakeDamage(info);
            if (GlobalEventManager.instance) { GlobalEventManager.instance.OnHitEnemy(info, hc.gameObject); GlobalEventManager.instance.OnHitAll(info, hc.gameObject); }
            if (bouncesRemaining <= 0) return;
            bouncedObjects ??= new List<HealthComponent>();
            if (!bouncedObjects.Contains(hc)) bouncedObjects.Add(hc);
            var next = PickNextTarget(target.transform.position);
            if (!next) return;
            var orb = (LightningOrb)MemberwiseClone();
            orb.origin = target.transform.position;
            orb.target = next;
            orb.bouncesRemaining = bouncesRemaining - 1;
            orb.damageValue = damageValue * damageCoefficientPerBounce;
            orb.age = 0f;
            OrbManager.instance.AddOrb(orb);
        }

        // The nearest living enemy of the orb's team within range that it has not struck yet.
        public HurtBox PickNextTarget(Vector3 position)
        {
            HurtBox best = null;
            float bestSqr = range * range;
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                if (teamIndex != TeamIndex.None && body.teamIndex == teamIndex) continue;
                if (bouncedObjects != null && bouncedObjects.Contains(body.healthComponent)) continue;
                float sqr = (body.corePosition - position).sqrMagnitude;
                if (sqr > bestSqr) continue;
                var hb = body.mainHurtBox;
                if (!hb) continue;
                best = hb; bestSqr = sqr;
            }
            return best;
        }
    }

    // Carries the orbs in flight; it runs on its own object, each orb arriving after its duration.
    public class OrbManager : MonoBehaviour
    {
        static OrbManager current;
        public static OrbManager instance
        {
            get
            {
                if (!current) current = new GameObject("OrbManager").AddComponent<OrbManager>();
                return current;
            }
        }

        readonly List<Orb> orbs = new List<Orb>();
        public int orbCount => orbs.Count;

        public void AddOrb(Orb orb)
        {
            if (orb == null) return;
            orb.Begin();
            orb.age = 0f;
            orbs.Add(orb);
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            foreach (var orb in orbs.ToArray())
            {
                orb.age += dt;
                if (orb.age < orb.duration) continue;
                orbs.Remove(orb);
                orb.OnArrival();
            }
        }
    }
}
