/*
 * Implements a survivor's channelled and ultimate skill states, plus the helper components that
 * some of them leave on the body or in the scene. Each state reads its numbers from its sheet row
 * `row`. OnEnter starts sounds, effects and motor changes, FixedUpdate drives movement and damage
 * ticks, and OnExit undoes what OnEnter set. Damage and buffs are applied where `Server` or
 * NetworkServer.active holds, while effects play on every copy. AuraPulse hands its lasting work
 * to PulseAura and TimedLoop, which keep running after the state ends. StormFlight and UltLeap
 * turn on IgnoreFallDamage, and StormFlight leaves SoftLanding to turn it back off once he lands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeadlockOfRain.Sheets;
using EntityStates;
using Rewired;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    /// <summary>He rises and hovers while an aura around him ticks damage on nearby enemies.</summary>
    [Kind("storm_flight")]
    public sealed class StormFlight : DlrState
    {
        /// <summary>
        /// Looping effect that follows his core; End stops it.
        /// </summary>
        private GameObject sphere;
        /// <summary>
        /// On-screen FlightHint object; stays null unless this is the authority and a local user
        /// owns the body.
        /// </summary>
        private GameObject hint;
        /// <summary>
        /// Sound handle from Fx.Loop, stopped in End.
        /// </summary>
        private int loop;
        /// <summary>
        /// fixedAge at which the next damage tick runs; starting at RiseTime means nothing is hit
        /// during the rise.
        /// </summary>
        private float nextTick;
        private const float RiseTime = 0.6f;
        private const float IntroTime = 1.1f;
        /// <summary>
        /// Ascent stops once the height above this start value reaches row.Reach.
        /// </summary>
        private float startY;      // ceiling for the firm phase
        /// <summary>
        /// Test-run height at the start of the forced descent; 0 means not recorded yet.
        /// </summary>
        private float sinkFrom;
        /// <summary>
        /// Set only when the gravity counter was raised, so End lowers it exactly once.
        /// </summary>
        private bool floating;
        /// <summary>
        /// Set only when the authority locked skills, so End unlocks only what it locked.
        /// </summary>
        private bool locked;

        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            loop = Fx.Loop(row.Id, transform.position);
            if (anim) anim.Override("special_start", IntroTime, false);
            // OnExit does not clear this flag directly; SoftLanding clears it once he is grounded.
            characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            startY = transform.position.y;
            Vfx.Play(row.Vfx, "cast", characterBody.footPosition, row.Radius, null, null);
            // Parented to the core transform when there is one, otherwise to the root, so the
            // sphere moves with him.
            sphere = Vfx.Play(row.Vfx, "loop", characterBody.corePosition, row.Radius, characterBody.coreTransform ? characterBody.coreTransform : transform);
            if (characterMotor)
            {
                // Briefly forces the motor off the ground so the upward velocity set in
                // FixedUpdate can lift him.
                characterMotor.Motor.ForceUnground(0.1f);
                // Keeps gravity from pulling the motor down.
                CharacterGravityParameters gravity = characterMotor.gravityParameters;
                // The parameters are read, changed and assigned back on the next line; the change
                // only takes effect through that assignment.
                gravity.channeledAntiGravityGranterCount++;
                characterMotor.gravityParameters = gravity;
                floating = true;
            }
            // Only the controlling copy locks skills and shows the hint, because input is read
            // only there.
            if (isAuthority)
            {
                LockSkills(true);
                locked = true;
                hint = FlightHint.Show(characterBody, row.Duration, false);
            }
            // The first damage tick waits for the rise to finish.
            nextTick = RiseTime;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Movement is written only on the authority, which owns the motor's velocity.
            if (isAuthority && characterMotor)
            {
                // Sprint and moveDirection are cleared so the motor's own input handling does not
                // fight the velocity set below.
                characterBody.isSprinting = false;
                characterMotor.moveDirection = Vector3.zero;
                float vertical;
                // Rise phase at a constant speed: LaunchHeight 6 gives 6 / 0.6 = 10 m/s, which
                // covers 6 m in 0.6 s.
                if (fixedAge < RiseTime)
                {
                    vertical = row.LaunchHeight / RiseTime;
                }
                else
                {
                    // Jump raises him, Sprint or the utility key lowers him.
                    bool wantDown = inputBank && (inputBank.rawSprintInput.down || inputBank.skill3.down);
                    // Test runs force the descent for the last 3 s.
                    if (LorviroTest.Active && fixedAge > row.Duration - 3f)
                    {
                        wantDown = true;
                    }
                    // Up minus down times Speed: with Speed 8, jump alone gives 8, down alone
                    // gives -8, and both together give 0.
                    vertical = ((inputBank && inputBank.jump.down ? 1 : 0) - (wantDown ? 1 : 0)) * row.Speed;
                    // Ceiling check: only upward motion is cancelled, so he can still descend
                    // while at Reach.
                    if (vertical > 0f && transform.position.y - startY >= row.Reach) vertical = 0f;
                }
                Vector3 move = (inputBank ? inputBank.moveVector : Vector3.zero) * moveSpeedStat * row.MoveSpeedMult;
                // Velocity is set outright every tick, so gravity and momentum from earlier ticks
                // are replaced.
                characterMotor.velocity = new Vector3(move.x, vertical, move.z);
                Vector3 aim = GetAimRay().direction;
                aim.y = 0f;
                // Faces the flattened aim; when the flattened vector is 0.3 long or less (looking
                // nearly straight up or down), the current facing is kept.
                if (characterDirection) characterDirection.moveVector = aim.sqrMagnitude > 0.09f ? aim.normalized : characterDirection.forward;
            }

            // True only on the first tick where fixedAge crosses IntroTime, so the loop animation
            // is set once.
            if (fixedAge >= IntroTime && anim && fixedAge - Time.fixedDeltaTime < IntroTime) anim.Override("special_loop", row.Duration, true);

            // Ticks run on every copy so each plays the hit effects; only the server deals damage.
            if (fixedAge >= nextTick && fixedAge < row.Duration)
            {
                // Adding the interval to the scheduled time keeps a steady rhythm: RiseTime 0.6
                // and Interval 0.5 give ticks at 0.6, 1.1 and 1.6. At most one tick runs per
                // FixedUpdate.
                nextTick += row.Interval;
                inside.Clear();
                // ChainCount caps the number of targets; 0 or less falls back to a cap of 64.
                inside.AddRange(Fx.Enemies(characterBody, characterBody.corePosition, row.Radius, row.ChainCount > 0 ? (int)row.ChainCount : 64));
                foreach (HurtBox box in inside)
                {
                    CharacterBody target = box.healthComponent.body;
                    // Effects aim at the body's core when there is one, otherwise at the hurtbox.
                    Vector3 vfxPoint = target
                        ? target.corePosition
                        : box.transform.position;
                    if (Server)
                    {
                        Fx.Hit(characterBody, box, Coef, row.ProcCoefficient, box.transform.position);
                        // A Buff of "none" skips stacking.
                        if (row.Buff != "none" && target) Buffs.Stack(characterBody, target, row.Buff);
                    }
                    Vfx.Play(row.Vfx, "hit", characterBody.corePosition, row.Radius, null, vfxPoint);
                }
                // One hit sound per tick, and only if something was in range.
                if (inside.Count > 0) Sound("hit");
            }

            if (LorviroTest.Active && isAuthority)
            {
                // Test runs log how far the forced descent carried him in its last 3 s.
                if (fixedAge > row.Duration - 3f && sinkFrom == 0f) sinkFrom = transform.position.y;
                if (fixedAge >= row.Duration && sinkFrom != 0f)
                {
                    // Expected drop is Speed × 3: Speed 5 wants about 15 m, unless the ground
                    // stops him first.
                    Log.Info(string.Format("storm flight: sank {0:F1} m in 3 s (want about {1:F0}, or to the ground)", sinkFrom - transform.position.y, row.Speed * 3f));
                    sinkFrom = 0f;
                }
            }

            // Only the authority ends the state; OnExit then runs the shared cleanup.
            if (fixedAge >= row.Duration && isAuthority) outer.SetNextStateToMain();
        }

        // Every ending goes through here. Idempotent.
        private bool ended;

        /// <summary>
        /// Stops the sound, the sphere and the hint, plays the end effects, then undoes gravity and
        /// the skill lock only if this state set them.
        /// </summary>
        private void End()
        {
            if (ended) return;
            ended = true;
            DeadlockAudio.Stop(loop);
            Vfx.Stop(sphere, 0.4f);
            sphere = null;
            // hint is null on copies that never showed one, and this check skips those.
            if (hint) Destroy(hint);
            Sound("end");
            Vfx.Play(row.Vfx, "end", characterBody.corePosition, row.Radius, null, null);

            if (floating && characterMotor)
            {
                floating = false;
                CharacterGravityParameters gravity = characterMotor.gravityParameters;
                gravity.channeledAntiGravityGranterCount--;
                characterMotor.gravityParameters = gravity;
            }
            if (locked)
            {
                LockSkills(false);
                locked = false;
            }
        }

        public override void OnExit()
        {
            // Cleanup comes first. SoftLanding is added only when the survivor does not always
            // ignore fall damage and none is present already.
            End();
            // Fall damage stays off until he lands.
            if (!Survivors.NoFallDamage(characterBody) && GetComponent<SoftLanding>() == null) gameObject.AddComponent<SoftLanding>();
            if (anim) anim.StopOverride();
            base.OnExit();
        }

        /// <summary>
        /// Only death can interrupt the flight.
        /// </summary>
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.Death;

        /// <summary>
        /// Reused every tick, cleared before each fill, so no new list is made per tick.
        /// </summary>
        private readonly List<HurtBox> inside = new List<HurtBox>();
    }

    /// <summary>
    /// Keeps fall damage off until the body is grounded (or 30 s have
    /// passed), then turns it back on and removes itself.
    /// </summary>
    public sealed class SoftLanding : MonoBehaviour
    {
        private CharacterBody body;
        private float age;

        /// <summary>
        /// Caches the body on the object it was added to.
        /// </summary>
        private void Awake() => body = GetComponent<CharacterBody>();

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            // Contact during the first 0.2 s does not count as a landing.
            bool grounded = body && body.characterMotor && body.characterMotor.isGrounded && age > 0.2f;
            // On losing the body, landing, or after 30 s, the flag is cleared and the component
            // removes itself.
            if (!body || grounded || age > 30f)
            {
                if (body) body.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
                Destroy(this);
            }
        }
    }

    /// <summary>
    /// The flight hint: one bar on screen with the keys that raise and lower
    /// him (rebinds follow, gamepad gets action names), and a bar for the
    /// time left.
    /// </summary>
    public sealed class FlightHint : MonoBehaviour
    {
        /// <summary>
        /// Default labels, kept whenever a key lookup fails.
        /// </summary>
        private string up = "Space", down = "Shift", special = "R";
        /// <summary>
        /// until is an absolute Time.time; total is the full length used for the bar fraction.
        /// </summary>
        private float until, total;
        private bool cancel;
        private GUIStyle box, keys;
        private Texture2D bg;

        /// <summary>Shows only for a local user whose body this is.</summary>
        public static GameObject Show(CharacterBody body, float duration, bool cancel = false)
        {
            // Looks for a local user whose cached body is this one; any other body gets no hint
            // and null is returned.
            LocalUser user = LocalUserManager.readOnlyLocalUsersList
                .FirstOrDefault(u => u != null && u.cachedBody == body);
            if (user == null) return null;
            GameObject go = new GameObject("DlrFlightHint");
            FlightHint hint = go.AddComponent<FlightHint>();
            // Clamped to at least 0.1 so the fraction in OnGUI never divides by zero.
            hint.total = Mathf.Max(0.1f, duration);
            hint.until = Time.time + duration;
            hint.cancel = cancel;
            try
            {
                // On gamepad the labels are action names; on keyboard they come from the player's
                // current bindings, each falling back to its default string.
                bool pad = user.eventSystem && user.eventSystem.currentInputSource == RoR2.UI.MPEventSystem.InputSource.Gamepad;
                hint.up = pad ? "Jump" : (Key(user, 4) ?? "Space");
                // Lowering tries one action's binding, then a second, before the default.
                hint.down = pad ? "Sprint" : (Key(user, 9) ?? Key(user, 18) ?? "Shift");
                hint.special = pad ? "Special" : (Key(user, 10) ?? "R");
            }
            catch (Exception e) { Log.Warn("flight hint keys: " + e.Message); }
            return go;
        }

        private static string Key(LocalUser user, int action)
        {
            // The null-conditional ends the whole chain at null when the user has no input player.
            ActionElementMap map = user.inputPlayer?.controllers.maps
                .GetFirstElementMapWithAction(ControllerType.Keyboard, action, true);
            if (map == null || string.IsNullOrEmpty(map.elementIdentifierName)) return null;
            return map.elementIdentifierName;
        }

        private void Update()
        {
            // Kept 0.2 s past the end so the bar can reach empty before the object goes.
            if (Time.time >= until + 0.2f) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // The background texture made in OnGUI is freed with the component, since Unity
            // textures are not collected on their own.
            if (bg) Destroy(bg);
        }

        private void OnGUI()
        {
            // Styles are built lazily on the first OnGUI call, because GUI.skin can only be read
            // inside OnGUI.
            if (box == null)
            {
                bg = new Texture2D(1, 1);
                bg.SetPixel(0, 0, new Color(0.05f, 0.05f, 0.03f, 0.75f));
                bg.Apply();
                box = new GUIStyle(GUI.skin.box) { normal = { background = bg } };
                keys = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 22,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    richText = true,
                    normal = { textColor = new Color(1f, 0.95f, 0.8f) },
                };
            }

            float width = 460f, height = 64f;
            // Centred horizontally, with its top at 72% of the screen height.
            Rect r = new Rect((Screen.width - width) / 2f, Screen.height * 0.72f, width, height);
            GUI.Box(r, GUIContent.none, box);
            GUI.Label(new Rect(r.x, r.y + 4f, width, 40f), cancel
                ? "<color=#FFD633>[" + special + "]</color> Cancel"
                : "<color=#FFD633>[" + up + "]</color> Higher      <color=#FFD633>[" + down + "]</color> Lower", keys);

            // Remaining fraction: with total 10 and 4 s left, 0.4 gives a bar (460 - 32) × 0.4 =
            // 171.2 px wide.
            float left = Mathf.Clamp01((until - Time.time) / total);
            Rect bar = new Rect(r.x + 16f, r.y + height - 14f, (width - 32f) * left, 6f);
            // GUI.color is saved and restored so the tint does not affect other GUI drawing.
            Color color = GUI.color;
            GUI.color = new Color(1f, 0.85f, 0.2f, 0.9f);
            GUI.DrawTexture(bar, Texture2D.whiteTexture);
            GUI.color = color;
        }
    }

    /// <summary>A burst around him that ticks on its own clock and outlives the cast.</summary>
    [Kind("aura_pulse")]
    public sealed class AuraPulse : DlrState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            if (anim) anim.Gesture("special", 1f);
            (gameObject.GetComponent<PulseAura>() ?? gameObject.AddComponent<PulseAura>()).Begin(characterBody, row);
            GameObject vfx = Vfx.Play(row.Vfx, "loop", characterBody.footPosition, row.Radius, transform);
            // TimedLoop holds the effect and sound for the full Duration, independent of this
            // short state.
            TimedLoop.Run(gameObject, row, row.Duration, vfx);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The state ends after 0.2 s; the aura keeps ticking in its component.
            if (fixedAge >= 0.2f && isAuthority) outer.SetNextStateToMain();
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.Any;
    }

    /// <summary>The live aura, applying the stacks the primary applies.</summary>
    public sealed class PulseAura : MonoBehaviour
    {
        private CharacterBody owner;
        private SkillRow row;
        private float until;
        private float next;
        private string hitVfx;  // the primary's VFX row when it applies the same buff

        public void Begin(CharacterBody body, SkillRow r)
        {
            owner = body;
            row = r;
            // Ticking starts on the next FixedUpdate because next is set to now.
            until = Time.fixedTime + r.Duration;
            next = Time.fixedTime;
            string self = Survivors.HeroOf(body);
            // The hit effect row is borrowed only when the hero's primary applies the same buff as
            // this aura.
            SkillRow primary = self != null ? Sheet.SkillOf(self, "primary") : null;
            hitVfx = primary != null && primary.Buff == r.Buff ? primary.Vfx : "none";
            // Re-enables the component, because FixedUpdate disables it when it runs out.
            enabled = true;
        }

        private void FixedUpdate()
        {
            // Disables instead of destroying, so a later Begin on the same object can reuse it.
            if (!owner || row == null || Time.fixedTime >= until || !owner.healthComponent || !owner.healthComponent.alive)
            {
                enabled = false;
                return;
            }
            if (Time.fixedTime < next) return;
            // The next tick is timed from now, not added to the previous schedule.
            next = Time.fixedTime + row.Interval;
            Vector3 at = owner.footPosition;
            Vfx.Play(row.Vfx, "hit", at, row.Radius);
            Fx.Sound(row.Id, "hit", at);
            // Effects and sound play on every copy; damage and stacks only on the server.
            if (!NetworkServer.active) return;
            foreach (HurtBox box in Fx.Enemies(owner, owner.corePosition, row.Radius))
            {
                CharacterBody target = box.healthComponent.body;
                if (!target) continue;
                // DamagePct is a percent: 40 becomes a coefficient of 0.4.
                Fx.Hit(owner, box, row.DamagePct / 100f, row.ProcCoefficient, target.corePosition);
                // BuffStacks is how many stacks one tick applies.
                bool procced = false;
                // At least one stack: BuffStacks 0 or 1 makes one call, and 3 makes three; procced
                // is true if any call returned true.
                for (int stack = 0; stack < Mathf.Max(1, (int)row.BuffStacks); stack++) procced |= Buffs.Stack(owner, target, row.Buff);
                // A proc plays the trigger variant, otherwise the plain hit.
                Relay.Vfx(hitVfx, procced ? "trigger" : "hit", target.corePosition, 1f, target.gameObject);
            }
        }
    }

    /// <summary>Holds the aura VFX and the loop sheet's tracked sound.</summary>
    public sealed class TimedLoop : MonoBehaviour
    {
        private GameObject vfx;
        private int sound;
        private string skill;
        private float until;

        /// <summary>
        /// Any running loop for the same skill id on this object is finished first, then a new one
        /// starts.
        /// </summary>
        public static void Run(GameObject on, SkillRow row, float duration, GameObject vfx)
        {
            // Re-casting must not stack a second sound on the same object.
            foreach (TimedLoop old in on.GetComponents<TimedLoop>()) if (old.skill == row.Id) old.Finish();
            TimedLoop loop = on.AddComponent<TimedLoop>();
            loop.vfx = vfx;
            loop.skill = row.Id;
            loop.until = Time.time + duration;
            loop.sound = Fx.Loop(row.Id, on.transform.position);
        }

        private void Update()
        {
            if (Time.time >= until) Finish();
        }

        private void Finish()
        {
            // Returns if this component has already been destroyed.
            if (!this) return;
            DeadlockAudio.Stop(sound);
            // Fields are cleared because OnDestroy also runs after the Destroy below and stops
            // whatever they still hold.
            sound = 0;
            Vfx.Stop(vfx, 1f);
            vfx = null;
            Fx.Sound(skill, "end", transform.position);
            Destroy(this);
        }

        // Stops the sound and VFX if the object goes before the timer does.
        private void OnDestroy()
        {
            DeadlockAudio.Stop(sound);
            Vfx.Stop(vfx, 1f);
        }
    }

    /// <summary>
    /// Base for the ultimates: reports the cast to the test run and can only
    /// be interrupted by death.
    /// </summary>
    public abstract class UltState : DlrState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            // Reports each ultimate cast to the test run, tagged with the body's name token.
            LorviroTest.Report("ult-fires", true, characterBody.baseNameToken);
        }
        /// <summary>
        /// Applies to every ultimate: only death interrupts.
        /// </summary>
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.Death;
    }

    /// <summary>
    /// Stands slowed and buffed, firing one bullet per enemy in range each salvo, from alternating
    /// muzzles.
    /// </summary>
    [Kind("ult_dance")]
    public sealed class UltDance : UltState
    {
        private float next;
        private int loop;
        private float startDelay;
        private GameObject vfx;
        /// <summary>
        /// Counts shots across salvos; its low bit picks the muzzle.
        /// </summary>
        private int loopShot;

        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            startDelay = 0.4f; // the loop waits for the cast
            if (anim) anim.Override("ult_start", startDelay, false);
            // The buff covers the whole state, the startup delay included.
            if (Server) Buffs.AddTimed(characterBody, row.Buff, row.Duration + startDelay);
            // The whole point of this ult is standing still while it works.
            SlowWhileActive(row.MoveSpeedMult);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge < startDelay) return;
            // loop == 0 marks the looping part as not started yet, so the sound, animation and
            // effect begin once, after the delay.
            if (loop == 0)
            {
                loop = Fx.Loop(row.Id, transform.position);
                if (anim) anim.Override("ult_loop", row.Duration, true);
                vfx = Vfx.Play(row.Vfx, "loop", transform.position, row.Radius, transform);
            }
            if (fixedAge >= next)
            {
                // Faster attack speed shortens the gap: Interval 0.5 at attack speed 2 gives 0.25
                // s. next starts at 0, so the first salvo fires right after the delay.
                next = fixedAge + row.Interval / attackSpeedStat;
                List<HurtBox> enemies = Fx.Enemies(characterBody, transform.position, row.Radius);
                if (enemies.Count > 0)
                {
                    // Crit is one roll for the salvo.
                    bool crit = RollCrit();
                    for (int i = 0; i < enemies.Count; i++)
                    {
                        HurtBox box = enemies[i];
                        // Even counts fire from the left: three enemies from count 0 go L, R, L,
                        // and the next salvo starts on the right.
                        bool left = (loopShot++ & 1) == 0;
                        Vector3 from = MuzzlePos(left);
                        // Authority only.
                        if (isAuthority)
                        {
                            // Damage is damageStat × Coef. The range is 1.5 × Range so edge
                            // targets are reachable, and only the first three shots get tracers.
                            new BulletAttack
                            {
                                owner = gameObject,
                                weapon = gameObject,
                                origin = from,
                                aimVector = (box.transform.position - from).normalized,
                                damage = damageStat * Coef,
                                procCoefficient = row.ProcCoefficient,
                                tracerEffectPrefab = i < 3 ? Fx.Prefab(row.Effect) : null,
                                muzzleName = left ? "MuzzleLeft" : "MuzzleRight",
                                isCrit = crit,
                                radius = 0.4f,
                                smartCollision = true,
                                maxDistance = row.Range * 1.5f,
                                force = 50f,
                                bulletCount = 1u,
                                falloffModel = BulletAttack.FalloffModel.None,
                            }.Fire();
                        }
                        // Flashes and effects are capped at three targets per salvo.
                        if (i < 3)
                        {
                            Fx.MuzzleFlash(characterBody, left);
                            Vfx.Play(row.Vfx, "cast", from, 1f, Fx.Muzzle(characterBody, left));
                            Vfx.Play(row.Vfx, "hit", box.transform.position, 1f);
                        }
                    }
                    Fx.Sound(row.Id, "hit", transform.position);
                }
            }
            // Ends after the delay plus Duration, matching the buff length.
            if (fixedAge >= row.Duration + startDelay && isAuthority) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            DeadlockAudio.Stop(loop);
            Sound("end");
            Vfx.Stop(vfx, 0.5f);
            Vfx.Play(row.Vfx, "end", transform.position, 1f);
            if (anim) anim.StopOverride();
            base.OnExit();
        }
    }

    /// <summary>Rise, hover and watch the ground marked for where he'll land, then dive and slam.</summary>
    [Kind("ult_leap")]
    public sealed class UltLeap : UltState
    {
        /// <summary>
        /// Advances Rise → Hover → Dive; Done is set only by Slam.
        /// </summary>
        private enum Phase { Rise, Hover, Dive, Done }

        private Phase phase;
        private float phaseStart;
        private int loop;
        private Vector3 target;
        private GameObject reticle;
        private GameObject trail;
        /// <summary>
        /// Previous position used by Falling on non-authority copies; zero means none yet.
        /// </summary>
        private Vector3 lastPos;

        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            Vfx.Play(row.Vfx, "cast", characterBody.footPosition, row.Radius);
            // The start animation spans Interval, which is also the rise length.
            if (anim) anim.Override("ult_start", row.Interval, false);
            if (characterMotor)
            {
                characterMotor.Motor.ForceUnground(0.1f);
                characterMotor.velocity = Vector3.up * row.Speed * 0.6f;
            }
            loop = Fx.Loop(row.Id, transform.position);
            // The default target is his feet, until the hover aims.
            target = characterBody.footPosition;
        }

        private Vector3 AimPoint()
        {
            Ray ray = GetAimRay();
            // If nothing is hit, the point Range along the aim is used.
            Vector3 fallback = ray.origin + ray.direction * row.Range;

            // Point the ground reticle at what he is looking at, not at wherever his
            // body floats — the shot decides where he goes, so the marker has to show it.
            // Allies are looked through; the nearest world hit or enemy wins.
            RaycastHit[] hits = Physics.SphereCastAll(ray, 0.5f, row.Range * 2f, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
            foreach (RaycastHit hit in hits)
            {
                HurtBox victim = hit.collider.GetComponent<HurtBox>();
                // The first hit wins if it is world geometry (no HurtBox) or an enemy hurtbox;
                // allied hurtboxes are passed over.
                if (!victim || (victim.healthComponent && victim.healthComponent.body && victim.healthComponent.body.teamComponent.teamIndex != teamComponent.teamIndex))
                {
                    fallback = victim ? victim.healthComponent.body.footPosition : hit.point;
                    break;
                }
            }
            Vector3 flat = fallback - transform.position;
            flat.y = 0f;
            // Clamps horizontal distance only: with Range 30, a point 40 m away flat is pulled to
            // 30 m along the same direction.
            if (flat.magnitude > row.Range) fallback = transform.position + flat.normalized * row.Range;
            // A point in the air is not a landing spot — drop it to its floor.
            if (Physics.Raycast(fallback + Vector3.up * 3f, Vector3.down, out RaycastHit floor, 300f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) fallback = floor.point;
            return fallback;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Without a motor the leap cannot move him, so the state just ends.
            if (!characterMotor)
            {
                if (isAuthority) outer.SetNextStateToMain();
                return;
            }
            if (isAuthority) characterMotor.moveDirection = Vector3.zero;
            // Time since the current phase began.
            float age = fixedAge - phaseStart;
            switch (phase)
            {
                case Phase.Rise:
                    // Upward speed fades linearly to 2 m/s: Speed 20 and Interval 1 give 14 at 0,
                    // 8 at 0.5 and 2 at 1 s.
                    if (isAuthority) characterMotor.velocity = Vector3.up * (row.Speed * 0.6f * Mathf.Clamp01(1f - age / row.Interval) + 2f);
                    if (age >= row.Interval)
                    {
                        phase = Phase.Hover;
                        phaseStart = fixedAge;
                        if (anim) anim.Override("ult_loop", row.Duration, true);
                        target = AimPoint();
                        // The reticle appears at the first aim point as the hover starts.
                        reticle = Vfx.Play(row.Vfx, "aim", target, row.Radius);
                    }
                    break;

                case Phase.Hover:
                    // A small sine bob keeps him near hover height.
                    if (isAuthority) characterMotor.velocity = Vector3.up * Mathf.Sin(age * 3f) * 0.6f;
                    target = AimPoint();
                    if (reticle) reticle.transform.position = target;
                    // The authority dives on the primary button; other copies
                    // follow once the body is seen falling.
                    bool want = isAuthority ? inputBank && inputBank.skill1.justPressed : Falling();
                    // Diving is forced at Duration and allowed after MinDuration. With MinDuration
                    // 1, a press at 0.5 s is lost, because justPressed holds only on that tick.
                    if (age >= row.Duration || (age >= row.MinDuration && (want || (LorviroTest.Active && age >= row.MinDuration + 0.5f))))
                    {
                        phase = Phase.Dive;
                        phaseStart = fixedAge;
                        Fx.Sound(row.Id, "hit", transform.position);
                        if (anim) anim.Override("ult_end", 0.6f, false);
                        trail = Vfx.Play(row.Vfx, "loop", transform.position, row.Radius, transform);
                    }
                    break;

                case Phase.Dive:
                    // Heads straight at the fixed mark at Speed, re-aimed each tick from his
                    // current position.
                    if (isAuthority) characterMotor.velocity = (target - transform.position).normalized * row.Speed;
                    if (reticle) reticle.transform.position = target;
                    // Lands on touching ground, reaching the mark, or after 3 s.
                    if ((characterMotor.isGrounded && age > 0.1f)
                        || Vector3.Distance(transform.position, target) < 1.5f || age > 3f)
                    {
                        // Runs on every copy for the effects; Slam sets Done, so OnExit will not
                        // slam again.
                        Slam();
                        if (isAuthority) outer.SetNextStateToMain();
                    }
                    break;
            }

        }

        private bool Falling()
        {
            Vector3 now = transform.position;
            // Counts as falling when the downward speed exceeds 0.4 × Speed (8 m/s for Speed 20);
            // the first call only records a position.
            bool falling = lastPos != Vector3.zero && (lastPos.y - now.y) / Time.fixedDeltaTime > row.Speed * 0.4f;
            lastPos = now;
            return falling;
        }

        private void Slam()
        {
            phase = Phase.Done;
            // The slam lands at his feet, wherever the dive ended, not at the mark.
            Vector3 at = characterBody.footPosition;
            Fx.Impact(row.Effect, at, row.Radius);
            Vfx.Play(row.Vfx, "hit", at, row.Radius);
            Fx.Sound(row.Id, "end", at);
            // Damage and stun on the server only.
            if (Server)
            {
                Fx.Blast(characterBody, at, row.Radius, Coef, row.ProcCoefficient);
                // Each enemy still inside the radius after the blast is stunned.
                foreach (HurtBox box in Fx.Enemies(characterBody, at, row.Radius)) Fx.Stun(box.healthComponent, row.StunDuration);
            }
            if (characterMotor) characterMotor.velocity = Vector3.zero;
        }

        public override void OnExit()
        {
            DeadlockAudio.Stop(loop);
            Vfx.Stop(reticle, 0.1f);
            Vfx.Stop(trail, 0.4f);
            // The flag is cleared right away unless the survivor always ignores fall damage; there
            // is no SoftLanding here.
            if (!Survivors.NoFallDamage(characterBody)) characterBody.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
            // If the state ends before slamming, such as when there is no motor, the server slams
            // where he is.
            if (phase != Phase.Done && Server) Slam();
            if (anim) anim.StopOverride();
            base.OnExit();
        }
    }

    /// <summary>Plants a timed zone at his feet and buffs him for as long as it lasts.</summary>
    [Kind("ult_zone")]
    public sealed class UltZone : UltState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            if (anim) anim.Override("ult_start", 0.6f, false);
            // Buff accounting is host-side only.
            if (Server) Buffs.AddTimed(characterBody, row.Buff, row.Duration);
            // Plants the zone at his feet, passing whether this copy is the server.
            DlrZone.Plant(characterBody, row, characterBody.footPosition, Server);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Ends after 0.6 s, the length of the start animation, while the zone and buff keep
            // going.
            if (fixedAge >= 0.6f && isAuthority) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (anim) anim.StopOverride();
            base.OnExit();
        }
    }
}
