/*
 * Runs an in-game self test of the trooper enemies. Run makes the local player invulnerable,
 * levels an arena toward the player's aim, and checks that the requested trooper bodies, looks,
 * spawn cards, lobby rule and family event exist. It then runs the scenario coroutines chosen by
 * TestEnemies, and each one reports through the same local Check callback. JoinerRun drives the
 * second client of a co-op test: it polls a step file, carries out each step (teleport and aim, or
 * fire a skill at the nearest monster) and answers through the ack file. MedicTest spawns a
 * damaged group around a trooper medic and checks its healing, effects, solo behaviour and death
 * orb, with shared fields such as arena, notes, seen and targets carrying state between the steps.
 */
using RoR2;
using DeadlockOfRain.Enemies;
using DeadlockOfRain.Sheets;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace DeadlockOfRain
{
  public sealed partial class LorviroTest : MonoBehaviour
  {
    private IEnumerator Run(LocalUser user)
    {
      // Both counters are captured by Check, and Check is passed down as a delegate, so every
      // sub-test adds to these same totals.
      int passed = 0;
      int total = 0;

      void Check(string name, bool ok, string detail)
      {
        total++;
        if (ok)
          passed++;
        Log.Info(string.Format("Lorviro test {0}: {1} - {2}", name, ok ? "pass" : "FAIL", detail));
      }

      // The local user must already have a body, because p is used without a check. enemyTarget
      // and arena are set before any spawn so that spawned enemies have a target and a place.
      CharacterBody p = user.cachedBody;
      enemyTarget = p;
      p.healthComponent.godMode = true;
      QuietStage();
      // The aim is flattened to the horizontal plane so the arena axes stay level. FindArena takes
      // the direction by ref and may change it.
      arenaForward = p.inputBank.aimDirection;
      arenaForward.y = 0f;
      arenaForward.Normalize();
      arena = FindArena(p.footPosition, ref arenaForward);
      Put(p, arena);
      // This is the horizontal axis at right angles to forward: facing (0,0,1) gives side =
      // (1,0,0).
      Vector3 side = Vector3.Cross(Vector3.up, arenaForward);

      // The mode words stages, lineup and testscene name no enemy, so they are dropped, and the
      // rest map to body keys, e.g. "melee" becomes "trooper_melee". A null TestEnemies counts as
      // an empty list here.
      List<string> missing = (TestEnemies ?? new List<string>())
        .Where(e => e != "stages" && e != "lineup" && e != "testscene")
        .Select(e => "trooper_" + e)
        .ToList()
        .Where(e => !Enemies.Enemies.Bodies.ContainsKey(e))
        .ToList();
      Check("enemies-built", missing.Count == 0, missing.Count == 0 ? string.Format("{0} built", Enemies.Enemies.Bodies.Count) : "missing " + string.Join(", ", missing));

      // Every built body is expected to have a ModelLocator with a model transform. A model
      // without an EnemyLook yields null, which is listed as "none" and fails the check.
      List<EnemyLook> looks = Enemies.Enemies.Bodies.Values
        .Select(b => b.GetComponent<ModelLocator>().modelTransform.GetComponent<EnemyLook>())
        .ToList();
      Check("enemy-looks", looks.All(l => l && l.Looks.Length == 2), string.Join(", ", looks.Select(l => l ? l.Looks.Length.ToString() : "none")) + " looks");

      // This is the current stage's monster selection, or null when the stage has no
      // ClassicStageInfo, in which case inPool stays 0.
      WeightedSelection<DirectorCard> pool = ClassicStageInfo.instance ? ClassicStageInfo.instance.monsterSelection : null;
      int inPool = 0;
      if (pool != null)
      {
        for (int k = 0; k < pool.Count; k++)
        {
          // The ?. stops an empty choice value from throwing. Only choices whose spawn card is one
          // of the trooper cards are counted.
          if (Enemies.Enemies.Cards.Values.Contains<SpawnCard>(pool.GetChoice(k).value?.spawnCard))
            inPool++;
        }
      }
      // The pool check only runs when the director allows troopers on this stage. It needs at
      // least one pool edit, and it needs every trooper card to be counted in this stage's list.
      if (TrooperDirector.StageAllowed)
      {
        Check("enemy-spawn-pool", TrooperDirector.StagesTouched > 0 && inPool == Enemies.Enemies.Cards.Count,
          string.Format("R2API pools touched {0}; {1}/{2} Trooper cards in this stage's monster list; costs ", TrooperDirector.StagesTouched, inPool, Enemies.Enemies.Cards.Count)
          + string.Join(", ", Enemies.Enemies.Cards.Select(kv => string.Format("{0} {1}", kv.Key, kv.Value.directorCreditCost))));
      }

      RuleChoiceDef choice = TrooperRule.Def != null && RoR2.Run.instance ? RoR2.Run.instance.ruleBook.GetRuleChoice(TrooperRule.Def) : null;
      // The rule must be on for this run, and its category must be the Troopers header placed
      // directly after the Karma category. If Karma is absent, FindIndex gives -1 and the check
      // passes only if Troopers is the first category.
      Check("troopers-lobby-rule",
        TrooperRule.Def != null && TrooperRule.OnThisRun() && TrooperRule.Def.category != null && TrooperRule.Def.category.displayToken == "DLR_RULE_HEADER_TROOPERS"
          && RuleCatalog.allCategoryDefs.IndexOf(TrooperRule.Def.category) == RuleCatalog.allCategoryDefs.FindIndex(c => c.displayToken == "RULE_HEADER_KARMA") + 1,
        TrooperRule.Def != null ? "Troopers box after Karma, this run: " + (choice?.localName ?? "?") : "no Troopers rule");
      Check("enemy-family", TrooperDirector.Family("troopers") != null, "Trooper family event made");
      // A point 500 m above the arena should have no monsters around it, so AlliesNear must come
      // back false there.
      Check("medic-spawn-gate", !MedicSpawnGate.AlliesNear(arena + Vector3.up * 500f), "a spot with no monsters near turns the Medic down");

      // testscene and stages are exclusive modes: each runs alone, adds the lobby counts to the
      // summary, and returns without Clear.
      if (TestEnemies.Contains("testscene"))
      {
        yield return TestSceneRun(Check);
        walk = Vector3.zero;
        Log.Info(string.Format("Lorviro test finished: enemies {0}/{1} checks passed", passed + lobbyPassed, total + lobbyTotal));
        yield break;
      }
      if (TestEnemies.Contains("stages"))
      {
        yield return StagesRun(user, Check);
        walk = Vector3.zero;
        Log.Info(string.Format("Lorviro test finished: enemies {0}/{1} checks passed", passed + lobbyPassed, total + lobbyTotal));
        yield break;
      }
      // The remaining modes can be combined, and they always run in this fixed order.
      if (TestEnemies.Contains("lineup"))
        yield return LineupTest(p, side);
      if (TestEnemies.Contains("melee"))
        yield return MeleeTest(p, side, Check);
      if (TestEnemies.Contains("ranged"))
        yield return RangedTest(p, Check);
      if (TestEnemies.Contains("medic"))
        yield return MedicTest(p, side, Check);
      // DeathTest runs once when any of the three combat modes was asked for.
      if (TestEnemies.Contains("melee") || TestEnemies.Contains("ranged") || TestEnemies.Contains("medic"))
        yield return DeathTest(p, side, Check);
      if (TestEnemies.Contains("melee"))
        yield return SoulOrbTest(p, Check);

      walk = Vector3.zero;
      Clear();
      Log.Info(string.Format("Lorviro test finished: enemies {0}/{1} checks passed", passed, total));
    }

    private IEnumerator JoinerRun()
    {
      // Before reading the profile, the joiner waits for the game to finish loading and for a
      // local user to exist, then picks the first hero row as the survivor.
      while (!RoR2Application.loadFinished)
        yield return null;
      LocalUser user = LocalUserManager.GetFirstLocalUser();
      while (user == null)
      {
        yield return null;
        user = LocalUserManager.GetFirstLocalUser();
      }
      user.userProfile.SetSurvivorPreference(Survivors.Defs[HeroRow.All[0].Id]);
      // last holds the step name plus its number, e.g. "fire3", so a step still sitting in the
      // file on later polls is not carried out twice.
      string last = "";
      int stepNo;
      while (true)
      {
        // Polling uses real time, so slowed or paused game time does not stall the joiner.
        yield return new WaitForSecondsRealtime(0.1f);
        string[] step = Get(StepFile);
        // Lines with fewer than two fields, a non-integer step number, or the step already handled
        // are skipped.
        if (step == null || step.Length < 2 || !int.TryParse(step[1], out stepNo) || step[0] + stepNo == last)
          continue;
        CharacterBody body = user.cachedBody;
        // "end" is handled even without a body. It writes stats|step|relayed effects|1 or 0 for
        // whether a remote shot was seen, then stops the coroutine.
        if (step[0] == "end")
        {
          last = step[0] + stepNo;
          Put(AckFile, string.Format("stats|{0}|{1}|{2}", stepNo, Relay.Received, seen.Contains("coop-remote-shot") ? 1 : 0));
          Log.Info(string.Format("Lorviro test: co-op joiner done: {0} relayed effects received", Relay.Received));
          yield break;
        }
        // Other steps need a body. last is not updated here, so the same step is tried again on
        // the next poll.
        if (!body)
          continue;
        last = step[0] + stepNo;
        // The player controller is switched off so its input does not overwrite the scripted aim.
        PlayerCharacterMasterController controller = user.cachedMaster ? user.cachedMaster.playerCharacterMasterController : null;
        if (controller && controller.enabled)
          controller.enabled = false;

        if (step[0] == "prep")
        {
          // The body leaves any vehicle before teleporting. It is placed half a metre above the
          // given spot with its velocity cleared.
          if (body.currentVehicle)
            body.currentVehicle.EjectPassenger(body.gameObject);
          Vector3 spot = V(step[2]);
          Vector3 aim = V(step[3]);
          TeleportHelper.TeleportBody(body, spot + Vector3.up * 0.5f, false);
          if (body.characterMotor)
            body.characterMotor.velocity = Vector3.zero;
          AimCamera(body, aim);
          // The aim is held for 15 frames before reporting ready, so the direction has settled
          // when the host moves on.
          for (int i = 0; i < 15; i++)
          {
            body.inputBank.aimDirection = aim;
            yield return null;
          }
          Put(AckFile, string.Format("ready|{0}", stepNo));
        }
        else if (step[0] == "fire")
        {
          // Field layout is fire|n|skill|seconds|label|near. For example, "fire|4|primary|2.5"
          // fires primary for 2.5 s, labelled "primary", at the monster nearest the body.
          string skill = step[2];
          float duration = float.Parse(step[3], CultureInfo.InvariantCulture);
          string label = step.Length > 4 ? step[4] : skill;
          Vector3 near = step.Length > 5 ? V(step[5]) : body.corePosition;

          // Nearest scans live monsters and keeps the one with the smallest squared distance to
          // near. It returns null when none are alive.
          CharacterBody Nearest()
          {
            CharacterBody best = null;
            float bestDist = float.MaxValue;
            foreach (TeamComponent member in TeamComponent.GetTeamMembers(TeamIndex.Monster))
            {
              CharacterBody candidate = member ? member.body : null;
              if (!candidate || !candidate.healthComponent.alive)
                continue;
              float dist = (candidate.corePosition - near).sqrMagnitude;
              if (dist < bestDist)
              {
                bestDist = dist;
                best = candidate;
              }
            }
            return best;
          }

          CharacterBody enemy = Nearest();
          Log.Info(string.Format("Lorviro test: co-op joiner fires {0}: at {1}, nearest enemy ", label, body.footPosition)
            + (enemy ? string.Format("{0:F1} m away", Vector3.Distance(enemy.corePosition, body.corePosition)) : "none")
            + string.Format(" ({0} monsters)", TeamComponent.GetTeamMembers(TeamIndex.Monster).Count));
          if (enemy)
          {
            float start = Time.unscaledTime;
            int steady = 0;
            // Aim settles for up to 5 real seconds, until the aim stays within 2 degrees for 5
            // frames in a row. Any larger miss resets the count.
            while (Time.unscaledTime - start < 5f && steady < 5)
            {
              Vector3 aim = (enemy.corePosition - body.inputBank.aimOrigin).normalized;
              AimCamera(body, aim);
              body.inputBank.aimDirection = aim;
              yield return null;
              steady = Vector3.Angle(body.inputBank.aimDirection, aim) < 2f ? steady + 1 : 0;
            }
            Log.Info(string.Format("Lorviro test: co-op joiner aim {0:F1} deg off the enemy", Vector3.Angle(body.inputBank.aimDirection, (enemy.corePosition - body.inputBank.aimOrigin).normalized)));
          }

          if (skill == "primary")
          {
            // fireBody and fireUntil are shared fields that only the primary path sets, and
            // fireBody is cleared again once the firing window ends.
            fireBody = body;
            fireUntil = Time.time + duration;
            body.skillLocator.primary.ExecuteIfReady();
          }
          else if (skill == "equipment")
          {
            body.requestEquipmentFire = true;
          }
          else
          {
            // Any skill name other than secondary or utility falls through to special. Reset is
            // called before ExecuteIfReady so the slot can fire.
            GenericSkill slot = skill == "secondary" ? body.skillLocator.secondary : skill == "utility" ? body.skillLocator.utility : body.skillLocator.special;
            slot.Reset();
            slot.ExecuteIfReady();
          }

          float fired = Time.time;
          int shots = 0;
          // For the whole window the aim follows the nearest monster, and the body is looked up
          // again each frame. Screenshots are taken 0.5 s and 1.4 s after firing, and only within
          // the duration.
          while (Time.time - fired < duration)
          {
            CharacterBody self = user.cachedBody;
            CharacterBody target = Nearest();
            if (self && target)
            {
              Vector3 dir = (target.corePosition - self.inputBank.aimOrigin).normalized;
              AimCamera(self, dir);
              self.inputBank.aimDirection = dir;
            }
            if (shots < 2 && Time.time - fired > new[] { 0.5f, 1.4f }[shots])
            {
              Shot(label + "_join" + (shots + 1));
              shots++;
            }
            yield return null;
          }
          // fireBody is cleared and "done" is written so the host can send the next step.
          fireBody = null;
          Put(AckFile, string.Format("done|{0}", stepNo));
        }
      }
    }

    private IEnumerator MedicTest(CharacterBody p, Vector3 side, Action<string, bool, string> Check)
    {
      Put(p, arena);
      notes.Clear();
      Vector3 spot = arena + arenaForward * 12f;
      // Three vanilla monsters and a melee trooper are placed around a point 12 m ahead, and any
      // that fail to spawn are dropped from the group.
      List<CharacterBody> group = new List<CharacterBody>
      {
        SpawnVanilla("BeetleMaster", spot + side * 3f),
        SpawnVanilla("LemurianMaster", spot - side * 3f),
        SpawnVanilla("BeetleMaster", spot + arenaForward * 3f),
        SpawnEnemy("trooper_melee", spot - arenaForward * 2f, false)
      }.Where(b => b).ToList();
      CharacterBody medic = SpawnEnemy("trooper_medic", spot + arenaForward * 6f, true);
      if (!medic || group.Count == 0)
      {
        Check("trooper-medic", false, "could not spawn the group");
        yield break;
      }
      MedicPulse pulse = medic.GetComponent<MedicPulse>();
      // Two seconds pass before measuring so the spawns can settle in.
      yield return new WaitForSeconds(2f);

      Dictionary<CharacterBody, float> healedBy = new Dictionary<CharacterBody, float>();

      // Heals are summed per body, and only while the handler is subscribed during the 8 s window
      // below.
      void OnHeal(HealthComponent healthComponent, float amount, ProcChainMask procChainMask)
      {
        CharacterBody healed = healthComponent ? healthComponent.body : null;
        if (!healed)
          return;
        healedBy.TryGetValue(healed, out float sum);
        healedBy[healed] = sum + amount;
      }

      HealthComponent.onCharacterHealServer += OnHeal;
      int pulsesBefore = pulse ? pulse.Pulses : 0;
      int ringsBefore = MedicFx.RingsShown;
      // Sixteen half-second ticks run. Each member above 40% health, the medic included, loses 5%
      // of full health per tick; e.g. 100 max drops 5 a tick until it is at or below 40, so there
      // is always something to heal.
      for (float t = 0f; t < 8f; t += 0.5f)
      {
        foreach (CharacterBody member in group.Append(medic))
        {
          if (member && member.healthComponent.alive && member.healthComponent.combinedHealthFraction > 0.4f)
          {
            member.healthComponent.TakeDamage(new DamageInfo
            {
              damage = member.healthComponent.fullHealth * 0.05f,
              position = member.corePosition,
              procCoefficient = 0f,
              damageColorIndex = DamageColorIndex.Default
            });
          }
        }
        // A small tolerance absorbs float drift in t. The screenshot is taken at 4 s, and the
        // group is logged once per whole second.
        if (Mathf.Abs(t - 4f) < 0.01f)
          Shot("trooper_medic_heal");
        if (Mathf.Repeat(t, 1f) < 0.01f && medic)
        {
          Log.Info("medic group: " + string.Join("; ", group.Select(b => b
            ? string.Format("{0} {1:P0} {2:F1} m", b.name, b.healthComponent.combinedHealthFraction, Vector3.Distance(b.corePosition, medic.corePosition))
            : "gone")) + string.Format("; medic at {0:F1}", medic.footPosition));
        }
        yield return new WaitForSeconds(0.5f);
      }
      HealthComponent.onCharacterHealServer -= OnHeal;

      List<string> notHealed = group.Where(b => !healedBy.ContainsKey(b)).Select(b => b.name).ToList();
      float selfHeal = 0f;
      if (healedBy.TryGetValue(medic, out float own))
        selfHeal = own;
      // When the medic has an affix buff, the HealNearbyController whose body attachment is the
      // medic is found.
      HealNearbyController healer = pulse && pulse.Affix
        ? FindObjectsOfType<HealNearbyController>().FirstOrDefault(c =>
          {
            NetworkedBodyAttachment attachment = c.GetComponent<NetworkedBodyAttachment>();
            return attachment && attachment.attachedBody == medic;
          })
        : null;
      // For example, a group of 4 with maxTargets 2 needs 2 healed, and with no healer found the
      // whole group must be healed. The medic's own healing must stay under 4% of its full health.
      int needed = healer ? Mathf.Min(group.Count, Mathf.Max(1, healer.maxTargets)) : group.Count;
      Check("trooper-medic-heal", group.Count - notHealed.Count >= needed && selfHeal < medic.healthComponent.fullHealth * 0.04f,
        string.Format("healed {0}/{1}, needed {2} ({3}); the Medic itself +{4:F0}",
          group.Count - notHealed.Count,
          group.Count,
          needed,
          string.Join(", ", group.Select(b => string.Format("{0} +{1:F0}", b.name, healedBy.TryGetValue(b, out float amount) ? amount : 0f))),
          selfHeal)
        + (notHealed.Count > 0 ? "; not healed: " + string.Join(", ", notHealed) : ""));

      // Pulses and rings are counted as deltas from their values before the damage window.
      int pulses = (pulse ? pulse.Pulses : 0) - pulsesBefore;
      int rings = MedicFx.RingsShown - ringsBefore;
      if (pulse && pulse.Affix)
      {
        HealNearbyController attached = FindObjectsOfType<HealNearbyController>().FirstOrDefault(c =>
        {
          NetworkedBodyAttachment attachment = c.GetComponent<NetworkedBodyAttachment>();
          return attachment && attachment.attachedBody == medic;
        });
        // The tether state is a private field, so it is read through reflection.
        bool tethered = attached && (bool)AccessTools.Field(typeof(HealNearbyController), "isTetheredToAtLeastOneObject").GetValue(attached);
        Check("trooper-medic-fx", medic.HasBuff(pulse.Affix) && attached && tethered,
          string.Format("Mending buff {0}, healer attachment {1}, tethered {2}, {3} seconds with someone to heal",
            medic.HasBuff(pulse.Affix),
            attached ? string.Format("yes (radius {0:F0} m, up to {1} at a time, {2:F2} x damage {3:F0} a second)", attached.radius, attached.maxTargets, attached.damagePerSecondCoefficient, medic.damage) : "no",
            tethered,
            pulses));
      }
      else
      {
        // Without an affix, at least 6 pulses are needed in 8 s, with rings at most one fewer than
        // pulses and at least one beam shown.
        Check("trooper-medic-fx", pulses >= 6 && rings >= pulses - 1 && MedicFx.BeamsShown > 0,
          string.Format("{0} pulses in 8 s, {1} rings and {2} beams shown here", pulses, rings, MedicFx.BeamsShown));
      }

      // Group members are taken out of targets before being killed, so the medic is left with
      // nobody to heal.
      foreach (CharacterBody member in group)
      {
        if (member && member.master)
        {
          targets.Remove(member);
          member.master.TrueKill();
        }
      }
      notes.Clear();
      float range = 0f;
      // Distance is sampled every 0.2 s for 14 s, but only the last sample is kept and checked
      // against the range of 9 to 32 m.
      for (float t = 0f; t < 14f; t += 0.2f)
      {
        range = Dist(p, medic);
        yield return new WaitForSeconds(0.2f);
      }
      Shot("trooper_medic_alone");
      // Shots are counted from the notes gathered since they were cleared above.
      int shots = notes.Count(n => n.What == "shot");
      Check("trooper-medic-alone", shots > 0 && range >= 9f && range <= 32f,
        string.Format("{0} shots with nobody to heal, standing {1:F1} m from the target", shots, range));
      // medic-orb is removed first so that only this death can satisfy the check. The damage is
      // ten times the medic's combined health, with the player as the attacker.
      seen.Remove("medic-orb");
      medic.healthComponent.TakeDamage(new DamageInfo
      {
        damage = medic.healthComponent.fullCombinedHealth * 10f,
        attacker = p.gameObject,
        position = medic.corePosition,
        procCoefficient = 0f
      });
      yield return new WaitForSeconds(1f);
      Check("trooper-medic-orb", seen.Contains("medic-orb"), "a healing orb dropped where it died");
      Clear();
    }
  }
}
