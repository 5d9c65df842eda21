/*
 * Runs scripted checks of the mod's heroes inside a live game, but only once Init finds a state
 * file under local application data that names a checks file. Results go to that file as "pass
 * name" or "fail name: reason" lines, at most one per name. A skill check teleports the hero to an
 * arena spot, summons still Lemurian targets and presses one slot. While it runs, an Effects
 * instance is polled each frame and server damage and heal events add to its tallies;
 * Effects.Missing then compares them with the skill row's Expect entries. The coroutines share
 * static state (targets, the fireBody/fireUntil pair behind WantsFire, arena and arenaForward), so
 * each setup first clears old targets. Co-op checks talk through step.txt and ack.txt: the host
 * writes prep, fire and end steps with a rising phase number, and the joiner answers ready, done
 * or stats under the same number.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DeadlockOfRain.Sheets;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.CameraModes;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain {
	/// Drives the test on a running client. Nothing in this runs unless the state file exists.
	public sealed class LorviroTest : MonoBehaviour {
		/// The state file can sit under either name, so both are looked for.
		private static readonly string[] Slugs = { "risk-of-deadlock-2", "deadlock-of-rain" };
		/// <summary>
		/// Path taken from the state file's "checks" value. Being non-null is what makes Active
		/// true, and Write appends every result line here.
		/// </summary>
		private static string checksFile;
		/// <summary>
		/// The single component Init adds, on a DontDestroyOnLoad object, so it outlives scene
		/// changes.
		/// </summary>
		private static LorviroTest instance;
		/// <summary>
		/// Events the game passes to Report, each stored twice: once as "what|who" and once as bare
		/// "what". A lookup can therefore match with or without the reporter; the co-op code looks
		/// up "coop-remote-shot" this way.
		/// </summary>
		private static readonly HashSet<string> seen = new HashSet<string>();
		/// <summary>
		/// Check names already written. Write skips any name found here, so the first result for a
		/// name is the one kept in the checks file.
		/// </summary>
		private static readonly HashSet<string> written = new HashSet<string>();
		/// <summary>
		/// These three flags are true only when the state file has the literal true after
		/// "practice", "play" or "god"; otherwise they stay false.
		/// </summary>
		private static bool Practice;
		private static bool Play;
		private static bool God;
		/// <summary>
		/// With fireUntil, this tells WantsFire which body should hold its primary down and until
		/// what Time.time. Tests set both before pressing primary and clear fireBody when they
		/// finish.
		/// </summary>
		private static CharacterBody fireBody;
		private static float fireUntil;
		/// <summary>
		/// Null means every released hero is tested. A list keeps only the named ids, and an empty
		/// list, from "heroes": "", matches none.
		/// </summary>
		private static List<string> TestHeroes;
		/// <summary>
		/// Filled from "stage" only when the value has at least one character; it is trimmed.
		/// </summary>
		private static string TestStage;
		/// Named things to switch off for a run.
		private static List<string> offParts;
		/// <summary>
		/// Ids named under "break". Tested and Expected leave them out, and Init marks each one
		/// failed in DeadlockCache.
		/// </summary>
		private static readonly List<string> Broken = new List<string>();

		/// How long the vanilla Commando run plays.
		private const float VanillaSeconds = 150f;
		/// <summary>
		/// Set by "vanilla": true. VanillaRun plays plain Commando for VanillaSeconds and writes
		/// one vanilla-run check.
		/// </summary>
		private static bool Vanilla;
		/// <summary>
		/// The one standing Commando kept by DevCommando. Each new call kills the previous one
		/// first, so at most one exists.
		/// </summary>
		private static CharacterBody devCommando;
		/// Where the arena is, so every target is summoned where the test is.
		private static Vector3 arena;
		/// The way the hero faces in the arena.
		private static Vector3 arenaForward = Vector3.forward;
		/// <summary>
		/// Bodies summoned for the current check. KillTargets kills and clears them; QuietStage
		/// leaves them alive while killing other monsters.
		/// </summary>
		private static readonly List<CharacterBody> targets = new List<CharacterBody>();
		/// <summary>
		/// Released heroes, filtered first by TestHeroes, then by Broken. Example: released a, b,
		/// c, heroes "a,c", break "c" gives only a.
		/// </summary>
		private static HeroRow[] Tested =>
			Survivors.Released.Where(h => (TestHeroes == null || TestHeroes.Contains(h.Id)) && !Broken.Contains(h.Id)).ToArray();
		/// What a run should test: minus the ones broken on purpose.
		private static int Expected => Survivors.Released.Count(h => !Broken.Contains(h.Id));
		/// <summary>
		/// True once Init has read a checks path. Report, WantsFire and Write all stop early while
		/// it is false.
		/// </summary>
		public static bool Active => checksFile != null;

		/// A two-player test.
		public static bool Coop;
		/// The joiner side of a co-op run.
		public static bool Joiner;

		/// <summary>
		/// Parses the "off" list lazily on the first call and caches it in offParts, so later calls
		/// never reread the file. Any read or parse failure leaves an empty list, and then every
		/// part counts as on.
		/// </summary>
		public static bool Off(string part) {
			if (offParts == null) {
				offParts = new List<string>();
				try {
					var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorviro", "test");
					// The first name in Slugs whose .json file exists wins. Init uses the same
					// lookup.
					var state = Slugs.Select(s => Path.Combine(root, s + ".json")).FirstOrDefault(File.Exists);
					// Only a quoted string value after "off" matches. A boolean or array value
					// leaves the list empty.
					var m = state == null ? null : Regex.Match(File.ReadAllText(state), "\"off\"\\s*:\\s*\"([^\"]*)\"");
					// Example: "off": " rats, ,storm " becomes rats and storm; blank entries are
					// trimmed away.
					if (m != null && m.Success)
						offParts = m.Groups[1].Value.Split(',').Select(p => p.Trim()).Where(p => p != "").ToList();
					// Warns only when something was actually switched off.
					if (offParts.Count > 0)
						Log.Warn("Lorviro test mode: switched off " + string.Join(", ", offParts));
				} catch { }
			}
			return offParts.Contains(part);
		}

		/// <summary>
		/// Returns quietly when there is no state file or no "checks" key, so nothing else in test
		/// mode runs. The file is read with a string search and regexes, not a JSON parser.
		/// </summary>
		public static void Init() {
			try {
				var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorviro", "test");
				var state = Slugs.Select(s => Path.Combine(root, s + ".json")).FirstOrDefault(File.Exists);
				if (state == null) return;
				var text = File.ReadAllText(state);
				var at = text.IndexOf("\"checks\"", StringComparison.Ordinal);
				if (at < 0) return;
				// Takes the first quote after the colon that follows "checks", so the value must
				// be a quoted string.
				var q = text.IndexOf('"', text.IndexOf(':', at) + 1);
				var sEnd = text.IndexOf('"', q + 1);
				// Example: the file text "C:\\t\\c.txt" between the quotes is cut out, and each
				// doubled backslash becomes one, giving C:\t\c.txt.
				checksFile = text.Substring(q + 1, sEnd - q - 1).Replace("\\\\", "\\");
				// Whitespace may sit around the colon, but only a literal true turns a flag on.
				Coop = Regex.IsMatch(text, "\"coop\"\\s*:\\s*true");
				Vanilla = Regex.IsMatch(text, "\"vanilla\"\\s*:\\s*true");
				Practice = Regex.IsMatch(text, "\"practice\"\\s*:\\s*true");
				Play = Regex.IsMatch(text, "\"play\"\\s*:\\s*true");
				God = Regex.IsMatch(text, "\"god\"\\s*:\\s*true");
				// A co-op run counts as the joiner only when LorviroJoin has a non-empty
				// JoinAddress; otherwise it hosts.
				Joiner = Coop && LorviroJoin.JoinAddress != "";
				var hm = Regex.Match(text, "\"heroes\"\\s*:\\s*\"([^\"]*)\"");
				// Splits the heroes value on commas, trims each id and drops blanks.
				if (hm.Success) TestHeroes = hm.Groups[1].Value.Split(',').Select(h => h.Trim()).Where(h => h != "").ToList();
				var sm = Regex.Match(text, "\"stage\"\\s*:\\s*\"([^\"]+)\"");
				if (sm.Success) TestStage = sm.Groups[1].Value.Trim();
				var bm = Regex.Match(text, "\"break\"\\s*:\\s*\"([^\"]*)\"");
				// Each broken id is recorded here and marked failed in DeadlockCache with the
				// stated reason.
				if (bm.Success)
					foreach (var id in bm.Groups[1].Value.Split(',').Select(h => h.Trim()).Where(h => h != "")) {
						Broken.Add(id);
						DeadlockCache.MarkFailed(id, "broken on purpose by the test");
					}
				// The Harmony patches under this id are applied only for co-op. They are told
				// which side this client plays.
				if (Coop)
					CoopTestPatches.Apply(new Harmony("lorviro.deadlockofrain.cooptest"), Joiner);
				Log.Info("Lorviro test mode: reporting to " + checksFile + (Coop
					? Joiner ? " (co-op test, joining)" : " (co-op test, hosting)" : ""));
				// Created only after every field above parsed. An exception anywhere in Init is
				// logged as a warning instead.
				var go = new GameObject("DeadlockOfRainLorviroTest");
				UnityEngine.Object.DontDestroyOnLoad(go);
				instance = go.AddComponent<LorviroTest>();
			} catch (Exception e) { Log.Warn("Lorviro test mode off: " + e.Message); }
		}

		/// The game tells us what happened rather than us guessing.
		public static void Report(string what, bool ok, string who) {
			// Reports are dropped outside test mode.
			if (!Active) return;
			seen.Add(what + "|" + who);
			seen.Add(what);
		}

		/// Whether the test is holding this body's primary down right now.
		public static bool WantsFire(CharacterBody b) {
			// The Unity bool check on b treats a destroyed body as false. The window closes once
			// Time.time reaches fireUntil.
			return Active && b && b == fireBody && Time.time < fireUntil;
		}

		/// <summary>
		/// A co-op joiner never writes, so only the host or a solo client adds lines to the checks
		/// file.
		/// </summary>
		private static void Write(string name, bool pass, string why = null) {
			if (!Active || Joiner || written.Contains(name)) return;
			written.Add(name);
			// Example: Write("x", false) with no reason writes "fail x: not seen".
			var line = pass ? "pass " + name : "fail " + name + ": " + (why ?? "not seen");
			Log.Info("Lorviro check: " + line);
			// A failed append is only logged. The name stays in written, so it is not retried.
			try { File.AppendAllText(checksFile, line + Environment.NewLine); } catch (Exception e) { Log.Warn(e.Message); }
		}

		/// A plain Commando run that fires every skill and clears nearby monsters.
		private static IEnumerator VanillaRun() {
			// Waits 3 s, then for a local user, picks Commando and starts a single-player
			// ClassicRun through the console. Each later wait is bounded in unscaled seconds.
			yield return new WaitForSeconds(3f);
			var user = LocalUserManager.GetFirstLocalUser();
			while (user == null) { yield return null; user = LocalUserManager.GetFirstLocalUser(); }
			user.userProfile.SetSurvivorPreference(SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.FindBodyPrefab("CommandoBody")));
			RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0;\"", false);
			// Unscaled time keeps these timeouts real-time even if the game's time scale changes.
			var t0 = Time.unscaledTime;
			while (!PreGameController.instance && Time.unscaledTime - t0 < 60f) yield return null;
			yield return new WaitForSeconds(3f);
			if (PreGameController.instance) RoR2.Console.instance.SubmitCmd(null, "pregame_start_run", false);
			t0 = Time.unscaledTime;
			while ((user.cachedBody == null || !Run.instance) && Time.unscaledTime - t0 < 120f) yield return null;
			// Fails the check when no body appeared within the 120 s wait.
			if (!user.cachedBody) { Write("vanilla-run", false, "the run did not start"); yield break; }
			yield return new WaitForSeconds(4f);
			// Ejects the body from the vehicle it starts in, so its skills can be used.
			if (user.cachedBody && user.cachedBody.currentVehicle) user.cachedBody.currentVehicle.EjectPassenger(user.cachedBody.gameObject);
			// 150 s in 0.5 s steps is 300 ticks. Godmode is reapplied and every skill pressed on
			// each tick.
			for (var t = 0f; t < VanillaSeconds; t += 0.5f) {
				var b = user.cachedBody;
				if (b) {
					if (b.healthComponent) b.healthComponent.godMode = true;
					var sl = b.skillLocator;
					if (sl) { sl.primary?.ExecuteIfReady(); sl.secondary?.ExecuteIfReady(); sl.utility?.ExecuteIfReady(); sl.special?.ExecuteIfReady(); }
					// t*2 counts ticks, so this clears monsters every fourth tick, once every 2 s.
					// Example: t 1.5 gives 3 and is skipped; t 2 gives 4 and clears.
					if ((int)(t * 2) % 4 == 0)
						foreach (var m in TeamComponent.GetTeamMembers(TeamIndex.Monster).ToArray())
							if (m && m.body && m.body.healthComponent && m.body.healthComponent.alive && (m.transform.position - b.corePosition).sqrMagnitude < 60f * 60f)
								m.body.healthComponent.TakeDamage(new DamageInfo { attacker = b.gameObject, inflictor = b.gameObject, damage = m.body.healthComponent.fullCombinedHealth * 2, position = m.transform.position, procCoefficient = 1f, crit = false, damageColorIndex = DamageColorIndex.Default });
				}
				yield return new WaitForSeconds(0.5f);
			}
			// Passes only after the whole loop has run.
			Write("vanilla-run", true);
			Log.Info($"Lorviro test finished: vanilla Commando run, {VanillaSeconds:0} s");
		}

		/// Spawns the hero in front of the player, kills it and checks that the body goes limp.
		private static IEnumerator TestRagdoll(CharacterBody player, HeroRow hero, string[] why) {
			// The result comes back through why[0], a one-slot array, because the coroutine cannot
			// return a value. An empty string means pass.
			why[0] = "";
			var prefab = Survivors.Bodies.TryGetValue(hero.Id, out var found) ? found : null;
			if (!player || !prefab) {
				why[0] = "no body";
				yield break;
			}
			// Aim is flattened so the body spawns 4 m ahead on the floor. The ray starts 2 m above
			// that point and reaches 8 m down.
			var fwd = player.inputBank.aimDirection;
			fwd.y = 0;
			fwd.Normalize();
			var at = player.footPosition + fwd * 4f;
			if (Physics.Raycast(at + Vector3.up * 2f, Vector3.down, out var hit, 8f, LayerIndex.world.mask)) at = hit.point;
			// Spawned 1 m up, facing the player (the reverse of the flattened aim).
			var go = UnityEngine.Object.Instantiate(prefab, at + Vector3.up * 1f, Quaternion.LookRotation(-fwd));
			// NetworkServer.Spawn, so this works only where the server is running.
			NetworkServer.Spawn(go);
			var body = go.GetComponent<CharacterBody>();
			yield return new WaitForSeconds(1f);
			var model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
			var ragdoll = model ? model.GetComponent<RagdollController>() : null;
			if (!ragdoll) {
				why[0] = "no RagdollController";
				if (go) UnityEngine.Object.Destroy(go);
				yield break;
			}
			var head = model.GetComponent<ChildLocator>()?.FindChild("Head");
			// Head height above the feet before death; 0 when the prefab has no Head child.
			var headBefore = head ? head.position.y - body.footPosition.y : 0f;
			// The floor height is saved now, so the after value is measured from the same level.
			var groundY = body.footPosition.y;
			body.healthComponent.Suicide(null, null, default);
			yield return new WaitForSeconds(1.5f);
			// Counts bones with a Rigidbody that is no longer kinematic.
			var limp = ragdoll.bones.Count(b => b && b.GetComponent<Rigidbody>() && !b.GetComponent<Rigidbody>().isKinematic);
			var headAfter = head ? head.position.y - groundY : 0f;
			Log.Info($"Lorviro test: {hero.Id} ragdoll: {limp}/{ragdoll.bones.Length} bones limp, head {headBefore:F2} m -> {headAfter:F2} m above the ground");
			if (DevShots) Shot(hero.Id + "_ragdoll");
			// Passing needs every bone limp and the head dropped to at most 60% of its first
			// height. Example: 1.6 m before must end at or below 0.96 m. A missing Head also
			// fails.
			if (limp < ragdoll.bones.Length) why[0] = $"{limp}/{ragdoll.bones.Length} bones limp";
			else if (!head || headAfter > headBefore * 0.6f) why[0] = $"head stayed up ({headBefore:F2} -> {headAfter:F2} m)";
		}

		/// A screenshot into the devshots folder, when that folder exists.
		internal static void Shot(string name) {
			// Nothing is captured unless the devshots folder already exists.
			var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeadlockOfRain", "devshots");
			if (Directory.Exists(dir)) ScreenCapture.CaptureScreenshot(Path.Combine(dir, name + ".png"));
		}

		/// <summary>
		/// Lets tests skip optional screenshots when the devshots folder is absent.
		/// </summary>
		private static bool DevShots => Directory.Exists(Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeadlockOfRain", "devshots"));

		/// Every hero's display model and pickup in a row, above the camera, captured to one picture.
		private static IEnumerator Lineup() {
			// The stage is built 40 m above the main camera: a plane scaled 3 and one display
			// model per slot. The models face the camera side and are destroyed at the end.
			var cam = Camera.main;
			if (!cam) yield break;
			var origin = cam.transform.position + Vector3.up * 40f;
			var floor = GameObject.CreatePrimitive(PrimitiveType.Plane);
			floor.transform.position = origin;
			floor.transform.localScale = Vector3.one * 3f;
			var models = new List<GameObject>();
			var commando = SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.FindBodyPrefab("CommandoBody"));
			// Commando comes first, then each HeroRow.All entry. A hero without a display prefab
			// keeps its slot empty, so spacing stays fixed.
			var prefabs = new List<GameObject> { commando ? commando.displayPrefab : null };
			foreach (var h in HeroRow.All) prefabs.Add(Survivors.Defs.TryGetValue(h.Id, out var def) ? def.displayPrefab : null);
			for (var i = 0; i < prefabs.Count; i++) {
				if (!prefabs[i]) continue;
				// Centres the row on the list. Example: 5 prefabs give offsets (i − 2) × 1.5, from
				// −3 m to 3 m.
				var at = origin + Vector3.right * (i - (prefabs.Count - 1) / 2f) * 1.5f;
				var model = UnityEngine.Object.Instantiate(prefabs[i], at, Quaternion.LookRotation(Vector3.back));
				model.SetActive(true);
				models.Add(model);
			}
			// Waits 1.5 s so animators have posed before each DeadlockAnimator logs its Describe
			// text.
			yield return new WaitForSeconds(1.5f);
			foreach (var model in models) {
				var anim = model ? model.GetComponent<DeadlockAnimator>() : null;
				if (anim) Log.Info("Lorviro test: lineup " + anim.HeroId + " pose: " + anim.Describe());
			}
			var pickups = new List<GameObject>();
			var n = 0;
			foreach (var h in HeroRow.All) {
				var eq = Equipment.OfHero(h.Id);
				var pickupModel = eq ? eq.pickupModelPrefab : null;
				if (!pickupModel) continue;
				// Pickups form a second row at half scale, 0.4 m up and 2.5 m toward the camera. n
				// counts only heroes with a pickup model, but the centring uses the full hero
				// count.
				var p = UnityEngine.Object.Instantiate(pickupModel, origin + new Vector3((n++ - (HeroRow.All.Length - 1) / 2f) * 1.2f, 0.4f, -2.5f), Quaternion.LookRotation(Vector3.back));
				p.transform.localScale = Vector3.one * 0.5f;
				p.SetActive(true);
				pickups.Add(p);
			}
			models.AddRange(pickups);
			// One frame passes before rendering, so the new objects are in place.
			yield return null;
			// A one-off camera copies the main camera's settings and renders once into a 1600×900
			// texture. The image is saved as lineup_cam.png.
			var go = new GameObject("DevLineupCamera");
			var c = go.AddComponent<Camera>();
			c.CopyFrom(cam);
			c.transform.position = origin + new Vector3(0f, 1.4f, -7.5f);
			c.transform.rotation = Quaternion.LookRotation(origin + Vector3.up * 1.1f - c.transform.position);
			c.fieldOfView = 50;
			var rt = new RenderTexture(1600, 900, 24);
			c.targetTexture = rt;
			c.Render();
			// ReadPixels reads from the active render texture, so it is set just before and
			// cleared after.
			RenderTexture.active = rt;
			var tex = new Texture2D(1600, 900, TextureFormat.RGB24, false);
			tex.ReadPixels(new Rect(0, 0, 1600, 900), 0, 0);
			tex.Apply();
			RenderTexture.active = null;
			var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeadlockOfRain", "devshots");
			File.WriteAllBytes(Path.Combine(dir, "lineup_cam.png"), tex.EncodeToPNG());
			c.targetTexture = null;
			UnityEngine.Object.Destroy(rt);
			UnityEngine.Object.Destroy(go);
			foreach (var model in models) UnityEngine.Object.Destroy(model);
			UnityEngine.Object.Destroy(floor);
			UnityEngine.Object.Destroy(tex);
		}

		/// <summary>
		/// Server only. Summons a player-team Commando 2.5 m to the hero's left (Cross(up, aim)
		/// points right) and 3 m ahead, facing the hero.
		/// </summary>
		private static void DevCommando(CharacterBody hero) {
			if (!NetworkServer.active) return;
			var side = Vector3.Cross(Vector3.up, hero.inputBank.aimDirection).normalized;
			var at = hero.footPosition - side * 2.5f + hero.inputBank.aimDirection * 3f;
			if (devCommando && devCommando.master) devCommando.master.TrueKill();
			var prefab = MasterCatalog.FindMasterPrefab("CommandoMonsterMaster");
			if (!prefab) return;
			var master = new MasterSummon {
				masterPrefab = prefab, position = at,
				rotation = Quaternion.LookRotation(-hero.inputBank.aimDirection),
				teamIndexOverride = TeamIndex.Player, ignoreTeamMemberLimit = true
			}.Perform();
			if (!master) return;
			// Standing still, instead of walking off.
			foreach (var ai in master.GetComponents<BaseAI>()) ai.enabled = false;
			devCommando = master.GetBody();
			// Godmode keeps the standing Commando alive through any test fire.
			if (devCommando) devCommando.healthComponent.godMode = true;
		}

		/// <summary>
		/// Renders one 1920×1080 picture of the body from ahead and to its right. The image is
		/// saved under devshots with the given name.
		/// </summary>
		private static void DevCam(CharacterBody body, string name) {
			var cam = Camera.main;
			if (!cam || !body) return;
			var fwd = body.characterDirection ? body.characterDirection.forward : body.transform.forward;
			fwd.y = 0;
			fwd.Normalize();
			var side = Vector3.Cross(Vector3.up, fwd);
			// Reads the CapsuleCollider height, so the body must have one.
			var h = body.GetComponent<CapsuleCollider>().height;
			var go = new GameObject("DevShowcaseCamera");
			var c = go.AddComponent<Camera>();
			c.CopyFrom(cam);
			// Distance grows with bodies taller than 1.8 m. Example: height 3.6 puts the camera
			// 4.2 × 2 = 8.4 m ahead, 2.2 m to the side and 3.24 m up.
			c.transform.position = body.footPosition + fwd * 4.2f * Mathf.Max(1f, h / 1.8f) + side * 2.2f + Vector3.up * h * 0.9f;
			c.transform.rotation = Quaternion.LookRotation(body.footPosition + Vector3.up * h * 0.55f - c.transform.position);
			c.fieldOfView = 55;
			var rt = new RenderTexture(1920, 1080, 24);
			c.targetTexture = rt;
			c.Render();
			RenderTexture.active = rt;
			var tex = new Texture2D(1920, 1080, TextureFormat.RGB24, false);
			tex.ReadPixels(new Rect(0, 0, 1920, 1080), 0, 0);
			tex.Apply();
			RenderTexture.active = null;
			var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeadlockOfRain", "devshots");
			File.WriteAllBytes(Path.Combine(dir, name + ".png"), tex.EncodeToPNG());
			c.targetTexture = null;
			UnityEngine.Object.Destroy(rt);
			UnityEngine.Object.Destroy(go);
			UnityEngine.Object.Destroy(tex);
		}

		/// Drops the hero's equipment beside the player and photographs the pickup.
		private static IEnumerator ShowPickup(CharacterBody body, EquipmentDef def, string hero) {
			// The drop point is 3 m ahead along the flattened aim and 1.5 m to the right of the
			// body's core.
			var aim = body.inputBank.aimDirection;
			aim.y = 0;
			aim.Normalize();
			var side = Vector3.Cross(Vector3.up, aim);
			var at = body.corePosition + aim * 3f + side * 1.5f;
			// Records existing pickups, so the new drop can be found afterwards by set difference.
			var before = new HashSet<GenericPickupController>(UnityEngine.Object.FindObjectsOfType<GenericPickupController>());
			// The droplet is thrown up at 8 units per second. The 2.5 s wait lets it land and
			// become a pickup.
			PickupDropletController.CreatePickupDroplet(PickupCatalog.FindPickupIndex(def.equipmentIndex), at, Vector3.up * 8f);
			yield return new WaitForSeconds(2.5f);
			var drops = UnityEngine.Object.FindObjectsOfType<GenericPickupController>().Where(g => !before.Contains(g)).ToList();
			var cam = Camera.main;
			foreach (var drop in drops)
				foreach (var mr in drop.GetComponentsInChildren<MeshRenderer>(true))
					Log.Info($"Lorviro test: {hero} pickup renderer {mr.name}: active {mr.gameObject.activeInHierarchy}, enabled {mr.enabled}, bounds {mr.bounds.center} size {mr.bounds.size}, materials {mr.sharedMaterials.Length}");
			if (drops.Count > 0 && cam) {
				var pp = drops[0].transform.position;
				var figure = drops[0].GetComponentInChildren<MeshRenderer>();
				Log.Info($"Lorviro test: {hero} pickup at {pp}, figure centre {(figure ? figure.bounds.center : pp)}");
				// Aims at the mesh's bounds centre lowered by 0.4 m. The camera sits 2.2 m from
				// that point toward the player and 0.8 m up.
				if (figure) pp = figure.bounds.center - Vector3.up * 0.4f;
				var go = new GameObject("DevPickupCamera");
				var c = go.AddComponent<Camera>();
				c.CopyFrom(cam);
				c.transform.position = pp + (body.corePosition - pp).normalized * 2.2f + Vector3.up * 0.8f;
				c.transform.rotation = Quaternion.LookRotation(pp + Vector3.up * 0.4f - c.transform.position);
				c.fieldOfView = 45;
				var rt = new RenderTexture(1280, 720, 24);
				c.targetTexture = rt;
				c.Render();
				RenderTexture.active = rt;
				var tex = new Texture2D(1280, 720, TextureFormat.RGB24, false);
				tex.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0);
				tex.Apply();
				RenderTexture.active = null;
				var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeadlockOfRain", "devshots");
				File.WriteAllBytes(Path.Combine(dir, hero + "_pickup.png"), tex.EncodeToPNG());
				c.targetTexture = null;
				UnityEngine.Object.Destroy(rt);
				UnityEngine.Object.Destroy(go);
				UnityEngine.Object.Destroy(tex);
			}
			// Only the pickups this call created are destroyed.
			foreach (var p in drops)
				if (p) UnityEngine.Object.Destroy(p.gameObject);
		}

		/// Stops the directors and kills every monster that is not a test target.
		internal static void QuietStage() {
			// Clients return at once. On the server, every CombatDirector is disabled and each
			// monster with a master is truly killed, unless it is in targets.
			if (!NetworkServer.active) return;
			foreach (var d in FindObjectsOfType<CombatDirector>()) d.enabled = false;
			// A copy of the team list is looped, because TrueKill changes the live list.
			foreach (var m in TeamComponent.GetTeamMembers(TeamIndex.Monster).ToList())
				if (m && m.body && m.body.master && !targets.Contains(m.body))
					m.body.master.TrueKill();
		}

		/// Keeps the game open for the user to play, unhurt if asked.
		private static IEnumerator PlayRun(LocalUser user) {
			// Logs once. With God off, the coroutine ends here and nothing more happens.
			Log.Info("Lorviro test finished: play mode, no checks; can't be hurt: " + God + "; the game stays open");
			if (!God) yield break;
			// Loops for as long as the component lives, reapplying godmode every 0.5 s to
			// whichever body the user has now, including a new one after a respawn.
			while (true) {
				var b = user != null ? user.cachedBody : null;
				if (b && b.healthComponent && !b.healthComponent.godMode) b.healthComponent.godMode = true;
				yield return new WaitForSeconds(0.5f);
			}
		}

		/// Ten harmless monsters in a ring around the player, each put back when it dies.
		private static IEnumerator PracticeRing(CharacterMaster master) {
			// Gives up at once when the master has no body.
			var center = master ? master.GetBody() : null;
			if (!center) yield break;
			KillTargets();
			QuietStage();
			// A zero arena means none was found, so the hero's feet are used as the centre.
			var ground = arena != Vector3.zero ? arena : center.footPosition;
			RoR2.TeleportHelper.TeleportBody(center, ground + Vector3.up * 0.5f, false);
			if (center.characterMotor) center.characterMotor.velocity = Vector3.zero;
			var spots = new List<Vector3>();
			for (var i = 0; i < 10; i++) {
				// Ten spots 36° apart, with even indices at 6 m and odd at 9.5 m. Example: i 1 is
				// at (9.5·cos36°, 0, 9.5·sin36°) ≈ (7.7, 0, 5.6).
				var a = i * Mathf.PI * 2 / 10;
				// Each spot is dropped to the floor by a ray from 6 m above reaching 20 m down,
				// then raised 0.5 m.
				var p = ground + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (i % 2 == 0 ? 6f : 9.5f);
				const float fromUp = 6f;
				const float fallTo = 20f;
				var start = p + Vector3.up * fromUp;
				if (Physics.Raycast(start, Vector3.down, out var hit, fallTo, LayerIndex.world.mask)) p = hit.point;
				spots.Add(p + Vector3.up * 0.5f);
			}
			// pack[i] belongs to spots[i], so a refilled monster returns to the same place.
			var pack = new CharacterBody[spots.Count];
			Log.Info("Lorviro test: practice ring: 10 harmless enemies within 10 m of the test spot; the game stays open");
			// Runs for as long as the component lives, refilling empty or dead slots every 3 s.
			while (true) {
				var hero = master.GetBody();
				if (hero && hero.healthComponent) hero.healthComponent.godMode = true;
				for (var i = 0; i < pack.Length; i++) {
					if (!pack[i] || !pack[i].healthComponent || !pack[i].healthComponent.alive) {
						// Indices 2, 5 and 8 get a Beetle; the other seven get a Lemurian.
						var prefab = MasterCatalog.FindMasterPrefab(i % 3 == 2 ? "BeetleMaster" : "LemurianMaster");
						if (!prefab) continue;
						var master2 = new MasterSummon {
							masterPrefab = prefab, position = spots[i], rotation = Quaternion.identity,
							teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true
						}.Perform();
						if (!master2) continue;
						// AI is switched off for every BaseAI on the master, and 30 BoostHp stacks
						// let the monsters stand still and soak hits.
						foreach (var ai in master2.GetComponents<BaseAI>()) ai.enabled = false;
						if (master2.inventory) master2.inventory.GiveItem(RoR2.RoR2Content.Items.BoostHp, 30);
						pack[i] = master2.GetBody();
					}
				}
				// Directors are disabled again on every pass, in case any came back on.
				foreach (var d in FindObjectsOfType<CombatDirector>()) d.enabled = false;
				yield return new WaitForSeconds(3f);
			}
		}

		/// <summary>
		/// Truly kills each target that still has a master, then empties the list.
		/// </summary>
		private static void KillTargets() {
			foreach (var t in targets) if (t && t.master) t.master.TrueKill();
			targets.Clear();
		}

		/// A flat patch clear of pits and walls near the landing, turning the facing until one is found.
		static Vector3 FindArena(Vector3 landing, ref Vector3 forward) {
			// Eight headings 45° apart, starting from the current forward.
			var turns = new List<Vector3> { forward };
			for (var i = 1; i < 8; i++) turns.Add(Quaternion.Euler(0, 45f * i, 0) * forward);
			// Candidate centres: 14 m ahead, the landing itself, then up to 80 human-hull ground
			// nodes within 80 m.
			var centres = new List<Vector3> { landing + forward * 14f, landing };
			var nodes = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
			if (nodes) centres.AddRange(nodes.FindNodesInRange(landing, 0f, 80f, HullMask.Human).Take(80)
				.Select(i => nodes.GetNodePosition(i, out var at) ? at : (Vector3?)null).Where(a => a.HasValue).Select(a => a.Value));
			foreach (var centre in centres) {
				// Each centre is dropped to the ground from 30 m above, searching 60 m below; a
				// centre with no ground is skipped.
				if (!Ground(centre, 30f, 60f, out var c)) continue;
				foreach (var turn in turns) {
					var side = Vector3.Cross(Vector3.up, turn);
					var clear = true;
					// Three probes per heading: 6 m and 10 m ahead, and 11.5 m ahead 2 m to the
					// side.
					foreach (var p in new[] { c + turn * 6f, c + turn * 10f, c + turn * 11.5f + side * 2f }) {
						if (!Ground(p, 2f, 4f, out var g) || Mathf.Abs(g.y - c.y) > 1.5f
							|| Physics.Linecast(c + Vector3.up, g + Vector3.up, LayerIndex.world.mask)) { clear = false; break; }
					}
					if (!clear) continue;
					forward = turn;
					return c;
				}
			}
			// When nothing passes, forward is left unchanged and the landing is returned.
			Log.Warn("Lorviro test: no flat arena found near the landing; using the landing spot");
			return landing;
		}

		/// <summary>
		/// The ray starts at above over at and runs above + depth long. On a miss, point stays the
		/// input and false is returned.
		/// </summary>
		private static bool Ground(Vector3 at, float above, float depth, out Vector3 point) {
			point = at;
			var from = at + Vector3.up * above;
			if (!Physics.Raycast(from, Vector3.down, out var hit, above + depth, LayerIndex.world.mask)) return false;
			point = hit.point;
			return true;
		}

		/// One skill: aim at the arena, press it, record what happened, reset.
		private IEnumerator TestSkill(CharacterBody body, SkillRow row, Effects fx) {
			// Clears the previous check's targets and the stage's monsters before setting up.
			KillTargets();
			QuietStage();
			// With an arena, the body is teleported there, stopped, and held facing arenaForward
			// for 15 frames.
			if (arena != Vector3.zero) {
				RoR2.TeleportHelper.TeleportBody(body, arena + Vector3.up * 0.5f, false);
				if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
				LorviroTest.AimCamera(body, arenaForward);
				for (var i = 0; i < 15; i++) { body.inputBank.aimDirection = arenaForward; yield return null; }
			}
			var look = body.inputBank.GetAimRay().direction;
			look.y = 0;
			look.Normalize();
			var side = Vector3.Cross(Vector3.up, look);
			var d = TargetDistance(row);
			// One target at the row's distance, and a second 1.5 m further and 2 m to the right.
			var spots = new[] { body.footPosition + look * d, body.footPosition + look * (d + 1.5f) + side * 2f };
			foreach (var at in spots) {
				var spot = at;
				const float fromUp = 2f;
				const float fallTo = 8f;
				var start = at + Vector3.up * fromUp;
				if (Physics.Raycast(start, Vector3.down, out var hit, fallTo, LayerIndex.world.mask)) spot = hit.point;
				var t = Summon(body, spot + Vector3.up * 0.5f);
				// 200 BoostHp stacks keep the targets alive through the skill.
				if (t && t.master && t.master.inventory) t.master.inventory.GiveItem(RoR2.RoR2Content.Items.BoostHp, 200);
				if (t) targets.Add(t);
			}
			yield return new WaitForSeconds(1f);
			// Damage is credited only to bodies present now; anything spawned later lands in
			// others.
			var victims = new HashSet<CharacterBody>(targets);
			Log.Info($"Lorviro test: {row.Id}: hero at {body.footPosition}, targets " + string.Join(", ", targets.Select(x => x && x.healthComponent && x.healthComponent.alive ? $"{Vector3.Distance(x.footPosition, body.footPosition):F1} m away" : "dead")));
			// Turns to the first target over 10 frames, so the press starts aimed at it.
			if (targets.Count > 0 && targets[0]) {
				var aim = (targets[0].corePosition - body.inputBank.aimOrigin).normalized;
				LorviroTest.AimCamera(body, aim);
				for (var i = 0; i < 10; i++) { body.inputBank.aimDirection = aim; yield return null; }
			}
			if (row.Expect.Contains("self_heal")) {
				// Godmode is off for the one hit that leaves something to heal.
				body.healthComponent.godMode = false;
				body.healthComponent.TakeDamage(new DamageInfo { damage = body.healthComponent.fullHealth * 0.4f, position = body.corePosition, damageType = DamageType.NonLethal | DamageType.BypassArmor, procCoefficient = 0 });
				body.healthComponent.godMode = true;
				// Lets the hit land before the heal listener is attached. The 40% loss is
				// non-lethal and ignores armor.
				yield return new WaitForSeconds(0.3f);
			}
			var others = new List<string>();
			// Hero-on-target damage adds to fx.Damage. Damage by the hero to others, or by others
			// to targets, is listed in others for the log.
			Action<DamageReport> onDamage = r => {
				if (r == null || !r.victimBody) return;
				if (r.attackerBody == body && victims.Contains(r.victimBody)) fx.Damage += r.damageDealt;
				else if (r.attackerBody == body || victims.Contains(r.victimBody))
					others.Add($"{(r.attackerBody ? r.attackerBody.name : "?")}->{r.victimBody.name} {r.damageDealt:F0}");
			};
			// Counts only positive heals on the hero's own HealthComponent.
			Action<HealthComponent, float, ProcChainMask> onHeal = (hc, amount, mask) => { if (hc == body.healthComponent && amount > 0) fx.Healed += amount; };
			GlobalEventManager.onServerDamageDealt += onDamage;
			HealthComponent.onCharacterHealServer += onHeal;
			var startAt = body.corePosition;
			try {
				// Primary is held for 6 s through fireBody and WantsFire. Equipment installs the
				// hero's item with one charge before firing. Any other slot is taken from the
				// row's Slot name.
				if (row.Slot == "primary") {
					fireBody = body;
					fireUntil = Time.time + 6f;
					body.skillLocator.primary.ExecuteIfReady();
				} else if (row.Slot == "equipment") {
					var inv = body.inventory;
					var def = Equipment.OfHero(row.Hero);
					if (inv && def) {
						var where = inv.activeEquipmentLocation;
						// A one-charge state at the active location, so one use should empty it.
						var state = new EquipmentState(def.equipmentIndex, Run.FixedTimeStamp.now, 1, false);
						inv.SetEquipment(ref state, ref where);
					}
					yield return new WaitForFixedUpdate();
					if (body.equipmentSlot) body.equipmentSlot.ExecuteIfReady();
					yield return new WaitForFixedUpdate();
					// The equipment counts as used when charges reach 0 and the cooldown timer
					// exceeds 50 s.
					fx.Charged = inv && inv.currentEquipmentState.charges == 0 && body.equipmentSlot &&
						body.equipmentSlot.cooldownTimer > 50f;
				} else {
					var skill = row.Slot == "secondary" ? body.skillLocator.secondary
						: row.Slot == "utility" ? body.skillLocator.utility : body.skillLocator.special;
					// An empty magazine makes the press do nothing at all, so it is refilled first.
					var run = body.GetComponent<HeroRuntime>();
					var guns = Survivors.RowFor(body.skillLocator.primary);
					// Refills only for skills with an ammo cost, to the clip size of the row
					// matching the body's primary.
					if (row.AmmoCost > 0 && run && guns != null) {
						run.Reloading = false;
						run.Ammo = (int)guns.ClipSize;
					}
					// Reset before the press, so leftover stock or cooldown cannot block it.
					skill.Reset();
					skill.ExecuteIfReady();
				}
				// Primary runs 6 s; storm_flight runs Duration + 1.5 unclamped. Others are clamped
				// to 2.5–7 s. Example: Duration 0.5 gives 2.0, raised to 2.5; Duration 8 gives
				// 9.5, cut to 7.
				var duration = row.Slot == "primary" ? 6f
					: row.Kind == "storm_flight" ? row.Duration + 1.5f
					: Mathf.Clamp(row.Duration + 1.5f, 2.5f, 7f);
				var fired = Time.time;
				var shot = 0;
				while (Time.time - fired < duration) {
					// Aim follows the first living target each frame.
					var tg = targets.FirstOrDefault(x => x && x.healthComponent && x.healthComponent.alive);
					if (tg && body) body.inputBank.aimDirection = (tg.corePosition - body.inputBank.aimOrigin).normalized;
					if (!body) break;
					fx.Poll(body, startAt, targets);
					if (shot < 3) {
						var elapsed = Time.time - fired;
						// Up to three screenshots, at 0.5 s, 1.4 s and 2.3 s, named Id, Id_2 and
						// Id_3. A cone_wave row with a MinDuration takes the first at 0.6 ×
						// MinDuration instead (MinDuration 2 gives 1.2 s).
						var due = new[] { row.MinDuration > 0 && row.Kind == "cone_wave" ? row.MinDuration * 0.6f : 0.5f, 1.4f, 2.3f };
						if (elapsed > due[shot]) {
							Shot(shot == 0 ? row.Id : row.Id + "_" + (shot + 1)); shot++;
						}
					}
					yield return null;
				}
			} finally {
				// Both handlers are removed and fireBody cleared whether the loop finishes, breaks
				// because the body is gone, or throws.
				GlobalEventManager.onServerDamageDealt -= onDamage;
				HealthComponent.onCharacterHealServer -= onHeal;
				fireBody = null;
			}
			// The log lists at most eight other damage events.
			if (others.Count > 0) Log.Info("Lorviro test: " + row.Id + ": other damage seen: " + string.Join("; ", others.Take(8)));
			yield return new WaitForSeconds(0.5f);
		}

		/// The bat swing: one swing per held press, its length, and a three-press combo.
		private IEnumerator TestBillyBat(CharacterMaster master, HeroRow hero, string[] why) {
			// Each failed rule appends its own text to why[0], so an empty string at the end means
			// every rule passed.
			why[0] = "";
			var body = master.GetBody();
			var rt = body ? body.GetComponent<HeroRuntime>() : null;
			var bat = Sheet.SkillsOf(hero.Id).FirstOrDefault(s => s.Kind == "bat_combo");
			var gs = body ? body.skillLocator.secondary : null;
			var weapon = body ? EntityStateMachine.FindByCustomName(body.gameObject, "Weapon") : null;
			// Needs the runtime component, a bat_combo row, the secondary slot and a state machine
			// named Weapon.
			if (!rt || bat == null || !gs || !weapon) {
				why[0] = "billy bat: no runtime, row, slot or weapon machine; ";
				yield break;
			}
			KillTargets();
			if (arena != Vector3.zero) {
				RoR2.TeleportHelper.TeleportBody(body, arena + Vector3.up * 0.5f, false);
				if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
			}
			var fwd = arenaForward;
			var t = Summon(body, body.footPosition + fwd * 3f + Vector3.up * 0.5f);
			if (t && t.master && t.master.inventory) t.master.inventory.GiveItem(RoR2.RoR2Content.Items.BoostHp, 200);
			if (t) targets.Add(t);
			yield return new WaitForSeconds(1f);
			// The weapon machine is returned to its main state, so no earlier action carries over.
			weapon.SetNextStateToMain();
			// The player controller is switched off so the key states pushed below are not
			// overwritten by real input. The finally block turns it back on.
			var pcmc = master.GetComponent<RoR2.PlayerCharacterMasterController>();
			if (pcmc) pcmc.enabled = false;
			var ib = body.inputBank;
			var look = t ? (t.corePosition - ib.aimOrigin).normalized : fwd;
			// Expected swing length. Example: Duration 0.6 at attack speed 1.2 gives 0.5 s.
			var swingWant = bat.Duration / body.attackSpeed;
			try {
				var sd = gs.skillDef;
				// Two setup rules: the skill must need a fresh key press, and its cooldown must
				// equal the swing's Duration within 0.01 s.
				if (!sd.mustKeyPress) why[0] += "billy bat: holding the key repeats it (mustKeyPress off); ";
				if (Mathf.Abs(sd.baseRechargeInterval - bat.Duration) > 0.01f)
					why[0] += $"billy bat: cooldown {sd.baseRechargeInterval:F2} s, swing {bat.Duration:F2} s; ";
				gs.Reset();
				// Releasing first for one physics step makes the later hold a fresh press.
				ib.skill2.PushState(false);
				yield return new WaitForFixedUpdate();
				// BatCombo.Swings is a running counter, so swings are counted as differences from
				// a saved value.
				var before = States.BatCombo.Swings;
				// The whole swing is measured here, from the frame it starts to the frame it ends.
				float start = -1f, end = -1f;
				// Holds the key for 2 s of physics steps. The start is the first step in BatCombo;
				// the end is the first step after leaving it.
				for (var w = 0f; w < 2f; w += Time.fixedDeltaTime) {
					ib.aimDirection = look;
					ib.skill2.PushState(true);
					var swinging = weapon.state is States.BatCombo;
					if (swinging && start < 0) start = Time.time;
					if (!swinging && start >= 0 && end < 0) end = Time.time;
					yield return new WaitForFixedUpdate();
				}
				ib.skill2.PushState(false);
				var swings = States.BatCombo.Swings - before;
				// −1 when the swing never ended within the 2 s.
				var delivered = end > 0 ? end - start : -1f;
				Log.Info($"Lorviro test: {hero.Id} M2 held 2 s: {swings} swing(s), the swing lasted {delivered:F2} s (want 1, {swingWant:F2} s), cooldown {gs.skillDef.baseRechargeInterval:F2} s");
				if (swings != 1) why[0] += $"billy bat: holding M2 for 2 s swung {swings} times (want 1); ";
				// Accepts 0.08 s short to 0.12 s long. Example: want 0.5 passes 0.42 to 0.62 s.
				if (delivered < swingWant - 0.08f || delivered > swingWant + 0.12f)
					why[0] += $"billy bat: a swing lasted {delivered:F2} s, want {swingWant:F2}; ";
				yield return new WaitForSeconds(0.5f);
				// LastSwingEnd is set to −99 and the slot reset before the three-press series,
				// which expects rt.Combo to reach 3.
				rt.LastSwingEnd = -99f;
				gs.Reset();
				before = States.BatCombo.Swings;
				var extra = 0;
				// Each round taps for one physics step and waits 40% of a swing, then taps again;
				// extra counts swings the second tap started. It then waits for the swing to end
				// and up to 0.3 s for stock.
				for (var k = 0; k < 3; k++) {
					ib.aimDirection = look;
					ib.skill2.PushState(true);
					yield return new WaitForFixedUpdate();
					ib.skill2.PushState(false);
					yield return new WaitForFixedUpdate();
					// A second press part-way through the swing must not start another.
					yield return new WaitForSeconds(swingWant * 0.4f);
					// Swing count after the wait, before the second tap.
					var mid = States.BatCombo.Swings;
					ib.skill2.PushState(true);
					yield return new WaitForFixedUpdate();
					ib.skill2.PushState(false);
					yield return new WaitForFixedUpdate();
					if (States.BatCombo.Swings != mid) extra++;
					while (weapon.state is States.BatCombo) yield return new WaitForFixedUpdate();
					// Polls in physics steps for up to 0.3 s, stopping early once a stock is back.
					for (var w = 0f; w < 0.3f && gs.stock < 1; w += Time.fixedDeltaTime) yield return new WaitForFixedUpdate();
					if (gs.stock < 1) why[0] += $"billy bat: not ready {0.3f:F1} s after swing {k + 1} ended; ";
				}
				// Counted from the value saved before the series.
				var swings3 = States.BatCombo.Swings - before;
				Log.Info($"Lorviro test: {hero.Id} M2 three presses: {swings3} swings (want 3), combo at {rt.Combo} (want 3), {extra} extra swing(s) from mid-swing presses");
				if (swings3 != 3) why[0] += $"billy bat: three presses gave {swings3} swings; ";
				if (rt.Combo != 3) why[0] += $"billy bat: the combo reached swing {rt.Combo}, want 3; ";
				if (extra > 0) why[0] += $"billy bat: a press mid-swing started {extra} more; ";
			} finally {
				ib.skill2.PushState(false);
				if (pcmc) pcmc.enabled = true;
			}
			KillTargets();
			yield return new WaitForSeconds(0.5f);
		}

		/// Each card suit on a fresh target, then the full-auto buff against a plain magazine.
		private IEnumerator TestWraith(CharacterMaster master, HeroRow hero, string[] why) {
			// Results build up in why[0] as in the other hero tests.
			why[0] = "";
			var body = master.GetBody();
			var rt = body ? body.GetComponent<HeroRuntime>() : null;
			var gun = body ? Survivors.RowFor(body.skillLocator.primary) : null;
			var fa = Sheet.SkillsOf(hero.Id).FirstOrDefault(s => s.Kind == "full_auto");
			if (!rt || gun == null) {
				why[0] = "wraith: no runtime or gun; ";
				yield break;
			}
			var fwd = arenaForward;
			var point = arena != Vector3.zero ? arena : body.footPosition;
			// Suit index 0–3 maps to these names; CardTrick.TestSuit forces the card to that suit.
			var suitNames = new[] { "bleed", "crit", "stun", "burn" };
			// Each suit gets its own target 9 m ahead on the arena line, so earlier effects cannot
			// count.
			for (var suit = 0; suit < 4; suit++) {
				KillTargets();
				var wstate = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
				if (wstate) wstate.SetNextStateToMain();
				RoR2.TeleportHelper.TeleportBody(body, point + Vector3.up * 0.5f, false);
				if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
				var t = Summon(body, point + fwd * 9f + Vector3.up * 0.5f);
				if (!t) { why[0] += "card " + suitNames[suit] + ": no target; "; continue; }
				if (t.master && t.master.inventory) t.master.inventory.GiveItem(RoR2.RoR2Content.Items.BoostHp, 200);
				targets.Add(t);
				yield return new WaitForSeconds(0.8f);
				var look = (t.corePosition - body.inputBank.aimOrigin).normalized;
				AimCamera(body, look);
				for (var i = 0; i < 10; i++) {
					body.inputBank.aimDirection = look;
					yield return null;
				}
				var dmg = 0f;
				var crit = false;
				var effect = false;
				Action<DamageReport> onDamage = r => {
					// Primary-sourced hits are skipped, so only the card's damage to this target
					// is counted.
					if (r == null || r.attackerBody != body || r.victimBody != t || r.damageInfo.damageType.damageSource == DamageSource.Primary) return;
					dmg += r.damageDealt;
					if (r.damageInfo.crit) crit = true;
				};
				GlobalEventManager.onServerDamageDealt += onDamage;
				// Reset to −1 in the finally block, so later cards are not forced.
				States.CardTrick.TestSuit = suit;
				try {
					var gs = body.skillLocator.secondary;
					gs.Reset();
					gs.ExecuteIfReady();
					// Watches for 1.5 s, re-aiming while the target lives. Bleed and burn are read
					// from the target's DotController, stun from its Body machine, and crit from
					// the damage events.
					for (var w = 0f; w < 1.5f; w += Time.deltaTime) {
						if (t && t.healthComponent && t.healthComponent.alive) {
							body.inputBank.aimDirection = (t.corePosition - body.inputBank.aimOrigin).normalized;
							var dot = DotController.FindDotController(t.gameObject);
							var stun = EntityStateMachine.FindByCustomName(t.gameObject, "Body");
							if (suit == 0 && dot && dot.HasDotActive(DotController.DotIndex.Bleed)) effect = true;
							if (suit == 3 && dot && dot.HasDotActive(DotController.DotIndex.Burn)) effect = true;
							if (suit == 2 && stun && stun.state is EntityStates.StunState) effect = true;
						}
						if (suit == 1 && crit) effect = true;
						yield return null;
					}
				} finally {
					GlobalEventManager.onServerDamageDealt -= onDamage;
					States.CardTrick.TestSuit = -1;
				}
				Log.Info($"Lorviro test: {hero.Id} card {suitNames[suit]}: damage {dmg:F0}, crit {crit}, trick seen {effect}");
				if (DevShots && suit == 2) Shot(hero.Id + "_card_stun");
				// A suit fails on zero damage or when its effect was never seen.
				if (dmg <= 0 || !effect) why[0] += $"card {suitNames[suit]}: damage {dmg:F0}, trick seen {effect}; ";
			}
			KillTargets();
			// Runs only when the hero has a full_auto row.
			if (fa != null) {
				var wstate = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
				if (wstate) wstate.SetNextStateToMain();
				yield return new WaitForSeconds(0.3f);
				rt.Reloading = false;
				// Starts from 3 rounds, so the check below can see the skill refill the magazine
				// to a full clip.
				rt.Ammo = 3;
				var skill = body.skillLocator.special;
				skill.Reset();
				skill.ExecuteIfReady();
				yield return new WaitForSeconds(fa.Duration + 0.3f);
				// The magazine after the skill must equal ClipSize, and FullAutoOn must be true.
				var shots = rt.Ammo;
				var buff = States.GunState.FullAutoOn(body);
				if (DevShots) Shot(hero.Id + "_fullauto");
				// Aim is arenaForward tipped 0.6 up, normalized.
				var lookFa = (fwd + Vector3.up * 0.6f).normalized;
				AimCamera(body, lookFa);
				var t0 = Time.time;
				float spent = -1;
				fireBody = body;
				fireUntil = Time.time + 12f;
				body.skillLocator.primary.ExecuteIfReady();
				// Fires for up to 12 s and stops timing at the first reload. spent stays −1 if no
				// reload started.
				while (Time.time - t0 < 12f) {
					body.inputBank.aimDirection = lookFa;
					if (rt.Reloading) { spent = Time.time - t0; break; }
					yield return null;
				}
				fireBody = null;
				yield return new WaitForSeconds(0.5f);
				// Checked 0.5 s after emptying: the buff must be gone once the reload has begun.
				var gone = !States.GunState.FullAutoOn(body);
				// Time a plain magazine takes. Example: 20 rounds at 0.1 s is 2.0 s, so full auto
				// must empty in 1.7 s or less.
				var plain = gun.ClipSize * gun.Interval;
				Log.Info($"Lorviro test: {hero.Id} full auto: magazine {shots}/{gun.ClipSize}, buff {buff}, emptied in {spent:F2} s (plain gun {plain:F2} s), buff off after the reload {gone}");
				if (shots != (int) gun.ClipSize || !buff) why[0] += $"{fa.Id}: magazine {shots}, buff {buff}; ";
				// A magazine that never emptied (spent −1) also fails.
				if (spent < 0 || spent > plain * 0.85f) why[0] += $"{fa.Id}: magazine emptied in {spent:F2} s, plain {plain:F2} s; ";
				if (!gone) why[0] += fa.Id + ": buff still on after the reload; ";
				yield return new WaitForSeconds(gun.ReloadTime + 0.3f);
			}
		}

		/// Air dodges, the bat at floating targets, Bashdown straight down, and a bat right after a jump.
		private IEnumerator TestBillyAir(CharacterMaster master, HeroRow hero, string[] why) {
			// Results build up in why[0]; the sections after the dodges are independent checks.
			why[0] = "";
			var body = master.GetBody();
			var rt = body ? body.GetComponent<HeroRuntime>() : null;
			var ram = Sheet.SkillsOf(hero.Id).FirstOrDefault(s => s.Kind == "rising_ram");
			var bat = Sheet.SkillsOf(hero.Id).FirstOrDefault(s => s.Kind == "bat_combo");
			var gun = body ? Survivors.RowFor(body.skillLocator.primary) : null;
			if (!rt || ram == null || bat == null || gun == null) {
				why[0] = "billy air: no runtime, ram or bat; ";
				yield break;
			}
			KillTargets();
			var weapon = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
			if (weapon) weapon.SetNextStateToMain();
			var fwd = arenaForward;
			var point = arena != Vector3.zero ? arena : body.footPosition;
			// Horizontal distance from this body, ignoring height.
			Func<CharacterBody, float> flat = v => {
				var gap = v.corePosition - body.corePosition;
				gap.y = 0;
				return gap.magnitude;
			};

			var dodges = 0;
			var shortest = 99f;
			// Runs AirDodges + 1 times. Example: with 2, tries one and two must succeed and try
			// three must be refused. Each try starts 6 m up with jumps spent.
			for (var i = 0; i <= hero.AirDodges; i++) {
				RoR2.TeleportHelper.TeleportBody(body, point + Vector3.up * 6f, false);
				if (body.characterMotor) {
					body.characterMotor.velocity = Vector3.zero;
					body.characterMotor.jumpCount = body.maxJumpCount;
				}
				AimCamera(body, fwd);
				for (var f = 0; f < 5; f++) {
					body.inputBank.aimDirection = fwd;
					yield return new WaitForFixedUpdate();
				}
				var from = body.corePosition;
				// The horizontal move is read DodgeTime + 0.1 s later.
				var dodged = BillyAir.TryDodge(body);
				yield return new WaitForSeconds(hero.DodgeTime + 0.1f);
				var moved = body.corePosition - from;
				moved.y = 0;
				if (i < hero.AirDodges) {
					if (!dodged) why[0] += $"billy dodge {i + 1}: refused; ";
					else {
						dodges++;
						shortest = Mathf.Min(shortest, moved.magnitude);
					}
				} else if (dodged) why[0] += $"billy dodge {i + 1}: allowed past airDodges {hero.AirDodges}; ";
			}
			Log.Info($"Lorviro test: {hero.Id} G.O.A.T.: {dodges}/{hero.AirDodges} dodges, the shortest went {shortest:F1} m (want about {hero.DodgeDistance:F0})");
			// Checked only when every allowed dodge worked. Example: DodgeDistance 10 fails when
			// the shortest dodge is under 6 m.
			if (dodges == hero.AirDodges && shortest < hero.DodgeDistance * 0.6f) why[0] += $"billy dodge went only {shortest:F1} m; ";
			RoR2.TeleportHelper.TeleportBody(body, point + Vector3.up * 0.5f, false);
			if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
			yield return new WaitForSeconds(0.6f);

			var t = Summon(body, point + fwd * 4f + Vector3.up * 0.5f);
			if (!t) {
				why[0] += "billy air bat: no target; ";
				yield break;
			}
			if (t.master && t.master.inventory) t.master.inventory.GiveItem(RoR2.RoR2Content.Items.BoostHp, 200);
			targets.Add(t);
			yield return new WaitForSeconds(0.8f);
			var side = Vector3.Cross(Vector3.up, fwd);
			// A second target goes beside the first, at NearRadius − 1 m capped at 7, only when
			// the row has a NearHang.
			var near = bat.NearHang > 0f ? Summon(body, t.footPosition + side * Mathf.Min(7f, bat.NearRadius - 1f)) : null;
			if (near) {
				if (near.master && near.master.inventory) near.master.inventory.GiveItem(RoR2.RoR2Content.Items.BoostHp, 200);
				targets.Add(near);
			}
			yield return new WaitForSeconds(0.3f);
			// Both targets are floated with the rising_ram row's numbers; the wait lets the launch
			// finish.
			DlrLift.Float(t, ram.LaunchHeight, ram.MinDuration, ram.FloatTime);
			if (near) DlrLift.Float(near, ram.LaunchHeight, ram.MinDuration, ram.FloatTime);
			var lifted = Time.time;
			yield return new WaitForSeconds(ram.MinDuration + 0.1f);
			var approach = fwd * 0.8f - side * 0.6f;
			// Billy is placed on a diagonal approach LockRange − 1 m from the target and 1 m below
			// its feet, with jumps spent.
			RoR2.TeleportHelper.TeleportBody(body, t.footPosition - approach.normalized * (bat.LockRange - 1f) - Vector3.up * 1f, false);
			if (body.characterMotor) {
				body.characterMotor.velocity = Vector3.zero;
				body.characterMotor.jumpCount = body.maxJumpCount;
			}
			// An empty magazine lets the check read the bat's refill.
			rt.Reloading = false;
			rt.Ammo = 0;
			var dealt = 0f;
			Action<DamageReport> onDamage = r => { if (r != null && r.attackerBody == body && r.victimBody == t) dealt += r.damageDealt; };
			GlobalEventManager.onServerDamageDealt += onDamage;
			var look = (t.corePosition - body.inputBank.aimOrigin).normalized;
			AimCamera(body, look);
			body.inputBank.aimDirection = look;
			var gs = body.skillLocator.secondary;
			gs.Reset();
			gs.ExecuteIfReady();
			var swing = bat.Duration / body.attackSpeed;
			var gapBefore = Vector3.Distance(body.corePosition, t.corePosition);
			// Read at 40% of the swing plus 0.05 s; within bat Radius counts as a snap.
			yield return new WaitForSeconds(swing * 0.4f + 0.05f);
			var gapAtHit = Vector3.Distance(body.corePosition, t.corePosition);
			var yAtHit = body.footPosition.y;
			// A second HangFor on top of whatever the hit applied. The check below wants HangLeft
			// at most HangTime plus 0.03 s, so the two must not add up.
			rt.HangFor(bat.HangTime, bat.FloatTime);
			var hangLeft = rt.HangLeft;
			// Billy may fall at most 0.35 m over 60% of HangTime after the hit.
			yield return new WaitForSeconds(bat.HangTime * 0.6f);
			var yAfter = body.footPosition.y;
			var ammo = rt.Ammo;
			Shot(hero.Id + "_air_bat");
			while (Time.time - lifted < ram.FloatTime + bat.NearHang * 0.5f) yield return null;
			// Read once half of NearHang has passed beyond FloatTime since the lift; true when
			// there is no near target.
			var nearUp = !near || DlrLift.Floating(near);
			while (Time.time - lifted < ram.FloatTime + bat.HangTime * 0.5f) yield return null;
			var stillUp = DlrLift.Floating(t);
			GlobalEventManager.onServerDamageDealt -= onDamage;
			// Example: ClipSize 24 at RefillPct 25 gives 6 rounds.
			var refill = Mathf.RoundToInt(gun.ClipSize * bat.RefillPct / 100f);
			Log.Info($"Lorviro test: {hero.Id} air bat snap: {gapBefore:F1} m -> {gapAtHit:F1} m from the target at the hit (bat reach {bat.Radius:F0} m)");
			// Gap still larger than the bat's reach at the hit counts as no snap.
			if (gapAtHit > bat.Radius) why[0] += $"billy air bat: no snap ({gapBefore:F1} m -> {gapAtHit:F1} m); ";
			Log.Info($"Lorviro test: {hero.Id} air bat at a floating target: dealt {dealt:F0}, fell {yAtHit - yAfter:F2} m in {bat.HangTime * 0.6f:F2} s after the hit, magazine 0 -> {ammo} (want {refill}), target still floating at {ram.FloatTime + bat.HangTime * 0.5f:F2} s: {stillUp}");
			if (dealt <= 0f) why[0] += "billy air bat: no damage; ";
			if (yAtHit - yAfter > 0.35f) why[0] += $"billy air bat: fell {yAtHit - yAfter:F2} m right after the hit; ";
			if (ammo < refill) why[0] += $"billy air bat: magazine {ammo}, want {refill}; ";
			if (!stillUp) why[0] += "billy air bat: the float was not kept up; ";
			Log.Info($"Lorviro test: {hero.Id} his own float after two quick air hits: {hangLeft:F2} s left (want at most {bat.HangTime:F1})");
			// The 0.03 s allows for timing slack.
			if (hangLeft > bat.HangTime + 0.03f) why[0] += $"billy air bat: {hangLeft:F2} s of float left after two hits (want at most {bat.HangTime:F1}); ";
			if (near) Log.Info($"Lorviro test: {hero.Id} air bat, the enemy floating {Mathf.Min(7f, bat.NearRadius - 1f):F0} m from the one hit: still floating at {ram.FloatTime + bat.NearHang * 0.5f:F2} s: {nearUp}");
			if (!nearUp) why[0] += "billy air bat: the enemy near the hit was not kept up; ";
			KillTargets();

			// Looking away from a floating enemy, the bat must not snap back to it.
			var behind = Summon(body, point + fwd * 4f + Vector3.up * 0.5f);
			// Billy stands LockRange − 3 m back from the floating enemy, facing away. The gap may
			// not shrink by more than 1 m.
			if (behind) {
				targets.Add(behind);
				yield return new WaitForSeconds(0.8f);
				DlrLift.Float(behind, ram.LaunchHeight, ram.MinDuration, ram.FloatTime);
				yield return new WaitForSeconds(ram.MinDuration + 0.1f);
				RoR2.TeleportHelper.TeleportBody(body, behind.footPosition - fwd * (bat.LockRange - 3f), false);
				if (body.characterMotor) {
					body.characterMotor.velocity = Vector3.zero;
					body.characterMotor.jumpCount = body.maxJumpCount;
				}
				AimCamera(body, -fwd);
				for (var i = 0; i < 5; i++) {
					body.inputBank.aimDirection = -fwd;
					yield return new WaitForFixedUpdate();
				}
				var gapFrom = Vector3.Distance(body.corePosition, behind.corePosition);
				gs.Reset();
				gs.ExecuteIfReady();
				yield return new WaitForSeconds(swing * 0.4f + 0.05f);
				var gapTo = Vector3.Distance(body.corePosition, behind.corePosition);
				Log.Info($"Lorviro test: {hero.Id} air bat looking away: {gapFrom:F1} m -> {gapTo:F1} m from the enemy behind him");
				if (gapTo < gapFrom - 1f) why[0] += $"billy air bat: snapped to an enemy behind him ({gapFrom:F1} m -> {gapTo:F1} m); ";
				KillTargets();
			}

			// Read from the body's flags; it fails only for heroes whose row asks for no fall
			// damage.
			var noFall = (body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0;
			Log.Info($"Lorviro test: {hero.Id} fall damage off: {noFall}");
			if (hero.NoFallDamage && !noFall) why[0] += "billy: takes fall damage; ";

			// Runs only for heroes with a bashdown row.
			if (Sheet.SkillsOf(hero.Id).FirstOrDefault(s => s.Kind == "bashdown") != null) {
				RoR2.TeleportHelper.TeleportBody(body, point + Vector3.up * 0.5f, false);
				if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
				var first = Summon(body, point + fwd * 4f + Vector3.up * 0.5f);
				// The second target is 6 m to the right of the first, so both must be chained to
				// pass.
				var second = Summon(body, point + fwd * 4f + side * 6f + Vector3.up * 0.5f);
				foreach (var b in new[] { first, second }) {
					if (!b) continue;
					if (b.master && b.master.inventory) b.master.inventory.GiveItem(RoR2.RoR2Content.Items.BoostHp, 200);
					targets.Add(b);
				}
				yield return new WaitForSeconds(0.8f);
				if (!first || !second) {
					why[0] += "billy air Bashdown: no targets; ";
				} else {
					// Both targets are floated; Billy is then placed 2.5 m short of the first and
					// 1 m up, aiming at it.
					DlrLift.Float(first, ram.LaunchHeight, ram.MinDuration, ram.FloatTime);
					DlrLift.Float(second, ram.LaunchHeight, ram.MinDuration, ram.FloatTime);
					yield return new WaitForSeconds(ram.MinDuration + 0.1f);
					RoR2.TeleportHelper.TeleportBody(body, first.footPosition - fwd * 2.5f + Vector3.up * 1f, false);
					if (body.characterMotor) {
						body.characterMotor.velocity = Vector3.zero;
						body.characterMotor.jumpCount = body.maxJumpCount;
					}
					var down = (first.corePosition - body.inputBank.aimOrigin).normalized;
					AimCamera(body, down);
					body.inputBank.aimDirection = down;
					// A float is given first, so the press must end it: HangLeft one physics step
					// later must be at most 0.01 s.
					rt.HangFor(bat.HangTime, bat.FloatTime);
					var pressedAt = body.footPosition;
					var bash = body.skillLocator.utility;
					bash.Reset();
					bash.ExecuteIfReady();
					yield return new WaitForFixedUpdate();
					var floatLeft = rt.HangLeft;
					var chained = 0;
					// Counts, for up to 0.6 s, how many targets DlrLift reports as dragged by
					// Billy, stopping at two.
					for (var w = 0f; w < 0.6f && chained < 2; w += Time.fixedDeltaTime) {
						yield return new WaitForFixedUpdate();
						chained = (DlrLift.Dragged(first, body) ? 1 : 0) + (DlrLift.Dragged(second, body) ? 1 : 0);
					}
					var fallStart = Time.time;
					// Waits up to 3 s in 0.1 s steps until grounded, which also bounds fallTime.
					for (var w = 0f; w < 3f && (!body.characterMotor || !body.characterMotor.isGrounded); w += 0.1f)
						yield return new WaitForSeconds(0.1f);
					var fallTime = Time.time - fallStart;
					var sideways = body.footPosition - pressedAt;
					sideways.y = 0;
					var grounded = body.characterMotor && body.characterMotor.isGrounded;
					Log.Info($"Lorviro test: {hero.Id} air Bashdown straight down: float left after the press {floatLeft:F2} s, {sideways.magnitude:F1} m sideways, down in {fallTime:F2} s, grounded {grounded}");
					// Three landing rules: float ended, at most 1.5 m sideways from the press
					// point, and grounded.
					if (floatLeft > 0.01f) why[0] += $"billy air Bashdown: his float was not ended ({floatLeft:F2} s left); ";
					if (sideways.magnitude > 1.5f) why[0] += $"billy air Bashdown: went {sideways.magnitude:F1} m sideways, not straight down; ";
					if (!grounded) why[0] += "billy air Bashdown: never reached the ground; ";
					Shot(hero.Id + "_air_bashdown");
					yield return new WaitForSeconds(0.4f);
					// Read 0.4 s after landing; both targets must be down and within 5 m of Billy
					// horizontally.
					var bothDown = !DlrLift.Floating(first) && !DlrLift.Floating(second);
					Log.Info($"Lorviro test: {hero.Id} air Bashdown at 2 floating enemies: {chained}/2 chained and dragged down with him; when he landed they were {flat(first):F1} m and {flat(second):F1} m from him, both down: {bothDown}");
					if (chained < 2) why[0] += $"billy air Bashdown: only {chained}/2 chained and dragged down; ";
					if (!bothDown) why[0] += "billy air Bashdown: an enemy was still up after he landed; ";
					if (Mathf.Max(flat(first), flat(second)) > 5f)
						why[0] += $"billy air Bashdown: they did not come down beside him ({flat(first):F1} m, {flat(second):F1} m); ";
				}
				KillTargets();
			}

			RoR2.TeleportHelper.TeleportBody(body, point + Vector3.up * 0.5f, false);
			if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
			// Last section: a target 7 m ahead, then a jump and an immediate secondary press.
			var jumpTarget = Summon(body, point + fwd * 7f + Vector3.up * 0.5f);
			if (jumpTarget && jumpTarget.master && jumpTarget.master.inventory) jumpTarget.master.inventory.GiveItem(RoR2.RoR2Content.Items.BoostHp, 200);
			if (jumpTarget) targets.Add(jumpTarget);
			yield return new WaitForSeconds(1.2f);
			if (jumpTarget && body.characterMotor) {
				var hit2 = 0f;
				Action<DamageReport> onHit2 = r => { if (r != null && r.attackerBody == body && r.victimBody == jumpTarget) hit2 += r.damageDealt; };
				GlobalEventManager.onServerDamageDealt += onHit2;
				var toIt = (jumpTarget.corePosition - body.inputBank.aimOrigin).normalized;
				AimCamera(body, toIt);
				body.inputBank.aimDirection = toIt;
				var gapJump = Vector3.Distance(body.corePosition, jumpTarget.corePosition);
				// Ungrounds the motor for 0.1 s and sets upward velocity to jumpPower, standing in
				// for a real jump.
				body.characterMotor.Motor.ForceUnground(0.1f);
				body.characterMotor.velocity = Vector3.up * body.jumpPower;
				gs.Reset();
				gs.ExecuteIfReady();
				yield return new WaitForSeconds(bat.Duration / body.attackSpeed);
				var gapAfter = Vector3.Distance(body.corePosition, jumpTarget.corePosition);
				GlobalEventManager.onServerDamageDealt -= onHit2;
				Log.Info($"Lorviro test: {hero.Id} M2 right after a jump: {gapJump:F1} m -> {gapAfter:F1} m from the target, dealt {hit2:F0}");
				// Needs damage dealt and an end gap within the bat's Radius after one full swing.
				if (hit2 <= 0f || gapAfter > bat.Radius)
					why[0] += $"billy jump + M2: no dodge-in ({gapJump:F1} -> {gapAfter:F1} m, dealt {hit2:F0}); ";
			}
			KillTargets();
			RoR2.TeleportHelper.TeleportBody(body, point + Vector3.up * 0.5f, false);
			if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
			// The magazine is refilled last so the next check starts full.
			rt.Ammo = (int)gun.ClipSize;
			yield return new WaitForSeconds(0.6f);
		}

		/// How far in front of the hero the targets stand for a skill.
		internal static float TargetDistance(SkillRow row) {
			// 10 m for primaries and the listed movement kinds, 3.5 m for the bat and bashdown, 6
			// m for everything else.
			if (row.Slot == "primary" || row.Kind == "ult_leap" || row.Kind == "phantom_strike" || row.Kind == "krill_hop" || row.Kind == "banner_leap" || row.Kind == "mind_port") return 10f;
			if (row.Kind == "bat_combo" || row.Kind == "bashdown") return 3.5f;
			return 6f;
		}

		/// The primary at point-blank range: damage dealt, own speed and how far the target was knocked.
		private IEnumerator Punches(CharacterBody body, Effects fx) {
			// Tallies go into the caller's fx: damage to current targets, a speed ratio and the
			// target's furthest displacement.
			if (!body) yield break;
			var victims = new HashSet<CharacterBody>(targets);
			Action<DamageReport> onDamage = r => { if (r != null && r.attackerBody == body && victims.Contains(r.victimBody)) fx.Damage += r.damageDealt; };
			GlobalEventManager.onServerDamageDealt += onDamage;
			try {
				var aimAt = targets.FirstOrDefault(x => x && x.healthComponent && x.healthComponent.alive);
				// The first living target is healed to full before the punches.
				if (aimAt) aimAt.healthComponent.HealFraction(1f, default);
				var st = Sheet.Stats(Survivors.HeroOf(body));
				// Speed is current move speed over the sheet's base, with the base floored at 0.1.
				// Example: 9 over 7 is about 1.29.
				if (st != null) fx.Speed = body.moveSpeed / Mathf.Max(0.1f, st.BaseMoveSpeed);
				// Moves the hero along the line to the target, leaving both radii plus 1 m between
				// them.
				if (aimAt) RoR2.TeleportHelper.TeleportBody(body, aimAt.footPosition - (aimAt.footPosition - body.footPosition).normalized * (body.radius + aimAt.radius + 1f), false);
				yield return new WaitForSeconds(0.2f);
				// Knocked is measured from this spot, taken after the move.
				var aimFrom = aimAt ? aimAt.footPosition : Vector3.zero;
				fireBody = body;
				fireUntil = Time.time + 1.5f;
				body.skillLocator.primary.ExecuteIfReady();
				var t0 = Time.time;
				while (Time.time - t0 < 1.6f) {
					if (aimAt && body) body.inputBank.aimDirection = (aimAt.corePosition - body.inputBank.aimOrigin).normalized;
					// Keeps the largest distance the target's feet moved from that start.
					if (aimAt) fx.Knocked = Mathf.Max(fx.Knocked, Vector3.Distance(aimFrom, aimAt.footPosition));
					// Captures only on a frame that falls in the 0.60–0.65 s window.
					if (Time.time - t0 > 0.6f && Time.time - t0 < 0.65f) Shot(Survivors.HeroOf(body) + "_punch");
					yield return null;
				}
			} finally { GlobalEventManager.onServerDamageDealt -= onDamage; fireBody = null; }
		}

		/// Turns the camera that follows the body to a look vector, so the shown aim and the real one agree.
		internal static void AimCamera(CharacterBody body, Vector3 look) {
			// Only camera rigs whose target is this body and that have a camera mode are changed.
			foreach (var rig in CameraRigController.readOnlyInstancesList) {
				if (rig.targetBody != body || rig.cameraMode == null) continue;
				// Reflection reads CameraModeBase's camToRawInstanceData field. Each per-camera
				// entry that has a SetPitchYawFromLookVector method is given the look vector.
				var dict = AccessTools.Field(typeof(CameraModeBase), "camToRawInstanceData").GetValue(rig.cameraMode) as System.Collections.IDictionary;
				if (dict == null) continue;
				foreach (var per in dict.Values) {
					var m = per?.GetType().GetMethod("SetPitchYawFromLookVector");
					if (m != null) m.Invoke(per, new object[] { look });
				}
			}
		}

		/// <summary>
		/// Server only. Returns null on a client, for a missing prefab or for a failed summon.
		/// Targets join the monster team past its member limit.
		/// </summary>
		private static CharacterBody Summon(CharacterBody owner, Vector3 at) {
			if (!NetworkServer.active) return null;
			var prefab = MasterCatalog.FindMasterPrefab("LemurianMaster");
			if (!prefab) return null;
			var master = new MasterSummon {
				masterPrefab = prefab,
				position = at,
				rotation = Quaternion.identity,
				teamIndexOverride = TeamIndex.Monster,
				ignoreTeamMemberLimit = true
			}.Perform();
			if (!master) return null;
			// The test needs one still body to fire at, not a pack chasing it.
			var ai = master.GetComponent<BaseAI>();
			if (ai) ai.enabled = false;
			return master.GetBody();
		}

		/// ------------- the co-op exchange, over files in a shared folder -------------

		private static string coopDir => Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeadlockOfRain", "coop");
		/// <summary>
		/// Both files live in the coop folder under local application data; the two clients must
		/// see the same path.
		/// </summary>
		private static string StepFile => Path.Combine(coopDir, "step.txt");
		private static string AckFile => Path.Combine(coopDir, "ack.txt");

		/// Writes a step file through a temporary file, so the reader never sees half of it.
		private static void Put(string file, string line) {
			// The new text is written to a .tmp file, the old file deleted, then the temp file
			// moved into place.
			var tmp = file + ".tmp";
			File.WriteAllText(tmp, line);
			if (File.Exists(file)) File.Delete(file);
			File.Move(tmp, file);
		}

		/// Reads a step file; null while it is missing or being rewritten.
		private static string[] Get(string file) {
			// Example: "fire|3|primary|6|x_p|1,2,3" splits into six fields. A read error gives
			// null, like a missing file.
			try { return File.Exists(file) ? File.ReadAllText(file).Trim().Split('|') : null; } catch { return null; }
		}

		/// <summary>
		/// Polls every 0.1 real seconds until the ack's first two fields match. A timeout only logs
		/// a warning, and the caller carries on.
		/// </summary>
		private static IEnumerator WaitAck(string what, int n, float timeout) {
			var t0 = Time.unscaledTime;
			while (Time.unscaledTime - t0 < timeout) {
				var a = Get(AckFile);
				if (a != null && a.Length >= 2 && a[0] == what && a[1] == n.ToString()) yield break;
				yield return new WaitForSecondsRealtime(0.1f);
			}
			Log.Warn("co-op test: no '" + what + " " + n + "' from the joiner after " + timeout + " s");
		}

		/// <summary>
		/// Non-waiting form of the same match, used inside the host's per-frame loop.
		/// </summary>
		private static bool Acked(string what, int n) {
			var a = Get(AckFile);
			return a != null && a.Length >= 2 && a[0] == what && a[1] == n.ToString();
		}

		/// <summary>
		/// The invariant culture always uses "." for decimals, so the commas that separate
		/// components stay unambiguous. Example: (1.5, 0, −2) becomes "1.5,0,-2".
		/// </summary>
		private static string V(Vector3 v) => v.x.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + v.y.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + v.z.ToString(System.Globalization.CultureInfo.InvariantCulture);
		/// <summary>
		/// Expects at least three comma-separated numbers, parsed with the same culture.
		/// </summary>
		private static Vector3 V(string s) { var p = s.Split(',').Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray(); return new Vector3(p[0], p[1], p[2]); }

		/// The host side: starts a two-player run, turns the joiner into each hero and has
		/// him cast every slot, reading the effects on the server.
		private IEnumerator CoopHost() {
			// Deleting stale step and ack files first keeps the joiner from acting on an earlier
			// run's phases.
			Directory.CreateDirectory(coopDir);
			foreach (var stale in new[] { StepFile, AckFile }) if (File.Exists(stale)) File.Delete(stale);
			while (!RoR2Application.loadFinished) yield return null;
			// Passes when the cache is ready and every released hero has a built body. With no
			// bodies at all, the host stops here.
			Write("deadlock-content", DeadlockCache.Ready && Survivors.Bodies.Count == Survivors.Released.Length, "cache ready=" + DeadlockCache.Ready + ", heroes built=" + Survivors.Bodies.Count + "/" + Survivors.Released.Length);
			if (Survivors.Bodies.Count == 0) yield break;
			yield return new WaitForSeconds(3f);
			var user = LocalUserManager.GetFirstLocalUser();
			while (user == null) { yield return null; user = LocalUserManager.GetFirstLocalUser(); }
			// The host plays HeroRow.All[1]; the joiner picks HeroRow.All[0].
			var hero = HeroRow.All[1];
			user.userProfile.SetSurvivorPreference(Survivors.Defs[hero.Id]);
			// host 1 starts a lobby that listens for other players.
			RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 1;\"", false);
			var t0 = Time.unscaledTime;
			while (!PreGameController.instance && Time.unscaledTime - t0 < 60f) yield return null;
			// Listening means the server is active and not set to dontListen.
			var hosts = NetworkServer.active && !NetworkServer.dontListen;
			Write("coop-hosts", PreGameController.instance && hosts, "lobby=" + (bool)PreGameController.instance + ", listening=" + hosts);
			// Publishes the network port through LorviroJoin so the joiner can connect.
			LorviroJoin.AnnounceDirect(((NetworkManager)RoR2.Networking.NetworkManagerSystem.singleton).networkPort);
			t0 = Time.unscaledTime;
			while (NetworkUser.readOnlyInstancesList.Count < 2 && Time.unscaledTime - t0 < 600f) yield return null;
			// Not the first in the list: the host is in it too.
			var joiner = NetworkUser.readOnlyInstancesList.FirstOrDefault(u => u && !u.isLocalPlayer);
			// Passes when a non-local user arrived within 600 s.
			Write("coop-joined", joiner, NetworkUser.readOnlyInstancesList.Count + " player(s) in the lobby after 600 s");
			if (!joiner) {
				Log.Info("Lorviro test finished: co-op 0/" + (TestHeroes == null ? HeroRow.All.Length : TestHeroes.Count) + " heroes (nobody joined)");
				yield break;
			}
			yield return new WaitForSeconds(5f);
			Shot("coop_lobby_host");
			// Starts the run from the lobby, then waits up to 120 s for both players' bodies.
			if (PreGameController.instance) RoR2.Console.instance.SubmitCmd(null, "pregame_start_run", false);
			t0 = Time.unscaledTime;
			while ((!user.cachedBody || !joiner.master || !joiner.master.GetBody()) && Time.unscaledTime - t0 < 120f) yield return null;
			var joinerMaster = joiner.master;
			if (!joinerMaster || !joinerMaster.GetBody()) {
				Write("coop-run", false, "the run did not start for both players");
				yield break;
			}
			Write("coop-run", true, null);
			yield return new WaitForSeconds(4f);
			foreach (var b in new[] { user.cachedBody, joinerMaster.GetBody() })
				if (b && b.currentVehicle) b.currentVehicle.EjectPassenger(b.gameObject);
			yield return new WaitForSeconds(3f);
			// Stage monsters are cleared once both bodies exist; the host gets godmode.
			QuietStage();
			var hostBody = user.cachedBody;
			hostBody.healthComponent.godMode = true;
			// The arena is 14 m along the host's aim, dropped to the floor by a ray from 30 m
			// above reaching 80 m down. Unlike FindArena, flatness is not checked.
			var ground = hostBody.footPosition + hostBody.inputBank.aimDirection.normalized * 14f;
			if (Physics.Raycast(ground + Vector3.up * 30f, Vector3.down, out var hit, 80f, LayerIndex.world.mask)) ground = hit.point;
			arena = ground;
			arenaForward = hostBody.inputBank.aimDirection;
			arenaForward.y = 0;
			arenaForward.Normalize();
			var side = Vector3.Cross(Vector3.up, arenaForward);
			// The host is moved 6 m to the left of the arena, clear of where the joiner will
			// stand.
			RoR2.TeleportHelper.TeleportBody(hostBody, arena - side * 6f + Vector3.up * 0.5f, false);
			yield return new WaitForSeconds(0.5f);
			// The host fires for 2 s, giving the joiner the host's shots to see; it reports this
			// in its final stats line.
			fireBody = hostBody;
			fireUntil = Time.time + 2f;
			hostBody.skillLocator.primary.ExecuteIfReady();
			yield return new WaitForSeconds(2.5f);
			// phase rises by one per slot across all heroes. Example: the first hero uses 1–5, the
			// second 6–10, and the end step takes the next number.
			var phase = 0;
			var passedHeroes = 0;
			foreach (var heroRow in HeroRow.All) {
				// Skips heroes without a built body and, when a list is given, heroes not on it.
				if (!Survivors.Bodies.ContainsKey(heroRow.Id) || TestHeroes != null && !TestHeroes.Contains(heroRow.Id)) continue;
				if (Survivors.HeroOf(joinerMaster.GetBody()) != heroRow.Id) {
					// Transforms only when the joiner is a different hero, then waits 2.5 s.
					joinerMaster.TransformBody(Survivors.Bodies[heroRow.Id].name);
					yield return new WaitForSeconds(2.5f);
				}
				var body = joinerMaster.GetBody();
				// The hero fails at once if the joiner's body is not that hero after the
				// transform.
				if (!body || Survivors.HeroOf(body) != heroRow.Id) {
					Write("coop-" + heroRow.Id, false, "the joiner could not become " + heroRow.DisplayName);
					continue;
				}
				body.healthComponent.godMode = true;
				var ok = 0;
				var why = "";
				foreach (var slot in new[] { "primary", "secondary", "utility", "special", "equipment" }) {
					phase++;
					var row = Sheet.SkillOf(heroRow.Id, slot);
					body = joinerMaster.GetBody();
					// prep carries the arena point and forward, so the joiner can stand and face
					// the same way.
					Put(StepFile, "prep|" + phase + "|" + V(arena) + "|" + V(arenaForward));
					// The host continues even if no ready ack arrives within 120 s.
					yield return WaitAck("ready", phase, 120f);
					yield return new WaitForSeconds(0.5f);
					KillTargets();
					QuietStage();
					var look = arenaForward;
					var across = Vector3.Cross(Vector3.up, look);
					var d = TargetDistance(row);
					// Same two target spots as TestSkill, measured from the joiner's feet along
					// arenaForward.
					foreach (var at in new[] { body.footPosition + look * d, body.footPosition + look * (d + 1.5f) + across * 2f }) {
						var spot = at;
						if (Physics.Raycast(at + Vector3.up * 2f, Vector3.down, out var floorHit, 8f, LayerIndex.world.mask)) spot = floorHit.point;
						var t = Summon(body, spot + Vector3.up * 0.5f);
						if (!t) continue;
						if (t.master && t.master.inventory) t.master.inventory.GiveItem(RoR2.RoR2Content.Items.BoostHp, 200);
						targets.Add(t);
					}
					// The equipment is installed from the server before the joiner is told to fire
					// it.
					if (row.Slot == "equipment") {
						var inv = body.inventory;
						var def = Equipment.OfHero(row.Hero);
						if (inv && def) {
							var where = inv.activeEquipmentLocation;
							var state = new EquipmentState(def.equipmentIndex, Run.FixedTimeStamp.now, 1, false);
							inv.SetEquipment(ref state, ref where);
						}
					}
					// As in TestSkill, a 40% non-lethal hit leaves something for a self-heal to
					// restore.
					if (row.Expect.Contains("self_heal")) {
						body.healthComponent.godMode = false;
						body.healthComponent.TakeDamage(new DamageInfo { damage = body.healthComponent.fullHealth * 0.4f, position = body.corePosition, damageType = DamageType.NonLethal | DamageType.BypassArmor, procCoefficient = 0 });
						body.healthComponent.godMode = true;
					}
					yield return new WaitForSeconds(1f);
					Log.Info($"Lorviro test: co-op {row.Id}: joined player at {body.footPosition} (arena {arena}), targets "
						+ string.Join(", ", targets.Select(x => x && x.healthComponent && x.healthComponent.alive ? $"{Vector3.Distance(x.footPosition, body.footPosition):F1} m away" : "dead"))
						+ $" ({TeamComponent.GetTeamMembers(TeamIndex.Monster).Count} monsters)");
					var fx = new Effects();
					var victims = new HashSet<CharacterBody>(targets);
					// Primary is held 6 s; other slots get Duration + 1.5 clamped to 7, with a 5 s
					// floor for ult_swarm and ult_telekinesis and 2.5 s otherwise. Example:
					// ult_swarm with Duration 2 gives 3.5, raised to 5.
					var hold = row.Slot == "primary" ? 6f
						: Mathf.Clamp(row.Duration + 1.5f, row.Kind == "ult_swarm" || row.Kind == "ult_telekinesis" ? 5f : 2.5f, 7f);
					Action<DamageReport> onDamage = rep => {
						if (rep != null && rep.attackerBody == body && rep.victimBody && victims.Contains(rep.victimBody)) fx.Damage += rep.damageDealt;
					};
					Action<HealthComponent, float, ProcChainMask> onHeal = (hc, amount, mask) => { if (hc == body.healthComponent && amount > 0) fx.Healed += amount; };
					GlobalEventManager.onServerDamageDealt += onDamage;
					HealthComponent.onCharacterHealServer += onHeal;
					var start = body.corePosition;
					// The aim point is the first target's core or, with none, 6 m ahead of the
					// joiner.
					var first = targets.FirstOrDefault(x => x);
					var aimAt = first ? first.corePosition : body.corePosition + arenaForward * 6f;
					// Fields: step name, phase, slot, hold seconds, skill id and aim point.
					Put(StepFile, string.Format("fire|{0}|{1}|{2}|{3}|{4}", phase, row.Slot, hold.ToString(System.Globalization.CultureInfo.InvariantCulture), row.Id, V(aimAt)));
					var fired = Time.time;
					var shot = 0;
					try {
						// Watches until the joiner acks done for this phase or hold + 90 s pass,
						// stopping if the joiner has no body.
						while (Time.time - fired < hold + 90f && !Acked("done", phase)) {
							var current = joinerMaster.GetBody();
							if (!current) break;
							fx.Poll(current, start, targets);
							// Equipment counts as used once charges hit 0 and its cooldown exceeds
							// 80% of the row's. Example: Cooldown 60 needs over 48 s.
							if (row.Slot == "equipment" && !fx.Charged && current.inventory)
								fx.Charged = current.inventory.currentEquipmentState.charges == 0 && current.equipmentSlot &&
									current.equipmentSlot.cooldownTimer > row.Cooldown * 0.8f;
							if (shot < 2) {
								var elapsed = Time.time - fired;
								var due = new[] { 0.7f, 1.6f };
								if (elapsed > due[shot]) {
									Shot(row.Id + "_host" + (shot + 1)); shot++;
								}
							}
							yield return null;
						}
					} finally {
						GlobalEventManager.onServerDamageDealt -= onDamage;
						HealthComponent.onCharacterHealServer -= onHeal;
					}
					// Equipment rows must also show the spent cooldown to pass.
					var missingExpect = fx.Missing(row);
					if (row.Slot == "equipment" && !fx.Charged) missingExpect.Add($"{row.Cooldown:0} s cooldown");
					Log.Info("Lorviro test: co-op " + row.Id + " (joined player): " + fx + ", rat bites " + RatSwarm.Bites + " -> " + (missingExpect.Count == 0 ? "ok" : "MISSING " + string.Join(", ", missingExpect)));
					if (missingExpect.Count == 0) ok += 1;
					else why += row.Id + ": no " + string.Join(", ", missingExpect) + "; ";
					yield return new WaitForSeconds(0.5f);
				}
				// A hero passes only when all five slots had nothing missing.
				var passed = ok == 5;
				Write("coop-" + heroRow.Id, passed, why);
				if (passed) passedHeroes += 1;
				KillTargets();
			}
			// The end step takes a fresh phase number, and the joiner answers with stats under it.
			phase++;
			Put(StepFile, "end|" + phase);
			yield return WaitAck("stats", phase, 120f);
			var stats = Get(AckFile) ?? new string[0];
			// Stats fields: "stats", phase, relayed effects received, then "1" if the joiner saw
			// the host's shots.
			var received = stats.Length > 2 ? int.Parse(stats[2]) : 0;
			var joinerSaw = stats.Length > 3 && stats[3] == "1";
			// The host's own record of seeing the joiner's shots.
			var hostSaw = seen.Contains("coop-remote-shot");
			Write("coop-shots-seen", hostSaw && joinerSaw, $"host saw the joiner's shots={hostSaw}, joiner saw the host's shots={joinerSaw}");
			Write("coop-effects-seen", received > 0, $"the joiner received {received} server effects (hit marks, stack bursts, strikes)");
			Log.Info($"Lorviro test finished: co-op {passedHeroes}/{(TestHeroes == null ? HeroRow.All.Length : TestHeroes.Count)} heroes played by a joined player; joiner received {received} relayed effects");
			// Clears the held primary and takes godmode off the host.
			fireBody = null;
			if (hostBody) hostBody.healthComponent.godMode = false;
		}

		/// The joiner side of a co-op test: follows the host's step file, stands where it is
		/// sent, aims at the nearest enemy and casts the named slot.
		private IEnumerator CoopJoin() {
			while (!RoR2Application.loadFinished) yield return null;
			// Waits for a local user, then picks HeroRow.All[0] as the joiner's starting hero.
			var user = LocalUserManager.GetFirstLocalUser();
			while (user == null) { yield return null; user = LocalUserManager.GetFirstLocalUser(); }
			user.userProfile.SetSurvivorPreference(Survivors.Defs[HeroRow.All[0].Id]);
			// Step name plus phase already handled, so a file still in place is not acted on
			// twice. prep 3 and fire 3 differ by name.
			var lastStep = "";
			while (true) {
				yield return new WaitForSecondsRealtime(0.1f);
				var step = Get(StepFile);
				// Skips missing, short or already-handled steps and polls again after 0.1 real
				// seconds.
				if (step == null || step.Length < 2 || !int.TryParse(step[1], out var n) || step[0] + n == lastStep) continue;
				var body = user.cachedBody;
				// end is answered even without a body, and it ends the coroutine.
				if (step[0] == "end") {
					lastStep = step[0] + n;
					Put(AckFile, "stats|" + n + "|" + Relay.Received + "|" + (seen.Contains("coop-remote-shot") ? 1 : 0));
					Log.Info("Lorviro test: co-op joiner done: " + Relay.Received + " relayed effects received");
					yield break;
				}
				// With no body yet, lastStep is left as is, so this step is retried on the next
				// poll.
				if (!body) continue;
				lastStep = step[0] + n;
				// The test aims for him, so the player's own input is switched off.
				var player = user.cachedMaster ? user.cachedMaster.playerCharacterMasterController : null;
				if (player && player.enabled) player.enabled = false;
				// prep ejects from any vehicle, teleports to the arena and holds the given facing
				// for 15 frames before acking ready.
				if (step[0] == "prep") {
					if (body.currentVehicle) body.currentVehicle.EjectPassenger(body.gameObject);
					var prepAt = V(step[2]);
					var arenaLook = V(step[3]);
					RoR2.TeleportHelper.TeleportBody(body, prepAt + Vector3.up * 0.5f, false);
					if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
					LorviroTest.AimCamera(body, arenaLook);
					for (var i = 0; i < 15; i++) {
						body.inputBank.aimDirection = arenaLook;
						yield return null;
					}
					Put(AckFile, "ready|" + n);
				} else if (step[0] == "fire") {
					// Fields 2 and 3 are required. The skill id defaults to the slot name, and the
					// aim point to the joiner's own core.
					var slot = step[2];
					var holdFor = float.Parse(step[3], System.Globalization.CultureInfo.InvariantCulture);
					var key = step.Length > 4 ? step[4] : slot;
					var near = step.Length > 5 ? V(step[5]) : body.corePosition;
					// The living monster closest to the host's aim point, chosen fresh on each
					// call.
					Func<CharacterBody> nearest = () => TeamComponent.GetTeamMembers(TeamIndex.Monster)
						.Select(t => t ? t.body : null)
						.Where(c => c && c.healthComponent && c.healthComponent.alive)
						.OrderBy(c => Vector3.Distance(c.corePosition, near))
						.FirstOrDefault();
					var tgt = nearest();
					Log.Info("Lorviro test: co-op joiner fires " + key + ": at " + body.footPosition + ", nearest enemy " + (tgt ? $"{Vector3.Distance(tgt.corePosition, body.corePosition):F1} m away" : "none")
						  + " (" + TeamComponent.GetTeamMembers(TeamIndex.Monster).Count + " monsters)");
					if (tgt) {
						var startedAt = Time.unscaledTime;
						var still = 0;
						// Settles the aim for up to 5 real seconds, ending after 5 frames in a row
						// within 2° of the target.
						while (Time.unscaledTime - startedAt < 5f && still < 5) {
							var look = (tgt.corePosition - body.inputBank.aimOrigin).normalized;
							LorviroTest.AimCamera(body, look);
							body.inputBank.aimDirection = look;
							yield return null;
							still = Vector3.Angle(body.inputBank.aimDirection, look) < 2f ? still + 1 : 0;
						}
						Log.Info("Lorviro test: co-op joiner aim " + Vector3.Angle(body.inputBank.aimDirection, (tgt.corePosition - body.inputBank.aimOrigin).normalized).ToString("F1") + " deg off the enemy");
					}
					// Primary is held through fireBody for the hold time. Equipment is fired
					// through requestEquipmentFire. Other slots are reset and then pressed.
					if (slot == "primary") {
						fireBody = body;
						fireUntil = Time.time + holdFor;
						body.skillLocator.primary.ExecuteIfReady();
					} else if (slot == "equipment") {
						body.requestEquipmentFire = true;
					} else {
						var gs = slot == "secondary" ? body.skillLocator.secondary : slot == "utility" ? body.skillLocator.utility : body.skillLocator.special;
						gs.Reset();
						gs.ExecuteIfReady();
					}
					var fired = Time.time;
					var shot = 0;
					// Keeps aiming at the nearest living monster for the whole hold and takes two
					// screenshots, at 0.5 s and 1.4 s.
					while (Time.time - fired < holdFor) {
						var me = user.cachedBody;
						// Re-resolved each frame, so the aim follows the target as it moves.
						var end = nearest();
						if (me && end) {
							var aim = (end.corePosition - me.inputBank.aimOrigin).normalized;
							LorviroTest.AimCamera(me, aim);
							me.inputBank.aimDirection = aim;
						}
						if (shot < 2 && Time.time - fired > new[] { 0.5f, 1.4f }[shot]) {
							Shot(key + "_join" + (shot + 1));
							shot++;
						}
						yield return null;
					}
					fireBody = null;
					// done is written after the hold, which ends the host's watch loop for this
					// phase.
					Put(AckFile, "done|" + n);
				}
			}
		}

		/// What one skill did, polled every frame while it runs.
		internal sealed class Effects {
			/// <summary>
			/// Every field only grows or switches on while polled, so each check uses a new
			/// instance.
			/// </summary>
			public float Damage;
			public float Healed;
			public float Moved;
			/// <summary>
			/// Each target's first foot height, the baseline for Lifted.
			/// </summary>
			private readonly Dictionary<CharacterBody, float> startY = new Dictionary<CharacterBody, float>();
			/// <summary>
			/// NaN until the first poll, so the first yaw reading adds no spin.
			/// </summary>
			private float lastYaw = float.NaN;
			public float Pulled;
			public float Lifted;
			public bool Invulnerable;
			public float Spun;
			public readonly HashSet<string> EnemyBuffs = new HashSet<string>();
			public readonly HashSet<string> SelfBuffs = new HashSet<string>();
			public float Speed;
			public float Knocked;
			private readonly Dictionary<CharacterBody, float> startGap = new Dictionary<CharacterBody, float>();
			public bool Stun;
			public bool Burn;
			public bool Cloak;
			public bool Charged;
			public bool Disarm;
			public bool Hidden;

			/// <summary>
			/// Reads both the hero and each living target, keeping maxima and flags across calls.
			/// </summary>
			public void Poll(CharacterBody b, Vector3 start, IEnumerable<CharacterBody> targets) {
				// The furthest the hero's core has been from where the skill started.
				Moved = Mathf.Max(Moved, Vector3.Distance(start, b.corePosition));
				if (b.hasCloakBuff) Cloak = true;
				var mdl = b.modelLocator && b.modelLocator.modelTransform ? b.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
				if (mdl && mdl.invisibilityCount > 0) Hidden = true;
				if (b.HasBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility)) Invulnerable = true;
				if (b.characterDirection) {
					// DeltaAngle takes the short way round. Example: yaw 350 to 10 adds 20°, not
					// 340°.
					if (!float.IsNaN(lastYaw)) Spun += Mathf.Abs(Mathf.DeltaAngle(lastYaw, b.characterDirection.yaw));
					lastYaw = b.characterDirection.yaw;
				}
				// Records the key of every Buffs.Defs entry the hero has.
				foreach (var kv in Buffs.Defs) if (b.HasBuff(kv.Value)) SelfBuffs.Add(kv.Key);
				foreach (var tg in targets) {
					if (!tg || !tg.healthComponent || !tg.healthComponent.alive) continue;
					foreach (var kv in Buffs.Defs) if (tg.HasBuff(kv.Value)) EnemyBuffs.Add(kv.Key);
					var body = EntityStateMachine.FindByCustomName(tg.gameObject, "Body");
					if (body && body.state is EntityStates.StunState) Stun = true;
					var dot = DotController.FindDotController(tg.gameObject);
					if (dot && dot.HasDotActive(DotController.DotIndex.Burn)) Burn = true;
					// The DisableAllSkills buff def is checked first, so its absence counts as no
					// disarm.
					if (RoR2.DLC2Content.Buffs.DisableAllSkills && tg.HasBuff(RoR2.DLC2Content.Buffs.DisableAllSkills)) Disarm = true;
					var gap = tg.corePosition - b.corePosition;
					gap.y = 0;
					// Horizontal gap at first sight of each target. Pulled keeps the largest
					// closing; a gap going from 6 m to 4 m gives 2 m.
					if (!startGap.ContainsKey(tg)) startGap[tg] = gap.magnitude;
					Pulled = Mathf.Max(Pulled, startGap[tg] - gap.magnitude);
					// Lifted is the largest rise of any target's feet above where they were first
					// seen.
					if (!startY.ContainsKey(tg)) startY[tg] = tg.footPosition.y;
					Lifted = Mathf.Max(Lifted, tg.footPosition.y - startY[tg]);
				}
			}

			/// <summary>
			/// Each Expect entry is "kind" or "kind:value". An unknown kind always counts as
			/// missing.
			/// </summary>
			public List<string> Missing(SkillRow row) {
				var missing = new List<string>();
				foreach (var e in row.Expect) {
					// Example: "enemy_debuff:slow" gives kind enemy_debuff and value slow, which
					// is looked up in EnemyBuffs.
					var kind = e.Split(':')[0];
					var value = e.Contains(":") ? e.Substring(e.IndexOf(':') + 1) : "";
					// Thresholds: movement over 3 m, pull and knockup over 1 m, and any damage or
					// heal above zero.
					var ok = kind == "enemy_damage" ? Damage > 0 :
						kind == "enemy_stun" ? Stun :
						kind == "enemy_burn" ? Burn :
						kind == "enemy_debuff" ? EnemyBuffs.Contains(value) :
						kind == "self_buff" ? SelfBuffs.Contains(value) :
						kind == "self_heal" ? Healed > 0 :
						kind == "self_move" ? Moved > 3f :
						kind == "self_cloak" ? Cloak :
						kind == "enemy_disarm" ? Disarm :
						kind == "enemy_pulled" ? Pulled > 1f :
						kind == "self_hidden" ? Hidden :
						kind == "self_invulnerable" ? Invulnerable :
						kind == "enemy_knockup" ? Lifted > 1f : false;
					if (!ok) missing.Add(e);
				}
				return missing;
			}

			/// <summary>
			/// One-line summary of every tally, written into the co-op log next to the missing
			/// list.
			/// </summary>
			public override string ToString() =>
				$"damage {Damage:F0}, stun {Stun}, burn {Burn}, enemy buffs [{string.Join(",", EnemyBuffs)}], self buffs [{string.Join(",", SelfBuffs)}], healed {Healed:F0}, moved {Moved:F1} m, cloak {Cloak}, disarm {Disarm}, pulled {Pulled:F1} m, hidden {Hidden}, spun {Spun:F0} deg, lifted {Lifted:F1} m, invulnerable {Invulnerable}";
		}
	}
}
