using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SharpGLTF.Schema2;

namespace DeadlockExtract;

public static class Program
{
    static string Arg(string[] a, string name, string def = "")
    {
        var i = Array.IndexOf(a, name);
        return i < 0 || i + 1 >= a.Length ? def : a[i + 1];
    }
    static List<string> List(string s) => s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    public static int Main(string[] args)
    {
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        try
        {
        if (args.Contains("--help") || args.Length == 0) { Console.WriteLine("DeadlockExtract --out DIR [--build BUILD] --hero ID=MODEL.glb [--clips a,b] [--split a,b] [--hero ...]"); return 0; }
        var outDir = Arg(args, "--out");
        if (outDir == "") throw new ArgumentException("Expected --out DIR; see --help");
        // Each --hero ID=MODEL takes the --clips and --split that follow it.
        var heroes = new List<(HeroEntry Hero, string Model)>();
        for (var i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--hero")
            {
                var kv = args[i + 1].Split('=', 2);
                if (kv.Length != 2 || kv[0] == "") throw new ArgumentException("Expected --hero ID=MODEL: " + args[i + 1]);
                heroes.Add((new HeroEntry(kv[0], new List<string>(), new List<string>()), kv[1]));
            }
            else if (args[i] == "--clips" && heroes.Count > 0) heroes[^1].Hero.Clips.AddRange(List(args[i + 1]));
            else if (args[i] == "--split" && heroes.Count > 0) heroes[^1].Hero.Split.AddRange(List(args[i + 1]));
        }
        var failed = new List<(string Id, string Error)>();
        foreach (var (hero, model) in heroes)
        {
            var dir = Path.Combine(outDir, "heroes", hero.Id);
            Directory.CreateDirectory(dir);
            try { Console.WriteLine($"{hero.Id}: " + DlmWriter.Write(ModelRoot.Load(model), hero, dir, Console.WriteLine)); }
            catch (Exception e)
            {
                Console.Error.WriteLine($"{hero.Id}: {e.Message}");
                File.Delete(Path.Combine(dir, hero.Id + ".dlm")); // a half-written file must not look read
                failed.Add((hero.Id, e.Message));
            }
        }
        // The mod reads "deadlockBuild" as a string and each failed entry with "id" before "error".
        File.WriteAllText(Path.Combine(outDir, "ready.json"), JsonSerializer.Serialize(new
        {
            deadlockBuild = Arg(args, "--build", "?"),
            failed = failed.Select(f => new { id = f.Id, error = f.Error }),
        }));
        Console.WriteLine($"{heroes.Count - failed.Count}/{heroes.Count} heroes written to {outDir}");
        return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 2; }
    }
}
