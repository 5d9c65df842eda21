/*
 * Runs a timed transformation ultimate in two phases. For the first row.MinDuration seconds the
 * body is hidden, held in the air by anti-gravity and briefly invulnerable while FrogOpening plays
 * at a point in front of it. FixedUpdate then calls StartHopping once, which swaps in a frog prop
 * and lets the authority bounce the body around with ballistic hops and queued leaps. Update and
 * FrogPose turn and animate the prop from the body's observed motion, while the server watches
 * foot height in ServerLandings and calls Slam on each landing that qualifies. OnExit undoes what
 * OnEnter and StartHopping changed, guarded by the flags they set.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    [Kind("ult_frog")]
    public sealed class FrogForm : UltState
    {
        /// <summary>
        /// hidden, locked, frozen and hopping record which changes are in force, so Hide and OnExit
        /// undo each of them only once; hadNoFall keeps the fall-damage flag the body had before
        /// entry.
        /// </summary>
        private bool hidden;
        private bool locked;
        private bool frozen;
        private bool hadNoFall;
        private bool hopping;
        private bool leapQueued;
        private bool slamAirborne;
        /// <summary>
        /// nextHop, nextLeap and hopUntil are fixedAge deadlines; hopCap is the speed that air
        /// steering aims for at the least.
        /// </summary>
        private float nextHop;
        private float nextLeap;
        private float hopUntil;
        private float hopCap;
        /// <summary>
        /// Server-side landing tracking: foot height at takeoff, highest foot height so far, when
        /// the current airborne spell began, and until when low bounces after an enemy landing are
        /// ignored.
        /// </summary>
        private float takeoffY;
        private float apexY;
        private float airborneSince;
        private float slamQuietUntil;
        /// <summary>
        /// Motor air control saved on the authority in OnEnter and restored in OnExit, because
        /// StartHopping sets it to zero.
        /// </summary>
        private float airControl;
        /// <summary>
        /// Horizontal hop velocity; only the authority sets it, so Update uses it for facing only
        /// there.
        /// </summary>
        private Vector3 hopVel;
        private Vector3 caseAt;
        private GameObject frog;
        private FrogOpening opening;
        private CharacterModel model;
        private Animation frogAnim;
        private string clipSit;
        private string clipHop;

        /// <summary>
        /// EnemyDrop is how far below the apex the feet must be before standing on an enemy counts
        /// as a landing; EnemyQuiet is the window after such a landing in which low bounces don't
        /// slam.
        /// </summary>
        private const float EnemyDrop = 0.3f;
        private const float EnemyQuiet = 0.6f;

        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            model = characterBody.modelLocator && characterBody.modelLocator.modelTransform
                ? characterBody.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            // Remember whether fall damage was already ignored, so OnExit only clears the flag
            // when this state added it.
            hadNoFall = (characterBody.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0;
            characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;

            if (Server)
            {
                // Invulnerability covers the frozen phase plus PushEnd (0.2 s); the row buff is
                // cleared first so it restarts at MinDuration + Duration + 0.5 s.
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, row.MinDuration + PushEnd);
                Buffs.Clear(characterBody, row.Buff);
                Buffs.AddTimed(characterBody, row.Buff, row.MinDuration + row.Duration + 0.5f, 0);
            }

            if (isAuthority) { LockSkills(true); locked = true; }

            bool own = Survivors.HeroOf(characterBody) == row.Hero;
            Vector3 fwd = ThrowDir;
            fwd.y = 0f;
            // When the throw direction is nearly vertical (horizontal length under 0.1), fall back
            // to the transform's forward so Normalize has a usable vector.
            if (fwd.sqrMagnitude < 0.01f) fwd = transform.forward;
            fwd.Normalize();
            Vector3 sideways = Vector3.Cross(Vector3.up, fwd);
            // The owning hero's case lands 6 units straight ahead, any other hero's 2.5 ahead and
            // 2.5 to the side: fwd = +Z gives sideways = up × fwd = +X and an offset of (2.5, 0,
            // 2.5). The point is raised 1.5 before PocketParts.Floor.
            caseAt = PocketParts.Floor(characterBody.footPosition + (own ? fwd * 6f : fwd * 2.5f + sideways * 2.5f) + Vector3.up * 1.5f);
            if (own && anim) anim.Override("ult_start", 0.5f, false);

            // The satchel skill's Extra picks the opening's variant, "none" when the hero has no
            // satchel row; the opening starts at the case mouth for the owning hero and 25 units
            // above the case otherwise.
            var satchel = System.Linq.Enumerable.FirstOrDefault(Sheet.SkillsOf(row.Hero), r => r.Kind == "satchel");
            opening = FrogOpening.Begin(
                row, satchel != null ? satchel.Extra : "none",
                own ? PocketParts.CaseMouth(characterBody) : caseAt + Vector3.up * 25f, caseAt, fwd,
                row.MinDuration, Size);

            Vfx.Play(row.Vfx, "cast", characterBody.corePosition, Size);
            Hide(true);

            if (characterMotor)
            {
                var gravity = characterMotor.gravityParameters;
                // The anti-gravity granter holds the body up while frozen; StartHopping or OnExit
                // removes it, whichever runs first, as tracked by frozen.
                gravity.channeledAntiGravityGranterCount++;
                characterMotor.gravityParameters = gravity;
                frozen = true;
                if (isAuthority)
                {
                    characterMotor.velocity = Vector3.zero;
                    airControl = characterMotor.airControl;
                }
            }
        }

        private void Hide(bool on)
        {
            // invisibilityCount is a shared counter, so the hidden flag turns repeated calls into
            // no-ops and keeps this state's share at exactly one.
            if (!model || hidden == on) return;
            hidden = on;
            model.invisibilityCount += on ? 1 : -1;
        }

        /// <summary>
        /// True under either test harness; then hops aim at an enemy, air steering and the
        /// equipment stop are skipped, and leaps come on a timer.
        /// </summary>
        private bool Bot => LorviroTest.Active || DpsBench.Active;

        /// <summary>
        /// Fractions of the hop clip: push-off ends at 0.2 and the rise reaches 0.6. PushEnd is
        /// also used in seconds, for the invulnerability tail and the landing blend.
        /// </summary>
        private const float PushEnd = 0.20f;
        private const float ApexAt = 0.4f;
        private const float ReachEnd = 0.6f;
        private enum HopPart { Sit, Hop, Land }

        /// <summary>
        /// Animation-only state for FrogPose: current hop phase and its start time, previous foot
        /// height, smoothed vertical speed, peak takeoff speed and the clip fraction the landing
        /// starts from.
        /// </summary>
        private HopPart part;
        private float partStart;
        private float lastY;
        private float lastVy;
        private float takeOffVy;
        private float landFrom;

        /// <summary>
        /// Scale for effects and the prop: 1.35 times the capsule height, 2 when there is no
        /// capsule, floored at 1.6; a 2-unit capsule gives 2.7.
        /// </summary>
        private float Size
        {
            get
            {
                var body = characterBody.GetComponent<CapsuleCollider>();
                return Mathf.Max(1.6f, (body ? body.height : 2f) * 1.35f);
            }
        }

        /// <summary>
        /// Ends the frozen phase: drops the granter, spawns the prop (PocketParts.FrogStandIn when
        /// PropModels.Build returns null), starts the sit loop, and on the authority moves the body
        /// onto the case and fires the first hop.
        /// </summary>
        private void StartHopping()
        {
            hopping = true;
            if (frozen && characterMotor)
            {
                var gravity = characterMotor.gravityParameters;
                gravity.channeledAntiGravityGranterCount--;
                characterMotor.gravityParameters = gravity;
                frozen = false;
            }

            PropModels.Built built = PropModels.Build(row.Extra);
            frog = built != null ? built.Root : PocketParts.FrogStandIn();
            frog.transform.localScale = Vector3.one * PocketParts.FrogScale(Size);
            frogAnim = built != null ? built.Anim : null;
            if (built != null) frog.AddComponent<FrogRootPin>();

            string[] clips = Sheet.Effect(row.Extra)?.Clips ?? new string[0];
            clipSit = clips.Length != 0 && clips[0] != "none" ? clips[0] : null;
            clipHop = clips.Length > 1 ? clips[1] : null;
            // The sit clip plays only when clip 0 exists, isn't "none" and the prop's Animation
            // has it.
            if (frogAnim && clipSit != null && frogAnim[clipSit])
            {
                frogAnim[clipSit].wrapMode = WrapMode.Loop;
                frogAnim.Play(clipSit);
            }
            frog.transform.position = characterBody.footPosition;

            if (isAuthority && characterMotor)
            {
                Vector3 start = caseAt + Vector3.up * 0.6f;
                TeleportHelper.TeleportBody(characterBody, start, false);
                // With air control at zero, only hopVel moves the body sideways; OnWall is hooked
                // here and unhooked in OnExit under the same hopping check.
                characterMotor.airControl = 0f;
                characterMotor.onMovementHit += OnWall;
                Hop(true);
            }
            // Seed lastY so FrogPose's first speed estimate starts from the real foot height.
            lastY = characterBody.footPosition.y;

            Vfx.Play(row.Vfx, "cast", caseAt + Vector3.up * Size * 0.5f, Size);
        }

        public override void Update()
        {
            base.Update();
            if (!frog) return;

            frog.transform.position = characterBody.footPosition;
            // Non-authority peers have no hopVel, so the prop faces along the body's character
            // direction there.
            Vector3 look = isAuthority
                ? hopVel
                : characterBody.characterDirection ? characterBody.characterDirection.forward : transform.forward;
            look.y = 0f;
            if (look.sqrMagnitude > 0.01f)
                frog.transform.rotation = Quaternion.Slerp(frog.transform.rotation,
                    Quaternion.LookRotation(look.normalized), Mathf.Min(1f, Time.deltaTime * 12f));

            if (frogAnim) FrogPose();
        }

        /// <summary>
        /// Poses the prop from the body's observed motion rather than from Hop, so it also works on
        /// peers that never run Hop.
        /// </summary>
        private void FrogPose()
        {
            AnimationState hop = clipHop != null ? frogAnim[clipHop] : null;
            if (hop == null) return;

            float length = hop.length;
            float now = Time.time;
            float dt = Mathf.Max(0.0001f, Time.deltaTime);
            float y = characterBody.footPosition.y;
            // Vertical speed is this frame's height change averaged 50/50 with the previous
            // estimate to damp jitter.
            float vy = Mathf.Lerp(lastVy, (y - lastY) / dt, 0.5f);
            lastVy = vy;
            lastY = y;
            bool grounded = PocketParts.Grounded(characterBody);

            // Sit → Hop when airborne and rising faster than 0.5; Hop → Land when grounded again
            // after at least 0.15 s; Land → Sit after 0.22 s.
            if (part == HopPart.Sit && !grounded && vy > 0.5f)
            {
                part = HopPart.Hop;
                partStart = now;
                // Takeoff speed is floored at 1 so the rise calculation below never divides by
                // zero.
                takeOffVy = Mathf.Max(vy, 1f);
            }
            if (part == HopPart.Hop)
            {
                takeOffVy = Mathf.Max(takeOffVy, vy);
                if (grounded && now - partStart > 0.15f)
                {
                    part = HopPart.Land;
                    partStart = now;
                    // landFrom keeps the clip fraction reached in the air, so the landing blend
                    // doesn't jump backwards.
                    landFrom = hop.time / length;
                }
            }
            if (part == HopPart.Land && now - partStart > 0.22f) part = HopPart.Sit;

            if (part == HopPart.Sit)
            {
                if (clipSit != null && frogAnim[clipSit] && !frogAnim.IsPlaying(clipSit))
                {
                    frogAnim[clipSit].wrapMode = WrapMode.Loop;
                    frogAnim.CrossFade(clipSit, 0.12f);
                }
                return;
            }

            if (!frogAnim.IsPlaying(clipHop))
            {
                hop.wrapMode = WrapMode.ClampForever;
                frogAnim.CrossFade(clipHop, 0.05f);
            }
            // Speed 0 stops playback; hop.time is set directly below.
            hop.speed = 0f;

            float t;
            if (part == HopPart.Hop)
            {
                // rise is 0 at takeoff speed, 0.5 at the apex and 1 when falling as fast as it
                // rose: takeOffVy 10 and vy 0 give rise 0.5 and t = 0.2 + 0.5 × 0.4 = 0.4. The
                // first 0.12 s instead sweeps t from 0 to PushEnd.
                float rise = Mathf.Clamp01((takeOffVy - vy) / (2f * takeOffVy));
                float push = Mathf.Clamp01((now - partStart) / 0.12f);
                t = push < 1f ? Mathf.Lerp(0f, PushEnd, push) : Mathf.Lerp(PushEnd, ReachEnd, rise);
            }
            else
            {
                // The landing plays from the later of landFrom and 0.6 to the clip end over 0.2 s.
                t = Mathf.Lerp(Mathf.Max(landFrom, ReachEnd), 1f, Mathf.Clamp01((now - partStart) / PushEnd));
            }
            hop.time = t * length;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Frozen phase: the authority pins the body every tick until MinDuration, then
            // StartHopping runs, and because it sets hopping it runs once.
            if (!hopping)
            {
                if (isAuthority && characterMotor)
                {
                    characterMotor.velocity = Vector3.zero;
                    characterMotor.moveDirection = Vector3.zero;
                }
                if (fixedAge >= row.MinDuration) StartHopping();
                return;
            }

            if (isAuthority && characterMotor)
            {
                characterBody.isSprinting = false;

                characterMotor.moveDirection = Vector3.zero;

                // && binds tighter than ||: a jump press queues a leap, and so do bots once
                // nextLeap has passed, in the first two fixed steps after each 3-second mark of
                // fixedAge.
                if (inputBank && inputBank.jump.justPressed || Bot && fixedAge >= nextLeap && Mathf.Repeat(fixedAge, 3f) < Time.fixedDeltaTime * 2f)
                {
                    leapQueued = true;
                }

                // Falling onto an enemy counts as ground, so hops chain off enemies; horizontal
                // speed is halved on each grounded tick while waiting for nextHop.
                if (characterMotor.isGrounded || (characterMotor.velocity.y <= 0f && PocketParts.OnEnemy(characterBody)))
                {
                    var v = characterMotor.velocity;
                    characterMotor.velocity = new Vector3(v.x * 0.5f, v.y, v.z * 0.5f);
                    if (fixedAge >= nextHop) Hop(first: false);
                }
                else if (fixedAge < hopUntil)
                {
                    Vector3 move = inputBank ? inputBank.moveVector : Vector3.zero;
                    move.y = 0f;
                    // Steering turns hopVel toward the input at TurnRate per second, toward a
                    // speed of at least hopCap, so turning never slows a hop below that.
                    if (!Bot && move.sqrMagnitude > 0.04f)
                        hopVel = Vector3.MoveTowards(hopVel, move.normalized * Mathf.Max(hopCap, hopVel.magnitude),
                            row.TurnRate * Time.fixedDeltaTime);
                    var v2 = characterMotor.velocity;
                    characterMotor.velocity = new Vector3(hopVel.x, v2.y, hopVel.z);
                }

                if (characterDirection && hopVel.sqrMagnitude > 0.01f)
                    characterDirection.forward = new Vector3(hopVel.x, 0f, hopVel.z).normalized;

                // Equipment ends the form early, but only after MinDuration + 0.5 and not under a
                // test harness.
                bool stop = !DpsBench.Active && !LorviroTest.Active && inputBank
                            && inputBank.activateEquipment.justPressed && fixedAge > row.MinDuration + 0.5f;
                if (fixedAge >= row.MinDuration + row.Duration || stop)
                {
                    outer.SetNextStateToMain();
                    return;
                }
            }

            // The server judges landings itself, whoever has authority over the body.
            if (Server) ServerLandings();
        }

        /// <summary>
        /// Launches one ballistic hop and sets the deadlines that FixedUpdate checks.
        /// </summary>
        private void Hop(bool first)
        {
            if (!characterMotor) return;

            Vector3 dir = inputBank ? inputBank.moveVector : Vector3.zero;
            dir.y = 0f;
            float limit = float.MaxValue;
            if (Bot)
            {
                // Bots head for the first hurt box Fx.Enemies yields, with distance capped at the
                // flat gap so they land on it rather than past it; a gap under 1 counts as no
                // direction.
                HurtBox target = System.Linq.Enumerable.FirstOrDefault(Fx.Enemies(characterBody, characterBody.corePosition, 40f, 1));
                Vector3 toTarget = target ? target.transform.position - characterBody.corePosition : Vector3.zero;
                toTarget.y = 0f;
                dir = toTarget.sqrMagnitude > 1f ? toTarget.normalized : Vector3.zero;
                limit = toTarget.magnitude;
            }

            bool moving = dir.sqrMagnitude > 0.04f || first;
            // Idle hops, and a player's first hop, follow the flattened aim direction.
            if (!moving || first && !Bot)
            {
                dir = GetAimRay().direction;
                dir.y = 0f;
            }
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : transform.forward;

            // A queued leap waits for nextLeap; using it restarts the FloatTime cooldown.
            bool leap = leapQueued && fixedAge >= nextLeap;
            if (leap)
            {
                leapQueued = false;
                nextLeap = fixedAge + row.FloatTime;
            }

            // Leaps use Reach and LaunchHeight, steered hops Range and Speed, idle hops 15% of
            // Range and 60% of Speed.
            float distance = Mathf.Min(limit, leap ? row.Reach : moving ? row.Range : row.Range * 0.15f);
            float height = leap ? row.LaunchHeight : moving ? row.Speed : row.Speed * 0.6f;
            float gravity = Mathf.Max(1f, -Physics.gravity.y);
            // Ballistic launch: up = √(2gh) and air time = 2·up/g, with g floored at 1. For g 20
            // and height 5, up ≈ 14.1 and air time ≈ 1.41, so a 10-unit hop moves at about 7.1
            // sideways.
            float up = Mathf.Sqrt(2f * gravity * height);
            float airTime = 2f * up / gravity;

            hopVel = dir * (distance / airTime);
            // The steering floor is the larger of this hop's speed and a normal hop's speed. A
            // normal hop's air time is floored at 0.3.
            hopCap = Mathf.Max(hopVel.magnitude, row.Range / Mathf.Max(0.3f, 2f * Mathf.Sqrt(2f * gravity * row.Speed) / gravity));
            // ForceUnground keeps the motor from snapping back to the ground before the new
            // velocity lifts it.
            characterMotor.Motor.ForceUnground(0.1f);
            characterMotor.velocity = hopVel + Vector3.up * up;
            nextHop = fixedAge + row.Interval;
            // Air steering lasts until 0.15 s past the predicted air time.
            hopUntil = fixedAge + airTime + 0.15f;

            if (leap) LorviroTest.Report("frog-leap", true, characterBody.baseNameToken);
        }

        private void OnWall(ref CharacterMotor.MovementHitInfo info)
        {
            // A steep surface (normal y under 0.5) zeroes hopVel, so the air tick stops pushing
            // the body into the wall.
            if (Mathf.Abs(info.hitNormal.y) < 0.5f) hopVel = Vector3.zero;
        }

        private void ServerLandings()
        {
            float y = characterBody.footPosition.y;
            bool grounded = PocketParts.Grounded(characterBody);
            // Standing on an enemy counts as a landing only mid-spell, at least EnemyDrop below
            // the apex and 0.15 s after leaving the ground, so taking off from an enemy doesn't
            // count as landing on it.
            bool onEnemy = !grounded && slamAirborne && y < apexY - EnemyDrop && fixedAge - airborneSince >= 0.15f
                           && PocketParts.OnEnemy(characterBody);
            if (onEnemy) grounded = true;

            if (!grounded)
            {
                if (!slamAirborne)
                {
                    slamAirborne = true;
                    airborneSince = fixedAge;
                    takeoffY = y;
                    apexY = y;
                }
                apexY = Mathf.Max(apexY, y);
                return;
            }

            if (!slamAirborne) return;
            slamAirborne = false;
            // Airborne spells shorter than 0.15 s don't slam.
            if (fixedAge - airborneSince < 0.15f) return;
            // In the quiet window after an enemy landing, ground landings that rose less than 0.6
            // are dropped; enemy landings always pass and restart the window.
            if (!onEnemy && fixedAge < slamQuietUntil && apexY - takeoffY < 0.6f) return;
            if (onEnemy) slamQuietUntil = fixedAge + EnemyQuiet;

            // A landing is high when the rise beats half of Speed + LaunchHeight: with Speed 3 and
            // LaunchHeight 9 the bar is 6, so a normal hop's rise of about 3 isn't high and a full
            // leap's of about 9 is.
            bool high = apexY - takeoffY > (row.Speed + row.LaunchHeight) * 0.5f;
            Slam(characterBody.footPosition, high);
        }

        private void Slam(Vector3 at, bool high)
        {
            float radius = row.Radius;
            // The trailing 1 or 0 passes the high flag with the effect; damage uses SplashPct for
            // high landings and DamagePct otherwise, both given in percent.
            Relay.Vfx(row.Vfx, "slam", at, radius, null, null, high ? 1f : 0f);
            Relay.Sound(row.Id, "hit", at);

            var damageType = new DamageTypeCombo
            {
                damageType = DamageType.Generic,
                damageTypeExtended = DamageTypeExtended.Generic,
                damageSource = DamageSource.DOT
            };
            Fx.Blast(characterBody, at + Vector3.up * 0.5f, radius,
                (high ? row.SplashPct : row.DamagePct) / 100f, row.ProcCoefficient, damageType);

            foreach (HurtBox hurt in Fx.Enemies(characterBody, at, radius, 64))
            {
                CharacterBody body = hurt.healthComponent.body;
                // Knockback points from the landing point to each body's core and skips champions.
                if (body && !body.isChampion)
                    Fx.KnockBack(characterBody, hurt.healthComponent, body.corePosition - at, row.Knockback);
            }

            foreach (HurtBox hurt in Fx.Enemies(characterBody, at, row.NearRadius, 64))
            {
                Vector3 pos = hurt.healthComponent.body ? hurt.healthComponent.body.footPosition : hurt.transform.position;
                // Of the hurt boxes from the NearRadius query, only those whose foot point lies
                // beyond Radius are stunned, so the ring outside the blast is stunned instead.
                if ((pos - at).magnitude > radius) Fx.Stun(hurt.healthComponent, row.StunDuration);
            }

            LorviroTest.Report("frog-landing", true, characterBody.baseNameToken);
        }

        public override void OnExit()
        {
            Vector3 at = characterBody.corePosition;
            Vfx.Play(row.Vfx, "end", at, Size);
            Sound("end");
            if (frog) Object.Destroy(frog);
            if (opening) opening.Finish();
            Hide(false);

            // Still frozen means hopping never started, so the granter from OnEnter is still
            // counted.
            if (frozen && characterMotor)
            {
                var gravity = characterMotor.gravityParameters;
                gravity.channeledAntiGravityGranterCount--;
                characterMotor.gravityParameters = gravity;
            }
            frozen = false;

            // Air control and the OnWall hook were changed only once hopping began on the
            // authority.
            if (isAuthority && characterMotor && hopping)
            {
                characterMotor.airControl = airControl;
                characterMotor.onMovementHit -= OnWall;
            }

            // Fall-damage immunity is removed only when this state added it and
            // Survivors.NoFallDamage returns false; SoftLanding is added only if the body has
            // none.
            if (!hadNoFall && !Survivors.NoFallDamage(characterBody))
            {
                characterBody.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
                if (characterBody.GetComponent<SoftLanding>() == null)
                    characterBody.gameObject.AddComponent<SoftLanding>();
            }

            if (locked) LockSkills(false);

            if (Server)
            {
                Buffs.Clear(characterBody, row.Buff);
                characterBody.ClearTimedBuffs(RoR2Content.Buffs.HiddenInvincibility);
            }
            base.OnExit();
        }
    }
}
