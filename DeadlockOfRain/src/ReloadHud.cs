/*
 * Each LateUpdate walks every HUD and checks whether its body is a living body under local
 * authority whose gun row has a clip. When that holds, it adds a ReloadWidget to the HUD if needed
 * and updates it; otherwise it hides any existing widget. A widget builds its ring layers and key
 * hint the first time it is shown, then updates the fill, colours, zone band and hint text from
 * HeroRuntime every frame. All ring layers share one sprite that is generated once. The public
 * statics hold the most recent outcome.
 */
using System;
using RoR2;
using RoR2.UI;
using TMPro;
using DeadlockOfRain.Sheets;
using UnityEngine;
using UnityEngine.UI;

namespace DeadlockOfRain;

// The ring around the crosshair while reloading, and the reload key's name
// under the equipment icon.
public sealed class ReloadHud : MonoBehaviour {
	/// <summary>
	/// Written on every LateUpdate pass and by Sound, so they always reflect the latest state.
	/// </summary>
	public static bool RingShown;
	public static string HintShown = "";
	// The sound that was told to play.
	public static string LastSound = "none";
	public static string RingState = "none";
	public static int Sounds;
	public static float ZoneShown;
	private static Sprite ring;

	public static void Init() {
		var go = new GameObject("DeadlockOfRainReloadHud");
		DontDestroyOnLoad(go);
		go.AddComponent<ReloadHud>();
	}

	public static void Sound(string ev) {
		// A null event or "none" is dropped without being counted.
		if (ev == null || ev == "none") {
			return;
		}
		Sounds++;
		LastSound = ev;
		DeadlockAudio.Play(ev, null, false, Sheet.Reload.Gain);
	}

	private static Color Hex(string rgb) {
		// A string that cannot be parsed gives white.
		return ColorUtility.TryParseHtmlString("#" + rgb, out Color c) ? c : Color.white;
	}

	/// <summary>A soft-edged ring, feathered on its inner and outer edge and
	/// empty elsewhere. Drawn once; the images fill it radially.</summary>
	private static Sprite Ring() {
		if (ring) {
			return ring;
		}
		ReloadRow row = Sheet.Reload;
		float outer = 63f;
		// Width is taken as a share of the radius and clamped to between 0.03 and 0.9. For
		// example, RingWidth 12 and RingRadius 60 give inner = 63·0.8 = 50.4. Alpha is then full
		// from about 50.9 to 62.5 pixels and fades over one pixel on each edge. Max(1) guards
		// against a zero radius.
		float inner = outer * (1f -
		                       Mathf.Clamp(row.RingWidth / Mathf.Max(1f, row.RingRadius), 0.03f,
			                       0.9f));
		var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) {
			wrapMode = TextureWrapMode.Clamp,
			filterMode = FilterMode.Bilinear
		};
		var pixels = new Color32[128 * 128];
		for (int y = 0; y < 128; y++) {
			for (int x = 0; x < 128; x++) {
				float dx = x - 64 + 0.5f, dy = y - 64 + 0.5f;
				float d = Mathf.Sqrt(dx * dx + dy * dy);
				float a = Mathf.Clamp01(outer - d + 0.5f) * Mathf.Clamp01(d - inner + 0.5f);
				pixels[y * 128 + x] = new Color(1f, 1f, 1f, a);
			}
		}

