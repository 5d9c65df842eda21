/*
 * Runs a damage benchmark that does nothing unless a config file exists. Init reads a few keys
 * from that file with a small text scanner and, when the file is present, creates a persistent
 * object whose Start coroutine drives the rest. Start waits for loading, launches a classic run,
 * can render portraits, searches the stage for a flat grid of dummy spots and then walks a list of
 * survivors through timed passes. OnDamage is hooked once in Start, while each Pass hooks OnSkill
 * and OnEquipment, drives the body's inputs every physics step and writes one line from the Tally
 * those handlers fill. The benchBody and tally fields are the state shared between Pass and the
 * handlers; the handlers return early while tally is null, so only the timed loop is counted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain;

// Damage benchmark: inert without bench.json in the local application data folder. It starts a run, summons a pack on flat
// ground, lets every survivor use its skills against it for timed passes and writes what was dealt to one file.
public sealed class DpsBench : MonoBehaviour
{
    /// <summary>
    /// True once Init has found the config file, because outFile is only assigned after that check.
    /// </summary>
    public static bool Active => outFile != null;

    /// <summary>
    /// The live dummies, by index; an entry may be null or dead until RefillPack summons it again.
    /// </summary>
    private readonly List<CharacterBody> pack = new List<CharacterBody>();
    /// <summary>
    /// Parallel to packMasters: index i pairs a spot with the master summoned there, and both lists
    /// are filled once in Start.
    /// </summary>
    private readonly List<Vector3> packSpots = new List<Vector3>();
    private readonly List<string> packMasters = new List<string>();
    /// <summary>
    /// Output path; null means the bench is off.
    /// </summary>
    private static string outFile;
    /// <summary>
    /// Length of each timed pass; a configured 0 skips the passes and leaves only portraits.
    /// </summary>
    private static float seconds = 30f;
    /// <summary>
    /// Comma-separated filter of hero ids or body names; empty means no filter.
    /// </summary>
    private static string only = "";
    /// <summary>
    /// Bodies whose primary is let go at regular intervals during a pass instead of being held
    /// throughout.
    /// </summary>
    private static readonly HashSet<string> ReleasePrimary = new HashSet<string> { "CaptainBody" };
    /// <summary>
    /// "all" takes every catalog survivor, "heroes" takes only hero bodies, and anything else pairs
    /// each hero with its analog.
    /// </summary>
    private static string survivorsMode = "";
    private static int repeat = 1;
    /// <summary>
    /// Folder for portrait images; empty skips portraits.
    /// </summary>
    private static string portraits = "";
    /// <summary>
    /// Ult mode: a bigger pack with a boss behind it, and only the equipment pass runs.
    /// </summary>
    private static bool ults;
    private const string UltBoss = "BeetleQueenMaster";
    /// <summary>
    /// Floor point the bench body is returned to, and the direction the pack grid extends from it.
    /// </summary>
    private Vector3 arena;
    private Vector3 forward;

    public static void Init()
    {
        try
        {
            // The config is read from LocalApplicationData\DeadlockOfRain\bench.json; without it
            // the method returns and nothing else in the class runs.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeadlockOfRain", "bench.json");
            if (!File.Exists(path))
            {
                return;
            }
            var json = File.ReadAllText(path);
            // Without an "out" key, results go to bench_results.txt beside the config file.
            outFile = Value(json, "out") ?? Path.Combine(Path.GetDirectoryName(path), "bench_results.txt");
            only = Value(json, "only") ?? "";
            portraits = Value(json, "portraits") ?? "";
            survivorsMode = Value(json, "survivors") ?? "";
            // A missing, unparsable, zero or negative repeat keeps the default of 1.
            if (int.TryParse(Value(json, "repeat"), out var rep) && rep > 0)
            {
                repeat = rep;
            }
            // Value stops at the first character that is not a digit or a dot, so "ults": true
            // yields "" and "ults": false also yields "". The regex sets those two apart: "" is
            // not "0", so true turns ults on, while an explicit false is caught by the regex. An
            // absent key or 0 keeps ults off.
            ults = (Value(json, "ults") ?? "0") != "0" && !System.Text.RegularExpressions.Regex.IsMatch(json, "\"ults\"\\s*:\\s*false");
            // Parsed with the invariant culture so "12.5" reads the same in every locale; negative
            // values are ignored.
            if (float.TryParse(Value(json, "seconds"), NumberStyles.Float, CultureInfo.InvariantCulture, out var length) && length >= 0)
            {
                seconds = length;
            }
            Log.Info($"DPS bench: {seconds}s passes, writing to {outFile}");
            // The host survives scene loads so the coroutine keeps running through the run's
            // transitions.
            var host = new GameObject("DeadlockOfRainDpsBench");
            DontDestroyOnLoad(host);
            host.AddComponent<DpsBench>();
        }
        catch (Exception e)
        {
            Log.Warn($"DPS bench off: {e.Message}");
        }
    }

    /// <summary>
    /// A minimal scanner for one key, not a JSON parser: it finds the first occurrence of the
    /// quoted key anywhere in the text and reads what follows its colon.
    /// </summary>
    private static string Value(string json, string key)
    {
        int i = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
        if (i < 0)
        {
            return null;
        }
        // Skips the colon and any whitespace after it.
        i = json.IndexOf(':', i) + 1;
        while (i < json.Length && char.IsWhiteSpace(json[i]))
        {
            i++;
        }
        // A quoted value runs to the next quote character, and the only escape it undoes is a
        // doubled backslash, so "C:\\bench" becomes C:\bench.
        if (i < json.Length && json[i] == '"')
        {
            int end = json.IndexOf('"', i + 1);
            return json.Substring(i + 1, end - i - 1).Replace("\\\\", "\\");
        }
        int start = i;
        // An unquoted value is the run of digits and dots, so -5 yields "" and 3.5s yields "3.5".
        while (i < json.Length && (char.IsDigit(json[i]) || json[i] == '.'))
        {
            i++;
        }
        return json.Substring(start, i - start);
    }

    /// <summary>
    /// Every result line is logged and also appended to the output file; a failed append is only
    /// logged.
    /// </summary>
    private static void Write(string line)
    {
        Log.Info("DPS bench: " + line);
        try
        {
            File.AppendAllText(outFile, line + Environment.NewLine);
        }
        catch (Exception e)
        {
            Log.Warn(e.Message);
        }
    }

    /// <summary>
    /// Before summoning a new pack, the old one is killed with TrueKill, so each pass starts
    /// against fresh, full-health dummies at the same spots.
    /// </summary>
    private void SpawnPack()
    {
        foreach (var old in pack)
        {
            if (old && old.master)
            {
                old.master.TrueKill();
            }
        }
        pack.Clear();
        for (int i = 0; i < packSpots.Count; i++)
        {
            // Summon may return null; the entry is kept so its index stays aligned with packSpots,
            // and RefillPack retries it.
            pack.Add(Summon(packMasters[i], packSpots[i]));
        }
    }

    /// <summary>
    /// Replaces each dummy that is missing, has no health component or is dead, at its own spot, so
    /// the pack keeps its size and layout.
    /// </summary>
    private void RefillPack()
    {
        for (int i = 0; i < pack.Count; i++)
        {
            if (!pack[i] || !pack[i].healthComponent || !pack[i].healthComponent.alive)
            {
                pack[i] = Summon(packMasters[i], packSpots[i]);
            }
        }
    }

    private static CharacterBody Summon(string masterName, Vector3 at)
    {
        // An unknown master name gives null here, and the caller stores it as an empty slot.
        var prefab = MasterCatalog.FindMasterPrefab(masterName);
        if (!prefab)
        {
            return null;
        }
        // Summoned on the monster team, with the team member limit ignored so a full 31-dummy pack
        // can exist.
        var summon = new MasterSummon
        {
            masterPrefab = prefab,
            position = at,
            rotation = Quaternion.identity,
            teamIndexOverride = TeamIndex.Monster,
            ignoreTeamMemberLimit = true,
        }.Perform();
        if (!summon)
        {
            return null;
        }
        // With every BaseAI disabled the dummies neither move nor attack, which keeps their
        // positions on the grid.
        foreach (var ai in summon.GetComponents<RoR2.CharacterAI.BaseAI>())
        {
            ai.enabled = false;
        }
        // A sturdy dummy, so the measurement is of the attacker and not of the dummy dying
        if (summon.inventory)
        {
            // A thousand stacks of BoostHp are given through the summoned master's inventory.
            summon.inventory.GiveItem(RoR2Content.Items.BoostHp, 1000);
        }
        return summon.GetBody();
    }

    // What the body with the running bench dealt, in damage and in percent of its own damage stat
    private void OnDamage(DamageReport r)
    {
        // The bench body's damage to itself is never counted.
        if (tally == null || r == null || !benchBody || !r.victimBody || r.victimBody == benchBody)
        {
            return;
        }
        // Damage counts when the bench body dealt it, or when it came from a minion whose owner
        // master is the bench body's master.
        if (r.attackerBody != benchBody && !(r.attackerMaster && r.attackerMaster.minionOwnership && r.attackerMaster.minionOwnership.ownerMaster == benchBody.master))
        {
            return;
        }
        // damageInfo.damage is used when the report has one, and damageDealt only otherwise.
        float dealt = r.damageInfo != null ? r.damageInfo.damage : r.damageDealt;
        tally.Raw += dealt;
        // Damage as a percent of the attacker's damage stat: a 24 hit with a damage stat of 12
        // adds 200. Mathf.Max guards a stat below 1.
        tally.Pct += dealt / Mathf.Max(1f, benchBody.damage) * 100f;
        tally.Hits++;
        // A set, so a dummy hit many times counts once, while a refilled dummy is a new body and
        // counts again.
        tally.Victims.Add(r.victimBody);
        // Only champion victims add to BossPct, which in practice means the ult-mode boss.
        if (r.victimBody.isChampion)
        {
            tally.BossPct += dealt / Mathf.Max(1f, benchBody.damage) * 100f;
        }
    }

    private CharacterBody benchBody;
    private Tally tally;

    // Counts skills that actually activated, not the presses
    private void OnSkill(GenericSkill s)
    {
        if (tally == null || !benchBody || !s)
        {
            return;
        }
        // Any skill that is not one of the four slot skills maps to -1 and is not counted.
        SkillLocator x = benchBody.skillLocator;
        int slot = s == x.primary
            ? 0 : s == x.secondary
            ? 1 : s == x.utility
            ? 2 : s == x.special
            ? 3 : -1;
        if (slot >= 0)
        {
            tally.Uses[slot]++;
        }
    }

    /// <summary>
    /// Equipment uses go into the fifth counter, and only for the bench body's own slot.
    /// </summary>
    private void OnEquipment(EquipmentSlot slot, EquipmentIndex index)
    {
        if (tally != null && benchBody && slot && slot.characterBody == benchBody)
        {
            tally.Uses[4]++;
        }
    }

    /// <summary>
    /// The whole benchmark runs as one coroutine, from menu to results; every wait below keeps the
    /// steps in order.
    /// </summary>
    private IEnumerator Start()
    {
        while (!RoR2Application.loadFinished)
        {
            yield return null;
        }
        try
        {
            // Clears earlier results once, before any Write appends; a failure here is ignored.
            File.WriteAllText(outFile, "");
        }
        catch { }

        yield return new WaitForSeconds(3f);
        // Polls every frame until a local user exists, since the profile is needed to pick a
        // survivor.
        LocalUser user = LocalUserManager.GetFirstLocalUser();
        while (user == null)
        {
            yield return null;
            user = LocalUserManager.GetFirstLocalUser();
        }
        // Commando is picked so the run starts with a known body; other survivors come later
        // through TransformBody.
        user.userProfile.SetSurvivorPreference(SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.FindBodyPrefab("CommandoBody")));
        RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0;\"", false);
        // Each wait below has a cap, 60 s for the lobby and 120 s for the body, so the coroutine
        // cannot stall forever.
        float t0 = Time.unscaledTime;
        while (!PreGameController.instance && Time.unscaledTime - t0 < 60f)
        {
            yield return null;
        }
        yield return new WaitForSeconds(2f);
        if (PreGameController.instance)
        {
            RoR2.Console.instance.SubmitCmd(null, "pregame_start_run", false);
        }
        t0 = Time.unscaledTime;
        while ((user.cachedBody == null || !Run.instance) && Time.unscaledTime - t0 < 120f)
        {
            yield return null;
        }
        // A run that never produced a body ends the bench with one FAILED line.
        if (!user.cachedBody)
        {
            Write("FAILED: the run did not start");
        }
        else
        {
            yield return new WaitForSeconds(4f);
            // Difficulty is set on the live run, so every pass below fights at Hard.
            Run.instance.selectedDifficulty = DifficultyIndex.Hard;
            var body = user.cachedBody;
            // A body still in a vehicle is ejected before it gets moved.
            if (body.currentVehicle)
            {
                body.currentVehicle.EjectPassenger(body.gameObject);
            }
            yield return new WaitForSeconds(2f);
            LorviroTest.QuietStage();

            // Portraits come before the passes and reuse the same body as their anchor.
            if (portraits != "")
            {
                yield return Portraits(user.cachedBody);
            }
            if (seconds <= 0f)
            {
                Write("DPS bench finished");
            }
            else
            {
            var near = user.cachedBody;
            Vector3 feet = near.footPosition;
            // The aim direction flattened onto the ground gives the heading that all candidate
            // arenas are measured from.
            Vector3 fwd = near.inputBank.aimDirection;
            fwd.y = 0f;
            fwd.Normalize();
            // Several headings at two distances, until one holds a whole flat grid of pack spots
            List<Vector3> spots = null;
            int tries = 0;
            // The grid is 3×4 = 12 spots, or 5×6 = 30 in ult mode, which also allows twice the
            // height difference per spot.
            int rows = ults ? 5 : 3;
            int cols = ults ? 6 : 4;
            int want = rows * cols;
            float tol = ults ? 4f : 2f;
            List<Vector3> best = null; // the most complete grid, used for the ult pack when no heading holds all of it
            Vector3 bestArena = default, bestFwd = default;
            Vector3 probe;
            Quaternion aimYaw;
            // Up to 16 tries: h 0–7 test eight headings 45° apart at 14 m, and h 8–15 repeat them
            // at 30 m. For example, h = 10 is 90° at 30 m.
            for (int h = 0; h < 16 && spots == null; h++)
            {
                tries = h + 1;
                aimYaw = Quaternion.Euler(0, 45 * (h % 8), 0);
                probe = aimYaw * fwd * (h < 8 ? 14f : 30f);
                Vector3 up = feet + probe + Vector3.up * 30f;
                // Finds the floor by casting from 30 m above the probe point, down as far as 80 m.
                if (Physics.Raycast(up, Vector3.down, out var floor, 80f, LayerIndex.world.mask))
                {
                    Vector3 at = floor.point;
                    Vector3 aimFwd = aimYaw * fwd;
                    // Sideways axis for the columns, perpendicular to the heading.
                    Vector3 side = Vector3.Cross(Vector3.up, aimFwd);
                    List<Vector3> found = new List<Vector3>();
                    for (int r = 0; r < rows; r++)
                    {
                        for (int c = 0; c < cols; c++)
                        {
                            // Rows begin 10 m ahead and lie 2.5 m apart. Columns are centred on
                            // the heading: with 4 columns the offsets are -3.75, -1.25, 1.25 and
                            // 3.75 m.
                            Vector3 from = at + aimFwd * (10f + r * 2.5f) + side * ((c - (cols - 1) / 2f) * 2.5f) + Vector3.up * 5f;
                            // A spot counts when the ground under it lies within tol of the arena
                            // floor height.
                            if (Physics.Raycast(from, Vector3.down, out var ground, 15f, LayerIndex.world.mask) && Mathf.Abs(ground.point.y - at.y) <= tol)
                            {
                                if (!ults)
                                {
                                    Vector3 eye = at + Vector3.up * 1.5f;
                                    Vector3 target = ground.point + Vector3.up * 1f;
                                    // Outside ult mode, a spot that world geometry hides from 1.5
                                    // m above the arena is dropped.
                                    if (Physics.Linecast(eye, target, LayerIndex.world.mask))
                                    {
                                        continue; // a wall between
                                    }
                                }
                                found.Add(ground.point);
                            }
                        }
                    }
                    // The first heading that yields the whole grid wins; otherwise the most
                    // complete grid so far is remembered.
                    if (found.Count == want)
                    {
                        spots = found;
                        arena = at;
                        forward = aimFwd;
                    }
                    else if (best == null || found.Count > best.Count)
                    {
                        best = found;
                        bestArena = at;
                        bestFwd = aimFwd;
                    }
                }
            }
            // Ult mode can accept a grid that is 80% complete, that is 24 of 30. The missing spots
            // are copies of the found spots, shifted 1.25 m sideways in order: with 26 found,
            // best[0] to best[3] are copied.
            if (spots == null && ults && best != null && best.Count >= want * 0.8f)
            {
                Write($"arena: no spot holds all {want}; using the best ({best.Count}) and filling in {want - best.Count} beside its spots");
                spots = new List<Vector3>(best);
                arena = bestArena;
                forward = bestFwd;
                Vector3 beside = Vector3.Cross(Vector3.up, forward);
                int f = 0;
                while (spots.Count < want)
                {
                    spots.Add(best[f % best.Count] + beside * 1.25f);
                    f++;
                }
            }
            // Outside ult mode, anything short of a complete grid fails the stage.
            if (spots == null)
            {
                Write("FAILED: no flat spot with a clear view of the pack on this stage");
            }
            else
            {
            // The bench body is moved to the arena before the pack's spots are recorded.
            TeleportHelper.TeleportBody(near, arena + Vector3.up * 0.5f, false);
            yield return new WaitForSeconds(0.5f);
            for (int k = 0; k < rows * cols; k++)
            {
                // k walks the grid row by row: rr is the row and c the column.
                int rr = k / cols, c = k % cols;
                packSpots.Add(spots[k] + Vector3.up * 0.5f);
                // Outside ult mode, the Beetles sit at row 1, columns 0 and 3, and at row 2,
                // columns 1 and 2: 4 Beetles and 8 Lemurians. In ult mode every third spot is a
                // Beetle, giving 10 Beetles and 20 Lemurians.
                packMasters.Add(ults ? (k % 3 == 2 ? "BeetleMaster" : "LemurianMaster") : rr == 1 && (c == 0 || c == 3) || rr == 2 && (c == 1 || c == 2) ? "BeetleMaster" : "LemurianMaster");
            }
            if (ults)
            {
                // A boss behind the pack
                Vector3 queenAt = arena + forward * (10f + rows * 2.5f + 5f);
                // The boss goes 5 m beyond the last row, 27.5 m ahead with 5 rows. It is dropped
                // to the floor when a ray finds one and is appended as the last pack entry.
                if (Physics.Raycast(queenAt + Vector3.up * 20f, Vector3.down, out var queenFloor, 60f, LayerIndex.world.mask))
                {
                    queenAt = queenFloor.point;
                }
                packSpots.Add(queenAt + Vector3.up * 0.5f);
                packMasters.Add(UltBoss);
            }
            Write($"arena: spot {tries} of 16 tried, all {rows * cols} pack spots flat and in clear view");
            Write($"setup: difficulty {Run.instance.selectedDifficulty}, pack {packSpots.Count} ({packMasters.Count(m => m == "LemurianMaster")} Lemurians, {packMasters.Count(m => m == "BeetleMaster")} Beetles{(ults ? ", 1 Beetle Queen" : "")}) at 10-{10f + rows * 2.5f:F0} m, {seconds}s per pass{(ults ? " (ults only)" : "")}");

            // One damage hook serves all passes; OnDamage ignores everything while no tally is
            // running.
            GlobalEventManager.onServerDamageDealt += OnDamage;
            var master = user.cachedMaster;
            var pcmc = master.GetComponent<PlayerCharacterMasterController>();
            // Commando leads every list except "heroes" outside ult mode, which gives a fixed
            // reference row.
            List<string> survivors = survivorsMode != "heroes" || ults ? new List<string> { "CommandoBody" } : new List<string>();
            if (survivorsMode == "all")
            {
                // Every survivor in the game whose expansion is enabled
                foreach (var def in SurvivorCatalog.orderedSurvivorDefs)
                {
                    if (!def || def.hidden || !def.bodyPrefab)
                    {
                        continue;
                    }
                    // Survivors whose expansion is off in this run are skipped and noted in the
                    // results.
                    var required = def.bodyPrefab.GetComponent<RoR2.ExpansionManagement.ExpansionRequirementComponent>();
                    if (required && required.requiredExpansion && !Run.instance.IsExpansionEnabled(required.requiredExpansion))
                    {
                        Write($"skipped {def.bodyPrefab.name}: its expansion is not enabled");
                        continue;
                    }
                    // The filter compares full body names such as "CommandoBody"; names are split
                    // on commas exactly, with no trimming.
                    if (only == "" || only.Split(',').Contains(def.bodyPrefab.name))
                    {
                        if (!survivors.Contains(def.bodyPrefab.name))
                        {
                            survivors.Add(def.bodyPrefab.name);
                        }
                    }
                }
            }
            else
            {
            // Only heroes that have a registered body take part; the filter here compares hero
            // ids.
            foreach (var hero in Sheets.HeroRow.All)
            {
                if (!Survivors.Bodies.ContainsKey(hero.Id))
                {
                    continue;
                }
                if (only != "" && !only.Split(',').Contains(hero.Id))
                {
                    continue;
                }
                if (survivorsMode == "heroes" || ults)
                {
                    survivors.Add(Survivors.Bodies[hero.Id].name);
                }
                else
                {
                    // The survivor a hero was built on goes first, so both are on the same report
                    var analog = Sheets.StatRow.All.FirstOrDefault(r => r.Hero == hero.Id)?.Analog;
                    // The analog is added only if it names a real body and is not already listed,
                    // so a shared analog runs once.
                    if (!string.IsNullOrEmpty(analog) && analog != "none" && !survivors.Contains(analog) && BodyCatalog.FindBodyPrefab(analog))
                    {
                        survivors.Add(analog);
                    }
                    survivors.Add(Survivors.Bodies[hero.Id].name);
                }
            }
            }
            // Each repeat runs the whole survivor list again.
            for (int rep = 1; rep <= repeat; rep++)
            {
                if (repeat > 1)
                {
                    Write($"run {rep}");
                }
            foreach (var bodyName in survivors)
            {
                // A "(Clone)" suffix is removed before comparing names, and the body is
                // transformed only when it differs, followed by a 1.5 s settle.
                if (master.GetBody() == null || master.GetBody().name.Replace("(Clone)", "") != bodyName)
                {
                    master.TransformBody(bodyName);
                    yield return new WaitForSeconds(1.5f);
                }
                // Stats and skill names are written only in the first repeat and never in ult
                // mode.
                if (rep == 1 && !ults)
                {
                    WriteStats(bodyName);
                }
                if (rep == 1 && !ults)
                {
                    WriteSkills(master.GetBody(), bodyName);
                }
                // In "all" mode, only Commando and hero bodies get an equipment pass.
                bool equip = survivorsMode != "all" || bodyName == "CommandoBody" || Survivors.HeroOf(master.GetBody()) != null;
                foreach (var slot in new[] { "all", "primary", "secondary", "utility", "special", "equipment" })
                {
                    if (slot == "equipment" && !equip)
                    {
                        continue;
                    }
                    // Ult mode runs only the equipment pass.
                    if (ults && slot != "equipment")
                    {
                        continue;
                    }
                    // The label drops "Body", so CommandoBody is reported as Commando.
                    yield return Pass(master, pcmc, bodyName.Replace("Body", ""), slot);
                }
            }
            }
            // After the last pass the damage hook is removed, player control is restored and the
            // pack is killed.
            GlobalEventManager.onServerDamageDealt -= OnDamage;
            if (pcmc)
            {
                pcmc.enabled = true;
            }
            foreach (var p in pack)
            {
                if (p && p.master)
                {
                    p.master.TrueKill();
                }
            }
            Write("DPS bench finished");
            }
            }
        }
    }

    // The body's level-1 numbers, in the invariant culture
    private void WriteStats(string bodyName)
    {
        // Reads the prefab's base stats, not the live body's, so level-ups and items during passes
        // do not change them.
        var prefab = BodyCatalog.FindBodyPrefab(bodyName);
        var b = prefab?.GetComponent<CharacterBody>();
        if (!b)
        {
            return;
        }
        // Formatted in the invariant culture so decimals always use a dot.
        Write(string.Format(
            CultureInfo.InvariantCulture,
            "stats {0}: name {1}, health {2} +{3}, regen {4} +{5}, armor {6}, damage {7} +{8}, speed {9}, jumps {10}, crit {11}",
            bodyName.Replace("Body", ""),
            Language.GetString(b.baseNameToken),
            b.baseMaxHealth,
            b.levelMaxHealth,
            b.baseRegen,
            b.levelRegen,
            b.baseArmor,
            b.baseDamage,
            b.levelDamage,
            b.baseMoveSpeed,
            b.baseJumpCount,
            b.baseCrit));
    }

    // Which skill each slot has
    private void WriteSkills(CharacterBody body, string bodyName)
    {
        // Semicolons and equals signs in skill names are replaced, so the slot=name; layout of the
        // line stays unambiguous.
        string N(GenericSkill g) => g && g.skillDef ? Language.GetString(g.skillDef.skillNameToken).Replace(";", ",").Replace("=", "-") : "none";
        if (!body || !body.skillLocator)
        {
            return;
        }
        SkillLocator s = body.skillLocator;
        Write($"skills {bodyName.Replace("Body", "")}: primary={N(s.primary)}; secondary={N(s.secondary)}; utility={N(s.utility)}; special={N(s.special)}");
    }

    private static void KillMinions(CharacterMaster owner)
    {
        // A copy of the master list is walked, so masters removed from the live list during the
        // loop do not disturb it. Only masters owned by this one are killed.
        foreach (var other in CharacterMaster.readOnlyInstancesList.ToList())
        {
            if (other && other != owner && other.minionOwnership && other.minionOwnership.ownerMaster == owner)
            {
                other.TrueKill();
            }
        }
    }

    // --- Portraits ----------------------------------------------------------------------------------------------------

    private void Render(GameObject go, string name, Color rim, bool figure, Vector3 origin)
    {
        // Fallback bounds, a small box 1 m above origin, used when nothing drawable is found.
        Bounds bounds = new Bounds(origin + Vector3.up, Vector3.one * 0.1f);
        bool any = false;
        foreach (var r in go.GetComponentsInChildren<Renderer>())
        {
            // Only enabled, active mesh-like renderers frame the shot; particles, trails and lines
            // are left out of the bounds.
            if (r.enabled && r.gameObject.activeInHierarchy && !(r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer))
            {
                if (!any)
                {
                    bounds = r.bounds;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(r.bounds);
                }
            }
        }
        Log.Info($"portrait {name}: {go.GetComponentsInChildren<Renderer>(true).Length} renderers, {(any ? $"bounds {bounds.size}" : "none drawn")}");
        if (figure)
        {
            // A figure's bounds are shrunk by 2.2, which brings the camera in closer.
            bounds = new Bounds(bounds.center, bounds.size / 2.2f);
        }
        // At least 0.3 m, so a tiny or empty model still gets a sensible distance.
        float size = Mathf.Max(0.3f, bounds.size.y);
        Vector3 towards = Quaternion.Euler(0f, figure ? 30f : 22f, 0f) * Vector3.back; // a three-quarter view
        // The 28° field of view gives a 14° half-angle, so the height with margin fits: size 2
        // gives 1.24 / tan 14° ≈ 4.97 m, plus the depth extent.
        float distance = size * 0.62f / Mathf.Tan(14f * Mathf.Deg2Rad) + bounds.extents.z;
        Vector3 target = bounds.center;
        var lights = new List<GameObject>();
        Vector3 right = Vector3.Cross(Vector3.up, -towards).normalized;
        // A warm key light, a cool fill light and two rim lights in the given colour. Each is
        // placed relative to the target and scaled by size.
        Light(target + towards * size * 2f - right * size * 1.5f + Vector3.up * size * 2f, new Color(1f, 0.92f, 0.82f), 1.6f, 0f, LightType.Directional);
        Light(target + towards * size * 1.2f + right * size * 1.2f + Vector3.up * size * 0.3f, new Color(0.75f, 0.82f, 1f), 6f, size * 4f, LightType.Point);
        Light(target - towards * size * 0.7f + right * size * 0.8f + Vector3.up * size * 0.4f, rim, 16f, size * 2.5f, LightType.Point);
        Light(target - towards * size * 0.7f - right * size * 0.8f + Vector3.up * size * 0.6f, rim, 12f, size * 2.5f, LightType.Point);
        var camera = new GameObject("PortraitCamera").AddComponent<Camera>();
        if (Camera.main)
        {
            // Copies the main camera's settings first, when there is one, before the fixed
            // overrides below.
            camera.CopyFrom(Camera.main);
        }
        camera.transform.position = target + towards * distance + Vector3.up * size * (figure ? 0.25f : 0.05f);
        camera.transform.rotation = Quaternion.LookRotation(target - camera.transform.position);
        camera.fieldOfView = 28f;
        camera.nearClipPlane = 0.05f;
        // The far plane reaches just past the subject, which keeps distant scenery out of the
        // image.
        camera.farClipPlane = distance + size * 4f;
        camera.clearFlags = CameraClearFlags.SolidColor;
        // Figures render square at 800×800 and bodies tall at 1200×1500; the aspect ratio is set
        // to match.
        int width = figure ? 800 : 1200, height = figure ? 800 : 1500;
        RenderTexture rt = new RenderTexture(width, height, 24);
        camera.targetTexture = rt;
        camera.aspect = (float)width / height;
        Texture2D tex = new Texture2D(width, height, TextureFormat.RGB24, false);
        try
        {
        // Renders twice on solid black and then solid white, writing name_black.png and
        // name_white.png into the portraits folder.
        foreach (var (backdrop, tag) in new[] { (Color.black, "black"), (Color.white, "white") })
        {
            camera.backgroundColor = backdrop;
            camera.Render();
            RenderTexture.active = rt;
            tex.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            tex.Apply();
            RenderTexture.active = null;
            File.WriteAllBytes(Path.Combine(portraits, $"{name}_{tag}.png"), tex.EncodeToPNG());
        }
        }
        finally
        {
        // Runs even if rendering or writing throws, so the camera, textures and lights never
        // remain in the scene.
        camera.targetTexture = null;
        Destroy(rt);
        Destroy(camera.gameObject);
        Destroy(tex);
        foreach (var l in lights)
        {
            Destroy(l);
        }
        }

        // Every light it creates goes into lights, which is how the finally block finds it.
        void Light(Vector3 at, Color c, float intensity, float range, LightType type = LightType.Point)
        {
            var lightObject = new GameObject("PortraitLight");
            lightObject.transform.position = at;
            lightObject.transform.rotation = Quaternion.LookRotation(target - at);
            var light = lightObject.AddComponent<UnityEngine.Light>();
            light.type = type;
            light.color = c;
            light.intensity = intensity;
            light.range = range;
            light.renderMode = LightRenderMode.ForcePixel;
            lights.Add(lightObject);
        }
    }

    /// <summary>
    /// One timed measurement of one body in one mode, ending in one result line. The tally exists
    /// only between setup and the end of the loop.
    /// </summary>
    private IEnumerator Pass(CharacterMaster master, PlayerCharacterMasterController pcmc, string who, string mode)
    {
        var body = master.GetBody();
        if (!body)
        {
            Write($"{who} {mode}: no body");
            yield break;
        }
        // The bench body is put in god mode so it keeps going for the whole pass.
        body.healthComponent.godMode = true;
        if (pcmc)
        {
            // Player control is switched off, so only the inputs pushed below reach the body.
            pcmc.enabled = false;
        }
        TeleportHelper.TeleportBody(body, arena + Vector3.up * 0.5f, false);
        if (body.characterMotor)
        {
            body.characterMotor.velocity = Vector3.zero;
        }
        // Each pass gets a fresh pack at the same spots.
        SpawnPack();

        yield return new WaitForSeconds(1f);
        var l = body.skillLocator;
        // Reset is called on each slot skill before measuring, so every pass starts its skills the
        // same way.
        foreach (var skill in new[] { l.primary, l.secondary, l.utility, l.special })
        {
            if (skill)
            {
                skill.Reset();
            }
        }
        bool equipmentPressed = mode == "equipment";
        var inventory = body.inventory;
        if (inventory)
        {
            // A hero gets its own equipment and any other body gets the BFG. A hero with no
            // equipment gets none.
            var def = Equipment.OfHero(Survivors.HeroOf(body)) ?? (Survivors.HeroOf(body) == null ? RoR2Content.Equipment.BFG : null);
            var loc = inventory.activeEquipmentLocation;
            // Outside the equipment pass, the slot is set to None so equipment cannot add damage
            // to a skill pass.
            inventory.SetEquipment(new EquipmentState(equipmentPressed && def ? def.equipmentIndex : EquipmentIndex.None, Run.FixedTimeStamp.now, 1, false), ref loc);
        }
        // Minions left from the previous pass are killed, so their damage is not counted here.
        KillMinions(master);
        benchBody = body;
        body.onSkillActivatedServer += OnSkill;
        EquipmentSlot.onServerEquipmentActivated += OnEquipment;
        // From here on the handlers count, until tally is cleared after the loop.
        tally = new Tally();
        float start = Time.time, refill = 0f;
        // One step per physics update, until seconds of game time have passed or the body
        // disappears.
        for (int f = 0; Time.time - start < seconds; f++)
        {
            body = master.GetBody();
            if (body)
            {
                var input = body.inputBank;
                CharacterBody nearest = null;
                float best = float.MaxValue;
                // Picks the nearest living dummy by squared distance.
                foreach (var p in pack)
                {
                    if (p && p.healthComponent && p.healthComponent.alive)
                    {
                        float d = (p.corePosition - body.corePosition).sqrMagnitude;
                        if (d < best)
                        {
                            best = d;
                            nearest = p;
                        }
                    }
                }
                if (nearest && input)
                {
                    input.aimDirection = (nearest.corePosition - input.aimOrigin).normalized;
                    // The camera is aimed only every 10th step.
                    if (f % 10 == 0)
                    {
                        LorviroTest.AimCamera(body, input.aimDirection);
                    }
                    input.moveVector = Vector3.zero;
                }
                // Secondary, utility, special and equipment are pressed on even steps and released
                // on odd ones, so each press arrives as a new press.
                bool half = f % 2 == 0;
                if (input)
                {
                    // A charged primary is held and let go every 36th frame so it fires
                    bool primaryPressed = mode == "all" || mode == "primary";
                    // A body in ReleasePrimary has its primary released every 36th step, which
                    // lets a held charge fire.
                    if (ReleasePrimary.Contains(body.name.Replace("(Clone)", "")) && f % 36 == 0)
                    {
                        primaryPressed = false;
                    }
                    input.skill1.PushState(primaryPressed);
                    input.skill2.PushState((mode == "all" || mode == "secondary") && half);
                    input.skill3.PushState((mode == "all" || mode == "utility") && half);
                    input.skill4.PushState((mode == "all" || mode == "special") && half);
                    input.activateEquipment.PushState(equipmentPressed && half);
                }
                // Back to the centre when it strays, in the main state only
                var state = RoR2.EntityStateMachine.FindByCustomName(body.gameObject, "Body");
                if (state && state.state is EntityStates.GenericCharacterMain)
                {
                    // Being more than 4 m (16 squared) from the arena sends the body back, but
                    // only while it is not in a BillyAir combo.
                    if ((body.footPosition - arena).sqrMagnitude > 16f && !BillyAir.InCombo(body))
                    {
                        TeleportHelper.TeleportBody(body, arena + Vector3.up * 0.5f, false);
                        if (body.characterMotor)
                        {
                            body.characterMotor.velocity = Vector3.zero;
                        }
                    }
                }
            }
            else
            {
                break;
            }
            // Dead dummies are replaced at most once per second of game time.
            if (Time.time >= refill)
            {
                refill = Time.time + 1f;
                RefillPack();
            }
            yield return new WaitForFixedUpdate();
        }
        // Clearing tally first stops the handlers at once, before the hooks are removed.
        var measured = tally;
        tally = null;
        if (body)
        {
            body.onSkillActivatedServer -= OnSkill;
        }
        EquipmentSlot.onServerEquipmentActivated -= OnEquipment;
        // All inputs are released on whatever body exists now, so nothing carries over into the
        // wait or the next pass.
        var bodyNow = master.GetBody();
        if (bodyNow && bodyNow.inputBank)
        {
            bodyNow.inputBank.skill1.PushState(false);
            bodyNow.inputBank.skill2.PushState(false);
            bodyNow.inputBank.skill3.PushState(false);
            bodyNow.inputBank.skill4.PushState(false);
            bodyNow.inputBank.activateEquipment.PushState(false);
        }
        // Rates divide by seconds, with a floor of 0.1: Raw 9000 over 30 s is 300.0/s, and Pct
        // 3000 is 100%/s. The Q column is equipment uses.
        Write($"{who} {mode}: raw {measured.Raw:F0} ({measured.Raw / Mathf.Max(0.1f, seconds):F1}/s), {measured.Pct:F0}% of damage ({measured.Pct / Mathf.Max(0.1f, seconds):F0}%/s), hits {measured.Hits}, enemies hit {measured.Victims.Count}, uses M1 {measured.Uses[0]} M2 {measured.Uses[1]} Shift {measured.Uses[2]} R {measured.Uses[3]} Q {measured.Uses[4]}, level {(bodyNow ? bodyNow.level : 0):F0}, damage stat {(bodyNow ? bodyNow.damage : 0):F1}" + (ults ? $", boss {measured.BossPct:F0}%" : ""));
        // A pause between passes.
        yield return new WaitForSeconds(2.5f);
    }

    /// <summary>
    /// The counters of one pass, filled by the three event handlers.
    /// </summary>
    private sealed class Tally
    {
        public double Raw, Pct, BossPct;
        public int Hits;
        /// <summary>
        /// Distinct bodies hit during the pass.
        /// </summary>
        public readonly HashSet<CharacterBody> Victims = new HashSet<CharacterBody>();
        /// <summary>
        /// Indexes 0–3 are primary, secondary, utility and special, and index 4 is equipment.
        /// </summary>
        public readonly int[] Uses = new int[5];
    }

    /// <summary>
    /// Collects one render job per model, then renders the placed_punch skill effects, all 400 m
    /// above the given body.
    /// </summary>
    private IEnumerator Portraits(CharacterBody near)
    {
        Directory.CreateDirectory(portraits);
        Vector3 origin = near.transform.position + Vector3.up * 400f;
        // Each job is an output name, an object to instantiate, a rim colour and whether to frame
        // it as a small figure.
        var jobs = new List<(string name, GameObject prefab, Color rim, bool figure)>();
        foreach (var hero in Sheets.HeroRow.All)
        {
            Color rim = Sheet.Color(hero.PrimaryColor);
            // The hero's display prefab, lit with the hero's primary colour.
            if (Survivors.Defs.TryGetValue(hero.Id, out var def) && def.displayPrefab)
            {
                jobs.Add((hero.Id, def.displayPrefab, rim, false));
            }
            var analog = Sheets.StatRow.All.FirstOrDefault(r => r.Hero == hero.Id)?.Analog;
            // the model of the analog body, or its display prefab when it has none
            var bodyPrefab = string.IsNullOrEmpty(analog) ? null : BodyCatalog.FindBodyPrefab(analog);
            // Uses the analog body's model, or its survivor display prefab when it has none. Each
            // analog name is queued once, with a fixed grey-green rim.
            var locator = bodyPrefab ? bodyPrefab.GetComponent<ModelLocator>() : null;
            var display = bodyPrefab ? SurvivorCatalog.FindSurvivorDefFromBody(bodyPrefab) : null;
            var modelObject = locator && locator.modelTransform ? locator.modelTransform.gameObject : display ? display.displayPrefab : null;
            if (modelObject && !jobs.Any(j => j.name == analog))
            {
                jobs.Add((analog, modelObject, new Color(0.75f, 0.85f, 0.8f), false));
            }
            // The hero's equipment pickup model is framed as a figure.
            var equipment = Equipment.OfHero(hero.Id);
            if (equipment && equipment.pickupModelPrefab)
            {
                jobs.Add(($"{hero.Id}_figure", equipment.pickupModelPrefab, rim, true));
            }
        }
        foreach (var (name, prefab, rim, figure) in jobs)
        {
            GameObject instance = null;
            try
            {
                // Faces Vector3.back, toward the side the portrait camera looks from.
                instance = Instantiate(prefab, origin, Quaternion.LookRotation(Vector3.back));
                // Instantiate keeps the prefab's inactive state
                instance.SetActive(true);
            }
            catch (Exception e)
            {
                Log.Warn($"portrait {name}: {e.Message}");
            }
            if (instance)
            {
                // A figure settles for 0.3 s and a body for 3 s, and the object is checked again
                // afterwards because it may be gone by then.
                yield return new WaitForSeconds(figure ? 0.3f : 3f);
                if (instance)
                {
                    // CharacterModel components are disabled and _Fade is set to 1 in each
                    // renderer's property block before the shot.
                    foreach (var replica in instance.GetComponentsInChildren<CharacterModel>())
                    {
                        replica.enabled = false;
                    }
                    var block = new MaterialPropertyBlock();
                    foreach (var r in instance.GetComponentsInChildren<Renderer>())
                    {
                        r.GetPropertyBlock(block);
                        block.SetFloat("_Fade", 1f);
                        r.SetPropertyBlock(block);
                    }
                    try
                    {
                        Render(instance, name, rim, figure, origin);
                    }
                    catch (Exception e)
                    {
                        Log.Warn($"portrait {name}: {e.Message}");
                    }
                    // Destroyed before the next job, with one frame yielded so it is gone before
                    // the next model appears.
                    Destroy(instance);
                    yield return null;
                    instance = null;
                }
            }
        }

        // The skill effects, rendered the same way as the bodies
        foreach (var fx in Sheets.SkillRow.All.Where(r => r.Kind == "placed_punch"))
        {
            // Each effect is played at the origin and then, if created, aimed at the same 22° view
            // the camera uses.
            GameObject made = Vfx.Play(fx.Vfx, "hit", origin, fx.Radius);
            if (made)
            {
                made.transform.rotation = Quaternion.LookRotation(Quaternion.Euler(0f, 22f, 0f) * Vector3.back);
                // Vfx.StudioView is set to a point 30 m out on that view while rendering, and
                // cleared afterwards.
                Vfx.StudioView = origin + Vector3.up * 4f + Quaternion.Euler(0f, 22f, 0f) * Vector3.back * 30f;
                yield return new WaitForSeconds(0.4f);
                try
                {
                    // A skill with no matching hero row throws inside this try and ends up as a
                    // logged warning.
                    Render(made, $"{fx.Id}_fx", Sheet.Color(Sheets.HeroRow.All.First(h => h.Id == fx.Hero).PrimaryColor), false, origin);
                }
                catch (Exception e)
                {
                    Log.Warn($"portrait {fx.Id}: {e.Message}");
                }
                Destroy(made);
                Vfx.StudioView = null;
                yield return null;
            }
        }

        // The count covers the queued model jobs, not the effects.
        Write($"portraits: {jobs.Count} written to {portraits}");
    }
}
