/*
 * Splits a placed punch into two states. PlacePunch, on the authority, shows a ring that follows
 * AimPoint every frame and is scaled by RadiusAt. A primary press, or half a second under a test
 * target, moves to PunchStrike with the aimed point. A secondary or special press after 0.15 s
 * refunds the stock and cancels. PunchStrike fixes the radius on the authority and sends point and
 * radius to other sides. It then plants the punch everywhere and returns to main after 0.3 s.
 */
using RoR2;
using UnityEngine; using UnityEngine.Networking;
using EntityStates;
using DeadlockOfRain.Sheets;
using DeadlockOfRain;

namespace DeadlockOfRain.States {

    // `placed_punch` puts a marker where you are aiming; the primary then strikes there.
    [Kind("placed_punch")]
    public sealed class PlacePunch : DlrState {
        /// <summary>
        /// The ring and loop are created only on the authority, so Update does nothing elsewhere.
        /// </summary>
        GameObject ring; int loop;
        public override void OnEnter() {
            base.OnEnter();
            characterBody.SetAimTimer(2);
            if (!isAuthority) return;
            ring = Vfx.Play(row.Vfx, "aim", AimPoint(characterBody, row.Range), row.Radius);
            loop = Fx.Loop(row.Id, transform.position);
        }

        // Where an aim lands, in the order things are hit. The first enemy's feet rather than where the
        // line crossed their collider.
        public static Vector3 AimPoint(CharacterBody body, float range) {
            var ray = body.inputBank.GetAimRay();
            var pos = ray.origin + ray.direction * range;
            // The cast runs to twice the range so a surface just past range still gives a point;
            // the horizontal clamp below brings it back.
            var hits = UnityEngine.Physics.SphereCastAll(ray, 0.3f, range * 2f,
                LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore);
            // SphereCastAll returns hits in no set order, so they are sorted nearest first.
            System.Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
            TeamIndex friend = body.teamComponent.teamIndex;
            foreach (var h in hits) {
                HurtBox hb = h.collider.GetComponent<HurtBox>();
                // A hit stops the search when it has no HurtBox, meaning world geometry, or when
                // it belongs to a body on another team. Allied hurtboxes are passed through.
                if (!hb || (hb.healthComponent && hb.healthComponent.body
                        && hb.healthComponent.body.teamComponent.teamIndex != friend)) {
                    pos = hb ? hb.healthComponent.body.footPosition : h.point; break;
                }
            }
            // Clamped horizontally to the range it is aimed with; the height is kept.
            var feet = body.footPosition;
            // Example: with range 20, a point 30 m away horizontally and 5 m above the feet
            // becomes 20 m out along the same heading and still 5 m up.
            var along = pos - feet; along.y = 0;
            if (along.magnitude > range)
                pos = feet + along.normalized * range + Vector3.up * (pos.y - feet.y);
            // If DlrPuddle.Floor finds ground below a point 2 m higher, the point is snapped onto
            // it.
            if (DlrPuddle.Floor(pos + Vector3.up * 2f, out Vector3 floor)) pos = floor;
            return pos;
        }
        // How wide the punch would be standing where it is aimed.
        public static float RadiusAt(SkillRow row, Vector3 point)
            => row.Radius * (row.PuddleMult > 0 && DlrPuddle.On(point) ? row.PuddleMult : 1);
        /// <summary>
        /// Starts at -1 so the first Update always sets the scale.
        /// </summary>
        float shown = -1;

        public override void Update() {
            base.Update();
            if (!ring) return;
            Vector3 at = AimPoint(characterBody, row.Range);
            ring.transform.position = at;
            float now = RadiusAt(row, at);
            // The ring was played at row.Radius, so its scale is the ratio to that; the 0.1 floor
            // avoids dividing by zero. Example: Radius 4 and PuddleMult 1.5 on a puddle give 6, a
            // scale of 1.5.
            if (now != shown) { shown = now; ring.transform.localScale = Vector3.one * now / Mathf.Max(0.1f, row.Radius); }
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (!isAuthority) return;
            characterBody.SetAimTimer(2);
            // A test target has no input, and nothing would ever release this.
            bool bot = LorviroTest.Active || DpsBench.Active;
            // && binds tighter than ||. The strike fires on a primary press when there is an input
            // bank, or for a test target once 0.5 s have passed.
            if (inputBank && inputBank.skill1.justPressed || (bot && fixedAge >= 0.5f)) {
                outer.SetNextState(new PunchStrike { RowOverride = row, Point = AimPoint(characterBody, row.Range) });
                return;
            }
            // Presses in the first 0.15 s are ignored. After that, cancelling returns the stock
            // before going back to main.
            if (!bot && inputBank && (inputBank.skill2.justPressed || inputBank.skill4.justPressed)
                    && fixedAge > 0.15f) { RefundStock(); outer.SetNextStateToMain(); }
        }

        public override void OnExit() { Vfx.Stop(ring, 0.1f); DeadlockAudio.Stop(loop); base.OnExit(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    public sealed class PunchStrike : DlrState {
        public Vector3 Point;
        float radius;

        public override void OnEnter() {
            base.OnEnter();
            // Authority chooses, so a client that never saw the ring still lands the right size.
            if (isAuthority) radius = PlacePunch.RadiusAt(row, Point);
            if (anim) anim.Gesture("special", 1);
            characterBody.SetAimTimer(1);
            // A zero radius falls back to row.Radius.
            DlrPunch.Plant(characterBody, row, Point, radius > 0 ? radius : row.Radius, Server);
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= 0.3f) outer.SetNextStateToMain();
        }

        /// <summary>
        /// The write order must match OnDeserialize.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Point); writer.Write(radius); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Point = reader.ReadVector3(); radius = reader.ReadSingle(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
