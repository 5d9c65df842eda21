using System;
using System.Collections.Generic;
using System.IO;
using DeadlockOfRain;
using RoR2.ContentManagement;
using UnityEngine;
using Xunit;

// The loader's part, once per run as in the game: the extractor's cache (every released hero but pocket from
// example/hero.gltf; pocket's model missing, as the sheets give it no skills), the Plugin on a GameObject, the
// host's content pack collection, then the game's application, whose first frame ends the load.
// Test classes that need the started mod join the "start" collection.
public class Started : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("start").FullName;
    public readonly StringWriter Log = new StringWriter();
    public static readonly string[] Heroes = { "haze", "abrams", "seven", "infernus", "mokrill", "viscous", "ratking", "wraith", "mina", "billy" };

    public Started()
    {
        Console.SetOut(TextWriter.Synchronized(Log));
        var args = new List<string> { "--out", Dir, "--build", "6000", "--hero", "pocket=" + Path.Combine(Dir, "pocket.glb") };
        foreach (var hero in Heroes) args.AddRange(new[] { "--hero", hero + "=" + ModTests.Example(), "--clips", "idle" });
        Assert.Equal(0, DeadlockExtract.Program.Main(args.ToArray()));
        Environment.SetEnvironmentVariable("DEADLOCKOFRAIN_CACHE", Dir);
        new GameObject("loader").AddComponent<Plugin>();
        ContentManager.LoadAll();
        new GameObject("Application").AddComponent<RoR2.RoR2Application>(); // the game's load ends on its first frame
        Loop.Step();
    }

    public void Dispose() => Directory.Delete(Dir, true);

    // Frames for the given game time, as the host runs them.
    public static void Steps(float seconds) { for (float t = 0f; t < seconds; t += 1f / 60f) Loop.Step(); }

    // A button held for one frame: the body's main state uses the skill of its slot.
    public static void Press(ref RoR2.InputBankTest.ButtonState key) { key.PushState(true); Loop.Step(); key.PushState(false); }

    // The state on the body's Weapon machine.
    public static EntityStates.EntityState Weapon(RoR2.CharacterBody body) => RoR2.EntityStateMachine.FindByCustomName(body.gameObject, "Weapon").state;

    // World ground whose top is at the place given, wide enough for a test's moves.
    public static GameObject Ground(Vector3 top)
    {
        var floor = new GameObject("floor") { layer = RoR2.LayerIndex.world.intVal };
        floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
        floor.transform.position = top - new Vector3(0f, 0.5f, 0f);
        return floor;
    }

    // What a hit of the given percent of the attacker's damage leaves the target after its armor.
    public static float Hit(RoR2.CharacterBody attacker, RoR2.CharacterBody target, float pct) => attacker.damage * pct / 100f * 100f / (100f + target.armor);
}

[CollectionDefinition("start")]
public class StartCollection : ICollectionFixture<Started> { }
