using DeadlockOfRain.Sheets;
using R2API;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain;

// A standard planted where you stand, facing your aim. It opens, stays for the
// row's duration, then sinks into the ground and is removed.
public sealed class RatBanner : MonoBehaviour {
	public static void Plant(SkillRow row, Vector3 at, Vector3 facing) {
		facing.y = 0f;
		// Only the flat facing counts, and a near-zero facing falls back to world forward.
		var look = Quaternion.LookRotation(facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector3.forward);
		var banner = PropModels.Build(row.Extra);
		// A banner that shows nothing tells you nothing, so when the prop is missing
		// it stands in as plain meshes rather than not planting at all.
		RatBanner rb = (banner != null ? banner.Root : StandIn()).AddComponent<RatBanner>();
		GameObject go = rb.gameObject;
		go.transform.SetPositionAndRotation(at, look);
		go.transform.localScale = Vector3.one * ModelBuilder.GlobalScale;
		// ChainCount is used here as a lifetime in seconds, at least 1.
		rb.until = Time.time + Mathf.Max(1f, row.ChainCount);

		var eff = Sheet.Effect(row.Extra);
		string[] clips = eff?.Clips ?? new string[0];
		// The opening clip plays once and the idle clip loops after it. A first clip named "none"
		// skips animation.
		if (banner != null && banner.Anim && clips.Length > 0 && clips[0] != "none") {
			rb.anim = banner.Anim;
			var open = clips[0];
			rb.idle = clips.Length > 1 ? clips[1] : null;
			if (rb.anim[open]) {
				rb.anim[open].wrapMode = WrapMode.Once;
				rb.anim.Play(open);
			}
			if (rb.idle != null && rb.anim[rb.idle]) {
				rb.anim[rb.idle].wrapMode = WrapMode.Loop;
				rb.anim.PlayQueued(rb.idle);
			}
		}

		Vfx.Play(row.Vfx, "banner", at, row.Reach, go.transform);
	}

	private static GameObject StandIn() {
		var root = new GameObject("DeadlockBannerStandIn");
		var pole = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
		Object.Destroy(pole.GetComponent<Collider>());
		pole.transform.SetParent(root.transform, false);
		pole.transform.localScale = new Vector3(0.12f, 3.5f, 0.12f);
		pole.transform.localPosition = Vector3.up * 3.5f;
		pole.GetComponent<MeshRenderer>().sharedMaterial = new Material(ModelBuilder.Template) {
			color = new Color(0.35f, 0.25f, 0.15f)
		};
		var cloth = GameObject.CreatePrimitive(PrimitiveType.Cube);
		Object.Destroy(cloth.GetComponent<Collider>());
		cloth.transform.SetParent(root.transform, false);
		cloth.transform.localScale = new Vector3(0.05f, 1.6f, 2.2f);
		cloth.transform.localPosition = new Vector3(0f, 6f, 1.15f);
		cloth.GetComponent<MeshRenderer>().sharedMaterial = new Material(ModelBuilder.Template) {
			color = new Color(0.79f, 0.64f, 0.15f)
		};
		return root;
	}

	private float until;
	private float sinkFrom;
	private Animation anim;
	private string idle;

	private void Update() {
		if (Time.time < until) {
			return;
		}
		// Zero marks that sinking has not started yet. At 6 units per second for 1.2 s, the object
		// drops 7.2 units, times GlobalScale, before it is removed.
		if (sinkFrom == 0f) {
			sinkFrom = Time.time;
		}
		transform.position += Vector3.down * Time.deltaTime * 6f * ModelBuilder.GlobalScale;
		if (Time.time - sinkFrom > 1.2f) {
			Destroy(gameObject);
		}
	}
}
