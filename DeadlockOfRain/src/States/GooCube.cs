/*
 * Holds the caster in a frozen, invulnerable cube that drains nearby enemies, then ends in a
 * burst. On entry it freezes the animation, shows the cube and tether effects, and locks skills on
 * the authority. On the server it grants hidden invincibility and attaches a siphon object
 * configured from the skill row. Each tick the authority cancels move input and lets carried speed
 * fade. Every side redraws the tethers, and the server adds one debuff stack per second. Whichever
 * way the state ends, OnExit runs Burst once: it stops the effects, may plant a puddle and, on the
 * server, blasts, debuffs, knocks back and refreshes a buff on the caster.
 */
using RoR2;
using UnityEngine; using UnityEngine.Networking;
using EntityStates;
using DeadlockOfRain.Sheets;
using System.Collections.Generic;
using DeadlockOfRain;

namespace DeadlockOfRain.States {
    [Kind("goo_cube")]
    public sealed class GooCube : DlrState {
        Vector3 slide, lastPos;
        GameObject cube, tethers, urn;
        /// <summary>
        /// Next fixedAge, in seconds, at which the server applies a debuff stack. The first stack
        /// lands at one second.
        /// </summary>
        float nextGoo = 1;
        int loop;
        bool burst, locked;
        readonly List<Vector3> tetherTo = new List<Vector3>();

        public override void OnEnter() {
            base.OnEnter(); Sound("cast");
            loop = Fx.Loop(row.Id, transform.position);
            Freeze(true);

            // Cube scale comes from the capsule height times 1.25, never below 2.2.
            float size = CubeSize(characterBody);
            cube = Vfx.Play(row.Vfx, "loop", characterBody.footPosition, size, transform);
            // A line from the caster to each enemy held in the cube.
            tethers = Vfx.Play(row.Vfx, "tether", characterBody.corePosition);

            if (characterMotor) { var v = characterMotor.velocity; slide = new Vector3(v.x, 0, v.z); }
            lastPos = transform.position;

            // The flag records that this instance locked skills, so OnExit unlocks only in that
            // case.
            if (isAuthority) { LockSkills(true); locked = true; }
            if (!Server) return;

            // This outlasts Duration by 0.2 s; Burst clears it as soon as the state ends.
            characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, row.Duration + 0.2f);

            GameObject s = Fx.Prefab(row.Effect);
            if (!s) return;
            urn = Object.Instantiate(s, transform.position, Quaternion.identity);
            var n = urn.GetComponent<RoR2.SiphonNearbyController>();
            if (n) {
                n.Networkradius = row.Range;
                n.NetworkmaxTargets = (int)row.ChainCount;
                n.damagePerSecondCoefficient = Coef;
                // Ticks per second come from Interval, which is floored at 0.05 s so there are at
                // most 20 ticks. Example: Interval 0.5 gives 2 ticks per second.
                n.tickRate = 1f / Mathf.Max(0.05f, row.Interval);
                n.allowSiphonOutOfCombat = true;
                n.ignoreTeamMasks = false;
            }
            // The siphon rides on the caster. Destroy after Duration covers the case where Burst
            // has not already removed it.
            urn.GetComponent<NetworkedBodyAttachment>().AttachToGameObjectAndSpawn(gameObject);
            Object.Destroy(urn, row.Duration);
        }

