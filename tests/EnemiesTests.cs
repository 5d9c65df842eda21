using System;
using System.IO;
using System.Linq;
using DeadlockOfRain;
using DeadlockOfRain.Enemies;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

// The Troopers from the mod's start: built by Enemies.Build as the content load runs it, put into a stage's monster
// pool through the director plug-in when the stage wakes, spawned by the combat director, killed (a soul orb drops)
// and healed by the Medic.
[Collection("start")]
public class EnemiesTests : IDisposable
{
    private readonly System.Collections.Generic.List<GameObject> made = new System.Collections.Generic.List<GameObject>();
    // The started mod (the collection's fixture) comes first; the Troopers are built on it.
    public EnemiesTests(Started start) => _ = Troopers.Value;

    // The shared start's own hero files list no enemies: the trooper models go beside its heroes in the cache and into
    // LocalHero.Enemies (what ready.json's "enemies" gives at Plugin.Awake), then Enemies.Build runs as the content
    // provider runs it, a frame per yield. Once per test run.
    private static readonly Lazy<int> Troopers = new Lazy<int>(() =>
    {
        var models = DeadlockOfRain.Sheets.EnemyRow.All.SelectMany(r => r.Models).ToArray();
        var dir = Directory.CreateTempSubdirectory("troopers").FullName;
        var args = new[] { "--out", dir, "--build", "6000" }.Concat(models.SelectMany(m => new[] { "--hero", m + "=" + ModTests.Example(), "--clips", "idle" }));
        Assert.Equal(0, DeadlockExtract.Program.Main(args.ToArray()));
        foreach (var m in models)
        {
            var to = Directory.CreateDirectory(Path.Combine(DeadlockCache.Dir, "heroes", m)).FullName;
            foreach (var f in Directory.GetFiles(Path.Combine(dir, "heroes", m))) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        }
        Directory.Delete(dir, true);
        LocalHero.Enemies.UnionWith(models);
        var build = Enemies.Build(Survivors.Holder);
        while (build.MoveNext()) Loop.Step();
        return Enemies.Bodies.Count;
    });

    public void Dispose()
    {
        foreach (var orb in SoulOrb.Live.ToArray()) UnityEngine.Object.Destroy(orb.gameObject);
        foreach (var go in made)
        {
            var master = go ? go.GetComponent<CharacterMaster>() : null;
            if (master && master.GetBodyObject()) UnityEngine.Object.Destroy(master.GetBodyObject());
            UnityEngine.Object.Destroy(go);
        }
    }

    // A Trooper summoned from its master, as the test scene's spawner does, its body started.
    private CharacterBody Summon(string id, Vector3 at)
    {
        var master = new MasterSummon { masterPrefab = Enemies.Masters[id], position = at, teamIndexOverride = TeamIndex.Monster }.Perform();
        made.Add(master.gameObject);
        Frames(1);
        return master.GetBody();
    }

    private static EntityStates.EntityState BodyState(CharacterBody body) => EntityStateMachine.FindByCustomName(body.gameObject, "Body").state;

    private static void Frames(int n) { for (int i = 0; i < n; i++) Loop.Step(); }

    private static T Server<T>(Func<T> run)
    {
        bool was = NetworkServer.active;
        NetworkServer.Listen(7777);
        try { return run(); }
        finally { if (!was) NetworkServer.Shutdown(); }
    }

    [Fact]
    public void Build_EveryTrooperRowGetsItsBodyMasterAndCard()
    {
        Assert.Equal(new[] { "trooper_melee", "trooper_ranged", "trooper_medic" }, Enemies.Bodies.Keys);
        var melee = Enemies.Bodies["trooper_melee"];
        Assert.Equal("trooper_melee", EnemyTag.Of(melee.GetComponent<CharacterBody>()));
        Assert.Same(melee, Enemies.Masters["trooper_melee"].GetComponent<CharacterMaster>().bodyPrefab);
        Assert.Same(Enemies.Masters["trooper_melee"], Enemies.Cards["trooper_melee"].prefab);
    }

