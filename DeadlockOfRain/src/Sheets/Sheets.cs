/*
 * Static tables of game data as public classes, one class per kind of row, each exposing its rows
 * through a static All array that is built with object initializers when the class is first used.
 * Rows in different tables are linked only by string ids: skill rows name their owner through
 * Enemy, and the drop and test-scene rows list enemy ids in Enemies, all matching EnemyRow.Id
 * values. The file holds no lookup or validation code, so keeping those ids consistent is left to
 * whoever reads the arrays. The literal "none" stands in many string fields where a row has no
 * value.
 */
using System;

namespace DeadlockOfRain.Sheets {
  /// <summary>
  /// Row type with an id, a display name, an image string and a float sort position.
  /// </summary>
  public sealed class TeaserRow {
    public String Id;
    public String DisplayName;
    public String ImageSmall;
    public Single SortPosition;

    /// <summary>
    /// Holds zero rows, so any loop over TeaserRow.All does nothing, and indexing it throws.
    /// </summary>
    public static readonly TeaserRow[] All = new TeaserRow[0];
  }

  /// <summary>
  /// One row per enemy type, with asset paths, model and mesh names, combat numbers, animation clip
  /// names, sounds and text.
  /// </summary>
  public sealed class EnemyRow {
    public String Id;
    public String Name;
    public String Family;
    public Boolean LocalOnly;
    public String CloneBody;
    public String CloneMaster;
    public String CostFrom;
    public Single CostMult;
    public Single WeightMult;
    /// <summary>
    /// In each row, Models and Vmdls hold two entries in the same order, amber first and sapphire
    /// second, so equal indexes pair a model name with its path.
    /// </summary>
    public String[] Models;
    public String[] Vmdls;
    public String[] Meshes;
    public Single SourceHeight;
    public Single Width;
    public Single SizeMult;
    public Single Health;
    public Single HealthLvl;
    public Single Damage;
    public Single DamageLvl;
    public Single Speed;
    public Single Armor;
    public Single StaggerPct;
    public Single KeepMin;
    public Single KeepMax;
    public Single FleeRange;
    public String Idle;
    public String RunN;
    public String RunS;
    public String RunE;
    public String RunW;
    public String JumpAir;
    public String Flinch;
    /// <summary>
    /// These three names also appear at the end of each row's Meshes list.
    /// </summary>
    public String[] HealthMeshes;
    public String[] VertexColorMaterials;
    /// <summary>
    /// Each entry is a comma-separated triple of decimals stored as text, one per model. Nothing in
    /// this file parses it.
    /// </summary>
    public String[] LookTints;
    public String SpawnClip;
    public String MuzzleBone;
    public Single MuzzleRaise;
    /// <summary>
    /// Every row here holds the single entry "none", not an empty array.
    /// </summary>
    public String[] RagdollBones;
    public Single CorpseTime;
    public Single SinkTime;
    public String SpawnSound;
    public String DeathSound;
    public String Subtitle;
    public String Lore;
    /// <summary>
    /// The Id values trooper_melee, trooper_ranged and trooper_medic are the keys that the other
    /// tables use. readonly only stops the array reference from being replaced; its elements and
    /// their public fields can still be changed. The medic's Health and HealthLvl (140, 42) are
    /// seven eighths of the other two rows' 160 and 48. Its Damage and DamageLvl (6, 1.2) are half
    /// of theirs (12, 2.4). Its WeightMult of 0.40 is 0.4 times the 1.0 used by the others. The
    /// ranged and medic rows set KeepMin 15 and KeepMax 30, the same as the MinRange and MaxRange
    /// of their secondary skill rows, while the melee row sets both to 0.
    /// </summary>
    public static readonly EnemyRow[] All = new EnemyRow[]{
    new EnemyRow{Id="trooper_melee",Name="Melee Trooper",Family="troopers",
    LocalOnly=true,
    CloneBody="RoR2/Base/Beetle/BeetleBody.prefab",
    CloneMaster="RoR2/Base/Beetle/BeetleMaster.prefab",
    CostFrom="RoR2/Base/Beetle/cscBeetle.asset",
    CostMult=1.25f,WeightMult=1.0f,
    Models=new String[]{"amber_trooper_01_melee", "sapphire_trooper_01_melee"},
    Vmdls=new String[]{"models/npc_units/troopers/amber_trooper_01_melee/amber_trooper_01_melee.vmdl",
                       "models/npc_units/troopers/sapphire_trooper_01_melee/sapphire_trooper_01_melee.vmdl"},
    Meshes=new String[]{"amber_trooper_01_melee_model", "sapphire_trooper_01_model", "head_health_high", "head_health_mid", "head_health_low"},
    SourceHeight=2.128f,Width=0.40f,SizeMult=1.5f,
    Health=160,HealthLvl=48,Damage=12,DamageLvl=2.4f,
    Speed=6,Armor=0,StaggerPct=0.15f,
    KeepMin=0,KeepMax=0,FleeRange=0,
    Idle="primary_idle_has_target",
    RunN="has_target_run_n",RunS="has_target_run_s",
    RunE="has_target_run_e",RunW="has_target_run_w",
    JumpAir="in_air_forced",Flinch="hit_react_01",
    HealthMeshes=new String[]{"head_health_high", "head_health_mid", "head_health_low"},
    VertexColorMaterials=new String[]{"vertcolor_pbr_basic", "amber_trooper_01_vc", "sapphire_trooper_melee_vc", "sapphire_trooper_melee_head"},
    LookTints=new String[]{"0.86,0.78,0.74", "0.78,0.86,0.88"},
    SpawnClip="jump_land",MuzzleBone="laser_melee",MuzzleRaise=0.0f,
    RagdollBones=new String[]{"none"},
    CorpseTime=1.0f,SinkTime=1.2f,
    SpawnSound="Trooper.Deploy.Impact",
    DeathSound="Trooper.Death",
    Subtitle="Deadlock's lane brawler",
    Lore="A stocky automaton with a candle burning on its head. The wax melts as it takes damage."},
    new EnemyRow{Id="trooper_ranged",Name="Ranged Trooper",Family="troopers",
    LocalOnly=true,
    CloneBody="RoR2/Base/Lemurian/LemurianBody.prefab",
    CloneMaster="RoR2/Base/Lemurian/LemurianMaster.prefab",
    CostFrom="RoR2/Base/Lemurian/cscLemurian.asset",
    CostMult=1.25f,WeightMult=1.0f,
    Models=new String[]{"amber_trooper_01", "sapphire_trooper_01"},
    Vmdls=new String[]{"models/npc_units/troopers/amber_trooper_01/amber_trooper_01.vmdl",
                       "models/npc_units/troopers/sapphire_trooper_01/sapphire_trooper_01.vmdl"},
    Meshes=new String[]{"amber_trooper_01_model", "sapphire_trooper_01_model", "head_health_high", "head_health_mid", "head_health_low"},
    SourceHeight=2.234f,Width=0.40f,SizeMult=1.5f,
    Health=160,HealthLvl=48,Damage=12,DamageLvl=2.4f,
    Speed=7,Armor=0,StaggerPct=0.15f,
    KeepMin=15,KeepMax=30,FleeRange=0,
    Idle="primary_idle_has_target",
    RunN="has_target_run_n",RunS="has_target_run_s",
    RunE="has_target_run_e",RunW="has_target_run_w",
    JumpAir="in_air_forced",Flinch="hit_react_01",
    HealthMeshes=new String[]{"head_health_high", "head_health_mid", "head_health_low"},
    VertexColorMaterials=new String[]{"vertcolor_pbr_basic", "amber_trooper_01_vc", "sapphire_trooper_melee_vc", "sapphire_trooper_melee_head"},
    LookTints=new String[]{"0.86,0.78,0.74", "0.78,0.86,0.88"},
    SpawnClip="jump_land",MuzzleBone="laser",MuzzleRaise=0.9f,
    RagdollBones=new String[]{"none"},
    CorpseTime=1.0f,SinkTime=1.2f,
    SpawnSound="Trooper.Deploy.Impact",
    DeathSound="Trooper.Death",
    Subtitle="Deadlock's lane rifleman",
    Lore="The standard Trooper, with a candle-snuffer gun. Keeps its distance and shoots."},
    new EnemyRow{Id="trooper_medic",Name="Medic Trooper",Family="troopers",
    LocalOnly=true,
    CloneBody="RoR2/Base/Lemurian/LemurianBody.prefab",
    CloneMaster="RoR2/Base/Lemurian/LemurianMaster.prefab",
    CostFrom="RoR2/Base/Lemurian/cscLemurian.asset",
    CostMult=1.25f,WeightMult=0.40f,
    Models=new String[]{"amber_medic_01", "sapphire_medic_01"},
    Vmdls=new String[]{"models/npc_units/troopers/amber_medic_01/amber_medic_01.vmdl",
                       "models/npc_units/troopers/sapphire_medic_01/sapphire_medic_01.vmdl"},
    Meshes=new String[]{"amber_medic_01_model", "sapphire_medic_01_model", "banner_cloth", "head_health_high", "head_health_mid", "head_health_low"},
    SourceHeight=2.25f,Width=0.40f,SizeMult=1.5f,
    Health=140,HealthLvl=42,Damage=6,DamageLvl=1.2f,
    Speed=7,Armor=0,StaggerPct=0.15f,
    KeepMin=15,KeepMax=30,FleeRange=10,
    Idle="idle_has_target",
    RunN="has_target_run_n",RunS="has_target_run_s",
    RunE="has_target_run_e",RunW="has_target_run_w",
    JumpAir="in_air_forced",Flinch="hit_react_small_01",
    HealthMeshes=new String[]{"head_health_high", "head_health_mid", "head_health_low"},
    VertexColorMaterials=new String[]{"vertcolor_pbr_basic", "amber_trooper_01_vc", "sapphire_trooper_melee_vc", "sapphire_trooper_melee_head"},
    LookTints=new String[]{"0.86,0.78,0.74", "0.78,0.86,0.88"},
    SpawnClip="jump_land",MuzzleBone="laser",MuzzleRaise=0.9f,
    RagdollBones=new String[]{"none"},
    CorpseTime=1.0f,SinkTime=1.2f,
    SpawnSound="Trooper.Deploy.Impact",
    DeathSound="Trooper.Death",
    Subtitle="Deadlock's banner trooper",
    Lore="Hangs back behind other monsters and heals them with a pulse every second. Kill it first."}
  };
  }

