/*
 * Runs one melee swing of a combo chain, reading and advancing the combo counter kept on the
 * shared runtime `rt`. OnEnter picks the swing index, air or ground, and the timing: the hit lands
 * at 40% of the attack-speed-scaled duration. In the air with a live lock target, the hit is
 * pushed back so a dash-speed snap can close the gap first. FixedUpdate steers that snap, starts
 * the swing clip, calls Strike once at hitAt and ends the state at swingTime. OnExit stamps
 * LastSwingEnd, which the next OnEnter compares against Interval to decide whether the chain
 * continues.
 */
using DeadlockOfRain.Sheets;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    [Kind("bat_combo")]
    public sealed class BatCombo : DlrState
    {
        int swing;
        bool air;
        bool heavy;
        bool struck;
        /// <summary>
        /// Static, so every instance shares it; it counts swings entered on authority and is never
        /// reset here.
        /// </summary>
        public static int Swings;
        float swingTime;
        float hitAt;
        float stopUntil;
        /// <summary>
        /// Distance the snap may still travel; it starts at Reach and only ever shrinks.
        /// </summary>
        float snapLeft;
        float snapSpeed;
        float snapTime;
        /// <summary>
        /// Guards SwingClip so the gesture plays once per swing, whether it starts in OnEnter or in
        /// FixedUpdate.
        /// </summary>
        bool swungClip;
        GameObject snapFx;
        Vector3 dir;
        bool frozen;

        void SwingClip()
        {
            if (swungClip)
            {
                return;
            }
            swungClip = true;
            // The clip rate fits the time left in the swing: Duration 0.5 at attack speed 2 gives
            // swingTime 0.25, so starting at age 0 plays at rate 2, while a start at 0.2 floors
            // play at 0.1 and gives rate 5.
            float play = Mathf.Max(0.1f, swingTime - fixedAge);
            if (anim)
            {
                // the snap pose ends before the swing starts
                if (snapTime > 0f)
                {
                    anim.StopOverride();
                }
                // An air swing overrides everything; on the ground the first swing, the last
                // (heavy) swing and the ones between each get their own clip.
                anim.Gesture(air ? "melee_air" : swing == 0 ? "melee" : heavy ? "melee_heavy" : "melee_alt",
                    row.Duration / play);
            }
        }

        public override void OnEnter()
        {
            base.OnEnter();
            if (row == null)
            {
                return;
            }
            // Only authority reads the combo, air state and lock target; other copies receive
            // swing and air through OnDeserialize.
            if (isAuthority && rt != null)
            {
                if (Time.time - rt.LastSwingEnd > row.Interval)
                {
                    rt.Combo = 0;
                }
                swing = rt.Combo;
                air = BillyAir.InAir(characterBody);
                LockTarget = air ? BillyAir.Nearest(characterBody, row.LockRange, true) : null;
            }
            // Burst below 1 counts as 1, so the modulo never divides by zero; with Burst 3, combos
            // 0, 1 and 2 give light, light, heavy, and combo 3 wraps to 0.
            int burst = (int)Mathf.Max(1, row.Burst);
            swing %= burst;
            heavy = swing == burst - 1;
            swingTime = row.Duration / attackSpeedStat;
            hitAt = swingTime * 0.4f;
            snapLeft = row.Reach;
            dir = AimDir();
            Face();
            if (isAuthority)
            {
                Swings++;
            }
            CharacterBody target = Locked;
            HeroRow hero = Sheet.Hero(Survivors.HeroOf(characterBody));
            // same ground dash for the lock snap, so it feels like the dash
            snapSpeed = hero != null && hero.DodgeTime > 0f
                ? hero.DodgeDistance / hero.DodgeTime : row.Reach / Mathf.Max(0.05f, hitAt);
            if (air && target)
            {
                // Example: a centre distance of 8, radii of 1 each and Reach 5 give 8 - 2 - 0.6 =
                // 5.4, capped to 5; at snapSpeed 20 that makes snapTime 0.25.
                float gap = Mathf.Min(row.Reach, Mathf.Max(0f,
                    Vector3.Distance(target.corePosition, characterBody.corePosition)
                    - characterBody.radius - target.radius - 0.6f));
                snapTime = gap / Mathf.Max(1f, snapSpeed);
                // too close to matter; the swing starts in place instead
                if (snapTime > 0.05f)
                {
                    // The hit waits for the snap plus 15% of the swing, and swingTime stretches so
                    // the state cannot end before the hit.
                    hitAt = Mathf.Max(hitAt, snapTime + swingTime * 0.15f);
                    swingTime = Mathf.Max(swingTime, hitAt);
                    if (anim)
                    {
                        anim.Override("dash_air", snapTime + 0.05f, false);
                    }
                    SkillRow dash = Sheet.SkillOf(hero != null ? hero.Id : row.Hero, "primary");
                    if (dash != null)
                    {
                        Fx.Sound(dash.Id + "/dodge", "cast", characterBody.corePosition);
                    }
                    snapFx = Vfx.Play("billy_dodge", "cast", characterBody.corePosition, 1f, transform);
                    if (snapFx)
                    {
                        snapFx.transform.rotation = Quaternion.LookRotation(dir);
                    }
                }
                else
                {
                    snapTime = 0f;
                }
            }
            // Without a snap the clip starts now; otherwise FixedUpdate starts it once fixedAge
            // reaches snapTime.
            if (snapTime <= 0f)
            {
                SwingClip();
            }
            Sound("cast");
            // the little hit that puts the ending hit apart from the rest
            if (heavy)
            {
                Sound("end");
            }
            // The effect gets a point one unit along dir and an angle: 40 for the heavy swing, -15
            // for the opener, 15 otherwise.
            Vfx.Play(row.Vfx, "cast", characterBody.corePosition, row.Radius, null,
                characterBody.corePosition + dir,
                heavy ? 40f : swing == 0 ? -15f : 15f);
            characterBody.SetAimTimer(1f);
        }

        /// <summary>
        /// The write order must match OnDeserialize.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(swing);
            writer.Write(air);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            swing = reader.ReadInt32();
            air = reader.ReadBoolean();
        }

        CharacterBody Locked =>
            LockTarget && LockTarget.healthComponent && LockTarget.healthComponent.alive
            ? LockTarget.healthComponent.body : null;

        // the hit lands a beat later; the moment freezes through it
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
        /// In the air with a target, the swing points straight at it; on the ground the aim is
        /// flattened. An aim that is near zero after flattening (straight up or down) falls back to
        /// transform.forward.
        /// </summary>
        Vector3 AimDir()
        {
            CharacterBody target = Locked;
            if (air && target)
            {
                return (target.corePosition - characterBody.corePosition).normalized;
            }
            Vector3 a = ThrowDir;
            if (!air)
            {
                a.y = 0f;
                a.Normalize();
            }
            return a.sqrMagnitude > 0.01f ? a : transform.forward;
        }

        /// <summary>
        /// Turns only on the horizontal part, so a near-vertical dir leaves the facing unchanged.
        /// </summary>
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
            CharacterBody target = Locked;
            // Steering stops once the blow has landed.
            if (air && target && !struck)
            {
                dir = (target.corePosition - characterBody.corePosition).normalized;
                Face();
                if (isAuthority && characterMotor)
                {
                    // the aim point owns the arc until the blow lands
                    characterMotor.velocity = Vector3.zero;
                    characterMotor.moveDirection = Vector3.zero;
                    float gap = Vector3.Distance(target.corePosition, characterBody.corePosition)
                        - characterBody.radius - target.radius - 0.6f;
                    // Taking the minimum means the snap never overshoots the current gap, and its
                    // total travel stays within the Reach set in OnEnter.
                    snapLeft = Mathf.Min(snapLeft, Mathf.Max(0f, gap));
                    if (snapLeft > 0.01f)
                    {
                        float step = Mathf.Min(snapLeft, snapSpeed * Time.fixedDeltaTime);
                        // a hit midair jumps too, and root motion is the only thing that survives that;
                        // velocity would be clamped back the frame the jump lands it
                        characterMotor.rootMotion += dir * step;
                        snapLeft -= step;
                    }
                }
                if (snapFx)
                {
                    snapFx.transform.rotation = Quaternion.LookRotation(dir);
                }
            }
            // The snap effect ends when the snap time is reached, in the same tick that the clip
            // starts below.
            if (snapTime > 0f && !swungClip && fixedAge >= snapTime)
            {
                Vfx.Stop(snapFx, 0.3f);
                snapFx = null;
            }
            // let the arm meet the bat once the snap has closed the gap
            if (!swungClip && fixedAge >= Mathf.Max(0f, snapTime))
            {
                SwingClip();
            }
            // Strike runs before HitStop, so the freeze it schedules takes effect in the same
            // tick.
            if (!struck && fixedAge >= hitAt)
            {
                Strike();
            }
            HitStop();
            if (fixedAge >= swingTime && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        void Strike()
        {
            struck = true;
            if (isAuthority && rt != null)
            {
                rt.Combo = swing + 1;
            }
            Vector3 me = characterBody.corePosition;
            // Compared against the dot product of unit vectors, so SpreadDeg works as a half-angle
            // around dir.
            float cosSpread = Mathf.Cos(row.SpreadDeg * Mathf.Deg2Rad);
            List<HurtBox> boxes = new List<HurtBox>();
            foreach (HurtBox box in Fx.Enemies(characterBody, me, row.Radius + 3f))
            {
                CharacterBody b = box.healthComponent.body;
                if (!b)
                {
                    continue;
                }
                Vector3 to = b.corePosition - me;
                if (!air)
                {
                    // On the ground, height is ignored, so enemies above or below in range still
                    // count.
                    to.y = 0f;
                }
                // Measured to the body's edge: a body of radius 1 at distance 4 passes a Radius of
                // 3.
                if (to.magnitude - b.radius > row.Radius)
                {
                    continue;
                }
                // Bodies within one unit skip the cone test, since their direction is unreliable
                // that close.
                if (to.sqrMagnitude > 1f && Vector3.Dot(to.normalized, dir) < cosSpread)
                {
                    continue;
                }
                boxes.Add(box);
            }
            // the target is free midair, so it can be past the cone
            CharacterBody target = Locked;
            // The lock target gets a looser reach that adds both radii and one more unit, without
            // the cone test.
            if (air && target && !boxes.Contains(LockTarget)
                && Vector3.Distance(target.corePosition, me) <= row.Radius + target.radius + characterBody.radius + 1f)
            {
                boxes.Add(LockTarget);
            }
            if (heavy && !air)
            {
                Vfx.Play(row.Vfx, "end", characterBody.footPosition + dir * 2f);
            }
            if (boxes.Count == 0)
            {
                return;
            }
            // Example: the heavy swing uses SplashPct, so 150 in the air with AirMult 1.2 gives a
            // coefficient of 1.8.
            float coef = (heavy ? row.SplashPct : row.DamagePct) / 100f * (air ? row.AirMult : 1f);
            foreach (HurtBox box in boxes)
            {
                CharacterBody b = box.healthComponent.body;
                Vector3 at = b ? b.corePosition : box.transform.position;
                Vfx.Play(row.Vfx, "hit", at, heavy || air ? 1.5f : 1f, null, at + dir);
                if (!Server)
                {
                    continue;
                }
                Fx.Hit(characterBody, box, coef, row.ProcCoefficient, at);
                DlrLift l = b ? b.GetComponent<DlrLift>() : null;
                // An existing lift is extended; otherwise a non-boss body that is off the ground
                // is floated fresh.
                if (air && l)
                {
                    l.Extend(row.HangTime, row.FloatTime);
                }
                else if (air && b && !b.isChampion)
                {
                    // a bat connecting mid jump lifts the enemy straight up, however braced it is;
                    // skipped when the body stands on something, where the hang cannot take and a player would float in place
                    if (!b.characterMotor || !b.characterMotor.isGrounded)
                    {
                        DlrLift.Float(b, 0f, Time.fixedDeltaTime, row.HangTime);
                    }
                }
            }
            // the near pass: enemies just around a touched one are dragged up too
            if (air && Server && row.NearHang > 0f)
            {
                // The set keeps each neighbour extended once, and bodies already struck are
                // excluded; only neighbours that already carry a DlrLift are extended.
                HashSet<CharacterBody> near = new HashSet<CharacterBody>();
                foreach (HurtBox box in boxes)
                {
                    CharacterBody b = box.healthComponent.body;
                    if (!b)
                    {
                        continue;
                    }
                    foreach (HurtBox h in Fx.Enemies(characterBody, b.corePosition, row.NearRadius))
                    {
                        CharacterBody o = h.healthComponent.body;
                        if (!o || near.Contains(o) || boxes.Exists(h2 => h2.healthComponent.body == o))
                        {
                            continue;
                        }
                        near.Add(o);
                        DlrLift l = o.GetComponent<DlrLift>();
                        if (l)
                        {
                            l.Extend(row.NearHang, row.FloatTime);
                        }
                    }
                }
            }
            // boxes is non-empty here because of the early return above.
            Fx.Sound(row.Id, "hit", boxes[0].transform.position);
            stopUntil = Time.time + (heavy ? 0.08f : 0.05f);
            if (isAuthority)
            {
                if (air && rt != null)
                {
                    rt.HangFor(row.HangTime, row.FloatTime);
                }
                // A successful hit refills the primary gun by RefillPct when that slot maps to a
                // sheet row.
                SkillRow gunRow = Survivors.RowFor(skillLocator ? skillLocator.primary : null);
                if (rt != null && row.RefillPct > 0f && gunRow != null)
                {
                    rt.Refill(gunRow, row.RefillPct);
                    Sound("reload");
                }
            }
            LorviroTest.Report(air ? "bat-air-hit" : "bat-hit", true, characterBody.baseNameToken);
        }

        public override void OnExit()
        {
            // Releases a freeze that may still be active if the state ends inside the hitstop
            // window.
            if (anim && frozen)
            {
                anim.Freeze(false);
            }
            Vfx.Stop(snapFx, 0.3f);
            if (rt != null && row != null)
            {
                // The next OnEnter measures the gap since this time against Interval to decide
                // whether the combo resets.
                rt.LastSwingEnd = Time.time;
                // the gun cannot fire while the arm is still coming down
                rt.GunBlockedUntil = Time.time + row.MinDuration;
            }
            base.OnExit();
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
            => EntityStates.InterruptPriority.Skill;
    }
}
