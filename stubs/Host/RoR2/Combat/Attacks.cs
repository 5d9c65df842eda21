// Plain stand-in for the host game's BulletAttack, BlastAttack and OverlapAttack, with only the members the mod calls.
// A bullet is a ray (or a sphere cast when it has a radius) through the physics stand-in: every hurt box it meets
// goes to its hit callback, which by default damages that hurt box's HealthComponent; world geometry ends it.
// A blast hits every live body whose core lies within its radius (less the body's own radius).
// An overlap attack (a melee swing) hits the bodies whose hurt box is inside one of its hit boxes, each once.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet, Buckshot }

        // One thing along the bullet's line.
        public struct BulletHit
        {
            public Vector3 direction;
            public Vector3 point;
            public Vector3 surfaceNormal;
            public float distance;
            public Collider collider;
            public HurtBox hitHurtBox;
            public GameObject entityObject;
            public HurtBox.DamageModifier damageModifier;
            public bool isSniperHit;
        }

        // Returns true when the bullet ends at this hit, false when it goes on along its line.
        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);

        public static readonly HitCallback defaultHitCallback = DefaultHitCallbackImplementation;

        public GameObject owner;
        public GameObject weapon;
        public Vector3 origin;
        public Vector3 aimVector;
        public float minSpread;
        public float maxSpread;
        public uint bulletCount = 1;
        public float damage = 1f;
        public float procCoefficient = 1f;
        public float force;
        public bool isCrit;
        public float radius;
        public bool smartCollision;
        public float maxDistance = 200f;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;
        public string muzzleName = "";
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        // Bullets meet hurt boxes and world geometry only (not the bodies' own movement capsules).
        public LayerMask hitMask = LayerIndex.entityPrecise.mask | LayerIndex.world.mask;
        public HitCallback hitCallback;

        // Damage multiplier for a hit at the given distance.
        public static float CalcFalloffFactor(FalloffModel model, float distance)
        {
            switch (model)
            {
                case FalloffModel.DefaultBullet: return Mathf.Lerp(1f, 0.5f, Mathf.InverseLerp(25f, 60f, distance));
                case FalloffModel.Buckshot: return Mathf.Lerp(1f, 0.25f, Mathf.InverseLerp(25f, 60f, distance));
                default: return 1f;
            }
        }

        public void Fire()
        {
            var callback = hitCallback ?? defaultHitCallback;
            for (uint i = 0; i < Math.Max(1u, bulletCount); i++)
                FireSingle(Spread(aimVector.normalized), callback);
        }

        // A direction within the spread: tilted by an angle between min and max spread, rolled at random around the aim.
        Vector3 Spread(Vector3 aim)
        {
            if (maxSpread <= 0f && minSpread <= 0f) return aim;
            float tilt = UnityEngine.Random.Range(minSpread, Mathf.Max(minSpread, maxSpread));
            Vector3 side = Vector3.Cross(aim, Vector3.up);
            if (side.sqrMagnitude < 1e-4f) side = Vector3.Cross(aim, Vector3.right);
            Vector3 tilted = Quaternion.AngleAxis(tilt, side.normalized) * aim;
            return Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), aim) * tilted;
        }

        void FireSingle(Vector3 direction, HitCallback callback)
        {
            var hits = radius > 0f
                ? Physics.SphereCastAll(origin, radius, direction, maxDistance, hitMask, QueryTriggerInteraction.Ignore)
                : Physics.RaycastAll(origin, direction, maxDistance, hitMask, QueryTriggerInteraction.Ignore);
            Vector3 end = origin + direction * maxDistance;
            var struck = new HashSet<HealthComponent>();
            foreach (var h in hits.OrderBy(h => h.distance))
            {
                var hurtBox = h.collider ? h.collider.GetComponent<HurtBox>() : null;
                var hc = hurtBox ? hurtBox.healthComponent : null;
                if (hc && owner && hc.gameObject == owner) continue;  // a bullet never meets its shooter
                if (hc && !struck.Add(hc)) continue;                  // one hit per body per bullet
                var info = new BulletHit
                {
                    direction = direction,
                    point = h.distance > 0f ? h.point : origin,
                    surfaceNormal = h.normal,
                    distance = h.distance,
                    collider = h.collider,
                    hitHurtBox = hurtBox,
                    entityObject = hc ? hc.gameObject : h.collider ? h.collider.gameObject : null,
                    damageModifier = hurtBox ? hurtBox.damageModifier : HurtBox.DamageModifier.Normal,
                    isSniperHit = hurtBox && hurtBox.isSniperTarget,
                };
                if (callback(this, ref info)) { end = info.point; break; }
            }
            if (tracerEffectPrefab)
                EffectManager.SpawnEffect(tracerEffectPrefab, new EffectData { origin = end, start = origin }, false);
        }

        // Damages the hurt box's body (if it is not on the shooter's team) with this bullet's damage and falloff;
        // plays the hit effect. Ends the bullet on any hurt box or world hit.
        static bool DefaultHitCallbackImplementation(BulletAttack attack, ref BulletHit hit)
        {
            if (attack.hitEffectPrefab)
                EffectManager.SpawnEffect(attack.hitEffectPrefab, new EffectData { origin = hit.point, rotation = hit.surfaceNormal.sqrMagnitude > 0f ? Quaternion.LookRotation(hit.surfaceNormal) : Quaternion.identity }, false);
            var hc = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : null;
            if (!hc) return true;
            TeamIndex ownTeam = TeamComponent.GetObjectTeam(attack.owner);
            if (ownTeam != TeamIndex.None && hit.hitHurtBox.teamIndex == ownTeam) return true;
            float falloff = CalcFalloffFactor(attack.falloffModel, hit.distance);
            var info = new DamageInfo
            {
                damage = attack.damage * falloff,
                crit = attack.isCrit,
                attacker = attack.owner,
                inflictor = attack.weapon,
                position = hit.point,
                force = hit.direction * attack.force * falloff,
                procChainMask = attack.procChainMask,
                procCoefficient = attack.procCoefficient,
                damageType = attack.damageType,
                damageColorIndex = attack.damageColorIndex,
                inflictedHurtbox = hit.hitHurtBox,
            };
            info.ModifyDamageInfo(hit.damageModifier);
            hc.TakeDamage(info);
            if (GlobalEventManager.instance)
            {
                GlobalEventManager.instance.OnHitEnemy(info, hc.gameObject);
                GlobalEventManager.instance.OnHitAll(info, hc.gameObject);
            }
            return true;
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }

        public struct HitPoint
        {
            public HurtBox hurtBox;
            public Vector3 hitPosition;
            public Vector3 hitNormal;
            public float distanceSqr;
        }

        public struct Result
        {
            public int hitCount;
            public HitPoint[] hitPoints;
        }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public Vector3 position;
        public float radius;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public bool crit;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public AttackerFiltering attackerFiltering;
        public bool canRejectForce = true;

        float Falloff(float distance)
        {
            float t = radius > 0f ? Mathf.Clamp01(distance / radius) : 0f;
            switch (falloffModel)
            {
                case FalloffModel.Linear: return 1f - t;
                case FalloffModel.SweetSpot: return t <= 0.25f ? 1f : 0.25f;
                default: return 1f;
            }
        }

        // Hits every live body in range that it may hit: not the attacker's team (the attacker itself only with
        // AlwaysHitSelf), everyone with AlwaysHit.
        public Result Fire()
        {
            var points = new List<HitPoint>();
            var attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            foreach (var body in CharacterBody.readOnlyInstancesList.ToArray())
            {
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                bool self = attackerBody && body == attackerBody;
                if (self && attackerFiltering != AttackerFiltering.AlwaysHitSelf && attackerFiltering != AttackerFiltering.AlwaysHit) continue;
                if (!self && attackerFiltering != AttackerFiltering.AlwaysHit && teamIndex != TeamIndex.None && body.teamIndex == teamIndex) continue;
                Vector3 to = body.corePosition - position;
                float distance = Mathf.Max(0f, to.magnitude - body.radius);
                if (distance > radius) continue;
                float f = Falloff(distance);
                var hurtBox = body.mainHurtBox;
                var info = new DamageInfo
                {
                    damage = baseDamage * f,
                    crit = crit,
                    attacker = attacker,
                    inflictor = inflictor,
                    position = body.corePosition,
                    force = (to.sqrMagnitude > 0f ? to.normalized : Vector3.up) * baseForce * f + bonusForce,
                    procChainMask = procChainMask,
                    procCoefficient = procCoefficient,
                    damageType = damageType,
                    damageColorIndex = damageColorIndex,
                    inflictedHurtbox = hurtBox,
                    canRejectForce = canRejectForce,
                };
                body.healthComponent.TakeDamage(info);
                if (GlobalEventManager.instance)
                {
                    GlobalEventManager.instance.OnHitEnemy(info, body.gameObject);
                    GlobalEventManager.instance.OnHitAll(info, body.gameObject);
                }
                points.Add(new HitPoint { hurtBox = hurtBox, hitPosition = body.corePosition, hitNormal = -(to.sqrMagnitude > 0f ? to.normalized : Vector3.up), distanceSqr = distance * distance });
            }
            return new Result { hitCount = points.Count, hitPoints = points.ToArray() };
        }
    }
}

