using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States
{
	// rat_ring: begins the ring around the caster.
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
			// The ring was kicked off in OnEnter and runs on its own; the state only lingers briefly.
			if (fixedAge >= 0.2f && isAuthority) outer.SetNextStateToMain();
		}

		public override EntityStates.InterruptPriority GetMinimumInterruptPriority() { return EntityStates.InterruptPriority.Any; }
	}
}
