using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
	// The throw that follows lob_scrap's aiming: the bag is launched part-way into the wind-up.
	public sealed class ScrapThrow : DlrState
	{
		private bool thrown;
		// The owner's throw point relative to its core, sent to the other machines.
		private Vector3 ownerFrom;

		public override void OnEnter()
		{
			base.OnEnter();
			dur = row.Duration / attackSpeedStat;
			// The spot and the direction are sampled on the machine that owns the camera.
			if (isAuthority)
			{
				var from = ScrapAim.From(characterBody, MuzzlePos());
				ownerFrom = from - characterBody.corePosition;
				OwnerAim = ScrapAim.Dir(characterBody, GetAimRay(), from);
			}
			if (anim) anim.Gesture("secondary", 1.4f);
			Sound("cast");
			characterBody.SetAimTimer(2f);
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();
			if (!thrown && fixedAge >= dur * .3f) Throw();
			if (fixedAge >= dur && isAuthority) outer.SetNextStateToMain();
		}

		private void Throw()
		{
			thrown = true;
			// Remote copies throw from the owner's reported spot when they have one.
			var from = (isAuthority || ownerFrom == Vector3.zero) ? ScrapAim.From(characterBody, MuzzlePos()) : characterBody.corePosition + ownerFrom;
			DlrScrap.Launch(characterBody, row, from, OwnerAim != Vector3.zero ? OwnerAim : ThrowDir, Server);
		}

		public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(ownerFrom); }
		public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); ownerFrom = reader.ReadVector3(); }

		// A cast that ends before its release still throws.
		public override void OnExit()
		{
			if (!thrown && row != null) Throw();
			base.OnExit();
		}
	}
}
