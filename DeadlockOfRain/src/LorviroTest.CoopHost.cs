/*
 * Runs the host side of a two-instance co-op check as one coroutine. It hosts a ClassicRun lobby,
 * announces its port and waits for a second player, then starts the run and turns the joined
 * player into each selected hero in turn. The host and the joiner take turns through a step file
 * and an ack file: the host writes prep, waits for a ready ack, places targets, writes fire, then
 * watches server damage and heal events until a done ack or a timeout. Each outcome goes through
 * Write, and a last end step collects what the joiner reported about relayed effects and shots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain
{
    public sealed partial class LorviroTest : MonoBehaviour
    {
        /// <summary>
        /// Every wait is a yield, so the game keeps running between steps. Each early yield break
        /// ends the test without sending the end step.
        /// </summary>
        private IEnumerator Run()
        {
            // Each run needs its own step files - a stale ack at a reused line would pass.
            Directory.CreateDirectory(coopDir);
            foreach (string stale in new[] { StepFile, AckFile })
                if (File.Exists(stale))
                    File.Delete(stale);

            // The content check below is taken only after the game reports that loading has
            // finished.
            while (!RoR2Application.loadFinished)
                yield return null;
            // This passes only when the cache is ready and every released hero has a built body.
            // With 3 of 4 heroes built it fails, but the test still goes on with those 3.
            Write("deadlock-content", DeadlockCache.Ready && Survivors.Bodies.Count == Survivors.Released.Length,
                $"cache ready={DeadlockCache.Ready}, heroes built={Survivors.Bodies.Count}/{Survivors.Released.Length}");
            if (Survivors.Bodies.Count == 0)
                yield break;

            yield return new WaitForSeconds(3f);
            // The first local user may not exist yet, so the loop polls it once per frame.
            LocalUser localUser = LocalUserManager.GetFirstLocalUser();
            while (localUser == null)
            {
                yield return null;
                localUser = LocalUserManager.GetFirstLocalUser();
            }
            // The host's profile is set to the survivor of the second hero row, so HeroRow.All
            // needs at least two rows.
            localUser.userProfile.SetSurvivorPreference(Survivors.Defs[HeroRow.All[1].Id]);

            RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 1;\"");
            float waitStart = Time.unscaledTime;
            // This waits at most 60 s for the pregame lobby. The outcome is judged right after,
            // whether or not it appeared.
            while (!PreGameController.instance && Time.unscaledTime - waitStart < 60f)
                yield return null;

            // Hosting counts only if the server is active and is not set to dontListen.
            bool coopHost = NetworkServer.active && !NetworkServer.dontListen;
            Write("coop-hosts", PreGameController.instance && coopHost,
                $"lobby={(bool)PreGameController.instance}, listening={coopHost}");
            LorviroJoin.AnnounceDirect(RoR2.Networking.NetworkManagerSystem.singleton.networkPort);
            waitStart = Time.unscaledTime;
            // This waits up to 600 s for a second network user.
            while (NetworkUser.readOnlyInstancesList.Count < 2 && Time.unscaledTime - waitStart < 600f)
                yield return null;
            // The joiner is the first user that is not local. It is null when nobody joined, and
            // Write receives it through Unity's object-to-bool conversion.
            NetworkUser joiner = NetworkUser.readOnlyInstancesList.FirstOrDefault(user => !user.isLocalPlayer);
            Write("coop-joined", joiner, $"{NetworkUser.readOnlyInstancesList.Count} player(s) in the lobby after 600 s");
            if (!joiner)
            {
                // When TestHeroes is null, every hero row counts toward the total.
                Log.Info($"Lorviro test finished: co-op 0/{TestHeroes?.Count ?? HeroRow.All.Length} heroes (nobody joined)");
                yield break;
            }
            yield return new WaitForSeconds(5f);

            // The host starts the run; both bodies must exist.
            Shot("coop_lobby_host");
            if (PreGameController.instance)
                RoR2.Console.instance.SubmitCmd(null, "pregame_start_run");
            waitStart = Time.unscaledTime;
            // This waits up to 120 s for the host body, the joiner's master and the joiner's body.
            while ((!localUser.cachedBody || !joiner.master || !joiner.master.GetBody()) && Time.unscaledTime - waitStart < 120f)
                yield return null;
            CharacterMaster joinerMaster = joiner.master;
            if (!joinerMaster || !joinerMaster.GetBody())
            {
                Write("coop-run", false, "the run did not start for both players");
                yield break;
            }
            Write("coop-run", true, null);
            yield return new WaitForSeconds(4f);

            // Any player still sitting in a vehicle is ejected before the arena is laid out.
            foreach (CharacterBody rider in new[] { localUser.cachedBody, joinerMaster.GetBody() })
                if (rider && rider.currentVehicle)
                    rider.currentVehicle.EjectPassenger(rider.gameObject);
            yield return new WaitForSeconds(3f);

            QuietStage();
            CharacterBody hostBody = localUser.cachedBody;
            hostBody.healthComponent.godMode = true;
            // The arena point is 14 m ahead along the host's aim. A ray cast from 30 m above it,
            // 80 m down, snaps it to world ground, and the raw point stays if nothing is hit.
            Vector3 spot = hostBody.footPosition + hostBody.inputBank.aimDirection.normalized * 14f;
            if (Physics.Raycast(spot + Vector3.up * 30f, Vector3.down, out RaycastHit ground, 80f, LayerIndex.world.mask))
                spot = ground.point;
            arena = spot;
            // The forward direction is flattened onto the horizontal plane, so the placements
            // below stay level.
            arenaForward = hostBody.inputBank.aimDirection;
            arenaForward.y = 0f;
            arenaForward.Normalize();
            // Cross(up, forward) points to the right of forward, so the host is placed 6 m to its
            // left and 0.5 m up.
            Vector3 side = Vector3.Cross(Vector3.up, arenaForward);
            TeleportHelper.TeleportBody(hostBody, arena - side * 6f + Vector3.up * 0.5f, false);
            yield return new WaitForSeconds(0.5f);

            fireBody = hostBody;
            fireUntil = Time.time + 2f;
            hostBody.skillLocator.primary.ExecuteIfReady();
            yield return new WaitForSeconds(2.5f);

            int step = 0;
            int passed = 0;
            string failures = "";
            // A hero is skipped when it has no built body, or when TestHeroes is set and does not
            // list it. && binds tighter than ||.
            foreach (HeroRow hero in HeroRow.All)
            {
                if (!Survivors.Bodies.ContainsKey(hero.Id) || TestHeroes != null && !TestHeroes.Contains(hero.Id))
                    continue;
                // The body is only swapped when the joiner is not already this hero, followed by
                // 2.5 s for the new body to appear.
                if (Survivors.HeroOf(joinerMaster.GetBody()) != hero.Id)
                {
                    joinerMaster.TransformBody(Survivors.Bodies[hero.Id].name);
                    yield return new WaitForSeconds(2.5f);
                }
                CharacterBody body = joinerMaster.GetBody();
                // A failed transform writes its check and moves on. That hero is not counted in
                // passed and adds nothing to failures.
                if (!body || Survivors.HeroOf(body) != hero.Id)
                {
                    Write("coop-" + hero.Id, false, "the joiner could not become " + hero.DisplayName);
                    continue;
                }
                body.healthComponent.godMode = true;

                int ok = 0;
                string heroFailures = "";
                // step counts across all heroes, so each prep and fire pair carries a unique
                // number. For example, the second tested hero's primary is step 6.
                foreach (string slot in new[] { "primary", "secondary", "utility", "special", "equipment" })
                {
                    step++;
                    SkillRow skill = Sheet.SkillOf(hero.Id, slot);
                    body = joinerMaster.GetBody();
                    // The joiner receives the arena point and forward direction, and the host
                    // waits up to 120 s for a ready ack with this step.
                    Put(StepFile, $"prep|{step}|{V(arena)}|{V(arenaForward)}");
                    yield return WaitAck("ready", step, 120f);
                    yield return new WaitForSeconds(0.5f);

                    KillTargets();
                    QuietStage();
                    Vector3 forward = arenaForward;
                    Vector3 right = Vector3.Cross(Vector3.up, forward);
                    float distance = TargetDistance(skill);
                    // There are two targets: one at the skill's target distance straight ahead,
                    // and one 1.5 m farther and 2 m to the right. Each is snapped down by a short
                    // ray from 2 m above.
                    foreach (Vector3 place in new[]
                             {
                                 body.footPosition + forward * distance,
                                 body.footPosition + forward * (distance + 1.5f) + right * 2f,
                             })
                    {
                        Vector3 at = place;
                        if (Physics.Raycast(place + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 8f, LayerIndex.world.mask))
                            at = hit.point;
                        CharacterBody summoned = Summon(body, at + Vector3.up * 0.5f);
                        if (summoned)
                        {
                            if (summoned.master && summoned.master.inventory)
                                summoned.master.inventory.GiveItem(RoR2Content.Items.BoostHp, 200);
                            targets.Add(summoned);
                        }
                    }

                    // The hero's equipment is put in the active slot with one charge, so the
                    // equipment slot has something to fire.
                    if (skill.Slot == "equipment")
                    {
                        Inventory inventory = body.inventory;
                        EquipmentDef equipment = Equipment.OfHero(skill.Hero);
                        if (inventory && equipment)
                        {
                            EquipmentState state = new EquipmentState(equipment.equipmentIndex, RoR2.Run.FixedTimeStamp.now, 1, false);
                            EquipmentLocation location = inventory.activeEquipmentLocation;
                            inventory.SetEquipment(ref state, ref location);
                        }
                    }

                    // godMode is dropped just long enough for a non-lethal, armor-bypassing hit of
                    // 40% of full health. At 500 full health that is 200 damage, which leaves room
                    // for a heal to show.
                    if (skill.Expect.Contains("self_heal"))
                    {
                        body.healthComponent.godMode = false;
                        body.healthComponent.TakeDamage(new DamageInfo
                        {
                            damage = body.healthComponent.fullHealth * 0.4f,
                            position = body.corePosition,
                            damageType = DamageType.NonLethal | DamageType.BypassArmor,
                            procCoefficient = 0f,
                        });
                        body.healthComponent.godMode = true;
                    }
                    yield return new WaitForSeconds(1f);

                    Log.Info($"Lorviro test: co-op {skill.Id}: joined player at {body.footPosition} (arena {arena}), targets "
                        + string.Join(", ", targets.Select(target =>
                            $"{target.name} {Vector3.Distance(target.footPosition, body.footPosition):0.0} m"))
                        + $" ({TeamComponent.GetTeamMembers(TeamIndex.Monster).Count} monsters)");

                    Effects fx = new Effects();
                    HashSet<CharacterBody> victims = new HashSet<CharacterBody>(targets);
                    // Primaries are watched for 6 s. Other skills get Duration + 1.5 clamped to
                    // 2.5..7 s, with a floor of 5 s for ult_swarm and ult_telekinesis. So Duration
                    // 0.5 gives 2.5, ult_swarm with Duration 2 gives 5, and Duration 8 gives 7.
                    float watch = skill.Slot == "primary"
                        ? 6f
                        : Mathf.Clamp(skill.Duration + 1.5f,
                            skill.Kind == "ult_swarm" || skill.Kind == "ult_telekinesis" ? 5f : 2.5f, 7f);
                    // Only damage from the joiner's body to one of the placed targets is counted,
                    // and only heals on that same body.
                    Action<DamageReport> onDamage = report =>
                    {
                        if (report.attackerBody == body && victims.Contains(report.victimBody))
                            fx.OnDamage(report);
                    };
                    Action<HealthComponent, float, ProcChainMask> onHeal = (healed, amount, procs) =>
                    {
                        if (healed.body == body)
                            fx.OnHeal(amount);
                    };
                    // The handlers are attached before the fire message goes out. They are removed
                    // in finally, so they come off however the watch loop ends.
                    GlobalEventManager.onServerDamageDealt += onDamage;
                    HealthComponent.onCharacterHealServer += onHeal;
                    Vector3 origin = body.corePosition;
                    // The joiner aims at the first living target, or at a point 6 m ahead if none
                    // is left.
                    CharacterBody aim = targets.FirstOrDefault(target => target && target.healthComponent.alive);
                    Vector3 aimAt = aim is null ? body.corePosition + arenaForward * 6f : aim.corePosition;
                    // The watch time is formatted with the invariant culture, so the joiner always
                    // reads a dot as the decimal point.
                    Put(StepFile, string.Format("fire|{0}|{1}|{2}|{3}|{4}", step, skill.Slot,
                        watch.ToString(CultureInfo.InvariantCulture), skill.Id, V(aimAt)));
                    float firedAt = Time.time;
                    int shots = 0;
                    try
                    {
                        // Each frame the effects are polled until a done ack or watch + 90 s. The
                        // loop stops early if the joiner has no body.
                        while (Time.time - firedAt < watch + 90f && !Acked("done", step))
                        {
                            CharacterBody current = joinerMaster.GetBody();
                            if (!current)
                                break;
                            fx.Poll(current, origin, targets);
                            // Equipment counts as charged once its charges hit 0 and the slot's
                            // cooldown is above 80% of the sheet value. For a 30 s cooldown that
                            // means more than 24 s.
                            if (skill.Slot == "equipment" && !fx.Charged && current.inventory)
                                fx.Charged = current.inventory.currentEquipmentState.charges == 0 && current.equipmentSlot
                                    && current.equipmentSlot.cooldownTimer > skill.Cooldown * 0.8f;
                            // The host takes two screenshots, at 0.7 s and 1.6 s after firing.
                            if (shots < 2 && Time.time - firedAt > new[] { 0.7f, 1.6f }[shots])
                            {
                                Shot(skill.Id + "_host" + (shots + 1));
                                shots++;
                            }
                            yield return null;
                        }
                    }
                    finally
                    {
                        GlobalEventManager.onServerDamageDealt -= onDamage;
                        HealthComponent.onCharacterHealServer -= onHeal;
                    }

                    List<string> missing = fx.Missing(skill);
                    // Equipment also fails when the cooldown was never seen.
                    if (skill.Slot == "equipment" && !fx.Charged)
                        missing.Add($"{skill.Cooldown:0} s cooldown");
                    Log.Info(string.Format("Lorviro test: co-op {0} (joined player): {1}, rat bites {2} -> {3}",
                        skill.Id, fx, RatSwarm.Bites,
                        missing.Count == 0 ? "ok" : "MISSING " + string.Join(", ", missing)));
                    if (missing.Count == 0)
                        ok++;
                    else
                        heroFailures = heroFailures + skill.Id + ": no " + string.Join(", ", missing) + "; ";
                    yield return new WaitForSeconds(0.5f);
                }

                // A hero passes only if all five slots had nothing missing.
                bool heroOk = ok == 5;
                Write("coop-" + hero.Id, heroOk, heroFailures);
                if (heroOk)
                    passed++;
                else
                    failures += heroFailures;
                KillTargets();
            }

            // The end step asks the joiner for its stats and waits up to 120 s for that ack.
            step++;
            Put(StepFile, $"end|{step}");
            yield return WaitAck("stats", step, 120f);
            // Field 2 of the ack is the joiner's relayed-effect count, and field 3 is "1" if the
            // joiner saw the host's shots. Missing fields fall back to 0 and false.
            string[] ack = Get(AckFile) ?? new string[0];
            int relayed = ack.Length > 2 ? int.Parse(ack[2]) : 0;
            bool joinerSaw = ack.Length > 3 && ack[3] == "1";
            // The host's side comes from the seen set, which must hold coop-remote-shot.
            bool hostSaw = seen.Contains("coop-remote-shot");
            Write("coop-shots-seen", hostSaw && joinerSaw,
                $"host saw the joiner's shots={hostSaw}, joiner saw the host's shots={joinerSaw}");
            Write("coop-effects-seen", relayed > 0,
                $"the joiner received {relayed} server effects (hit marks, stack bursts, strikes)");
            Log.Info($"Lorviro test finished: co-op {passed}/{TestHeroes?.Count ?? HeroRow.All.Length} heroes played by a joined player; joiner received {relayed} relayed effects");
            // Firing is cleared and the host's godMode is switched back off at the end.
            fireBody = null;
            if (hostBody)
                hostBody.healthComponent.godMode = false;
        }
    }
}
