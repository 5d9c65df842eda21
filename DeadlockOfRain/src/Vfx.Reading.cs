/*
 * Builds the Wraith visuals. Wraith maps an effect id to the gun, card, mind, full-auto or
 * telekinesis creator, and each of those switches on a moment string. PurpleSmoke is the shared
 * four-layer smoke burst reused by the card, mind and telekinesis impacts. Instant moments fire
 * bursts, rings, flashes and shakes and return null. Lasting ones, such as the card in flight, the
 * mind aim marker and the telekinesis loop, are built under a Root and returned so callers can
 * track them. The card's tint comes from CardColor, keyed by the angle value passed through as the
 * suit.
 */
using RoR2;
using UnityEngine;

namespace DeadlockOfRain {

	// The Wraith effects, split out of Vfx.cs.
	public static partial class Vfx {

		static GameObject Wraith(string id, string moment, Vector3 at, float radius, Transform follow, Vector3? to, float angle) {
			// Only the card uses angle, as its suit, and only telekinesis uses to; an unknown id
			// yields null.
			switch (id) {
				case "wraith_gun": return WraithGun(moment, at);
				case "wraith_card": return WraithCard(moment, at, radius, follow, angle);
				case "wraith_mind": return WraithMind(moment, at, radius);
				case "wraith_fullauto": return WraithFullAuto(moment, at, radius, follow);
				case "wraith_tk": return WraithTk(moment, at, radius, follow, to);
				default: return null;
			}
		}

		/// <summary>Layered purple smoke at one point: dark smoke, tinted smoke, violet and magenta glow.</summary>
		static void PurpleSmoke(Vector3 at, float size, int count, float life, float speed, float spread, bool upward = true) {
			// Layer counts come from count with floors: count 6 gives 3 dark, 6 tinted, 3 violet
			// and 1 magenta, while count 1 gives 1, 1, 2 and 1. Dark smoke lives longest and is
			// largest, and each later layer is shorter-lived and smaller.
			Burst(at, "mat_smoke", wraithSmokeDark, Mathf.Max(1, count / 2), life * 1.3f, speed * 0.6f, size * 1.9f, spread, false, upward, 0f);
			Burst(at, "mat_smoke", wraithSmoke, count, life * 1.1f, speed, size * 1.5f, spread, false, upward, 0f);
			Burst(at, "mat_glow", wraithViolet, Mathf.Max(2, count / 2), life * 0.8f, speed * 0.7f, size * 1.1f, spread, false, upward, 0f);
			// The magenta core always passes false for upward, whatever the caller asked.
			Burst(at, "mat_glow", wraithMagenta, Mathf.Max(1, count / 4), life * 0.5f, speed * 0.5f, size * 0.5f, spread, false, false, 0f);
		}

		// ============ Wraith Gun ============

		static GameObject WraithGun(string moment, Vector3 at) {
			// Only the muzzle moment draws anything, and the gun never returns a root.
			if (moment != "muzzle") return null;
			Burst(at, "mat_glow", wraithLilac, 1, 0.06f, 0f, 0.45f, 0.2f, false, false, 0f);
			Burst(at, "mat_smoke", wraithSmoke, 1, 0.45f, 0.8f, 0.25f, 0.05f, false, true, 0f);
			Burst(at, "mat_spark", wraithMagenta, 2, 0.1f, 6f, 0.04f, 0.2f, false, false, 0f);
			return null;
		}

		// ============ Wraith Card ============

