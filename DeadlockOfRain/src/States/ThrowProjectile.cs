/*
 * Throws a projectile from the hand along the hand's aim partway through a cast lasting
 * row.Duration divided by attack speed. The launch happens at 40% of the cast, or in OnExit if the
 * state ends before then, so an interrupted cast still throws.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using DeadlockOfRain.Sheets;

namespace DeadlockOfRain.States {
    /// <summary>Launch a projectile from the hand along the hand's aim.</summary>
    [Kind("projectile")]
    public sealed class ThrowProjectile : DlrState {
        private bool thrown;

        public override void OnEnter() {
            base.OnEnter();
            // Only the authority records OwnerAim, and it takes it from the hand's starting point.
            if (isAuthority) OwnerAim = HandAim(HandStart());
            dur = row.Duration / attackSpeedStat;
            if (anim) anim.Gesture("secondary");
            Sound("cast");
            characterBody.SetAimTimer(2f);
            // A multiplier of 1 or above becomes 1, so the cast can only slow the caster, never
            // speed it up.
            SlowWhileActive(row.MoveSpeedMult < 1f ? row.MoveSpeedMult : 1f);
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            // With Duration 0.5 and attack speed 1 the throw happens at 0.2 s.
            if (!thrown && fixedAge >= dur * 0.4f) Throw();
            if (fixedAge >= dur && isAuthority) outer.SetNextStateToMain();
        }

        private void Throw() {
            thrown = true;
            Vector3 origin = HandStart();
            DlrProjectile.Launch(characterBody, row, origin, HandAim(origin), Server);
        }

        public override void OnExit() {
            // The row check skips the late throw when the state never got its row.
            if (!thrown && row != null) Throw();
            base.OnExit();
        }
    }
}
