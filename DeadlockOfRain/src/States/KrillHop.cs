using EntityStates;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States
{
	// krill_hop: throws a ball at a locked-on target within range; with no target the stock
	// is refunded and nothing is thrown.
	[Kind("krill_hop")]
	public sealed class KrillHop : DlrState
	{
		private bool thrown;

		public override void OnEnter()
		{
			base.OnEnter();

			// If nothing is in front of you, nothing gets thrown and the stock comes back.
			var target = LockOn(row.Range);
			if (!target)
			{
				RefundStock();
				return;
			}

			thrown = true;
			Sound("cast");
			if (anim) anim.Override("ult_start", 0.5f, false);

			characterBody.SetAimTimer(2f);
			var from = MuzzlePos();
			Vfx.Play(row.Vfx, "cast", from, 1f);

			// The throw itself is the server's job.
			if (Server) DlrHopper.Throw(characterBody, row, from, target, ThrowDir);
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();
			if (!isAuthority) return;
			if (!thrown || fixedAge >= 0.5f) outer.SetNextStateToMain();
		}

		public override void OnExit()
		{
			if (thrown && anim) anim.StopOverride();
			base.OnExit();
		}

		// Not cancelled by ordinary skills.
		public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.PrioritySkill;
	}
}
