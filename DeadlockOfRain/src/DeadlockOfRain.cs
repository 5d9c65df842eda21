/*
 * Sets up the mod and supplies its content to the game. Awake binds the config, either starts the
 * first-run step or opens the Deadlock cache at once, applies the Harmony patches and registers
 * the content provider. It then initialises the other subsystems. The provider waits for any
 * first-run work to end, builds the survivors from the cache, and collects everything into one
 * ContentPack that the game later copies out. The rest adds a DLR_ token lookup, an ammo counter
 * drawn over the primary skill icon, and air-move helpers for the gunless hero.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using DeadlockOfRain.Sheets;

namespace DeadlockOfRain
{
    /// <summary>
    /// Hands the game one ContentPack; the load step fills it and the generate step only copies it,
    /// so the load step has to run first.
    /// </summary>
    internal sealed class DeadlockContentProvider : IContentPackProvider
    {
        public string identifier => Plugin.Guid;

        private readonly ContentPack pack = new ContentPack();

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            // Started is only set when Awake began a first-run; otherwise the cache was already
            // opened in Awake and this wait is skipped.
            if (FirstRun.Started)
            {
                // Yields one frame at a time while the player is still choosing, or while the work
                // runs and StopIfStalled returns false. Progress stays below 0.45 of the bar, e.g.
                // FirstRun.Progress 0.5 reports 0.225.
                while (FirstRun.Choosing || (FirstRun.Running && !FirstRun.StopIfStalled()))
                {
                    args.ReportProgress(0.45f * FirstRun.Progress);
                    yield return null;
                }
                // Opening the cache, limiting the roster to the chosen heroes and starting audio
                // all wait until here, because the first-run work has to finish first. Awake skips
                // audio for this case.
                FirstRun.Finish(DeadlockCache.DefaultDir());
                Plugin.OpenCache();
                if (FirstRun.Wanted != null) Survivors.LimitTo(FirstRun.Wanted);
                DeadlockAudio.Init();
            }
            if (DeadlockCache.Ready)
            {
                // Build is stepped by hand so each value it yields is passed on to the loader,
                // with progress held at 0.5.
                var e = Survivors.Build();
                while (e.MoveNext())
                {
                    args.ReportProgress(0.5f);
                    yield return e.Current;
                }
            }
            // Runs even when the cache is not ready, so the pack below is still filled with
            // whatever exists, including the MissingHeroes entries.
            FirstRun.BuildEnd();
            pack.bodyPrefabs.Add(Survivors.Bodies.Values.ToArray());
            pack.survivorDefs.Add(Survivors.Defs.Values.ToArray());
            pack.bodyPrefabs.Add(MissingHeroes.Bodies.Values.ToArray());
            pack.survivorDefs.Add(MissingHeroes.Defs.Values.ToArray());
            pack.unlockableDefs.Add(MissingHeroes.Unlockables.Values.ToArray());
            pack.skillDefs.Add(Survivors.SkillDefs.Values.ToArray());
            pack.skillFamilies.Add(Survivors.Families.ToArray());
            pack.entityStateTypes.Add(Survivors.StateTypes.ToArray());
            pack.buffDefs.Add(Buffs.Defs.Values.ToArray());
            pack.equipmentDefs.Add(Equipment.Defs.Values.ToArray());
            // The relay effect is only added when Net created one.
            if (Net.RelayDef != null) pack.effectDefs.Add(new[] { Net.RelayDef });
            pack.effectDefs.Add(Fx.TintedDefs.ToArray());
            Net.RegisterModList();
            args.ReportProgress(1f);
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(pack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }

    // Our own DLR_ tokens are answered from the hero tokens instead of the game's language files.
    [HarmonyPatch(typeof(Language), "GetLocalizedStringByToken")]
    internal static class LanguagePatch
    {
        /// <summary>
        /// Returning false skips the game's own lookup and uses the hero text. Any other token, or
        /// a DLR_ token with no entry, returns true and falls through to the game. The prefix check
        /// is ordinal, so culture never affects it.
        /// </summary>
        static bool Prefix(string token, ref string __result)
        {
            if (token != null && token.StartsWith("DLR_", StringComparison.Ordinal) && Survivors.Tokens.TryGetValue(token, out var s))
            {
                __result = s;
                return false;
            }
            return true;
        }
    }

    [BepInPlugin(Guid, "Deadlock of Rain", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lorviro.deadlockofrain";
        public const string Version = "1.0.0";

        public static Plugin Instance;
        public static ConfigEntry<float> Volume;
        public static ConfigEntry<string> DeadlockFolder;
        public static string PluginDir;

        /// <summary>
        /// The order matters. Logging and paths come first because later steps log and read files.
        /// The content provider has to be registered here so the game asks for it during content
        /// loading.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log.Source = Logger;
            PluginDir = Path.GetDirectoryName(Info.Location);
            Volume = Config.Bind("Audio", "Deadlock sound volume", 1f,
                "Volume of the Deadlock sounds (0-1), on top of the game's master and SFX volume.");
            DeadlockFolder = Config.Bind("Deadlock", "Deadlock folder", "",
                "Only needed if Deadlock is not found by itself: your Deadlock folder, e.g. D:\\SteamLibrary\\steamapps\\common\\Deadlock (Steam: Deadlock > Manage > Browse local files). Its game or game\\citadel folder works too.");
            QuitSafety.Init();
            // When the test switch turns the whole mod off, only the quit guard and the test
            // harness are set up. No cache, patches or content are added.
            if (LorviroTest.Off("mod"))
            {
                LorviroTest.Init();
                return;
            }
            BuiltWith.Read();
            FirstRunOverlay.Show();
            // Start returns false when no first-run is needed, and the cache opens right away.
            // Otherwise LoadStaticContentAsync opens it once the first-run ends.
            if (!FirstRun.Start(DeadlockCache.DefaultDir(), DeadlockFolder.Value)) OpenCache();
            if (!LorviroTest.Off("harmony")) new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            ContentManager.collectContentPackProviders += add => add(new DeadlockContentProvider());
            Equipment.Init();
            Buffs.InitHooks();
            DeadlockOfRain.States.GunHits.Init();
            Net.Init();
            // While a first-run is under way, audio waits for LoadStaticContentAsync, which starts
            // it after the extraction.
            if (!FirstRun.Started && !LorviroTest.Off("audio")) DeadlockAudio.Init();
            Voice.Init();
            DlrHopper.InitTrophies();
            FirstRun.Init();
            CommunityButton.Init();
            LorviroTest.Init();
            DpsBench.Init();
        }

        /// <summary>
        /// Called either from Awake or after a first-run. It sets the missing-heroes message only
        /// when no earlier Problem exists, so the first reported problem wins.
        /// </summary>
        public static void OpenCache()
        {
            DeadlockCache.Open(DeadlockCache.DefaultDir());
            Log.Info("Deadlock of Rain " + Version + ": Deadlock content from build " + DeadlockCache.DeadlockBuild + " at " + DeadlockCache.Dir);
            if (!DeadlockCache.Ready && FirstRun.Problem == null)
                FirstRun.Problem = "The Deadlock heroes are missing. Install Deadlock (free on Steam) and restart Risk of Rain 2.\n\n" + BuiltWith.Versions();
        }

        private void OnDestroy() => DeadlockAudio.Shutdown();

        private void OnApplicationQuit() => DeadlockAudio.Shutdown();
    }

    /// <summary>
    /// Until Awake assigns Source, every call is silently dropped because of the null-conditional.
    /// </summary>
    public static class Log
    {
        public static BepInEx.Logging.ManualLogSource Source;
        public static void Info(string s) => Source?.LogInfo(s);
        public static void Warn(string s) => Source?.LogWarning(s);
        public static void Error(string s) => Source?.LogError(s);
    }

    // Drawn above the primary skill icon while it holds a gun: loaded rounds / clip (dimmed while reloading).
    // It rides the icon's LateUpdate because the engine redraws the icon every frame.
    [HarmonyPatch(typeof(SkillIcon), "LateUpdate")]
    static class AmmoCounter
    {
        /// <summary>
        /// Runs after each icon's own LateUpdate. The AmmoLabel component is added once per primary
        /// icon and reused on every later frame.
        /// </summary>
        static void Postfix(SkillIcon __instance)
        {
            if (__instance.targetSkillSlot != SkillSlot.Primary) return; // primary only
            var label = __instance.GetComponent<AmmoLabel>();
            if (!label) label = __instance.gameObject.AddComponent<AmmoLabel>();
            label.Show(__instance);
        }
    }

    internal sealed class AmmoLabel : MonoBehaviour
    {
        // The last count drawn, without markup.
        public static string Shown;
        // Which body Shown describes.
        public static CharacterBody ShownFor;

        static readonly Color Full = Color.white, Reload = new Color(0.6f, 0.6f, 0.6f);
        TMPro.TextMeshProUGUI text;
        /// <summary>
        /// shownAmmo starts at int.MinValue, which no real count equals, so the first Show always
        /// passes the change check and draws the text.
        /// </summary>
        int shownAmmo = int.MinValue, shownClip = -1, shownExtra = -1;
        bool shownReload;

        // Stamped by Show whenever a gun's count is drawn.
        public static float LastShow = -1f;

        public void Show(SkillIcon icon)
        {
            var skill = icon.targetSkill;
            var owner = skill ? skill.characterBody : null;
            var row = Survivors.RowFor(skill);
            var runtime = owner ? owner.GetComponent<HeroRuntime>() : null;
            // The label hides for skills without a clip, for bodies without HeroRuntime, and for
            // bodies this client does not control, since ammo is tracked locally by each player.
            if (row == null || row.ClipSize <= 0f || !runtime || !owner.hasEffectiveAuthority)
            {
                if (text) text.gameObject.SetActive(false);
                return;
            }
            LastShow = Time.unscaledTime;
            if (!text) Build(icon);
            if (!text) return;
            var clip = (int)row.ClipSize;
            // An Ammo of -1 means no reload or refill has happened yet and reads as full. With a
            // 12-round clip, -1 shows "12/12".
            var ammo = runtime.Ammo < 0 ? clip : runtime.Ammo;
            var extra = runtime.Extra;
            if (!text.gameObject.activeSelf) text.gameObject.SetActive(true);
            // SetText and the colour are only touched when a shown value changes, which avoids
            // rebuilding the text every frame.
            if (ammo == shownAmmo && clip == shownClip && extra == shownExtra && runtime.Reloading == shownReload) return;
            shownAmmo = ammo;
            shownClip = clip;
            shownExtra = extra;
            shownReload = runtime.Reloading;
            var bonus = extra > 0 ? $"{extra}+" : "";
            // With 3 puddle rounds, 5 loaded and a clip of 12, this draws a green "3+" followed by
            // "5/12", and Shown becomes "3+5/12".
            text.SetText(extra > 0 ? $"<color=#8CFF5A>{bonus}</color>{ammo}/{clip}" : $"{ammo}/{clip}", true);
            Shown = $"{bonus}{ammo}/{clip}";
            ShownFor = owner;
            text.color = runtime.Reloading ? Reload : Full;
        }

        void Build(SkillIcon icon)
        {
            // The label is anchored at the icon's top centre with its pivot on its bottom edge, so
            // it sits 4 units above the icon and grows upward.
            var go = new GameObject("DlrAmmo", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(icon.transform, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, 4f);
            rt.sizeDelta = new Vector2(160f, 28f);
            text = go.AddComponent<RoR2.UI.HGTextMeshProUGUI>();
            // reuse the icon's own font/material so it matches the game's text (fontSharedMaterial, not material,
            // so no material instance is leaked)
            var src = icon.stockText ? icon.stockText : icon.cooldownText;
            if (src) { text.font = src.font; text.fontSharedMaterial = src.fontSharedMaterial; }
            text.fontSize = 22;
            text.alignment = TMPro.TextAlignmentOptions.Bottom;
            text.enableWordWrapping = false;
            text.raycastTarget = false;
        }
    }

    // Air moves for the gunless hero: finding a target, slamming or dragging it down, and the air dodge.
    public static class BillyAir
    {
        // The closest enemy in range that can be seen (at its centre or its top), optionally only on screen.
        public static HurtBox Nearest(CharacterBody body, float range, bool onScreen = false)
        {
            // Returns the first enemy from Fx.Enemies (range, at most 64) that passes the checks,
            // so its order decides which one is picked.
            if (!body) return null;
            foreach (var hurt in Fx.Enemies(body, body.corePosition, range, 64))
            {
                var target = hurt.healthComponent.body;
                if (!target) continue;
                if (onScreen && !OnScreen(body, target.corePosition)) continue;
                // A target is skipped only when world geometry blocks both the line to its centre
                // and the line to a point one radius higher. One clear line is enough.
                if (Physics.Linecast(body.corePosition, target.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    && Physics.Linecast(body.corePosition, target.corePosition + Vector3.up * target.radius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    continue;
                return hurt;
            }
            return null;
        }

        // Whether the point is in view of the body's camera; without one, whether it lies ahead of the aim.
        public static bool OnScreen(CharacterBody body, Vector3 point)
        {
            // The first camera rig that follows this body decides. The loop returns on that match,
            // so other rigs are never checked.
            foreach (var rig in CameraRigController.readOnlyInstancesList)
            {
                if (!rig || rig.target != body.gameObject || !rig.sceneCam) continue;
                var v = rig.sceneCam.WorldToViewportPoint(point);
                return v.z > 0f && v.x >= 0f && v.x <= 1f && v.y >= 0f && v.y <= 1f;
            }
            // With no camera, any point in the half-space ahead of the aim counts, even far off to
            // the side.
            var aim = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
            return Vector3.Dot(aim, point - body.corePosition) > 0f;
        }

        public static void SlamDown(HealthComponent hc, float speed)
        {
            // The lift is applied on the server only. DlrLift is added on first use and reused
            // after that.
            if (!hc || !hc.body || !NetworkServer.active) return;
            var lift = hc.body.GetComponent<DlrLift>();
            if (!lift) lift = hc.body.gameObject.AddComponent<DlrLift>();
            lift.Slam(speed);
        }

        public static void DragDown(HealthComponent hc, CharacterBody by, float speed)
        {
            if (!hc || !hc.body || !by || !NetworkServer.active) return;
            var lift = hc.body.GetComponent<DlrLift>();
            if (!lift) lift = hc.body.gameObject.AddComponent<DlrLift>();
            lift.Drag(by, speed);
        }

        /// <summary>
        /// Every DlrLift in the scene gets the release call with this body, so each one can let go
        /// of whatever it holds.
        /// </summary>
        public static void LetGo(CharacterBody by, float speed)
        {
            if (!by || !NetworkServer.active) return;
            foreach (var lift in UnityEngine.Object.FindObjectsOfType<DlrLift>())
                lift.Release(by, speed);
        }

        public static bool InAir(CharacterBody body)
        {
            var motor = body ? body.characterMotor : null;
            // A body still flagged as grounded counts as airborne while it rises faster than 1
            // unit per second, e.g. on the frame it jumps.
            return motor && (!motor.isGrounded || motor.velocity.y > 1f);
        }

        public static bool InCombo(CharacterBody body)
        {
            var rt = body ? body.GetComponent<HeroRuntime>() : null;
            // Only heroes with air dodges can combo. They must be airborne, or still inside the
            // ComboUntil window that is measured in Time.time.
            return rt && rt.Dodges > 0
                && ((body.characterMotor && !body.characterMotor.isGrounded) || Time.time < rt.ComboUntil);
        }

        // Dodges along the move input (or the aim when standing still) if a dodge is left and the body is free.
        public static bool TryDodge(CharacterBody body)
        {
            var rt = body ? body.GetComponent<HeroRuntime>() : null;
            if (!rt || !body.hasEffectiveAuthority || rt.DodgesLeft <= 0) return false;
            var machine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            // A dodge only starts from the plain movement state of the Body machine, so it never
            // cuts off a skill state running there.
            if (!machine || !(machine.state is EntityStates.GenericCharacterMain)) return false;
            var input = body.inputBank;
            var dir = input ? input.aimDirection : body.transform.forward;
            // Move input beats aim once its squared length passes 0.1. It is flattened to
            // horizontal, while the aim fallback keeps its vertical part.
            if (input && input.moveVector.sqrMagnitude > 0.1f)
            {
                dir = input.moveVector;
                dir.y = 0f;
            }
            machine.SetNextState(new DeadlockOfRain.States.BillyDodge { Dir = dir.normalized });
            return true;
        }
    }
}
