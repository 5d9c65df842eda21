// Plain stand-in for the host game's application object (RoR2Application: load and frame events) and its string
// tables (Language), with only the members the mod calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class RoR2Application : MonoBehaviour
    {
        public static RoR2Application instance { get; private set; }
        public static bool loadFinished { get; private set; }
        public static event Action onLoad;
        public static event Action onLoadFinished;
        public static event Action onStart;
        public static event Action onUpdate;
        public static event Action onFixedUpdate;
        public static event Action onLateUpdate;

        void Awake()
        {
            if (instance) return;
            instance = this;
            UnitySystemConsoleRedirector.Redirect();
            // The game's console, network manager and event manager come up with it.
            if (!Console.instance) gameObject.AddComponent<Console>();
            if (!Networking.NetworkManagerSystem.singleton) gameObject.AddComponent<Networking.NetworkManagerSystem>();
            if (!GlobalEventManager.instance) gameObject.AddComponent<GlobalEventManager>();
        }
        void OnDestroy() { if (instance == this) instance = null; }

        /// <summary>The game's loading ends: the rule catalog starts, onLoad runs, then the load counts as finished and
        /// onLoadFinished runs.</summary>
        void Start()
        {
            if (instance != this) return;
            onStart?.Invoke();
            if (loadFinished) return;
            RuleCatalog.Init();
            onLoad?.Invoke();
            loadFinished = true;
            onLoadFinished?.Invoke();
        }

        void Update() { if (instance == this) onUpdate?.Invoke(); }
        void FixedUpdate() { if (instance == this) onFixedUpdate?.Invoke(); }
        void LateUpdate() { if (instance == this) onLateUpdate?.Invoke(); }

        /// <summary>The quit console command.</summary>
        [ConCommand("quit")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void CCQuit() => Application.Quit();
    }

    public class Language
    {
        static readonly Dictionary<string, Language> languagesByName = new Dictionary<string, Language>(StringComparer.OrdinalIgnoreCase);
        static Language current;

        public readonly string name;
        readonly Dictionary<string, string> stringsByToken = new Dictionary<string, string>();

        public Language(string name) { this.name = name; }

        public static Language english => FindOrCreate("en");
        public static Language currentLanguage { get => current ?? english; set => current = value; }
        public static string currentLanguageName => currentLanguage.name;
        public static IEnumerable<Language> GetAllLanguages() => languagesByName.Values;

        public static Language FindLanguageByName(string languageName)
            => languageName != null && languagesByName.TryGetValue(languageName, out var l) ? l : null;

        public static Language FindOrCreate(string languageName)
        {
            if (!languagesByName.TryGetValue(languageName, out var l)) languagesByName[languageName] = l = new Language(languageName);
            return l;
        }

        public void SetStringByToken(string token, string localizedString) { if (token != null) stringsByToken[token] = localizedString; }

        public bool TokenIsRegistered(string token) => token != null && stringsByToken.ContainsKey(token);

        /// <summary>This language's string for the token, else English's, else the token itself.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetLocalizedStringByToken(string token)
        {
            if (token == null) return "";
            if (stringsByToken.TryGetValue(token, out var s)) return s;
            if (this != english && english.stringsByToken.TryGetValue(token, out s)) return s;
            return token;
        }

        public static string GetString(string token) => currentLanguage.GetLocalizedStringByToken(token);

        public static string GetString(string token, string language)
            => (FindLanguageByName(language) ?? english).GetLocalizedStringByToken(token);

        public static string GetStringFormatted(string token, params object[] args)
        {
            var format = GetString(token);
            try { return string.Format(format, args); }
            catch (FormatException) { return format; }
        }
    }
}