  /// <summary>
  /// One row per enemy ability. Slot takes the values primary, secondary or passive, and Kind names
  /// the behavior.
  /// </summary>
  public sealed class EnemySkillRow {
    public String Id;
    /// <summary>
    /// Must equal an EnemyRow.Id. In this table, trooper_ranged owns two rows (primary and
    /// secondary), trooper_medic owns two (secondary and passive), and trooper_melee owns one.
    /// </summary>
    public String Enemy;
    public String Slot;
    public String Kind;
    public Single DamagePct;
    public Single Reach;
    public Single MinRange;
    public Single MaxRange;
    public Single Windup;
    public Single Duration;
    public Single Cooldown;
    public Single ProjectileSpeed;
    public Single Radius;
    public Single HealPct;
    public Single HealPctBoss;
    public Single Interval;
    /// <summary>
    /// A float field that holds a whole count, like MaxAlive and SmokePuffs in the other tables.
    /// </summary>
    public Single MaxTargets;
    public String Clip;
    public String CastSound;
    public String HitSound;
    public String Ror2Sound;
    public String Affix;
    public String Color;
    /// <summary>
    /// Lists tags such as projectile, target_damage or ally_heal. Each row carries one or two.
    /// </summary>
    public String[] Expect;
    /// <summary>
    /// In every active row, Windup is shorter than Duration, for example 0.6 against 1.1 for the
    /// melee swing. The passive pulse row sets all timing and range fields to 0 and instead uses
    /// Radius 15, Interval 1 and MaxTargets 3. Its HealPctBoss of 0.03 is lower than its HealPct of
    /// 0.08.
    /// </summary>
    public static readonly EnemySkillRow[] All = new EnemySkillRow[]{
    new EnemySkillRow{
    // Reach and MaxRange are both 3.0 here. The ranged trooper's close hit keeps Reach 3.0 but
    // allows MaxRange 7.0.
    Id="trooper_melee_swing",
    Enemy="trooper_melee",Slot="primary",
    Kind="trooper_swing",
    DamagePct=2.0f,Reach=3.0f,
    MinRange=0,MaxRange=3.0f,
    Windup=0.6f,Duration=1.1f,Cooldown=0.5f,
    ProjectileSpeed=0,Radius=0,
    HealPct=0,HealPctBoss=0,Interval=0,MaxTargets=0,
    Clip="melee_attack",
    CastSound="Trooper.Super.Melee.Swing",
    HitSound="none",Ror2Sound="none",Affix="none",Color="#ffb347",
    Expect=new String[]{"target_damage"}},
    new EnemySkillRow{
    Id="trooper_ranged_hit",
    Enemy="trooper_ranged",Slot="primary",
    Kind="trooper_close_hit",
    DamagePct=1.5f,Reach=3.0f,
    MinRange=0,MaxRange=7.0f,
    Windup=0.4f,Duration=0.9f,Cooldown=0.5f,
    ProjectileSpeed=0,Radius=0,
    HealPct=0,HealPctBoss=0,Interval=0,MaxTargets=0,
    Clip="none",
    CastSound="Trooper.Melee.Swing",
    HitSound="none",Ror2Sound="none",Affix="none",Color="#ffb347",
    Expect=new String[]{"target_damage"}},
    new EnemySkillRow{
    Id="trooper_ranged_shot",
    Enemy="trooper_ranged",Slot="secondary",
    Kind="trooper_shot",
    DamagePct=1.0f,Reach=0,
    MinRange=15.0f,MaxRange=30.0f,
    Windup=0.6f,Duration=1.0f,Cooldown=2.0f,
    ProjectileSpeed=25,Radius=0,
    HealPct=0,HealPctBoss=0,Interval=0,MaxTargets=0,
    Clip="none",
    CastSound="TrooperRifle.Fire",
    HitSound="TrooperRifle.BulletImpact.Default",Ror2Sound="none",Affix="none",Color="#ffd27a",
    Expect=new String[]{"projectile","target_damage"}},
    new EnemySkillRow{
    Id="trooper_medic_shot",
    Enemy="trooper_medic",Slot="secondary",
    Kind="medic_shot",
    DamagePct=0.5f,Reach=0,
    MinRange=15.0f,MaxRange=30.0f,
    Windup=0.6f,Duration=1.0f,Cooldown=2.0f,
    ProjectileSpeed=25,Radius=0,
    HealPct=0,HealPctBoss=0,Interval=0,MaxTargets=0,
    Clip="none",
    CastSound="TrooperRifle.Fire",
    HitSound="TrooperRifle.BulletImpact.Default",Ror2Sound="none",Affix="none",Color="#8dff9a",
    Expect=new String[]{"projectile","target_damage"}},
    new EnemySkillRow{
    Id="trooper_medic_pulse",
    Enemy="trooper_medic",Slot="passive",
    Kind="medic_pulse",
    DamagePct=0,Reach=0,
    MinRange=0,MaxRange=0,
    Windup=0,Duration=0,Cooldown=0,
    ProjectileSpeed=0,Radius=15,
    HealPct=0.08f,HealPctBoss=0.03f,Interval=1,MaxTargets=3,
    Clip="none",
    CastSound="none",HitSound="none",Ror2Sound="none",
    Affix="bdEliteEarth",Color="#5dff7a",
    Expect=new String[]{"ally_heal"}}
  };
  }

