// Plain stand-in for the host game's console (Console, its console variables in RoR2.ConVar, the attribute that marks a
// console command), its redirection of the process console (UnitySystemConsoleRedirector, found by name) and its list of
// networked mods (NetworkModCompatibilityHelper), with only the members the mod calls: the console runs the commands the
// game marks, sets and finds the variables that exist, and says so for any other name.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using RoR2.ConVar;
using UnityEngine;

namespace RoR2.ConVar
{
    /// <summary>A named console variable; made ones are found by name.</summary>
    public abstract class BaseConVar
    {
        internal static readonly Dictionary<string, BaseConVar> all = new Dictionary<string, BaseConVar>(StringComparer.OrdinalIgnoreCase);
        public readonly string name;

        protected BaseConVar(string name)
        {
            this.name = name;
            if (name != null) all[name] = this;
        }

        public abstract void SetString(string newValue);
        public abstract string GetString();
    }
}

namespace RoR2
{
    /// <summary>Marks a static method of the game as the console command of that name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ConCommandAttribute : Attribute
    {
        public readonly string commandName;
        public ConCommandAttribute(string commandName) { this.commandName = commandName; }
    }

    public class Console : MonoBehaviour
    {
        public static Console instance { get; private set; }
        readonly Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);

        // Takes up the game's marked commands.
        void Awake()
        {
            if (!instance) instance = this;
            foreach (var type in typeof(Console).Assembly.GetTypes())
                foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.GetCustomAttribute<ConCommandAttribute>() is ConCommandAttribute a && (m.GetParameters().Length == 0
                        || m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(IReadOnlyList<string>)))
                        commands[a.commandName] = m; // a command takes no arguments, or the words after its name
        }

        void OnDestroy() { if (instance == this) instance = null; }

        public BaseConVar FindConVar(string name) => name != null && BaseConVar.all.TryGetValue(name, out var v) ? v : null;

        /// <summary>Runs each ';'-separated command of the line in turn: a variable's name with a value sets it, a command's
        /// name runs it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            foreach (var words in Split(cmd ?? ""))
            {
                if (words.Count == 0) continue;
                var name = words[0];
                if (FindConVar(name) is BaseConVar v)
                {
                    if (words.Count > 1) v.SetString(words[1]);
                    else Debug.Log(name + " = \"" + v.GetString() + "\"");
                }
                else if (commands.TryGetValue(name, out var m)) m.Invoke(null, m.GetParameters().Length == 0 ? null : new object[] { words.GetRange(1, words.Count - 1) });
                else Debug.Log("\"" + name + "\" is not a recognized ConCommand or ConVar.");
            }
        }

        /// <summary>Runs its one argument as a command line of its own.</summary>
        [ConCommand("transition_command")]
        static void CCTransitionCommand(IReadOnlyList<string> args) { if (instance && args.Count > 0) instance.SubmitCmd(null, args[0]); }

        // The commands of a line, each as its words; quotes hold spaces and ';'.
        static List<List<string>> Split(string line)
        {
            var all = new List<List<string>>();
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false, inWord = false;
            foreach (char ch in line)
            {
                if (ch == '"') { quoted = !quoted; inWord = true; continue; }
                if (!quoted && (char.IsWhiteSpace(ch) || ch == ';'))
                {
                    if (inWord) { words.Add(word.ToString()); word.Clear(); inWord = false; }
                    if (ch == ';') { all.Add(words); words = new List<string>(); }
                    continue;
                }
                word.Append(ch);
                inWord = true;
            }
            if (inWord) words.Add(word.ToString());
            all.Add(words);
            return all;
        }
    }

    /// <summary>The process console's output redirected while the game runs; on the way out (Application.quitting) the game
    /// disengages it, which sends the output back to the process's own standard output.</summary>
    internal static class UnitySystemConsoleRedirector
    {
        public static void Redirect() { Application.quitting -= Disengage; Application.quitting += Disengage; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Disengage() => System.Console.SetOut(new System.IO.StreamWriter(System.Console.OpenStandardOutput()) { AutoFlush = true });
    }

    /// <summary>The list of networked mods a player must share with the host to join.</summary>
    public static class NetworkModCompatibilityHelper
    {
        public static string[] networkModList { get; set; } = Array.Empty<string>();
    }
}
