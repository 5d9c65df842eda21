/*
 * Skill states for one hero, each tagged with a Kind string and built on DlrState, which supplies
 * the row of tuning values, timers and helpers they read. The shared split is that the authority
 * steers movement, reads input and picks the next state, while the server deals damage, knockback
 * and buffs, and effects play wherever the code runs. The dash states move the body through root
 * motion and hit each enemy at most once per use. The throw states launch or plant at a set
 * fraction of a wind-up, and the lob previews its arc until the primary throws (handing off to
 * LobThrow) or the secondary backs out. BatCombo keeps its place in the combo, the last swing end
 * time and the refill through the shared rt object, so consecutive swings chain only while they
 * stay within row.Interval.
 */
using System.Collections.Generic;
using DeadlockOfRain.Sheets;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    [Kind("dash_charge")]
    public sealed class DashCharge : DlrState
    {
        /// <summary>
        /// Flat charge direction, steered by move input on the authority and re-run through
        /// MotionDir on every peer each tick.
        /// </summary>
        private Vector3 dir;
        /// <summary>
        /// Position at the previous tick, compared against the current one to measure movement for
        /// the stuck check.
        /// </summary>
        private Vector3 lastPos;
        /// <summary>
        /// Seconds of consecutive near-zero movement; reset to zero on any tick that moves enough.
        /// </summary>
        private float stuckTime;
        private GameObject fx;
        /// <summary>
        /// Health components already struck this charge; HashSet.Add returning false skips repeats,
        /// so a target caught on several ticks is hit once.
        /// </summary>
        private readonly HashSet<RoR2.HealthComponent> hit = new HashSet<RoR2.HealthComponent>();

        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            // Aim is flattened onto the ground plane; an aim straight up or down normalizes to
            // zero, which is why the effect rotation below is guarded by a length check.
            dir = ThrowDir;
            dir.y = 0f;
            dir.Normalize();
            if (characterDirection) characterDirection.forward = dir;
            if (anim) anim.Override("utility_loop", row.Duration, true);
            lastPos = transform.position;
            Vfx.Play(row.Vfx, "cast", characterBody.footPosition);
            fx = Vfx.Play(row.Vfx, "loop", characterBody.footPosition, 1f, transform);
            if (fx && dir.sqrMagnitude > 0.01f) fx.transform.rotation = Quaternion.LookRotation(dir);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && characterMotor)
            {
                // Move input turns the charge at up to 2.4 radians per second; with a 0.02 s step
                // that is about 0.048 radians per tick, and input below 0.1 squared length leaves
                // the heading alone.
                var pull = inputBank ? inputBank.moveVector : Vector3.zero;
                if (pull.sqrMagnitude > 0.1f)
                    dir = Vector3.RotateTowards(dir, new Vector3(pull.x, 0f, pull.z).normalized,
                        2.4f * Time.fixedDeltaTime, 0f);
                // Clearing the walk direction leaves the root motion below as the only push, so
                // the charge runs at row.Speed and not at walk speed plus row.Speed.
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.rootMotion += dir * row.Speed * Time.fixedDeltaTime;
                if (characterDirection) characterDirection.forward = dir;
            }

            dir = MotionDir(dir);
            if (fx && dir.sqrMagnitude > 0.01f) fx.transform.rotation = Quaternion.LookRotation(dir);

            // The search sphere sits 1.2 units ahead along the charge, so targets are met at the
            // front of the body.
            if (Server)
                foreach (var target in Fx.Enemies(characterBody, transform.position + dir * 1.2f, row.Radius))
                    if (hit.Add(target.healthComponent))
                    {
                        Fx.Hit(characterBody, target, Coef, row.ProcCoefficient, target.transform.position);
                        Fx.Stun(target.healthComponent, row.StunDuration);
                        Fx.KnockAside(characterBody, target.healthComponent, dir, row.Knockback);
                        Relay.Impact(row.Effect, target.transform.position, 1f);
                        Relay.Sound(row.Id, "hit", target.transform.position);
                    }

            // Per-tick travel feeds the stuck check; lastPos is refreshed every tick so the
            // measure is always one tick long.
            float moved = Vector3.Distance(transform.position, lastPos);
            lastPos = transform.position;
            // A charge that stops moving against a blocker ends early.
            if (fixedAge > 0.25f && moved < row.Speed * Time.fixedDeltaTime * 0.15f)
                stuckTime += Time.fixedDeltaTime;
            else stuckTime = 0f;
            // Returning here keeps the duration check below from asking for the main state a
            // second time in the same tick.
            if (stuckTime > 0.08f && isAuthority) { outer.SetNextStateToMain(); return; }

            if (fixedAge >= row.Duration && isAuthority) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Only an early end (stuck, or interrupted more than 0.05 s before the duration) plays
            // the end sound and impact; a charge that runs its full length ends silently.
            if (row != null && fixedAge < row.Duration - 0.05f)
            {
                Sound("end");
                Fx.Impact(row.Effect, transform.position + dir, 1f);
            }
            // The loop effect is parented to the body in OnEnter and gets 0.6 s to fade.
            Vfx.Stop(fx, 0.6f);
            if (anim) anim.StopOverride();
            base.OnExit();
        }

        /// <summary>
        /// Only a death-priority interrupt can cut the charge short.
        /// </summary>
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
            => EntityStates.InterruptPriority.Death;
    }

    [Kind("projectile_orb")]
    public sealed class ThrowOrb : DlrState
    {
        private bool thrown;

        public override void OnEnter()
        {
            base.OnEnter();
            // The wind-up shrinks with attack speed: at 1.4 it is 0.25 s, with the orb leaving at
            // 0.125 s.
            dur = 0.35f / attackSpeedStat;
            if (anim) anim.Gesture("secondary");
            Sound("cast");
            characterBody.SetAimTimer(2f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The thrown flag keeps the launch to one per state even though the age test stays
            // true for the rest of the wind-up.
            if (!thrown && fixedAge >= dur * 0.5f)
            {
                thrown = true;
                // Launch runs on every peer and is told whether this one is the server.
                DlrProjectile.Launch(characterBody, row, MuzzlePos(), ThrowDir, Server);
            }
            if (fixedAge >= dur && isAuthority) outer.SetNextStateToMain();
        }
    }

    [Kind("delayed_blast")]
    public sealed class DelayedBlast : DlrState
    {
        // Picked in the pose at the moment of firing. The network carries the result.
        private Vector3 point;
        private GameObject stuckTo;

        public override void OnEnter()
        {
            base.OnEnter();
            if (anim) anim.Gesture("utility");
            Sound("cast");
            characterBody.SetAimTimer(2f);
            if (isAuthority)
            {
                var ray = GetAimRay();
                // With nothing in the way, the blast sits at full row.Range along the aim.
                point = ray.origin + ray.direction * row.Range;
                // Shoot it into the nearest thing it is meant to sit on, skipping allies.
                var cracks = Physics.SphereCastAll(ray, 0.5f, row.Range,
                    RoR2.LayerIndex.world.mask | RoR2.LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore);
                // SphereCastAll returns hits in no set order, so they are sorted nearest first
                // before the first acceptable one is taken.
                System.Array.Sort(cracks, (a, b) => a.distance.CompareTo(b.distance));
                foreach (var crack in cracks)
                {
                    // A hurtbox is skipped unless its body sits on another team; world geometry
                    // without a hurtbox is always accepted.
                    var box = crack.collider.GetComponent<RoR2.HurtBox>();
                    if (box && !(box.healthComponent && box.healthComponent.body
                        && box.healthComponent.body.teamComponent.teamIndex != teamComponent.teamIndex)) continue;
                    // A hit with zero distance began inside the collider, where Unity reports no
                    // usable point, so the collider's closest point to the ray origin stands in.
                    point = crack.distance > 0f ? crack.point : crack.collider.ClosestPoint(ray.origin);
                    if (box) stuckTo = box.healthComponent.body.gameObject;
                    break;
                }
            }
            // This runs on every peer; a body target anchors the plant to its core transform when
            // it has one, else to its own transform.
            Transform stickTo = null;
            var kin = stuckTo ? stuckTo.GetComponent<RoR2.CharacterBody>() : null;
            if (kin) stickTo = kin.coreTransform ? kin.coreTransform : kin.transform;
            DlrDelayed.Plant(characterBody, row, point, stickTo, Server);
        }

        /// <summary>
        /// Write order must match OnDeserialize: point first, then stuckTo.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(point);
            writer.Write(stuckTo);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            point = reader.ReadVector3();
            stuckTo = reader.ReadGameObject();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The state holds for a fixed 0.25 s regardless of attack speed.
            if (fixedAge >= 0.25f && isAuthority) outer.SetNextStateToMain();
        }
    }

    [Kind("lob")]
    public sealed class ThrowLob : DlrState
    {
        /// <summary>
        /// Aim preview, created only on the authority; on other peers it stays null and Update does
        /// nothing.
        /// </summary>
        GameObject marker;
        /// <summary>
        /// Reused buffer that DlrLob.Predict fills with the arc points each frame.
        /// </summary>
        readonly List<Vector3> path = new List<Vector3>();

        public override void OnEnter()
        {
            base.OnEnter();
            characterBody.SetAimTimer(2f);
            if (isAuthority) marker = Vfx.Play(row.Vfx, "aim", transform.position, row.Radius);
        }

        public override void Update()
        {
            base.Update();
            if (!marker) return;
            // Runs per rendered frame rather than per physics tick, so the arc tracks the aim
            // smoothly.
            var land = DlrLob.Predict(characterBody, row, MuzzlePos(), GetAimRay().direction, path);
            Vfx.SetArc(marker, path, land);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            characterBody.SetAimTimer(2f);
            // The primary throws; the secondary backs out and hands the stock back.
            // The bench fires on its own timer.
            bool bench = LorviroTest.Active || DpsBench.Active;
            if ((inputBank && inputBank.skill1.justPressed) || (bench && fixedAge >= 0.8f))
            {
                // The aiming state's row is handed to LobThrow through RowOverride.
                outer.SetNextState(new LobThrow
                {
                    RowOverride = row,
                });
            }
            else if (!bench && inputBank && inputBank.skill2.justPressed && fixedAge > 0.1f)
            {
                RefundStock();
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            Vfx.Stop(marker, 0.1f);
            base.OnExit();
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
            => EntityStates.InterruptPriority.PrioritySkill;
    }

    public sealed class LobThrow : DlrState
    {
        private bool thrown;

        public override void OnEnter()
        {
            base.OnEnter();
            // Wind-up is row.Duration over attack speed, and the lob leaves at 30% of it.
            dur = row.Duration / attackSpeedStat;
            if (anim) anim.Gesture("secondary");
            Sound("cast");
            characterBody.SetAimTimer(2f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!thrown && fixedAge >= dur * 0.3f)
            {
                thrown = true;
                DlrLob.Launch(characterBody, row, MuzzlePos(), ThrowDir, Server);
            }
            if (fixedAge >= dur && isAuthority) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Interrupted before the wind-up finished: the cast stands.
            if (!thrown && row != null)
            {
                thrown = true;
                DlrLob.Launch(characterBody, row, MuzzlePos(), ThrowDir, Server);
            }
            base.OnExit();
        }
    }

    [Kind("dash_trail")]
    public sealed class DashTrail : DlrState
    {
        /// <summary>
        /// Handle from Fx.Loop, needed to stop the looping sound in OnExit.
        /// </summary>
        private int loop;
        /// <summary>
        /// Last good flat heading; kept when the facing is too close to vertical to flatten.
        /// </summary>
        private Vector3 heading = Vector3.forward;
        private GameObject flames;
        /// <summary>
        /// Starting 100 units above the feet makes the first tick drop a patch for any radius up to
        /// 100.
        /// </summary>
        private Vector3 lastPatch;
        /// <summary>
        /// Buff that each fire patch applies, taken from the hero's primary skill row.
        /// </summary>
        private string pocketBuff = "none";
        private readonly HashSet<RoR2.HealthComponent> shoved = new HashSet<RoR2.HealthComponent>();

        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            loop = Fx.Loop(row.Id, transform.position);
            flames = Vfx.Play(row.Vfx, "loop", characterBody.footPosition, 1f, transform);
            lastPatch = characterBody.footPosition + Vector3.up * 100f;
            if (anim) anim.Override("utility_loop", row.Duration, true);
            // Timed buff for the dash duration, removed again in OnExit in case the dash ends
            // early.
            if (Server) Buffs.AddTimed(characterBody, row.Buff, row.Duration, 0);
            pocketBuff = Sheet.SkillOf(row.Hero, "primary").Buff;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && characterMotor && inputBank)
            {
                var pull = inputBank.moveVector;
                // With no move input the dash follows the flattened aim instead.
                if (pull.sqrMagnitude < 0.01f)
                {
                    pull = GetAimRay().direction;
                    pull.y = 0f;
                }
                pull.Normalize();
                characterMotor.moveDirection = pull;
                // Extra root motion on top of normal walking brings total speed to moveSpeedStat
                // times MoveSpeedMult; at speed 7 and mult 1.5 that adds 3.5 for 10.5 in all.
                characterMotor.rootMotion += pull * moveSpeedStat * (row.MoveSpeedMult - 1f)
                                             * Time.fixedDeltaTime;
                if (characterDirection) characterDirection.forward = pull;
            }

            // A new fire patch each time the feet have moved a patch radius.
            if (Vector3.Distance(characterBody.footPosition, lastPatch) >= row.Radius)
            {
                lastPatch = characterBody.footPosition;
                // The patch effect plays on every peer, while the damaging fire pocket is planted
                // only on the server.
                Vfx.Play(row.Vfx, "hit", lastPatch, row.Radius, null, null, 0f, row.ChainCount);
                if (Server) DlrFirePocket.Plant(characterBody, row, pocketBuff, lastPatch);
            }

            var facing = characterDirection ? characterDirection.forward : transform.forward;
            facing.y = 0f;
            heading = facing.sqrMagnitude > 0.01f ? facing.normalized : heading;
            heading = MotionDir(heading);

            // With zero knockback the dash hits nothing; otherwise a sphere of body radius plus
            // 1.5, set 1.2 ahead, hits each enemy once per dash.
            if (Server && row.Knockback > 0f)
            {
                var shove = heading;
                foreach (var target in Fx.Enemies(characterBody, transform.position + shove * 1.2f,
                    characterBody.radius + 1.5f))
                    if (shoved.Add(target.healthComponent))
                    {
                        Fx.Hit(characterBody, target, Coef, row.ProcCoefficient, target.transform.position);
                        Fx.KnockAside(characterBody, target.healthComponent, shove, row.Knockback);
                        Relay.Sound(row.Id, "hit", target.transform.position);
                    }
            }

            if (isAuthority && fixedAge >= row.Duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Clears the buff even when the dash is cut short before its timer runs out.
            if (Server) Buffs.Clear(characterBody, row.Buff);

            Vfx.Stop(flames, 0.6f);
            DeadlockAudio.Stop(loop);
            Sound("end");
            if (anim) anim.StopOverride();
            base.OnExit();
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
            => EntityStates.InterruptPriority.PrioritySkill;
    }

    /// <summary>
    /// The bat. A melee combo whose last swing is heavy; a connecting swing refills the
    /// primary. Airborne, the swing dashes to the nearest hanging target and keeps it hanging.
    /// </summary>
    [Kind("bat_combo")]
    public sealed class BatCombo : DlrState
    {
        // Swings started by the authority.
        public static int Swings;

        /// <summary>
        /// Position within the combo, from 0 up to row.Burst minus one; synced to other peers.
        /// </summary>
        private int swing;
        private bool air;
        private bool heavy;
        private bool struck;
        private float swingTime;
        /// <summary>
        /// Age in seconds at which Strike runs, at 40% of the swing unless an air dash pushes it
        /// later.
        /// </summary>
        private float hitAt;
        /// <summary>
        /// Time.time at which the hit stop ends; compared in HitStop every tick.
        /// </summary>
        private float stopUntil;
        /// <summary>
        /// Distance the air dash may still cover, capped by row.Reach and shrunk to the live gap
        /// each tick.
        /// </summary>
        private float snapLeft;
        private float snapSpeed;
        private float snapTime;
        /// <summary>
        /// Guards SwingClip so the gesture starts once, either at entry or when the dash finishes.
        /// </summary>
        private bool swungClip;
        private GameObject snapFx;
        private Vector3 dir;
        /// <summary>
        /// Mirrors the animator freeze so Freeze is only called when the state actually changes.
        /// </summary>
        private bool frozen;

        // The swing clip plays once: at entry, or once the dash toward an airborne target is done.
        // Timed to what is left of the swing.
        private void SwingClip()
        {
            if (swungClip) return;
            swungClip = true;
            // Playback rate is row.Duration over the time left; with Duration 0.5 and 0.3 s left
            // after a dash the clip plays at about 1.67 times speed, floored at 0.1 s of span.
            float span = Mathf.Max(0.1f, swingTime - fixedAge);
            if (anim)
            {
                // The dash's sustained overlay must not outlive it into the swing.
                if (snapTime > 0f) anim.StopOverride();
                anim.Gesture(air ? "melee_air"
                    : swing == 0 ? "melee"
                    : heavy ? "melee_heavy" : "melee_alt",
                    row.Duration / span);
            }
        }

        public override void OnEnter()
        {
            base.OnEnter();
            if (row == null) return;
            if (isAuthority && rt != null)
            {
                // Swings more than row.Interval after the previous one ended restart the combo at
                // the first swing.
                if (Time.time - rt.LastSwingEnd > row.Interval) rt.Combo = 0;
                swing = rt.Combo;
                air = BillyAir.InAir(characterBody);
                LockTarget = air ? BillyAir.Nearest(characterBody, row.LockRange) : null;
            }
            // With Burst 3 the swings run 0, 1, 2 and the third is heavy; the modulo wraps a Combo
            // of 3 back to 0.
            int length = (int)Mathf.Max(1f, row.Burst);
            swing %= length;
            heavy = swing == length - 1;
            // At Duration 0.6 and attack speed 1.5 the swing lasts 0.4 s and connects at 0.16 s.
            swingTime = row.Duration / attackSpeedStat;
            hitAt = swingTime * 0.4f;
            snapLeft = row.Reach;
            // Grounded: flat, so the facing and forward shove come from one place. Airborne: at
            // the target's core, so the dash actually travels toward it.
            dir = AimDir();
            Face();
            if (isAuthority) Swings++;

            // Toward a hanging target the swing is preceded by a dash at dodge speed.
            var locked = Locked;
            var hero = Sheet.Hero(Survivors.HeroOf(characterBody));
            // Dash speed is the hero's dodge distance over dodge time, or, lacking one, the reach
            // covered by the hit moment.
            snapSpeed = hero != null && hero.DodgeTime > 0f
                ? hero.DodgeDistance / hero.DodgeTime
                : row.Reach / Mathf.Max(0.05f, hitAt);
            if (air && locked)
            {
                // Gap is the core distance minus both radii and a 0.6 margin, capped at Reach; 8
                // apart with radii 1 and 1.5 gives 4.9, and at speed 20 a dash of about 0.245 s.
                float gap = Mathf.Min(row.Reach, Mathf.Max(0f,
                    Vector3.Distance(locked.corePosition, characterBody.corePosition)
                    - characterBody.radius - locked.radius - 0.6f));
                snapTime = gap / Mathf.Max(1f, snapSpeed);
                // Dashes shorter than 0.05 s are dropped and the swing plays at once.
                if (snapTime > 0.05f)
                {
                    // The animation outlasts the dash so the connecting frame lands on contact.
                    hitAt = Mathf.Max(hitAt, snapTime + swingTime * 0.15f);
                    swingTime = Mathf.Max(swingTime, hitAt);
                    if (anim) anim.Override("dash_air", snapTime + 0.05f, false);
                    // The snap borrows the dodge's own sound and effect.
                    var dodge = Sheet.SkillOf(hero != null ? hero.Id : row.Hero, "primary");
                    if (dodge != null) Fx.Sound(dodge.Id + "/dodge", "cast", characterBody.corePosition);
                    snapFx = Vfx.Play("billy_dodge", "cast", characterBody.corePosition, 1f, transform);
                    if (snapFx) snapFx.transform.rotation = Quaternion.LookRotation(dir);
                }
                else snapTime = 0f;
            }
            // Without a dash the clip starts now; otherwise FixedUpdate starts it once snapTime
            // has passed.
            if (snapTime <= 0f) SwingClip();

            Sound("cast");
            if (heavy) Sound("end");
            Vfx.Play(row.Vfx, "cast", characterBody.corePosition, row.Radius,
                null, characterBody.corePosition + dir,
                heavy ? 40f : swing == 0 ? -15f : 15f);
            characterBody.SetAimTimer(1f);
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Write order must match OnDeserialize; other peers take swing and air from here since
            // only the authority sets them in OnEnter.
            writer.Write(swing);
            writer.Write(air);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            swing = reader.ReadInt32();
            air = reader.ReadBoolean();
        }

        private RoR2.CharacterBody Locked
        {
            get
            {
                // Yields null unless the locked hurtbox still has a living health component.
                if (!LockTarget || !LockTarget.healthComponent || !LockTarget.healthComponent.alive) return null;
                return LockTarget.healthComponent.body;
            }
        }

        // The hard stop behind a connecting swing: the animator freezes until it runs out.
        private void HitStop()
        {
            bool freeze = Time.time < stopUntil;
            if (!anim || freeze == frozen) return;
            frozen = freeze;
            anim.Freeze(freeze);
        }

        /// <summary>
        /// The shove and the facing share one source: the locked airborne target while
        /// one exists, otherwise the aim.
        /// </summary>
        private Vector3 AimDir()
        {
            // Airborne with a target the direction points in 3D at its core; grounded aim is
            // flattened, airborne aim without a target keeps its pitch, and a near-zero result
            // falls back to transform.forward.
            var locked = Locked;
            if (air && locked)
                return (locked.corePosition - characterBody.corePosition).normalized;
            var ground = ThrowDir;
            if (!air) { ground.y = 0f; ground.Normalize(); }
            return ground.sqrMagnitude > 0.01f ? ground : transform.forward;
        }

        private void Face()
        {
            // Only the horizontal part turns the body, so an upward dash does not tilt it.
            var flat = dir;
            flat.y = 0f;
            if (flat.sqrMagnitude > 0.01f && characterDirection)
                characterDirection.forward = flat.normalized;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (row == null) { if (isAuthority) outer.SetNextStateToMain(); return; }

            // Tracking while the dash runs: the charge chases a target that flew and cuts the
            // lead pace as the gap closes.
            var locked = Locked;
            // Until the strike, each tick re-aims at the target, zeroes velocity so momentum and
            // gravity do not drag the body off course, and moves at most snapSpeed times the step;
            // at 20 and 0.02 s that is 0.4 per tick.
            if (air && locked && !struck)
            {
                dir = (locked.corePosition - characterBody.corePosition).normalized;
                Face();
                if (isAuthority && characterMotor)
                {
                    characterMotor.velocity = Vector3.zero;
                    characterMotor.moveDirection = Vector3.zero;
                    float seat = Vector3.Distance(locked.corePosition, characterBody.corePosition)
                                 - characterBody.radius - locked.radius - 0.6f;
                    // Shrinking to the live gap stops the dash at contact even when the target
                    // closes in by itself.
                    snapLeft = Mathf.Min(snapLeft, Mathf.Max(0f, seat));
                    if (snapLeft > 0.01f)
                    {
                        float step = Mathf.Min(snapLeft, snapSpeed * Time.fixedDeltaTime);
                        characterMotor.rootMotion += dir * step;
                        snapLeft -= step;
                    }
                }
                if (snapFx) snapFx.transform.rotation = Quaternion.LookRotation(dir);
            }
            // The dash effect is stopped once the dash time is up, just before the swing clip
            // replaces it.
            if (snapTime > 0f && !swungClip && fixedAge >= snapTime)
            {
                Vfx.Stop(snapFx, 0.3f);
                snapFx = null;
            }
            if (!swungClip && fixedAge >= Mathf.Max(0f, snapTime)) SwingClip();
            // Strike runs once, when the age reaches hitAt.
            if (!struck && fixedAge >= hitAt) Strike();

            HitStop();
            if (fixedAge >= swingTime && isAuthority) outer.SetNextStateToMain();
        }

        private void Strike()
        {
            struck = true;
            // The combo advances whether or not anything is hit; the next entry wraps it with the
            // modulo.
            if (isAuthority && rt != null) rt.Combo = swing + 1;

            var center = characterBody.corePosition;
            // Compare on the cone's cosine directly rather than recomputing angles per hurtbox.
            float cos = Mathf.Cos(row.SpreadDeg * Mathf.Deg2Rad);
            var struckBoxes = new List<RoR2.HurtBox>();
            // The search is 3 units wider than the radius, then each body is tested exactly, edge
            // distance against row.Radius.
            foreach (var target in Fx.Enemies(characterBody, center, row.Radius + 3f))
            {
                var body = target.healthComponent.body;
                if (!body) continue;
                var to = body.corePosition - center;
                // Grounded swings measure the radius on the floor; airborne ones keep all three axes.
                if (!air) to.y = 0f;
                if (to.magnitude - body.radius > row.Radius) continue;
                // Bodies within one unit of the center skip the cone test, since their direction
                // is unreliable.
                if (to.sqrMagnitude > 1f && Vector3.Dot(to.normalized, dir) < cos) continue;
                struckBoxes.Add(target);
            }
            // The locked target always lands when it is within reach, in any direction.
            var locked = Locked;
            // The locked target is added regardless of the cone when within Radius plus both radii
            // plus 1.
            if (air && locked && !struckBoxes.Contains(LockTarget)
                && Vector3.Distance(locked.corePosition, center)
                <= row.Radius + locked.radius + characterBody.radius + 1f)
                struckBoxes.Add(LockTarget);
            // The grounded heavy effect plays even on a miss, since it comes before the empty
            // check.
            if (heavy && !air)
                Vfx.Play(row.Vfx, "end", characterBody.footPosition + dir * 2f);

            if (struckBoxes.Count == 0) return;
            // Heavy swings use SplashPct; air swings multiply by AirMult, so DamagePct 250 with
            // AirMult 1.2 gives 3.0.
            float coef = (heavy ? row.SplashPct : row.DamagePct) / 100f * (air ? row.AirMult : 1f);
            foreach (var target in struckBoxes)
            {
                var body = target.healthComponent.body;
                var impact = body ? body.corePosition : target.transform.position;
                Vfx.Play(row.Vfx, "hit", impact, heavy || air ? 1.5f : 1f, null, impact + dir);
                if (Server)
                {
                    Fx.Hit(characterBody, target, coef, row.ProcCoefficient, impact);
                    // A target already carrying DlrLift has its hang extended; otherwise a
                    // non-champion body off the ground is set floating.
                    var lift = body ? body.GetComponent<DlrLift>() : null;
                    if (air && lift) lift.Extend(row.HangTime, row.FloatTime);
                    else if (air && body && !body.isChampion
                             && (!body.characterMotor || !body.characterMotor.isGrounded))
                        DlrLift.Float(body, 0f, Time.fixedDeltaTime, row.HangTime);
                }
            }
            // Anything already hanging near a connecting target keeps hanging too.
            if (air && Server && row.NearHang > 0f)
            {
                // Bodies already extended, and the struck targets themselves, are skipped so each
                // nearby hanger is extended once.
                var lifted = new HashSet<RoR2.CharacterBody>();
                foreach (var box in struckBoxes)
                {
                    var at = box.healthComponent.body;
                    if (!at) continue;
                    foreach (var guest in Fx.Enemies(characterBody, at.corePosition, row.NearRadius))
                    {
                        var body = guest.healthComponent.body;
                        if (!body || lifted.Contains(body)
                            || struckBoxes.Exists(h => h.healthComponent.body == body)) continue;
                        lifted.Add(body);
                        var rider = body.GetComponent<DlrLift>();
                        if (rider) rider.Extend(row.NearHang, row.FloatTime);
                    }
                }
            }

            // One hit sound per strike, at the first struck target.
            Fx.Sound(row.Id, "hit", struckBoxes[0].transform.position);
            // Heavier connections hold longer.
            stopUntil = Time.time + (heavy ? 0.080f : 0.050f);

            if (isAuthority)
            {
                // An airborne hit also keeps the attacker hanging for the same times.
                if (air && rt != null) rt.HangFor(row.HangTime, row.FloatTime);

                // Connecting refills the primary skill's row by RefillPct, with a reload sound, on
                // the authority only.
                var primary = Survivors.RowFor(skillLocator ? skillLocator.primary : null);
                if (rt != null && row.RefillPct > 0f && primary != null)
                {
                    rt.Refill(primary, row.RefillPct);
                    Sound("reload");
                }
            }

            LorviroTest.Report(air ? "bat-air-hit" : "bat-hit", true, characterBody.baseNameToken);
        }

        public override void OnExit()
        {
            // A hitstop interrupted mid-swing must not leave the body frozen.
            if (anim && frozen) anim.Freeze(false);
            Vfx.Stop(snapFx, 0.3f);
            if (rt != null && row != null)
            {
                // LastSwingEnd feeds the combo timeout in the next OnEnter; GunBlockedUntil is set
                // MinDuration past the exit.
                rt.LastSwingEnd = Time.time;
                rt.GunBlockedUntil = Time.time + row.MinDuration;
            }
            base.OnExit();
        }

        /// <summary>
        /// Any interrupt of Skill priority or higher can cut the swing short.
        /// </summary>
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
            => EntityStates.InterruptPriority.Skill;
    }
}
