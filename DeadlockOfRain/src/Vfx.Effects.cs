/*
 * Holds the tether mover, the Viscous punch, ball and gooed effects, and the card colour lookup
 * used by the Wraith card. Each effect switches on a moment string. Bursts, splashes, stains and
 * shakes return null, while persistent pieces are built under a Root that is returned so callers
 * can move or track it. SetTethers works on the root that the cube's "tether" moment returns.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain {

	// The big set-piece effects, split out of Vfx.cs.
	public static partial class Vfx {

		// ============ Viscous Cube (VC) ============

		/// <summary>Moves the tether set's from/to ends.</summary>
		public static void SetTethers(GameObject tethers, Vector3 from, List<Vector3> to) {
			// Does nothing if the object is null, destroyed or has no TetherSet; otherwise the new
			// ends go straight to TetherSet.Set.
			if (!tethers) return;
			var set = tethers.GetComponent<TetherSet>();
			if (set) set.Set(from, to);
		}

		// ============ Viscous Punch (VP) ============

		static GameObject ViscousPunch(string moment, Vector3 at, float radius) {
			switch (moment) {
				case "aim": {
					GameObject go = Root(at, 0, null);
					Dome(go.transform, radius, gooRim);
					GameObject edge = new GameObject("edge");
					edge.transform.SetParent(go.transform, false);
					edge.transform.localPosition = Vector3.up * 0.3f;
					Particles(edge, "mat_glow", gooRim, 70, 0, 0.4f, 0.6f, 0.45f, radius, true, false, false, false, 0, 0, true);
					// The launch arrow above the centre: it points up.
					LineRenderer arrow = Line(go.transform, gooRim, 0.25f, Vector3.up * 0.2f, Vector3.up * 6, "mat_tracer");
					// The arrow runs six units up, full width at the base and tapering to zero at
					// the tip.
					arrow.widthCurve = new AnimationCurve(new Keyframe(0,1), new Keyframe(1,0));
					return go;
				}
				case "telegraph": {
					GameObject go = Root(at, 0, null);
					Dome(go.transform, radius, gooBase);
					Bubbler bub = go.AddComponent<Bubbler>();
					bub.Radius = radius * 0.7f;
					// Bubble rate grows with the dome, so radius 3 gives 24, spread over 0.7 of
					// the radius.
					bub.Rate = radius * 8f;
					return go;
				}
				// The fist that rises on the landing spot, turned to face the camera.
				case "hit": {
					GameObject go = Root(at, 1.7f, null);
					Camera cam = Camera.main;
					if (cam) {
						Vector3 toCamera = cam.transform.position - at;
						toCamera.y = 0;
						// Flattening y keeps the fist upright. The turn is skipped when the camera
						// is within 0.1 horizontally, where there is no usable direction.
						if (toCamera.sqrMagnitude > 0.01f) go.transform.rotation = Quaternion.LookRotation(toCamera.normalized);
					}
					// Fist height is radius * 0.9 floored at 2.5: radius 4 gives 3.6, and radius 2
					// gives 1.8, which is raised to 2.5. Riser receives the same size.
					float top = Mathf.Max(2.5f, radius * 0.9f);
					GameObject rise = new GameObject("rise");
					rise.transform.SetParent(go.transform, false);
					Fist(rise.transform, top);
					rise.AddComponent<Riser>().Size = top;
					Splash(at, radius, 22);
					Shake(at, radius * 3f, 0.25f, 0.3f);
					Stain(at, Vector3.up, radius * 0.6f, null, 3f);
					return go;
				}
				default:
					return null;
			}
		}

		// ============ Viscous Ball (VB) ============

		static GameObject ViscousBall(string moment, Vector3 at, float radius) {
			switch (moment) {
				case "loop": {
					GameObject go = Root(at, 0, null);
					GameObject core = new GameObject("spin");
					core.transform.SetParent(go.transform, false);
					GooBall(core.transform, radius * 2f, true, 0.035f).Pulse = 0.02f;
					Dripper drip = go.AddComponent<Dripper>();
					drip.Radius = radius * 0.8f;
					// The negative height starts drips 0.6 of the radius below the centre, from
					// within 0.8 of the radius.
					drip.Height = -radius * 0.6f;
					drip.Rate = 5;
					Light(go, gooSheen, radius * 2.5f, 1f);
					return go;
				}
				case "cast": {
					Splash(at, radius * 1.5f, 16);
					return null;
				}
				case "hit": {
					Globs(at, 5, 7, 0.35f);
					DropBurst(at, gooBase, 12, 0.6f, 7f, 0.22f, 0.3f, 1.6f);
					return null;
				}
				case "slam": {
					Splash(at, radius, 26);
					Shake(at, radius * 3f, 0.3f, 0.35f);
					Stain(at, Vector3.up, radius * 0.5f, null, 3f);
					return null;
				}
				case "bounce": {
					DropBurst(at, gooBase, 6, 0.5f, 4f, 0.2f, radius * 0.4f, 1.6f);
					Stain(at, Vector3.up, radius * 0.7f, null, 2f);
					return null;
				}
				case "end": {
					Globs(at, 12, radius * 4f, 0.45f);
					DropBurst(at, gooBase, 24, 0.8f, radius * 3f, 0.3f, radius * 0.6f, 1.6f);
					Flash(at, gooSheen, radius * 3f, 0.3f, 2.5f);
					return null;
				}
				default:
					return null;
			}
		}

		// ============ Viscous Gooed ============

		static GameObject ViscousGooed(string moment, Transform follow) {
			CharacterBody cb = follow ? follow.GetComponent<CharacterBody>() : null;
			// Only "hit" does anything, and only once per body, since a GooedFx already present is
			// left alone. The method always returns null.
			if (moment == "hit" && cb && !cb.GetComponent<GooedFx>())
				cb.gameObject.AddComponent<GooedFx>();
			return null;
		}

		static Color CardColor(float suit) {
			// Rounds the suit and clamps it to the table: 2.6 picks index 3, -1 picks 0, and
			// anything past the end picks the last colour.
			return cardColors[Mathf.Clamp(Mathf.RoundToInt(suit), 0, cardColors.Length - 1)];
		}
	}
}
