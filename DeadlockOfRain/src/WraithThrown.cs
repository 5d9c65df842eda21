/*
 * Lifts, holds and throws a grabbed victim on the server through a component added to the victim.
 * FixedUpdate steps a four-phase machine: Rise at a constant speed for MinDuration, Hold still
 * until Interval after the start, Throw along a flat heading while vertical speed decays, then
 * Fall under restored gravity. Land applies the damage, stun, effects and reports once and then
 * destroys the component, and OnDestroy always hands back the anti-gravity grant. Begin and the
 * out-of-bounds hook registered by Init both set the owner as the victim's last attacker, so an
 * environment death counts as the owner's kill.
 */
using System;
using System.Reflection;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using DeadlockOfRain.Sheets;

namespace DeadlockOfRain {
    /// <summary>
    /// Telekinesis: the grabbed victim is lifted and held in the air, then thrown
    /// forward along the owner's aim in a low arc. A wall or the ground ends the
    /// throw with the hit; a boss is dropped where it is held. An out-of-bounds
    /// death while held counts as the Wraith's kill. Server only.
    /// </summary>
    public sealed class WraithThrown : MonoBehaviour {
        private enum Phase { Rise, Hold, Throw, Fall }

        private const float ArcGravity = 20f;
        private const float ArcLift = 6f;

        private Phase phase;
        private CharacterBody owner;
        private CharacterBody body;
        private SkillRow row;
        /// <summary>
        /// Unit horizontal heading of the throw.
        /// </summary>
        private Vector3 flat;
        private float start;
        private float riseSpeed;
        private float throwAt;
        /// <summary>
        /// Vertical speed during the throw phase.
        /// </summary>
        private float vy;
        /// <summary>
        /// Horizontal distance covered during the throw, compared against row.Reach.
        /// </summary>
        private float travelled;
        private float fallUntil;
        private bool antiGravity;
        private bool boss;
        /// <summary>
        /// Makes Land run at most once.
        /// </summary>
        private bool done;

        public static void Begin(CharacterBody owner, CharacterBody victim, SkillRow row, Vector3 aim) {
            if (!owner || !victim || !NetworkServer.active) return;
            // A victim already held keeps its first grab; later grabs are ignored.
            if (victim.GetComponent<WraithThrown>()) return;
            var w = victim.gameObject.AddComponent<WraithThrown>();
            w.owner = owner;
            w.body = victim;
            w.row = row;
            aim.y = 0f;
            // An aim pointing straight up or down falls back to the owner's facing.
            w.flat = aim.sqrMagnitude > 0.01f ? aim.normalized : owner.transform.forward;
            w.boss = victim.isChampion;
            w.start = Time.fixedTime;
            float height = row.LaunchHeight * (w.boss ? row.BossMult : 1f);
            // LaunchHeight 4 and MinDuration 0.5 give a rise speed of 8; a boss with BossMult 0.5
            // rises 2 at a speed of 4. MinDuration is floored at 0.05 s.
            w.riseSpeed = height / Mathf.Max(0.05f, row.MinDuration);
            // throwAt counts from the grab, so the rise is part of Interval; if Interval is
            // shorter than MinDuration, Hold ends on its first tick.
            w.throwAt = w.start + row.Interval;
            w.GravityOff(true);
            Credit(victim.healthComponent, owner);
            if (victim.characterMotor) victim.characterMotor.Motor.ForceUnground();
            Fx.Stun(victim.healthComponent, row.Interval + 2f);
            if (LorviroTest.Active) {
                EntityStateMachine m = EntityStateMachine.FindByCustomName(victim.gameObject, "Body");
                Log.Info("telekinesis: " + victim.name + " lifted, body state " + (m ? m.state?.GetType().Name : "none"));
            }
            Relay.Vfx(row.Vfx, "loop", victim.corePosition, row.Interval + 0.3f, victim.gameObject,
                      owner.corePosition + Vector3.up * 0.3f, 0f);
        }

