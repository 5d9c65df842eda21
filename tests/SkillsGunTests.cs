using System.Collections.Generic;
using System.Linq;
using DeadlockOfRain;
using RoR2;
using UnityEngine;
using Xunit;
using static Started;

// The heroes' gun, melee, movement and thrown skill states, entered on an instantiated hero body as the player enters them:
// the skill's button pressed on the body's input bank, and the body's main state using the slot's skill (putting the
// skill def's state on the body's state machine), against a hero of the other team.
// Each test's bodies stand far from the others' (at Origin) and are taken away after it.
[Collection("start")]
public class SkillsGunTests : System.IDisposable
{
    static readonly Vector3 Origin = new Vector3(400f, 1000f, 0f);
    readonly List<GameObject> spawned = new List<GameObject>();
    Hosted hosted;

    // The damage each body took, hit by hit, as the game reports it.
    readonly List<DamageReport> reports = new List<DamageReport>();

    public SkillsGunTests(Started start) => GlobalEventManager.onServerDamageDealt += Tally;

    void Tally(DamageReport r) => reports.Add(r);

    List<float> Hits(CharacterBody body) => reports.FindAll(r => r.victimBody == body).ConvertAll(r => r.damageDealt);

    float Taken(CharacterBody body) => Hits(body).Sum();

    public void Dispose()
    {
        GlobalEventManager.onServerDamageDealt -= Tally;
        foreach (var o in spawned) if (o) Object.Destroy(o);
        hosted?.Dispose();
    }

    CharacterBody Spawn(string hero, Vector3 at, TeamIndex team = TeamIndex.Player)
    {
        var go = Object.Instantiate(Survivors.Bodies[hero], Origin + at, Quaternion.identity);
        go.SetActive(true);
        go.GetComponent<TeamComponent>().teamIndex = team;
        var body = go.GetComponent<CharacterBody>();
        body.baseCrit = 0f; // no crit rolls: each hit deals its row's damage
        spawned.Add(go);
        Loop.Step();
        return body;
    }

    // The shooter (at a side offset, to keep apart from a test's other pairs) aiming at a target of the other team
    // straight ahead.
    (CharacterBody shooter, CharacterBody target) Pair(string hero, string target, float distance, float side = 0f)
    {
        var s = Spawn(hero, new Vector3(side, 0f, 0f));
        var t = Spawn(target, new Vector3(side, 0f, distance), TeamIndex.Monster);
        s.inputBank.aimDirection = (t.mainHurtBox.center - s.inputBank.aimOrigin).normalized;
        return (s, t);
    }

    // World ground under the body's feet, wide enough for the test's moves.
    void Floor(CharacterBody body) => spawned.Add(Ground(body.footPosition));

    static float Ahead(CharacterBody body) => (body.transform.position - Origin).z;

    // A hosted game for the server-side hits and buffs: the server listening; only what this made is taken down again.
    sealed class Hosted : System.IDisposable
    {
        readonly bool listen = !UnityEngine.Networking.NetworkServer.active;

        public Hosted() { if (listen) UnityEngine.Networking.NetworkServer.Listen(0); }

        public void Dispose()
        {
            if (listen) UnityEngine.Networking.NetworkServer.Shutdown();
        }
    }

    void Host() => hosted ??= new Hosted();

    [Fact]
    public void AutoGun_HeldFiresRowDamageEachInterval_ReloadsWhenTheMagazineEmpties()
    {
        var (haze, target) = Pair("haze", "abrams", 10f);
        var row = Survivors.RowFor(haze.skillLocator.primary);
        var rt = haze.GetComponent<HeroRuntime>();
        haze.inputBank.skill1.PushState(true);
        Loop.Step();
        Assert.IsType<DeadlockOfRain.States.GunAuto>(Weapon(haze));
        Assert.Equal(Hit(haze, target, row.DamagePct), Taken(target), 1);
        Assert.Equal((int)row.ClipSize - 1, rt.Ammo);
        int frames = 0;
        for (; rt.Ammo == (int)row.ClipSize - 1 && frames < 60; frames++) Loop.Step();
        Assert.InRange(frames / 60f, row.Interval, row.Interval + 1f / 60f);
        for (frames = 0; !rt.Reloading && frames < 600; frames++) Loop.Step();
        Assert.Equal(0, rt.Ammo);
        Assert.True(rt.Reloading);
        haze.inputBank.skill1.PushState(false);
        Steps(row.ReloadTime / haze.attackSpeed + 0.1f);
        Assert.IsType<EntityStates.Idle>(Weapon(haze));
        Assert.False(rt.Reloading);
        Assert.Equal((int)row.ClipSize, rt.Ammo);
    }

