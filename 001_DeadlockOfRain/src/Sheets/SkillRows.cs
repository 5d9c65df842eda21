namespace DeadlockOfRain.Sheets {
public sealed partial class SkillRow {
  /// <summary>
  /// One ability's row. It is a class, so all readers share the same instance. Any field a row
  /// leaves unset reads as 0, false or null.
  /// </summary>
  public string Id;
  public string Hero;
  public string Slot;
  public string DeadlockAbility;
  public string Name, Description;
  public string Kind, Icon;
  public float  DamagePct, ProcCoefficient, Cooldown, Stocks;
  public float  Duration, MinDuration, Interval;
  public float  Radius, Range, Speed;
  public float  ClipSize, ReloadTime, Pellets, SpreadDeg, Burst;
  public float  StunDuration, Knockback, HealFraction, MoveSpeedMult, ChainCount, BuffStacks;
  public string Buff, Dot, Effect, Vfx, Extra;
  public string Pattern;
  public bool   CooldownOnEnd;
  public string Debuff;
  public float  BossMult;
  public float  Reach, SeekRange, Gravity;
  public float  FalloffStart, FalloffEnd, FalloffMinPct;
  public float  AmmoCost, PuddleMult, PuddleAmmo, PuddleShrink;
  public float  LaunchHeight, DamageMinPct, SplashPct;
  public float  MeleePct, MeleeRate, MeleeKnock;
  public float  DeadlockCooldown;
  public float  DeadlockDamage;
  public float  TargetDps;
  public string[] Expect;

  public float  AirMult, HangTime, RefillPct;
  public float  LockRange, FloatTime;
  public float  HitRefund, ChainPct;
  public float  Recoil, AimKick;
  public float  DotTime;
  public float  NearHang, NearRadius;
  public float  HitsPerRefund, RefundSeconds;
  public float  TurnRate, LaunchArcDeg;
  public float  TickProc;
  public float  SelfDamagePct, SelfDrainPct, SelfDrainRegenMult, StopBelowPct;
  public float  BuffEvery;
  public float  SelfDamageFlat, PropScale, BarrierFlat;
  public float  FuseFirst, FuseNext;
  public float  HopRange;

  /// <summary>
  /// Readonly fixes only the array reference. Its elements and every row field stay writable, so a
  /// change made through any reader is seen by all.
  /// </summary>
  public static readonly SkillRow[] All;
}
}