    // A stage's monster pool: the Lemurian (the ranged Trooper's counterpart) at weight 2, and an empty family category.
    private static DccsPool Pool()
    {
        var lemurian = ScriptableObject.CreateInstance<CharacterSpawnCard>();
        lemurian.name = "cscLemurian";
        var dccs = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
        dccs.AddCard(dccs.AddCategory("Basic Monsters", 1f), new DirectorCard { spawnCard = lemurian, selectionWeight = 2 });
        var pool = ScriptableObject.CreateInstance<DccsPool>();
        pool.poolCategories = new[]
        {
            new DccsPool.Category { name = "Standard", alwaysIncluded = new[] { new DccsPool.PoolEntry { dccs = dccs, weight = 1f } } },
            new DccsPool.Category { name = "Family" },
        };
        return pool;
    }

    // The stage wakes with its pool (its ClassicStageInfo's Awake): the stage's monster list.
    private DirectorCard[] Wake(DccsPool pool)
    {
        var stage = new GameObject("stage");
        stage.SetActive(false);
        var info = stage.AddComponent<ClassicStageInfo>();
        info.monsterDccsPool = pool;
        made.Add(stage);
        stage.SetActive(true);
        return Enumerable.Range(0, info.monsterSelection.Count).Select(i => info.monsterSelection.GetChoice(i).value).ToArray();
    }

    private static bool Spawns(CombatDirector director, DirectorCard[] monsters, string id, Transform at = null)
    {
        director.PrepareNewMonsterWave(monsters.Single(c => c.spawnCard == Enemies.Cards[id]));
        return director.AttemptSpawnOnTarget(at);
    }

    private CombatDirector Director()
    {
        var director = new GameObject("director").AddComponent<CombatDirector>();
        made.Add(director.gameObject);
        director.monsterCredit = 100;
        return director;
    }

    [Fact]
    public void Director_WokenStageTakesTheTroopers_AndTheDirectorSpawnsOneInItsSpawnState()
    {
        var pool = Pool();
        var monsters = Wake(pool);
        Assert.Equal(2, monsters.Single(c => c.spawnCard == Enemies.Cards["trooper_ranged"]).selectionWeight);
        Assert.Contains(pool.poolCategories[1].includedIfConditionsMet, e => e.dccs == TrooperDirector.Family("troopers"));

        // a Medic with no other monster near is refused; a Melee Trooper spawns and starts in its spawn state
        var director = Director();
        var far = new GameObject("far").transform;
        far.position = new Vector3(0, 0, 5000);
        made.Add(far.gameObject);
        Assert.False(Spawns(director, monsters, "trooper_medic", far));
        Assert.True(Spawns(director, monsters, "trooper_melee"));
        made.AddRange(director.spawnedObjects);
        var body = director.spawnedObjects[0].GetComponent<CharacterMaster>().GetBody();
        Assert.Equal("trooper_melee", EnemyTag.Of(body));
        Assert.IsType<EnemySpawn>(BodyState(body));
    }

    // Unticked in the lobby, the Troopers leave the next woken stage's pool and the director turns their cards down;
    // ticked again, they come back.
    [Fact]
    public void Director_TroopersSwitchedOffInTheLobby_LeaveThePoolAndAreRefused()
    {
        // the lobby's Troopers box comes with the game's items category, as its rule catalog starts
        if (TrooperRule.Def == null)
            RuleCatalog.AddCategory("RULE_HEADER_ITEMS", "", Color.white, "", "", null, RuleCatalog.RuleCategoryType.VoteResultGrid, default);
        var pool = Pool();
        var monsters = Wake(pool);
        var director = Director();
        var run = new GameObject("Run").AddComponent<Run>();
        made.Add(run.gameObject);
        run.ruleBook.ApplyChoice(TrooperRule.Def.choices.Single(c => c.extraData is false));
        Assert.False(Spawns(director, monsters, "trooper_melee"));
        Assert.DoesNotContain(Wake(pool), c => Enemies.Cards.ContainsValue((CharacterSpawnCard)c.spawnCard));
        Assert.DoesNotContain(pool.poolCategories[1].includedIfConditionsMet, e => e.dccs == TrooperDirector.Family("troopers"));

        run.ruleBook.ApplyChoice(TrooperRule.Def.choices.Single(c => c.extraData is true));
        Assert.True(Spawns(director, Wake(pool), "trooper_melee"));
        made.AddRange(director.spawnedObjects);
    }

