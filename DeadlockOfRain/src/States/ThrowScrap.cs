/*
 * Aims and throws a lobbed scrap in two states. ThrowScrap shows a marker on the authority,
 * redraws the predicted arc from DlrLob.Predict every frame, and on a skill press switches to
 * ScrapThrow with the same row. ScrapThrow launches once at 30% of its attack-speed-scaled
 * duration, or on exit if it was cut short. ScrapAim supplies both states with the launch point
 * and the direction toward whatever the crosshair hits.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    internal static class ScrapAim
    {
        /// <summary>
        /// Launches from the muzzle unless world geometry lies between the aim origin and the
        /// muzzle; then it uses the aim origin, so the scrap doesn't start behind a wall.
        /// </summary>
        public static Vector3 From(CharacterBody body, Vector3 muzzle)
        {
            var origin = body.inputBank ? body.inputBank.aimOrigin : body.corePosition;
            return Physics.Linecast(origin, muzzle, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? origin
                : muzzle;
        }

        /// <summary>
        /// Casts 200 units along the aim, sorted nearest first because RaycastAll returns hits in
        /// no order, and takes the first hit that isn't a same-team hurt box; with no such hit the
        /// point 200 away is used.
        /// </summary>
        public static Vector3 Dir(CharacterBody body, Ray aim, Vector3 from)
        {
            var point = aim.GetPoint(200f);
            var hits = Physics.RaycastAll(
                aim, 200f,
                LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var hit in hits)
            {
                var hurt = hit.collider.GetComponent<HurtBox>();
                if (hurt && hurt.healthComponent && hurt.healthComponent.body
                    && hurt.healthComponent.body.teamComponent.teamIndex == body.teamComponent.teamIndex) continue;
                point = hit.point;
                break;
            }
            var raw = point - from;
            // Falls back to the aim direction when the launch point is within 0.1 of the target
            // point.
            return raw.sqrMagnitude > 0.01f ? raw.normalized : aim.direction;
        }
    }

    [Kind("lob_scrap")]
    public sealed class ThrowScrap : DlrState
    {
        private readonly List<Vector3> path = new List<Vector3>();
        private GameObject marker;
        private int readyLoop;

        public override void OnEnter()
        {
            base.OnEnter();
            characterBody.SetAimTimer(2f);
            Fx.Sound(row.Id + "/ready", "cast", transform.position);
            if (isAuthority)
            {
                // Only the authority gets the marker and ready loop, so Update does nothing
                // elsewhere.
                marker = Vfx.Play(row.Vfx, "aim", transform.position, row.Radius);
                readyLoop = Fx.Loop(row.Id + "/ready", transform.position);
            }
        }

        public override void Update()
        {
            base.Update();
            if (!marker) return;
            var from = ScrapAim.From(characterBody, MuzzlePos(false));
            var landing = DlrLob.Predict(characterBody, row, from, ScrapAim.Dir(characterBody, GetAimRay(), from), path);
            Vfx.SetArc(marker, path, landing);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            characterBody.SetAimTimer(2f);
            bool bot = LorviroTest.Active || DpsBench.Active;
            // Presses in the first 0.1 s are ignored; under a test harness the throw fires at 0.8
            // s instead.
            if (inputBank && fixedAge > 0.1f && (inputBank.skill1.justPressed || inputBank.skill2.justPressed)
                || bot && fixedAge >= 0.8f)
            {
                outer.SetNextState(new ScrapThrow { RowOverride = row });
            }
        }

        public override void OnExit()
        {
            Vfx.Stop(marker, 0.1f);
            DeadlockAudio.Stop(readyLoop);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    public sealed class ScrapThrow : DlrState
    {
        private bool thrown;
        private Vector3 ownerFrom;

        public override void OnEnter()
        {
            base.OnEnter();
            // A Duration of 1 at attack speed 2 gives 0.5 s, with the release at 0.15 s.
            dur = row.Duration / attackSpeedStat;
            if (isAuthority)
            {
                var from = ScrapAim.From(characterBody, MuzzlePos(false));
                // The launch point is stored relative to the core position and serialized, so
                // other peers rebuild it on their own copy of the body.
                ownerFrom = from - characterBody.corePosition;
                OwnerAim = ScrapAim.Dir(characterBody, GetAimRay(), from);
            }
            if (anim) anim.Gesture("secondary", 1.4f);
            Sound("cast");
            characterBody.SetAimTimer(2f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!thrown && fixedAge >= dur * 0.3f) Throw();
            if (fixedAge >= dur && isAuthority) outer.SetNextStateToMain();
        }

        private void Throw()
        {
            thrown = true;
            // Peers that received no offset compute the launch point themselves.
            var from = isAuthority || ownerFrom == Vector3.zero
                ? ScrapAim.From(characterBody, MuzzlePos(false))
                : characterBody.corePosition + ownerFrom;
            DlrScrap.Launch(characterBody, row, from, OwnerAim != Vector3.zero ? OwnerAim : ThrowDir, Server);
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(ownerFrom);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            ownerFrom = reader.ReadVector3();
        }

        public override void OnExit()
        {
            // An exit before the release still throws; the row check skips the throw when no row
            // was set.
            if (!thrown && row != null) Throw();
            base.OnExit();
        }
    }
}
