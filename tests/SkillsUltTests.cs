using System;
using DeadlockOfRain;
using DeadlockOfRain.States;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static Started;

// The heroes' channel skills and ultimates, on an instantiated hero body with a hero of the other team in front of it:
// a skill as the player uses it (its button pressed on the body's input bank; the body's main state uses the slot's
// skill, putting the skill def's state on the body's machine), an ultimate as its equipment fires it (Equipment.Fire,
// what the equipment slot's patched action calls).
[Collection("start")]
public class SkillsUltTests
{
    public SkillsUltTests(Started start) { }

    // A hero standing on the ground; no crit rolls and no regen, so each hit leaves its row's damage.
    static CharacterBody Spawn(string hero, Vector3 at, TeamIndex team)
    {
        var go = UnityEngine.Object.Instantiate(Survivors.Bodies[hero], at, Quaternion.identity);
        go.GetComponent<TeamComponent>().teamIndex = team;
        var body = go.GetComponent<CharacterBody>();
        body.baseCrit = 0f;
        body.baseRegen = body.levelRegen = 0f;
        Loop.Step();
        return body;
    }

    // The caster at the origin aiming at an abrams of the other team straight ahead, both on world ground.
    static (CharacterBody caster, CharacterBody foe) Pair(Hosted game, string hero, float distance)
    {
        var caster = Spawn(hero, Vector3.zero, TeamIndex.Player);
        game.Floor = Ground(caster.footPosition);
        var foe = Spawn("abrams", new Vector3(0f, 0f, distance), TeamIndex.Monster);
        caster.inputBank.aimDirection = (foe.mainHurtBox.center - caster.inputBank.aimOrigin).normalized;
        return (caster, foe);
    }

    static EntityStateMachine Machine(CharacterBody body, string kind) => EntityStateMachine.FindByCustomName(body.gameObject, Survivors.MachineFor(kind));

    // A hosted game for the server-side hits: the server listening; only what this made is taken down again, with the
    // bodies given.
    sealed class Hosted : IDisposable
    {
        readonly bool listen = !NetworkServer.active;
        public CharacterBody[] Bodies = new CharacterBody[0];
        public GameObject Floor;
        readonly System.Collections.Generic.Dictionary<HealthComponent, float> taken = new();

        public Hosted()
        {
            if (listen) NetworkServer.Listen(0);
            GlobalEventManager.onServerDamageDealt += Tally;
        }

        void Tally(DamageReport report) { taken.TryGetValue(report.victim, out var sum); taken[report.victim] = sum + report.damageDealt; }

        // All the damage the body has taken since the game began (regen does not hide it).
        public float Taken(CharacterBody body) => taken.TryGetValue(body.healthComponent, out var sum) ? sum : 0f;

        public void Dispose()
        {
            GlobalEventManager.onServerDamageDealt -= Tally;
            foreach (var b in Bodies) if (b) UnityEngine.Object.Destroy(b.gameObject);
            if (Floor) UnityEngine.Object.Destroy(Floor);
            Loop.Step();
            if (listen) NetworkServer.Shutdown();
        }
    }

    [Fact]
    public void AuraPulse_HitsTheEnemiesInItsRadiusEachInterval_AfterItsCastStateEnds()
    {
        using var game = new Hosted();
        var (infernus, foe) = Pair(game, "infernus", 6f);
        game.Bodies = new[] { infernus, foe };
        var row = Survivors.RowFor(infernus.skillLocator.special);

        Press(ref infernus.inputBank.skill4);
        Assert.Equal(0, infernus.skillLocator.special.stock);
        Loop.Step(); // the aura the state put on the body during that frame pulses from the next one
        Assert.Equal(Hit(infernus, foe, row.DamagePct), game.Taken(foe), 2);
        Steps(0.3f);
        Assert.IsType<EntityStates.Idle>(Machine(infernus, row.Kind).state);
        Steps(row.Interval * 2f);
        Assert.Equal(3f * Hit(infernus, foe, row.DamagePct), game.Taken(foe), 2);
    }

    [Fact]
    public void Siphon_DrainsTheEnemiesAroundTheCaster_AndHealsTheCasterWhatItTakes()
    {
        using var game = new Hosted();
        var (abrams, foe) = Pair(game, "abrams", 6f);
        game.Bodies = new[] { abrams, foe };
        var row = Survivors.RowFor(abrams.skillLocator.secondary);
        abrams.healthComponent.health = abrams.healthComponent.fullHealth / 2f;
        float own = abrams.healthComponent.health;

        Press(ref abrams.inputBank.skill2);
        Assert.Equal(0, abrams.skillLocator.secondary.stock);
        Steps(1f);
        float drained = game.Taken(foe);
        Assert.True(drained > 0f);
        Assert.Equal(own + drained, abrams.healthComponent.health, 2);
        Steps(row.Duration);
        float after = game.Taken(foe);
        Steps(1f);
        Assert.Equal(after, game.Taken(foe));
    }