  /// <summary>
  /// One row per pickup drop, shared by every enemy id listed in Enemies.
  /// </summary>
  public sealed class EnemyDropRow {
    public String Id;
    /// <summary>
    /// One orb row covers all three enemy ids, so each trooper type uses the same values.
    /// </summary>
    public String[] Enemies;
    public Single Gold;
    public Single Lifetime;
    public Single Rise;
    public Single RiseTime;
    public Single ArmTime;
    public Single Radius;
    public String OrbTexture;
    public String GlowTexture;
    public String ShellTexture;
    public String OrbModel;
    public String GlowFolder;
    public String OrbColor;
    public String SpawnSound;
    public String BreakSound;
    public String ClaimSound;
    public String GoldSound;
    public String MissSound;
    public String SmokeTexture;
    /// <summary>
    /// Colors here are written as "#RRGGBB" text, the same format as OrbColor and the skill Color
    /// fields.
    /// </summary>
    public String[] SmokeColors;
    public Single SmokePuffs;
    public Single SmokeTime;
    /// <summary>
    /// Rise and RiseTime are both 2.5, and ArmTime (0.6) and RiseTime both fall within Lifetime
    /// (5).
    /// </summary>
    public static readonly EnemyDropRow[] All = new EnemyDropRow[]{new EnemyDropRow{Id="trooper_soul_orb",
    Enemies=new String[]{"trooper_melee", "trooper_ranged", "trooper_medic"},
    Gold=5,Lifetime=5,Rise=2.5f,RiseTime=2.5f,ArmTime=0.6f,Radius=0.22f,
    OrbTexture="materials/models/particle/generic_soul_orb_vmat_g_tcolor_7d46cca1.vtex",
    GlowTexture="materials/models/particle/generic_soul_orb_vmat_g_tselfillummask_2b2ebb3f.vtex",
    ShellTexture="materials/particle/noise/noise_voronoi_tiled/images/noise_voronoi_alphatest_tif_28c93f8a.vtex",
    OrbModel="models/particle/sphere_fx_model.vmdl",
    GlowFolder="charactersFinal/props/souls/deadlock",
    OrbColor="#2DECA9",SpawnSound="LastHit.Default",BreakSound="Player.ClaimOrb.Hit",
    ClaimSound="Player.ClaimOrb",GoldSound="Player.GetGold",MissSound="Player.Denied",
    SmokeTexture="materials/particle/smoke/clouds/cartoon_cloud.vtex",
    SmokeColors=new String[]{"#d9893a","#4f8fd6"},SmokePuffs=14,SmokeTime=2.2f}
  };
  }

