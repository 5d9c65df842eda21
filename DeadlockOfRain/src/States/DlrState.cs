using DeadlockOfRain.Sheets;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    // Shared base for the skill states: resolves its data-driven row from the slot it was cast from (or the hero's row
    // of the state's kind), syncs the row, the lock target and the owner's aim across clients, and offers lock-on,
    // slow, skill-lock and refund helpers.
    public abstract class DlrState : BaseState, ISkillState
    {
        public SkillRow RowOverride; // crosses clients: OnSerialize ships its Id
        protected SkillRow row;
        protected HeroRuntime rt;
        protected DeadlockAnimator anim;
        protected float dur;
        CharacterMotor.WalkSpeedPenaltyModifier slow;
        protected RoR2.HurtBox LockTarget;
        protected Vector3 OwnerAim;
        Vector3 lastMotionPos;

        public GenericSkill activatorSkillSlot { get; set; }

        public override void OnEnter()
        {
            base.OnEnter();
            // The row comes from the synced override first, then the slot's row, then the first
            // row whose kind matches.
            row = RowOverride ?? Survivors.RowFor(activatorSkillSlot) ?? FallbackRow();
            rt = characterBody ? characterBody.GetComponent<HeroRuntime>() : null;
            anim = DeadlockAnimator.Of(characterBody);
            // the owner's aim at cast, synced so remote clients use it instead of their stale input bank
            if (isAuthority) OwnerAim = GetAimRay().direction;
            if (row != null) LorviroTest.Report("skill:" + row.Id, true, characterBody ? characterBody.baseNameToken : "");
        }

        // No row for the slot: the first of the hero's rows whose kind matches the state's Kind attribute.
        SkillRow FallbackRow()
        {
            var hero = Survivors.HeroOf(characterBody);
            var kindAttribute = (KindAttribute)System.Attribute.GetCustomAttribute(GetType(), typeof(KindAttribute));
            if (hero == null || kindAttribute == null) return null;
            foreach (var r in Sheet.SkillsOf(hero))
                if (r.Kind == kindAttribute.Kind) return r;
            return null;
        }

        // The direction a throw goes along: locally the aim ray, on a remote client the owner's synced aim when there is one.
        protected Vector3 ThrowDir => isAuthority || OwnerAim == Vector3.zero ? GetAimRay().direction : OwnerAim;

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // An empty string stands for no override, and the reader skips it. The write order
            // must match OnDeserialize.
            writer.Write(RowOverride?.Id ?? "");
            writer.Write(HurtBoxReference.FromHurtBox(LockTarget)); // the lock crosses clients
            writer.Write(OwnerAim);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            var id = reader.ReadString();
            if (!string.IsNullOrEmpty(id)) RowOverride = Sheet.Skill(id);
            LockTarget = reader.ReadHurtBoxReference().ResolveHurtBox();
            OwnerAim = reader.ReadVector3();
        }

        // The owner picks the target nearest the reticle; other clients keep the synced LockTarget.
        // Returns it only while it is alive and has a body.
        protected RoR2.HurtBox LockOn(float range)
        {
            if (isAuthority) LockTarget = AimTarget(range);
            if (LorviroTest.Active) Log.Info("lock-on " + row?.Id + " (" + (isAuthority ? "owner" : "") + (Server ? " server" : "") + "): "
                + (LockTarget && LockTarget.healthComponent ? LockTarget.healthComponent.name : "no target"));
            return LockTarget && LockTarget.healthComponent && LockTarget.healthComponent.alive
                && LockTarget.healthComponent.body ? LockTarget : null;
        }

        // The flat heading of the actor's motion since the last call, taken from its position history.
        // The authority, the first call and too short a move keep the given direction.
        protected Vector3 MotionDir(Vector3 current)
        {
            var pos = transform.position;
            var v = pos - lastMotionPos;
            v.y = 0f;
            // A zero last position counts as having no history.
            var first = lastMotionPos == Vector3.zero;
            lastMotionPos = pos;
            // 0.0025 is 0.05 units squared.
            if (isAuthority || first || v.sqrMagnitude < 0.0025f) return current; // needs a little distance to name a heading
            return v.normalized;
        }

        protected void SlowWhileActive(float mult)
        {
            // Only one penalty is held at a time, and OnExit removes it. For example, mult 0.6
            // adds a 0.4 penalty.
            if (mult >= 1f || !characterMotor || slow != null) return;
            slow = characterMotor.AddWalkSpeedPenalty(1f - mult);
        }

        public override void OnExit()
        {
            if (slow != null && characterMotor) characterMotor.RemoveWalkSpeedPenalty(slow);
            slow = null;
            base.OnExit();
        }

        protected Vector3 MuzzlePos(bool left = false)
        {
            var m = Fx.Muzzle(characterBody, left);
            return m ? m.position : GetAimRay().origin;
        }

        // hand start and aim for throws, resolved by ScrapAim; remote clients use the synced throw direction
        protected Vector3 HandStart(bool left = false) { return ScrapAim.From(characterBody, MuzzlePos(left)); }
        /// <summary>
        /// A remote client uses the synced throw direction, because its own aim ray is stale.
        /// </summary>
        protected Vector3 HandAim(Vector3 from) { return !isAuthority ? ThrowDir : ScrapAim.Dir(characterBody, GetAimRay(), from); }

        protected RoR2.HurtBox AimTarget(float range, float angle = 15f) { return AimTargetOf(characterBody, range, angle); }

        // the living enemy in sight nearest the body's aim ray within the range and angle
        public static RoR2.HurtBox AimTargetOf(CharacterBody body, float range, float angle = 15f)
        {
            if (!body || !body.inputBank) return null;
            var ray = body.inputBank.GetAimRay();
            var search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent.teamIndex),
                filterByLoS = true,
                searchOrigin = ray.origin,
                searchDirection = ray.direction,
                maxDistanceFilter = range,
                maxAngleFilter = angle,
                sortMode = BullseyeSearch.SortMode.Angle,
            };
            search.RefreshCandidates();
            // Keeps the caster out of its own results.
            search.FilterOutGameObject(body.gameObject);
            // The results are sorted by angle, so the first living one is the one nearest the
            // reticle.
            return System.Linq.Enumerable.FirstOrDefault(search.GetResults(),
                h => h && h.healthComponent && h.healthComponent.alive && h.healthComponent.body);
        }

        // Locks (or unlocks) all four skill slots with the disabled skill while the state channels
        protected void LockSkills(bool on)
        {
            var dis = CharacterBody.CommonAssets.disabledSkill;
            if (!isAuthority || !skillLocator || !dis) return;
            foreach (var g in new[] { skillLocator.primary, skillLocator.secondary, skillLocator.utility, skillLocator.special })
                if (g)
                {
                    // `this` is the override's source, and the unset must pass the same source and
                    // priority to remove it.
                    if (on) g.SetSkillOverride(this, dis, GenericSkill.SkillOverridePriority.Contextual);
                    else g.UnsetSkillOverride(this, dis, GenericSkill.SkillOverridePriority.Contextual);
                }
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }

        protected void RefundStock()
        {
            // Only the authority changes stock.
            if (isAuthority && activatorSkillSlot) activatorSkillSlot.AddOneStock();
        }

        protected int Sound(string moment) { return Fx.Sound(row?.Id, moment, transform.position); }
        protected bool Server => NetworkServer.active;
        /// <summary>
        /// A percent turned into a coefficient, e.g. 250 gives 2.5. It reads row without a check,
        /// so row must be set first.
        /// </summary>
        protected float Coef => row.DamagePct / 100f;
    }
}
