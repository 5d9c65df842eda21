using DeadlockOfRain.Sheets;
using RoR2;

namespace DeadlockOfRain.States;

// Victor's special: toggles his aura on or off.
[Kind("aura_toggle")]
public sealed class AuraToggle : DlrState
{
    public override void OnEnter()
    {
        base.OnEnter();
        if (row == null) return;
        // The aura counts as on while the "victor_aura" buff is present, and this press turns it
        // off.
        bool off = Buffs.Count(characterBody, "victor_aura") > 0;
        // Switching the aura on hands the skill charge back.
        if (!off)
        {
            RefundStock();
        }
        Sound(off ? "end" : "cast");
        if (anim) anim.Gesture(off ? "special" : "special_start", 1.2f);
        if (!off) Vfx.Play(row.Vfx, "cast", characterBody.footPosition, row.Radius);
        // The desired state is passed as !off, and only the server applies it.
        if (Server) VictorAura.Switch(characterBody, row, !off);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // The server switches the aura; a brief hold, then back to main.
        if (fixedAge >= 0.2f && isAuthority) outer.SetNextStateToMain();
    }

    /// <summary>
    /// The switch already happened in OnEnter, so anything may cut the short hold.
    /// </summary>
    public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
        => EntityStates.InterruptPriority.Any;
}
