/*
 * Covers three linked pieces of Victor's kit. VictorAura is a per-body component. Switch, run on
 * the server, turns its buff on, sets its timers and costs health and pain. While the buff holds,
 * FixedUpdate drains the caster, pulses pain and ticks ramping damage on nearby enemies, and
 * Update on every client shows the field and the pain wire. UltReanimation lifts the body at a
 * fixed speed for MinDuration with gravity cancelled, then Strike lets it fall, stuns nearby
 * enemies and starts ReanimationCharge. That charge fires tesla orbs on an interval while its buff
 * lasts, and its OnHit may chain lightning off the owner's hits.
 */
using System.Linq;
using EntityStates;
using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    /// A toggled arm glow + field. Switching it on costs a slice of health
    /// and adds pain; while on it drains the caster, ticks damage that ramps
    /// up over time on enemies inside, and widens with the caster's pain
    /// stacks. Visuals are per-client.
    public sealed class VictorAura : MonoBehaviour
    {
        /// <summary>
        /// The aura counts as on whenever the body has at least one stack of this buff; FixedUpdate
        /// and Update both read that count, not a flag.
        /// </summary>
        public const string Buff = "victor_aura";
        private CharacterBody body;
        private SkillRow row;
        private GameObject field;
        private GameObject wire;
        private int loop;
        private Transform arm;
        /// <summary>
        /// Fixed-time stamps compared against Time.fixedTime; onSince of 0 means the aura is not
        /// running, and the damage ramp measures from it.
        /// </summary>
        private float onSince, nextTick, nextDrain, nextPain;
        private bool wasOn;
        /// <summary>
        /// Cached pain threshold for the wire effect; 0 means not yet looked up.
        /// </summary>
        private int ready;
        void Awake() { body = GetComponent<CharacterBody>(); }

        /// <summary>
        /// When Switch has just added this component, Start runs afterwards and replaces the row
        /// Switch set with the hero's aura_toggle row. If the body has no hero or no such skill,
        /// the row becomes null, which stops both FixedUpdate and the field visuals.
        /// </summary>
        void Start()
        {
            var lead = Survivors.HeroOf(body);
            row = lead == null ? null
                : Sheet.SkillsOf(lead).FirstOrDefault(r => r.Kind == "aura_toggle");
        }

        /// Where Victor's arm is right now — hand bone, or the body.
        public static Vector3 ArmPoint(CharacterBody b)
        {
            var aura = b ? b.GetComponent<VictorAura>() : null;
            var arm = aura ? aura.Arm() : null;
            // Falls back to the body's core, and to the origin for a missing body, so callers
            // always get a point.
            return arm != null ? arm.position : (b ? b.corePosition : Vector3.zero);
        }

        private Transform Arm()
        {
            // Only a found bone is cached; while no hand_L exists, every call searches the model
            // again.
            if (arm) return arm;
            var anim = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            if (anim)
                foreach (var t in anim.GetComponentsInChildren<Transform>(true))
                    if (t.name == "hand_L") { arm = t; break; }
            return arm;
        }

        /// <summary>
        /// Server only. Turning off just clears the buff. Turning on ticks damage at once, drains
        /// after 1 second and pulses pain after BuffEvery, then takes SelfDamagePct of full
        /// combined health; for example, 10 on 1000 health costs 100.
        /// </summary>
        public static void Switch(CharacterBody b, SkillRow r, bool on)
        {
            if (!NetworkServer.active || !b) return;
            var aura = b.GetComponent<VictorAura>() ?? b.gameObject.AddComponent<VictorAura>();
            aura.row = r;
            if (!on) { Buffs.Clear(b, Buff); return; }
            Buffs.AddTimed(b, Buff, 0f, 1);
            aura.onSince = Time.fixedTime;
            aura.nextTick = Time.fixedTime;
            aura.nextDrain = Time.fixedTime + 1f;
            aura.nextPain = Time.fixedTime + r.BuffEvery;
            aura.SelfHurt(r.SelfDamagePct / 100f);
            VictorPain.Add(b, r.Buff, (int)Mathf.Max(1f, r.BuffStacks)); // the on-cast pulse
        }

        /// <summary>
        /// Clears the buff without touching timers; FixedUpdate sees the empty count and resets
        /// onSince.
        /// </summary>
        public static void Off(CharacterBody b) { if (b) Buffs.Clear(b, Buff); }

        /// The caster's stacks of the row's buff widen the field.
        private float Radius => row == null ? 0f : row.Radius + row.Reach * Buffs.Count(body, row.Buff);
        /// <summary>
        /// The pain stack count at which the wire effect shows: the pain_battery row's BuffStacks,
        /// at least 1, or 3 without that row. The computed value is never below 1, so it is cached
        /// after the first read.
        /// </summary>
        private int Ready
        {
            get
            {
                if (ready > 0) return ready;
                var lead = Survivors.HeroOf(body);
                var wire = lead == null ? null
                    : Sheet.SkillsOf(lead).FirstOrDefault(s => s.Kind == "pain_battery");
                return ready = wire != null ? Mathf.Max(1, (int)wire.BuffStacks) : 3;
            }
        }

        /// <summary>
        /// Takes a fraction of full combined health, not current health, and is non-lethal unless
        /// asked.
        /// </summary>
        private void SelfHurt(float fraction, bool lethal = false)
        {
            if (body && body.healthComponent)
                VictorPain.HurtSelf(body, body.healthComponent.fullCombinedHealth * fraction, lethal);
        }

        // Visuals are local; the damage below runs on the server only.
        private void Update()
        {
            if (!body) return;
            // The wire appears only once the arm bone is found, and it is parented to that bone.
            int pain = Buffs.Count(body, "pain");
            if (pain >= Ready && !wire && Arm())
                wire = Vfx.Play("victor_wire", "loop", arm.position, 1f, arm);
            else if (pain < Ready && wire)
            {
                Vfx.Stop(wire, 0.3f);
                wire = null;
            }
            // Field visuals follow the buff count, so every client that sees the buff draws the
            // field without extra messages.
            var want = row != null && Buffs.Count(body, Buff) > 0;
            if (want && !field)
            {
                field = Vfx.Play(row.Vfx, "loop", body.footPosition, row.Radius, body.transform);
                loop = Fx.Loop(row.Id, body.footPosition);
            }
            else if (!want && field)
            {
                Vfx.Stop(field, 0.5f);
                field = null;
                DeadlockAudio.Stop(loop);
                loop = 0;
            }
            // Scales the effect by current over base radius; with Radius 6, Reach 0.5 and 4 stacks
            // of the row's buff, the field is 8 and the scale is about 1.33. The 0.1 floor avoids
            // dividing by zero.
            if (field) field.transform.localScale = Vector3.one * (Radius / Mathf.Max(0.1f, row.Radius));
        }

        private void FixedUpdate()
        {
            // Damage, drain and pain run on the server only, and only once a row and a live health
            // component exist.
            if (!NetworkServer.active || row == null || !body || !body.healthComponent) return;
            var on = Buffs.Count(body, Buff) > 0;
            // Covers the buff being applied without Switch: the ramp starts on the first frame it
            // is seen on.
            if (on && !wasOn && onSince <= 0f) onSince = Time.fixedTime;
            wasOn = on;
            // Resetting onSince here makes the next activation ramp from the minimum again.
            if (!on) { onSince = 0f; return; }
            var health = body.healthComponent;
            if (!health.alive) return;
            var now = Time.fixedTime;
            // With StopBelowPct 20, the aura switches itself off at or below 20% combined health
            // and plays its end sound.
            if (row.StopBelowPct > 0f && health.combinedHealthFraction <= row.StopBelowPct / 100f)
            {
                Buffs.Clear(body, Buff);
                Relay.Sound(row.Id, "end", body.corePosition);
                return;
            }
            if (now >= nextDrain)
            {
                nextDrain = now + 1f;
                // Once per second: a share of full health plus a multiple of positive regen. For
                // example, 2% of 1000 plus 1 × regen 5 drains 25 each second. It may only kill
                // when there is no stop threshold.
                var drain = health.fullCombinedHealth * row.SelfDrainPct / 100f
                    + row.SelfDrainRegenMult * Mathf.Max(0f, body.regen);
                if (drain > 0f) VictorPain.HurtSelf(body, drain, lethal: row.StopBelowPct <= 0f);
            }
            if (row.BuffEvery > 0f && now >= nextPain)
            {
                nextPain = now + row.BuffEvery;
                VictorPain.Add(body, row.Buff, (int)Mathf.Max(1f, row.BuffStacks));
            }
            if (now < nextTick) return;
            // Later ticks repeat every Interval.
            nextTick = now + row.Interval;
            var growth = row.Duration > 0f
                ? Mathf.Clamp01((now - onSince) / row.Duration) : 1f;
            // Damage ramps from DamageMinPct to DamagePct over Duration and is scaled by Interval.
            // With 10 to 50, Duration 4 and Interval 0.5, at 2 seconds growth is 0.5, so each tick
            // passes 0.15 to Fx.Hit.
            var perTick = Mathf.Lerp(row.DamageMinPct, row.DamagePct, growth) / 100f * row.Interval;
            float healed = 0f;
            foreach (var target in Fx.Enemies(body, body.corePosition, Radius))
            {
                var hc = target.healthComponent;
                var tb = hc.body;
                if (tb && row.Debuff != "none") Buffs.Apply(body, tb, row.Debuff);
                if (perTick > 0f)
                {
                    // Healing is based on health actually removed, so overkill on low targets
                    // heals little; it is summed and applied once after the loop.
                    var before = hc.combinedHealth;
                    Fx.Hit(body, target, perTick, row.TickProc, tb ? tb.corePosition : target.transform.position);
                    healed += Mathf.Max(0f, before - hc.combinedHealth) * row.HealFraction;
                }
                // Flying targets always get a zap drawn from just above the caster; grounded ones
                // get an effect on about 35% of ticks.
                if (tb && tb.isFlying)
                    Relay.Vfx(row.Vfx, "zap", tb.corePosition, 1f, null,
                        body.corePosition + Vector3.up * 0.5f);
                else if (tb && Random.value < 0.35f)
                    Relay.Vfx(row.Vfx, row.HealFraction > 0f ? "hit" : "mark",
                        tb.corePosition, 1f, null, body.corePosition);
            }
            if (healed > 0f) health.Heal(healed, default);
        }

        /// <summary>
        /// Ends the looping visuals and sound if the component or body goes away while they are
        /// active.
        /// </summary>
        private void OnDestroy()
        {
            Vfx.Stop(field, 0.2f);
            Vfx.Stop(wire, 0.2f);
            DeadlockAudio.Stop(loop);
        }
    }

    /// Reanimation: launch, float, and slam to the ground with an immunity
    /// window.
    [Kind("ult_reanimation")]
    public sealed class UltReanimation : UltState
    {
        /// <summary>
        /// Each flag guards one undo step, so Unfreeze and Land can be called from both Strike and
        /// OnExit without undoing twice.
        /// </summary>
        private bool struck, floating, frozen;
        private float dropStart;
        private Animator vanilla;

        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            // Stops the fall from the slam hurting the caster; OnExit removes the flag unless the
            // survivor has no fall damage anyway.
            characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            // Invincibility covers the rise plus 0.3 seconds into the fall.
            if (Server) characterBody.AddTimedBuff(
                RoR2Content.Buffs.HiddenInvincibility, row.MinDuration + 0.3f);
            if (characterMotor)
            {
                // Ungrounding first lets the motor leave the floor; the anti-gravity count is
                // raised once and lowered once in Land.
                characterMotor.Motor.ForceUnground(0.1f);
                var grav = characterMotor.gravityParameters;
                grav.channeledAntiGravityGranterCount++;
                characterMotor.gravityParameters = grav;
                floating = true;
            }
            // Holds a pose for the rise: the custom loop clip, then idle, otherwise the frozen
            // vanilla animator.
            if (anim && anim.HasClip("ult_loop")) anim.Override("ult_loop", row.MinDuration);
            else if (anim && anim.HasClip("idle")) anim.Override("idle", row.MinDuration);
            else
            {
                // No hold clip: snap the vanilla animator to idle and freeze it.
                vanilla = GetModelAnimator();
                // Idle must apply its pose before speed is set to 0, or the model would freeze
                // mid-animation.
                if (vanilla) { Idle(vanilla); vanilla.speed = 0f; frozen = true; }
            }
            Vfx.Play(row.Vfx, "cast", characterBody.corePosition, 1f, transform);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!struck)
            {
                if (isAuthority && characterMotor)
                {
                    characterMotor.moveDirection = Vector3.zero;
                    // Velocity is reset each tick so the rise is steady: LaunchHeight 6 over
                    // MinDuration 1.5 gives 4 units per second up.
                    characterMotor.velocity = Vector3.up
                        * row.LaunchHeight / Mathf.Max(0.1f, row.MinDuration);
                }
                if (fixedAge >= row.MinDuration) Strike();
                return;
            }
            // After the strike the state ends once grounded, ignoring the first 0.1 seconds of the
            // drop, or after 4 seconds as a fallback.
            if (isAuthority
                && ((characterMotor && characterMotor.isGrounded && fixedAge - dropStart > 0.1f)
                    || fixedAge - dropStart > 4f))
                outer.SetNextStateToMain();
        }

        /// <summary>
        /// Marks the strike, releases the animator and gravity so the body falls, and starts the
        /// charge on every peer running it. Buffs, stuns and passive stacks are applied on the
        /// server only.
        /// </summary>
        private void Strike()
        {
            struck = true;
            dropStart = fixedAge;
            Unfreeze();
            Land();
            if (anim && anim.HasClip("ult_start")) anim.Override("ult_start", 0.8f, false);
            var at = characterBody.corePosition;
            Fx.Sound(row.Id, "hit", at);
            Vfx.Play(row.Vfx, "hit", at, row.Radius);
            LorviroTest.Report("reanimation-strike", true, characterBody.baseNameToken);
            ReanimationCharge.Start(characterBody, row);
            if (!Server) return;
            // Clearing first means the buff ReanimationCharge checks always holds a fresh stack
            // lasting Duration.
            Buffs.Clear(characterBody, row.Buff);
            Buffs.AddTimed(characterBody, row.Buff, row.Duration, 0);
            foreach (var target in Fx.Enemies(characterBody, at, row.Radius))
                Fx.Stun(target.healthComponent, row.StunDuration);
            var hero = Sheet.Hero(Survivors.HeroOf(characterBody));
            if (hero != null && hero.PassiveBuff != "none")
            {
                var buff = Sheet.Buff(hero.PassiveBuff);
                // Fills the hero's passive buff to its MaxStacks.
                if (buff != null) VictorPain.Add(characterBody, hero.PassiveBuff, (int)buff.MaxStacks);
            }
        }

        /// <summary>
        /// For each layer, plays the first state that exists among the candidates and skips the
        /// layer if none exist; Update(0) applies the pose at once.
        /// </summary>
        private static void Idle(Animator a)
        {
            // The Body layer goes to idle; every other layer to empty.
            for (var i = 0; i < a.layerCount; i++)
            {
                var clip = a.GetLayerName(i) == "Body" ? new[] { "Idle", "IdleIn" }
                    : new[] { "Empty", "BufferEmpty" };
                foreach (var name in clip)
                {
                    int hash = Animator.StringToHash(name);
                    if (!a.HasState(i, hash)) continue;
                    a.Play(hash, i, 0f);
                    break;
                }
            }
            a.Update(0f);
        }

        private void Unfreeze()
        {
            if (!frozen) return;
            frozen = false;
            if (anim) anim.enabled = true;
            if (vanilla) vanilla.speed = 1f;
        }

        private void Land()
        {
            if (!floating || !characterMotor) return;
            floating = false;
            var grav = characterMotor.gravityParameters;
            grav.channeledAntiGravityGranterCount--;
            characterMotor.gravityParameters = grav;
        }

        public override void OnExit()
        {
            // If the state is interrupted before the strike, the server still strikes, so buffs,
            // stuns and the charge are not lost.
            if (!struck && Server) Strike();
            Unfreeze();
            Land();
            if (anim) anim.StopOverride();
            if (!Survivors.NoFallDamage(characterBody))
                characterBody.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
            base.OnExit();
        }
    }

    /// Reanimation's unspent charge after the slam.
    public sealed class ReanimationCharge : MonoBehaviour
    {
        private CharacterBody body;
        private SkillRow row;
        /// <summary>
        /// Both are Time.time stamps; until ends the charge and next gates the tesla interval.
        /// </summary>
        private float until, next;
        private GameObject fx;

        /// <summary>
        /// Reuses an existing component: recasting refreshes the end time and interval, keeps the
        /// running effect and re-enables the component.
        /// </summary>
        public static void Start(CharacterBody b, SkillRow r)
        {
            if (!b) return;
            var charge = b.GetComponent<ReanimationCharge>() ?? b.gameObject.AddComponent<ReanimationCharge>();
            charge.body = b;
            charge.row = r;
            charge.until = Time.time + r.Duration;
            charge.next = Time.time + 0.2f;
            if (!charge.fx) charge.fx = Vfx.Play(r.Vfx, "loop", b.corePosition, 1f, b.transform);
            charge.enabled = true;
        }

        private void Update()
        {
            // Expiry, death or a lost body stops the effect and disables the component until Start
            // runs again.
            if (!body || row == null || Time.time >= until
                || !body.healthComponent || !body.healthComponent.alive)
            {
                Vfx.Stop(fx, 0.5f); fx = null; enabled = false;
                return;
            }
            if (!NetworkServer.active || Time.time < next) return;
            next = Time.time + row.Interval;
            // Tesla strikes run only on the server, once per Interval, and only while the body
            // still has the row's buff.
            if (Buffs.Count(body, row.Buff) <= 0) return;
            int struck = 0;
            foreach (var target in Fx.Enemies(body, body.corePosition,
                row.Range, (int)row.ChainCount))
            {
                // A single strike per target; the ChainLightning mark keeps OnHit from chaining
                // off these hits.
                var orb = new RoR2.Orbs.LightningOrb
                {
                    origin = body.corePosition,
                    damageValue = body.damage * row.DamagePct / 100f,
                    isCrit = body.RollCrit(),
                    bouncesRemaining = 0,
                    teamIndex = body.teamComponent.teamIndex,
                    attacker = body.gameObject,
                    procCoefficient = row.ProcCoefficient,
                    lightningType = RoR2.Orbs.LightningOrb.LightningType.Tesla,
                    damageColorIndex = DamageColorIndex.Item,
                    range = row.Range,
                    target = target
                };
                orb.procChainMask.AddProc(ProcType.ChainLightning);
                RoR2.Orbs.OrbManager.instance.AddOrb(orb);
                struck++;
            }
            if (struck > 0) LorviroTest.Report("reanimation-tesla", true, body.baseNameToken);
        }

        /// While charged, hits may chain lightning on to nearby enemies.
        public static void OnHit(DamageReport r)
        {
            var body = r.attackerBody;
            var info = r.damageInfo;
            if (!body || info.procCoefficient <= 0f || info.procChainMask.HasProc(ProcType.ChainLightning))
                return;
            if (Buffs.Count(body, "reanimation_charged") <= 0) return;
            var row = SkillRow.All.FirstOrDefault(s => s.Kind == "ult_reanimation");
            // The chance scales with proc coefficient: 1.0 gives 25% and 0.5 gives 12.5%.
            if (row == null || !Util.CheckRoll(25f * info.procCoefficient, body.master)) return;
            // The first target plus ChainCount − 1 bounces gives ChainCount hits, and the original
            // victim is listed as already hit.
            var orb = new RoR2.Orbs.LightningOrb
            {
                origin = info.position,
                damageValue = Util.OnHitProcDamage(info.damage, body.damage, row.ChainPct / 100f),
                isCrit = info.crit,
                bouncesRemaining = Mathf.Max(0, (int)row.ChainCount - 1),
                teamIndex = body.teamComponent.teamIndex,
                attacker = body.gameObject,
                bouncedObjects = new System.Collections.Generic.List<HealthComponent> { r.victim },
                procChainMask = info.procChainMask,
                procCoefficient = row.TickProc,
                lightningType = RoR2.Orbs.LightningOrb.LightningType.Ukulele,
                damageColorIndex = DamageColorIndex.Item,
                range = row.SeekRange
            };
            orb.procChainMask.AddProc(ProcType.ChainLightning);
            orb.damageType.damageTypeExtended = (DamageTypeExtended)(1 << 13);
            var first = orb.PickNextTarget(info.position);
            // With no enemy within SeekRange of the hit, nothing is fired.
            if (!first) return;
            orb.target = first;
            RoR2.Orbs.OrbManager.instance.AddOrb(orb);
        }
    }
}