    [Fact]
    public void BurstGun_OneTriggerFiresTheRowsBurst_ShotgunFiresItsPellets()
    {
        var (seven, target) = Pair("seven", "haze", 5f);
        var row = Survivors.RowFor(seven.skillLocator.primary);
        seven.inputBank.skill1.PushState(true);
        Loop.Step();
        Assert.IsType<DeadlockOfRain.States.GunBurst>(Weapon(seven));
        Steps(row.Interval * 0.9f);
        seven.inputBank.skill1.PushState(false);
        Assert.Equal((int)row.ClipSize - (int)row.Burst, seven.GetComponent<HeroRuntime>().Ammo);
        Assert.Equal(row.Burst * Hit(seven, target, row.DamagePct), Taken(target), 1);
        Steps(row.Interval);
        Assert.IsType<EntityStates.Idle>(Weapon(seven));

        var (abrams, wall) = Pair("abrams", "abrams", 2f, 20f);
        var gun = Survivors.RowFor(abrams.skillLocator.primary);
        abrams.inputBank.skill1.PushState(true);
        Loop.Step();
        Assert.IsType<DeadlockOfRain.States.GunShotgun>(Weapon(abrams));
        Assert.Equal((int)gun.ClipSize - 1, abrams.GetComponent<HeroRuntime>().Ammo);
        Assert.Equal(gun.Pellets * Hit(abrams, wall, gun.DamagePct), Taken(wall), 1);
    }

    [Fact]
    public void FullAuto_RefillsTheEmptiedGun_FiresFaster_AndReloadsOnTheLastRoundAtTheUnbuffedSpeed()
    {
        Host();
        var wraith = Spawn("wraith", Vector3.zero);
        var gun = Survivors.RowFor(wraith.skillLocator.primary);
        var rt = wraith.GetComponent<HeroRuntime>();
        rt.Ammo = 0;
        float speed = wraith.attackSpeed;
        Press(ref wraith.inputBank.skill4);
        Assert.Equal(0, wraith.skillLocator.special.stock);
        Steps(Survivors.RowFor(wraith.skillLocator.special).Duration + 0.05f);
        Assert.Equal((int)gun.ClipSize, rt.Ammo);
        Assert.True(DeadlockOfRain.States.GunState.FullAutoOn(wraith));
        float add = Sheet.Buff(DeadlockOfRain.States.GunState.FullAutoBuff).AttackSpeedAdd;
        Assert.Equal(speed * (1f + add), wraith.attackSpeed, 3);

        wraith.inputBank.skill1.PushState(true);
        Loop.Step();
        Assert.IsType<DeadlockOfRain.States.GunAuto>(Weapon(wraith));
        for (int i = 0; i < 600 && rt.Ammo > 0; i++) Loop.Step();
        Assert.True(rt.Reloading); // at once on the last round, not on the next trigger
        wraith.inputBank.skill1.PushState(false);
        for (int i = 0; i < 600 && rt.Reloading; i++) Loop.Step();
        Assert.Equal(gun.ReloadTime / speed, rt.LastReloadTook, 1);
    }

    [Fact]
    public void Movement_ChargeRunsIntoTheTarget_HaymakerRushesAndPunches_FlameDashSpeedsAlong()
    {
        Host();
        var (abrams, target) = Pair("abrams", "haze", 8f);
        var charge = Survivors.RowFor(abrams.skillLocator.utility);
        Press(ref abrams.inputBank.skill3);
        Assert.Equal(0, abrams.skillLocator.utility.stock);
        Steps(0.5f);
        Assert.True(Ahead(abrams) > charge.Speed * 0.4f);
        Assert.Equal(Mathf.Min(target.healthComponent.fullHealth, Hit(abrams, target, charge.DamagePct)), Taken(target), 1);

        (abrams, target) = Pair("abrams", "haze", 12f, 20f);
        var haymaker = Survivors.RowFor(abrams.skillLocator.special);
        Press(ref abrams.inputBank.skill4);
        Assert.Equal(0, abrams.skillLocator.special.stock);
        Steps(haymaker.Interval + 12f / haymaker.Speed + 0.1f);
        Assert.True(Ahead(abrams) > 6f);
        Assert.True(Taken(target) > 0f);

        var infernus = Spawn("infernus", new Vector3(40f, 0f, 0f));
        Floor(infernus);
        var dash = Survivors.RowFor(infernus.skillLocator.utility);
        Press(ref infernus.inputBank.skill3);
        Assert.Equal(0, infernus.skillLocator.utility.stock);
        Steps(0.5f);
        Assert.True(Ahead(infernus) >= infernus.moveSpeed * dash.MoveSpeedMult * 0.45f);
    }

