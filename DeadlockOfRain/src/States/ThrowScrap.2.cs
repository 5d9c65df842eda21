using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
	internal static class ScrapAim
	{
		// Throws from the muzzle unless a wall stands between it and the eye; then from the eye.
		public static Vector3 From(CharacterBody body, Vector3 muzzle)
		{
			var eye = body.inputBank ? body.inputBank.aimOrigin : body.corePosition;
			return Physics.Linecast(eye, muzzle, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? eye : muzzle;
		}

		// Where the bag means: the nearest thing along the aim that is not a body of your own team.
		public static Vector3 Dir(CharacterBody body, Ray aim, Vector3 from)
		{
			var hit = aim.GetPoint(200f);
			var hits = Physics.RaycastAll(aim, 200f, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore);
			System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
			foreach (var h in hits)
			{
				var hb = h.collider.GetComponent<HurtBox>();
				if (!hb || !hb.healthComponent || !hb.healthComponent.body || hb.healthComponent.body.teamComponent.teamIndex != body.teamComponent.teamIndex) { hit = h.point; break; }
			}
			var d = hit - from;
			return d.sqrMagnitude > 0.01f ? d.normalized : aim.direction;
		}
	}

	// lob_scrap: while the bag is held, an arc shows where it would land; pressing the
	// primary or secondary skill throws it.
	[Kind("lob_scrap")]
	public sealed class ThrowScrap : DlrState
	{
		private readonly List<Vector3> path = new List<Vector3>();
		private GameObject marker;
		private int readyLoop;

		public override void OnEnter()
		{
			base.OnEnter();
			characterBody.SetAimTimer(2f);
			Fx.Sound(row.Id + "/ready", "cast", transform.position);
			// The aim arc is drawn on the owner's machine only.
			if (isAuthority)
			{
				marker = Vfx.Play(row.Vfx, "aim", transform.position, row.Radius);
				readyLoop = Fx.Loop(row.Id + "/ready", transform.position);
			}
		}

		public override void Update()
		{
			base.Update();
			if (marker)
			{
				var from = ScrapAim.From(characterBody, MuzzlePos());
				var land = DlrLob.Predict(characterBody, row, from, ScrapAim.Dir(characterBody, GetAimRay(), from), path);
				Vfx.SetArc(marker, path, land);
			}
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();
			if (!isAuthority) return;
			characterBody.SetAimTimer(2f);
			// Test harnesses throw on their own after 0.8s.
			bool harness = LorviroTest.Active || DpsBench.Active;
			if ((inputBank && fixedAge > 0.1f && (inputBank.skill1.justPressed || inputBank.skill2.justPressed)) || (harness && fixedAge >= 0.8f))
				outer.SetNextState(new ScrapThrow { RowOverride = row });
		}

		public override void OnExit()
		{
			Vfx.Stop(marker, 0.1f);
			DeadlockAudio.Stop(readyLoop);
			base.OnExit();
		}

		// Not cancelled by ordinary skills.
		public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.PrioritySkill;
	}
}
