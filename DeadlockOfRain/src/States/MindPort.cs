using System;
using DeadlockOfRain.States;
using EntityStates;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States
{
    // Project Mind: a free-aim ground marker out to range; on confirm (any skill
    // key or jump, or the end of the aim window) the caster is teleported there.
    // An invalid aim returns the charge.
    [Kind("mind_port")]
    public sealed class MindPort : DlrState
    {
        GameObject marker;
        Vector3 point;
        bool valid, gone;

        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            if (isAuthority)
            {
                valid = AimPoint(out point);
                marker = Vfx.Play(row.Vfx, "aim", point, row.Radius);
                if (marker) marker.SetActive(valid);
            }
        }

        bool AimPoint(out Vector3 p)
        {
            var aim = GetAimRay();
            p = aim.origin + aim.direction * row.Range;
            const float rayRadius = 0.3f;
            var hits = Physics.SphereCastAll(aim, rayRadius, row.Range,
                LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
            foreach (var hit in hits)
            {
                var hurtBox = hit.collider.GetComponent<HurtBox>();
                // Stop at the first wall or other body; the caster's own hurtboxes
                // pass through.
                if (!hurtBox || (hurtBox.healthComponent && hurtBox.healthComponent.body &&
                    hurtBox.healthComponent.body != characterBody))
                {
                    p = hit.point;
                    if (hurtBox)
                    {
                        // Land on the near side of the body, clear of both radii.
                        var dir = aim.direction; dir.y = 0f;
                        var body = hurtBox.healthComponent.body;
                        p = body.footPosition - dir.normalized * (body.radius + characterBody.radius + 0.5f);
                        break;
                    }
                    p = p - aim.direction * (characterBody.radius + 0.2f);
                    break;
                }
            }

            var from = transform.position;
            var d = p - from; d.y = 0f;
            if (d.magnitude > row.Range)
                p = from + d.normalized * row.Range + Vector3.up * (p.y - from.y);

            // Look down from just above the point: the teleport lands on the floor
            // there; no floor means no valid landing.
            if (!Physics.Raycast(p + Vector3.up * 2f, Vector3.down, out var floor, 60f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return false;
            p = floor.point;
            return true;
        }

        // Any skill key or jump confirms the blink.
        bool AnyKey()
        {
            if (!inputBank) return false;
            return inputBank.skill1.justPressed || inputBank.skill2.justPressed
                || inputBank.skill3.justPressed || inputBank.skill4.justPressed
                || inputBank.jump.justPressed;
        }

        // The marker IS the landing — what you see is where you go.
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (row == null || !isAuthority) return;
            valid = AimPoint(out point); // Go() reads the same fields on any path
            if (marker) { marker.SetActive(valid); marker.transform.position = point; }
            // The bot never backs out: it confirms after a short aim.
            var bot = (LorviroTest.Active || DpsBench.Active) && fixedAge >= 0.8f;
            if ((fixedAge >= row.MinDuration && (AnyKey() || bot)) || fixedAge >= row.Duration) Go();
        }

        // Committed: go to the marker, or hand the charge back.
        void Go()
        {
            if (gone) return;
            gone = true;
            if (valid)
            {
                var from = characterBody.footPosition;
                TeleportHelper.TeleportBody(characterBody, point, false);
                if (characterMotor) characterMotor.velocity = Vector3.zero;
                Relay.Vfx(row.Vfx, "end", from, row.Radius);
                Relay.Vfx(row.Vfx, "hit", point, row.Radius);
                Relay.Sound(row.Id, "end", from);
                Relay.Sound(row.Id, "hit", point);
                if (anim) anim.Gesture("utility", 1.5f);
                LorviroTest.Report("project-mind", true, characterBody.baseNameToken);
            }
            else
            {
                Sound("reload"); // refund cue
                RefundStock();
            }
            outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            Vfx.Stop(marker, 0.1f);
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Pain;
    }
}
