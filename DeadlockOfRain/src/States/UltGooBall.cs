/*
 * Turns the caster into a rolling ball for the ult's duration. Entry sizes and shows the ball and
 * sets fall-damage immunity. The server adds the row's buff. The authority raises air control,
 * hooks landing and wall-hit events, and locks skills. Update keeps the ball on the body and spins
 * it from horizontal speed: the motor's on the authority, a smoothed measured velocity elsewhere.
 * On the authority, FixedUpdate adds slope gravity and per-enemy slowing. It ends the state at
 * Duration or on an equipment press. On the server, ServerHits applies speed-scaled hits with
 * per-target cooldowns and detects hop landings for Slam. OnExit undoes each change made on entry.
 */
using RoR2; using UnityEngine; using UnityEngine.Networking;
using DeadlockOfRain.Sheets;
using System.Collections.Generic;
using System.Linq;
using DeadlockOfRain;

namespace DeadlockOfRain.States {
    // Goo Cube's ult: the caster rolls as a ball that bounces off floors and walls and slams after a hop.
    [Kind("ult_gooball")]
    public sealed class UltGooBall : UltState {
        GameObject ball;
        Transform spin;
        int loop;
        /// <summary>
        /// airControl keeps the motor's original value for OnExit.
        /// </summary>
        float radius, airControl;
        /// <summary>
        /// Cooldown deadlines in Time.time for wall reflections and floor bounces.
        /// </summary>
        float wallUntil, nextBounce;
        /// <summary>
        /// Per-target cooldowns keyed by health component and measured in fixedAge, one for damage
        /// and one for slowing.
        /// </summary>
        readonly Dictionary<RoR2.HealthComponent, float> nextHit = new Dictionary<RoR2.HealthComponent, float>();
        readonly Dictionary<RoR2.HealthComponent, float> nextSlow = new Dictionary<RoR2.HealthComponent, float>();
        bool hadNoFall, locked, hopped, airborne;
        /// <summary>
        /// seenVel is velocity measured from position changes, for sides without the motor's
        /// authoritative velocity.
        /// </summary>
        Vector3 lastPos, seenVel;

        /// <summary>
        /// The radius is the larger of half the Range and 0.62 times the bigger of capsule height
        /// and diameter. Example: Range 6, height 2, capsule radius 0.5 gives max(3, 1.24) = 3.
        /// With no collider, 1.24 is compared.
        /// </summary>
        public static float RadiusFor(CharacterBody b, SkillRow row) {
            var col = b ? b.GetComponent<CapsuleCollider>() : null;
            return Mathf.Max(row.Range * 0.5f, Mathf.Max(col ? col.height : 2f, col ? col.radius * 2f : 1f) * 0.62f);
        }
        /// <summary>
        /// The ball's bottom rests on the feet.
        /// </summary>
        Vector3 Centre => characterBody.footPosition + Vector3.up * radius;

