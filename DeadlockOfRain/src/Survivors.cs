/*
 * Turns Deadlock hero rows from the sheets into playable survivor prefabs by cloning the Commando
 * body and replacing its model, stats, collider, camera, interaction range and skill families. The
 * heroes to build are resolved lazily and cached, from LocalHero or from text files beside the
 * plugin, and LimitTo can narrow that list before Build runs. Build is a coroutine that spreads
 * the work over frames and fills the static tables (bodies, survivor defs, skill defs, families,
 * language tokens) that later registration reads. At runtime, the lookup helpers map a
 * CharacterBody to its hero id through the DeadlockHero component, and a GenericSkill back to its
 * sheet row through RowOfSkill.
 */
using EntityStates;
using HarmonyLib;
using KinematicCharacterController;
using RoR2;
using RoR2.Skills;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace DeadlockOfRain
{
    public static class Survivors
    {
        /// <summary>
        /// Keyed by hero id and filled only by Build, so a hero that was skipped because its
        /// Deadlock content could not be read has no entry here or in Defs.
        /// </summary>
        public static readonly Dictionary<string, GameObject> Bodies = new Dictionary<string, GameObject>();
        public static readonly Dictionary<string, SurvivorDef> Defs = new Dictionary<string, SurvivorDef>();
        /// <summary>
        /// Keyed by skill row id; RowOfSkill is the reverse map from each created SkillDef to its
        /// row, and RowFor reads it.
        /// </summary>
        public static readonly Dictionary<string, SkillDef> SkillDefs = new Dictionary<string, SkillDef>();
        public static readonly Dictionary<SkillDef, Sheets.SkillRow> RowOfSkill = new Dictionary<SkillDef, Sheets.SkillRow>();
        /// <summary>
        /// One family per non-equipment skill row. A row with an unknown slot still gets its family
        /// added here before the slot switch rejects it.
        /// </summary>
        public static readonly List<SkillFamily> Families = new List<SkillFamily>();
        /// <summary>
        /// Appended to by KindTypes and never cleared: each concrete EntityState subtype found in
        /// this assembly.
        /// </summary>
        public static readonly List<Type> StateTypes = new List<Type>();
        /// <summary>
        /// Token key to English text, written by MakeSkillDef, the passive block in BuildBody and
        /// AddTokens; a later write with the same key replaces the earlier text.
        /// </summary>
        public static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();

        /// <summary>
        /// Stays zero until Build has measured the Commando template.
        /// </summary>
        public static float CommandoHeight;

        private static GameObject holder;
        /// <summary>
        /// Null until Released is first read; LimitTo replaces it afterwards.
        /// </summary>
        private static Sheets.HeroRow[] released;

        public static Sheets.HeroRow[] Released
        {
            // Resolution order: LocalHero.Heroes if set, then heroes.txt, then every sheet row not
            // marked LocalOnly. The first result is cached, so later file edits are not seen.
            get
            {
                if (released != null) return released;
                // This branch filters only by id, so a LocalOnly hero listed in LocalHero.Heroes
                // is still included.
                if (LocalHero.Heroes != null)
                    return released = Sheets.HeroRow.All.Where(h => LocalHero.Heroes.Contains(h.Id)).ToArray();
                // With no plugin directory the path is just "heroes.txt", which resolves against
                // the process working directory.
                string path = Path.Combine(Plugin.PluginDir ?? "", "heroes.txt");
                if (!File.Exists(path))
                    return released = Sheets.HeroRow.All.Where(h => !h.LocalOnly).ToArray();
                // Lines are trimmed and blank lines dropped, so "  haze  " matches id "haze", and
                // repeated lines collapse into one entry.
                HashSet<string> ids = new HashSet<string>(File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0));
                foreach (Sheets.HeroRow hero in Sheets.HeroRow.All)
                {
                    // Only heroes missing from the file are logged. A LocalOnly hero that is
                    // listed is not logged, but it is still dropped on the next line.
                    if (!ids.Contains(hero.Id)) Log.Info(hero.DisplayName + ": not in this release (heroes.txt)");
                }
                // The result keeps the sheet order of HeroRow.All, not the order of the file.
                return released = Sheets.HeroRow.All.Where(h => ids.Contains(h.Id) && !h.LocalOnly).ToArray();
            }
        }

        /// <summary>
        /// Removes every character outside ASCII letters and digits, e.g. "Hero 2.0" becomes
        /// "Hero20"; prefab, display and SurvivorDef names are all built from this.
        /// </summary>
        public static string CodeName(Sheets.HeroRow hero)
        {
            return Regex.Replace(hero.DisplayName, "[^A-Za-z0-9]", "");
        }

        private static Sheets.HeroRow[] comingSoon;

        public static Sheets.HeroRow[] ComingSoon
        {
            // Holds heroes that are listed as coming soon but not released, plus teaser-only
            // entries from the file.
            get
            {
                // Released is read when this list is first computed, so a LimitTo call made
                // afterwards does not move the cut heroes into this list.
                if (comingSoon != null) return comingSoon;
                // The LocalHero branch adds no teaser rows; only the file branch does.
                if (LocalHero.ComingSoon != null)
                    return comingSoon = Sheets.HeroRow.All.Where(h => LocalHero.ComingSoon.Contains(h.Id) && !Released.Contains(h)).ToArray();
                string path = Path.Combine(Plugin.PluginDir ?? "", "coming-soon.txt");
                if (!File.Exists(path)) return comingSoon = new Sheets.HeroRow[0];
                HashSet<string> ids = new HashSet<string>(File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0));
                // A teaser is used only when no full HeroRow has the same id. It becomes a minimal
                // HeroRow carrying just id, name, small image and sort position, and every other
                // field keeps its default.
                IEnumerable<Sheets.HeroRow> teasers = Sheets.TeaserRow.All
                    .Where(t => ids.Contains(t.Id) && !Sheets.HeroRow.All.Any(h => h.Id == t.Id))
                    .Select(t => new Sheets.HeroRow { Id = t.Id, DisplayName = t.DisplayName, ImageSmall = t.ImageSmall, SortPosition = t.SortPosition });
                // Listed sheet heroes that are not released come first, followed by the teasers.
                return comingSoon = Sheets.HeroRow.All.Where(h => ids.Contains(h.Id) && !Released.Contains(h)).Concat(teasers).ToArray();
            }
        }

        /// <summary>
        /// Must run before Build to change what gets built, since Build iterates Released. Ids that
        /// are not already in Released are never added.
        /// </summary>
        public static void LimitTo(ICollection<string> ids)
        {
            // Reading Released here forces its lazy resolution, so the limit applies to the fully
            // resolved list.
            List<string> cut = Released.Where(h => !ids.Contains(h.Id)).Select(h => h.DisplayName).ToList();
            if (cut.Count > 0) Log.Info("Not chosen in the hero picker (not read from Deadlock yet): " + string.Join(", ", cut));
            released = Released.Where(h => ids.Contains(h.Id)).ToArray();
        }

        /// <summary>
        /// Null before Build has created the holder.
        /// </summary>
        public static Transform Holder => holder ? holder.transform : null;
        public static bool IsHero(CharacterBody b, string id)
        {
            // False for a null body or for a body that has no DeadlockHero component.
            DeadlockHero h = b ? b.GetComponent<DeadlockHero>() : null;
            return h && h.HeroId == id;
        }

        public static string HeroOf(CharacterBody b)
        {
            // Returns null for non-Deadlock bodies; the Unity null comparison also treats a
            // destroyed component as null.
            DeadlockHero h = b ? b.GetComponent<DeadlockHero>() : null;
            return h == null ? null : h.HeroId;
        }

        // Skill-kind i sheeten -> den staten som gir effekten, funnet med atributten på klassen.
        private static Dictionary<string, Type> kindTypes;

        /// <summary>
        /// Scans every type in this assembly once. When two types carry the same Kind value, the
        /// one enumerated last wins, because the dictionary entry is overwritten.
        /// </summary>
        private static Dictionary<string, Type> KindTypes()
        {
            Dictionary<string, Type> kinds = new Dictionary<string, Type>();
            foreach (Type type in typeof(Survivors).Assembly.GetTypes())
            {
                KindAttribute kind = (KindAttribute)Attribute.GetCustomAttribute(type, typeof(KindAttribute));
                if (kind != null) kinds[kind.Kind] = type;
                // This check is independent of the attribute, so state types without a
                // KindAttribute are collected too.
                if (typeof(EntityState).IsAssignableFrom(type) && !type.IsAbstract) StateTypes.Add(type);
            }
            return kinds;
        }

        public static string MachineFor(string kind)
        {
            // Picks the EntityStateMachine name that a skill's activation state runs on. The
            // listed kinds use "Body"; any other value, including an unknown kind or null, falls
            // to "Weapon".
            switch (kind)
            {
                case "dash_charge":
                case "dash_trail":
                case "ult_leap":
                case "phantom_strike":
                case "heavy_melee":
                case "burrow":
                case "ult_devil":
                case "goo_cube":
                case "banner_leap":
                case "storm_flight":
                case "bashdown":
                case "rising_ram":
                case "ult_chains":
                case "bat_blink":
                case "nox_stream":
                case "ult_mist":
                case "flying_cloak":
                case "satchel":
                case "ult_frog":
                case "ult_reanimation":
                    return "Body";
                default:
                    return "Weapon";
            }
        }

        public static bool NoFallDamage(CharacterBody b)
        {
            // The null-conditional makes a missing hero row read as false.
            return Sheet.Hero(HeroOf(b))?.NoFallDamage ?? false;
        }

        /// <summary>skill.kind -> EntityState-typen.</summary>
        public static Type StateFor(string kind)
        {
            // Returns null until Build has assigned kindTypes, and also for any kind that has no
            // state class.
            return kindTypes != null && kindTypes.TryGetValue(kind, out Type t) ? t : null;
        }

        public static IEnumerator Build()
        {
            // The holder is inactive, so prefabs parented under it stay inactive.
            // DontDestroyOnLoad keeps it alive across scene loads.
            holder = new GameObject("DeadlockOfRainPrefabs");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            Log.Info("loading the Commando template...");
            float started = Time.realtimeSinceStartup;
            // Both loads start before the wait, so they run at the same time; the loop checks once
            // per frame until both are done.
            AsyncOperationHandle<GameObject> bodyLoad = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab");
            AsyncOperationHandle<Material> materialLoad = Addressables.LoadAssetAsync<Material>("RoR2/Base/Commando/matCommandoDualies.mat");
            while (!bodyLoad.IsDone || !materialLoad.IsDone) yield return null;

            float took = Time.realtimeSinceStartup - started;
            // A load longer than ten seconds is logged as a warning instead of info.
            if (took > 10f) Log.Warn(string.Format("the Commando template took {0:F1} s to load", took));
            else Log.Info(string.Format("Commando template loaded ({0:F1} s)", took));

            GameObject commando = bodyLoad.Result;
            // The true argument includes inactive children when searching the model for its
            // skinned mesh.
            SkinnedMeshRenderer renderer = commando.GetComponent<ModelLocator>().modelTransform.GetComponentInChildren<SkinnedMeshRenderer>(true);
            ModelBuilder.Template = materialLoad.Result;
            Log.Info("hero material template: " + (ModelBuilder.Template ? ModelBuilder.Template.shader.name : "none"));
            CapsuleCollider capsule = commando.GetComponent<CapsuleCollider>();
            float meshHeight = 0f;
            // Mesh height is bounds height times world Y scale, e.g. 1.2 × 1.5 = 1.8 m.
            if (renderer && renderer.sharedMesh)
                meshHeight = renderer.sharedMesh.bounds.size.y * renderer.transform.lossyScale.y;
            // Only a mesh height strictly between 1 and 3 m is trusted; otherwise, for example 0
            // when no renderer was found, the capsule height is used.
            CommandoHeight = meshHeight > 1f && meshHeight < 3f ? meshHeight : capsule.height;
            // Needs a sheet row for "haze". Every model is scaled by CommandoHeight over that
            // row's SourceHeight, e.g. 1.8 / 90 = 0.02.
            Sheets.HeroRow reference = Sheet.Hero("haze");
            ModelBuilder.GlobalScale = CommandoHeight / reference.SourceHeight;
            Log.Info(string.Format("Commando height {0:F3} m (mesh {1:F3}, capsule {2:F3}); Deadlock->RoR2 scale {3:F4}", CommandoHeight, meshHeight, capsule.height, ModelBuilder.GlobalScale));

            // From here on StateFor works, since kindTypes is set here and StateTypes is filled in
            // the same scan.
            Dictionary<string, Type> kinds = kindTypes = KindTypes();
            Buffs.Create();
            IEnumerator preload = Fx.Preload();
            while (preload.MoveNext()) yield return preload.Current;

            // Each coming-soon hero gets a placeholder entry with a null reason.
            foreach (Sheets.HeroRow soon in ComingSoon)
                MissingHeroes.Add(commando, holder.transform, soon, null);

            FirstRun.BuildBegin(Released.Length);
            foreach (Sheets.HeroRow hero in Released)
            {
                FirstRun.BuildHero(hero.DisplayName);
                // Waits one frame before each hero, so every hero's build starts on a new frame.
                int frame = Time.frameCount;
                while (Time.frameCount == frame) yield return null;

                // Short-circuits: LoadHero is not called again for a hero already recorded in
                // Failed.
                if (DeadlockCache.Failed.ContainsKey(hero.Id) || DeadlockCache.LoadHero(hero.Id) == null)
                {
                    string reason = DeadlockCache.Failed.TryGetValue(hero.Id, out string failure) ? failure : "no Deadlock content for it";
                    Log.Error("hero " + hero.Id + " skipped: Deadlock could not be read for it (" + reason + ")");
                    // A skipped hero gets a placeholder carrying the reason, and it gets no body,
                    // no SurvivorDef and no tokens.
                    MissingHeroes.Add(commando, holder.transform, hero, reason);
                    FirstRun.BuildHeroDone(hero.DisplayName, reason);
                    continue;
                }

                GameObject body = BuildBody(commando, hero, kinds);
                Bodies[hero.Id] = body;
                // The display model is built separately from the body model, with true as the
                // second argument, and sits under the inactive holder.
                GameObject display = ModelBuilder.Build(hero, true, null);
                display.transform.SetParent(holder.transform, false);
                display.name = "Deadlock" + CodeName(hero) + "Display";

                SurvivorDef def = ScriptableObject.CreateInstance<SurvivorDef>();
                def.name = "Deadlock" + CodeName(hero);
                def.cachedName = "Deadlock" + CodeName(hero);
                def.bodyPrefab = body;
                def.displayPrefab = display;
                // These token keys get their text in AddTokens below, under the same Sheet.Token
                // keys.
                def.displayNameToken = Sheet.Token("name", hero.Id);
                def.descriptionToken = Sheet.Token("desc", hero.Id);
                def.outroFlavorToken = Sheet.Token("outro", hero.Id);
                def.mainEndingEscapeFailureFlavorToken = Sheet.Token("fail", hero.Id);
                def.primaryColor = Sheet.Color(hero.PrimaryColor);
                def.desiredSortPosition = hero.SortPosition;
                Defs[hero.Id] = def;
                AddTokens(hero);
                Log.Info(string.Format("Built survivor {0} ({1:F1} s)", hero.DisplayName, FirstRun.HeroSeconds));
                FirstRun.BuildHeroDone(hero.DisplayName, null);
            }

            // Equipment and networking objects are built only after every hero has been handled,
            // and they are parented under the same holder.
            Equipment.Build(holder.transform);
            Net.Build(holder.transform);
        }

        private static GameObject BuildBody(GameObject commando, Sheets.HeroRow hero, Dictionary<string, Type> kinds)
        {
            // The clone inherits every Commando component; the steps below overwrite the ones that
            // differ.
            GameObject body = UnityEngine.Object.Instantiate(commando, holder.transform);
            body.name = "Deadlock" + CodeName(hero) + "Body";

            NetworkIdentity identity = body.GetComponent<NetworkIdentity>();
            if (identity)
            {
                // The asset id is the lowercase hex MD5 of "DeadlockOfRain." plus the body name,
                // so the same name always yields the same network asset id, and each name gets its
                // own id instead of the one copied from Commando.
                string hash = BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("DeadlockOfRain." + body.name))).Replace("-", "").ToLowerInvariant();
                AccessTools.Field(typeof(NetworkIdentity), "m_AssetId").SetValue(identity, NetworkHash128.Parse(hash));
            }

            ModelLocator locator = body.GetComponent<ModelLocator>();
            Transform oldModel = locator.modelTransform;
            // If there is no model base transform, the old model's parent is used as the new
            // model's parent.
            Transform modelBase = locator.modelBaseTransform ? locator.modelBaseTransform : oldModel.parent;
            GameObject model = ModelBuilder.Build(hero, false, null);
            model.transform.SetParent(modelBase, false);
            model.transform.localPosition = oldModel.localPosition;
            model.transform.localRotation = Quaternion.identity;
            // The old model is destroyed at once, and the locator's private field is then pointed
            // at the new model so model lookups find it.
            UnityEngine.Object.DestroyImmediate(oldModel.gameObject);
            AccessTools.Field(typeof(ModelLocator), "_modelTransform").SetValue(locator, model.transform);

            CharacterBody characterBody = body.GetComponent<CharacterBody>();
            HealthComponent health = body.GetComponent<HealthComponent>();
            // This requires ModelBuilder.Build to have put a CharacterModel on the model root.
            // Every hurtbox, inactive ones included, is then tied to this clone's HealthComponent.
            model.GetComponent<CharacterModel>().body = characterBody;
            foreach (HurtBox hurtBox in model.GetComponentsInChildren<HurtBox>(true))
                hurtBox.healthComponent = health;

            CharacterDirection direction = body.GetComponent<CharacterDirection>();
            // Clears the direction's animator reference and strips every AimAnimator under the
            // body, including those on inactive children.
            if (direction) direction.modelAnimator = null;
            foreach (AimAnimator aimAnimator in body.GetComponentsInChildren<AimAnimator>(true))
                UnityEngine.Object.DestroyImmediate(aimAnimator);

            Sheets.StatRow stats = Sheet.Stats(hero.Id);
            characterBody.baseNameToken = Sheet.Token("name", hero.Id);
            characterBody.subtitleNameToken = Sheet.Token("subtitle", hero.Id);
            characterBody.portraitIcon = DeadlockCache.Image(hero.ImageSmall);
            characterBody.bodyColor = Sheet.Color(hero.PrimaryColor);
            // Per-level growth of move speed, jump power and shield is forced to zero whatever the
            // sheet holds.
            characterBody.baseMaxHealth = stats.BaseMaxHealth;
            characterBody.levelMaxHealth = stats.LevelMaxHealth;
            characterBody.baseRegen = stats.BaseRegen;
            characterBody.levelRegen = stats.LevelRegen;
            characterBody.baseDamage = stats.BaseDamage;
            characterBody.levelDamage = stats.LevelDamage;
            characterBody.baseArmor = stats.BaseArmor;
            characterBody.levelArmor = stats.LevelArmor;
            characterBody.baseAttackSpeed = stats.BaseAttackSpeed;
            characterBody.levelAttackSpeed = stats.LevelAttackSpeed;
            characterBody.baseCrit = stats.BaseCrit;
            characterBody.levelCrit = stats.LevelCrit;
            characterBody.baseMoveSpeed = stats.BaseMoveSpeed;
            characterBody.levelMoveSpeed = 0f;
            characterBody.baseJumpPower = stats.BaseJumpPower;
            characterBody.levelJumpPower = 0f;
            // The cast truncates toward zero, so a sheet value of 2.9 gives 2 jumps.
            characterBody.baseJumpCount = (int)stats.BaseJumpCount;
            characterBody.baseAcceleration = stats.BaseAcceleration;
            characterBody.baseMaxShield = stats.BaseMaxShield;
            characterBody.levelMaxShield = 0f;
            characterBody.sprintingSpeedMultiplier = stats.SprintingSpeedMultiplier;
            if (hero.NoFallDamage) characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;

            CapsuleCollider capsule = body.GetComponent<CapsuleCollider>();
            // By default Commando's capsule is scaled by the hero's factors, e.g. height 1.82 ×
            // HeightScale 1.2 = 2.184. If CapsuleFrom names a vanilla body that has a capsule, its
            // raw values replace these with no scaling.
            float height = capsule.height * hero.HeightScale;
            float radius = capsule.radius * hero.WidthScale;
            float centerY = capsule.center.y * hero.HeightScale;
            GameObject capsuleSource = VanillaBody(hero.CapsuleFrom);
            CapsuleCollider sourceCapsule = capsuleSource ? capsuleSource.GetComponent<CapsuleCollider>() : null;
            if (sourceCapsule)
            {
                height = sourceCapsule.height;
                radius = sourceCapsule.radius;
                centerY = sourceCapsule.center.y;
            }
            capsule.height = height;
            // The radius is capped at half the height, e.g. radius 1.5 with height 2 becomes 1.0.
            // The centre is always put back on the X and Z axes.
            capsule.radius = Mathf.Min(radius, height * 0.5f);
            capsule.center = new Vector3(0f, centerY, 0f);

            KinematicCharacterMotor motor = body.GetComponent<KinematicCharacterMotor>();
            if (motor)
            {
                // The motor's private capsule fields get the same height, capped radius and
                // offset, so motor and collider agree.
                AccessTools.Field(typeof(KinematicCharacterMotor), "CapsuleHeight").SetValue(motor, height);
                AccessTools.Field(typeof(KinematicCharacterMotor), "CapsuleRadius").SetValue(motor, Mathf.Min(radius, height * 0.5f));
                AccessTools.Field(typeof(KinematicCharacterMotor), "CapsuleYOffset").SetValue(motor, centerY);
            }

            if (characterBody.aimOriginTransform)
                characterBody.aimOriginTransform.localPosition = Vector3.Scale(characterBody.aimOriginTransform.localPosition, new Vector3(1f, hero.HeightScale, 1f));

            CameraTargetParams cameraTarget = body.GetComponent<CameraTargetParams>();
            GameObject cameraSource = VanillaBody(hero.CameraFrom);
            CameraTargetParams sourceCamera = cameraSource ? cameraSource.GetComponent<CameraTargetParams>() : null;
            if (cameraTarget)
            {
                // The params are copied with Instantiate, so the shared asset is never edited.
                // They come from the CameraFrom body when it has params, otherwise from the
                // clone's own.
                bool fromSource = sourceCamera && sourceCamera.cameraParams;
                if (fromSource || cameraTarget.cameraParams)
                {
                    CharacterCameraParams cameraParams = UnityEngine.Object.Instantiate(fromSource ? sourceCamera.cameraParams : cameraTarget.cameraParams);
                    cameraParams.name = "ccpDeadlock" + hero.DisplayName;
                    CharacterCameraParamsData data = cameraParams.data;
                    // Height adjustment runs only when no source camera component was found, e.g.
                    // HeightScale 1.5 scales the camera position by Lerp(1, 1.5, 0.8) = 1.4. A
                    // source body whose camera component has no params skips this step and still
                    // uses the clone's params.
                    if (!sourceCamera)
                    {
                        data.idealLocalCameraPos.value = data.idealLocalCameraPos.value * Mathf.Lerp(1f, hero.HeightScale, 0.8f);
                        data.pivotVerticalOffset.value = data.pivotVerticalOffset.value * hero.HeightScale;
                    }
                    // The camera position is then multiplied by CameraScale and shifted sideways
                    // by CameraRight. The edited data is assigned back to the copy.
                    Vector3 cameraPos = data.idealLocalCameraPos.value * hero.CameraScale;
                    cameraPos.x += hero.CameraRight;
                    data.idealLocalCameraPos.value = cameraPos;
                    cameraParams.data = data;
                    cameraTarget.cameraParams = cameraParams;
                }
            }

            Interactor interactor = body.GetComponent<Interactor>();
            // Multiplies Commando's interaction reach by the hero's InteractRange factor.
            if (interactor) interactor.maxInteractionDistance *= hero.InteractRange;

            SkillLocator skills = body.GetComponent<SkillLocator>();
            FieldInfo familyField = AccessTools.Field(typeof(GenericSkill), "_skillFamily");
            // Rows are taken in SkillsOf order; each becomes one SkillDef inside a single-variant
            // family set on the slot's private field. A later row with the same slot replaces an
            // earlier one.
            foreach (Sheets.SkillRow row in Sheet.SkillsOf(hero.Id))
            {
                if (row.Slot == "equipment") continue;
                SkillDef skillDef = MakeSkillDef(row, kinds);
                SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
                family.name = "sfDeadlock_" + row.Id;
                family.variants = new[]
                {
                    new SkillFamily.Variant { skillDef = skillDef, viewableNode = new ViewablesCatalog.Node(skillDef.skillNameToken, false, null) }
                };
                Families.Add(family);
                GenericSkill slot;
                switch (row.Slot)
                {
                    case "primary": slot = skills.primary; break;
                    case "secondary": slot = skills.secondary; break;
                    case "utility": slot = skills.utility; break;
                    case "special": slot = skills.special; break;
                    default:
                        Log.Error("skill " + row.Id + ": unknown slot " + row.Slot);
                        // An unknown slot is logged and skipped, leaving that slot's Commando
                        // family in place.
                        continue;
                }
                familyField.SetValue(slot, family);
            }

            // The passive is edited and then assigned back on the passiveSkill line below. Only
            // the exact text "none" disables it, so a null name leaves it enabled.
            SkillLocator.PassiveSkill passive = skills.passiveSkill;
            passive.enabled = hero.PassiveName != "none";
            if (passive.enabled)
            {
                passive.skillNameToken = Sheet.Token("passive", hero.Id);
                passive.skillDescriptionToken = Sheet.Token("passivedesc", hero.Id);
                passive.icon = DeadlockCache.Sprite(hero.PassiveIcon);
                passive.keywordToken = null;
                Tokens[passive.skillNameToken] = hero.PassiveName;
                Tokens[passive.skillDescriptionToken] = hero.PassiveDescription;
            }
            skills.passiveSkill = passive;

            // DeadlockHero is the marker that IsHero, HeroOf and NoFallDamage read.
            body.AddComponent<DeadlockHero>().HeroId = hero.Id;
            body.AddComponent<HeroRuntime>();
            return body;
        }

        private static SkillDef MakeSkillDef(Sheets.SkillRow row, Dictionary<string, Type> kinds)
        {
            SkillDef skill = ScriptableObject.CreateInstance<SkillDef>();
            skill.name = "sdDeadlock_" + row.Id;
            skill.skillName = "Deadlock_" + row.Id;
            skill.skillNameToken = Sheet.Token("skill", row.Id);
            skill.skillDescriptionToken = Sheet.Token("skilldesc", row.Id);
            skill.icon = DeadlockCache.Sprite(row.Icon);
            // An unknown kind is logged, and its skill falls back to the Idle state.
            if (!kinds.TryGetValue(row.Kind, out Type state))
            {
                Log.Error("no state for kind " + row.Kind);
                state = typeof(Idle);
            }
            skill.activationState = new SerializableEntityStateType(state);
            skill.activationStateMachineName = MachineFor(row.Kind);

            bool special = row.Slot == "special";
            // A gun is any primary skill, or any skill whose kind starts with "gun_". Guns have no
            // cooldown, use no stock, can be held instead of pressed, and hide their stock count.
            bool gun = row.Slot == "primary" || row.Kind.StartsWith("gun_");
            // Primary skills can be interrupted by anything, specials take PrioritySkill, and
            // every other slot takes Skill.
            skill.interruptPriority = row.Slot == "primary" ? InterruptPriority.Any : special ? InterruptPriority.PrioritySkill : InterruptPriority.Skill;
            skill.baseRechargeInterval = gun ? 0f : row.Cooldown;
            // At least one stock; fractions truncate, e.g. 2.5 gives 2 and 0 gives 1.
            skill.baseMaxStock = (int)Mathf.Max(1f, row.Stocks);
            skill.rechargeStock = 1;
            skill.requiredStock = 1;
            skill.stockToConsume = gun ? 0 : 1;
            skill.fullRestockOnAssign = true;
            skill.isCombatSkill = true;
            skill.mustKeyPress = !gun;
            // Sprint is kept only for kinds starting with "dash", for "burrow", and for a
            // self_buff whose buff is "smoke".
            bool keepsSprint = row.Kind.StartsWith("dash") || row.Kind == "burrow" || (row.Kind == "self_buff" && row.Buff == "smoke");
            skill.cancelSprintingOnActivation = !keepsSprint;
            skill.canceledFromSprinting = false;
            skill.hideCooldown = false;
            skill.hideStockCount = gun;
            skill.beginSkillCooldownOnSkillEnd = row.CooldownOnEnd;

            // A repeated row id overwrites the SkillDefs entry, but both defs keep their
            // RowOfSkill entries.
            SkillDefs[row.Id] = skill;
            RowOfSkill[skill] = row;
            Tokens[skill.skillNameToken] = row.Name;
            Tokens[skill.skillDescriptionToken] = row.Description;
            return skill;
        }

        private static void AddTokens(Sheets.HeroRow hero)
        {
            Tokens[Sheet.Token("name", hero.Id)] = hero.DisplayName;
            Tokens[Sheet.Token("subtitle", hero.Id)] = hero.Subtitle;
            // Outro and failure texts are fixed templates with only the hero name filled in.
            Tokens[Sheet.Token("outro", hero.Id)] = "..and so " + hero.DisplayName + " left, the contract fulfilled.";
            Tokens[Sheet.Token("fail", hero.Id)] = "..and so " + hero.DisplayName + " vanished into the storm.";

            StringBuilder desc = new StringBuilder();
            desc.Append(hero.Lore).Append("\n\n");
            foreach (Sheets.SkillRow row in Sheet.SkillsOf(hero.Id))
            {
                // Any slot outside the four skill slots, equipment included, is labelled as the Q
                // ultimate.
                string key = row.Slot == "primary" ? "M1"
                    : row.Slot == "secondary" ? "M2"
                    : row.Slot == "utility" ? "Shift"
                    : row.Slot == "special" ? "R"
                    : "Q (Ultimate equipment)";
                desc.Append("< ! > <style=cIsUtility>").Append(key).Append(" - ").Append(row.Name).Append("</style>\n");
            }
            desc.Append("\n<style=cIsUtility>You start every run holding your Deadlock ultimate as equipment (Q, 120s). Swap it for another and it stays on the ground for anyone to take.</style>");
            Tokens[Sheet.Token("desc", hero.Id)] = desc.ToString();

            // Every buff token is rewritten for each hero built, always with the same names.
            foreach (Sheets.BuffRow buff in Sheets.BuffRow.All)
                Tokens[Sheet.Token("buff", buff.Id)] = buff.Name;
        }

        private static GameObject VanillaBody(string name)
        {
            // Returns null for null, empty or "none" without trying a load.
            if (string.IsNullOrEmpty(name) || name == "none") return null;
            try
            {
                // The address drops every "Body" from the name for the folder, e.g. "HuntressBody"
                // gives "RoR2/Base/Huntress/HuntressBody.prefab". The load blocks, and a failure
                // is logged and turned into null.
                AsyncOperationHandle<GameObject> load = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/" + name.Replace("Body", "") + "/" + name + ".prefab");
                return load.WaitForCompletion();
            }
            catch (Exception e)
            {
                Log.Warn("vanilla body " + name + ": " + e.Message);
                return null;
            }
        }

        public static Sheets.SkillRow RowFor(GenericSkill gs)
        {
            // Returns null for a null skill, for one with no def, or for a def that was not made
            // by MakeSkillDef.
            return gs && gs.skillDef && RowOfSkill.TryGetValue(gs.skillDef, out Sheets.SkillRow row) ? row : null;
        }

        public static GenericSkill GunSlot(CharacterBody b)
        {
            // Returns null when there is no body or no skill locator.
            SkillLocator skills = b ? b.skillLocator : null;
            if (!skills) return null;
            Sheets.SkillRow primary = RowFor(skills.primary);
            // A gun primary wins, then a gun secondary. With neither, the primary is returned even
            // though it is not a gun.
            if (primary != null && primary.Kind.StartsWith("gun_")) return skills.primary;
            Sheets.SkillRow secondary = RowFor(skills.secondary);
            return secondary != null && secondary.Kind.StartsWith("gun_") ? skills.secondary : skills.primary;
        }

        public static Sheets.SkillRow GunRow(CharacterBody b)
        {
            return RowFor(GunSlot(b));
        }

        public static Sheets.SkillRow GunRowOf(string hero)
        {
            // Needs only a hero id, not a body: the first primary or secondary row whose kind
            // starts with "gun_", in SkillsOf order, or else the hero's primary row.
            return Sheet.SkillsOf(hero).FirstOrDefault(r => (r.Slot == "primary" || r.Slot == "secondary") && r.Kind.StartsWith("gun_"))
                ?? Sheet.SkillOf(hero, "primary");
        }
    }
}
