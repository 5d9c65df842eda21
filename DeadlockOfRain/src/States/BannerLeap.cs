using EntityStates;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States
{
    /// <summary>
    /// Big Bang's jump: wind up (glowing), launch toward a point picked along the aim ray, land with a slam,
    /// and leave a banner where he lands.
    ///
    /// The destination is the first enemy or piece of terrain the aim sphere-cast meets. If there is none,
    /// it is the range cap along the aim. Either way it is clamped to range and settled on the ground.
    /// </summary>
    [Kind("banner_leap")]
    public sealed class BannerLeap : DlrState
    {
        private enum Phase { WindUp, Leap, Done }
        private Phase phase;
        private float leapAt;
        private int loop;
        private GameObject trail;

        // The point he commits to. Chosen once on entry, then locked.
        private Vector3 target;
        private Vector3 flatVel;

        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            // Until he lands: no fall damage from the leap.
            characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            if (anim)
            {
                anim.ShowProps(true);
                anim.Override("special_start", row.MinDuration + 0.1f);
            }

            Vfx.Play(row.Vfx, "cast", characterBody.corePosition + Vector3.up, row.Radius, transform);
            // Only the authority picks the target. Elsewhere it stays zero, and only the
            // authority's Launch reads it.
            if (isAuthority) target = AimPoint();
        }

        // ---- Target selection ------------------------------------------------------------------

        private Vector3 AimPoint()
        {
            // A sphere along the live aim ray. If it catches an enemy or terrain first, that is the
            // destination. If not, fall back to the range cap along the ray and settle it on the ground.
            Ray ray = GetAimRay();
            Vector3 fallback = ray.origin + ray.direction * row.Range;
            Ray cone = ray;

            // The cast runs to twice the range, so a wall or enemy just past the cap still counts
            // as the destination and is then pulled back by the clamp below.
            RaycastHit[] hits = Physics.SphereCastAll(cone, 0.5f, row.Range * 2f,
                LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore);
            // SphereCastAll returns hits in no set order. Sorting nearest-first makes the break
            // below take the closest valid hit.
            System.Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));

            Vector3 point = fallback;
            foreach (var hit in hits)
            {
                HurtBox hurtBox = hit.collider.GetComponent<HurtBox>();
                // Terrain (no HurtBox) and enemy-team bodies qualify. His own and allied hurtboxes
                // are passed over, as is any hurtbox without a body.
                if (!hurtBox || (hurtBox.healthComponent && hurtBox.healthComponent.body &&
                    hurtBox.healthComponent.body.teamComponent.teamIndex != teamComponent.teamIndex))
                {
                    // For an enemy he lands at its feet, not at the spot on its collider the
                    // sphere touched.
                    point = hurtBox ? hurtBox.healthComponent.body.footPosition : hit.point;
                    break;
                }
            }

            // Clamp to range and put it on the ground so it's a landing spot, not a wall or a ceiling.
            Vector3 flat = point - transform.position;
            flat.y = 0f;
            if (flat.magnitude > row.Range)
                point = transform.position + flat.normalized * row.Range + Vector3.up * (point.y - transform.position.y);

            Vector3 probe = point + Vector3.up * 3f;
            // The probe starts 3 above and reaches 60 down. If no ground is found the point is
            // used as it is.
            if (Physics.Raycast(probe, Vector3.down, out RaycastHit ground, 60f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                point = ground.point;
            return point;
        }

        // ---- Flow ------------------------------------------------------------------------------

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!characterMotor)
            {
                if (isAuthority) outer.SetNextStateToMain();
                return;
            }

            switch (phase)
            {
                case Phase.WindUp:
                    if (isAuthority)
                    {
                        // Held before the leap: rooted, still glowing.
                        characterMotor.moveDirection = Vector3.zero;
                        Vector3 v = characterMotor.velocity;
                        v.x *= 0.5f;
                        v.z *= 0.5f;
                        // Horizontal drift halves every tick, and downward speed is zeroed each
                        // tick so he hangs instead of falling during the wind-up.
                        v.y = Mathf.Max(v.y, 0f);
                        characterMotor.velocity = v;
                    }

                    // Every peer switches phase so sound, loop and trail play everywhere. Only the
                    // authority launches.
                    if (fixedAge >= row.MinDuration)
                    {
                        phase = Phase.Leap;
                        leapAt = fixedAge;
                        Fx.Sound(row.Id + "/jump", "cast", transform.position);
                        loop = Fx.Loop(row.Id, transform.position);
                        if (anim) anim.Override("special_loop", row.Duration, true);
                        trail = Vfx.Play(row.Vfx, "loop", transform.position, row.Radius, transform);
                        if (isAuthority) Launch();
                    }
                    break;

                case Phase.Leap:
                    // One arc. Flight holds momentum and gives a little air control. The landing is the slam,
                    // on touchdown or at the timeout.
                    float air = fixedAge - leapAt;

                    if (isAuthority)
                    {
                        Vector3 steer = inputBank ? inputBank.moveVector : Vector3.zero;
                        steer.y = 0f;
                        // Air control adds up in flatVel and never decays: 10 units/s² toward the
                        // input.
                        flatVel += steer * 10f * Time.fixedDeltaTime;
                        // Vertical speed is left to the motor so gravity still shapes the arc.
                        characterMotor.velocity = new Vector3(flatVel.x, characterMotor.velocity.y, flatVel.z);
                        characterMotor.moveDirection = Vector3.zero;
                    }

                    // The 0.15 s grace keeps the launch tick, while still grounded, from counting
                    // as a landing.
                    if ((characterMotor.isGrounded && air > 0.15f) || air >= row.Duration)
                    {
                        Slam();
                        if (isAuthority) outer.SetNextStateToMain();
                    }
                    break;
            }
        }

        private void Launch()
        {
            Vector3 start = transform.position;
            // Horizontal distance only. Time-to-target follows the real flat distance at the leap speed.
            Vector3 flat = target - start;
            flat.y = 0f;

            // Positive gravity magnitude; Physics.gravity.y is negative.
            float gravity = -Physics.gravity.y * characterMotor.gravityScale * characterMotor.gravityMultiplier;
            // Flat 30 at Speed 40 gives 0.75 s. The floor is 0.45 s, and the ceiling of 85% of
            // Duration lets the arc land before the timeout slam.
            float time = Mathf.Clamp(flat.magnitude / Mathf.Max(1f, row.Speed), 0.45f, row.Duration * 0.85f);
            float drop = target.y - start.y;   // usually 0, or the short descend down to the aim point

            Vector3 v = flat / time;
            // This solves drop = v.y·t − ½·g·t². With drop 0, g 30 and t 0.75, v.y is 11.25.
            v.y = drop / time + 0.5f * gravity * time;

            // Hop clear of the ground before taking the arc.
            characterMotor.Motor.ForceUnground(0.1f);
            characterMotor.velocity = v;
            flatVel = new Vector3(v.x, 0f, v.z);
        }

        // ---- The landing -----------------------------------------------------------------------

        private void Slam()
        {
            // Phase is set first so OnExit does not slam a second time.
            phase = Phase.Done;
            Vector3 at = characterBody.footPosition;
            Vector3 dir = characterDirection ? characterDirection.forward : transform.forward;

            if (anim)
            {
                anim.Override("special", 0.7f);
            }
            Vfx.Play(row.Vfx, "hit", at, row.Reach);
            Sound("hit");
            RatBurst.Play(at, row.Reach);

            // The banner itself.
            RatBanner.Plant(row, at, dir);

            if (characterMotor) characterMotor.velocity = Vector3.zero;

            LorviroTest.Report("banner-slam", true, characterBody.baseNameToken);
            // Effects and the banner run on every peer. Damage and stun run only on the server.
            if (!Server) return;

            // Terrain between his chest and a body blocks the blow.
            Vector3 chest = at + Vector3.up * 1.5f;
            foreach (HurtBox hurtBox in Fx.Enemies(characterBody, at, row.Reach))
            {
                CharacterBody body = hurtBox.healthComponent.body;
                Vector3 p = body ? body.corePosition : hurtBox.transform.position;
                if (Physics.Linecast(chest, p, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;

                Vector3 offset = p - at;
                offset.y = 0f;
                // A hit is direct if it is within Radius plus the body's radius horizontally,
                // otherwise it is splash. The percentages become coefficients, so 250 means 2.5.
                bool direct = offset.magnitude <= row.Radius + (body ? body.radius : 0f);
                Fx.Hit(characterBody, hurtBox, (direct ? row.DamagePct : row.SplashPct) / 100f, row.ProcCoefficient, p);
                // Champions take the stun scaled by the boss multiplier.
                if (body) Fx.Stun(hurtBox.healthComponent, row.StunDuration * (body.isChampion ? row.BossMult : 1f));
            }
        }

        // ---- Lifecycle -------------------------------------------------------------------------

        public override void OnExit()
        {
            DeadlockAudio.Stop(loop);
            Vfx.Stop(trail, 0.4f);
            // Leaving before touchdown, even during the wind-up, still slams and plants the
            // banner.
            if (phase != Phase.Done) Slam();
            // The no-fall-damage flag is granted for the leap; keep it if the survivor ignores fall damage anyway.
            if (!Survivors.NoFallDamage(characterBody)) characterBody.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
            if (anim)
            {
                anim.StopOverride();
                anim.ShowProps(false);
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>
    /// Bang's ULT: starts the swarm around him, then hands control back shortly after.
    /// </summary>
    [Kind("ult_swarm")]
    public sealed class UltSwarm : UltState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            Vfx.Play(row.Vfx, "cast", characterBody.footPosition, 2f);
            if (anim && anim.HasClip("ult_start")) anim.Gesture("ult_start", 1f);
            RatSwarm.Begin(characterBody, row);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The state ends 0.3 s in. Nothing here stops the swarm when it exits.
            if (fixedAge >= 0.3f && isAuthority) outer.SetNextStateToMain();
        }
    }
}