        /// <summary>
        /// Example: height 2 gives 2.5. With no collider the height is taken as 2, giving 2.5.
        /// Height 1.5 gives 1.875, which is raised to 2.2.
        /// </summary>
        public static float CubeSize(CharacterBody b) {
            var col = b ? b.GetComponent<CapsuleCollider>() : null;
            return Mathf.Max(2.2f, (col ? col.height : 2f) * 1.25f);
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (isAuthority && characterMotor) {
                characterMotor.moveDirection = Vector3.zero;
                characterBody.isSprinting = false;

                // Whatever speed the caster carried into the cast dies away slowly rather than in one frame.
                var moved = transform.position - lastPos; moved.y = 0;
                // After 0.1 s, a slide above 1 m/s whose real horizontal movement this tick is
                // under 20% of what it should carry counts as blocked. Example: slide 10 m/s at a
                // 0.02 s step expects 0.2 m, so less than 0.04 m zeroes the slide.
                if (fixedAge > 0.1f && slide.sqrMagnitude > 1f && moved.magnitude < slide.magnitude * Time.fixedDeltaTime * 0.2f)
                    slide = Vector3.zero;   // met a wall
                // Exponential decay of about 22% per second, since e^-0.25 is about 0.78.
                slide *= Mathf.Exp(-0.25f * Time.fixedDeltaTime);
                var vel = characterMotor.velocity;
                // Only the horizontal part is replaced, so vertical speed and gravity still come
                // from the motor.
                characterMotor.velocity = new Vector3(slide.x, vel.y, slide.z);
            }
            lastPos = transform.position;
            // Each side rebuilds the tether points locally every tick from up to ChainCount
            // enemies in Range.
            tetherTo.Clear();
            foreach (var e in Fx.Enemies(characterBody, characterBody.corePosition, row.Range, (int)row.ChainCount))
                tetherTo.Add(e.healthComponent.body ? e.healthComponent.body.corePosition : e.transform.position);
            Vfx.SetTethers(tethers, characterBody.corePosition, tetherTo);
            if (Server && fixedAge >= nextGoo) {
                // Stepping by exactly 1, rather than fixedAge + 1, keeps the stacks on whole
                // seconds.
                nextGoo += 1;
                foreach (var e in Fx.Enemies(characterBody, characterBody.corePosition, row.Range, (int)row.ChainCount))
                    if (e.healthComponent.body && row.Debuff != "none")
                        Buffs.AddStacks(characterBody, e.healthComponent.body, row.Debuff, 1);
            }
            if (isAuthority && fixedAge >= row.Duration) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Runs at most once, guarded by burst in OnExit. Effects and sounds play on every side,
        /// while damage, buffs and cleanup are server-only.
        /// </summary>
        void Burst() {
            burst = true;
            Vector3 at = characterBody.corePosition;
            Vfx.Stop(cube, 0.1f); cube = null;
            Vfx.Stop(tethers, 0.1f); tethers = null;
            Vfx.Play(row.Vfx, "hit", characterBody.footPosition, row.Radius);
            Sound("hit"); Sound("end");
            SkillRow row_ = row.Extra != "none" ? Sheet.Skill(row.Extra) : null;
            // Extra names a second skill row used for the puddle. A puddle is planted only when
            // that row exists and Reach is positive.
            if (row_ != null && row.Reach > 0) DlrPuddle.Plant(characterBody, row_, characterBody.footPosition, row.Reach, Server);
            if (!Server) return;
            characterBody.ClearTimedBuffs(RoR2Content.Buffs.HiddenInvincibility);
            if (urn) Object.Destroy(urn);
            Fx.Blast(characterBody, at, row.Radius, row.SplashPct / 100f, row.ProcCoefficient);
            // Takes up to 64 enemies in Radius around the position captured before the effects
            // were stopped.
            foreach (var e in Fx.Enemies(characterBody, at, row.Radius, 64)) {
                var t = e.healthComponent.body; if (!t) continue;
                if (row.Debuff != "none") Buffs.AddStacks(characterBody, t, row.Debuff, Mathf.Max(1, (int)row.BuffStacks));
                // Champions get the debuff but no knockback.
                if (row.Knockback > 0 && !t.isChampion) Fx.KnockBack(characterBody, e.healthComponent, t.corePosition - at, row.Knockback);
            }
            var buf = Sheet.Buff(row.Buff);
            if (buf != null) {
                // Clearing before adding restarts the buff at its full sheet duration instead of
                // stacking a second copy.
                Buffs.Clear(characterBody, row.Buff);
                Buffs.AddTimed(characterBody, row.Buff, buf.Duration);
            }
        }

        /// <summary>
        /// Uses the animation wrapper when present, otherwise sets the model Animator speed to 0 or
        /// back to 1.
        /// </summary>
        void Freeze(bool on) {
            if (anim) { anim.Freeze(on); return; }
            var a = GetModelAnimator(); if (a) a.speed = on ? 0 : 1;
        }

        public override void OnExit() {
            // Reaching Duration, an interrupt and death all go through here, so the burst happens
            // in every case.
            if (row != null && !burst) Burst();
            Freeze(false);
            DeadlockAudio.Stop(loop);
            if (locked) LockSkills(false);
            base.OnExit();
        }
        /// <summary>
        /// Only a Death-priority state can interrupt the cube.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
