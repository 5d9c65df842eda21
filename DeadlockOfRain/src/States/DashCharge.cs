/*
 * Runs a steerable charge whose heading is set on enter from a flattened ThrowDir. Each fixed tick
 * the authority bends the heading toward move input and pushes the body through root motion. The
 * server probes just ahead of the body and damages, stuns and shoves each newly met health
 * component once. The state ends at row.Duration, or earlier once the body stops making progress,
 * and OnExit plays an end cue only for those early ends.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States {
    /// <summary>A steerable charge that hits and knocks aside each enemy once.</summary>
    [Kind("dash_charge")]
    public sealed class DashCharge : DlrState {
        /// <summary>
        /// Keyed by HealthComponent rather than HurtBox, so a target with several hurtboxes is
        /// still hit once per charge; Add returns false for repeats.
        /// </summary>
        private readonly HashSet<HealthComponent> hit = new HashSet<HealthComponent>();
        private Vector3 dir;
        private Vector3 lastPos;
        /// <summary>
        /// Counts consecutive seconds of near-zero movement and drops back to zero on any tick that
        /// covers enough ground.
        /// </summary>
        private float stuckTime;
        private GameObject fx;

        public override void OnEnter() {
            base.OnEnter();
            Sound("cast");
            dir = ThrowDir;
            dir.y = 0f;
            // If ThrowDir points straight up or down, the flattened vector is near zero and
            // Normalize leaves it zero, which the sqrMagnitude guard below catches.
            dir.Normalize();
            if (characterDirection) characterDirection.forward = dir;
            if (anim) anim.Override("utility_loop", row.Duration, true);
            lastPos = transform.position;
            Vfx.Play(row.Vfx, "cast", characterBody.footPosition, 1f);
            fx = Vfx.Play(row.Vfx, "loop", characterBody.footPosition, 1f, transform);
            if (fx && dir.sqrMagnitude > 0.01f) fx.transform.rotation = Quaternion.LookRotation(dir);
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (isAuthority && characterMotor) {
                // Move input bends the charge slowly toward it.
                Vector3 move = inputBank ? inputBank.moveVector : Vector3.zero;
                if (move.sqrMagnitude > 0.1f) {
                    // Turn rate is 2.4 rad/s: at a 0.02 s step that is 0.048 rad a tick, so a
                    // right-angle turn takes about 0.65 s; a max magnitude delta of 0 keeps dir
                    // unit length.
                    dir = Vector3.RotateTowards(dir, new Vector3(move.x, 0f, move.z).normalized,
                                                2.4f * Time.fixedDeltaTime, 0f);
                }
                // Clearing moveDirection keeps ordinary walking from adding to the dash, so
                // displacement comes only from the root motion.
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.rootMotion += dir * row.Speed * Time.fixedDeltaTime;
                if (characterDirection) characterDirection.forward = dir;
            }
            // Runs on every instance, not only the authority, so dir stays current where the hit
            // probe and effect rotation read it.
            dir = MotionDir(dir);
            if (fx && dir.sqrMagnitude > 0.01f) fx.transform.rotation = Quaternion.LookRotation(dir);

            if (Server) {
                // The probe is centred 1.2 units ahead along the current heading, so enemies are
                // met at the front of the charge.
                foreach (HurtBox e in Fx.Enemies(characterBody, transform.position + dir * 1.2f, row.Radius, 64)) {
                    if (!hit.Add(e.healthComponent)) continue;
                    Vector3 at = e.transform.position;
                    Fx.Hit(characterBody, e, Coef, row.ProcCoefficient, at,
                           new DamageTypeCombo(), DamageColorIndex.Default);
                    Fx.Stun(e.healthComponent, row.StunDuration);
                    Fx.KnockAside(characterBody, e.healthComponent, dir, row.Knockback);
                    if (row.Effect != "none") Relay.Impact(row.Effect, at, 1f);
                    Relay.Vfx(row.Vfx, "hit", at, 1f, null, null, 0f);
                    Relay.Sound(row.Id, "hit", at);
                }
            }

            // Ends early once it has been pinned against something.
            float moved = Vector3.Distance(transform.position, lastPos);
            lastPos = transform.position;
            // With Speed 30 and a 0.02 s step the expected move is 0.6 a tick, so a tick counts as
            // stuck below 0.09; the first 0.25 s is exempt while the charge gets going.
            if (fixedAge > 0.25f && moved < row.Speed * Time.fixedDeltaTime * 0.15f) stuckTime += Time.fixedDeltaTime;
            else stuckTime = 0f;
            if (stuckTime > 0.08f && isAuthority) {
                outer.SetNextStateToMain();
                // Returning here keeps the duration check below from requesting the main state a
                // second time in the same tick.
                return;
            }
            if (fixedAge >= row.Duration && isAuthority) outer.SetNextStateToMain();
        }

        public override void OnExit() {
            // The row null check guards an exit before the row was set; the end cue and impact
            // play only when the state ends more than 0.05 s before its full duration.
            if (row != null && fixedAge < row.Duration - 0.05f) {
                Sound("end");
                Fx.Impact(row.Effect, transform.position + dir);
            }
            Vfx.Stop(fx, 0.6f);
            if (anim) anim.StopOverride();
            base.OnExit();
        }

        /// <summary>
        /// Only death-level interrupts can cut the charge short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }
    }
}