namespace RoR2
{
    // A melee swing: the bodies whose hurt box lies inside one of the hit box group's boxes (unit cubes under each
    // hit box's transform) take the damage, each once for the life of the attack; the attacker's own team is left out.
    public class OverlapAttack
    {
        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public float damage = 1f;
        public float procCoefficient = 1f;
        public bool isCrit;
        public HitBoxGroup hitBoxGroup;
        public GameObject hitEffectPrefab;
        public Vector3 forceVector;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        readonly HashSet<HealthComponent> ignored = new HashSet<HealthComponent>();

        static bool Inside(HitBox box, Vector3 point)
        {
            var local = box.transform.InverseTransformPoint(point);
            return Mathf.Abs(local.x) <= 0.5f && Mathf.Abs(local.y) <= 0.5f && Mathf.Abs(local.z) <= 0.5f;
        }

        // True when something was hit this time; the hurt boxes hit are added to hitResults.
        public bool Fire(List<HurtBox> hitResults = null)
        {
            if (!hitBoxGroup) return false;
            var attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            bool any = false;
            foreach (var body in CharacterBody.readOnlyInstancesList.ToArray())
            {
                if (!body || body == attackerBody || !body.healthComponent || !body.healthComponent.alive) continue;
                if (teamIndex != TeamIndex.None && body.teamIndex == teamIndex) continue;
                if (ignored.Contains(body.healthComponent)) continue;
                var hurtBox = body.mainHurtBox;
                Vector3 point = hurtBox ? hurtBox.center : body.corePosition;
                bool hit = false;
                foreach (var box in hitBoxGroup.hitBoxes) if (box && box.gameObject.activeInHierarchy && Inside(box, point)) { hit = true; break; }
                if (!hit) continue;
                ignored.Add(body.healthComponent);
                any = true;
                if (hitResults != null && hurtBox) hitResults.Add(hurtBox);
                var info = new DamageInfo
                {
                    damage = damage,
                    crit = isCrit,
                    attacker = attacker,
                    inflictor = inflictor,
                    position = point,
                    force = forceVector,
                    procChainMask = procChainMask,
                    procCoefficient = procCoefficient,
                    damageType = damageType,
                    damageColorIndex = damageColorIndex,
                    inflictedHurtbox = hurtBox,
                };
                if (hitEffectPrefab) EffectManager.SpawnEffect(hitEffectPrefab, new EffectData { origin = point }, false);
                body.healthComponent.TakeDamage(info);
                if (GlobalEventManager.instance)
                {
                    GlobalEventManager.instance.OnHitEnemy(info, body.gameObject);
                    GlobalEventManager.instance.OnHitAll(info, body.gameObject);
                }
            }
            return any;
        }
    }
}
