/*
 * Builds the Viscous goo, splatter and cube visuals, each chosen by a moment string. One-shot
 * moments fire bursts, splashes, stains or shakes and return null. Lasting moments hang meshes,
 * particles, lights and behaviour components under a Root object and return that root. Fist
 * assembles a puff hand for other effects, and CubeMesh lazily caches Unity's cube mesh as the
 * cube's fallback shape.
 */
using RoR2;
using UnityEngine;

namespace DeadlockOfRain {

	/// <summary>
	/// Effect creators. Every creator returns the attach point (so tweens and followers can ride it) or null.
	/// </summary>
	public static partial class Vfx {

		// ---------- Viscous -- goo ----------

		static GameObject ViscousGoo(string moment, Vector3 at, float radius, Transform follow, Vector3? to) {
			switch (moment) {
				case "muzzle": {
					DropBurst(at, gooSheen, 3, 0.15f, 2f, 0.1f, 0.05f, 1.6f);
					return null;
				}
				case "hit": {
					Vector3 fwd;
					// With a target, the stain faces from at toward it, using the raw unnormalized
					// difference; without one it faces straight up.
					if (to.HasValue) {
						fwd = to.Value - at;
					} else {
						fwd = Vector3.up;
					}
					DropBurst(at, gooBase, 7, 0.45f, 3f, 0.14f, 0.1f, 1.6f);
					Stain(at, fwd, 0.6f, follow, 2f);
					return null;
				}
				case "loop": {
					GameObject go = Root(at, 0, follow);
					// Ball size is radius * 1.3 floored at 0.25: radius 1 gives 1.3, and radius
					// 0.1 gives 0.13, which is raised to 0.25. The Wobble sits on the ball's
					// parent, and its base stretches z to 1.5 against 0.85 on x and y.
					GooBall(go.transform, Mathf.Max(0.25f, radius * 1.3f), false, 0.1f).transform.parent
						.gameObject.AddComponent<Wobble>().Base = new Vector3(0.85f, 0.85f, 1.5f);
					Drops(go, gooBase, 14, 0, 0.4f, 0.1f, 0.12f, 0f, false, 1.2f);
					return go;
				}
				default:
					return null;
			}
		}

		// ---------- Viscous Splatter ----------

		static GameObject ViscousSplatter(string moment, Vector3 at, float radius, Transform follow, float life) {
			switch (moment) {
				case "aim": {
					GameObject go = Root(at, 0, null);
					go.AddComponent<FloorDisc>().Radius = radius;
					GameObject edge = new GameObject("edge");
					edge.transform.SetParent(go.transform, false);
					edge.transform.localPosition = Vector3.up * 0.3f;
					Particles(edge, "mat_glow", gooRim, 90, 0, 0.45f, 0.8f, 0.55f, radius, true, false, false, false, 0, 0, true);
					// The arc starts with both ends at zero and is switched to world space, so any
					// points written to it later are world positions, not offsets from the root.
					LineRenderer brow = Line(go.transform, gooRim, 0.12f, Vector3.zero, Vector3.zero, "mat_tracer");
					brow.name = "arc";
					brow.useWorldSpace = true;
					brow.sharedMaterial = Solid(gooRim);
					// Width starts at 0.3 of full, reaches full by 15% of the length and stays
					// there.
					brow.widthCurve = new AnimationCurve(new Keyframe(0, 0.3f), new Keyframe(0.15f, 1f), new Keyframe(1, 1));
					return go;
				}
				case "loop": {
					GameObject go = Root(at, 0, follow);
					GooBall(go.transform, 1, false, 0.1f).transform.parent
						.gameObject.AddComponent<Wobble>().Base = Vector3.one;
					go.AddComponent<Dripper>().Radius = 0.4f;
					return go;
				}
				case "hit":
					BigSplash(at, radius);
					Shake(at, radius * 2f, 0.3f, 0.3f);
					return null;
				case "refill": {
					GameObject go = Root(at, 1f, follow);
					Particles(go, "mat_glow", gooRim, 0, 40, 0.6f, 3f, 0.4f, 1.2f, true, false, true, false, 0, 0, true);
					Drops(go, gooSheen, 0, 24, 0.7f, 4f, 0.25f, 0.8f, true, 0.5f);
					Ring(at + Vector3.up * 0.2f, gooRim, 1.6f, 0.3f, 0.35f, 0.25f, false);
					Flash(at + Vector3.up, gooRim, 6f, 0.3f, 3f);
					return go;
				}
				// It came to rest: the goo settles into the ground under it and drains away.
				case "puddle": {
					// Root gets life + 1.5, and Sink waits max(0.5, life - 1) then sinks over 1:
					// for life 4 the root gets 5.5 and the sink runs from 3 to 4.
					GameObject go = Root(at, life + 1.5f, null);
					GameObject pool = new GameObject("pool");
					pool.transform.SetParent(go.transform, false);
					Mesh mesh = DrapeMesh(at, radius, 10, 40);
					CelGoo goo = Goo(pool.transform, mesh, 0, false, 0.03f);
					goo.Pulse = 0.01f;  // barely -- it should read as matter, not FX
					goo.Flat = true;
					go.AddComponent<DestroyMesh>().Mesh = mesh;
					var bub = go.AddComponent<Bubbler>();
					bub.Radius = radius * 0.8f;
					// Bubble rate never drops under 2: radius 5 gives 3, and radius 2 gives 1.2,
					// which is raised to 2.
					bub.Rate = Mathf.Max(2, radius * 0.6f);
					var sink = go.AddComponent<Sink>();
					sink.After = Mathf.Max(0.5f, life - 1f);
					sink.Over = 1f;
					sink.Target = pool.transform;
					return go;
				}
				default:
					return null;
			}
		}

