using System.Collections.Generic;
using System.Linq;
using DeadlockOfRain;
using DeadlockOfRain.States;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static Started;

// Billy's skill states, entered on an instantiated billy as the host enters them: the gun, the bat, the bashdown and the
// rising ram by their buttons (pressed on the input bank; the body's main state uses the slot's skill), the chain gang
// as his equipment fires it (Equipment.Fire), the air dodge on a jump after both jumps are spent. The foes are heroes of
// the other team; each test's bodies stand at their own Origin, far from the other tests', and are taken away after it,
// in a hosted game.
[Collection("start")]
public class SkillsBillyTests : System.IDisposable
{
    static readonly Vector3 Origin = new Vector3(0f, 1000f, 800f);
    readonly List<GameObject> spawned = new List<GameObject>();
    readonly List<DamageReport> reports = new List<DamageReport>();
    readonly bool listen = !NetworkServer.active;

    public SkillsBillyTests(Started start)
    {
        if (listen) NetworkServer.Listen(0);
        GlobalEventManager.onServerDamageDealt += Tally;
    }

    void Tally(DamageReport r) => reports.Add(r);

    List<float> Hits(CharacterBody body) => reports.FindAll(r => r.victimBody == body).ConvertAll(r => r.damageDealt);

    float Taken(CharacterBody body) => Hits(body).Sum();

    public void Dispose()
    {
        GlobalEventManager.onServerDamageDealt -= Tally;
        foreach (var o in spawned) if (o) Object.Destroy(o);
        Loop.Step();
        if (listen) NetworkServer.Shutdown();
    }

    // A body at Origin + at; no crit rolls and no regen, so each hit leaves its row's damage. One of the monster team
    // takes stuns as the host's monsters do (their SetStateOnHurt on the body's machine).
    CharacterBody Spawn(string hero, Vector3 at, TeamIndex team = TeamIndex.Player)
    {
        var go = Object.Instantiate(Survivors.Bodies[hero], Origin + at, Quaternion.identity);
        go.SetActive(true);
        go.GetComponent<TeamComponent>().teamIndex = team;
        var body = go.GetComponent<CharacterBody>();
        body.baseCrit = 0f;
        body.baseRegen = body.levelRegen = 0f;
        if (team == TeamIndex.Monster) go.AddComponent<SetStateOnHurt>();
        spawned.Add(go);
        Loop.Step();
        return body;
    }

    // World ground at the height of Origin, wide enough for the test's moves; the bodies land on it.
    void Floor() => spawned.Add(Ground(Origin));

    // Billy at Origin aiming at an abrams of the other team straight ahead.
    (CharacterBody billy, CharacterBody foe) Pair(float distance)
    {
        var billy = Spawn("billy", Vector3.zero);
        var foe = Spawn("abrams", new Vector3(0f, 0f, distance), TeamIndex.Monster);
        billy.inputBank.aimDirection = (foe.mainHurtBox.center - billy.inputBank.aimOrigin).normalized;
        return (billy, foe);
    }

    static EntityStates.EntityState State(CharacterBody body, string machine) => EntityStateMachine.FindByCustomName(body.gameObject, machine).state;

    static bool Stunned(CharacterBody body) => State(body, "Body") is EntityStates.StunState;

    // The slot's button held for one frame: the body's main state uses the slot's skill, as the body reports.
    static void Press(GenericSkill slot, ref InputBankTest.ButtonState key)
    {
        GenericSkill used = null;
        System.Action<GenericSkill> seen = s => used = s;
        slot.characterBody.onSkillActivatedServer += seen;
        Started.Press(ref key);
        slot.characterBody.onSkillActivatedServer -= seen;
        Assert.Same(slot, used);
    }