        // An anti-gravity grant on the motor, taken at most once and handed back
        // on release.
        private void GravityOff(bool off) {
            CharacterMotor m = body ? body.characterMotor : null;
            if (!m || antiGravity == off) return;
            CharacterGravityParameters gp = m.gravityParameters;
            // Only this component's own single grant is added or removed on the shared counter,
            // and the antiGravity flag makes repeat calls do nothing.
            gp.channeledAntiGravityGranterCount += off ? 1 : -1;
            m.gravityParameters = gp;
            antiGravity = off;
        }

        // Sets the body's velocity directly; a grounded body driven upward is
        // ungrounded first.
        private void Drive(Vector3 v) {
            if (body.characterMotor) {
                CharacterMotor m = body.characterMotor;
                m.velocity = v;
                m.moveDirection = Vector3.zero;
                if (v.y > 0f && m.isGrounded) m.Motor.ForceUnground();
            } else if (body.rigidbody) body.rigidbody.velocity = v;
        }

        private void FixedUpdate() {
            // Losing the server, the body, its life or the owner ends the effect, and OnDestroy
            // then restores gravity.
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive || !owner) {
                Destroy(this); return;
            }
            float t = Time.fixedTime;
            float dt = Time.fixedDeltaTime;

            switch (phase) {
                case Phase.Rise:
                    Drive(Vector3.up * riseSpeed);
                    if (t >= start + row.MinDuration) phase = Phase.Hold;
                    break;

                case Phase.Hold:
                    Drive(Vector3.zero);
                    if (t >= throwAt) {
                        // A boss is not thrown; it lands where it hangs and takes the full stun.
                        if (boss) { Land(false, null); break; }
                        // The aim is read again at release, and a vertical aim keeps the earlier
                        // heading.
                        Vector3 cur = owner.inputBank ? owner.inputBank.aimDirection : Vector3.zero;
                        cur.y = 0f;
                        if (cur.sqrMagnitude > 0.01f) flat = cur.normalized;
                        phase = Phase.Throw;
                        // Starting at 6 and losing 20 a second, vertical speed peaks after 0.3 s,
                        // 0.9 units up, and is back at release height after 0.6 s.
                        vy = 6f;
                        // The stun covers the expected flight time plus 1 s: Reach 20 and Speed 25
                        // give 1.8 s, with Speed floored at 1.
                        Fx.Stun(body.healthComponent, row.Reach / Mathf.Max(1f, row.Speed) + 1f);
                        Relay.Vfx(row.Vfx, "wave", body.corePosition,
                                  row.Reach / Mathf.Max(1f, row.Speed) + 0.6f, body.gameObject, null, 0f);
                    }
                    break;

                case Phase.Throw: {
                    vy -= ArcGravity * dt;
                    Vector3 v = flat * row.Speed + Vector3.up * vy;
                    // The sweep radius is 0.8 of the body's radius, kept between 0.3 and 1.5.
                    float r = Mathf.Clamp(body.radius * 0.8f, 0.3f, 1.5f);
                    Vector3 from = body.corePosition;
                    // The sweep covers this tick's travel plus 0.2 against world geometry only,
                    // ignoring triggers, so other bodies do not stop the throw.
                    if (Physics.SphereCast(from, r, v.normalized, out RaycastHit hit, v.magnitude * dt + 0.2f,
                                           LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                        // A steep normal is a wall; anything flatter is the ground.
                        Drive(Vector3.zero);
                        // A normal with y below 0.5 means a surface tilted more than 60 degrees
                        // from flat.
                        Land(hit.normal.y < 0.5f, hit.point);
                        break;
                    }
                    // Grounding is ignored for the first 0.15 s after release, so the body's state
                    // at release does not end the throw at once.
                    if (body.characterMotor && body.characterMotor.isGrounded && t > throwAt + 0.15f) {
                        Land(false, null); break;
                    }
                    Drive(v);
                    // Only the horizontal speed counts toward Reach, not the length of the arc.
                    travelled += row.Speed * dt;
                    if (travelled >= row.Reach) {
                        // A body without a motor cannot report being grounded, so it lands at full
                        // reach.
                        if (!body.characterMotor) { Land(false, null); break; }
                        // Back under gravity.
                        GravityOff(false);
                        phase = Phase.Fall;
                        // The fall lasts at most 4 s before Land runs wherever the body is.
                        fallUntil = t + 4f;
                    }
                    break;
                }

                case Phase.Fall:
                    // With no point given, Land uses the body's foot position.
                    if ((body.characterMotor && body.characterMotor.isGrounded) || t >= fallUntil) Land(false);
                    break;
            }
        }

