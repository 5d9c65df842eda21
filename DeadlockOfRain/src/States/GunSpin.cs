using DeadlockOfRain.Sheets;
using UnityEngine;

namespace DeadlockOfRain.States;

// Spin-up gun: the `Spin` runtime counter climbs from 0 to 1 over `Duration`
// (scaled by attack speed), shortening the shot interval from `Interval` to
// `MinDuration` while the spread widens. The spin survives a release shorter
// than `HangTime`.
[Kind("gun_spin")]
public sealed class GunSpin : GunState
{
    public override void OnEnter()
    {
        base.OnEnter();
        if (rt == null || row == null) return;
        // A short break keeps the spin; a longer one starts from zero.
        if (UnityEngine.Time.time - rt.SpinReleasedAt > row.HangTime)
        {
            rt.Spin = 0f;
            Sound("tick");
        }
    }

    public override void FixedUpdate()
    {
        if (rt != null && row != null && row.Duration > 0f)
            rt.Spin = Mathf.Min(1f, rt.Spin + Time.fixedDeltaTime * attackSpeedStat / row.Duration);
        base.FixedUpdate();
    }

    // The fire rate is interpolated, not the interval.
    protected override float ShotInterval()
    {
        // Without runtime data the gun counts as fully spun.
        float s = rt != null ? rt.Spin : 1f;
        // Interval 0.5 (2/s) to MinDuration 0.1 (10/s) at half spin gives 6/s, about 0.167 s,
        // where lerping the interval would give 0.3 s.
        return 1f / Mathf.Lerp(1f / Mathf.Max(0.01f, row.Interval), 1f / Mathf.Max(0.01f, row.MinDuration), s);
    }

    /// <summary>
    /// The spread starts at a third of SpreadDeg and widens to the full value.
    /// </summary>
    protected override float Spread() => Mathf.Lerp(row.SpreadDeg / 3f, row.SpreadDeg, rt != null ? rt.Spin : 1f);

    // The hang clock runs from when the trigger came off.
    public override void OnExit()
    {
        if (rt != null) rt.SpinReleasedAt = Time.time;
        base.OnExit();
    }
}
