using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DeadlockOfRain.Enemies;
using DeadlockOfRain.Sheets;
using HG;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Logger = UnityEngine.Logger;

namespace DeadlockOfRain
{
    public sealed partial class LorviroTest : MonoBehaviour
    {
        static DeadlockOfRain.Sheets.HeroRow[] Tested => Survivors.Released
            .Where(h => TestHeroes == null || TestHeroes.Contains(h.Id))
            .Where(h => !Broken.Contains(h.Id)).ToArray();
        /// <summary>
        /// Unlike Tested, this ignores TestHeroes, so it counts every released hero not marked
        /// broken.
        /// </summary>
        static int Expected => Survivors.Released.Count(h => !Broken.Contains(h.Id));

        public static bool Active => checksFile != null;

        /// <summary>Switches one part of the test off from the file, for running a single part on its own.</summary>
        public static bool Off(string part)
        {
            // Read once and cached. The list is set empty before the file is read, so a missing or
            // unreadable file leaves nothing switched off and is not tried again.
            if (offParts == null)
            {
                offParts = new List<string>();
                try
                {
                    var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorviro", "test");
                    // The first slug that has a file wins, and any later ones are ignored.
                    var file = Slugs.Select(s => Path.Combine(dir, s + ".json")).FirstOrDefault(File.Exists);
                    var match = file == null ? null : Regex.Match(File.ReadAllText(file), "\"off\"\\s*:\\s*\"([^\"]*)\"");
                    if (match != null && match.Success)
                    {
                        // Comma separated, trimmed, with empty entries dropped, so "melee,
                        // ranged," switches off "melee" and "ranged".
                        offParts = match.Groups[1].Value.Split(',').Select(p => p.Trim()).Where(p => p != "").ToList();
                    }
                    if (offParts.Count > 0) Log.Warn("Lorviro test mode: switched off " + string.Join(", ", offParts));
                }
                catch { }
            }
            // An exact, case-sensitive match against the names read from the file.
            return offParts.Contains(part);
        }

        private static int TrooperCards()
        {
            var pool = ClassicStageInfo.instance ? ClassicStageInfo.instance.monsterSelection : null;
            int n = 0;
            // Counts entries in the stage's monster list whose spawn card is a Trooper card. No
            // stage info counts as zero.
            if (pool != null) for (int i = 0; i < pool.Count; i++) if (Enemies.Enemies.Cards.Values.Contains(pool.GetChoice(i).value?.spawnCard)) n++;
            return n;
        }

        IEnumerator StagesRun(LocalUser user, Action<string, bool, string> Check)
        {
            var at = SceneCatalog.mostRecentSceneDef;
            // The stage the test starts on is expected to allow no Troopers and to list no Trooper
            // cards.
            Check("stages-untick", !TrooperDirector.StageAllowed && TrooperCards() == 0,
                $"{at?.cachedName}: allowed {TrooperDirector.StageAllowed}, {TrooperCards()} Trooper cards in its monster list");
            yield return GoTo(user, "blackbeach");
            Check("stages-untick-other", TrooperDirector.StageAllowed && TrooperCards() == 3,
                $"blackbeach: allowed {TrooperDirector.StageAllowed}, {TrooperCards()} Trooper cards");
            yield return GoTo(user, "skymeadow");
            Check("stages-tick", TrooperDirector.StageAllowed && TrooperCards() == 3,
                $"skymeadow (not a Lemurian stage): allowed {TrooperDirector.StageAllowed}, {TrooperCards()} Trooper cards");

            TrooperStages.Set(new string[0]);
            // Taken before leaving, this shows that clearing the list does not change the stage
            // already running.
            bool kept = TrooperDirector.StageAllowed;
            yield return GoTo(user, "blackbeach");
            Check("stages-none", kept && !TrooperDirector.StageAllowed && TrooperCards() == 0 && TrooperStages.Current().Count == 0,
                $"the running stage kept its Troopers {kept}; blackbeach after: allowed {TrooperDirector.StageAllowed}, {TrooperCards()} cards");

            // Puts back the list saved before the run, or "default" if none was saved.
            TrooperStages.Selected.Value = stagesBefore ?? "default";
            Log.Info("Lorviro test: stage list put back to '" + TrooperStages.Selected.Value + "'");
        }

