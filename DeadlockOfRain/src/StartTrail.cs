/*
 * Records a startup trail of timestamped steps to a text file under local app data and to the log,
 * so that a start that ends early can be traced. Init first checks whether the previous run's
 * trail holds a closing line, then truncates the file. It then hooks scene changes, load
 * completion and the quit events, and spawns a persistent object whose Update waits for the main
 * menu. Step writes every line, and Closing writes at most one per run. Two Harmony prefixes
 * record when RoR2 disposes its Steam client and when its quit command runs, feeding steamDropped
 * and quitBy into later lines.
 */
using BepInEx;
using BepInEx.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Linq;
using HarmonyLib;
using RoR2;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DeadlockOfRain
{
    public sealed class StartTrail : MonoBehaviour
    {
        /// <summary>
        /// Started in Init, so each step's seconds count from the mod's start, e.g. "12.3 s  game
        /// loaded".
        /// </summary>
        static readonly Stopwatch clock = new Stopwatch();
        static string file;
        static string step = "mod start";
        static string quitBy;
        static bool closed, loadingSeen, titleSeen, steamDropped;

        public static void Init()
        {
            try
            {
                clock.Start();
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeadlockOfRain");
                Directory.CreateDirectory(dir);
                file = Path.Combine(dir, "start-trail.txt");
                if (File.Exists(file))
                {
                    // Blank lines are dropped so the step named in the warning is the last real
                    // entry; a run whose lines include a closing entry counts as finished.
                    var last = File.ReadAllLines(file).Where(l => l.Trim() != "").ToArray();
                    if (last.Length > 0 && !last.Any(l => l.Contains(" closing")))
                        Log.Warn("start trail: the last start ended without closing, after \"" + last[last.Length - 1]
                            + "\" (ended from outside or crashed)");
                }
                // This overwrites the previous run's trail, so the check above must come first.
                File.WriteAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} Risk of Deadlock {"1.5.0"}\n");
                Step("mod start");
                SceneManager.activeSceneChanged += (a, b) =>
                {
                    // Only the first switch to loadingbasic is recorded; later scene changes
                    // return at once.
                    if (loadingSeen || b.name != "loadingbasic") return;
                    loadingSeen = true;
                    Step("RoR2 loading screen");
                };
                RoR2Application.onLoadFinished += () =>
                {
                    Step("game loaded");
                    Steam();
                };
                // Returning true lets the quit go ahead; quitBy, set by the quit command patch,
                // replaces the generic reason.
                Application.wantsToQuit += () => { Closing(quitBy ?? "the window was closed or the game was asked to quit"); return true; };
                Application.quitting += () => Closing(quitBy ?? "Unity quit");
                AppDomain.CurrentDomain.ProcessExit += (_, __) => Closing("process exit");
                var watcher = new GameObject("DeadlockOfRain.StartTrail");
                DontDestroyOnLoad(watcher);
                watcher.AddComponent<StartTrail>();
            }
            catch (Exception e) { Log.Warn("start trail: " + e.Message); }
        }

        public static void Step(string what)
        {
            step = what;
            string line = $"{clock.Elapsed.TotalSeconds:F1} s  {what}";
            Log.Info("start trail: " + line);
            try { if (file != null) File.AppendAllText(file, line + "\n"); }
            catch { }
        }

        static void Closing(string why)
        {
            // The three quit hooks can all fire in one shutdown, and this flag keeps only the
            // first reason.
            if (closed) return;
            closed = true;
            Step("closing (" + why + "), last step: " + step);
        }

        static void Steam()
        {
            try
            {
                bool started = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SteamAppId"))
                    || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SteamGameId"));
                // A value of "?" is taken as the game not being in a Steam library.
                bool inSteamLibrary = BuiltWith.Ror2Here != "?";
                // The client manager instance may still exist after its Dispose ran, so
                // steamDropped forces "not up" in that case.
                bool up = SteamworksClientManager.instance != null && !steamDropped;
                Step("Steam: started by Steam " + (started ? "yes" : "no")
                    + ", game in a Steam library " + (inSteamLibrary ? "yes" : "no")
                    + ", Steamworks " + (up ? "up" : "not up"));
                if (!inSteamLibrary)
                    Log.Warn("Risk of Rain 2 is not inside a Steam library (" + Path.GetDirectoryName(Application.dataPath)
                        + "): Steam may close or restart it. Install it through Steam.");
            }
            catch (Exception e) { Log.Warn("start trail Steam: " + e.Message); }
        }

        void Update()
        {
            // Turns itself off once the title line is written so the per-frame search stops.
            if (titleSeen) { enabled = false; return; }
            try
            {
                // Searches the scene every frame until loading has finished and a main menu
                // controller exists.
                if (!RoR2Application.loadFinished || !FindObjectOfType<MainMenuController>()) return;
                titleSeen = true;
                Step("title screen");
            }
            catch { enabled = false; }
        }

        // Only writes to the trail, does not change what the game does.
        [HarmonyPatch(typeof(SteamworksClientManager), "Dispose")]
        static class SteamClosing
        {
            static void Prefix()
            {
                try
                {
                    // Skips two frames and every frame from this mod's namespace to name the first
                    // outside caller; if none is found the names print empty.
                    var who = new StackTrace().GetFrames()?
                        .Skip(2).Select(f => f.GetMethod())
                        .FirstOrDefault(m => m != null && m.DeclaringType != null
                            && !m.DeclaringType.FullName.StartsWith("DeadlockOfRain"));
                    steamDropped = true;
                    Step("RoR2 closes its Steam connection (from " + who?.DeclaringType?.Name + "." + who?.Name + ")");
                }
                catch {}
            }
        }

        [HarmonyPatch(typeof(RoR2Application), "CCQuit")]
        static class QuitCommand
        {
            /// <summary>
            /// Only sets the reason; Closing writes it when a quit event fires.
            /// </summary>
            static void Prefix() { quitBy = "RoR2's quit command"; }
        }
    }
}