        private void Land(bool wall, Vector3? at = null) {
            // Guards against a second Land call in the same tick or after destruction has been
            // requested.
            if (done) return;
            done = true;
            Vector3 at2 = at ?? body.footPosition;
            // DamagePct 300 and AirMult 1.5 give a coefficient of 4.5 for a wall hit and 3.0
            // otherwise.
            float pct = row.DamagePct / 100f * (wall ? row.AirMult : 1f);
            Fx.Hit(owner, body.mainHurtBox, pct, row.ProcCoefficient, body.corePosition,
                   new DamageTypeCombo(), wall ? DamageColorIndex.WeakPoint : DamageColorIndex.Default);
            // A boss or a wall stuns for the full duration; an ordinary landing
            // only briefly.
            Fx.Stun(body.healthComponent, boss || wall ? row.StunDuration : 1f);
            // The effect scale is at least 2 and grows with the body's radius.
            Relay.Vfx(row.Vfx, wall ? "slam" : "hit", at2, Mathf.Max(2f, body.radius * 2f), null, null, 0f);
            Relay.Sound(row.Id, "hit", at2);
            LorviroTest.Report(wall ? "telekinesis-wall" : "telekinesis-land", true, owner.baseNameToken);
            if (LorviroTest.Active || DpsBench.Active) {
                Log.Info("telekinesis: " + body.name + " " + (boss ? "boss hit" : wall ? "hit a wall" : "landed")
                         + " after " + travelled.ToString("F1") + " m");
            }
            // Destroying the component runs OnDestroy, which gives back the gravity grant.
            Destroy(this);
        }

        private void OnDestroy() {
            GravityOff(false);
        }

        private static MethodInfo lastHitSetter;

        // Credit the Wraith before the hit, so any out-of-bounds or environment
        // death of the lifted body counts as her kill.
        private static void Credit(HealthComponent hc, CharacterBody owner) {
            if (!hc || !owner) return;
            // The setter is found by reflection and cached; if it is not found the field stays
            // null, the lookup is tried again next time, and the null-conditional call skips the
            // invoke.
            if (lastHitSetter == null) lastHitSetter = AccessTools.PropertySetter(typeof(HealthComponent), "lastHitAttacker");
            try { lastHitSetter?.Invoke(hc, new object[] { owner.gameObject }); }
            catch (Exception e) { Log.Warn("telekinesis credit: " + e.Message); }
        }

        public static void Init() {
            // Subscribes the out-of-bounds handler to MapZone's static server pre-death event.
            MapZone.onOOBPreDeathServer += OnOutOfBounds;
        }

        // A held or thrown body that leaves the map dies as the Wraith's kill.
        private static void OnOutOfBounds(CharacterBody body, MapZone zone) {
            if (!body) return;
            WraithThrown w = body.GetComponent<WraithThrown>();
            // Only bodies still carrying the component get credit; after Land has destroyed it,
            // this path does nothing.
            if (!w || !w.owner) return;
            Credit(body.healthComponent, w.owner);
            LorviroTest.Report("telekinesis-oob-credit", true, w.owner.baseNameToken);
            if (LorviroTest.Active || DpsBench.Active) {
                Log.Info("telekinesis: " + body.name + " thrown out of bounds, Wraith's kill");
            }
        }
    }
}
