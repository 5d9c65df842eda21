// Plain stand-in for the host game's AI (RoR2.CharacterAI: BaseAI, its target and AISkillDriver), with only the
// members the mod calls. The AI keeps its current enemy and attention; each FixedUpdate it picks the first skill
// driver (in component order) whose distance band holds the distance to that enemy. It does not steer the body.
using System.Linq;
using UnityEngine;

namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour
    {
        // Something the AI is after: a game object and, when it has one, its body.
        public class Target
        {
            readonly BaseAI owner;
            GameObject target;
            public Target(BaseAI owner) { this.owner = owner; }

            public GameObject gameObject
            {
                get => target;
                set { target = value; characterBody = value ? value.GetComponent<CharacterBody>() : null; healthComponent = characterBody ? characterBody.healthComponent : null; }
            }
            public CharacterBody characterBody { get; private set; }
            public HealthComponent healthComponent { get; private set; }
            public bool hasLoS;
            public void Reset() => gameObject = null;
        }

        public struct SkillDriverEvaluation
        {
            public AISkillDriver dominantSkillDriver;
            public Target target;
            public Target aimTarget;
            public float separationSqrMagnitude;
        }

        public float enemyAttentionDuration = 5f;
        public float enemyAttention;
        public bool fullVision;
        public Target currentEnemy;
        public Target customTarget;
        public SkillDriverEvaluation skillDriverEvaluation;
        public AISkillDriver[] skillDrivers = new AISkillDriver[0];

        public CharacterMaster master => GetComponent<CharacterMaster>();
        public CharacterBody body => master ? master.GetBody() : null;

        void Awake()
        {
            currentEnemy = new Target(this);
            customTarget = new Target(this);
            skillDrivers = GetComponents<AISkillDriver>();
        }

        void FixedUpdate()
        {
            enemyAttention = Mathf.Max(0f, enemyAttention - Time.fixedDeltaTime);
            var b = body;
            skillDrivers = GetComponents<AISkillDriver>();
            skillDriverEvaluation = default;
            if (!b) return;
            foreach (var d in skillDrivers.Where(d => d && d.enabled))
            {
                var t = d.moveTargetType == AISkillDriver.TargetType.Custom ? customTarget : currentEnemy;
                if (t == null || !t.gameObject) continue;
                Vector3 at = t.characterBody ? t.characterBody.corePosition : t.gameObject.transform.position;
                float sqr = (at - b.corePosition).sqrMagnitude;
                if (sqr < d.minDistance * d.minDistance || sqr > d.maxDistance * d.maxDistance) continue;
                skillDriverEvaluation = new SkillDriverEvaluation { dominantSkillDriver = d, target = t, aimTarget = currentEnemy, separationSqrMagnitude = sqr };
                break;
            }
        }
    }

    // One behaviour choice of an AI: when (distance band, line of sight, skill ready) and what it does.
    public class AISkillDriver : MonoBehaviour
    {
        public enum MovementType { Stop, ChaseMoveTarget, StrafeMovetarget, FleeMoveTarget }
        public enum TargetType { CurrentEnemy, NearestFriendlyInSkillRange, CurrentLeader, Custom }
        public enum AimType { None, AtMoveTarget, AtCurrentEnemy, AtCurrentLeader, MoveDirection }
        public enum ButtonPressType { Hold, Abstain, TapContinuous }

        public string customName;
        public SkillSlot skillSlot = SkillSlot.None;
        public bool requireSkillReady;
        public float minDistance;
        public float maxDistance = float.PositiveInfinity;
        public MovementType movementType;
        public TargetType moveTargetType;
        public AimType aimType;
        public ButtonPressType buttonPressType;
        public bool selectionRequiresTargetLoS;
        public bool activationRequiresTargetLoS;
        public bool selectionRequiresAimTarget;
        public bool ignoreNodeGraph;
        public bool shouldSprint;
    }
}
