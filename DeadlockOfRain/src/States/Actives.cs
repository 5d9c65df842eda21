/*
 * Four skill states for one character. MindPort runs only on the authority. Each tick it aims a
 * landing point, checks that point for line of sight and standing room, and moves its preview
 * objects to match. When a key or the timeout commits, it hands a distance-scaled travel time and
 * the start and end points to MindTravel, or it refunds the stock if the point is not valid.
 * MindTravel hides the model and moves the body along an eased arc, then snaps the body onto the
 * end point when it exits. FullAuto refills the primary clip and adds a timed buff, and
 * UltTelekinesis lifts nearby enemies and plays the throw once its windup ends.
 */
using DeadlockOfRain.Sheets;
using EntityStates;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    /// Teleport with a preview: a ring and a ghost mark the landing point while the
    /// cast is held, and any skill or jump key commits the hop. Aiming runs on the
    /// authority only.
    [Kind("mind_port")]
    public sealed class MindPort : DlrState
    {
        /// <summary>
        /// Preview objects exist only on the authority. Place moves them and OnExit destroys them,
        /// so on other peers they stay null.
        /// </summary>
        private GameObject marker, ghost, link;
        private Vector3 point;
        /// <summary>
        /// valid holds the result of the latest AimPoint. gone makes sure Go acts only once, even
        /// if several ticks meet its conditions.
        /// </summary>
        private bool valid, gone;
        private const float GroundSnap = 2.5f;

        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            if (isAuthority)
            {
                // The point is aimed before the marker spawns, so the marker appears at the aimed
                // spot and not at the origin.
                valid = AimPoint(out point);
                marker = Vfx.Play(row.Vfx, "aim", point, row.Radius, null);
                ghost = Vfx.MindGhost(characterBody);
                if (ghost)
                {
                    link = new GameObject("WraithMindLink");
                    var mindLink = link.AddComponent<Vfx.MindLink>();
                    // The link starts at the muzzle when the body has one, and at the body's own
                    // transform otherwise.
                    mindLink.From = Fx.Muzzle(characterBody) ? Fx.Muzzle(characterBody) : transform;
                    mindLink.To = ghost.transform;
                }
                Place();
            }
        }

        bool AimPoint(out Vector3 p)
        {
            var aim = GetAimRay();
            // If nothing is hit, the point stays at full range along the aim ray.
            p = aim.origin + aim.direction * row.Range;

            // Walls, ramps and people, nearest first; the caster's own hurtboxes are skipped.
            var hits = Physics.SphereCastAll(aim, 0.3f, row.Range, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore);
            // SphereCastAll gives no order, so the hits are sorted by distance and the nearest
            // accepted one wins.
            System.Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
            foreach (var wall in hits)
            {
                var hurt = wall.collider.GetComponent<HurtBox>();
                // A hurtbox is kept only when it has a health component whose body is another
                // character. The caster's own hurtboxes and hurtboxes with no body fall through to
                // the next hit.
                if (hurt && !(hurt.healthComponent && hurt.healthComponent.body && hurt.healthComponent.body != characterBody)) continue;
                p = wall.point;
                // A character hit puts the landing in front of its feet, pulled back along the
                // flat aim by both radii plus 0.5. A target of radius 1 and a caster of radius 0.5
                // give 2 units short. Straight-down aim flattens to zero, which lands on the feet.
                // A wall hit backs off along the ray by the caster's radius plus 0.2.
                if (hurt)
                {
                    var flat = aim.direction; flat.y = 0f;
                    p = hurt.healthComponent.body.footPosition - flat.normalized * (hurt.healthComponent.body.radius + characterBody.radius + 0.5f);
                }
                else p -= aim.direction * (characterBody.radius + 0.2f);
                break;
            }

            var d = p - transform.position; d.y = 0f;
            // The distance is measured flat from the body, not from the aim origin. The clamp
            // keeps the height offset. With a range of 10, a point 12 away and 3 up becomes 10
            // away and still 3 up.
            if (d.magnitude > row.Range) p = transform.position + d.normalized * row.Range + Vector3.up * (p.y - transform.position.y);

            // Down to the ground the aim point sits on.
            if (Physics.Raycast(p + Vector3.up * 1f, Vector3.down, out var floor, 3.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) p = floor.point;

            return CanGo(characterBody, aim.origin, p);
        }

        /// No line of sight, or no room to stand on: the landing point is not valid.
        public static bool CanGo(CharacterBody body, Vector3 eye, Vector3 p)
        {
            // Something in the way between the eye and the landing point.
            var to = p + Vector3.up * 1f - eye;
            // The ray aims 1 unit above the landing point and stops 0.3 short, so the floor under
            // the target does not count as a block. Max(0, …) keeps the length from going
            // negative.
            if (Physics.Raycast(eye, to.normalized, out _, Mathf.Max(0f, to.magnitude - 0.3f), LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;

            // Room to stand.
            float r = body.radius * 0.8f;
            // With body radius 0.5, r is 0.4 and the sphere centres sit at 0.55 and 1.6. That
            // tests the space from 0.15 to 2.0 above the point, so touching the floor itself is
            // allowed.
            return !Physics.CheckCapsule(p + Vector3.up * (r + 0.15f), p + Vector3.up * Mathf.Max(r + 0.2f, 1.6f), r, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// The marker shows validity. The ghost and the link are shown only for a valid point, and
        /// the ghost faces the flat aim.
        /// </summary>
        void Place()
        {
            if (marker)
            {
                marker.transform.position = point;
                var m = marker.GetComponent<Vfx.MindMarker>();
                if (m) m.SetValid(valid);
            }
            if (ghost)
            {
                ghost.SetActive(valid);
                ghost.transform.position = point;
                var aim = GetAimRay().direction; aim.y = 0f;
                // Aim that is nearly vertical flattens to almost nothing, so the previous rotation
                // is kept rather than looking along a degenerate vector.
                if (aim.sqrMagnitude > 0.01f) ghost.transform.rotation = Quaternion.LookRotation(aim.normalized);
            }
            if (link) link.SetActive(valid);
        }

        /// Any skill key or jump commits the hop.
        bool AnyKey()
        {
            // With no input bank, only the Duration timeout can commit.
            if (!inputBank) return false;
            return inputBank.skill1.justPressed || inputBank.skill2.justPressed || inputBank.skill3.justPressed || inputBank.skill4.justPressed || inputBank.jump.justPressed;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (row == null || !isAuthority) return;

            valid = AimPoint(out point);
            Place();

            // Under the test harnesses the hop commits by itself; the timeout always commits.
            bool injected = (LorviroTest.Active || DpsBench.Active) && fixedAge >= 0.8f;
            // Read this as (age ≥ MinDuration and (key or harness)) or age ≥ Duration. Keys
            // pressed before MinDuration are ignored, and Duration always commits.
            if (fixedAge >= row.MinDuration && (AnyKey() || injected) || fixedAge >= row.Duration) Go();
        }

        void Go()
        {
            if (gone) return;
            gone = true;
            if (valid)
            {
                var from = characterBody.footPosition;
                // Travel time scales with distance, up to the full interval.
                float dist = Vector3.Distance(from, point);
                // Example: a distance of 10, Range 20 and Interval 1 give 0.5. A distance of 4
                // gives 0.2, which is raised to MinTime 0.4. A Range below 1 counts as 1, and an
                // Interval of zero or less always gives MinTime.
                float time = row.Interval > 0f ? Mathf.Clamp(dist / Mathf.Max(1f, row.Range) * row.Interval, MindTravel.MinTime, row.Interval) : MindTravel.MinTime;
                LorviroTest.Report("project-mind", true, characterBody.baseNameToken);
                // From, To and Time are set before the state is entered, so MindTravel's
                // serializer sends them.
                outer.SetNextState(new MindTravel { RowOverride = row, From = from, To = point, Time = time });
            }
            else
            {
                Sound("reload");
                // An invalid point spends nothing: the stock is refunded and the body goes
                // straight back to the main state.
                RefundStock();
                LorviroTest.Report("project-mind-refused", true, characterBody.baseNameToken);
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            // Runs on every peer. The null checks cover peers where no preview objects were made.
            Vfx.Stop(marker, 0.1f);
            if (ghost) Object.Destroy(ghost);
            if (link) Object.Destroy(link);
            base.OnExit();
        }

        public bool AimValid => valid;

        /// <summary>
        /// Pain lets a hit or a stun cancel the aiming, which goes through OnExit cleanup without
        /// travelling.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Pain;
    }

    /// The move itself. Synced, so the from/to/time below ride the network.
    public sealed class MindTravel : DlrState
    {
        // Written by MindPort before SetNextState and carried over the network.
        public Vector3 From, To;
        public float Time;
        /// <summary>
        /// This floor also serves as MindPort's lower clamp and as the fallback for a bad Time.
        /// </summary>
        public const float MinTime = 0.4f;

        CharacterModel model;
        GameObject cloud;
        bool antiGravity, landed;

        public override void OnEnter()
        {
            base.OnEnter();
            if (row == null) return;
            // A Time of zero or less would divide by zero in FixedUpdate's fixedAge / Time.
            if (Time <= 0f) Time = MinTime;

            model = characterBody.modelLocator && characterBody.modelLocator.modelTransform
                ? characterBody.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            // The invisibility counter is raised here and lowered in OnExit. Both are skipped when
            // row is null, so they stay paired.
            if (model) model.invisibilityCount++;

            Vfx.Play(row.Vfx, "end", From, row.Radius, null);
            Fx.Sound(row.Id, "end", From);
            cloud = Vfx.Play(row.Vfx, "travel", characterBody.corePosition, row.Radius, transform);
            // The buff outlasts the travel by 0.2 and is cleared on exit in any case.
            if (Server) characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, Time + 0.2f);

            if (isAuthority && characterMotor)
            {
                var g = characterMotor.gravityParameters;
                // The gravity parameters are read, changed and written back whole. Land undoes the
                // count only while antiGravity is set.
                ++g.channeledAntiGravityGranterCount;
                characterMotor.gravityParameters = g;
                antiGravity = true;
                characterMotor.velocity = Vector3.zero;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (row == null) { if (isAuthority) outer.SetNextStateToMain(); return; }
            if (isAuthority && characterMotor)
            {
                // Smooth out, smooth in, with a small arc over longer distances.
                float u = Mathf.Clamp01(fixedAge / Time);
                // Smoothstep eases in and out: u = 0.5 gives e = 0.5, and u = 0.25 gives about
                // 0.16.
                float e = u * u * (3f - 2f * u);
                // The arc peaks at the midpoint with height min(3, 0.08 × distance). A 20-unit hop
                // rises 1.6, and 50 units or more is capped at 3.
                var p = Vector3.Lerp(From, To, e) + Vector3.up * (Mathf.Min(3f, Vector3.Distance(From, To) * 0.08f) * Mathf.Sin(Mathf.PI * u));
                // The path runs between foot positions, so the core-to-foot offset is added back
                // before the motor is placed.
                characterMotor.Motor.SetPosition(p + (characterBody.corePosition - characterBody.footPosition), true);
                characterMotor.velocity = Vector3.zero;
            }
            // Ending the state triggers OnExit, which performs the actual landing.
            if (fixedAge >= Time && isAuthority) outer.SetNextStateToMain();
        }

        void Land()
        {
            if (landed) return;
            landed = true;
            // Non-authority peers only mark landed. The position comes from the authority.
            if (!isAuthority) return;
            // A final teleport puts the body exactly on To, however far the eased path got before
            // exit.
            TeleportHelper.TeleportBody(characterBody, To, false);
            if (characterMotor) { characterMotor.velocity = Vector3.zero; if (antiGravity) { var g = characterMotor.gravityParameters; --g.channeledAntiGravityGranterCount; characterMotor.gravityParameters = g; antiGravity = false; } }
        }

        public override void OnExit()
        {
            if (row != null)
            {
                // The landing comes first, so the hit effects and sound play at the final
                // position.
                Land();
                if (model) model.invisibilityCount--;
                Vfx.Stop(cloud, 0.6f);
                Vfx.Play(row.Vfx, "hit", To, row.Radius, null);
                Fx.Sound(row.Id, "hit", To);
                if (anim) { anim.Gesture("utility", 1.5f); if (anim.Springs) anim.Springs.Reset(); }
                if (Server) characterBody.ClearTimedBuffs(RoR2Content.Buffs.HiddenInvincibility);
                // No fall damage on the landing.
                if (!Survivors.NoFallDamage(characterBody) && characterBody.GetComponent<SoftLanding>() == null)
                {
                    // The fall-damage flag and SoftLanding are added together, and only if the
                    // body has no immunity and no SoftLanding already.
                    characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
                    characterBody.gameObject.AddComponent<SoftLanding>();
                }
                LorviroTest.Report("mind-travel", true, characterBody.baseNameToken);
            }
            base.OnExit();
        }

        /// An incoming knockback cannot cut this short and leave the body elsewhere.
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The write order must match OnDeserialize: From, To, then Time.
            writer.Write(From); writer.Write(To); writer.Write(Time);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            From = reader.ReadVector3(); To = reader.ReadVector3(); Time = reader.ReadSingle();
        }
    }

    /// Refills the primary's clip at once and applies the row's timed buff.
    [Kind("full_auto")]
    public sealed class FullAuto : DlrState
    {
        /// <summary>
        /// Makes the reload sound at 60% of Duration play once.
        /// </summary>
        bool clipIn;

        public override void OnEnter()
        {
            base.OnEnter();
            if (row == null) return;
            Sound("cast");
            // The second value is the special clip's length over Duration, with Duration floored
            // at 0.1. A 1.2 s clip and a 0.6 s Duration give 2. With no special clip, the reload
            // gesture plays with 1.6.
            if (anim) { float c = anim.ClipLength("special"); anim.Gesture(c > 0f ? "special" : "reload", c > 0f ? c / Mathf.Max(0.1f, row.Duration) : 1.6f); }
            Vfx.Play(row.Vfx, "cast", characterBody.corePosition, characterBody.radius, transform);
            WraithAura.Ensure(characterBody);
            // Full clip on the spot.
            var p = Survivors.RowFor(skillLocator ? skillLocator.primary : null);
            // The ammo only changes on the authority, and only when the primary has a clip. The
            // row's own ClipSize overrides the primary's when positive, and any reload in progress
            // is cancelled.
            if (isAuthority && rt != null && p != null && p.ClipSize > 0f) { rt.Reloading = false; rt.Ammo = (int)(row.ClipSize > 0 ? row.ClipSize : p.ClipSize); }
            // The buff lasts the sheet's duration for that buff, or 30 when the sheet has no
            // entry.
            if (Server) Buffs.AddTimed(characterBody, row.Buff, Sheet.Buff(row.Buff)?.Duration ?? 30f);
            LorviroTest.Report("full-auto", true, characterBody.baseNameToken);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (row == null) { if (isAuthority) outer.SetNextStateToMain(); return; }
            if (!clipIn && fixedAge >= row.Duration * 0.6f) { clipIn = true; Sound("reload"); }
            if (fixedAge >= row.Duration && isAuthority) outer.SetNextStateToMain();
        }
    }

    /// Telekinesis ult: enemies in the radius are lifted, and the throw plays at the
    /// end of the windup rather than at the end of the state.
    [Kind("ult_telekinesis")]
    public sealed class UltTelekinesis : UltState
    {
        /// <summary>
        /// loop holds the sound handle. It is stopped at the throw and again on exit, so leaving
        /// during the windup also ends it.
        /// </summary>
        int loop;
        bool thrown;

        public override void OnEnter()
        {
            base.OnEnter();
            if (row == null) return;
            Sound("cast");
            if (anim) anim.Override("ult_start", row.Interval, false);
            Vfx.Play(row.Vfx, "cast", characterBody.footPosition, row.Radius, transform);
            SlowWhileActive(row.MoveSpeedMult);
            characterBody.SetAimTimer(row.Duration + 0.5f);
            loop = Fx.Loop(row.Id, transform.position);
            // Targets are gathered once, on the server, at entry. Enemies that walk in later are
            // not lifted.
            if (Server) foreach (var hurt in Fx.Enemies(characterBody, characterBody.corePosition, row.Radius))
                WraithThrown.Begin(characterBody, hurt.healthComponent.body, row, ThrowDir);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (row == null) { if (isAuthority) outer.SetNextStateToMain(); return; }
            // The throw fires once, at Interval. The state then stays until Duration.
            if (!thrown && fixedAge >= row.Interval)
            {
                thrown = true;
                Sound("end"); DeadlockAudio.Stop(loop);
                if (anim) anim.Override("ult_loop", row.Duration - row.Interval, false);
                var dir = ThrowDir; dir.y = 0f;
                // The throw effect is drawn flat, from the core to Reach along the horizontal
                // throw direction.
                Vfx.Play(row.Vfx, "trigger", characterBody.corePosition, row.Radius, null, characterBody.corePosition + dir.normalized * row.Reach);
            }
            if (fixedAge >= row.Duration && isAuthority) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            DeadlockAudio.Stop(loop);
            if (anim) anim.StopOverride();
            base.OnExit();
        }
    }
}