		static GameObject WraithCard(string moment, Vector3 at, float radius, Transform follow, float suit) {
			// The colour is resolved once and shared by every moment below.
			Color col = CardColor(suit);
			switch (moment) {
				case "cast": {
					Burst(at, "mat_smoke", wraithSmoke, 6, 0.5f, 0.6f, 0.45f, 0.15f, false, true, 0f);
					Burst(at, "mat_glow", col, 2, 0.15f, 0f, 0.6f, 0.2f, false, false, 0f);
					Burst(at, "mat_spark", wraithLilac, 8, 0.25f, 2.5f, 0.04f, 0.1f, false, false, 0f);
					return null;
				}
				// The card itself, tumbling, with smoke, glow, sparks and a trail.
				case "loop": {
					GameObject go = Root(at, 0, follow);
					GameObject flat = new GameObject("spin");
					flat.transform.SetParent(go.transform, false);
					bool proper = false;
					// A built prop model is used when available, scaled by the global model scale
					// times 6. A null result leaves proper false and falls through to the
					// primitive.
					var cardModel = PropModels.Build("wraith_card_prop");
					if (cardModel != null) {
						cardModel.Root.transform.SetParent(flat.transform, false);
						cardModel.Root.transform.localScale = Vector3.one * ModelBuilder.GlobalScale * 6;
						proper = true;
					}
					if (!proper) {
						// The fallback is a cube squashed into a thin 0.45 by 0.7 slab. Its
						// collider is removed, and each call gives it a new material from the
						// template.
						GameObject prim = GameObject.CreatePrimitive(PrimitiveType.Cube);
						Object.Destroy(prim.GetComponent<Collider>());
						prim.transform.SetParent(flat.transform, false);
						prim.transform.localScale = new Vector3(0.45f, 0.7f, 0.04f);
						Material m = new Material(ModelBuilder.Template);
						m.color = new Color(0.95f, 0.92f, 0.85f);
						prim.GetComponent<MeshRenderer>().sharedMaterial = m;
					}
					// The spin is on the "spin" child, so the particles, trail and light on the
					// root do not tumble with the card.
					flat.AddComponent<Tumble>().DegPerSec = 900f;
					Particles(go, "mat_smoke", wraithSmoke, 60, 0, 0.7f, 0.4f, 0.7f, 0.1f, true, false, false, false, 0, 0, false);
					Particles(go, "mat_glow", wraithViolet, 40, 0, 0.35f, 0.2f, 0.6f, 0.1f, true, false, false, false, 0, 0, false);
					Particles(go, "mat_glow", col, 25, 0, 0.12f, 0f, 0.7f, 0f, false, false, false, false, 0, 0, false);
					Particles(go, "mat_spark", wraithLilac, 30, 0, 0.25f, 1f, 0.04f, 0f, true, false, false, false, 0, 0, false);
					Trail(go, wraithViolet, 0.22f, 0.25f);
					Light(go, col, 3f, 1.2f);
					return go;
				}
				// The hit colour = the card's own pick, plus a per-suit extra.
				case "hit": {
					PurpleSmoke(at, 1.1f, 12, 0.9f, 2.2f, 0.3f, true);
					Burst(at, "mat_glow", col, 3, 0.2f, 0f, 2.2f, 0.2f, false, false, 0f);
					Burst(at, "mat_spark", col, 22, 0.45f, 7f, 0.07f, 0.2f, false, false, 0.5f);
					Ring(at, col, 0.3f, 2.5f, 0.3f, 0.25f, true);
					Flash(at, col, 6f, 0.25f, 5f);
					// The extra rounds suit on its own, so a value outside 0 to 3 adds no extra
					// even though col was clamped to a table entry. Suit 1 flashes with
					// cardColors[1] directly.
					switch (Mathf.RoundToInt(suit)) {
						case 0:
							Burst(at, "mat_glow", new Color(0.6f, 0.02f, 0.05f), 14, 0.7f, 4f, 0.18f, 0.2f, false, false, 2.5f); break;   // dark-red aura
						case 1: {
							Burst(at, "mat_spark", new Color(1f, 0.92f, 0.6f), 30, 0.6f, 11f, 0.09f, 0.2f, false, false, 0f);
							Flash(at, cardColors[1], 10f, 0.35f, 8f);
							break;
						}
						case 2: {                                                                     // chain lightning
							for (int e = 0; e < 4; e++) {
								// Each of the four bolts runs from the hit to a random point 1.8
								// away.
								Vector3 cast = at + Random.onUnitSphere * 1.8f;
								Bolt(at, cast, col, 0.12f, 0.25f, 6, 0.3f, true);
							}
							break;
						}
						case 3: Burst(at, "mat_fire_puff", col, 10, 0.6f, 2.5f, 0.9f, 0.3f, false, true, 0f); break;
					}
					return null;
				}
				case "end": {
					PurpleSmoke(at, 0.7f, 6, 0.6f, 1.2f, 0.2f, true);
					Burst(at, "mat_spark", col, 8, 0.3f, 4f, 0.05f, 0.2f, false, false, 0f);
					return null;
				}
				default: return null;
			}
		}

		// ============ Wraith Mind ============

