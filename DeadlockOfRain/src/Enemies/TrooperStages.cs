using System.Text.RegularExpressions;
using System.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using RoR2;
using RoR2.ExpansionManagement;
using RoR2.EntitlementManagement;
using SceneCatalog = RoR2.SceneCatalog;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using BepInEx.Configuration;
using HarmonyLib;
using DeadlockOfRain.Sheets;

namespace DeadlockOfRain.Enemies;

/// <summary>
/// The troopers' SpawnCards carry no stage list. By default they appear on the stages whose monster pool holds the Lemurian,
/// read from the game's pools "RoR2/{expansion}/.../{scene}/dp*Monsters.asset". Another set may be chosen by base scene name,
/// set in the lobby's Risk of Deadlock box; the host's choice counts.
/// </summary>
public static class TrooperStages
{
	public const string Default = "default";
	public static ConfigEntry<string> Selected;
	public static readonly List<Stage> All = new();
	/// <summary>
	/// Whether its default has been found; false until the catalogues have loaded. Until then Allowed passes everything through, the game's own wiring applying.
	/// </summary>
	public static bool Ready;
	/// <summary>
	/// The lazy middle part lets the capture be only the folder that holds the pool file. For
	/// example, "RoR2/Base/golemplains/dpGolemplainsMonsters.asset" gives "golemplains". Matching
	/// ignores case.
	/// </summary>
	static readonly Regex PoolKey = new(@"^RoR2/[^/]+/(?:[^/]+/)*?([^/]+)/dp[^/]*Monsters\.asset$", RegexOptions.IgnoreCase);

	public static event Action Changed;

	public static void Init(ConfigFile config)
	{
		Selected = config.Bind("Enemies", "TrooperStages", Default, "Stages the Troopers may spawn on: \"default\" (every stage the Lemurian spawns on, read from the game), or base scene names separated by commas (golemplains,blackbeach,...); empty = none. Set in the lobby's Risk of Deadlock box. The host's choice counts.");
		// The scan waits for the catalogues and runs as a coroutine, because pool loads are
		// asynchronous.
		RoR2Application.onLoad += () => Plugin.Instance.StartCoroutine(Scan());
	}

	public sealed class Stage
	{
		public string Key;
		public SceneDef Scene;
		public string Group;
		public int GroupOrder;
		public bool Lemurian;
		public string Name => !Scene ? Key : Group == "Simulacrum" && BaseOf(Scene) is { } b && b ? "Simulacrum: " + Language.GetString(b.nameToken) : Language.GetString(Scene.nameToken);
		/// <summary>
		/// A stage counts as owned when it has no expansion, the expansion needs no entitlement, or
		/// no tracker exists yet.
		/// </summary>
		public bool Owned { get { var e = Scene ? Scene.requiredExpansion : null; return !e || !e.requiredEntitlement || EntitlementManager.localUserEntitlementTracker is not { } t || t.AnyUserHasEntitlement(e.requiredEntitlement); } }
	}

