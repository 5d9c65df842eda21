using DeadlockOfRain.Sheets;
using KinematicCharacterController;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain
{
    /// <summary>Telekinesis: lift them, hold them, throw them along the aim; hitting a wall slams them for more.
    /// Bosses are not thrown: they are set back down after the hold.</summary>
    public sealed class WraithThrown : MonoBehaviour
    {
        private enum Phase { Rise, Hold, Throw, Fall }

        private const float ArcGravity = 20f;     // the throw's own arc gravity
        private const float ArcLift = 6f;         // upward speed at the start of the throw

        private Phase phase;
        private CharacterBody owner, body;
        private SkillRow row;
        private Vector3 flat;
        private float start, riseSpeed, throwAt, vy, travelled, fallUntil;
        private bool antiGravity, boss, done;

        /// <summary>Start one caught. <paramref name="aim"/> is the throw direction; only its flat part counts.</summary>
        public static void Begin(CharacterBody owner, CharacterBody victim, SkillRow row, Vector3 aim)
        {
            if (!owner || !victim || !NetworkServer.active || victim.GetComponent<WraithThrown>()) return;
            var w = victim.gameObject.AddComponent<WraithThrown>();
            w.owner = owner;
            w.body = victim;
            w.row = row;
            aim.y = 0;
            w.flat = aim.sqrMagnitude > 0.01f ? aim.normalized : owner.transform.forward;
            w.boss = victim.isChampion;
            w.start = Time.fixedTime;
            float lift = row.LaunchHeight * (w.boss ? row.BossMult : 1f);
            w.riseSpeed = lift / Mathf.Max(0.05f, row.MinDuration);
            w.throwAt = w.start + row.Interval;
            w.GravityOff(true);
            // About to be lifted: take them off the ground.
            if (victim.characterMotor) victim.characterMotor.Motor.ForceUnground();
            Fx.Stun(victim.healthComponent, row.Interval + 2f);
            if (LorviroTest.Active)
            {
                var esm = EntityStateMachine.FindByCustomName(victim.gameObject, "Body");
                Log.Info($"telekinesis: {victim.name} lifted, body state " +
                         $"{(esm ? esm.state?.GetType().Name : "none")}");
            }
            Relay.Vfx(row.Vfx, "loop", victim.corePosition, row.Interval + 0.3f, victim.gameObject, suit: 0);
        }

        private void GravityOff(bool off)
        {
            var m = body ? body.characterMotor : null;
            if (!m || antiGravity == off) return;
            var p = m.gravityParameters;
            p.channeledAntiGravityGranterCount += off ? 1 : -1;
            m.gravityParameters = p;
            antiGravity = off;
        }

        /// <summary>Drive a body to a velocity, holding a lift against the grounding the motor lends the floor.</summary>
        private void Drive(Vector3 v)
        {
            if (body.characterMotor)
            {
                var m = body.characterMotor;
                m.velocity = v;
                m.moveDirection = Vector3.zero;
                if (v.y > 0 && m.isGrounded) m.Motor.ForceUnground();
            }
            else if (body.rigidbody) body.rigidbody.velocity = v;
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive || !owner)
            { Destroy(this); return; }
            float now = Time.fixedTime, dt = Time.fixedDeltaTime;
            switch (phase)
            {
                case Phase.Rise:
                    Drive(Vector3.up * riseSpeed);
                    if (now >= start + row.MinDuration) phase = Phase.Hold;
                    break;
                case Phase.Hold:
                    Drive(Vector3.zero);
                    if (now >= throwAt)
                    {
                        if (boss) { Land(false); break; }   // no throw: straight back down
                        phase = Phase.Throw;
                        vy = ArcLift;
                        // Stunned for the whole flight.
                        Fx.Stun(body.healthComponent, row.Reach / Mathf.Max(1f, row.Speed) + 1f);
                        Relay.Vfx(row.Vfx, "wave", body.corePosition, row.Reach / Mathf.Max(1f, row.Speed) + 0.6f,
                            body.gameObject, suit: 0);
                    }
                    break;
                case Phase.Throw:
                {
                    vy -= ArcGravity * dt;
                    var vel = flat * row.Speed + Vector3.up * vy;
                    // A sphere the size of the body, along its path, so it stops at walls instead of flying through them.
                    float bodyR = Mathf.Clamp(body.radius * 0.8f, 0.3f, 1.5f);
                    if (Physics.SphereCast(body.corePosition, bodyR, vel.normalized,
                            out var wall, vel.magnitude * dt + 0.2f, RoR2.LayerIndex.world.mask,
                            QueryTriggerInteraction.Ignore))
                    {
                        Drive(Vector3.zero);
                        Land(wall.normal.y < 0.5f, wall.point);
                        break;
                    }
                    if (body.characterMotor && body.characterMotor.isGrounded && now > throwAt + 0.15f)
                    { Land(false); break; }
                    Drive(vel);
                    travelled += row.Speed * dt;
                    if (travelled >= row.Reach)
                    {
                        if (!body.characterMotor) { Land(false); break; }
                        GravityOff(false); phase = Phase.Fall; fallUntil = now + 4f;
                    }
                    break;
                }
                case Phase.Fall:
                    if ((body.characterMotor && body.characterMotor.isGrounded) || now >= fallUntil) Land(false);
                    break;
            }
        }

        /// <summary>Ends the flight: damage, stun and effects; a wall hit deals more.</summary>
        private void Land(bool wall, Vector3? at = null)
        {
            if (done) return;
            done = true;
            var p = at ?? body.footPosition;
            float dmg = (row.DamagePct / 100f) * (wall ? row.AirMult : 1f);
            // On their core, not their feet: a wall impact's point is where they ran into the
            // solid, which is often above the floor.
            Fx.Hit(owner, body.mainHurtBox, dmg, row.ProcCoefficient, body.corePosition,
                color: wall ? RoR2.DamageColorIndex.DeathMark : RoR2.DamageColorIndex.Default);
            Fx.Stun(body.healthComponent, boss || wall ? row.StunDuration : 1f);
            Relay.Vfx(row.Vfx, wall ? "slam" : "hit", p, Mathf.Max(2f, body.radius * 2f), null);
            Relay.Sound(row.Id, "hit", p);
            LorviroTest.Report(wall ? "telekinesis-wall" : "telekinesis-land", true, owner.baseNameToken);
            if (LorviroTest.Active || DpsBench.Active)
                Log.Info($"telekinesis: {body.name} {(boss ? "boss hit" : wall ? "hit a wall" : "landed")} after {travelled:F1} m");
            Destroy(this);
        }

        private void OnDestroy()
        {
            GravityOff(false);
        }
    }
}
