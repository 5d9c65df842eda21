using System.Collections.Generic;
using DeadlockOfRain;
using DeadlockOfRain.States;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static Started;

// Buffs, equipment and hits on hero bodies instantiated from Survivors.Bodies (at Origin, apart from other tests'),
// through the host's own joins: RecalculateStats (the mod's stat patch), the equipment slot's action, the damage
// event of HealthComponent.TakeDamage and the out-of-bounds zone. The game is hosted (server listening; the start's game
// application brings the event manager) while a test runs; what a test made is taken away after it.
[Collection("start")]
public class CombatTests : System.IDisposable
{
    static readonly Vector3 Origin = new Vector3(-400f, 1000f, 0f);
    readonly List<GameObject> made = new List<GameObject>();
    readonly bool listen = !NetworkServer.active;

    public CombatTests(Started start) { if (listen) NetworkServer.Listen(0); }

    public void Dispose()
    {
        foreach (var go in made) if (go) Object.Destroy(go);
        Loop.Step();
        if (listen) NetworkServer.Shutdown();
    }

    CharacterBody Spawn(string hero, Vector3 at, TeamIndex team = TeamIndex.Monster)
    {
        var go = Object.Instantiate(Survivors.Bodies[hero], Origin + at, Quaternion.identity);
        go.SetActive(true);
        go.GetComponent<TeamComponent>().teamIndex = team;
        made.Add(go);
        Loop.Step();
        return go.GetComponent<CharacterBody>();
    }

    // A player's hero as a run spawns it: its master (with inventory and player controller) makes the body.
    CharacterBody Player(string hero, Vector3 at)
    {
        var go = new GameObject(hero + "Master", typeof(Inventory), typeof(PlayerCharacterMasterController));
        var master = go.AddComponent<CharacterMaster>();
        master.bodyPrefab = Survivors.Bodies[hero];
        master.teamIndex = TeamIndex.Player;
        var body = master.SpawnBody(Origin + at, Quaternion.identity);
        made.Add(go);
        made.Add(body.gameObject);
        Loop.Step();
        return body;
    }

