/*
 * Moves a thrown object under gravity and sweeps a sphere along each physics step, so that level
 * geometry or an enemy stops it and allies are passed through. A stop switches the object to
 * sitting until its fuse runs out. The count of stops, held in landed, decides three things:
 * whether the next step is a blast and a hop toward an enemy or the closing blast, which fuse
 * applies, and how large the sit effect is drawn. The object is destroyed when the owner is gone,
 * after the closing blast, or after 8 s of flight. OnDestroy then stops its sound and effects.
 */
using System;
using System.Collections.Generic;
using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain;

// The thrown scrap: it flies under gravity, sits where it lands, goes off after
// its fuse and hops on toward the nearest enemy. The last landing ends in the
// big blast.
public sealed class DlrScrap : MonoBehaviour {
	/// <summary>
	/// Hop flight time grows linearly from MinHopTime for a hop of zero length to MaxHopTime for a
	/// hop of the full HopRange.
	/// </summary>
	private const float MinHopTime = 0.45f;
	private const float MaxHopTime = 1.1f;

	private CharacterBody owner;
	private SkillRow row;
	private Vector3 vel;
	private bool damage;
	private bool sitting;
	private int landed;
	private int ticks;
	private int loop;
	private float age;
	private float ignoreUntil;
	private float sitAt;
	private float fuse;
	private GameObject vfx;
	private GameObject sitVfx;

	public static void Launch(CharacterBody owner, SkillRow row, Vector3 from, Vector3 dir,
		bool damage) {
		var scrap = new GameObject("DlrScrap_" + row.Id);
		scrap.transform.position = from;
		if (LorviroTest.Active) {
			Log.Info($"scrap: thrown from {from} along {dir.normalized} at {row.Speed} m/s (damage {damage})");
		}
		var s = scrap.AddComponent<DlrScrap>();
		s.owner = owner;
		s.row = row;
		s.vel = dir.normalized * row.Speed;
		s.damage = damage;
		s.vfx = Vfx.Play(row.Vfx, "loop", from, row.Radius, scrap.transform);
		s.loop = Fx.Loop(row.Id, from);
	}

	/// <summary>
	/// True from the ChainCount-th stop on. With ChainCount 3, stops 1 and 2 hop and stop 3 ends in
	/// Final. With ChainCount 0 or 1, the first stop is already the last.
	/// </summary>
	private bool Last => landed >= row.ChainCount;

	private void FixedUpdate() {
		if (!owner) {
			Destroy(gameObject);
			return;
		}
		float dt = Time.fixedDeltaTime;
		age += dt;
		if (sitting) {
			float waited = Time.fixedTime - sitAt;
			// ticks records the sounds already played on this stop: 0 none, 1 "tick" on the first
			// sitting step, 2 "tickFinal" at half the fuse, which only happens on the last stop.
			if (ticks == 0) {
				ticks = 1;
				Fx.Sound(row.Id, "tick", transform.position);
			}
			if (Last && ticks == 1 && waited >= fuse * 0.5f) {
				ticks = 2;
				Fx.Sound(row.Id, "tickFinal", transform.position);
			}
			if (waited < fuse) {
				return;
			}
			if (Last) {
				Final();
				return;
			}
			sitting = false;
			Vfx.Stop(sitVfx, 0.1f);
			// Land raised the object 0.25 above the stop point, so subtracting 0.25 puts the blast
			// back on that point.
			Vector3 at = transform.position - Vector3.up * 0.25f;
			Blast(at, row.Radius, row.DamagePct, row.Buff, "hit");
			Hop(at);
			return;
		}

		vel += Physics.gravity * dt;
		Vector3 pos = transform.position;
		Vector3 step = vel * dt;
		// Sweeps are skipped just after a hop, and also when the step is too short to give a
		// direction.
		if (age >= ignoreUntil && step.sqrMagnitude > 1e-8f) {
			int mask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
			RaycastHit[] hits = Physics.SphereCastAll(pos, 0.35f, step.normalized, step.magnitude,
				mask, QueryTriggerInteraction.Ignore);
			// SphereCastAll does not sort its results, so they are sorted here so that the closest
			// blocking hit wins.
			Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
			foreach (RaycastHit hit in hits) {
				HurtBox h = hit.collider.GetComponent<HurtBox>();
				// Level geometry stops it, and so does an enemy; allies are passed through.
				if (!h || h.healthComponent && h.healthComponent.body &&
				    h.healthComponent.body.teamComponent.teamIndex != owner.teamComponent.teamIndex) {
					// A distance of 0 means the sphere already overlapped the collider at the
					// start, and hit.point is then not usable.
					Land(hit.distance > 0f ? hit.point : pos, h != null);
					return;
				}
			}
		}
		transform.position = pos + step;
		if (age > 8f) {
			Final();
		}
	}

