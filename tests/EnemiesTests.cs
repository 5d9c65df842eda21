using System;
using System.IO;
using System.Linq;
using DeadlockOfRain;
using DeadlockOfRain.Enemies;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static Started;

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

    // A run's first stage, as the run advances to it: the stand-in's blank stage wakes its stage info with the stage's
    // monster pool and brings its combat director. Taken down with the scene after the test.
    private (Run run, CombatDirector director, DirectorCard[] monsters) Stage(bool troopers = true)
    {
        var run = new GameObject("Run").AddComponent<Run>();
        run.ruleBook.ApplyChoice(TrooperRule.Def.choices.Single(c => c.extraData is bool on && on == troopers));
        run.AdvanceStage(SceneCatalog.FindSceneDef("golemplains"));
        var selection = ClassicStageInfo.instance.monsterSelection;
        return (run, UnityEngine.Object.FindObjectOfType<CombatDirector>(), Enumerable.Range(0, selection.Count).Select(i => selection.GetChoice(i).value).ToArray());
    }

    // The run ends: its stage and the stage's scene go.
    private static void Leave(Run run)
    {
        UnityEngine.Object.Destroy(RoR2.Stage.instance.gameObject);
        UnityEngine.Object.Destroy(run.gameObject);
        UnityEngine.SceneManagement.SceneManager.LoadScene("title");
    }

    private static bool Spawns(CombatDirector director, DirectorCard[] monsters, string id, Transform at = null)
    {
        director.PrepareNewMonsterWave(monsters.First(c => c.spawnCard == Enemies.Cards[id]));
        return director.AttemptSpawnOnTarget(at);
    }

    // A player's hero: a master of the player's, with its body at the place given.
    private CharacterBody Player(Vector3 at)
    {
        var master = new GameObject("PlayerMaster");
        master.SetActive(false);
        var m = master.AddComponent<CharacterMaster>();
        m.teamIndex = TeamIndex.Player;
        m.bodyPrefab = Survivors.Bodies["haze"];
        master.AddComponent<PlayerCharacterMasterController>();
        master.SetActive(true);
        made.Add(master);
        var body = m.SpawnBody(at, Quaternion.identity);
        made.Add(body.gameObject);
        return body;
    }

    // The lobby's Troopers box comes with the game's rule catalog as it starts: right after its Karma category.
    // A run's stage takes the Troopers into its monster pool through the director plug-in, and its director spawns
    // them near the player on its own, each in its spawn state; a Medic with no other monster near is refused.
    [Fact]
    public void Director_ARunsStageTakesTheTroopers_AndItsDirectorSpawnsThemNearThePlayer() => Server(() =>
    {
        Assert.Equal("DLR_RULE_HEADER_TROOPERS", TrooperRule.Def.category.displayToken);
        Assert.Equal(RuleCatalog.allCategoryDefs.FindIndex(c => c.displayToken == "RULE_HEADER_KARMA") + 1, RuleCatalog.allCategoryDefs.IndexOf(TrooperRule.Def.category));
        var (run, director, monsters) = Stage();
        try
        {
            foreach (var card in Enemies.Cards.Values) Assert.Contains(monsters, c => c.spawnCard == card);
            Assert.Contains(ClassicStageInfo.instance.monsterDccsPool.poolCategories[1].includedIfConditionsMet, e => e.dccs == TrooperDirector.Family("troopers"));
            var far = new GameObject("far").transform;
            far.position = new Vector3(0, 0, 5000);
            made.Add(far.gameObject);
            director.monsterCredit = 100;
            Assert.False(Spawns(director, monsters, "trooper_medic", far));

            var player = Player(new Vector3(0f, 1f, 0f));
            director.monsterCredit = 300;
            Frames(60);
            made.AddRange(director.spawnedObjects);
            var trooper = director.spawnedObjects.Select(o => o.GetComponent<CharacterMaster>().GetBody())
                .First(b => b && EnemyTag.Of(b) != null && !Enemies.IsMedic(b));
            Assert.IsType<EnemySpawn>(BodyState(trooper));
            Assert.InRange(Vector3.Distance(trooper.footPosition, player.footPosition), 5f, 45f);
            return trooper;
        }
        finally { Leave(run); }
    });

    // Unticked in the lobby, the Troopers leave the stage's pool and the director turns their cards down; ticked
    // again, they come back.
    [Fact]
    public void Director_TroopersSwitchedOffInTheLobby_LeaveThePoolAndAreRefused() => Server(() =>
    {
        var (run, director, monsters) = Stage(troopers: false);
        try
        {
            Assert.DoesNotContain(monsters, c => Enemies.Cards.ContainsValue((CharacterSpawnCard)c.spawnCard));
            Assert.DoesNotContain(ClassicStageInfo.instance.monsterDccsPool.poolCategories[1].includedIfConditionsMet, e => e.dccs == TrooperDirector.Family("troopers"));
            director.monsterCredit = 100;
            Assert.False(Spawns(director, new[] { new DirectorCard { spawnCard = Enemies.Cards["trooper_melee"] } }, "trooper_melee"));
        }
        finally { Leave(run); }

        (run, director, monsters) = Stage();
        try
        {
            director.monsterCredit = 100;
            Assert.True(Spawns(director, monsters, "trooper_melee"));
            made.AddRange(director.spawnedObjects);
            return director;
        }
        finally { Leave(run); }
    });

    // A stage the lobby leaves out, between two that take the Troopers, leaves the cached family event its cards.
    [Fact]
    public void Director_AnExcludedStageBetweenAllowedOnes_LeavesTheFamilyEventItsCards() => Server(() =>
    {
        var (run, _, _) = Stage();
        Leave(run);
        (run, _, _) = Stage(troopers: false);
        Leave(run);
        (run, _, _) = Stage();
        try
        {
            var family = TrooperDirector.Family("troopers");
            Assert.Equal(Enemies.Cards.Values, family.categories[0].cards.Select(c => (CharacterSpawnCard)c.spawnCard));
            Assert.Contains(ClassicStageInfo.instance.monsterDccsPool.poolCategories[1].includedIfConditionsMet, e => e.dccs == family);
            return family;
        }
        finally { Leave(run); }
    });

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

    // Its AI finds the player 20 m off and, in its band, the ranged Trooper lobs its shot at them.
    [Fact]
    public void Shot_RangedTrooperShootsAtAPlayerInItsBandOnItsOwn() => Server(() =>
    {
        made.Add(Ground(new Vector3(-600, 0, 10)));
        var player = Player(new Vector3(-600, 0, 20));
        var trooper = Summon("trooper_ranged", new Vector3(-600, 0, 0));
        Frames(90); // the spawn-in ends
        for (int i = 0; i < 120 && !(Weapon(trooper) is TrooperShot); i++) Loop.Step();
        Assert.IsType<TrooperShot>(Weapon(trooper));
        Frames(40); // the wind-up
        var shot = UnityEngine.Object.FindObjectsOfType<RoR2.Projectile.ProjectileController>().Single(p => p.owner == trooper.gameObject);
        made.Add(shot.gameObject);
        Assert.Equal(Enemies.ShotFor("trooper_ranged_shot").name, shot.name);
        float from = shot.transform.position.z;
        Frames(5);
        Assert.True(shot.transform.position.z > from);
        return shot;
    });

    // Its AI finds the player 8 m off: the melee Trooper walks up to them and swings, hitting them.
    [Fact]
    public void Chase_MeleeTrooperClosesOnAPlayerAndSwingsOnItsOwn() => Server(() =>
    {
        made.Add(Ground(new Vector3(-300, 0, 4)));
        var player = Player(new Vector3(-300, 0, 8));
        var trooper = Summon("trooper_melee", new Vector3(-300, 0, 0));
        Frames(90); // the spawn-in ends
        float from = Vector3.Distance(trooper.footPosition, player.footPosition);
        bool swung = false;
        for (int i = 0; i < 300 && player.healthComponent.health >= player.healthComponent.fullHealth; i++, Loop.Step())
            swung |= Weapon(trooper) is TrooperSwing;
        Assert.True(swung);
        Assert.True(Vector3.Distance(trooper.footPosition, player.footPosition) < from - 4f);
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