    // Biquette's first bullet goes dead centre onto the enemy far down the aim, at the least share past the falloff's
    // end; held, the next walk the eight points around the crosshair, so at that range they go past it.
    [Fact]
    public void Gun_TheFirstBulletGoesDeadCentre_AtTheLeastShareBeyondTheFalloff()
    {
        var (billy, foe) = Pair(60f);
        var gun = Survivors.RowFor(billy.skillLocator.primary);
        billy.inputBank.skill1.PushState(true);
        Loop.Step();
        Assert.IsType<GunAuto>(State(billy, "Weapon"));
        Steps(gun.Interval * 8f);
        billy.inputBank.skill1.PushState(false);
        Assert.IsType<GunAuto>(State(billy, "Weapon"));
        Assert.True(gun.ClipSize - billy.GetComponent<HeroRuntime>().Ammo >= 8);
        Assert.Equal(Hit(billy, foe, gun.DamagePct * gun.FalloffMinPct / 100f), Assert.Single(Hits(foe)), 1);
    }

    [Fact]
    public void Bat_GroundSwingsHitTheArcInFront_TheThirdIsTheHeavy_APauseStartsOver_EachHitReloadsTheGun()
    {
        Floor();
        var (billy, foe) = Pair(3f);
        var bat = Survivors.RowFor(billy.skillLocator.secondary);
        var gun = Survivors.RowFor(billy.skillLocator.primary);
        var rt = billy.GetComponent<HeroRuntime>();
        rt.Ammo = 0;
        Steps(0.1f);

        Press(billy.skillLocator.secondary, ref billy.inputBank.skill2);
        Assert.IsType<BatCombo>(State(billy, "Weapon"));
        Steps(bat.Duration);
        Assert.Equal(Hit(billy, foe, bat.DamagePct), Taken(foe), 1);
        Assert.Equal(Mathf.RoundToInt(gun.ClipSize * bat.RefillPct / 100f), rt.Ammo);
        Press(billy.skillLocator.secondary, ref billy.inputBank.skill2);
        Steps(bat.Duration + bat.Interval); // a pause longer than the row's Interval starts the combo over
        for (int swing = 0; swing < 3; swing++)
        {
            Press(billy.skillLocator.secondary, ref billy.inputBank.skill2);
            Steps(bat.Duration);
        }
        var pcts = new[] { bat.DamagePct, bat.DamagePct, bat.DamagePct, bat.DamagePct, bat.SplashPct };
        Assert.Equal(pcts.Select(p => Hit(billy, foe, p)), Hits(foe), new Tolerance());
    }

    // In the air the swing closes on the enemy, deals double and keeps it up; a jump after both jumps are spent dodges
    // the hero along the aim, hurting the enemy it passes through.
    [Fact]
    public void Bat_InTheAirSnapsOntoTheEnemyDoublesAndKeepsItUp_AJumpPastBothJumpsDodges()
    {
        var (billy, foe) = Pair(8f);
        var bat = Survivors.RowFor(billy.skillLocator.secondary);
        Press(billy.skillLocator.secondary, ref billy.inputBank.skill2);
        Steps(bat.Duration);
        Assert.Equal(Hit(billy, foe, bat.DamagePct * bat.AirMult), Assert.Single(Hits(foe)), 1);
        Assert.True(billy.transform.position.z - Origin.z > 4f);
        Assert.True(DlrLift.Floating(foe));
        Assert.True(billy.GetComponent<HeroRuntime>().HangLeft > 0f);

        Floor();
        var jumper = Spawn("billy", new Vector3(30f, 0f, 0f));
        Steps(0.5f);
        var hero = Sheet.Hero("billy");
        CharacterBody passed = null;
        for (int jump = 0; jump <= jumper.maxJumpCount; jump++)
        {
            if (jump == jumper.maxJumpCount) passed = Spawn("abrams", jumper.transform.position - Origin + new Vector3(0f, 0f, 4f), TeamIndex.Monster);
            jumper.inputBank.jump.PushState(true);
            Loop.Step();
            jumper.inputBank.jump.PushState(false);
            Steps(0.15f);
        }
        Assert.IsType<BillyDodge>(State(jumper, "Body"));
        Steps(hero.DodgeTime);
        Assert.True(jumper.transform.position.z - Origin.z > hero.DodgeDistance * 0.8f);
        Assert.Equal(Hit(jumper, passed, hero.DodgePct), Assert.Single(Hits(passed)), 1); // the enemy it passes through
    }