    // The shooter holds the trigger for one frame: its main state fires one shot of its primary.
    static void Shoot(CharacterBody shooter) => Press(ref shooter.inputBank.skill1);

    [Fact]
    public void PatternGuns_EachPelletHits_GooGunsBoltSplatsOnTheTarget()
    {
        Host();
        float side = 0f;
        foreach (var hero in new[] { "mokrill", "ratking" })
        {
            var (shooter, target) = Pair(hero, "abrams", 3f, side += 20f);
            var gun = Survivors.RowFor(shooter.skillLocator.primary);
            Shoot(shooter);
            int pellets = gun.Pattern == "krill" ? 4 : (int)gun.Pellets;
            Assert.Equal(pellets * Hit(shooter, target, gun.DamagePct), Taken(target), 1);
        }

        var (viscous, mark) = Pair("viscous", "abrams", 10f, side + 20f);
        var goo = Survivors.RowFor(viscous.skillLocator.primary);
        Shoot(viscous);
        Assert.Equal(0f, Taken(mark));
        Steps(10f / goo.Speed + 0.05f);
        Assert.Equal(Hit(viscous, mark, goo.DamagePct), Taken(mark), 1);
        Assert.True(Buffs.Count(mark, goo.Buff) > 0);
    }

    [Fact]
    public void Melee_PlacedPunchLandsOnTheMark_PhantomStrikeCutsFromBehindTheTarget()
    {
        Host();
        var (viscous, target) = Pair("viscous", "abrams", 8f);
        var punch = Survivors.RowFor(viscous.skillLocator.special);
        Press(ref viscous.inputBank.skill4);
        Assert.IsType<DeadlockOfRain.States.PlacePunch>(Weapon(viscous));
        viscous.inputBank.skill1.PushState(true);
        Loop.Step();
        Assert.IsType<DeadlockOfRain.States.PunchStrike>(Weapon(viscous));
        viscous.inputBank.skill1.PushState(false); // held on, the gun would fire once the punch is done
        Steps(punch.Duration + 0.05f);
        Assert.Equal(Hit(viscous, target, punch.DamagePct), Taken(target), 1);

        var (haze, mark) = Pair("haze", "abrams", 10f, 20f);
        var strike = Survivors.RowFor(haze.skillLocator.special);
        Press(ref haze.inputBank.skill4);
        Assert.IsType<DeadlockOfRain.States.PhantomStrike>(EntityStateMachine.FindByCustomName(haze.gameObject, "Body").state);
        Assert.True(Ahead(haze) > 10f);
        Steps(strike.Duration);
        // Each cut puts the row's BuffStacks on the target; the cut that brings them to the buff's TriggerStacks sets
        // off its trigger hit as well.
        Assert.Equal((int)strike.Burst + 1, Hits(mark).Count);
        Assert.Equal(Hit(haze, mark, strike.DamagePct), Hits(mark)[0], 1);
    }

    [Fact]
    public void Ground_BannerLeapLandsOnTheAimedEnemyAndSlams_BurrowTravelsHiddenAndBurstsOut()
    {
        Host();
        var (ratking, target) = Pair("ratking", "abrams", 15f);
        Floor(ratking);
        var leap = Survivors.RowFor(ratking.skillLocator.special);
        Press(ref ratking.inputBank.skill4);
        Assert.Equal(0, ratking.skillLocator.special.stock);
        Steps(leap.MinDuration + 0.2f);
        Assert.False(ratking.characterMotor.isGrounded);
        Steps(leap.Duration);
        Assert.True(ratking.characterMotor.isGrounded);
        Assert.True(Ahead(ratking) > 15f / 2f);
        Assert.Single(Hits(target));

        var mokrill = Spawn("mokrill", new Vector3(20f, 0f, 0f));
        var enemy = Spawn("abrams", new Vector3(20f, 0f, 12f), TeamIndex.Monster);
        var burrow = Survivors.RowFor(mokrill.skillLocator.utility);
        var model = mokrill.modelLocator.modelTransform.GetComponent<CharacterModel>();
        Press(ref mokrill.inputBank.skill3);
        Assert.Equal(0, mokrill.skillLocator.utility.stock);
        mokrill.inputBank.moveVector = Vector3.forward;
        Steps(1f);
        Assert.True(model.invisibilityCount > 0);
        Assert.True(mokrill.characterMotor.isGrounded);
        Assert.True(Ahead(mokrill) > mokrill.moveSpeed * 0.4f);
        for (int i = 0; i < 300 && Ahead(mokrill) < 12f; i++) Loop.Step();
        mokrill.inputBank.moveVector = Vector3.zero;
        mokrill.inputBank.skill3.PushState(true);
        Loop.Step();
        Assert.IsType<DeadlockOfRain.States.BurrowPop>(EntityStateMachine.FindByCustomName(mokrill.gameObject, "Body").state);
        Assert.Equal(0, model.invisibilityCount);
        Steps(0.2f);
        Assert.Equal(Hit(mokrill, enemy, burrow.DamagePct), Assert.Single(Hits(enemy)), 1);
        Assert.True(enemy.characterMotor.velocity.y > 0f); // the burst knocks it up
    }

