/*
 * Fills one ContentPack over three loader callbacks. LoadStaticContentAsync may first wait on the
 * first-run port, then builds heroes and enemies while the cache is ready, and adds their bodies,
 * masters, skills, buffs, equipment and effects to the shared pack. GenerateContentPackAsync then
 * copies that pack into the loader's output, so it depends on the static load having run first.
 * FinalizeAsync only reports completion.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using UnityEngine;

namespace DeadlockOfRain;

// The mod supplies its own content asynchronously: survivors, bodies,
// cloned skills, buffs, enemies and effects.
internal sealed class DeadlockContentProvider : IContentPackProvider
{
    readonly ContentPack pack = new ContentPack();
    public string identifier => "author.deadlockofrain";

    public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
    {
        Log.Info("content load started");
        // While the first-run port runs, loading waits for it, so nothing
        // registers before its output is on disk.
        if (FirstRun.Started)
        {
            // Waits while a choice is pending, or while the port runs and StopIfStalled returns
            // false. Reported progress scales to at most 0.45, so a port that is half done shows
            // 0.225.
            while (FirstRun.Choosing || FirstRun.Running && !FirstRun.StopIfStalled())
            { args.ReportProgress(0.45f * FirstRun.Progress); yield return null; }
            FirstRun.Finish(DeadlockCache.DefaultDir());
            Plugin.OpenCache();
            if (FirstRun.Wanted != null) Survivors.LimitTo(FirstRun.Wanted);
            DeadlockAudio.Init();    // its banks came out of this port
        }
        // Heroes first, then enemies; both need the cache.
        IEnumerator step;
        if (DeadlockCache.Ready)
        {
            step = Survivors.Build();
            while (step.MoveNext()) { args.ReportProgress(0.5f); yield return step.Current; }
        }
        // Ready is checked again here instead of sharing the block above. When the cache is not
        // ready, enemies are skipped, but the survivor collections below are still added.
        if (DeadlockCache.Ready)
        {
            step = Enemies.Enemies.Build(Survivors.Holder);
            while (step.MoveNext()) { args.ReportProgress(0.6f); yield return step.Current; }
            pack.bodyPrefabs.Add(Enemies.Enemies.Bodies.Values.ToArray());
            pack.masterPrefabs.Add(Enemies.Enemies.Masters.Values.ToArray());
            pack.skillDefs.Add(Enemies.Enemies.SkillDefs.ToArray());
            pack.skillFamilies.Add(Enemies.Enemies.Families.ToArray());
            pack.projectilePrefabs.Add(Enemies.Enemies.Projectiles.ToArray());
            pack.effectDefs.Add(Enemies.Enemies.EffectDefs.ToArray());
            if (Enemies.SoulOrb.Body) pack.bodyPrefabs.Add(new[] { Enemies.SoulOrb.Body });
        }
        // Everything from here on is added whether or not the cache was ready, including the
        // MissingHeroes survivors and unlockables.
        FirstRun.BuildEnd();
        pack.bodyPrefabs.Add(Survivors.Bodies.Values.ToArray());
        pack.survivorDefs.Add(Survivors.Defs.Values.ToArray());
        pack.bodyPrefabs.Add(MissingHeroes.Bodies.Values.ToArray());
        pack.survivorDefs.Add(MissingHeroes.Defs.Values.ToArray());
        pack.unlockableDefs.Add(MissingHeroes.Unlockables.Values.ToArray());
        pack.skillDefs.Add(Survivors.SkillDefs.Values.ToArray());
        pack.skillFamilies.Add(Survivors.Families.ToArray());
        pack.entityStateTypes.Add(Survivors.StateTypes.ToArray());
        pack.buffDefs.Add(Buffs.Defs.Values.ToArray());
        pack.equipmentDefs.Add(Equipment.Defs.Values.ToArray());
        if (Net.RelayDef != null) pack.effectDefs.Add(new[] { Net.RelayDef });
        pack.effectDefs.Add(Fx.TintedDefs.ToArray());
        Net.RegisterModList();
        args.ReportProgress(1f);
    }

    public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
    {
        // Copies the pack filled during the static load. If that load had not run, the output
        // would receive an empty pack.
        ContentPack.Copy(pack, args.output);
        args.ReportProgress(1f);
        yield break;
    }

    public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
    {
        args.ReportProgress(1f);
        yield break;
    }
}
