/*
 * Bashdown runs one of two branches, and the authority picks which on entry: if the hero is
 * grounded it aims, if airborne it slams. OnSerialize sends that choice to the other peers so
 * every peer takes the same path. On the ground the hero pops up and tracks the locked target,
 * then GroundSmash fires once fixedAge reaches row.MinDuration. In the air AirSmash fires on the
 * first FixedUpdate and drags or slams foes in row.Radius down. After either smash, DriveDown
 * holds the hero at row.Speed downward until it lands or 6 s pass. OnExit stops the effects and
 * restores the fall-damage flag, and on the server it runs a pending AirSmash and calls
 * BillyAir.LetGo.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using DeadlockOfRain.Sheets;

namespace DeadlockOfRain.States {
    //Bashdown: on the ground a pop-up launcher that smashes the locked target.
    //In the air a slam straight down that takes the foes below along
    [Kind("bashdown")]
    public sealed class Bashdown : DlrState {
        /// <summary>
        /// air is chosen by the authority and synced; smashed makes sure only one smash runs per
        /// state.
        /// </summary>
        private bool air, smashed;
        /// <summary>
        /// smashAt is the fixedAge of the smash, and DriveDown's landing and timeout checks count
        /// from it; stopUntil is a Time.time deadline for the hit-stop.
        /// </summary>
        private float smashAt, stopUntil;
        private Vector3 dir;
        /// <summary>
        /// trail and loop are the slam's effect and sound handles; AirSmash and OnExit both stop
        /// them.
        /// </summary>
        private GameObject trail;
        private int loop;
        /// <summary>
        /// frozen mirrors the animator's freeze so HitStop calls Freeze only on a change; slamPose
        /// keeps the slam override from being replayed every tick.
        /// </summary>
        private bool frozen, slamPose;
        private GameObject chains;

        public override void OnEnter() {
            base.OnEnter();
            // With no row nothing is set up here, and the first FixedUpdate returns the authority
            // to the main state.
            if (row == null) return;
            if (isAuthority) {
                // Only the authority reads the airborne state; other peers get air from
                // OnDeserialize.
                air = BillyAir.InAir(characterBody);
                LockTarget = BillyAir.Nearest(characterBody, row.LockRange, air);
                if (air && rt != null) rt.EndHang();
            }
            //Aim: straight down in the air, else the locked target, else the flattened throw aim
            CharacterBody target = Locked;
            // On the ground with a target 3 m ahead and 1 m above, dir points up and forward at
            // the target. With no live target the throw aim is flattened to the horizontal plane.
            dir = air ? Vector3.down
                : target ? (target.corePosition - characterBody.corePosition).normalized
                : Flat(ThrowDir);
            Face();
            Sound("cast");
            characterBody.SetAimTimer(1.5f);

            if (air) {
                // Set for the slam's landing; OnExit clears it again unless Survivors.NoFallDamage
                // says this body keeps it.
                characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
                //Show the slam as soon as we decide to slam, not after launch
                if (anim) { anim.Override("slam", 0, false); slamPose = true; }
                loop = Fx.Loop(row.Id, transform.position);
                trail = Vfx.Play(row.Vfx, "loop", characterBody.corePosition, 1, transform);
            } else {
                // The pose lasts 0.35 s past MinDuration, so it still covers the tick when
                // GroundSmash fires.
                if (anim) anim.Override("utility", row.MinDuration + 0.35f, false);
                Vfx.Play(row.Vfx, "cast", characterBody.footPosition, 1, transform);
                //On the ground: pop up before the smash
                if (isAuthority && characterMotor) {
                    // Forcing the motor off the ground lets the 6 m/s upward velocity take effect
                    // for the pop-up.
                    characterMotor.Motor.ForceUnground(0.1f);
                    characterMotor.velocity = Vector3.up * 6f;
                }
            }
        }

        /// <summary>
        /// Both peers must write and read in the same order after the base fields, or air is read
        /// from the wrong bytes.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(air); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); air = reader.ReadBoolean(); }

        /// <summary>
        /// Yields null once the locked foe is dead, so every caller falls back to its no-target
        /// case that tick.
        /// </summary>
        private CharacterBody Locked => LockTarget && LockTarget.healthComponent && LockTarget.healthComponent.alive
            ? LockTarget.healthComponent.body : null;

        //Smash = 0.1s freeze of our own animator
        private void HitStop() {
            // Example: a smash at Time.time 10 sets stopUntil to 10.1; ticks before that freeze
            // the animator once, and the first tick after unfreezes it once.
            bool stopped = Time.time < stopUntil;
            if (!anim || stopped == frozen) return;
            frozen = stopped;
            anim.Freeze(stopped);
        }

        /// <summary>
        /// Drops height; if almost nothing is left, for example aiming straight up, it falls back
        /// to world forward.
        /// </summary>
        private static Vector3 Flat(Vector3 d) { d.y = 0; return d.sqrMagnitude > 0.001f ? d.normalized : Vector3.forward; }

        private void Face() {
            Vector3 d = dir; d.y = 0;
            // Straight down flattens to zero, so in the air the facing is left as it was.
            if (d.sqrMagnitude > 0.01f && characterDirection) characterDirection.forward = d.normalized;
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            // Without a row the state cannot run; only the authority may change state.
            if (row == null) { if (isAuthority) outer.SetNextStateToMain(); return; }
            HitStop();

            CharacterBody target = Locked;

            if (!air) {
                // Zeroing input keeps the player from steering during the pop-up.
                if (isAuthority && characterMotor) characterMotor.moveDirection = Vector3.zero;
                //Track the target while we rise
                if (target) { dir = (target.corePosition - characterBody.corePosition).normalized; Face(); }
                //The smash lands once MinDuration has passed
                if (!smashed && fixedAge >= row.MinDuration) GroundSmash();
                // DriveDown starts on the same tick as the smash.
                if (smashed) DriveDown();
                return;
            }

            //Air: slam at once, then drive straight down
            if (!smashed) AirSmash();
            DriveDown();
        }

        //Hold the hero straight down until grounded (or 6s)
        private void DriveDown() {
            // The ground branch reaches this with slamPose still false, so it switches to the slam
            // pose here once.
            if (!slamPose && anim) { slamPose = true; anim.Override("slam", 0, false); }
            if (isAuthority && characterMotor) {
                characterMotor.moveDirection = Vector3.zero;
                // Overwrites velocity every tick, so gravity and input cannot change the descent
                // speed.
                characterMotor.velocity = Vector3.down * row.Speed;
            }
            // The 0.05 s grace keeps the state from ending on the smash tick itself; the 6 s cap
            // ends it if the hero never lands. Only the authority ends the state.
            if ((characterMotor && characterMotor.isGrounded && fixedAge - smashAt > 0.05f) || fixedAge - smashAt > 6f)
                if (isAuthority) outer.SetNextStateToMain();
        }

        private void GroundSmash() {
            smashed = true; smashAt = fixedAge;
            // The hit-stop uses Time.time because HitStop compares against Time.time, not
            // fixedAge.
            stopUntil = Time.time + 0.1f;

            CharacterBody target = Locked;
            // With Reach 10 the fallback point is 6 m ahead of the feet along the flattened aim.
            Vector3 at = characterBody.footPosition + Flat(dir) * row.Reach * 0.6f;
            Vector3 center = target ? target.footPosition : at;

            Fx.Sound(row.Id, "hit", center);
            Vfx.Play(row.Vfx, "hit", center, row.Reach);
            Vfx.Play(row.Vfx, "wave", characterBody.footPosition, row.Reach);

            // Sound and effects play on every peer; the code below runs only on the server.
            if (!Server) return;
            if (target) {
                Fx.Hit(characterBody, LockTarget, Coef, row.ProcCoefficient, target.corePosition);
                // Bosses get StunDuration times BossMult: with 2 s and 0.5 that is 1 s.
                Fx.Stun(target.healthComponent, row.StunDuration * (target.isChampion ? row.BossMult : 1f));
                //No knockback on bosses
                if (!target.isChampion) Fx.KnockBack(characterBody, target.healthComponent, dir, row.Knockback);
            }
            //Splash damage to everything else in the cleave
            foreach (HurtBox hurt in Fx.Enemies(characterBody, target ? characterBody.footPosition : at, row.Reach)) {
                CharacterBody body = hurt.healthComponent.body;
                if (body && body != target)
                    Fx.Hit(characterBody, hurt, row.SplashPct / 100f, row.ProcCoefficient, body.corePosition);
            }
        }

        private void AirSmash() {
            smashed = true; smashAt = fixedAge;
            stopUntil = Time.time + 0.1f;
            Vfx.Stop(trail, 0.3f);
            DeadlockAudio.Stop(loop);

            CharacterBody target = Locked;
            // The slam is centred on the locked target if alive, otherwise on the hero's feet.
            Vector3 at = target ? target.corePosition : characterBody.footPosition;
            //The ground below, for the sound and the effect
            Vector3 ground = at;
            // Casts from 1 m above the centre down to 60 m, against world geometry only and
            // ignoring triggers; on a miss the centre itself is used.
            if (Physics.Raycast(at + Vector3.up, Vector3.down, out RaycastHit hit, 60f, LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore))
                ground = hit.point;
            Fx.Sound(row.Id, "hit", ground);
            Vfx.Play(row.Vfx, "hit", ground, row.Radius);

            //Airborne non-boss foes in the slam get dragged down with the hero
            var anyGround = new System.Collections.Generic.List<CharacterBody>();
            foreach (HurtBox hurt in Fx.Enemies(characterBody, at, row.Radius)) {
                CharacterBody b = hurt.healthComponent.body;
                if (b && !anyGround.Contains(b) && !b.isChampion && (!b.characterMotor || !b.characterMotor.isGrounded))
                    anyGround.Add(b);
            }
            //Chain lightning through everyone the slam caught
            ChainUp(null, anyGround, 3f);

            if (!Server) return;
            // One stun length, Duration + 0.4 s, is used for the target and for everyone else in
            // the slam.
            float freeze = row.Duration + 0.4f;

            if (target) {
                // The locked target takes Coef scaled by AirMult instead of the plain Coef the
                // others get.
                Fx.Hit(characterBody, LockTarget, Coef * row.AirMult, row.ProcCoefficient, target.corePosition);
                Fx.Stun(target.healthComponent, freeze);
            }
            //Everything in the cleave comes down with the foe (even the ones
            //already in the air in the column)
            foreach (HurtBox hurt in Fx.Enemies(characterBody, at, row.Radius)) {
                CharacterBody body = hurt.healthComponent.body;
                if (!body) continue;
                if (body != target) { Fx.Hit(characterBody, hurt, Coef, row.ProcCoefficient, body.corePosition);
                    Fx.Stun(hurt.healthComponent, freeze); }
                if (anyGround.Contains(body)) BillyAir.DragDown(hurt.healthComponent, characterBody, row.Speed);
                else BillyAir.SlamDown(hurt.healthComponent, row.Speed);
            }
        }

        //Lightning to each of the caught foes, with chain damage on the server
        private void ChainUp(CharacterBody from, System.Collections.Generic.List<CharacterBody> bodies, float life) {
            // With no chain share or no caught foes nothing happens, and chains stays null for
            // OnExit.
            if (row.ChainPct <= 0 || bodies.Count == 0) return;
            // With from null no source transform is passed; this state always calls it that way.
            chains = Vfx.Chains(characterBody, bodies, 0.06f, life, from ? from.coreTransform : null);
            if (!Server) return;
            // Dead or hurtbox-less bodies are skipped. Each foe takes Coef times ChainPct/100, so
            // 30 gives 0.3 of Coef.
            foreach (CharacterBody b in bodies)
                if (b && b.mainHurtBox && b.healthComponent && b.healthComponent.alive)
                    Fx.Hit(characterBody, b.mainHurtBox, Coef * row.ChainPct / 100f, row.ProcCoefficient,
                        b.corePosition);
        }

        public override void OnExit() {
            // If the state leaves before its first FixedUpdate, for example when interrupted, the
            // server still runs the air smash.
            if (row != null && air && !smashed && Server) AirSmash();
            Vfx.Stop(chains, 0.1f);
            // Runs whether or not anything was caught, so whatever BillyAir holds for this hero is
            // released on every exit.
            if (Server && row != null) BillyAir.LetGo(characterBody, row.Speed);
            Vfx.Stop(trail, 0.3f);
            DeadlockAudio.Stop(loop);
            // Unfreezes before clearing the override in case the state ends during a hit-stop.
            if (anim) { if (frozen) anim.Freeze(false); anim.StopOverride(); }
            // Clears the fall-damage immunity set for the slam, unless this body keeps it anyway.
            if (!Survivors.NoFallDamage(characterBody))
                characterBody.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
            base.OnExit();
        }

        /// <summary>
        /// Blocks anything below skill priority from cutting the state short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
