/*
 * Runs a timed ultimate in which the character rolls as a goo ball whose size comes from its
 * capsule or the skill's range. The authority steers the motor: it adds downhill roll, bounces off
 * hard landings and walls through motor callbacks, and damps its own speed against enemies it
 * touches. The server, on every peer where it runs, deals speed-scaled contact damage, stun,
 * debuff stacks and knockback once per interval per enemy, and fires a one-time slam when a real
 * jump lands. Both sides read a velocity: the authority uses the motor directly, while other peers
 * estimate one from position changes each fixed tick. OnExit undoes every flag, callback, lock and
 * buff that OnEnter set.
 */
using System.Collections.Generic;
using DeadlockOfRain.Sheets;
using DeadlockOfRain.States;
using EntityStates;
using KinematicCharacterController;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    // "Goo Ball": a big ball of goo sized from the character, rolled with the
    // movement direction, bouncing off terrain and walls; ends on the equipment key
    // or at the end of its duration.
    //
    // The authority owns velocity (rollable); the server owns damage/status. Enemies it
    // rolls over are hit once per interval.
    [Kind("ult_gooball")]
    public sealed class UltGooBall : UltState
    {
        /// <summary>
        /// Server-only cooldowns, keyed by the enemy's health component: the fixedAge at which that
        /// enemy can next take a contact hit.
        /// </summary>
        readonly Dictionary<HealthComponent, float> nextHit = new();   // server
        /// <summary>
        /// Authority-only cooldowns, keyed the same way: the fixedAge at which touching that enemy
        /// can slow the ball again.
        /// </summary>
        readonly Dictionary<HealthComponent, float> nextSlow = new();  // authority

        GameObject ball;
        Transform spin;
        int loop;
        float radius;
        float airControl;
        float wallUntil, nextBounce;
        bool hadNoFall, locked, hopped, airborne;
        Vector3 lastPos, seenVel;

        // Character-sized ball: at least half the range, else a bit over the larger
        // of the capsule's height and width.
        public static float RadiusFor(CharacterBody b, SkillRow row)
        {
            // Without a capsule it falls back to 2 high by 1 wide. For example, Range 6 gives 3,
            // while a capsule 2 high with a 0.5 radius gives max(2, 1) * 0.62 = 1.24, so the
            // radius is 3.
            var cap = b ? b.GetComponent<CapsuleCollider>() : null;
            var height = cap ? cap.height : 2f;
            var width = cap ? cap.radius * 2f : 1f;
            return Mathf.Max(row.Range * 0.5f, Mathf.Max(height, width) * 0.62f);
        }

        /// <summary>
        /// Keeps the ball's bottom at the feet, so the sphere rests on the ground that the
        /// character stands on.
        /// </summary>
        Vector3 Centre => characterBody.footPosition + Vector3.up * radius;

        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            loop = Fx.Loop(row.Id, transform.position);
            radius = RadiusFor(characterBody, row);
            if (anim) anim.Override("ult_start", 0.6f);
            ball = Vfx.Play(row.Vfx, "loop", Centre, radius);
            spin = ball ? ball.transform.Find("spin") : null;
            Vfx.Play(row.Vfx, "cast", Centre, radius); // one-shot burst
            // Records whether the body already ignored fall damage before setting the flag, so
            // that OnExit only removes a flag that this state added.
            hadNoFall = (characterBody.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0;
            characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            lastPos = transform.position;
            // The buff runs 0.5s past the state's duration so it doesn't lapse before the state
            // ends, and OnExit clears it anyway.
            if (Server) Buffs.AddTimed(characterBody, row.Buff, row.Duration + 0.5f);
            if (isAuthority && characterMotor)
            {
                // Saves the motor's air control so OnExit can restore it. Full air control lets
                // the player keep steering the ball while it bounces.
                airControl = characterMotor.airControl;
                characterMotor.airControl = 1f;
                characterMotor.onHitGroundAuthority += OnLand;
                characterMotor.onMovementHit += OnWall;
                LockSkills(true); // the goo replaces your skills for its duration
                locked = true;
            }
        }

        bool Bot => LorviroTest.Active || DpsBench.Active;

        public override void Update()
        {
            base.Update();
            if (!ball) return;
            ball.transform.position = Centre;
            // Peers without authority have no motor velocity of their own, so they use the
            // smoothed estimate from FixedUpdate.
            var v = isAuthority && characterMotor ? characterMotor.velocity : seenVel;
            var horiz = new Vector3(v.x, 0, v.z);
            // Rolling without slipping: the angular speed is the linear speed divided by the
            // radius, turned into degrees per second and scaled by the frame time. The radius is
            // floored at 0.5. For example, 10 m/s on a radius of 2 gives 5 rad/s, about 286°/s,
            // turning around the horizontal axis that lies across the direction of motion.
            if (spin && horiz.sqrMagnitude > 0.01f)
                spin.Rotate(Vector3.Cross(Vector3.up, horiz.normalized),
                    horiz.magnitude / Mathf.Max(0.5f, radius) * Mathf.Rad2Deg * Time.deltaTime, Space.World);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var dt = Time.fixedDeltaTime;
            // The per-tick position delta is blended half-and-half with the previous estimate,
            // which smooths out jitter. This runs on every peer, so the server has a speed even
            // where it lacks authority.
            seenVel = Vector3.Lerp(seenVel, (transform.position - lastPos) / dt, 0.5f);
            lastPos = transform.position;

            if (isAuthority && characterMotor)
            {
                // Sprinting is forced off on each tick while the ball rolls.
                characterBody.isSprinting = false;
                // The bot rolls straight along its aim.
                if (Bot)
                {
                    var fwd = GetAimRay().direction; fwd.y = 0f;
                    if (inputBank) inputBank.moveVector = fwd.normalized;
                    characterMotor.moveDirection = fwd.normalized;
                }
                if (characterMotor.isGrounded)
                {
                    // Keep rolling downhill over the surface you're resting on.
                    if (Physics.Raycast(characterBody.footPosition + Vector3.up * 0.5f, Vector3.down,
                        out var hit, 1.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    {
                        // Gravity projected onto the ground plane, with its vertical part removed,
                        // gives the horizontal pull down the slope. On flat ground the normal
                        // points straight up and the pull is zero.
                        var accel = Vector3.ProjectOnPlane(Physics.gravity, hit.normal);
                        accel.y = 0f;
                        characterMotor.velocity += accel * dt;
                    }
                }
                // Each enemy in reach slows the ball at most once per Interval: the horizontal
                // speed is multiplied by MoveSpeedMult, and the vertical speed is left alone.
                foreach (var h in Fx.Enemies(characterBody, Centre, radius + 0.6f))
                {
                    if (nextSlow.TryGetValue(h.healthComponent, out var t) && t > fixedAge) continue;
                    nextSlow[h.healthComponent] = fixedAge + row.Interval;
                    characterMotor.velocity = new Vector3(
                        characterMotor.velocity.x * row.MoveSpeedMult, characterMotor.velocity.y,
                        characterMotor.velocity.z * row.MoveSpeedMult);
                }
                // The equipment key can only end the roll after 0.5s, so the press that started it
                // can't also end it. Bots run until the full duration.
                if (fixedAge >= row.Duration
                    || (!Bot && fixedAge > 0.5f && inputBank && inputBank.activateEquipment.justPressed))
                { outer.SetNextStateToMain(); return; }
            }
            if (Server) ServerHits();
        }

        void ServerHits()
        {
            // Reads the same velocity source as Update, so the damage and knockback scale with the
            // speed seen on this peer.
            var v = isAuthority && characterMotor ? characterMotor.velocity : seenVel;
            var horiz = new Vector3(v.x, 0, v.z);
            var spd = horiz.magnitude;

            foreach (var h in Fx.Enemies(characterBody, Centre, radius + 0.6f))
            {
                var hp = h.healthComponent;
                if (nextHit.TryGetValue(hp, out var t) && t > fixedAge) continue;
                nextHit[hp] = fixedAge + row.Interval;
                var body = hp.body;
                var at = body ? body.corePosition : h.transform.position;
                // Sets the speed fraction, with Speed floored at 1. For example, Speed 20 at 10
                // m/s gives 0.5, so DamageMinPct 100 and DamagePct 300 blend to 200%, a
                // coefficient of 2.
                var spdFrac = Mathf.Clamp01(spd / Mathf.Max(1f, row.Speed));
                Fx.Hit(characterBody, h, Mathf.Lerp(row.DamageMinPct, row.DamagePct, spdFrac) / 100f,
                    proc: row.ProcCoefficient, pos: new Vector3(at.x, at.y, at.z));
                Fx.Stun(hp, row.StunDuration);
                if (body && row.Debuff != "none") Buffs.AddStacks(characterBody, body, row.Debuff, Mathf.Max(1, (int)row.BuffStacks));
                if (body && row.Knockback > 0f)
                {
                    // Pushes along the heading while the ball is moving faster than 1 m/s.
                    // Otherwise it pushes outward from the ball's centre.
                    var impulseDir = spd > 1f ? horiz / spd : (new Vector3(at.x, at.y, at.z) - Centre).normalized;
                    impulseDir.y = 0;
                    // The ball hits like its current speed, not like a fixed shove.
                    var mag = row.Knockback * Mathf.Max(0.3f, spdFrac) * (body.isChampion ? row.BossMult : 1f);
                    // Multiplying the force by mass makes the push act like a change in velocity.
                    // A body with neither a motor nor a rigidbody is treated as having a mass of
                    // 100.
                    var mass = body.characterMotor ? body.characterMotor.mass
                        : body.rigidbody ? body.rigidbody.mass : 100f;
                    // A body standing on the floor absorbs vertical force; lift it
                    // first, then launch along the horizontal heading with some lift.
                    if (body.characterMotor)
                        body.characterMotor.Motor.ForceUnground(0.1f);
                    // For example, a heading of (1,0,0) becomes (1,0.6,0), which normalises to
                    // about (0.86,0.51,0).
                    var lift = (impulseDir.normalized + Vector3.up * 0.6f).normalized;
                    hp.TakeDamageForce(lift * mag * mass, true, true);
                }
                Relay.Vfx(row.Vfx, "hit", at, radius); Relay.Sound(row.Id, "hit", at);
            }

            // Measured from the feet: a real jump arms the slam, leaving the ground
            // marks it airborne, and the first grounded, non-rising frame after both
            // fires it once.
            var footPos = characterBody.footPosition;                 // FEET, not CENTER
            // The ray starts 0.3 above the feet and reaches 0.5 below them, so the ball still
            // counts as grounded on small bumps.
            var grounded = Physics.Raycast(footPos + Vector3.up * 0.3f, Vector3.down,
                0.8f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            // Only a rise faster than 70% of the jump power counts as a hop, so a plain bounce or
            // slope won't arm the slam.
            if (v.y > characterBody.jumpPower * 0.7f) hopped = true;
            if (!grounded) airborne = true;
            if (hopped && airborne && grounded && v.y <= 1f)
            { hopped = airborne = false; Slam(); return; }
            // Landing without a hop clears airborne, so a drop off a ledge can't combine with a
            // later hop to fire the slam early.
            if (grounded && v.y <= 1f) airborne = false;
        }

        void Slam()
        {
            // The slam uses the skill's Radius and SplashPct, not the ball's radius. The blast
            // centre sits 0.5 above the feet so it doesn't start inside the floor.
            var at = characterBody.footPosition;
            Relay.Vfx(row.Vfx, "slam", at, row.Radius);
            Relay.Sound(row.Id + "/bounce", "hit", at); // the descent thud
            Fx.Blast(characterBody, at + Vector3.up * 0.5f, row.Radius, row.SplashPct / 100f, row.ProcCoefficient);
            foreach (var h in Fx.Enemies(characterBody, at, row.Radius))
            {
                var body = h.healthComponent.body;
                if (!body) continue;
                if (row.Debuff != "none") Buffs.AddStacks(characterBody, body, row.Debuff, Mathf.Max(1, (int)row.BuffStacks));
                // Champions take the debuff but no slam knockback. Other enemies are pushed from
                // the feet toward their core at half the Knockback value.
                if (!body.isChampion) Fx.KnockBack(characterBody, h.healthComponent,
                    body.corePosition - at, row.Knockback * 0.5f);
            }
            LorviroTest.Report("gooball-slam", true, characterBody.baseNameToken);
        }

        void OnLand(ref CharacterMotor.HitGroundInfo info)
        {
            // Ignores landings in the first 0.2s and within 0.1s of the last bounce, which stops
            // one impact from bouncing the ball twice.
            if (!characterMotor || fixedAge < 0.2f || Time.time < nextBounce) return;
            var v = -info.velocity.y; // downward speed at impact
            // A bounce keeps the horizontal speed and rises at 40% of the impact speed, so a 20
            // m/s impact bounces up at 8 m/s. Impacts slower than 8 m/s don't bounce.
            if (v < 8f) return;       // gentle contact: just rolls on
            nextBounce = Time.time + 0.1f;
            characterMotor.Motor.ForceUnground(0.1f);
            var h = characterMotor.velocity;
            characterMotor.velocity = new Vector3(h.x, v * 0.4f, h.z);
            Vfx.Play(row.Vfx, "bounce", characterBody.footPosition, radius);
            Fx.Sound(row.Id + "/bounce", "cast", characterBody.footPosition);
        }

        void OnWall(ref CharacterMotor.MovementHitInfo info)
        {
            // Contacts whose normal is more than 0.4 vertical are floors or ceilings, and those
            // are left to OnLand. The 0.15s lockout stops one wall from reflecting the ball twice.
            if (!characterMotor || Mathf.Abs(info.hitNormal.y) > 0.4f || Time.time < wallUntil) return;
            // Reflect the horizontal heading off the wall normal, with elastic loss.
            var v = characterMotor.velocity;
            var horiz = new Vector3(v.x, 0, v.z);
            var normal = new Vector3(info.hitNormal.x, 0, info.hitNormal.z);
            var spd = horiz.magnitude;
            // Bounces only when the ball moves at least 4 m/s and is heading into the wall. A dot
            // product of zero or more means it is sliding along the wall or moving away.
            if (spd < 4f || normal.sqrMagnitude < 0.01f || Vector3.Dot(horiz, normal) >= 0f) return;
            wallUntil = Time.time + 0.15f;
            // The reflection keeps 80% of the speed. For example, (10,0,0) against a normal of
            // (-1,0,0) becomes (-8,0,0), and the vertical speed is untouched.
            var reflected = Vector3.Reflect(horiz, normal.normalized) * 0.8f;
            characterMotor.velocity = new Vector3(reflected.x, v.y, reflected.z);
            Vfx.Play(row.Vfx, "bounce", info.hitPoint, radius * 0.6f);
            Fx.Sound(row.Id + "/bounce", "cast", info.hitPoint);
        }

        public override void OnExit()
        {
            DeadlockAudio.Stop(loop);
            Sound("end");
            Vfx.Stop(ball, 0.2f);
            if (characterBody) Vfx.Play(row.Vfx, "end", Centre, radius);
            if (anim) anim.StopOverride();
            // Removes the fall-damage flag only if this state added it and the survivor isn't
            // meant to ignore fall damage in general.
            if (characterBody && !hadNoFall && !Survivors.NoFallDamage(characterBody))
                characterBody.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
            // Unsubscribes under the same condition that subscribed the callbacks in OnEnter, so
            // each add has a matching remove.
            if (isAuthority && characterMotor)
            {
                characterMotor.airControl = airControl;
                characterMotor.onHitGroundAuthority -= OnLand;
                characterMotor.onMovementHit -= OnWall;
            }
            if (locked) LockSkills(false);
            if (Server) Buffs.Clear(characterBody, row.Buff);
            base.OnExit();
        }
    }
}
