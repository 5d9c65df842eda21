using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using DeadlockOfRain;
using RoR2.ContentManagement;
using UnityEngine;
using Xunit;

// The mod's start and its hero cache, through the extractor's output of example/hero.gltf.
[Collection("start")]
public class ModTests : IDisposable
{
    private readonly string Dir = Directory.CreateTempSubdirectory("mod").FullName;
    private readonly StringWriter log = new StringWriter();
    private readonly Started start;

    public ModTests(Started start)
    {
        this.start = start;
        Console.SetOut(TextWriter.Synchronized(log));
        Log.Source = BepInEx.Logging.Logger.CreateLogSource("test");
    }

    public void Dispose() => Directory.Delete(Dir, true);

    internal static string Example([CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here), "..", "example", "hero.gltf");

    private string Cache()
    {
        var outDir = Path.Combine(Dir, "cache");
        Assert.Equal(0, DeadlockExtract.Program.Main(new[] { "--out", outDir, "--build", "6000", "--hero", "haze=" + Example(), "--clips", "idle",
            "--hero", "ghost=" + Path.Combine(Dir, "ghost.glb") }));
        return outDir;
    }

    [Fact]
    public void Start_AwakeOpensTheCacheNamedByTheEnvironment()
    {
        Assert.Contains("Deadlock content from build 6000", start.Log.ToString());
        Assert.Contains("mod start took", start.Log.ToString());
    }

    [Fact]
    public void Survivors_PackHoldsTheReadyHeroWithItsSkills_AndMarksTheFailedOne()
    {
        var pack = ContentManager.allLoadedContentPacks.Single(p => p.identifier == "author.deadlockofrain");
        var haze = Survivors.Bodies["haze"];
        Assert.Contains(haze, pack.bodyPrefabs);
        Assert.Contains(Survivors.Defs["haze"], pack.survivorDefs);
        var primary = haze.GetComponent<RoR2.SkillLocator>().primary.skillFamily;
        Assert.Contains(primary, pack.skillFamilies);
        Assert.Contains(primary.variants[0].skillDef.activationState.stateType, pack.entityStateTypes);

        Assert.False(Survivors.Bodies.ContainsKey("pocket"));
        Assert.Contains(MissingHeroes.Defs["pocket"], pack.survivorDefs);
        Assert.Contains("hero pocket skipped: Deadlock could not be read for it (", start.Log.ToString());
    }

    [Fact]
    public void HeroCache_ReadsExtractorOutput_AndReportsWhatIsMissing()
    {
        var dir = Cache();
        Assert.True(DeadlockCache.Open(dir));
        Assert.Equal("6000", DeadlockCache.DeadlockBuild);
        Assert.Contains("ghost.glb", DeadlockCache.Failed["ghost"]);
        Assert.Contains("ghost: Deadlock build 6000 could not be read", log.ToString());

        var haze = DeadlockCache.LoadHero("haze");
        Assert.Equal(2, haze.Bones.Length);
        Assert.Equal(3, haze.Positions.Length);
        Assert.Single(haze.Submeshes);
        Assert.Single(haze.Clips);

        Assert.Null(DeadlockCache.LoadHero("ghost"));
        Assert.Null(DeadlockCache.LoadHero("ghost"));
        Assert.Equal(2, log.ToString().Split("missing hero cache").Length - 1);

        Assert.False(DeadlockCache.Open(Path.Combine(Dir, "none")));
        Assert.Contains("Deadlock content is missing", log.ToString());
    }
}
