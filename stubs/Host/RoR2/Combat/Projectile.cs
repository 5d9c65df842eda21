// Plain stand-in for the host game's projectiles (RoR2.Projectile: ProjectileController, ProjectileSimple,
// ProjectileGhostController, ProjectileManager), with only the members the mod calls. Firing instantiates the
// projectile prefab with its owner, damage and speed; ProjectileSimple moves it straight ahead each FixedUpdate
// and removes it after its lifetime. Nothing collides on its own.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        // Where the ghost prefab can be loaded from instead (unused while ghostPrefab is set).
        public UnityEngine.AddressableAssets.AssetReferenceT<GameObject> ghostPrefabAddress;
        public GameObject owner;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public TeamIndex teamIndex = TeamIndex.None;
        public GameObject ghost { get; private set; }

        void Start()
        {
            if (ghostPrefab && !ghost)
            {
                ghost = Instantiate(ghostPrefab, transform.position, transform.rotation);
                var g = ghost.GetComponent<ProjectileGhostController>();
                if (g) g.authorityTransform = transform;
            }
        }

        void OnDestroy() { if (ghost) Destroy(ghost); }
    }

    // What a projectile deals when it hits, as set by whoever fired it.
    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public float force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    // Flies straight ahead at desiredForwardSpeed and is removed after lifetime seconds.
    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 20f;
        public float lifetime = 5f;
        public bool updateAfterFiring = true;
        public bool enableVelocityOverLifetime;
        public AnimationCurve velocityOverLifetime;
        float age;
        Rigidbody body;

        void Start()
        {
            body = GetComponent<Rigidbody>();
            if (body) body.velocity = transform.forward * desiredForwardSpeed;
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            age += dt;
            if (age >= lifetime) { Destroy(gameObject); return; }
            float speed = desiredForwardSpeed;
            if (enableVelocityOverLifetime && velocityOverLifetime != null) speed *= velocityOverLifetime.Evaluate(age / Mathf.Max(lifetime, 1e-4f));
            if (body && !body.isKinematic)
            {
                if (updateAfterFiring) body.velocity = transform.forward * speed;
                if (body.useGravity) body.velocity += Physics.gravity * dt;
                transform.position += body.velocity * dt;
            }
            else transform.position += transform.forward * speed * dt;
        }
    }

    // The visible part of a projectile: it follows the projectile's transform.
    public class ProjectileGhostController : MonoBehaviour
    {
        public Transform authorityTransform;
        void LateUpdate()
        {
            if (!authorityTransform) return;
            transform.SetPositionAndRotation(authorityTransform.position, authorityTransform.rotation);
        }
    }

    public class ProjectileManager
    {
        public static ProjectileManager instance { get; } = new ProjectileManager();

        public GameObject FireProjectile(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage,
            float force, bool crit, DamageColorIndex damageColorIndex = DamageColorIndex.Default, GameObject target = null, float speedOverride = -1f)
        {
            if (!prefab) return null;
            var go = Object.Instantiate(prefab, position, rotation);
            var controller = go.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.owner = owner;
                controller.teamIndex = TeamComponent.GetObjectTeam(owner);
            }
            var dmg = go.GetComponent<ProjectileDamage>();
            if (dmg) { dmg.damage = damage; dmg.force = force; dmg.crit = crit; dmg.damageColorIndex = damageColorIndex; }
            var simple = go.GetComponent<ProjectileSimple>();
            if (simple && speedOverride >= 0f) simple.desiredForwardSpeed = speedOverride;
            return go;
        }
    }
}