	private void Land(Vector3 at, bool onEnemy) {
		if (onEnemy) {
			at = DlrLob.Floor(at);
		}
		transform.position = at + Vector3.up * 0.25f;
		landed++;
		sitting = true;
		sitAt = Time.fixedTime;
		vel = Vector3.zero;
		ticks = 0;
		// Stops before the last use FuseFirst and then FuseNext. The last stop waits Interval
		// before the closing blast.
		fuse = Last ? row.Interval : landed == 1 ? row.FuseFirst : row.FuseNext;
		if (LorviroTest.Active) {
			Log.Info($"scrap: landing {landed} at {at} (on an enemy: {onEnemy}) after {age:F2} s, goes off in {fuse:F2} s");
		}
		sitVfx = Vfx.Play(row.Vfx, "sit", at, Last ? row.Reach : row.Radius, transform);
	}

	private void Hop(Vector3 at) {
		List<HurtBox> near = Fx.Enemies(owner, at, row.SeekRange, 1);
		float g = -Physics.gravity.y;
		Vector3 v;
		if (near.Count > 0) {
			CharacterBody target = near[0].healthComponent.body;
			Vector3 to = (target ? target.footPosition : near[0].transform.position) - at;
			to.y = 0f;
			// Caps the ground distance at HopRange, or at 4 when HopRange is 0. The vertical speed
			// solves drop.y = vy·t − ½g·t². For example, with HopRange 6 and a target 3 m away: t
			// = lerp(0.45, 1.1, 0.5) = 0.775 s. When HopRange is 0, t stays at 0.45 s.
			float dist = Mathf.Min(to.magnitude, row.HopRange > 0f ? row.HopRange : 4f);
			Vector3 drop = DlrLob.Floor(at + (to.sqrMagnitude > 0.0001f ? to.normalized * dist : Vector3.zero) +
			                            Vector3.up * 2f) - at;
			float t = Mathf.Lerp(MinHopTime, MaxHopTime, row.HopRange > 0f ? dist / row.HopRange : 0f);
			v = new Vector3(drop.x / t, drop.y / t + 0.5f * g * t, drop.z / t);
		} else {
			// With no enemy in range it hops straight up and falls back to its height after
			// MinHopTime.
			v = Vector3.up * 0.5f * g * MinHopTime;
		}
		vel = v;
		// The short window keeps the sweep from catching the surface it is leaving.
		ignoreUntil = age + 0.12f;
		Fx.Sound(row.Id + "/ready", "hit", at);
	}

	private void Blast(Vector3 at, float radius, float pct, string slow, string moment) {
		Vfx.Play(row.Vfx, moment, at, radius, null);
		Fx.Sound(row.Id, moment, at);
		if (LorviroTest.Active) {
			Log.Info($"scrap: {moment} blast at {at}, {radius} m, {Fx.Enemies(owner, at + Vector3.up * 0.5f, radius, 64).Count} enemies, damage {damage}");
		}
		if (!damage) {
			return;
		}
		foreach (HurtBox h in Fx.Enemies(owner, at + Vector3.up * 0.5f, radius, 64)) {
			CharacterBody b = h.healthComponent.body;
			// DamagePct is a percentage, so 150 is passed on as 1.5.
			Fx.Hit(owner, h, pct / 100f, row.ProcCoefficient,
				b ? b.corePosition : h.transform.position);
			if (b) {
				Buffs.Apply(owner, b, slow, 1f);
				Fx.KnockBack(owner, h.healthComponent, b.corePosition - at,
					row.Knockback * (b.isChampion ? row.BossMult : 1f));
			}
		}
	}

	private void Final() {
		if (!this || !gameObject) {
			return;
		}
		Vector3 at = transform.position;
		Blast(at, row.Reach, row.SplashPct, row.Debuff, "end");
		LorviroTest.Report("scrap-blasts", true, owner ? owner.baseNameToken : "");
		// Disabling stops further FixedUpdate calls before the destroy takes effect at the end of
		// the frame.
		enabled = false;
		Destroy(gameObject);
	}

	private void OnDestroy() {
		DeadlockAudio.Stop(loop);
		Vfx.Stop(vfx, 0.2f);
		Vfx.Stop(sitVfx, 0.1f);
	}
}