        IEnumerator LineupTest(CharacterBody p, Vector3 side)
        {
            Put(p, arena);
            var made = new List<CharacterBody>();
            var rows = EnemyRow.All.Where(r => Enemies.Enemies.Masters.ContainsKey(r.Id)).ToList();
            int total = rows.Sum(r => r.Models.Length);
            int lineAt = 0;
            foreach (var r in rows)
            {
                for (int k = 0; k < r.Models.Length; k++, lineAt++)
                {
                    // The line is centred on the arena axis, 3.2 m apart. With five models the
                    // offsets run from -6.4 m to +6.4 m.
                    var e = SpawnEnemy(r.Id, arena + arenaForward * 13f + side * ((lineAt - (total - 1) / 2f) * 3.2f));
                    if (!e) continue;
                    made.Add(e);
                    yield return null;
                    var pick = EnemyLook.Of(e);
                    // k is the model's index within its row, so each model of a row is shown once.
                    if (pick) pick.Pick(k);
                    if (e.characterDirection) { e.characterDirection.forward = -arenaForward; e.characterDirection.moveVector = Vector3.zero; }
                }
            }
            if (p.inputBank) p.inputBank.aimDirection = arenaForward;
            // One shot of the whole line, then one per row from in front of it.
            yield return new WaitForSeconds(3f);
            Shot("trooper_lineup");
            for (int k = 0; k < rows.Count; k++)
            {
                int before = rows.Take(k).Sum(x => x.Models.Length);
                // This is the same formula evaluated at the middle of row k. With rows of 2 and 3
                // (total 5), row 1 has before = 3, giving 3 + 1 - 2 = 2, or 6.4 m.
                var at = arena + arenaForward * 13f + side * ((before + (rows[k].Models.Length - 1) / 2f - (total - 1) / 2f) * 3.2f);
                // The camera stands 7 m in front of the line, that is 6 m ahead of the arena
                // centre.
                Put(p, Ground(at - arenaForward * 7f));
                yield return new WaitForSeconds(1.5f);
                Shot("trooper_lineup_" + rows[k].Id);
            }
            Log.Info("enemy lineup: " + string.Join(", ", made.Select(e => $"{e.name} look {EnemyLook.Of(e)?.Shown}")));
            Clear();
            yield return new WaitForSeconds(1f);
        }

