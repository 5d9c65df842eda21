using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using DeadlockOfRain.Enemies;
using DeadlockOfRain.Sheets;
using Object = UnityEngine.Object;

namespace DeadlockOfRain;

/// <summary>
/// End-to-end checks of the mod, run in the game itself: each check sets up a situation, spawns enemies or drives
/// the lobby, then reads the result and writes it out.
/// </summary>
public sealed partial class LorviroTest : MonoBehaviour {
  static List<string> TestEnemies;      // enemy ids read from the test rules
  static CharacterBody enemyTarget;     // the player the spawned enemies are set on
  static string PlaySpawn;              // Play mode spawn list, "trooper:10,paladin:5"
  static Vector3 walk;                  // the target body is pushed along this each FixedUpdate

  static string stagesBefore;           // the stage rule's selection before a check changed it
  static int lobbyPassed, lobbyTotal;   // lobby checks passed and run

  static string checksFile;

  static LorviroTest instance;
  static bool Practice, Play, God;
  static CharacterBody fireBody;
  static float fireUntil;
  static List<string> TestHeroes;
  static string TestStage;
  static List<string> offParts;
  static bool Vanilla;

  const float VanillaSeconds = 150f;

  static bool reloadKeyChecked;

  static void ReadEnemies(string text) {
    Match m = Regex.Match(text, "\"enemies\"\\s*:\\s*\"([^\"]*)\"");
    // Blank entries from doubled or trailing commas are dropped. If the key is absent, TestEnemies
    // keeps its earlier value.
    if (m.Success) TestEnemies = m.Groups[1].Value.Split(',').Select(s => s.Trim()).Where(s => s != "").ToList();
    // The spawn value must be lowercase letters, digits, colons and commas only; anything else
    // fails the match and leaves PlaySpawn as it was.
    Match sp = Regex.Match(text, "\"spawn\"\\s*:\\s*\"([a-z0-9:,]+)\"");
    if (sp.Success) PlaySpawn = sp.Groups[1].Value;
  }

  // --- Play mode: the player plays and the board keeps enemies coming around them --------------------------
  static CharacterBody devCommando;
  static Vector3 arena;

  // --- co-op ----------------------------------------------------------------------------------------------
  public static bool Coop, Joiner;

  // Record an enemy decision, with the enemy's distance to the target.
  public static void EnemyNote(string what, CharacterBody who) {
    if (!Active || !who) return;
    // The distance is horizontal only; -1 means there is no target.
    float d = enemyTarget ? Vector3.Distance(Flat(who.footPosition), Flat(enemyTarget.footPosition)) : -1f;
    notes.Add(new Note { T = Time.time, What = what, Who = Enemies.EnemyTag.Of(who), Dist = d });
  }

