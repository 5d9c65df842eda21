/*
 * A fixed-length air dash along Dir. OnEnter sets up the dash and adds one anti-gravity granter to
 * the motor, and OnExit removes it. Each FixedUpdate the authority drives the body at a fixed
 * speed, and the server hits and stuns each enemy near the body, each only once. If the hero has
 * no row or no air dodges, or Dir is near zero, OnEnter stops early and leaves time at 0. The
 * first FixedUpdate then ends the state.
 */
using EntityStates;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using DeadlockOfRain.Sheets;

namespace DeadlockOfRain.States {
    //The air dodge: a short gravity-free dash along Dir that hits and stuns
    //each enemy it touches once
    public sealed class BillyDodge : BaseState {
        /// <summary>
        /// The creator sets Dir before entering; the authority's value reaches other peers through
        /// OnSerialize.
        /// </summary>
        public Vector3 Dir;
        private HeroRow hero;
        private string snd;
        /// <summary>
        /// Keyed by HealthComponent, so a foe with several hurtboxes is hit once for the whole
        /// dash.
        /// </summary>
        private readonly HashSet<HealthComponent> gored = new HashSet<HealthComponent>();
        private float time, speed;
        private bool floating;
        private GameObject fx;
        private DeadlockAnimator anim;

        public override void OnEnter() {
            base.OnEnter();
            hero = Sheet.Hero(Survivors.HeroOf(characterBody));
            // Leaving time at 0 makes FixedUpdate end the state on its first tick.
            if (hero == null || hero.AirDodges <= 0 || Dir.sqrMagnitude < 0.01f) return;
            var slot = Sheet.SkillOf(hero.Id, "primary");
            // The sound key is the primary skill's Id plus "/dodge", or null if the hero has no
            // primary.
            snd = slot != null ? slot.Id + "/dodge" : null;

            // With DodgeDistance 8 and DodgeTime 0.25 the speed is 32 m/s; the 0.05 floor keeps a
            // zero time from dividing by zero.
            time = hero.DodgeTime; speed = hero.DodgeDistance / Mathf.Max(0.05f, time);
            var billy = characterBody.GetComponent<HeroRuntime>();
            // Only the authority spends the dodge charge, so it is spent once and not on every
            // peer.
            if (isAuthority && billy) billy.UseDodge();

            anim = DeadlockAnimator.Of(characterBody);
            if (anim) anim.Override("dash_air", time + 0.2f, false);

            Fx.Sound(snd, "cast", characterBody.corePosition);
            fx = Vfx.Play("billy_dodge", "cast", characterBody.corePosition, 1, transform);
            if (fx) fx.transform.rotation = Quaternion.LookRotation(Dir);
            //Let the dodge carry Billy level instead of gravity curving it
            if (characterMotor) {
                var g = characterMotor.gravityParameters;
                // Raised here and lowered in OnExit only when floating is true, so the count stays
                // balanced.
                g.channeledAntiGravityGranterCount += 1;
                characterMotor.gravityParameters = g;
                floating = true;
            }
            LorviroTest.Report("air-dodge", true, characterBody.baseNameToken);
        }

        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Dir); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Dir = reader.ReadVector3(); }

        public override void FixedUpdate() {
            base.FixedUpdate();
            // A dash that never set up ends at once.
            if (hero == null || time <= 0) { if (isAuthority) outer.SetNextStateToMain(); return; }
            if (isAuthority && characterMotor) {
                //Ignore input; dash along Dir at a fixed speed
                characterMotor.moveDirection = Vector3.zero;
                // Dir is used as given, so its length scales the dash speed as well as its
                // direction.
                characterMotor.velocity = Dir * speed;
                Vector3 look = Dir; look.y = 0;
                if (look.sqrMagnitude > 0.01f && characterDirection) characterDirection.forward = look.normalized;
            }

            //Every enemy it touches takes the hit and is stunned
            if (NetworkServer.active) foreach (HurtBox hurt in Fx.Enemies(
                    characterBody, characterBody.corePosition, characterBody.radius + 1.2f)) {
                // Add returns false for a foe already hit, which skips it.
                if (!gored.Add(hurt.healthComponent)) continue;
                // Falls back to the hurtbox position if the foe has no body.
                Vector3 at = hurt.healthComponent.body ? hurt.healthComponent.body.corePosition : hurt.transform.position;
                // Damage uses DodgePct/100 with a proc coefficient of 1.
                Fx.Hit(characterBody, hurt, hero.DodgePct / 100f, 1f, at);
                Fx.Stun(hurt.healthComponent, 0.3f);
                Relay.Sound(snd, "hit", at);
                Relay.Vfx("billy_dodge", "hit", at);
            }

            // Ends once fixedAge reaches the dash time; only the authority changes state.
            if (fixedAge >= time && isAuthority) outer.SetNextStateToMain();
        }

        public override void OnExit() {
            if (floating && characterMotor) {
                var g = characterMotor.gravityParameters;
                g.channeledAntiGravityGranterCount -= 1;
                characterMotor.gravityParameters = g;
                //Keep some of the dash speed instead of a hard stop
                if (isAuthority) characterMotor.velocity *= 0.3f;
            }
            Vfx.Stop(fx, 0.4f);
            if (anim) anim.StopOverride();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