    [Fact]
    public void StormFlight_LiftsTheCaster_AndStrikesTheEnemiesBelowUntilItEnds()
    {
        using var game = new Hosted();
        var (seven, foe) = Pair(game, "seven", 6f);
        game.Bodies = new[] { seven, foe };
        var row = Survivors.RowFor(seven.skillLocator.special);

        Press(ref seven.inputBank.skill4);
        Assert.Equal(0, seven.skillLocator.special.stock);
        Steps(1f);
        Assert.IsType<StormFlight>(Machine(seven, row.Kind).state);
        Assert.True(seven.transform.position.y > 1f);
        Assert.True(game.Taken(foe) > 0f);
        Steps(row.Duration + 1f);
        Assert.IsNotType<StormFlight>(Machine(seven, row.Kind).state);
    }

    [Fact]
    public void RatRing_TheRingOfRatsBitesTheEnemiesAroundTheCaster()
    {
        using var game = new Hosted();
        var (ratking, foe) = Pair(game, "ratking", 6f);
        game.Bodies = new[] { ratking, foe };

        Press(ref ratking.inputBank.skill3);
        Assert.Equal(0, ratking.skillLocator.utility.stock);
        Steps(1f);
        float bitten = game.Taken(foe);
        Assert.True(bitten > 0f);
        Steps(1f);
        Assert.True(game.Taken(foe) > bitten);
    }

    [Fact]
    public void CardTrick_TheCardHomesOnTheAimedEnemy_AndItsCritTrickDoublesTheHit()
    {
        using var game = new Hosted();
        var (wraith, foe) = Pair(game, "wraith", 10f);
        game.Bodies = new[] { wraith, foe };
        var row = Survivors.RowFor(wraith.skillLocator.secondary);
        CardTrick.TestSuit = (int)CardSuit.Crit;
        try
        {
            Press(ref wraith.inputBank.skill2);
            Assert.Equal(0, wraith.skillLocator.secondary.stock);
            Steps(1f);
        }
        finally { CardTrick.TestSuit = -1; }
        Assert.Equal(2f * Hit(wraith, foe, row.DamagePct), game.Taken(foe), 2);
    }

    [Fact]
    public void GooCube_HoldsTheCaster_ThenItsBurstHitsAndKnocksBackTheEnemiesAround()
    {
        using var game = new Hosted();
        var (viscous, foe) = Pair(game, "viscous", 6f);
        game.Bodies = new[] { viscous, foe };
        var row = Survivors.RowFor(viscous.skillLocator.utility);

        Press(ref viscous.inputBank.skill3);
        Assert.Equal(0, viscous.skillLocator.utility.stock);
        Steps(1f);
        Assert.IsType<GooCube>(Machine(viscous, row.Kind).state);
        Assert.True(viscous.transform.position.magnitude < 0.01f);
        Steps(row.Duration);
        Assert.IsNotType<GooCube>(Machine(viscous, row.Kind).state);
        Assert.True(game.Taken(foe) > 0f);
        Assert.True(foe.transform.position.z > 6f);
    }

    // The ultimates that strike around the caster where it stands: each hurts the enemy in front, then ends.
    [Theory]
    [InlineData("seven_thunderhead")]
    [InlineData("infernus_combustion")]
    [InlineData("ratking_swarm")]
    [InlineData("mokrill_dust_devil")]
    public void AreaUltimates_HurtTheEnemiesAroundTheCaster_ThenEnd(string id)
    {
        using var game = new Hosted();
        var row = Sheet.Skill(id);
        var (caster, foe) = Pair(game, row.Hero, 6f);
        game.Bodies = new[] { caster, foe };

        Assert.True(DeadlockOfRain.Equipment.Fire(caster, row));
        Loop.Step();
        Assert.Equal(Survivors.StateFor(row.Kind), Machine(caster, row.Kind).state.GetType());
        Steps(row.Duration + 3f);
        Assert.True(game.Taken(foe) > 0f);
        Assert.NotEqual(Survivors.StateFor(row.Kind), Machine(caster, row.Kind).state.GetType());
    }

