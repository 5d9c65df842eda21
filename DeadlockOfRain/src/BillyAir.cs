using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain
{
    /// Helpers for fighting in the air: picking a target, slamming, dragging and
    /// releasing bodies, and the dodge.
    public static class BillyAir
    {
        /// The first enemy inside `range` of the body, in the order `Fx.Enemies`
        /// gives them, that the world does not hide — optionally only one on screen.
        /// Returns null when there is none.
        public static HurtBox Nearest(CharacterBody body, float range, bool onScreen = false)
        {
            if (!body) return null;
            // Candidates come in whatever order Fx.Enemies returns, capped at 64, so "first" may
            // not be the closest.
            foreach (var hb in Fx.Enemies(body, body.corePosition, range, 64))
            {
                var target = hb.healthComponent.body;
                if (!target) continue;
                if (onScreen && !OnScreen(body, target.corePosition)) continue;
                // Blocked at the core: try the top of the body before giving up.
                if (Physics.Linecast(body.corePosition, target.corePosition,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    && Physics.Linecast(body.corePosition, target.corePosition + Vector3.up * target.radius,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    continue;
                return hb;
            }
            return null;
        }

        /// Whether a point is inside the viewport of the camera that follows this body.
        /// With no such camera, the body *is* the eye: anything in front of where it
        /// aims counts as on screen.
        public static bool OnScreen(CharacterBody body, Vector3 point)
        {
            foreach (var rig in CameraRigController.readOnlyInstancesList)
            {
                if (!rig || rig.target != body.gameObject || !rig.sceneCam) continue;
                var v = rig.sceneCam.WorldToViewportPoint(point);
                // z > 0 keeps points behind the camera from counting as on screen.
                return v.z > 0f && v.x >= 0f && v.x <= 1f && v.y >= 0f && v.y <= 1f;
            }
            Vector3 fwd = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
            // Anything within 90° of the aim counts.
            return Vector3.Dot(fwd, point - body.corePosition) > 0f;
        }

        /// Slam a body that was just hit downward — server only, through a lift
        /// component attached to the victim.
        public static void SlamDown(HealthComponent hc, float speed)
        {
            if (!hc || !hc.body || !NetworkServer.active) return;
            var p = hc.body.GetComponent<DlrLift>();
            // An existing lift is reused, so a body never gets a second one.
            if (!p) p = hc.body.gameObject.AddComponent<DlrLift>();
            p.Slam(speed);
        }

        /// Drag a body along with `by` — server only. Does nothing when the victim
        /// or the dragger is already gone.
        public static void DragDown(HealthComponent hc, CharacterBody by, float speed)
        {
            if (!hc || !hc.body || !by || !NetworkServer.active) return;
            var p = hc.body.GetComponent<DlrLift>();
            if (!p) p = hc.body.gameObject.AddComponent<DlrLift>();
            p.Drag(by, speed);
        }

        /// Release every body the caster still holds.
        public static void LetGo(CharacterBody by, float speed)
        {
            if (!by || !NetworkServer.active) return;
            // Every active DlrLift in the scene gets the call, with the caster passed along.
            foreach (var p in Object.FindObjectsOfType<DlrLift>()) p.Release(by, speed);
        }

        /// Mid-air: the body is not grounded, or it is still on the upswing of a
        /// bounce, whose velocity has not crossed zero yet.
        public static bool InAir(CharacterBody body)
        {
            var m = body ? body.characterMotor : null;
            // Upward speed over 1 m/s counts as airborne even while grounded.
            return m != null && (!m.isGrounded || m.velocity.y > 1f);
        }

        /// Inside the combo window: the hero has dodges, and is either off the
        /// ground or still before the combo deadline.
        public static bool InCombo(CharacterBody body)
        {
            var rt = body ? body.GetComponent<HeroRuntime>() : null;
            return rt != null && rt.Dodges > 0 &&
                ((body.characterMotor && !body.characterMotor.isGrounded) || Time.time < rt.ComboUntil);
        }

        /// Start the dodge, in whatever direction the player is holding (or aiming,
        /// with no input).
        public static bool TryDodge(CharacterBody body)
        {
            var rt = body ? body.GetComponent<HeroRuntime>() : null;
            // Only the body this client has authority over can dodge, and only with a dodge left.
            if (rt == null || !body.hasEffectiveAuthority || rt.DodgesLeft <= 0) return false;
            var sm = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            // The dodge is only taken from the main state, so it never cuts into a running skill
            // state.
            if (sm == null || !(sm.state is EntityStates.GenericCharacterMain)) return false;
            // Standing still, the dodge goes where the player is looking; when
            // moving, it follows the input instead.
            var input = body.inputBank;
            var dir = input ? input.aimDirection : body.transform.forward;
            // Move input counts once its magnitude is above about 0.32. The move direction is
            // flattened, while the aim direction keeps its pitch.
            if (input && input.moveVector.sqrMagnitude > 0.1f) { dir = input.moveVector; dir.y = 0f; }
            sm.SetNextState(new DeadlockOfRain.States.BillyDodge { Dir = dir.normalized });
            return true;
        }
    }
}