    [Fact]
    public void TagTeam_SendsTheKrillAway_AndTheGunPunchesInItsPlace()
    {
        Host();
        var (mokrill, target) = Pair("mokrill", "abrams", 4f);
        var gun = Survivors.RowFor(mokrill.skillLocator.primary);
        Press(ref mokrill.inputBank.skill4);
        Assert.Equal(0, mokrill.skillLocator.special.stock);
        Steps(0.55f);
        Assert.True(HeroRuntime.Melee(mokrill));
        int before = Hits(target).Count;
        Shoot(mokrill);
        Assert.Equal(before + 1, Hits(target).Count);
        Assert.Equal(Hit(mokrill, target, gun.MeleePct), Hits(target)[before], 1);
        Assert.Equal((int)gun.ClipSize, mokrill.GetComponent<HeroRuntime>().Ammo); // a punch spends no round
    }

    [Fact]
    public void MindPort_AimedAtTheGroundAhead_CommitsOnAKeyAndTravelsThere()
    {
        var wraith = Spawn("wraith", Vector3.zero);
        Floor(wraith);
        var spot = wraith.footPosition + new Vector3(0f, 0f, 12f);
        wraith.inputBank.aimDirection = (spot - wraith.inputBank.aimOrigin).normalized;
        var port = Survivors.RowFor(wraith.skillLocator.utility);
        Press(ref wraith.inputBank.skill3);
        Assert.IsType<DeadlockOfRain.States.MindPort>(Weapon(wraith));
        Steps(port.MinDuration + 0.05f);
        Assert.True(Ahead(wraith) < 0.5f);
        wraith.inputBank.skill1.PushState(true);
        Loop.Step();
        wraith.inputBank.skill1.PushState(false);
        Assert.IsType<DeadlockOfRain.States.MindTravel>(EntityStateMachine.FindByCustomName(wraith.gameObject, "Weapon").state);
        Steps(Mathf.Max(port.Interval, DeadlockOfRain.States.MindTravel.MinTime) + 0.2f);
        // Where the aim's sphere first meets the ground, short of the spot at so low an angle.
        Assert.InRange(Ahead(wraith), 3f, 12f);
        Assert.Equal(spot.y, wraith.footPosition.y, 1);
    }

    [Fact]
    public void Throws_PiercingDaggerHitsEachEnemyInLineOnce_OrbTicksOnWhatItPasses()
    {
        Host();
        var (haze, first) = Pair("haze", "abrams", 8f);
        var second = Spawn("abrams", new Vector3(0f, 0f, 14f), TeamIndex.Monster);
        var dagger = Survivors.RowFor(haze.skillLocator.secondary);
        Press(ref haze.inputBank.skill2);
        Assert.Equal(0, haze.skillLocator.secondary.stock);
        Steps(dagger.Duration + 14f / dagger.Speed + 0.1f);
        Assert.Equal(Hit(haze, first, dagger.DamagePct), Assert.Single(Hits(first)), 1);
        Assert.Equal(Hit(haze, second, dagger.DamagePct), Assert.Single(Hits(second)), 1);

        var (seven, target) = Pair("seven", "abrams", 6f, 20f);
        var orb = Survivors.RowFor(seven.skillLocator.secondary);
        Press(ref seven.inputBank.skill2);
        Assert.Equal(0, seven.skillLocator.secondary.stock);
        Steps(orb.Duration * 0.4f + 1f);
        Assert.True(Hits(target).Count >= (int)(1f / orb.Interval));
        Assert.Equal(Hit(seven, target, orb.DamagePct), Hits(target)[0], 1);
    }

