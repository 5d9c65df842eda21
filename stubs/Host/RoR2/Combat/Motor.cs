// Stand-in for the host game's character movement parts: CharacterMotor (velocity, root motion, jumps, gravity
// switches, walk-speed penalties, walking toward its move direction, its movement events), InputBankTest (what the character is told to do this frame),
// CharacterDirection (where it faces) and ModelLocator (where its model is). No physics runs: the motor keeps values
// and moves its transform by velocity and root motion in FixedUpdate, landing on world geometry under its feet; any
// other collision is reported by whoever detects it.
// CharacterMotor is a controller of the character controller library: it has (and adds if missing) a
// KinematicCharacterMotor, whose forced ungrounding also takes the CharacterMotor off the ground.
using System.Collections.Generic;
using KinematicCharacterController;
using UnityEngine;

namespace RoR2
{
    public struct CharacterGravityParameters
    {
        public int environmentalAntiGravityGranterCount;
        public int antiGravityNeutralizerCount;
        public int channeledAntiGravityGranterCount;
        public bool CheckShouldUseGravity()
            => antiGravityNeutralizerCount > 0 || environmentalAntiGravityGranterCount <= 0 && channeledAntiGravityGranterCount <= 0;
    }

    public class CharacterMotor : BaseCharacterController
    {
        public struct HitGroundInfo { public Vector3 velocity; public Vector3 position; public bool isValidForEffect; public CharacterBody ownerBody; }
        public struct MovementHitInfo { public Vector3 velocity; public Vector3 hitNormal; public Vector3 hitPoint; public Collider hitCollider; }
        public delegate void HitGroundDelegate(ref HitGroundInfo hitGroundInfo);
        public delegate void MovementHitDelegate(ref MovementHitInfo movementHitInfo);

        // A slow on walking: the penalties multiply the walk speed while they are held.
        public class WalkSpeedPenaltyModifier { public float penalty; }

        public event HitGroundDelegate onHitGroundAuthority;
        public event MovementHitDelegate onMovementHit;

        public Vector3 velocity;
        public Vector3 rootMotion;
        public Vector3 moveDirection;
        public float mass = 100f;
        public float airControl = 0.25f;
        public float gravityScale = 1f;
        public int jumpCount;
        public bool isFlying;
        public CharacterGravityParameters gravityParameters;
        bool grounded;
        float ungroundUntil;
        readonly List<WalkSpeedPenaltyModifier> penalties = new List<WalkSpeedPenaltyModifier>();

        public bool isGrounded => grounded && Time.time >= ungroundUntil && !(Motor && Motor.MustUnground());
        public float gravityMultiplier => gravityParameters.CheckShouldUseGravity() ? gravityScale : 0f;
        public float walkSpeedPenaltyCoefficient
        {
            get { float c = 1f; foreach (var p in penalties) c *= 1f - p.penalty; return c; }
        }
        public CharacterBody body => GetComponent<CharacterBody>();

        void Awake()
        {
            if (!GetComponent<KinematicCharacterMotor>()) gameObject.AddComponent<KinematicCharacterMotor>();
        }

        public WalkSpeedPenaltyModifier AddWalkSpeedPenalty(float penalty)
        {
            var m = new WalkSpeedPenaltyModifier { penalty = penalty };
            penalties.Add(m);
            return m;
        }
        public void RemoveWalkSpeedPenalty(WalkSpeedPenaltyModifier modifier) => penalties.Remove(modifier);

        // Leaves the ground now and doesn't count as grounded for the time given.
        public void ForceUnground(float disableGroundingTime = 0.1f)
        {
            grounded = false;
            ungroundUntil = Time.time + disableGroundingTime;
        }

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (mass <= 0f) return;
            if (force.y > 0f) ForceUnground();
            velocity += force / mass;
        }

        // Landing and bumping are told to the motor by what detects them; the motor passes them on.
        public void OnHitGround(Vector3 hitVelocity, Vector3 position)
        {
            grounded = true;
            jumpCount = 0;
            var info = new HitGroundInfo { velocity = hitVelocity, position = position, isValidForEffect = true, ownerBody = body };
            onHitGroundAuthority?.Invoke(ref info);
        }

