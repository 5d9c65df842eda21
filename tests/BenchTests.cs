using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// The DPS bench as a user starts it: bench.json under XDG_DATA_HOME turns it on, and the example runs in its own
// process (the bench starts a run and spawns bodies, so it can't share the test process). The bench starts a
// single-player run on the first stage, lays out its arena and pack on the stage's ground, runs its 1 s passes for
// the hero it is given (haze, from the extractor's cache) and writes a line for each.
public class BenchTests : IDisposable
{
    private readonly string Dir = Directory.CreateTempSubdirectory("bench").FullName;

    public void Dispose() => Directory.Delete(Dir, true);

    [Fact]
    public void DpsBench_RunsTheHerosPasses_ItsPrimaryPassUsesThePrimaryAndHitsThePack()
    {
        var cache = Path.Combine(Dir, "cache");
        SelfTestRunTests.Run("DeadlockExtract.dll", new[] { "--out", cache, "--build", "6000", "--hero", "haze=" + ModTests.Example(), "--clips", "idle" });
        var results = Path.Combine(Dir, "results.txt");
        Directory.CreateDirectory(Path.Combine(Dir, "DeadlockOfRain"));
        File.WriteAllText(Path.Combine(Dir, "DeadlockOfRain", "bench.json"),
            "{ \"out\": \"" + results + "\", \"seconds\": 1, \"survivors\": \"heroes\", \"only\": \"haze\" }");
        var log = SelfTestRunTests.Run("example.dll", new[] { "4000" }, ("XDG_DATA_HOME", Dir), ("DEADLOCKOFRAIN_CACHE", cache));

        var lines = File.ReadAllLines(results);
        Assert.Equal("arena: spot 1 of 16 tried, all 12 pack spots flat and in clear view", lines[0]);
        Assert.Equal("setup: difficulty Hard, pack 12 (8 Lemurians, 4 Beetles) at 10-18 m, 1s per pass", lines[1]);
        Assert.Equal(new[] { "all", "primary", "secondary", "utility", "special", "equipment" },
            lines.Where(l => l.StartsWith("DeadlockHaze ")).Select(l => l.Split(':')[0].Split(' ')[1]));
        var primary = Regex.Match(lines.Single(l => l.StartsWith("DeadlockHaze primary: ")), @"hits (\d+), .* uses M1 (\d+) ");
        Assert.True(int.Parse(primary.Groups[1].Value) > 0, "hits");
        Assert.True(int.Parse(primary.Groups[2].Value) > 0, "uses");
        Assert.Equal("DPS bench finished", lines[^1]);
        Assert.Contains("DPS bench: DPS bench finished", log);
    }
}
