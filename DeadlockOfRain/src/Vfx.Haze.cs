/*
 * Builds effects for soul orbs and for one hero's abilities from textured quads, beams, ribbons,
 * particle systems and a few physics primitives. Haze turns an ability id and a moment string into
 * a call to one handler, which spawns short-lived pieces at a point. The gun, smoke and phantom
 * handlers return null. The dagger's loop moment returns its root so the caller keeps it. The
 * chain template and the flame material are built lazily and cached in static fields, so their
 * first use pays the cost and later calls reuse the result. Optional detail is added only when
 * Rich is true.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain
{
public static partial class Vfx
{
	/// <summary>
	/// Builds the chain prop once and caches it, then returns it with the length and direction of
	/// its longest mesh axis. If the build fails, it returns null and the out values are whatever
	/// the cached fields already hold.
	/// </summary>
	static GameObject ChainTemplate(out float length, out Vector3 axis)
	{
		if (!chainTemplate)
		{
			var built = PropModels.Build("billy_chain_prop");
			if (built != null)
			{
				chainTemplate = built.Root;
				// The template is kept inactive so it never shows in the scene, and it is kept
				// alive across scene loads.
				chainTemplate.SetActive(false);
				Object.DontDestroyOnLoad(chainTemplate);
				// The first flag seeds the bounds from the first real mesh. Without it,
				// Encapsulate would grow a default zero-size box at the origin to include that
				// point.
				var bounds = default(Bounds);
				bool first = true;
				foreach (var mf in chainTemplate.GetComponentsInChildren<MeshFilter>(true))
				{
					if (!mf.sharedMesh)
						continue;
					if (first)
					{
						bounds = mf.sharedMesh.bounds;
						first = false;
					}
					else
						bounds.Encapsulate(mf.sharedMesh.bounds);
				}
				var size = bounds.size;
				// Picks the largest extent, and ties go to x, then y. For example, size (0.2, 1.5,
				// 0.3) gives Vector3.up and a length of 1.5. The bounds come from each mesh's
				// local space, so child transforms are not applied.
				chainAxis = size.x >= size.y && size.x >= size.z ? Vector3.right : size.y >= size.z ? Vector3.up : Vector3.forward;
				// The 0.05 floor prevents a zero length. With no meshes the size is zero, so the
				// axis falls to right and the length to 0.05.
				chainLength = Mathf.Max(0.05f, Vector3.Dot(size, chainAxis));
			}
		}
		length = chainLength;
		axis = chainAxis;
		return chainTemplate;
	}

	/// <summary>
	/// Spawns count loose physics cubes that burst from just above the point. Each cube fades and
	/// is destroyed after its own random lifetime.
	/// </summary>
	static void Rocks(Vector3 at, int count, float spread, float size)
	{
		for (int i = 0; i < count; i++)
		{
			var rock = GameObject.CreatePrimitive(PrimitiveType.Cube);
			rock.layer = LayerIndex.debris.intVal;
			rock.transform.position = at + Vector3.up * 0.4f + Random.insideUnitSphere * 0.3f;
			rock.transform.rotation = Random.rotation;
			float s = size * Random.Range(0.6f, 1.5f);
			rock.transform.localScale = new Vector3(s * Random.Range(0.8f, 1.4f), s * Random.Range(0.5f, 1f), s * Random.Range(0.8f, 1.3f));
			rock.GetComponent<MeshRenderer>().sharedMaterial = RockMat(rockColors[i % rockColors.Length]);
			var body = rock.AddComponent<Rigidbody>();
			body.mass = 0.5f;
			var dir = Random.onUnitSphere;
			// Before normalising, y is forced positive and raised to between 0.6 and 1.6, so every
			// rock flies upward.
			dir.y = Mathf.Abs(dir.y) + 0.6f;
			// The spread factor is spread*0.25+0.5, with a minimum of 0.6. A spread of 2 gives
			// 1.0, and a spread of 0 is raised to 0.6. The base speed of 4 to 9 is scaled by that
			// factor.
			body.velocity = dir.normalized * Random.Range(4f, 9f) * Mathf.Max(0.6f, spread * 0.25f + 0.5f);
			body.angularVelocity = Random.insideUnitSphere * 15f;
			float life = Random.Range(1.8f, 2.8f);
			// The fade runs over the same life passed to Destroy, so it finishes as the object is
			// removed.
			rock.AddComponent<RockFade>().Over = life;
			Object.Destroy(rock, life);
		}
	}

	/// <summary>
	/// Places count cubes around a ring under one root. Each cube gets a SpikeRise with a
	/// randomised tall, narrow size.
	/// </summary>
	static void Spikes(Vector3 at, float ringRadius, int count, float height)
	{
		var root = Root(at, 1.6f, null);
		for (int i = 0; i < count; i++)
		{
			// Slots are evenly spaced, with up to a fifth of a slot of jitter. For count 8, a slot
			// is 45° and the jitter is ±9°.
			float angle = (i + Random.Range(-0.2f, 0.2f)) * Mathf.PI * 2f / count;
			var offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ringRadius * Random.Range(0.8f, 1.15f);
			var pos = at + offset;
			// The downward ray runs from 2 above to 2 below the ring height. If it hits the world,
			// the spike snaps to the ground. Otherwise it stays at the height of the point.
			if (Physics.Raycast(pos + Vector3.up * 2f, Vector3.down, out var hit, 4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
				pos = hit.point;
			var spike = GameObject.CreatePrimitive(PrimitiveType.Cube);
			// The collider is removed so the spike takes no part in physics.
			Object.Destroy(spike.GetComponent<Collider>());
			spike.transform.SetParent(root.transform, true);
			spike.transform.position = pos;
			// Tilts the spike by 15 to 35 degrees about the horizontal axis perpendicular to its
			// outward offset. It also adds a random yaw of 0 to 90 degrees.
			spike.transform.rotation = Quaternion.AngleAxis(Random.Range(15f, 35f), Vector3.Cross(Vector3.up, offset.normalized)) * Quaternion.Euler(0f, Random.Range(0f, 90f), 0f);
			spike.GetComponent<MeshRenderer>().sharedMaterial = RockMat(rockColors[i % rockColors.Length]);
			spike.AddComponent<SpikeRise>().Size = new Vector3(0.45f, height * Random.Range(0.8f, 1.3f), 0.45f) * Random.Range(0.8f, 1.2f);
		}
	}

	/// <summary>
	/// Attaches a ray emitter and a trailing ribbon as children of the orb. A missing or destroyed
	/// orb is ignored. Every size and speed scales with r.
	/// </summary>
	public static void SoulOrbAmbient(GameObject orb, Color c, float r)
	{
		if (!orb)
			return;
		var rays = new GameObject("Rays");
		rays.transform.SetParent(orb.transform, false);
		// World = false keeps the rays in the orb's local space, so they travel with it.
		Emit(rays, new P
		{
			Mat = Glow("fx_glow", c), Rate = 7f, Count = 6,
			LifeMin = 1.2f, LifeMax = 2.2f, SpeedMin = r * 1.2f, SpeedMax = r * 2.6f, SizeMin = r * 0.5f, SizeMax = r * 0.85f,
			A = new Color(c.r, c.g, c.b, 0.9f), B = new Color(c.r * 0.4f, c.g * 0.6f, c.b * 0.6f, 0f),
			Radius = r * 0.6f, Stretch = 7f, FadeIn = 0.25f, FadeOutFrom = 0.5f, World = false, Max = 22
		}, "rays");
		var wisp = new GameObject("Wisp");
		wisp.transform.SetParent(orb.transform, false);
		Ribbon(wisp, Glow("fx_beam", orbTrail), new Color(orbTrail.r, orbTrail.g, orbTrail.b, 0.85f), new Color(orbTrail.r, orbTrail.g, orbTrail.b, 0f), r * 1.1f, 0.5f, 0f);
	}

	public static void SoulOrbAppear(Vector3 at, Color c, float r)
	{
		QuadAt(at, Glow("fx_ring", c), r * 1.5f, r * 9f, 0.5f, Face.Camera, 0f, 0.05f, 0.3f, 0f, 0f);
		QuadAt(at, Glow("fx_glow", new Color(c.r, c.g, c.b, 0.7f)), r * 3f, r * 8f, 0.6f, Face.Camera, 0f, 0.1f, 0.3f, 0f, 0f);
	}

	/// <summary>
	/// Builds the claim burst from a star, flares, three beams and a denser end puff of 16 motes.
	/// </summary>
	public static void SoulOrbClaim(Vector3 at, Color c, float r)
	{
		QuadAt(at, Glow("fx_star", orbClaim), r * 2f, r * 10f, 0.25f, Face.Camera, 0f, 0f, 0.3f, Random.Range(0f, 360f), 0f);
		Puff(at, new P
		{
			Mat = Glow("fx_flare", orbClaim), Count = 6,
			LifeMin = 0.4f, LifeMax = 1.2f, SpeedMin = r * 2f, SpeedMax = r * 9f, SizeMin = r * 1.6f, SizeMax = r * 3.2f,
			A = orbClaim, B = new Color(orbClaim.r, orbClaim.g, orbClaim.b, 0f),
			Drag = 2f, FadeIn = 0.02f, FadeOutFrom = 0.3f, Max = 8
		});
		for (int i = 0; i < 3; i++)
		{
			var dir = Random.onUnitSphere;
			// dir.y lands in [0.2, 0.8] before normalising, so the beams lean upward. Each beam is
			// 9 to 14 times r long.
			dir.y = Mathf.Abs(dir.y) * 0.6f + 0.2f;
			Beam(at, at + dir.normalized * r * Random.Range(9f, 14f), Glow("fx_beam", Hex("1BE5B6", 1f)), c, r * 0.9f, Random.Range(0.35f, 0.55f));
		}
		SoulOrbEnd(at, c, r, 16);
		Glint(at, c, r * 30f, 0.3f, 3f);
	}

	public static void SoulOrbEnd(Vector3 at, Color c, float r, int count = 8)
	{
		Puff(at, new P
		{
			Mat = Glow("fx_glow", orbMote), Count = count,
			LifeMin = 0.5f, LifeMax = 1f, SpeedMin = r * 3f, SpeedMax = r * 12f, SizeMin = r * 0.3f, SizeMax = r * 1f,
			A = orbMote, B = orbMoteDeep, Drag = 2.5f, FadeIn = 0.02f, FadeOutFrom = 0.4f, Max = count + 2
		});
		// The pale layer uses a quarter of count, with a minimum of 2. A count of 8 gives 2, and
		// 16 gives 4. Both Max values leave a little headroom above the burst size.
		Puff(at, new P
		{
			Mat = Glow("fx_glow", orbPale), Count = Mathf.Max(2, count / 4),
			LifeMin = 0.5f, LifeMax = 1f, SpeedMin = r * 3f, SpeedMax = r * 10f, SizeMin = r * 0.3f, SizeMax = r * 0.7f,
			A = orbPale, B = new Color(orbPale.r, orbPale.g, orbPale.b, 0f), Drag = 2.5f, FadeIn = 0.02f, FadeOutFrom = 0.4f, Max = count / 4 + 3
		});
	}

	static bool IsFireMat(string mat)
	{
		// The match is exact and case-sensitive against four names.
		return mat == "mat_fire_large" || mat == "mat_gas_fire" || mat == "mat_fire_puff" || mat == "mat_fire";
	}

	/// <summary>
	/// Makes a single attempt. flameTried is set before any work, so a missing texture or an
	/// exception leaves the material null for all later calls, with no retry.
	/// </summary>
	static Material FlameMat()
	{
		if (flameTried)
			return flameMat;
		flameTried = true;
		var row = Sheet.Effect("fx_fire");
		var tex = row != null && row.Kind == "texture" ? DeadlockCache.Image(row.Addressable) : null;
		if (!tex)
			return null;
		try
		{
			var src = tex.GetPixels32();
			var licks = flameLicks;
			// Packs three 96x160 frames side by side into a 288x160 strip. Each frame is sampled
			// from one flameLicks rectangle of the source texture.
			var packed = new Color32[96 * 160 * 3];
			for (int b = 0; b < 3; b++)
			{
				var uv = licks[b];
				for (int y = 0; y < 160; y++)
					for (int x = 0; x < 96; x++)
					{
						// Leaves a margin of about 4% on every side. x=0 gives u≈-0.043 and x=95
						// gives u≈1.043, so edge pixels fall outside and stay transparent.
						float u = (x / 95f - 0.04f) / 0.92f, v = (y / 159f - 0.04f) / 0.92f;
						byte g = 0;
						if (u >= 0f && u <= 1f && v >= 0f && v <= 1f)
						{
							int sx = Mathf.Clamp(Mathf.RoundToInt((uv.xMin + u * uv.width) * (tex.width - 1)), 0, tex.width - 1);
							// The rectangle is flipped from top-down coordinates into the
							// bottom-up row order of GetPixels32.
							int sy = Mathf.Clamp(Mathf.RoundToInt((1f - (uv.yMin + (1f - v) * uv.height)) * (tex.height - 1)), 0, tex.height - 1);
							var w = src[sy * tex.width + sx];
							float a = Mathf.Max(w.r, Mathf.Max(w.g, w.b)) / 255f;
							// The value is the source alpha, scaled from 0.6 to 1.0 by brightness
							// and then by 0.95, so it peaks near 242.
							g = (byte)(w.a * (0.6f + 0.4f * a) * 0.95f);
						}
						// The row stride is 288, and frame b starts at column b*96.
						packed[y * (96 * 3) + b * 96 + x] = new Color32(g, g, g, g);
					}
			}
			var alpha = new Texture2D(288, 160, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, name = "dlrFlameLicks" };
			alpha.SetPixels32(packed);
			// Generates mipmaps and marks the texture non-readable, which releases its CPU copy.
			alpha.Apply(true, true);
			flameMat = new Material(Mat("mat_glow", Color.white));
			flameMat.SetTexture("_MainTex", alpha);
			glowColor[flameMat] = Color.white;
		}
		catch (System.Exception ex)
		{
			Log.Warn("flame texture: " + ex.Message);
			flameMat = null;
		}
		return flameMat;
	}

	/// <summary>
	/// Returns null when no flame material exists, so callers must handle a null system. size, life
	/// and rate drive the sprite size, lifetime and particle cap.
	/// </summary>
	static ParticleSystem FlameEmit(GameObject parent, Color c, float rate, int count, float life, float speed, float size, float shapeRadius, bool world, bool flat, bool upward, bool ring)
	{
		var mat = FlameMat();
		if (!mat)
			return null;
		var hot = Color.Lerp(c, Color.white, 0.2f);
		var ember = new Color(c.r * 0.7f, c.g * 0.3f, c.b * 0.25f, 1f);
		// The sprite size is clamped. A size of 1 gives 0.7, 0.5 is raised to 0.45, and 3 is
		// capped at 1.7.
		float lick = Mathf.Clamp(size * 0.7f, 0.45f, 1.7f);
		var ps = Emit(parent, new P
		{
			Mat = mat, Rate = rate, Count = count,
			LifeMin = Mathf.Max(0.25f, life * 0.7f), LifeMax = Mathf.Max(0.35f, life),
			SpeedMin = speed * 0.5f, SpeedMax = speed, SizeMin = lick * 0.75f, SizeMax = lick * 1.25f,
			A = hot, B = ember, FadeIn = 0.12f, FadeOutFrom = 0.5f, Size0 = 0.5f, SizePeakAt = 0.3f, SizePeak = 1.1f, Size1 = 0.4f,
			Shape = ring ? Shape.Circle : flat ? Shape.Disc : upward ? Shape.Cone : Shape.Sphere, Angle = 30f,
			Radius = Mathf.Max(0.05f, shapeRadius), World = world, RandomRoll = false, TilesX = 3, TilesY = 1,
			Velocity = Vector3.up * (0.7f + lick * 0.6f), Max = Mathf.Max(40, Mathf.CeilToInt(rate * Mathf.Max(0.35f, life) * 1.3f) + count + 4)
		}, "flames");
		var main = ps.main;
		// The system loops only when there is no burst count, so a pure rate emitter keeps
		// running.
		main.loop = count == 0;
		return ps;
	}

	static Vector3 Floor(Vector3 at)
	{
		// Casts 60 units down from 1.5 above. On a miss it returns the point unchanged.
		return Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out var hit, 60f, LayerIndex.world.mask,
			QueryTriggerInteraction.Ignore)
			? hit.point
			: at;
	}

	/// <summary>
	/// Unknown ids return null, so the caller gets no effect.
	/// </summary>
	static GameObject Haze(string id, string moment, Vector3 at, float radius, Transform follow, Vector3? to)
	{
		switch (id)
		{
			case "haze_gun":
				return HazeGun(moment, at, to);
			case "haze_dagger":
				return HazeDagger(moment, at, follow);
			case "haze_smoke":
				return HazeSmoke(moment, at);
			case "haze_phantom":
				return HazePhantom(moment, at, radius, to);
			case "haze_dance":
				return HazeDance(moment, at, radius, follow);
			case "haze_fixation":
				return HazeFixation(moment, at, radius);
			default:
				return null;
		}
	}

	static void InkPuff(Vector3 at, int count, float size, float speed, float life)
	{
		// The size grows from half to 1.7 times its start over the puff's life, which makes the
		// ink spread out.
		Puff(at, new P
		{
			Mat = Soft("fx_puff", Color.white), Count = count,
			LifeMin = life * 0.6f, LifeMax = life, SpeedMin = speed * 0.3f, SpeedMax = speed, SizeMin = size * 0.7f, SizeMax = size,
			A = hazeInk, B = new Color(0.16f, 0.08f, 0.24f, 0.5f),
			FadeIn = 0.08f, FadeOutFrom = 0.35f, Size0 = 0.5f, Size1 = 1.7f,
			Radius = 0.35f, Drag = 2.5f, SpinMin = -0.6f, SpinMax = 0.6f, Max = 24
		});
	}

	static GameObject HazeGun(string moment, Vector3 at, Vector3? to)
	{
		switch (moment)
		{
			case "muzzle":
				// Each moment uses its own Every key, so throttling one kind of effect never
				// suppresses another.
				if (!Every("haze_mz", 0.045f))
					return null;
				QuadAt(at, Glow("fx_flare_wide", hazeHot), 0.5f, 1.1f, 0.07f, Face.Camera, 0f, 0f, 0.2f, Random.Range(-20f, 20f), 0f);
				if (Rich)
					QuadAt(at, Glow("fx_glow", hazeAmber), 0.5f, 0.9f, 0.09f, Face.Camera, 0f, 0f, 0.2f, 0f, 0f);
				return null;
			case "hit":
				if (!Every("haze_hit", HitGap))
					return null;
				QuadAt(at, Glow("fx_star", hazeHot), 0.25f, 0.75f, 0.1f, Face.Camera, 0f, 0f, 0.3f, Random.Range(0f, 360f), 0f);
				Puff(at, new P
				{
					Mat = Mat("mat_spark", hazeAmber), Count = 5,
					LifeMin = 0.12f, LifeMax = 0.25f, SpeedMin = 3f, SpeedMax = 8f, SizeMin = 0.04f, SizeMax = 0.08f,
					A = hazeHot, B = hazeDeep, Stretch = 3f, Gravity = 1.5f, Max = 8
				});
				return null;
			case "impact":
				// Impact debris appears only when Rich is true and the impact key allows it.
				if (!Every("haze_imp", 0.08f) || !Rich)
					return null;
				Puff(at, new P
				{
					Mat = Soft("fx_fleks", Color.white), Count = 3,
					LifeMin = 0.3f, LifeMax = 0.6f, SpeedMin = 1.5f, SpeedMax = 4f, SizeMin = 0.06f, SizeMax = 0.12f,
					A = hazeSand, B = hazeDeep, Gravity = 2.5f, TilesX = 8, TilesY = 8, SpinMin = -6f, SpinMax = 6f, Max = 6
				});
				return null;
			default:
				return null;
		}
	}

	static GameObject HazeDagger(string moment, Vector3 at, Transform follow)
	{
		switch (moment)
		{
			case "loop":
			{
				// This is the only moment here that returns its root. The root follows the given
				// transform, and the caller owns its lifetime.
				var root = Root(at, 0f, follow);
				Quad(root, Glow("fx_glow_soft", hazeAmber), 1.7f, 1.7f, 1f, Face.Camera, 0f, 0.08f, 0.3f, Vector3.zero, 0f, 0f, true);
				Quad(root, Glow("haze_dagger_tex", hazeHot), 0.9f, 0.9f, 1f, Face.Camera, 520f, 0.08f, 0.3f, Vector3.zero, 0f, 0f, true);
				Quad(root, Glow("fx_swoop", hazeEdge), 1.3f, 1.3f, 1f, Face.Camera, -300f, 0.08f, 0.3f, Vector3.zero, 0f, 0f, true);
				Ribbon(root, Soft("fx_beam", Color.white), hazeInk, new Color(0.1f, 0.05f, 0.16f, 0.6f), 0.7f, 0.4f, 0.2f);
				Ribbon(root, Glow("fx_beam", hazeAmber), hazeHot, hazeDeep, 0.3f, 0.22f, 0f);
				Emit(root, new P
				{
					Mat = Mat("mat_spark", hazeAmber), Rate = 36f,
					LifeMin = 0.2f, LifeMax = 0.4f, SpeedMin = 0.5f, SpeedMax = 2.2f, SizeMin = 0.04f, SizeMax = 0.09f,
					A = hazeHot, B = hazeDeep, Radius = 0.3f, Stretch = 2.5f, Max = 24
				}, "ps");
				Light(root, hazeAmber, 6f, 2.5f, Vector3.zero);
				return root;
			}
			case "hit":
				QuadAt(at, Glow("fx_flare", hazeHot), 0.6f, 2.4f, 0.16f, Face.Camera, 0f, 0f, 0.25f, 0f, 0f);
				QuadAt(at, Glow("fx_ring_burst", hazeAmber), 0.4f, 2.6f, 0.25f, Face.Camera, 0f, 0f, 0.3f, Random.Range(0f, 360f), 0f);
				Puff(at, new P
				{
					Mat = Mat("mat_spark", hazeAmber), Count = 20,
					LifeMin = 0.3f, LifeMax = 0.7f, SpeedMin = 2f, SpeedMax = 11f, SizeMin = 0.05f, SizeMax = 0.1f,
					A = Hex("F9AE75", 1f), B = Hex("9C3F10", 1f), Stretch = 3f, Gravity = 2.2f, Drag = 1f, Max = 24
				});
				Puff(at, new P
				{
					Mat = Soft("fx_puff", Color.white), Count = 4,
					LifeMin = 0.25f, LifeMax = 0.5f, SpeedMin = 0.5f, SpeedMax = 3f, SizeMin = 0.7f, SizeMax = 1.3f,
					A = Hex("29211C", 0.5f), B = Hex("DE7A34", 0.35f), Size0 = 0.4f, Size1 = 1.5f, Drag = 2f, Max = 6
				});
				if (Rich)
				{
					Puff(at, new P
					{
						Mat = Soft("fx_fleks", Color.white), Count = 4,
						LifeMin = 0.5f, LifeMax = 1.1f, SpeedMin = 3f, SpeedMax = 5f, SizeMin = 0.08f, SizeMax = 0.16f,
						A = Hex("D6AC8C", 1f), B = Hex("AB9F92", 1f), Gravity = 2.5f, TilesX = 8, TilesY = 8, SpinMin = -9f, SpinMax = 9f, Max = 6
					});
				}
				Glint(at, Hex("E58C3F", 1f), 6f, 0.15f, 5f);
				return null;
			default:
				return null;
		}
	}

	/// <summary>
	/// Only the cast moment is handled. Most pieces spawn 1 unit above the point, while the ring
	/// and the dust sit at ground level.
	/// </summary>
	static GameObject HazeSmoke(string moment, Vector3 at)
	{
		if (moment != "cast")
			return null;
		var mid = at + Vector3.up * 1f;
		InkPuff(mid, 14, 2.6f, 4.5f, 1.5f);
		QuadAt(mid, Glow("fx_flare", hazeFlash), 0.8f, 3.6f, 0.16f, Face.Camera, 0f, 0f, 0.2f, 0f, 0f);
		QuadAt(at, Glow("fx_ring", Hex("C9965A", 0.7f)), 0.8f, 7.5f, 0.5f, Face.Ground, 0f, 0.05f, 0.25f, 0f, 0f);
		Puff(mid, new P
		{
			Mat = Glow("fx_plasma", hazeFleck), Count = 5,
			LifeMin = 0.6f, LifeMax = 1.1f, SpeedMin = 0.5f, SpeedMax = 2f, SizeMin = 1.6f, SizeMax = 2.4f,
			A = hazeFleck, B = Hex("1B0336", 1f), Size0 = 0.6f, Size1 = 1.4f, SpinMin = -1f, SpinMax = 1f, Radius = 0.5f, Max = 8
		});
		Puff(at + Vector3.up * 0.3f, new P
		{
			Mat = Glow("fx_glow", hazeSand), Count = 22,
			LifeMin = 0.9f, LifeMax = 1.7f, SpeedMin = 0.3f, SpeedMax = 1.6f, SizeMin = 0.05f, SizeMax = 0.12f,
			A = hazeSand, B = hazeAmber, Shape = Shape.Disc, Radius = 1.6f, Velocity = Vector3.up * 1.4f, Noise = 0.8f, FadeOutFrom = 0.6f, Max = 26
		});
		if (Rich)
		{
			Puff(mid, new P
			{
				Mat = Soft("fx_fleks", Color.white), Count = 10,
				LifeMin = 0.5f, LifeMax = 1f, SpeedMin = 2f, SpeedMax = 6f, SizeMin = 0.07f, SizeMax = 0.14f,
				A = hazeFleck, B = Hex("1B0336", 1f), Gravity = 1.2f, TilesX = 8, TilesY = 8, SpinMin = -8f, SpinMax = 8f, Drag = 1.5f, Max = 12
			});
		}
		return null;
	}

	static GameObject HazePhantom(string moment, Vector3 at, float radius, Vector3? to)
	{
		switch (moment)
		{
			case "cast":
			{
				// When to is null, end equals at, so both beams have zero length and every marker
				// lands on the start.
				var end = to.GetValueOrDefault(at);
				InkPuff(at, 6, 1.8f, 2.5f, 0.9f);
				InkPuff(end, 5, 1.6f, 3f, 0.8f);
				Beam(at, end, Soft("fx_beam", Color.white), hazeInk, 1.5f, 0.4f);
				Beam(at, end, Glow("fx_beam", hazeAmber), hazeHot, 0.6f, 0.25f);
				// Places one marker per 3 units, clamped to between 2 and 5. A distance of 10
				// gives 3 markers at 1/4, 2/4 and 3/4. A distance of 20 is capped at 5.
				int steps = Mathf.Clamp((int)(Vector3.Distance(at, end) / 3f), 2, 5);
				for (int i = 1; i <= steps; i++)
					QuadAt(Vector3.Lerp(at, end, i / (steps + 1f)), Glow("fx_glow_soft", i % 2 == 0 ? hazeAmber : hazeDeep), 1.6f, 0.6f, 0.3f + i * 0.04f, Face.Camera, 0f, 0f, 0.1f, 0f, 0f);
				QuadAt(end, Glow("fx_flare", hazeHot), 0.6f, 3f, 0.18f, Face.Camera, 0f, 0f, 0.2f, 0f, 0f);
				QuadAt(Ground(end, 0.08f), Glow("fx_ring", hazeAmber), 0.5f, 4.5f, 0.3f, Face.Ground, 0f, 0.05f, 0.25f, 0f, 0f);
				Glint(end, hazeAmber, 8f, 0.3f, 5f);
				return null;
			}
			case "hit":
			{
				// On hit, radius carries a stage number, which is rounded. The roll is
				// stage*70+25, so stage 1 gives 95° and stage 2 gives 165°. The second swoop is
				// turned a further 180°.
				int stage = Mathf.RoundToInt(radius);
				float roll = stage * 70f + 25f;
				QuadAt(at, Glow("fx_swoop", hazeHot), 1.4f, 3.2f, 0.18f, Face.Camera, 0f, 0f, 0.3f, roll, 0f);
				QuadAt(at, Glow("fx_swoop", hazeEdge), 1.1f, 2.6f, 0.24f, Face.Camera, 0f, 0f, 0.3f, roll + 180f, 0f);
				QuadAt(at, Glow("fx_star", hazeHot), 0.4f, 1.3f, 0.12f, Face.Camera, 0f, 0f, 0.3f, roll, 0f);
				Puff(at, new P
				{
					Mat = Mat("mat_spark", hazeAmber), Count = 12,
					LifeMin = 0.2f, LifeMax = 0.4f, SpeedMin = 3f, SpeedMax = 10f, SizeMin = 0.05f, SizeMax = 0.09f,
					A = hazeHot, B = hazeDeep, Stretch = 3f, Gravity = 1.5f, Max = 14
				});
				// From stage 3 up, a ring burst, ink and a stronger glint are added.
				if (stage >= 3)
				{
					QuadAt(at, Glow("fx_ring_burst", hazeAmber), 0.6f, 5f, 0.3f, Face.Camera, 0f, 0f, 0.3f, roll, 0f);
					InkPuff(at, 4, 1.4f, 3f, 0.6f);
					Glint(at, hazeAmber, 9f, 0.25f, 6f);
				}
				return null;
			}
			default:
				return null;
		}
	}
}
}
