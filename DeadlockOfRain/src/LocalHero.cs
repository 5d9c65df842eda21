using System.Collections.Generic;
using System.IO;
using System.Linq;
using R2API;
using RoR2;

namespace DeadlockOfRain {
    public static class LocalHero {
        public static string Dir;
        public static HashSet<string> Heroes;
        public static HashSet<string> ComingSoon;
        // Reads the hero list from ready.json in the mod's folder, looking in `heroes\` first
        // and then next to the plugin. Without the file, the player gets a plain note saying
        // what is missing.
        public static bool Init() {
            string[] dirs = {Path.Combine(Plugin.PluginDir, "heroes"), Plugin.PluginDir};
            string at = dirs.FirstOrDefault(d => File.Exists(Path.Combine(d, "ready.json")));
            // Runs before the file check, so the old folder is cleared even when the hero list is
            // missing.
            ClearOldUnpack();
            // Both sets are emptied before any early return; with no file found, Heroes and Dir
            // stay null, which the callers (Survivors.Released, DeadlockCache.DefaultDir,
            // MissingHeroes) read as "no own hero files".
            Heroes = new HashSet<string>();
            ComingSoon = new HashSet<string>();
            Dir = at;
            if (at == null) {
                Heroes = null;
                Log.Error("Own hero files: no heroes\\ready.json in " + Plugin.PluginDir);
                FirstRun.ProblemHeader = "Risk of Deadlock: the hero files are missing";
                FirstRun.Problem = "The mod's hero files are missing from\n"
                    + Path.Combine(Plugin.PluginDir, "heroes") + "\n\n"
                    + "Reinstall the mod (in r2modman: uninstall it, then import the zip again), "
                    + "then restart Risk of Rain 2.";
                return false;
            }
            try {
                string json = File.ReadAllText(Path.Combine(at, "ready.json"));
                Heroes = Ids(json, "heroes");
                ComingSoon = Ids(json, "comingSoon");
                Enemies = Ids(json, "enemies");
            } catch (System.Exception e) {
                Log.Error("Own hero files: ready.json could not be read: " + e);
                return false;
            }
            Log.Info("Playing " + string.Join(", ", Heroes) + " from your own files in " + at
                + "; Deadlock is not read" + (Enemies.Count > 0
                    ? "; enemies " + string.Join(", ", Enemies) : ""));
            return true;
        }
        /// <summary>
        /// Takes the first "key": [...] anywhere in the text and collects its quoted strings; an
        /// inner ] ends the list early. A missing key gives an empty set, and duplicates collapse:
        /// "heroes": ["a", "b", "a"] gives {a, b}.
        /// </summary>
        static HashSet<string> Ids(string json, string key) {
            var m = System.Text.RegularExpressions.Regex.Match(
                json, "\"" + key + "\"\\s*:\\s*\\[([^\\]]*)\\]");
            return new HashSet<string>(System.Text.RegularExpressions.Regex
                .Matches(m.Success ? m.Groups[1].Value : "", "\"([^\"]+)\"")
                .Cast<System.Text.RegularExpressions.Match>().Select(x => x.Groups[1].Value));
        }
        // Older builds unpacked their hero files to %LOCALAPPDATA%; nothing reads that
        // anymore, so the folder is removed when found.
        static void ClearOldUnpack() {
            string old = Path.Combine(System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.LocalApplicationData), "DeadlockOfRain", "embedded");
            try {
                // A missing folder is no error. A failed delete only logs a warning, and Init
                // carries on.
                if (!Directory.Exists(old)) return;
                Directory.Delete(old, true);
                Log.Info("Removed " + old + ": older builds unpacked their hero files there; "
                    + "they are read from the mod's folder now");
            } catch (System.Exception e) {
                Log.Warn("Could not remove " + old + ": " + e.Message);
            }
        }
        // Heroes the pack ships as enemies; set by Init.
        public static HashSet<string> Enemies = new HashSet<string>();
    }
}
