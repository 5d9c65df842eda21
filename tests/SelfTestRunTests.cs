using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

// The mod's self-test as a user starts it: the extractor writes a cache with every hero (billy too) from
// example/hero.gltf, then the example program runs in its own process with XDG_DATA_HOME holding the co-op request
// and DEADLOCKOFRAIN_CACHE naming the cache; its log and the checks file are read after it exits. The host's run
// hosts a listening lobby through the console's transition_command, announces its address for a joiner and waits 600 s (36000 frames) for one.
public class SelfTestRunTests : IDisposable
{
    private readonly string Dir = Directory.CreateTempSubdirectory("selftest").FullName;

    public void Dispose() => Directory.Delete(Dir, true);

    internal static string Run(string dll, IEnumerable<string> args, params (string, string)[] env)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in env) start.Environment[name] = value;
        using var child = Process.Start(start);
        var err = child.StandardError.ReadToEndAsync();
        var log = child.StandardOutput.ReadToEnd();
        if (!child.WaitForExit(120_000)) { child.Kill(true); Assert.Fail(dll + " did not exit:\n" + log); }
        Assert.True(child.ExitCode == 0, $"{dll} exited with {child.ExitCode}:\n{log}\n{err.Result}");
        return log;
    }

    [Fact]
    public void SelfTest_CoopHostRun_HostsItsLobby_AndWaitsForAJoiner()
    {
        var cache = Path.Combine(Dir, "cache");
        var args = new List<string> { "--out", cache, "--build", "6000" };
        foreach (var hero in new[] { "haze", "abrams", "seven", "infernus", "mokrill", "viscous", "ratking", "wraith", "mina", "pocket", "billy" })
            args.AddRange(new[] { "--hero", hero + "=" + ModTests.Example(), "--clips", "idle" });
        Run("DeadlockExtract.dll", args);

        var checks = Path.Combine(Dir, "checks.txt");
        Directory.CreateDirectory(Path.Combine(Dir, "data", "Lorviro", "test"));
        File.WriteAllText(Path.Combine(Dir, "data", "Lorviro", "test", "deadlock-of-rain.json"), "{ \"checks\": \"" + checks + "\", \"coop\": true }");
        var log = Run("example.dll", new[] { "37000" }, ("XDG_DATA_HOME", Path.Combine(Dir, "data")), ("DEADLOCKOFRAIN_CACHE", cache));

        Assert.Contains("Lorviro test mode: reporting to " + checks + " (co-op test, hosting)", log);
        Assert.Contains("Lorviro check: pass deadlock-content", log);
        Assert.Equal("127.0.0.1:7777", File.ReadAllText(Path.Combine(Dir, "data", "DeadlockOfRain", "lorviro.log"))); // the address a joiner reads
        Assert.Contains("Lorviro test finished: co-op 0/14 heroes (nobody joined)", log);
        Assert.Equal("pass deadlock-content\npass coop-hosts\nfail coop-joined: 1 player(s) in the lobby after 600 s\n".Replace("\n", Environment.NewLine),
            File.ReadAllText(checks));
    }
}
