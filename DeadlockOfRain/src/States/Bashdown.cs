using DeadlockOfRain.Sheets;
using KinematicCharacterController;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    /// <summary>
    /// A down slam from the air, or a short hop and smash on the ground. The choice is made on the
    /// authority at entry and sent to other peers as air.
    /// </summary>
    [Kind("bashdown")]
    public sealed class Bashdown : DlrState
    {
        bool air;
        bool smashed;
        float smashAt;
        float stopUntil;
        Vector3 dir;
        GameObject trail;
        int loop;
        bool frozen;
        bool slamPose;
        GameObject chains;

        public override void OnEnter()
        {
            base.OnEnter();
            if (row == null)
            {
                return;
            }
            if (isAuthority)
            {
                air = BillyAir.InAir(characterBody);
                LockTarget = BillyAir.Nearest(characterBody, row.LockRange, air);
                if (air && rt != null)
                {
                    rt.EndHang();
                }
            }
            CharacterBody target = Locked;
            // on the ground there is no drop to guide, so it follows the aim like the dash
            dir = air ? Vector3.down
                 : target ? (target.corePosition - characterBody.corePosition).normalized : Flat(ThrowDir);
            Face();
            Sound("cast");
            characterBody.SetAimTimer(1.5f);
            if (air)
            {
                // the fall can kill before the slam does, so skip drop damage until it lands on the ground
                characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
                if (anim)
                {
                    anim.Override("slam", 0f, false);
                    slamPose = true;
                }
                loop = Fx.Loop(row.Id, transform.position);
                trail = Vfx.Play(row.Vfx, "loop", characterBody.corePosition, 1f, transform);
            }
            else
            {
                // short arms-up pose on top of the move anim instead of a bolt lift, so it reads as a jump
                if (anim)
                {
                    anim.Override("utility", row.MinDuration + 0.35f, false);
                }
                Vfx.Play(row.Vfx, "cast", characterBody.footPosition, 1f, transform);
                if (isAuthority && characterMotor)
                {
                    ((BaseCharacterController)characterMotor).Motor.ForceUnground(0.1f);
                    characterMotor.velocity = Vector3.up * 6f;
                }
            }
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(air);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            air = reader.ReadBoolean();
        }

        // a dead target stops attracting: same as none at all
        CharacterBody Locked =>
            LockTarget && LockTarget.healthComponent && LockTarget.healthComponent.alive
            ? LockTarget.healthComponent.body : null;

        void HitStop()
        {
            bool stop = Time.time < stopUntil;
            if (!anim || stop == frozen)
            {
                return;
            }
            frozen = stop;
            anim.Freeze(stop);
        }

        /// <summary>
        /// A flat or empty aim falls back to world forward, not to the body's facing.
        /// </summary>
        static Vector3 Flat(Vector3 d)
        {
            d.y = 0f;
            return d.sqrMagnitude > 0.001f ? d.normalized : Vector3.forward;
        }

        void Face()
        {
            Vector3 d = dir;
            d.y = 0f;
            if (d.sqrMagnitude > 0.01f && characterDirection)
            {
                characterDirection.forward = d.normalized;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (row == null)
            {
                if (isAuthority)
                {
                    outer.SetNextStateToMain();
                }
                return;
            }
            HitStop();
            CharacterBody target = Locked;
            if (!air)
            {
                // idle pose for the whole window, not just while the key is held
                if (isAuthority && characterMotor)
                {
                    characterMotor.moveDirection = Vector3.zero;
                }
                if (target)
                {
                    dir = (target.corePosition - characterBody.corePosition).normalized;
                    Face();
                }
                // The ground smash waits for row.MinDuration and fires once.
                if (!smashed && fixedAge >= row.MinDuration)
                {
                    GroundSmash();
                }
                if (smashed)
                {
                    DriveDown();
                }
                return;
            }
            // In the air the smash fires on the first frame, and the drop follows it.
            if (!smashed)
            {
                AirSmash();
            }
            DriveDown();
        }

        // the fall itself, started at the smash so the anim moves while everything waits on it
        void DriveDown()
        {
            if (!slamPose && anim)
            {
                slamPose = true;
                anim.Override("slam", 0f, false);
            }
            if (isAuthority && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = Vector3.down * row.Speed;
            }
            // grounded counts only once the fall is under way, or an ordinary short hop lands it too soon
            if (characterMotor && characterMotor.isGrounded && fixedAge - smashAt > 0.05f
                || fixedAge - smashAt > 6f)
            {
                if (isAuthority)
                {
                    outer.SetNextStateToMain();
                }
            }
        }

        void GroundSmash()
        {
            smashed = true;
            smashAt = fixedAge;
            stopUntil = Time.time + 0.1f;
            CharacterBody target = Locked;
            // With no target, the smash point is 60% of Reach ahead of the feet.
            Vector3 ahead = characterBody.footPosition + Flat(dir) * row.Reach * 0.6f;
            Vector3 at = target ? target.footPosition : ahead;
            Fx.Sound(row.Id, "hit", at);
            Vfx.Play(row.Vfx, "hit", at, row.Reach);
            Vfx.Play(row.Vfx, "wave", characterBody.footPosition, row.Reach);
            if (!Server)
            {
                return;
            }
            if (target)
            {
                Fx.Hit(characterBody, LockTarget, Coef, row.ProcCoefficient, target.corePosition);
                // For example, with StunDuration 1 and BossMult 0.5 a boss is stunned for 0.5s.
                Fx.Stun(target.healthComponent, row.StunDuration * (target.isChampion ? row.BossMult : 1f));
                // a boss stays put
                if (!target.isChampion)
                {
                    Fx.KnockBack(characterBody, target.healthComponent, dir, row.Knockback);
                }
            }
            // With a target, the splash is centred on his own feet; the target is skipped because
            // it has already been hit above.
            foreach (HurtBox box in Fx.Enemies(characterBody,
                target ? characterBody.footPosition : ahead, row.Reach))
            {
                CharacterBody b = box.healthComponent.body;
                if (!b || b == target)
                {
                    continue;
                }
                // Splash damage is SplashPct/100 alone and is not scaled by Coef.
                Fx.Hit(characterBody, box, row.SplashPct / 100f, row.ProcCoefficient, b.corePosition);
            }
        }

        void AirSmash()
        {
            smashed = true;
            smashAt = fixedAge;
            stopUntil = Time.time + 0.1f;
            Vfx.Stop(trail, 0.3f);
            DeadlockAudio.Stop(loop);
            CharacterBody target = Locked;
            // the impact is where the slam lands, which here is the target
            Vector3 ahead = (target ? target.corePosition : characterBody.footPosition);
            Vector3 at = ahead;
            Vector3 top = ahead + Vector3.up;
            RaycastHit hit;
            if (Physics.Raycast(top, Vector3.down, out hit, 60f, LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore))
            {
                at = hit.point;
            }
            Fx.Sound(row.Id, "hit", at);
            Vfx.Play(row.Vfx, "hit", at, row.Radius);
            // the airborne enemies in the blast share one chained bolt
            List<CharacterBody> grounded = new List<CharacterBody>();
            foreach (HurtBox box in Fx.Enemies(characterBody, ahead, row.Radius))
            {
                CharacterBody b = box.healthComponent.body;
                // A body can own several hurtboxes, so duplicates are skipped. Champions are never
                // chained or dragged.
                if (!b || grounded.Contains(b) || b.isChampion)
                {
                    continue;
                }
                if (!b.characterMotor || !b.characterMotor.isGrounded)
                {
                    grounded.Add(b);
                }
            }
            ChainUp(null, grounded, 3f); // the overlay is client-side; the procs below run on the server
            if (!Server)
            {
                return;
            }
            // a target carries the whole drop even past the blast, so the hit and the stun follow it there
            float life = row.Duration + 0.4f;
            if (target)
            {
                // A locked target takes Coef times AirMult even outside the blast. Inside it, the
                // loop does not hit it a second time but still drags or slams it.
                Fx.Hit(characterBody, LockTarget, Coef * row.AirMult, row.ProcCoefficient, target.corePosition);
                Fx.Stun(target.healthComponent, life);
            }
            foreach (HurtBox box in Fx.Enemies(characterBody, ahead, row.Radius))
            {
                CharacterBody b = box.healthComponent.body;
                if (!b)
                {
                    continue;
                }
                if (b != target)
                {
                    Fx.Hit(characterBody, box, Coef, row.ProcCoefficient, b.corePosition);
                    Fx.Stun(box.healthComponent, life);
                }
                // the chained airborne ones are dragged to the floor at slam speed, the rest are slammed down
                if (grounded.Contains(b))
                {
                    BillyAir.DragDown(box.healthComponent, characterBody, row.Speed);
                }
                else
                {
                    BillyAir.SlamDown(box.healthComponent, row.Speed);
                }
            }
        }

        // one bolt's arc across the group, hitting their clients too like the hitstop does
        void ChainUp(CharacterBody from, List<CharacterBody> bodies, float life)
        {
            // Nothing happens when ChainPct is 0 or less, or when the list is empty. Each chained
            // body takes Coef × ChainPct/100; for example, Coef 2 and ChainPct 25 give 0.5.
            if (row.ChainPct <= 0f || bodies.Count == 0)
            {
                return;
            }
            chains = Vfx.Chains(characterBody, bodies, 0.06f, life,
                from ? from.coreTransform : null);
            if (!Server)
            {
                return;
            }
            foreach (CharacterBody b in bodies)
            {
                // Bodies that died or lost their hurtbox in the meantime are skipped.
                if (b && b.mainHurtBox && b.healthComponent && b.healthComponent.alive)
                {
                    Fx.Hit(characterBody, b.mainHurtBox, Coef * row.ChainPct / 100f,
                        row.ProcCoefficient, b.corePosition);
                }
            }
        }

        public override void OnExit()
        {
            // reading the fall out is what keeps the smash from coming late
            if (row != null && air && !smashed && Server)
            {
                AirSmash();
            }
            Vfx.Stop(chains, 0.1f);
            if (Server && row != null)
            {
                // no hang left to read, but the body keeps its own fall during the dance
                BillyAir.LetGo(characterBody, row.Speed);
            }
            Vfx.Stop(trail, 0.3f);
            DeadlockAudio.Stop(loop);
            if (anim)
            {
                if (frozen)
                {
                    anim.Freeze(false);
                }
                anim.StopOverride();
            }
            // A hero whose survivor ignores fall damage on its own keeps the flag; only the one
            // added in OnEnter is removed.
            if (!Survivors.NoFallDamage(characterBody))
            {
                characterBody.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
            }
            base.OnExit();
        }

        /// <summary>
        /// Only PrioritySkill or higher can cut the slam short.
        /// </summary>
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
            => EntityStates.InterruptPriority.PrioritySkill;
    }
}