        public void OnMovementHit(Vector3 hitNormal, Vector3 hitPoint, Collider hitCollider)
        {
            var info = new MovementHitInfo { velocity = velocity, hitNormal = hitNormal, hitPoint = hitPoint, hitCollider = hitCollider };
            onMovementHit?.Invoke(ref info);
        }

        // Walks: the velocity (flat, or whole when flying) goes toward the wished move direction at the body's move speed
        // (less the walk penalties), changing by at most its acceleration (times air control off the ground) a second;
        // off the ground, gravity pulls.
        void FixedUpdate()
        {
            float dt = Time.deltaTime;
            var b = body;
            if (b)
            {
                Vector3 wish = moveDirection * b.moveSpeed * walkSpeedPenaltyCoefficient;
                Vector3 now = isFlying ? velocity : new Vector3(velocity.x, 0f, velocity.z);
                if (!isFlying) wish.y = 0f;
                float step = b.acceleration * (isGrounded || isFlying ? 1f : airControl) * dt;
                Vector3 next = Vector3.MoveTowards(now, wish, step);
                velocity = isFlying ? next : new Vector3(next.x, velocity.y, next.z);
            }
            if (!isGrounded && !isFlying) velocity += Physics.gravity * gravityMultiplier * dt;
            Vector3 from = transform.position, to = from + velocity * dt + rootMotion;
            rootMotion = Vector3.zero;
            // Stands on world geometry: feet that come down on it (or, walking, find it within half a metre below)
            // are put on it, landing when they weren't on the ground; with none under them they leave the ground.
            float half = b ? from.y - b.footPosition.y : 0f;
            bool mayLand = !isFlying && velocity.y <= 0f && Time.time >= ungroundUntil && !(Motor && Motor.MustUnground());
            float top = Mathf.Max(from.y, to.y) - half + 0.5f;
            float reach = top - (to.y - half) + (grounded ? 0.5f : 0f);
            if (mayLand && Physics.Raycast(new Vector3(to.x, top, to.z), Vector3.down, out var floor, reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                to.y = floor.point.y + half;
                transform.position = to;
                if (!grounded) OnHitGround(velocity, to);
                velocity.y = 0f;
                return;
            }
            transform.position = to;
            grounded = false;
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool justPressed => down && !wasDown;
            public bool justReleased => !down && wasDown;
            // Whether this press already used a skill; a new press clears it.
            public bool pressUsed;
            public void PushState(bool newState) { if (newState && !down) pressUsed = false; wasDown = down; down = newState; }
        }

        public Vector3 aimDirection = Vector3.forward;
        public Vector3 moveVector;
        public ButtonState skill1, skill2, skill3, skill4, interact, jump, sprint, activateEquipment, ping, rawSprintInput;
        CharacterBody body;

        public Vector3 aimOrigin
        {
            get
            {
                if (!body) body = GetComponent<CharacterBody>();
                return body ? body.aimOrigin : transform.position;
            }
        }

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;
        public Transform targetTransform;
        public Animator modelAnimator;
        public float turnSpeed = 360f;
        float yawDegrees;

        public float yaw
        {
            get => yawDegrees;
            set { yawDegrees = value; if (targetTransform) targetTransform.rotation = Quaternion.Euler(0f, value, 0f); }
        }
        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yawDegrees, 0f) * Vector3.forward;
            set { value.y = 0f; if (value.sqrMagnitude > 0f) yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg; }
        }

        // Turns toward moveVector at turnSpeed degrees a second.
        void Update()
        {
            var v = new Vector3(moveVector.x, 0f, moveVector.z);
            if (v.sqrMagnitude <= 0f) return;
            float goal = Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;
            yaw = Mathf.MoveTowardsAngle(yawDegrees, goal, turnSpeed * Time.deltaTime);
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelBaseTransform;
        public bool autoUpdateModelTransform = true;
        public bool dontDetatchFromParent;
        public bool noCorpse;
        public bool preserveModel;
        Transform _modelTransform;

        public Transform modelTransform
        {
            get => _modelTransform;
            set { _modelTransform = value; onModelChanged?.Invoke(value); }
        }
        public event System.Action<Transform> onModelChanged;
    }
}