    // An ultimate gives way only to death: the hero's skills on its machine are not ready while it runs.
    [Fact]
    public void Ultimate_WhileItRunsTheSkillsOnItsMachineCannotCutIt()
    {
        using var game = new Hosted();
        var row = Sheet.Skill("infernus_combustion");
        var (infernus, foe) = Pair(game, "infernus", 6f);
        game.Bodies = new[] { infernus, foe };

        Assert.True(DeadlockOfRain.Equipment.Fire(infernus, row));
        Loop.Step();
        Press(ref infernus.inputBank.skill2);
        Press(ref infernus.inputBank.skill4);
        Assert.Equal(infernus.skillLocator.secondary.maxStock, infernus.skillLocator.secondary.stock);
        Assert.Equal(infernus.skillLocator.special.maxStock, infernus.skillLocator.special.stock);
        Assert.IsType<UltSelfBomb>(Machine(infernus, row.Kind).state);
        Steps(row.Duration + 1f);
        Press(ref infernus.inputBank.skill4);
        Assert.Equal(0, infernus.skillLocator.special.stock);
    }

    // Only death cuts the burrow, yet the dust devil bursts out of it.
    [Fact]
    public void DustDevil_FiredWhileBurrowed_BurstsOutOfTheBurrow()
    {
        using var game = new Hosted();
        var row = Sheet.Skill("mokrill_dust_devil");
        var (mokrill, foe) = Pair(game, "mokrill", 6f);
        game.Bodies = new[] { mokrill, foe };

        Press(ref mokrill.inputBank.skill3);
        Assert.Equal(0, mokrill.skillLocator.utility.stock);
        Steps(0.5f);
        Assert.IsType<Burrow>(Machine(mokrill, row.Kind).state);
        Assert.True(DeadlockOfRain.Equipment.Fire(mokrill, row));
        var devil = Assert.IsType<UltDevil>(Machine(mokrill, row.Kind).state);
        Assert.True(devil.FromBurrow);
        Steps(1f);
        Assert.True(game.Taken(foe) > 0f);
    }

    // A second Krill thrown while the first still hops keeps Mo's buff when the first one goes.
    [Fact]
    public void TagTeam_TheFirstKrillGoing_LeavesTheSecondOnesBuff()
    {
        using var game = new Hosted();
        var row = Sheet.Skill("mokrill_tag_team");
        var mokrill = Spawn("mokrill", Vector3.zero, TeamIndex.Player);
        game.Floor = Ground(mokrill.footPosition);
        game.Bodies = new[] { mokrill };

        // No enemy near: each Krill idles out after its row's MinDuration and hops back.
        DlrHopper.Throw(mokrill, row, mokrill.corePosition, null, Vector3.forward);
        Steps(0.5f);
        DlrHopper.Throw(mokrill, row, mokrill.corePosition, null, Vector3.forward);
        Steps(1f);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<DlrHopper>());
        Assert.True(Buffs.Count(mokrill, row.Buff) > 0);
    }

    [Fact]
    public void UltLeap_RisesAndHovers_ThenThePrimaryKeyDivesOntoTheAimedEnemyAndSlams()
    {
        using var game = new Hosted();
        var row = Sheet.Skill("abrams_seismic");
        var (abrams, foe) = Pair(game, "abrams", 6f);
        game.Bodies = new[] { abrams, foe };

        Assert.True(DeadlockOfRain.Equipment.Fire(abrams, row));
        Steps(1f);
        Assert.True(abrams.transform.position.y > 2f);
        Assert.Equal(0f, game.Taken(foe));
        abrams.inputBank.aimDirection = (foe.mainHurtBox.center - abrams.inputBank.aimOrigin).normalized;
        Press(ref abrams.inputBank.skill1);
        Steps(1f);
        Assert.IsNotType<UltLeap>(Machine(abrams, row.Kind).state);
        Assert.True(Vector3.Distance(abrams.footPosition, foe.footPosition) < 2f);
        Assert.True(Hit(abrams, foe, row.DamagePct) > foe.healthComponent.fullCombinedHealth);
        Assert.False(foe.healthComponent.alive);
    }

    [Fact]
    public void GooBall_RollsWhereTheCasterSteers_AndHitsTheEnemiesItRollsInto()
    {
        using var game = new Hosted();
        var row = Sheet.Skill("viscous_gooball");
        var (viscous, foe) = Pair(game, "viscous", 12f);
        game.Bodies = new[] { viscous, foe };

        Assert.True(DeadlockOfRain.Equipment.Fire(viscous, row));
        viscous.inputBank.moveVector = Vector3.forward;
        Steps(3f);
        Assert.IsType<UltGooBall>(Machine(viscous, row.Kind).state);
        Assert.True(viscous.transform.position.z > 3f);
        Assert.True(game.Taken(foe) > 0f);
        Press(ref viscous.inputBank.activateEquipment);
        Loop.Step();
        Assert.IsNotType<UltGooBall>(Machine(viscous, row.Kind).state);
    }
}
