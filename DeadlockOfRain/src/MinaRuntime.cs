using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain {
    // Mina's umbrella, sheet-driven: a hold while falling floats her (sheet floatHold/floatFallSpeed/
    // floatAirControl). Love bites (buff "mina_bite", refreshAll) are counted per victim: every
    // jumpEvery-th bite hands back a jump, and every hitsPerRefund-th cuts a skill's recharge.
    public sealed class MinaRuntime : MonoBehaviour {
        CharacterBody body;
        Sheets.HeroRow hero;
        Sheets.BuffRow bites;           // the "mina_bite" buff (refreshAll), when her primary bites
        string gunId;
        bool gainedThisTrip;            // the bonus jump's grant happens once per airborne trip
        public int Bonus { get; private set; }
        readonly Dictionary<HealthComponent, Tally> tallies = new Dictionary<HealthComponent, Tally>();
        /// <summary>
        /// Without the bite buff, or with a zero duration, chains last 6 s.
        /// </summary>
        float Window => bites != null && bites.Duration > 0 ? bites.Duration : 6f;
        sealed class Tally { public int N; public float Last; }
        // Her primary bites iff its sheet buff refreshes all; a mod it spawns adds nothing.
        public static bool Bites(Sheets.SkillRow gun) => gun != null && (Sheet.Buff(gun.Buff)?.RefreshAll ?? false);
        public static bool Wanted(Sheets.HeroRow h) {
            if (h == null) return false;
            if (h.FloatFallSpeed > 0) return true;
            foreach (Sheets.SkillRow row in Sheet.SkillsOf(h.Id))
                if (row.Slot == "primary" && Bites(row)) return true;
            return false;
        }
        public int BitesOn(HealthComponent hc) =>
            hc && tallies.TryGetValue(hc, out Tally t) && Time.time - t.Last <= Window ? t.N : 0;
        void Awake() { body = GetComponent<CharacterBody>(); }
        void Start() {
            hero = Sheet.Hero(Survivors.HeroOf(body));
            foreach (Sheets.SkillRow row in Sheet.SkillsOf(hero?.Id))
                if (row.Slot == "primary") { gunId = row.Id; bites = Bites(row) ? Sheet.Buff(row.Buff) : null; }
        }
        // One bite landed: count it; every jumpEvery-th bite hands back a jump, and on every
        // hitsPerRefund-th each non-ultimate skill gets that many seconds knocked off its
        // cooldown. Counted per victim, owner only.
        public void Bite(HealthComponent hc) {
            // Only the side with authority counts, so grants and cuts run only there.
            if (!hc || bites == null || !body || !body.hasEffectiveAuthority) return;
            float now = Time.time;
            if (!tallies.TryGetValue(hc, out Tally t)) tallies[hc] = t = new Tally();
            // A gap longer than the window restarts the chain. With a 6 s window, bites at 0, 5
            // and 12 s count 1, 2, 1.
            if (now - t.Last > Window) t.N = 0;
            t.N++; t.Last = now;
            LorviroTest.Report("love-bites", true, body.baseNameToken);
            Vector3 at = hc.body ? hc.body.corePosition : hc.transform.position;
            bool fired = false;
            // Jumps come on exact multiples: with jumpEvery 3, on bites 3, 6 and 9. The cast
            // truncates fractional values.
            if (bites.JumpEvery > 0 && t.N % (int)bites.JumpEvery == 0) {
                GainJump();
                fired = true;
            }
            SkillLocator loc = body.skillLocator;
            // The primary is never cut.
            if (loc) foreach (GenericSkill gs in new[] { loc.secondary, loc.utility, loc.special }) {
                Sheets.SkillRow row = Survivors.RowFor(gs);
                if (row == null || row.HitsPerRefund <= 0) continue;
                if (t.N % (int)row.HitsPerRefund != 0) continue;
                // Set before the full-stock check, so the bite effect plays whenever a count comes
                // up, even with nothing to cut.
                fired = true;
                if (gs.stock >= gs.maxStock) continue;                 // nothing running: nothing to cut
                // Capped just past the time left, so one cut finishes at most the charge in
                // progress. A 3 s refund with 1.2 s left runs 1.21 s.
                gs.RunRecharge(Mathf.Min(row.RefundSeconds, gs.cooldownRemaining + 0.01f));
                LorviroTest.Report("love-bites-cut", true, body.baseNameToken);
                if (LorviroTest.Active) Log.Info(
                    $"love bites: {t.N} on {hc.name}, {row.Name} {row.RefundSeconds:F0} s sooner " +
                    $"(now {gs.cooldownRemaining:F1} s)");
            }
            if (fired) {
                Vfx.Play("mina_bites", "trigger", at, 1f, null, body.corePosition);
                Fx.Sound(gunId + "/bites", "hit", at);
            }
            // Pruned only past 64 victims. This drops destroyed victims and chains older than the
            // window.
            if (tallies.Count > 64) {   // dead wood only
                var stale = new List<HealthComponent>();
                foreach (KeyValuePair<HealthComponent, Tally> kv in tallies)
                    if (!kv.Key || now - kv.Value.Last > Window) stale.Add(kv.Key);
                foreach (HealthComponent k in stale) tallies.Remove(k);
            }
        }
        // The bite's give-back: one jump. Grounded, the bonus waits on the body for the next
        // press in the air. Airborne, a spent jump is handed back, or, with none spent, the
        // bonus waits on the body. Airborne grants come once per airborne trip.
        void GainJump() {
            CharacterMotor motor = body.characterMotor;
            if (!motor) return;
            bool granted = false;
            if (motor.isGrounded) {
                // Bonus never exceeds 1, so a second grounded grant is dropped.
                if (Bonus == 0) { Bonus = 1; granted = true; }
            } else if (!gainedThisTrip) {
                gainedThisTrip = true;
                // Handing back a spent jump comes before storing the bonus.
                if (motor.jumpCount > 0) { motor.jumpCount--; granted = true; }
                else if (Bonus == 0) { Bonus = 1; granted = true; }
            }
            if (!granted) return;
            Fx.Sound(gunId + "/bites", "end", body.corePosition);                 // the jump's own voice
            Vfx.Play("mina_bites", "jump", body.footPosition, 1f, body.transform); // moth at the feet
            LorviroTest.Report("love-bites-jump", true, body.baseNameToken);
        }
        public bool Floating { get; private set; }
        bool JumpDown => TestHold || (body.inputBank && body.inputBank.jump.down);
        public bool TestHold;          // LorviroTest: umbrella-open without pressing jump
        float held;
        void Update() {
            if (!body || !body.hasEffectiveAuthority || !body.characterMotor || hero == null) return;
            CharacterMotor m = body.characterMotor;
            // With every jump spent, a press in the air spends the bonus on one more jump;
            // without a bonus, pressOpen lets the same hold carry on into the umbrella's float.
            if (body.inputBank && body.inputBank.jump.justPressed
                && !m.isGrounded && m.jumpCount >= body.maxJumpCount && InMain()) {
                if (Bonus > 0) {
                    Bonus = 0;
                    // Leaves exactly one jump available. Max keeps the count at 0 for a body with
                    // no jumps.
                    m.jumpCount = Mathf.Max(0, body.maxJumpCount - 1);
                    LorviroTest.Report("love-bites-jump-used", true, body.baseNameToken);
                } else if (hero.FloatFallSpeed > 0) pressOpen = true;
            }
        }
        // True while her body state machine is missing or in its main state.
        bool InMain() {
            EntityStateMachine esm = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            // A body with no "Body" machine counts as in main, so the float and the bonus still
            // work.
            return !esm || esm.state is GenericCharacterMain;
        }
        bool shown;
        public bool Shown => shown;
        float baseAir = -1;             // her walking air control, restored when she lands
        bool noFallSet;                 // the owner set no-fall-damage while floating (body-side)
        // Owner-side engine write, FixedUpdate like the engine's own motors: a descent limiter
        // (sheet floatFallSpeed) and holding time on the jump hold.
        void FixedUpdate() {
            if (!body || hero == null) return;
            if (body.hasEffectiveAuthority && body.characterMotor) OwnerFloat();
        }
        bool pressOpen; // the hold may continue into the umbrella's float only after its own press
        void OwnerFloat() {
            CharacterMotor m = body.characterMotor;
            // Landing resets the trip even for heroes without a float, which is why this sits
            // before the FloatFallSpeed check.
            if (m.isGrounded) { gainedThisTrip = false; held = 0; pressOpen = false; }
            if (hero.FloatFallSpeed <= 0) return;
            bool down = JumpDown;
            // Releasing jump or landing drops both the hold time and the press opening.
            if (down && !m.isGrounded) held += Time.fixedDeltaTime; else { held = 0; pressOpen = false; }
            // The float opens after FloatHold seconds of holding, or at once after an air press
            // that found no bonus.
            bool on = !m.isGrounded && down && (held >= hero.FloatHold || pressOpen)
                      && InMain() && body.healthComponent && body.healthComponent.alive; // not stunned/dead
            if (on != Floating) SetFloat(on);
            if (Floating) {
                Vector3 v = m.velocity;
                // gravity.y is negative, so the floor sits one tick's gravity above the cap. Cap
                // 4, gravity -30 and step 0.02 give -3.4.
                float floor = -hero.FloatFallSpeed - Physics.gravity.y * Time.fixedDeltaTime;
                // Only downward speed is clamped; rising is left alone.
                if (v.y < floor) { v.y = floor; m.velocity = v; }
            }
        }
        void SetFloat(bool on) {                                     // owner only (FixedUpdate)
            CharacterMotor m = body.characterMotor;
            Floating = on;
            // -1 marks the value as unread, so the walking value is captured on the first change
            // only.
            if (baseAir < 0) baseAir = m.airControl;
            // Floating, her air control takes the sheet value (floatAirControl); otherwise it
            // goes back to her walking value.
            m.airControl = on && hero.FloatAirControl > 0 ? hero.FloatAirControl : baseAir;
            body.MarkAllStatsDirty();
            // The flag is set only when absent, and noFallSet records that, so a flag from
            // elsewhere is never cleared here.
            if (on && ((int)body.bodyFlags & (int)CharacterBody.BodyFlags.IgnoreFallDamage) == 0) {
                body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
                noFallSet = true;
            }
            if (on) LorviroTest.Report("umbrella-float", true, body.baseNameToken);
        }
        // Pose conclusions run in LateUpdate, after every Update/FixedUpdate has written.
        // Owner side: end the no-fall-damage flag once she has landed, or once she falls far
        // faster than the float allows. Observer side: her vertical rate tells whether she floats.
        void OwnerFlags() {                                                       // LateUpdate, owner only
            // Nothing changes while floating or when this component never set the flag. If
            // something else still wants no fall damage, the flag stays and the check repeats next
            // frame.
            if (!noFallSet || Floating) return;
            CharacterMotor m = body.characterMotor;
            if (m && m.isGrounded && !Survivors.NoFallDamage(body)) {
                body.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
                noFallSet = false;
            } else if (m && !m.isGrounded && m.velocity.y < -hero.FloatFallSpeed * 3f
                       && !Survivors.NoFallDamage(body)) {
                // A fall far past the float's cap is no float: end the flag.
                body.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
                noFallSet = false;
            }
        }
        float lastY, slowFor;
        void LateUpdate() {                                                      // LateUpdate, every machine
            if (!body || hero == null || hero.FloatFallSpeed <= 0) return;
            if (body.hasEffectiveAuthority) OwnerFlags();
            bool guess;
            if (body.hasEffectiveAuthority) guess = Floating;
            else {
            // Observers have no input, so the float is read from her vertical rate. A glide is a
            // fall between 0.4 and 1.6 times the cap, held for over 0.12 s. Once shown, it stays
            // while she is airborne and her rate lies between rising 0.5 and falling twice the
            // cap. With cap 5 it shows at -2 to -8 and hides past -10.
            float dt = Time.deltaTime, y = transform.position.y;
            // A zero frame time gives rate 0 instead of a division by zero.
            float rate = dt > 0 ? (y - lastY) / dt : 0f;
            lastY = y;
            bool inAir = !body.characterMotor || !body.characterMotor.isGrounded;
            bool glide = inAir && rate < -hero.FloatFallSpeed * 0.4f && rate > -hero.FloatFallSpeed * 1.6f && InMain();
            slowFor = glide ? slowFor + dt : 0f;
            guess = slowFor > 0.12f || (shown && inAir && rate < 0.5f && rate > -hero.FloatFallSpeed * 2f);
            }
            if (!body.healthComponent || !body.healthComponent.alive) guess = false; // death drops her at once
            if (guess != shown) Show(guess);
            if (shown) {
                if (!anim) anim = DeadlockAnimator.Of(body);
                flutter += UnityEngine.Time.deltaTime;
                SpringBones sb = anim ? anim.Springs : null;
                // An upward kick plus Perlin jitter of about ±0.6 sideways, every frame, keeps the
                // springs fluttering.
                if (sb) sb.Kick(UnityEngine.Vector3.up * 0.9f + new UnityEngine.Vector3(
                    UnityEngine.Mathf.PerlinNoise(flutter * 1.7f, 0.3f) - 0.5f, 0f,
                    UnityEngine.Mathf.PerlinNoise(0.7f, flutter * 1.9f) - 0.5f) * 1.2f);
            }
        }
        DeadlockAnimator anim;
        float flutter;
        void Show(bool on) {
            shown = on;
            if (!anim) anim = DeadlockAnimator.Of(body);
            if (anim) anim.Hold(on ? "float" : null);
            if (on) {
                Fx.Sound(gunId + "/umbrella", "cast", body.corePosition);
                loop = Fx.Loop(gunId + "/umbrella", body.corePosition);
                // Anchor to rib_inner_slide so it stays overhead; the transform is found once and cached.
                if (!umbrellaTop && body.modelLocator && body.modelLocator.modelTransform)
                    foreach (Transform t in body.modelLocator.modelTransform.GetComponentsInChildren<Transform>(true))
                        if (t.name == "rib_inner_slide") { umbrellaTop = t; break; }
                // Without the rib, the glow follows the body.
                glow = Vfx.Play("mina_umbrella", "loop", body.corePosition, 1, umbrellaTop ? umbrellaTop : body.transform);
            } else {
                DeadlockAudio.Stop(loop); loop = 0;
                Fx.Sound(gunId + "/umbrella", "end", body.corePosition);
                Fx.Sound(gunId + "/umbrella", "reload", body.corePosition);
                Vfx.Stop(glow, 0.6f); glow = null;
            }
        }
        int loop;
        GameObject glow;
        UnityEngine.Transform umbrellaTop;
        void OnDisable() {
            if (shown) Show(false);
            // Air control is restored only if it was ever captured.
            if (body && body.characterMotor && baseAir >= 0) body.characterMotor.airControl = baseAir;
            Floating = false;
        }
    }
}
