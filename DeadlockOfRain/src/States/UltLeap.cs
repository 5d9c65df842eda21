using DeadlockOfRain.Sheets;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using System;
using UnityEngine;

namespace DeadlockOfRain.States
{
    // Rise, pick a landing spot, dive onto it.
    [Kind("ult_leap")]
    public sealed class UltLeap : UltState
    {
        private enum Phase { Rise, Hover, Dive, Done }
        private Phase phase;
        private float phaseStart;
        private int loop;
        private Vector3 target;
        private GameObject reticle, trail;
        private Vector3 lastPos;

        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            // No fall damage from the dive.
            characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            Vfx.Play(row.Vfx, "cast", characterBody.footPosition, row.Radius);
            if (anim) anim.Override("ult_start", row.Interval);
            // Snap him into the air.
            if (characterMotor)
            {
                characterMotor.Motor.ForceUnground();
                characterMotor.velocity = Vector3.up * row.Speed * 0.6f;
            }
            loop = Fx.Loop(row.Id, transform.position);
            target = characterBody.footPosition;
        }

        private Vector3 AimPoint()
        {
            // Spherecast rather than a hair-thin ray: gives a little padding so the player doesn't
            // need precision. The nearest hit that is not an ally decides.
            var aim = GetAimRay();
            Vector3 p = aim.origin + aim.direction * row.Range;
            var hits = Physics.SphereCastAll(aim, 0.5f, row.Range * 2f,
                LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
            foreach (var h in hits)
            {
                var hb = h.collider.GetComponent<HurtBox>();
                if (!hb || (hb.healthComponent && hb.healthComponent.body &&
                    hb.healthComponent.body.teamComponent.teamIndex != teamComponent.teamIndex))
                { p = hb ? hb.healthComponent.body.footPosition : h.point; break; }
            }
            Vector3 d = p - transform.position; d.y = 0;
            if (d.magnitude > row.Range) p = transform.position + d.normalized * row.Range;
            // Clamp to the ground below that point, so the dive has somewhere to land.
            Vector3 s = p + Vector3.up * 3f;
            if (Physics.Raycast(s, Vector3.down, out var g, 300f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                p = g.point;
            return p;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!characterMotor) { if (isAuthority) outer.SetNextStateToMain(); return; }
            if (isAuthority) characterMotor.moveDirection = Vector3.zero;
            float t = fixedAge - phaseStart;
            switch (phase)
            {
                case Phase.Rise:
                    // Speed eases off as it climbs into position.
                    if (isAuthority) characterMotor.velocity =
                        Vector3.up * (row.Speed * 0.6f * Mathf.Clamp01(1f - t / row.Interval) + 2f);
                    if (t >= row.Interval)
                    {
                        phase = Phase.Hover; phaseStart = fixedAge;
                        if (anim) anim.Override("ult_loop", row.Duration, true);
                        target = AimPoint();
                        reticle = Vfx.Play(row.Vfx, "aim", target, row.Radius);
                    }
                    break;

                case Phase.Hover:
                    // Bob gently in place while the player aims.
                    if (isAuthority)
                        characterMotor.velocity = Vector3.up * Mathf.Sin(t * 3f) * 0.6f;
                    target = AimPoint();
                    // The ring follows the aim, so the player can see exactly where the dive will land.
                    if (reticle) reticle.transform.position = target;

                    bool reaim = isAuthority ? (inputBank && inputBank.skill1.justPressed) : Falling();
                    bool found = LorviroTest.Active && t >= row.MinDuration + 0.5f;
                    if (t >= row.Duration || (t >= row.MinDuration && (reaim || found)))
                    {
                        phase = Phase.Dive; phaseStart = fixedAge;
                        Fx.Sound(row.Id, "hit", transform.position);
                        if (anim) anim.Override("ult_end", 0.6f);
                        // Held on the caster, not left behind at the target.
                        trail = Vfx.Play(row.Vfx, "loop", transform.position, row.Radius, transform);
                    }
                    break;

                case Phase.Dive:
                    // Dive at the landing point.
                    if (isAuthority) characterMotor.velocity =
                        (target - transform.position).normalized * row.Speed;
                    if (reticle) reticle.transform.position = target;
                    // Lands on touching ground, on reaching the point, or when the dive runs too long.
                    bool landed = (characterMotor.isGrounded && t > 0.1f)
                               || Vector3.Distance(transform.position, target) < 1.5f
                               || t > 3f;
                    if (landed) { Slam(); if (isAuthority) outer.SetNextStateToMain(); }
                    break;
            }
        }

        // True once he drops faster than the threshold since the last tick.
        private bool Falling()
        {
            Vector3 cur = transform.position;
            bool falling = lastPos != Vector3.zero &&
                (lastPos.y - cur.y) / Time.fixedDeltaTime > row.Speed * 0.4f;
            lastPos = cur;
            return falling;
        }

        private void Slam()
        {
            phase = Phase.Done;
            Vector3 at = characterBody.footPosition;
            Fx.Impact(row.Effect, at, row.Radius);
            Vfx.Play(row.Vfx, "hit", at, row.Radius);
            Fx.Sound(row.Id, "end", at);
            if (Server)
            {
                Fx.Blast(characterBody, at, row.Radius, Coef, row.ProcCoefficient);
                // Stun everything caught in the blast.
                foreach (var hb in Fx.Enemies(characterBody, at, row.Radius, 64))
                    Fx.Stun(hb.healthComponent, row.StunDuration);
            }
            if (characterMotor) characterMotor.velocity = Vector3.zero;
        }

        public override void OnExit()
        {
            DeadlockAudio.Stop(loop);
            Vfx.Stop(reticle); Vfx.Stop(trail, 0.4f);
            // Survivors that ignore fall damage anyway keep the flag.
            if (!Survivors.NoFallDamage(characterBody))
                characterBody.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
            if (phase != Phase.Done && Server) Slam();
            if (anim) anim.StopOverride();
            base.OnExit();
        }
    }
}