    // At high attack speed the airborne swing outlasts its long snap to a far enemy and still lands its blow.
    [Fact]
    public void Bat_InTheAirAtHighAttackSpeed_TheSwingLastsUntilItsSnappedHit()
    {
        var (billy, foe) = Pair(12.5f);
        var bat = Survivors.RowFor(billy.skillLocator.secondary);
        billy.baseAttackSpeed = 2.5f;
        billy.MarkAllStatsDirty();
        Loop.Step();
        Press(billy.skillLocator.secondary, ref billy.inputBank.skill2);
        Assert.IsType<BatCombo>(State(billy, "Weapon"));
        Steps(bat.Duration);
        Assert.Equal(Hit(billy, foe, bat.DamagePct * bat.AirMult), Assert.Single(Hits(foe)), 1);
    }

    // On the ground the locked enemy takes the blow, is stunned and knocked back, and the shockwave hits those around;
    // from the air he drives straight down and everyone in the radius is slammed.
    [Fact]
    public void Bashdown_OnTheGroundStunsAndKnocksBackTheLocked_FromTheAirDrivesDownAndSlamsAround()
    {
        Floor();
        var (billy, foe) = Pair(3f);
        var near = Spawn("abrams", new Vector3(-3f, 0f, 0f), TeamIndex.Monster);
        var bash = Survivors.RowFor(billy.skillLocator.utility);
        Steps(0.1f);
        Press(billy.skillLocator.utility, ref billy.inputBank.skill3);
        Assert.IsType<Bashdown>(State(billy, "Body"));
        Steps(bash.MinDuration + 0.05f);
        Assert.Equal(Hit(billy, foe, bash.DamagePct), Assert.Single(Hits(foe)), 1);
        Assert.Equal(Hit(billy, near, bash.SplashPct), Assert.Single(Hits(near)), 1);
        Assert.True(Stunned(foe));
        Assert.True(foe.transform.position.z - Origin.z > 3.5f);

        var flyer = Spawn("billy", new Vector3(40f, 4f, 0f));
        var under = Spawn("abrams", new Vector3(40f, 0f, 1f), TeamIndex.Monster);
        var aside = Spawn("abrams", new Vector3(46f, 0f, 0f), TeamIndex.Monster);
        var high = Spawn("abrams", new Vector3(34f, 4f, 0f), TeamIndex.Monster);
        flyer.inputBank.aimDirection = (under.corePosition - flyer.corePosition).normalized;
        Press(flyer.skillLocator.utility, ref flyer.inputBank.skill3);
        Loop.Step(); // the bashdown goes on the main state's own machine as that frame ends, so it drives down on the next
        Assert.Equal(Mathf.Min(under.healthComponent.fullHealth, Hit(flyer, under, bash.DamagePct * bash.AirMult)), Assert.Single(Hits(under)), 1);
        Assert.Equal(Hit(flyer, aside, bash.DamagePct), Assert.Single(Hits(aside)), 1);
        Assert.True(Stunned(aside));
        // The one in the air is chained, hurt the chain's share more, and dragged down with him.
        Assert.Equal(new[] { bash.DamagePct * bash.ChainPct / 100f, bash.DamagePct }.Select(p => Hit(flyer, high, p)), Hits(high), new Tolerance());
        Assert.True(DlrLift.Dragged(high, flyer));
        Steps(0.5f);
        Assert.True(flyer.characterMotor.isGrounded && high.characterMotor.isGrounded);
        Assert.IsNotType<Bashdown>(State(flyer, "Body"));
    }