    [Fact]
    public void Lob_HeldArcThrowsOnThePrimaryKey_AndBurstsOnTheEnemy()
    {
        Host();
        var (infernus, target) = Pair("infernus", "abrams", 6f);
        var lob = Survivors.RowFor(infernus.skillLocator.secondary);
        Press(ref infernus.inputBank.skill2);
        Assert.IsType<DeadlockOfRain.States.ThrowLob>(Weapon(infernus));
        Steps(0.2f);
        Assert.Empty(Hits(target));
        infernus.inputBank.skill1.PushState(true);
        Loop.Step();
        infernus.inputBank.skill1.PushState(false);
        Assert.IsType<DeadlockOfRain.States.LobThrow>(Weapon(infernus));
        Steps(lob.Duration + 6f / lob.Speed + 0.2f);
        Assert.Equal(Hit(infernus, target, lob.DamagePct), Hits(target)[0], 1);
    }

    [Fact]
    public void Splatter_LobsItsRoundsIntoAPuddle_ThatTheGunDrawsFromFirst()
    {
        Host();
        var (viscous, target) = Pair("viscous", "abrams", 5f);
        Floor(viscous);
        var splatter = Survivors.RowFor(viscous.skillLocator.secondary);
        var rt = viscous.GetComponent<HeroRuntime>();
        viscous.inputBank.aimDirection = (target.footPosition - viscous.inputBank.aimOrigin).normalized; // at the enemy's feet
        Press(ref viscous.inputBank.skill2);
        Assert.IsType<DeadlockOfRain.States.ThrowSplatter>(Weapon(viscous));
        viscous.inputBank.skill1.PushState(true);
        Loop.Step();
        viscous.inputBank.skill1.PushState(false);
        Steps(splatter.Duration + 0.5f);
        Assert.Equal(Hit(viscous, target, splatter.DamagePct), Hits(target)[0], 1);
        Assert.Equal((int)splatter.PuddleAmmo, rt.Extra);
        int clip = rt.Ammo;
        Assert.Equal((int)Survivors.RowFor(viscous.skillLocator.primary).ClipSize - (int)splatter.AmmoCost, clip);
        Shoot(viscous);
        Assert.Equal(clip, rt.Ammo);
        Assert.Equal((int)splatter.PuddleAmmo - 1, rt.Extra);
    }

    [Fact]
    public void Blasts_StaticChargeSticksToTheEnemyAndBurstsAfterItsDelay_SandWaveRunsIntoTheEnemyAhead()
    {
        Host();
        var (seven, target) = Pair("seven", "abrams", 10f);
        var charge = Survivors.RowFor(seven.skillLocator.utility);
        Press(ref seven.inputBank.skill3);
        Assert.Equal(0, seven.skillLocator.utility.stock);
        Steps(charge.Duration - 0.1f);
        Assert.Empty(Hits(target));
        Steps(0.2f);
        Assert.Equal(Hit(seven, target, charge.DamagePct), Assert.Single(Hits(target)), 1);

        var (mokrill, enemy) = Pair("mokrill", "abrams", 8f, 20f);
        Floor(mokrill);
        var wave = Survivors.RowFor(mokrill.skillLocator.secondary);
        Press(ref mokrill.inputBank.skill2);
        Assert.Equal(0, mokrill.skillLocator.secondary.stock);
        Steps(wave.MinDuration + 8f / wave.Speed + 0.2f);
        Assert.Equal(Hit(mokrill, enemy, wave.DamagePct), Assert.Single(Hits(enemy)), 1);
    }

    [Fact]
    public void SmokeBomb_CloaksTheBody_UntilItsGunFires()
    {
        Host();
        var (haze, target) = Pair("haze", "abrams", 10f);
        Press(ref haze.inputBank.skill3);
        Assert.Equal(0, haze.skillLocator.utility.stock);
        Assert.True(Buffs.Count(haze, "smoke") > 0);
        Assert.True(haze.hasCloakBuff);
        Shoot(haze);
        Assert.Equal(0, Buffs.Count(haze, "smoke"));
        Assert.False(haze.hasCloakBuff);
    }

    [Fact]
    public void ScrapGrenade_ThrownOnTheKey_BlastsThreeTimesOnTheEnemy()
    {
        Host();
        var (ratking, target) = Pair("ratking", "abrams", 6f);
        Floor(ratking);
        ratking.inputBank.aimDirection = (target.footPosition - ratking.inputBank.aimOrigin).normalized;
        var scrap = Survivors.RowFor(ratking.skillLocator.secondary);
        Press(ref ratking.inputBank.skill2);
        Assert.IsType<DeadlockOfRain.States.ThrowScrap>(Weapon(ratking));
        Steps(0.2f);
        ratking.inputBank.skill1.PushState(true);
        Loop.Step();
        ratking.inputBank.skill1.PushState(false);
        Steps(4f);
        Assert.Equal(3, Hits(target).Count);
        Assert.Equal(Hit(ratking, target, scrap.DamagePct), Hits(target)[0], 1);
    }
}