	public static IEnumerable<Stage> Visible => All.Where(s => s.Owned).OrderBy(s => s.GroupOrder).ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Finds the stages with dp*Monsters.asset pools, and which of them hold the cost source's card, matched by name or by GUID
	/// </summary>
	static IEnumerator Scan()
	{
		// With enemies off no scan runs, so Ready stays false and every stage stays allowed.
		if (Enemies.Enabled is null || !Enemies.Enabled.Value)
			yield break;
		var pools = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		foreach (var locator in Addressables.ResourceLocators)
		foreach (var k in locator.Keys)
			if (k is string key && PoolKey.Match(key) is { Success: true } m)
			{
				var id = m.Groups[1].Value;
				if (id.StartsWith("_") || id.Equals("testingscene", StringComparison.OrdinalIgnoreCase)) continue;
				if (!pools.TryGetValue(id, out var list)) pools[id] = list = new();
				if (!list.Contains(key)) list.Add(key);
			}
		var cost = EnemyRow.All.FirstOrDefault(r => r.Id == "trooper_ranged")?.CostFrom ?? "RoR2/Base/Lemurian/cscLemurian.asset";
		// The card name is the file name without ".asset", so the default address gives
		// "cscLemurian". If no GUID is found, only the name is matched.
		var (lemName, lemGuid) = (cost.Substring(cost.LastIndexOf('/') + 1).Replace(".asset", ""), GuidOf(cost));

		var found = new List<Stage>();
		foreach (var kv in pools)
		{
			// A pool whose id names no scene is no stage; of several scenes, the one named as its own key is taken
			var all = SceneCatalog.allSceneDefs.Where(d => d && (KeyOf(d).Equals(kv.Key, StringComparison.OrdinalIgnoreCase) || d.cachedName.Equals(kv.Key, StringComparison.OrdinalIgnoreCase))).ToList();
			if (all.Count == 0) continue;
			// Variants can share a base scene name; the scene whose own name equals its key is
			// preferred.
			var scene = all.FirstOrDefault(d => d.cachedName.Equals(KeyOf(d), StringComparison.OrdinalIgnoreCase)) ?? all[0];
			var lem = false;
			foreach (var l in kv.Value)
			{
				// Each pool is loaded one at a time, waiting a frame per poll, and released once
				// checked. One pool holding the card is enough.
				var h = Addressables.LoadAssetAsync<DccsPool>(l);
				while (!h.IsDone) yield return null;
				if (h.Result && HasCard(h.Result, lemName, lemGuid)) lem = true;
				Addressables.Release(h);
			}
			var st = new Stage { Key = KeyOf(scene), Scene = scene, Lemurian = lem };
			(st.Group, st.GroupOrder) = GroupOf(scene);
			// Several pool folders can resolve to one stage key; only the first is kept.
			if (!found.Any(f => f.Key.Equals(st.Key, StringComparison.OrdinalIgnoreCase))) found.Add(st);
		}
		// All is replaced and Ready set only once every pool has been read, so Allowed never
		// filters against a half-built list.
		All.Clear();
		All.AddRange(found);
		Ready = true;
		Log.Info($"Enemies: {All.Count} stages with monster pools; the Lemurian's (default): {string.Join(", ", All.Where(s => s.Lemurian).Select(s => $"{s.Name} [{s.Key}, {s.Group}]"))}");
		Log.Info("Enemies: other stages: " + string.Join(", ", All.Where(s => !s.Lemurian).Select(s => $"{s.Name} [{s.Key}, {s.Group}]")));
		// This list is compared only for the log line below.
		var spec = new[] { "blackbeach", "golemplains", "lakes", "goolake", "foggyswamp", "frozenwall", "dampcave", "rootjungle", "artifactworld", "goldshores", "arena" };
		var lemKeys = LemurianKeys;
		var inSpec = spec.Where(k => All.Any(s => s.Key.Equals(k, StringComparison.OrdinalIgnoreCase)) && !lemKeys.Contains(k)).ToList();
		var outside = All.Where(s => s.Lemurian && s.Scene && !s.Scene.requiredExpansion && !spec.Contains(s.Key, StringComparer.OrdinalIgnoreCase)).Select(s => s.Key).ToList();
		Log.Info($"Enemies: the Lemurian list against the spec's base-game list: not Lemurian in the game data: {(inSpec.Count > 0 ? string.Join(", ", inSpec) : "none")}; Lemurian base-game stages not in the spec: {(outside.Count > 0 ? string.Join(", ", outside) : "none")}");
		Changed?.Invoke();
	}

	/// <summary>
	/// Whether the pool holds a card of that SpawnCard, by its name or by the GUID of its reference
	/// </summary>
	static bool HasCard(DccsPool pool, string name, string guid)
	{
		foreach (var c in pool.poolCategories ?? [])
			foreach (var e in (c.alwaysIncluded ?? []).Concat(c.includedIfConditionsMet ?? []).Concat(c.includedIfNoConditionsMet ?? []))
				foreach (var cat in e != null && e.dccs ? e.dccs.categories : Array.Empty<DirectorCardCategorySelection.Category>())
					foreach (var card in cat.cards ?? [])
						if (card != null && ((card.spawnCard && card.spawnCard.name.Equals(name, StringComparison.OrdinalIgnoreCase))
							|| (guid != null && card.spawnCardReference is { } r && string.Equals(r.AssetGUID, guid, StringComparison.OrdinalIgnoreCase))))
							return true;
		return false;
	}