        public override void OnEnter() {
            base.OnEnter(); Sound("cast");
            loop = Fx.Loop(row.Id, transform.position);
            radius = RadiusFor(characterBody, row);
            if (anim) anim.Override("ult_start", 0.6f, false);
            ball = Vfx.Play(row.Vfx, "loop", Centre, radius);
            spin = ball ? ball.transform.Find("spin") : null;
            Vfx.Play(row.Vfx, "cast", Centre, radius);
            // Whether the flag was already set is remembered, so OnExit does not remove immunity
            // the body had before.
            hadNoFall = (characterBody.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0;
            characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            lastPos = transform.position;
            if (Server) Buffs.AddTimed(characterBody, row.Buff, row.Duration + 0.5f);
            if (isAuthority && characterMotor) {
                airControl = characterMotor.airControl;
                characterMotor.airControl = 1f;
                // Subscribed only on the authority with a motor; OnExit unsubscribes under the
                // same condition.
                characterMotor.onHitGroundAuthority += OnLand;
                characterMotor.onMovementHit += OnWall;
                LockSkills(true);
                locked = true;
            }
        }

        bool Bot => LorviroTest.Active || DpsBench.Active;

        // The ball follows the body and rolls along its track.
        public override void Update() {
            base.Update();
            if (!ball) return;
            ball.transform.position = Centre;
            var v = isAuthority && characterMotor ? characterMotor.velocity : seenVel;
            var evv = new Vector3(v.x, 0, v.z);
            if (spin && evv.sqrMagnitude > 0.01f)
                spin.Rotate(Vector3.Cross(Vector3.up, evv.normalized), (evv.magnitude / Mathf.Max(0.5f, radius)) * Mathf.Rad2Deg * Time.deltaTime, Space.World);
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            float dt = Time.fixedDeltaTime;
            // Half-way blending each tick smooths jitter in the measured velocity.
            seenVel = Vector3.Lerp(seenVel, (transform.position - lastPos) / dt, 0.5f);
            lastPos = transform.position;
            if (isAuthority && characterMotor) {
                characterBody.isSprinting = false;
                // A test target has no input, so it rolls where it is aimed.
                if (Bot) {
                    var aim = GetAimRay().direction; aim.y = 0;
                    if (inputBank) inputBank.moveVector = aim.normalized;
                    characterMotor.moveDirection = aim.normalized;
                }
                // Gravity projected onto the surface underneath, so the ball rolls down slopes.
                if (characterMotor.isGrounded) {
                    var p = characterBody.footPosition + Vector3.up * 0.5f;
                    if (Physics.Raycast(p, Vector3.down, out RaycastHit hit, 1.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                        // Gravity projected onto the ground plane keeps only its downhill part. On
                        // flat ground the normal is straight up and this is zero.
                        Vector3 g = Vector3.ProjectOnPlane(Physics.gravity, hit.normal);
                        g.y = 0; characterMotor.velocity += g * dt;
                    }
                }
                // Each enemy inside the ball slows it, at most once per interval.
                foreach (var e in Fx.Enemies(characterBody, Centre, radius + 0.6f)) {
                    if (nextSlow.TryGetValue(e.healthComponent, out float u) && u > fixedAge) continue;
                    // Each enemy scales horizontal speed by MoveSpeedMult once per Interval. Two
                    // enemies at 0.5 leave a quarter of the speed.
                    nextSlow[e.healthComponent] = fixedAge + row.Interval;
                    characterMotor.velocity = new Vector3(characterMotor.velocity.x * row.MoveSpeedMult,
                        characterMotor.velocity.y, characterMotor.velocity.z * row.MoveSpeedMult);
                }
                // The equipment press counts only after 0.5 s and never for a test target.
                if (fixedAge >= row.Duration || (!Bot && fixedAge > 0.5f && inputBank && inputBank.activateEquipment.justPressed))
                { outer.SetNextStateToMain(); return; }
            }
            // The server runs hits even when it is not the authority, using seenVel then.
            if (Server) ServerHits();
        }

        // Damage scales with horizontal speed; landing after a hop slams.
        void ServerHits() {
            var v = isAuthority && characterMotor ? characterMotor.velocity : seenVel;
            var h = new Vector3(v.x, 0, v.z); float s = h.magnitude;
            foreach (var e in Fx.Enemies(characterBody, Centre, radius + 0.6f)) {
                RoR2.HealthComponent hc = e.healthComponent;
                if (nextHit.TryGetValue(hc, out float nh) && nh > fixedAge) continue;
                nextHit[hc] = fixedAge + row.Interval;
                CharacterBody t = hc.body; Vector3 to = t ? t.corePosition : e.transform.position;
                // Example: Speed 20 and 10 m/s give frac 0.5. DamageMinPct 100 and DamagePct 300
                // then give 200%, a coefficient of 2.
                float frac = Mathf.Clamp01(s / Mathf.Max(1, row.Speed));
                Fx.Hit(characterBody, e, Mathf.Lerp(row.DamageMinPct, row.DamagePct, frac) / 100f, row.ProcCoefficient, to);
                Fx.Stun(hc, row.StunDuration);
                if (t && row.Debuff != "none") Buffs.AddStacks(characterBody, t, row.Debuff, Mathf.Max(1, (int)row.BuffStacks));
                if (t && row.Knockback > 0) {
                    // Push goes along the travel direction above 1 m/s, otherwise from the ball
                    // centre toward the target.
                    Vector3 away = s > 1 ? h / s : (to - Centre).normalized; away.y = 0;
                    // A stationary ball still pushes with 30% force, and champions are scaled by
                    // BossMult.
                    float f = row.Knockback * Mathf.Max(0.3f, frac) * (t.isChampion ? row.BossMult : 1f);
                    // Force is multiplied by mass, so light and heavy targets get a similar speed
                    // change; 100 is used when there is neither motor nor rigidbody.
                    float mass = t.characterMotor ? t.characterMotor.mass : t.rigidbody ? t.rigidbody.mass : 100f;
                    // ForceUnground lets the upward component lift a grounded target.
                    if (t.characterMotor) t.characterMotor.Motor.ForceUnground();
                    hc.TakeDamageForce((away.normalized + Vector3.up * 0.6f).normalized * f * mass, true, true);
                }
                Relay.Vfx(row.Vfx, "hit", to, radius);
                Relay.Sound(row.Id, "hit", to);
            }
            var floor = characterBody.footPosition + Vector3.up * 0.3f;
            bool grounded = Physics.Raycast(floor, Vector3.down, 0.8f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            // A hop is upward speed above 70% of jumpPower. Airborne means no floor within 0.8 m
            // down from 0.3 m above the feet.
            if (v.y > characterBody.jumpPower * 0.7f) hopped = true;
            if (!grounded) airborne = true;
            // A slam needs a hop, time in the air, then floor contact with vertical speed at most
            // 1. Both flags reset, so each hop slams once, and a landing without a hop just clears
            // airborne.
            if (hopped && airborne && grounded && v.y <= 1f) { hopped = airborne = false; Slam(); return; }
            if (grounded && v.y <= 1f) airborne = false;
        }

        /// <summary>
        /// Blasts at the feet with the full row Radius and gives non-champions half the row
        /// knockback.
        /// </summary>
        void Slam() {
            Vector3 at = characterBody.footPosition;
            Relay.Vfx(row.Vfx, "slam", at, row.Radius);
            Relay.Sound(row.Id + "/bounce", "hit", at);
            Fx.Blast(characterBody, at + Vector3.up * 0.5f, row.Radius, row.SplashPct / 100f, row.ProcCoefficient);
            foreach (var e in Fx.Enemies(characterBody, at, row.Radius)) {
                CharacterBody t = e.healthComponent.body; if (!t) continue;
                if (row.Debuff != "none") Buffs.AddStacks(characterBody, t, row.Debuff, Mathf.Max(1, (int)row.BuffStacks));
                if (!t.isChampion) Fx.KnockBack(characterBody, e.healthComponent, t.corePosition - at, row.Knockback * 0.5f);
            }
            LorviroTest.Report("gooball-slam", true, characterBody.baseNameToken);
        }

        // A hard landing bounces the ball back up with part of its fall speed.
        void OnLand(ref CharacterMotor.HitGroundInfo info) {
            // No bounce in the first 0.2 s, within 0.1 s of the last one, or below 8 m/s of fall.
            // Example: landing at 20 m/s sends the ball up at 8 m/s.
            if (!characterMotor || fixedAge < 0.2f || Time.time < nextBounce) return;
            float fall = -info.velocity.y;
            if (fall < 8f) return;
            nextBounce = Time.time + 0.1f;
            characterMotor.Motor.ForceUnground(0.1f);
            Vector3 v = characterMotor.velocity;
            characterMotor.velocity = new Vector3(v.x, fall * 0.4f, v.z);
            Vfx.Play(row.Vfx, "bounce", characterBody.footPosition, radius);
            Fx.Sound(row.Id + "/bounce", "cast", characterBody.footPosition);
        }

        // A wall reflects the horizontal speed instead of the ball grinding into it.
        void OnWall(ref CharacterMotor.MovementHitInfo info) {
            // Only near-vertical surfaces count, those with |normal.y| at most 0.4.
            if (!characterMotor || Mathf.Abs(info.hitNormal.y) > 0.4f || Time.time < wallUntil) return;
            var v = characterMotor.velocity; var h = new Vector3(v.x, 0, v.z);
            var n = new Vector3(info.hitNormal.x, 0, info.hitNormal.z);
            // Needs at least 4 m/s of horizontal speed moving into the wall, which is a negative
            // dot product with its normal.
            if (h.magnitude < 4f || n.sqrMagnitude < 0.01f || Vector3.Dot(h, n) >= 0f) return;
            wallUntil = Time.time + 0.15f;   // a corner is two faces the same frame and both mean yes
            // Reflection keeps 80% of the speed. Example: 10 m/s head-on leaves at 8 m/s.
            Vector3 out_ = Vector3.Reflect(h, n.normalized) * 0.8f;
            characterMotor.velocity = new Vector3(out_.x, v.y, out_.z);
            Vfx.Play(row.Vfx, "bounce", info.hitPoint, radius * 0.6f);
            Fx.Sound(row.Id + "/bounce", "cast", info.hitPoint);
        }

        public override void OnExit() {
            DeadlockAudio.Stop(loop);
            Sound("end");
            Vfx.Stop(ball, 0.2f);
            if (characterBody) Vfx.Play(row.Vfx, "end", Centre, radius);
            if (anim) anim.StopOverride();
            // Immunity is removed only if it was not present before the ult and
            // Survivors.NoFallDamage does not grant it.
            if (characterBody && !hadNoFall && !Survivors.NoFallDamage(characterBody)) characterBody.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
            if (isAuthority && characterMotor) {
                characterMotor.airControl = airControl;
                characterMotor.onHitGroundAuthority -= OnLand;
                characterMotor.onMovementHit -= OnWall;
            }
            if (locked) LockSkills(false);
            // The buff added on entry is cleared on the server rather than left to expire.
            if (Server) Buffs.Clear(characterBody, row.Buff);
            base.OnExit();
        }
    }
}
