// The mod loader's part, done by hand on the stand-ins of stubs/Host: create the plug-in's GameObject and add the
// real Plugin to it (its Awake runs as in the game), fire the content pack providers' collection as the host does
// after Awake, then run frames so that what Awake started goes on. The log goes to the console.
// The hero cache is DEADLOCKOFRAIN_CACHE (README: written by DeadlockExtract from example/hero.gltf).
using System;
using DeadlockOfRain;
using RoR2.ContentManagement;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        int frames = args.Length > 0 ? int.Parse(args[0]) : 600;
        var go = new GameObject("BepInEx_Manager");
        go.AddComponent<Plugin>();
        ContentManager.LoadAll();
        foreach (var pack in ContentManager.allLoadedContentPacks)
            Console.WriteLine($"content pack {pack.identifier}: {pack.survivorDefs.Length} survivors, {pack.skillDefs.Length} skills, " +
                              $"{pack.entityStateTypes.Length} entity states, {pack.buffDefs.Length} buffs, {pack.equipmentDefs.Length} equipment");
        new GameObject("Application").AddComponent<RoR2.RoR2Application>(); // the game's load ends on its first frame
        RoR2.LocalUserManager.AddUser(new RoR2.UserProfile { name = "player" }); // the title screen signs the profile's user in
        for (int i = 0; i < frames; i++) Loop.Step();
        return 0;
    }
}
