/*
 * Implements one hero's skill states and the components behind them: a leap that ends in a stomp,
 * a thrown flask carrying a random brew, and a timed damage aura that grows stronger as its owner
 * lands hits. BabaStomp winds up, then launches on an arc solved in Launch, and calls Slam on
 * landing or on timeout; only the server deals the damage, knockback and healing. BabaBrew rolls a
 * brew, redraws a landing preview every frame with BabaFlask.Predict, and hands the roll to
 * BabaBrewThrow, which spawns the flask partway through its duration. The flask moves with the
 * same Step routine the preview uses, so the preview follows the same rules as the real flight.
 * UltBirds starts a BabaFlock component, which ticks damage in a cylinder around the body and
 * gains birds from the owner's other hits through one shared server damage hook.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    // A leap onto the aim point and a stomp on landing. The blast is centred at the motor's
    // `footPosition`, at the soles rather than the body's centre. The launch is ballistic: solve the
    // gravity arc through the target with a fixed apex.
    public sealed class BabaStomp : DlrState
    {
        /// <summary>
        /// The phase only moves forward. FixedUpdate moves it from WindUp to Leap, and Slam moves
        /// it from Leap to Done. Nothing resets it inside one state instance.
        /// </summary>
        private enum Phase { WindUp, Leap, Done }

        private Phase phase;
        /// <summary>
        /// Holds fixedAge at the moment of the leap, so the landing checks can measure time spent
        /// in the air.
        /// </summary>
        private float leapAt;
        /// <summary>
        /// Only the authority computes this value, in OnEnter. OnSerialize sends it to other
        /// instances, and Launch is its only reader.
        /// </summary>
        private Vector3 target;
        /// <summary>
        /// Holds the leap effect started with the leap. OnExit stops it.
        /// </summary>
        private GameObject trail;

        public override void OnEnter()
        {
            base.OnEnter();
            // The body ignores fall damage for the whole state. OnExit removes the immunity again
            // unless Survivors.NoFallDamage keeps it.
            characterBody.bodyFlags |= RoR2.CharacterBody.BodyFlags.IgnoreFallDamage;
            if (anim) anim.Override("melee_heavy", 0.9f);
            Vfx.Play(row.Vfx, "windup", characterBody.footPosition, row.Radius, transform);
            if (isAuthority) target = AimPoint();
        }

        /// Where the leap is aimed: the crosshair, held to `Range` across the ground, then dropped onto
        /// the floor under it.
        private Vector3 AimPoint()
        {
            // When DpsBench.PackCentre has a value, it replaces the crosshair completely. The
            // range clamp and the floor probe are both skipped.
            if (DpsBench.PackCentre is Vector3 c) return c;
            Ray ray = GetAimRay();
            // This is the fallback when the ray hits nothing: the point lies Range metres along
            // the aim ray, even in mid-air.
            Vector3 raw = ray.GetPoint(row.Range);
            // The ray reaches twice Range, so a surface just past range still gives a real hit
            // point. The next step then pulls that point back in horizontally.
            if (Physics.Raycast(ray, out RaycastHit hit, row.Range * 2f,
                                LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
                raw = hit.point;

            Vector3 point = raw;
            Vector3 flat = point - transform.position;
            flat.y = 0f;
            // Only the horizontal distance is clamped, and the raw height offset is kept. Example:
            // Range 20 and a hit 30 m away and 4 m up become a point 20 m out in the same
            // direction, 4 m above the body.
            if (flat.magnitude > row.Range) point = transform.position + flat.normalized * row.Range + Vector3.up * (raw.y - transform.position.y);

            // Starting 3 m up lets a point that sits slightly inside a slope still find the floor.
            // If nothing lies within 60 m below, the clamped point is used as it is.
            Vector3 probe = point + Vector3.up * 3f;   // from just above the point
            if (Physics.Raycast(probe, Vector3.down, out RaycastHit land, 60f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                point = land.point;
            return point;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Without a motor the leap cannot run. The authority returns to the main state, and
            // other instances simply do nothing.
            if (!characterMotor) { if (isAuthority) outer.SetNextStateToMain(); return; }

            if (phase == Phase.WindUp)
            {
                if (isAuthority)
                {
                    // Planted while winding up.
                    characterMotor.moveDirection = Vector3.zero;
                    // Halving the horizontal velocity every tick bleeds off a slide quickly: 10
                    // m/s becomes 1.25 m/s after three ticks. Vertical speed is left alone, so
                    // gravity still acts.
                    Vector3 v = characterMotor.velocity; v.x *= 0.5f; v.z *= 0.5f;
                    characterMotor.velocity = v;
                }
                // The phase change runs on every instance, so all of them play the sound and
                // trail. Only the authority applies the launch velocity.
                if (fixedAge >= row.MinDuration)
                {
                    phase = Phase.Leap;
                    leapAt = fixedAge;
                    Fx.Sound(row.Id + "/stomp", "cast", transform.position);
                    trail = Vfx.Play(row.Vfx, "leap", transform.position, row.Radius, transform);
                    if (isAuthority) Launch();
                }
                // Returning here keeps the landing timer from starting on the same tick as the
                // launch.
                return;
            }

            if (phase != Phase.Leap) return;

            // Leaping. Landing is the timeout or touching ground after the arc has begun.
            float t = fixedAge - leapAt;
            if (isAuthority) characterMotor.moveDirection = Vector3.zero;
            // The 0.2 s grace stops the grounded check from firing before the launch has lifted
            // the body. The 2.5 s cap ends an arc that never lands. Every instance reaches Slam;
            // the damage inside it is server-only.
            if ((characterMotor.isGrounded && t > 0.2f) || t >= 2.5f)
            {
                Slam();
                // Slam has already set the phase to Done, so later ticks return early until the
                // state change arrives.
                if (isAuthority) outer.SetNextStateToMain();
            }
        }

        private void Launch()
        {
            Vector3 from = transform.position;
            Vector3 to = target;
            Vector3 flat = to - from; flat.y = 0f;

            // Pull the *real* downward acceleration, not Physics.gravity alone: the motor multiplies
            // it by gravityScale and gravityMultiplier.
            float g = -Physics.gravity.y * characterMotor.gravityScale * characterMotor.gravityMultiplier;
            // A positive drop means the target is above the start point.
            float drop = to.y - from.y;
            // The apex is the peak height above the start. It is kept at least 1 m above the
            // target, so the falling leg always has height to cover.
            float apex = Mathf.Max(row.LaunchHeight, drop + 1f);
            // This is the take-off speed that rises exactly to the apex. Example: g 30, apex 6 and
            // drop 0 give up ≈ 18.97, with rise and fall each ≈ 0.632 s.
            float up = Mathf.Sqrt(2f * g * apex);
            float riseTime = up / g;
            float fallTime = Mathf.Sqrt(2f * Mathf.Max(0.1f, apex - drop) / g);

            // Horizontal speed is the flat distance divided by the total flight time, so the body
            // arrives over the target as it comes down. Continuing the example, 20 m over ≈ 1.265
            // s gives ≈ 15.8 m/s.
            Vector3 impulse = flat / (riseTime + fallTime);
            impulse.y = up;

            // Ungrounding the motor first keeps ground snapping from cancelling the upward
            // velocity on the next tick.
            characterMotor.Motor.ForceUnground();
            characterMotor.velocity = impulse;
        }

        private void Slam()
        {
            // Setting Done before anything else stops OnExit from running a second slam.
            phase = Phase.Done;
            Vector3 at = characterBody.footPosition;
            // This radius, with Bonus, is only for the effects every instance plays. The server
            // replaces it with the value from SpendHex before dealing damage.
            float radius = row.Radius + BabaRuntime.Bonus(characterBody);

            if (anim) anim.Override("slam", 0.6f);
            Vfx.Play(row.Vfx, "hit", at, radius);
            Sound("hit");
            Fx.Sound(row.Id + "/stomp", "hit", at);
            if (characterMotor) characterMotor.velocity = Vector3.zero;

            // Everything below runs only on the server: damage, knockback, healing and the log
            // line.
            if (!Server) return;

            radius = row.Radius + BabaRuntime.SpendHex(characterBody, at);

            // The Utility source matters to BabaFlock.OnDamage, which counts Utility hits as
            // genuine. A stomp during the flock's run therefore adds birds.
            DamageTypeCombo type = new DamageTypeCombo { damageType = DamageType.Generic, damageTypeExtended = DamageTypeExtended.Generic, damageSource = DamageSource.Utility };
            int hits = 0;
            foreach (HurtBox hurt in Fx.Enemies(characterBody, at, radius))
            {
                var victim = hurt.healthComponent.body;
                // The hit is placed at the victim's core, or at the hurt box itself when no body
                // is attached.
                Vector3 point = victim ? victim.corePosition : hurt.transform.position;
                Fx.Hit(characterBody, hurt, Coef, row.ProcCoefficient, point, type);
                hits++;
                // Knockback is an upward kick scaled by the victim's mass; a champion only ever takes
                // `BossMult` times as much.
                if (victim && row.Knockback > 0f && (!victim.isChampion || row.BossMult > 0f))
                {
                    // With neither a motor nor a rigidbody, the mass defaults to 100. Example:
                    // Knockback 10 on a 100-mass non-champion gives an upward force of 1000; a
                    // champion gets that times BossMult.
                    float mass = victim.characterMotor ? victim.characterMotor.mass
                               : victim.rigidbody ? victim.rigidbody.mass : 100f;
                    hurt.healthComponent.TakeDamageForce(
                        Vector3.up * row.Knockback * mass * (victim.isChampion ? row.BossMult : 1f), true, true);
                }
            }
            // The heal grows with the number of hurt boxes hit. Example: HealFraction 0.02 and
            // three hits heal 6% of maximum health.
            if (hits > 0 && row.HealFraction > 0f) characterBody.healthComponent.HealFraction(row.HealFraction * hits, default);
            if (LorviroTest.Active || DpsBench.Active) Log.Info($"Baba stomp: {hits} hit within {radius:F0} m");
        }

        public override void OnExit()
        {
            Vfx.Stop(trail, 0.3f);
            // Only the Leap phase reaches this branch. Leaving during the wind-up deals nothing.
            if (phase != Phase.Done && phase != Phase.WindUp)
            {
                // Left the state without landing — still deal the stomp where we were.
                Slam();
            }
            if (!Survivors.NoFallDamage(characterBody)) characterBody.bodyFlags &= ~RoR2.CharacterBody.BodyFlags.IgnoreFallDamage;
            base.OnExit();
        }

        /// <summary>
        /// Only the target is synchronised. The phase and leapAt are tracked separately on each
        /// instance.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(target); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); target = reader.ReadVector3(); }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // ---- Baba's Brew -----------------------------------------------------------------------
    // The brews a flask can carry, their colours and icons, and what each does to a victim.

    public static class BabaBrews
    {
        /// <summary>
        /// This must equal the number of Brew members, because Roll casts integers from 0 to
        /// Count-1 directly to Brew.
        /// </summary>
        public const int Count = 11;

        public enum Brew { Bleed, Burn, Blight, Collapse, Frozen, Weak, Cripple, Entangle, LunarRuin, DeathMark, Fruiting }

        /// <summary>
        /// Maps each body to the last brew Roll returned for it, so the next roll can exclude that
        /// brew.
        /// </summary>
        private static readonly Dictionary<CharacterBody, int> last = new Dictionary<CharacterBody, int>();

        /// <summary>
        /// Maps each brew to its colour. The default case covers Fruiting.
        /// </summary>
        public static Color Tint(Brew b)
        {
            switch (b)
            {
                case Brew.Bleed: return new Color(0.86f, 0.12f, 0.16f);
                case Brew.Burn: return new Color(1f, 0.47f, 0.13f);
                case Brew.Blight: return new Color(0.55f, 0.85f, 0.2f);
                case Brew.Collapse: return new Color(0.88f, 0.24f, 0.37f);
                case Brew.Frozen: return new Color(0.45f, 0.82f, 1f);
                case Brew.Weak: return new Color(0.6f, 0.5f, 0.7f);
                case Brew.Cripple: return new Color(0.38f, 0.45f, 0.95f);
                case Brew.Entangle: return new Color(0.36f, 0.72f, 0.42f);
                case Brew.LunarRuin: return new Color(0.27f, 0.55f, 1f);
                case Brew.DeathMark: return new Color(0.42f, 0.12f, 0.55f);
                default: return new Color(0.98f, 0.82f, 0.3f);
            }
        }

        public static BuffDef Icon(Brew b)
        {
            switch (b)
            {
                case Brew.Bleed: return RoR2Content.Buffs.Bleeding;
                case Brew.Burn: return RoR2Content.Buffs.OnFire;
                case Brew.Blight: return RoR2Content.Buffs.Blight;
                case Brew.Collapse: return DLC1Content.Buffs.Fracture;
                // If the Frost buff definition is missing, the icon falls back to Slow80.
                case Brew.Frozen: return DLC2Content.Buffs.Frost ? DLC2Content.Buffs.Frost : RoR2Content.Buffs.Slow80;
                case Brew.Weak: return RoR2Content.Buffs.Weak;
                case Brew.Cripple: return RoR2Content.Buffs.Cripple;
                case Brew.Entangle: return RoR2Content.Buffs.Entangle;
                case Brew.LunarRuin: return DLC2Content.Buffs.lunarruin;
                case Brew.DeathMark: return RoR2Content.Buffs.DeathMark;
                default: return RoR2Content.Buffs.Fruiting;
            }
        }

        // Never the same brew twice in a row for one body.
        public static Brew Roll(CharacterBody body)
        {
            last.TryGetValue(body, out int previous);
            int pick = UnityEngine.Random.Range(0, last.ContainsKey(body) ? Count - 1 : Count);
            // Range's int overload excludes its max, so with a previous brew pick is 0..9, and stepping over the
            // previous brew maps it onto the other ten of 0..10. For example, with previous 4, a
            // pick of 4 becomes 5 and a pick of 9 becomes 10. With no previous entry for the body
            // pick is drawn from all of 0..10 and nothing is stepped over.
            if (last.ContainsKey(body) && pick >= previous) pick++;
            last[body] = pick;
            return (Brew)pick;
        }

        /// <summary>
        /// Runs only on the server. Bleed, burn and blight use the given stacks and seconds.
        /// Collapse lasts a fixed 3 s. Lunar ruin gets half the stacks, at least one: 5 becomes 2,
        /// and 1 stays 1. The remaining brews ignore both arguments and use fixed durations.
        /// </summary>
        public static void Apply(CharacterBody owner, CharacterBody victim, Brew b, int stacks, float seconds)
        {
            if (!owner || !victim || !NetworkServer.active) return;
            bool champion = victim.isChampion;
            switch (b)
            {
                case Brew.Bleed:
                    Buffs.Dot(owner, victim, DotController.DotIndex.Bleed, seconds, stacks);
                    break;
                case Brew.Burn:
                    Buffs.Dot(owner, victim, DotController.DotIndex.Burn, seconds, stacks);
                    break;
                case Brew.Blight:
                    Buffs.Dot(owner, victim, DotController.DotIndex.Blight, seconds, stacks);
                    break;
                case Brew.Collapse:
                    Buffs.Dot(owner, victim, DotController.DotIndex.Fracture, 3f, stacks);
                    break;
                case Brew.LunarRuin:
                    Buffs.Dot(owner, victim, DotController.DotIndex.LunarRuin, seconds, Mathf.Max(1, stacks / 2));
                    break;
                case Brew.Frozen:
                    var hurtState = victim.GetComponent<SetStateOnHurt>();
                    // A non-champion that can be frozen is frozen for 3 s. A champion, or any body
                    // that cannot be frozen, gets Slow80 for 3 s instead.
                    if (!champion && hurtState && hurtState.canBeFrozen) hurtState.SetFrozen(3f);
                    else victim.AddTimedBuff(RoR2Content.Buffs.Slow80, 3f);
                    break;
                case Brew.Weak:
                    victim.AddTimedBuff(RoR2Content.Buffs.Weak, 6f);
                    break;
                case Brew.Cripple:
                    victim.AddTimedBuff(RoR2Content.Buffs.Cripple, 6f);
                    break;
                case Brew.Entangle:
                    // Champions get Slow80 in place of Entangle.
                    victim.AddTimedBuff(champion ? RoR2Content.Buffs.Slow80 : RoR2Content.Buffs.Entangle, 3f);
                    break;
                case Brew.DeathMark:
                    victim.AddTimedBuff(RoR2Content.Buffs.DeathMark, 7f);
                    break;
                case Brew.Fruiting:
                    if (RoR2Content.Buffs.Fruiting) victim.AddTimedBuff(RoR2Content.Buffs.Fruiting, 10f);
                    break;
            }
        }
    }

    // Aim at the ground: a ring marks where the flask will land, and releasing throws.

    [Kind("baba_brew")]
    public sealed class BabaBrew : DlrState
    {
        /// <summary>
        /// The preview path. Predict clears it before refilling it each frame, so the list is
        /// reused rather than rebuilt.
        /// </summary>
        private readonly List<Vector3> path = new List<Vector3>();

        public BabaBrews.Brew Roll = BabaBrews.Brew.Bleed;
        /// <summary>
        /// The marker is only created on the authority, so Update draws the preview only there.
        /// </summary>
        private GameObject marker;

        public override void OnEnter()
        {
            base.OnEnter();
            characterBody.SetAimTimer(2f);
            if (anim) anim.Gesture("special_start");
            if (isAuthority)
            {
                // The roll happens only on the authority. Other instances receive it through
                // OnDeserialize.
                Roll = BabaBrews.Roll(characterBody);
                marker = Vfx.BabaBrewMarker(row.Radius + BabaRuntime.Bonus(characterBody), Roll);
                Fx.Sound(row.Id + "/roll", "cast", transform.position);
                if (LorviroTest.Active || DpsBench.Active) Log.Info($"Baba's Brew rolled {Roll}");
            }
        }

        public override void Update()
        {
            base.Update();
            if (!marker) return;
            // This simulates the whole flight again every rendered frame. The marker radius
            // includes the current Bonus.
            Vector3 to = BabaFlask.Predict(characterBody, row, HandStart(), HandAim(HandStart()), path);
            Vfx.SetBrewMarker(marker, path, to, row.Radius + BabaRuntime.Bonus(characterBody));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            characterBody.SetAimTimer(2f);

            // Release reads `inputBank`.
            bool held = inputBank && !inputBank.skill4.down;
            // In test and bench modes the throw fires on its own after 0.8 s, whatever the input.
            bool release = LorviroTest.Active || DpsBench.Active ? fixedAge >= .8f : held && fixedAge >= .05f;
            if (release)
            {
                // The throw state receives this state's row and the same roll, so the flask
                // carries the previewed brew.
                outer.SetNextState(new BabaBrewThrow { RowOverride = row, Roll = Roll });
            }
        }

        public override void OnExit()
        {
            Vfx.Stop(marker, 0.1f);
            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write((byte)Roll); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Roll = (BabaBrews.Brew)reader.ReadByte(); }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    public sealed class BabaBrewThrow : DlrState
    {
        public BabaBrews.Brew Roll;
        /// <summary>
        /// Set by Throw, so the flask is launched only once, whether from FixedUpdate or from
        /// OnExit.
        /// </summary>
        private bool thrown;

        public override void OnEnter()
        {
            base.OnEnter();
            // Attack speed shortens the throw. Example: Duration 1 at attack speed 2 gives 0.5 s,
            // and the flask leaves at 0.15 s.
            dur = row.Duration / attackSpeedStat;
            if (anim) anim.Gesture("special");
            Sound("cast");
            characterBody.SetAimTimer(2f);
        }

        private void Throw()
        {
            thrown = true;
            Vector3 from = HandStart();
            // Every instance spawns its own flask. The Server flag is passed as the damage
            // argument, so only the server's flask deals damage and applies the brew.
            BabaFlask.Launch(characterBody, row, from, HandAim(from), Roll, BabaRuntime.Bonus(characterBody), Server);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The flask leaves at 30% of the duration.
            if (!thrown && fixedAge >= dur * .3f) Throw();
            if (fixedAge >= dur && isAuthority) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // If the state is cut short before that point, the flask is still thrown on exit.
            if (!thrown && row != null) Throw();
            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write((byte)Roll); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Roll = (BabaBrews.Brew)reader.ReadByte(); }
    }

    // The flask itself: a small ballistic body that bursts on the world or an enemy and applies its brew.

    public sealed class BabaFlask : MonoBehaviour
    {
        private CharacterBody owner;
        private DeadlockOfRain.Sheets.SkillRow row;
        private Vector3 velocity;
        private float age;
        private float bonus;
        /// <summary>
        /// This is true only for a flask spawned on the server. Burst checks it before dealing any
        /// damage.
        /// </summary>
        private bool damage;
        private GameObject vfx;
        /// <summary>
        /// An audio handle from Fx.Loop. Both Burst and OnDestroy stop it.
        /// </summary>
        private int loop;
        private BabaBrews.Brew brew;

        /// <summary>
        /// Each throw gets a new GameObject. It starts at from, moving along dir at row.Speed.
        /// </summary>
        public static void Launch(CharacterBody owner, DeadlockOfRain.Sheets.SkillRow row, Vector3 from, Vector3 dir, BabaBrews.Brew brew, float bonus, bool damage)
        {
            var go = new GameObject("BabaFlask");
            go.transform.position = from;
            var flask = go.AddComponent<BabaFlask>();
            flask.owner = owner;
            flask.row = row;
            flask.velocity = dir.normalized * row.Speed;
            flask.damage = damage;
            flask.brew = brew;
            flask.bonus = bonus;
            flask.vfx = Vfx.BabaBrewFx("loop", from, row.Radius, go.transform, brew);
            flask.loop = Fx.Loop(row.Id, from);
        }

        /// One tick of the flask: gravity, then a sphere sweep along the move that ends the flight on
        /// the world or on a hurt box that is not the owner's team, at the hit point. A throw also ends
        /// once it has travelled past its range.
        private static bool Step(CharacterBody owner, DeadlockOfRain.Sheets.SkillRow row, ref Vector3 pos, ref Vector3 velocity, ref float age, float dt)
        {
            age += dt;
            // This uses plain Physics.gravity with no scaling, unlike the motor-based gravity in
            // BabaStomp.Launch.
            velocity += Physics.gravity * dt;
            Vector3 move = velocity * dt;
            Vector3 from = pos;
            // The 0.4 m sweep radius lets a near miss still count as contact.
            const float Hair = 0.4f;
            var hits = Physics.SphereCastAll(from, Hair, move.normalized, move.magnitude,
                LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore);
            // SphereCastAll returns hits in no set order. Sorting them makes the nearest valid hit
            // end the flight.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var hit in hits)
            {
                var h = hit.collider.GetComponent<HurtBox>();
                // Hurt boxes with no body, or on the owner's team, are passed over. A collider
                // without a HurtBox, such as the world, stops the flask.
                if (h && (!h.healthComponent || !h.healthComponent.body ||
                          h.healthComponent.body.teamComponent.teamIndex == owner.teamComponent.teamIndex)) continue;
                // A sweep that starts already overlapping reports distance 0 and no usable point.
                // In that case the position stays where the step began.
                if (hit.distance > 0f) pos = hit.point;
                return true;
            }
            pos += move;
            // The range check treats elapsed time at launch speed as distance, not the length of
            // the curved path. Example: Speed 40 and Range 25 end the flight after 1.0 s.
            return age * row.Speed > row.Range * 1.6f;
        }

        /// Runs the flight ahead of time for the aim preview, keeping every third point of the path.
        public static Vector3 Predict(CharacterBody owner, DeadlockOfRain.Sheets.SkillRow row, Vector3 from, Vector3 dir, List<Vector3> points)
        {
            Vector3 pos = from;
            Vector3 velocity = dir.normalized * row.Speed;
            var age = 0f;
            int n = 0;
            // Passing a null list is allowed. The end point is computed all the same.
            points?.Clear();
            if (points != null) points.Add(pos);
            // Each call to Step adds time, so the range timeout eventually ends the loop. Every
            // third step's position is recorded, and the first and last points are added outside
            // the loop.
            while (!Step(owner, row, ref pos, ref velocity, ref age, Time.fixedDeltaTime)) { if (++n % 3 == 0) points?.Add(pos); }
            points?.Add(pos);
            return pos;
        }

        private void FixedUpdate()
        {
            // If the owner is gone, the flask is removed without bursting. OnDestroy still stops
            // the audio loop.
            if (!owner) { Destroy(gameObject); return; }

            Vector3 pos = transform.position;
            if (Step(owner, row, ref pos, ref velocity, ref age, Time.fixedDeltaTime))
            {
                Burst(pos);
                return;
            }
            transform.position = pos;
        }

        private void Burst(Vector3 at)
        {
            // The visual sits on the ground beneath the burst point, or at the point itself when
            // there is nothing below.
            float radius = row.Radius + bonus;
            // The probe starts 0.5 m above the burst, so a burst right on the floor still finds
            // that floor.
            var feet = at + Vector3.up * 0.5f;
            Vector3 at2 = Physics.Raycast(feet, Vector3.down, out RaycastHit down, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? down.point : at;
            Vfx.BabaBrewFx("hit", at2, radius, null, brew);
            Fx.Sound(row.Id, "hit", at);
            DeadlockAudio.Stop(loop);

            if (damage)
            {
                // The damage sphere is centred at the burst point itself, while SpendHex is given
                // the ground point below it.
                radius = row.Radius + BabaRuntime.SpendHex(owner, at2);
                var type = new DamageTypeCombo { damageType = DamageType.Generic, damageTypeExtended = DamageTypeExtended.Generic, damageSource = DamageSource.Special };
                int hits = 0;
                foreach (var hurt in Fx.Enemies(owner, at, radius))
                {
                    var enemy = hurt.healthComponent.body;
                    Fx.Hit(owner, hurt, row.DamagePct / 100f, row.ProcCoefficient, enemy ? enemy.corePosition : hurt.transform.position, type);
                    // The brew is applied only to enemies that are still alive after the hit.
                    if (enemy && hurt.healthComponent.alive) BabaBrews.Apply(owner, enemy, brew, (int)row.BuffStacks, row.DotTime);
                    hits++;
                }
                if (LorviroTest.Active || DpsBench.Active) Log.Info($"Baba's Brew: {brew} on {hits} within {radius:F0} m");
                LorviroTest.Report("baba-brew", hits > 0, owner.baseNameToken);
            }

            Vfx.Stop(vfx, 0.3f);
            Destroy(gameObject);
        }

        /// <summary>
        /// This covers flasks destroyed without bursting, for example when the owner disappears.
        /// </summary>
        private void OnDestroy() => DeadlockAudio.Stop(loop);
    }

    // ---- Feed The Birds --------------------------------------------------------------------

    [Kind("ult_birds")]
    public sealed class UltBirds : UltState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            if (anim) anim.Gesture("ult_start");
            // The flock on the body is reused, so recasting calls Begin again and restarts its
            // timer, effects and bird count.
            BabaFlock flock = characterBody.GetComponent<BabaFlock>() ?? characterBody.gameObject.AddComponent<BabaFlock>();
            flock.Begin(row);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The state ends after 0.3 s, while the flock keeps running on its own component.
            if (isAuthority && fixedAge >= .3f) outer.SetNextStateToMain();
        }
    }

    // ---- The flock -------------------------------------------------------------------------
    // A component on the body: it ticks at FixedUpdate rate and dies with the body.

    public sealed class BabaFlock : MonoBehaviour
    {
        /// <summary>
        /// The number of birds added for each qualifying hit in OnDamage.
        /// </summary>
        public const int BirdsPerHit = 2;

        private CharacterBody body;
        private DeadlockOfRain.Sheets.SkillRow row;
        /// <summary>
        /// The Time.fixedTime at which the current run ends.
        /// </summary>
        private float until;
        private float nextTick;
        private int loop;
        private GameObject fx;
        /// <summary>
        /// The damage multiplier for each tick. SetBirds mirrors it as stacks of the row's buff on
        /// the body.
        /// </summary>
        public int Birds;
        /// <summary>
        /// Victims whose damage-over-time has already added birds during this run. Begin clears it.
        /// </summary>
        private readonly HashSet<HealthComponent> dotCounted = new HashSet<HealthComponent>();
        /// <summary>
        /// Static, so the damage handler is registered once for all flocks. OnDamage finds the
        /// right flock through the attacker's body.
        /// </summary>
        private static bool hooked;

        private void Awake() => body = GetComponent<CharacterBody>();

        public void Begin(DeadlockOfRain.Sheets.SkillRow r)
        {
            row = r;
            until = Time.fixedTime + r.Duration;
            // The first damage tick comes 0.2 s after the cast.
            nextTick = Time.fixedTime + 0.2f;
            dotCounted.Clear();
            Vfx.Stop(fx, 0.3f);
            fx = Vfx.Play(r.Vfx, "loop", body.footPosition, r.Radius, body.transform);
            Vfx.Play(r.Vfx, "cast", body.footPosition, r.Radius);
            DeadlockAudio.Stop(loop);
            loop = Fx.Loop(r.Id, body.corePosition);

            if (NetworkServer.active) SetBirds((int)r.BuffStacks);
            if (!hooked) { hooked = true; GlobalEventManager.onServerDamageDealt += OnDamage; }
            enabled = true;
        }

        /// <summary>
        /// This is false before the first Begin and after End, because End sets row to null.
        /// </summary>
        public bool Active => row != null && Time.fixedTime < until;

        private void SetBirds(int n)
        {
            // The count is clamped between 0 and ChainCount. Example: ChainCount 40 and 39 birds
            // plus 2 gives 40.
            Birds = Mathf.Clamp(n, 0, (int)row.ChainCount);
            var buff = Buffs.Get(row.Buff);
            // The two loops below add or remove one buff stack at a time until the stack count
            // equals Birds.
            if (!buff || !body) return;
            while (body.GetBuffCount(buff) > Birds) body.RemoveBuff(buff);
            while (body.GetBuffCount(buff) < Birds) body.AddBuff(buff);
        }

        private void FixedUpdate()
        {
            if (row == null || !body) return;
            // End clears row, so the next tick returns at the first check and End runs only once
            // per run.
            if (!Active) { End(); return; }
            if (!NetworkServer.active || Time.fixedTime < nextTick) return;
            // The next tick is scheduled from now rather than from the planned time, so a late
            // tick moves every later tick back.
            nextTick = Time.fixedTime + row.Interval;

            Vector3 at = body.footPosition;
            // Damage scales linearly with birds. Example: DamagePct 5 with 10 birds gives a
            // coefficient of 0.5.
            float each = row.DamagePct / 100f * Birds;
            var type = new DamageTypeCombo { damageType = DamageType.Generic, damageTypeExtended = DamageTypeExtended.Generic, damageSource = DamageSource.Hazard };
            // Gather within the sphere around the cylinder, then keep what lies inside its radius and height.
            foreach (HurtBox hurt in Fx.Enemies(body, at, Mathf.Sqrt(row.Radius * row.Radius + row.Reach * row.Reach)))
            {
                var enemy = hurt.healthComponent.body;
                Vector3 point = enemy ? enemy.corePosition : hurt.transform.position;
                Vector3 off = point - at; float above = off.y; off.y = 0f;
                // A target is kept only if its horizontal distance from the feet is within Radius
                // and its height difference is within Reach.
                if (off.magnitude > row.Radius || Mathf.Abs(above) > row.Reach) continue;
                Fx.Hit(body, hurt, each, row.ProcCoefficient, point, type);
            }
        }

        private static void OnDamage(DamageReport r)
        {
            var owner = r?.attackerBody;
            if (!owner || !r.victimBody || r.damageInfo == null) return;
            var flock = owner.GetComponent<BabaFlock>();
            if (!flock || !flock.Active) return;

            // The flock's own damage earns nothing more, and a dot lands once per flock run on each victim.
            var source = r.damageInfo.damageType.damageSource;
            // Hazard is the flock's own damage source.
            if ((source & DamageSource.Hazard) != 0) return;
            bool genuine = (source & (DamageSource.Secondary | DamageSource.Utility | DamageSource.Special)) != 0;
            // An unlabelled source counts only when Survivors.HeroOf finds a hero for the owner.
            if (!genuine && source == DamageSource.NoneSpecified && Survivors.HeroOf(owner) != null) genuine = true;
            if (r.dotType != DotController.DotIndex.None || (source & DamageSource.DOT) != 0)
            {
                // Only the first damage-over-time event on each victim counts during a run. Later
                // ticks on that victim are ignored.
                if (!flock.dotCounted.Add(r.victimBody.healthComponent)) return;
            }
            else if (!genuine) return;

            var before = flock.Birds;
            flock.SetBirds(flock.Birds + BirdsPerHit);
            // The report fires when a hit raises the count to 40 or more.
            if (flock.Birds > before && flock.Birds >= 40) LorviroTest.Report("baba-birds-grow", true, owner.baseNameToken);
        }

        private void End()
        {
            DeadlockAudio.Stop(loop);
            Fx.Sound(row.Id, "end", body ? body.corePosition : transform.position);
            Vfx.Stop(fx, 0.8f);
            fx = null;
            if (body) Vfx.Play(row.Vfx, "end", body.footPosition, row.Radius);
            if (NetworkServer.active && body)
            {
                if (LorviroTest.Active || DpsBench.Active) Log.Info($"Feed The Birds ended with {Birds} birds");
                // Clearing the buff happens only on the server.
                Buffs.Clear(body, row.Buff);
            }
            row = null;
            Birds = 0;
        }

        /// <summary>
        /// If the body is destroyed during a run, only the sound and effects are stopped here. The
        /// buff is not cleared.
        /// </summary>
        private void OnDestroy()
        {
            DeadlockAudio.Stop(loop);
            Vfx.Stop(fx, 0.2f);
        }
    }
}
