/*
 * Two coroutines run arena checks and record each outcome through Report or Write. MinaTest checks
 * that love bites are counted and shorten cooldowns, that bites in the air give a jump back, that
 * the umbrella floats and drops, and, with DevShots on, that Nox Nostra can be aimed at a far
 * point. ReloadTest checks the timed reload: a plain reload, a press in the zone, a press outside
 * it, and once per session the reload key and its rebinding. Iterators cannot take out parameters,
 * so each coroutine passes its failure text back through the one-slot why array. The two share
 * class state: the targets list emptied by KillTargets, fireBody and fireUntil, the seen set of
 * events, and the static reloadKeyChecked flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DeadlockOfRain.Sheets;
using DeadlockOfRain.States;
using EntityStates;
using RoR2;
using UnityEngine;


namespace DeadlockOfRain {

    public sealed partial class LorviroTest : MonoBehaviour {

        // Mina on the arena: love bites on a summoned target, the umbrella in the air and,
        // with dev shots on, Nox Nostra aimed at a far point.
        static IEnumerator MinaTest(string[] why, CharacterMaster master, HeroRow hero) {
            // Each later failure is appended to this slot with a trailing "; ", so an empty string
            // at the end means every check passed.
            why[0] = "";
            CharacterBody body = master.GetBody();
            // A master without a live body gives null here, and Unity's bool test on components
            // also treats destroyed objects as missing.
            MinaRuntime mina = body ? body.GetComponent<MinaRuntime>() : null;
            HeroRuntime runtime = body ? body.GetComponent<HeroRuntime>() : null;
            SkillRow gun = body ? Survivors.GunRow(body) : null;
            if (!mina || !runtime || gun == null) {
                why[0] = "mina: no runtime or gun; ";
                yield break;
            }
            Vector3 forward = arenaForward;
            // A zero arena vector means no arena is set, so the test runs where she stands.
            Vector3 home = arena != Vector3.zero ? arena : body.footPosition;
            KillTargets();
            // Both state machines go back to their main states, so a skill state still running
            // cannot carry over into the test.
            foreach (string machineName in new string[] { "Weapon", "Body" }) {
                EntityStateMachine machine = EntityStateMachine.FindByCustomName(body.gameObject, machineName);
                if (machine) machine.SetNextStateToMain();
            }
            TeleportHelper.TeleportBody(body, home + Vector3.up * 0.5f, false);
            if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
            // The target is summoned eight metres ahead of home along the arena's forward
            // direction, half a metre up.
            CharacterBody target = Summon(body, home + forward * 8f + Vector3.up * 0.5f);
            if (!target) {
                why[0] += "love bites: no target; ";
                yield break;
            }
            if (target.master && target.master.inventory)
                target.master.inventory.GiveItem(RoR2Content.Items.BoostHp, 400);
            // Registering the target lets a later KillTargets call remove it.
            targets.Add(target);
            yield return new WaitForSeconds(0.8f);

            // Love bites: twenty hits on one enemy, counted by the runtime.
            GenericSkill rake = body.skillLocator.secondary;
            GenericSkill nox = body.skillLocator.special;
            SkillRow rakeRow = Survivors.RowFor(rake);
            SkillRow noxRow = Survivors.RowFor(nox);
            // Reset and then deduct one stock, so both skills start a fresh cooldown with a zeroed
            // stopwatch. That gives a known baseline for measuring how far the bites shorten Nox
            // Nostra and whether Rake returns early.
            rake.Reset();
            nox.Reset();
            rake.DeductStock(1);
            nox.DeductStock(1);
            rake.rechargeStopwatch = 0f;
            nox.rechargeStopwatch = 0f;
            float noxCooldown = nox.cooldownRemaining;
            float started = Time.time;
            // A full magazine with no reload running lets the primary fire for the whole window.
            runtime.Reloading = false;
            runtime.Ammo = (int)gun.ClipSize;
            int bites = 0;
            // fireBody and fireUntil mark this body and a fourteen-second window, and fireBody is
            // cleared as soon as the loop ends.
            fireBody = body;
            fireUntil = Time.time + 14f;
            body.skillLocator.primary.ExecuteIfReady();
            // Each frame the aim is turned onto the target's core and the runtime's bite count on
            // it is read. The loop ends at twenty bites, on the target's death, or after fourteen
            // seconds.
            while (Time.time - started < 14f) {
                if (!target || !target.healthComponent || !target.healthComponent.alive) break;
                body.inputBank.aimDirection = (target.corePosition - body.inputBank.aimOrigin).normalized;
                bites = mina.BitesOn(target.healthComponent);
                if (bites >= 20) break;
                yield return null;
            }
            fireBody = null;
            float took = Time.time - started;
            yield return new WaitForSeconds(0.3f);
            // Counts stacks of the gun's debuff on the target, or zero if it is gone.
            int stacks = target ? Buffs.Count(target, gun.Buff) : 0;
            // Nox Nostra passes if it has a stock back, or if its remaining cooldown is no more
            // than the baseline minus the elapsed time minus the refund, with 0.6 s of slack. For
            // example, a baseline of 30 s, 5 s taken and a 10 s refund need 15.6 s or less left.
            // The refund falls back to 10 s when there is no sheet row.
            bool noxCut = nox.stock > 0 || nox.cooldownRemaining <= noxCooldown - took - (noxRow != null ? noxRow.RefundSeconds : 10f) + 0.6f;
            // Rake passes only if its stock came back before its plain cooldown, less 0.3 s, could
            // have run out. With the fallback 8 s cooldown and 5 s taken, 5 is under 7.7, so a
            // ready Rake passes.
            bool rakeBack = rake.stock > 0 && took < (rakeRow != null ? rakeRow.Cooldown : 8f) - 0.3f;
            Log.Info(string.Format("Lorviro test: {0} love bites: {1} on the target in {2:F1} s, debuff {3} stacks, Nox Nostra {4:F1} s left (from {5:F1}), Rake ready {6}",
                hero.Id, bites, took, stacks, nox.cooldownRemaining, noxCooldown, rake.stock > 0));
            // This passes only when all four checks hold.
            Report("love-bites-work", bites >= 20 && stacks >= 15 && noxCut && rakeBack, body.baseNameToken);
            if (bites < 20) why[0] += string.Format("love bites: only {0} counted; ", bites);
            if (stacks < 15) why[0] += string.Format("love bites: the enemy shows {0} stacks; ", stacks);
            if (!noxCut) why[0] += string.Format("love bites: Nox Nostra not cut ({0:F1} s left after {1:F1} s); ", nox.cooldownRemaining, took);
            if (!rakeBack) why[0] += string.Format("love bites: Rake not back early (ready {0}, {1:F1} s); ", rake.stock > 0, took);

            // Bites in the air give a jump back.
            CharacterMotor motor = body.characterMotor;
            // The jump check needs the same target still alive, because bites are counted per
            // health component.
            if (motor && target && target.healthComponent && target.healthComponent.alive) {
                TeleportHelper.TeleportBody(body, home + Vector3.up * 12f, false);
                motor.velocity = Vector3.zero;
                // Two physics steps are let run after the teleport, and only then are the jumps
                // filled.
                yield return new WaitForFixedUpdate();
                yield return new WaitForFixedUpdate();
                // Setting jumpCount to the maximum uses up every jump, so a jump given back shows
                // as the count falling by one.
                motor.jumpCount = body.maxJumpCount;
                int jumpsBefore = motor.jumpCount;
                int onTarget = mina.BitesOn(target.healthComponent);
                // This many bites brings the count on the target up to the next multiple of five.
                // With 22 already counted it is 3; with 20 it is a full 5, never zero.
                int toBite = 5 - onTarget % 5;
                for (int i = 0; i < toBite; i++) mina.Bite(target.healthComponent);
                // The check also passes when the jump went into the stored bonus rather than back
                // into jumpCount.
                bool jumpBack = motor.jumpCount == jumpsBefore - 1 || mina.Bonus > 0;
                Log.Info(string.Format("Lorviro test: {0} love bites jump: {1} bites in the air, jumps used {2} -> {3}, stored {4}",
                    hero.Id, toBite, jumpsBefore, motor.jumpCount, mina.Bonus));
                if (!jumpBack) why[0] += string.Format("love bites: no jump back in the air ({0} -> {1}); ", jumpsBefore, motor.jumpCount);
            }

            // The umbrella: held open she falls at the sheet's speed, let go she drops.
            KillTargets();
            TeleportHelper.TeleportBody(body, home + Vector3.up * 30f, false);
            if (motor) {
                motor.velocity = Vector3.zero;
                motor.jumpCount = body.maxJumpCount;
            }
            // TestHold keeps the umbrella open. After 0.8 s to settle, the drop is measured over
            // exactly one second, so the metres fallen equal her speed in m/s.
            mina.TestHold = true;
            yield return new WaitForSeconds(0.8f);
            float startY = body.transform.position.y;
            yield return new WaitForSeconds(1f);
            float fell = startY - body.transform.position.y;
            DeadlockAnimator animator = DeadlockAnimator.Of(body);
            bool noFallDamage = (body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0;
            // Floating needs all of these: the umbrella open and shown, a fall within 0.8 of the
            // sheet's speed, the animator holding the "float" clip, and the IgnoreFallDamage flag
            // set.
            bool floats = mina.Floating && mina.Shown && Mathf.Abs(fell - hero.FloatFallSpeed) < 0.8f
                && animator && animator.Holding == "float" && noFallDamage;
            if (DevShots) Shot(hero.Id + "_umbrella");
            bool open = mina.Floating;
            // Shows "-" when there is no animator or no clip is held.
            string clip = !animator ? "-" : animator.Holding ?? "-";
            // After letting go she gets 0.6 s to pick up speed. Dividing the drop over the next
            // 0.3 s by 0.3 gives her speed in m/s.
            mina.TestHold = false;
            yield return new WaitForSeconds(0.6f);
            float letGoY = body.transform.position.y;
            yield return new WaitForSeconds(0.3f);
            float falling = (letGoY - body.transform.position.y) / 0.3f;
            // Dropping needs the umbrella closed and a fall faster than twice the float speed.
            // With a FloatFallSpeed of 3, she must fall faster than 6 m/s.
            bool dropped = !mina.Floating && falling > hero.FloatFallSpeed * 2f;
            Log.Info(string.Format("Lorviro test: {0} umbrella: fell {1:F2} m in 1 s (want {2:F1}), open {3}, clip {4}, no fall damage {5}; let go: falling {6:F1} m/s, open {7}",
                hero.Id, fell, hero.FloatFallSpeed, open, clip, noFallDamage, falling, mina.Floating));
            Report("umbrella-works", floats && dropped, body.baseNameToken);
            if (!floats) why[0] += string.Format("umbrella: fell {0:F2} m/s, open {1}, clip {2}, no fall damage {3}; ", fell, open, clip, noFallDamage);
            if (!dropped) why[0] += string.Format("umbrella: let go but falls {0:F1} m/s, open {1}; ", falling, mina.Floating);
            TeleportHelper.TeleportBody(body, home + Vector3.up * 0.5f, false);
            if (motor) motor.velocity = Vector3.zero;
            yield return new WaitForSeconds(0.5f);

            // Nox Nostra aimed at a point twenty metres out, for the shots.
            if (DevShots) {
                KillTargets();
                Vector3 far = home + forward * 20f;
                // A ray is cast down from five metres above the far point, over twenty metres of
                // world geometry, to put the point on the ground. If nothing is hit, the point
                // stays at home height.
                if (Physics.Raycast(far + Vector3.up * 5f, Vector3.down, out RaycastHit hit, 20f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    far = hit.point;
                CharacterBody farTarget = Summon(body, far + Vector3.up * 0.5f);
                if (farTarget) targets.Add(farTarget);
                // The stream is given this point for as long as the loop below runs, and it is set
                // back to null right after.
                NoxStream.TestTarget = far;
                GenericSkill special = body.skillLocator.special;
                // The reset restores a stock, since the love-bite section left the special on
                // cooldown.
                special.Reset();
                if (body.inputBank) body.inputBank.aimDirection = (far - body.corePosition).normalized;
                bool fired = special.ExecuteIfReady();
                Log.Info(string.Format("Lorviro test: {0} nox far: fired {1}, target {2} ({3:F1} m from her), stock {4}",
                    hero.Id, fired, far, Vector3.Distance(body.footPosition, far), special.stock));
                float shotAt = Time.time;
                bool firstShot = false, secondShot = false;
                // For four seconds the aim is turned back onto the point each frame. The flags
                // make sure each screenshot is taken only once, at 1.6 s and at 3.6 s.
                while (Time.time - shotAt < 4f) {
                    if (body.inputBank) body.inputBank.aimDirection = (far - body.corePosition).normalized;
                    if (!firstShot && Time.time - shotAt > 1.6f) {
                        firstShot = true;
                        Shot(hero.Id + "_nox_far");
                        EntityState state = EntityStateMachine.FindByCustomName(body.gameObject, "Body")?.state;
                        Log.Info(string.Format("Lorviro test: {0} nox far shot: state {1}, her feet {2}", hero.Id, state?.GetType().Name, body.footPosition));
                    }
                    if (!secondShot && Time.time - shotAt > 3.6f) {
                        secondShot = true;
                        Shot(hero.Id + "_nox_far_2");
                    }
                    yield return null;
                }
                NoxStream.TestTarget = null;
                yield return new WaitForSeconds(2.5f);
                KillTargets();
                TeleportHelper.TeleportBody(body, home + Vector3.up * 0.5f, false);
                if (motor) motor.velocity = Vector3.zero;
                yield return new WaitForSeconds(0.5f);
            }

            // These three checks read events that were recorded into seen during the run.
            if (!seen.Contains("bat-blink-recast")) why[0] += "sanguine retreat: no recast seen; ";
            if (!seen.Contains("nox-stream")) why[0] += "nox nostra: the stream never caught an enemy; ";
            if (!seen.Contains("rake-hits")) why[0] += "rake: hit nothing; ";
        }


        // The timed reload: a plain reload, one pressed in the zone, one pressed outside it,
        // and once per session the reload key and its rebinding.
        static IEnumerator ReloadTest(CharacterBody body, string[] why, HeroRow hero) {
            HeroRuntime rt = body ? body.GetComponent<HeroRuntime>() : null;
            SkillRow gun = Survivors.GunRow(body);
            // Without a runtime, a gun row or a magazine, the test stops and leaves why untouched.
            if (!rt || gun == null || gun.ClipSize <= 0f) yield break;
            why[0] = "";
            ReloadRow reload = Sheet.Reload;
            int clip = (int)gun.ClipSize;
            string faults = "";
            float started = Time.time;

            // This local coroutine waits for the reload to finish; yielding it from the outer
            // coroutine runs it to the end.
            IEnumerator ReloadDone() {
                while (rt.Reloading) yield return null;
            }

            while ((HeroRuntime.NoGun(body) || HeroRuntime.Melee(body)) && Time.time - started < 8f) yield return null;
            yield return ReloadDone();

            // A full magazine must not start a reload; if it does, that is recorded and the reload
            // is waited out.
            rt.Ammo = clip;
            yield return PressReload();
            if (rt.Reloading) {
                faults += "the key reloads a full magazine; ";
                yield return ReloadDone();
            }

            // Half the magazine, but at least one round; a clip of 7 gives 3.
            rt.Ammo = Mathf.Max(1, clip / 2);
            int sounds = ReloadHud.Sounds;
            yield return PressReload();
            // If the key does not start a reload, the remaining checks cannot run, so the faults
            // found so far are returned with this one.
            if (!rt.Reloading) {
                why[0] = "the key did not start a reload" + (faults != "" ? "; " + faults : "");
                yield break;
            }
            float plain = rt.ReloadBaseTime;
            yield return null;
            // One frame after the press, the ring should be white and the zone should have some
            // width.
            if (!ReloadHud.RingShown || ReloadHud.RingState != "white" || ReloadHud.ZoneShown <= 0f)
                faults += string.Format("ring {0}, zone {1:F2}; ", ReloadHud.RingShown ? ReloadHud.RingState : "not shown", ReloadHud.ZoneShown);
            while (rt.Reloading && rt.ReloadFraction < (rt.ZoneFrom + rt.ZoneTo) / 2f) yield return null;
            Shot(hero.Id + "-reload-ring");
            yield return ReloadDone();
            if (rt.Ammo != clip)
                faults += string.Format("magazine {0}/{1} after the reload; ", rt.Ammo, clip);
            if (Mathf.Abs(rt.LastReloadTook - plain) > 0.15f)
                faults += string.Format("plain reload took {0:F2} s, want {1:F2}; ", rt.LastReloadTook, plain);
            if (ReloadHud.Sounds != sounds + 1 || ReloadHud.LastSound != reload.EnterSound)
                faults += string.Format("zone cue: {0} sounds, last {1}; ", ReloadHud.Sounds - sounds, ReloadHud.LastSound);
            // Two frames are given for the HUD to hide the ring.
            yield return null;
            yield return null;
            if (ReloadHud.RingShown) faults += "ring still shown after the reload; ";

            // Pressed in the middle of the zone.
            rt.Ammo = 1;
            yield return PressReload();
            plain = rt.ReloadBaseTime;
            float middle = (rt.ZoneFrom + rt.ZoneTo) / 2f;
            while (rt.Reloading && rt.ReloadFraction < middle) yield return null;
            float pressedAt = rt.ReloadFraction;
            yield return PressReload();
            if (rt.Try != HeroRuntime.ActiveTry.Hit || ReloadHud.RingState != "yellow" || ReloadHud.LastSound != reload.HitSound)
                faults += string.Format("in the zone ({0:F2} of {1:F2}-{2:F2}): try {3}, ring {4}, sound {5}; ",
                    pressedAt, rt.ZoneFrom, rt.ZoneTo, rt.Try, ReloadHud.RingState, ReloadHud.LastSound);
            yield return ReloadDone();
            // The part of the reload before the press runs at normal speed and the rest at
            // HitSpeed. For example, 2 s plain, a press at 0.5 and a HitSpeed of 2 give 2 × (0.5 +
            // 0.25) = 1.5 s.
            float want = plain * (pressedAt + (1f - pressedAt) / reload.HitSpeed);
            if (Mathf.Abs(rt.LastReloadTook - want) > 0.2f || rt.Ammo != clip)
                faults += string.Format("hit reload took {0:F2} s, want {1:F2} (plain {2:F2}), magazine {3}/{4}; ",
                    rt.LastReloadTook, want, plain, rt.Ammo, clip);
            float hitTook = rt.LastReloadTook;

            // Pressed right away, outside the zone; a second press changes nothing.
            rt.Ammo = 1;
            yield return PressReload();
            plain = rt.ReloadBaseTime;
            pressedAt = rt.ReloadFraction;
            yield return PressReload();
            if (rt.Try != HeroRuntime.ActiveTry.Missed || ReloadHud.RingState != "red" || ReloadHud.LastSound != reload.MissSound)
                faults += string.Format("outside the zone ({0:F2}): try {1}, ring {2}, sound {3}; ",
                    pressedAt, rt.Try, ReloadHud.RingState, ReloadHud.LastSound);
            Shot(hero.Id + "-reload-miss");
            while (rt.Reloading && rt.ReloadFraction < (rt.ZoneFrom + rt.ZoneTo) / 2f) yield return null;
            yield return PressReload();
            if (rt.Reloading && (rt.Try != HeroRuntime.ActiveTry.Missed || Mathf.Abs(rt.ReloadRate - reload.MissSpeed) > 0.001f))
                faults += string.Format("a second press changed a missed reload (try {0}, rate {1:F2}); ", rt.Try, rt.ReloadRate);
            yield return ReloadDone();
            // The same formula is used with MissSpeed, and the reload must also take longer than a
            // plain one. For example, 2 s plain, a press at 0.02 and a MissSpeed of 0.5 give 2 ×
            // (0.02 + 1.96) = 3.96 s.
            want = plain * (pressedAt + (1f - pressedAt) / reload.MissSpeed);
            if (Mathf.Abs(rt.LastReloadTook - want) > 0.25f || rt.LastReloadTook <= plain)
                faults += string.Format("missed reload took {0:F2} s, want {1:F2} (plain {2:F2}); ", rt.LastReloadTook, want, plain);
            float missTook = rt.LastReloadTook;

            // The reload after a miss is a plain one again.
            rt.Ammo = 1;
            yield return PressReload();
            plain = rt.ReloadBaseTime;
            // A miss must not carry over, so the next reload starts with no try and a rate of 1.
            if (rt.Try != HeroRuntime.ActiveTry.None || Mathf.Abs(rt.ReloadRate - 1f) > 0.001f)
                faults += string.Format("the next reload starts at {0:F2} with try {1}; ", rt.ReloadRate, rt.Try);
            yield return ReloadDone();
            if (Mathf.Abs(rt.LastReloadTook - plain) > 0.15f)
                faults += string.Format("the reload after a miss took {0:F2} s, want {1:F2}; ", rt.LastReloadTook, plain);
            Log.Info(string.Format("Lorviro test: {0} reload: plain {1:F2} s, zone {2:F2}-{3:F2}, hit {4:F2} s, miss {5:F2} s, hint '{6}'",
                hero.Id, plain, rt.ZoneFrom, rt.ZoneTo, hitTook, missTook, ReloadHud.HintShown));
            if (!ReloadHud.HintShown.Contains("Reload"))
                faults = faults + "hint '" + ReloadHud.HintShown + "'; ";

            // The static flag limits the key and rebinding check to once per session.
            if (!reloadKeyChecked) {
                reloadKeyChecked = true;
                string key = ReloadInput.KeyName(body);
                bool cached = DeadlockAudio.Has(reload.EnterSound) && DeadlockAudio.Has(reload.HitSound) && DeadlockAudio.Has(reload.MissSound);
                Write("reload-sounds", cached, string.Format("not in the cache: {0} {1}, {2} {3}, {4} {5}",
                    reload.EnterSound, DeadlockAudio.Has(reload.EnterSound), reload.HitSound, DeadlockAudio.Has(reload.HitSound),
                    reload.MissSound, DeadlockAudio.Has(reload.MissSound)));
                // The test rebinds to G, or to H if the key is already G, so that the hint visibly
                // changes.
                KeyCode other = key == "G" ? KeyCode.H : KeyCode.G;
                bool rebound = ReloadInput.TestRebind(body, other);
                // Realtime waits are not affected by the game's time scale.
                yield return new WaitForSecondsRealtime(0.8f);
                string hintRebound = ReloadHud.HintShown;
                Shot(hero.Id + "-reload-hint");
                yield return new WaitForSecondsRealtime(0.2f);
                // A single digit is parsed as Alpha plus the digit, since those are the KeyCode
                // names for number keys. If the key does not parse, the sheet's default key is
                // used.
                string back = string.IsNullOrEmpty(key) ? reload.DefaultKey : key;
                if (!Enum.TryParse(back.Length == 1 && char.IsDigit(back[0]) ? "Alpha" + back : back, true, out KeyCode original))
                    Enum.TryParse(reload.DefaultKey, out original);
                ReloadInput.TestRebind(body, original);
                yield return new WaitForSecondsRealtime(0.8f);
                // This passes only when the key is registered in the game's controls, the rebind
                // succeeded, the hint changed to the new key, and the hint went back to the
                // original key.
                bool keyWorks = ReloadInput.Registered && !string.IsNullOrEmpty(key) && rebound
                    && hintRebound == string.Format("[{0}] Reload", other) && ReloadHud.HintShown == "[" + key + "] Reload";
                Write("reload-key", keyWorks, string.Format("in the game's controls {0}, key '{1}' (sheet default {2}), rebind to {3} {4}: hint '{5}', back: '{6}'",
                    ReloadInput.Registered, key, reload.DefaultKey, other, rebound, hintRebound, ReloadHud.HintShown));
            }
            // Every fault found is handed back at once, replacing the empty string set at the
            // start.
            why[0] = faults;
        }
    }
}
