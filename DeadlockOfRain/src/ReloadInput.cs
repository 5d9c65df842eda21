using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Rewired;
using Rewired.Data;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace DeadlockOfRain
{
    /// <summary>
    /// Reload is a button the game has to know about, so it gets one of its own: an action
    /// cloned from Special Skill, a default key, a row in Settings > Controls cloned from
    /// the Special Skill row, and a lookup when a body casts it. When the action can't be
    /// added, the configured fallback key answers.
    /// </summary>
    public static class ReloadInput
    {
        /// <summary>
        /// ActionName is both the Rewired action's name and half of the label key built in Init, so
        /// the two have to stay equal.
        /// </summary>
        public const string ActionName = "DlrReload", Token = "DLR_ACTION_RELOAD";
        public const string RowName = "DlrReloadBinding";
        /// <summary>
        /// The id must not clash with any action the game already has. AddAction checks for it
        /// before adding, so running more than once never adds it twice.
        /// </summary>
        public const int ActionId = 9460;
        public static bool Registered;
        public static bool TestPress;
        public static int RowsBuilt;

        static ConfigEntry<KeyCode> fallbackKey;
        /// <summary>
        /// A single digit from the sheet becomes Unity's digit key: "3" gives Alpha3, "R" gives R.
        /// An empty or unparsable value gives F.
        /// </summary>
        static KeyCode DefaultKey => System.Enum.TryParse(Sheet.Reload.DefaultKey.Length == 1 && char.IsDigit(Sheet.Reload.DefaultKey[0])
            ? "Alpha" + Sheet.Reload.DefaultKey : Sheet.Reload.DefaultKey, out KeyCode k) ? k : KeyCode.F;

        public static void Init(ConfigFile config)
        {
            Survivors.Tokens[Token] = "Reload (Deadlock heroes)";
            fallbackKey = config.Bind("Controls", "Reload key (fallback)", DefaultKey,
                "Only used if the Reload key can't be added to Settings > Controls on this game version. Normally change the key there instead.");

            // With Harmony off, Registered stays false, so Pressed and KeyName go by the fallback
            // key.
            if (LorviroTest.Off("harmony")) return;
            Harmony harmony = new Harmony("lorviro.deadlockofrain.reload");
            // Each patch stands alone, so one that fails to bind leaves the others in place.
            Patch(harmony, "the Reload action", AccessTools.Method(typeof(UserData), "gLOOAxUFAvrvUufkVjaYyZoeLbLE"), prefix: nameof(AddAction));
            Patch(harmony, "the Reload key's default", AccessTools.Method(typeof(LocalUser), "ApplyUserProfileBindingsToRewiredPlayer"), prefix: nameof(EnsureDefault));
            Patch(harmony, "the Controls row", AccessTools.Method(typeof(InputBindingControl), "Awake"), postfix: nameof(AddRow));

            // The label the Controls screen shows for the action.
            try
            {
                // The pair of name and AxisRange.Full has to match what the Controls row looks up.
                // AddRow only clones the Full-range row.
                FieldInfo map = AccessTools.Field(typeof(InputCatalog), "actionToToken");
                System.Type tuple = AccessTools.Inner(typeof(InputCatalog), "ActionAxisPair");
                object key = System.Activator.CreateInstance(tuple, ActionName, AxisRange.Full);
                ((System.Collections.IDictionary)map.GetValue(null))[key] = Token;
            }
            catch (System.Exception e) { Log.Warn("Reload key: no label for the Controls row: " + e.Message); }
        }

        static void Patch(Harmony h, string what, MethodBase target, string prefix = null, string postfix = null)
        {
            try
            {
                // A missing method or a failed patch is logged rather than thrown, so Init always
                // runs on to the label.
                if (target == null) { Log.Warn("Reload key: " + what + " not found in this game version"); return; }
                h.Patch(target,
                    prefix: prefix != null ? new HarmonyMethod(typeof(ReloadInput), prefix) : null,
                    postfix: postfix != null ? new HarmonyMethod(typeof(ReloadInput), postfix) : null);
            }
            catch (System.Exception e) { Log.Warn("Reload key: " + what + ": " + e.Message); }
        }

        // The game's actions, as Settings > Controls knows them. Cloned from Special
        // Skill, so Reload can be rebound the way the game lets that key be; the id,
        // names and assignability are set through their fields.
        static void AddAction(UserData __instance)
        {
            try
            {
                List<InputAction> actions = (List<InputAction>)AccessTools.Field(typeof(UserData), "actions").GetValue(__instance);
                // Already present means this UserData was patched before, so nothing more is
                // added.
                if (actions == null || actions.Any(a => a.id == ActionId)) return;
                // Based on Special Skill, whose bindings Settings > Controls will let you change.
                InputAction utility = actions.FirstOrDefault(a => a.id == 10);
                // Without the template action, nothing is added and Registered stays false.
                if (utility == null) return;
                InputAction reload = new InputAction(utility);
                Set("_id", ActionId);
                Set("_name", ActionName);
                Set("_descriptiveName", "Reload");
                // Assignable by the player, so the key can be changed on the Controls screen.
                Set("_userAssignable", true);
                actions.Add(reload);
                // Set once and never cleared. Everything else keys off it.
                Registered = true;
                Log.Info($"Reload key: action {ActionName} ({ActionId}) added to the game's controls");

                void Set(string f, object v) => AccessTools.Field(typeof(InputAction), f).SetValue(reload, v);
            }
            catch (System.Exception e)
            {
                Log.Warn("Reload key: could not add the action: " + e.Message);
            }
        }


        // Gives Reload its default key when the profile has no binding for it,
        // unless that key is already taken.
        static void EnsureDefault(LocalUser __instance)
        {
            try
            {
                UserProfile profile = __instance?.userProfile;
                // Runs as a prefix, so a binding created here is part of what the profile then
                // applies to the Rewired player.
                if (!Registered || profile == null || profile.keyboardMap == null) return;
                // A binding the player already has is kept.
                if (Has(profile.keyboardMap) || Has(profile.mouseMap)) return;
                KeyCode key = DefaultKey;
                // A key bound to any action but 44 or 47 counts as taken. In that case no default
                // is written, so no existing binding is ever doubled up.
                if (profile.keyboardMap.AllMaps.Any(m => m.keyCode == key && m.actionId != 44 && m.actionId != 47))
                {
                    Log.Info($"Reload key: {key} is taken in this profile; set Reload in Settings > Controls");
                    return;
                }
                if (profile.keyboardMap.CreateElementMap(ActionId, Rewired.Pole.Positive, key, ModifierKeyFlags.None))
                {
                    // The profile is only saved when a binding was actually created.
                    profile.RequestEventualSave();
                    Log.Info($"Reload key: {key} for profile {profile.name}");
                }
            }
            catch (System.Exception e) { Log.Warn("Reload key: default: " + e.Message); }
        }

        /// <summary>
        /// A null map counts as having no binding.
        /// </summary>
        static bool Has(ControllerMap map) => map != null && map.AllMaps.Any(m => m.actionId == ActionId);

        // The Controls row, cloned from the Special Skill row so the binding's own
        // script is the game's.
        static bool cloning;

        static void AddRow(InputBindingControl __instance)
        {
            // Instantiate wakes the clone while its actionName is still "SpecialSkill", which
            // re-enters this postfix. The cloning flag stops that from cloning again.
            if (cloning || !Registered || !__instance || __instance.actionName != "SpecialSkill"
                || __instance.axisRange != Rewired.AxisRange.Full) return;
            Transform list = __instance.transform.parent;
            // The row found by name keeps a second Awake of the Special Skill row from adding a
            // duplicate.
            if (!list || list.Find(RowName)) return;
            cloning = true;
            try
            {
                GameObject go = Object.Instantiate(__instance.gameObject, list);
                go.name = RowName;
                InputBindingControl ours = go.GetComponent<InputBindingControl>();
                ours.actionName = ActionName;
                // Awake again so the clone picks up the Reload action.
                ours.Awake();
                // After the Equipment row when there is one, else after Special Skill.
                Transform last = __instance.transform;
                foreach (Transform row in list)
                    if (row.GetComponent<InputBindingControl>() is InputBindingControl r && r.actionName == "Equipment") last = row;
                go.transform.SetSiblingIndex(last.GetSiblingIndex() + 1);
                RowsBuilt++;
            }
            catch (System.Exception e) { Log.Warn("Reload key: Controls row: " + e.Message); }
            finally { cloning = false; }
        }

        // What a character casts Reload with: the game's action on the player's rebinding of
        // it, so the controls screen's answer and this one are the same key, or the fallback key
        // when the action didn't make it. TestPress lets the test cast press it without a key
        // being held down (see LorviroTest).
        static LocalUser UserOf(CharacterBody body) => LocalUserManager.readOnlyLocalUsersList
            .FirstOrDefault(u => u != null && u.cachedBody == body);

        public static bool Pressed(CharacterBody body)
        {
            // Consumed by the first call, so it presses exactly once.
            if (TestPress) { TestPress = false; return true; }
            LocalUser user = UserOf(body);
            // Bodies not driven by a local player never read as pressed.
            if (user == null || user.inputPlayer == null) return false;
            if (user.eventSystem && user.isUIFocused) return false;        // a menu is open
            if (!Registered) return Input.GetKeyDown(fallbackKey.Value);
            // True only on the frame the button goes down, so holding the key does not repeat.
            return user.inputPlayer.GetButtonDown(ActionId);
        }

        /// <summary>The key Reload is on for this player, in the sheet's own spelling
        /// ("R", "F3"), or nothing when it isn't bound.</summary>
        public static string KeyName(CharacterBody body)
        {
            if (!Registered) return fallbackKey.Value.ToString();
            LocalUser user = UserOf(body);
            Rewired.Player.ControllerHelper.MapHelper maps = user?.inputPlayer?.controllers.maps;
            // With no controller maps to read, the sheet's default is shown.
            if (maps == null) return DefaultKey.ToString();
            // What the screen uses the key with: keyboard first, controller first only when
            // that's the last hand the player used.
            ControllerType[] order = user.eventSystem != null && user.eventSystem.currentInputSource == RoR2.UI.MPEventSystem.InputSource.Gamepad
                ? new[] { ControllerType.Joystick, ControllerType.Keyboard, ControllerType.Mouse }
                : new[] { ControllerType.Keyboard, ControllerType.Mouse, ControllerType.Joystick };
            foreach (ControllerType type in order)
            {
                ActionElementMap map = maps.GetFirstElementMapWithAction(type, ActionId, true);
                if (map != null && !string.IsNullOrEmpty(map.elementIdentifierName)) return map.elementIdentifierName;
            }
            // Empty when no keyboard, mouse or controller binding has a name.
            return "";
        }

        /// <summary>Points Reload at a key without the Controls row (the test's),
        /// the way the game's own screen would.</summary>
        public static bool TestRebind(CharacterBody body, KeyCode key)
        {
            // The first keyboard map in category 0, layout 0. False when it's missing or the
            // action isn't registered.
            ControllerMap map = (UserOf(body)?.inputPlayer?.controllers.maps.GetFirstMapInCategory(ControllerType.Keyboard, 0, 0)) as KeyboardMap;
            if (!Registered || map == null) return false;
            // Cleared first so Reload ends up on the one key only.
            map.DeleteElementMapsWithAction(ActionId);
            return map.CreateElementMap(ActionId, Rewired.Pole.Positive, key, ModifierKeyFlags.None);
        }
    }
}
