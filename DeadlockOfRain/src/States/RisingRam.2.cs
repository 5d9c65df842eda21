/*
 * RisingRam is a grounded charge and run; on its first hit it hands off to RamRise. On entry the
 * authority refuses it in the air, refunds the stock and syncs refused. For row.Duration the hero
 * holds still and turns toward the aim ever more slowly. Then it runs along dir at row.Speed until
 * a foe is found ahead, it stalls against a wall, or the Range/Speed run time ends. RamRise takes
 * the row and struck hurtbox, hits the target and lifts nearby grounded foes. It raises the hero
 * without gravity for MinDuration, and on exit starts the secondary's hang.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using DeadlockOfRain.Sheets;

namespace DeadlockOfRain.States {
    //Rising Ram: a grounded charge-up, then a run that hits the first foe and
    //goes into RamRise. Refused in the air
    [Kind("rising_ram")]
    public sealed class RisingRam : DlrState {
        /// <summary>
        /// refused is decided by the authority and synced; charging flips once, on the first tick
        /// of the run.
        /// </summary>
        private bool refused, charging;
        private Vector3 dir;
        /// <summary>
        /// lastPos and stuck measure per-tick progress so a run blocked by a wall can end.
        /// </summary>
        private Vector3 lastPos;
        private float stuck;
        private GameObject fx;
        private int loop;

        public override void OnEnter() {
            base.OnEnter();
            if (row == null) return;
            // Only the authority checks grounding; other peers learn of the refusal through
            // OnDeserialize.
            if (isAuthority && characterMotor && !characterMotor.isGrounded) {
                refused = true;
                // The stock is given back, and FixedUpdate then ends the state.
                RefundStock();
                return;
            }
            dir = ThrowDir; dir.y = 0;
            // If the aim is nearly vertical, the current forward is used as the run direction.
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : transform.forward;
            if (characterDirection) characterDirection.forward = dir;

            Sound("cast");
            if (anim) anim.Override("special_start", row.Duration, false);
            fx = Vfx.Play(row.Vfx, "cast", characterBody.footPosition, 1, transform);

            lastPos = transform.position;
        }

        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(refused); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); refused = reader.ReadBoolean(); }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (row == null || refused) { if (isAuthority) outer.SetNextStateToMain(); return; }

            //Charge: hold still, turning toward the aim slower as it goes
            if (fixedAge < row.Duration) {
                if (isAuthority && characterMotor) {
                    characterMotor.moveDirection = Vector3.zero;
                    // Keeps vertical velocity, so gravity still acts during the charge while
                    // horizontal drift stops.
                    characterMotor.velocity = new Vector3(0, characterMotor.velocity.y, 0);
                    Vector3 look = GetAimRay().direction; look.y = 0;
                    if (look.sqrMagnitude > 0.01f)
                        dir = Vector3.RotateTowards(dir, look.normalized,
                            6f * (1 - fixedAge / row.Duration) * Time.fixedDeltaTime, 0);
                    if (characterDirection) characterDirection.forward = dir;
                }
                return;
            }
            //Charge just ended: flare out into the run
            if (!charging) {
                charging = true;
                Vfx.Stop(fx, 0.3f);
                // The run pose lasts Range/Speed, so Range 20 and Speed 25 give 0.8 s.
                if (anim) anim.Override("special_loop", row.Range / row.Speed, true);
                loop = Fx.Loop(row.Id, transform.position);
                fx = Vfx.Play(row.Vfx, "loop", characterBody.footPosition, 1, transform);
                // Reset so movement during the charge does not count as run progress.
                lastPos = transform.position;
            }

            //Run along dir
            if (isAuthority && characterMotor) {
                characterMotor.moveDirection = Vector3.zero;
                // Adds a displacement each tick through rootMotion rather than setting velocity.
                characterMotor.rootMotion += dir * row.Speed * Time.fixedDeltaTime;
                if (characterDirection) characterDirection.forward = dir;
            }
            dir = MotionDir(dir);
            if (fx && dir.sqrMagnitude > 0.01f) fx.transform.rotation = Quaternion.LookRotation(dir);

            // Only the authority looks for a hit and changes state.
            if (!isAuthority) return;
            // The probe sphere of radius 1.6 sits body radius + 0.8 m ahead along dir; the first
            // hurtbox with a body ends the run.
            foreach (HurtBox hurt in Fx.Enemies(characterBody, characterBody.corePosition + dir * (characterBody.radius + 0.8f), 1.6f)) {
                if (hurt.healthComponent.body) {
                    //On a hit: part of the cooldown back and dodges refreshed
                    if (activatorSkillSlot) activatorSkillSlot.RunRecharge(row.Cooldown * row.HitRefund);
                    if (rt != null) rt.RefreshDodges();
                    // The row is passed on, and the struck hurtbox becomes RamRise's lock target.
                    outer.SetNextState(new RamRise { RowOverride = row, Target = hurt });
                    return;
                }
            }

            //Stuck driving into a wall: bail out rather than hang
            float step = Vector3.Distance(transform.position, lastPos); lastPos = transform.position;
            // After a 0.1 s grace into the run, a tick that moves less than 15% of Speed times the
            // tick length adds to stuck; any normal tick resets it.
            if (fixedAge - row.Duration > 0.1f && step < row.Speed * Time.fixedDeltaTime * 0.15f) stuck += Time.fixedDeltaTime;
            else stuck = 0;
            // Ends after 0.08 s of stalling, or once the full run time Range/Speed has passed.
            if (stuck > 0.08f || fixedAge >= row.Duration + row.Range / row.Speed) outer.SetNextStateToMain();
        }

        public override void OnExit() {
            DeadlockAudio.Stop(loop);
            Vfx.Stop(fx, 0.4f);
            if (anim) anim.StopOverride();
            base.OnExit();
        }

        /// <summary>
        /// Only death can interrupt the ram.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    //The launch after a Ram hit: grounded foes around float up and the hero
    //rises with them
    public sealed class RamRise : DlrState {
        /// <summary>
        /// Set by RisingRam to the hurtbox the run struck.
        /// </summary>
        public HurtBox Target;
        private bool rising;

        public override void OnEnter() {
            // The struck hurtbox replaces the lock target before the base setup runs.
            if (Target) LockTarget = Target;
            base.OnEnter();
            if (row == null) return;

            CharacterBody target = LockTarget && LockTarget.healthComponent
                ? LockTarget.healthComponent.body : null;
            // Without a target the hit point is 2 m ahead of the hero's core.
            Vector3 at = target ? target.corePosition : characterBody.corePosition + transform.forward * 2f;
            Vector3 ground = at;
            // Looks for ground up to 8 m below, from 1 m above the hit point; on a miss the hit
            // point is used.
            if (Physics.Raycast(at + Vector3.up, Vector3.down, out RaycastHit hit, 8f, LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore))
                ground = hit.point;

            Fx.Sound(row.Id, "hit", at);
            Vfx.Play(row.Vfx, "hit", ground, row.Radius);

            if (anim) anim.Override("special", 0.6f, false);
            LorviroTest.Report("ram-hit", true, characterBody.baseNameToken);

            //Grounded foes in the radius get lifted (bosses only if BossMult > 0)
            var caught = new System.Collections.Generic.List<CharacterBody>();
            foreach (HurtBox hurt in Fx.Enemies(characterBody, at, row.Radius)) {
                CharacterBody body = hurt.healthComponent.body;
                // Bosses are skipped unless BossMult is above zero.
                if (!body || (body.isChampion && row.BossMult <= 0)) continue;
                // Only grounded foes are lifted; the Contains check stops a body with several
                // hurtboxes from being added twice.
                if (body.characterMotor && body.characterMotor.isGrounded && !caught.Contains(body)) caught.Add(body);
            }
            //Lightning from the hero to each lifted foe
            if (row.ChainPct > 0 && caught.Count > 0)
                Vfx.Chains(characterBody, caught, 0.06f, row.MinDuration + 0.05f, null);
            if (Server) {
                if (target) Fx.Hit(characterBody, LockTarget, Coef, row.ProcCoefficient, at);
                foreach (CharacterBody body in caught) {
                    // Each caught foe is passed LaunchHeight, MinDuration and FloatTime; this runs
                    // on the server only.
                    DlrLift.Float(body, row.LaunchHeight, row.MinDuration, row.FloatTime);
                    //Chain damage on each lifted foe
                    if (row.ChainPct > 0 && body.mainHurtBox)
                        Fx.Hit(characterBody, body.mainHurtBox, Coef * row.ChainPct / 100f, row.ProcCoefficient,
                            body.corePosition);
                }
            }

            //The hero rises without gravity; dodges are refreshed for the combo
            if (isAuthority && characterMotor) {
                // Unground first so the upward velocity set in FixedUpdate is not held to the
                // floor.
                characterMotor.Motor.ForceUnground(0.1f);
                var g = characterMotor.gravityParameters;
                g.channeledAntiGravityGranterCount += 1;
                characterMotor.gravityParameters = g;
                rising = true;
                if (rt != null) {
                    // The combo window runs FloatTime + 0.5 s from now.
                    rt.ComboUntil = Time.time + row.FloatTime + 0.5f;
                    rt.RefreshDodges();
                }
            }
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (row == null) { if (isAuthority) outer.SetNextStateToMain(); return; }
            if (isAuthority && characterMotor) {
                characterMotor.moveDirection = Vector3.zero;
                // LaunchHeight 6 and MinDuration 0.4 give 15 m/s, which covers 6 m in 0.4 s; the
                // 0.05 floor prevents division by zero.
                characterMotor.velocity = Vector3.up * row.LaunchHeight
                    / Mathf.Max(0.05f, row.MinDuration);      //up in exactly MinDuration
            }
            if (fixedAge >= row.MinDuration && isAuthority) outer.SetNextStateToMain();
        }

        public override void OnExit() {
            // rising is only set on the authority, so only there is the granter removed and the
            // hang started.
            if (rising && characterMotor) {
                var g = characterMotor.gravityParameters;
                g.channeledAntiGravityGranterCount -= 1;
                characterMotor.gravityParameters = g;
                characterMotor.velocity = Vector3.zero;   //no deceleration
                //Hang for the secondary's hang and float times
                var secondary = Sheet.SkillOf(Survivors.HeroOf(characterBody), "secondary");
                if (rt != null && secondary != null) rt.HangFor(secondary.HangTime, secondary.FloatTime);
            }
            if (anim) anim.StopOverride();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
