using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The DPS bench as a user starts it: bench.json under XDG_DATA_HOME turns it on, and the example runs in its own
// process (the bench starts a run and spawns bodies, so it can't share the test process). With no seconds per pass the
// bench starts a single-player run on the first stage with the local user's survivor and writes that it finished.
public class BenchTests : IDisposable
{
    private readonly string Dir = Directory.CreateTempSubdirectory("bench").FullName;

    public void Dispose() => Directory.Delete(Dir, true);

    [Fact]
    public void DpsBench_StartsARunWithTheUsersBody_AndWritesItsResult()
    {
        var results = Path.Combine(Dir, "results.txt");
        Directory.CreateDirectory(Path.Combine(Dir, "DeadlockOfRain"));
        File.WriteAllText(Path.Combine(Dir, "DeadlockOfRain", "bench.json"), "{ \"out\": \"" + results + "\", \"seconds\": 0 }");
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
        start.ArgumentList.Add("1200");
        start.Environment["XDG_DATA_HOME"] = Dir;
        start.Environment["DEADLOCKOFRAIN_CACHE"] = Path.Combine(Dir, "cache");
        using var child = Process.Start(start);
        var err = child.StandardError.ReadToEndAsync();
        var log = child.StandardOutput.ReadToEnd();
        Assert.True(child.WaitForExit(120_000) && child.ExitCode == 0, log + err.Result);

        Assert.Contains("DPS bench: DPS bench finished", log);
        Assert.Equal("DPS bench finished" + Environment.NewLine, File.ReadAllText(results)); // not "FAILED: the run did not start"
    }
}
