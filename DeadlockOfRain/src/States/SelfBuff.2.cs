/*
 * Applies the row's self-buff for its duration on the server and plays the row's effect
 * everywhere. For the "smoke" buff it also grants the game's Cloak and marks the smoke end time,
 * then returns to main after 0.2 s.
 */
using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States
{
    /// <summary>Shadow Shift etc.</summary>
    [Kind("self_buff")]
    public sealed class SelfBuff : DlrState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            if (anim) anim.Gesture("utility", 1f);
            if (Server)
            {
                // Clearing first means a recast while the buff is still active leaves the fresh
                // timed buff from the next line rather than piling onto the old one.
                Buffs.Clear(characterBody, row.Buff);
                Buffs.AddTimed(characterBody, row.Buff, row.Duration);
                if (row.Buff == "smoke") characterBody.AddTimedBuff(RoR2Content.Buffs.Cloak, row.Duration);
            }
            if (row.Effect != "none") Fx.Impact(row.Effect, transform.position);
            // This runs on every machine, unlike the buffs above, and rt may be null.
            if (row.Buff == "smoke" && rt != null) rt.SmokeUntil = Time.time + row.Duration;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= 0.2f && isAuthority) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Any priority can interrupt it.
        /// </summary>
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.Any;
    }
}
