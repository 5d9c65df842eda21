/*
 * Runs the first-start pipeline for the Deadlock heroes. Start looks for the extractor and a
 * Deadlock install, then either opens the hero picker or calls Launch, which starts
 * DeadlockExtract.exe as a separate process that writes into the cache folder. While it runs, the
 * Progress getter, polled by FirstRunOverlay every frame, reads progress.txt and relays new
 * extract.log lines at most twice a second. StopIfStalled kills a reader that has shown no
 * activity for ten minutes, and Finish turns the exit code into Status and Problem. The Build
 * calls then report hero building, the overlay draws all of this state and fades itself out, and
 * any Problem left set is shown in a dialog when the title scene loads, once Init has hooked scene
 * changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using DeadlockOfRain.Sheets;
using HG;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;
using File = System.IO.File;

namespace DeadlockOfRain
{
    /// <summary>
    /// First start: finds the player's own Deadlock install and runs DeadlockExtract.exe
    /// to read the chosen heroes out of it, then reports while the heroes are built.
    /// Heroes that were read before need no reading again.
    /// </summary>
    public static class FirstRun
    {
        const int DeadlockAppId = 1422450;
        /// <summary>
        /// The running extractor process. It stays null when Launch was never reached or no heroes
        /// were chosen, which Running, Quick and Finish treat as nothing to report.
        /// </summary>
        static Process proc;
        static string progressFile, logFile;
        /// <summary>
        /// nextRead throttles file polling in Progress. started and stepStarted time the whole
        /// reading and the current step. lastActivity moves on each new step or new log line, and
        /// it is what StopIfStalled measures.
        /// </summary>
        static float progress, nextRead, started, stepStarted, lastActivity;
        static bool stalled;
        // A reading that prints nothing for this long is taken to be stuck.
        const float StallSeconds = 600f;
        /// <summary>
        /// Byte offset into extract.log, up to the end of the last complete line already relayed.
        /// </summary>
        static long logPos;
        /// <summary>
        /// Recent messages shown in the overlay. Say keeps at most 60 of them, and every access
        /// takes a lock on the list itself.
        /// </summary>
        internal static readonly List<string> Lines = new List<string>();
        /// <summary>
        /// When not null at the title scene, this is shown once in a dialog and then cleared. It is
        /// set to null when a ready.json from an earlier run means heroes are still usable.
        /// </summary>
        public static string Problem;
        public static HashSet<string> Wanted;
        static string exePath, deadlockDir, cache;

        public static bool Running => proc != null && !proc.HasExited;
        // Answered once: the moment the reading ended is taken the first time it is asked.
        static float endedAt = -1f;
        /// <summary>
        /// True only when the reader exited with code 0 less than three seconds after Launch,
        /// meaning nothing new had to be read; the overlay then stays hidden.
        /// </summary>
        internal static bool Quick
        {
            get
            {
                if (proc == null || !proc.HasExited) return false;
                // The end time is the first poll after exit, not the real exit moment, and later
                // calls reuse it, so the answer never changes once given.
                if (endedAt < 0f) endedAt = Time.realtimeSinceStartup;
                return endedAt - started < 3f && proc.ExitCode == 0;
            }
        }
        public static bool Started { get; private set; }
        public static bool Choosing { get; private set; }
        /// <summary>
        /// Each stage below overwrites this. The overlay capitalises its first character when
        /// complete, so it is expected never to be empty.
        /// </summary>
        internal static string Status = "Looking for Deadlock...";
        /// <summary>
        /// Stays negative until BuildEnd. The overlay fades from DoneAt + 6 to DoneAt + 8 seconds
        /// and destroys itself after DoneAt + 8.
        /// </summary>
        internal static float DoneAt = -1f;

        public static string ExtractDir => Path.Combine(Plugin.PluginDir, "extract");

        // ---- starting/stopping -------------------------------------------------------

        static void Say(string s)
        {
            Log.Info(s);
            // Lines are trimmed, and the list is capped at 60 entries by dropping the oldest one
            // each time it grows past that.
            lock (Lines) { Lines.Add(s.Trim()); if (Lines.Count > 60) Lines.RemoveAt(0); }
        }

        // Returns false when nothing can be read (no reader or no Deadlock): the caller
        // starts the game without the Deadlock heroes.
        public static bool Start(string cacheDir, string configuredFolder)
        {
            var exe = Path.Combine(ExtractDir, "DeadlockExtract.exe");
            if (!File.Exists(exe))
            {
                // With no extract folder at all, the game starts quietly without a problem dialog.
                // A folder without the exe gets the missing-file message instead.
                if (!Directory.Exists(ExtractDir)) return false;
                Say("DeadlockExtract.exe is missing from " + ExtractDir);
                Status = "DeadlockExtract.exe is missing (antivirus?)";
                ProblemHeader = "Deadlock of Rain: DeadlockExtract.exe is missing";
                // A ready.json from an earlier run means heroes were read before, so only the
                // status and the log mention the missing exe.
                if (!File.Exists(Path.Combine(cacheDir, "ready.json")))
                    Problem = "The mod's Deadlock reader, DeadlockExtract.exe, is missing from\n" + ExtractDir
                        + "\n\nThis is nearly always your antivirus removing it. Restore it from the antivirus quarantine (or " +
                        "allow it), or reinstall the mod, then restart Risk of Rain 2. The Deadlock folder setting can't help with this." +
                        "\n\n" + BuiltWith.Versions();
                return false;
            }
            // The overlay is created before the search so that the search's log lines can show in
            // it.
            FirstRunOverlay.Show();
            var dlRoot = FindDeadlock(configuredFolder);
            if (dlRoot == null)
            {
                Problem = File.Exists(Path.Combine(cacheDir, "ready.json")) ? null :
                    "Deadlock was not found. Install Deadlock (free on Steam), then restart Risk of Rain 2." +
                    "\n\nIf it is installed somewhere unusual, set \"Deadlock folder\" in the mod's config " +
                    "(BepInEx/config/lorviro.deadlockofrain.cfg, or r2modman's Config editor) to the Deadlock " +
                    "folder, for example\nD:\\SteamLibrary\\steamapps\\common\\Deadlock";
                Say("Deadlock install not found; no extraction");
                Status = "Deadlock not found: the game starts without the Deadlock heroes";
                return false;
            }
            // Launch uses these fields later, possibly after the picker returns, so they are set
            // before either path is taken.
            exePath = exe; deadlockDir = dlRoot; cache = cacheDir; Started = true;
            // Ids of heroes read by an earlier run. An absent or unreadable ready.json gives an
            // empty set, so every released hero counts as unread.
            var installed = ReadyIds(cacheDir, "heroes");
            var wanted = new List<string>();
            foreach (var h in Survivors.Released) wanted.Add(h.Id);
            // While any released hero has not been read yet, show the picker instead of
            // reading anything; the test harness skips it.
            if (!LorviroTest.Active && wanted.Exists(id => !installed.Contains(id)))
            {
                Choosing = true;
                Status = "Choose your Deadlock heroes";
                Say("Heroes read from Deadlock already: "
                    + (installed.Count > 0 ? string.Join(", ", installed) : "none")
                    + "; showing the hero picker");
                HeroPicker.Show(Survivors.Released, installed);
                // True here means the reading is still pending: Chosen later clears Choosing and
                // calls Launch with the picked ids.
                return true;
            }
            // With every released hero already read, the extractor still runs for all of them. The
            // message in Launch expects about a second for this, and Quick detects such a run.
            return Launch(wanted);
        }

        public static void Chosen(List<string> ids)
        {
            Choosing = false;
            Launch(ids);
        }

        // The ids listed under key in the ready.json of the last run.
        static HashSet<string> ReadyIds(string cacheDir, string key)
        {
            var ids = new HashSet<string>();
            try
            {
                var file = Path.Combine(cacheDir, "ready.json");
                if (!File.Exists(file)) return ids;
                // Matches the first "key": [ ... ] array and takes each quoted string inside it,
                // so "heroes": ["a", "b"] gives {a, b}. The array body runs only to the first ']'.
                var m = Regex.Match(File.ReadAllText(file), "\"" + key + "\"\\s*:\\s*\\[([^\\]]*)\\]");
                if (m.Success)
                    foreach (Match s in Regex.Matches(m.Groups[1].Value, "\"([^\"]+)\""))
                        ids.Add(s.Groups[1].Value);
            }
            catch { }
            return ids;
        }

        static bool Launch(List<string> ids)
        {
            // Wanted holds exactly the launched ids, and it is set even when the list is empty.
            Wanted = new HashSet<string>(ids);
            if (ids.Count == 0)
            {
                Say("No heroes chosen: the game starts without the Deadlock heroes");
                // No process is started here, so proc stays null and Finish later does nothing.
                return true;
            }
            var cache = FirstRun.cache;
            Directory.CreateDirectory(cache);
            progressFile = Path.Combine(cache, "progress.txt");
            logFile = Path.Combine(cache, "extract.log");
            // Old progress and log files are removed first so Progress and RelayLog cannot pick up
            // a previous run's steps or lines. A failed delete is ignored.
            try { File.Delete(progressFile); File.Delete(logFile); } catch { }
            // The hero ids go in one comma-separated argument.
            var args = "--deadlock \"" + deadlockDir + "\" --out \"" + cache + "\" --manifest \""
                + Path.Combine(ExtractDir, "deadlock-manifest.json") + "\" --heroes " + string.Join(",", ids);
            Say("Reading " + string.Join(", ", ids) + " from Deadlock at " + deadlockDir
                + " into " + cache + " (about 2 minutes for every hero on the first start or after a Deadlock update, about a second otherwise)");
            Log.Info("  " + exePath + " " + args);
            // All three clocks start together, so the first stall check and the first step's creep
            // are measured from launch.
            started = stepStarted = lastActivity = Time.realtimeSinceStartup;
            var exe = exePath;
            try
            {
                // No shell and no window: the reader runs hidden with the extract folder as its
                // working folder. Its output reaches the game only through progress.txt and
                // extract.log.
                proc = Process.Start(new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = ExtractDir,
                });
                return proc != null;
            }
            catch (Exception e)
            {
                Problem = "The Deadlock reader could not start (" + e.Message + "). " +
                          "See BepInEx/LogOutput.log.";
                Status = "The Deadlock reader could not start";
                Log.Error("DeadlockExtract did not start: " + e);
                return false;
            }
        }

        public static float Progress
        {
            get
            {
                // Reads at most every half second. Before Launch, progressFile is null and the
                // current value, 0, is returned.
                if (Time.realtimeSinceStartup >= nextRead && progressFile != null)
                {
                    nextRead = Time.realtimeSinceStartup + 0.5f;
                    RelayLog();
                    try
                    {
                        if (File.Exists(progressFile))
                        {
                            // progress.txt is read as "done total description". It is split into
                            // at most three parts so the description keeps its spaces; for
                            // example, "2 5 meshes" gives s = 2 and n = 5.
                            var parts = File.ReadAllText(progressFile).Split(new[] { ' ' }, 3);
                            // Only a fully written line is believed: the reader can be caught
                            // mid-write.
                            if (parts.Length >= 2
                                && int.TryParse(parts[0], out int s) && int.TryParse(parts[1], out int n) && n > 0)
                            {
                                // A new step count resets the step clock and counts as activity.
                                // The messages name the step being worked on, s + 1, until s
                                // reaches n.
                                if (s != lastDone)
                                {
                                    lastDone = s;
                                    lastActivity = Time.realtimeSinceStartup;
                                    stepStarted = Time.realtimeSinceStartup;
                                    if (s < n)
                                        Say($"Reading Deadlock: step {s + 1}/{n}, {(parts.Length > 2 ? parts[2].Trim() : "")} ({Time.realtimeSinceStartup - started:F0} s so far)");
                                    Status = s < n
                                        ? $"Reading the heroes from Deadlock: step {s + 1} of {n} ({(parts.Length > 2 ? parts[2].Trim() : "")})"
                                        : "Done reading Deadlock";
                                }
                                // Within a step the bar creeps towards the next one.
                                float within = 0.9f * (1 - Mathf.Exp(-(Time.realtimeSinceStartup - stepStarted) / 60f));
                                // For example, s = 2, n = 5 and 60 s into the step gives within =
                                // 0.9 × (1 − e^−1) ≈ 0.57 and (2 + 0.57) / 5 ≈ 0.51. The 0.9 cap
                                // keeps the bar short of the next step, and Max never lets it move
                                // back.
                                progress = Mathf.Max(progress, Mathf.Clamp01((s + (s < n ? within : 0)) / (float)n));
                            }
                        }
                    }
                    catch { }
                }
                return progress;
            }
        }

        // Passes the new complete lines of extract.log on to the log and the overlay.
        static void RelayLog()
        {
            try
            {
                if (logFile == null || !File.Exists(logFile)) return;
                // Sharing read, write and delete lets the log be read while the extractor still
                // has it open for writing.
                using (var fs = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read | FileShare.Write))
                {
                    // A file shorter than the saved offset is taken as a new log, so reading
                    // starts over from the beginning.
                    if (fs.Length < logPos) logPos = 0;
                    fs.Seek(logPos, SeekOrigin.Begin);
                    var chunk = new StreamReader(fs).ReadToEnd();
                    // Only complete lines: the rest is read next time.
                    int cut = chunk.LastIndexOf('\n');
                    if (cut < 0) return;
                    // The offset advances by the UTF-8 byte length of the relayed text, because
                    // logPos is a stream position in bytes while chunk holds decoded characters.
                    logPos += Encoding.UTF8.GetByteCount(chunk.Substring(0, cut + 1));
                    lastActivity = Time.realtimeSinceStartup;
                    // Carriage returns are stripped and blank lines skipped, so CRLF output relays
                    // as plain lines.
                    foreach (var line in chunk.Substring(0, cut).Split('\n'))
                        if (line.Trim().Length > 0)
                            Say("[DeadlockExtract] " + line.TrimEnd('\r'));
                }
            }
            catch { }
        }

        // ---- building the heroes -------------------------------------------------

        internal static string Building;
        /// <summary>
        /// BuildDone counts finished heroes, ready or not; BuildTotal is the count passed to
        /// BuildBegin.
        /// </summary>
        internal static int BuildDone, BuildTotal;
        static float heroStarted;
        // A hero that could not be built this session: the finished screen says so instead
        // of promising all the heroes.
        internal static bool Missing;

        /// <summary>
        /// Seconds since the latest BuildHero call.
        /// </summary>
        public static float HeroSeconds => Time.realtimeSinceStartup - heroStarted;
        /// <summary>
        /// Negative until BuildBegin. The overlay takes a non-negative value as the end of the
        /// reading stage.
        /// </summary>
        internal static float BuildStarted = -1f;
        internal static float BuildEndedAt = -1f;

        public static void BuildBegin(int total)
        {
            BuildTotal = total;
            BuildDone = 0;
            BuildStarted = Time.realtimeSinceStartup;
        }

        public static void BuildHero(string name)
        {
            Building = name;
            heroStarted = Time.realtimeSinceStartup;
            // The shown number is BuildDone + 1 because this hero is not counted yet.
            Status = $"building {name} ({BuildDone + 1} of {BuildTotal})";
            // The test harness takes a picture of the game half built.
            if (LorviroTest.Active && BuildDone == 2) LorviroTest.Shot("loading-building");
        }

        // why is null when the hero is ready, and says what went wrong when it is not.
        public static void BuildHeroDone(string name, string why)
        {
            BuildDone++;
            if (why != null) Missing = true;
            // The line is added straight to Lines under its lock rather than through Say, so it
            // does not go to the log.
            lock (Lines) Lines.Add(why == null ? name + ": ready" : name + ": NOT AVAILABLE (" + why + ")");
        }

        public static void BuildEnd()
        {
            Building = null;
            // Success is judged by the number of bodies that exist against the released heroes,
            // not by the BuildHeroDone calls.
            var got = Survivors.Bodies.Count;
            var all = Survivors.Released.Length;
            if (BuildStarted >= 0f)
                Log.Info($"Deadlock heroes built: {got} of {all} in {Time.realtimeSinceStartup - BuildStarted:F1} s");
            if (got < all)
            {
                Missing = true;
                // When building falls short, the version info is added to the overlay as a single
                // line.
                Say(BuiltWith.Versions().Replace("\n", "  "));
            }
            Status = got == 0 ? "no Deadlock heroes this time"
                : got == all ? $"all {all} Deadlock heroes ready"
                : $"{got} of {all} Deadlock heroes ready";
            BuildEndedAt = Time.realtimeSinceStartup;
            // DoneAt is offset from now. With a missing hero it is 4 s ahead, so the overlay fades
            // from 10 to 12 s after building ends; otherwise it is 4 s behind, and the fade runs
            // from 2 to 4 s after.
            DoneAt = Time.realtimeSinceStartup + (Missing ? 4f : -4f);
        }

        // ---- wind down -----------------------------------------------------------

        static int lastDone = -1;

        // Stops a reading that has printed nothing for StallSeconds; true when it did.
        public static bool StopIfStalled()
        {
            // Nothing happens if no reader is running, it was already stopped once, or there was
            // activity in the last 600 s.
            if (!Running || stalled || Time.realtimeSinceStartup - lastActivity < StallSeconds) return false;
            stalled = true;
            Say($"DeadlockExtract printed nothing for {StallSeconds / 60:F0} minutes; stopping it");
            try
            {
                proc.Kill();
                // Waits up to five seconds for the kill to take effect. A failure is only logged,
                // and stalled stays set so Finish reports it.
                proc.WaitForExit(5000);
            }
            catch (Exception e)
            {
                Log.Warn("Could not stop DeadlockExtract: " + e.Message);
            }
            return true;
        }

        // Picks up the reader's last progress and says how the reading went.
        public static void Finish(string cacheDir)
        {
            if (proc == null) return;
            // Clearing the throttle forces the Progress read below to run now instead of up to
            // half a second later.
            nextRead = 0f;
            _ = Progress;                 // pick up the last step and stamp it now
            // -1 stands for a reader that has not exited yet.
            var code = proc.HasExited ? proc.ExitCode : -1;
            Say($"DeadlockExtract finished with exit code {code} after {Time.realtimeSinceStartup - started:F0} s");
            Status = code == 0 ? $"Deadlock read ({Time.realtimeSinceStartup - started:F0} s)"
                : "Reading Deadlock failed: see BepInEx/LogOutput.log";
            // A stall overrides the exit-code status and always sets the dialog, even when an
            // older ready.json exists.
            if (stalled)
            {
                Status = "Reading Deadlock stopped responding: see BepInEx/LogOutput.log";
                ProblemHeader = "Deadlock of Rain: reading Deadlock got stuck";
                Problem = $"Reading the heroes from Deadlock printed nothing for {StallSeconds / 60:F0} minutes, " +
                    "so it was stopped and the game started without them. " +
                    "Restart Risk of Rain 2 to try again. If it happens again, an antivirus scanning " +
                    "DeadlockExtract.exe is the usual cause: allow it. The details are in "
                    + Path.Combine(cacheDir, "extract.log") + ".\n\n" + BuiltWith.Versions();
            }
            else if (code != 0) Problem = File.Exists(Path.Combine(cacheDir, "ready.json")) ? null :
                "Reading the heroes from Deadlock failed. Restart to try again; if it keeps failing, the details are in " + Path.Combine(cacheDir, "extract.log") + ".\n\n" + BuiltWith.Versions();
        }

        // ---- finding Deadlock ----------------------------------------------------
        //
        // Every candidate is checked for the files Deadlock has, not just for its folder name.

        static string FindDeadlock(string configured)
        {
            Say("Looking for Deadlock (the folder with game/citadel/pak01_dir.vpk)...");
            var tried = new List<string>();
            // Candidates is lazy, so the search stops at the first hit. The registry and library
            // files are read only if earlier places fail.
            foreach (var dir in Candidates(configured))
            {
                // Null, empty and already tried folders are skipped, compared case-insensitively
                // with either slash. The environment variable yields null when it is unset.
                if (string.IsNullOrEmpty(dir) || tried.Exists(t => Same(t, dir))) continue;
                tried.Add(dir);
                var root = DeadlockRoot(dir);
                if (root != null) { Say("  found Deadlock: " + root); return root; }
                Say("  not here: " + dir);
            }
            Say($"Deadlock not found in any of {tried.Count} places; set \"Deadlock folder\" in the config if it is installed somewhere else");
            return null;
        }

        // The folder, dir or up to three levels above it, that has game/citadel/pak01_dir.vpk
        // under it, or null.
        static string DeadlockRoot(string dir)
        {
            // A root such as "D:\" is returned as "D:\." so the path never ends in a backslash,
            // which would escape the closing quote Launch puts around it in the argument string.
            // Any exception gives null.
            try
            {
                // Quotes, forward slashes and trailing backslashes are normalised, and a bare
                // drive such as "D:" becomes "D:\" so it names the drive root.
                var d = dir.Trim().Trim('"').Trim().Replace('/', '\\').TrimEnd('\\');
                if (d.Length == 2 && d[1] == ':') d += "\\";
                // Checks dir and up to three parents, so choosing the game\citadel folder inside
                // the install still finds the root two levels up. GetDirectoryName returns null
                // above a drive root, which ends the loop.
                for (int i = 0; i < 4 && !string.IsNullOrEmpty(d); i++, d = Path.GetDirectoryName(d))
                    if (File.Exists(Path.Combine(d, "game", "citadel", "pak01_dir.vpk")))
                        return d.EndsWith("\\") ? d + "." : d;
            }
            catch { }
            return null;
        }

        // Where Deadlock may be: the configured folder, the environment variable, and
        // steamapps/common/Deadlock in every Steam library found.
        static IEnumerable<string> Candidates(string configured)
        {
            // A configured folder is tried first, stripped of spaces and quotes.
            if (!string.IsNullOrWhiteSpace(configured))
                yield return configured.Trim().Trim('"');
            yield return Environment.GetEnvironmentVariable("DEADLOCKOFRAIN_DEADLOCK");
            // The Steam library the game itself lives in
            var libraries = new List<string>();
            // Three levels up from the data folder is steamapps, and one more step up gives the
            // library root.
            var r2 = Up(Application.dataPath, 3);              // <lib>/steamapps/common/Risk of Rain 2/Risk of Rain 2_Data
            if (r2 != null) libraries.Add(Path.GetDirectoryName(r2));
            var steam = SteamPath();
            Say(steam != null ? "  Steam (registry): " + steam : "  Steam not in the registry");
            if (steam != null) libraries.Add(steam);
            // The default install folder is always added after the two found ones.
            libraries.Add(@"C:\Program Files (x86)\Steam");
            libraries = Distinct(libraries);
            // Plus whatever those libraries list as their own
            foreach (var lib in new List<string>(libraries))
            {
                // Each library's libraryfolders.vdf may list other libraries, and only those not
                // already known are added. The loop walks a copy because libraries grows inside
                // it.
                var listed = Distinct(new List<string>(LibraryFolders(Path.Combine(lib, "steamapps", "libraryfolders.vdf"))))
                    .FindAll(m => !libraries.Exists(l => Same(l, m)));
                if (listed.Count > 0) Say("  Steam libraries listed in " + lib + ": " + string.Join("; ", listed));
                libraries.AddRange(listed);
            }
            foreach (var lib in libraries) yield return Path.Combine(lib, "steamapps", "common", "Deadlock");
        }

        /// <summary>
        /// Paths count as equal ignoring case, slash direction and trailing separators, so
        /// "C:/Steam/" and "c:\steam" match.
        /// </summary>
        static bool Same(string a, string b) =>
            string.Equals(a.Replace('/', '\\').TrimEnd('\\'), b.Replace('/', '\\').TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Keeps the first spelling of each path as compared by Same, and drops nulls and empty
        /// strings.
        /// </summary>
        static List<string> Distinct(List<string> paths)
        {
            var list = new List<string>();
            foreach (var p in paths)
                if (!string.IsNullOrEmpty(p) && !list.Exists(r => Same(r, p))) list.Add(p);
            return list;
        }

        /// <summary>
        /// Goes n folders up. It returns null once it passes the root or if the path is invalid.
        /// </summary>
        static string Up(string path, int n)
        {
            try { for (int i = 0; i < n && path != null; i++) path = Path.GetDirectoryName(path); return path; }
            catch { return null; }
        }

        static IEnumerable<string> LibraryFolders(string vdf)
        {
            var list = new List<string>();
            try
            {
                if (!File.Exists(vdf)) return list;
                // Takes each "path" value. The file stores each backslash doubled, so D:\\Games
                // becomes D:\Games.
                foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                    list.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
            }
            catch { }
            return list;
        }

        // Read from the registry through reg.exe.
        static string SteamPath()
        {
            try
            {
                // Queries the per-user Steam key through reg.exe and reads its standard output.
                // Any failure, such as reg.exe not starting, gives null.
                using (var p = Process.Start(new ProcessStartInfo("reg.exe", @"query HKCU\Software\Valve\Steam /v SteamPath")
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true
                }))
                {
                    // The output is read to the end before waiting, so the child cannot block on a
                    // full pipe.
                    var outs = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(3000);
                    // Takes the value after REG_SZ on the SteamPath line and turns forward slashes
                    // into backslashes.
                    var m = Regex.Match(outs, @"SteamPath\s+REG_SZ\s+(.+)");
                    return m.Success ? m.Groups[1].Value.Trim().Replace('/', '\\') : null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Dialog title. Start and Finish replace this default for the missing-exe and stall cases.
        /// </summary>
        public static string ProblemHeader = "Deadlock of Rain: no Deadlock heroes";

        /// <summary>
        /// Shows the problem, if there is one, in a dialog once the title screen loads.
        /// </summary>
        public static void Init()
        {
            // The handler is never removed, so Init is expected to run once. It fires on every
            // scene change but acts only on the title scene while a Problem is pending.
            SceneManager.activeSceneChanged += (_, next) =>
            {
                if (Problem != null && next.name == "title") Plugin.Instance.StartCoroutine(ShowProblem());
            };
        }

        static IEnumerator ShowProblem()
        {
            yield return new WaitForSecondsRealtime(1f);
            // Problem is checked again after the wait, and cleared once it is copied into the
            // tokens, so a later title load does not show it twice.
            if (Problem == null) yield break;
            // The dialog reads its text through language tokens, so the messages are stored under
            // fixed token names first.
            Survivors.Tokens["DLR_FIRSTRUN_HEADER"] = ProblemHeader;
            Survivors.Tokens["DLR_FIRSTRUN_TEXT"] = Problem;
            Survivors.Tokens["DLR_FIRSTRUN_OK"] = "OK";
            Problem = null;
            var box = SimpleDialogBox.Create();
            box.headerToken = new SimpleDialogBox.TokenParamsPair("DLR_FIRSTRUN_HEADER");
            box.descriptionToken = new SimpleDialogBox.TokenParamsPair("DLR_FIRSTRUN_TEXT");
            box.AddCancelButton("DLR_FIRSTRUN_OK");
        }
    }

    /// <summary>
    /// Shown while Deadlock is being read: a progress bar plus the live log, so a first
    /// start that is not finished yet does not look hung.
    /// </summary>
    public sealed class FirstRunOverlay : MonoBehaviour
    {
        static FirstRunOverlay instance;

        /// <summary>
        /// Names of heroes that appeared in the building headline during a repaint.
        /// </summary>
        internal static readonly HashSet<string> Named = new HashSet<string>();

        public static void Show()
        {
            // Only one overlay exists. It is kept across scene loads and removes itself in Update.
            if (instance) return;
            var go = new GameObject("DeadlockOfRainFirstRun");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<FirstRunOverlay>();
            instance.shownAt = Time.realtimeSinceStartup;
        }

        GUIStyle box, band, title, text, bigTitle, bigLine, smallLine;
        float shownAt;

        /// <summary>
        /// A 1×1 texture of one colour, used as a stretched box background.
        /// </summary>
        static Texture2D Fill(Color c)
        {
            var t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        void Update()
        {
            // Reading Progress here drives the file polling and log relay even when OnGUI returns
            // early, for example while the picker shows.
            _ = FirstRun.Progress;        // keeps polling the log while the menus show
            // Long enough to read what the extractor reported (wrong folder, bad manifest),
            // short enough not to sit in front of the game.
            if (FirstRun.DoneAt >= 0f && Time.realtimeSinceStartup > FirstRun.DoneAt + 8f) Destroy(gameObject);
        }

        bool shotDone;

        void OnGUI()
        {
            if (FirstRun.Choosing) return;
            // The reading stage lasts from Start until BuildBegin is called or BuildEnd sets
            // DoneAt.
            bool reading = FirstRun.Started && FirstRun.BuildStarted < 0f && FirstRun.DoneAt < 0f;
            // When nothing new has to be read, the screen appears only if that is slow: the
            // game stays in front of the player.
            if (reading && (FirstRun.Quick || Time.realtimeSinceStartup - shownAt < 3f)) return;
            // Styles are built on the first drawn frame because GUI.skin is only usable inside
            // OnGUI.
            if (box == null)
            {
                box = new GUIStyle(GUI.skin.box) { normal = { background = Fill(new Color(0.06f, 0.05f, 0.04f, 0.88f)) }, padding = new RectOffset(14, 14, 10, 10) };
                this.band = new GUIStyle(GUI.skin.box) { normal = { background = Fill(new Color(0.03f, 0.025f, 0.02f, 0.82f)) } };
                title = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.96f, 0.78f, 0.42f) }, wordWrap = true };
                text = new GUIStyle(GUI.skin.label) { fontSize = 14, normal = { textColor = new Color(0.90f, 0.88f, 0.84f) }, wordWrap = false, clipping = TextClipping.Clip };
                bigTitle = new GUIStyle(title) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
                bigLine = new GUIStyle(text) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                smallLine = new GUIStyle(text) { alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(0.78f, 0.76f, 0.72f) } };
            }
            // Once done, the overlay fades out over two seconds.
            bool complete = FirstRun.DoneAt >= 0f;
            // Alpha is 1 until DoneAt + 6 s, then falls linearly to 0 at DoneAt + 8 s; at DoneAt +
            // 7 it is 0.5.
            float fade = complete ? Mathf.Clamp01(1f - (Time.realtimeSinceStartup - FirstRun.DoneAt - 6f) / 2f) : 1f;
            GUI.color = new Color(1f, 1f, 1f, fade);
            // Once complete, the clock freezes at the moment building ended.
            float elapsed = (complete ? FirstRun.BuildEndedAt : Time.realtimeSinceStartup) - shownAt;
            // Minutes and zero-padded seconds, so 125 s shows as 2:05.
            var ticking = $"{Mathf.FloorToInt(elapsed / 60f)}:{Mathf.FloorToInt(elapsed % 60f):00}";
            string hero, sub;
            if (complete)
            {
                hero = char.ToUpper(FirstRun.Status[0]) + FirstRun.Status.Substring(1);
                sub = FirstRun.Missing
                    ? "A hero that couldn't be read keeps a red ! tile in character select; hover it for why."
                    : "Pick one in character select.";
            }
            else if (reading)
            {
                hero = "Reading the heroes from your own Deadlock install";
                sub = $"{FirstRun.Progress * 100f:F0} %   ·   {ticking}   ·   first start or after a Deadlock update: about 2 minutes for every hero. The game is not stuck.";
            }
            else
            {
                hero = FirstRun.Building != null
                    ? $"Building your Deadlock heroes: {FirstRun.Building}  ({FirstRun.BuildDone + 1} of {FirstRun.BuildTotal})"
                    : "Getting your Deadlock heroes ready";
                sub = ticking + "   ·   models, animations and sounds from your own Deadlock install. The game is not stuck.";
            }
            // Sizes scale with screen height against 1080, limited to 0.6–2; for example, 720
            // gives about 0.67.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.6f, 2f);
            bigTitle.fontSize = Mathf.RoundToInt(46 * scale);
            bigLine.fontSize = Mathf.RoundToInt(26 * scale);
            smallLine.fontSize = Mathf.RoundToInt(18 * scale);
            // This local rectangle shadows the band style field, which is why the style is reached
            // as this.band.
            var band = new Rect(0, Screen.height * 0.12f, Screen.width, 170 * scale);
            GUI.Box(band, GUIContent.none, this.band);
            GUI.Label(new Rect(0, band.y + 14 * scale, Screen.width, 60 * scale), "DEADLOCK OF RAIN", bigTitle);
            GUI.Label(new Rect(0, band.y + 76 * scale, Screen.width, 40 * scale), hero, bigLine);
            GUI.Label(new Rect(0, band.y + 118 * scale, Screen.width, 32 * scale), sub, smallLine);
            // Heroes whose name has been on screen while building.
            if (Event.current.type == EventType.Repaint)
            {
                // Only repaint events count, since OnGUI also runs for layout and input events.
                if (!complete && !reading && FirstRun.Building != null) Named.Add(FirstRun.Building);
                if (complete && !shotDone && LorviroTest.Active)
                {
                    shotDone = true;
                    LorviroTest.Shot("loading-done");
                }
            }
            title.fontSize = Mathf.RoundToInt(20 * scale);
            text.fontSize = Mathf.RoundToInt(14 * scale);
            // The log box is at most 1100 scaled pixels wide and sits 20 px from the screen edges.
            float w = Mathf.Min(1100 * scale, Screen.width - 40), h = 274 * scale + 20;
            var r = new Rect(20, Screen.height - h - 20, w, h);
            GUI.Box(r, GUIContent.none, box);
            GUILayout.BeginArea(new Rect(r.x + 14, r.y + 10, r.width - 28, r.height - 20));
            GUILayout.Label("Deadlock of Rain: " + FirstRun.Status, title);
            if (reading) GUILayout.Label($"{FirstRun.Progress * 100f:F0} %   ·   {ticking}   ·   first start only: it is not stuck", text);
            else GUILayout.Label(FirstRun.BuildTotal > 0
                ? $"{FirstRun.BuildDone} of {FirstRun.BuildTotal} heroes done   ·   {ticking}"
                : ticking, text);
            GUILayout.Space(6);
            // Shows the last ten lines under the same lock the writers take.
            lock (FirstRun.Lines)
                for (int i = Mathf.Max(0, FirstRun.Lines.Count - 10); i < FirstRun.Lines.Count; i++) GUILayout.Label(FirstRun.Lines[i], text);
            GUILayout.EndArea();
            // Resets GUI.color so the fade does not tint other IMGUI drawing.
            GUI.color = Color.white;
        }
    }
}