  static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);


  static Vector3 Ground(Vector3 near) {
    // The ray starts 15 m above and reaches 25 m below, hits world geometry only and ignores
    // triggers. The 0.2 m lift keeps the point off the surface.
    if (Physics.Raycast(near + Vector3.up * 15f, Vector3.down, out RaycastHit hit, 40f, LayerIndex.world.mask,
        QueryTriggerInteraction.Ignore)) return hit.point + Vector3.up * 0.2f;
    // With no hit, the nearest human-hull ground node is used; with no node graph either, the
    // point is returned unchanged.
    NodeGraph g = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
    if (g) {
      NodeGraph.NodeIndex n = g.FindClosestNode(near, HullClassification.Human);
      if (g.GetNodePosition(n, out Vector3 p)) return p;
    }
    return near;
  }

  static void Put(CharacterBody b, Vector3 at) {
    // The body is lifted 0.5 m and its velocity zeroed so it does not arrive carrying earlier
    // momentum.
    TeleportHelper.TeleportBody(b, at + Vector3.up * 0.5f);
    if (b.characterMotor) b.characterMotor.velocity = Vector3.zero;
  }

  static CharacterBody SpawnEnemy(string id, Vector3 at, bool ai = true, bool immovable = false) {
    if (!Enemies.Enemies.Masters.TryGetValue(id, out GameObject master)) return null;
    CharacterMaster m = new MasterSummon { masterPrefab = master, position = Ground(at),
                                           rotation = Quaternion.identity, teamIndexOverride = TeamIndex.Monster,
                                           ignoreTeamMemberLimit = true }.Perform();
    if (!m) return null;
    // With AI off, every BaseAI on the master is disabled, so the enemy stands still.
    if (!ai) foreach (RoR2.CharacterAI.BaseAI ba in m.GetComponents<RoR2.CharacterAI.BaseAI>()) ba.enabled = false;
    else if (enemyTarget) foreach (RoR2.CharacterAI.BaseAI ba in m.GetComponents<RoR2.CharacterAI.BaseAI>()) {
      ba.currentEnemy.gameObject = enemyTarget.gameObject;
      // Forces the target and fills attention to its full duration, so the AI holds on to this
      // player for that long.
      ba.enemyAttention = ba.enemyAttentionDuration;
    }
    CharacterBody b = m.GetBody();
    // Immovable: a mass no push or knockback can shift, so distances measured to it stay exact;
    // its own walking is not slowed by mass.
    if (immovable && b && b.characterMotor) b.characterMotor.mass = float.MaxValue;
    // Recorded so Clear can kill it later.
    if (b) targets.Add(b);
    return b;
  }


  // A vanilla monster of the given master, spawned on the monster team with its AI switched off.
  static CharacterBody SpawnVanilla(string master, Vector3 at) {
    GameObject prefab = MasterCatalog.FindMasterPrefab(master);
    CharacterMaster m = prefab
        ? new MasterSummon { masterPrefab = prefab, position = Ground(at), rotation = Quaternion.identity,
                             teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true }.Perform()
        : null;
    if (!m) return null;
    foreach (RoR2.CharacterAI.BaseAI ba in m.GetComponents<RoR2.CharacterAI.BaseAI>()) ba.enabled = false;
    CharacterBody b = m.GetBody();
    if (b) targets.Add(b);
    return b;
  }

  static void Clear() {
    // The loop runs over a copy, so the list can change during the kills; dead or destroyed
    // entries are skipped.
    foreach (CharacterBody b in targets.ToList()) if (b && b.master) b.master.TrueKill();
    targets.Clear();
  }

  // --- Play mode: the player plays and the board keeps enemies coming around them --------------------------
  static IEnumerator PlaySpawns(LocalUser user) {
    CharacterBody me;
    while (!(me = user?.cachedBody)) yield return new WaitForSeconds(0.5f);
    // The extra 4 s after the body first appears happens before anything spawns.
    yield return new WaitForSeconds(4f);
    enemyTarget = me;
    Vector3 forward = me.inputBank ? me.inputBank.aimDirection : me.transform.forward;
    // Zeroing y keeps the spawn line level when the player aims up or down.
    forward.y = 0f; forward.Normalize();
    Vector3 side = Vector3.Cross(Vector3.up, forward);
    int n = 0;
    foreach (string part in PlaySpawn.Split(',')) {
      string[] p = part.Split(':');
      // A missing or unreadable count means one enemy, and any count is clamped to 1..20.
      int count = p.Length > 1 && int.TryParse(p[1], out int c) ? Mathf.Clamp(c, 1, 20) : 1;
      for (int i = 0; i < count; i++) {
        // Lays the spawns out in rows of five, 3 m apart across, with the first row 15 m ahead and
        // each later row 2.5 m further. For example, n = 7 is row 1 at 17.5 m and column 2 on the
        // centre line, while n = 0 is 6 m to the left.
        CharacterBody b = SpawnEnemy("trooper_" + p[0], me.footPosition + forward * (15f + 2.5f * (n / 5)) +
                                                        side * ((n % 5 - 2) * 3f), ai: true);
        // SpawnEnemy added this body to targets; taking it out keeps Clear from killing Play mode
        // enemies. An unknown id gives null, and removing null changes nothing.
        targets.Remove(b);   // not killed by Clear
        n++;
      }
    }
    Log.Info($"Play mode: spawned {n} Troopers ({PlaySpawn}) in front of the player");
  }

  // Why a test's enemy did what it did: AI on, what the AI is aimed at, which driver the AI chose, the state the
  // body is in, its distance to the player, its motor, its look and its model.
  static void LogAi(CharacterBody e, CharacterBody p) {
    RoR2.CharacterAI.BaseAI ai = e && e.master ? e.master.GetComponent<RoR2.CharacterAI.BaseAI>() : null;
    EntityStateMachine body = e ? EntityStateMachine.FindByCustomName(e.gameObject, "Body") : null;
    Log.Info("enemy ai " + (e ? e.name : "none")
      + ": ai " + (ai ? (ai.enabled ? "on" : "off") : "none")
      + ", target " + (ai && ai.currentEnemy != null && ai.currentEnemy.gameObject ? ai.currentEnemy.gameObject.name : "none")
      + ", driver " + (ai && ai.skillDriverEvaluation.dominantSkillDriver ? ai.skillDriverEvaluation.dominantSkillDriver.customName : "none")
      + ", state " + (body ? body.state?.GetType().Name : "?") + ", "
      + "move " + (e && e.inputBank ? e.inputBank.moveVector.ToString("F2") : "?") + ", "
      + "dist " + Dist(e, p).ToString("F1") + ", player at " + (p ? p.footPosition.ToString("F1") : "?")
      + " vis " + (p ? p.GetVisibilityLevel(TeamIndex.Monster).ToString() : "?") + "; "
      + "body at " + (e ? e.footPosition.ToString("F1") : "?") + " speed " + (e ? e.moveSpeed : 0f).ToString("F1")
      + ", motor " + (e && e.characterMotor
          ? (e.characterMotor.enabled ? "on" : "off") + " grounded " + e.characterMotor.isGrounded
            + " vel " + e.characterMotor.velocity.ToString("F1") + " dir " + e.characterMotor.moveDirection.ToString("F2") + " kcm "
            + ((e.characterMotor as KinematicCharacterController.BaseCharacterController)?.Motor is { } mt && mt ? mt.enabled.ToString() : "none")
          : "none")
      + ", anim [" + (Enemies.EnemyLook.Of(e)?.Animator?.Describe() ?? "none") + "] look " + (Enemies.EnemyLook.Of(e) ? Enemies.EnemyLook.Of(e).Shown : -1)
      + " model " + (e && e.modelLocator && e.modelLocator.modelTransform
          ? e.modelLocator.modelTransform.name + "/" + String.Join(",", e.modelLocator.modelTransform.GetComponents<Component>().Select(c => c.GetType().Name))
          : "none")
      + ", capsule " + (e && e.GetComponent<CapsuleCollider>() is { } cc ? $"h {cc.height:F2} r {cc.radius:F2} c {cc.center.y:F2}" : "none"));
  }

  // True while the body's Weapon or Body state machine is running an EnemyAttack state.
  static bool Swinging(CharacterBody e) {
    EntityStateMachine weapon = e ? EntityStateMachine.FindByCustomName(e.gameObject, "Weapon") : null;
    EntityStateMachine body = e ? EntityStateMachine.FindByCustomName(e.gameObject, "Body") : null;
    // Both machines are checked because an EnemyAttack may run on either.
    return (weapon && weapon.state is Enemies.EnemyAttack) || (body && body.state is Enemies.EnemyAttack);
  }


  static float Dist(CharacterBody a, CharacterBody b) => a && b ? Vector3.Distance(Flat(a.footPosition), Flat(b.footPosition)) : -1f;

  // Push the target body along `walk` each physics step, at its own move speed.
  void FixedUpdate() {
    // Adds walk × moveSpeed × step to root motion. At speed 7 and a 0.02 s step that is 0.14 m per
    // step; walk is not normalized, so its length scales the pace.
    if (walk != Vector3.zero && enemyTarget && enemyTarget.characterMotor)
      enemyTarget.characterMotor.rootMotion += walk * enemyTarget.moveSpeed * Time.fixedDeltaTime;
  }

    // Count a lobby check and write its result.
    static void LobbyCheck (string name, bool ok, string why) {
        lobbyTotal++;
        if (ok) lobbyPassed++;
        Write(name, ok, why);
    }


    // --- the lobby stage list: one entry per stage, sorted into groups, every one tickable -----------------
    internal static IEnumerator LobbyStages () {
        float t0 = Time.unscaledTime;
        while ((!TrooperStages.Ready || !TrooperStagesUi.Instance) && Time.unscaledTime - t0 < 40f) yield return null;
        TrooperStagesUi ui = TrooperStagesUi.Instance;
        stagesBefore = TrooperStages.Selected.Value;

        List<TrooperStages.Stage> vis = TrooperStages.Visible.ToList();
        List<string> groups = vis.Select(s => s.Group).Distinct().ToList();
        LobbyCheck("stages-list", TrooperStages.Ready && vis.Count > 0 && vis.All(s => s.Owned)
          && groups.All(g => g.StartsWith("Stage ") || g == "Final" || g == "Hidden Realms" || g == "Simulacrum"),
          $"{vis.Count} of {TrooperStages.All.Count} stages shown (owned), groups {string.Join(", ", groups)}: "
          + string.Join(", ", vis.Select(s => s.Group + "/" + s.Name)));

        // Reset gives the default: the Lemurian stages.
        TrooperStages.Reset();
        HashSet<string> lem = TrooperStages.LemurianKeys;
        LobbyCheck("stages-default", TrooperStages.IsDefault && TrooperStages.Current().SetEquals(lem)
          && lem.Contains("golemplains") && lem.Contains("blackbeach") && !lem.Contains("skymeadow"),
          "default = the Lemurian stages: " + string.Join(", ", lem.OrderBy(x => x)));
        // Without the dropdown, the remaining checks cannot run, so only this failure is recorded.
        if (!ui) { LobbyCheck("stages-ui-open", false, "no dropdown in the lobby"); yield break; }

        // The list opens with one row per shown stage.
        ui.Open(true);
        yield return new WaitForSeconds(1f);
        Shot("lobby_stages_open");
        LobbyCheck("stages-ui-open", ui.PanelOpen && ui.RowCount == vis.Count,
          $"open {ui.PanelOpen}, {ui.RowCount} rows for {vis.Count} stages");
        IEnumerable<string> extra = new[] { "skymeadow" };  // a stage outside the default
        // The selection is made to differ from the default (golemplains out, skymeadow in), so
        // "list kept" below compares a non-default list.
        TrooperStages.Set(lem.Where(k => k != "golemplains").Concat(extra));

        // A vote for the stage rule greys the list out and keeps it shut; taking the vote back turns it on again
        // with the selection kept.
        string chosen = TrooperStages.Selected.Value;
        PreGameRuleVoteController voter = PreGameRuleVoteController.FindForUser(LocalUserManager.GetFirstLocalUser()?.currentNetworkUser);
        if (voter && TrooperRule.Def != null) voter.SetVote(TrooperRule.Def.globalIndex, 1);
        t0 = Time.unscaledTime;
        while (ui.Interactable && Time.unscaledTime - t0 < 5f) yield return null;
        yield return new WaitForSeconds(0.5f);
        Shot("lobby_stages_greyed");
        bool greyed = !ui.Interactable && !ui.PanelOpen;
        // Tries to open while greyed; the panel must stay shut.
        ui.Open(true);
        bool stayedShut = !ui.PanelOpen;
        // A vote of 0 takes the vote back.
        if (voter && TrooperRule.Def != null) voter.SetVote(TrooperRule.Def.globalIndex, 0);
        t0 = Time.unscaledTime;
        while (!ui.Interactable && Time.unscaledTime - t0 < 5f) yield return null;
        LobbyCheck("stages-ui-greyed", greyed && stayedShut && ui.Interactable
          && TrooperStages.Selected.Value == chosen,
          $"greyed {greyed}, would not open {stayedShut}, back on {ui.Interactable}, list kept {TrooperStages.Selected.Value == chosen}");

        // Reset puts the default back.
        TrooperStages.Set(new[] { "golemplains" });
        TrooperStages.Reset();
        bool back = TrooperStages.Current().SetEquals(lem);
        // Restores the non-default selection that the earlier checks left.
        TrooperStages.Set(lem.Where(k => k != "golemplains").Concat(extra));
        LobbyCheck("stages-reset", back, "Reset to default gives the Lemurian list back");
    }

    // --- Play Test: the lobby's test-scene button starts the game ----------------------------------------------
    //
    // The lobby shows the Play Test scene button, the test-scene rule is hidden from the lobby and off until the
    // button is pressed; then the game leaves the lobby.
    internal static IEnumerator LobbyTestScene () {
        float t0 = Time.unscaledTime;
        while ((!TrooperStagesUi.Instance || !TrooperStagesUi.Instance.HasPlayButton) && Time.unscaledTime - t0 < 30f) yield return null;
        yield return new WaitForSeconds(0.5f);
        Shot("lobby_risk_of_deadlock_box");
        TrooperStagesUi ui = TrooperStagesUi.Instance;
        bool dressed = TrooperRule.TestDef != null && TrooperRule.TestDef.hideLobbyDisplay;
        LobbyCheck("enemytest-lobby", ui && ui.HasPlayButton && dressed && !TrooperRule.TestSceneOn(),
          $"Play Test scene button {(ui && ui.HasPlayButton)}, no test-scene tick in the box {dressed}, off until pressed {!TrooperRule.TestSceneOn()}");
        if (ui) ui.PressPlay();
        t0 = Time.unscaledTime;
        while (PreGameController.instance && Time.unscaledTime - t0 < 10f) yield return null;
    }

    // --- the test scene: one enemy type repeating on a floor, teleporter off, and the player spawning on it ------
    //
    // The stage's own spawning is off, the player stands on the floor with no teleporter or chests around, the
    // ultimates are laid out when that rule is on, and the waves keep coming within the row's cap.
    private IEnumerator TestSceneRun (System.Action<string, bool, string> Check) {
        EnemyTestSceneRow row = EnemyTestSceneRow.All.FirstOrDefault();
        string stage = SceneCatalog.mostRecentSceneDef ? SceneCatalog.mostRecentSceneDef.cachedName : "?";
        // Directors under a teleporter are not counted as the stage's own spawning.
        bool clear = !FindObjectsOfType<CombatDirector>().Any(d => d.enabled && !d.GetComponentInParent<TeleporterInteraction>());
        Check("enemytest-stage", row != null && stage == row.Scene && clear,
          $"stage {stage} (want {row?.Scene}), the stage's own spawning off {clear}");

        // The floor exists and the host is on it, with no teleporter or chests on the stage.
        DeadlockOfRain.Enemies.EnemyTestScene.Floor floor = DeadlockOfRain.Enemies.EnemyTestScene.Floor.Instance;
        CharacterBody me = LocalUserManager.GetFirstLocalUser()?.cachedBody;
        // "On the floor" means within 1.5 m of the floor centre's height.
        bool onFloor = floor && me && Mathf.Abs(me.footPosition.y - floor.Centre.y) < 1.5f;
        bool clean = !TeleporterInteraction.instance && !FindObjectsOfType<ChestBehavior>().Any();
        // Only equipment rows that have a def are expected to be laid out.
        int want = LobbyBox.UltLootOn(RoR2.Run.instance) ? EquipmentRow.All.Count(e => Equipment.Defs.ContainsKey(e.Id)) : 0;
        // Only pickups within 4 m of the floor's height are counted.
        int drops = FindObjectsOfType<GenericPickupController>().Count(p => p && floor && Mathf.Abs(p.transform.position.y - floor.Centre.y) < 4f);
        Shot("enemy_test_scene_floor");
        Check("enemytest-floor", floor && onFloor && clean && drops >= want
          && EnemyTestScene.UltPickups == want,
          $"floor {(bool)floor}, player on it {onFloor} (y {(me ? me.footPosition.y : 0):0.0} vs {(floor ? floor.Centre.y : 0):0.0}), no teleporter or chests {clean}, ultimates laid {EnemyTestScene.UltPickups} (want {want}), pickups on the floor {drops}, ground nodes {(SceneInfo.instance && SceneInfo.instance.groundNodes ? SceneInfo.instance.groundNodes.GetNodeCount() : 0)}");

        // Two waves while watching how many are up at once. The count and the ids are read from the team the game
        // spawns them into.
        int waves0 = EnemyTestScene.Waves;
        float t0 = Time.time;
        // Two intervals plus 1.5 s of margin, so an interval of 5 s gives 11.5 s; with no row the
        // wait is 12 s.
        float wait = row != null ? row.Interval * 2 + 1.5f : 12f;
        int most = 0;
        while (Time.time - t0 < wait) {
            // Sampled every 0.25 s, counting only live monsters that carry an enemy tag, so
            // vanilla monsters do not count against the cap.
            most = Mathf.Max(most, TeamComponent.GetTeamMembers(TeamIndex.Monster).Count(tc => tc && tc.body && tc.body.healthComponent
                                                                                            && tc.body.healthComponent.alive && DeadlockOfRain.Enemies.EnemyTag.Of(tc.body) != null));
            yield return new WaitForSeconds(0.25f);
        }
        Shot("enemy_test_scene");
        List<string> ids = TeamComponent.GetTeamMembers(TeamIndex.Monster)
          .Where(tc => tc && tc.body && tc.body.healthComponent && tc.body.healthComponent.alive).Select(tc => DeadlockOfRain.Enemies.EnemyTag.Of(tc.body))
          .Where(x => x != null).ToList();
        int waves = EnemyTestScene.Waves - waves0;
        // Every enemy id of the row must be alive at the end, not just one of them.
        bool rightKind = row != null && row.Enemies.All(e => ids.Contains(e));
        Check("enemytest-waves", row != null && waves >= 2 && rightKind && most <= row.MaxAlive,
          $"{waves} waves in {wait:F0} s (every {row?.Interval} s), alive now: {string.Join(", ", ids.GroupBy(x => x).Select(g => $"{g.Key} x{g.Count()}"))}; most at once {most} (cap {row?.MaxAlive})");
    }

    // Change the server to another scene, wait until this user has a new body there, then quiet the stage.
    static IEnumerator GoTo (LocalUser user, string scene) {
        CharacterBody old = user.cachedBody;
        NetworkManager.singleton.ServerChangeScene(scene);
        float t0 = Time.unscaledTime;
        while ((SceneManager.GetActiveScene().name != scene || !user.cachedBody || user.cachedBody == old) && Time.unscaledTime - t0 < 90f) yield return null;
        yield return new WaitForSeconds(2f);
        QuietStage();
    }
}
