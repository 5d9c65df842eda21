/*
 * Turns the sheet's hero rows into playable survivors by cloning the vanilla Commando body for
 * each hero, swapping in the hero's model, applying sheet stats, capsule and camera, and giving
 * every sheet skill row its own SkillDef and SkillFamily. Build is the coroutine entry point: it
 * measures Commando, sets the model scale, scans the assembly for state types, then builds one
 * hero per frame. It records results in the static dictionaries and lists, which other code reads
 * afterwards. Released and ComingSoon are cached on first read, and LimitTo replaces the Released
 * cache, so any narrowing must happen before Build runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Object = UnityEngine.Object;
namespace DeadlockOfRain;
using DeadlockOfRain.Sheets;

// Builds the survivors from the heroes' sheet data: a body cloned from
// Commando, the hero's model, skills stocked from its sheet rows, and a
// SurvivorDef.
public static class Survivors
{
    /// <summary>
    /// Keyed by hero id; filled by Build only for heroes whose content loaded, so a released hero
    /// can be absent here.
    /// </summary>
    public static readonly Dictionary<string, GameObject> Bodies = new();
    public static readonly Dictionary<string, SurvivorDef> Defs = new();
    /// <summary>
    /// Keyed by skill row id; a later row with the same id replaces the earlier entry.
    /// </summary>
    public static readonly Dictionary<string, SkillDef> SkillDefs = new();

    // skill def -> its sheet row
    public static readonly Dictionary<SkillDef, SkillRow> RowOfSkill = new();
    /// <summary>
    /// Every family made in BuildBody, including families made for rows whose slot turns out to be
    /// unknown.
    /// </summary>
    public static readonly List<SkillFamily> Families = new();
    /// <summary>
    /// Every non-abstract EntityState subclass in this assembly, filled as a side effect of
    /// KindTypes.
    /// </summary>
    public static readonly List<Type> StateTypes = new();
    /// <summary>
    /// Language token -&gt; text, filled from hero, skill, passive and buff rows while building.
    /// </summary>
    public static readonly Dictionary<string, string> Tokens = new();

    // vanilla Commando's height -- heroes are scaled to this; measured from
    // its mesh, the capsule height when the mesh gives no sensible value
    public static float CommandoHeight;

    // inactive parent of every prefab built here
    private static GameObject holder;

    // name for type / asset names: "Haze", "Mo&Krill" -> "MoKrill"
    public static string CodeName(HeroRow hero) =>
        Regex.Replace(hero.DisplayName, "[^A-Za-z0-9]", "");

    // The heroes this release ships: those listed in heroes.txt (everything
    // the sheet has when there is no such file).
    public static HeroRow[] Released
    {
        // Blank lines and surrounding whitespace in heroes.txt are ignored, and the sheet's order
        // is kept rather than the file's. Ids in the file with no sheet row are dropped without a
        // message.
        get
        {
            if (released != null) return released;
            var file = Path.Combine(Plugin.PluginDir ?? "", "heroes.txt");
            if (!File.Exists(file))
                return released = HeroRow.All; // no list shipped: everything the sheet has
            var ids = new HashSet<string>(File.ReadAllLines(file)
                .Select(l => l.Trim()).Where(l => l.Length > 0));
            foreach (var h in HeroRow.All)
                if (!ids.Contains(h.Id))
                    Log.Info(h.DisplayName + ": not in this release (heroes.txt)");
            return released = HeroRow.All.Where(h => ids.Contains(h.Id)).ToArray();
        }
    }
    /// <summary>
    /// Null until Released is first read; LimitTo overwrites it.
    /// </summary>
    private static HeroRow[] released;

    // narrow the released heroes to the ones chosen in the hero picker
    public static void LimitTo(ICollection<string> ids)
    {
        // Released is read before it is replaced, so calling LimitTo twice can only shrink the set
        // further, never restore a hero.
        var gone = Released.Where(h => !ids.Contains(h.Id)).Select(h => h.DisplayName).ToList();
        if (gone.Count > 0)
            Log.Info("Not chosen in the hero picker (not read from Deadlock yet): "
                     + string.Join(", ", gone));
        released = Released.Where(h => ids.Contains(h.Id)).ToArray();
    }

    // Heroes listed in coming-soon.txt that are not released: shown as
    // missing heroes until they can be built.
    public static HeroRow[] ComingSoon
    {
        // The result is cached at first read, so it reflects Released as it stood then. A LimitTo
        // call made afterwards does not move a dropped hero into this list.
        get
        {
            if (comingSoon != null) return comingSoon;
            var file = Path.Combine(Plugin.PluginDir ?? "", "coming-soon.txt");
            if (!File.Exists(file))
                return comingSoon = new HeroRow[0];
            var ids = new HashSet<string>(File.ReadAllLines(file)
                .Select(l => l.Trim()).Where(l => l.Length > 0));
            return comingSoon = HeroRow.All.Where(h => ids.Contains(h.Id) && !Released.Contains(h)).ToArray();
        }
    }
    /// <summary>
    /// Null until ComingSoon is first read; an empty array when coming-soon.txt is absent.
    /// </summary>
    private static HeroRow[] comingSoon;

    /// <summary>
    /// Unity's null check covers both a null and a destroyed body, so either yields false rather
    /// than throwing.
    /// </summary>
    public static bool IsHero(CharacterBody? b, string id)
    {
        var d = b ? b.GetComponent<DeadlockHero>() : null;
        return d && d.HeroId == id;
    }

    /// <summary>
    /// Null for a body without a DeadlockHero component, as well as for a null or destroyed body.
    /// </summary>
    public static string? HeroOf(CharacterBody? b)
    {
        var d = b ? b.GetComponent<DeadlockHero>() : null;
        return d ? d.HeroId : null;
    }

    // kind attribute -> state type, scanned once
    static Dictionary<string, Type> kindTypes;

    /// <summary>
    /// Scans once per call. When two types carry the same kind, the one met later in the scan
    /// replaces the earlier one. StateTypes is appended to rather than cleared, so calling this
    /// again would list each state twice.
    /// </summary>
    static Dictionary<string, Type> KindTypes()
    {
        var dict = new Dictionary<string, Type>();
        foreach (var t in typeof(Survivors).Assembly.GetTypes())
        {
            if (t.GetCustomAttribute<KindAttribute>() is { } k)
                dict[k.Kind] = t;
            if (typeof(EntityState).IsAssignableFrom(t) && !t.IsAbstract)
                StateTypes.Add(t);
        }
        return dict;
    }

    // the state machine a kind runs on: most abilities run on the Weapon
    // machine, a few that move or occupy the whole body on the Body machine
    public static string MachineFor(string kind) =>
        kind is "dash_charge" or "dash_trail" or "ult_leap" or "phantom_strike"
            or "heavy_melee" or "burrow" or "ult_devil" or "goo_cube"
            or "banner_leap" or "storm_flight" or "bashdown" or "rising_ram" or "ult_chains"
            ? "Body" : "Weapon";

    // whether the body's hero takes no fall damage (from the sheet)
    public static bool NoFallDamage(CharacterBody? b) =>
        Sheet.Hero(HeroOf(b))?.NoFallDamage ?? false;

    /// <summary>
    /// Returns null for every kind until Build has filled kindTypes, and for any kind with no
    /// attributed type.
    /// </summary>
    public static Type? StateFor(string kind) =>
        kindTypes != null && kindTypes.TryGetValue(kind, out var t) ? t : null;

    /// <summary>
    /// Runs as a coroutine, spreading the work over frames. Equipment and Net are built only after
    /// every hero has been handled, so they run after Bodies and Defs are complete.
    /// </summary>
    public static IEnumerator Build()
    {
        holder = new GameObject("DeadlockOfRainPrefabs");
        // The holder is inactive, so clones parented to it stay inactive and act as prefabs rather
        // than live objects in the scene.
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        var commando = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion();
        var smr = commando.GetComponent<ModelLocator>().modelTransform.GetComponentInChildren<SkinnedMeshRenderer>(true);
        ModelBuilder.Template = Addressables.LoadAssetAsync<Material>("RoR2/Base/Commando/matCommandoDualies.mat").WaitForCompletion();
        Log.Info("hero material template: " + (ModelBuilder.Template ? ModelBuilder.Template.shader.name : "none"));

        // Commando's real height, from its mesh; its capsule when the mesh is implausible
        var commandoCap = commando.GetComponent<CapsuleCollider>();
        // Mesh height is bounds height times the renderer's world Y scale.
        var meshHeight = 0f;
        if (smr && smr.sharedMesh)
            meshHeight = smr.sharedMesh.bounds.size.y * smr.transform.lossyScale.y;
        // Only a value strictly between 1 and 3 m is trusted. For example, 1.8 is used as is,
        // while 0.018 or 0 (no mesh) falls back to the capsule height.
        CommandoHeight = meshHeight > 1f && meshHeight < 3f ? meshHeight : commandoCap.height;
        var haze = Sheet.Hero("haze");
        // Haze's sheet height is the reference for every hero. For example, CommandoHeight 1.8 and
        // SourceHeight 1.5 give a global scale of 1.2.
        ModelBuilder.GlobalScale = CommandoHeight / haze.SourceHeight;
        Log.Info($"Commando height {CommandoHeight:F3} m (mesh {meshHeight:F3}, capsule {commandoCap.height:F3}); Deadlock->RoR2 scale {ModelBuilder.GlobalScale:F4}");

        // Kept in a local as well as the static, and passed on explicitly to BuildBody and
        // MakeSkillDef.
        var kinds = kindTypes = KindTypes();
        Buffs.Create();
        Fx.Preload();
        // Yields one frame after the shared setup and before any hero is built.
        yield return null;

        foreach (var hero in ComingSoon)
            MissingHeroes.Add(commando, holder.transform, hero, null);

        FirstRun.BuildBegin(Released.Length);
        foreach (var hero in Released)
        {
            FirstRun.BuildHero(hero.DisplayName);
            // give each hero a frame of its own
            var heroFrame = Time.frameCount;
            while (Time.frameCount == heroFrame) yield return null;
            // A hero already recorded in DeadlockCache.Failed is not loaded again. Otherwise a
            // null result from LoadHero also counts as a failure.
            if (DeadlockCache.Failed.ContainsKey(hero.Id) || DeadlockCache.LoadHero(hero.Id) == null)
            {
                var why = DeadlockCache.Failed.TryGetValue(hero.Id, out var b) ? b
                    : "no Deadlock content for it";
                Log.Error("hero " + hero.Id + " skipped: Deadlock could not be read for it (" + why + ")");
                MissingHeroes.Add(commando, holder.transform, hero, why); // shown in-game, never hidden
                FirstRun.BuildHeroDone(hero.DisplayName, why);
                continue;
            }
            // BuildBody must run before the SurvivorDef below is made, because the def references
            // the body and the body's skills register their tokens.
            var body = BuildBody(commando, hero, kinds);
            Bodies[hero.Id] = body;
            var display = ModelBuilder.Build(hero, true, null);
            display.transform.SetParent(holder.transform, false);
            // Display and body models are both built by ModelBuilder.Build; the boolean selects
            // the display variant here.
            display.name = "Deadlock" + CodeName(hero) + "Display";

            // the survivor's own def mirrors the vanilla ones: portrait,
            // loadout UI and ending screen all read these
            var def = ScriptableObject.CreateInstance<SurvivorDef>();
            // Both names come from CodeName, so heroes whose display names differ only in
            // punctuation or spaces get the same asset name.
            def.name = "Deadlock" + CodeName(hero);
            def.cachedName = "Deadlock" + CodeName(hero);
            def.bodyPrefab = body;
            def.displayPrefab = display;
            def.displayNameToken = Sheet.Token("name", hero.Id);
            def.descriptionToken = Sheet.Token("desc", hero.Id);
            def.outroFlavorToken = Sheet.Token("outro", hero.Id);
            def.mainEndingEscapeFailureFlavorToken = Sheet.Token("fail", hero.Id);
            def.primaryColor = Sheet.Color(hero.PrimaryColor);
            def.desiredSortPosition = hero.SortPosition;
            Defs[hero.Id] = def;
            // Adds the hero's name, subtitle, outro, failure and description texts under the same
            // token keys the def uses above.
            AddTokens(hero);
            Log.Info($"Built survivor {hero.DisplayName} ({FirstRun.HeroSeconds:F1} s)");
            FirstRun.BuildHeroDone(hero.DisplayName, null);
        }

        Equipment.Build(holder.transform);
        Net.Build(holder.transform);
    }

    /// <summary>
    /// Returns an inactive clone of Commando under the holder, carrying the hero's model, stats,
    /// capsule, camera, skills and a DeadlockHero identity.
    /// </summary>
    static GameObject BuildBody(GameObject commando, HeroRow hero, Dictionary<string, Type> kinds)
    {
        var body = Object.Instantiate(commando, holder.transform);
        body.name = "Deadlock" + CodeName(hero) + "Body";
        // Instantiate clones Commando's fixed asset id; RoR2 spawns every body from
        // NetworkIdentity.m_AssetId, so all heroes would spawn one shared body type.
        // Give each hero its own id, derived from the name.
        var ni = body.GetComponent<NetworkIdentity>();
        if (ni)
        {
            // The MD5 of "DeadlockOfRain." plus the body name is written as 32 lowercase hex
            // digits and parsed as the asset id. The same name always gives the same id, so every
            // machine derives the same one.
            var bytes = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("DeadlockOfRain." + body.name));
            AccessTools.Field(typeof(NetworkIdentity), "m_AssetId")
                .SetValue(ni, NetworkHash128.Parse(BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant()));
        }

        var ml = body.GetComponent<ModelLocator>();
        var commandoModel = ml.modelTransform;
        // The new model is parented where Commando's model sat; the model's own parent is the
        // fallback when there is no model base.
        var holderT = ml.modelBaseTransform ? ml.modelBaseTransform : commandoModel.parent;

        // the hero's character model replaces Commando's
        var model = ModelBuilder.Build(hero, false, null);
        model.transform.SetParent(holderT, false);
        model.transform.localPosition = commandoModel.localPosition;
        model.transform.localRotation = Quaternion.identity;
        // Commando's model is destroyed immediately, and the locator's private field is then
        // pointed at the new model. Without that second step the locator would keep a reference to
        // the destroyed transform.
        Object.DestroyImmediate(commandoModel.gameObject);
        AccessTools.Field(typeof(ModelLocator), "_modelTransform").SetValue(ml, model.transform);

        var cb = body.GetComponent<CharacterBody>();
        var hc = body.GetComponent<HealthComponent>();
        // The new model's CharacterModel and every HurtBox, inactive ones included, are linked to
        // this body's components so hits reach this body's health.
        model.GetComponent<CharacterModel>().body = cb;
        foreach (var hb in model.GetComponentsInChildren<HurtBox>(true)) hb.healthComponent = hc;

        var dir = body.GetComponent<CharacterDirection>();
        // Cleared because the animator it referenced belonged to Commando's destroyed model.
        if (dir) dir.modelAnimator = null;

        // Commando's aim animators do not fit the hero's model
        foreach (var aa in body.GetComponentsInChildren<AimAnimator>(true))
            Object.DestroyImmediate(aa);

        // ---- identity & sheet-driven stats ----
        var st = Sheet.Stats(hero.Id);
        cb.baseNameToken = Sheet.Token("name", hero.Id);
        cb.subtitleNameToken = Sheet.Token("subtitle", hero.Id);
        cb.portraitIcon = DeadlockCache.Image(hero.ImageSmall);
        cb.bodyColor = Sheet.Color(hero.PrimaryColor);
        cb.baseMaxHealth = st.BaseMaxHealth;
        cb.levelMaxHealth = st.LevelMaxHealth;
        cb.baseRegen = st.BaseRegen;
        cb.levelRegen = st.LevelRegen;
        cb.baseDamage = st.BaseDamage;
        cb.levelDamage = st.LevelDamage;
        cb.baseArmor = st.BaseArmor;
        cb.levelArmor = st.LevelArmor;
        cb.baseAttackSpeed = st.BaseAttackSpeed;
        cb.levelAttackSpeed = st.LevelAttackSpeed;
        cb.baseCrit = st.BaseCrit;
        cb.levelCrit = st.LevelCrit;
        cb.baseMoveSpeed = st.BaseMoveSpeed;
        // Move speed, jump power and shield do not grow with level, whatever the sheet holds.
        cb.levelMoveSpeed = 0f;
        cb.baseJumpPower = st.BaseJumpPower;
        cb.levelJumpPower = 0f;
        // The sheet value is cast to int, so a fractional jump count is truncated toward zero.
        cb.baseJumpCount = (int)st.BaseJumpCount;
        cb.baseAcceleration = st.BaseAcceleration;
        cb.baseMaxShield = st.BaseMaxShield;
        cb.levelMaxShield = 0f;
        cb.sprintingSpeedMultiplier = st.SprintingSpeedMultiplier;
        if (hero.NoFallDamage) cb.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;

        // ---- proportions: Commando's capsule scaled by the hero's size,
        // or a vanilla body's capsule when the hero names one
        var cap = body.GetComponent<CapsuleCollider>();
        // These start as Commando's capsule scaled by the hero's factors; a named vanilla body's
        // capsule then replaces all three values unscaled.
        var cmHeight = cap.height * hero.HeightScale;
        var cmRadius = cap.radius * hero.WidthScale;
        var cmY = cap.center.y * hero.HeightScale;
        var from = VanillaBody(hero.CapsuleFrom);
        var capSrc = from ? from.GetComponent<CapsuleCollider>() : null;
        if (capSrc) { cmHeight = capSrc.height; cmRadius = capSrc.radius; cmY = capSrc.center.y; }
        cap.height = cmHeight;
        // The radius is capped at half the height. For example, height 1.5 with radius 1.0 becomes
        // radius 0.75.
        cap.radius = Mathf.Min(cmRadius, cmHeight * 0.5f);
        cap.center = new Vector3(0f, cmY, 0f);

        var motor = body.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
        if (motor)
        {
            // The motor's capsule fields are set through reflection to the same height, capped
            // radius and offset as the collider, so the two stay in step.
            AccessTools.Field(typeof(KinematicCharacterController.KinematicCharacterMotor), "CapsuleHeight").SetValue(motor, cmHeight);
            AccessTools.Field(typeof(KinematicCharacterController.KinematicCharacterMotor), "CapsuleRadius").SetValue(motor, Mathf.Min(cmRadius, cmHeight * 0.5f));
            AccessTools.Field(typeof(KinematicCharacterController.KinematicCharacterMotor), "CapsuleYOffset").SetValue(motor, cmY);
        }
        // Only the aim origin's Y is scaled. For example, a local Y of 1.0 with HeightScale 1.2
        // becomes 1.2, and X and Z are unchanged.
        if (cb.aimOriginTransform)
            cb.aimOriginTransform.localPosition = Vector3.Scale(cb.aimOriginTransform.localPosition,
                new Vector3(1f, hero.HeightScale, 1f));

        // ---- camera: cloned from a vanilla body's camera when the hero names
        // one, otherwise Commando's scaled to the hero's height
        var cam = body.GetComponent<CameraTargetParams>();
        var camFrom = VanillaBody(hero.CameraFrom);
        var camSrc = camFrom ? camFrom.GetComponent<CameraTargetParams>() : null;
        // Nothing changes when the body has no CameraTargetParams, or when neither source has
        // camera params.
        if (cam && (((camSrc && camSrc.cameraParams) || cam.cameraParams)))
        {
            // A copy is edited, so the Commando or vanilla camera asset it came from is left
            // unchanged.
            var ccp = Object.Instantiate(camSrc && camSrc.cameraParams ? camSrc.cameraParams : cam.cameraParams);
            ccp.name = "ccpDeadlock" + hero.DisplayName;
            var pd = ccp.data;
            if (!camSrc)
            {
                // Only the Commando-based camera is scaled by height, and only partly. For
                // example, HeightScale 1.5 gives Lerp(1, 1.5, 0.8) = 1.4 for the camera position,
                // while the pivot offset takes the full 1.5.
                pd.idealLocalCameraPos.value *= Mathf.Lerp(1f, hero.HeightScale, 0.8f);
                pd.pivotVerticalOffset.value *= hero.HeightScale;
            }
            // the hero's own framing: scaled, then shifted to the right
            var ply = pd.idealLocalCameraPos.value;
            // Applied to either source camera. Vector3 is a struct, so the edited value is
            // assigned back on the following lines.
            ply *= hero.CameraScale;
            ply.x += hero.CameraRight;
            pd.idealLocalCameraPos.value = ply;
            ccp.data = pd;
            cam.cameraParams = ccp;
        }

        // ---- misc ----
        var interactor = body.GetComponent<Interactor>();
        // InteractRange is a multiplier on Commando's distance, so 1 leaves it unchanged.
        if (interactor) interactor.maxInteractionDistance *= hero.InteractRange;

        // ---- skills from the sheet ----
        var sl = body.GetComponent<SkillLocator>();
        // The family field is private, so each slot's family is assigned through reflection.
        var fFamily = AccessTools.Field(typeof(GenericSkill), "_skillFamily");
        foreach (var row in Sheet.SkillsOf(hero.Id))
        {
            if (row.Slot == "equipment") continue; // granted as equipment
            var def = MakeSkillDef(row, kinds);
            // Each row gets a family with exactly one variant, so the loadout offers no
            // alternatives.
            var fam = ScriptableObject.CreateInstance<SkillFamily>();
            fam.name = "sfDeadlock_" + row.Id;
            fam.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new(def.skillNameToken, false, null) } };
            Families.Add(fam);
            GenericSkill gs;
            switch (row.Slot)
            {
                case "primary": gs = sl.primary; break;
                case "secondary": gs = sl.secondary; break;
                case "utility": gs = sl.utility; break;
                case "special": gs = sl.special; break;
                // The SkillDef and family for this row are already registered in SkillDefs,
                // RowOfSkill and Families, but no slot receives them.
                default: Log.Error("skill " + row.Id + ": unknown slot " + row.Slot); continue;
            }
            fFamily.SetValue(gs, fam);
        }

        // the hero's own passive; disabled when the sheet names it "none"
        var ps = sl.passiveSkill;
        // Any name other than the literal "none" enables the passive, an empty name included.
        ps.enabled = hero.PassiveName != "none";
        if (ps.enabled)
        {
            ps.skillNameToken = Sheet.Token("passive", hero.Id);
            ps.skillDescriptionToken = Sheet.Token("passivedesc", hero.Id);
            ps.icon = DeadlockCache.Sprite(hero.PassiveIcon);
            ps.keywordToken = null;
            Tokens[ps.skillNameToken] = hero.PassiveName;
            Tokens[ps.skillDescriptionToken] = hero.PassiveDescription;
        }
        // The edited passive is stored back on the locator.
        sl.passiveSkill = ps;

        var identity = body.AddComponent<DeadlockHero>();
        identity.HeroId = hero.Id;
        // DeadlockHero is what IsHero and HeroOf read; the identity is set before the body is
        // returned and stored in Bodies.
        body.AddComponent<HeroRuntime>();
        return body;
    }

    /// <summary>
    /// Builds one skill's def from its row and records it in SkillDefs, RowOfSkill and Tokens.
    /// </summary>
    static SkillDef MakeSkillDef(SkillRow row, Dictionary<string, Type> kinds)
    {
        var def = ScriptableObject.CreateInstance<SkillDef>();
        def.name = "sdDeadlock_" + row.Id;
        def.skillName = "Deadlock_" + row.Id;
        def.skillNameToken = Sheet.Token("skill", row.Id);
        def.skillDescriptionToken = Sheet.Token("skilldesc", row.Id);
        def.icon = DeadlockCache.Sprite(row.Icon);
        // An unknown kind does not stop the build: the skill gets the Idle state and an error is
        // logged.
        if (!kinds.TryGetValue(row.Kind, out var type)) { Log.Error("no state for kind " + row.Kind); type = typeof(Idle); }
        def.activationState = new SerializableEntityStateType(type);
        def.activationStateMachineName = MachineFor(row.Kind);
        bool primary = row.Slot == "primary", special = row.Slot == "special";
        // Primaries can be interrupted by anything, specials only by priority skills, and the rest
        // by ordinary skills.
        def.interruptPriority = primary ? InterruptPriority.Any : special ? InterruptPriority.PrioritySkill : InterruptPriority.Skill;
        // Primaries never recharge and, below, consume no stock, so they can fire without limit.
        def.baseRechargeInterval = primary ? 0f : row.Cooldown;
        // Deadlock Stocks -> RoR2 stock pool (charge count)
        def.baseMaxStock = (int)Mathf.Max(1f, row.Stocks);
        def.rechargeStock = 1;
        def.requiredStock = 1;
        def.stockToConsume = primary ? 0 : 1;
        def.fullRestockOnAssign = true;
        def.isCombatSkill = true;
        // Only the primary fires again while its key is held; every other skill needs a fresh
        // press.
        def.mustKeyPress = !primary;
        // dashes, burrowing and the smoke self-buff keep sprinting; everything else cancels it
        bool itself = row.Kind.StartsWith("dash") || row.Kind == "burrow" || (row.Kind == "self_buff" && row.Buff == "smoke");
        def.cancelSprintingOnActivation = !itself;
        def.canceledFromSprinting = false;
        def.hideCooldown = false;
        // Stock counts are shown for all slots except the primary.
        def.hideStockCount = primary;
        // cooldown starts when the ability ends, where the sheet says so
        def.beginSkillCooldownOnSkillEnd = row.CooldownOnEnd;
        SkillDefs[row.Id] = def;
        RowOfSkill[def] = row;
        Tokens[def.skillNameToken] = row.Name;
        Tokens[def.skillDescriptionToken] = row.Description;
        return def;
    }

    /// <summary>
    /// Fills the hero-level tokens. The description lists one line per sheet skill, with any slot
    /// other than the four named ones, equipment included, labelled as the Q equipment.
    /// </summary>
    static void AddTokens(HeroRow hero)
    {
        Tokens[Sheet.Token("name", hero.Id)] = hero.DisplayName;
        Tokens[Sheet.Token("subtitle", hero.Id)] = hero.Subtitle;
        Tokens[Sheet.Token("outro", hero.Id)] = "..and so " + hero.DisplayName + " left, the contract fulfilled.";
        Tokens[Sheet.Token("fail", hero.Id)] = "..and so " + hero.DisplayName + " vanished into the storm.";
        var desc = new StringBuilder();
        desc.Append(hero.Lore).Append("\n\n");
        foreach (var row in Sheet.SkillsOf(hero.Id))
        {
            var key = row.Slot == "primary" ? "M1" : row.Slot == "secondary" ? "M2"
                : row.Slot == "utility" ? "Shift" : row.Slot == "special" ? "R" : "Q (Ultimate equipment)";
            desc.Append("< ! > <style=cIsUtility>").Append(key).Append(" - ").Append(row.Name).Append("</style>\n");
        }
        desc.Append("\n<style=cIsUtility>You start every run holding your Deadlock ultimate as equipment (Q, 120s). Swap it for another and it stays on the ground for anyone to take.</style>");
        Tokens[Sheet.Token("desc", hero.Id)] = desc.ToString();
        // Every buff's token is written again for each hero, with the same values each time.
        foreach (var bu in BuffRow.All)
            Tokens[Sheet.Token("buff", bu.Id)] = bu.Name;
    }

    /// <summary>
    /// Builds the path from the body name. For example, "CrocoBody" gives
    /// "RoR2/Base/Croco/CrocoBody.prefab", and every "Body" in the name is removed for the folder.
    /// A failed load is logged as a warning and returns null, so the caller falls back to Commando.
    /// </summary>
    static GameObject? VanillaBody(string name)
    {
        if (string.IsNullOrEmpty(name) || name == "none") return null;
        try
        {
            var bodyH = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/" + name.Replace("Body", "") + "/" + name + ".prefab");
            return bodyH.WaitForCompletion();
        }
        catch (Exception e)
        {
            Log.Warn("vanilla body " + name + ": " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Null for a slot with no skill def, or one whose def was not made by MakeSkillDef.
    /// </summary>
    public static SkillRow? RowFor(GenericSkill gs) =>
        gs && gs.skillDef && RowOfSkill.TryGetValue(gs.skillDef, out var row) ? row : null;
}
