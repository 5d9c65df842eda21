using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace DeadlockOfRain
{
    /// <summary>
    /// Holds a character in the air: it rises, then drifts down or is held, and can be slammed down or dragged
    /// toward a caster. It cannot move on its own for the whole time. Flyers hover instead of drifting down. A
    /// later float can only lengthen the current one, up to a fixed total (Lash's "capped")
    /// </summary>
    public sealed class DlrLift : MonoBehaviour
    {
        private enum Phase { Rise, Drift, Hold, Slam, Drag }

        private Phase phase;
        private CharacterBody body;
        private float riseSpeed, riseEnd, until, cap, driftSpeed, slamSpeed;
        private float start, slamUntil;
        private bool antiGravity, flyer, hold;
        private bool lifted;             // off the ground (or a flyer): a slam from here works on flyers too
        private CharacterBody dragBy;    // whose beam is holding this victim in the air (Crystal Bull)

        public static DlrLift Float(CharacterBody victim, float height, float riseTime, float floatTime)
        {
            if (!victim || !NetworkServer.active) return null;
            var lift = victim.GetComponent<DlrLift>() ?? victim.gameObject.AddComponent<DlrLift>();
            lift.Begin(height, riseTime, floatTime, false);
            return lift;
        }

        /// <summary>
        /// Rise, then hold until a caller slams or releases. Returns null without a victim or off the server.
        /// </summary>
        public static DlrLift Haul(CharacterBody victim, float height, float riseTime, float holdTime)
        {
            if (!victim || !NetworkServer.active) return null;
            var lift = victim.GetComponent<DlrLift>() ?? victim.gameObject.AddComponent<DlrLift>();
            lift.Begin(height, riseTime, riseTime + holdTime, true);
            return lift;
        }

        /// <summary>
        /// Held in the air by a float or a haul, and not being slammed or dragged
        /// </summary>
        public static bool Floating(CharacterBody b)
        {
            var l = b ? b.GetComponent<DlrLift>() : null;
            return l && l.phase != Phase.Slam && l.phase != Phase.Drag;
        }

        /// <summary>
        /// Is this victim under Crystal Bull's hook from that caster, and being pulled toward it?
        /// </summary>
        public static bool Dragged(CharacterBody b, CharacterBody by)
        {
            var l = b ? b.GetComponent<DlrLift>() : null;
            return l && l.phase == Phase.Drag && l.dragBy == by;
        }

        private void Begin(float height, float riseTime, float total, bool holdOnly)
        {
            body = GetComponent<CharacterBody>();
            start = Time.fixedTime;
            riseSpeed = height / Mathf.Max(0.05f, riseTime);
            riseEnd = start + riseTime;
            until = start + total;
            cap = start + total;
            hold = holdOnly;
            driftSpeed = Mathf.Min(1f, height / Mathf.Max(0.5f, total - riseTime));
            phase = Phase.Rise;
            flyer = body && !body.characterMotor && body.rigidbody;
            GravityOff(true);
            if (body && body.characterMotor) body.characterMotor.Motor.ForceUnground(0.1f);
            Fx.Stun(body ? body.healthComponent : null, total + 0.1f);
            lifted = true;
            Relay.Vfx("billy_float", "loop", body ? body.corePosition : transform.position, total, gameObject);
        }

        /// <summary>
        /// Lash's "Stable Rebound: extended": the float lasts this much longer, up to `capTotal` from the start
        /// </summary>
        public void Extend(float seconds, float capTotal)
        {
            if (phase == Phase.Slam || phase == Phase.Drag || hold) return;   // already falling, or already held
            float extended = Mathf.Min(Mathf.Max(until, Time.fixedTime) + seconds, start + capTotal);
            if (extended <= until) return;
            until = extended;
            if (phase == Phase.Drift) driftSpeed = Mathf.Min(driftSpeed, 1f);
            Fx.Stun(body ? body.healthComponent : null, until - Time.fixedTime + 0.1f);
        }

        /// <summary>
        /// Takes the float away: the victim drops at `speed` and is gone once it lands
        /// </summary>
        public void Slam(float speed)
        {
            if (!body) body = GetComponent<CharacterBody>();
            if (!body) { Destroy(this); return; }
            flyer = !body.characterMotor && body.rigidbody;
            // never lifted and standing on the ground: nothing to slam
            if (!lifted && body.characterMotor && body.characterMotor.isGrounded) { Destroy(this); return; }
            lifted = true;
            if (!antiGravity) GravityOff(true);
            phase = Phase.Slam;
            slamSpeed = speed;
            slamUntil = Time.fixedTime + (flyer ? 0.3f : 1.0f);
        }

        /// <summary>
        /// Keeps the victim in the air and pulls it toward this character's position every tick, until it is
        /// released (Release), it lands, or 3 seconds have passed (a caster behind a wall cannot hold them forever)
        /// </summary>
        public void Drag(CharacterBody by, float speed)
        {
            if (!body) body = GetComponent<CharacterBody>();
            if (!body) { Destroy(this); return; }
            flyer = !body.characterMotor && body.rigidbody;
            lifted = true;
            if (!antiGravity) GravityOff(true);
            phase = Phase.Drag;
            dragBy = by;
            slamSpeed = speed;                      // reused as the falling speed while dragged
            start = Time.fixedTime;
            slamUntil = Time.fixedTime + 3f;
        }

        /// <summary>
        /// Ends a drag by that caster early: the victim is slammed down at `speed`
        /// </summary>
        public void Release(CharacterBody by, float speed)
        {
            if (phase != Phase.Drag || dragBy != by) return;
            dragBy = null;
            Slam(speed);
        }

        private void GravityOff(bool off)
        {
            var motor = body ? body.characterMotor : null;
            if (!motor) return;
            if (antiGravity == off) return;
            var g = motor.gravityParameters;
            g.channeledAntiGravityGranterCount += off ? 1 : -1;
            motor.gravityParameters = g;
            antiGravity = off;
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive)
            {
                Destroy(this);
                return;
            }
            float t = Time.fixedTime;
            Vector3 v;
            switch (phase)
            {
                case Phase.Rise:
                    v = Vector3.up * riseSpeed;
                    if (t >= riseEnd) phase = hold ? Phase.Hold : Phase.Drift;
                    break;
                case Phase.Drift:
                    // a flyer hovers in the air for the rest of the float instead of sinking
                    v = flyer ? Vector3.zero : Vector3.down * driftSpeed;
                    if (t >= until) { Destroy(this); return; }
                    break;
                case Phase.Hold:
                    v = Vector3.zero;
                    if (t >= until + 1f) { Destroy(this); return; }     // a safety net: whoever held it did not let go
                    break;
                case Phase.Drag:
                {
                    // dropped the caster, or the beam broke: fall off; otherwise pull toward it, keeping a 2.5 m gap
                    Vector3 d = dragBy ? dragBy.corePosition - body.corePosition : Vector3.zero;
                    d.y = 0f;
                    float gap = d.magnitude - 2.5f;
                    v = Vector3.down * slamSpeed + (gap > 0f ? d.normalized * Mathf.Min(gap / Time.fixedDeltaTime, 60f) : Vector3.zero);
                    bool landed = body.characterMotor && body.characterMotor.isGrounded && t > start + 0.05f;
                    if (t >= slamUntil || !dragBy || landed) { Destroy(this); return; }
                    break;
                }
                default:
                    v = Vector3.down * slamSpeed;
                    if (t >= slamUntil || (body.characterMotor && body.characterMotor.isGrounded && t > slamUntil - 0.95f)) { Destroy(this); return; }
                    break;
            }
            if (body.characterMotor)
            {
                var motor = body.characterMotor;
                motor.velocity = v;
                motor.moveDirection = Vector3.zero;             // no walking while held
                if (v.y > 0f && motor.isGrounded) motor.Motor.ForceUnground(0.1f);
            }
            else if (body.rigidbody)
            {
                body.rigidbody.velocity = v;
            }
        }

        private void OnDestroy() => GravityOff(false);
    }
}
