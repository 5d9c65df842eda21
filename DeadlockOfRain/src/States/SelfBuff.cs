/*
 * Applies a timed buff to the caster. The server clears the buff before adding it for
 * row.Duration, and a "smoke" buff also grants Cloak for the same time. On every instance with rt,
 * a smoke cast records SmokeUntil, and the state returns to main after 0.2 s.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using DeadlockOfRain.Sheets;

namespace DeadlockOfRain.States {
    /// <summary>Self-cast timed buff; the smoke buff also cloaks.</summary>
    [Kind("self_buff")]
    public sealed class SelfBuff : DlrState {
        public override void OnEnter() {
            base.OnEnter();
            Sound("cast");
            if (anim) anim.Gesture("utility");
            if (Server) {
                Buffs.Clear(characterBody, row.Buff);
                Buffs.AddTimed(characterBody, row.Buff, row.Duration);
                if (row.Buff == "smoke") characterBody.AddTimedBuff(RoR2Content.Buffs.Cloak, row.Duration);
            }
            if (row.Effect != "none") Fx.Impact(row.Effect, transform.position);
            Vfx.Play(row.Vfx, "cast", characterBody.footPosition, row.Radius);
            // This runs outside the Server block, so each instance that has rt tracks the smoke
            // end time itself.
            if (row.Buff == "smoke" && rt != null) rt.SmokeUntil = Time.time + row.Duration;
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (fixedAge >= 0.2f && isAuthority) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Any interrupt may replace this brief state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Any; }
    }
}
