/*
 * Kills three melee troopers in the arena one after another and checks the soul orb each leaves,
 * reporting each result through Check as a name, a pass flag and a detail string. The first orb is
 * tested for smoke colour, rising above the body, Neutral team, gold paid when shot, and sounds.
 * The second must survive blasts before ArmTime and break after it, and the third must fade
 * untouched with no money paid. Each check compares SoulOrb and DeathSmoke counters sampled before
 * and after, and each step takes the last live entry in SoulOrb.Live as its newest orb.
 */
using System;
using System.Collections;
using System.Linq;
using DeadlockOfRain.Enemies;
using RoR2;
using UnityEngine;


namespace DeadlockOfRain {
    public sealed partial class LorviroTest : MonoBehaviour {
        static IEnumerator SoulOrbTest(CharacterBody p, Action<string, bool, string> Check) {
            var row = SoulOrb.Row;
            // Without a row or body, only this single failed check is reported and the coroutine
            // ends.
            if (row == null || !SoulOrb.Body) { Check("trooper-soul-orb", false, "no soul orb built"); yield break; }
            Put(p, arena);
            yield return new WaitForSeconds(0.5f);
            var master = p.master;
            var enemy = SpawnEnemy("trooper_melee", arena + arenaForward * 7f, false);
            yield return new WaitForSeconds(1.5f);
            var look = EnemyLook.Of(enemy);
            // The wanted colour comes from the shown look index, clamped into SmokeColors, with
            // index 0 when there is no EnemyLook; a look index of 5 with three colours uses index
            // 2.
            var colour = Sheet.Color(row.SmokeColors[Mathf.Clamp(look ? look.Shown : 0, 0, row.SmokeColors.Length - 1)]);
            var smoke0 = DeathSmoke.Played;
            var orbs0 = SoulOrb.Spawned;
            var sounds0 = SoulOrb.Sounds;
            var at = enemy.footPosition;
            targets.Remove(enemy);
            enemy.healthComponent.Suicide();
            yield return new WaitForSeconds(0.4f);
            Shot("trooper_death_smoke");
            // Passes when smoke played since the snapshot and the summed per-channel gap from the
            // wanted colour is under 0.02; gaps of 0.01, 0.005 and 0 pass.
            Check("trooper-death-smoke", DeathSmoke.Played > smoke0
                && Mathf.Abs(DeathSmoke.LastColor.r - colour.r) + Mathf.Abs(DeathSmoke.LastColor.g - colour.g) + Mathf.Abs(DeathSmoke.LastColor.b - colour.b) < 0.02f,
                $"smoke {DeathSmoke.Played - smoke0}, colour {ColorUtility.ToHtmlStringRGB(DeathSmoke.LastColor)} for look {(look ? look.Shown : -1)} (want {ColorUtility.ToHtmlStringRGB(colour)})");

            // Halving RiseTime gives one shot mid-rise, and the extra 0.3 s lets the rise finish
            // before the orb is looked up.
            yield return new WaitForSeconds(row.RiseTime * 0.5f);
            Shot("trooper_soul_orb_rising");
            yield return new WaitForSeconds(row.RiseTime * 0.5f + 0.3f);
            // The o => o filter uses Unity's bool conversion, which is false for destroyed
            // objects, so only orbs still alive are taken.
            var orb = SoulOrb.Live.LastOrDefault(o => o);
            Shot("trooper_soul_orb");
            if (orb) {
                Put(p, Ground(orb.transform.position - arenaForward * 3f));
                yield return new WaitForSeconds(0.4f);
                Shot("trooper_soul_orb_close");
            }

            // rising and neutral are sampled before the hit, because the orb must be gone after
            // it.
            var rising = orb && orb.transform.position.y > at.y + SoulOrb.Row.Rise;
            var neutral = orb && orb.teamComponent && orb.teamComponent.teamIndex == TeamIndex.Neutral;
            var money0 = master ? master.money : 0u;
            if (orb) orb.healthComponent.TakeDamage(new DamageInfo { damage = 50f, attacker = p.gameObject, inflictor = p.gameObject,
                position = orb.corePosition, procCoefficient = 0f, damageColorIndex = DamageColorIndex.Default });
            yield return new WaitForSeconds(0.6f);
            // In the check, gained is cast to int and compared with Gold rounded, so a Gold of
            // 12.4 expects 12.
            var gained = master ? master.money - money0 : 0u;
            Check("trooper-soul-orb", SoulOrb.Spawned > orbs0 && rising && neutral && (int)gained == Mathf.RoundToInt(row.Gold) && !orb,
                $"orb spawned {SoulOrb.Spawned - orbs0}, above the body {rising}, Neutral {neutral}; shot: +{gained} money (want {row.Gold}), orb gone {!orb}");
            // When OrbModel is "none", no own mesh is required, but at least four sounds must have
            // played since the snapshot.
            Check("trooper-soul-orb-own", (row.OrbModel == "none" || SoulOrb.OwnMesh) && SoulOrb.Sounds - sounds0 >= 4,
                $"Deadlock's orb mesh {SoulOrb.OwnMesh}; orb sounds played {SoulOrb.Sounds - sounds0} (want 4: appear, hit, secure, counter), last {SoulOrb.LastSound}");

            // the second one: blasts on the chest before ArmTime leave it standing, one blast after breaks it
            var enemy2 = SpawnEnemy("trooper_melee", arena + arenaForward * 7f, false);
            yield return new WaitForSeconds(1.5f);
            targets.Remove(enemy2);
            var broken0 = SoulOrb.Broken;
            var money2 = master ? master.money : 0u;
            var at2 = enemy2.corePosition;
            enemy2.healthComponent.Suicide();
            // The three blasts, 0.12 s apart, all land within about 0.36 s of the death at the
            // body's chest. stillThere then requires an orb, no break and unchanged money.
            for (int h = 0; h < 3; h++) {
                yield return new WaitForSeconds(0.12f);
                new BlastAttack {
                    attacker = p.gameObject, inflictor = p.gameObject, teamIndex = TeamIndex.Player, position = at2,
                    radius = 6f, baseDamage = 500f, falloffModel = BlastAttack.FalloffModel.None, attackerFiltering = AttackerFiltering.NeverHitSelf,
                    procCoefficient = 0f, damageType = DamageType.Generic, crit = false
                }.Fire();
            }
            yield return new WaitForSeconds(0.1f);
            var orb2 = SoulOrb.Live.LastOrDefault(o => o);
            var stillThere = orb2 && SoulOrb.Broken == broken0 && master && master.money == money2;
            // After ArmTime plus 0.3 s, a single smaller blast at the orb's centre must raise
            // Broken by exactly one.
            yield return new WaitForSeconds(row.ArmTime + 0.3f);
            if (orb2) new BlastAttack {
                attacker = p.gameObject, inflictor = p.gameObject, teamIndex = TeamIndex.Player, position = orb2.corePosition,
                radius = 3f, baseDamage = 500f, falloffModel = BlastAttack.FalloffModel.None, attackerFiltering = AttackerFiltering.NeverHitSelf,
                procCoefficient = 0f, damageType = DamageType.Generic, crit = false
            }.Fire();
            yield return new WaitForSeconds(0.5f);
            Check("trooper-soul-orb-arm", stillThere && SoulOrb.Broken == broken0 + 1,
                $"three blasts on the chest in the first 0.4 s: orb still there {stillThere}; one blast after {row.ArmTime} s: broken {SoulOrb.Broken - broken0} (want 1)");

            // the third: never touched. It fades after ArmTime + Lifetime - Missed bumped, no money
            var enemy3 = SpawnEnemy("trooper_melee", arena + arenaForward * 7f, false);
            yield return new WaitForSeconds(1.5f);
            targets.Remove(enemy3);
            var missed0 = SoulOrb.Missed;
            var sounds3 = SoulOrb.Sounds;
            enemy3.healthComponent.Suicide();
            yield return new WaitForSeconds(0.8f);
            var orb3 = SoulOrb.Live.LastOrDefault(o => o);
            var money3 = master ? master.money : 0u;
            // The wait is capped at ArmTime + Lifetime + 2 s, so an orb that never fades fails the check
            // instead of hanging the coroutine.
            var tLive = Time.time;
            while (orb3 && Time.time - tLive < row.ArmTime + row.Lifetime + 2f) yield return null;
            // Adding back the 0.8 s already waited makes tFaded count from the kill. With ArmTime
            // 1 and Lifetime 5, the target is 6.6 s, so anything from 5.6 to 7.6 s passes.
            var tFaded = Time.time - tLive + 0.8f;
            Check("trooper-soul-orb-miss", !orb3 && SoulOrb.Missed > missed0 && master && master.money == money3
                && Mathf.Abs(tFaded - row.ArmTime - row.Lifetime - 0.6f) < 1f,
                $"unbroken orb gone after {tFaded:F1} s (can be hit after {row.ArmTime} s, lifetime {row.Lifetime}, 0.6 s fade), missed {SoulOrb.Missed - missed0}, money unchanged {(master ? master.money == money3 : false)}");
            // The last sound played must be MissSound, and at least two sounds must have played
            // since this kill.
            Check("trooper-soul-orb-deny", SoulOrb.LastSound == row.MissSound && SoulOrb.Sounds - sounds3 >= 2,
                $"unbroken orb: sounds {SoulOrb.Sounds - sounds3} (appear + deny), last {SoulOrb.LastSound} (want {row.MissSound})");
        }
    }
}
