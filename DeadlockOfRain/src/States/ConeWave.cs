/*
 * A telegraphed windup that sends a flat sand wave along the aim: OnEnter fixes the direction,
 * shows the arc and a gather effect, and Throw releases the wave once, either right away when
 * MinDuration is zero or from FixedUpdate after the windup; the thrown flag stops a second
 * release.
 */
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States
{
	// A cone-shaped wave sent flat along the aim once a telegraphed windup is over.
	[Kind("cone_wave")]
	public sealed class ConeWave : DlrState
	{
		private Vector3 dir;
		private bool thrown;
		private GameObject marker, gather;

		public override void OnEnter()
		{
			base.OnEnter();
			if (anim) anim.Gesture("secondary", 1f);
			characterBody.SetAimTimer(2f);
			dir = ThrowDir;
			// Vertical aim is dropped; if almost nothing remains, as when aiming straight up, the
			// body's facing is used instead.
			dir.y = 0f;
			if (dir.sqrMagnitude < 0.01f) dir = characterDirection ? characterDirection.forward : transform.forward;
			dir.Normalize();
			var from = characterBody.footPosition;
			marker = Vfx.Play(row.Vfx, "telegraph", from, row.Radius, null, from + dir * row.Range, row.SpreadDeg, row.MinDuration);
			gather = Vfx.Play(row.Vfx, "gather", characterBody.corePosition + dir * characterBody.radius, row.Radius, transform);
			if (row.MinDuration <= 0f) Throw();
		}

		private void Throw()
		{
			thrown = true;
			Sound("cast");
			Vfx.Stop(gather, 0.5f);
			var from = characterBody.corePosition + dir * characterBody.radius;
			Vfx.Play(row.Vfx, "cast", from, row.Radius, null, characterBody.corePosition + dir * 5f);
			DlrSandWave.Launch(characterBody, row, characterBody.footPosition, dir, Server);
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();
			// Runs on every machine, so each plays its own cast effects.
			if (!thrown && fixedAge >= row.MinDuration) Throw();
			if (isAuthority && fixedAge >= row.Duration) outer.SetNextStateToMain();
		}

		public override void OnExit()
		{
			// Interrupted mid-windup before release: the arc goes, the cast doesn't happen.
			if (!thrown) Vfx.Stop(marker, 0.2f);
			Vfx.Stop(gather, 0.3f);
			base.OnExit();
		}
	}
}
