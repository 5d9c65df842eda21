using EntityStates;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States
{
    /// <summary>
    /// Air Strike, Bang's special. It locks on to the nearest enemy, floats through a short wind-up, then
    /// rushes straight at the mark and punches where it meets it.
    ///
    /// The impact stuns and knocks back what is in front of him, with an optional ground ring and wider
    /// reach, and a shockwave fanned over the front arc when the row asks for one.
    ///
    /// A short hit-stop freezes the animator over the impact before he moves on.
    /// </summary>
    [Kind("heavy_melee")]
    public sealed class HeavyMelee : DlrState
    {
        /// <summary>
        /// The freeze after the punch, in seconds.
        /// </summary>
        private const float HitStop = 0.08f;

        private HurtBox target;
        private Vector3 dir;
        private Vector3 aimPoint;

        private bool started;
        private bool punched;
        private bool floating;
        private float windup;
        private float rushEnd;
        private float punchAt;
        private GameObject glow;

        public override void OnEnter()
        {
            base.OnEnter();

            target = LockOn(row.Range);
            if (!target) { RefundStock(); return; }
            started = true;
            Sound("cast");
            aimPoint = target.healthComponent.body.corePosition;
            dir = (aimPoint - characterBody.corePosition).normalized;
            Face();

            // Interval 0.6 at attack speed 1.5 gives a 0.4 s wind-up.
            windup = row.Interval / attackSpeedStat;

            // Long enough to close on the mark at speed, held short if he gets home sooner.
            rushEnd = windup + 1.5f * row.Range / Mathf.Max(1f, row.Speed);

            if (anim) anim.Gesture("special_start", anim.HasClip("special_start") ? 1.5f : 1f);

            Transform hand = characterBody.modelLocator && characterBody.modelLocator.modelTransform
                ? characterBody.modelLocator.modelTransform.GetComponent<ChildLocator>()?.FindChild("HandL")
                : null;
            glow = Vfx.Play(row.Vfx, "cast", hand ? hand.position : characterBody.corePosition, 1f,
                hand ? hand : transform);

            // Keep him in aim stance through the strike.
            characterBody.SetAimTimer(2f);

            // The wind-up is a float: one antigravity grant, handed back in Land().
            if (characterMotor)
            {
                CharacterGravityParameters grav = characterMotor.gravityParameters;
                // floating records that this state holds exactly one grant, so Land gives back
                // exactly one.
                grav.channeledAntiGravityGranterCount++;
                characterMotor.gravityParameters = grav;
                floating = true;
            }
        }

        // ---- Flow ------------------------------------------------------------------------------

        private void Face()
        {
            Vector3 flat = dir;
            flat.y = 0f;
            if (flat.sqrMagnitude > 0.01f && characterDirection) characterDirection.forward = flat.normalized;
        }

        // Let him come back down. The antigravity grant is handed back once.
        private void Land()
        {
            // Land is called every tick after the hit-stop and again on exit. The flag makes only
            // the first call count.
            if (!floating || !characterMotor) return;
            floating = false;
            CharacterGravityParameters grav = characterMotor.gravityParameters;
            grav.channeledAntiGravityGranterCount--;
            characterMotor.gravityParameters = grav;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!started)
            {
                if (isAuthority) outer.SetNextStateToMain();
                return;
            }

            // If the target dies, the rush carries on to its last known position.
            CharacterBody livingTarget = target && target.healthComponent && target.healthComponent.alive
                ? target.healthComponent.body
                : null;

            if (!punched)
            {
                // Re-aim at the live target, so something that walks or strafes is the thing that gets hit.
                if (livingTarget) aimPoint = livingTarget.corePosition;
                Vector3 to = aimPoint - characterBody.corePosition;
                // Right at the aim point the old direction is kept, rather than normalizing
                // near-zero.
                if (to.sqrMagnitude > 0.01f) dir = to.normalized;
                Face();

                if (isAuthority && characterMotor)
                {
                    characterMotor.moveDirection = Vector3.zero;
                    if (fixedAge < windup)
                    {
                        // The charge. Nothing moves until the wind-up is over.
                        characterMotor.velocity = Vector3.zero;
                    }
                    else
                    {
                        // Straight at it, off the ground if it is above him.
                        if (characterMotor.isGrounded && dir.y > 0.05f) characterMotor.Motor.ForceUnground(0.1f);
                        characterMotor.velocity = dir * row.Speed;
                    }
                }

                // In the strike when he is close, or the rush times out on the last position it had.
                float strike = characterBody.radius + (livingTarget ? livingTarget.radius : 0f) + 1f;
                if (fixedAge >= windup && (to.magnitude <= strike || fixedAge >= rushEnd)) Punch();
            }
            else
            {
                // The hit-stop lands over the impact, not the approach.
                bool hold = fixedAge < punchAt + HitStop;
                if (isAuthority && characterMotor)
                {
                    characterMotor.moveDirection = Vector3.zero;
                    if (hold) characterMotor.velocity = Vector3.zero;
                }
                // A disabled animator holds the pose for the hit-stop on every peer.
                if (anim) anim.enabled = !hold;

                if (!hold) Land();

                // The state lasts the wind-up, the rush, the 0.08 s hit-stop, then Duration.
                if (fixedAge >= punchAt + HitStop + row.Duration && isAuthority) outer.SetNextStateToMain();
            }
        }

        private void Punch()
        {
            punched = true;
            punchAt = fixedAge;
            Vfx.Stop(glow, 0.2f);
            if (anim) anim.Gesture("special", 1.4f);

            // The blow sits ahead of his core. Radius 1 and row.Radius 5 put it 4 ahead.
            Vector3 at = characterBody.corePosition + dir * (characterBody.radius + 1f + row.Radius * 0.4f);
            Fx.Sound(row.Id, "hit", at);
            Fx.Impact(row.Effect, at, row.Radius, -dir);
            Vfx.Play(row.Vfx, "hit", at, row.Radius, null, at + dir);

            // The shockwave fans over the front arc when the row asks for one.
            bool shockwave = row.Extra == "shockwave";
            float stretch = row.Radius * 2f;
            if (shockwave) Vfx.Play(row.Vfx, "wave", at, stretch, null, at + dir, row.SpreadDeg);

            // Flat ring at ground level for the wide landing slam, so it reads as the ground breaking and
            // not as another piece of eye-level burst.
            if (row.Reach > 0f)
            {
                Vector3 feet = Physics.Raycast(at + Vector3.up, Vector3.down, out RaycastHit slamGround, 6f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    ? slamGround.point
                    : at;
                Vfx.Play(row.Vfx, "ring", feet, row.Reach);
            }

            // Effects play on every peer. Hits, stuns, knockback and barrier happen only on the
            // server.
            if (!Server) return;

            // Each body is hit once across the mark, circle, slam and shockwave passes, even with
            // several hurtboxes.
            var punchedBodies = new System.Collections.Generic.HashSet<CharacterBody>();
            void Smash(HurtBox hb)
            {
                CharacterBody b = hb.healthComponent.body;
                if (!b || !punchedBodies.Add(b)) return;
                Fx.Hit(characterBody, hb, Coef, row.ProcCoefficient, b.corePosition);
                Fx.Stun(hb.healthComponent, row.StunDuration);
                Vector3 away = b.corePosition - at;
                away.y = 0f;
                // Knockback is flat and away from the blow. Within 1 unit it falls back to dir,
                // which may tilt up.
                Fx.KnockBack(characterBody, hb.healthComponent, away.sqrMagnitude > 1f ? away.normalized : dir, row.Knockback);
            }

            // The mark itself, whenever it is within reach of the blow.
            if (target && target.healthComponent && target.healthComponent.alive && target.healthComponent.body
                && Vector3.Distance(target.healthComponent.body.corePosition, at) <= row.Radius + target.healthComponent.body.radius + 1f)
                Smash(target);

            // The point-blank circle, in front of him only.
            foreach (HurtBox hb in Fx.Enemies(characterBody, at, row.Radius))
            {
                CharacterBody b = hb.healthComponent.body;
                if (!b) continue;
                Vector3 to = b.corePosition - characterBody.corePosition;
                // Dot below 0.2 rejects bodies more than about 78° off dir, measured from his
                // core. Bodies within 1 unit of it always pass.
                if (to.sqrMagnitude > 1f && Vector3.Dot(to.normalized, dir) < 0.2f) continue;
                Smash(hb);
            }

            // The landing slam: everything within the wider reach.
            if (row.Reach > 0f)
            {
                // The slam has no arc filter and reaches all around.
                foreach (HurtBox hb in Fx.Enemies(characterBody, at, row.Reach)) Smash(hb);
            }

            // Then the shockwave: everything in the front arc caught by its stretched radius.
            if (shockwave)
            {
                // SpreadDeg is the half-angle either side of dir. At 60 the cosine is 0.5.
                float cos = Mathf.Cos(row.SpreadDeg * Mathf.Deg2Rad);
                foreach (HurtBox hb in Fx.Enemies(characterBody, at, stretch))
                {
                    CharacterBody b = hb.healthComponent.body;
                    if (!b) continue;
                    Vector3 toward = b.corePosition - at;
                    // Bodies within 0.5 of the blow pass regardless of angle.
                    if (toward.sqrMagnitude > 0.25f && Vector3.Dot(toward.normalized, dir) < cos) continue;
                    Smash(hb);
                }
            }

            // Barrier for every body struck.
            if (row.BarrierFlat > 0f && punchedBodies.Count > 0 && healthComponent) healthComponent.AddBarrier(row.BarrierFlat * punchedBodies.Count);
        }

        // ---- Lifecycle -------------------------------------------------------------------------

        public override void OnExit()
        {
            Vfx.Stop(glow, 0.2f);

            // Always hand the float back, however the state ends.
            Land();

            // The hit-stop may have been cut short by interruption; never leave the animator frozen.
            if (anim) anim.enabled = true;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
