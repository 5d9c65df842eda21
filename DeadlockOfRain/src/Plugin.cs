/*
 * BepInEx entry point: Awake fills the shared statics, opens the Deadlock content cache, applies
 * the assembly's Harmony patches, registers a content pack provider, then initialises the mod's
 * subsystems in a fixed order and logs how long start took. OpenCache records a message in
 * FirstRun.Problem when the cache is not ready, and Log wraps the plugin's logger for the rest of
 * the mod.
 */
using System;
using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace DeadlockOfRain
{
  [BepInPlugin(Guid, "Risk of Deadlock", Version)]
  [BepInDependency("com.bepis.r2api.director", BepInDependency.DependencyFlags.SoftDependency)]
  public sealed class Plugin : BaseUnityPlugin
  {
    public const string Guid = "lorviro.deadlockofrain";
    public const string Version = "1.5.0";
    public static Plugin Instance;
    public static ConfigEntry<float> Volume;
    public static string PluginDir;

    void Awake()
    {
      var clock = Stopwatch.StartNew();
      Instance = this;
      // Set before any Log call below; until then Log drops messages because Source is null.
      Log.Source = Logger;
      PluginDir = System.IO.Path.GetDirectoryName(Info.Location);
      Volume = Config.Bind("Audio", "Deadlock sound volume", 1.0f,
        "Volume of the Deadlock sounds (0-1), on top of the game's master and SFX volume.");
      LocalHero.Init();
      StartTrail.Init();
      QuitSafety.Init();
      // When the "mod" switch is off, only LorviroTest starts and every later step, including
      // patches and content, is skipped.
      if (LorviroTest.Off("mod")) { LorviroTest.Init(); return; }
      BuiltWith.Read(); FirstRunOverlay.Show();
      OpenCache();
      if (!LorviroTest.Off("harmony")) new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
      RoR2.ContentManagement.ContentManager.collectContentPackProviders += add =>
        add.Invoke(new DeadlockContentProvider());
      Equipment.Init();
      Buffs.InitHooks();
      States.GunHits.Init();
      States.VictorPain.Init();
      WraithThrown.Init();
      Net.Init();
      // Audio loads only when FirstRun.Started is false and the "audio" switch is on.
      if (!FirstRun.Started && !LorviroTest.Off("audio")) DeadlockAudio.Init();
      Voice.Init();
      DlrHopper.InitTrophies();
      FirstRun.Init();
      CommunityButton.Init();
      ReloadInput.Init(Config);
      ReloadHud.Init();
      LorviroTest.Init();
      DpsBench.Init();
      Enemies.Enemies.Init(Config);
      Enemies.TrooperDirector.Init();
      Enemies.EnemyTestScene.Init();
      Log.Info($"mod start took {clock.Elapsed.TotalSeconds:F1} s (the sounds load on their own thread)");
    }

    public static void OpenCache()
    {
      DeadlockCache.Open(DeadlockCache.DefaultDir());
      Log.Info($"Risk of Deadlock {Version}: Deadlock content from build {DeadlockCache.DeadlockBuild} at {DeadlockCache.Dir}");
      // Only fills an empty FirstRun.Problem, so an earlier problem message is kept.
      if (!DeadlockCache.Ready && FirstRun.Problem == null)
        FirstRun.Problem = "The Deadlock heroes are missing. Install Deadlock (free on Steam) and restart Risk of Rain 2.\n\n" + BuiltWith.Versions();
    }

    void OnDestroy() => DeadlockAudio.Shutdown();
    void OnApplicationQuit() => DeadlockAudio.Shutdown();
  }

  /// <summary>
  /// Each method is a no-op while Source is null.
  /// </summary>
  public static class Log
  {
    public static BepInEx.Logging.ManualLogSource Source;
    public static void Info(string s) => Source?.LogInfo(s);
    public static void Warn(string s) => Source?.LogWarning(s);
    public static void Error(string s) => Source?.LogError(s);
  }
}
