/*
 * A midair dash along Dir. OnEnter reads the hero's row, works out a speed from distance over
 * time, spends a dodge on the authority, and starts the sound, effect and animation. It also adds
 * an anti-gravity granter. Each FixedUpdate sets the velocity on the authority, while the server
 * hits and stuns each enemy in reach, recording them in gored. OnExit removes the granter only
 * when one was added, damps the velocity and ends the visuals.
 */
using System.Collections.Generic;
using DeadlockOfRain.Sheets;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    // Billy's midair dodge: a short dash along Dir that ignores gravity while it runs.
    // The movement runs on the authority; damage and stun on whatever it passes through run on the server.
    public sealed class BillyDodge : BaseState
    {
        public Vector3 Dir;
        HeroRow hero;
        string snd;
        float time, speed;
        bool floating;
        GameObject fx;
        DeadlockAnimator anim;
        readonly HashSet<HealthComponent> gored = new HashSet<HealthComponent>();
        /// <summary>
        /// Falls back to the "billy_dodge" effect when the hero has no effect of its own named
        /// after its id plus "_dodge".
        /// </summary>
        string FxId => hero != null && Sheet.Effect(hero.Id + "_dodge") != null ? hero.Id + "_dodge" : "billy_dodge";
        public override void OnEnter()
        {
            base.OnEnter();
            hero = Sheet.Hero(Survivors.HeroOf(characterBody));
            // An early return leaves time at zero, so the first FixedUpdate ends the state, and
            // floating stays false, so OnExit does not remove a granter.
            if (hero == null || hero.AirDodges <= 0f || Dir.sqrMagnitude < 0.01f) return;
            var primary = Sheet.SkillOf(hero.Id, "primary");
            snd = primary != null ? primary.Id + "/dodge" : null;
            time = hero.DodgeTime;
            // For example, a distance of 10 over 0.25s gives 40 units per second; the 0.05 floor
            // keeps a zero time from dividing by zero.
            speed = hero.DodgeDistance / Mathf.Max(0.05f, time);
            var rt2 = characterBody.GetComponent<HeroRuntime>();
            if (isAuthority && rt2) rt2.UseDodge();
            anim = DeadlockAnimator.Of(characterBody);
            if (anim) anim.Override("dash_air", time + 0.2f);
            Fx.Sound(snd, "cast", characterBody.corePosition);
            fx = Vfx.Play(FxId, "cast", characterBody.corePosition, 1f, transform);
            if (fx) fx.transform.rotation = Quaternion.LookRotation(Dir);
            // gravity is waived while the dash runs
            if (characterMotor)
            {
                var grav = characterMotor.gravityParameters;
                // This count must fall by exactly one in OnExit, which is why floating records
                // that it was raised.
                grav.channeledAntiGravityGranterCount++;
                characterMotor.gravityParameters = grav;
                floating = true;
            }
            LorviroTest.Report("air-dodge", true, characterBody.baseNameToken);
        }

        /// <summary>
        /// Dir is sent with the state so remote copies dash the same way and face the same heading.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Dir); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Dir = reader.ReadVector3(); }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (hero == null || time <= 0f) { if (isAuthority) outer.SetNextStateToMain(); return; }
            if (isAuthority && characterMotor)
            {
                // Clearing moveDirection stops input from steering, and the velocity is set again
                // each tick so the speed stays constant.
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = Dir * speed;
                var flat = Dir; flat.y = 0f;
                if (flat.sqrMagnitude > 0.01f && characterDirection) characterDirection.forward = flat.normalized;
            }
            // the dash's bite (Dodge numbers): damage + stun once for each enemy it passes through
            if (NetworkServer.active && hero.DodgePct > 0f)
            {
                foreach (var h in Fx.Enemies(characterBody, characterBody.corePosition, characterBody.radius + 1.2f))
                {
                    // Add returns false for a health component already struck, so each enemy is
                    // hit once per dash across all ticks.
                    if (!gored.Add(h.healthComponent)) continue;
                    var at = h.healthComponent.body ? h.healthComponent.body.corePosition : h.transform.position;
                    // DodgePct is a percent: 50 becomes a 0.5 damage coefficient.
                    Fx.Hit(characterBody, h, hero.DodgePct / 100f, 1f, at);
                    Fx.Stun(h.healthComponent, 0.3f);
                    Relay.Sound(snd, "hit", at);
                    Relay.Vfx(FxId, "hit", at, 1f, null, null, 0f);
                }
            }
            // Only the authority ends the state, once the dash time has passed.
            if (fixedAge >= time && isAuthority) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (floating && characterMotor)
            {
                var grav = characterMotor.gravityParameters;
                grav.channeledAntiGravityGranterCount--;
                characterMotor.gravityParameters = grav;
                // most of the dash speed is dropped so he doesn't carry on flying after it ends
                if (isAuthority) characterMotor.velocity *= 0.3f;
            }
            Vfx.Stop(fx, 0.4f);
            if (anim) anim.StopOverride();
            if (hero != null) Vfx.Play(FxId, "end", characterBody.corePosition);
            base.OnExit();
        }

        /// <summary>
        /// Only interrupts at PrioritySkill or above can cut the dash short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }
}