		// ---------- Viscous Cube ----------

		static GameObject ViscousCube(string moment, Vector3 at, float radius, Transform follow) {
			switch (moment) {
				case "loop": {
					GameObject go = Root(at, 0, follow);
					GameObject feet = new GameObject("feet");
					feet.transform.SetParent(go.transform, false);
					// When following, feet is offset by at minus the followed transform's
					// position; without a follow target it stays at the root's origin.
					if (follow) feet.transform.localPosition = at - follow.position;
					// The cached prop mesh is preferred, and the built-in cube is used when Prop
					// returns null.
					CelGoo goo = Goo(feet.transform, DeadlockCache.Prop("viscous_cube_prop") ?? CubeMesh(), radius, false, 0.03f);
					goo.Gel = true;
					goo.transform.parent.localPosition = Vector3.up * radius * 0.45f;
					goo.transform.parent.gameObject.AddComponent<Jiggle>();
					GameObject bubbles = new GameObject("bubbles");
					bubbles.transform.SetParent(feet.transform, false);
					Drops(bubbles, gooSheen, 10, 0, 1.6f, radius * 0.5f, 0.16f, radius * 0.35f, true, -0.05f);
					Dripper drip = feet.AddComponent<Dripper>();
					drip.Radius = radius * 0.45f;
					drip.Height = radius * 0.2f;
					drip.Rate = 4f;
					Light(feet, gooSheen, radius * 2.5f, 1.2f, Vector3.up * radius * 0.5f);
					return go;
				}
				case "tether": {
					GameObject go = Root(at, 0, null);
					go.AddComponent<TetherSet>();
					return go;
				}
				case "hit":
					BigSplash(at + Vector3.up * 0.4f, radius);
					Shake(at, radius * 2f, 0.35f, 0.35f);
					return null;
				default:
					return null;
			}
		}

		// A fist built from puffs, scaled by `size`.
		static void Fist(Transform parent, float size) {
			Puff(parent, new Vector3(0, -0.75f, 0), new Vector3(0.42f, 1.7f, 0.42f), 0.04f, false, size);
			Puff(parent, new Vector3(0, 0.42f, 0), new Vector3(0.82f, 0.72f, 0.66f), 0.05f, true, size);
			for (int i = 0; i < 4; i++) {
				// Four fingers sit at x = -0.3, -0.1, 0.1 and 0.3, and the outer ones sit lower:
				// at x = ±0.3 the upper puff is at 0.745 and the lower at 0.49.
				float x = -0.3f + i * 0.2f;
				Puff(parent, new Vector3(x, 0.82f - Mathf.Abs(x) * 0.25f, 0.08f), Vector3.one * 0.3f, 0.03f, false, size);
				Puff(parent, new Vector3(x, 0.55f - Mathf.Abs(x) * 0.2f, 0.33f), new Vector3(0.19f, 0.34f, 0.24f), 0.03f, false, size);
			}
			Puff(parent, new Vector3(0.38f, 0.38f, 0.3f), new Vector3(0.22f, 0.22f, 0.5f), 0.03f, false, size);
		}

		static Mesh CubeMesh() {
			// Unity's bool check treats a destroyed mesh as missing. Otherwise the primitive is
			// made once, its shared mesh is kept and the probe object is destroyed.
			if (cubeMesh) return cubeMesh;
			GameObject probe = GameObject.CreatePrimitive(PrimitiveType.Cube);
			cubeMesh = probe.GetComponent<MeshFilter>().sharedMesh;
			Object.Destroy(probe);
			return cubeMesh;
		}
	}
}