    static void Hit(CharacterBody attacker, CharacterBody victim, float damage, DamageSource source = DamageSource.Primary, bool crit = false)
        => victim.healthComponent.TakeDamage(new DamageInfo
        {
            attacker = attacker.gameObject, inflictor = attacker.gameObject, damage = damage, crit = crit, procCoefficient = 1f,
            position = victim.corePosition, damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, source)
        });

    [Fact]
    public void Buff_AppliedChangesTheStatsItsRowNames_OnTheNextRecalculation()
    {
        var haze = Spawn("haze", Vector3.zero, TeamIndex.Player);
        var foe = Spawn("abrams", new Vector3(0f, 0f, 10f));
        var boss = Spawn("abrams", new Vector3(10f, 0f, 10f));
        boss.isChampion = true;
        float speed = foe.moveSpeed, attack = foe.attackSpeed, health = haze.maxHealth;

        Buffs.Apply(haze, foe, "napalm_slow");
        Loop.Step();
        Assert.Equal(speed / 1.389f, foe.moveSpeed, 3);

        // Goo: linear -8% move and attack speed per stack; a champion takes half.
        Buffs.Clear(foe, "napalm_slow");
        Buffs.AddStacks(haze, foe, "gooed", 3);
        Buffs.AddStacks(haze, boss, "gooed", 3);
        Loop.Step();
        Assert.Equal(speed * 0.76f, foe.moveSpeed, 3);
        Assert.Equal(attack * 0.76f, foe.attackSpeed, 3);
        Assert.Equal(speed * 0.88f, boss.moveSpeed, 3);

        // A permanent stacking buff: +2 max health a stack.
        for (int i = 0; i < 5; i++) Buffs.AddTimed(haze, "tag_team_health");
        Loop.Step();
        Assert.Equal(health + 10f, haze.maxHealth, 3);

        // Timed stacks run out, and the stats come back with them.
        Steps(3.1f);
        Assert.Equal(0, Buffs.Count(foe, "gooed"));
        Assert.Equal(speed, foe.moveSpeed, 3);
        Assert.Equal(attack, foe.attackSpeed, 3);
    }

    // Sand Blast's sanded: 30% slower and disarmed (the host's DisableAllSkills) for its 2 s.
    [Fact]
    public void Buff_ThatDisarms_StopsTheVictimsSkillsForItsDuration()
    {
        var mokrill = Spawn("mokrill", Vector3.zero, TeamIndex.Player);
        var foe = Spawn("seven", new Vector3(0f, 0f, 10f));
        float speed = foe.moveSpeed;
        Buffs.Apply(mokrill, foe, "sanded");
        Loop.Step();
        Assert.Equal(speed / 1.4286f, foe.moveSpeed, 3);
        foe.inputBank.skill1.PushState(true);
        Loop.Step();
        Assert.IsType<EntityStates.Idle>(EntityStateMachine.FindByCustomName(foe.gameObject, "Weapon").state);
        foe.inputBank.skill1.PushState(false);
        Steps(2.1f);
        foe.inputBank.skill1.PushState(true);
        Loop.Step();
        Assert.IsType<GunBurst>(EntityStateMachine.FindByCustomName(foe.gameObject, "Weapon").state);
        foe.inputBank.skill1.PushState(false);
    }

    [Fact]
    public void GunHit_StacksTheGunRowsBuff_OwnersHitsGrowWithIt_AndTheTenthStackSetsOffItsTrigger()
    {
        var haze = Spawn("haze", Vector3.zero, TeamIndex.Player);
        var ally = Spawn("abrams", new Vector3(5f, 0f, 0f), TeamIndex.Player);
        var foe = Spawn("abrams", new Vector3(0f, 0f, 10f));
        var near = Spawn("seven", new Vector3(3f, 0f, 10f));
        Assert.Equal("fixation", Survivors.GunRow(haze).Buff);
        float Dealt(CharacterBody from, DamageSource source = DamageSource.Primary, bool crit = false)
        {
            float hp = foe.healthComponent.health;
            Hit(from, foe, 10f, source, crit);
            return hp - foe.healthComponent.health;
        }

        float first = Dealt(haze);
        Assert.Equal(1, Buffs.Count(foe, "fixation"));
        // Her hits take 2.5% more per stack, another's don't; only her primary hits stack it.
        Assert.Equal(first * 1.025f, Dealt(haze, DamageSource.Secondary), 3);
        Assert.Equal(first, Dealt(ally), 3);
        Assert.Equal(1, Buffs.Count(foe, "fixation"));
        Dealt(haze);
        Assert.Equal(2, Buffs.Count(foe, "fixation"));
        // A crit adds three stacks.
        Dealt(haze, crit: true);
        Assert.Equal(5, Buffs.Count(foe, "fixation"));
        Assert.Equal(0, Buffs.Count(near, "fixation_slow"));

        // The tenth stack: 300% of her damage to the victim and the enemies within 6 m, which are slowed.
        float nearHp = near.healthComponent.health;
        Dealt(haze, crit: true);
        Dealt(haze);
        Assert.Equal(9, Buffs.Count(foe, "fixation"));
        Assert.Equal(0, Buffs.Count(foe, "fixation_slow"));
        Assert.Equal(nearHp, near.healthComponent.health);
        Dealt(haze);
        Assert.Equal(10, Buffs.Count(foe, "fixation"));
        Assert.Equal(1, Buffs.Count(foe, "fixation_slow"));
        Assert.Equal(1, Buffs.Count(near, "fixation_slow"));
        Assert.True(near.healthComponent.health < nearHp);
        Assert.Equal(0, Buffs.Count(ally, "fixation_slow"));
    }

    // Infernus' afterburn: the twelfth gun stack clears them all and sets the enemy burning.
    [Fact]
    public void GunHit_ATriggerThatClears_StartsOverAndSetsOffItsBurn()
    {
        var infernus = Spawn("infernus", Vector3.zero, TeamIndex.Player);
        var foe = Spawn("abrams", new Vector3(0f, 0f, 10f));
        for (int i = 0; i < 11; i++) Hit(infernus, foe, 1f);
        Assert.Equal(11, Buffs.Count(foe, "afterburn_buildup"));
        Assert.False(foe.HasBuff(RoR2Content.Buffs.OnFire));

        Hit(infernus, foe, 1f);
        Assert.Equal(0, Buffs.Count(foe, "afterburn_buildup"));
        Assert.True(foe.HasBuff(RoR2Content.Buffs.OnFire));
        float hp = foe.healthComponent.health;
        Steps(3.1f);
        Assert.True(foe.healthComponent.health < hp);
        Assert.False(foe.HasBuff(RoR2Content.Buffs.OnFire));
    }

    // Mo & Krill's melee form (krill_away): his primary hits knock the enemy away from him, a champion a quarter as hard.
    [Fact]
    public void GunHit_InMeleeForm_KnocksTheEnemyAway_AChampionAQuarterAsHard()
    {
        var mokrill = Spawn("mokrill", Vector3.zero, TeamIndex.Player);
        var foe = Spawn("abrams", new Vector3(0f, 0f, 3f));
        var boss = Spawn("abrams", new Vector3(3f, 0f, 0f));
        boss.isChampion = true;
        Vector3 Push(CharacterBody victim)
        {
            var before = victim.characterMotor.velocity;
            Hit(mokrill, victim, 1f);
            return victim.characterMotor.velocity - before;
        }
        Assert.Equal(Vector3.zero, Push(foe));

        Buffs.AddTimed(mokrill, "krill_away", 5f);
        var push = Push(foe);
        Assert.Equal(10f, push.z, 3);
        Assert.Equal(4.5f, push.y, 3);
        Assert.Equal(2.5f, Push(boss).x, 3);
    }

    // What a buff on the one hit does: bullet dance dodges about 30% of enemy hits; Wraith's mark makes the next hit a
    // crit and is spent by it.
    [Fact]
    public void Buff_OnTheOneHit_DodgesOrMarksTheHits()
    {
        var haze = Spawn("haze", Vector3.zero, TeamIndex.Player);
        var foe = Spawn("abrams", new Vector3(0f, 0f, 10f));
        Buffs.AddTimed(haze, "bullet_dance", 5f);
        int dodged = 0;
        for (int i = 0; i < 300; i++)
        {
            var info = new DamageInfo { attacker = foe.gameObject, inflictor = foe.gameObject, damage = 0.01f, position = haze.corePosition };
            haze.healthComponent.TakeDamage(info);
            if (info.rejected) dodged++;
        }
        Assert.InRange(dodged, 45, 135);

        float hp = foe.healthComponent.health;
        Hit(haze, foe, 5f, DamageSource.Secondary);
        float plain = hp - foe.healthComponent.health;
        Buffs.Apply(haze, foe, "wraithmark");
        Hit(haze, foe, 5f, DamageSource.Secondary);
        Assert.Equal(hp - plain * 3f, foe.healthComponent.health, 3);
        Assert.Equal(0, Buffs.Count(foe, "wraithmark"));
    }

    // Abrams' hero row: a tenth of the damage he takes heals back over 10 s, and debuffs on him run a fifth shorter.
    [Fact]
    public void HeroRow_HealsBackAShareOfTheDamageTaken_AndShortensDebuffs()
    {
        var haze = Spawn("haze", Vector3.zero, TeamIndex.Player);
        var abrams = Spawn("abrams", new Vector3(0f, 0f, 10f));
        var seven = Spawn("seven", new Vector3(5f, 0f, 10f));
        float full = abrams.healthComponent.health;
        Hit(haze, abrams, 50f, DamageSource.Secondary);
        float dealt = full - abrams.healthComponent.health;
        Steps(5f);
        Assert.Equal(full - dealt * 0.95f, abrams.healthComponent.health, tolerance: 0.2f);
        Steps(6f);
        // Exactly the 10% share: the tolerance is under half a tick (dealt * 0.0025), so an expired part's tick shows.
        Assert.Equal(full - dealt * 0.9f, abrams.healthComponent.health, tolerance: 0.05f);

        Buffs.Apply(haze, abrams, "napalm_slow");
        Buffs.Apply(haze, seven, "napalm_slow");
        Steps(3.3f);
        Assert.Equal(0, Buffs.Count(abrams, "napalm_slow"));
        Assert.Equal(1, Buffs.Count(seven, "napalm_slow"));
    }

    [Fact]
    public void Equipment_GivenToThePlayersHeroOnARunsFirstStage_RunsTheHerosMoveWhenActivated()
    {
        var run = Run.instance ? null : new GameObject("Run", typeof(Run));
        if (run) made.Add(run);
        var haze = Player("haze", Vector3.zero);
        var foe = Spawn("abrams", new Vector3(0f, 0f, 8f));
        var def = DeadlockOfRain.Equipment.Defs["eq_haze_bullet_dance"];
        Assert.NotEqual(EquipmentIndex.None, def.equipmentIndex);
        Assert.Equal(def.equipmentIndex, haze.inventory.currentEquipmentIndex);

        float hp = foe.healthComponent.health;
        haze.inputBank.activateEquipment.PushState(true);
        Loop.Step();
        haze.inputBank.activateEquipment.PushState(false);
        var weapon = EntityStateMachine.FindByCustomName(haze.gameObject, Survivors.MachineFor("ult_dance"));
        Assert.IsType<UltDance>(weapon.state);
        Assert.Equal(1, Buffs.Count(haze, "bullet_dance"));
        Assert.Equal(0, haze.inventory.currentEquipmentState.charges);
        Steps(1f);
        Assert.True(foe.healthComponent.health < hp);
    }

    // Victor is not among the released heroes the start builds: a hero copy stands for him (its hero id is what the
    // passive reads).
    [Fact]
    public void Pain_EachEnemyHitVictorTakesAddsAStack_OfAttackSpeed_OneFadingEachDuration()
    {
        var victor = Spawn("haze", Vector3.zero, TeamIndex.Player);
        victor.GetComponent<DeadlockHero>().HeroId = "victor";
        var ally = Spawn("abrams", new Vector3(5f, 0f, 0f), TeamIndex.Player);
        var foe = Spawn("abrams", new Vector3(0f, 0f, 10f));
        float attack = victor.attackSpeed;

        for (int i = 0; i < 3; i++) Hit(foe, victor, 1f, DamageSource.Secondary);
        Hit(ally, victor, 1f);
        VictorPain.HurtSelf(victor, 1f);
        Loop.Step();
        Assert.Equal(3, Buffs.Count(victor, "pain"));
        Assert.Equal(attack * (1f + 3 * 0.12f), victor.attackSpeed, 3);

        // Ten at most; one fades every 10 s.
        for (int i = 0; i < 12; i++) Hit(foe, victor, 1f);
        Assert.Equal(10, Buffs.Count(victor, "pain"));
        Steps(10.1f);
        Assert.Equal(9, Buffs.Count(victor, "pain"));
    }

    [Fact]
    public void Telekinesis_LiftsEnemiesInReach_ThrowsThemAlongTheAim_SetsABossDown_AndAnOutOfBoundsDeathIsHerKill()
    {
        var run = Run.instance ? null : new GameObject("Run", typeof(Run));
        if (run) made.Add(run);
        var wraith = Player("wraith", Vector3.zero);
        var foe = Spawn("abrams", new Vector3(0f, 0f, 10f));
        var boss = Spawn("abrams", new Vector3(10f, 0f, 0f));
        var far = Spawn("abrams", new Vector3(0f, 0f, 40f));
        var lost = Spawn("abrams", new Vector3(-10f, 0f, 0f));
        boss.isChampion = true;
        wraith.inputBank.aimDirection = Vector3.forward;
        Vector3 at = foe.transform.position, bossAt = boss.transform.position;
        float bossHp = boss.healthComponent.health;

        wraith.inputBank.activateEquipment.PushState(true);
        Loop.Step();
        Assert.NotNull(foe.GetComponent<WraithThrown>());
        Assert.NotNull(boss.GetComponent<WraithThrown>());
        Assert.Null(far.GetComponent<WraithThrown>());
        Assert.Equal(wraith.gameObject, foe.healthComponent.lastHitAttacker);

        // One held enemy leaves the map: its death is the Wraith's kill.
        var zone = new GameObject("OutOfBounds").AddComponent<MapZone>();
        made.Add(zone.gameObject);
        DamageReport death = null;
        System.Action<DamageReport> seen = r => { if (r.victimBody == lost) death = r; };
        GlobalEventManager.onCharacterDeathGlobal += seen;
        try { zone.TryZoneStart(lost.GetComponent<Collider>()); }
        finally { GlobalEventManager.onCharacterDeathGlobal -= seen; }
        Assert.Equal(wraith, death.attackerBody);
        Assert.Equal(DamageType.OutOfBounds, death.damageInfo.damageType.damageType);

        // Lifted for the windup (the boss a quarter as high), then the boss is set down, hit and stunned.
        Steps(1.2f);
        Assert.True(foe.transform.position.y > at.y + 5f);
        Assert.True(boss.transform.position.y > bossAt.y + 1f && boss.transform.position.y < bossAt.y + 2f);
        Steps(0.1f);
        Assert.Null(boss.GetComponent<WraithThrown>());
        Assert.True(boss.healthComponent.health < bossHp);
        Assert.Equal(boss.transform.position.x, bossAt.x, 3);

        // The others fly 50 m along the aim, then fall, and their landing hits them.
        Steps(1.2f);
        Assert.True(foe.transform.position.z > at.z + 45f);
        Assert.Equal(at.x, foe.transform.position.x, 3);
        Steps(4f);
        Assert.Null(foe.GetComponent<WraithThrown>());
        Assert.False(foe.healthComponent.alive);
    }
}
