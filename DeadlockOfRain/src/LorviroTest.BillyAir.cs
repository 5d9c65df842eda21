/*
 * Runs one hero's airborne moves as a scripted check. It teleports the body, drives its input bank
 * and skill slots, and waits on fixed frames or timers. It then measures positions, damage and
 * runtime state, logs each measurement, and appends a message to why[0] for every failed check. It
 * relies on the class's shared targets list, the arena and arenaForward fields, and the Summon,
 * KillTargets, AimCamera and Shot helpers. Each section clears earlier enemies with KillTargets,
 * resets the body, summons and floats fresh enemies, and only then measures. The damage listeners
 * added to GlobalEventManager.onServerDamageDealt are removed once their section has read them.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using DeadlockOfRain.Sheets;

namespace DeadlockOfRain
{
    public sealed partial class LorviroTest : MonoBehaviour
    {
        // Billy in the air, as one coroutine: his dodges up to his limit, the air bat on a floating target (and one floating beside it),
        // the air bat looking away from an enemy behind him, the air Bashdown on two floating enemies, and M2 right after a jump
        private static System.Collections.IEnumerator TestBillyAir(string[] why, CharacterMaster master, HeroRow hero)
        {
            // Each failed check below appends its own message ending in "; ", so several failures
            // pile up in this one string.
            why[0] = "";
            var body = master.GetBody();
            var rt = body ? body.GetComponent<HeroRuntime>() : null;
            // Only the first skill row of kind "rising_ram" is used; its LaunchHeight, MinDuration
            // and FloatTime are reused for every DlrLift.Float call below.
            var ramRow = Sheet.SkillsOf(hero.Id).FirstOrDefault(s => s.Kind == "rising_ram");
            var batRow = Sheet.SkillsOf(hero.Id).FirstOrDefault(s => s.Kind == "bat_combo");
            var gunRow = body ? Survivors.GunRow(body) : null;
            // All four are needed by later sections, so if any is missing the coroutine records
            // one reason and stops before touching the arena.
            if (!rt || ramRow == null || batRow == null || gunRow == null)
            {
                why[0] = "billy air: no runtime, ram or bat; ";
                yield break;
            }
            // Clears enemies left over from earlier checks so they cannot take hits or attract the
            // bat's snap.
            KillTargets();
            var weapon = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
            // Putting the weapon state machine back to its main state keeps a skill still running
            // from an earlier check from blocking the presses below.
            if (weapon) weapon.SetNextStateToMain();
            var fwd   = arenaForward;
            // A zero arena vector is treated as unset, and the body's own foot position becomes
            // the origin.
            var origin = arena != Vector3.zero ? arena : body.footPosition;
            // shortest starts at 99 so the first successful dodge replaces it.
            var good = 0; var shortest = 99f;
            // Runs AirDodges + 1 times: with AirDodges 2, tries 1 and 2 must be allowed and try 3
            // must be refused.
            for (int i = 0; i <= hero.AirDodges; i++)
            {
                TeleportHelper.TeleportBody(body, origin + Vector3.up * 6f, false);
                // Zeroing velocity and setting jumpCount to maxJumpCount leaves him hanging 6 m up
                // with his jumps used, so only the dodge can move him.
                if (body.characterMotor) { body.characterMotor.velocity = Vector3.zero; body.characterMotor.jumpCount = body.maxJumpCount; }
                AimCamera(body, fwd);
                // Five fixed frames of the same aim let the aim direction settle before the dodge
                // reads it.
                for (int f = 0; f < 5; f++)
                {
                    body.inputBank.aimDirection = fwd;
                    yield return new WaitForFixedUpdate();
                }
                var from = body.corePosition;
                var allowed = BillyAir.TryDodge(body);
                // The wait is the dodge's duration plus 0.1 s of margin, and only horizontal
                // travel is kept, because gravity also moves him during that time.
                yield return new WaitForSeconds(hero.DodgeTime + 0.1f);
                var went = body.corePosition - from; went.y = 0f;
                // past his airDodges a dodge must be refused
                if (i < hero.AirDodges)
                {
                    if (!allowed) why[0] += $"billy dodge {i + 1}: refused; ";
                    else { good++; shortest = Mathf.Min(shortest, went.magnitude); }
                }
                else if (allowed) why[0] += $"billy dodge {i + 1}: allowed past airDodges {hero.AirDodges}; ";
            }
            Log.Info($"Lorviro test: {hero.Id} G.O.A.T.: {good}/{hero.AirDodges} dodges, the shortest went {shortest:F1} m (want about {hero.DodgeDistance:F0})");
            // Distance is judged only when every allowed dodge succeeded: with DodgeDistance 10, a
            // shortest dodge under 6 m fails.
            if (good == hero.AirDodges && shortest < hero.DodgeDistance * 0.6f) why[0] += $"billy dodge went only {shortest:F1} m; ";
            // back on the ground, a target in front of him
            TeleportHelper.TeleportBody(body, origin + Vector3.up * 0.5f, false);
            if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
            // Gives him time to settle on the ground before the target is summoned.
            yield return new WaitForSeconds(0.6f);
            var target = Summon(body, origin + fwd * 4f + Vector3.up * 0.5f);
            if (!target)
            {
                why[0] += "billy air bat: no target; ";
                yield break;
            }
            // The 200 BoostHp stacks keep the target alive through the hits, so damage and float
            // state can still be read afterwards.
            if (target.master && target.master.inventory) target.master.inventory.GiveItem(RoR2Content.Items.BoostHp, 200);
            targets.Add(target);
            yield return new WaitForSeconds(0.8f);
            // a second enemy beside the first, inside the bat's near radius
            var side = Vector3.Cross(Vector3.up, fwd);
            // The second enemy exists only when NearHang > 0. It is offset sideways by NearRadius
            // − 1 m, capped at 7 m: NearRadius 5 gives 4 m, and NearRadius 12 gives 7 m.
            var near = batRow.NearHang > 0f ? Summon(body, target.footPosition + side * Mathf.Min(7f, batRow.NearRadius - 1f)) : null;
            if (near)
            {
                if (near.master && near.master.inventory) near.master.inventory.GiveItem(RoR2Content.Items.BoostHp, 200);
                targets.Add(near);
            }
            yield return new WaitForSeconds(0.3f);
            // Both enemies are floated with the ram's values, and floatStart anchors the later
            // "still floating" checks to this moment.
            DlrLift.Float(target, ramRow.LaunchHeight, ramRow.MinDuration, ramRow.FloatTime);
            if (near) DlrLift.Float(near, ramRow.LaunchHeight, ramRow.MinDuration, ramRow.FloatTime);
            var floatStart = Time.time;
            // Waiting past MinDuration lets the lift finish rising before Billy is placed relative
            // to the target's new height.
            yield return new WaitForSeconds(ramRow.MinDuration + 0.1f);
            // up in the air, just out of reach and off to the side, with an empty magazine
            var approach = fwd * 0.8f - side * 0.6f;
            // Billy goes LockRange − 1 m from the target along a diagonal and 1 m below its feet.
            // He is inside lock range, so any closing distance at the hit comes from the bat's
            // snap.
            TeleportHelper.TeleportBody(body, target.footPosition - approach.normalized * (batRow.LockRange - 1f) - Vector3.up * 1f, false);
            if (body.characterMotor) { body.characterMotor.velocity = Vector3.zero; body.characterMotor.jumpCount = body.maxJumpCount; }
            rt.Reloading = false;
            // With an empty magazine and no reload running, any ammo seen after the hit can only
            // come from the bat's refill.
            rt.Ammo = 0;
            var dealt = 0f;
            // Sums only damage dealt to the main target, not to the near one.
            System.Action<DamageReport> onDealt = r => { if (r.victimBody == target) dealt += r.damageDealt; };
            GlobalEventManager.onServerDamageDealt += onDealt;
            var look = (target.corePosition - body.inputBank.aimOrigin).normalized;
            AimCamera(body, look);
            body.inputBank.aimDirection = look;
            var m2 = body.skillLocator.secondary;
            // Reset restores the slot so ExecuteIfReady fires even though M2 may have been used
            // before.
            m2.Reset(); m2.ExecuteIfReady();
            // Swing time shrinks with attack speed. The hit is sampled at 40% of it plus 0.05 s:
            // with Duration 0.5 and attack speed 1, after 0.25 s.
            var swing = batRow.Duration / body.attackSpeed;
            var before = Vector3.Distance(body.corePosition, target.corePosition);
            yield return new WaitForSeconds(swing * 0.4f + 0.05f);
            var atHit = Vector3.Distance(body.corePosition, target.corePosition);
            var yAtHit = body.footPosition.y;
            // This second HangFor stands in for a quick follow-up hit. The HangLeft read right
            // after must not exceed one HangTime (plus 0.03 s), so two hits do not stack his
            // float.
            rt.HangFor(batRow.HangTime, batRow.FloatTime);
            var hangLeft = rt.HangLeft;
            // Over 60% of HangTime he may drop at most 0.35 m, or the hang counts as broken.
            yield return new WaitForSeconds(batRow.HangTime * 0.6f);
            var yAfter = body.footPosition.y;
            var ammo = rt.Ammo;
            Shot(hero.Id + "_air_bat");
            while (Time.time - floatStart < ramRow.FloatTime + batRow.NearHang * 0.5f) yield return null;
            var nearKept = !near || DlrLift.Floating(near);
            while (Time.time - floatStart < ramRow.FloatTime + batRow.HangTime * 0.5f) yield return null;
            var kept = DlrLift.Floating(target);
            GlobalEventManager.onServerDamageDealt -= onDealt;
            // Expected refill rounds to the nearest round: ClipSize 6 with RefillPct 50 wants 3.
            var wantAmmo = Mathf.RoundToInt(gunRow.ClipSize * batRow.RefillPct / 100f);
            Log.Info($"Lorviro test: {hero.Id} air bat snap: {before:F1} m -> {atHit:F1} m from the target at the hit (bat reach {batRow.Radius:F0} m)");
            // A snap counts only if he ended within the bat's Radius of the target at the hit.
            if (atHit > batRow.Radius) why[0] += $"billy air bat: no snap ({before:F1} m -> {atHit:F1} m); ";
            Log.Info($"Lorviro test: {hero.Id} air bat at a floating target: dealt {dealt:F0}, fell {yAtHit - yAfter:F2} m in {batRow.HangTime * 0.6f:F2} s after the hit, magazine 0 -> {ammo} (want {wantAmmo}), target still floating at {ramRow.FloatTime + batRow.HangTime * 0.5f:F2} s: {kept}");
            if (dealt <= 0f) why[0] += "billy air bat: no damage; ";
            if (yAtHit - yAfter > 0.35f) why[0] += $"billy air bat: fell {yAtHit - yAfter:F2} m right after the hit; ";
            if (ammo < wantAmmo) why[0] += $"billy air bat: magazine {ammo}, want {wantAmmo}; ";
            if (!kept) why[0] += "billy air bat: the float was not kept up; ";
            Log.Info($"Lorviro test: {hero.Id} his own float after two quick air hits: {hangLeft:F2} s left (want at most {batRow.HangTime:F1})");
            if (hangLeft > batRow.HangTime + 0.03f) why[0] += $"billy air bat: {hangLeft:F2} s of float left after two hits (want at most {batRow.HangTime:F1}); ";
            if (near) Log.Info($"Lorviro test: {hero.Id} air bat, the enemy floating {Mathf.Min(7f, batRow.NearRadius - 1f):F0} m from the one hit: still floating at {ramRow.FloatTime + batRow.NearHang * 0.5f:F2} s: {nearKept}");
            if (!nearKept) why[0] += "billy air bat: the enemy near the hit was not kept up; ";
            KillTargets();
            // the bat must not snap to an enemy behind him
            var behind = Summon(body, origin + fwd * 4f + Vector3.up * 0.5f);
            if (behind)
            {
                targets.Add(behind);
                yield return new WaitForSeconds(0.8f);
                DlrLift.Float(behind, ramRow.LaunchHeight, ramRow.MinDuration, ramRow.FloatTime);
                yield return new WaitForSeconds(ramRow.MinDuration + 0.1f);
                // The enemy floats ahead along fwd, LockRange − 3 m away, while he aims along
                // −fwd, so it is in range but behind his aim.
                TeleportHelper.TeleportBody(body, behind.footPosition - fwd * (batRow.LockRange - 3f), false);
                if (body.characterMotor) { body.characterMotor.velocity = Vector3.zero; body.characterMotor.jumpCount = body.maxJumpCount; }
                AimCamera(body, -fwd);
                for (int f = 0; f < 5; f++)
                {
                    body.inputBank.aimDirection = -fwd;
                    yield return new WaitForFixedUpdate();
                }
                var awayFrom = Vector3.Distance(body.corePosition, behind.corePosition);
                m2.Reset(); m2.ExecuteIfReady();
                yield return new WaitForSeconds(swing * 0.4f + 0.05f);
                var awayTo = Vector3.Distance(body.corePosition, behind.corePosition);
                Log.Info($"Lorviro test: {hero.Id} air bat looking away: {awayFrom:F1} m -> {awayTo:F1} m from the enemy behind him");
                // Closing in by more than 1 m counts as snapping to the enemy behind him.
                if (awayTo < awayFrom - 1f) why[0] += $"billy air bat: snapped to an enemy behind him ({awayFrom:F1} m -> {awayTo:F1} m); ";
                KillTargets();
            }
            var noFall = (body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0;
            Log.Info($"Lorviro test: {hero.Id} fall damage off: {noFall}");
            // The IgnoreFallDamage flag is only required when the hero row asks for NoFallDamage.
            if (hero.NoFallDamage && !noFall) why[0] += "billy: takes fall damage; ";
            // The Bashdown section runs only for heroes with a "bashdown" skill row.
            if (Sheet.SkillsOf(hero.Id).FirstOrDefault(s => s.Kind == "bashdown") != null)
            {
                TeleportHelper.TeleportBody(body, origin + Vector3.up * 0.5f, false);
                if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
                var first = Summon(body, origin + fwd * 4f + Vector3.up * 0.5f);
                // The second enemy stands 6 m to the side of the first, so both must be pulled in
                // by one press.
                var second = Summon(body, origin + fwd * 4f + side * 6f + Vector3.up * 0.5f);
                foreach (var t in new[] { first, second })
                    if (t)
                    {
                        if (t.master && t.master.inventory) t.master.inventory.GiveItem(RoR2Content.Items.BoostHp, 200);
                        targets.Add(t);
                    }
                yield return new WaitForSeconds(0.8f);
                // The Bashdown checks need both enemies; if either summon failed, a single reason
                // is recorded instead.
                if (first && second)
                {
                    DlrLift.Float(first, ramRow.LaunchHeight, ramRow.MinDuration, ramRow.FloatTime);
                    DlrLift.Float(second, ramRow.LaunchHeight, ramRow.MinDuration, ramRow.FloatTime);
                    yield return new WaitForSeconds(ramRow.MinDuration + 0.1f);
                    // floating beside the first one, then the Bashdown
                    TeleportHelper.TeleportBody(body, first.footPosition - fwd * 2.5f + Vector3.up * 1f, false);
                    if (body.characterMotor) { body.characterMotor.velocity = Vector3.zero; body.characterMotor.jumpCount = body.maxJumpCount; }
                    look = (first.corePosition - body.inputBank.aimOrigin).normalized;
                    AimCamera(body, look);
                    body.inputBank.aimDirection = look;
                    // He is given a float first so the check can see the Bashdown end it.
                    // floatLeft is read one fixed frame after the press and must be at most 0.01
                    // s.
                    rt.HangFor(batRow.HangTime, batRow.FloatTime);
                    var pressedAt = body.footPosition;
                    var m3 = body.skillLocator.utility;
                    m3.Reset(); m3.ExecuteIfReady();
                    yield return new WaitForFixedUpdate();
                    var floatLeft = rt.HangLeft;
                    var chained = 0;
                    var waited = 0f;
                    // Polls fixed frames for up to 0.6 s until both enemies report being dragged
                    // by him; chained keeps the last count seen.
                    while (waited < 0.6f && chained < 2)
                    {
                        yield return new WaitForFixedUpdate();
                        chained = (DlrLift.Dragged(first, body) ? 1 : 0) + (DlrLift.Dragged(second, body) ? 1 : 0);
                        waited += Time.fixedDeltaTime;
                    }
                    var downFrom = Time.time;
                    waited = 0f;
                    // Waits in 0.1 s steps for up to 3 s until he is grounded; without a character
                    // motor the loop runs the full 3 s and landed is false.
                    while (waited < 3f && (!body.characterMotor || !body.characterMotor.isGrounded))
                    {
                        yield return new WaitForSeconds(0.1f);
                        waited += 0.1f;
                    }
                    var downIn = Time.time - downFrom;
                    // Horizontal drift from where he pressed must stay within 1.5 m for the
                    // descent to count as straight down.
                    var sideways = body.footPosition - pressedAt; sideways.y = 0f;
                    var landed = body.characterMotor && body.characterMotor.isGrounded;
                    Log.Info($"Lorviro test: {hero.Id} air Bashdown straight down: float left after the press {floatLeft:F2} s, {sideways.magnitude:F1} m sideways, down in {downIn:F2} s, grounded {landed}");
                    if (floatLeft > 0.01f) why[0] += $"billy air Bashdown: his float was not ended ({floatLeft:F2} s left); ";
                    if (sideways.magnitude > 1.5f) why[0] += $"billy air Bashdown: went {sideways.magnitude:F1} m sideways, not straight down; ";
                    if (!landed) why[0] += "billy air Bashdown: never reached the ground; ";
                    Shot(hero.Id + "_air_bashdown");
                    // After 0.4 s both enemies must be off the float and within 5 m of his feet.
                    // Off measures full 3D distance between feet positions.
                    yield return new WaitForSeconds(0.4f);
                    float Off(CharacterBody other) => Vector3.Distance(other.footPosition, body.footPosition);
                    var bothDown = !DlrLift.Floating(first) && !DlrLift.Floating(second);
                    Log.Info($"Lorviro test: {hero.Id} air Bashdown at 2 floating enemies: {chained}/2 chained and dragged down with him; when he landed they were {Off(first):F1} m and {Off(second):F1} m from him, both down: {bothDown}");
                    if (chained < 2) why[0] += $"billy air Bashdown: only {chained}/2 chained and dragged down; ";
                    if (!bothDown) why[0] += "billy air Bashdown: an enemy was still up after he landed; ";
                    if (Mathf.Max(Off(first), Off(second)) > 5f)
                        why[0] += $"billy air Bashdown: they did not come down beside him ({Off(first):F1} m, {Off(second):F1} m); ";
                }
                else why[0] += "billy air Bashdown: no targets; ";
                KillTargets();
            }
            // a jump, and M2 straight after it at an enemy ahead
            TeleportHelper.TeleportBody(body, origin + Vector3.up * 0.5f, false);
            if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
            // One enemy 7 m ahead, with 1.2 s to spawn and settle before the jump.
            var ahead = Summon(body, origin + fwd * 7f + Vector3.up * 0.5f);
            if (ahead && ahead.master && ahead.master.inventory) ahead.master.inventory.GiveItem(RoR2Content.Items.BoostHp, 200);
            if (ahead) targets.Add(ahead);
            yield return new WaitForSeconds(1.2f);
            if (ahead && body.characterMotor)
            {
                var hit = 0f;
                System.Action<DamageReport> onHit = r => { if (r.victimBody == ahead) hit += r.damageDealt; };
                GlobalEventManager.onServerDamageDealt += onHit;
                look = (ahead.corePosition - body.inputBank.aimOrigin).normalized;
                AimCamera(body, look);
                body.inputBank.aimDirection = look;
                var jumpFrom = Vector3.Distance(body.corePosition, ahead.corePosition);
                // ForceUnground plus an upward velocity of jumpPower acts as the jump. M2 is
                // pressed in the same frame, so the bat starts while he is leaving the ground.
                body.characterMotor.Motor.ForceUnground(0.1f);
                body.characterMotor.velocity = Vector3.up * body.jumpPower;
                m2.Reset(); m2.ExecuteIfReady();
                yield return new WaitForSeconds(batRow.Duration / body.attackSpeed);
                var jumpTo = Vector3.Distance(body.corePosition, ahead.corePosition);
                GlobalEventManager.onServerDamageDealt -= onHit;
                Log.Info($"Lorviro test: {hero.Id} M2 right after a jump: {jumpFrom:F1} m -> {jumpTo:F1} m from the target, dealt {hit:F0}");
                // This check fails on no damage or on ending outside the bat's Radius after one
                // full swing.
                if (hit <= 0f || jumpTo > batRow.Radius)
                    why[0] += $"billy jump + M2: no dodge-in ({jumpFrom:F1} -> {jumpTo:F1} m, dealt {hit:F0}); ";
            }
            KillTargets();
            TeleportHelper.TeleportBody(body, origin + Vector3.up * 0.5f, false);
            if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
            // Refills the magazine to ClipSize and puts him back on the ground. The last wait
            // gives the next check a settled start.
            rt.Ammo = (int)gunRow.ClipSize;
            yield return new WaitForSeconds(0.6f);
        }
    }
}
