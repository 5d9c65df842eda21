using DeadlockOfRain.Sheets;
using DeadlockOfRain.States;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    // Place Punch: a marker that follows aim; on trigger the strike lands on it.
    [Kind("placed_punch")]
    public sealed class PlacePunch : DlrState
    {
        GameObject ring;
        int loop;
        float shown = -1f;

        public override void OnEnter()
        {
            base.OnEnter();
            characterBody.SetAimTimer(2f);
            // State exists everywhere so gesture + body flags resolve on spectating
            // clients; the ring and cue loop are local cosmetics.
            if (!isAuthority) return;
            ring = Vfx.Play(row.Vfx, "aim", AimPoint(characterBody, row.Range), row.Radius);
            loop = Fx.Loop(row.Id, transform.position);
        }

        // Where the punch would land: where the aim ray meets the first enemy it passes
        // through (their feet), else against the terrain along it, clamped to range.
        public static Vector3 AimPoint(CharacterBody body, float range)
        {
            var aim = body.inputBank.GetAimRay();
            var point = aim.origin + aim.direction * range;
            const float rayRadius = 0.3f; // SphereCast keeps the ring steady on bumpy meshes.
            var hits = Physics.SphereCastAll(aim, rayRadius, range * 2f,
                LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
            var team = body.teamComponent.teamIndex;
            foreach (var hit in hits)
            {
                var target = hit.collider.GetComponent<HurtBox>();
                if (!target || (target.healthComponent && target.healthComponent.body
                    && target.healthComponent.body.teamComponent.teamIndex != team))
                {
                    // An enemy hurtbox (or anything that isn't one -> terrain): stand
                    // the mark on their feet rather than on the aim ray.
                    point = target ? target.healthComponent.body.footPosition : hit.point;
                    break;
                }
            }

            // Clamp to range on the ground, keeping the height difference.
            var feet = body.footPosition;
            var ground = point - feet;
            ground.y = 0f;
            if (ground.magnitude > range)
                point = feet + ground.normalized * range + Vector3.up * (point.y - feet.y);

            // Snap to the walkable floor below the point.
            if (DlrPuddle.Floor(point + Vector3.up * 2f, out var floor))
                point = floor;
            return point;
        }

        // The realized effect radius at the point — radius only, the damage
        // coefficient never grows. This ring's scale and the strike's hit disc
        // both derive from it so they stay congruent.
        public static float RadiusAt(SkillRow row, Vector3 point) =>
            row.Radius * (row.PuddleMult > 0f && DlrPuddle.On(point) ? row.PuddleMult : 1f);

        public override void Update()
        {
            base.Update();
            if (!ring) return;
            var point = AimPoint(characterBody, row.Range);
            ring.transform.position = point;
            // Apply the puddle mult while it's being aimed too. The ring is a disc
            // we own, so scale its transform rather than re-emitting.
            var shown = RadiusAt(row, point);
            if (shown != this.shown)
            {
                this.shown = shown;
                ring.transform.localScale = Vector3.one * shown / Mathf.Max(0.1f, row.Radius);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            characterBody.SetAimTimer(2f); // keep the crosshair on the marked spot

            var bot = LorviroTest.Active || DpsBench.Active;
            if (inputBank && inputBank.skill1.justPressed || (bot && fixedAge >= 0.5f))
            {
                outer.SetNextState(new PunchStrike
                {
                    RowOverride = row,
                    Point = AimPoint(characterBody, row.Range)
                });
                return;
            }
            // The secondary or special key cancels with a refund.
            if (!bot && inputBank && (inputBank.skill2.justPressed || inputBank.skill4.justPressed)
                && fixedAge > 0.15f)
            {
                RefundStock();
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            Vfx.Stop(ring, 0.1f);
            DeadlockAudio.Stop(loop);
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // The instant strike at the marked point: damage + open + buffies, then return.
    public sealed class PunchStrike : DlrState
    {
        public Vector3 Point;
        float radius; // realized once on the authority and synced to peers

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority) radius = PlacePunch.RadiusAt(row, Point);
            if (anim) anim.Gesture("special", 1f);
            characterBody.SetAimTimer(1f);
            DlrPunch.Plant(characterBody, row, Point, radius > 0 ? radius : row.Radius, Server);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= 0.3f) outer.SetNextStateToMain();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(Point);
            writer.Write(radius);
        }
        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            Point = reader.ReadVector3();
            radius = reader.ReadSingle();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
