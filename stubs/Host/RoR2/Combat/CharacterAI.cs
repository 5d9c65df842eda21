// Plain stand-in for the host game's AI (RoR2.CharacterAI: BaseAI, its target and AISkillDriver), with only the
// members the mod calls. The AI keeps its current enemy and attention, and takes the nearest living body of another
// team when it has no living enemy. Each FixedUpdate it picks the first enabled skill driver (in component order)
// whose distance band holds the distance to the driver's target, whose skill is ready where it needs one, and whose
// target is in sight (nothing of the world between) where it asks for that; then it drives the body's input bank:
// the move, the aim and the driver's skill button. No path-finding.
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
        bool tapped;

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
            if (!Alive(currentEnemy.characterBody)) currentEnemy.gameObject = Nearest(b);
            foreach (var d in skillDrivers.Where(d => d && d.enabled))
            {
                var t = d.moveTargetType == AISkillDriver.TargetType.Custom ? customTarget : currentEnemy;
                if (t == null || !t.gameObject) continue;
                float sqr = (At(t) - b.corePosition).sqrMagnitude;
                if (sqr < d.minDistance * d.minDistance || sqr > d.maxDistance * d.maxDistance) continue;
                if (d.requireSkillReady && !(Slot(b, d.skillSlot) is GenericSkill skill && skill.IsReady())) continue;
                t.hasLoS = !Physics.Linecast(b.aimOrigin, At(t), LayerIndex.world.mask);
                if (d.selectionRequiresTargetLoS && !t.hasLoS) continue;
                skillDriverEvaluation = new SkillDriverEvaluation { dominantSkillDriver = d, target = t, aimTarget = currentEnemy, separationSqrMagnitude = sqr };
                break;
            }
            Drive(b, skillDriverEvaluation);
        }

        static bool Alive(CharacterBody c) => c && c.healthComponent && c.healthComponent.alive;

        static Vector3 At(Target t) => t.characterBody ? t.characterBody.corePosition : t.gameObject.transform.position;

        // The nearest living body of another team (neutral ones are nobody's enemy).
        static GameObject Nearest(CharacterBody self)
        {
            CharacterBody best = null;
            float bestSqr = float.PositiveInfinity;
            foreach (var other in CharacterBody.readOnlyInstancesList)
            {
                if (!Alive(other) || other.teamIndex == self.teamIndex || other.teamIndex == TeamIndex.Neutral || other.teamIndex == TeamIndex.None) continue;
                float sqr = (other.corePosition - self.corePosition).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = other; }
            }
            return best ? best.gameObject : null;
        }

        static GenericSkill Slot(CharacterBody b, SkillSlot slot)
        {
            var skills = b.skillLocator;
            if (!skills) return null;
            switch (slot)
            {
                case SkillSlot.Primary: return skills.primary;
                case SkillSlot.Secondary: return skills.secondary;
                case SkillSlot.Utility: return skills.utility;
                case SkillSlot.Special: return skills.special;
                default: return null;
            }
        }

        // The dominant driver's move (toward, around or away from its target, or none), aim and skill button; with no
        // driver the body stands and every button is let go.
        void Drive(CharacterBody b, SkillDriverEvaluation e)
        {
            var bank = b.inputBank;
            if (!bank) return;
            var d = e.dominantSkillDriver;
            Vector3 to = d ? At(e.target) - b.footPosition : Vector3.zero;
            to.y = 0f;
            to = to.normalized;
            switch (d ? d.movementType : AISkillDriver.MovementType.Stop)
            {
                case AISkillDriver.MovementType.ChaseMoveTarget: bank.moveVector = to; break;
                case AISkillDriver.MovementType.FleeMoveTarget: bank.moveVector = -to; break;
                case AISkillDriver.MovementType.StrafeMovetarget: bank.moveVector = Vector3.Cross(Vector3.up, to); break;
                default: bank.moveVector = Vector3.zero; break;
            }
            if (d)
            {
                var aimAt = d.aimType == AISkillDriver.AimType.AtCurrentEnemy ? (currentEnemy.gameObject ? currentEnemy : null)
                          : d.aimType == AISkillDriver.AimType.AtMoveTarget ? e.target : null;
                if (aimAt != null) bank.aimDirection = (At(aimAt) - bank.aimOrigin).normalized;
                else if (d.aimType == AISkillDriver.AimType.MoveDirection && bank.moveVector != Vector3.zero) bank.aimDirection = bank.moveVector;
            }
            // Hold keeps the button down, a tap lets it go every other step.
            var slot = d && d.buttonPressType != AISkillDriver.ButtonPressType.Abstain && (!d.activationRequiresTargetLoS || e.target.hasLoS)
                && (d.buttonPressType == AISkillDriver.ButtonPressType.Hold || !tapped) ? d.skillSlot : SkillSlot.None;
            tapped = slot != SkillSlot.None && !tapped;
            bank.skill1.PushState(slot == SkillSlot.Primary);
            bank.skill2.PushState(slot == SkillSlot.Secondary);
            bank.skill3.PushState(slot == SkillSlot.Utility);
            bank.skill4.PushState(slot == SkillSlot.Special);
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
