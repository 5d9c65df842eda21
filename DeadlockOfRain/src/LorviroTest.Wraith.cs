/*
 * Runs in-game checks of the card trick, project mind, pocket and Pain hero abilities, and of a
 * lifted enemy's out-of-bounds kill credit, each as a coroutine that stages bodies, aims and casts
 * skills, then samples the results over time. Each check logs what it measured, calls Report with
 * a named pass flag, and appends a reason to why[0] when a check fails. TestPocket and TestPain
 * reset why[0] first; the Wraith checks only append to it. They share the class's targets list,
 * cleared by KillTargets, plus Summon, AimCamera, Shot, DevShots, arena, arenaForward and the
 * fireBody/fireUntil pair. TargetDistance gives the hero-to-target distance for a skill by its
 * slot and kind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using DeadlockOfRain.Sheets;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace DeadlockOfRain
{
    public sealed partial class LorviroTest : MonoBehaviour
    {
        // Card trick: the stock count with and without Backup Magazine, the card steering onto an enemy off the
        // crosshair, and the recharge time that primary hits take off the card.
        IEnumerator TestWraithCards(CharacterBody body, HeroRow hero, HeroRuntime rt, Vector3 fwd, Vector3 spot, string[] why)
        {
            // Only the first row of kind "card_trick" is used; with none, card is null and the
            // whole check stops.
            SkillRow card = Sheet.SkillsOf(hero.Id).FirstOrDefault(s => s.Kind == "card_trick");
            GenericSkill gs = body.skillLocator.secondary;    // Aux: the secondary slot
            // The stock, steer and refund parts all need both the sheet row and the secondary
            // slot, so a missing one ends the check with a single reason.
            if (card == null || !gs)
            {
                why[0] += "cards: no card_trick row; ";
                yield break;
            }

            // The sheet's stocks, and one more with Backup Magazine
            EntityStateMachine weapon = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
            // Reset before reading maxStock, with one frame to apply it, so the base maximum is
            // read with no item bonus.
            gs.Reset();
            yield return null;
            int baseMax = gs.maxStock;
            // Two fixed updates let the inventory change reach the skill's stats before maxStock
            // is read again.
            body.inventory.GiveItem(RoR2Content.Items.SecondarySkillMagazine, 1);
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            int magMax = gs.maxStock;
            // Resetting again fills the stock to the new maximum, so the halo's Shown count can be
            // compared with magMax; with no halo, shown is -1 and the check fails.
            gs.Reset();
            yield return new WaitForSeconds(0.2f);
            WraithCardHalo halo = body.GetComponent<WraithCardHalo>();
            int shown = halo ? halo.Shown : -1;
            if (DevShots)
            {
                // Forward, the way the trick flies
                AimCamera(body, fwd);
                yield return new WaitForSeconds(0.3f);
                Shot(hero.Id + "_card_halo");
            }
            // The magazine comes off again, with two fixed updates, so the steer and refund parts
            // run on the sheet's base stocks.
            body.inventory.RemoveItem(RoR2Content.Items.SecondarySkillMagazine.itemIndex, 1);
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            Log.Info($"Lorviro test: {hero.Id} cards: max {baseMax} (sheet {card.Stocks}), " +
                     $"with Backup Magazine {magMax}, fan shows {shown}");
            // With a sheet Stocks of 3, the pass needs baseMax 3, magMax 4 and a halo showing 4.
            bool ok = baseMax == (int)card.Stocks && magMax == baseMax + 1 && shown == magMax;
            Report("card-stocks", ok, body.baseNameToken);
            if (!ok)
            {
                why[0] += $"cards: max {baseMax} (sheet {card.Stocks}), Backup Magazine {magMax}, " +
                          $"fan {shown}; ";
            }

            // Earlier targets are cleared and the Weapon machine is sent back to main, so a state
            // left over from an earlier check cannot hold the cast.
            KillTargets();
            if (weapon)
            {
                weapon.SetNextStateToMain();
            }
            TeleportHelper.TeleportBody(body, spot + Vector3.up * 0.5f);
            if (body.characterMotor)
            {
                body.characterMotor.velocity = Vector3.zero;
            }
            // side is horizontal and at right angles to fwd; 12 m ahead and 8.5 m aside puts the
            // target about 35 degrees off the forward line (atan of 8.5/12), the angle the steer
            // log names.
            Vector3 side = Vector3.Cross(Vector3.up, fwd).normalized;
            CharacterBody t = Summon(body, spot + fwd * 12f + side * 8.5f + Vector3.up * 0.5f);
            float dmg = 0f;
            if (t)
            {
                if (t.master && t.master.inventory)
                {
                    // 200 BoostHp keeps the target alive through the card hits, so the refund part
                    // below still has a living enemy to shoot.
                    t.master.inventory.GiveItem(RoR2Content.Items.BoostHp, 200);
                }
                targets.Add(t);
                yield return new WaitForSeconds(0.8f);
                // Only non-primary damage from this body to this target counts, so any primary hit
                // cannot pass the steer check; dmg is captured and summed by the lambda.
                Action<DamageReport> onDamage = r =>
                {
                    if (r != null && r.attackerBody == body && r.victimBody == t &&
                        r.damageInfo.damageType.damageSource != DamageSource.Primary)
                    {
                        dmg += r.damageDealt;
                    }
                };
                GlobalEventManager.onServerDamageDealt += onDamage;
                // finally unhooks the damage handler once the steer window ends, and also if the
                // iterator is disposed partway through.
                try
                {
                    Vector3 ahead = (fwd + Vector3.up * 0.05f).normalized;
                    AimCamera(body, ahead);
                    // Six frames of forward aim before the cast let the aim direction settle on
                    // the forward line.
                    for (int i = 0; i < 6; i++)
                    {
                        body.inputBank.aimDirection = ahead;
                        yield return null;
                    }
                    // Reset gives a full stock, so ExecuteIfReady fires the card now.
                    gs.Reset();
                    gs.ExecuteIfReady();
                    // a quarter second aimed straight ahead
                    for (float s = 0f; s < 0.25f; s += Time.deltaTime)
                    {
                        body.inputBank.aimDirection = ahead;
                        yield return null;
                    }
                    // ...then the crosshair moves onto the enemy, and the card has to follow it
                    for (float s = 0f; s < 1.6f && dmg <= 0f; s += Time.deltaTime)
                    {
                        if (t)
                        {
                            body.inputBank.aimDirection = (t.corePosition - body.inputBank.aimOrigin).normalized;
                        }
                        yield return null;
                    }
                }
                finally
                {
                    GlobalEventManager.onServerDamageDealt -= onDamage;
                }
            }
            Log.Info($"Lorviro test: {hero.Id} card steer: damage {dmg:F0} after the crosshair moved onto an " +
                     $"enemy 35 degrees off");
            Report("card-steer", dmg > 0f, body.baseNameToken);
            if (dmg <= 0f)
            {
                why[0] += "card-steer: the card did not follow the crosshair onto the enemy; ";
            }

            // Primary hits on the enemy take time off the card's recharge
            if (card.HitsPerRefund > 0f && t && t.healthComponent && t.healthComponent.alive)
            {
                if (weapon)
                {
                    weapon.SetNextStateToMain();
                }
                yield return new WaitForSeconds(0.3f);
                // Draining every stock leaves the card recharging, so cooldownRemaining measures
                // what the primary hits take off.
                while (gs.stock > 0)
                {
                    gs.DeductStock(1);
                }
                // The hero's refund hit count and reload flag are cleared and Ammo set to -1, so
                // counting starts afresh for this burst.
                rt.RefundHits = 0;
                rt.Reloading = false;
                rt.Ammo = -1;
                yield return null;
                float before = gs.cooldownRemaining;
                float t0 = Time.time;
                Vector3 aim = (t.corePosition - body.inputBank.aimOrigin).normalized;
                AimCamera(body, aim);
                // Primary fired at this body for 1.6 s, the crosshair kept on the enemy
                fireBody = body;
                fireUntil = Time.time + 1.6f;
                // fireBody and fireUntil mark a 1.6 s window of primary fire for this body, and
                // the primary is started once; the loop keeps the aim on the target until the
                // window closes.
                body.skillLocator.primary.ExecuteIfReady();
                while (Time.time < fireUntil)
                {
                    if (t)
                    {
                        body.inputBank.aimDirection = (t.corePosition - body.inputBank.aimOrigin).normalized;
                    }
                    yield return null;
                }
                fireBody = null;
                float after = gs.cooldownRemaining;
                float elapsed = Time.time - t0;
                // Natural recharge over the elapsed time is removed from the drop; for example,
                // 8.0 s before, 4.4 s after and 1.6 s elapsed gives 2.0 s taken by hits.
                float taken = before - after - elapsed;
                Log.Info($"Lorviro test: {hero.Id} card refund: recharge {before:F1} -> {after:F1} s in " +
                         $"{elapsed:F1} s ({taken:F1} s from Rake hits, stock {gs.stock})");
                // If refunds finish a recharge, a stock comes back and cooldownRemaining restarts,
                // so taken no longer measures them; the second clause passes that case. With
                // RefundSeconds 1, before 3.0 and elapsed 1.6, 3.0 < 3.6 passes once stock is
                // above zero.
                bool fired = taken >= card.RefundSeconds * 0.9f || (gs.stock > 0 && before < elapsed + card.RefundSeconds * 2f);
                Report("card-refund", fired, body.baseNameToken);
                if (!fired)
                {
                    why[0] += $"card-refund: only {taken:F1} s taken off by Rake hits; ";
                }
                yield return new WaitForSeconds(0.3f);
            }
            KillTargets();
            // The card is reset so later checks start with full stock.
            gs.Reset();
        }

        // Project mind: a spot 14 m ahead is open and refused behind a wall; then, cast into open sky, she rises
        // and travels hidden and untouchable for the planned time.
        IEnumerator TestWraithMind(CharacterBody body, HeroRow hero, Vector3 fwd, Vector3 spot, string[] why)
        {
            // With no mind_port skill the check ends without a report or a reason.
            if (Sheet.SkillsOf(hero.Id).FirstOrDefault(s => s.Kind == "mind_port") == null)
            {
                yield break;
            }
            // Project mind: open road first, then a wall 6 m in across her whole width.
            EntityStateMachine weapon = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
            if (weapon)
            {
                weapon.SetNextStateToMain();
            }
            // Teleport, zero velocity and a 0.3 s settle make the eye position read below a
            // standing one.
            TeleportHelper.TeleportBody(body, spot + Vector3.up * 0.5f);
            if (body.characterMotor)
            {
                body.characterMotor.velocity = Vector3.zero;
            }
            yield return new WaitForSeconds(0.3f);
            Vector3 eye = body.inputBank.aimOrigin;

            // The spot 14 m ahead, dropped onto the ground below it
            Vector3 behind = spot + fwd * 14f;
            // A ray from 3 m above the spot down 10 m, world layer only and ignoring triggers,
            // drops it onto the floor; if nothing is hit the spot stays at its unmodified height.
            if (Physics.Raycast(behind + Vector3.up * 3f, Vector3.down, out RaycastHit ground, 10f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                behind = ground.point;
            }
            bool open = States.MindPort.CanGo(body, eye, behind);
            // The cube is 8 m wide, 5 m tall and 0.6 m thick, centred 2.5 m up and 6 m ahead, so
            // it spans ground to 5 m across the line of sight.
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The world layer puts the wall under LayerIndex.world.mask, the layer mask the world
            // raycasts here use.
            wall.layer = LayerIndex.world.intVal;
            wall.transform.position = spot + fwd * 6f + Vector3.up * 2.5f;
            wall.transform.rotation = Quaternion.LookRotation(fwd);
            wall.transform.localScale = new Vector3(8f, 5f, 0.6f);
            // One fixed update lets physics register the new collider before CanGo is asked again.
            yield return new WaitForFixedUpdate();
            bool blocked = !States.MindPort.CanGo(body, eye, behind);
            if (DevShots)
            {
                // Looking at the spot through the wall
                AimCamera(body, (behind - eye).normalized);
                yield return new WaitForSeconds(0.2f);
            }
            // The wall is destroyed and a fixed update passed, so it cannot block the air part.
            UnityEngine.Object.Destroy(wall);
            yield return new WaitForFixedUpdate();
            Log.Info($"Lorviro test: {hero.Id} project mind: spot 14 m ahead open {open}, behind a wall refused {blocked}");
            // The spot must be allowed in the open and refused behind the wall; either result
            // alone fails.
            bool okSight = open && blocked;
            Report("mind-sight", okSight, body.baseNameToken);
            if (!okSight)
            {
                why[0] += $"mind-sight: open {open}, behind a wall refused {blocked}; ";
            }

            // In the air: cast into open sky she drifts up.
            Vector3 sky = body.inputBank.aimOrigin;
            Vector3 up = Vector3.zero;
            // Up to eight headings 45 degrees apart are tried, each forward with 0.35 up (about 19
            // degrees of climb); the first with no world hit in a 0.5 m sphere over 25 m is used.
            for (int i = 0; i < 8 && up == Vector3.zero; i++)   // forward and a little up, turning an octant at a time
            {
                Vector3 cand = (Quaternion.Euler(0f, 45f * i, 0f) * fwd + Vector3.up * 0.35f).normalized;
                if (!Physics.SphereCast(sky, 0.5f, cand, out _, 25f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    up = cand;
                }
            }
            // With no open heading the air and travel checks are skipped with only a log line, and
            // no Report is made for them.
            if (up == Vector3.zero)
            {
                Log.Info($"Lorviro test: {hero.Id} project mind in the air not checked: no open sky round the test spot");
                TeleportHelper.TeleportBody(body, spot + Vector3.up * 0.5f);  // back to her spot
                yield break;
            }
            AimCamera(body, up);
            // Six frames of aim before the cast let the direction settle.
            for (int i = 0; i < 6; i++)
            {
                body.inputBank.aimDirection = up;
                yield return null;
            }
            float y0 = body.footPosition.y;
            GenericSkill utility = body.skillLocator.utility;
            // Project mind is cast from the utility slot, reset first so it is ready.
            utility.Reset();
            utility.ExecuteIfReady();
            float peak = y0;
            // Without a CharacterModel, hiddenAll turns false on the first travel frame and
            // okTravel fails.
            CharacterModel cm = body.modelLocator && body.modelLocator.modelTransform
                ? body.modelLocator.modelTransform.GetComponent<CharacterModel>()
                : null;
            // Hidden and untouchable for the whole travel, not only for the frames a screenshot reached
            bool sawTravel = false;
            bool hiddenAll = true;
            bool untouchable = true;
            // The travel must take the time the state plans for it
            bool shotTravel = false;
            float travelStart = -1f, travelEnd = -1f, travelTime = 0f;
            EntityStateMachine weaponEsm = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
            // For 3.5 s each frame records the highest foot height and checks whether the Weapon
            // machine is in MindTravel.
            for (float s = 0f; s < 3.5f; s += Time.deltaTime)
            {
                body.inputBank.aimDirection = up;
                if (DevShots && s > 0.4f && s < 0.45f)
                {
                    Shot(hero.Id + "_mind_air");
                }
                peak = Mathf.Max(peak, body.footPosition.y);
                States.MindTravel tr = weaponEsm ? weaponEsm.state as States.MindTravel : null;
                if (tr != null)
                {
                    // The first travel frame fixes the start time and the planned travel time read
                    // from the state.
                    if (!sawTravel)
                    {
                        sawTravel = true;
                        travelStart = Time.time;
                        travelTime = tr.Time;
                    }
                    // hidden for every frame of the travel
                    if (!(cm && cm.invisibilityCount > 0))
                    {
                        hiddenAll = false;
                    }
                    if (!body.HasBuff(RoR2Content.Buffs.HiddenInvincibility))
                    {
                        untouchable = false;
                    }
                    if (DevShots && !shotTravel && Time.time - travelStart > travelTime * 0.5f)
                    {
                        // halfway through the travel
                        shotTravel = true;
                        Shot(hero.Id + "_mind_travel");
                    }
                }
                else if (sawTravel && travelEnd < 0f)
                {
                    travelEnd = Time.time;
                }
                yield return null;
            }
            Log.Info($"Lorviro test: {hero.Id} project mind in the air: from {y0:F1} up to {peak:F1} m");
            // The feet must climb more than 4 m above the cast height.
            bool okAir = peak - y0 > 4f;
            Report("mind-air", okAir, body.baseNameToken);
            if (!okAir)
            {
                why[0] += $"mind-air: rose only {peak - y0:F1} m; ";
            }
            // flown is -1 when travel never ended inside the window, which fails okTravel.
            float flown = travelEnd > 0f ? travelEnd - travelStart : -1f;
            // Seen, hidden and untouchable throughout, on time, and shown again afterwards
            bool okTravel = sawTravel && hiddenAll && untouchable &&
                            flown > 0f && Mathf.Abs(flown - travelTime) < 0.25f &&
                            cm && cm.invisibilityCount == 0;
            Log.Info($"Lorviro test: {hero.Id} project mind flight: seen {sawTravel}, hidden {hiddenAll}, untouchable {untouchable}, " +
                     $"took {flown:F2} s (planned {travelTime:F2}), shown again {cm && cm.invisibilityCount == 0}");
            Report("mind-travel", okTravel, body.baseNameToken);
            if (!okTravel)
            {
                why[0] += $"mind-travel: seen {sawTravel}, hidden {hiddenAll}, untouchable {untouchable}, " +
                          $"took {flown:F2}/{travelTime:F2} s; ";
            }
            // She is returned to the spot at rest so the next check starts on the ground.
            TeleportHelper.TeleportBody(body, spot + Vector3.up * 0.5f);
            if (body.characterMotor)
            {
                body.characterMotor.velocity = Vector3.zero;
            }
            yield return new WaitForSeconds(0.5f);
        }

        // Pocket: every air dash, a gun mid-reload refilled by the satchel, and Barrage's damage stacks.
        IEnumerator TestPocket(CharacterMaster master, HeroRow hero, string[] why)
        {
            why[0] = "";
            CharacterBody body = master.GetBody();
            HeroRuntime rt = body ? body.GetComponent<HeroRuntime>() : null;
            SkillRow gunRow = body ? Survivors.GunRow(body) : null;
            SkillRow barrage = Sheet.SkillsOf(hero.Id).FirstOrDefault(s => s.Kind == "barrage");
            // The runtime, the gun row and a Barrage row are all needed; without any one the check
            // stops.
            if (rt == null || gunRow == null || barrage == null)
            {
                why[0] = "pocket: no runtime, gun or Barrage; ";
                yield break;
            }
            KillTargets();
            EntityStateMachine esmW = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
            if (esmW)
            {
                esmW.SetNextStateToMain();
            }
            Vector3 fwd = arenaForward;
            // The arena's spot, or where she stands if none was recorded
            Vector3 spot = arena != Vector3.zero ? arena : body.footPosition;

            // ---- every air dash goes, and each one is the sheet's length ----
            // The dashes start 6 m up, in the air.
            int done = 0;
            // least starts at 99 so the first successful dash replaces it.
            float least = 99f;
            TeleportHelper.TeleportBody(body, spot + Vector3.up * 6f);
            // The loop makes one attempt more than AirDodges: with 2, dashes 1 and 2 must go and
            // dash 3 must be refused.
            for (int i = 0; i <= hero.AirDodges; i++)
            {
                if (body.characterMotor)
                {
                    body.characterMotor.velocity = Vector3.zero;
                    // Each attempt starts from rest with jumpCount set to maxJumpCount.
                    body.characterMotor.jumpCount = body.maxJumpCount;
                }
                AimCamera(body, fwd);
                for (int f = 0; f < 5; f++)
                {
                    body.inputBank.aimDirection = fwd;
                    yield return new WaitForFixedUpdate();
                }
                Vector3 p0 = body.corePosition;
                bool went = BillyAir.TryDodge(body);
                // After the dash time plus 0.1 s, only the horizontal move is measured, so falling
                // adds nothing.
                yield return new WaitForSeconds(hero.DodgeTime + 0.1f);
                Vector3 d = body.corePosition - p0;
                d.y = 0f;
                if (i < hero.AirDodges)
                {
                    if (went)
                    {
                        done++;
                        least = Mathf.Min(least, d.magnitude);
                    }
                    else
                    {
                        why[0] += $"air dash {i + 1}: refused; ";
                    }
                }
                else if (went)
                {
                    why[0] += $"air dash {i + 1}: allowed past airDodges {hero.AirDodges}; ";
                }
            }
            Log.Info($"Lorviro test: {hero.Id} air dash: {done}/{hero.AirDodges}, the shortest went {least:F1} m " +
                     $"(want about {hero.DodgeDistance:F0})");
            // The shortest dash must reach 60% of the sheet distance; DodgeDistance 10 needs at
            // least 6 m.
            if (done == hero.AirDodges && least < hero.DodgeDistance * 0.6f)
            {
                why[0] += $"air dash went only {least:F1} m; ";
            }
            Report("air-dash", done == hero.AirDodges && least >= hero.DodgeDistance * 0.6f, body.baseNameToken);

            // ---- satchel: a broken gun reloads at the blast ----
            TeleportHelper.TeleportBody(body, spot + Vector3.up * 0.5f);
            if (body.characterMotor)
            {
                body.characterMotor.velocity = Vector3.zero;
            }
            yield return new WaitForSeconds(0.8f);
            // An empty magazine with a reload begun stands for a gun mid-reload when the satchel
            // goes off.
            rt.Ammo = 0;
            rt.Reloading = false;
            rt.BeginReload(gunRow, 1f);      // an empty magazine, mid-reload
            yield return new WaitForSeconds(0.2f);
            // The satchel is cast from the special slot.
            GenericSkill u = body.skillLocator.special;
            u.Reset();
            u.ExecuteIfReady();
            yield return new WaitForSeconds(0.3f);
            // Passes when the reload has ended and the magazine holds exactly ClipSize.
            bool okR = !rt.Reloading && rt.Ammo == (int)gunRow.ClipSize;
            Log.Info($"Lorviro test: {hero.Id} satchel reload: reloading {rt.Reloading}, magazine {rt.Ammo}/{(int)gunRow.ClipSize}");
            if (!okR)
            {
                why[0] += $"satchel-reload: still reloading {rt.Reloading}, magazine {rt.Ammo}; ";
            }
            Report("satchel-reload", okR, body.baseNameToken);

            // ---- barrage amp: damage stacks ----
            yield return new WaitForSeconds(2.5f);
            CharacterBody t = Summon(body, spot + fwd * 9f + Vector3.up * 0.5f);
            if (!t)
            {
                why[0] += "barrage amp: no target; ";
                yield break;
            }
            targets.Add(t);
            if (t.master && t.master.inventory)
            {
                t.master.inventory.GiveItem(RoR2Content.Items.BoostHp, 200);
            }
            yield return new WaitForSeconds(0.5f);              // 0.5 s for the enemy to settle
            // dmg0 is the damage before any Barrage stack.
            float dmg0 = body.damage;

            Vector3 eye = body.inputBank.aimOrigin;
            Vector3 aim = (t.corePosition - eye).normalized;
            AimCamera(body, aim);
            GenericSkill gs = body.skillLocator.secondary;
            gs.Reset();
            gs.ExecuteIfReady();
            int stacks = 0;
            float dmg1 = dmg0;
            // Over the skill's duration plus 1.5 s, the highest stack count and the highest damage
            // are kept, with the aim held on the target.
            for (float s = 0f; s < barrage.Duration + 1.5f; s += Time.deltaTime)
            {
                if (t)
                {
                    body.inputBank.aimDirection = (t.corePosition - body.inputBank.aimOrigin).normalized;
                }
                stacks = Mathf.Max(stacks, Buffs.Count(body, barrage.Buff));
                dmg1 = Mathf.Max(dmg1, body.damage);
                yield return null;
            }
            BuffRow amp = Sheet.Buff(barrage.Buff);
            // With DamageAdd 0.1 and 3 stacks, mul is 1.3; an unknown buff gives 1.
            float mul = 1f + (amp != null ? amp.DamageAdd : 0f) * stacks;
            Log.Info($"Lorviro test: {hero.Id} barrage amp: {stacks} stacks, damage {dmg0:F1} -> {dmg1:F1} (want x{mul:F2})");
            // At least 2 stacks and half the expected gain are needed: for mul 1.3, dmg1 must
            // exceed dmg0 times 1.15.
            bool okB = stacks >= 2 && dmg1 > dmg0 * (1f + (mul - 1f) * 0.5f);
            if (!okB)
            {
                why[0] += $"barrage-amp: {stacks} stacks, damage {dmg0:F1} -> {dmg1:F1}; ";
            }
            Report("barrage-amp", okB, body.baseNameToken);
            // Stacks are cleared so they cannot raise damage in later checks.
            Buffs.Clear(body, barrage.Buff);
            KillTargets();
            yield return new WaitForSeconds(0.5f);
        }

        // Pain: enemy hits build attack-speed stacks and her own hit builds none, the cap holds,
        // spending takes three off, and one stack fades per buff duration.
        IEnumerator TestPain(CharacterMaster master, HeroRow hero, string[] why)
        {
            why[0] = "";
            CharacterBody body = master.GetBody();
            BuffRow buff = Sheet.Buff(hero.PassiveBuff);
            // The enemy, 6 m ahead of her facing, serves as the attacker for the hits.
            CharacterBody enemy = body ? Summon(body, body.footPosition + body.transform.forward * 6f + Vector3.up * 0.5f) : null;
            if (!body || buff == null || !enemy)
            {
                why[0] = "pain: no body, buff or enemy; ";
                yield break;
            }
            targets.Add(enemy);
            // Clearing stacks, a fixed update and RecalculateStats make baseSpeed her attack speed
            // with no Pain.
            Buffs.Clear(body, hero.PassiveBuff);
            yield return new WaitForFixedUpdate();
            body.RecalculateStats();
            float baseSpeed = body.attackSpeed;
            HealthComponent hc = body.healthComponent;
            // godMode is off so the hits register; each is 1 NonLethal damage with no proc, and
            // godMode goes back on after the last.
            hc.godMode = false;
            // HitsPerStack times 4 hits should build exactly 4 stacks; HitsPerStack 3 gives 12
            // hits.
            int hitsWanted = (int)hero.HitsPerStack * 4;
            for (int i = 0; i < hitsWanted; i++)
            {
                hc.TakeDamage(new DamageInfo
                {
                    attacker = enemy.gameObject,
                    inflictor = enemy.gameObject,
                    damage = 1f,
                    position = body.corePosition,
                    damageType = DamageType.NonLethal,
                    procCoefficient = 0f
                });
                yield return new WaitForFixedUpdate();
            }
            // her own hit must not add a stack
            hc.TakeDamage(new DamageInfo
            {
                attacker = body.gameObject,
                inflictor = body.gameObject,
                damage = 1f,
                position = body.corePosition,
                damageType = DamageType.NonLethal,
                procCoefficient = 0f
            });
            hc.godMode = true;
            yield return new WaitForFixedUpdate();
            body.RecalculateStats();
            int stacks = Buffs.Count(body, hero.PassiveBuff);
            // Each stack adds AttackSpeedBaseAdd of the levelled base speed: base 1.0 at level 1
            // with 0.05 per stack and 4 stacks expects baseSpeed plus 0.20, within 0.02.
            float want = baseSpeed + (body.baseAttackSpeed + body.levelAttackSpeed * (body.level - 1f)) * buff.AttackSpeedBaseAdd * stacks;
            Log.Info($"Lorviro test: {hero.Id} Pain: {hitsWanted} enemy hits + 1 own -> {stacks} stacks (want 4), " +
                     $"attack speed {baseSpeed:F2} -> {body.attackSpeed:F2} (want {want:F2})");
            if (stacks != 4)
            {
                why[0] += $"pain: {stacks} stacks after {hitsWanted} hits, want 4; ";
            }
            if (Mathf.Abs(body.attackSpeed - want) > 0.02f)
            {
                why[0] += $"pain: attack speed {body.attackSpeed:F2}, want {want:F2}; ";
            }

            // The cap, then spending three
            States.VictorPain.Add(body, hero.PassiveBuff, 20);
            yield return new WaitForFixedUpdate();
            int capped = Buffs.Count(body, hero.PassiveBuff);
            if (capped != (int)buff.MaxStacks)
            {
                why[0] += $"pain: {capped} stacks at the cap, want {buff.MaxStacks}; ";
            }
            States.VictorPain.RemoveOldest(body, hero.PassiveBuff, 3);
            yield return new WaitForFixedUpdate();
            int spent = Buffs.Count(body, hero.PassiveBuff);
            if (spent != capped - 3)
            {
                why[0] += $"pain: {spent} stacks after spending 3 of {capped}; ";
            }
            Log.Info($"Lorviro test: {hero.Id} Pain cap {capped}, after spending 3: {spent}");

            // One stack fades after the buff's duration
            yield return new WaitForSeconds(buff.Duration + 0.3f);
            body.RecalculateStats();
            int left = Buffs.Count(body, hero.PassiveBuff);
            float wantLeft = baseSpeed + (body.baseAttackSpeed + body.levelAttackSpeed * (body.level - 1f)) * buff.AttackSpeedBaseAdd * left;
            Log.Info($"Lorviro test: {hero.Id} Pain after {buff.Duration + 0.3f:F1} s: {spent} -> {left} stacks (want {spent - 1}), " +
                     $"attack speed {body.attackSpeed:F2} (want {wantLeft:F2})");
            if (left != spent - 1)
            {
                why[0] += $"pain: {left} stacks {buff.Duration:F0} s after {spent}, want {spent - 1} " +
                          $"(one fades every {buff.Duration:F0} s); ";
            }
            if (Mathf.Abs(body.attackSpeed - wantLeft) > 0.02f)
            {
                why[0] += $"pain: attack speed {body.attackSpeed:F2} after the decay, want {wantLeft:F2}; ";
            }
            // Stacks and the enemy are cleared so later checks start clean.
            Buffs.Clear(body, hero.PassiveBuff);
            KillTargets();
        }

        // How far from the hero the target stands for a skill
        internal static float TargetDistance(SkillRow row)
        {
            // The first rule that matches wins, so any primary-slot row gets 10 m whatever its
            // kind; kinds not listed get 6 m.
            if (row.Slot == "primary" || row.Kind == "ult_leap" || row.Kind == "phantom_strike" ||
                row.Kind == "krill_hop" || row.Kind == "banner_leap" || row.Kind == "mind_port")
            {
                return 10f;
            }
            if (row.Kind == "bat_combo" || row.Kind == "bashdown")
            {
                return 3.5f;
            }
            if (row.Kind == "aura_toggle")
            {
                return 3f;
            }
            if (row.Kind == "rake_arc")
            {
                return 5f;
            }
            return 6f;
        }

        // Telekinesis thrown out of bounds (HookRow wraith_oob_credit): an enemy she lifted that
        // dies in a kill zone dies as her kill, by the out-of-bounds damage.
        IEnumerator TestWraithThrowCredit(CharacterBody body, HeroRow hero, Vector3 fwd, Vector3 spot, string[] why)
        {
            SkillRow row = Sheet.SkillsOf(hero.Id).FirstOrDefault(s => s.Kind == "ult_telekinesis");
            // With no telekinesis row the check ends without a report.
            if (row == null) yield break;
            // A LemurianMaster 6 m ahead is the body to lift.
            CharacterBody t = SpawnVanilla("LemurianMaster", spot + fwd * 6f);
            if (!t) { why[0] += "throw-credit: no target spawned; "; yield break; }
            yield return new WaitForSeconds(0.3f);
            GameObject killer = null;
            bool oob = false;
            // Only the target's death counts; the last report on it wins.
            void OnDeath(DamageReport r)
            {
                // Only the target's deaths count; if several reports arrive, the last one sets
                // killer and oob.
                if (r == null || r.victimBody != t) return;
                killer = r.attacker;
                oob = (r.damageInfo.damageType.damageType & DamageType.OutOfBounds) != 0;
            }
            // The handler is hooked before the throw begins, so a death at any point of it is
            // seen.
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;
            WraithThrown.Begin(body, t, row, fwd);
            yield return new WaitForSeconds(0.2f);
            // A kill zone of its own, which the lifted body enters.
            MapZone zone = new GameObject("LorviroTestKillZone").AddComponent<MapZone>();
            Collider col = t ? t.GetComponent<Collider>() : null;
            if (col) zone.TryZoneStart(col);
            yield return new WaitForSeconds(0.3f);
            // The handler is unhooked and the zone destroyed 0.3 s later, so later deaths are not
            // recorded.
            GlobalEventManager.onCharacterDeathGlobal -= OnDeath;
            UnityEngine.Object.Destroy(zone.gameObject);
            // Passes only when her body is the killer and the killing damage carries the
            // OutOfBounds flag.
            bool ok = killer == body.gameObject && oob;
            Log.Info($"Lorviro test: {hero.Id} telekinesis out of bounds: killer {(killer ? killer.name : "none")}, out-of-bounds damage {oob}");
            // Report is called only on a pass; a failure is recorded only through why[0].
            if (ok) Report("telekinesis-oob-kill", true, body.baseNameToken);
            if (!ok) why[0] += $"throw-credit: killer {(killer ? killer.name : "none")}, out of bounds {oob}; ";
        }
    }
}
