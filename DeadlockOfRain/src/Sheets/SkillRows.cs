/*
 * Holds a sealed partial class of public float fields, with no methods or starting values.
 */
namespace DeadlockOfRain.Sheets {
public sealed partial class SkillRow {

  /// <summary>
  /// Each of these floats is zero until something assigns it.
  /// </summary>
  public float  HitsPerRefund, RefundSeconds;
  public float  TurnRate, LaunchArcDeg;
  public float  TickProc;
  public float  SelfDamagePct, SelfDrainPct, SelfDrainRegenMult, StopBelowPct;
  public float  BuffEvery;
  public float  SelfDamageFlat, PropScale, BarrierFlat;
  public float  FuseFirst, FuseNext;
  public float  HopRange;

}
}
