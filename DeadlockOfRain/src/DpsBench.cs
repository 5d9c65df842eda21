/*
 * Runs an automated damage and frame-time benchmark inside a live game. Init reads a small config
 * file and, only when that file exists, creates one persistent object. That object's Start
 * coroutine starts a singleplayer run, finds a flat arena, lays out an enemy pack and runs a Pass
 * for each survivor and input mode, repeated as configured. During a pass, injected inputs fire
 * the hero's skills at the nearest pack body. Meanwhile OnDamage, OnSkill and OnEquipment add to a
 * shared Tally, and Update collects frame times into a static list that Pass creates and takes
 * back. Results are appended line by line through Write, and an optional Portraits step renders
 * models to PNG before any pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DeadlockOfRain.Sheets;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace DeadlockOfRain
{
    /// <summary>
    /// Measures each survivor's damage and the frame times of its skills against a
    /// spawned pack of enemies. Needs a file in
    /// %LOCALAPPDATA%/DeadlockOfRain/bench.json to turn on, so it never runs in
    /// normal play.
    /// </summary>
    public sealed class DpsBench : MonoBehaviour
    {
        /// <summary>
        /// Length of one measured pass in seconds. Init accepts only parsed values of zero or more,
        /// and zero ends the bench right after the portrait step.
        /// </summary>
        static float seconds = 30f;
        /// <summary>
        /// Settings read by Init, where an empty string leaves a feature off. outFile stays null
        /// unless the config file exists, which is exactly what Active tests. fpsStage is the stage
        /// that frame passes move the run to.
        /// </summary>
        static string outFile, only = "", portraits = "", fpsStage = "golemplains", shotsDir = "", survivorsMode = "";
        /// <summary>
        /// Number of rounds over the whole survivor list. Only a positive integer from the config
        /// replaces 1, and stats and skill names are written in the first round only.
        /// </summary>
        static int repeat = 1;
        // Primaries that charge while held: their press is let go now and then.
        static readonly HashSet<string> ReleasePrimary = new HashSet<string> { "CaptainBody" };
        static bool ults;                       // ults-only passes against a boss
        /// <summary>
        /// Master name of the extra body placed behind the pack in ults passes.
        /// </summary>
        const string UltBoss = "BeetleQueenMaster";
        static bool fps;                        // measure frame times around a big pack

        /// <summary>
        /// True once Init has found the config file. PackCentre returns null whenever this is
        /// false.
        /// </summary>
        public static bool Active => outFile != null;

        /// <summary>
        /// Set by Start around an extra pass that only takes screenshots. Pass then shortens that
        /// pass to 4 or 8 seconds and writes no frame line for it.
        /// </summary>
        bool shooting;                          // screenshots during this pass
        /// <summary>
        /// The pack's bodies by index, kept parallel to packSpots and packMasters: entry i is
        /// summoned from packMasters[i] at packSpots[i]. Entries can be null when a summon fails,
        /// and RefillPack replaces a dead or null entry in place.
        /// </summary>
        readonly List<RoR2.CharacterBody> pack = new List<RoR2.CharacterBody>();
        readonly List<Vector3> packSpots = new List<Vector3>();
        readonly List<string> packMasters = new List<string>();

        /// <summary>
        /// Does nothing unless the config file exists. Any exception while reading settings or
        /// creating the object is logged as a warning instead of propagating, and settings read
        /// before the failure stay set.
        /// </summary>
        public static void Init()
        {
            try
            {
                string file = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DeadlockOfRain", "bench.json");
                if (!File.Exists(file)) return;
                string cfg = File.ReadAllText(file);
                // Without an "out" key, results go to bench_results.txt in the same folder as the
                // config file.
                outFile = Value(cfg, "out") ?? Path.Combine(Path.GetDirectoryName(file), "bench_results.txt");
                only = Value(cfg, "only") ?? "";
                portraits = Value(cfg, "portraits") ?? "";
                survivorsMode = Value(cfg, "survivors") ?? "";
                // A missing, non-numeric or non-positive repeat keeps the previous count of 1.
                if (int.TryParse(Value(cfg, "repeat"), out int rp) && rp > 0) repeat = rp;
                ults = Switch(cfg, "ults");
                fps = Switch(cfg, "fps");
                string stage = Value(cfg, "stage");
                if (!string.IsNullOrEmpty(stage)) fpsStage = stage;
                shotsDir = Value(cfg, "shots") ?? "";
                // Parsed with the invariant culture, so a dot is the decimal separator on any
                // system locale; negative values are refused and keep the 30 s default.
                if (float.TryParse(Value(cfg, "seconds"),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out float s) && s >= 0) seconds = s;
                Log.Info($"DPS bench: {seconds}s passes, writing to {outFile}");
                // A single object that survives scene loads, so the Start coroutine keeps running
                // across the stage changes it triggers itself.
                var go = new GameObject("DeadlockOfRainDpsBench");
                DontDestroyOnLoad(go);
                go.AddComponent<DpsBench>();
            }
            catch (Exception e) { Log.Warn("DPS bench off: " + e.Message); }
        }

        // Tiny flat-json reader: the file holds strings and numbers only.
        // Any value except "0" or false, including an empty one, turns a switch on. An absent key
        // leaves it off.
        static bool Switch(string json, string key) =>
            (Value(json, key) ?? "0") != "0" && !System.Text.RegularExpressions.Regex.IsMatch(json, "\"" + key + "\"\\s*:\\s*false");

        /// <summary>
        /// Matches the first place the quoted key appears anywhere in the text, then reads whatever
        /// follows the next colon. There is no real JSON parsing, and a missing key gives null.
        /// </summary>
        static string Value(string json, string key)
        {
            int i = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (i < 0) return null;
            // Moves just past the colon after the key; whitespace after it is skipped on the next
            // line.
            i = json.IndexOf(':', i) + 1;
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            if (i < json.Length && json[i] == '"')
            {
                // A quoted value ends at the next double quote, and doubled backslashes become
                // single ones. For example, a value written as C:\\out yields C:\out.
                int e = json.IndexOf('"', i + 1);
                return json.Substring(i + 1, e - i - 1).Replace("\\\\", "\\");
            }
            // Unquoted values are read as digits and dots only. "-1" yields "" and "true" yields
            // "", so a failed TryParse keeps the default, and a switch such as "fps": true reads
            // as "" and is therefore on; its caller looks for false itself.
            int b = i;
            while (i < json.Length && (char.IsDigit(json[i]) || json[i] == '.')) i++;
            return json.Substring(b, i - b);
        }

        // --- frame timing -------------------------------------------------
        static List<float> frameMs;
        /// <summary>
        /// Peak and summed counts from the quarter-second samples Update takes in frame passes.
        /// Pass zeroes them before timing starts and copies them out after its loop.
        /// </summary>
        static int peakParticles, peakSystems, peakLights, peakLines, samples;
        static long sumParticles;
        /// <summary>
        /// Unscaled time at which Update takes its next scene sample.
        /// </summary>
        static float nextSample;
        /// <summary>
        /// passStart marks when timing began, and firstWorst is the slowest frame within the first
        /// two seconds after it.
        /// </summary>
        static float passStart, firstWorst;
        /// <summary>
        /// Set after a sample, so the next frame time, which is inflated by the scene scans, is
        /// dropped from the list.
        /// </summary>
        static bool skipFrame;

        /// <summary>
        /// Records a frame time only while a pass owns frameMs. Pass sets the list just before its
        /// loop and clears it right after, so frames between passes are never counted.
        /// </summary>
        void Update()
        {
            if (frameMs == null) return;
            // Uncap the frame rate so frame times are not held to the refresh rate.
            if (fps && (QualitySettings.vSyncCount != 0 || Application.targetFrameRate != -1))
            {
                // Checked every frame, so a vsync setting or frame cap restored elsewhere is
                // removed again on the next frame.
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = -1;
            }
            // Unscaled delta in milliseconds, so a changed time scale does not alter the measured
            // frame times.
            float dt = Time.unscaledDeltaTime * 1000f;
            // The frame after a sample carries the cost of the counting, not gameplay.
            if (skipFrame) skipFrame = false;
            else
            {
                frameMs.Add(dt);
                // Only frames within two seconds of passStart compete here. A later spike shows up
                // in the worst value but not in first.
                if (Time.unscaledTime - passStart < 2f && dt > firstWorst) firstWorst = dt;
            }
            if (fps && Time.unscaledTime >= nextSample)
            {
                // Samples every 0.25 s, and each sample scans the whole scene for particle
                // systems, lights and line or trail renderers.
                nextSample = Time.unscaledTime + 0.25f;
                int parts = 0, systems = 0;
                foreach (var ps in UnityEngine.Object.FindObjectsOfType<ParticleSystem>()) { parts += ps.particleCount; systems++; }
                // Only enabled lights count, while every particle system found counts towards
                // systems.
                int lights = UnityEngine.Object.FindObjectsOfType<Light>().Count(l => l.enabled);
                int lines = UnityEngine.Object.FindObjectsOfType<LineRenderer>().Length
                          + UnityEngine.Object.FindObjectsOfType<TrailRenderer>().Length;
                peakParticles = Mathf.Max(peakParticles, parts); peakSystems = Mathf.Max(peakSystems, systems);
                peakLights = Mathf.Max(peakLights, lights); peakLines = Mathf.Max(peakLines, lines);
                // The sum divided by the sample count later gives the average particle count
                // written for the pass.
                sumParticles += parts; samples++;
                skipFrame = true;
            }
        }

        /// <summary>
        /// Each result line goes to the log and is also appended to outFile. A failed append is
        /// logged as a warning, and the line stays in the log either way.
        /// </summary>
        static void Write(string line)
        {
            Log.Info("DPS bench: " + line);
            try { File.AppendAllText(outFile, line + Environment.NewLine); }
            catch (Exception e) { Log.Warn(e.Message); }
        }

        // Centre of the living pack, or null when the bench is not running.
        public static Vector3? PackCentre
        {
            // Averages the foot positions of the pack bodies that are still alive. It also returns
            // null when every pack body is dead or missing, so callers must handle null even
            // during a pass.
            get
            {
                if (!Active || !current) return null;
                Vector3 sum = Vector3.zero; int n = 0;
                foreach (var b in current.pack)
                    if (b && b.healthComponent && b.healthComponent.alive) { sum += b.footPosition; n++; }
                return n > 0 ? sum / n : (Vector3?)null;
            }
        }
        /// <summary>
        /// Set by Start to the running instance, so the static PackCentre can reach the instance's
        /// pack.
        /// </summary>
        static DpsBench current;

        /// <summary>
        /// In frame passes, an intact living pack is moved back to its spots with velocities
        /// zeroed, so every mode is timed against the same bodies. Otherwise, or when any body is
        /// gone, the old pack is killed and a fresh one is summoned. On the first call the pack is
        /// empty, so its count differs from packSpots and it spawns.
        /// </summary>
        void SpawnPack()
        {
            if (fps && pack.Count == packSpots.Count
                    && pack.All(b => b && b.healthComponent && b.healthComponent.alive))
            {
                // Same masters, same spots: put the living pack back instead of respawning it.
                for (int i = 0; i < pack.Count; i++)
                {
                    TeleportHelper.TeleportBody(pack[i], packSpots[i], false);
                    if (pack[i].characterMotor) pack[i].characterMotor.velocity = Vector3.zero;
                    if (pack[i].rigidbody && !pack[i].rigidbody.isKinematic) pack[i].rigidbody.velocity = Vector3.zero;
                }
                return;
            }
            // TrueKill removes every old pack body, including the ones still alive, before the new
            // pack is summoned.
            foreach (var b in pack)
                if (b && b.master) b.master.TrueKill();
            pack.Clear();
            // Summon can return null, which leaves a null entry that RefillPack retries once per
            // second during the pass.
            for (int i = 0; i < packSpots.Count; i++)
                pack.Add(Summon(packMasters[i], packSpots[i]));
        }

        /// <summary>
        /// Spawns one monster-team master at the given point and returns its body. It returns null
        /// when the master name is unknown or the spawn fails, and ignoreTeamMemberLimit lets the
        /// whole pack spawn beyond the team's member cap.
        /// </summary>
        static CharacterBody Summon(string masterName, Vector3 at)
        {
            var prefab = MasterCatalog.FindMasterPrefab(masterName);
            if (!prefab) return null;
            var spawned = new MasterSummon { masterPrefab = prefab,
                position = at, rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true }.Perform();
            if (!spawned) return null;
            // Pack masters are dummies: their AI is off.
            foreach (var ai in spawned.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
            // Plenty of health so the pack outlasts a pass.
            if (spawned.inventory) spawned.inventory.GiveItem(RoR2Content.Items.BoostHp, 1000);
            var body = spawned.GetBody();
            // Outside frame passes the pack takes real damage and can die, which is why Pass
            // refills it every second.
            if (fps && body && body.healthComponent)
            {
                // Frame passes keep the same pack standing still and idle.
                body.healthComponent.godMode = true;
                // The zero move speed and acceleration take effect once stats are recalculated,
                // which MarkAllStatsDirty requests.
                body.baseMoveSpeed = 0f;
                body.baseAcceleration = 0f;
                body.MarkAllStatsDirty();
                // PackFreeze also empties the body's skill stocks and move input every physics
                // step.
                body.gameObject.AddComponent<PackFreeze>();
            }
            return body;
        }

        // Player-team copies of the hero for x4 passes.
        readonly List<RoR2.CharacterMaster> copies = new List<RoR2.CharacterMaster>();

        // Where the hero stands, and which way the pack lies.
        Vector3 arena;
        /// <summary>
        /// Horizontal direction from the arena towards the pack, chosen together with arena during
        /// the arena search.
        /// </summary>
        Vector3 forward;

        /// <summary>
        /// Adds three player-team copies of the hero at -5, -2.5 and 2.5 m along the axis across
        /// forward, so four shooters fire with the hero. Each copy uses a generic master whose body
        /// prefab is swapped to the hero's in the pre-spawn callback.
        /// </summary>
        void SpawnCopies(RoR2.CharacterBody of)
        {
            var prefab = MasterCatalog.FindMasterPrefab("CommandoMonsterMaster");
            // The hero's body prefab is looked up by its instance name with the (Clone) suffix
            // removed. If either prefab is missing, no copies spawn and nothing is written.
            var bodyPrefab = BodyCatalog.FindBodyPrefab(of.name.Replace("(Clone)", ""));
            if (!prefab || !bodyPrefab) return;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            foreach (float side in new[] { -5f, -2.5f, 2.5f })
            {
                Vector3 at = arena + right * side + Vector3.up * 0.5f;
                var spawned = new MasterSummon { masterPrefab = prefab,
                    position = at, rotation = Quaternion.LookRotation(forward),
                    teamIndexOverride = TeamIndex.Player, ignoreTeamMemberLimit = true,
                    preSpawnSetupCallback = cm => cm.bodyPrefab = bodyPrefab }.Perform();
                // A copy that fails to spawn is reported and skipped, so fewer than three copies
                // can take part.
                if (!spawned) { Write("x4: a copy did not spawn"); continue; }
                // With AI off, the copies act only on the inputs Pass pushes into their input
                // banks.
                foreach (var ai in spawned.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
                var b = spawned.GetBody();
                if (b && b.healthComponent) b.healthComponent.godMode = true;
                // A copy is given the hero's own equipment when the hero has one; otherwise its
                // equipment is not changed here.
                var eq = Equipment.OfHero(Survivors.HeroOf(of));
                if (eq && spawned.inventory)
                {
                    spawned.inventory.SetEquipment(new EquipmentState(eq.equipmentIndex,
                        Run.FixedTimeStamp.now, 1), spawned.inventory.activeEquipmentLocation);
                }
                copies.Add(spawned);
            }
        }

        /// <summary>
        /// Kills each copy's minions first, then destroys the body and the master over the network,
        /// and finally empties the list. Pass calls it after an x4 frame pass.
        /// </summary>
        void RemoveCopies()
        {
            foreach (var m in copies)
            {
                if (!m) continue;
                KillMinions(m);
                var b = m.GetBody();
                if (b) NetworkServer.Destroy(b.gameObject);
                NetworkServer.Destroy(m.gameObject);
            }
            copies.Clear();
        }
        /// <summary>
        /// Resummons any entry that is null, destroyed or dead, using that entry's own master and
        /// spot so the index pairing holds.
        /// </summary>
        void RefillPack()
        {
            for (int i = 0; i < pack.Count; i++)
                if (!pack[i] || !pack[i].healthComponent || !pack[i].healthComponent.alive)
                    pack[i] = Summon(packMasters[i], packSpots[i]);
        }

        /// <summary>
        /// Server-wide damage hook that counts only hits by the bench hero or by masters owned by
        /// the hero's master. It ignores damage to the hero itself and does nothing while no tally
        /// is open.
        /// </summary>
        void OnDamage(DamageReport r)
        {
            if (tally == null || r == null || !benchBody || !r.victimBody || r.victimBody == benchBody) return;
            // The hero's own hits and those of its minions.
            bool own = r.attackerBody == benchBody
                || r.attackerMaster && r.attackerMaster.minionOwnership
                   && r.attackerMaster.minionOwnership.ownerMaster == benchBody.master;
            if (!own) return;
            // Uses DamageInfo.damage when the report carries it, and damageDealt otherwise.
            float dealt = r.damageInfo != null ? r.damageInfo.damage : r.damageDealt;
            tally.Raw += dealt;
            // Percent is measured against the hero's damage stat with Buffs.DamageMult divided
            // out, floored at 1. For example, a 12-damage hit from a hero whose unbuffed damage is
            // 24 adds 50%.
            float basis = Mathf.Max(1f, benchBody.damage / Buffs.DamageMult(benchBody));
            tally.Pct += dealt / basis * 100f;
            tally.Hits++;
            // Victims is a set, so each enemy counts once however often it is hit.
            tally.Victims.Add(r.victimBody);
            // BossPct adds the same percentage, but only for champion victims.
            if (r.victimBody.isChampion) tally.BossPct += dealt / basis * 100f;
        }

        /// <summary>
        /// Maps the activated skill to slot 0 to 3 by comparing it with the hero's primary,
        /// secondary, utility and special. A skill in none of those four slots is not counted.
        /// </summary>
        void OnSkill(GenericSkill s)
        {
            if (tally == null || !benchBody || !s) return;
            var sl = benchBody.skillLocator;
            int slot = s == sl.primary ? 0 : s == sl.secondary ? 1 : s == sl.utility ? 2 : s == sl.special ? 3 : -1;
            if (slot >= 0) tally.Uses[slot]++;
        }

        /// <summary>
        /// Counts equipment uses in slot 4, only for the hero's own equipment slot, so activations
        /// by the copies are left out.
        /// </summary>
        void OnEquipment(EquipmentSlot slot, EquipmentIndex index)
        {
            if (tally != null && benchBody && slot && slot.characterBody == benchBody) tally.Uses[4]++;
        }

        /// <summary>
        /// Drives the whole bench as one coroutine. It waits for loading, clears the output file
        /// and starts a singleplayer Commando run, optionally moving to the frame stage. It then
        /// renders portraits, finds an arena, builds the pack layout and survivor list, runs every
        /// pass and cleans up.
        /// </summary>
        IEnumerator Start()
        {
            current = this;
            while (!RoR2Application.loadFinished) yield return null;
            // The output file is emptied once here, and every later line is appended by Write; a
            // failure to empty it is ignored.
            try { File.WriteAllText(outFile, ""); } catch { }
            yield return new WaitForSeconds(3f);
            var user = LocalUserManager.GetFirstLocalUser();
            while (user == null) { yield return null; user = LocalUserManager.GetFirstLocalUser(); }
            // Commando is set as the profile's choice so the run starts with a known body. Other
            // survivors are reached later through TransformBody.
            user.userProfile.SetSurvivorPreference(
                SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.FindBodyPrefab("CommandoBody")));
            // Singleplayer run, not a hosted lobby.
            RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0;\"");
            // Each wait below has a time limit, so a stuck menu or load ends in a FAILED line or a
            // fallback instead of waiting forever.
            float t0 = Time.unscaledTime;
            while (!PreGameController.instance && Time.unscaledTime - t0 < 60f) yield return null;
            yield return new WaitForSeconds(2f);
            if (PreGameController.instance) RoR2.Console.instance.SubmitCmd(null, "pregame_start_run");
            t0 = Time.unscaledTime;
            while ((user.cachedBody == null || !Run.instance) && Time.unscaledTime - t0 < 120f)
                yield return null;
            if (!user.cachedBody) { Write("FAILED: the run did not start"); yield break; }
            // Frame passes set the run's preventGameOver property by reflection through Harmony's
            // AccessTools.
            if (fps) HarmonyLib.AccessTools.Property(typeof(Run), "preventGameOver").SetValue(Run.instance, true, null);
            // If the scene catalog knows the frame stage, the run advances to it normally;
            // otherwise the server loads the scene by name.
            if (fps && SceneManager.GetActiveScene().name != fpsStage)
            {
                var was = user.cachedBody;
                var to = SceneCatalog.GetSceneDefFromSceneName(fpsStage);
                if (to) Run.instance.AdvanceStage(to);
                else NetworkManager.singleton.ServerChangeScene(fpsStage);
                t0 = Time.unscaledTime;
                // Comparing against the previous body makes the wait end on the new stage's body
                // rather than one left over from before; the wait lasts up to 90 s.
                while ((SceneManager.GetActiveScene().name != fpsStage || !user.cachedBody
                        || user.cachedBody == was) && Time.unscaledTime - t0 < 90f)
                    yield return null;
            }
            if (fps) Write("fps bench: stage " + SceneManager.GetActiveScene().name);
            yield return new WaitForSeconds(4f);
            // Difficulty is set once the run is live, and the setup line reports it.
            Run.instance.selectedDifficulty = DifficultyIndex.Hard;
            var first = user.cachedBody;
            // Takes the hero out of its spawn vehicle, such as the drop pod, before it is
            // teleported.
            if (first.currentVehicle) first.currentVehicle.EjectPassenger(first.gameObject);
            yield return new WaitForSeconds(2f);
            LorviroTest.QuietStage();
            if (portraits != "") yield return Portraits(user.cachedBody);
            // A zero pass length ends the bench here, after any portraits.
            if (seconds <= 0) { Write("DPS bench finished"); yield break; }
            // The pack stands in rows in front of a flat arena; ults passes use a bigger pack.
            List<Vector3> spots = null; int tries = 0;
            // Ults passes use a 5 by 6 pack of 30 with a 4 m height tolerance; other passes use a
            // 3 by 4 pack of 12 with 2 m.
            int rows = ults ? 5 : 3, cols = ults ? 6 : 4;
            int want = rows * cols;
            float tolerance = ults ? 4f : 2f;
            RoR2.CharacterBody body = null;
            // At most two attempts: the current stage first, then golemplains when no arena was
            // found.
            for (int attempt = 0; attempt < 2 && spots == null; attempt++)
            {
                // Fallback stage when the current one has no usable arena.
                if (attempt > 0)
                {
                    const string scene = "golemplains";
                    Write("arena: no flat spot on this stage; moving the run to " + scene);
                    var was = user.cachedBody;
                    NetworkManager.singleton.ServerChangeScene(scene);
                    float t1 = Time.unscaledTime;
                    while ((SceneManager.GetActiveScene().name != scene || !user.cachedBody
                            || user.cachedBody == was) && Time.unscaledTime - t1 < 90f)
                        yield return null;
                    yield return new WaitForSeconds(4f);
                    var fb = user.cachedBody;
                    if (fb && fb.currentVehicle) fb.currentVehicle.EjectPassenger(fb.gameObject);
                    yield return new WaitForSeconds(2f);
                    LorviroTest.QuietStage();
                    // Without a body after the move, the search stops and the bench reports
                    // failure.
                    if (!user.cachedBody) break;
                }
                body = user.cachedBody;
                var at = body.footPosition;
                // The hero's aim, flattened to the horizontal, gives the first search direction.
                var aim = body.inputBank.aimDirection; aim.y = 0; aim.Normalize();
                if (fps)
                {
                    // Frame passes start from the middle ground node, facing a fixed way.
                    var g = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
                    // Picks the middle node by index, not by position, in the stage's ground node
                    // graph.
                    if (g && g.GetNodeCount() > 0
                          && g.GetNodePosition(new RoR2.Navigation.NodeGraph.NodeIndex(g.GetNodeCount() / 2), out Vector3 np))
                        at = np;
                    aim = Vector3.forward;
                }
                // Try rings of arena spots around the hero, near ones first.
                List<Vector3> short_ = null; Vector3 shortArena = default, shortFwd = default;
                // Sixteen candidates: eight directions 45° apart at 14 m, then the same eight at
                // 30 m. For example, t = 10 probes 90° from the aim at 30 m.
                for (int t = 0; t < 16 && spots == null; t++)
                {
                    tries = t + 1;
                    var r = Quaternion.Euler(0, 45 * (t % 8), 0) * aim;
                    var probeIn = at + r * (t < 8 ? 14f : 30f) + Vector3.up * 30f;
                    // Each probe starts 30 m above the ring point and casts 80 m down onto world
                    // geometry; a miss skips that candidate.
                    if (!Physics.Raycast(probeIn, Vector3.down, out var hit, 80f, LayerIndex.world.mask)) continue;
                    var target = hit.point;
                    // The pack faces along the same direction as the probe, away from the hero's
                    // starting point.
                    var fwd = Quaternion.Euler(0, 45 * (t % 8), 0) * aim;
                    var row = Vector3.Cross(Vector3.up, fwd);
                    var spot = new List<Vector3>();
                    // Each spot traces down.
                    for (int i = 0; i < rows; i++) for (int side = 0; side < cols; side++)
                    {
                        // Rows start 10 m past the arena point and are 2.5 m apart, and columns
                        // are 2.5 m apart, centred on the forward line. With 4 columns the side
                        // offsets are -3.75, -1.25, 1.25 and 3.75 m, and each spot casts 15 m down
                        // from 5 m up.
                        var at2 = target + fwd * (10f + i * 2.5f) + row * ((side - (cols - 1) / 2f) * 2.5f) + Vector3.up * 5f;
                        if (!Physics.Raycast(at2, Vector3.down, out var hit2, 15f, LayerIndex.world.mask)) continue;
                        if (Mathf.Abs(hit2.point.y - target.y) > tolerance) continue;  // drop into a crater
                        // The arena must have a clear view of the spot.
                        if (!ults)
                        {
                            var eye = target + Vector3.up * 1.5f;
                            var eeHit = hit2.point + Vector3.up * 1f;
                            // The sight line runs from 1.5 m above the arena to 1 m above the
                            // spot, and any world hit drops the spot. Ults passes skip this check.
                            if (Physics.Linecast(eye, eeHit, LayerIndex.world.mask)) continue;
                        }
                        spot.Add(hit2.point);
                    }
                    // Only a ring in which every spot is usable is taken at once, and taking it
                    // ends the search.
                    if (spot.Count == want) { spots = spot; arena = target; forward = fwd; }
                    else if (short_ == null || spot.Count > short_.Count)
                    {
                        // Remember the ring with the most usable spots.
                        short_ = spot; shortArena = target; shortFwd = fwd;
                    }
                }
                // Only ults passes accept a partial ring, and only one with at least 80% of its
                // spots, which is 24 of 30.
                if (spots == null && ults && short_ != null && short_.Count >= want * 0.8f)
                {
                    // Ults passes may use the best ring, padded with spots beside its own.
                    Write($"arena: no spot holds all {want}; using the best ({short_.Count}) and " +
                          $"filling in {want - short_.Count} beside its spots");
                    spots = new List<Vector3>(short_); arena = shortArena; forward = shortFwd;
                    var side = Vector3.Cross(Vector3.up, forward);
                    // Missing spots are copies of the ring's own spots shifted 1.25 m sideways,
                    // taken in order. With 26 found, spots 0 to 3 are copied to reach 30.
                    for (int i = 0; spots.Count < want; i++) spots.Add(short_[i % short_.Count] + side * 1.25f);
                }
            }
            if (spots == null)
            {
                Write("FAILED: no flat spot with a clear view of the pack on this stage");
                yield break;
            }
            // The hero is placed 0.5 m above the chosen arena point and given half a second before
            // the layout is built.
            TeleportHelper.TeleportBody(body, arena + Vector3.up * 0.5f, false);
            yield return new WaitForSeconds(0.5f);
            // Pack spots are the first want search spots, raised 0.5 m, and each spot's master is
            // chosen from its row r and column c.
            for (int i = 0; i < want; i++)
            {
                int r = i / cols, c = i % cols;
                packSpots.Add(spots[i] + Vector3.up * 0.5f);
                // In ults passes every third body is a Beetle, 10 of 30. Otherwise the Beetles
                // stand in row 1, columns 0 and 3, and in row 2, columns 1 and 2.
                packMasters.Add(ults ? (i % 3 == 2 ? "BeetleMaster" : "LemurianMaster")
                    : r == 1 && (c == 0 || c == 3) || r == 2 && (c == 1 || c == 2) ? "BeetleMaster"
                    : "LemurianMaster");  // four Beetles among the Lemurians
            }
            if (ults)
            {
                // The boss stands 5 m beyond the last row and is snapped to the ground if a
                // downward cast hits. With 5 rows that puts it 10 + 12.5 + 5 = 27.5 m from the
                // arena point.
                var boss = arena + forward * (10f + rows * 2.5f + 5f);
                if (Physics.Raycast(boss + Vector3.up * 20f, Vector3.down, out var hit, 60f, LayerIndex.world.mask))
                    boss = hit.point;
                packSpots.Add(boss + Vector3.up * 0.5f);
                packMasters.Add(UltBoss);
            }
            // tries counts the candidates checked on the final attempt, including the one
            // accepted.
            Write($"arena: spot {tries} of 16 tried, all {want} pack spots flat and in clear view");
            // The pack counts come from packMasters. The distance range runs from the first row at
            // 10 m to 10 + rows × 2.5 m, printed without decimals.
            Write($"setup: difficulty {Run.instance.selectedDifficulty}, pack {packSpots.Count} " +
                 $"({packMasters.Count(m => m == "LemurianMaster")} Lemurians, {packMasters.Count(m => m == "BeetleMaster")} Beetles" +
                 $"{(ults ? ", 1 Beetle Queen" : "")}) at 10-{10f + rows * 2.5f:F0} m, {seconds}s per pass{(ults ? " (ults only)" : "")}");

            // Subscribed once for all passes and removed after the last one; OnDamage ignores hits
            // while no tally is open.
            GlobalEventManager.onServerDamageDealt += OnDamage;
            var master = user.cachedMaster;
            var pcmc = master.GetComponent<PlayerCharacterMasterController>();

            // Commando leads every list as a reference, except in "heroes" mode outside ults
            // passes, where only the mod's heroes run.
            var survivors = survivorsMode == "heroes" && !ults ? new List<string>() // heroes only
                : new List<string> { "CommandoBody" };
            // In "all" mode, every visible survivor that has a body prefab and an enabled
            // expansion is queued in catalog order. The list is filtered by the comma-separated
            // only setting, without duplicates.
            if (survivorsMode == "all")
            {
                foreach (var def in SurvivorCatalog.orderedSurvivorDefs)
                {
                    if (!def || def.hidden || !def.bodyPrefab) continue;
                    var req = def.bodyPrefab.GetComponent<RoR2.ExpansionManagement.ExpansionRequirementComponent>();
                    if (req && req.requiredExpansion && !Run.instance.IsExpansionEnabled(req.requiredExpansion))
                    { Write($"skipped {def.bodyPrefab.name}: its expansion is not enabled"); continue; }
                    if (only != "" && !only.Split(',').Contains(def.bodyPrefab.name)) continue;
                    if (!survivors.Contains(def.bodyPrefab.name)) survivors.Add(def.bodyPrefab.name);
                }
            }
            else foreach (var h in HeroRow.All)
            {
                // Heroes without a registered body are left out.
                if (!Survivors.Bodies.ContainsKey(h.Id)) continue;
                if (only != "" && !only.Split(',').Contains(h.Id)) continue;
                // In "heroes" mode and in ults passes only the hero itself runs. Otherwise its
                // analog from the stat sheet, if that names a real body, runs just before it, and
                // each analog is added only once.
                if (survivorsMode == "heroes" || ults) survivors.Add(Survivors.Bodies[h.Id].name);
                else
                {
                    string analog = StatRow.All.FirstOrDefault(r => r.Hero == h.Id)?.Analog;
                    if (!string.IsNullOrEmpty(analog) && analog != "none"
                        && !survivors.Contains(analog) && BodyCatalog.FindBodyPrefab(analog))
                        survivors.Add(analog);
                    survivors.Add(Survivors.Bodies[h.Id].name);
                }
            }
            for (int run = 1; run <= repeat; run++)
            {
                if (repeat > 1) Write($"run {run}");
            foreach (var survivor in survivors)
            {
                string who = survivor;
                // The body is transformed, with a 1.5 s settle, only when the current one differs,
                // so consecutive runs of the same survivor keep the same body.
                if (!master.GetBody() || master.GetBody().name.Replace("(Clone)", "") != who)
                { master.TransformBody(who); yield return new WaitForSeconds(1.5f); }
                if (run == 1 && !ults)
                {
                    WriteStats(who);
                    WriteSkills(master.GetBody(), who);
                }
                // In "all" mode the equipment pass runs only for Commando and the mod's heroes; in
                // other modes every survivor gets one.
                bool equip = survivorsMode != "all" || who == "CommandoBody" || Survivors.HeroOf(master.GetBody()) != null;
                if (fps) { QualitySettings.vSyncCount = 0; Application.targetFrameRate = -1; }
                // Frame passes open and close with idle passes as a baseline, while damage passes
                // start with all skills together.
                foreach (var mode in fps
                    ? new[] { "idle", "primary", "secondary", "utility", "special", "equipment", "all", "idle2" }
                    : new[] { "all", "primary", "secondary", "utility", "special", "equipment" })
                {
                    if (!fps && mode == "equipment" && !equip) continue;
                    // Ults passes measure the ult alone.
                    if (!fps && ults && mode != "equipment") continue;
                    // A screenshot pass ahead of the measured one.
                    if (fps && shotsDir != "" && mode != "idle" && mode != "all" && mode != "x4") { shooting = true; yield return Pass(master, pcmc, who.Replace("Body", ""), mode); shooting = false; }
                    yield return Pass(master, pcmc, who.Replace("Body", ""), mode);
                }
            }
            }
            // Cleanup turns user input back on, which Pass switched off, and kills the pack.
            GlobalEventManager.onServerDamageDealt -= OnDamage;
            if (pcmc) pcmc.enabled = true;
            foreach (var b in pack)
                if (b && b.master) b.master.TrueKill();
            Write("DPS bench finished");
        }

        /// <summary>
        /// Reads base and per-level values from the body prefab rather than the live body, so item
        /// and level bonuses are left out. The invariant culture keeps decimal points the same on
        /// any locale.
        /// </summary>
        void WriteStats(string bodyName)
        {
            var p = BodyCatalog.FindBodyPrefab(bodyName)?.GetComponent<CharacterBody>();
            if (!p) return;
            Write(string.Format(CultureInfo.InvariantCulture,
                "stats {0}: name {1}, health {2} +{3}, regen {4} +{5}, armor {6}, damage {7} +{8}, speed {9}, jumps {10}, crit {11}",
                bodyName.Replace("Body", ""), Language.GetString(p.baseNameToken),
                p.baseMaxHealth, p.levelMaxHealth, p.baseRegen, p.levelRegen,
                p.baseArmor, p.baseDamage, p.levelDamage, p.baseMoveSpeed, p.baseJumpCount, p.baseCrit));
        }

        // Names of the body's four skills.
        void WriteSkills(CharacterBody body, string bodyName)
        {
            // Semicolons and equals signs in skill names are replaced because the skills line uses
            // them as separators.
            string N(GenericSkill g) => g && g.skillDef
                ? Language.GetString(g.skillDef.skillNameToken).Replace(";", ",").Replace("=", "-")
                : "none";
            if (!body || !body.skillLocator) return;
            var sl = body.skillLocator;
            Write($"skills {bodyName.Replace("Body", "")}: primary={N(sl.primary)}; secondary={N(sl.secondary)}; utility={N(sl.utility)}; special={N(sl.special)}");
        }

        /// <summary>
        /// Totals for one pass: raw damage, damage as a percent of the hero's unbuffed damage stat,
        /// the champion share, hits and distinct victims. It also holds use counts for M1, M2,
        /// Shift, R and equipment, in that order.
        /// </summary>
        sealed class Tally { public double Raw, Pct, BossPct; public int Hits; public readonly HashSet<CharacterBody> Victims = new HashSet<CharacterBody>(); public readonly int[] Uses = new int[5]; }
        /// <summary>
        /// Public and static so other code can read the current target. It is not cleared when a
        /// pass ends.
        /// </summary>
        public static CharacterBody Aimed;     // the pack body the hero aims at, mid-pass
        /// <summary>
        /// The hero body that the damage, skill and equipment hooks compare against; it is set at
        /// the start of each pass.
        /// </summary>
        CharacterBody benchBody;
        /// <summary>
        /// Non-null only while a pass is measuring; every hook checks it first.
        /// </summary>
        Tally tally;

        // Keeps a pack body from moving or using its skills.
        sealed class PackFreeze : MonoBehaviour
        {
            GenericSkill[] skills;
            CharacterBody body;

            /// <summary>
            /// Caches the body and its skills once, when the component starts.
            /// </summary>
            void Start()
            {
                skills = GetComponents<GenericSkill>();
                body = GetComponent<CharacterBody>();
            }

            /// <summary>
            /// Runs every physics step, so any stock a skill recharges is emptied again within one
            /// step, and the move input is held at zero.
            /// </summary>
            void FixedUpdate()
            {
                foreach (var s in skills)
                    if (s) s.stock = 0;
                if (body && body.inputBank) body.inputBank.moveVector = Vector3.zero;
            }
        }

        /// <summary>
        /// Walks a snapshot of all masters, so killing one does not disturb the enumeration. The
        /// owner itself is never killed.
        /// </summary>
        static void KillMinions(RoR2.CharacterMaster owner)
        {
            foreach (var m in RoR2.CharacterMaster.readOnlyInstancesList.ToList())
                if (m && m != owner && m.minionOwnership && m.minionOwnership.ownerMaster == owner)
                    m.TrueKill();
        }

        // Renders each hero's display model, its analog's model and its equipment
        // pickup under studio lights far above the stage, and writes PNGs.
        IEnumerator Portraits(CharacterBody near)
        {
            // Creates the folder named by the portraits setting, which receives every PNG.
            Directory.CreateDirectory(portraits);
            var origin = near.transform.position + Vector3.up * 400f; // far above the pack
            // Each job holds a file id, the prefab, the rim light colour and whether it is an
            // equipment figure. Figures are framed tighter and waited on for less time.
            var jobs = new List<(string id, GameObject go, Color rim, bool figure)>();
            foreach (var h in HeroRow.All)
            {
                // The rim colour comes from the hero's primary colour in the sheet.
                var rim = Sheet.Color(h.PrimaryColor);
                if (Survivors.Defs.TryGetValue(h.Id, out var def) && def.displayPrefab)
                    jobs.Add((h.Id, def.displayPrefab, rim, false));
                string match = StatRow.All.FirstOrDefault(r => r.Hero == h.Id)?.Analog;
                GameObject prefab = string.IsNullOrEmpty(match) ? null : BodyCatalog.FindBodyPrefab(match);
                var ml = prefab ? prefab.GetComponent<RoR2.ModelLocator>() : null;
                var sd = prefab ? SurvivorCatalog.FindSurvivorDefFromBody(prefab) : null;
                // The analog's model comes from its body prefab's model transform, or else from
                // its survivor display prefab. An analog shared by several heroes is rendered only
                // once.
                var model = ml && ml.modelTransform ? ml.modelTransform.gameObject : sd ? sd.displayPrefab : null;
                if (model && !jobs.Any(j => j.id == match)) jobs.Add((match, model, new Color(0.75f, 0.85f, 0.8f), false));
                var eq = Equipment.OfHero(h.Id);
                if (eq && eq.pickupModelPrefab) jobs.Add((h.Id + "_figure", eq.pickupModelPrefab, rim, true));
            }
            foreach (var job in jobs)
            {
                GameObject go = null;
                // A failed instantiation is logged, and that job is skipped.
                try { go = UnityEngine.Object.Instantiate(job.go, origin, Quaternion.LookRotation(Vector3.back)); go.SetActive(true); }
                catch (Exception e) { Log.Warn($"portrait {job.id}: {e.Message}"); }
                if (!go) continue;
                // Heroes get 3 s to settle before rendering, and figures get 0.3 s.
                yield return new WaitForSeconds(job.figure ? 0.3f : 3f);
                if (!go) continue; // it may have destroyed itself meanwhile
                // CharacterModel is disabled, and every renderer gets _Fade set to 1 through a
                // property block, which leaves its materials themselves unchanged.
                foreach (var cm in go.GetComponentsInChildren<CharacterModel>()) cm.enabled = false;
                var vanish = new MaterialPropertyBlock();
                foreach (var rd in go.GetComponentsInChildren<Renderer>()) { rd.GetPropertyBlock(vanish); vanish.SetFloat("_Fade", 1f); rd.SetPropertyBlock(vanish); }
                try { Render(go, job.id, job.rim, job.figure, origin); }
                catch (Exception e) { Log.Warn($"portrait {job.id}: {e.Message}"); }
                // The instance is destroyed after rendering, and one frame passes before the next
                // job.
                Destroy(go);
                yield return null;
                go = null;
            }
            // Placed-punch skills get a render of their hit effect.
            foreach (var r in SkillRow.All.Where(r => r.Kind == "placed_punch"))
            {
                // Plays each placed-punch skill's hit effect at the origin and turns it 22° like
                // the hero view. Vfx.StudioView is pointed at it from 30 m back and 4 m up for the
                // 0.4 s before rendering.
                var go = Vfx.Play(r.Vfx, "hit", origin, r.Radius);
                if (!go) continue;
                go.transform.rotation = Quaternion.LookRotation(Quaternion.Euler(0f, 22f, 0f) * Vector3.back);
                Vfx.StudioView = origin + Vector3.up * 4f + Quaternion.Euler(0f, 22f, 0f) * Vector3.back * 30f;
                yield return new WaitForSeconds(0.4f);
                // The rim colour is that of the skill's hero. First throws if no hero matches, and
                // the catch logs that.
                try { Render(go, r.Id + "_fx", Sheet.Color(HeroRow.All.First(h => h.Id == r.Hero).PrimaryColor), false, origin); }
                catch (Exception e) { Log.Warn($"portrait {r.Id}: {e.Message}"); }
                Destroy(go);
                Vfx.StudioView = null;
                yield return null;
            }
            Write($"portraits: {jobs.Count} written to {portraits}");
        }

        /// <summary>
        /// Frames the object by the bounds of its visible mesh renderers and lights it with one
        /// directional light and three point lights. It renders twice through a temporary camera
        /// and writes one PNG per background. Every object it creates is destroyed in the finally
        /// block.
        /// </summary>
        static void Render(GameObject go, string name, Color rim, bool figure, Vector3 origin)
        {
            // Frame the drawn meshes only; effects and trails are left out of the bounds.
            Bounds b = new Bounds(origin + Vector3.up, Vector3.one * 0.1f);
            bool any = false;
            foreach (var r in go.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled || !r.gameObject.activeInHierarchy || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            Log.Info($"portrait {name}: {go.GetComponentsInChildren<Renderer>(true).Length} renderers, {(any ? "bounds " + b.size : "none drawn")}");
            // Figures are framed tighter.
            if (figure) b = new Bounds(b.center, b.size / 2.2f);
            // The height is at least 0.3 m, so tiny or empty bounds still give a usable distance.
            float height = Mathf.Max(0.3f, b.size.y);
            // Three-quarter front view.
            Vector3 look = Quaternion.Euler(0f, figure ? 30f : 22f, 0f) * Vector3.back;
            // Distance that fits the height into the camera's 28° field of view.
            float dist = height * 0.62f / Mathf.Tan(28f / 2 * Mathf.Deg2Rad) + b.extents.z;
            var target = b.center;
            var lights = new List<GameObject>();
            // side is horizontal and perpendicular to the view direction. The light positions
            // below are offsets in model heights along look, side and up.
            var side = Vector3.Cross(Vector3.up, -look).normalized;
            // Creates one light aimed at the target and records it so the finally block can
            // destroy it. Forcing pixel mode makes each light render per pixel.
            void L(Vector3 at, Color c, float intensity, float range, LightType type = LightType.Point)
            {
                var lo = new GameObject("PortraitLight"); lo.transform.position = at; lo.transform.rotation = Quaternion.LookRotation(target - at);
                var light = lo.AddComponent<Light>(); light.type = type; light.color = c; light.intensity = intensity; light.range = range;
                light.renderMode = LightRenderMode.ForcePixel; lights.Add(lo);
            }
            L(target + look * height * 2f - side * height * 1.5f + Vector3.up * height * 2f, new Color(1f, 0.92f, 0.82f), 1.6f, 0f, LightType.Directional); // sun side, shallow
            L(target + look * height * 1.2f + side * height * 1.2f + Vector3.up * height * 0.3f, new Color(0.75f, 0.82f, 1f), 6f, height * 4f); // fill
            // Two rim lights behind the model, one on each side, tinted with the job's rim colour.
            L(target - look * height * 0.7f + side * height * 0.8f + Vector3.up * height * 0.4f, rim, 16f, height * 2.5f); // rim
            L(target - look * height * 0.7f - side * height * 0.8f + Vector3.up * height * 0.6f, rim, 12f, height * 2.5f);

            // Own camera copying the game's settings; raised a little for figures.
            var camGo = new GameObject("PortraitCamera");
            var cam = camGo.AddComponent<Camera>();
            // Copying Camera.main carries over the game camera's settings, and the view-specific
            // values are then overwritten.
            if (Camera.main) cam.CopyFrom(Camera.main);
            cam.transform.position = target + look * dist + Vector3.up * height * (figure ? 0.25f : 0.05f);
            cam.transform.rotation = Quaternion.LookRotation(target - cam.transform.position);
            // The far plane reaches four model heights past the camera distance.
            cam.fieldOfView = 28f; cam.nearClipPlane = 0.05f; cam.farClipPlane = dist + height * 4f;
            cam.clearFlags = CameraClearFlags.Color;
            int w = figure ? 800 : 1200, h = figure ? 800 : 1500; // square for figures, 4:5 for heroes
            // The camera aspect matches the render texture: 0.8 for the 1200 by 1500 hero images.
            var rt = new RenderTexture(w, h, 24); cam.targetTexture = rt; cam.aspect = (float)w / h;
            var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
            try
            {
            // Rendered on black and on white, so transparency can be recovered from the pair.
            foreach (var (bgColor, tag) in new[] { (Color.black, "black"), (Color.white, "white") })
            {
                cam.backgroundColor = bgColor;
                cam.Render();
                RenderTexture.active = rt;
                // ReadPixels copies from the active render texture, so rt is made active for the
                // read and released afterwards.
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0); tex.Apply(); RenderTexture.active = null;
                System.IO.File.WriteAllBytes(Path.Combine(portraits, name + "_" + tag + ".png"), tex.EncodeToPNG());
            }
            }
            finally
            {
            cam.targetTexture = null; UnityEngine.Object.Destroy(rt); UnityEngine.Object.Destroy(camGo); UnityEngine.Object.Destroy(tex);
            foreach (var l in lights) UnityEngine.Object.Destroy(l);
            }
        }

        /// <summary>
        /// Runs one measured pass: it resets the hero, skills and pack, spawns copies for x4, and
        /// opens a fresh Tally and frame list. Each physics step it then aims at the nearest pack
        /// body and pushes the skill presses for the mode. Afterwards it releases every input,
        /// detaches the hooks, and writes either a frame line or a damage line followed by frame
        /// statistics.
        /// </summary>
        IEnumerator Pass(RoR2.CharacterMaster master, PlayerCharacterMasterController pcmc,
            string who, string mode)
        {
            var body = master.GetBody();
            if (!body) { Write($"{who} {mode}: no body"); yield break; }
            body.healthComponent.godMode = true;        // the hero outlasts every pass
            if (pcmc) pcmc.enabled = false;             // user input must not fight the injected keys
            TeleportHelper.TeleportBody(body, arena + Vector3.up * 0.5f, false);
            if (body.characterMotor) body.characterMotor.velocity = Vector3.zero; // else momentum carries it off the pad
            // The pack is placed after the hero, and one second passes before the skills are
            // reset.
            SpawnPack();
            yield return new WaitForSeconds(1f);
            // Start from fresh skills and without buffs a previous pass left behind.
            var skills = body.skillLocator;
            // Reset is called on each of the four skill slots that exists, so stock or cooldown
            // left by the previous pass carries nothing over.
            foreach (var g in new[] { skills.primary, skills.secondary, skills.utility, skills.special })
                if (g) g.Reset();
            var h = Sheet.Hero(Survivors.HeroOf(body));
            // Removes the hero's passive buff, the victor aura and every reanimation ult buff
            // named in the skill sheet.
            if (h != null && h.PassiveBuff != "none") Buffs.Clear(body, h.PassiveBuff);
            Buffs.Clear(body, "victor_aura");
            foreach (var r in SkillRow.All)
                if (r.Kind == "ult_reanimation") Buffs.Clear(body, r.Buff);

            // Equipment is pressed in equipment passes, and also in frame passes for the all and
            // x4 modes.
            bool pressEquipment = mode == "equipment" || (fps && (mode == "all" || mode == "x4"));
            bool copiesOn = mode == "all" || mode == "x4";
            // Frame passes with copies last 1.5 times the set length, which is 45 s for the
            // default of 30.
            float seconds = (fps && copiesOn) ? DpsBench.seconds * 1.5f : DpsBench.seconds;
            // Screenshot passes last 8 s for equipment and 4 s for other modes, whatever length is
            // set.
            if (shooting) seconds = mode == "equipment" ? 8f : 4f;

            if (mode == "x4")
            {
                SpawnCopies(body);
                yield return new WaitForSeconds(1.5f);
                // God mode is set again on every copy once the copies have settled.
                foreach (var m in copies) { var b = m ? m.GetBody() : null; if (b && b.healthComponent) b.healthComponent.godMode = true; }
            }

            int objs0 = 0, systems0 = 0;
            if (fps)
            {
                // Frame passes wait 2 s more before taking the object and particle system
                // baselines.
                yield return new WaitForSeconds(2f);
                // Baselines for the leak counts, and fresh frame statistics.
                objs0 = UnityEngine.Object.FindObjectsOfType<GameObject>().Length;
                systems0 = UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Length;
                peakParticles = peakSystems = peakLights = peakLines = samples = 0;
                sumParticles = 0;
                firstWorst = 0f;
                passStart = Time.unscaledTime;
                nextSample = passStart + 0.1f;
                skipFrame = false;
                // Positions of pack entries 0 and 11 are logged only when the pack has more than
                // 11 entries and both bodies exist.
                if (pack.Count > 11 && pack[0] && pack[11])
                    Write($"where {who} {mode}: player {body.footPosition:F1}, arena {arena:F1}, pack0 {pack[0].footPosition:F1} (spot {packSpots[0]:F1}), pack11 {pack[11].footPosition:F1} (spot {packSpots[11]:F1})");
            }
            // Rising edges every tap: a cooldown swallows an identical repeat.
            int tick = 0;
            // Screenshot counter and the time of the next screenshot, starting 0.05 s into the
            // pass.
            int shot = 0; float nextShot = 0.05f;
            var inv = body.inventory;
            // line is true when equipment will be pressed and the hero has an inventory; only then
            // is an equipment loaded into the slot.
            bool line = pressEquipment && inv;
            if (inv)
            {
                // Uses the hero's own equipment, or the BFG for survivors that are not mod heroes.
                // When equipment is not pressed, the slot is emptied instead.
                var eq = Equipment.OfHero(Survivors.HeroOf(body))
                      ?? (Survivors.HeroOf(body) == null ? RoR2.RoR2Content.Equipment.BFG : null);
                var slot = inv.activeEquipmentLocation;
                inv.SetEquipment(new EquipmentState(
                    line && eq ? eq.equipmentIndex : EquipmentIndex.None,
                    Run.FixedTimeStamp.now, 1), slot);
            }
            // Minions from earlier passes are killed, so they do not add to this tally.
            KillMinions(master);
            benchBody = body;
            // The hooks are attached just before the tally opens and removed right after the loop.
            body.onSkillActivatedServer += OnSkill;
            EquipmentSlot.onServerEquipmentActivated += OnEquipment;
            tally = new Tally();
            frameMs = new List<float>(4096);
            // Gen-0 collection counts taken before and after give the number of collections during
            // the pass.
            int gc0 = System.GC.CollectionCount(0);
            float start = Time.time, nextRefill = 0f;
            // Runs once per physics step on scaled game time, until the pass length has elapsed or
            // the hero body is gone.
            while (Time.time - start < seconds)
            {
                body = master.GetBody();
                if (!body) break;
                var input = body.inputBank;
                // Aim at the nearest living pack body.
                CharacterBody target = null; float best = float.MaxValue;
                // The nearest living body is chosen by squared distance between core positions.
                foreach (var b in pack)
                    if (b && b.healthComponent && b.healthComponent.alive
                        && (b.corePosition - body.corePosition).sqrMagnitude < best)
                    { best = (b.corePosition - body.corePosition).sqrMagnitude; target = b; }
                Aimed = target;
                if (target && input)
                {
                    input.aimDirection = (target.corePosition - input.aimOrigin).normalized;
                    // The camera is re-aimed only every tenth tick.
                    if (tick % 10 == 0) LorviroTest.AimCamera(body, input.aimDirection);
                    input.moveVector = Vector3.zero;    // hold still
                }
                // Alternating true and false each step gives a fresh press every two steps, while
                // held skills get a steady true.
                bool fire = tick % 2 == 0;              // rising edge every tap
                if (input)
                {
                    // Held primaries that fire on release are let go now and then.
                    bool p1 = mode == "all" || mode == "x4" || mode == "primary";
                    // For bodies in ReleasePrimary, the primary is let go for one step in 36, so a
                    // charge can fire.
                    if (ReleasePrimary.Contains(body.name.Replace("(Clone)", "")) && tick % 36 == 0) p1 = false;
                    bool p2 = (mode == "all" || mode == "x4" || mode == "secondary") && fire;
                    var gun = Survivors.GunSlot(body);
                    // When the body's gun slot is the secondary, it is held rather than tapped.
                    if (gun && skills && gun == skills.secondary) p2 = mode == "all" || mode == "x4" || mode == "secondary";
                    bool p3 = (mode == "all" || mode == "x4" || mode == "special") && fire;
                    if (p3)
                    {
                        var row = Survivors.RowFor(skills ? skills.special : null);
                        // An aura-toggle special is not pressed while the victor aura is up, so
                        // the tap does not toggle it again.
                        if (row?.Kind == "aura_toggle" && Buffs.Count(body, "victor_aura") > 0) p3 = false;
                    }
                    input.skill1.PushState(p1); input.skill2.PushState(p2);
                    bool p4 = (mode == "all" || mode == "x4" || mode == "utility") && fire;
                    input.skill3.PushState(p4); input.skill4.PushState(p3);  // utility, special
                    input.activateEquipment.PushState(pressEquipment && fire);
                    // The copies receive the same presses and aim at the hero's target from their
                    // own aim origins.
                    foreach (var m in copies)
                    {
                        var b = m ? m.GetBody() : null;
                        var ib = b ? b.inputBank : null;
                        if (!ib) continue;
                        if (target) ib.aimDirection = (target.corePosition - ib.aimOrigin).normalized;
                        ib.moveVector = Vector3.zero;
                        ib.skill1.PushState(p1); ib.skill2.PushState(p2);
                        ib.skill3.PushState(p4); ib.skill4.PushState(p3);
                        ib.activateEquipment.PushState(pressEquipment && fire);
                    }
                }
                if (shooting && Time.time - start >= nextShot) // sixteen screenshots per pass
                {
                    // Shots are spaced seconds / 16 apart, which is 0.25 s in a 4 s screenshot
                    // pass.
                    nextShot += seconds / 16f;
                    // Folder or capture failures are ignored, and the pass goes on.
                    try { Directory.CreateDirectory(shotsDir); ScreenCapture.CaptureScreenshot(Path.Combine(shotsDir, $"{who.ToLowerInvariant()}_{mode}_{shot++:00}.png")); }
                    catch { }
                }
                // A hero that wandered off the arena in its idle state is put back.
                var er = body ? RoR2.EntityStateMachine.FindByCustomName(body.gameObject, "Body") : null;
                // The hero is teleported back only in the main idle state, only beyond 4 m from
                // the arena (16 squared), and not during BillyAir's combo.
                if (body && er && er.state is EntityStates.GenericCharacterMain
                    && (body.footPosition - arena).sqrMagnitude > 16f
                    && !BillyAir.InCombo(body))
                {
                    TeleportHelper.TeleportBody(body, arena + Vector3.up * 0.5f, false);
                    if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
                }
                // The pack refill is throttled to once per second.
                if (Time.time >= nextRefill) { nextRefill = Time.time + 1f; RefillPack(); }
                tick++;
                // Waiting for the fixed update ties each tick to one physics step.
                yield return new WaitForFixedUpdate();
            }
            // The tally and frame list are taken and their fields cleared first, so the hooks and
            // Update stop adding at once.
            var t = tally;
            tally = null;
            var frames = frameMs;
            frameMs = null;
            int gcPasses = System.GC.CollectionCount(0) - gc0;
            if (body) body.onSkillActivatedServer -= OnSkill;
            EquipmentSlot.onServerEquipmentActivated -= OnEquipment;

            // Stop the spam.
            body = master.GetBody();
            if (body && body.inputBank)
            {
                // Releasing every button leaves no press held into the tail or into the next pass.
                body.inputBank.skill1.PushState(false); body.inputBank.skill2.PushState(false);
                body.inputBank.skill3.PushState(false); body.inputBank.skill4.PushState(false);
                body.inputBank.activateEquipment.PushState(false);
            }
            foreach (var m in copies)
            {
                var b = m ? m.GetBody() : null;
                if (b && b.inputBank)
                {
                    b.inputBank.skill1.PushState(false); b.inputBank.skill2.PushState(false);
                    b.inputBank.skill3.PushState(false); b.inputBank.skill4.PushState(false);
                    b.inputBank.activateEquipment.PushState(false);
                }
            }
            if (fps)
            {
                // Snapshot the pass's peaks and living copies before the tail.
                int partsPeak = peakParticles, systemsPeak = peakSystems, lightsPeak = peakLights,
                    linesPeak = peakLines, sampleCount = samples;
                long partsSum = sumParticles;
                float firstFrames = firstWorst;
                // Copies that still have a body are counted before any x4 copies are removed.
                int copiesAlive = copies.Count(c => c && c.GetBody());
                if (mode == "x4") RemoveCopies();
                // Let the hero finish its current state before the next pass.
                float tail = Time.time;
                // Waits up to 25 s for the hero to return to its main state, then 5 s more, so the
                // leak counts are taken after the pass's actions have had time to finish.
                while (Time.time - tail < 25f)
                {
                    var bb = master.GetBody();
                    var s = bb ? RoR2.EntityStateMachine.FindByCustomName(bb.gameObject, "Body") : null;
                    if (!s || s.state is EntityStates.GenericCharacterMain) break;
                    yield return null;
                }
                yield return new WaitForSeconds(5f);
                if (!shooting && frames != null && frames.Count > 0)
                {
                    frames.Sort();
                    int n = frames.Count;
                    float avg = frames.Average();
                    // Percentiles index the sorted list. With 1000 frames, p95 is frames[950] and
                    // p99 is frames[990], both capped at the last index.
                    float p95 = frames[Mathf.Min(n - 1, (int)(n * 0.95f))];
                    float p99 = frames[Mathf.Min(n - 1, (int)(n * 0.99f))];
                    int objs = UnityEngine.Object.FindObjectsOfType<GameObject>().Length;
                    int systems = UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Length;
                    // low1 is the frame rate at the 99th-percentile frame time. The leak counts
                    // compare object and particle system totals with the pre-pass baselines.
                    Write(FormattableString.Invariant(
                            $"fps {who} {mode}: frames={n} avg={avg:F3} p95={p95:F3} p99={p99:F3} worst={frames[n - 1]:F2} low1={1000f / p99:F1} first={firstFrames:F2} gc={gcPasses} ")
                        + FormattableString.Invariant(
                            $"particles_peak={partsPeak} particles_avg={(sampleCount > 0 ? partsSum / sampleCount : 0L)} systems_peak={systemsPeak} lights_peak={lightsPeak} lines_peak={linesPeak} leak_objects={objs - objs0} leak_systems={systems - systems0} ")
                        + FormattableString.Invariant(
                            $"uses={t.Uses[0]}/{t.Uses[1]}/{t.Uses[2]}/{t.Uses[3]}/{t.Uses[4]} copies={copiesAlive} hits={t.Hits} res={Screen.width}x{Screen.height} quality={QualitySettings.GetQualityLevel()} stage={SceneManager.GetActiveScene().name}"));
                }
                yield break;
            }
            // Rates divide by the set pass length, at least 0.1 s, even when the loop ended early.
            float hold = Mathf.Max(0.1f, seconds);
            var sb = new StringBuilder();
            sb.Append($"{who} {mode}: raw {t.Raw:F0} ({t.Raw / hold:F1}/s), " +
                $"{t.Pct:F0}% of damage ({t.Pct / hold:F0}%/s), hits {t.Hits}, enemies hit {t.Victims.Count}, ");
            sb.Append($"uses M1 {t.Uses[0]} M2 {t.Uses[1]} Shift {t.Uses[2]} R {t.Uses[3]} Q {t.Uses[4]}, " +
                $"level {(body ? body.level : 0):F0}, damage stat {(body ? body.damage : 0):F1}");
            // Ults passes also report the percentage dealt to champion victims.
            if (ults) sb.Append($", boss {t.BossPct:F0}%");
            Write(sb.ToString());
            // Damage passes still write frame statistics, but here object, system, line and light
            // counts are totals, not differences from a baseline.
            if (frames != null && frames.Count > 0)
            {
                frames.Sort();
                float avg = frames.Average();
                float p95 = frames[Mathf.Min(frames.Count - 1, (int)(frames.Count * 0.95f))];
                float p99 = frames[Mathf.Min(frames.Count - 1, (int)(frames.Count * 0.99f))];
                int objs = UnityEngine.Object.FindObjectsOfType<GameObject>().Length;
                int systems = UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Length;
                int lines = UnityEngine.Object.FindObjectsOfType<LineRenderer>().Length;
                int lights = UnityEngine.Object.FindObjectsOfType<Light>().Length;
                // The managed heap is reported in whole megabytes, because the division is done on
                // integers.
                Write(string.Format(
                    "frames {0} {1}: {2} frames, avg {3:F1} ms ({4:F0} fps), p95 {5:F1}, p99 {6:F1}, worst {7:F1}, " +
                    "gc {8}, objects {9}, particle systems {10}, line renderers {11}, lights {12}, mono heap {13} MB",
                    who, mode, frames.Count, avg, 1000f / avg, p95, p99, frames[frames.Count - 1],
                    gcPasses, objs, systems, lines, lights, System.GC.GetTotalMemory(false) / 1048576));
                // The most common root objects, to spot leaks.
                var top = UnityEngine.Object.FindObjectsOfType<Transform>()
                    .Where(x => !x.parent).GroupBy(x => x.name.Replace("(Clone)", ""))
                    .OrderByDescending(g => g.Count()).Take(8).Select(g => $"{g.Key} {g.Count()}");
                // Lists the eight most common scene root names, with the clone suffix removed,
                // together with their counts.
                Write("roots " + who + " " + mode + ": " + string.Join(", ", top));
            }
            // A 2.5 s pause separates consecutive damage passes.
            yield return new WaitForSeconds(2.5f);
        }
    }
}