		static GameObject WraithMind(string moment, Vector3 at, float radius) {
			if (moment == "aim") {
				// Marks where the blast lands -- a drifting smoke system in a faint violet area.
				GameObject rootAim = Root(at, 0, null);
				GameObject omni = GameObject.CreatePrimitive(PrimitiveType.Sphere);
				Object.Destroy(omni.GetComponent<Collider>());
				omni.transform.SetParent(rootAim.transform, false);
				// Unity's sphere primitive is one unit across, so scaling by radius * 2 makes its
				// radius equal to radius. Its collider is removed so it is only visual.
				omni.transform.localScale = Vector3.one * radius * 2;
				omni.GetComponent<MeshRenderer>().sharedMaterial = Mat("mat_area", wraithViolet);
				GameObject swirl = new GameObject("swirl");
				swirl.transform.SetParent(rootAim.transform, false);
				swirl.transform.localPosition = Vector3.up * 0.2f;
				// Only the swirl child spins, carrying its two particle sets at 140 degrees per
				// second; the particles on the root stay put.
				swirl.AddComponent<Spin>().DegPerSec = 140;
				Particles(swirl, "mat_smoke", wraithSmoke, 45, 0, 1.0f, 0.4f, 1.2f, radius, false, false, false, false, 0, 0, true);
				Particles(swirl, "mat_glow", wraithMagenta, 40, 0, 0.5f, 0.2f, 0.5f, radius, false, false, false, false, 0, 0, true);
				Particles(rootAim, "mat_glow", wraithViolet, 20, 0, 0.8f, 1.2f, 0.8f, radius * 0.6f, false, false, true, false, 0, 0, false);
				Particles(rootAim, "mat_smoke", wraithSmoke, 20, 0, 1.3f, 1.5f, 0.9f, radius * 0.5f, false, false, true, false, 0, 0, false);
				Particles(rootAim, "mat_spark", wraithLilac, 20, 0, 0.6f, 1.8f, 0.04f, radius * 0.6f, false, false, true, false, 0, 0, false);
				Light(rootAim, wraithViolet, radius * 3f, 1.5f, Vector3.up * 0.6f).gameObject.AddComponent<Flicker>();
				return rootAim;
			}
			// Any moment other than aim, end or hit produces nothing.
			if (moment != "end" && moment != "hit") return null;

			// End and hit share the blast; hit is louder, with 26 smoke instead of 20, and is the
			// only one that shakes.
			bool loud = moment == "hit";
			Vector3 c = at + Vector3.up * 0.8f;            // the body's middle, not the floor
			float k = 1.5f;
			PurpleSmoke(c, k, loud ? 26 : 20, 1.2f, 2.5f, 0.7f, true);
			Burst(at, "mat_smoke", wraithSmoke, 14, 1f, radius * 2.5f, 1.1f, 0.4f, true, false, 0f);
			Burst(at + Vector3.up, "mat_spark", wraithLilac, 30, 0.6f, 5f, 0.06f, 0.5f, false, true, 0f);
			Burst(at + Vector3.up, "mat_glow", wraithMagenta, 3, 0.25f, 0f, 2.6f, 0.2f, false, false, 0f);
			Ring(at + Vector3.up * 0.15f, wraithViolet, 0.4f, radius * 2.5f, 0.45f, 0.35f, false);
			Flash(at + Vector3.up, wraithViolet, 8f, 0.4f, 6f);
			if (loud) Shake(at, 12, 0.6f, 0.2f);
			return null;
		}

		// ============ Wraith Full Auto ============

		static GameObject WraithFullAuto(string moment, Vector3 at, float radius, Transform follow) {
			switch (moment) {
				case "cast": {
					// Cast alone adds a ring 0.6 below at and a flash alongside its followed root.
					GameObject go = Root(at, 2f, follow);
					Particles(go, "mat_smoke", wraithSmoke, 0, 26, 1.1f, 3f, 1.1f, radius + 0.3f, false, false, false, false, 0, 0, true);
					Particles(go, "mat_smoke", wraithSmokeDark, 0, 12, 1.3f, 1.5f, 1.4f, radius, false, false, true, false, 0, 0, false);
					Particles(go, "mat_spark", wraithLilac, 0, 35, 0.6f, 5f, 0.05f, radius, false, false, true, false, 0, 0, false);
					Particles(go, "mat_glow", wraithMagenta, 0, 4, 0.3f, 0f, 3f, 0f, false, false, false, false, 0, 0, false);
					Ring(at - Vector3.up * 0.6f, wraithViolet, 0.5f, 4f, 0.45f, 0.4f, false);
					Flash(at, wraithViolet, 7f, 0.4f, 5f);
					return go;
				}
				case "loop": {
					GameObject go = Root(at, 0, follow);
					Particles(go, "mat_smoke", wraithSmoke, 30, 0, 0.8f, 0.8f, 0.6f, 0.1f, true, false, true, false, 0, 0, false);
					Particles(go, "mat_spark", wraithMagenta, 18, 0, 0.3f, 2f, 0.04f, 0f, true, false, false, false, 0, 0, false);
					Particles(go, "mat_glow", wraithViolet, 25, 0, 0.4f, 0.5f, 0.6f, 0f, true, false, false, false, 0, 0, false);
					Light(go, wraithViolet, 3f, 1f).gameObject.AddComponent<Flicker>();
					return go;
				}
				default: return null;
			}
		}

		// ============ Wraith Telekinesis ============