        /// <summary>Kills a whole lineup by their own offsets and watches each one tip over and be gone inside
        /// six seconds.</summary>
        IEnumerator DeathTest(CharacterBody p, Vector3 side, Action<string, bool, string> Check)
        {
            Put(p, arena);
            var rows = EnemyRow.All.Where(r => Enemies.Enemies.Masters.ContainsKey(r.Id)).ToList();
            var bodies = rows.Select((r, i) => SpawnEnemy(r.Id, arena + arenaForward * 8f + side * ((i - (rows.Count - 1) * 0.5f) * 3.5f)))
                             .Where(b => b).ToList();
            yield return new WaitForSeconds(2f);
            // The pieces are the model's own renderers and the rigs whose bones skin them. A physics body put on
            // one of those would move a bone on its own, so the bones are checked for rigidbodies as well.
            var watch = new List<(string, Transform, Transform[], Vector3[])>();
            foreach (var e in bodies)
            {
                var model = e.modelLocator ? e.modelLocator.modelTransform : null;
                // Only renderers active in the hierarchy count. Bones shared by several renderers
                // are kept once, and null bones are dropped.
                var bones = model ? model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .Where(r => r.gameObject.activeInHierarchy).SelectMany(r => r.bones).Where(x => x).Distinct().ToArray() : new Transform[0];
                watch.Add((EnemyTag.Of(e), model, bones, null));
                e.healthComponent.Suicide();
            }
            // The rest pose is taken a moment after the kill, so the first death frame counts as
            // the starting point for bone movement.
            yield return new WaitForSeconds(0.05f);
            // Measured from its own transform so it reads the same wherever the stage happens to have put it.
            for (int i = 0; i < watch.Count; i++)
            {
                var w = watch[i];
                // Bone positions are stored in the model's local space, and a missing bone or
                // model stores zero.
                watch[i] = (w.Item1, w.Item2, w.Item3, w.Item3.Select(x => x && w.Item2 ? w.Item2.InverseTransformPoint(x.position) : Vector3.zero).ToArray());
            }
            float moved = 0f, tipped = 0f, sankAt = -1f;
            bool boneBodies = false;
            float t0 = Time.time;
            bool shot1 = false, shot2 = false;
            var startY = watch.Select(w => w.Item2 ? w.Item2.position.y : 0f).ToArray();
            // The loop stops at six seconds, or earlier once every model has been destroyed.
            while (Time.time - t0 < 6f && watch.Any(w => w.Item2))
            {
                for (int i = 0; i < watch.Count; i++)
                {
                    var w = watch[i];
                    if (!w.Item2) continue;
                    for (int b = 0; b < w.Item3.Length; b++)
                        if (w.Item3[b]) moved = Mathf.Max(moved, Vector3.Distance(w.Item2.InverseTransformPoint(w.Item3[b].position), w.Item4[b]) * w.Item2.lossyScale.x);
                    if (w.Item3.Any(b => b && b.GetComponent<Rigidbody>())) boneBodies = true;
                    tipped = Mathf.Max(tipped, Vector3.Angle(w.Item2.up, Vector3.up));
                    var fade = w.Item2.GetComponent<EnemyFade>();
                    // Sunk a little below where it stood rather than checked against the floor itself.
                    if (fade && fade.Sinking && w.Item2.position.y < startY[i] - 0.5f && sankAt < 0f) sankAt = Time.time - t0;
                }
                if (!shot1 && Time.time - t0 > 0.6f) { shot1 = true; Shot("trooper_death_fallen"); }
                if (!shot2 && sankAt > 0f) { shot2 = true; Shot("trooper_death_sinking"); }
                yield return null;
            }
            float gone = Time.time - t0;
            bool allGone = watch.All(w => !w.Item2);
            // Passes only if no bone has a rigidbody, no bone strayed more than 0.3 m, some body
            // tipped at least 45 degrees, one sank, and all were gone within six seconds.
            Check("trooper-death-fade", !boneBodies && moved <= 0.3f && tipped >= 45f && sankAt > 0f && allGone && gone <= 6f,
                $"{watch.Count} killed: fell over {tipped:F0} degrees, sank through the floor at {sankAt:F1} s, gone at {gone:F1} s; bones moved on their own at most {moved:F2} m, rigidbodies on bones {boneBodies}");
            // The killed bodies are dropped from targets.
            foreach (var b in bodies) targets.Remove(b);
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>One at a time on someone who will not go anywhere, so the reach is shown exactly.</summary>
        IEnumerator MeleeTest(CharacterBody p, Vector3 side, Action<string, bool, string> Check)
        {
            Put(p, arena);
            notes.Clear();
            var t = SpawnEnemy("trooper_melee", arena + arenaForward * 20f, immovable: true);
            if (!t) { Check("trooper-melee", false, "could not spawn"); yield break; }
            yield return new WaitForSeconds(2f);
            var look = EnemyLook.Of(t);
            Check("enemy-look-spawned", look && look.Shown >= 0 && look.Animator && look.Animator.Has(Sheet.Enemy("trooper_melee").Idle),
                look ? $"look {look.Shown}, animator {(look.Animator ? look.Animator.Describe() : "none")}; "
                    + "looks " + (look.Looks == null ? "null" : look.Looks.Length.ToString()) + " "
                    + "[" + (look.Looks == null ? "" : string.Join(", ", look.Looks.Select(l => l == null ? "null"
                        : l.gameObject.name + (l.gameObject.activeSelf ? " on" : " off") + " anim " + (l.Animator ? "yes" : "no")))) + "] "
                    + "enabled " + look.enabled + " active " + look.isActiveAndEnabled
                    + " same as tag " + (t.GetComponent<EnemyTag>()?.Look == look)
                    : "no EnemyLook");
            Shot("trooper_melee_spawn");

            float start = Time.time;
            float closest = 99f;
            // s advances by one fixed step per WaitForFixedUpdate, so it follows simulated time
            // rather than frames.
            for (float s = 0; s < 12f; s += Time.fixedDeltaTime)
            {
                // The walk sideways flips every three seconds: side for 0–3 s, -side for 3–6 s,
                // and so on.
                walk = (Mathf.FloorToInt(s / 3f) % 2 == 0 ? side : -side) * 0.6f;
                closest = Mathf.Min(closest, Dist(p, t));
                // True on the first fixed step of each second, so the AI is logged about once a
                // second.
                if (Mathf.Repeat(s, 1f) < Time.fixedDeltaTime) LogAi(t, p);
                yield return new WaitForFixedUpdate();
            }
            walk = Vector3.zero;
            // The chase is twelve seconds; anything that started in that window counts.
            var swings = notes.Where(n => n.What == "swingstart" && n.T >= start).ToList();
            Check("trooper-melee-chase", closest <= 3.5f, $"closest {closest:F1} m to the walking target");
            Check("trooper-melee-swing", swings.Count > 0 && swings.All(n => n.Dist <= 4f), $"{swings.Count} swings, at {string.Join(", ", swings.Select(n => n.Dist.ToString("F1")))} m");

            // Standing still for the rest of the time: hits taken, and how far it wanders first.
            float hold = Time.time;
            Flat(t.footPosition);
            float wander = 0f;
            bool swingShot = false;
            for (float s = 0; s < 8f; s += 0.1f)
            {
                // The first two seconds are left out so that closing in is not counted as
                // wandering.
                if (s > 2f) wander = Mathf.Max(wander, Dist(p, t));
                // The 0.01 offset keeps summed 0.1 steps such as 0.4999 from missing a half-second
                // mark.
                if (Mathf.Repeat(s + 0.01f, 0.5f) < 0.1f) LogAi(t, p);
                if (!swingShot && Swinging(t))
                {
                    // catch the slash itself, a moment after it starts
                    swingShot = true;
                    // s does not advance during this wait, so taking the photo lengthens the hold
                    // by 0.35 s.
                    yield return new WaitForSeconds(0.35f);
                    LogAi(t, p);
                    Shot("trooper_melee_swinging");
                }
                yield return new WaitForSeconds(0.1f);
            }
            Shot("trooper_melee_hold");
            int hits = notes.Count(n => n.What == "hit" && n.T >= hold);
            Check("trooper-melee-hold", hits >= 3 && wander <= 4f, $"{hits} hits on the standing target in 8 s; farthest it stood {wander:F1} m");
            Clear();
            yield return new WaitForSeconds(1f);
        }

        /// <summary>Waits for it to come into range and fire, then walks away to see it follow, and comes back
        /// into its band to see it stop and fire again.</summary>
        IEnumerator RangedTest(CharacterBody p, Action<string, bool, string> Check)
        {
            Put(p, arena);
            notes.Clear();
            // It starts 50 m out, so it has to walk in before its first shot.
            var t = SpawnEnemy("trooper_ranged", arena + arenaForward * 50f, immovable: true);
            if (!t) { Check("trooper-ranged", false, "could not spawn"); yield break; }
            float start = Time.time, firstShot = -1f, nearest = 99f;
            while (Time.time - start < 25f)
            {
                var shot = notes.FirstOrDefault(n => n.What == "shot");
                if (shot.What != null && firstShot < 0f) firstShot = shot.Dist;
                // Once a shot has been seen, it waits at least eight seconds. Without a shot it
                // gives up at 25 s and firstShot stays -1, which fails the approach check.
                if (firstShot >= 0f && Time.time - start > 8f) break;
                yield return new WaitForSeconds(0.2f);
            }
            // A few more seconds of the target standing there, with a photo taken as it fires.
            bool shotShot = false;
            for (float s = 0; s < 5f; s += 0.2f)
            {
                nearest = Mathf.Min(nearest, Dist(p, t));
                if (!shotShot && Swinging(t))
                {
                    shotShot = true;
                    yield return new WaitForSeconds(0.3f);
                    LogAi(t, p);
                    Shot("trooper_ranged_shooting");
                }
                else if (Mathf.Repeat(s + 0.01f, 1f) < 0.2f) LogAi(t, p);
                yield return new WaitForSeconds(0.2f);
            }
            Shot("trooper_ranged_band");
            var shots = notes.Where(n => n.What == "shot").ToList();
            // The first shot must come between 14 and 31 m, and afterwards it must keep at least
            // 13 m away.
            Check("trooper-ranged-approach", firstShot >= 14f && firstShot <= 31f && nearest >= 13f, $"first shot at {firstShot:F1} m, nearest after {nearest:F1} m");
            Check("trooper-ranged-no-oor", shots.Count > 0 && shots.All(n => n.Dist >= 6.5f && n.Dist <= 31f), $"{shots.Count} shots, at {string.Join(", ", shots.Select(n => n.Dist.ToString("F0")))} m");

            // Move away in a straight line for as far as the chase reaches, and see whether it follows.
            // Measured on the ground, the way the chase does, so walking past where it stood to fire is not
            // mistaken for going away.
            var from = Flat(t.footPosition);
            // The target is put 40 m past the enemy along the arena axis, outside its firing band.
            Put(p, Ground(t.footPosition + arenaForward * 40f));
            float moved = 0f;
            for (float s = 0; s < 8f; s += 0.2f)
            {
                moved = Mathf.Max(moved, Vector3.Distance(from, Flat(t.footPosition)));
                yield return new WaitForSeconds(0.2f);
            }
            Check("trooper-ranged-follow", moved > 3f, $"moved {moved:F1} m after the target left the band ({Dist(p, t):F1} m now)");

            // And back again: stop in the band and see whether it stops and resumes.
            var stand = Flat(p.footPosition - t.footPosition).normalized;
            Put(p, Ground(t.footPosition + stand * 22f));
            yield return new WaitForSeconds(1.5f);
            float back = Time.time;
            // Measured on the ground rather than against the body the exact spot was taken from, which sits a
            // metre over it and counts a pivot in place as a step.
            var spot = Flat(t.footPosition);
            float drift = 0f;
            for (float s = 0; s < 5f; s += 0.2f)
            {
                drift = Mathf.Max(drift, Vector3.Distance(spot, Flat(t.footPosition)));
                yield return new WaitForSeconds(0.2f);
            }
            // The count starts from the teleport back, 1.5 s before back was taken.
            int backShots = notes.Count(n => n.What == "shot" && n.T >= back - 1.5f);
            Check("trooper-ranged-resume", backShots > 0 && drift <= 2f, $"{backShots} shots once back in range, moved {drift:F1} m meanwhile (at {Dist(p, t):F1} m)");
            Clear();
            yield return new WaitForSeconds(1f);
        }
    }
}