		tex.SetPixels32(pixels);
		tex.Apply();
		return ring = Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f),
			100f);
	}

	private void LateUpdate() {
		bool any = false;
		string hint = "";
		foreach (HUD hud in HUD.readOnlyInstanceList) {
			if (!hud || !hud.mainContainer) {
				continue;
			}
			CharacterBody body = hud.targetBodyObject
				? hud.targetBodyObject.GetComponent<CharacterBody>()
				: null;
			HeroRuntime rt = body
				? body.GetComponent<HeroRuntime>()
				: null;
			SkillRow gun = rt ? Survivors.GunRow(body) : null;
			// Bodies without a clip, without local authority, or that are dead get no ring and no
			// hint.
			bool show = rt && gun != null && gun.ClipSize > 0f && body.hasEffectiveAuthority &&
			            body.healthComponent && body.healthComponent.alive;
			ReloadWidget w = hud.GetComponent<ReloadWidget>();
			if (!show) {
				if (w) {
					w.Hide();
				}
				continue;
			}

			if (!w) {
				w = hud.gameObject.AddComponent<ReloadWidget>();
			}

			w.Show(hud, body, rt, (int) gun.ClipSize);
			any |= w.RingOn;
			// The ring counts as shown if any HUD shows it, while the hint text comes from the
			// last HUD shown.
			hint = w.Hint;
		}

		RingShown = any;
		HintShown = hint;
	}

	/// <summary>One widget per HUD: the ring centred on the HUD's main container
	/// and the key hint under the first equipment icon.</summary>
	private sealed class ReloadWidget : MonoBehaviour {
		/// <summary>
		/// Starts far enough in the past that the first Show reads the key name right away.
		/// </summary>
		private float keyAt = -9f;
		private Image back;
		private UnityEngine.UI.Image fill;
		private TextMeshProUGUI hint;
		private string key;
		private GameObject root;
		private Image zone;
		public bool RingOn;
		public string Hint = "";

		public void Hide() {
			if (root) {
				root.SetActive(false);
			}

			if (hint) {
				hint.gameObject.SetActive(false);
			}

			RingOn = false;
			Hint = "";
		}

		private Image Layer(string name, Transform parent, float size) {
			var go = new GameObject(name, typeof(RectTransform));
			var rt = (RectTransform) go.transform;
			rt.SetParent(parent, false);
			rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
			rt.sizeDelta = new Vector2(size, size);
			Image img = go.AddComponent<Image>();
			img.sprite = Ring();
			// The images ignore raycasts, so the ring does not block clicks on the HUD.
			img.raycastTarget = false;
			img.type = Image.Type.Filled;
			img.fillMethod =
				Image.FillMethod.Radial360;
			img.fillOrigin = 2; // top
			img.fillClockwise = true;
			return img;
		}

		private void Build(HUD hud) {
			ReloadRow row = Sheet.Reload;
			root = new GameObject("DlrReloadRing", typeof(RectTransform));
			var rt = (RectTransform) root.transform;
			rt.SetParent(hud.mainContainer.transform, false);
			rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
			rt.anchoredPosition = Vector2.zero;
			var size = row.RingRadius * 2f;
			back = Layer("Back", rt, size);
			back.color = new Color(0f, 0f, 0f, 0.35f);
			back.fillAmount = 1f;
			fill = Layer("Fill", rt, size);
			// The zone layer is drawn slightly larger than the others so it shows outside the
			// fill.
			zone = Layer("Zone", rt, size * 1.06f);
		}

		private void BuildHint(HUD hud) {
			EquipmentIcon icon = hud.equipmentIcons != null && hud.equipmentIcons.Length > 0
				? hud.equipmentIcons[0]
				: null;
			// Without an equipment icon no hint is built, and Show then updates only the ring.
			if (!icon) {
				return;
			}

			var hintParent = new GameObject("DlrReloadHint", typeof(RectTransform));
			var rt = (RectTransform) hintParent.transform;
			rt.SetParent(icon.transform, false);
			rt.pivot = new Vector2(0.5f, 1f);
			rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
			rt.anchoredPosition = new Vector2(0f, -22f);
			rt.sizeDelta = new Vector2(220f, 24f);
			// The font is the icon's own readout's, so the text keeps the HUD's face.
			hint = hintParent.AddComponent<HGTextMeshProUGUI>();
			TMP_Text src = icon.stockText ? icon.stockText : icon.cooldownText;
			if (src) {
				hint.font = src.font;
				hint.fontSharedMaterial = src.fontSharedMaterial;
			}

			hint.fontSize = 18f;
			hint.alignment = TextAlignmentOptions.Center;
			hint.enableWordWrapping = false;
			hint.raycastTarget =
				false;
		}

		public void Show(HUD hud, CharacterBody body, HeroRuntime rt, int clip) {
			ReloadRow row = Sheet.Reload;
			if (!root) {
				Build(hud);
			}

			if (!hint) {
				BuildHint(hud);
			}

			// SetActive is called only when the state changes.
			RingOn = rt.Reloading;
			if (root.activeSelf != RingOn) {
				root.SetActive(RingOn);
			}

			if (RingOn) {
				float f = rt.ReloadFraction;
				// The fill shows what is left of the reload, shrinking from the whole ring to
				// nothing as ReloadFraction rises.
				fill.fillAmount = 1f - f;
				bool open = rt.Try == HeroRuntime.ActiveTry.None;
				fill.color = rt.Try == HeroRuntime.ActiveTry.Missed
					? Hex(row.MissColor)
					: rt.Try == HeroRuntime.ActiveTry.Hit
						? Hex(row.ZoneColor)
						: Hex(row.RingColor);
				bool shown = open && f <= rt.ZoneTo;
				if (zone.gameObject.activeSelf != shown) {
					zone.gameObject.SetActive(shown);
				}

				if (shown) {
					zone.color = Hex(row.ZoneColor);
					// Its arc length is the window's width, and it is rotated clockwise by 1 −
					// ZoneTo. For example, with ZoneFrom 0.6 and ZoneTo 0.8, the band covers 72°
					// to 144°. That is where the fill's edge lies while ReloadFraction is between
					// 0.6 and 0.8. The band hides once the fraction passes ZoneTo or a try is
					// made.
					zone.fillAmount = rt.ZoneTo - rt.ZoneFrom;
					// Rotated so the zone's band sits where the fill reaches it.
					((RectTransform) zone.transform).localEulerAngles = new Vector3(0, 0,
						-(1f - rt.ZoneTo) * 360f);
				}

				RingState = rt.Try == HeroRuntime.ActiveTry.Missed
					? "red"
					: rt.Try == HeroRuntime.ActiveTry.Hit
						? "yellow"
						: "white";
				ZoneShown = shown ? zone.fillAmount : 0f;
			}

			if (!hint) {
				return;
			}

			if (!hint.gameObject.activeSelf) {
				hint.gameObject.SetActive(true);
			}

			// Stable across the run; re-read rarely so a rebind need not wait.
			if (Time.unscaledTime - keyAt > 0.5f) {
				keyAt = Time.unscaledTime;
				key = ReloadInput.KeyName(body);
			}

			string text = string.IsNullOrEmpty(key)
				? "Reload: set a key in Controls"
				: "[" + key + "] Reload";
			if (text != Hint) {
				Hint = text;
				hint.SetText(text);
			}

			// A negative ammo count is treated as a full clip. The hint is grey while reloading,
			// white when the clip is short, and faded when it is full.
			int count = rt.Ammo < 0 ? clip : rt.Ammo;
			hint.color = rt.Reloading
				? new Color(0.6f, 0.6f, 0.6f)
				: count < clip
					? Color.white
					: new Color(1f, 1f, 1f, 0.45f);
		}
	}
}
