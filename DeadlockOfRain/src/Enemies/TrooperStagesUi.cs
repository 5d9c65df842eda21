using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace DeadlockOfRain.Enemies {
	/// <summary>Lobby readout under the Enemies toggle: the selected-stage count; the panel beside it lists
	/// and toggles the stages. The stage read is server-side, so clients show it but change nothing.</summary>
	public sealed class TrooperStagesUi : MonoBehaviour {
		public static TrooperStagesUi Instance;
		public static int PlayPressed;

		RuleCategoryController cat;
		TMP_Text font;
		CanvasGroup group;
		TextMeshProUGUI buttonText, noteText, panelNote;
		GameObject panel, blocker;
		RectTransform buttonRect, content;
		readonly List<(TrooperStages.Stage info, Image box)> rows = new List<(TrooperStages.Stage, Image)>();

		public bool Interactable { get; private set; }
		public bool PanelOpen => panel && panel.activeSelf;
		public int RowCount => rows.Count;
		bool built, lastEnabled = true;
		static Sprite on, off, arrow;
		const float Room = 66f;    // extra bottom padding the grid gets for the readout

		void OnEnable() {
			Instance = this;
			TrooperStages.Changed += Refresh;
		}

		void OnDisable() {
			TrooperStages.Changed -= Refresh;
			// The panel and blocker live on the root canvas, not under this object, so disabling
			// this doesn't hide them on its own.
			if (panel) panel.SetActive(false);
			if (blocker) blocker.SetActive(false);
		}

		void OnDestroy() {
			// These are parented outside this object and would outlive it otherwise.
			if (panel) Destroy(panel);
			if (blocker) Destroy(blocker);
			if (playButton) Destroy(playButton);
			// Cleared only if no newer instance has taken over.
			if (Instance == this) Instance = null;
		}

		void Build() {
			// SetData can run again on the same card. Later calls only refresh.
			if (built) { Refresh(); return; }
			built = true;
			// The sprites are static and made once, then shared by every instance.
			on = on ? on : TrooperRule.BoxSprite(true);
			off = off ? off : TrooperRule.BoxSprite(false);
			arrow = arrow ? arrow : Arrow();
			font = cat.categoryHeaderLanguageController ? cat.categoryHeaderLanguageController.GetComponent<TMP_Text>() : null;
			// Falls back to any TextMeshPro text in the scene for its font.
			if (!font) font = FindObjectOfType<TextMeshProUGUI>();

			// The readout sits at the bottom of the grid, so the grid's bottom padding grows to make room for it.
			var container = cat.voteResultGridContainer;
			var parent = container ? (Transform)container : cat.transform;
			var grid = container ? container.GetComponent<GridLayoutGroup>() : null;
			// Room is 66, and the readout below is 58 tall at 4 up. That gives 62, which clears
			// the grid's cells. The built flag keeps this from adding padding twice on the same
			// card.
			if (grid) grid.padding = new RectOffset(grid.padding.left, grid.padding.right, grid.padding.top, grid.padding.bottom + (int)Room);

			var root = new GameObject("DeadlockTrooperStages", typeof(RectTransform));
			var panelRect = (RectTransform)root.transform;
			panelRect.SetParent(parent, false);
			var pad = root.AddComponent<LayoutElement>();
			pad.ignoreLayout = true;    // positioned by its own anchored rect, not the grid cell
			panelRect.anchorMin = new Vector2(0, 0);
			panelRect.anchorMax = new Vector2(1, 0);
			panelRect.pivot = new Vector2(0.5f, 0);
			panelRect.anchoredPosition = new Vector2(0, 4);
			// With anchors stretched across, -12 insets the readout 6 from each side.
			panelRect.sizeDelta = new Vector2(-12, 58);
			var col = root.AddComponent<VerticalLayoutGroup>();
			col.childControlHeight = true;
			col.childControlWidth = true;
			col.childForceExpandHeight = false;
			col.spacing = 2;
			col.padding = new RectOffset(4, 4, 0, 0);
			group = root.AddComponent<CanvasGroup>();
			BuildPlayButton();

			var button = Box(panelRect, "StagesButton", new Color(0.12f, 0.1f, 0.08f, 0.95f), 34);
			buttonRect = (RectTransform)button.transform;
			buttonText = Text(buttonRect, "", 20, TextAlignmentOptions.MidlineLeft, new Vector2(12, 0), new Vector2(-36, 0));
			// A drawn arrow at the right edge marks the button as a dropdown.
			var art = new GameObject("Arrow", typeof(RectTransform), typeof(Image));
			var artRect = (RectTransform)art.transform;
			artRect.SetParent(buttonRect, false);
			artRect.anchorMin = artRect.anchorMax = new Vector2(1, 0.5f);
			artRect.pivot = new Vector2(1, 0.5f);
			artRect.anchoredPosition = new Vector2(-10, 0);
			artRect.sizeDelta = new Vector2(16, 10);
			art.GetComponent<Image>().sprite = arrow;
			art.GetComponent<Image>().raycastTarget = false;

			Click(button, () => Open(!PanelOpen));

			var annotation = new GameObject("Note", typeof(RectTransform));
			annotation.transform.SetParent(panelRect, false);
			noteText = annotation.AddComponent<HGTextMeshProUGUI>();
			Style(noteText, 16, TextAlignmentOptions.MidlineLeft);
			noteText.color = new Color(1f, 0.55f, 0.45f);
			annotation.AddComponent<LayoutElement>().minHeight = 20;

			BuildPanel();
			Refresh();
		}

		GameObject playButton; CanvasGroup playGroup; bool starting;

		// Greyed on clients and while a start is under way.
		void BuildPlayButton() {
			// Placed right after the Enemies card in the card's own parent, so it stays out of the
			// rule panel's scrolling stages list.
			var outer = cat.transform.parent;
			if (!outer) return;
			playButton = new GameObject("DeadlockPlayTestScene", typeof(RectTransform), typeof(Image));
			var playRect = (RectTransform)playButton.transform;
			playRect.SetParent(outer, false);
			// Puts the button directly after the card.
			playRect.SetSiblingIndex(cat.transform.GetSiblingIndex() + 1);
			playButton.GetComponent<Image>().color = TrooperRule.Orange;
			// Gives the button its height inside a layout group.
			var le = playButton.AddComponent<LayoutElement>();
			le.minHeight = 46;
			le.preferredHeight = 46;
			le.flexibleWidth = 1;
			playGroup = playButton.AddComponent<CanvasGroup>();
			var label = Text(playRect, Sheets.EnemyTestSceneRow.All.FirstOrDefault() != null ? "Play Test scene" : "Play Test scene",
			  22, TextAlignmentOptions.Center, Vector2.zero, Vector2.zero);
			label.color = Color.white;
			// Host only, and ignored while a start is under way.
			Click(playButton, () => { if (!starting && NetworkServer.active && PreGameController.instance) StartCoroutine(PlayTestScene()); });
			// Without a layout group on the parent, set the rect by hand: the card's rect, dropped a row.
			if (!outer.GetComponent<LayoutGroup>()) {
				var cardRect = (RectTransform)cat.transform;
				playRect.anchorMin = cardRect.anchorMin;
				playRect.anchorMax = cardRect.anchorMax;
				playRect.pivot = new Vector2(0.5f, 1);
				playRect.sizeDelta = new Vector2(cardRect.sizeDelta.x, 46);
				// Starts one card height plus 8 below the card.
				playRect.anchoredPosition = cardRect.anchoredPosition - new Vector2(0, cardRect.rect.height + 8);
			}
		}

		IEnumerator PlayTestScene() {
			// Set before the vote goes in. While this is false, Update withdraws any test-scene
			// vote, so setting it later would cancel the host's own vote the next frame.
			starting = true;
			PlayPressed++;
			// Null-conditional, so no local user simply leaves vc empty and no vote is cast.
			var vc = PreGameRuleVoteController.FindForUser(LocalUserManager.GetFirstLocalUser()?.currentNetworkUser);
			if (vc && TrooperRule.TestDef != null) vc.SetVote(TrooperRule.TestDef.globalIndex, 1);
			float t0 = Time.unscaledTime;
			while (!TrooperRule.TestSceneOn() && Time.unscaledTime - t0 < 3f) yield return null;
			var pgc = PreGameController.instance;
			// StartRun is looked up by name through reflection. On success, starting stays true,
			// so the button stays greyed while the run loads.
			if (pgc && TrooperRule.TestSceneOn()) AccessTools.Method(typeof(PreGameController), "StartRun").Invoke(pgc, null);
			else {
				Log.Warn("Enemy test scene: the lobby didn't take the vote; not started");
				// Cleared only on failure, so the host can press again.
				starting = false;
			}
		}

		/// <summary>The host starting the test scene, the same as pressing the button.</summary>
		public void PressPlay() { if (!starting && NetworkServer.active && PreGameController.instance) StartCoroutine(PlayTestScene()); }

		public bool HasPlayButton => playButton;

		void BuildPanel() {
			// Parented to the root canvas, so the panel draws above the lobby's nested canvases.
			var canvas = cat.GetComponentInParent<Canvas>();
			var root = canvas ? (RectTransform)canvas.rootCanvas.transform : (RectTransform)cat.transform;
			// A screen-size clicker behind the panel closes it on any press that isn't on the panel - which is
			// how a press outside closes the rule dropdown the panel replaces.
			blocker = new GameObject("DeadlockTrooperStagesBlocker", typeof(RectTransform), typeof(Image));
			var blockerRect = (RectTransform)blocker.transform;
			blockerRect.SetParent(root, false);
			blockerRect.anchorMin = Vector2.zero; blockerRect.anchorMax = Vector2.one;
			blockerRect.offsetMin = blockerRect.offsetMax = Vector2.zero;
			blocker.GetComponent<Image>().color = new Color(0, 0, 0, 0.01f);
			Click(blocker, () => Open(false));
			blocker.SetActive(false);
			panel = new GameObject("DeadlockTrooperStagesList", typeof(RectTransform), typeof(Image));
			var rect = (RectTransform)panel.transform;
			rect.SetParent(root, false);
			rect.pivot = new Vector2(0, 1);
			// 60% of the screen height, capped at 620. For example, 1080 gives 620 and 720 gives
			// 432.
			rect.sizeDelta = new Vector2(380, Mathf.Min(Screen.height * 0.6f, 620f));
			panel.GetComponent<Image>().color = new Color(0.07f, 0.06f, 0.05f, 0.97f);
			var shadow = panel.AddComponent<Outline>();
			shadow.effectColor = TrooperRule.Orange;
			shadow.effectDistance = new Vector2(2, -2);

			// Reset is pinned at the top, outside the scrolling list, so scrolling can't hide it.
			var reset = Box(rect, "Reset", new Color(0.2f, 0.15f, 0.1f, 1f), 34, true);
			var resetRect = (RectTransform)reset.transform;
			resetRect.anchorMin = new Vector2(0, 1);
			resetRect.anchorMax = new Vector2(1, 1);
			resetRect.pivot = new Vector2(0.5f, 1);
			// 34 tall, from 8 to 42 below the panel's top.
			resetRect.offsetMin = new Vector2(8, -42);
			resetRect.offsetMax = new Vector2(-8, -8);
			Text(resetRect, "Reset to default", 18, TextAlignmentOptions.Center, Vector2.zero, Vector2.zero);
			Click(reset, () => TrooperStages.Reset());

			// The panel's warning, when it's open: the note that says why the count is what it is.
			var annotation = new GameObject("Note", typeof(RectTransform));
			var noteRect = (RectTransform)annotation.transform;
			noteRect.SetParent(rect, false);
			noteRect.anchorMin = new Vector2(0, 1);
			noteRect.anchorMax = new Vector2(1, 1);
			noteRect.pivot = new Vector2(0.5f, 1);
			// The note sits from 44 to 66 below the top, just under the reset button.
			noteRect.offsetMin = new Vector2(12, -66);
			noteRect.offsetMax = new Vector2(-12, -44);
			panelNote = annotation.AddComponent<HGTextMeshProUGUI>();
			Style(panelNote, 16, TextAlignmentOptions.MidlineLeft);
			panelNote.color = new Color(1f, 0.55f, 0.45f);

			// The rows scroll in their own viewport below the reset button.
			var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
			var viewRect = (RectTransform)viewport.transform;
			viewRect.SetParent(rect, false);
			viewRect.anchorMin = Vector2.zero;
			viewRect.anchorMax = Vector2.one;
			viewRect.offsetMin = new Vector2(6, 6);
			// 68 from the top clears the note's bottom edge at 66.
			viewRect.offsetMax = new Vector2(-6, -68);     // room for the pinned reset button and its note
			viewport.GetComponent<Image>().color = new Color(0, 0, 0, 0.2f);
			var holder = new GameObject("Content", typeof(RectTransform));
			content = (RectTransform)holder.transform;
			content.SetParent(viewRect, false);
			content.anchorMin = new Vector2(0, 1);
			content.anchorMax = new Vector2(1, 1);
			content.pivot = new Vector2(0.5f, 1);
			content.sizeDelta = Vector2.zero;
			var col = holder.AddComponent<VerticalLayoutGroup>();
			col.childControlHeight = true;
			col.childControlWidth = true;
			col.childForceExpandHeight = false;
			col.spacing = 2;
			col.padding = new RectOffset(4, 4, 4, 4);
			var fitter = holder.AddComponent<ContentSizeFitter>();
			fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
			var scroll = panel.AddComponent<ScrollRect>();
			scroll.viewport = viewRect;
			scroll.content = content;
			scroll.horizontal = false;
			scroll.scrollSensitivity = 30;
			scroll.movementType = ScrollRect.MovementType.Clamped;
			panel.SetActive(false);
		}

		void FillRows() {
			// Destroy takes effect at the end of the frame, so the child list doesn't change while
			// it is iterated.
			foreach (Transform child in content) Destroy(child.gameObject);
			rows.Clear();
			string last = null;
			foreach (var stage in TrooperStages.Visible) {
				// A header is added whenever the group changes from the previous stage. Stages of
				// one group that aren't consecutive in Visible get a second header.
				if (stage.Group != last) {
					last = stage.Group;
					var head = new GameObject("Group " + stage.Group, typeof(RectTransform));
					head.transform.SetParent(content, false);
					var h = head.AddComponent<HGTextMeshProUGUI>();
					Style(h, 18, TextAlignmentOptions.BottomLeft);
					h.text = stage.Group;
					h.color = TrooperRule.Orange;
					head.AddComponent<LayoutElement>().minHeight = 28;
				}
				var row = Box(content, "Row " + stage.Key, new Color(1, 1, 1, 0.03f), 30, true);
				var rowRect = (RectTransform)row.transform;
				var boxGo = new GameObject("Box", typeof(RectTransform), typeof(Image));
				var boxRect = (RectTransform)boxGo.transform;
				boxRect.SetParent(rowRect, false);
				boxRect.anchorMin = boxRect.anchorMax = new Vector2(0, 0.5f);
				boxRect.pivot = new Vector2(0, 0.5f);
				boxRect.anchoredPosition = new Vector2(8, 0);
				boxRect.sizeDelta = new Vector2(24, 24);
				var box = boxGo.GetComponent<Image>();
				box.raycastTarget = false;
				Text(rowRect, stage.Name, 18, TextAlignmentOptions.MidlineLeft, new Vector2(42, 0), new Vector2(-6, 0));
				var captured = stage;
				// The panel sits on the root canvas, outside the readout's CanvasGroup, so each
				// row checks Interactable itself. The click flips the stage's current membership.
				Click(row, () => { if (Interactable) TrooperStages.Toggle(captured.Key, !TrooperStages.Current().Contains(captured.Key)); });
				rows.Add((stage, box));
			}
		}

		public void Open(bool open) {
			if (open && !Interactable) return;
			if (open) {
				// Filled lazily here, not at build: the stage read lands seconds after the rules are built.
				if (rows.Count == 0 || rows.Count != TrooperStages.Visible.Count()) FillRows();
				Refresh();
				// Just below the button if it fits, else above it; at least the button's width and kept on screen.
				var corners = new Vector3[4];
				buttonRect.GetWorldCorners(corners);
				var panelRect = (RectTransform)panel.transform;
				// At least 380 wide, wider when the button is.
				panelRect.sizeDelta = new Vector2(Mathf.Max(380, buttonRect.rect.width), Mathf.Min(Screen.height * 0.6f, 620f));
				var canvas = panel.GetComponentInParent<Canvas>();
				// sizeDelta is in canvas units. The scale factor turns it into screen pixels for
				// the fit test. For example, 620 at scale 1.5 is 930 px.
				float scale = canvas ? canvas.rootCanvas.scaleFactor : 1f;
				float height = panelRect.sizeDelta.y * scale;
				float width = panelRect.sizeDelta.x * scale;
				var cam = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
				var above = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);      // bottom-left of the button
				var below = RectTransformUtility.WorldToScreenPoint(cam, corners[1]);      // top-left
				// Screen y grows upward. The panel opens downward when its full height fits
				// between the button's bottom edge and the screen bottom. For example, a bottom
				// edge at y 500 with a 620 px panel gives -120, so it opens upward.
				bool openDown = above.y - height >= 0;
				// Top-left pivot when opening down, bottom-left when opening up. Either way, the
				// pivot is the corner placed against the button.
				panelRect.pivot = openDown ? new Vector2(0, 1) : new Vector2(0, 0);
				var screen = openDown ? above : below;
				// Keeps the right edge on screen. For example, on a 1920 px screen a 400 px panel
				// starts at x 1520 at most.
				screen.x = Mathf.Clamp(screen.x, 0, Screen.width - width);
				// Opening upward, the pivot is the bottom edge. Capping it keeps the top edge on
				// screen.
				if (!openDown) screen.y = Mathf.Min(screen.y, Screen.height - height);
				RectTransformUtility.ScreenPointToWorldPointInRectangle((RectTransform)panelRect.parent, screen, cam, out var pivot);
				panelRect.position = pivot;
				// Last child of the canvas they share, so the dropdown draws over whatever row is behind it.
				blocker.transform.SetAsLastSibling();
				panel.transform.SetAsLastSibling();
			}
			blocker.SetActive(open);
			panel.SetActive(open);
		}

		void Refresh() {
			// Changed can fire before Build has made the texts.
			if (!built || !buttonText) return;
			var current = TrooperStages.Current();
			// Counts only visible stages. Selected keys without a visible row are left out of the
			// number.
			int selected = TrooperStages.Visible.Where(s => current.Contains(s.Key)).Count();
			bool server = NetworkServer.active;
			buttonText.text = !TrooperStages.Ready
			  ? "Stages: reading the game's stages..."
			  : server
			    ? $"Stages: {selected} selected" + (TrooperStages.IsDefault ? " (default)" : "")
			    : "Stages: the host's choice";
			string warning = TrooperStages.Ready && selected == 0 ? "No stages selected - Troopers won't spawn." : "";
			// Clients get no note under the button.
			noteText.text = server ? warning : "";
			noteText.gameObject.SetActive(noteText.text != "");
			if (panelNote) panelNote.text = warning;
			foreach (var row in rows) {
				if (row.box) row.box.sprite = current.Contains(row.info.Key) ? on : off;
			}
		}

		// The rule's vote is read every frame, since the controller only reports it when it changes.
		void Update() {
			bool wanted = true;
			var pgc = PreGameController.instance;
			// With no rule choice or no bool data, the readout stays wanted.
			if (pgc && TrooperRule.Def != null && pgc.readOnlyRuleBook != null
			    && pgc.readOnlyRuleBook.GetRuleChoice(TrooperRule.Def)?.extraData is bool v)
				wanted = v;
			// Changing stages needs the rule on, the host, and the stage read finished.
			Interactable = wanted && NetworkServer.active && TrooperStages.Ready;
			// A test-scene vote left on while no start is under way is withdrawn.
			if (!starting && NetworkServer.active && pgc && TrooperRule.TestDef != null && TrooperRule.TestSceneOn()) {
				var voter = PreGameRuleVoteController.FindForUser(LocalUserManager.GetFirstLocalUser()?.currentNetworkUser);
				if (voter) voter.SetVote(TrooperRule.TestDef.globalIndex, 0);
			}
			if (playGroup) {
				bool playable = NetworkServer.active && !starting;
				playGroup.interactable = playable;
				playGroup.alpha = playable ? 1f : 0.4f;
			}
			if (group) {
				group.interactable = Interactable;
				group.alpha = Interactable ? 1f : 0.4f;
			}
			// Closes the panel as soon as editing is no longer allowed.
			if (!Interactable && PanelOpen) Open(false);
			// Refresh on a change of state, and every 30 frames since the stage count loads after OnEnable.
			bool enabled = Interactable;
			// At 60 fps this refreshes about twice a second.
			if (enabled != lastEnabled || Time.frameCount % 30 == 0) {
				lastEnabled = enabled;
				Refresh();
			}
		}

		// Same look as the rule dropdown's boxes: a framed dark panel.
		GameObject Box(Transform parent, string name, Color color, float height, bool flat = false) {
			var go = new GameObject(name, typeof(RectTransform), typeof(Image));
			go.transform.SetParent(parent, false);
			go.GetComponent<Image>().color = color;
			if (!flat) {
				var outline = go.AddComponent<Outline>();
				outline.effectColor = TrooperRule.Orange;
				outline.effectDistance = new Vector2(1.5f, -1.5f);
			}
			var le = go.AddComponent<LayoutElement>();
			le.minHeight = height;
			le.preferredHeight = height;
			le.flexibleWidth = 1;
			return go;
		}

		void Click(GameObject go, Action a) {
			var button = go.AddComponent<HGButton>();
			button.allowAllEventSystems = true;
			button.targetGraphic = go.GetComponent<Image>();
			var colors = button.colors;
			colors.highlightedColor = new Color(1f, 0.85f, 0.6f);
			colors.pressedColor = new Color(1f, 0.7f, 0.4f);
			colors.disabledColor = new Color(0.6f, 0.6f, 0.6f);
			button.colors = colors;
			// Replacing the event drops any listener the button already had.
			button.onClick = new Button.ButtonClickedEvent();
			button.onClick.AddListener(() => a());
		}

		// Stretches inside `parent` by the given insets: the button gets 12 left (arrow area), the rows 42.
		TextMeshProUGUI Text(RectTransform parent, string s, float size, TextAlignmentOptions align, Vector2 offMin, Vector2 offMax) {
			var go = new GameObject("Text", typeof(RectTransform));
			var rect = (RectTransform)go.transform;
			rect.SetParent(parent, false);
			rect.anchorMin = Vector2.zero;
			rect.anchorMax = Vector2.one;
			rect.offsetMin = offMin;
			rect.offsetMax = offMax;
			var t = go.AddComponent<HGTextMeshProUGUI>();
			Style(t, size, align);
			t.text = s;
			return t;
		}

		void Style(TextMeshProUGUI t, float size, TextAlignmentOptions align) {
			if (font) {
				t.font = font.font;
				t.fontSharedMaterial = font.fontSharedMaterial;
			}
			t.fontSize = size;
			t.alignment = align;
			t.color = Color.white;
			// Text passes clicks through to the Image under it, which carries the button.
			t.raycastTarget = false;
			// Kept on one line and cut with an ellipsis instead of growing the row.
			t.enableWordWrapping = false;
			t.overflowMode = TextOverflowModes.Ellipsis;
		}

		static Sprite Arrow() {
			const int w = 32, h = 20;
			var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
			var px = new Color32[w * h];
			for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) {
				// Texture row 0 is the bottom. The allowed half-width grows from 0 there to 16 at
				// the top row, so the point faces down.
				float limit = (y / (float)(h - 1)) * (w / 2f);    // a triangle pointing down
				// x + 0.5 is the pixel centre, measured from the middle column at 16.
				px[y * w + x] = Mathf.Abs(x + 0.5f - w / 2f) <= limit ? (Color32)TrooperRule.Orange : new Color32(0, 0, 0, 0);
			}
			tex.SetPixels32(px);
			// No mipmaps, and the pixel copy is released from CPU memory, since the sprite is
			// never redrawn.
			tex.Apply(false, true);
			return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100);
		}

		[HarmonyPatch(typeof(RuleCategoryController), nameof(RuleCategoryController.SetData))]
		static class Hook {
			static void Postfix(RuleCategoryController __instance, RuleCategoryDef categoryDef) {
				try {
					// A reference comparison, so only the trooper rule's category card gets the
					// readout.
					if (TrooperRule.Def == null || (object)categoryDef != TrooperRule.Def.category) return;
					var ui = __instance.GetComponent<TrooperStagesUi>() ?? __instance.gameObject.AddComponent<TrooperStagesUi>();
					ui.cat = __instance;
					ui.Build();
				} catch (Exception e) { Log.Warn($"Enemies: stage dropdown: {e}"); }
			}
		}
	}
}
