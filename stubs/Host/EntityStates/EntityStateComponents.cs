// Stand-in for the host game's EntityStates.EntityState, the part that reaches the body it runs on: the body's
// parts are looked up on the machine's own object each time they are asked for, authority comes from the body (or
// the object's NetworkIdentity), and the aim ray comes from the input bank.
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public partial class EntityState
    {
        protected CharacterBody characterBody => GetComponent<CharacterBody>();
        protected CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        protected CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        protected InputBankTest inputBank => GetComponent<InputBankTest>();
        protected HealthComponent healthComponent => GetComponent<HealthComponent>();
        protected TeamComponent teamComponent => GetComponent<TeamComponent>();
        protected ModelLocator modelLocator => GetComponent<ModelLocator>();
        protected SkillLocator skillLocator => GetComponent<SkillLocator>();

        // A body answers for itself; a bare networked object by its identity; an object with neither is only local.
        protected bool isAuthority
        {
            get
            {
                var body = characterBody;
                if (body) return body.hasEffectiveAuthority;
                var identity = GetComponent<NetworkIdentity>();
                return !identity || identity.hasAuthority;
            }
        }

        protected Ray GetAimRay()
        {
            var bank = inputBank;
            if (bank) return new Ray(bank.aimOrigin, bank.aimDirection);
            var t = transform;
            return t ? new Ray(t.position, t.forward) : new Ray(Vector3.zero, Vector3.forward);
        }

        // Holds the body in aim pose for the time given and turns it to face the aim (flat) at once.
        protected void StartAimMode(float duration = 2f, bool snap = false)
        {
            var body = characterBody;
            if (body) body.SetAimTimer(duration);
            var direction = characterDirection;
            if (!direction) return;
            var aim = GetAimRay().direction;
            direction.moveVector = aim;
            direction.forward = aim;
        }

        // Kicks the aim by a pitch and a yaw (degrees) drawn from the ranges given, turned in the aim's own frame
        // (a negative pitch kicks it up).
        protected void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax)
        {
            var bank = inputBank;
            if (!bank || bank.aimDirection.sqrMagnitude <= 0f) return;
            float pitch = Random.Range(verticalMin, verticalMax);
            float yaw = Random.Range(horizontalMin, horizontalMax);
            bank.aimDirection = Quaternion.LookRotation(bank.aimDirection) * Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward;
        }

        protected TeamIndex GetTeam()
        {
            var team = teamComponent;
            return team ? team.teamIndex : TeamIndex.None;
        }

        protected Transform GetModelTransform()
        {
            var locator = modelLocator;
            return locator ? locator.modelTransform : null;
        }

        // The animator on the model (none without a model).
        protected Animator GetModelAnimator()
        {
            var model = GetModelTransform();
            return model ? model.GetComponent<Animator>() : null;
        }

        // The named transforms on the model (none without a model).
        protected ChildLocator GetModelChildLocator()
        {
            var model = GetModelTransform();
            return model ? model.GetComponent<ChildLocator>() : null;
        }

        // The hit box group of that name among those on the model (none without a model).
        protected HitBoxGroup FindHitBoxGroup(string groupName)
        {
            var model = GetModelTransform();
            if (!model) return null;
            foreach (var group in model.GetComponents<HitBoxGroup>())
                if (group.groupName == groupName) return group;
            return null;
        }

        protected static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
            => Object.Instantiate(original, position, rotation);
    }
}
