/*
 * Shows a single persistent IMGUI screen that lists heroes with tick boxes and a running read-time
 * estimate, then passes the ticked ids to FirstRun.Chosen. Show builds the one instance and its
 * choices, OnGUI draws and edits them each frame, and Go, from the button or the Enter key,
 * reports the choice and destroys the screen. Installed heroes can never be unticked: they start
 * ticked, both select buttons leave them ticked, and their rows have no toggle, so they are always
 * among the chosen ids.
 */
using System.Collections.Generic;
using System.Linq;
using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain
{
  /// <summary>The day-one screen: which heroes to read now. Every hero you do not read stays on the
  /// list and you read it later, so skipping costs nothing. An installed one is shown as set,
  /// because there is nothing to read.</summary>
  public sealed class HeroPicker : MonoBehaviour
  {
    static HeroPicker instance;
    readonly List<Choice> choices = new List<Choice>();

    sealed class Choice
    {
      public HeroRow Hero;
      public bool Installed;
      public bool Ticked;
    }

    public static void Show(IEnumerable<HeroRow> heroes, ICollection<string> installed)
    {
      // Only one picker can exist at a time, and a second call while one is up is ignored. Every
      // hero starts ticked, and a hero counts as installed when its id is in installed.
      if (instance) return;
      var go = new GameObject("DeadlockOfRainHeroPicker");
      UnityEngine.Object.DontDestroyOnLoad(go);
      instance = go.AddComponent<HeroPicker>();
      foreach (var hero in heroes) instance.choices.Add(new Choice { Hero = hero, Installed = installed.Contains(hero.Id), Ticked = true });
      Log.Info("Hero picker: " + string.Join(", ", instance.choices.Select(c => c.Hero.DisplayName + (c.Installed ? " (installed)" : ""))));
    }

    float Seconds()
    {
      // Sums the read times of ticked heroes that are not installed and adds a minute when the sum
      // is nonzero: 90 and 45 seconds give 195, shown as 3:15, and nothing to read gives 0.
      float total = choices.Where(c => c.Ticked && !c.Installed).Sum(c => c.Hero.ReadSeconds);
      return total > 0f ? total + 60f : 0f; // plus a minute of overhead
    }

    /// <summary>
    /// Rounds up to whole seconds and prints minutes:seconds, so 59.2 shows as 1:00.
    /// </summary>
    static string Clock(float s) { int t = Mathf.CeilToInt(s); return $"{t / 60}:{t % 60:00}"; }

    void Update()
    {
      // Keep the cursor free while this screen is up.
      Cursor.visible = true;
      Cursor.lockState = CursorLockMode.None;
    }

    void Go(string how)
    {
      Log.Info("Hero picker: Go pressed (" + how + ")");
      // The chosen list includes installed heroes, since they stay ticked; only the log line
      // separates out the new ones.
      var chosen = choices.Where(c => c.Ticked).Select(c => c.Hero.Id).ToList();
      Log.Info("Hero picker: Go with " + string.Join(", ", chosen) + " (new: " + string.Join(", ", choices.Where(c => c.Ticked && !c.Installed).Select(c => c.Hero.Id)) + ", about " + Clock(Seconds()) + ")");
      FirstRun.Chosen(chosen);
      // Destroying the object also makes the static instance compare as null, so Show can open a
      // picker again.
      Destroy(gameObject);
    }

    GUIStyle dim, panel, title, sub, note, row, tag, time, total, button, go, hit;
    Texture2D boxEdge, boxOn, boxInstalled;

    static Texture2D Fill(Color c)
    {
      var t = new Texture2D(1, 1);
      t.SetPixel(0, 0, c);
      t.Apply();
      return t;
    }

    Vector2 scroll;

    void OnGUI()
    {
      // Scale comes from screen height against 1080 and is clamped: 720 lines give about 0.67, and
      // 2160 give 2.
      float s = Mathf.Clamp(Screen.height / 1080f, 0.6f, 2f);
      // Styles and textures are built on the first OnGUI call, where GUI.skin is available, and
      // then kept; the font sizes below are set again on every call, so a resolution change
      // rescales them.
      if (dim == null)
      {
        var gold = new Color(0.96f, 0.78f, 0.42f);
        dim = new GUIStyle { normal = { background = Fill(new Color(0, 0, 0, 0.72f)) } };
        panel = new GUIStyle(GUI.skin.box) { normal = { background = Fill(new Color(0.06f, 0.05f, 0.04f, 0.97f)) } };
        title = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = gold } };
        sub = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = true, normal = { textColor = new Color(0.85f, 0.83f, 0.8f) } };
        note = new GUIStyle(sub) { fontStyle = FontStyle.Bold, normal = { textColor = new Color(1f, 0.62f, 0.3f) } };
        row = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, normal = { textColor = Color.white } };
        hit = new GUIStyle { hover = { background = Fill(new Color(1, 1, 1, 0.06f)) } };
        boxEdge = Fill(new Color(0.55f, 0.5f, 0.42f));
        boxOn = Fill(gold);
        boxInstalled = Fill(new Color(0.45f, 0.85f, 0.45f));
        tag = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleRight, fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.45f, 0.85f, 0.45f) } };
        time = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleRight, normal = { textColor = new Color(0.78f, 0.76f, 0.72f) } };
        total = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, normal = { textColor = Color.white } };
        button = new GUIStyle(GUI.skin.button);
        go = new GUIStyle(GUI.skin.button)
        {
          fontStyle = FontStyle.Bold,
          normal = { background = Fill(new Color(0.79f, 0.64f, 0.36f)), textColor = new Color(0.05f, 0.07f, 0.07f) },
          hover = { background = Fill(new Color(0.9f, 0.75f, 0.45f)), textColor = Color.black },
          active = { background = Fill(gold), textColor = Color.black },
        };
      }
      title.fontSize = Mathf.RoundToInt(40 * s);
      sub.fontSize = note.fontSize = Mathf.RoundToInt(18 * s);
      row.fontSize = tag.fontSize = time.fontSize = Mathf.RoundToInt(22 * s);
      total.fontSize = Mathf.RoundToInt(24 * s);
      button.fontSize = Mathf.RoundToInt(18 * s);
      go.fontSize = Mathf.RoundToInt(28 * s);

      var ev = Event.current;
      // Enter acts like GO: the event is consumed and nothing more is drawn on this call.
      if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)) { ev.Use(); Go("Enter key"); return; }

      GUI.Box(new Rect(0, 0, Screen.width, Screen.height), GUIContent.none, dim);

      float rowH = 44f * s;
      float width = Mathf.Min(760f * s, Screen.width - 40f);
      // The list is capped at half the screen height and scrolls beyond that; the panel adds 210
      // and 190 scaled pixels for the header and the footer.
      float listH = Mathf.Min(choices.Count * rowH, Screen.height * 0.5f);
      float height = 210f * s + listH + 190f * s;
      var r = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
      GUI.Box(r, GUIContent.none, panel);

      float x = r.x + 30f * s, w = r.width - 60f * s;
      float y = r.y + 18f * s;
      GUI.Label(new Rect(r.x, y, r.width, 50f * s), "DEADLOCK OF RAIN", title); y += 52f * s;
      GUI.Label(new Rect(x, y, w, 70f * s), "Choose the heroes to read from your own Deadlock install. Each is read once; the ones you skip stay on this list for next time.", sub); y += 70f * s;
      GUI.Label(new Rect(x, y, w, 50f * s), "Playing online? Every player needs the same heroes installed: install all of them to be able to join any game.", note); y += 60f * s;

      var content = new Rect(0, 0, w - 20f * s, choices.Count * rowH);
      scroll = GUI.BeginScrollView(new Rect(x, y, w, listH), scroll, content);
      for (int i = 0; i < choices.Count; i++)
      {
        var c = choices[i];
        var rect = new Rect(0, i * rowH, content.width, rowH);
        // An invisible full-row button toggles the tick; installed rows get no button, so clicking
        // them does nothing.
        if (!c.Installed && GUI.Button(rect, GUIContent.none, hit)) { c.Ticked = !c.Ticked; Log.Info("Hero picker: " + c.Hero.DisplayName + " " + (c.Ticked ? "ticked" : "unticked")); }
        float box = 26f * s;
        float by = rect.y + (rowH - box) / 2f;
        // A hand-drawn box, not a button: an edge, a black inside, and a fill when ticked or installed.
        GUI.DrawTexture(new Rect(rect.x + 4f * s, by, box, box), boxEdge);
        // The inner square and the fill use fixed 3 and 6 pixel insets that do not follow the
        // scale.
        GUI.DrawTexture(new Rect(rect.x + 4f * s + 3f, by + 3f, box - 6f, box - 6f), Texture2D.blackTexture);
        if (c.Ticked || c.Installed) GUI.DrawTexture(new Rect(rect.x + 4f * s + 6f, by + 6f, box - 12f, box - 12f), c.Installed ? boxInstalled : boxOn);
        GUI.Label(new Rect(rect.x + box + 18f * s, rect.y, rect.width * 0.6f, rowH), c.Hero.DisplayName, row);
        if (c.Installed) GUI.Label(new Rect(rect.x, rect.y, rect.width, rowH), "Installed  ✓", tag);
        else GUI.Label(new Rect(rect.x, rect.y, rect.width, rowH), c.Ticked ? "about " + Clock(c.Hero.ReadSeconds) : "skipped", time);
      }
      GUI.EndScrollView();
      y += listH + 14f * s;

      // Counts only heroes that will actually be read, so with none the label says that Go just
      // starts the game.
      int reading = choices.Count(c => c.Ticked && !c.Installed);
      GUI.Label(new Rect(x, y, w, 36f * s), reading == 0 ? "Nothing new to read: Go starts the game" : $"{reading} new hero{(reading == 1 ? "" : "es")} to read: about {Clock(Seconds())}", total); y += 46f * s;

      float br = 150f * s, bh = 40f * s;
      if (GUI.Button(new Rect(x, y + 10f * s, br, bh), "Select all", button)) foreach (var c in choices) c.Ticked = true;
      // Select none sets each tick to its installed flag, so installed heroes stay ticked and are
      // still passed on.
      if (GUI.Button(new Rect(x + br + 12f * s, y + 10f * s, br, bh), "Select none", button)) foreach (var c in choices) c.Ticked = c.Installed;
      if (GUI.Button(new Rect(r.xMax - 30f * s - 220f * s, y, 220f * s, 60f * s), "GO", go)) Go("button");
    }
  }
}
