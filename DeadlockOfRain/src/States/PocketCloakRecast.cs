/*
 * Runs two cloak skills. PocketCloakRecast watches an authority body while a cloak holds and moves
 * its Body state machine into CloakPort when utility is pressed again. Satchel is a channel in two
 * phases: first a grow-in lasting MinDuration, where a case prop scales up and the model shrinks;
 * then an inside phase, where the model is hidden, enemies in Radius are tethered, and the server
 * damages them each Interval and heals the body. OnEnter and GoIn raise the gravity and
 * invisibility counters. OnExit and Burst lower them, guarded by flags so each is undone only if
 * it was raised.
 */
using System.Collections.Generic;
using DeadlockOfRain.Sheets;
using EntityStates;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States
{
    public sealed class PocketCloakRecast : MonoBehaviour
    {
        /// <summary>
        /// Null means idle: it is cleared once the recast fires or the cloak ends, and FixedUpdate
        /// then returns at once.
        /// </summary>
        private SkillRow row;
        /// <summary>
        /// Start time from Begin, so the utility press that started the cloak cannot recast within
        /// 0.1 seconds.
        /// </summary>
        private float since;
        private CharacterBody body;

        /// <summary>
        /// Caches the body, records the start time and re-enables the component so FixedUpdate runs
        /// again.
        /// </summary>
        public void Begin(SkillRow r) { body = GetComponent<CharacterBody>(); row = r; since = Time.fixedTime; enabled = true; }

        private void FixedUpdate()
        {
            if (!body || row == null || !body.hasEffectiveAuthority) return;
            // Once DlrCloak.Of is false the row is dropped, so nothing fires until the next Begin.
            if (!DlrCloak.Of(body)) { row = null; return; }
            GenericSkill u = body.skillLocator ? body.skillLocator.utility : null;
            // Zeroing the stopwatch each tick holds utility's recharge for as long as the recast
            // is pending.
            if (u) u.rechargeStopwatch = 0f;
            bool press = body.inputBank && body.inputBank.skill3.justPressed && Time.fixedTime > since + 0.1f;
            // In test or bench modes the recast fires by itself; with Duration 4 it fires after
            // 1.4 seconds.
            if (LorviroTest.Active || DpsBench.Active) { if (Time.fixedTime > since + row.Duration * 0.35f) press = true; }
            EntityStateMachine m = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            // justPressed lasts one frame, so a press made while the Body machine is outside
            // GenericCharacterMain is lost.
            if (press && m && m.state is GenericCharacterMain)
            {
                m.SetNextState(new CloakPort { RowOverride = row });
                row = null;
            }
        }
    }

    [Kind("satchel")]
    public sealed class Satchel : DlrState
    {
        /// <summary>
        /// burst stops Burst running twice; locked, floating and hidden record what OnExit and
        /// Burst must undo.
        /// </summary>
        private bool inside, burst, locked, floating, hidden;
        /// <summary>
        /// nextTick times server damage and nextDrain times the drain effects; both step by
        /// row.Interval.
        /// </summary>
        private float nextTick, nextDrain;
        private int loop;
        private Vector3 spot;
        private GameObject glow, tethers, caseRoot;
        private CharacterModel model;
        private Transform modelT;
        /// <summary>
        /// modelScale is the model's original scale, restored in GoIn and Burst.
        /// </summary>
        private Vector3 caseAt, modelScale = Vector3.one;
        private float caseSpin;
        private readonly List<Vector3> tetherTo = new List<Vector3>();

        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            spot = characterBody.corePosition;
            if (anim) anim.Override("special_start", row.MinDuration + 0.1f);
            EntityStateMachine w = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            // Cancels a running Barrage on the Weapon machine so it cannot fire during the
            // channel.
            if (isAuthority && w && w.state is Barrage) w.SetNextStateToMain();
            SkillRow bm = skillLocator ? Survivors.RowFor(skillLocator.primary) : null;
            if (rt != null && bm != null) rt.FinishReload(bm);
            if (characterMotor)
            {
                if (isAuthority) characterMotor.velocity = Vector3.zero;
                CharacterGravityParameters gp = characterMotor.gravityParameters;
                // Matched by the decrement in OnExit, which runs only while floating is set.
                gp.channeledAntiGravityGranterCount++;
                characterMotor.gravityParameters = gp;
                floating = true;
            }
            if (isAuthority) { LockSkills(true); locked = true; }
            model = characterBody.modelLocator && characterBody.modelLocator.modelTransform
                ? characterBody.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            modelT = model ? model.transform : null;
            if (modelT) modelScale = modelT.localScale;
            // Covers both phases plus 0.2 seconds; Burst clears it early.
            if (Server) characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, row.MinDuration + row.Duration + 0.2f);
            caseAt = characterBody.footPosition + Vector3.up * 1.4f;
            caseRoot = PocketParts.CaseProp(row.Extra, caseAt, characterDirection ? characterDirection.forward : transform.forward, 0.2f);
            CaseLid.Set(caseRoot, 1f, 8f);
            if (anim) anim.HoldOpen(row.MinDuration);
            Vfx.Play(row.Vfx, "cast", spot);
        }

        public override void Update()
        {
            base.Update();
            if (inside)
            {
                if (caseRoot)
                {
                    caseSpin += Time.deltaTime * 90f;
                    float t = Time.time;
                    caseRoot.transform.SetPositionAndRotation(
                        caseAt + Vector3.up * Mathf.Sin(t * 3f) * 0.15f,
                        Quaternion.Euler(Mathf.Sin(t * 37f) * 7f, caseSpin, Mathf.Sin(t * 29f + 1f) * 7f));
                }
                return;
            }
            // e is grow-in progress from 0 to 1; the 0.05 floor prevents division by zero. With
            // MinDuration 0.5 and fixedAge 0.25, e is 0.5: the case scale is 0.2+1.4*0.972≈1.56
            // and the model scale factor is ≈0.88.
            float e = Mathf.Clamp01(fixedAge / Mathf.Max(0.05f, row.MinDuration));
            if (caseRoot)
                caseRoot.transform.localScale = Vector3.one * Mathf.Lerp(0.2f, 1.6f, Mathf.SmoothStep(0f, 1f, e * 1.8f)) * ModelBuilder.GlobalScale;
            if (modelT)
                modelT.localScale = modelScale * Mathf.Lerp(1f, 0.12f, Mathf.SmoothStep(0f, 1f, (e - 0.35f) / 0.65f));
        }

        /// <summary>
        /// In bot modes input cannot end the channel; only the timeout can.
        /// </summary>
        private bool Bot { get { return LorviroTest.Active || DpsBench.Active; } }

        private void GoIn()
        {
            inside = true;
            // The first damage tick comes one Interval after entering.
            nextTick = fixedAge + row.Interval;
            if (model) { model.invisibilityCount++; hidden = true; }
            if (Server) characterBody.AddTimedBuff(RoR2Content.Buffs.Cloak, row.Duration + 0.3f);
            loop = Fx.Loop(row.Id, spot);
            if (modelT) modelT.localScale = modelScale;
            Vfx.Play(row.Vfx, "enter", caseAt, row.Radius);
            Sound("land");
            if (caseRoot) caseRoot.transform.localScale = Vector3.one * 1.6f * ModelBuilder.GlobalScale;
            CaseLid.Set(caseRoot, 0f, 12f);
            glow = Vfx.Play(row.Vfx, "loop", caseAt, row.Radius, caseRoot ? caseRoot.transform : null);
            tethers = Vfx.Play(row.Vfx, "tether", caseAt);
            LorviroTest.Report("satchel-in", true, characterBody.baseNameToken);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = Vector3.zero;
                characterBody.isSprinting = false;
            }
            if (!inside && fixedAge >= row.MinDuration) GoIn();

            if (inside)
            {
                tetherTo.Clear();
                // The same hit list drives the tethers, the drain effects and the server damage.
                List<HurtBox> hits = Fx.Enemies(characterBody, spot, row.Radius);
                foreach (HurtBox hb in hits)
                    tetherTo.Add(hb.healthComponent.body ? hb.healthComponent.body.corePosition : hb.transform.position);
                PocketParts.SetTethers(tethers, caseAt, tetherTo);
                if (fixedAge >= nextDrain)
                {
                    nextDrain = fixedAge + row.Interval;
                    foreach (Vector3 at in tetherTo)
                        Vfx.Play(row.Vfx, "drain", at, 1f, null, caseAt);
                    if (tetherTo.Count > 0) Sound("hit");
                }
                if (Server && fixedAge >= nextTick)
                {
                    // Adding to nextTick instead of resetting it keeps a steady cadence even when
                    // a frame runs late.
                    nextTick += row.Interval;
                    // Per-tick coefficient: SplashPct 60 with Interval 0.5 gives 0.3, which is 60%
                    // of damage per second to each enemy.
                    float coef = row.SplashPct / 100f * row.Interval;
                    foreach (HurtBox hb in hits)
                        Fx.Hit(characterBody, hb, coef, row.TickProc, hb.transform.position, DamageTypeCombo.GenericSpecial, DamageColorIndex.Default);
                    if (hits.Count > 0 && characterBody.healthComponent)
                        characterBody.healthComponent.Heal(characterBody.damage * coef * hits.Count * row.HealFraction, default(ProcChainMask), true);
                }
            }

            if (!isAuthority) return;
            // Any skill, jump or equipment press after MinDuration+0.1 exits early; otherwise the
            // channel ends once MinDuration+Duration has passed.
            if (!Bot && inputBank && fixedAge >= row.MinDuration + 0.1f &&
                (inputBank.skill1.justPressed || inputBank.skill2.justPressed || inputBank.skill3.justPressed ||
                 inputBank.skill4.justPressed || inputBank.jump.justPressed || inputBank.activateEquipment.justPressed))
                outer.SetNextStateToMain();
            else if (fixedAge >= row.MinDuration + row.Duration)
                outer.SetNextStateToMain();
        }

        /// <summary>
        /// Stops the loop and effects, pops the case and restores the model; the server then clears
        /// both buffs and deals the blast.
        /// </summary>
        private void Burst()
        {
            burst = true;
            DeadlockAudio.Stop(loop);
            Vfx.Stop(glow, 0.3f); glow = null;
            Vfx.Stop(tethers, 0.1f); tethers = null;
            CaseLid.Set(caseRoot, 1f, 14f);
            if (caseRoot) PocketParts.Pop(caseRoot);
            caseRoot = null;
            Vfx.Play(row.Vfx, "end", caseAt, row.Radius);
            Sound("end");
            // Lowers invisibilityCount only if GoIn raised it.
            if (hidden && model) { model.invisibilityCount--; }
            hidden = false;
            if (modelT) modelT.localScale = modelScale;
            if (anim) anim.Override("special", 0.5f);
            if (Server)
            {
                characterBody.ClearTimedBuffs(RoR2Content.Buffs.HiddenInvincibility);
                characterBody.ClearTimedBuffs(RoR2Content.Buffs.Cloak);
                Fx.Blast(characterBody, spot, row.Radius, Coef, row.ProcCoefficient, DamageTypeCombo.GenericSpecial);
            }
        }

        public override void OnExit()
        {
            // Burst runs on every exit path, but only once.
            if (row != null && !burst) Burst();
            if (floating && characterMotor)
            {
                CharacterGravityParameters gp = characterMotor.gravityParameters;
                gp.channeledAntiGravityGranterCount--;
                characterMotor.gravityParameters = gp;
            }
            floating = false;
            if (locked) LockSkills(false);
            base.OnExit();
        }

        /// <summary>
        /// Only Death-priority interrupts can cancel this state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }
    }
}