  /// <summary>
  /// Settings for one test scene, naming a scene string and the enemy ids used in it.
  /// </summary>
  public sealed class EnemyTestSceneRow {
    public String Id;
    public String Name;
    public String Scene;
    /// <summary>
    /// Lists the same three ids as EnemyRow.All, in the same order.
    /// </summary>
    public String[] Enemies;
    public Single Interval;
    public Single Distance;
    /// <summary>
    /// Stored as a float although it holds a whole count (18).
    /// </summary>
    public Single MaxAlive;
    public Single FloorSize;
    public Single FloorAbove;
    public Single WalkArea;
    public Single UltRowDistance;
    public Single UltRowSpacing;
    /// <summary>
    /// Only one row exists, so code reading All[0] gets this scene. Interval is 5.0 and Distance is
    /// 20.0.
    /// </summary>
    public static readonly EnemyTestSceneRow[] All = new EnemyTestSceneRow[]{new EnemyTestSceneRow{Id="enemy_test_scene",Name="Enemy test scene",Scene="golemplains",
    Enemies=new String[]{"trooper_melee", "trooper_ranged", "trooper_medic"},Interval=5.0f,
    Distance=20.0f,MaxAlive=18,FloorSize=300.0f,FloorAbove=40,
    WalkArea=160.0f,UltRowDistance=10.0f,UltRowSpacing=3.0f}
  };
  }

