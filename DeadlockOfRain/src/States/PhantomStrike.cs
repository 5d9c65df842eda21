/*
 * Locks on to an enemy within range, teleports to a ground spot just past it and turns back to
 * face it, then holds still while dealing a paced series of cuts. OnEnter does the lock, landing
 * and facing once; FixedUpdate keeps velocity zeroed and fires each cut when its time comes. Each
 * cut plays its effects everywhere, but damage and buff stacks are applied only on the server. The
 * state ends at the row's duration, whether or not every cut has landed.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States
{
    [Kind("phantom_strike")]
    public sealed class PhantomStrike : DlrState
    {
        private HurtBox target;
        private int cuts;
        private float nextCut;
        private bool started;

        public override void OnEnter()
        {
            base.OnEnter();
            target = LockOn(row.Range);
            // With no lock the stock is refunded and started stays false, so the first FixedUpdate
            // returns to the main state.
            if (!target)
            {
                RefundStock();
                return;
            }
            started = true;
            Sound("cast");

            CharacterBody targetBody = target.healthComponent.body;
            Vector3 from = characterBody.footPosition;
            Vector3 toward = targetBody.footPosition - from;
            toward.y = 0f;
            // A target standing on top of him gives a near-zero flat vector, so the current facing
            // is used to keep Normalize from producing zero.
            if (toward.sqrMagnitude < 0.01f) toward = characterDirection ? characterDirection.forward : Vector3.forward;
            toward.Normalize();

            // End up a step past the target, facing them.
            Vector3 landing = targetBody.footPosition + toward * (targetBody.radius + 1.2f);
            // The probe starts 3 units up and casts 8 down, so it settles on ground up to 5 below
            // the landing point; with no hit the unsettled point is kept.
            Vector3 probe = landing + Vector3.up * 3f;
            if (Physics.Raycast(probe, Vector3.down, out RaycastHit ground, 8f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                landing = ground.point;
            Vfx.Play(row.Vfx, "cast", characterBody.corePosition, 1f, null, landing + Vector3.up * characterBody.radius * 2f);

            if (isAuthority)
            {
                TeleportHelper.TeleportBody(characterBody, landing, false);
                if (characterMotor) characterMotor.velocity = Vector3.zero;
            }
            if (characterDirection) characterDirection.forward = -toward;
            if (anim) anim.Gesture("special_start", 1f);
            // The first cut comes 0.1 seconds after entry.
            nextCut = 0.1f;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!started)
            {
                if (isAuthority) outer.SetNextStateToMain();
                return;
            }
            if (isAuthority && characterMotor) { characterMotor.velocity = Vector3.zero; characterMotor.moveDirection = Vector3.zero; }

            if (cuts < row.Burst && fixedAge >= nextCut)
            {
                cuts++;
                // Cuts are spaced by the interval over attack speed: an interval of 0.3 at attack
                // speed 1.5 gives 0.2 seconds, and row.Burst caps the count.
                nextCut = fixedAge + row.Interval / attackSpeedStat;

                CharacterBody body = target && target.healthComponent && target.healthComponent.alive ? target.healthComponent.body : null;
                if (anim) anim.Gesture("special", 1.6f);
                // A dead target still gets effects in front of him, but no damage.
                Vector3 at = body ? body.corePosition : transform.position + (characterDirection ? characterDirection.forward : transform.forward) * 1.5f;
                Vfx.Play(row.Vfx, "hit", at, cuts);
                Fx.Sound(row.Id, "hit", at);
                if (body)
                {
                    // The target is always struck, along with anything else in the radius.
                    var struck = Fx.Enemies(characterBody, at, row.Radius);
                    // The match is by health component, so another hurtbox of the same target
                    // found by the query stops a second entry.
                    if (!struck.Exists(h => h.healthComponent == target.healthComponent)) struck.Insert(0, target);
                    foreach (HurtBox hurtBox in struck)
                    {
                        CharacterBody b = hurtBox.healthComponent.body;
                        if (!b) continue;
                        if (hurtBox.healthComponent != target.healthComponent)
                            Vfx.Play(row.Vfx, "hit", b.corePosition, cuts);

                        if (!Server) continue;
                        Fx.Hit(characterBody, hurtBox, Coef, row.ProcCoefficient, b.corePosition);
                        // At least one stack is applied; a fractional count is truncated, so 2.7
                        // gives 2.
                        for (int i = 0; i < Mathf.Max(1, (int)row.BuffStacks); i++) Buffs.Stack(characterBody, b, row.Buff, false);
                    }
                }
            }

            if (fixedAge >= row.Duration && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