	/// <summary>
	/// The GUID a reference to the SpawnCard at that address would have, from the addressables catalogue: the GUID key maps to the same resource location
	/// </summary>
	static string GuidOf(string address)
	{
		try
		{
			foreach (var loc in Addressables.ResourceLocators)
				if (loc.Locate(address, typeof(SpawnCard), out var l) && l.Count > 0)
				{
					var id = l[0].InternalId;
					foreach (var k in loc.Keys)
						if (k is string g && g.Length == 32 && g.All(Uri.IsHexDigit) && loc.Locate(g, typeof(SpawnCard), out var l2) && l2.Count > 0 && l2[0].InternalId == id)
							return g;
				}
		}
		catch (Exception e) { Log.Warn($"Enemies: no GUID for {address}: {e.Message}"); }
		return null;
	}

	/// <summary>
	/// The lobby menu's group, and its order: stages 1-5, the final ones, the hidden realms, the simulacra
	/// </summary>
	static (string, int) GroupOf(SceneDef d)
	{
		if (IsSimulacrum(d)) return ("Simulacrum", 9);
		// The English name is read so the check holds whatever language is active.
		if (d.sceneType == SceneType.Intermission || Language.GetString(d.nameToken, "en").StartsWith("Hidden Realm", StringComparison.OrdinalIgnoreCase)) return ("Hidden Realms", 8);
		// Menu order is 1 to 5 for stages, 7 for final, 8 for hidden realms and 9 for simulacra.
		return d.stageOrder is >= 1 and <= 5 ? ("Stage " + d.stageOrder, d.stageOrder) : ("Final", 7);
	}

	/// <summary>
	/// A simulacrum stage, rather than the stage it is built over: the "it" prefix over a scene that exists
	/// </summary>
	static bool IsSimulacrum(SceneDef d) => d.cachedName.StartsWith("it", StringComparison.OrdinalIgnoreCase) && BaseOf(d);

	/// <summary>
	/// The stage that a simulacrum entry embeds: the scene it names outright, or the first other one whose name begins with that name
	/// </summary>
	static SceneDef BaseOf(SceneDef d)
	{
		// This drops the "it" prefix. Callers reach it only after the "it" check, so the name
		// always has at least two characters.
		var name = d.cachedName[2..];
		return SceneCatalog.FindSceneDef(name) ?? SceneCatalog.allSceneDefs.FirstOrDefault(s => s && s != d && s.cachedName.StartsWith(name, StringComparison.OrdinalIgnoreCase));
	}

	public static HashSet<string> LemurianKeys => new(All.Where(s => s.Lemurian).Select(s => s.Key), StringComparer.OrdinalIgnoreCase);

	public static HashSet<string> Current()
	{
		var v = Selected?.Value.Trim() ?? Default;
		// An empty value gives an empty set, meaning no stage. Blank entries between commas are
		// dropped.
		return v.Equals(Default, StringComparison.OrdinalIgnoreCase) ? LemurianKeys : new(v.Split(',').Select(x => x.Trim()).Where(x => x != ""), StringComparer.OrdinalIgnoreCase);
	}

	public static bool IsDefault => Selected is null || Selected.Value.Trim().Equals(Default, StringComparison.OrdinalIgnoreCase);

	public static void Set(IEnumerable<string> keys)
	{
		// Sorting keeps the stored string the same for the same set.
		Selected.Value = string.Join(",", keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase));
		Changed?.Invoke();
	}

	public static void Toggle(string key, bool on)
	{
		var s = Current();
		// From "default" this starts from the Lemurian keys, so toggling turns the setting into an
		// explicit list.
		if (on) s.Add(key); else s.Remove(key);
		Set(s);
	}

	public static void Reset()
	{
		Selected.Value = Default;
		Changed?.Invoke();
	}

	/// <summary>
	/// The scene's base scene name, else its own name: the key a stage is known by
	/// </summary>
	public static string KeyOf(SceneDef s)
	{
		if (!s) return null;
		return !string.IsNullOrEmpty(s.baseSceneName) ? s.baseSceneName : s.cachedName;
	}

	/// <summary>
	/// Whether the scene is one of the chosen: before the catalogues have loaded everything is, the game's own wiring applying
	/// </summary>
	public static bool Allowed(SceneDef scene)
	{
		var k = KeyOf(scene);
		// Only known stages are filtered. A null key, a scene with no monster pool, or any call
		// before the scan finishes is allowed.
		return k is null || !Ready || !All.Any(s => s.Key.Equals(k, StringComparison.OrdinalIgnoreCase)) || Current().Contains(k);
	}

}