  /// <summary>
  /// Timing, sound and ring-drawing settings for one reload mechanic, identified by Id.
  /// </summary>
  public sealed class ReloadRow {
    public String Id;
    public String DefaultKey;
    /// <summary>
    /// WindowCenter 0.5 and WindowSeconds 0.30 are separate numbers. This file does not relate them
    /// to each other or to any reload length.
    /// </summary>
    public Single WindowCenter;
    public Single WindowSeconds;
    public Single HitSpeed;
    public Single MissSpeed;
    public String EnterSound;
    public String HitSound;
    public String MissSound;
    public Single Gain;
    public String SoundFolder;
    public Single RingRadius;
    public Single RingWidth;
    /// <summary>
    /// The three color strings here have no leading '#', unlike the color fields in the enemy
    /// tables, so any shared parser must accept both forms.
    /// </summary>
    public String RingColor;
    public String ZoneColor;
    public String MissColor;
    /// <summary>
    /// Uses new ReloadRow() with empty parentheses before the initializer. This is the same as the
    /// bare form used in the other tables.
    /// </summary>
    public static readonly ReloadRow[] All = new ReloadRow[]{
    new ReloadRow(){
    // DefaultKey holds the key name as text ("F"). Nothing in this file maps it to an input.
    Id="active_reload",
    DefaultKey="F",
    WindowCenter=0.5f,WindowSeconds=0.30f,
    HitSpeed=3.0f,MissSpeed=0.70f,
    EnterSound="Mods.Weapon.ActiveReload.WindowEntered",
    HitSound="Mods.Weapon.ActiveReload.Success",
    MissSound="Mods.Weapon.ActiveReload.Fail",
    Gain=1.0f,
    SoundFolder="charactersFinal/props/activeReload/deadlock",
    RingRadius=46,RingWidth=5,RingColor="FFFFFF",
    ZoneColor="FFD24A",MissColor="FF3B30"}};
  }
}
