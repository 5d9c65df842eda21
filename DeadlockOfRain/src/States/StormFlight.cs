using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States {
    /// <summary>
    /// Timed flight. Sprint descends, Jump climbs. Entered from air or ground,
    /// it damages enemies around the hero at a steady rate.
    /// </summary>
    [Kind("storm_flight")]
    public sealed class StormFlight : DlrState {
        /// <summary>
        /// The rise before control is handed over. The launch velocity is
        /// spread over it, so the climb is smooth rather than a kick.
        /// </summary>
        const float RiseTime = 0.6f;
        /// <summary>
        /// The unfolding pose, played once before the loop takes over.
        /// </summary>
        const float IntroTime = 1.1f;

        GameObject sphere;
        GameObject hint;
        int loop;
        float nextTick;
        float startY;
        float sinkFrom;
        bool floating, locked, ended;
        readonly List<HurtBox> inside = new List<HurtBox>();

        public override void OnEnter() {
            base.OnEnter();
            Sound("cast");
            loop = Fx.Loop(row.Id, transform.position);
            if (anim) anim.Override("special_start", IntroTime);

            // No fall damage while flying; SoftLanding clears the flag once
            // the hero has landed.
            characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;

            startY = transform.position.y;
            Vfx.Play(row.Vfx, "cast", characterBody.footPosition, row.Radius);
            // Anchored to the body itself, so the halo moves with it.
            sphere = Vfx.Play(row.Vfx, "loop", characterBody.corePosition, row.Radius,
                              characterBody.coreTransform ? characterBody.coreTransform : transform);

            if (characterMotor) {
                characterMotor.Motor.ForceUnground();
                var g = characterMotor.gravityParameters;
                g.channeledAntiGravityGranterCount++;
                characterMotor.gravityParameters = g;
                floating = true;
            }
            if (isAuthority) { LockSkills(true); locked = true; hint = FlightHint.Show(characterBody, row.Duration); }
            nextTick = RiseTime;
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (isAuthority && characterMotor) {
                characterBody.isSprinting = false;
                characterMotor.moveDirection = Vector3.zero;

                // LaunchHeight in RiseTime, then steering.
                float vy;
                if (fixedAge < RiseTime) {
                    vy = row.LaunchHeight / RiseTime;
                } else {
                    var down = inputBank && (inputBank.rawSprintInput.down || inputBank.skill3.down);
                    // Under the test harness, the last 3 s are a forced dive.
                    if (LorviroTest.Active && fixedAge > row.Duration - 3f) down = true;
                    vy = ((inputBank && inputBank.jump.down ? 1 : 0) - (down ? 1 : 0)) * row.Speed;
                    // The ceiling caps the climb and nothing else.
                    if (vy > 0 && transform.position.y - startY >= row.Reach) vy = 0;
                }
                // Horizontal movement is scaled by the row's move multiplier.
                var move = (inputBank ? inputBank.moveVector : Vector3.zero) * (moveSpeedStat * row.MoveSpeedMult);
                characterMotor.velocity = new Vector3(move.x, vy, move.z);

                var aim = GetAimRay().direction;
                aim.y = 0;
                // Turn toward the aim direction.
                if (characterDirection)
                    characterDirection.moveVector = aim.sqrMagnitude > 0.09f ? aim.normalized : characterDirection.forward;
            }

            // After the intro, switch to the looping pose.
            if (fixedAge >= IntroTime && anim && fixedAge - Time.fixedDeltaTime < IntroTime)
                anim.Override("special_loop", row.Duration, true);

            if (fixedAge >= nextTick && fixedAge < row.Duration) {
                nextTick += row.Interval;
                inside.Clear();
                inside.AddRange(Fx.Enemies(characterBody, characterBody.corePosition, row.Radius,
                                           row.ChainCount > 0 ? (int)row.ChainCount : 64));
                foreach (var hb in inside) {
                    var body = hb.healthComponent.body;
                    if (Server) {
                        Fx.Hit(characterBody, hb, Coef, row.ProcCoefficient, hb.transform.position);
                        if (row.Buff != "none" && body) Buffs.Stack(characterBody, body, row.Buff);
                    }
                    Vfx.Play(row.Vfx, "hit", characterBody.corePosition, row.Radius, null,
                             body ? body.corePosition : hb.transform.position);
                }
                if (inside.Count > 0) Sound("hit");
            }

            // Test harness: measure how far the forced dive sank.
            if (LorviroTest.Active && isAuthority) {
                if (fixedAge > row.Duration - 3f && sinkFrom == 0f) sinkFrom = transform.position.y;
                if (fixedAge >= row.Duration && sinkFrom != 0f) {
                    Log.Info($"storm flight: sank {sinkFrom - transform.position.y:F1} m in 3 s (want about {row.Speed * 3f:F0}, or to the ground)");
                    sinkFrom = 0f;
                }
            }
            if (fixedAge >= row.Duration && isAuthority) outer.SetNextStateToMain();
        }

        void End() {
            if (ended) return;
            ended = true;
            DeadlockAudio.Stop(loop);
            Vfx.Stop(sphere, 0.4f);
            sphere = null;
            if (hint) Destroy(hint);
            Sound("end");
            Vfx.Play(row.Vfx, "end", characterBody.corePosition, row.Radius);
            if (floating && characterMotor) {
                floating = false;
                var g = characterMotor.gravityParameters;
                g.channeledAntiGravityGranterCount--;
                characterMotor.gravityParameters = g;
            }
            if (locked) { LockSkills(false); locked = false; }
        }

        public override void OnExit() {
            End();
            // Unless the hero never takes fall damage, a watcher keeps fall
            // damage off until the hero lands.
            if (!Survivors.NoFallDamage(characterBody)) {
                var watch = characterBody.GetComponent<SoftLanding>();
                if (watch == null) characterBody.gameObject.AddComponent<SoftLanding>();
            }
            if (anim) anim.StopOverride();
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    /// <summary>
    /// Clears the fall-damage immunity once the hero has landed, or gives up
    /// after 30 s.
    /// </summary>
    public sealed class SoftLanding : MonoBehaviour {
        CharacterBody body;
        float age;

        void Awake() { body = GetComponent<CharacterBody>(); }

        void FixedUpdate() {
            age += Time.fixedDeltaTime;
            var landed = body && body.characterMotor && body.characterMotor.isGrounded && age > 0.2f;
            // Safety timeout: give up on a very long descent.
            if (!body || landed || age > 30f) {
                // Fall damage applies again.
                if (body) body.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
                Destroy(this);
            }
        }
    }

    /// <summary>
    /// On-screen cue for the climb and dive keys while flying, with a bar
    /// showing the time left.
    /// </summary>
    public sealed class FlightHint : MonoBehaviour {
        string up = "Space", down = "Shift";
        float until, total;
        GUIStyle box, keys;

        public static GameObject Show(CharacterBody body, float duration) {
            var user = LocalUserManager.readOnlyLocalUsersList.FirstOrDefault(u => u != null && u.cachedBody == body);
            if (user == null) return null;
            var go = new GameObject("DlrFlightHint");
            var h = go.AddComponent<FlightHint>();
            h.total = Mathf.Max(0.1f, duration);
            h.until = Time.time + duration;
            // Gamepad users see action names; keyboard users see their bound keys.
            try {
                bool pad = user.eventSystem && user.eventSystem.currentInputSource == RoR2.UI.MPEventSystem.InputSource.Gamepad;
                h.up = pad ? "Jump" : Key(user, 4) ?? "Space";
                h.down = pad ? "Sprint" : Key(user, 18) ?? "Shift";
            } catch (Exception err) { Log.Warn("flight hint keys: " + err.Message); }
            return go;
        }

        static string Key(LocalUser user, int action) {
            var map = user.inputPlayer?.controllers.maps.GetFirstElementMapWithAction(Rewired.ControllerType.Keyboard, action, true);
            return map == null || string.IsNullOrEmpty(map.elementIdentifierName) ? null : map.elementIdentifierName;
        }

        void Update() { if (Time.time >= until + 0.2f) Destroy(gameObject); }

        void OnDestroy() { if (box != null && box.normal.background) Destroy(box.normal.background); }

        void OnGUI() {
            if (box == null) {
                var t = new Texture2D(1, 1); t.SetPixel(0, 0, new Color(0.05f, 0.05f, 0.03f, 0.75f)); t.Apply();
                box = new GUIStyle(GUI.skin.box) { normal = { background = t } };
                keys = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                    richText = true, normal = { textColor = new Color(1f, 0.95f, 0.8f) } };
            }
            const float w = 460f, h = 64f;
            var r = new Rect((Screen.width - w) / 2f, Screen.height * 0.72f, w, h);
            GUI.Box(r, GUIContent.none, box);
            GUI.Label(new Rect(r.x, r.y + 4, w, 40), $"<color=#FFD633>[{up}]</color> Higher      <color=#FFD633>[{down}]</color> Lower", keys);
            float frac = Mathf.Clamp01((until - Time.time) / total);
            var bar = new Rect(r.x + 16, r.y + h - 14, (w - 32) * frac, 6);
            var col = GUI.color; GUI.color = new Color(1f, 0.85f, 0.2f, 0.9f);
            GUI.DrawTexture(bar, Texture2D.whiteTexture);
            GUI.color = col;
        }
    }
}
