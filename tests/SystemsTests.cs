using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DeadlockOfRain;
using DeadlockOfRain.Enemies;
using RoR2;
using Console = System.Console;
using RoR2.UI;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;

// The other systems Plugin.Awake starts, each reached as the host reaches it: files next to the plug-in, the title
// scene and its menu, the frames' GUI pass, the game's quit command, a kill, the bench's switch file, a run whose rule
// book ticks the enemy test scene.
[Collection("start")]
public class SystemsTests : IDisposable
{
    private readonly string Dir = Directory.CreateTempSubdirectory("systems").FullName;
    private readonly StringWriter log = new StringWriter();

    public SystemsTests()
    {
        Console.SetOut(TextWriter.Synchronized(log));
        Log.Source = BepInEx.Logging.Logger.CreateLogSource("test");
    }

    public void Dispose() => Directory.Delete(Dir, true);

    // Sets a private static of the mod (the self-test's or the bench's switch, which the started process keeps) and
    // gives back what it held, so a test can put it back.
    private static object Swap(Type type, string field, object value)
    {
        var f = type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static);
        var was = f.GetValue(null);
        f.SetValue(null, value);
        return was;
    }

    // A frame of the loaded game (the start's application ended the load).
    private static void GameLoaded() => Loop.Step();

    // The title menu as the game builds it: a controller with its title screen, holding one translated button.
    private static (GameObject menu, Transform screen) TitleMenu()
    {
        var menu = new GameObject("MainMenu");
        var screen = new GameObject("TitleMenu", typeof(RectTransform));
        screen.transform.SetParent(menu.transform, false);
        var button = new GameObject("GenericMenuButton (Singleplayer)", typeof(RectTransform));
        button.transform.SetParent(screen.transform, false);
        ((RectTransform)button.transform).sizeDelta = new Vector2(320f, 40f);
        button.AddComponent<HGButton>();
        var text = new GameObject("ButtonText", typeof(RectTransform));
        text.transform.SetParent(button.transform, false);
        text.AddComponent<HGTextMeshProUGUI>().text = "Singleplayer";
        text.AddComponent<LanguageTextMeshController>().token = "TITLE_SINGLEPLAYER";
        menu.AddComponent<MainMenuController>().titleMenuScreen = screen.AddComponent<BaseMainMenuScreen>();
        return (menu, screen.transform);
    }

    [Fact]
    public void LocalHero_AndBuiltWith_ReadTheirFilesNextToThePlugin()
    {
        var (pluginDir, heroes, soon, dir, enemies) = (Plugin.PluginDir, LocalHero.Heroes, LocalHero.ComingSoon, LocalHero.Dir, LocalHero.Enemies);
        var (problem, header, dataPath) = (FirstRun.Problem, FirstRun.ProblemHeader, Application.dataPath);
        var (ror2, deadlock, date, here) = (BuiltWith.Ror2, BuiltWith.Deadlock, BuiltWith.Date, BuiltWith.Ror2Here);
        try
        {
            Plugin.PluginDir = Path.Combine(Dir, "plugin");
            Directory.CreateDirectory(Path.Combine(Plugin.PluginDir, "heroes"));
            Assert.False(LocalHero.Init());
            Assert.Null(LocalHero.Heroes);
            Assert.Contains(Path.Combine(Plugin.PluginDir, "heroes"), FirstRun.Problem);

            File.WriteAllText(Path.Combine(Plugin.PluginDir, "heroes", "ready.json"),
                "{ \"heroes\": [\"haze\", \"abrams\", \"haze\"], \"comingSoon\": [\"mina\"], \"enemies\": [\"amber_trooper_01\"] }");
            Assert.True(LocalHero.Init());
            Assert.Equal(new[] { "abrams", "haze" }, LocalHero.Heroes.OrderBy(h => h));
            Assert.Equal(new[] { "mina" }, LocalHero.ComingSoon);
            Assert.Equal(Path.Combine(Plugin.PluginDir, "heroes"), DeadlockCache.DefaultDir());
            Assert.Contains("Playing haze, abrams from your own files in " + Path.Combine(Plugin.PluginDir, "heroes")
                + "; Deadlock is not read; enemies amber_trooper_01", log.ToString());

            // The game's data folder inside a Steam library, whose app manifest names the installed build.
            Application.dataPath = Path.Combine(Dir, "steamapps", "common", "Game", "Game_Data");
            Directory.CreateDirectory(Path.Combine(Dir, "steamapps"));
            File.WriteAllText(Path.Combine(Dir, "steamapps", "appmanifest_632360.acf"), "\"AppState\"\n{\n\t\"buildid\"\t\t\"1234\"\n}\n");
            File.WriteAllText(Path.Combine(Plugin.PluginDir, "built-with.txt"), "ror2 = 1200\ndeadlock = 7000\ndate = 2026-12-01\n");
            BuiltWith.Read();
            Assert.Contains("Built with Risk of Rain 2 build 1200 and Deadlock build 7000 (2026-12-01); this PC: Risk of Rain 2 build 1234", log.ToString());
            // The started cache is build 6000: older than the one the mod was built with.
            Assert.Contains("Your Deadlock is older than the one this mod was built with", BuiltWith.Versions());
        }
        finally
        {
            (Plugin.PluginDir, LocalHero.Heroes, LocalHero.ComingSoon, LocalHero.Dir, LocalHero.Enemies) = (pluginDir, heroes, soon, dir, enemies);
            (FirstRun.Problem, FirstRun.ProblemHeader, Application.dataPath) = (problem, header, dataPath);
            (BuiltWith.Ror2, BuiltWith.Deadlock, BuiltWith.Date, BuiltWith.Ror2Here) = (ror2, deadlock, date, here);
        }
    }

    [Fact]
    public void FirstRun_TitleSceneShowsTheProblem_AndTheOverlayShowsTheBuildUntilItLeaves()
    {
        FirstRun.Problem = "The Deadlock heroes are missing.";
        SceneManager.LoadScene("title");
        for (int i = 0; i < 90; i++) Loop.Step();
        var box = SimpleDialogBox.instancesList.Last();
        Assert.Equal("DLR_FIRSTRUN_HEADER", box.headerToken.token);
        Assert.Equal("DLR_FIRSTRUN_TEXT", box.descriptionToken.token);
        Assert.Equal("The Deadlock heroes are missing.", Survivors.Tokens["DLR_FIRSTRUN_TEXT"]);
        Assert.Null(FirstRun.Problem);
        box.buttons.Single().Press();
        Assert.DoesNotContain(box, SimpleDialogBox.instancesList);

        // A build as the content load reports it, on the overlay (the start's, or a new one once that has gone).
        FirstRunOverlay.Show();
        FirstRun.BuildBegin(2);
        FirstRun.BuildHero("Haze");
        Loop.Step();
        Assert.Contains("Deadlock of Rain: building Haze (1 of 2)", GUI.Shown);
        FirstRun.BuildHeroDone("Haze", null);
        FirstRun.BuildHero("Billy");
        FirstRun.BuildHeroDone("Billy", "no model");
        FirstRun.BuildEnd();
        Loop.Step();
        Assert.Contains(char.ToUpper(FirstRun.Status[0]) + FirstRun.Status.Substring(1), GUI.Shown);
        Assert.Contains("A hero that couldn't be read keeps a red ! tile in character select; hover it for why.", GUI.Shown);
        Assert.Contains("Billy: NOT AVAILABLE (no model)", GUI.Shown);
        // It goes 8 s after the build is done.
        for (int i = 0; i < 12; i++) Loop.Step(1f);
        Assert.False(UnityEngine.Object.FindObjectOfType<FirstRunOverlay>());
    }

    // The trail notes the title screen once per start; it is only here that a title menu shows.
    [Fact]
    public void TitleScreen_TheTrailNotesIt_AndTheCommunityButtonsAreCopiedFromItsButtons_AndOpenTheirPages()
    {
        var checks = Swap(typeof(LorviroTest), "checksFile", null);
        GameLoaded();
        var (menu, screen) = TitleMenu();
        try
        {
            Loop.Step();
            Assert.Contains("s  title screen", log.ToString());
            var discord = screen.Find("DeadlockOfRainDiscord");
            var pages = screen.Find("DeadlockOfRainPages");
            Assert.Equal("DLR_DISCORD_JOIN", discord.GetComponentInChildren<LanguageTextMeshController>().token);
            Assert.Equal("DLR_PAGES_OPEN", pages.GetComponentInChildren<LanguageTextMeshController>().token);
            Loop.Step();
            Assert.Equal(3, screen.childCount);
            Assert.Contains("DeadlockOfRainPages added to the title screen, row 1 above the bottom-right corner", log.ToString());
            discord.GetComponent<HGButton>().Press();
            pages.GetComponent<HGButton>().Press();
            Assert.Equal(new[] { CommunityButton.Invite, CommunityButton.Pages }, Application.openedUrls.TakeLast(2));
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(menu);
            Swap(typeof(LorviroTest), "checksFile", checks);
        }
    }

    [Fact]
    public void StartTrail_FollowsTheGameToItsQuitCommand_AndQuitSafetyKeepsTheConsole()
    {
        GameLoaded();
        SceneManager.LoadScene("loadingbasic");
        new SteamworksClientManager().Dispose();
        if (!RoR2.Console.instance) new GameObject("Console").AddComponent<RoR2.Console>();
        RoR2.Console.instance.SubmitCmd(null, "quit");
        Console.WriteLine("after the quit");

        var text = log.ToString();
        Assert.Contains("s  RoR2 loading screen", text);
        Assert.Contains("s  RoR2 closes its Steam connection (from ", text);
        Assert.Contains("s  closing (RoR2's quit command), last step: RoR2 closes its Steam connection", text);
        var trail = File.ReadAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeadlockOfRain", "start-trail.txt"));
        Assert.Contains(trail, l => l.Contains("closing (RoR2's quit command)"));
        // The game disengages its console redirector on the way out: QuitSafety's patch keeps the output in the log.
        Assert.Contains("after the quit", log.ToString());
    }

    [Fact]
    public void DlrHopper_AKillGivesTheKrillHopHeroItsTrophyStacks()
    {
        bool server = NetworkServer.active;
        if (!server) NetworkServer.Listen(7777);
        var made = new System.Collections.Generic.List<GameObject>();
        CharacterBody Body(string hero)
        {
            var body = UnityEngine.Object.Instantiate(Survivors.Bodies[hero]).GetComponent<CharacterBody>();
            made.Add(body.gameObject);
            body.healthComponent.health = 100f;
            return body;
        }
        CharacterBody Victim(bool boss) { var v = Body("haze"); v.isChampion = boss; return v; }
        try
        {
            var hero = Body("mokrill");
            Victim(false).healthComponent.Suicide(hero.gameObject);
            Assert.Equal(1, Buffs.Count(hero, "tag_team_health"));
            Victim(true).healthComponent.Suicide(hero.gameObject);
            Assert.Equal(11, Buffs.Count(hero, "tag_team_health"));
            // Another hero's kill gives it nothing.
            var other = Body("haze");
            Victim(false).healthComponent.Suicide(other.gameObject);
            Assert.Equal(0, Buffs.Count(other, "tag_team_health"));
        }
        finally
        {
            foreach (var go in made) UnityEngine.Object.Destroy(go);
            if (!server) NetworkServer.Shutdown();
        }
    }

    [Fact]
    public void DpsBench_TurnsOnFromItsFile_AndEmptiesItsResultsOnceTheGameHasLoaded()
    {
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var results = Path.Combine(Dir, "results.txt");
        File.WriteAllText(results, "last session\n");
        Directory.CreateDirectory(Path.Combine(Dir, "DeadlockOfRain"));
        File.WriteAllText(Path.Combine(Dir, "DeadlockOfRain", "bench.json"), "{ \"out\": \"" + results + "\", \"seconds\": 0 }");
        try
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);
            DpsBench.Init();
            Assert.True(DpsBench.Active);
            Assert.Contains("DPS bench: 0s passes, writing to " + results, log.ToString());
            GameLoaded();
            Loop.Step();
            Assert.Equal("", File.ReadAllText(results));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            UnityEngine.Object.DestroyImmediate(GameObject.Find("DeadlockOfRainDpsBench"));
            Swap(typeof(DpsBench), "outFile", null);
        }
    }

    [Fact]
    public void EnemyTestScene_TheRunStartsOnItsFloor_WithTheDirectorsOff()
    {
        bool server = NetworkServer.active;
        if (!server) NetworkServer.Listen(7777);
        var row = DeadlockOfRain.Sheets.EnemyTestSceneRow.All[0];
        // The game's own rule categories, the items' among them, are added as its rule catalog starts.
        if (TrooperRule.TestDef == null)
            RuleCatalog.AddCategory("RULE_HEADER_ITEMS", "", Color.white, "", "", null, RuleCatalog.RuleCategoryType.VoteResultGrid, default);
        SceneCatalog.SetSceneDefs(new[] { "blackbeach", row.Scene }.Where(n => !SceneCatalog.FindSceneDef(n)).Select(n =>
        {
            var def = ScriptableObject.CreateInstance<SceneDef>();
            def.cachedName = n;
            return def;
        }).ToArray());
        var made = new[] { new GameObject("SceneInfo"), new GameObject("Director"), new GameObject("Run") };
        made[0].AddComponent<SceneInfo>();
        var director = made[1].AddComponent<CombatDirector>();
        var run = made[2].AddComponent<Run>();
        try
        {
            run.startingScenes.Add(SceneCatalog.FindSceneDef("blackbeach"));
            run.ruleBook.ApplyChoice(TrooperRule.TestDef.choices.Single(c => c.extraData is true));
            Loop.Step();
            Loop.Step();
            Assert.Equal(row.Scene, SceneManager.GetActiveScene().name);
            Assert.Contains("Enemy test scene: the run starts on " + row.Scene, log.ToString());
            Assert.Contains($"Enemy test scene: flat floor {row.FloorSize:0} m", log.ToString());
            Assert.False(director.enabled);
            Assert.Contains($"Enemy test scene: {row.Scene}: one of each of {string.Join(", ", row.Enemies)}", log.ToString());
            Assert.Same(EnemyTestScene.Floor.Instance.transform, Stage.instance.GetPlayerSpawnTransform().parent);
        }
        finally
        {
            foreach (var go in made) UnityEngine.Object.Destroy(go);
            if (Stage.instance) UnityEngine.Object.Destroy(Stage.instance.gameObject);
            if (EnemyTestScene.Floor.Instance) UnityEngine.Object.Destroy(EnemyTestScene.Floor.Instance.gameObject);
            UnityEngine.Object.Destroy(GameObject.Find("DeadlockEnemyTestScene"));
            if (!server) NetworkServer.Shutdown();
        }
    }
}
