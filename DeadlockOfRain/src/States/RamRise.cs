using EntityStates;
using KinematicCharacterController;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States
{
    // Ram's special: an instant hit on the locked target (or just ahead of him) that launches the grounded enemies around it,
    // while he rises with them and then hangs in the air for his secondary's hang time.
    public sealed class RamRise : DlrState
    {
        public RoR2.HurtBox Target;
        bool rising;
        public override void OnEnter()
        {
            // Target is not synced, so only set the lock when it was given here; other clients
            // keep the LockTarget that arrived through OnDeserialize.
            if (Target) LockTarget = Target;
            base.OnEnter();
            if (row == null) return;
            var body = LockTarget && LockTarget.healthComponent ? LockTarget.healthComponent.body : null;
            var pos = body ? body.corePosition : characterBody.corePosition + transform.forward * 2f;
            var hit = pos;
            // Cast from one unit above, eight units down, so the hit effect sits on the ground
            // below; with no ground found it stays at pos.
            if (Physics.Raycast(pos + Vector3.up, Vector3.down, out var ray, 8f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) hit = ray.point;
            Fx.Sound(row.Id, "hit", pos);
            Vfx.Play(row.Vfx, "hit", hit, row.Radius);
            if (anim) anim.Override("special", 0.6f);
            LorviroTest.Report("ram-hit", true, characterBody.baseNameToken);
            // the launch catches the grounded enemies in the radius around the hit - bosses keep their feet unless the row allows them
            var batch = new System.Collections.Generic.List<RoR2.CharacterBody>();
            foreach (var h in Fx.Enemies(characterBody, pos, row.Radius))
            {
                var eb = h.healthComponent.body;
                // A boss is left out only when BossMult is zero or less.
                if (!eb || (eb.isChampion && row.BossMult <= 0f)) continue;
                // Only enemies standing on the ground are launched; Contains keeps a body with
                // several hurtboxes from being added twice.
                if (eb.characterMotor && eb.characterMotor.isGrounded && !batch.Contains(eb)) batch.Add(eb);
            }
            if (row.ChainPct > 0f && batch.Count > 0) Vfx.Chains(characterBody, batch, 0.06f, row.MinDuration + 0.05f);
            if (Server)
            {
                if (body) Fx.Hit(characterBody, LockTarget, Coef, row.ProcCoefficient, pos);
                foreach (var eb in batch)
                {
                    DlrLift.Float(eb, row.LaunchHeight, row.MinDuration, row.FloatTime);
                    // The chain blow scales the main coefficient, e.g. DamagePct 200 and ChainPct
                    // 50 give 2 × 0.5 = 1.0.
                    if (row.ChainPct > 0f && eb.mainHurtBox) Fx.Hit(characterBody, eb.mainHurtBox, Coef * row.ChainPct / 100f, row.ProcCoefficient, eb.corePosition);
                }
            }
            if (isAuthority && characterMotor)
            {
                characterMotor.Motor.ForceUnground();
                var grav = characterMotor.gravityParameters;
                // This raises the motor's anti-gravity count; OnExit lowers it again only when
                // rising is set, so the count stays balanced.
                grav.channeledAntiGravityGranterCount++;
                characterMotor.gravityParameters = grav;
                rising = true;
                // The combo window lasts the float time plus half a second from now.
                if (rt != null) { rt.ComboUntil = Time.time + row.FloatTime + 0.5f; rt.RefreshDodges(); }
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (row == null) { if (isAuthority) outer.SetNextStateToMain(); return; }
            if (isAuthority && characterMotor)
            {
                // a straight climb to the launch height over the rise's duration
                characterMotor.moveDirection = Vector3.zero;
                // Constant speed that reaches LaunchHeight by MinDuration, e.g. 6 units over 0.4 s
                // is 15 units/s; the 0.05 floor keeps a zero duration from dividing by zero.
                characterMotor.velocity = Vector3.up * row.LaunchHeight / Mathf.Max(0.05f, row.MinDuration);
            }
            if (fixedAge >= row.MinDuration && isAuthority) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // rising is set only on the authority, so only the peer that raised the anti-gravity
            // count lowers it.
            if (rising && characterMotor)
            {
                var grav = characterMotor.gravityParameters;
                grav.channeledAntiGravityGranterCount--;
                characterMotor.gravityParameters = grav;
                characterMotor.velocity = Vector3.zero;
                // he hangs at the top for the secondary's hang time
                var r = Sheet.SkillOf(Survivors.HeroOf(characterBody), "secondary");
                if (rt != null && r != null) rt.HangFor(r.HangTime, r.FloatTime);
            }
            if (anim) anim.StopOverride();
            base.OnExit();
        }

        /// <summary>
        /// Only death can cut the rise short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }
    }
}
