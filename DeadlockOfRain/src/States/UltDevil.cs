using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
	// Pulls everything within range in and strikes it on a tick, while the caster keeps
	// walking and jumping.
	[Kind("ult_devil")]
	public sealed class UltDevil : UltState
	{
		public bool FromBurrow;
		// Without a clip to play, the avatar spins on the spot at this rate.
		private const float SpinDegPerSec = 720f;
		private GameObject fx;
		private int loop;
		private float nextTick;
		private float yaw;
		private bool clip;

		public override void OnEnter()
		{
			base.OnEnter();
			Sound("cast");
			loop = Fx.Loop(row.Id, transform.position);
			if (FromBurrow) Vfx.Play(Sheet.SkillOf(row.Hero, "utility").Vfx, "hit", characterBody.footPosition, row.Radius);
			Vfx.Play(row.Vfx, "cast", characterBody.footPosition, row.Radius);
			fx = Vfx.Play(row.Vfx, "loop", characterBody.footPosition, row.Radius, transform, null, row.Range);
			// The clip if the avatar has one; failing that, the body spins in Update.
			clip = anim && anim.HasClip("special_loop");
			if (clip) anim.Override("special_loop", row.Duration, true);

			if (characterDirection)
			{
				characterDirection.moveVector = Vector3.zero;
				yaw = characterDirection.yaw;
			}
			if (Server) Buffs.AddTimed(characterBody, row.Buff, row.Duration + 0.5f);
		}

		public override void Update()
		{
			base.Update();
			if (clip || !characterDirection) return;
			yaw = Mathf.Repeat(yaw + SpinDegPerSec * Time.deltaTime, 360f);
			characterDirection.yaw = yaw;
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();
			// The caster keeps moving during the hold, but doesn't sprint.
			if (isAuthority && characterMotor)
			{
				characterBody.isSprinting = false;
				characterMotor.moveDirection = inputBank ? inputBank.moveVector : Vector3.zero;
				// The Main state isn't running, so jumps are counted here against the body's own budget.
				if (inputBank && inputBank.jump.justPressed && characterMotor.jumpCount < characterBody.maxJumpCount)
				{
					GenericCharacterMain.ApplyJumpVelocity(characterMotor, characterBody, 1f, 1f);
					characterMotor.jumpCount++;
				}
				// With a clip playing, the model faces where it's aimed.
				Vector3 aimDir = GetAimRay().direction; aimDir.y = 0f;
				if (clip && characterDirection && aimDir.sqrMagnitude > 0.01f) characterDirection.forward = aimDir.normalized;
			}
			if (Server) Fx.Pull(characterBody, characterBody.corePosition, row.Radius * 0.5f, row.Range, row.Speed, row.BossMult);
			if (fixedAge >= nextTick)
			{
				nextTick = fixedAge + row.Interval;
				int n = 0;
				foreach (var hb in Fx.Enemies(characterBody, characterBody.corePosition, row.Radius))
				{
					var b = hb.healthComponent.body;
					var p = b ? b.corePosition : hb.transform.position;
					if (n++ < 6) Vfx.Play(row.Vfx, "hit", p, 1f);
					if (Server) Fx.Hit(characterBody, hb, Coef, row.ProcCoefficient, p);
				}
			}
			if (isAuthority && fixedAge >= row.Duration) outer.SetNextStateToMain();
		}

		public override void OnExit()
		{
			DeadlockAudio.Stop(loop);
			Sound("end");
			Vfx.Stop(fx, 0.8f);
			Vfx.Play(row.Vfx, "end", characterBody.footPosition, row.Radius);
			if (anim) anim.StopOverride();
			if (!clip && characterDirection && inputBank) characterDirection.forward = inputBank.aimDirection;
			if (Server) Buffs.Clear(characterBody, row.Buff);
			base.OnExit();
		}

		public override void OnSerialize(NetworkWriter writer)
		{
			base.OnSerialize(writer);
			writer.Write(FromBurrow);
		}

		public override void OnDeserialize(NetworkReader reader)
		{
			base.OnDeserialize(reader);
			FromBurrow = reader.ReadBoolean();
		}
	}
}
