/*
 * Runs gun-type primary skills on each fixed tick: while the fire input is held (or the test
 * harness asks for fire), the authority fires on an interval scaled by attack speed, spends ammo,
 * starts reloads, chains burst shots and, in melee mode, swaps shots for punches. Every tunable
 * comes from the state's row, and the shot shape is chosen from the row's Pattern string. ShotFx,
 * ReloadFx and BreakSmoke are static, so they can be called for any body, with the row looked up
 * from the primary skill. GunHits hooks server damage events and adds knockback and on-hit buff
 * stacks for primary hits from gun-kind rows.
 */
using System.Collections.Generic;
using DeadlockOfRain.Sheets;
using EntityStates;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    public abstract class GunState : DlrState
    {
        /// <summary>
        /// Looked up once at type load; null when no row has Kind "full_auto", and FullAutoBuff,
        /// FullAutoOn and KickMult all check for null before using it.
        /// </summary>
        private static readonly SkillRow fullAuto = System.Array.Find(SkillRow.All, r => r.Kind == "full_auto");
        /// <summary>
        /// Four offsets, a centre and three around it, used as degrees scaled by SpreadDeg / 0.7;
        /// with SpreadDeg 7, an offset of 0.66 becomes 6.6° and 0.5 becomes 5°.
        /// </summary>
        private static readonly Vector2[] KrillPattern =
        {
            new Vector2(0f, 0f), new Vector2(0f, -0.66f), new Vector2(-0.5f, 0.5f), new Vector2(0.5f, 0.5f)
        };
        /// <summary>
        /// Eight unit directions (0.707 is the diagonal) listed in a jumping order rather than
        /// around the ring, stepped through one per octagon shot.
        /// </summary>
        private static readonly Vector2[] Octagon =
        {
            new Vector2(1, 0), new Vector2(-0.707f, 0.707f), new Vector2(0.707f, 0.707f), new Vector2(-1, 0),
            new Vector2(0.707f, -0.707f), new Vector2(-0.707f, -0.707f), new Vector2(0, -1), new Vector2(0, 1)
        };
        /// <summary>
        /// fixedAge at which the held trigger may fire again; 0 on entry lets the first tick fire
        /// at once.
        /// </summary>
        private float nextShot;
        /// <summary>
        /// Follow-up shots still owed by the current burst; set only inside the authority trigger
        /// block.
        /// </summary>
        private int burstLeft;
        private float nextBurstShot;
        /// <summary>
        /// Makes only the first octagon round of each state entry go dead centre.
        /// </summary>
        private bool centreNext;

        public override void OnEnter()
        {
            base.OnEnter();
            // A negative ammo count is taken as not yet filled and is set to the clip size,
            // truncating a fractional ClipSize.
            if (rt != null && rt.Ammo < 0) rt.Ammo = (int)row.ClipSize;
            nextShot = 0f;
            centreNext = true;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (row == null) { outer.SetNextStateToMain(); return; }

            characterBody.SetAimTimer(1f);
            float t = fixedAge;

            // Burst follow-ups run ahead of the trigger check. FireOne zeroes burstLeft when the
            // clip runs dry, and Max then keeps the decrement from going negative.
            if (burstLeft > 0 && t >= nextBurstShot)
            {
                FireOne();
                burstLeft = Mathf.Max(0, burstLeft - 1);
                // Gap between burst rounds; Duration 0.1 at attack speed 2 gives 0.05 s.
                nextBurstShot = t + row.Duration / attackSpeedStat;
            }

            // A new trigger pull waits until the current burst has finished.
            if (t >= nextShot && burstLeft == 0 && isAuthority)
            {
                bool held = (bool)inputBank && inputBank.skill1.down;
                // Letting go of fire ends the state unless the test harness wants fire for this
                // body.
                if (!held && !LorviroTest.WantsFire(characterBody))
                {
                    outer.SetNextStateToMain();
                    return;
                }
                if (HeroRuntime.NoGun(characterBody)) return; // hornets: LMG disabled
                if (rt != null && Time.time < rt.GunBlockedUntil) return; // Spectre's Gaze

                // Melee mode has its own cadence and skips ammo; MeleeRate 2 at attack speed 1.5
                // gives one swing every 1/3 s, and the 0.1 floor caps the gap at 10 s.
                if (row.MeleePct > 0f && HeroRuntime.Melee(characterBody))
                {
                    // Brutal Beatdown replaces the gun: continuous
                    // alternating close-range swings, no ammo involved.
                    nextShot = t + 1f / Mathf.Max(0.1f, row.MeleeRate * attackSpeedStat);
                    Punch();
                    return;
                }

                // nextShot is not advanced here, so the dry check repeats every tick; StartReload
                // ignores repeat calls while a reload is running.
                if (rt != null && !rt.CanFire) { StartReload(); return; }

                // The interval counts from the first shot, so a burst's follow-ups fall inside it.
                nextShot = t + row.Interval / attackSpeedStat;
                int burst = (int)Mathf.Max(1f, row.Burst);
                // Only the "gun_burst" kind splits into a burst; any other kind with Burst above 1
                // still fires a single FireOne per interval.
                if (row.Kind == "gun_burst" && burst > 1)
                {
                    FireOne();
                    burstLeft = burst - 1;
                    nextBurstShot = t + row.Duration / attackSpeedStat;
                }
                else FireOne();
            }
        }

        /// <summary>
        /// Begins a reload at the current attack speed, with the full-auto bonus factored back out.
        /// </summary>
        private void StartReload()
        {
            if (rt == null || rt.Reloading) return;
            float rate = attackSpeedStat;
            // With attack speed 2 and a full-auto AttackSpeedAdd of 1, the reload rate becomes 2 /
            // 2 = 1.
            if (FullAutoOn(characterBody))
                rate /= 1f + (Sheet.Buff(FullAutoBuff)?.AttackSpeedAdd ?? 0f);
            rt.BeginReload(row, rate);
            if (anim) anim.Gesture("reload", 1f);
            Relay.Reload(characterBody);
        }

        /// <summary>
        /// Shot visuals and sound for a body, usable without a state. Goo launches here only when
        /// the body lacks effective authority and a non-zero aim is passed, so FireOne's own call,
        /// with no aim, never launches goo.
        /// </summary>
        public static void ShotFx(CharacterBody body, bool left, Vector3 aim = default)
        {
            var row = Survivors.RowFor(body.skillLocator ? body.skillLocator.primary : null);
            if (row == null) return;
            if (row.MeleePct > 0f && HeroRuntime.Melee(body))
            {
                PunchFx(body, row, left);
                return;
            }
            var anim = DeadlockAnimator.Of(body);
            // Recoil is scaled by KickMult, so an active full-auto buff can strengthen the
            // animation kick.
            if (anim) anim.Recoil(row.Recoil * KickMult(body));
            Fx.Sound(row.Id, "cast", body.transform.position);
            Fx.MuzzleFlash(body, left);
            var muzzle = Fx.Muzzle(body, left);
            if (muzzle) Vfx.Play(row.Vfx, "muzzle", muzzle.position, 1f, muzzle);
            if (row.Kind == "gun_goo" && !body.hasEffectiveAuthority && aim.sqrMagnitude > 0.01f && body.inputBank)
                DlrGoo.Launch(body, row, body.inputBank.aimOrigin, aim, NetworkServer.active);
        }

        /// <summary>
        /// "none" when no full-auto row exists.
        /// </summary>
        public static string FullAutoBuff => fullAuto?.Buff ?? "none";

        public static bool FullAutoOn(CharacterBody body)
            => body && fullAuto != null && Buffs.Count(body, fullAuto.Buff) > 0;

        /// <summary>
        /// At least 1 while full auto is on; a row Recoil of 0.5 gives 1 and 1.8 gives 1.8.
        /// </summary>
        private static float KickMult(CharacterBody body)
            => FullAutoOn(body) ? Mathf.Max(1f, fullAuto.Recoil) : 1f;

        /// <summary>Any shot with a Smoke bomb up cancels it everywhere —
        /// network-relevant, so it keys off buff COUNT, never off
        /// HeroRuntime's local-only row.</summary>
        public static void BreakSmoke(CharacterBody body)
        {
            // Server only, and nothing happens unless a smoke stack is present.
            if (!NetworkServer.active || !body || Buffs.Count(body, "smoke") <= 0) return;
            Buffs.Clear(body, "smoke");
            // RemoveBuff takes off a single Cloak stack.
            if (body.HasBuff(RoR2Content.Buffs.Cloak)) body.RemoveBuff(RoR2Content.Buffs.Cloak);
            Relay.Sound("haze_smoke_bomb", "end", body.transform.position);
        }

        public static void ReloadFx(CharacterBody body)
        {
            var row = Survivors.RowFor(body.skillLocator ? body.skillLocator.primary : null);
            if (row == null) return;
            var anim = DeadlockAnimator.Of(body);
            if (anim) anim.Gesture("reload", 1f);
            Fx.Sound(row.Id, "reload", body.transform.position);
        }

        /// <summary>
        /// One melee swing on the authority, alternating arms; no ammo is spent and smoke is not
        /// broken.
        /// </summary>
        private void Punch()
        {
            // Toggled before it is read, so consecutive punches swap arms; with no rt every punch
            // is a right-arm punch.
            if (rt != null) rt.AltMuzzle = !rt.AltMuzzle;
            bool left = rt != null && rt.AltMuzzle;
            PunchFx(characterBody, row, left);
            Relay.Shot(characterBody, left, default);

            // One cone of the configured reach, alternating arms.
            var ray = GetAimRay();
            // A single radius-2.5 bullet stands in for the swing. Damage is MeleePct percent of
            // damage stat (12 at 150 gives 18), and reach is measured from the body's edge by
            // adding its radius.
            new BulletAttack
            {
                owner = gameObject, weapon = gameObject, origin = ray.origin, aimVector = ray.direction,
                minSpread = 0f, maxSpread = 0f, bulletCount = 1u,
                damage = damageStat * row.MeleePct / 100f, procCoefficient = 1f, force = 400f,
                isCrit = RollCrit(), radius = 2.5f, smartCollision = true,
                maxDistance = row.Reach + characterBody.radius,
                falloffModel = BulletAttack.FalloffModel.None,
                hitEffectPrefab = null, tracerEffectPrefab = null,
                damageType = new DamageTypeCombo(
                    DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary)
            }.Fire();
            LorviroTest.Report("punch", true, characterBody.baseNameToken);
        }

        /// <summary>
        /// Swing gesture and sound, plus a hit sound and effect on each nearby enemy found.
        /// </summary>
        private static void PunchFx(CharacterBody body, SkillRow row, bool alt)
        {
            var anim = DeadlockAnimator.Of(body);
            if (anim) anim.Gesture(alt ? "melee_alt" : "melee", 1.4f);
            string key = row.Id + "/punch";
            Fx.Sound(key, "cast", body.corePosition);
            var aim = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
            // The check sphere sits halfway along the reach past the body's edge: with Reach 4 and
            // body radius 1 its centre is 3 m ahead and its radius 2.4 m.
            var center = body.corePosition + aim.normalized * (body.radius + row.Reach * 0.5f);
            foreach (var h in Fx.Enemies(body, center, row.Reach * 0.6f, 3))
            {
                var at = h.healthComponent.body
                    ? h.healthComponent.body.corePosition : h.transform.position;
                Fx.Sound(key, "hit", at);
                Vfx.Play("mokrill_punch", "hit", at);
            }
        }

        /// <summary>
        /// Fires one round: checks and spends ammo, breaks smoke, plays and relays the shot, then
        /// either lets a subclass shoot or builds the row pattern's bullets.
        /// </summary>
        private void FireOne()
        {
            if (rt != null)
            {
                // A dry clip starts a reload and cancels the rest of any burst.
                if (!rt.CanFire) { StartReload(); burstLeft = 0; return; }
                rt.Spend(1);
                rt.AltMuzzle = !rt.AltMuzzle;
            }
            if (Server) BreakSmoke(characterBody);
            // Alternating muzzles apply only to the "haze" hero; other heroes always use the right
            // muzzle.
            bool left = rt != null && rt.AltMuzzle && row.Hero == "haze";
            var ray = GetAimRay();
            ShotFx(characterBody, left);
            Relay.Shot(characterBody, left, ray.direction);
            if (isAuthority && row.AimKick > 0f)
            {
                float kick = row.AimKick * KickMult(characterBody);
                // The recoil ranges scale with kick; kick 2 gives -0.8 to -1.6 and -0.6 to 0.6.
                AddRecoil(-0.4f * kick, -0.8f * kick, -0.3f * kick, 0.3f * kick);
            }
            // Under full auto the reload starts as soon as both Ammo and Extra reach zero, without
            // waiting for the next trigger check.
            if (isAuthority && rt != null && rt.Ammo == 0 && rt.Extra == 0
                && FullAutoOn(characterBody)) StartReload();
            // A subclass Shoot returning true skips every built-in pattern below.
            if (isAuthority && !Shoot(ray, left))
            {
                if (row.Pattern == "krill")
                {
                    // Bullet Lead: 4 rounds as one fixed cone — centre
                    // plus three.
                    var right = Vector3.Cross(ray.direction, Vector3.Cross(Vector3.up, ray.direction)).normalized;
                    // The cross products give the two axes across the aim: turning about "right"
                    // moves the shot sideways by the x offset, and turning about "up" moves it
                    // vertically by the y offset.
                    var up = Vector3.Cross(Vector3.up, ray.direction).normalized;
                    // One crit roll is shared by all four rounds.
                    bool crit = RollCrit();
                    foreach (var d in KrillPattern)
                    {
                        var dir = Quaternion.AngleAxis(d.x * row.SpreadDeg / 0.7f, right)
                                * Quaternion.AngleAxis(-d.y * row.SpreadDeg / 0.7f, up) * ray.direction;
                        new BulletAttack
                        {
                            owner = gameObject, weapon = gameObject, origin = ray.origin, aimVector = dir,
                            minSpread = 0f, maxSpread = 0f, bulletCount = 1u,
                            damage = damageStat * Coef, procCoefficient = row.ProcCoefficient, force = 100f,
                            tracerEffectPrefab = Fx.Prefab(row.Effect), muzzleName = "MuzzleRight",
                            hitEffectPrefab = null, isCrit = crit, radius = 0.3f, smartCollision = true,
                            maxDistance = row.Range, falloffModel = BulletAttack.FalloffModel.Buckshot,
                            hitCallback = PelletHit,
                            damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary)
                        }.Fire();
                    }
                }
                else if (row.Pattern == "octagon")
                {
                    // Pocket Rocket: the state's first round dead centre,
                    // then the rounds march around the ring.
                    var dir = ray.direction;
                    if (centreNext) { centreNext = false; }
                    else
                    {
                        // rt.Octagon advances once per off-centre shot and wraps modulo 8; with no
                        // rt every off-centre shot uses the first entry.
                        var o = Octagon[rt != null ? rt.Octagon++ % Octagon.Length : 0];
                        var right = Vector3.Cross(ray.direction, Vector3.Cross(Vector3.up, ray.direction)).normalized;
                        var up = Vector3.Cross(Vector3.up, ray.direction).normalized;
                        dir = Quaternion.AngleAxis(o.x * row.SpreadDeg, right)
                            * Quaternion.AngleAxis(-o.y * row.SpreadDeg, up) * ray.direction;
                    }
                    new BulletAttack
                    {
                        owner = gameObject, weapon = gameObject, origin = ray.origin, aimVector = dir,
                        minSpread = 0f, maxSpread = 0f, bulletCount = 1u,
                        damage = damageStat * Coef, procCoefficient = row.ProcCoefficient, force = 100f,
                        tracerEffectPrefab = Fx.Prefab(row.Effect), muzzleName = "MuzzleRight",
                        hitEffectPrefab = null, isCrit = RollCrit(), radius = 0.2f, smartCollision = true,
                        maxDistance = row.Range, falloffModel = BulletAttack.FalloffModel.None,
                        hitCallback = RatPelletHit,
                        damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary)
                    }.Fire();
                }
                else if (row.Pattern == "ratking")
                {
                    // Jolt Shot: first pellet on aim, the rest scattered
                    // randomly around it; falloff applied per pellet.
                    var right = Vector3.Cross(Vector3.up, ray.direction).normalized;
                    // Aiming straight up or down makes the cross product near zero, so a fixed
                    // axis is used instead.
                    if (right.sqrMagnitude < 0.01f) right = Vector3.right;
                    bool crit = RollCrit();
                    for (int i = 0; i < Mathf.Max(1, (int)row.Pellets); i++)
                    {
                        var dir = ray.direction;
                        // Each extra pellet is tilted by 30% to 100% of SpreadDeg (3° to 10° at
                        // SpreadDeg 10) and then spun to a random angle around the aim.
                        if (i > 0) dir = Quaternion.AngleAxis(Random.Range(0f, 360f), ray.direction)
                            * Quaternion.AngleAxis(Random.Range(0.3f, 1f) * row.SpreadDeg, right)
                            * ray.direction;
                        new BulletAttack
                        {
                            owner = gameObject, weapon = gameObject, origin = ray.origin, aimVector = dir,
                            minSpread = 0f, maxSpread = 0f, bulletCount = 1u,
                            damage = damageStat * Coef, procCoefficient = row.ProcCoefficient, force = 100f,
                            tracerEffectPrefab = Fx.Prefab(row.Effect), muzzleName = "MuzzleRight",
                            hitEffectPrefab = null, isCrit = crit, radius = 0.25f, smartCollision = true,
                            maxDistance = row.Range, falloffModel = BulletAttack.FalloffModel.None,
                            hitCallback = RatPelletHit,
                            damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary)
                        }.Fire();
                    }
                }
                else new BulletAttack
                {
                    // Default pattern: the engine spreads the pellets up to SpreadDeg. More than
                    // one pellet gives a wider radius and buckshot falloff, and one pellet gives a
                    // default bullet.
                    owner = gameObject, weapon = gameObject, origin = ray.origin, aimVector = ray.direction,
                    minSpread = 0f, maxSpread = row.SpreadDeg, bulletCount = (uint)Mathf.Max(1f, row.Pellets),
                    damage = damageStat * Coef, procCoefficient = row.ProcCoefficient, force = 100f,
                    tracerEffectPrefab = Fx.Prefab(row.Effect), muzzleName = left ? "MuzzleLeft" : "MuzzleRight",
                    hitEffectPrefab = null, isCrit = RollCrit(), radius = row.Pellets > 1f ? 0.3f : 0.2f, smartCollision = true,
                    maxDistance = row.Range,
                    falloffModel = row.Pellets > 1f ? BulletAttack.FalloffModel.Buckshot : BulletAttack.FalloffModel.DefaultBullet,
                    damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary)
                }.Fire();
            }
            LorviroTest.Report("gun-fires", true, characterBody.baseNameToken);
        }

        /// <summary>Per-pellet distance falloff; the attack's own damage is
        /// restored after each hit so pellets never compound.</summary>
        private bool RatPelletHit(BulletAttack attack, ref BulletAttack.BulletHit hit)
        {
            // Every hit of a BulletAttack goes through this one attack object, so the damage is
            // scaled for this hit and then restored. With FalloffStart 10, FalloffEnd 30,
            // FalloffMinPct 40 and a distance of 20, t = 0.7.
            float baite = attack.damage;
            float t = 1f;
            // When the falloff end is not past its start, the hit deals full damage.
            if (row != null && row.FalloffEnd > row.FalloffStart)
                t = Mathf.Lerp(1f, row.FalloffMinPct / 100f,
                    Mathf.InverseLerp(row.FalloffStart, row.FalloffEnd, hit.distance));
            attack.damage = baite * t;
            if (row != null) Vfx.Play(row.Vfx, "hit", hit.point);
            bool landed = BulletAttack.defaultHitCallback(attack, ref hit);
            attack.damage = baite;
            return landed;
        }

        /// <summary>Lets a subclass replace the hitscan. Runs on the
        /// authority; return true if handled.</summary>
        protected virtual bool Shoot(Ray aim, bool left) => false;

        /// <summary>Per-hit visuals for the krill rounds.</summary>
        private bool PelletHit(BulletAttack attack, ref BulletAttack.BulletHit hit)
        {
            // Plays the row's hit effect, then applies the engine's default hit handling.
            if (row != null) Vfx.Play(row.Vfx, "hit", hit.point);
            return BulletAttack.defaultHitCallback(attack, ref hit);
        }

        /// <summary>
        /// Skill priority: higher-priority states can interrupt the gun.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
            => InterruptPriority.Skill;
    }

    /// <summary>
    /// Server-side on-hit effects for primary gun damage.
    /// </summary>
    public static class GunHits
    {
        /// <summary>
        /// Each call adds another handler, so it must run only once.
        /// </summary>
        public static void Init()
        {
            GlobalEventManager.onServerDamageDealt += OnDamage;
        }

        private static void OnDamage(DamageReport report)
        {
            var info = report?.damageInfo;
            var attacker = report?.attackerBody;
            var victim = report?.victimBody;
            // Skips hits that are not primary-sourced, or whose inflictor is not the attacker's
            // own object.
            if (info == null || !attacker || !victim || info.damageType.damageSource != DamageSource.Primary
                || info.inflictor != attacker.gameObject) return;
            // Hits on the attacker's own team are ignored.
            if (victim.teamComponent.teamIndex == attacker.teamComponent.teamIndex) return;
            var row = Survivors.RowFor(attacker.skillLocator ? attacker.skillLocator.primary : null);
            if (row == null || !row.Kind.StartsWith("gun_")) return;
            // Melee knockback is cut to a quarter against champions, so 20 becomes 5.
            if (row.MeleeKnock > 0f && HeroRuntime.Melee(attacker))
                Fx.KnockBack(attacker, victim.healthComponent, victim.corePosition - attacker.corePosition,
                    row.MeleeKnock * (victim.isChampion ? 0.25f : 1f));
            if (row.Buff != "none")
            {
                // Stack gets the crit flag and returns whether the stack triggered, which picks
                // the "trigger" or "hit" effect.
                bool triggered = Buffs.Stack(attacker, victim, row.Buff, info.crit);
                Relay.Vfx(row.Vfx, triggered ? "trigger" : "hit", info.position, 1f, victim.gameObject);
            }
        }
    }

    /// <summary>
    /// The row's Kind selects this state; all firing behaviour comes from GunState and the row.
    /// </summary>
    [Kind("gun_auto")]
    public sealed class GunAuto : GunState
    {
    }

    /// <summary>
    /// Bursting is keyed off row.Kind "gun_burst" in GunState, not off this class.
    /// </summary>
    [Kind("gun_burst")]
    public sealed class GunBurst : GunState
    {
    }

    /// <summary>
    /// Pellet count, spread and falloff come from the row's fields, so the behaviour is inherited
    /// unchanged.
    /// </summary>
    [Kind("gun_shotgun")]
    public sealed class GunShotgun : GunState
    {
    }
}
