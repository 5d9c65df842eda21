using System;
using System.Collections.Generic;
using DeadlockOfRain.Sheets;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    // Paige's rune kit: the plot-armour passive plus the aiming helpers her skills share.
    public sealed class PaigeRuntime : MonoBehaviour
    {
        CharacterBody body;
        HeroRow hero;

        // Plot armour glow.
        GameObject glow;
        bool wasOn;
        /// <summary>
        /// The passive is off when its threshold is 0 or less, or when its buff is "none".
        /// </summary>
        public static bool Wanted(HeroRow h) => h != null && h.PassiveBelowPct > 0 && h.PassiveBuff != "none";

        void Awake() => body = GetComponent<CharacterBody>();
        void Start() => hero = Sheet.Hero(Survivors.HeroOf(body));

        void FixedUpdate()
        {
            // The buff is changed only on the server.
            if (!NetworkServer.active || hero == null || !body || !body.healthComponent) return;
            HealthComponent h = body.healthComponent;
            // PassiveBelowPct is a percent. A value of 30 means below 0.3 combined health. A dead
            // body never counts as low, so the buff is cleared on death.
            bool low = h.alive && h.combinedHealthFraction < hero.PassiveBelowPct / 100f;
            bool on = Buffs.Count(body, hero.PassiveBuff) > 0;
            // The buff is added only when absent, so it neither stacks nor repeats the report on
            // every tick.
            if (low && !on) { Buffs.AddTimed(body, hero.PassiveBuff, 0f, 1); LorviroTest.Report("plot-armor", true, body.baseNameToken); }
            else if (!low && on) Buffs.Clear(body, hero.PassiveBuff); // the page turns — the chapter moved on
        }

        void Update()
        {
            if (hero == null || !body) return;
            // This runs on every peer and reacts to buff transitions. wasOn keeps the glow from
            // restarting on every frame.
            bool on = Buffs.Count(body, hero.PassiveBuff) > 0; // == low: FixedUpdate owns the buff
            if (on == wasOn) return;
            wasOn = on;
            if (on) { glow = Vfx.Play("paige_plot_armor", "loop", body.corePosition, 1f, body.transform);
                Fx.Sound("paige_plot_armor", "cast", body.corePosition); }
            else { Vfx.Stop(glow, 0.6f); glow = null; }
        }
        void OnDestroy() => Vfx.Stop(glow, 0.2f);

        // Ground point for bot-driven casts: the bench pack centre if there is one, otherwise the
        // nearest enemy (test bots), the aimed target, or where the aim ray meets the floor,
        // clamped to range.
        public static Vector3 GroundTarget(CharacterBody body, Ray aim, float range)
        {
            // The bench pack centre wins over everything and is returned as-is, without being
            // clamped or grounded.
            if (DpsBench.PackCentre is Vector3 pc) return pc;
            // LorviroTest bots have no player aim, so they take the nearest live enemy to the caster.
            if (LorviroTest.Active)
            {
                CharacterBody nearest = null; float best = float.MaxValue;
                foreach (HurtBox hb in Fx.Enemies(body, body.corePosition, range))
                {
                    CharacterBody b = hb.healthComponent.body; if (!b) continue;
                    // Squared distances rank the same as true distances, so no square root is
                    // needed.
                    float d = (b.footPosition - body.footPosition).sqrMagnitude;
                    if (d < best) { best = d; nearest = b; }
                }
                if (nearest) return Ground(nearest.footPosition);
            }
            HurtBox t = DlrState.AimTargetOf(body, range);
            if (t && t.healthComponent && t.healthComponent.body) return Ground(t.healthComponent.body.footPosition);
            Vector3 far = aim.origin + aim.direction * range;
            // The probe reaches 1.5× range so that floor slightly beyond range is still found
            // before the clamp. With no hit, the ray's end stays and Ground drops it onto the
            // floor.
            if (Physics.Raycast(aim, out RaycastHit h, range * 1.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                far = h.point; // hit the floor the aim points at
            Vector3 flat = far - body.footPosition; flat.y = 0f;
            // Only the horizontal distance is clamped, and the height difference is kept. With
            // range 20 and a point 30 units away, it is pulled back to 20 along the same heading.
            if (flat.magnitude > range) far = body.footPosition + flat.normalized * range + Vector3.up * (far.y - body.footPosition.y);
            return Ground(far);
        }

        // The crosshair's TRUE point: the nearest terrain OR enemy along the aim ray. The gun's
        // round flies toward this, so what the sight is on is what hits (terrain wins over a mob
        // standing behind it; no hit within range → the ray's end).
        public static Vector3 CrosshairPoint(CharacterBody body, Ray aim, float range)
        {
            RaycastHit[] hits = Physics.RaycastAll(aim, range, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order, so they are sorted to make the nearest one
            // win.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            TeamIndex team = body.teamComponent.teamIndex;
            foreach (RaycastHit h in hits)
            {
                HurtBox hb = h.collider.GetComponent<HurtBox>();
                // A collider with no HurtBox is terrain and stops the sight. An enemy hurtbox also
                // stops it, while allied hurtboxes and hurtboxes with no body are passed through.
                if (!hb || (hb.healthComponent && hb.healthComponent.body && hb.healthComponent.body.teamComponent.teamIndex != team))
                    return h.point;
            }
            return aim.GetPoint(range);
        }

        // The ground she pins with her own hand: the first terrain or enemy her aim sights,
        // clamped to range. Allied hurtboxes are passed through.
        public static Vector3 PlaceTarget(CharacterBody body, Ray aim, float range)
        {
            Vector3 far = aim.GetPoint(range);
            RaycastHit[] hits = Physics.RaycastAll(aim, range * 1.5f, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit h in hits)
            {
                HurtBox hb = h.collider.GetComponent<HurtBox>();
                if (!hb || (hb.healthComponent && hb.healthComponent.body && hb.healthComponent.body.teamComponent.teamIndex != body.teamComponent.teamIndex))
                {
                    // An enemy hit pins the target to that enemy's feet rather than to the point
                    // where the hurtbox was struck.
                    far = hb ? hb.healthComponent.body.footPosition : h.point;
                    break;
                }
            }
            Vector3 flat = far - body.footPosition; flat.y = 0f;
            if (flat.magnitude > range) far = body.footPosition + flat.normalized * range + Vector3.up * (far.y - body.footPosition.y);
            return Ground(far);
        }

        // Shared with the state's Target fallback: anything Paige throws or opens is ON the floor.
        public static Vector3 Ground(Vector3 p) => Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out RaycastHit h, 200f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? h.point : p;

        // Horizontal heading: from an aim ray that may be pointed at the sky or the ground.
        public static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // Aim that is nearly straight up or down (horizontal length ≤ 0.01) falls back to
            // world forward so the heading is never zero.
            return v.sqrMagnitude > 1e-4f ? v.normalized : Vector3.forward;
        }
    }

    // ── Page (gun) ──────────────────────────────────────────────────────
    // Her primary fires a page that flies straight and damages every enemy it passes through,
    // until it meets the world, reaches its chain count (when set) or runs out of range.
    [Kind("gun_page")]
    public sealed class GunPage : GunState
    {
        protected override bool Shoot(Ray aim, bool left)
        {
            // Aim the MUZZLE at the crosshair's true point and let the shot travel straight.
            Vector3 point = PaigeRuntime.CrosshairPoint(characterBody, aim, row.Range);
            Vector3 origin = MuzzlePos(left);
            // If terrain lies between the eye and the muzzle, the page starts from the eye so it
            // doesn't spawn behind a wall.
            if (Physics.Linecast(aim.origin, origin, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) origin = aim.origin; // near-wall muzzle guard
            Vector3 dir = point - origin;
            // A sight point within 1 unit of the origin gives an unstable direction, so the raw
            // aim direction is used instead.
            if (dir.sqrMagnitude < 1f) dir = aim.direction;
            PaigePage.Launch(characterBody, row, origin, dir.normalized, Server);
            return true;
        }
    }

    public sealed class PaigePage : MonoBehaviour
    {
        CharacterBody owner;
        SkillRow row;
        Vector3 dir, start;
        float travelled;
        bool damage;
        GameObject vfx;
        readonly HashSet<HealthComponent> struck = new HashSet<HealthComponent>();

        public static void Launch(CharacterBody owner, SkillRow row, Vector3 from, Vector3 dir, bool damage)
        {
            // A zero-length direction is rejected because LookRotation needs a non-zero vector.
            if (!owner || row == null || dir.sqrMagnitude < 1e-6f) return;
            var go = new GameObject("PaigePage");
            go.transform.SetPositionAndRotation(from, Quaternion.LookRotation(dir));
            var pg = go.AddComponent<PaigePage>();
            pg.owner = owner; pg.row = row; pg.dir = dir.normalized; pg.start = from; pg.damage = damage;
            pg.vfx = Vfx.Play(row.Vfx, "loop", from, row.Radius, go.transform);
            if (pg.vfx) pg.vfx.transform.rotation = go.transform.rotation; // the loop effect faces the page's flight line
        }

        // Advance and sphere-cast; every enemy struck once, world ends the flight.
        void FixedUpdate()
        {
            if (!owner || row == null) { End(); return; }
            float step = row.Speed * Time.fixedDeltaTime;
            Vector3 p = transform.position, next = p;
            // The sweep covers this tick's step from the current position. Example: Speed 60 at
            // fixedDeltaTime 0.02 gives a 1.2-unit step, with a radius of half row.Radius but
            // never below 0.1.
            RaycastHit[] hits = Physics.SphereCastAll(next, Mathf.Max(0.1f, row.Radius * 0.5f), dir, step, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit h in hits)
            {
                HurtBox hb = h.collider.GetComponent<HurtBox>();
                // A sweep that starts already overlapping a collider reports distance 0 and a zero
                // point, so the page's own position stands in for the impact point in that case.
                if (!hb) { Vfx.Play(row.Vfx, "impact", h.distance > 0f ? h.point : p, 1f, null, (h.distance > 0f ? h.point : p) + h.normal); End(); return; }
                HealthComponent hc = hb.healthComponent;
                // The struck set makes each health component take damage once per flight, even
                // with several hurtboxes or across ticks.
                if (hc && hc.body && hc.body.teamComponent.teamIndex != owner.teamComponent.teamIndex && struck.Add(hc))
                {
                    Vector3 at = h.distance > 0f ? h.point : hb.transform.position;
                    Vfx.Play(row.Vfx, "hit", at, 1f, null, at - dir);
                    Fx.Sound(row.Id, "hit", at);
                    // travelled plus the hit distance is the page's distance from its start at the
                    // point of impact, which drives the damage falloff.
                    if (damage) Fx.Hit(owner, hb, row.DamagePct / 100f * DlrGoo.Falloff(row, travelled + h.distance), row.ProcCoefficient, at, new DamageTypeCombo { damageType = DamageType.Generic, damageTypeExtended = DamageTypeExtended.Generic, damageSource = DamageSource.Primary });
                    // Flight stops once this many distinct enemies are struck. With ChainCount 3
                    // the page ends on the third enemy; 0 leaves it unlimited.
                    if (row.ChainCount > 0f && struck.Count >= (int)row.ChainCount) { End(); return; }
                }
            }
            transform.position = p + dir * step;
            travelled += step;
            // The range check comes after the move, so the page may overshoot by up to one step.
            if (travelled > row.Range) End();
        }

        void End()
        {
            Vfx.Stop(vfx, 0.6f); vfx = null;
            Destroy(gameObject);
        }
    }

    // ── Bookwyrm (aiming) ───────────────────────────────────────────────
    // Shows a reticle on the aimed ground along her look heading; a skill press, the bot delay
    // or the MaxAim timeout commits the cast.
    [Kind("bookwyrm")]
    public sealed class Bookwyrm : DlrState
    {
        const float MaxAim = 8f;
        GameObject reticle;
        Vector3 target;
        Vector3 heading;
        bool Bot => LorviroTest.Active || DpsBench.Active;

        // The drawn footprint and the cast both derive from the current view ray, never from
        // the body's facing.
        void Aim()
        {
            Ray aim = GetAimRay();
            heading = PaigeRuntime.Flat(aim.direction);
            // Bots start the glide 0.3 Reach behind the point along the heading so the path runs
            // over it. With Reach 10, it starts 3 units short of the target.
            target = Bot
                ? PaigeRuntime.Ground(PaigeRuntime.GroundTarget(characterBody, aim, row.Range) - heading * (row.Reach * 0.3f))
                : PaigeRuntime.PlaceTarget(characterBody, aim, row.Range);
        }

        public override void OnEnter()
        {
            base.OnEnter();
            if (row == null) return;
            characterBody.SetAimTimer(2f);
            // Only the authority aims and draws the reticle. Update runs Aim only while a reticle
            // exists.
            if (!isAuthority) return;
            Aim();
            reticle = Vfx.Play(row.Vfx, "aim", target, row.Radius, null, target + heading * row.Reach, 0f, row.Reach);
        }
        public override void Update()
        {
            base.Update();
            // The reticle holds wherever her look ray lands, independent of body animation.
            if (reticle && row != null) { Aim(); reticle.transform.SetPositionAndRotation(target, Quaternion.LookRotation(heading)); }
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            if (row == null) { outer.SetNextStateToMain(); return; }
            characterBody.SetAimTimer(2f);
            // The block is pushed 0.3 s ahead on every tick, so the gun frees up 0.3 s after
            // aiming ends.
            if (rt != null) rt.GunBlockedUntil = Time.time + 0.3f; // she's casting — the page waits
            // Presses in the first 0.12 s are ignored. The primary or secondary key commits the
            // cast.
            if ((inputBank && fixedAge > 0.12f && (inputBank.skill1.justPressed || inputBank.skill2.justPressed))
                || (Bot && fixedAge >= 0.3f) || fixedAge >= MaxAim)
            {
                // The cast re-aims at commit so the cast uses the latest view ray, not the last
                // rendered one.
                Aim();
                outer.SetNextState(new BookwyrmCast { RowOverride = row, Target = target, Heading = heading });
            }
        }
        public override void OnExit() { Vfx.Stop(reticle, 0.1f); reticle = null; base.OnExit(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    public sealed class BookwyrmCast : DlrState
    {
        public Vector3 Target;
        public Vector3 Heading;
        bool cast;
        Vector3 target => Target;
        Vector3 heading => Heading;

        public override void OnEnter()
        {
            base.OnEnter();
            if (row == null) return;
            characterBody.SetAimTimer(1.5f);
            Sound("cast");
            // The playback rate fits the clip into Duration, but is never below 1. A 1 s clip with
            // Duration 0.5 plays at rate 2.
            if (anim) anim.Gesture("secondary", Mathf.Max(1f, anim.ClipLength("secondary") / Mathf.Max(0.2f, row.Duration)));
            Transform mouth = Fx.Muzzle(characterBody, false);
            Vfx.Play(row.Vfx, "cast", mouth ? mouth.position : characterBody.corePosition, 1f, mouth);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (row == null) { if (isAuthority) outer.SetNextStateToMain(); return; }
            // Every peer launches the wyrm for its visuals, but only the server's copy deals
            // damage. The cast flag keeps this to one launch per cast.
            if (!cast && fixedAge >= row.MinDuration) { cast = true; PaigeWyrm.Launch(characterBody, row, Start, Dir, Server); LorviroTest.Report("bookwyrm", true, characterBody.baseNameToken); }
            if (isAuthority && fixedAge >= row.Duration) outer.SetNextStateToMain();
        }
        /// <summary>
        /// A zero target means none was set, so the cast falls back to her feet.
        /// </summary>
        Vector3 Start => target != Vector3.zero ? target : characterBody.footPosition;
        Vector3 Dir => heading != Vector3.zero ? heading : PaigeRuntime.Flat(ThrowDir);
        // An interrupt before the cast point still launches the wyrm on the server.
        public override void OnExit() { if (!cast && row != null && Server) PaigeWyrm.Launch(characterBody, row, Start, Dir, true); base.OnExit(); }

        /// <summary>
        /// Target and Heading are sent so that non-authority peers launch along the same line.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Target); writer.Write(Heading); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Target = reader.ReadVector3(); Heading = reader.ReadVector3(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // The carrier: glides from the target over Reach along heading, leaving burn patches and
    // hitting every enemy under it once. Cast launches it; OnExit launches it if cancelled.
    public sealed class PaigeWyrm : MonoBehaviour
    {
        CharacterBody owner;
        SkillRow row;
        Vector3 from, to, heading;
        float flown, length, nextPatch, nextTick;
        bool damage, done;
        GameObject wyrm;
        int loop, burnLoop;
        readonly HashSet<HealthComponent> struck = new HashSet<HealthComponent>();

        // Burn patches left along the path, each live for DotTime; enemies standing in one take
        // a damage tick every Interval.
        readonly List<KeyValuePair<Vector3, float>> patches = new List<KeyValuePair<Vector3, float>>();
        public const float Height = 2.6f;

        public static void Launch(CharacterBody owner, SkillRow row, Vector3 target, Vector3 heading, bool damage)
        {
            if (!owner || row == null) return;
            var go = new GameObject("PaigeWyrm");
            var pw = go.AddComponent<PaigeWyrm>();
            pw.owner = owner; pw.row = row; pw.heading = heading; pw.damage = damage;
            pw.from = target; pw.to = target + heading * row.Reach;
            pw.length = Vector3.Distance(pw.from, pw.to);
            // The carrier floats Height above the ground point.
            go.transform.SetPositionAndRotation(pw.from + Vector3.up * Height, Quaternion.LookRotation(heading));
            Vfx.Play(row.Vfx, "spawn", PaigeRuntime.Ground(pw.from), row.Radius, null, pw.to);
            pw.wyrm = Vfx.Play(row.Vfx, "loop", go.transform.position, row.Radius, go.transform, pw.to);
            pw.loop = Fx.Loop(row.Id, go.transform.position);
            Fx.Sound(row.Id + "/burn", "cast", target);
            pw.burnLoop = Fx.Loop(row.Id + "/burn", target);
        }

        void FixedUpdate()
        {
            if (!owner || row == null) { Destroy(gameObject); return; }
            float dt = Time.fixedDeltaTime, now = Time.fixedTime;
            if (!done)
            {
                flown += row.Speed * dt;
                // The length is floored at 0.1 so a zero Reach doesn't divide by zero, and the
                // fraction is clamped so the carrier holds at the end point.
                Vector3 ground = PaigeRuntime.Ground(Vector3.Lerp(from, to, Mathf.Clamp01(flown / Mathf.Max(0.1f, length))));
                transform.position = ground + Vector3.up * Height;
                if (flown >= nextPatch)
                {
                    // Patches are spaced half a radius apart. With Radius 4, a patch drops every 2
                    // units of flight, the first on the opening tick.
                    nextPatch = flown + row.Radius * 0.5f;
                    patches.Add(new KeyValuePair<Vector3, float>(ground, now + row.DotTime));
                    Vfx.Play(row.Vfx, "burn", ground, row.Radius * 0.6f, null, ground + heading, 0f, row.DotTime);
                }
                if (damage)
                {
                    // The enemy probe is centred half of Height below the carrier, which puts it
                    // 1.3 units above the ground.
                    foreach (HurtBox hb in Fx.Enemies(owner, transform.position - Vector3.up * (Height * 0.5f), row.Radius))
                        if (struck.Add(hb.healthComponent))
                        {
                            Vector3 at = hb.healthComponent.body ? hb.healthComponent.body.corePosition : hb.transform.position;
                            Fx.Hit(owner, hb, row.DamagePct / 100f, row.ProcCoefficient, at);
                            Relay.Vfx(row.Vfx, "hit", at);
                            Relay.Sound(row.Id, "hit", at);
                        }
                }
                if (flown >= length)
                {
                    done = true;
                    Fx.Sound(row.Id, "end", transform.position);
                    Vfx.Play(row.Vfx, "end", transform.position, row.Radius);
                    Vfx.Stop(wyrm, 0.4f); wyrm = null;
                    DeadlockAudio.Stop(loop); loop = 0;
                }
            }
            // Expiry keeps running after the glide ends, and the object lives until the last patch
            // burns out.
            patches.RemoveAll(p => p.Value <= now);
            if (done && patches.Count == 0) { Fx.Sound(row.Id + "/burn", "end", from); Destroy(gameObject); return; }
            // nextTick starts at 0, so the first burn tick lands as soon as a patch exists.
            if (!damage || now < nextTick || patches.Count == 0) return;
            nextTick = now + row.Interval;
            // This set is rebuilt every tick, so an enemy standing in several overlapping patches
            // takes one tick of damage, not one per patch.
            var hit = new HashSet<HealthComponent>();
            foreach (var p in patches)
                foreach (HurtBox hb in Fx.Enemies(owner, p.Key, row.Radius))
                {
                    CharacterBody b = hb.healthComponent.body;
                    // Only bodies whose feet are more than 3 units above this patch are skipped,
                    // before they count as hit, so a later patch they stand in still burns them.
                    if (b && b.footPosition.y - p.Key.y > 3f) continue; // above the fire
                    if (hit.Add(hb.healthComponent))
                    {
                        float proc = row.TickProc;
                        // SplashPct is a per-second rate scaled to the tick length: SplashPct 50
                        // with Interval 0.5 deals 0.25 of damage per tick, or 0.5 per second.
                        Fx.Hit(owner, hb, row.SplashPct / 100f * row.Interval, proc, b ? b.corePosition : hb.transform.position, default, DamageColorIndex.Item);
                    }
                }
        }
        /// <summary>
        /// Loops are also stopped here, which covers destruction before the glide or burn has
        /// ended.
        /// </summary>
        void OnDestroy() { Vfx.Stop(wyrm, 0.2f); DeadlockAudio.Stop(loop); DeadlockAudio.Stop(burnLoop); }
    }

    // ── Captivating read (aiming) ───────────────────────────────────────
    // Shows a reticle on the aimed ground; a skill press, the bot delay or the MaxAim timeout
    // commits the cast, which plants a PaigeCircle there.
    [Kind("captivating_read")]
    public sealed class CaptivatingRead : DlrState
    {
        const float MaxAim = 8f;
        GameObject reticle;
        Vector3 target;
        bool Bot => LorviroTest.Active || DpsBench.Active;

        void Aim() { Ray aim = GetAimRay(); target = Bot ? PaigeRuntime.GroundTarget(characterBody, aim, row.Range) : PaigeRuntime.PlaceTarget(characterBody, aim, row.Range); }

        public override void OnEnter()
        {
            base.OnEnter();
            if (row == null) return;
            characterBody.SetAimTimer(2f);
            if (!isAuthority) return;
            Aim();
            reticle = Vfx.Play(row.Vfx, "aim", target, row.Radius);
        }
        public override void Update()
        {
            base.Update();
            if (reticle && row != null) { Aim(); reticle.transform.position = target; }
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            if (row == null) { outer.SetNextStateToMain(); return; }
            characterBody.SetAimTimer(2f);
            if (rt != null) rt.GunBlockedUntil = Time.time + 0.3f;
            // The primary or utility key commits the cast, and presses in the first 0.12 s are
            // ignored.
            if ((inputBank && fixedAge > 0.12f && (inputBank.skill1.justPressed || inputBank.skill3.justPressed))
                || (Bot && fixedAge >= 0.3f) || fixedAge >= MaxAim)
            {
                Aim();
                outer.SetNextState(new CaptivatingReadCast { RowOverride = row, Target = target });
            }
        }
        public override void OnExit() { Vfx.Stop(reticle, 0.1f); reticle = null; base.OnExit(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // The cast itself: plays the gesture and plants the circle at the target on entry, then
    // returns to main after MinDuration.
    public sealed class CaptivatingReadCast : DlrState
    {
        public Vector3 Target;
        /// <summary>
        /// A zero Target means none was set, so the circle lands at her feet.
        /// </summary>
        Vector3 target => Target != Vector3.zero ? Target : characterBody.footPosition;

        public override void OnEnter()
        {
            base.OnEnter();
            if (row == null) return;
            characterBody.SetAimTimer(1.5f);
            Sound("cast");
            if (anim) anim.Gesture("utility", Mathf.Max(1f, anim.ClipLength("utility") / Mathf.Max(0.3f, row.Duration)));
            Transform mouth = Fx.Muzzle(characterBody, false);
            Vfx.Play(row.Vfx, "cast", mouth ? mouth.position : characterBody.corePosition, 1f, mouth);
            // The circle is planted on entry on every peer, and it deals damage only on the
            // server.
            PaigeCircle.Plant(characterBody, row, target, Server);
            LorviroTest.Report("captivating-read", true, characterBody.baseNameToken);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // A missing row ends the state at once.
            if (isAuthority && (row == null || fixedAge >= row.MinDuration))
                outer.SetNextStateToMain();
        }
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Target); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Target = reader.ReadVector3(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
