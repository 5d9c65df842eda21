using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    /// <summary>
    /// A ground charge: he runs forward until an enemy is within punch range,
    /// and then it turns into the rising punch.
    /// </summary>
    [Kind("rising_ram")]
    public sealed class RisingRam : DlrState
    {
        /// <summary>
        /// Refused is sent to other peers so that they also leave the state at once.
        /// </summary>
        bool refused;
        bool charging;
        Vector3 dir;
        Vector3 lastPos;
        float stuck;
        GameObject fx;
        int loop;

        public override void OnEnter()
        {
            base.OnEnter();
            if (row == null)
            {
                return;
            }
            // An airborne start refunds the stock and does nothing else.
            if (isAuthority && characterMotor && !characterMotor.isGrounded)
            {
                // the charge is ground only
                refused = true;
                RefundStock();
                return;
            }
            dir = ThrowDir;
            dir.y = 0f;
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : transform.forward;
            if (characterDirection)
            {
                characterDirection.forward = dir;
            }
            Sound("cast");
            if (anim)
            {
                anim.Override("special_start", row.Duration, false);
            }
            fx = Vfx.Play(row.Vfx, "cast", characterBody.footPosition, 1f, transform);
            lastPos = transform.position;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(refused);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            refused = reader.ReadBoolean();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (row == null || refused)
            {
                if (isAuthority)
                {
                    outer.SetNextStateToMain();
                }
                return;
            }
            // A wind-up of row.Duration. Horizontal speed is zeroed while vertical speed is kept,
            // so he still falls or lands normally.
            if (fixedAge < row.Duration)
            {
                if (isAuthority && characterMotor)
                {
                    characterMotor.moveDirection = Vector3.zero;
                    // a ground charge: the body does not ride the arc
                    characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f);
                    // the aim leads more at the start than at the end, and stops leading
                    // before the release: after that the charge ends in a straight line
                    Vector3 aim = GetAimRay().direction;
                    aim.y = 0f;
                    if (aim.sqrMagnitude > 0.01f)
                    {
                        // The turn rate starts at 6 rad/s and falls linearly to 0 at the end of
                        // the wind-up. At half of Duration it is 3 rad/s.
                        dir = Vector3.RotateTowards(dir, aim.normalized,
                            6f * (1f - fixedAge / row.Duration) * Time.fixedDeltaTime, 0f);
                    }
                    if (characterDirection)
                    {
                        characterDirection.forward = dir;
                    }
                }
                return;
            }
            if (!charging)
            {
                charging = true;
                Vfx.Stop(fx, 0.3f);
                if (anim)
                {
                    // The loop clip lasts Range/Speed, the longest the charge can run.
                    anim.Override("special_loop", row.Range / row.Speed, true);
                }
                loop = Fx.Loop(row.Id, transform.position);
                fx = Vfx.Play(row.Vfx, "loop", characterBody.footPosition, 1f, transform);
                lastPos = transform.position;
            }
            if (isAuthority && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.rootMotion += dir * row.Speed * Time.fixedDeltaTime;
                // the aim it came out of
                if (characterDirection)
                {
                    characterDirection.forward = dir;
                }
            }
            // a head between tiers names where it is going, not where it came from
            dir = MotionDir(dir);
            if (fx && dir.sqrMagnitude > 0.01f)
            {
                fx.transform.rotation = Quaternion.LookRotation(dir);
            }
            // the punch range, a chest in front of it
            if (!isAuthority)
            {
                return;
            }
            // The probe is a sphere of radius 1.6 centred radius + 0.8 ahead of the core. The
            // first enemy body found hands over to RamRise, and this is checked on the authority
            // only.
            foreach (HurtBox box in Fx.Enemies(characterBody,
                characterBody.corePosition + dir * (characterBody.radius + 0.8f), 1.6f))
            {
                if (!box.healthComponent.body)
                {
                    continue;
                }
                // the punch refreshes its own dodges (the release refund stays): chaining it into a dash is the approach
                if (activatorSkillSlot)
                {
                    // For example, Cooldown 8 with HitRefund 0.5 runs 4s of recharge.
                    activatorSkillSlot.RunRecharge(row.Cooldown * row.HitRefund);
                }
                if (rt != null)
                {
                    rt.RefreshDodges();
                }
                outer.SetNextState(new RamRise { RowOverride = row, Target = box });
                return;
            }
            // a wall stops the charge instead of closing
            float gained = Vector3.Distance(transform.position, lastPos);
            lastPos = transform.position;
            // After a 0.1s grace period, a frame that covers less than 15% of the expected step
            // counts as stuck. For example, Speed 30 at 0.02s per step expects 0.6 and counts
            // under 0.09.
            if (fixedAge - row.Duration > 0.1f && gained < row.Speed * Time.fixedDeltaTime * 0.15f)
            {
                stuck += Time.fixedDeltaTime;
            }
            else
            {
                stuck = 0f;
            }
            // The longest the state can last is Duration + Range/Speed.
            if (stuck > 0.08f || fixedAge >= row.Duration + row.Range / row.Speed)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            DeadlockAudio.Stop(loop);
            Vfx.Stop(fx, 0.4f);
            if (anim)
            {
                anim.StopOverride();
            }
            base.OnExit();
        }

        /// <summary>
        /// Only a Death-priority state can interrupt the charge.
        /// </summary>
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
            => EntityStates.InterruptPriority.Death;
    }
}
