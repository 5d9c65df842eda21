/*
 * Runs Paige's area, knight-charge and giant-knight skills. PaigeCircle is a planted zone that
 * pulses a slow on enemies, then lands once at row.Duration to hit, debuff and root them.
 * KnightCharge and UltGiantKnight are entity states. Each takes a flat aim heading on the
 * authority and syncs it to other peers, and at row.MinDuration it spawns a PaigeKnights wedge or
 * a PaigeGreenKnight rider, with damage set only where Server is true. If the state exits before
 * that point, the server still spawns the effect. The spawned objects move themselves in
 * FixedUpdate and destroy themselves when their distance or time runs out.
 */
using DeadlockOfRain.Sheets;
using EntityStates;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    public sealed class PaigeCircle : MonoBehaviour
    {
        private CharacterBody owner;
        private SkillRow row;
        /// <summary>
        /// age is seconds since the zone was planted; nextSlow is the age at which the next slow
        /// pulse may fire.
        /// </summary>
        private float age, nextSlow;
        /// <summary>
        /// damage decides whether this copy touches enemies at all; landed flips once, at
        /// row.Duration, and from then on only the cleanup timer runs.
        /// </summary>
        private bool damage, landed;
        private GameObject circle;
        /// <summary>
        /// Handle returned by Fx.Loop for the looping sound, passed back to DeadlockAudio.Stop when
        /// the zone lands and again in OnDestroy.
        /// </summary>
        private int loop;

        /// <summary>
        /// Creates the zone and fills its fields in the same call as AddComponent, before any
        /// FixedUpdate can run, so FixedUpdate can rely on owner and row being set.
        /// </summary>
        public static void Plant(CharacterBody owner, SkillRow row, Vector3 at, bool damage)
        {
            // A dead owner or a missing row plants nothing, and no GameObject is created.
            if (!owner || row == null) return;
            var pos = new GameObject("PaigeCircle") { transform = { position = at } };
            var c = pos.AddComponent<PaigeCircle>();
            c.owner = owner; c.row = row; c.damage = damage;
            // The circle visual is given row.Duration as its lifetime, which matches the moment
            // the zone lands.
            c.circle = Vfx.Play(row.Vfx, "loop", at, row.Radius, lifetime: row.Duration);
            c.loop = Fx.Loop(row.Id, loopingAt: at);
        }

        private void FixedUpdate()
        {
            // If the owner is destroyed mid-effect, the zone removes itself at once and OnDestroy
            // stops its visual and loop.
            if (!owner || row == null) { Destroy(gameObject); return; }
            age += Time.fixedDeltaTime;
            Vector3 ground = transform.position;

            // The first tick already passes age >= 0, so the slow starts at once. With Duration 2
            // it pulses at about 0.02, 0.27 … 1.77 s, which is 8 pulses, and stops once the zone
            // lands.
            if (!landed && damage && age >= nextSlow)
            {
                nextSlow = age + 0.25f;
                foreach (HurtBox box in Fx.Enemies(owner, ground, row.Radius))
                    if (box.healthComponent.body) Buffs.Apply(owner, box.healthComponent.body, row.Buff, 1f);
            }

            // The landing runs exactly once, because landed is set first and gates this block on
            // every later tick.
            if (!landed && age >= row.Duration)
            {
                landed = true;
                // The loop handle is cleared after stopping; OnDestroy still calls Stop with
                // whatever value loop then holds.
                DeadlockAudio.Stop(loop); loop = 0;
                Fx.Sound(row.Id, "hit", ground);
                Vfx.Play(row.Vfx, "hit", ground, row.Radius);
                // The circle field is set to null after its fade-out is started, so OnDestroy
                // passes null rather than this object.
                Vfx.Stop(circle, 0.8f); circle = null;

                if (damage)
                {
                    BuffRow debuff = Sheet.Buff(row.Debuff);
                    // If the sheet has no buff row for row.Debuff, 1 s is used; the same time also
                    // sets how long Entangle lasts.
                    float time = debuff != null ? debuff.Duration : 1f;
                    foreach (HurtBox box in Fx.Enemies(owner, ground, row.Radius))
                    {
                        CharacterBody body = box.healthComponent.body;
                        // Hurt boxes without a body are still damaged, at their own transform
                        // position, but get no debuff, root or effects.
                        Vector3 at = body ? body.corePosition : box.transform.position;
                        Fx.Hit(owner, box, row.DamagePct / 100f, row.ProcCoefficient, at);
                        if (!body) continue;
                        Buffs.Apply(owner, body, row.Debuff, 1f);
                        body.AddTimedBuff(RoR2Content.Buffs.Entangle, time);
                        Relay.Vfx(row.Vfx, "root", body.footPosition, body.radius, body.gameObject);
                        Relay.Sound(row.Id, "end", at);
                    }
                }
            }

            // The object lingers 1.5 s after landing before destroying itself; with Duration 3 it
            // is removed at age 4.5.
            if (landed && age >= row.Duration + 1.5f) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            Vfx.Stop(circle, 0.2f);
            DeadlockAudio.Stop(loop);
        }
    }

    [Kind("knight_charge")]
    public sealed class KnightCharge : DlrState
    {
        /// <summary>
        /// heading is set only on the authority and reaches other peers through
        /// OnSerialize/OnDeserialize; where it is still zero, the spawn falls back to the flattened
        /// ThrowDir.
        /// </summary>
        private Vector3 heading;
        private bool cast;

        public override void OnEnter()
        {
            base.OnEnter();
            // With no row nothing is set up; FixedUpdate then sends the authority back to the main
            // state.
            if (row == null) return;

            if (isAuthority) heading = PaigeRuntime.Flat(GetAimRay().direction);

            characterBody.SetAimTimer(1.5f);
            Sound("cast");
            // The gesture speed is the clip length divided by MinDuration, which is floored at 0.2
            // s, and the speed is never below 1. A 1.2 s clip with MinDuration 0.4 plays at 3; a
            // 0.3 s clip with MinDuration 0.6 stays at 1.
            if (anim)
            {
                // Sped up so the clip is done by the time the cast goes off.
                anim.Gesture("special_start", Mathf.Max(1f, anim.ClipLength("special_start") / Mathf.Max(0.2f, row.MinDuration)));
            }
            Transform hand = Fx.Muzzle(characterBody, false);
            // Without a muzzle transform, the cast visual plays at the body's core and is not
            // attached.
            Vfx.Play(row.Vfx, "cast", hand ? hand.position : characterBody.corePosition, row.PropScale, attach: hand);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (row == null) { if (isAuthority) outer.SetNextStateToMain(); return; }

            // This runs on every peer that runs the state, but only the server passes damage =
            // true; other peers spawn a visual-only wedge.
            if (!cast && fixedAge >= row.MinDuration)
            {
                cast = true;
                if (anim) anim.Gesture("special", 1f);
                PaigeKnights.Ride(characterBody, row, heading != Vector3.zero ? heading : PaigeRuntime.Flat(ThrowDir), Server);
            }

            // Only the authority ends the state; this happens after row.Duration, which can be
            // later than the cast at MinDuration.
            if (isAuthority && fixedAge >= row.Duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // When the state is left before MinDuration, the server still spawns the wedge with
            // damage forced on, so an interrupted cast still lands; other peers spawn nothing
            // here.
            if (!cast && row != null && Server) PaigeKnights.Ride(characterBody, row, heading != Vector3.zero ? heading : PaigeRuntime.Flat(ThrowDir), true);
            base.OnExit();
        }

        /// <summary>
        /// heading is written after the base data and read back in the same order; both overrides
        /// must stay in step.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(heading); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); heading = reader.ReadVector3(); }

        /// <summary>
        /// PrioritySkill is the lowest priority that may interrupt this state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    [Kind("ult_giant_knight")]
    public sealed class UltGiantKnight : UltState
    {
        private Vector3 heading;
        private bool cast;

        public override void OnEnter()
        {
            base.OnEnter();
            // Same heading capture and sync as KnightCharge: authority only, zero elsewhere until
            // OnDeserialize fills it.
            if (isAuthority) heading = PaigeRuntime.Flat(GetAimRay().direction);

            Sound("cast");
            // The start gesture is skipped when the model has no "ult_start" clip; otherwise it is
            // scaled to MinDuration the same way as KnightCharge.
            if (anim && anim.HasClip("ult_start"))
            {
                anim.Gesture("ult_start", Mathf.Max(1f, anim.ClipLength("ult_start") / Mathf.Max(0.2f, row.MinDuration)));
            }
            // The cast visual is attached to the state's own transform, so it follows the body.
            Vfx.Play(row.Vfx, "cast", characterBody.corePosition, row.PropScale, transform);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!cast && fixedAge >= row.MinDuration)
            {
                cast = true;
                if (anim && anim.HasClip("ult_loop")) anim.Gesture("ult_loop", 1f);
                // The rider is spawned once at MinDuration; on non-server peers it moves and
                // animates but never hurts or heals.
                PaigeGreenKnight.Begin(characterBody, row,
                    heading != Vector3.zero ? heading : PaigeRuntime.Flat(ThrowDir), Server);
            }

            if (isAuthority && fixedAge >= row.Duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // On an exit before the cast, the server still starts the rider with damage on.
            if (!cast && Server) PaigeGreenKnight.Begin(characterBody, row,
                heading != Vector3.zero ? heading : PaigeRuntime.Flat(ThrowDir), true);
            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(heading); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); heading = reader.ReadVector3(); }
    }

    // One wedge of knights that rides forward and straight. It only asks the world where the
    // ground is, and damages only where the damage flag is set.
    public sealed class PaigeKnights : MonoBehaviour
    {
        private CharacterBody owner;
        private SkillRow row;
        /// <summary>
        /// side is the horizontal unit vector across the heading; origin is the centre of the
        /// wedge's starting line, behind the owner.
        /// </summary>
        private Vector3 heading, side, origin;
        /// <summary>
        /// Distance the wedge has moved along heading from origin.
        /// </summary>
        private float ridden;
        private bool damage;
        private readonly List<GameObject> knights = new List<GameObject>();
        /// <summary>
        /// Signed sideways offset of each knight, kept at the same index as the knights list.
        /// </summary>
        private readonly List<float> offsets = new List<float>();
        /// <summary>
        /// Each health component is hit or healed at most once per ride; enemies and allies share
        /// this set.
        /// </summary>
        private readonly HashSet<HealthComponent> struck = new HashSet<HealthComponent>();
        private int loop;

        public static void Ride(CharacterBody owner, SkillRow row, Vector3 heading, bool damage)
        {
            if (!owner || row == null) return;

            GameObject holder = new GameObject("PaigeKnights");
            PaigeKnights c = holder.AddComponent<PaigeKnights>();
            c.owner = owner; c.row = row; c.heading = heading; c.damage = damage;
            // Cross(up, heading) points to the heading's right; it becomes zero if heading is zero
            // or vertical.
            c.side = Vector3.Cross(Vector3.up, heading).normalized;

            // PropScale below 1 is raised to 1, so the offsets and heights derived from scale
            // never shrink.
            float scale = Mathf.Max(1f, row.PropScale);
            // Starts behind Paige and fans out sideways.
            c.origin = owner.footPosition - heading * 3f * scale;

            // ChainCount is the number of knights, at least 1.
            int count = Mathf.Max(1, (int)row.ChainCount);
            for (int i = 0; i < count; i++)
            {
                // Knights are centred on the line. With count 3 and Reach 2 the offsets are -2, 0
                // and 2; with count 4 they are -3, -1, 1 and 3.
                float spread = (i - (count - 1) * 0.5f) * row.Reach;
                c.offsets.Add(spread);
                Vector3 place = PaigeRuntime.Ground(c.origin + c.side * spread);
                // Each knight visual faces along heading, and its index matches its offset so
                // FixedUpdate can keep it in its slot.
                c.knights.Add(Vfx.Play(row.Vfx, "knight", place, scale, lookAt: place + heading));
            }
            Vfx.Play(row.Vfx, "ride", PaigeRuntime.Ground(c.origin), scale, lookAt: c.origin + heading * row.Range);
            // The loop sound is placed at the owner's feet when the ride begins and is stopped in
            // OnDestroy.
            c.loop = Fx.Loop(row.Id, loopingAt: owner.footPosition);
            LorviroTest.Report("knights-ride", true, owner.baseNameToken);
        }

        private void FixedUpdate()
        {
            if (!owner || row == null) { Destroy(gameObject); return; }

            // The wedge moves row.Speed metres per second, independent of the owner's movement
            // after the cast.
            ridden += row.Speed * Time.fixedDeltaTime;
            float scale = Mathf.Max(1f, row.PropScale);
            Vector3 mid = origin + heading * ridden;

            // The wedge never turns: every knight just holds its slot across the line.
            for (int i = 0; i < knights.Count; i++)
            {
                Vector3 place = PaigeRuntime.Ground(mid + side * offsets[i]);
                // A knight visual that has already been destroyed is skipped, but the indices stay
                // aligned because nothing is removed from the lists.
                if (knights[i]) knights[i].transform.SetPositionAndRotation(place, Quaternion.LookRotation(heading));
            }

            if (damage)
            {
                // A box along the charge, not a circle on the owner: the damage has to be where
                // the knights actually are, or a wide wedge would never hurt anything.
                Vector3 ground = PaigeRuntime.Ground(mid);
                // Half-width is the outermost offset plus Radius. With 3 knights, Reach 2 and
                // Radius 1.5 it is 2 + 1.5 = 3.5.
                float wide = (knights.Count - 1) * 0.5f * row.Reach + row.Radius;
                float high = 4f * scale;
                // The sphere query is only a coarse pre-filter: its radius, wide + Radius (5 in
                // the example above), is large enough to contain the box, and InBox makes the
                // exact check.
                foreach (HurtBox box in Fx.Enemies(owner, ground + Vector3.up * 1.2f * scale, wide + row.Radius))
                {
                    CharacterBody body = box.healthComponent.body;
                    Vector3 point = body ? body.corePosition : box.transform.position;
                    if (!InBox(point, ground, wide, high, body ? body.radius : 0f)) continue;
                    // HashSet.Add returns false for a component already hit, so each enemy is
                    // damaged once per ride.
                    if (!struck.Add(box.healthComponent)) continue;

                    // Damage ramps up over the ride. With DamageMinPct 50, DamagePct 150, Range 20
                    // and ridden 10 it is 100 %, passed as 1.0. With no minimum it stays flat at
                    // DamagePct.
                    float damageNow = row.DamageMinPct > 0f
                        ? Mathf.Lerp(row.DamageMinPct, row.DamagePct, Mathf.Clamp01(ridden / Mathf.Max(1f, row.Range)))
                        : row.DamagePct;
                    Fx.Hit(owner, box, damageNow / 100f, row.ProcCoefficient, point);
                    Fx.Stun(box.healthComponent, row.StunDuration);
                    Relay.Vfx(row.Vfx, "hit", point, scale);
                    Relay.Sound(row.Id, "hit", point);
                }
                // Allies inside the same box are healed once each, using the same struck set.
                if (row.HealFraction > 0f)
                {
                    foreach (TeamComponent team in TeamComponent.GetTeamMembers(owner.teamComponent.teamIndex))
                    {
                        CharacterBody body = team ? team.body : null;
                        if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                        if (!InBox(body.corePosition, ground, wide, high, body.radius) || !struck.Add(body.healthComponent)) continue;
                        body.healthComponent.HealFraction(row.HealFraction, default);
                        Relay.Vfx(row.Vfx, "heal", body.corePosition, 1f, body.gameObject);
                    }
                }
            }

            // The 3·scale added here matches the start 3·scale behind the owner, so the wedge ends
            // Range past the owner's feet; with Range 20 and scale 1 it ends at ridden 23.
            if (ridden >= row.Range + 3f * scale)
            {
                foreach (GameObject knight in knights) Vfx.Play(row.Vfx, "fade", knight ? knight.transform.position : mid, scale);
                Fx.Sound(row.Id, "end", mid);
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// The box is centred on the wedge middle: it reaches halfWide sideways and Radius along
        /// heading, and spans from 1 m below to tall above. give, the body radius, widens every
        /// side.
        /// </summary>
        private bool InBox(Vector3 p, Vector3 mid, float halfWide, float tall, float give)
        {
            Vector3 delta = p - mid;
            float sideways = Mathf.Abs(Vector3.Dot(delta, side));
            float along = Mathf.Abs(Vector3.Dot(delta, heading));
            return sideways <= halfWide + give && along <= row.Radius + give
                && delta.y >= -1f - give && delta.y <= tall + give;
        }

        private void OnDestroy()
        {
            // Every knight visual still in the list is faded over 0.3 s, whether the ride finished
            // or the owner vanished.
            foreach (GameObject knight in knights) Vfx.Stop(knight, 0.3f);
            DeadlockAudio.Stop(loop);
        }
    }

    // Follows behind Paige and charges the best enemy in sight. It leaves when its owner dies,
    // when its charges are spent, or when its time runs out.
    public sealed class PaigeGreenKnight : MonoBehaviour
    {
        /// <summary>
        /// Follow trails the owner and scans for targets; Charge rides at one target; Turn waits
        /// out row.Interval before the next charge.
        /// </summary>
        private enum S { Follow, Charge, Turn }

        private CharacterBody owner;
        private SkillRow row;
        private bool damage;
        /// <summary>
        /// born is the fixed time at spawn; phaseStart is when the current Turn began; nextLook is
        /// the next target scan in Follow; ridden is the distance covered in the current charge.
        /// </summary>
        private float scale, born, phaseStart, nextLook, ridden;
        private S state = S.Follow;
        /// <summary>
        /// Charges made by this knight; it leaves once this reaches ChainCount (at least 1).
        /// </summary>
        private int charges;
        /// <summary>
        /// pos is the knight's own simulated ground position, copied to the visual every tick;
        /// lastGoal is the target's last known foot position.
        /// </summary>
        private Vector3 pos, facing, lastGoal;
        private HealthComponent target;
        private GameObject knight;
        private Animation anim;
        private int loop;
        /// <summary>
        /// Set by Leave so the exit effects play only once and FixedUpdate stops.
        /// </summary>
        private bool leaving;
        /// <summary>
        /// Cleared at each charge start, so an enemy can be hit again on a later charge but only
        /// once per charge.
        /// </summary>
        private readonly HashSet<HealthComponent> struck = new HashSet<HealthComponent>();

        // Counted across every knight that deals damage.
        public static int Charges, Tramples;

        /// <summary>
        /// The knight starts in Follow at the follow spot; nextLook starts at 0, so the first tick
        /// scans for a target at once.
        /// </summary>
        public static void Begin(CharacterBody owner, SkillRow row, Vector3 heading, bool damage)
        {
            if (!owner || row == null) return;
            GameObject holder = new GameObject("PaigeGreenKnight");
            PaigeGreenKnight k = holder.AddComponent<PaigeGreenKnight>();
            k.owner = owner; k.row = row; k.damage = damage;
            k.scale = Mathf.Max(1f, row.PropScale);
            k.facing = PaigeRuntime.Flat(heading);
            k.pos = PaigeRuntime.Ground(k.FollowSpot());
            k.knight = Vfx.Play(row.Vfx, "knight", k.pos, k.scale, lookAt: k.pos + k.facing);
            // anim is null when the knight visual or its Animation is missing; the pace updates
            // are then skipped.
            k.anim = k.knight ? k.knight.GetComponentInChildren<Animation>() : null;
            Vfx.Play(row.Vfx, "ride", k.pos, k.scale, lookAt: k.pos + k.facing);
            k.loop = Fx.Loop(row.Id, loopingAt: owner.footPosition);
            k.born = Time.fixedTime;
            k.state = S.Follow;
            LorviroTest.Report("knights-ride", true, owner.baseNameToken);
        }

        /// <summary>
        /// Uses characterDirection when the body has one, otherwise the transform, flattened either
        /// way.
        /// </summary>
        private Vector3 OwnerForward() => PaigeRuntime.Flat(owner.characterDirection
            ? owner.characterDirection.forward : owner.transform.forward);

        // Behind and to her side.
        private Vector3 FollowSpot()
        {
            // With scale 1, the spot is 1.3 m to the owner's right and 0.6 m behind her feet.
            Vector3 fwd = OwnerForward();
            Vector3 side = Vector3.Cross(Vector3.up, fwd).normalized;
            return owner.footPosition + side * 1.3f * scale - fwd * 0.6f * scale;
        }

        // Only enemies in line of sight count. Bosses score above everything, elites above
        // grunts, and among equals she takes the one with the most health, then the nearest.
        private HealthComponent Pick()
        {
            // The search is centred on the owner within SeekRange, and the line of sight is traced
            // from 1.5 m above the knight to each body's core against world geometry.
            HealthComponent best = null;
            double bestScore = double.MinValue;
            Vector3 sight = pos + Vector3.up * 1.5f;
            foreach (HurtBox box in Fx.Enemies(owner, owner.corePosition, row.SeekRange, 512))
            {
                HealthComponent h = box.healthComponent;
                CharacterBody body = h ? h.body : null;
                if (!body || !h.alive) continue;
                if (Physics.Linecast(sight, body.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;

                // The tier weight of 1e12 outweighs any health term, and 1 point of health
                // outweighs 1000 m of distance. Two 500 HP grunts score 500000 − distance, so the
                // nearer one wins. On an exact tie the first one found is kept.
                double score = (body.isChampion ? 2 : body.isElite ? 1 : 0) * 1e12
                             + (double)h.fullCombinedHealth * 1000.0
                             - (body.footPosition - pos).magnitude;
                if (score <= bestScore) continue;
                bestScore = score; best = h;
            }
            return best;
        }

        /// <summary>
        /// Starting a charge resets the phase clock, the distance ridden and the struck set; the
        /// shared Charges counter rises only for damaging knights.
        /// </summary>
        private void StartCharge(HealthComponent t)
        {
            target = t;
            lastGoal = t.body.footPosition;
            state = S.Charge;
            phaseStart = Time.fixedTime;
            ridden = 0f;
            struck.Clear();
            charges++;
            if (damage) Charges++;
            Vfx.Play(row.Vfx, "ride", pos, scale, lookAt: lastGoal);
            Fx.Sound(row.Id, "cast", pos);
            LorviroTest.Report("green-knight-charge", true, owner.baseNameToken);
            string mark = t.body.isChampion ? "boss" : t.body.isElite ? "elite" : "normal";
            Log.Info($"green knight: charge {charges}/{(int)row.ChainCount} at {t.body.name.Replace("(Clone)", "")} ({mark}), {(lastGoal - pos).magnitude:F0} m");
        }

        private void EndCharge()
        {
            target = null;
            // Once the charge cap is reached the knight leaves; otherwise it turns and picks a
            // target early so it can face it during the wait.
            if (charges >= Mathf.Max(1, (int)row.ChainCount)) { Leave(); return; }
            state = S.Turn; phaseStart = Time.fixedTime;
            target = Pick();
        }

        private void Leave()
        {
            // Repeated calls in the same tick do nothing, so the fade and end sound play once
            // before Destroy runs OnDestroy.
            if (leaving) return;
            leaving = true;
            Vfx.Play(row.Vfx, "fade", pos, scale);
            Fx.Sound(row.Id, "end", pos);
            Destroy(gameObject);
        }

        private void FixedUpdate()
        {
            if (leaving) return;
            if (!owner || row == null || !owner.healthComponent || !owner.healthComponent.alive) { Leave(); return; }
            // The lifetime is row.Reach seconds from born, at least 1 s; after that the knight
            // leaves whatever it is doing.
            if (Time.fixedTime - born >= Mathf.Max(1f, row.Reach)) { Leave(); return; }

            float delta = Time.fixedDeltaTime;
            // Animation speed: slow while idle, faster the more ground is covered.
            float pace = 0.3f;

            switch (state)
            {
                case S.Follow:
                {
                    Vector3 to = FollowSpot() - pos;
                    to.y = 0f;
                    float dist = to.magnitude;
                    // Beyond 60 m the knight snaps straight to the follow spot instead of walking.
                    if (dist > 60f)
                    {
                        // Far away - walking the whole gap is slow and looks broken, so she
                        // steps to where Paige is.
                        pos = PaigeRuntime.Ground(FollowSpot());
                    }
                    else if (dist > 0.3f)
                    {
                        // Capped so she never walks past her spot; never slower than half her
                        // charge speed.
                        float step = Mathf.Min(dist, Mathf.Max(row.Speed * 0.5f, dist * 2f) * delta);
                        // The step grows with the gap. With Speed 20 and delta 0.02, a 4 m gap
                        // moves 0.2 m (10 m/s), and a 30 m gap moves max(10, 60)·0.02 = 1.2 m.
                        pos = PaigeRuntime.Ground(pos + to / dist * step);
                        facing = Vector3.RotateTowards(facing, to / dist, 6f * delta, 0f);
                        // Pace is the walk speed relative to half the charge speed: 10 m/s against
                        // 10 gives 1.0, clamped to 0.3–1.2.
                        pace = Mathf.Clamp(step / delta / Mathf.Max(1f, row.Speed * 0.5f), 0.3f, 1.2f);
                    }
                    else facing = Vector3.RotateTowards(facing, OwnerForward(), 3f * delta, 0f);

                    // Targets are looked for at most every 0.25 s while following, and the first
                    // hit starts a charge at once.
                    if (Time.fixedTime >= nextLook)
                    {
                        nextLook = Time.fixedTime + 0.25f;
                        HealthComponent tgt = Pick();
                        if (tgt) StartCharge(tgt);
                    }
                    break;
                }

                case S.Charge:
                {
                    // If the target dies, lastGoal stays at its last foot position and the charge
                    // ends at the end of this tick.
                    bool alive = target && target.alive && target.body;
                    if (alive) lastGoal = target.body.footPosition;
                    Vector3 to = lastGoal - pos;
                    to.y = 0f;
                    float dist = to.magnitude;
                    if (dist > 0.01f)
                    {
                        Vector3 dir = to / dist;
                        facing = Vector3.RotateTowards(facing, dir, 10f * delta, 0f);
                        // The step never overshoots the goal, and only the distance actually moved
                        // counts toward row.Range.
                        float step = Mathf.Min(row.Speed * delta, dist);
                        pos = PaigeRuntime.Ground(pos + dir * step);
                        ridden += step;
                    }
                    // A gallop.
                    pace = 1.3f;
                    // Trample runs on every charge tick, including the one on which the charge
                    // ends.
                    Trample();
                    // Close enough ends the charge; the ride cap ends it too if the target
                    // cannot be reached.
                    if (!alive || dist <= Mathf.Max(1.5f, row.Radius * 0.4f) || ridden >= row.Range) EndCharge();
                    break;
                }

                case S.Turn:
                    // Turns toward the next target while waiting out the interval.
                    if (target && target.alive && target.body)
                        facing = Vector3.RotateTowards(facing,
                            PaigeRuntime.Flat(target.body.footPosition - pos), Mathf.PI * 1.5f / Mathf.Max(0.2f, row.Interval) * delta, 0f);
                    // After row.Interval the knight charges a new pick if there is one, otherwise
                    // it goes back to following. The facing during the wait turns at 1.5π /
                    // Interval rad/s, so with Interval 0.5 it can sweep about 270°.
                    if (Time.fixedTime - phaseStart >= row.Interval)
                    {
                        HealthComponent next = Pick();
                        if (next) StartCharge(next);
                        else state = S.Follow;
                    }
                    break;
            }

            // The visual is placed from pos and facing after the state logic, so it always shows
            // this tick's result.
            if (knight) knight.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(facing));
            // Every clip on the knight plays at the pace chosen this tick.
            if (anim) foreach (AnimationState clip in anim) clip.speed = pace;
        }

        // Hits and stuns enemies she rides through.
        private void Trample()
        {
            // Copies without damage never hit, stun or heal.
            if (!damage) return;
            // The hit sphere is raised by 1.2·scale, but never by more than half the radius, so a
            // small radius still reaches the ground.
            Vector3 mid = pos + Vector3.up * Mathf.Min(1.2f * scale, row.Radius * 0.5f);
            foreach (HurtBox box in Fx.Enemies(owner, mid, row.Radius))
            {
                if (!struck.Add(box.healthComponent)) continue;
                CharacterBody body = box.healthComponent.body;
                Vector3 point = body ? body.corePosition : box.transform.position;
                Fx.Hit(owner, box, row.DamagePct / 100f, row.ProcCoefficient, point);
                Fx.Stun(box.healthComponent, row.StunDuration);
                // Tramples is static and counts every enemy hit by any damaging knight, not just
                // this one.
                Tramples++;
                Relay.Vfx(row.Vfx, "hit", point, scale);
                Relay.Sound(row.Id, "hit", point);
            }

            // Optional heal for allies near the charge.
            if (row.HealFraction <= 0f) return;
            foreach (TeamComponent team in TeamComponent.GetTeamMembers(owner.teamComponent.teamIndex))
            {
                CharacterBody body = team ? team.body : null;
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                // The comparison is on squared distance, so the heal reaches about 1.22 × Radius
                // from the hit centre.
                if ((body.corePosition - mid).sqrMagnitude > row.Radius * row.Radius * 1.5f) continue;
                if (!struck.Add(body.healthComponent)) continue;
                body.healthComponent.HealFraction(row.HealFraction, default);
                Relay.Vfx(row.Vfx, "heal", body.corePosition, 1f, body.gameObject);
            }
        }

        private void OnDestroy()
        {
            Vfx.Stop(knight, 0.3f);
            DeadlockAudio.Stop(loop);
            // The message gives this knight's charges but the shared Tramples total.
            if (damage) Log.Info($"green knight: gone after {charges} charge(s), {Tramples} tramples in all");
        }
    }
}
