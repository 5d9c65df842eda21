/*
 * UltState reports each ultimate's cast to the test harness and lets only death interrupt it.
 * UltDance adds the buff on the server for the start delay plus Duration, slows the hero, and
 * after a 0.4 s start pose starts the loop sound, pose and effect once. On each beat it fires one
 * bullet at each enemy in range, from alternating muzzles, and it returns to the main state once
 * Duration has passed after the delay.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States {
    /// <summary>
    /// Base for the ultimates: reports the cast to the test harness and can
    /// only be interrupted by death.
    /// </summary>
    public abstract class UltState : DlrState {
        public override void OnEnter() {
            base.OnEnter();
            LorviroTest.Report("ult-fires", true, characterBody.baseNameToken);
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    /// <summary>
    /// Archmage's Dance: fires at every nearby enemy on a steady beat, with
    /// the row's buff for its length.
    /// </summary>
    [Kind("ult_dance")]
    public sealed class UltDance : UltState {
        float next;
        int loop;
        int loopShot;
        float startDelay;
        GameObject vfx;

        public override void OnEnter() {
            base.OnEnter();
            Sound("cast");
            // The 0.4 s wait plays the start pose before the loop begins.
            startDelay = 0.4f;
            if (anim) anim.Override("ult_start", startDelay);
            if (Server) {
                Buffs.AddTimed(characterBody, row.Buff, row.Duration + startDelay);
            }
            SlowWhileActive(row.MoveSpeedMult);
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (fixedAge < startDelay) return;
            // A loop id of zero marks that the loop hasn't started, so the loop setup runs once,
            // on the first tick after the delay.
            if (loop == 0) {
                loop = Fx.Loop(row.Id, transform.position);
                if (anim) anim.Override("ult_loop", row.Duration, true);
                vfx = Vfx.Play(row.Vfx, "loop", transform.position, row.Radius, transform);
            }
            if (fixedAge >= next) {
                // next starts at zero, so the first volley fires right after the delay. Interval
                // 0.3 at attack speed 1.5 gives a 0.2 s beat.
                next = fixedAge + row.Interval / attackSpeedStat;
                var near = Fx.Enemies(characterBody, transform.position, row.Radius);
                if (near.Count > 0) {
                    // One crit roll is shared by every bullet in the beat.
                    bool crit = RollCrit();
                    for (int i = 0; i < near.Count; i++) {
                        var hb = near[i];
                        // loopShot carries over between beats. For three enemies, one beat fires
                        // left, right, left and the next fires right, left, right.
                        bool left = (loopShot++ & 1) == 0;
                        var origin = MuzzlePos(left);
                        // Only the authority fires the bullet. It is aimed straight at the hurt
                        // box from the muzzle, reaches 1.5 × Range and has no falloff.
                        if (isAuthority) new BulletAttack {
                            owner = gameObject, weapon = gameObject,
                            origin = origin, aimVector = (hb.transform.position - origin).normalized,
                            damage = damageStat * Coef, procCoefficient = row.ProcCoefficient,
                            tracerEffectPrefab = i < 3 ? Fx.Prefab(row.Effect) : null,
                            muzzleName = left ? "MuzzleLeft" : "MuzzleRight",
                            isCrit = crit, radius = 0.4f, smartCollision = true,
                            maxDistance = row.Range * 1.5f, force = 50f,
                            bulletCount = 1, falloffModel = BulletAttack.FalloffModel.None
                        }.Fire();
                        // Tracers, flashes and hit effects are limited to the first three targets
                        // of a beat.
                        if (i < 3) {
                            Fx.MuzzleFlash(characterBody, left);
                            Vfx.Play(row.Vfx, "cast", origin, 1f, Fx.Muzzle(characterBody, left));
                            Vfx.Play(row.Vfx, "hit", hb.transform.position, 1f);
                        }
                    }
                    Fx.Sound(row.Id, "hit", transform.position);
                }
            }
            // The buff duration matches this end time, so the buff covers the whole state.
            if (fixedAge >= row.Duration + startDelay && isAuthority) outer.SetNextStateToMain();
        }

        public override void OnExit() {
            DeadlockAudio.Stop(loop);
            Sound("end");
            Vfx.Stop(vfx, 0.5f);
            Vfx.Play(row.Vfx, "end", transform.position, 1f);
            if (anim) anim.StopOverride();
            base.OnExit();
        }
    }
}
