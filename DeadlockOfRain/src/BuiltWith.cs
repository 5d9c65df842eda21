/*
 * Reads which game builds this mod was made against and which Risk of Rain 2 build is installed,
 * then turns them into log and pause-menu text. Read fills the static fields from built-with.txt
 * and from Steam's app manifest. Versions needs Read to have run first; until then every field
 * stays "?". Missing files or read errors leave "?" rather than throwing.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

namespace DeadlockOfRain
{
    /// <summary>
    /// Which versions of the two games this build was made against (built-with.txt), and which this PC has installed
    /// </summary>
    public static class BuiltWith
    {
        /// <summary>
        /// "?" stays whenever the matching key is absent from built-with.txt.
        /// </summary>
        public static string Ror2 = "?";
        public static string Deadlock = "?";
        public static string Date = "?";
        public static string Ror2Here = "?";

        public static void Read()
        {
            string file = Path.Combine(Plugin.PluginDir ?? "", "built-with.txt");
            try
            {
                if (File.Exists(file))
                    foreach (string line in File.ReadAllLines(file))
                    {
                        // Splitting at the first '=' only keeps any later '=' in the value. Lines
                        // without one are skipped, unknown keys are ignored, and a repeated key
                        // keeps its last value.
                        var kv = line.Split(new[] { '=' }, 2);
                        if (kv.Length != 2) continue;
                        string v = kv[1].Trim();
                        switch (kv[0].Trim()) { case "ror2": Ror2 = v; break; case "deadlock": Deadlock = v; break; case "date": Date = v; break; }
                    }
            }
            catch (Exception ex) { Log.Warn("built-with.txt: " + ex.Message); }
            Ror2Here = SteamBuild(632360);
            Log.Info("Built with Risk of Rain 2 build " + Ror2 + " and Deadlock build " + Deadlock + " (" + Date + "); this PC: Risk of Rain 2 build " + Ror2Here + " (version " + Application.version + ")");
        }

        // the build id from Steam's app manifest on this machine
        private static string SteamBuild(int appId)
        {
            try
            {
                // In a standard Steam layout, three levels up from <game>/<name>_Data is the
                // steamapps folder, where the manifest lives.
                string file = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Application.dataPath))),
                                           "appmanifest_" + appId + ".acf");
                if (!File.Exists(file)) return "?";
                var m = Regex.Match(File.ReadAllText(file), "\"buildid\"\\s+\"(\\d+)\"");
                return m.Success ? m.Groups[1].Value : "?";
            }
            catch { return "?"; }
        }

        /// <summary>
        /// The versions paragraph the two pause menus show: what this build targets, what is installed here, and
        /// which way round they are out
        /// </summary>
        public static string Versions()
        {
            string here = DeadlockCache.DeadlockBuild;
            string text = "Built with: Risk of Rain 2 build " + Ror2 + ", Deadlock build " + Deadlock + ".\n"
                + "This PC: Risk of Rain 2 build " + Ror2Here + ", Deadlock build " + here + ".";
            // The hint appears only when both builds parse as integers and differ. For example,
            // 100 installed against 105 built gives the "older" message; "?" on either side gives
            // no hint.
            if (int.TryParse(here, out int heroNow) && int.TryParse(Deadlock, out int heroBuilt) && heroNow != heroBuilt)
                text += heroNow < heroBuilt
                    ? "\nYour Deadlock is older than the one this mod was built with: start Deadlock once in Steam so it updates, then restart."
                    : "\nYour Deadlock is newer than the one this mod was built with: a mod update will catch up.";
            return text;
        }
    }
}