		static GameObject WraithTk(string moment, Vector3 at, float radius, Transform follow, Vector3? to) {
			switch (moment) {
				case "cast": {
					Ring(at + Vector3.up * 0.3f, wraithViolet, 1f, radius, 0.7f, 1.2f, false);
					Ring(at + Vector3.up * 1.2f, wraithMagenta, 0.5f, radius * 0.8f, 0.9f, 0.6f, false);
					Burst(at, "mat_smoke", wraithSmoke, 40, 1.4f, radius * 0.9f, 2.6f, 1f, true, false, 0f);
					Burst(at, "mat_smoke", wraithSmokeDark, 16, 1.6f, radius * 0.5f, 3.2f, 1f, true, false, 0f);
					PurpleSmoke(at + Vector3.up, 1.6f, 18, 1.4f, 2f, 0.8f, true);
					Burst(at + Vector3.up, "mat_spark", wraithLilac, 60, 0.9f, 12f, 0.07f, 0.6f, false, true, 0f);
					Flash(at + Vector3.up * 1.5f, wraithViolet, radius * 0.6f, 0.6f, 7f);
					Shake(at, radius, 1.2f, 0.4f);
					return null;
				}
				case "loop": {
					// Loop and wave pass radius as Root's second argument, unlike the 0 used by
					// the other loops.
					GameObject go = Root(at, radius, follow);
					Particles(go, "mat_smoke", wraithSmoke, 45, 0, 1.1f, 1.2f, 1.8f, 1f, true, false, false, false, 0, 0, false);
					Particles(go, "mat_smoke", wraithSmokeDark, 20, 0, 1.3f, 1.5f, 2.2f, 0.8f, true, false, false, true, 0, 0, false);
					Particles(go, "mat_glow", wraithViolet, 30, 0, 0.6f, 0.6f, 1.6f, 0.9f, true, false, false, false, 0, 0, false);
					Particles(go, "mat_glow", wraithMagenta, 12, 0, 0.3f, 0.3f, 2.2f, 0.4f, false, false, false, false, 0, 0, false);
					Particles(go, "mat_spark", wraithLilac, 25, 0, 0.5f, 1.5f, 0.05f, 0.8f, true, false, false, false, 0, 0, false);
					Light(go, wraithViolet, 4f, 1.5f, Vector3.up * 0.5f).gameObject.AddComponent<Flicker>();
					return go;
				}
				case "wave": {
					GameObject go = Root(at, radius, follow);
					Trail(go, wraithViolet, 0.5f, 0.35f);
					Particles(go, "mat_smoke", wraithSmoke, 70, 0, 0.9f, 0.3f, 1.6f, 0.5f, true, false, false, false, 0, 0, false);
					Particles(go, "mat_glow", wraithViolet, 40, 0, 0.4f, 0.2f, 1.2f, 0.4f, true, false, false, false, 0, 0, false);
					Particles(go, "mat_spark", wraithMagenta, 30, 0, 0.3f, 1f, 0.05f, 0.4f, true, false, false, false, 0, 0, false);
					return go;
				}
				case "trigger": {
					// With no target, the beam aims 20 units along world forward.
					Vector3 target = to.HasValue ? to.Value : at + Vector3.forward * 20f;
					GameObject go = Root(at, 0.4f, null);
					// The beam runs from zero to target - at, which is the target relative to at.
					LineRenderer beam = Line(go.transform, wraithMagenta, 0.5f, Vector3.zero, target - at, "mat_tracer");
					beam.widthCurve = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 0));
					// FadeLine gets 0.35 against the root's 0.4. The root is not returned, so
					// callers get null.
					go.AddComponent<FadeLine>().Life = 0.35f;
					PurpleSmoke(at, 1f, 10, 0.8f, 3f, 0.3f, true);
					return null;
				}
				case "hit":
				case "slam": {
					// Slam scales by 1.6, and counts are truncated: smoke 16 becomes 25 (from
					// 25.6), ground smoke 10 becomes 16 and sparks 30 become 48. Shake's second
					// argument stays at 25 while its third grows by k.
					float k = moment == "slam" ? 1.6f : 1f;
					PurpleSmoke(at + Vector3.up * 0.5f, 1.8f * k, (int)(16f * k), 1.2f, 3f * k, radius * 0.4f, true);
					Burst(at, "mat_smoke", wraithSmoke, (int)(10f * k), 0.9f, radius * 2f, 1.2f * k, 0.4f, true, false, 0f);
					Burst(at, "mat_spark", wraithLilac, (int)(30f * k), 0.7f, 9f * k, 0.07f, 0.3f, false, true, 1.5f);
					Ring(at + Vector3.up * 0.2f, wraithViolet, 0.4f, radius * 2f * k, 0.4f, 0.6f, false);
					Flash(at + Vector3.up, wraithViolet, 8f * k, 0.35f, 6f * k);
					Shake(at, 25f, 1.2f * k, 0.3f);
					return null;
				}
				default: return null;
			}
		}
	}
}