    [Fact]
    public void Death_KilledTrooperDropsItsSoulOrb_WhichPaysItsBreakerGold() => Server(() =>
    {
        var body = Summon("trooper_ranged", new Vector3(0, 0, 300));
        var player = Summon("trooper_melee", new Vector3(0, 0, 303));
        player.teamComponent.teamIndex = TeamIndex.Player;
        int before = SoulOrb.Spawned;
        body.healthComponent.Suicide(player.gameObject);
        Assert.IsType<EnemyDeath>(BodyState(body));
        Assert.Equal(before + 1, SoulOrb.Spawned);
        var orb = SoulOrb.Live.Last();
        Assert.Equal(body.corePosition, orb.transform.position);
        Frames(60); // armed after the row's arm time
        uint money = player.master.money;
        orb.healthComponent.TakeDamage(new DamageInfo { attacker = player.gameObject, damage = 5f, position = orb.corePosition });
        Assert.Equal(money + 5, player.master.money);
        return orb;
    });

    [Fact]
    public void Medic_FollowsAndHealsTheHurtAllyNearIt_AndItsDeathLeavesAHealthPackForThePlayers() => Server(() =>
    {
        var ally = Summon("trooper_melee", new Vector3(300, 0, 0));
        ally.healthComponent.TakeDamage(new DamageInfo { damage = 50f, position = ally.corePosition });
        float hurt = ally.healthComponent.health;
        var medic = Summon("trooper_medic", new Vector3(303, 0, 0));
        Assert.True(medic.GetComponent<MedicPulse>().Pulses > 0);
        Assert.True(ally.healthComponent.health > hurt);
        Assert.Same(ally.gameObject, medic.master.GetComponent<RoR2.CharacterAI.BaseAI>().customTarget.gameObject); // it keeps behind the ally

        medic.healthComponent.Suicide();
        var pack = UnityEngine.Object.FindObjectsOfType<HealthPickup>().Last();
        made.Add(pack.baseObject);
        Assert.Equal(medic.corePosition, pack.transform.position);
        Assert.Equal(TeamIndex.Player, pack.teamFilter.teamIndex);
        return medic;
    });

    [Fact]
    public void Shot_RangedTroopersSecondaryLobsItsProjectileAtItsEnemy() => Server(() =>
    {
        var trooper = Summon("trooper_ranged", new Vector3(-600, 0, 0));
        var player = Summon("trooper_melee", new Vector3(-600, 0, 20));
        player.teamComponent.teamIndex = TeamIndex.Player;
        trooper.master.GetComponent<RoR2.CharacterAI.BaseAI>().currentEnemy.gameObject = player.gameObject;
        Frames(90); // the spawn-in ends
        Assert.True(trooper.skillLocator.secondary.ExecuteIfReady());
        Assert.IsType<TrooperShot>(EntityStateMachine.FindByCustomName(trooper.gameObject, "Weapon").state);
        Frames(40); // the wind-up
        var shot = UnityEngine.Object.FindObjectsOfType<RoR2.Projectile.ProjectileController>().Single(p => p.owner == trooper.gameObject);
        made.Add(shot.gameObject);
        Assert.Equal(Enemies.ShotFor("trooper_ranged_shot").name, shot.name);
        float from = shot.transform.position.z;
        Frames(5);
        Assert.True(shot.transform.position.z > from);
        return shot;
    });

    [Fact]
    public void Swing_MeleeTroopersPrimaryHitsThePlayerInFront() => Server(() =>
    {
        var trooper = Summon("trooper_melee", new Vector3(-300, 0, 0));
        var player = Summon("trooper_ranged", new Vector3(-300, 0, 1.5f));
        player.teamComponent.teamIndex = TeamIndex.Player;
        Frames(90); // the spawn-in ends
        Assert.True(trooper.skillLocator.primary.ExecuteIfReady());
        Assert.IsType<TrooperSwing>(EntityStateMachine.FindByCustomName(trooper.gameObject, "Weapon").state);
        Frames(60);
        Assert.True(player.healthComponent.health < player.healthComponent.fullHealth);
        return trooper;
    });

    [Fact]
    public void Hurt_AHeavyHitStaggersATrooperIntoItsHurtState() => Server(() =>
    {
        var trooper = Summon("trooper_melee", new Vector3(-900, 0, 0));
        Frames(90); // the spawn-in ends
        trooper.healthComponent.TakeDamage(new DamageInfo { damage = 50f, position = trooper.corePosition });
        Assert.IsType<EnemyHurt>(BodyState(trooper));
        return trooper;
    });
}
