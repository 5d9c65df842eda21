/*
 * Locks onto a target, holds the hero still for a wind-up, then sets velocity toward the target's
 * current core each tick until it is within reach or the rush time runs out, and then Punch
 * resolves the hit ahead of the hero. OnEnter adds one anti-gravity granter and Land removes it
 * once, guarded by floating; Land runs after the hit-stop and again in OnExit. If no target is
 * found, the stock is refunded and started stays false, so the first FixedUpdate returns to the
 * main state.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States {
    /// <summary>
    /// Wind up, then charge at a locked-on target and punch, stunning and
    /// knocking back whatever is caught in front of the impact.
    /// </summary>
    [Kind("heavy_melee")]
    public sealed class HeavyMelee : DlrState {
        /// <summary>
        /// Seconds after the punch during which velocity is zeroed and the animator is paused.
        /// </summary>
        const float HitStop = 0.08f;

        HurtBox target;
        Vector3 dir;
        Vector3 aimPoint;
        /// <summary>
        /// floating is true only while this state's anti-gravity granter is active, so Land never
        /// removes more than it added.
        /// </summary>
        bool started, punched, floating;
        /// <summary>Wind-up before the rush. The rush only starts once it
        /// is over.</summary>
        float windup;
        /// <summary>
        /// Both are measured in fixedAge from the start of the state, not from the end of the
        /// wind-up.
        /// </summary>
        float rushEnd, punchAt;
        GameObject glow;

        public override void OnEnter() {
            base.OnEnter();
            target = LockOn(row.Range);
            if (!target) { RefundStock(); return; }
            started = true;

            Sound("cast");
            aimPoint = target.healthComponent.body.corePosition;
            dir = (aimPoint - characterBody.corePosition).normalized;
            Face();

            // Example: Interval 0.5 and attack speed 1.25 give a 0.4 s wind-up. With Range 20 and
            // Speed 40, rushEnd is 0.4 + 1.5 × 20 / 40 = 1.15 s. The floor of 1 on Speed keeps a
            // zero speed from dividing by zero.
            windup = row.Interval / attackSpeedStat;
            rushEnd = windup + 1.5f * row.Range / Mathf.Max(1f, row.Speed);
            if (anim) anim.Gesture("special_start", anim.HasClip("special_start") ? 1.5f : 1f);

            // The glow follows the left hand when the model has one.
            var model = characterBody.modelLocator && characterBody.modelLocator.modelTransform
                ? characterBody.modelLocator.modelTransform.GetComponent<ChildLocator>() : null;
            var fist = model ? model.FindChild("HandL") : null;
            glow = Vfx.Play(row.Vfx, "cast", fist ? fist.position : characterBody.corePosition,
                            1f, fist ? fist : transform);

            // Keep the aim pose up through the cast.
            characterBody.SetAimTimer(2f);

            // Gravity is switched off for the charge.
            if (characterMotor) {
                var g = characterMotor.gravityParameters;
                g.channeledAntiGravityGranterCount++;
                characterMotor.gravityParameters = g;
                floating = true;
            }
        }

        void Face() {
            // Only the horizontal part is used. A horizontal length under 0.1 m, as when the
            // target is straight above or below, leaves the facing as it was.
            var flat = dir; flat.y = 0;
            if (flat.sqrMagnitude > 0.01f && characterDirection) characterDirection.forward = flat.normalized;
        }

        void Land() {
            if (!floating || !characterMotor) return;
            floating = false;
            var g = characterMotor.gravityParameters;
            g.channeledAntiGravityGranterCount--;
            characterMotor.gravityParameters = g;
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (!started) { if (isAuthority) outer.SetNextStateToMain(); return; }
            var foe = target && target.healthComponent && target.healthComponent.alive
                ? target.healthComponent.body : null;

            if (!punched) {
                if (foe) aimPoint = foe.corePosition;
                var to = aimPoint - characterBody.corePosition;
                if (to.sqrMagnitude > 0.01f) dir = to.normalized;
                Face();

                if (isAuthority && characterMotor) {
                    characterMotor.moveDirection = Vector3.zero;
                    if (fixedAge < windup) {
                        characterMotor.velocity = Vector3.zero;
                    } else {
                        // When the charge points upward, the motor is forced off the ground so it
                        // can lift.
                        if (characterMotor.isGrounded && dir.y > 0.05f) characterMotor.Motor.ForceUnground();
                        characterMotor.velocity = dir * row.Speed;
                    }
                }

                // The charge ends at contact or when the rush time runs out,
                // so a target moving away never leaves the charge running.
                float reach = characterBody.radius + (foe ? foe.radius : 0f) + 1f;
                // reach is both radii plus 1 m. For example, radii of 1 and 1.5 give 3.5 m.
                if (fixedAge >= windup && (to.magnitude <= reach || fixedAge >= rushEnd)) { Punch(); return; }
            } else {
                // A short hit-stop pause sells the impact.
                bool held = fixedAge < punchAt + HitStop;
                if (isAuthority && characterMotor) {
                    characterMotor.moveDirection = Vector3.zero;
                    if (held) characterMotor.velocity = Vector3.zero;
                }
                // Pausing the animator freezes the pose during the hit-stop. OnExit turns it back
                // on in case the state ends while held.
                if (anim) anim.enabled = !held;
                if (!held) Land();
                // The state stays for row.Duration after the hit-stop, to let the follow-through
                // play.
                if (fixedAge >= punchAt + HitStop + row.Duration && isAuthority) outer.SetNextStateToMain();
            }
        }

        void Punch() {
            punched = true;
            punchAt = fixedAge;
            Vfx.Stop(glow, 0.2f);
            if (anim) anim.Gesture("special", 1.4f);

            // The impact sits the hero's radius plus 1 m plus 0.4 × Radius ahead. For example,
            // radius 1 and Radius 5 give 4 m.
            var impact = characterBody.corePosition + dir * (characterBody.radius + 1f + row.Radius * 0.4f);
            Fx.Sound(row.Id, "hit", impact);
            Fx.Impact(row.Effect, impact, row.Radius, -dir);
            Vfx.Play(row.Vfx, "hit", impact, row.Radius, null, impact + dir);
            var wave = row.Extra == "shockwave";
            var near = row.Radius * 2f;
            if (wave) Vfx.Play(row.Vfx, "wave", impact, near, null, impact + dir, row.SpreadDeg);
            // Sound and effects play everywhere; damage, stun and knockback happen only when
            // Server is true.
            if (!Server) return;

            // Tracks bodies already hit, so a body found by more than one of the three passes is
            // hit once.
            var hit = new HashSet<CharacterBody>();
            void Smash(HurtBox hb) {
                var b = hb.healthComponent.body;
                if (!b || !hit.Add(b)) return;
                Fx.Hit(characterBody, hb, Coef, row.ProcCoefficient, b.corePosition);
                Fx.Stun(hb.healthComponent, row.StunDuration);
                Fx.KnockBack(characterBody, hb.healthComponent, dir, row.Knockback);
            }

            // The locked target is hit when its core is within Radius plus its own radius plus 1 m
            // of the impact, whatever the facing test says.
            if (target && target.healthComponent && target.healthComponent.alive && target.healthComponent.body &&
                Vector3.Distance(target.healthComponent.body.corePosition, impact) <= row.Radius + target.healthComponent.body.radius + 1f)
                Smash(target);

            // Enemies behind the hero are skipped.
            foreach (var hb in Fx.Enemies(characterBody, impact, row.Radius))
                if (hb.healthComponent.body) {
                    var to = hb.healthComponent.body.corePosition - characterBody.corePosition;
                    // A dot product of at least 0.2 is roughly within 78° of the charge direction.
                    // Bodies within 1 m of the hero's core pass anyway, because their direction
                    // can't be normalized reliably.
                    if (to.sqrMagnitude <= 1f || Vector3.Dot(to.normalized, dir) >= 0.2f) Smash(hb);
                }

            if (wave) {
                // SpreadDeg is used as the half-angle of the cone: 30 gives a cosine of 0.866. The
                // wave reaches twice the radius, measured from the impact point.
                var half = Mathf.Cos(row.SpreadDeg * Mathf.Deg2Rad);
                foreach (var hb in Fx.Enemies(characterBody, impact, near)) {
                    if (!hb.healthComponent.body) continue;
                    var to = hb.healthComponent.body.corePosition - impact;
                    if (to.sqrMagnitude <= 0.25f || Vector3.Dot(to.normalized, dir) >= half) Smash(hb);
                }
            }
        }

        /// <summary>
        /// OnExit also ends an interrupted charge, and it undoes the gravity change unless Land
        /// already has.
        /// </summary>
        public override void OnExit() {
            Vfx.Stop(glow, 0.2f);
            Land();
            if (anim) anim.enabled = true;
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
