using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States
{
	// banner_leap: winds up, leaps at the aimed point, and on landing damages and stuns
	// nearby enemies and plants a banner where it stands.
	[Kind("banner_leap")]
	public sealed class BannerLeap : DlrState
	{
		private enum Phase { WindUp, Leap, Done }
		private Phase phase;
		private float leapAt;
		private int loop;
		private GameObject trail;
		private Vector3 target;
		private Vector3 flatVel;
		public override void OnEnter()
		{
			base.OnEnter();
			Sound("cast");
			characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
			if (anim)
			{
				anim.ShowProps(true);
				anim.Override("special_start", row.MinDuration + 0.1f);
			}
			Vfx.Play(row.Vfx, "cast", characterBody.corePosition + Vector3.up, row.Radius, transform);
			// The landing point, sampled on the owner.
			if (isAuthority) target = AimPoint();
		}

		// Where the aim ray actually lands: the first thing it meets — the world, or an
		// enemy (so aiming at one lands you on top of it), clamped to the leap's reach.
		private Vector3 AimPoint()
		{
			var ray = GetAimRay();
			var hit = ray.origin + ray.direction * row.Range;
			var hits = Physics.SphereCastAll(ray, .5f, row.Range * 2f, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore);
			System.Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
			foreach (var h in hits)
			{
				var hb = h.collider.GetComponent<HurtBox>();
				if (!hb || (hb.healthComponent && hb.healthComponent.body && hb.healthComponent.body.teamComponent.teamIndex != teamComponent.teamIndex)) { hit = hb ? hb.healthComponent.body.footPosition : h.point; break; }
			}
			var flat = hit - transform.position; flat.y = 0f;
			if (flat.magnitude > row.Range) hit = transform.position + flat.normalized * row.Range + Vector3.up * (hit.y - transform.position.y);
			// Then down to the ground under that point.
			var top = hit + Vector3.up * 3f;
			if (Physics.Raycast(top, Vector3.down, out var g, 60f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) hit = g.point;
			return hit;
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();
			if (!characterMotor) { if (isAuthority) outer.SetNextStateToMain(); return; }

			switch (phase)
			{
				case Phase.WindUp:
					if (isAuthority)
					{
						characterMotor.moveDirection = Vector3.zero;
						var v = characterMotor.velocity; v.x *= .5f; v.z *= .5f; v.y = Mathf.Max(v.y, 0f);
						characterMotor.velocity = v;
					}
					if (fixedAge >= row.MinDuration)
					{
						phase = Phase.Leap;
						leapAt = fixedAge;
						Fx.Sound(row.Id + "/jump", "cast", transform.position);
						loop = Fx.Loop(row.Id, transform.position);
						if (anim) anim.Override("special_loop", row.Duration, true);
						// One trail, born with the leap.
						trail = Vfx.Play(row.Vfx, "loop", transform.position, row.Radius, transform);
						if (isAuthority) Launch();
					}
					break;

				case Phase.Leap:
				{
					var t = fixedAge - leapAt;
					if (isAuthority)
					{
						// Input steers the horizontal velocity the leap carries.
						var inDir = inputBank ? inputBank.moveVector : Vector3.zero; inDir.y = 0f;
						flatVel += inDir * 10f * Time.fixedDeltaTime;
						characterMotor.velocity = new Vector3(flatVel.x, characterMotor.velocity.y, flatVel.z);
						characterMotor.moveDirection = Vector3.zero;
					}
					bool landed = characterMotor.isGrounded && t > .15f;
					if (landed || t >= row.Duration) { Slam(); if (isAuthority) outer.SetNextStateToMain(); }
					break;
				}
			}
		}

		// A parabola that lands on `target`: time scales with distance, clamped between 0.45s
		// and most of the leap's duration.
		private void Launch()
		{
			var from = transform.position;
			var flat = target - from; flat.y = 0f;
			float grav = -Physics.gravity.y * characterMotor.gravityScale * characterMotor.gravityMultiplier;
			float T = Mathf.Clamp(flat.magnitude / Mathf.Max(1f, row.Speed), 0.45f, row.Duration * .85f);
			float rise = target.y - from.y;
			var v = flat / T;
			v.y = rise / T + .5f * grav * T;
			// Unground first so the floor doesn't hold the launch back.
			characterMotor.Motor.ForceUnground(0.1f);
			characterMotor.velocity = v; flatVel = new Vector3(v.x, 0f, v.z);
		}

		private void Slam()
		{
			phase = Phase.Done;
			var pos = characterBody.footPosition;
			var f = characterDirection ? characterDirection.forward : transform.forward;
			if (anim) anim.Override("special", .7f);
			Vfx.Play(row.Vfx, "hit", pos, row.Reach);
			Sound("hit");
			RatBurst.Play(pos, row.Reach, 12);
			RatBanner.Plant(row, pos, f);
			if (characterMotor) characterMotor.velocity = Vector3.zero;
			LorviroTest.Report("banner-slam", true, characterBody.baseNameToken);
			if (!Server) return;
			var hitFrom = pos + Vector3.up * 1.5f;
			foreach (var hb in Fx.Enemies(characterBody, pos, row.Reach))
			{
				var b = hb.healthComponent.body;
				var to = b ? b.corePosition : hb.transform.position;
				if (Physics.Linecast(hitFrom, to, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
				var d = to - pos; d.y = 0f;
				bool direct = d.magnitude <= row.Radius + (b ? b.radius : 0f);
				Fx.Hit(characterBody, hb, (direct ? row.DamagePct : row.SplashPct) / 100f, row.ProcCoefficient, to);
				if (b) Fx.Stun(hb.healthComponent, row.StunDuration * (b.isChampion ? row.BossMult : 1f));
			}
		}

		public override void OnExit()
		{
			DeadlockAudio.Stop(loop);
			Vfx.Stop(trail, .4f);
			// Interrupted before the landing: plant where you are.
			if (phase != Phase.Done) Slam();
			if (!Survivors.NoFallDamage(characterBody)) characterBody.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
			if (anim) { anim.StopOverride(); anim.ShowProps(false); }
			base.OnExit();
		}

		public override EntityStates.InterruptPriority GetMinimumInterruptPriority() { return EntityStates.InterruptPriority.PrioritySkill; }
	}

	// ult_swarm: begins the swarm at the caster.
	[Kind("ult_swarm")]
	public sealed class UltSwarm : UltState
	{
		public override void OnEnter()
		{
			base.OnEnter();
			Sound("cast");
			Vfx.Play(row.Vfx, "cast", characterBody.footPosition, 2f);
			if (anim && anim.HasClip("ult_start")) anim.Gesture("ult_start", 1f);
			RatSwarm.Begin(characterBody, row);
		}
		public override void FixedUpdate()
		{
			base.FixedUpdate();
			if (fixedAge >= .3f && isAuthority) outer.SetNextStateToMain();
		}
	}

	// phantom_strike: teleports beside a locked-on enemy and strikes it and those around it
	// several times. With no target the stock is refunded.
	[Kind("phantom_strike")]
	public sealed class PhantomStrike : DlrState
	{
		private HurtBox target;
		private int cuts;
		private float nextCut;
		private bool started;
		public override void OnEnter()
		{
			base.OnEnter();
			target = LockOn(row.Range);
			if (!target) { RefundStock(); return; }

			started = true;
			Sound("cast");
			var body = target.healthComponent.body;
			var pos = characterBody.footPosition;
			var toEnemy = body.footPosition - pos; toEnemy.y = 0f;
			if (toEnemy.sqrMagnitude < .01f) toEnemy = characterDirection ? characterDirection.forward : Vector3.forward;
			toEnemy.Normalize();

			var dest = body.footPosition + toEnemy * (body.radius + 1.2f);
			if (Physics.Raycast(dest + Vector3.up * 3f, Vector3.down, out var g, 8f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) dest = g.point;
			Vfx.Play(row.Vfx, "cast", characterBody.corePosition, 1f, null, dest + Vector3.up * characterBody.radius * 2f);

			if (isAuthority)
			{
				RoR2.TeleportHelper.TeleportBody(characterBody, dest, false);
				if (characterMotor) characterMotor.velocity = Vector3.zero;
			}
			if (characterDirection) characterDirection.forward = -toEnemy;
			if (anim) anim.Gesture("special_start", 1f);
			nextCut = .1f;
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();
			if (!started) { if (isAuthority) outer.SetNextStateToMain(); return; }
			if (isAuthority && characterMotor) { characterMotor.velocity = Vector3.zero; characterMotor.moveDirection = Vector3.zero; }

			// `row.Burst` strikes, one every `row.Interval`, scaled by attack speed.
			if (cuts < row.Burst && fixedAge >= nextCut)
			{
				cuts++;
				nextCut = fixedAge + row.Interval / attackSpeedStat;
				bool alive = target && target.healthComponent && target.healthComponent.alive;
				var b = alive ? target.healthComponent.body : null;
				if (anim) anim.Gesture("special", 1.6f);
				var pos = b ? b.corePosition : transform.position + (characterDirection ? characterDirection.forward : transform.forward) * 1.5f;
				Vfx.Play(row.Vfx, "hit", pos, cuts);
				Fx.Sound(row.Id, "hit", pos);
				if (b)
				{
					var hits = Fx.Enemies(characterBody, pos, row.Radius);
					// Prepend the target only if it isn't already among them.
					if (!hits.Exists(h => h.healthComponent == target.healthComponent)) hits.Insert(0, target);
					foreach (var hb in hits)
					{
						var eb = hb.healthComponent.body;
						if (!eb) continue;
						if (hb.healthComponent != target.healthComponent) Vfx.Play(row.Vfx, "hit", eb.corePosition, cuts);
						if (Server)
						{
							Fx.Hit(characterBody, hb, Coef, row.ProcCoefficient, eb.corePosition);
							// At least one stack of the buff per hit.
							for (int stk = 0; stk < Mathf.Max(1, (int)row.BuffStacks); stk++) Buffs.Stack(characterBody, eb, row.Buff);
						}
					}
				}
			}

			if (fixedAge >= row.Duration && isAuthority) outer.SetNextStateToMain();
		}

		public override EntityStates.InterruptPriority GetMinimumInterruptPriority() { return EntityStates.InterruptPriority.PrioritySkill; }
	}
}