    // The ram charges into the enemy ahead, then chains every grounded enemy around into a float while he rises with
    // them; the connecting ram halves the cooldown.
    [Fact]
    public void RisingRam_ChargesIntoTheEnemy_AndHaulsTheGroundedAroundIntoAFloatWithHim()
    {
        Floor();
        var (billy, foe) = Pair(10f);
        var side = Spawn("abrams", new Vector3(5f, 0f, 10f), TeamIndex.Monster);
        var ram = Survivors.RowFor(billy.skillLocator.special);
        Steps(0.1f);
        Press(billy.skillLocator.special, ref billy.inputBank.skill4);
        Assert.IsType<RisingRam>(State(billy, "Body"));
        for (int i = 0; i < 120 && !(State(billy, "Body") is RamRise); i++) Loop.Step();
        Assert.IsType<RamRise>(State(billy, "Body"));
        Assert.InRange(billy.skillLocator.special.cooldownRemaining, 0.1f, ram.Cooldown * (1f - ram.HitRefund));
        Assert.Equal(new[] { ram.DamagePct, ram.DamagePct * ram.ChainPct / 100f }.Select(p => Hit(billy, foe, p)), Hits(foe), new Tolerance());
        Assert.Equal(Hit(billy, side, ram.DamagePct * ram.ChainPct / 100f), Assert.Single(Hits(side)), 1);
        Steps(ram.MinDuration + 0.1f);
        Assert.True(billy.transform.position.y - Origin.y > ram.LaunchHeight * 0.8f);
        Assert.True(side.transform.position.y - Origin.y > ram.LaunchHeight * 0.8f);
        Assert.True(DlrLift.Floating(foe) && Stunned(foe));

        var jumper = Spawn("billy", new Vector3(-30f, 5f, 0f));
        Press(jumper.skillLocator.special, ref jumper.inputBank.skill4); // ground only: refused in the air, stock given back
        Loop.Step();
        Assert.IsType<EntityStates.GenericCharacterMain>(State(jumper, "Body"));
        Assert.Equal(jumper.skillLocator.special.maxStock, jumper.skillLocator.special.stock);
    }

    // The chains haul every enemy in the radius into the air, then slam them into the floor, hit and stunned; a boss
    // takes the chains left over, up to BossMult, where it stands.
    [Fact]
    public void ChainGang_HaulsTheEnemiesAroundUp_ThenSlamsAndStunsThem()
    {
        Floor();
        var (billy, foe) = Pair(8f);
        var row = Sheet.Skill("billy_chains");
        var boss = Spawn("abrams", new Vector3(-10f, 0f, 0f), TeamIndex.Monster);
        boss.isChampion = true;
        boss.baseMaxHealth = 100f * Hit(billy, boss, row.DamagePct);
        boss.RecalculateStats();
        boss.healthComponent.health = boss.healthComponent.fullHealth;
        Steps(0.1f);
        Assert.True(DeadlockOfRain.Equipment.Fire(billy, row));
        Loop.Step();
        Assert.IsType<UltChains>(State(billy, Survivors.MachineFor(row.Kind)));
        Steps(row.MinDuration);
        Assert.True(foe.transform.position.y - Origin.y > row.LaunchHeight * 0.8f);
        Assert.Equal(Origin.y, boss.footPosition.y, 1); // a boss is slammed where it stands
        Assert.Empty(Hits(foe));
        Steps(row.Duration - row.MinDuration + 0.1f);
        Assert.Equal(Hit(billy, foe, row.DamagePct), Assert.Single(Hits(foe)), 1);
        Assert.Equal(Enumerable.Repeat(Hit(billy, boss, row.DamagePct), (int)row.BossMult), Hits(boss), new Tolerance());
        Assert.True(Stunned(foe) && Stunned(boss));
        Steps(1f);
        Assert.True(foe.characterMotor.isGrounded);
        Assert.IsNotType<UltChains>(State(billy, Survivors.MachineFor(row.Kind)));
    }

    sealed class Tolerance : IEqualityComparer<float>
    {
        public bool Equals(float a, float b) => Mathf.Abs(a - b) < 0.1f;
        public int GetHashCode(float f) => 0;
    }
}
