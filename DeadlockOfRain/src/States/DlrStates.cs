/*
 * Runs the entity states behind several skills, each configured by the `row` fields it reads. A
 * mist ultimate makes the body invisible, invincible and floating, flown by player input or by a
 * bot, while nearby targets are hit on a per-target interval and a blast ends the form. A burrow
 * sinks the model and then hides it, slows movement for each recent hit taken, and always hands
 * off to BurrowPop, which raises the model and hits in timed pulses. A cone wave telegraphs and
 * then launches, a spinning ultimate pulls and ticks damage and sends FromBurrow over the network,
 * and a hop throw refunds its stock when nothing is locked on. Each state undoes in OnExit the
 * counters, buffs and effects it set up in OnEnter.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    /// <summary>
    /// Counted changes made in OnEnter (invisibility, anti-gravity, skill lock) each have a flag,
    /// so Reform undoes only what was actually applied, and only once.
    /// </summary>
    [Kind("ult_mist")]
    public sealed class MistForm : UltState
    {
        /// <summary>
        /// Effect scale follows body size with a floor: radius 0.5 gives 1.3, raised to 1.4; radius
        /// 1 gives 2.6.
        /// </summary>
        float Size => Mathf.Max(1.4f, characterBody.radius * 2.6f);
        /// <summary>
        /// Per target, the fixedAge before which it is skipped. Entries are only overwritten, never
        /// removed, while the state runs.
        /// </summary>
        readonly Dictionary<HealthComponent, float> nextHit = new Dictionary<HealthComponent, float>();
        /// <summary>
        /// `ended` guards Reform against running twice. The other three flags record which OnEnter
        /// changes took effect.
        /// </summary>
        bool hidden, floating, ended, locked;
        int loop;
        /// <summary>
        /// Starts at 0, so the first FixedUpdate already triggers a lunge.
        /// </summary>
        float nextLunge;
        GameObject flock, hint;
        CharacterModel model;

        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            // The loop handle is kept so Reform can stop this sound.
            loop = Fx.Loop(row.Id, transform.position);
            model = characterBody.modelLocator && characterBody.modelLocator.modelTransform ? characterBody.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            // invisibilityCount is a counter, so this increment is paired with exactly one
            // decrement in Reform, guarded by `hidden`.
            if (model) { model.invisibilityCount++; hidden = true; }
            if (Server)
            {
                // Both buffs outlast row.Duration, by 0.3 s and 0.8 s, so they still cover the
                // exit; Reform clears the invincibility explicitly.
                characterBody.AddTimedBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility, row.Duration + 0.3f);
                characterBody.AddTimedBuff(RoR2.RoR2Content.Buffs.Cloak, row.Duration + 0.8f);
            }
            // No downward pull while intangible.
            if (characterMotor)
            {
                // Leaving the ground first lets the zero-gravity float start at once instead of
                // the body staying snapped to the floor.
                characterMotor.Motor.ForceUnground();
                var g = characterMotor.gravityParameters;
                g.channeledAntiGravityGranterCount++;
                characterMotor.gravityParameters = g;
                floating = true;
            }
            characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            Vfx.Play(row.Vfx, "cast", characterBody.corePosition, Size);
            // The loop effect follows the core transform, or the root if there is none. It is kept
            // so lunges and the final burst can reach its BatSwarm.
            flock = Vfx.Play(row.Vfx, "loop", characterBody.corePosition, Size, characterBody.coreTransform ? characterBody.coreTransform : transform);
            if (isAuthority)
            {
                // Only the authority locks skills and shows the flight hint; `locked` makes sure
                // the unlock in Reform happens only where the lock was taken.
                LockSkills(true);
                locked = true;
                hint = FlightHint.Show(characterBody, row.Duration);
            }
        }

        bool Bot => LorviroTest.Active || DpsBench.Active;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Flight is driven only on the authority; velocity is set directly and moveDirection
            // is zeroed so normal walking input adds nothing.
            if (isAuthority && characterMotor)
            {
                characterBody.isSprinting = false;
                characterMotor.moveDirection = Vector3.zero;
                Vector3 vel;
                if (Bot)
                {
                    // Soak the duration by drifting into whatever is nearby, so DPS numbers reflect
                    // the ability rather than how far the bot happens to have wandered.
                    var near = Fx.Enemies(characterBody, characterBody.corePosition, 40f, 1).FirstOrDefault();
                    // With no target, `toward` is zero. A squared length of 0.5 (about 0.71 m) is
                    // the cutoff below which the bot stops steering at the target and flies along
                    // its aim instead.
                    var toward = near ? near.transform.position - characterBody.corePosition : Vector3.zero;
                    vel = toward.sqrMagnitude > 0.5f
                        ? toward.normalized * row.Speed
                        : GetAimRay().direction * row.Speed;
                }
                else
                {
                    var flat = inputBank ? inputBank.moveVector : Vector3.zero;
                    bool sprint = inputBank && (inputBank.rawSprintInput.down || inputBank.skill3.down);
                    // Jump gives +1 and sprint or the utility key gives −1, so holding both
                    // cancels out. Example: moveVector (1,0,0) with jump held and Speed 10 gives
                    // velocity (10,10,0).
                    int along = (inputBank && inputBank.jump.down ? 1 : 0) - (sprint ? 1 : 0);
                    vel = new Vector3(flat.x * row.Speed, along * row.Speed, flat.z * row.Speed);
                }
                characterMotor.velocity = vel;
                var aim = GetAimRay().direction;
                aim.y = 0f;
                if (characterDirection)
                {
                    // Facing uses the flattened aim. When aim is near vertical (flat length under
                    // 0.3), the current forward is kept to avoid a jittery or zero facing.
                    characterDirection.moveVector = aim.sqrMagnitude > 0.09f ? aim.normalized : characterDirection.forward;
                }
                // An equipment press reforms early. The bot's cast key must never hit this
                // or the dummy would abort its own channel.
                bool popEarly = !DpsBench.Active && inputBank && inputBank.activateEquipment.justPressed
                                && fixedAge >= row.MinDuration;
                // Leaving through SetNextStateToMain runs OnExit, and so Reform; the return skips
                // this tick's damage once the exit is queued.
                if (fixedAge >= row.Duration || popEarly) { outer.SetNextStateToMain(); return; }
            }
            var origin = characterBody.corePosition;
            if (Server)
            {
                float now = fixedAge;
                // Hit reach is body radius plus row.Reach plus half the effect size. Damage is
                // dealt only on the server.
                foreach (var hurt in Fx.Enemies(characterBody, origin, characterBody.radius + row.Reach + Size * 0.5f))
                {
                    var hp = hurt.healthComponent;
                    float due;
                    if (nextHit.TryGetValue(hp, out due) && now < due) continue;
                    // Rate limit per target: with Interval 0.25, a target hit at fixedAge 1.0 is
                    // skipped until 1.25 while others are still hit.
                    nextHit[hp] = now + row.Interval;
                    var pt = hp.body ? hp.body.corePosition : hurt.transform.position;
                    Fx.Hit(characterBody, hurt, Coef, row.ProcCoefficient, pt, new DamageTypeCombo { damageSource = DamageSource.DOT }, default, null, false);
                    Relay.Vfx(row.Vfx, "hit", pt, Size, hp.gameObject);
                    Relay.Sound(row.Id, "hit", pt);
                }
            }
            // Lunges are cosmetic and not gated on server or authority. They run every 0.30 s,
            // sending the swarm at up to 3 targets within 6 plus Size.
            if (fixedAge >= nextLunge)
            {
                nextLunge = fixedAge + 0.30f;
                var swarm = flock ? flock.GetComponentInChildren<BatSwarm>() : null;
                if (swarm)
                    foreach (var hurt in Fx.Enemies(characterBody, origin, 6f + Size, 3)) swarm.Lunge(hurt.transform, 3, 0.35f);
            }
        }

        /// <summary>
        /// Ends the form exactly once, whether reached from OnExit or elsewhere. It stops sound and
        /// hint, bursts and stops the swarm, blasts at the current core position on the server,
        /// then releases invisibility, anti-gravity and the skill lock.
        /// </summary>
        void Reform()
        {
            if (ended) return;
            ended = true;
            DeadlockAudio.Stop(loop);
            if (hint) UnityEngine.Object.Destroy(hint);
            // Reform where the player is floating, so the dust lands under the character.
            var at = characterBody.corePosition;
            var swarm = flock ? flock.GetComponentInChildren<BatSwarm>() : null;
            if (swarm) swarm.Burst(row.Radius * 1.4f, 0.9f);
            Vfx.Stop(flock, 1f);
            flock = null;
            Vfx.Play(row.Vfx, "end", at, row.Radius);
            Sound("end");
            Sound("reload");
            if (Server)
            {
                // SplashPct is a percentage turned into a fraction, so 150 becomes 1.5.
                Fx.Blast(characterBody, at, row.Radius, row.SplashPct / 100f, row.ProcCoefficient, new DamageTypeCombo { damageSource = DamageSource.DOT });
                foreach (var hurt in Fx.Enemies(characterBody, at, row.Radius))
                    Fx.KnockBack(characterBody, hurt.healthComponent,
                        hurt.transform.position - at,
                        row.Knockback * (hurt.healthComponent.body && hurt.healthComponent.body.isChampion ? 0.25f : 1f));
                // Clears invincibility now instead of letting the extra 0.3 s on the timed buff
                // linger after reforming.
                characterBody.ClearTimedBuffs(RoR2.RoR2Content.Buffs.HiddenInvincibility);
            }
            if (hidden && model) model.invisibilityCount--;
            hidden = false;
            if (floating && characterMotor)
            {
                floating = false;
                var g = characterMotor.gravityParameters;
                g.channeledAntiGravityGranterCount--;
                characterMotor.gravityParameters = g;
            }
            // Unlocks only if this instance locked, so a non-authority peer never releases a lock
            // it did not take.
            if (locked) { LockSkills(false); locked = false; }
        }

        public override void OnExit()
        {
            Reform();
            // A SoftLanding is added only when the body lacks fall-damage immunity and has none
            // yet, so repeated casts never stack copies.
            if (!Survivors.NoFallDamage(characterBody)
                && GetComponent<SoftLanding>() == null)
                characterBody.gameObject.AddComponent<SoftLanding>();
            base.OnExit();
        }
    }

    /// <summary>
    /// Sinks the model visually, hides it once the sink finishes, slows movement as hits land, and
    /// always exits into BurrowPop with the same row. Only death can interrupt it.
    /// </summary>
    [Kind("burrow")]
    public sealed class Burrow : DlrState
    {
        GameObject mound;
        int loop;
        bool hidden;
        CharacterModel model;
        Transform modelBase;
        Vector3 baseLocal;
        float lastHealth;

        /// <summary>
        /// Sink depth is capsule height plus 0.5 m; with no capsule the default 2.5 gives 3.0.
        /// BurrowPop reuses it so the rise starts where the sink ended.
        /// </summary>
        public static float Depth(CharacterBody b)
        {
            var cap = b ? b.GetComponent<CapsuleCollider>() : null;
            return (cap ? cap.height : 2.5f) + 0.5f;
        }

        /// <summary>
        /// The sink ends at 0.10 + 0.45 = 0.55 s, the same moment FixedUpdate calls Hide.
        /// </summary>
        public const float SinkDelay = 0.10f, SinkTime = 0.45f;  // finishes as the hide begins

        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            Vfx.Play(row.Vfx, "cast", characterBody.footPosition, row.Radius);
            if (anim) anim.Gesture("utility");   // windup is the sink itself
            // The buff lasts 1 s past the duration; OnExit clears it on the server.
            if (Server) Buffs.AddTimed(characterBody, row.Buff, row.Duration + 1f);
            model = characterBody.modelLocator && characterBody.modelLocator.modelTransform ? characterBody.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            modelBase = characterBody.modelLocator ? characterBody.modelLocator.modelBaseTransform : null;
            // The model base's resting position is saved so every exit path can restore it.
            if (modelBase) baseLocal = modelBase.localPosition;
            // Seeds the health baseline used to detect hits in FixedUpdate.
            lastHealth = healthComponent ? healthComponent.health : 0f;
        }

        public override void Update()
        {
            base.Update();
            if (hidden || !modelBase) return;
            // Quadratic ease-in per frame: at age 0.325 the local `f` is 0.5, so the model is 0.25
            // of the depth down (0.75 m for depth 3).
            float f = Mathf.Clamp01((age - SinkDelay) / SinkTime);
            modelBase.localPosition = baseLocal + Vector3.down * Depth(characterBody) * (f * f);
        }

        void Hide()
        {
            if (hidden) return;
            hidden = true;
            if (model) model.invisibilityCount++;
            // Once invisible, the model base is put back at rest so nothing stays offset
            // underground.
            if (modelBase) modelBase.localPosition = baseLocal;   // under the ground now
            Vfx.Play(row.Vfx, "under", characterBody.footPosition, row.Radius);
            loop = Fx.Loop(row.Id, transform.position);
            // The mound effect is parented to the body root so it follows the burrowed movement.
            mound = Vfx.Play(row.Vfx, "loop", characterBody.footPosition, row.Radius, transform);
        }

        void Show()
        {
            // Restores the base even when never hidden, so a cancel during the sink doesn't leave
            // the model sunk.
            if (modelBase) modelBase.localPosition = baseLocal;   // don't pop out of the ground
            if (!hidden) return;
            hidden = false;
            if (model) model.invisibilityCount--;
            DeadlockAudio.Stop(loop); loop = 0;
            Vfx.Stop(mound, 0.8f);
            mound = null;
        }

        /// <summary>
        /// fixedAge stamps of recent health drops; each entry slows movement for 1.5 s.
        /// </summary>
        readonly List<float> hitsTaken = new List<float>();

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Not gated on authority, so every peer hides the model at the same time.
            if (!hidden && fixedAge >= SinkDelay + SinkTime) Hide();
            if (!isAuthority || !characterMotor) return;

            bool bot = LorviroTest.Active || DpsBench.Active;
            characterBody.isSprinting = false;
            var move = inputBank ? inputBank.moveVector : Vector3.zero;
            // Bots travel along their flattened aim; a straight-down aim flattens to zero and they
            // stand still.
            if (bot) { move = GetAimRay().direction; move.y = 0; move.Normalize(); }

            // A drop of more than 0.5 health between ticks counts as one hit, so tiny regen noise
            // is ignored.
            if (healthComponent && healthComponent.health < lastHealth - 0.5f) hitsTaken.Add(fixedAge);
            lastHealth = healthComponent ? healthComponent.health : 0f;
            hitsTaken.RemoveAll(t => fixedAge - t > 1.5f);
            float speed = Mathf.Max(1f, moveSpeedStat);
            // Each recent hit removes one unit of speed. Example: speed 7 with 2 hits gives 5/7 ≈
            // 0.71 of full movement; hits at or above speed stop movement. The floor of 1 keeps
            // the divisor non-zero.
            characterMotor.moveDirection = move * Mathf.Clamp01((speed - hitsTaken.Count) / speed);
            if (characterDirection && move.sqrMagnitude > 0.01f) characterDirection.forward = move;

            // Time spent airborne, reset when grounded. It forces a pop after 0.15 s in the air
            // once the windup (0.55 s) is over.
            airborne = characterMotor.isGrounded ? 0f : airborne + Time.fixedDeltaTime;
            bool canCancel = fixedAge >= row.MinDuration && inputBank
                             && (inputBank.skill3.justPressed || inputBank.jump.justPressed);
            if (fixedAge >= row.Duration || canCancel
                || airborne > 0.15f && fixedAge > 0.55f   // past the windup: early pop is always grounded
                || bot && fixedAge >= 1.2f)
                outer.SetNextState(new BurrowPop { RowOverride = row });
        }

        float airborne;

        public override void OnExit()
        {
            Show();
            if (Server) Buffs.Clear(characterBody, row.Buff);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    /// <summary>
    /// Raises the model back from Burrow.Depth over RiseTime while dealing row.Burst pulses
    /// row.Interval apart, the first at 0.15 s.
    /// </summary>
    public sealed class BurrowPop : DlrState
    {
        const float RiseTime = 0.30f;
        float next = 0.15f;
        int hits;
        Transform modelBase;
        Vector3 baseLocal;

        public override void OnEnter()
        {
            base.OnEnter();
            Sound("hit");
            Vfx.Play(row.Vfx, "hit", characterBody.footPosition, row.Radius);
            // The override is meant to match the state's length, 0.15 + Interval × Burst; the
            // extra 0.2 s outlasts the 0.1 s margin at exit.
            if (anim) anim.Override("special", 0.15f + row.Interval * row.Burst + 0.2f);
            modelBase = characterBody.modelLocator ? characterBody.modelLocator.modelBaseTransform : null;
            if (modelBase) { baseLocal = modelBase.localPosition; Rise(); }
        }

        /// <summary>
        /// Ease-out rise: at age 0.15 the local `t` is 0.5, eased to 0.75, leaving the model 0.25
        /// of the depth below rest. At age 0 it starts fully sunk, matching the end of Burrow.
        /// </summary>
        void Rise()
        {
            float t = Mathf.Clamp01(age / RiseTime);
            t = 1f - (1f - t) * (1f - t);   // ease-out
            modelBase.localPosition = baseLocal + Vector3.down * Burrow.Depth(characterBody) * (1f - t);
        }

        public override void Update()
        {
            base.Update();
            if (modelBase) Rise();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Example: Burst 3, Interval 0.2 gives pulses near 0.15, 0.35 and 0.55 s, snapped to
            // fixed steps. The state then exits at 0.85 s.
            if (hits < row.Burst && fixedAge >= next)
            {
                hits++;
                next = fixedAge + row.Interval;
                if (Server)
                    foreach (var hurt in Fx.Enemies(characterBody, characterBody.corePosition, row.Radius))
                    {
                        var body = hurt.healthComponent.body;
                        if (!body) continue;
                        Fx.Hit(characterBody, hurt, Coef, row.ProcCoefficient, body.corePosition);
                        // The string "none" marks a row with no debuff to apply.
                        if (row.Debuff != "none") Buffs.Apply(characterBody, body, row.Debuff);
                        // Launch only on the first pulse. Scaling by mass gives a similar lift for
                        // any mass; a body with neither motor nor rigidbody counts as 100.
                        // Example: Knockback 20 on mass 100 gives 2000 upward.
                        if (hits == 1 && row.Knockback > 0f && (!body.isChampion || row.BossMult > 0f))
                        {   // BossMult 0 leaves champions planted
                            float mass = body.characterMotor ? body.characterMotor.mass
                                : body.rigidbody ? body.rigidbody.mass : 100f;
                            hurt.healthComponent.TakeDamageForce(
                                Vector3.up * row.Knockback * (body.isChampion ? row.BossMult : 1f) * mass, true, true);
                        }
                    }
            }
            if (isAuthority && fixedAge >= 0.15f + row.Interval * row.Burst + 0.1f)
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Snaps the model to rest in case the state ends before the rise completes.
            if (modelBase) modelBase.localPosition = baseLocal;
            Sound("end");
            if (anim) anim.StopOverride();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>
    /// Fixes a flat throw direction at entry, shows a telegraph and a gather effect, and launches
    /// the wave once MinDuration has passed. Launch runs on every peer and is given the server
    /// flag.
    /// </summary>
    [Kind("cone_wave")]
    public sealed class ConeWave : DlrState
    {
        Vector3 dir;
        bool thrown;
        GameObject marker, gather;

        public override void OnEnter()
        {
            base.OnEnter();
            if (anim) anim.Gesture("secondary");
            characterBody.SetAimTimer(2f);
            dir = ThrowDir;
            dir.y = 0f;
            // A near-vertical throw direction flattens to almost zero, so facing, then the root's
            // forward, is used instead.
            if (dir.sqrMagnitude < 0.01f) dir = characterDirection ? characterDirection.forward : transform.forward;
            dir.Normalize();
            var feet = characterBody.footPosition;
            marker = Vfx.Play(row.Vfx, "telegraph", feet, row.Radius, null, feet + dir * row.Range,
                              row.SpreadDeg, row.MinDuration);
            gather = Vfx.Play(row.Vfx, "gather", characterBody.corePosition + dir * characterBody.radius, row.Radius, characterBody.transform);
            // A zero MinDuration throws on entry instead of waiting for the first FixedUpdate.
            if (row.MinDuration <= 0f) Throw();
        }

        void Throw()
        {
            thrown = true;
            Sound("cast");
            Vfx.Stop(gather, 0.5f);
            var origin = characterBody.corePosition + dir * characterBody.radius;
            Vfx.Play(row.Vfx, "cast", origin, row.Radius, null, characterBody.corePosition + dir * 5f);
            DlrSandWave.Launch(characterBody, row, characterBody.footPosition, dir, Server);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!thrown && fixedAge >= row.MinDuration) Throw();
            if (isAuthority && fixedAge >= row.Duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // The telegraph is cut short only when the state ends before the throw; after a throw
            // it is not stopped here.
            if (!thrown) Vfx.Stop(marker, 0.2f);
            Vfx.Stop(gather, 0.3f);
            base.OnExit();
        }
    }

    /// <summary>
    /// Holds the body in place with a spin, either an animation clip or manual yaw, while it still
    /// drifts and jumps. It pulls targets in on the server and ticks damage every row.Interval.
    /// </summary>
    [Kind("ult_devil")]
    public sealed class UltDevil : UltState
    {
        /// <summary>
        /// 720 degrees per second is two full turns each second.
        /// </summary>
        const float SpinDegPerSec = 720f;
        GameObject fx;
        int loop;
        float nextTick;
        float yaw;
        bool clip;
        /// <summary>
        /// Set before the state starts; it travels to other peers through OnSerialize and
        /// OnDeserialize so they play the same ground burst.
        /// </summary>
        public bool FromBurrow;

        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            loop = Fx.Loop(row.Id, transform.position);
            if (FromBurrow)   // awakening bursts from the ground
                Vfx.Play(Sheet.SkillOf(row.Hero, "utility").Vfx, "hit", characterBody.footPosition, row.Radius);
            Vfx.Play(row.Vfx, "cast", characterBody.footPosition, row.Radius);
            fx = Vfx.Play(row.Vfx, "loop", characterBody.footPosition, row.Radius, transform, null, row.Range);
            // With the clip present the animation shows the spin and facing follows aim; without
            // it Update spins the yaw by hand.
            clip = anim && anim.HasClip("special_loop");
            if (clip) anim.Override("special_loop", row.Duration, true);
            if (characterDirection) { characterDirection.moveVector = Vector3.zero; yaw = characterDirection.yaw; }
            if (Server) Buffs.AddTimed(characterBody, row.Buff, row.Duration + 0.5f);
        }

        public override void Update()
        {
            base.Update();
            if (clip || !characterDirection) return;
            // Repeat keeps yaw in [0, 360) as it wraps.
            yaw = Mathf.Repeat(yaw + SpinDegPerSec * Time.deltaTime, 360f);
            characterDirection.yaw = yaw;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && characterMotor)
            {
                characterBody.isSprinting = false;
                characterMotor.moveDirection = inputBank ? inputBank.moveVector : Vector3.zero;   // still drifts
                if (inputBank && inputBank.jump.justPressed
                    && characterMotor.jumpCount < characterBody.maxJumpCount)
                {
                    EntityStates.GenericCharacterMain.ApplyJumpVelocity(characterMotor, characterBody, 1f, 1f, false);
                    ++characterMotor.jumpCount;
                }
                var aim = GetAimRay().direction;
                aim.y = 0f;
                if (clip && characterDirection && aim.sqrMagnitude > 0.01f) characterDirection.forward = aim.normalized;
            }
            if (Server)
                Fx.Pull(characterBody, characterBody.corePosition, row.Radius * 0.5f, row.Range, row.Speed, row.BossMult);
            if (fixedAge >= nextTick)
            {
                nextTick = fixedAge + row.Interval;
                int vfxCap = 0;
                foreach (var hurt in Fx.Enemies(characterBody, characterBody.corePosition, row.Radius))
                {
                    var body = hurt.healthComponent.body;
                    var at = body ? body.corePosition : hurt.transform.position;
                    // Hit effects show for the first 6 targets of each tick only; damage still
                    // reaches all of them, on the server.
                    if (vfxCap++ < 6) Vfx.Play(row.Vfx, "hit", at, 1f);
                    if (Server) Fx.Hit(characterBody, hurt, Coef, row.ProcCoefficient, at);
                }
            }
            if (isAuthority && fixedAge >= row.Duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            DeadlockAudio.Stop(loop);
            Sound("end");
            Vfx.Stop(fx, 0.8f);
            Vfx.Play(row.Vfx, "end", characterBody.footPosition, row.Radius);
            if (anim) anim.StopOverride();
            // After a manual spin the body would face a random yaw, so it is turned back toward
            // aim.
            if (!clip && characterDirection && inputBank) characterDirection.forward = inputBank.aimDirection;
            if (Server) Buffs.Clear(characterBody, row.Buff);
            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The field order here must match OnDeserialize, which reads the same bool right after
            // the base data.
            writer.Write(FromBurrow);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            FromBurrow = reader.ReadBoolean();
        }
    }

    /// <summary>
    /// Needs a lock within row.Range; without one it refunds the stock and exits on the next tick.
    /// With one it throws from the muzzle on the server and ends after 0.5 s.
    /// </summary>
    [Kind("krill_hop")]
    public sealed class KrillHop : DlrState
    {
        bool thrown;

        public override void OnEnter()
        {
            base.OnEnter();
            var target = LockOn(row.Range);
            if (!target) { RefundStock(); return; }   // no lock, no spend
            thrown = true;
            Sound("cast");
            if (anim) anim.Override("ult_start", 0.5f);
            characterBody.SetAimTimer(2f);
            var muzzle = MuzzlePos(false);
            Vfx.Play(row.Vfx, "cast", muzzle, 1f);
            if (Server) DlrHopper.Throw(characterBody, row, muzzle, target, ThrowDir);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // `thrown` is false only when lock-on failed, giving an immediate exit.
            if (isAuthority && (!thrown || fixedAge >= 0.5f)) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Only a successful throw started the override, so only then is it stopped.
            if (thrown && anim) anim.StopOverride();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
