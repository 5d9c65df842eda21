/*
 * Runs a hero's primary gun as an entity state: each fixed tick checks a fire clock, then on the
 * authority either punches when the body is in melee, starts a reload when the runtime cannot
 * fire, or calls FireOne. FireOne spends ammo, plays and relays shot effects, and fires
 * BulletAttacks in the shape named by the sheet row's Pattern, with a hit callback chosen from the
 * row. Burst guns queue their extra shots through burstLeft and nextBurstShot, which pause new
 * trigger shots until the queue empties. Ammo, alternating muzzle, the octagon step and refund
 * hits live on the shared runtime rt, so they persist across entries into the state. The static
 * helpers take only a body, so effects and reloads can be replayed for any body without a state
 * instance.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    public abstract class GunState : DlrState
    {
        /// <summary>
        /// fixedAge at which the next trigger shot or punch may start; zeroed on entry so the first
        /// shot can go out on the first tick.
        /// </summary>
        private float nextShot;
        /// <summary>
        /// Shots of the current burst still to fire; while above zero the trigger branch of
        /// FixedUpdate is skipped.
        /// </summary>
        private int burstLeft;
        /// <summary>
        /// fixedAge of the next queued burst shot, spaced by row.Duration divided by attack speed.
        /// </summary>
        private float nextBurstShot;
        /// <summary>
        /// Makes the first octagon-pattern shot after each entry fly straight down the aim ray.
        /// </summary>
        private bool centreNext;

        /// <summary>
        /// First sheet row whose Kind is "full_auto", or null when there is none; every full-auto
        /// check reads it.
        /// </summary>
        private static readonly Sheets.SkillRow fullAuto = System.Array.Find(Sheets.SkillRow.All, r => r.Kind == "full_auto");
        /// <summary>
        /// Four pellet offsets, divided by 0.7 when fired, so an offset of 0.7 turns by the full
        /// SpreadDeg; with SpreadDeg 7 the point (0.5, 0.5) turns 5 degrees on each axis.
        /// </summary>
        private static readonly Vector2[] KrillPattern =
        {
            new Vector2(0f, 0f), new Vector2(0f, -0.66f), new Vector2(-0.5f, 0.5f), new Vector2(0.5f, 0.5f)
        };
        /// <summary>
        /// Eight unit offsets used one per shot and scaled by SpreadDeg directly, so each points
        /// sit about SpreadDeg away from the aim line.
        /// </summary>
        private static readonly Vector2[] Octagon =
        {
            new Vector2(1f, 0f), new Vector2(-0.707f, 0.707f), new Vector2(0.707f, 0.707f), new Vector2(-1f, 0f),
            new Vector2(0.707f, -0.707f), new Vector2(-0.707f, -0.707f), new Vector2(0f, -1f), new Vector2(0f, 1f)
        };
        /// <summary>
        /// Centre pellet plus a ring of six; divided by 1.2 when fired, so the side points at ±1.2
        /// turn by exactly SpreadDeg.
        /// </summary>
        private static readonly Vector2[] Hexagon =
        {
            new Vector2(0f, 0f), new Vector2(-0.7f, -1.2f), new Vector2(0.7f, -1.2f), new Vector2(-1.2f, 0f),
            new Vector2(1.2f, 0f), new Vector2(-0.7f, 1.2f), new Vector2(0.7f, 1.2f)
        };

        public override void OnEnter()
        {
            base.OnEnter();
            // A negative Ammo is replaced by a full clip of row.ClipSize; zero or positive counts
            // are kept.
            if (rt != null && rt.Ammo < 0) rt.Ammo = (int)row.ClipSize;
            nextShot = 0;
            centreNext = true;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Without a sheet row there is nothing to fire, so the state hands control back to the
            // main state.
            if (row == null) { outer.SetNextStateToMain(); return; }
            characterBody.SetAimTimer(1f);
            float t = fixedAge;
            // Queued burst shots fire before any new trigger shot. The clamp keeps burstLeft at
            // zero when FireOne has already cleared it to reload. Interval 0.5, Duration 0.1,
            // attack speed 1, burst of 3 fired at t=0: shots at 0, 0.1 and 0.2, then nextShot =
            // 0.2 + 0.5 = 0.7.
            if (burstLeft > 0 && t >= nextBurstShot) { FireOne(); burstLeft = Mathf.Max(0, burstLeft - 1);
                nextBurstShot = t + row.Duration / attackSpeedStat;
                if (burstLeft == 0) nextShot = t + ShotInterval() / attackSpeedStat;
            }
            // Only the authority starts new shots, and only once no burst is still queued.
            if (t >= nextShot && burstLeft == 0 && isAuthority)
            {
                // Letting go of the trigger ends the state unless the LorviroTest hook asks for
                // fire.
                if (!Held && !LorviroTest.WantsFire(characterBody)) { outer.SetNextStateToMain(); return; }
                // These early returns leave nextShot unchanged, so firing is retried on the very
                // next tick once the block ends.
                if (HeroRuntime.NoGun(characterBody)) return;
                if (rt != null && Time.time < rt.GunBlockedUntil) return;
                if (row.MeleePct > 0 && HeroRuntime.Melee(characterBody))
                {
                    // Punches run on their own rate, MeleeRate times attack speed per second,
                    // floored at 0.1; MeleeRate 2 with attack speed 1.5 gives a punch every third
                    // of a second. Punching skips the ammo check.
                    nextShot = t + 1f / Mathf.Max(0.1f, row.MeleeRate * attackSpeedStat);
                    Punch(); return;
                }
                // nextShot is not advanced here, so the next shot goes out on the first tick after
                // the runtime can fire again.
                if (rt != null && !rt.CanFire) { StartReload(); return; }
                nextShot = t + ShotInterval() / attackSpeedStat;
                // A Burst below 1 counts as one shot. Only the gun_burst kind queues the rest;
                // other kinds fire a single FireOne per interval.
                int shots = (int)Mathf.Max(1, row.Burst);
                if (row.Kind == "gun_burst" && shots > 1) { FireOne(); burstLeft = shots - 1;
                    nextBurstShot = t + row.Duration / attackSpeedStat; }
                else FireOne();
            }
        }

        /// <summary>
        /// Reads the second skill button when this state was started from the secondary slot,
        /// otherwise the first.
        /// </summary>
        protected bool Held => inputBank && (skillLocator && activatorSkillSlot == skillLocator.secondary ? inputBank.skill2.down : inputBank.skill1.down);
        /// <summary>
        /// Virtual hooks for subclasses; the base returns the sheet values unchanged.
        /// </summary>
        protected virtual float ShotInterval() => row.Interval;
        protected virtual float Spread() => row.SpreadDeg;

        private void StartReload()
        {
            // Does nothing without a runtime or while a reload is already running, so repeated
            // calls cannot restart it.
            if (rt == null || rt.Reloading) return;
            float spd = ReloadSpeed(characterBody, attackSpeedStat);
            rt.BeginReload(row, spd);
            if (anim) anim.Gesture("reload", ReloadClipSpeed(anim, characterBody, row, spd));
            Relay.Reload(characterBody, 0);
        }

        // The full-auto row's buff: its attack-speed bonus and recoil multiplier apply only while it is held.
        public static string FullAutoBuff => fullAuto?.Buff ?? "none";
        /// <summary>
        /// Full auto counts as on only when the full-auto row exists and its buff has at least one
        /// stack on the body.
        /// </summary>
        public static bool FullAutoOn(CharacterBody body) =>
            body && fullAuto != null && Buffs.Count(body, fullAuto.Buff) > 0;
        /// <summary>
        /// While full auto is on, attack speed is divided by one plus that buff's AttackSpeedAdd;
        /// attack speed 2 with AttackSpeedAdd 0.5 reloads at 2 / 1.5 ≈ 1.33.
        /// </summary>
        static float ReloadSpeed(CharacterBody body, float attackSpeed) =>
            FullAutoOn(body) ? attackSpeed / (1f + (Sheet.Buff(FullAutoBuff)?.AttackSpeedAdd ?? 0f)) : attackSpeed;
        /// <summary>
        /// While full auto is on, kick is multiplied by the row's Recoil, floored at 1, so it can
        /// only grow.
        /// </summary>
        private static float KickMult(CharacterBody body) =>
            FullAutoOn(body) ? Mathf.Max(1f, fullAuto.Recoil) : 1f;

        // Server only: clears the smoke buff and its cloak.
        public static void BreakSmoke(CharacterBody body)
        {
            // Runs only on the server and only when the body carries at least one smoke stack.
            if (!NetworkServer.active || !body || Buffs.Count(body, "smoke") <= 0) return;
            Buffs.Clear(body, "smoke");
            if (body.HasBuff(RoR2Content.Buffs.Cloak)) body.RemoveBuff(RoR2Content.Buffs.Cloak);
            Relay.Sound("haze_smoke_bomb", "end", body.transform.position);
        }
        /// <summary>
        /// Public so relayed shots can replay the shot's look on other instances; a zero aim (the
        /// default) skips the projectile launches below.
        /// </summary>
        public static void ShotFx(CharacterBody body, bool left, Vector3 aim = default)
        {
            var g = Survivors.GunRow(body);
            if (g == null) return;
            // In melee the whole gun effect is replaced by the punch effect.
            if (g.MeleePct > 0 && HeroRuntime.Melee(body)) { PunchFx(body, g, left); return; }
            var anim = DeadlockAnimator.Of(body);
            if (anim) anim.Recoil(g.Recoil * KickMult(body));
            Fx.Sound(g.Id, "cast", body.transform.position);
            Fx.MuzzleFlash(body, left);
            var muzzle = Fx.Muzzle(body, left);
            if (muzzle) Vfx.Play(g.Vfx, "muzzle", muzzle.position, 1f, muzzle);
            if (g.Kind == "gun_goo" && !body.hasEffectiveAuthority && aim.sqrMagnitude > 0.01f && body.inputBank)
            {
                // Remote casters: aim at the trace end and launch from the muzzle unless a wall is in between.
                var ray = new Ray(body.inputBank.aimOrigin, aim.normalized);
                // The target point starts at full range and moves to the first world or
                // precise-entity hit along the aim.
                Vector3 p = ray.GetPoint(g.Range);
                if (Physics.Raycast(ray, out var ahitInfo, g.Range, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
                    p = ahitInfo.point;
                // Launches from the aim origin when there is no muzzle or world geometry lies
                // between the aim origin and the muzzle; otherwise from the muzzle.
                Vector3 origin = (!muzzle || Physics.Linecast(ray.origin, muzzle.position, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) ? ray.origin : muzzle.position;
                Vector3 gd = p - origin;
                // A target closer than one unit to the origin would give an unreliable direction,
                // so the plain aim direction is used instead. The last argument is true only on
                // the server.
                DlrGoo.Launch(body, g, origin, gd.sqrMagnitude < 1f ? ray.direction : gd.normalized, NetworkServer.active);
            }
            if (g.Kind == "gun_page" && !body.hasEffectiveAuthority && aim.sqrMagnitude > 0.01f && body.inputBank)
                PaigePage.Launch(body, g, muzzle ? muzzle.position : body.inputBank.aimOrigin, aim, NetworkServer.active);
        }

        public static void BeginReloadFor(CharacterBody body)
        {
            // Static counterpart of StartReload for any body with a HeroRuntime, using the body's
            // own attack speed.
            var rh = body ? body.GetComponent<HeroRuntime>() : null;
            var g = Survivors.GunRow(body);
            if (!rh || g == null || rh.Reloading) return;
            float spd = ReloadSpeed(body, body.attackSpeed);
            rh.BeginReload(g, spd);
            var anim = DeadlockAnimator.Of(body);
            if (anim) anim.Gesture("reload", ReloadClipSpeed(anim, body, g, spd));
            Relay.Reload(body, 0);
        }
        /// <summary>Retimes the reload gesture: outcome 1 uses the hit speed, anything else the miss speed.</summary>
        public static void ReloadTryFx(CharacterBody body, int outcome)
        {
            var anim = DeadlockAnimator.Of(body);
            if (anim) anim.GestureSpeed("reload", outcome == 1 ? Sheet.Reload.HitSpeed : Sheet.Reload.MissSpeed);
        }
        /// <summary>
        /// Replays only the reload gesture and sound; no reload is started here.
        /// </summary>
        public static void ReloadFx(CharacterBody body)
        {
            var g = Survivors.GunRow(body);
            if (g == null) return;
            var anim = DeadlockAnimator.Of(body);
            if (anim) anim.Gesture("reload", ReloadClipSpeed(anim, body, g, ReloadSpeed(body, body.attackSpeed)));
            Fx.Sound(g.Id, "reload", body.transform.position);
        }
        /// <summary>Speeds the reload clip up to fit the reload time when the hero's animation row asks for it.</summary>
        private static float ReloadClipSpeed(DeadlockAnimator anim, CharacterBody body, Sheets.SkillRow gun, float attackSpeed)
        {
            string heroId = Survivors.HeroOf(body);
            var animRow = heroId != null ? System.Array.Find(Sheets.AnimRow.All, a => a.Hero == heroId) : null;
            if (animRow == null || !animRow.ReloadFit) return 1f;
            // Reload duration is ReloadTime over attack speed, with attack speed floored at 0.1.
            // ReloadTime 2 at attack speed 2 lasts 1 second; a 1.5-second clip then plays at speed
            // 1.5.
            float dur = gun.ReloadTime / Mathf.Max(0.1f, attackSpeed);
            float clip = anim ? anim.ClipLength("reload") : 0f;
            // A clip that already fits within the duration keeps speed 1, so the clip is never
            // slowed.
            return dur > 0f && clip > dur ? clip / dur : 1f;
        }
        private void Punch()
        {
            // Flipping AltMuzzle each punch alternates the melee and melee_alt gestures.
            if (rt != null) rt.AltMuzzle = !rt.AltMuzzle;
            bool alt = rt != null && rt.AltMuzzle;
            PunchFx(characterBody, row, alt);
            // Relayed with a zero aim, so remote ShotFx plays the punch effect without launching a
            // projectile.
            Relay.Shot(characterBody, alt, default);
            var ray = GetAimRay();
            // One zero-spread, 2.5-radius bullet that reaches row.Reach beyond the body radius and
            // deals MeleePct percent of damageStat: damageStat 12 with MeleePct 150 deals 18.
            new BulletAttack
            {
                owner = gameObject, weapon = gameObject, origin = ray.origin, aimVector = ray.direction,
                minSpread = 0, maxSpread = 0, bulletCount = 1, damage = damageStat * row.MeleePct / 100f,
                procCoefficient = 1f, force = 400f, isCrit = RollCrit(), radius = 2.5f,
                smartCollision = true, maxDistance = row.Reach + characterBody.radius,
                falloffModel = BulletAttack.FalloffModel.None, hitEffectPrefab = null, tracerEffectPrefab = null,
                damageType = new DamageTypeCombo { damageType = DamageType.Generic, damageTypeExtended = DamageTypeExtended.Generic, damageSource = DamageSource.Primary }
            }.Fire();
            LorviroTest.Report("punch", true, characterBody.baseNameToken);
        }
        /// <summary>
        /// Local look of a punch: the gesture, a cast sound, and hit sound and effect on each enemy
        /// Fx.Enemies returns around a point half the reach ahead of the body.
        /// </summary>
        private static void PunchFx(CharacterBody body, Sheets.SkillRow row, bool alt)
        {
            var anim = DeadlockAnimator.Of(body);
            if (anim) anim.Gesture(alt ? "melee_alt" : "melee", 1.4f);
            string sid = row.Id + "/punch";
            Fx.Sound(sid, "cast", body.corePosition);
            Vector3 aim = body.inputBank ? body.inputBank.aimDirection : body.transform.forward, forward = body.corePosition + aim.normalized * (body.radius + row.Reach * 0.5f);
            foreach (HurtBox z in Fx.Enemies(body, forward, row.Reach * 0.6f, 3))
            {
                Vector3 pos = z.healthComponent.body ? z.healthComponent.body.corePosition : z.transform.position;
                Fx.Sound(sid, "hit", pos);
                Vfx.Play("mokrill_punch", "hit", pos);
            }
        }

        private void FireOne()
        {
            // An empty clip starts a reload and cancels the rest of the burst; otherwise one round
            // is spent and the muzzle side flips.
            if (rt != null) { if (!rt.CanFire) { StartReload(); burstLeft = 0; return; } rt.Spend(); rt.AltMuzzle = !rt.AltMuzzle; }
            // A deliberate shot pulls your line — stealth is for running in, not volleying from cover.
            if (Server) BreakSmoke(characterBody);
            // Only rows for hero "haze" alternate to the left muzzle; every other row fires from
            // the right.
            bool left = rt != null && rt.AltMuzzle && row.Hero == "haze";
            var ray = GetAimRay();
            ShotFx(characterBody, left);
            // The aim direction is relayed so other instances can launch goo or page projectiles
            // along it.
            Relay.Shot(characterBody, left, ray.direction);
            if (isAuthority && row.AimKick > 0) { float k = row.AimKick * KickMult(characterBody); AddRecoil(-0.4f * k, -0.8f * k, -0.3f * k, 0.3f * k); }
            // Under full auto, a clip with no Ammo and no Extra left starts reloading at once
            // instead of on the next trigger pull.
            if (isAuthority && rt != null && rt.Ammo == 0 && rt.Extra == 0 && FullAutoOn(characterBody)) StartReload();
            // A subclass Shoot that returns true replaces every built-in pattern below.
            if (isAuthority && Shoot(ray, left)) { }
            else if (isAuthority && row.Pattern == "krill")
            {
                // axisUp is horizontal and at right angles to the aim; axis is at right angles to
                // both. Turning about axis by p.x moves the shot sideways, turning about axisUp by
                // -p.y moves it up or down.
                Vector3 axis = Vector3.Cross(ray.direction, Vector3.Cross(Vector3.up, ray.direction)).normalized;
                Vector3 axisUp = Vector3.Cross(Vector3.up, ray.direction).normalized;
                // One crit roll is shared by every pellet of the volley.
                bool crit = RollCrit();
                foreach (var p in KrillPattern)
                {
                    // Krill pellets use the library's buckshot falloff and PelletHit, which adds
                    // only the hit effect.
                    Vector3 dir = Quaternion.AngleAxis(p.x * row.SpreadDeg / 0.7f, axis) * Quaternion.AngleAxis(-p.y * row.SpreadDeg / 0.7f, axisUp) * ray.direction;
                    new BulletAttack
                    {
                        owner = gameObject, weapon = gameObject, origin = ray.origin, aimVector = dir,
                        minSpread = 0, maxSpread = 0, bulletCount = 1, damage = damageStat * Coef, procCoefficient = row.ProcCoefficient, force = 100f,
                        tracerEffectPrefab = Fx.Prefab(row.Effect), muzzleName = "MuzzleRight", hitEffectPrefab = null, isCrit = crit, radius = 0.3f, smartCollision = true, maxDistance = row.Range,
                        falloffModel = BulletAttack.FalloffModel.Buckshot, hitCallback = PelletHit,
                        damageType = new DamageTypeCombo { damageType = DamageType.Generic, damageTypeExtended = DamageTypeExtended.Generic, damageSource = DamageSource.Primary }
                    }.Fire();
                }
            }
            else if (isAuthority && row.Pattern == "hexagon")
            {
                Vector3 axis = Vector3.Cross(ray.direction, Vector3.Cross(Vector3.up, ray.direction)).normalized;
                Vector3 axisUp = Vector3.Cross(Vector3.up, ray.direction).normalized;
                bool crit = RollCrit();
                foreach (var p in Hexagon)
                {
                    Vector3 dir = Quaternion.AngleAxis(p.x * row.SpreadDeg / 1.2f, axis) * Quaternion.AngleAxis(-p.y * row.SpreadDeg / 1.2f, axisUp) * ray.direction;
                    new BulletAttack
                    {
                        owner = gameObject, weapon = gameObject, origin = ray.origin, aimVector = dir,
                        minSpread = 0, maxSpread = 0, bulletCount = 1, damage = damageStat * Coef, procCoefficient = row.ProcCoefficient, force = 100f,
                        tracerEffectPrefab = Fx.Prefab(row.Effect), muzzleName = "MuzzleRight", hitEffectPrefab = null, isCrit = crit, radius = 0.3f, smartCollision = true, maxDistance = row.Range,
                        falloffModel = BulletAttack.FalloffModel.None, hitCallback = RatPelletHit,
                        damageType = new DamageTypeCombo { damageType = DamageType.Generic, damageTypeExtended = DamageTypeExtended.Generic, damageSource = DamageSource.Primary }
                    }.Fire();
                }
            }
            else if (isAuthority && row.Pattern == "octagon")
            {
                Vector3 dir = ray.direction;
                // The counter on rt carries the ring position across state entries; without a
                // runtime every off-centre shot uses the first point.
                if (centreNext) centreNext = false;
                else
                {
                    var p = Octagon[(rt != null ? rt.Octagon++ : 0) % Octagon.Length];
                    Vector3 axis = Vector3.Cross(ray.direction, Vector3.Cross(Vector3.up, ray.direction)).normalized;
                    Vector3 axisUp = Vector3.Cross(Vector3.up, ray.direction).normalized;
                    dir = Quaternion.AngleAxis(p.x * row.SpreadDeg, axis) * Quaternion.AngleAxis(-p.y * row.SpreadDeg, axisUp) * ray.direction;
                }
                new BulletAttack
                {
                    owner = gameObject, weapon = gameObject, origin = ray.origin, aimVector = dir,
                    minSpread = 0, maxSpread = 0, bulletCount = 1, damage = damageStat * Coef, procCoefficient = row.ProcCoefficient, force = 100f,
                    tracerEffectPrefab = Fx.Prefab(row.Effect), muzzleName = "MuzzleRight", hitEffectPrefab = null, isCrit = RollCrit(), radius = 0.2f, smartCollision = true, maxDistance = row.Range,
                    falloffModel = BulletAttack.FalloffModel.None, hitCallback = RatPelletHit,
                    damageType = new DamageTypeCombo { damageType = DamageType.Generic, damageTypeExtended = DamageTypeExtended.Generic, damageSource = DamageSource.Primary }
                }.Fire();
            }
            else if (isAuthority && row.Pattern == "ratking")
            {
                Vector3 axisUp = Vector3.Cross(Vector3.up, ray.direction).normalized;
                // When the aim is almost straight up or down the cross product collapses, so a
                // fixed axis is used instead.
                if (axisUp.sqrMagnitude < 0.01f) axisUp = Vector3.right;
                bool crit = RollCrit();
                // Pellet 0 flies straight; each other pellet turns a random angle around the aim
                // and tilts between 0.3 and 1 times SpreadDeg. A Pellets value below 1 still fires
                // one pellet.
                for (int i = 0; i < Mathf.Max(1, (int)row.Pellets); i++)
                {
                    Vector3 dir = ray.direction;
                    if (i > 0) dir = Quaternion.AngleAxis(Random.Range(0f, 360f), ray.direction)
                        * Quaternion.AngleAxis(Random.Range(0.3f, 1f) * row.SpreadDeg, axisUp) * ray.direction;
                    new BulletAttack
                    {
                        owner = gameObject, weapon = gameObject, origin = ray.origin, aimVector = dir,
                        minSpread = 0, maxSpread = 0, bulletCount = 1, damage = damageStat * Coef, procCoefficient = row.ProcCoefficient, force = 100f,
                        tracerEffectPrefab = Fx.Prefab(row.Effect), muzzleName = "MuzzleRight", hitEffectPrefab = null, isCrit = crit, radius = 0.25f, smartCollision = true, maxDistance = row.Range,
                        falloffModel = BulletAttack.FalloffModel.None, hitCallback = RatPelletHit,
                        damageType = new DamageTypeCombo { damageType = DamageType.Generic, damageTypeExtended = DamageTypeExtended.Generic, damageSource = DamageSource.Primary }
                    }.Fire();
                }
            }
            else if (isAuthority)
            {
                // The plain pattern leaves spread to BulletAttack, up to Spread(); several pellets
                // get a wider radius and buckshot falloff.
                var bullet = new BulletAttack
                {
                    owner = gameObject, weapon = gameObject, origin = ray.origin, aimVector = ray.direction,
                    minSpread = 0f, maxSpread = Spread(), bulletCount = (uint)Mathf.Max(1, row.Pellets),
                    damage = damageStat * Coef, procCoefficient = row.ProcCoefficient, force = 100f,
                    tracerEffectPrefab = Fx.Prefab(row.Effect), muzzleName = left ? "MuzzleLeft" : "MuzzleRight", hitEffectPrefab = null,
                    isCrit = RollCrit(), radius = row.Pellets > 1 ? 0.3f : 0.2f, smartCollision = true,
                    maxDistance = row.Range, damageType = new DamageTypeCombo { damageType = DamageType.Generic, damageTypeExtended = DamageTypeExtended.Generic, damageSource = DamageSource.Primary },
                    falloffModel = row.Pellets > 1 ? BulletAttack.FalloffModel.Buckshot : BulletAttack.FalloffModel.DefaultBullet
                };
                var sec = skillLocator ? Survivors.RowFor(skillLocator.secondary) : null;
                // Bite or sheet-falloff rows use BiteHit, with the built-in falloff turned off so
                // it does not stack with the sheet falloff; otherwise a secondary skill with
                // HitsPerRefund gets RefundHit.
                if (MinaRuntime.Bites(row) || row.FalloffEnd > row.FalloffStart) { bullet.hitCallback = BiteHit; bullet.falloffModel = BulletAttack.FalloffModel.None; }
                else if (sec != null && sec.HitsPerRefund > 0) bullet.hitCallback = RefundHit;
                bullet.Fire();
            }
            LorviroTest.Report("gun-fires", true, characterBody.baseNameToken);
        }
        /// <summary>
        /// Counts enemy hits in rt.RefundHits. The count rises only once every earlier test passes,
        /// so hits on allies or the dead are not counted. With HitsPerRefund 5 the fifth hit resets
        /// the count and, if the secondary is below max stock, recharges it by RefundSeconds. With
        /// full stock the count still resets.
        /// </summary>
        private bool RefundHit(BulletAttack attack, ref BulletAttack.BulletHit hit)
        {
            var victim = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : null;
            var sec = skillLocator ? skillLocator.secondary : null;
            var srow = Survivors.RowFor(sec);
            if (victim && victim.alive && victim.body && victim.body.teamComponent.teamIndex != characterBody.teamComponent.teamIndex
                && rt != null && srow != null && srow.HitsPerRefund > 0
                && ++rt.RefundHits >= (int)srow.HitsPerRefund)
            {
                rt.RefundHits = 0;
                if (sec.stock < sec.maxStock) { sec.RunRecharge(srow.RefundSeconds); LorviroTest.Report("card-refund", true, characterBody.baseNameToken); }
            }
            return BulletAttack.defaultHitCallback(attack, ref hit);
        }
        /// <summary>
        /// Hits before FalloffStart keep full damage and hits past FalloffEnd drop to
        /// FalloffMinPct. Start 10, End 30, MinPct 40, hit at 20: InverseLerp gives 0.5, so scale =
        /// Lerp(1, 0.4, 0.5) = 0.7.
        /// </summary>
        private bool RatPelletHit(BulletAttack attack, ref BulletAttack.BulletHit hit)
        {
            // Sheet falloff: full damage at FalloffStart down to FalloffMinPct at FalloffEnd.
            float full = attack.damage, scale = 1f;
            if (row != null && row.FalloffEnd > row.FalloffStart)
                scale = Mathf.Lerp(1f, row.FalloffMinPct / 100f, Mathf.InverseLerp(row.FalloffStart, row.FalloffEnd, hit.distance));
            attack.damage = full * scale;
            if (row != null) Vfx.Play(row.Vfx, "hit", hit.point);
            bool r = BulletAttack.defaultHitCallback(attack, ref hit);
            // The unscaled damage is put back so a later hit on the same attack is not scaled
            // twice.
            attack.damage = full;
            return r;
        }
        /// <summary>
        /// Applies the same sheet falloff as RatPelletHit. An enemy hit plays the hit effect and
        /// sound and feeds the MinaRuntime bite when the body has one; any other hit plays the
        /// impact effect facing the surface normal.
        /// </summary>
        private bool BiteHit(BulletAttack attack, ref BulletAttack.BulletHit hit)
        {
            float full = attack.damage, scale = 1f;
            if (row != null && row.FalloffEnd > row.FalloffStart)
                scale = Mathf.Lerp(1f, row.FalloffMinPct / 100f, Mathf.InverseLerp(row.FalloffStart, row.FalloffEnd, hit.distance));
            attack.damage = full * scale;
            var victim = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : null;
            bool enemy = victim && victim.alive && victim.body && victim.body.teamComponent.teamIndex != characterBody.teamComponent.teamIndex;
            if (row != null) Vfx.Play(row.Vfx, enemy ? "hit" : "impact", hit.point, 1f, null, hit.point + hit.surfaceNormal);
            if (enemy)
            {
                if (row != null) Fx.Sound(row.Id, "hit", hit.point);
                var mina = GetComponent<MinaRuntime>();
                if (mina) mina.Bite(victim);
            }
            bool r = BulletAttack.defaultHitCallback(attack, ref hit);
            attack.damage = full; // restore the attack's base damage for the next hit
            return r;
        }
        // Subclasses may take over firing; returning true skips the built-in patterns.
        protected virtual bool Shoot(Ray aim, bool left) => false;

        /// <summary>
        /// Adds the row's hit effect and leaves the damage to the default callback.
        /// </summary>
        private bool PelletHit(BulletAttack attack, ref BulletAttack.BulletHit hit)
        {
            if (row != null) Vfx.Play(row.Vfx, "hit", hit.point);
            return BulletAttack.defaultHitCallback(attack, ref hit);
        }

        /// <summary>
        /// Only an interrupt of Skill priority or higher can end the gun state early.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
