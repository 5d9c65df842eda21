/*
 * Casts a power surge: on entry it plays a sound and gesture, reapplies the row's timed buff on
 * the server, and starts cast and looping effects for the row's duration; the authority returns to
 * the main state after 0.25 seconds.
 */
using DeadlockOfRain.Sheets;
using DeadlockOfRain.States;
using EntityStates;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States {
    [Kind("power_surge")] public sealed class PowerSurgeCast : DlrState {
        public override void OnEnter() { base.OnEnter(); Sound("cast"); if (anim) anim.Gesture("special", 1); if (Server) { Buffs.Clear(characterBody, row.Buff); Buffs.AddTimed(characterBody, row.Buff, row.Duration); }
            Vfx.Play(row.Vfx, "cast", characterBody.corePosition, 1, transform);
            TimedLoop.Run(gameObject, row, row.Duration, Vfx.Play(row.Vfx, "loop", characterBody.corePosition, 1, characterBody.coreTransform ? characterBody.coreTransform : transform));
        }
        public override void FixedUpdate() { base.FixedUpdate(); if (fixedAge >= 0.25f && isAuthority) outer.SetNextStateToMain(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        /// <summary>
        /// Returns the first power_surge row whose buff the body holds, or null for a missing body
        /// or no match.
        /// </summary>
        public static SkillRow Active(CharacterBody body) { if (!body) return null; foreach (var r in SkillRow.All) if (r.Kind == "power_surge" && Buffs.Count(body, r.Buff) > 0) return r; return null; }
    }
}
