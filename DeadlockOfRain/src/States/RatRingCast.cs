/*
 * Plays the cast sound and utility gesture and hands the body and row to RatRing.Begin; after 0.2
 * s the authority returns to main, and any interrupt can end it sooner.
 */
using HG;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    [Kind("rat_ring")]
    public sealed class RatRingCast : DlrState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            if (anim) anim.Gesture("utility", 1f);
            RatRing.Begin(characterBody, row);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= 0.2f && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }
}
