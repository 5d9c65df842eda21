/*
 * Plays a short cast whose length is 0.35 s divided by attack speed and launches one orb from the
 * muzzle at its midpoint. At attack speed 1.4 the cast lasts 0.25 s and the orb leaves at 0.125 s.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States {
    /// <summary>Launch an orb projectile from the muzzle halfway through a short cast.</summary>
    [Kind("projectile_orb")]
    public sealed class ThrowOrb : DlrState {
        /// <summary>
        /// Keeps the launch to one per cast.
        /// </summary>
        private bool thrown;

        public override void OnEnter() {
            base.OnEnter();
            dur = 0.35f / attackSpeedStat;
            if (anim) anim.Gesture("secondary");
            Sound("cast");
            characterBody.SetAimTimer(2f);
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (!thrown && fixedAge >= dur * 0.5f) {
                thrown = true;
                DlrProjectile.Launch(characterBody, row, MuzzlePos(false), ThrowDir, Server);
            }
            if (fixedAge >= dur && isAuthority) outer.SetNextStateToMain();
        }
    }
}
