/*
 * Builds Trooper enemies at load time from sheet rows and hooks their deaths. Build is a
 * coroutine: it loads shared effects, drops rows with no usable model, waits for each row's
 * vanilla body, master and spawn card to load, and hands them to BuildOne. BuildOne clones them,
 * swaps in the new model, resizes the capsule, replaces entity states, makes one skill family per
 * non-passive skill and any projectiles (via Shot), and adds AI drivers (via Drivers). Results go
 * into the public dictionaries keyed by row Id. Init must run before Build, since Build reads
 * Enabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Configuration;
using DeadlockOfRain.Sheets;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using EnemySkillRow = DeadlockOfRain.Sheets.EnemySkillRow;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace DeadlockOfRain.Enemies
{
    // Deadlock's Troopers as monsters: each row clones a vanilla body, master and spawn card, puts a hero rig's model
    // into the body and runs through the game's own AI.
    // Every copy is re-keyed with an asset id of its own, so no two networked objects share one.
    public static class Enemies
    {
        /// <summary>
        /// Bound in Init; Build returns at once when it is false, so the dictionaries and lists
        /// stay empty.
        /// </summary>
        public static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Bodies, Masters and Cards are filled together as BuildOne's last step, keyed by row Id.
        /// A row that throws earlier has no entry in any of the three.
        /// </summary>
        public static readonly Dictionary<string, GameObject> Bodies = new Dictionary<string, GameObject>();
        public static readonly Dictionary<string, GameObject> Masters = new Dictionary<string, GameObject>();
        public static readonly Dictionary<string, CharacterSpawnCard> Cards = new Dictionary<string, CharacterSpawnCard>();
        /// <summary>
        /// SkillDefs, Families, Projectiles and EffectDefs gather entries across every row and are
        /// never cleared here.
        /// </summary>
        public static readonly List<SkillDef> SkillDefs = new List<SkillDef>();
        public static readonly List<SkillFamily> Families = new List<SkillFamily>();
        public static readonly List<GameObject> Projectiles = new List<GameObject>();
        public static readonly List<EffectDef> EffectDefs = new List<EffectDef>();
        public static GameObject MeleeHitEffect, MuzzleFlash, SpawnEffect, HealPack;
        /// <summary>
        /// Maps a skill Id to its projectile prefab, only for skills with ProjectileSpeed above
        /// zero. The value is null when Shot could not load the fireball. A later skill with the
        /// same Id overwrites the earlier one.
        /// </summary>
        static readonly Dictionary<string, GameObject> shots = new Dictionary<string, GameObject>();
        /// <summary>
        /// Created by Build under its parent; every clone, ghost and the MedicFx and SoulOrb builds
        /// are parented here.
        /// </summary>
        static Transform holder;

        public static void Init(ConfigFile config)
        {
            Enabled = config.Bind("Enemies", "Troopers", true,
                "Deadlock's Troopers (Melee, Ranged, Medic) join the monsters on the stages ticked in the lobby "
                + "(Enemies / TrooperStages). Off: they never spawn.");
            // The hook is added whatever Enabled is, so OnDeath runs for every death even when
            // Build built nothing.
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;
            TrooperStages.Init(config);
        }

        /// <summary>
        /// Returns null both for an unknown skill Id and for a skill whose projectile failed to
        /// build.
        /// </summary>
        public static GameObject ShotFor(string skillId)
            => shots.TryGetValue(skillId, out var p) ? p : null;

        /// <summary>
        /// Blocks until the addressable load finishes. Any exception is logged and turned into
        /// null, so every caller must null-check the result.
        /// </summary>
        static T Load<T>(string key) where T : UnityEngine.Object
        {
            try
            {
                var h = Addressables.LoadAssetAsync<T>(key);
                return h.WaitForCompletion();
            }
            catch (Exception e) { Log.Warn($"enemies: {key}: {e.Message}"); return null; }
        }

        // ---- build ----
        public static IEnumerator Build(Transform parent)
        {
            // Reads Enabled.Value, which is null until Init has bound it.
            if (!Enabled.Value) { Log.Info("Enemies: switched off in the config (Enemies / Troopers)"); yield break; }
            holder = new GameObject("DeadlockOfRainEnemies").transform;
            // The holder keeps its local transform when attached (worldPositionStays is false).
            holder.SetParent(parent, false);
            // All four effects are loaded synchronously and may be null; OnDeath checks HealPack
            // before using it.
            MeleeHitEffect = Load<GameObject>("RoR2/Base/Common/VFX/OmniImpactVFXSlash.prefab");
            MuzzleFlash = Load<GameObject>("RoR2/Base/Lemurian/MuzzleflashFire.prefab");
            SpawnEffect = Load<GameObject>("RoR2/Base/Lemurian/SpawnLemurian.prefab");
            HealPack = Load<GameObject>("RoR2/Base/Tooth/HealPack.prefab");
            MedicFx.Build(holder);
            SoulOrb.Build(holder);
            // a row none of whose models is in the hero files is left out
            foreach (var r in EnemyRow.All)
            {
                // A row is kept if at least one model is listed in LocalHero.Enemies and also
                // loads from DeadlockCache. Any short-circuits, so LoadHero is only called for
                // listed names.
                if (!r.Models.Any(m => LocalHero.Enemies.Contains(m) && DeadlockCache.LoadHero(m) != null))
                { Log.Warn($"Enemy {r.Name}: none of its models ({string.Join(", ", r.Models)}) are in the hero files: left out"); continue; }
                // The three loads start together, and the loop below yields one frame per check
                // until all are done. A failed load leaves a null Result, which BuildOne's own
                // checks then handle.
                var bodyLoad = Addressables.LoadAssetAsync<GameObject>(r.CloneBody);
                var masterLoad = Addressables.LoadAssetAsync<GameObject>(r.CloneMaster);
                var cardLoad = Addressables.LoadAssetAsync<CharacterSpawnCard>(r.CostFrom);
                while (!bodyLoad.IsDone || !masterLoad.IsDone || !cardLoad.IsDone) yield return null;
                // Each row has its own try/catch, so one failing row is logged and skipped while
                // the rest still build.
                try { BuildOne(r, bodyLoad.Result, masterLoad.Result, cardLoad.Result); }
                catch (Exception e) { Log.Error($"Enemy {r.Name} failed, left out: {e}"); }
            }
            Log.Info("Enemies built: " + string.Join(", ", Bodies.Keys));
        }

        /// <summary>
        /// Lets other classes give their networked clones ids by the same scheme.
        /// </summary>
        internal static void AssetIdOf(GameObject go) => AssetId(go);

        /// <summary>
        /// Makes a deterministic id: the MD5 of "DeadlockOfRain." plus the object name. Every peer
        /// gets the same id for the same name, and distinct names give distinct ids. Objects
        /// without a NetworkIdentity are left alone.
        /// </summary>
        static void AssetId(GameObject go)
        {
            var n = go.GetComponent<NetworkIdentity>();
            if (!n) return;
            var h = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("DeadlockOfRain." + go.name));
            // BitConverter gives dash-separated hex pairs; removing dashes and lowercasing leaves
            // the 32 hex digits NetworkHash128.Parse reads. The private m_AssetId field is written
            // by reflection.
            AccessTools.Field(typeof(NetworkIdentity), "m_AssetId")
                .SetValue(n, NetworkHash128.Parse(BitConverter.ToString(h).Replace("-", "").ToLowerInvariant()));
        }

        /// <summary>
        /// Turns an underscored Id into PascalCase, e.g. "trooper_medic" becomes "TrooperMedic".
        /// Every part between underscores must be non-empty, because p[0] is read.
        /// </summary>
        static string Code(EnemyRow r) => string.Concat(r.Id.Split('_').Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1)));

        static void BuildOne(EnemyRow r, GameObject vanillaBody, GameObject vanillaMaster, CharacterSpawnCard vanillaCard)
        {
            var skills = Sheet.EnemySkillsOf(r.Id).ToList();
            // The longest Reach among non-passive skills, or 0 with none, is passed to
            // EnemyModel.Build. E.g. skills with reach 2 and 15 give 15.
            float reach = skills.Where(s => s.Slot != "passive").Select(s => s.Reach).DefaultIfEmpty(0).Max();

            // ---------- body: the clone's controller, the model is read off the rig ----------
            var body = UnityEngine.Object.Instantiate(vanillaBody, holder);
            body.name = "Deadlock" + Code(r) + "Body";
            AssetId(body);
            var locator = body.GetComponent<ModelLocator>();
            var oldModel = locator.modelTransform;
            // When the locator has no model base, the old model's parent is used as the attachment
            // point.
            var modelParent = locator.modelBaseTransform ? locator.modelBaseTransform : oldModel.parent;
            var model = EnemyModel.Build(r, reach);
            if (!model) throw new Exception("no model");
            model.transform.SetParent(modelParent, false);
            model.transform.localPosition = oldModel.localPosition;
            model.transform.localRotation = Quaternion.identity;
            // The old model is destroyed right away, so nothing below may touch oldModel except
            // values read before this line.
            UnityEngine.Object.DestroyImmediate(oldModel.gameObject);
            // The locator's private backing field is pointed at the new model, so it no longer
            // refers to the destroyed one.
            AccessTools.Field(typeof(ModelLocator), "_modelTransform").SetValue(locator, model.transform);
            var cb = body.GetComponent<CharacterBody>();
            var hc = body.GetComponent<HealthComponent>();
            // The CharacterModel and every hurtbox are linked to this clone's body and health.
            // Without this, hits on the new model would not reach this body.
            model.GetComponent<CharacterModel>().body = cb;
            // every hurtbox of the model is wired to this body's HealthComponent
            foreach (var hb in model.GetComponentsInChildren<HurtBox>(true)) hb.healthComponent = hc;
            var dir = body.GetComponent<CharacterDirection>();
            if (dir) dir.modelAnimator = null;                      // the old model's Animator is destroyed above
            // Every AimAnimator left on the clone is removed along with the old model.
            foreach (var aim in body.GetComponentsInChildren<AimAnimator>(true)) UnityEngine.Object.DestroyImmediate(aim);
            cb.baseNameToken = Sheet.Token("name", r.Id);
            cb.subtitleNameToken = Sheet.Token("subtitle", r.Id);
            // Each token is registered with the row's display text in Survivors.Tokens.
            Survivors.Tokens[cb.baseNameToken] = r.Name;
            Survivors.Tokens[cb.subtitleNameToken] = r.Subtitle;
            cb.baseMaxHealth = r.Health; cb.levelMaxHealth = r.HealthLvl;
            cb.baseDamage = r.Damage; cb.levelDamage = r.DamageLvl;
            // Speed and armor get no per-level growth; only health and damage scale with level.
            cb.baseMoveSpeed = r.Speed; cb.levelMoveSpeed = 0f;
            cb.rootMotionInMainState = false;
            cb.baseArmor = r.Armor; cb.levelArmor = 0f;

            // Their own size: the clone's capsule scaled to the model's real height, radius held inside the new height.
            var cap = body.GetComponent<CapsuleCollider>();
            if (cap)
            {
                // The height scale factor f compares the model's real height to the clone's
                // capsule. E.g. SourceHeight 2 with Scale 1.5 gives h 3; a 2-high capsule gives f
                // 1.5. The 0.1 floor guards against dividing by zero.
                float h = r.SourceHeight * EnemyModel.Scale(r), f = h / Mathf.Max(0.1f, cap.height);
                // E.g. cap radius 0.5 scales to 0.75, width 0.6 × 1.5 × 1.2 gives 1.08, so rad is
                // 1.08. The min with h/2 (1.5) keeps the radius from exceeding half the height.
                float rad = Mathf.Min(Mathf.Max(cap.radius * f, (r.Width * EnemyModel.Scale(r)) * 1.2f), h * 0.5f); // at least +20% around the model
                // The centre's height is scaled by the same factor; X and Z are reset to 0.
                float yOff = cap.center.y * f;
                cap.height = h; cap.radius = rad; cap.center = new Vector3(0, yOff, 0);
                // the motor's own capsule gets the same values
                var motor = body.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
                if (motor)
                {
                    // The motor's capsule fields are set by reflection to match the collider
                    // values just written.
                    AccessTools.Field(typeof(KinematicCharacterController.KinematicCharacterMotor), "CapsuleHeight").SetValue(motor, h);
                    AccessTools.Field(typeof(KinematicCharacterController.KinematicCharacterMotor), "CapsuleRadius").SetValue(motor, rad);
                    AccessTools.Field(typeof(KinematicCharacterController.KinematicCharacterMotor), "CapsuleYOffset").SetValue(motor, yOff);
                }
                // Only the Y of the aim origin is scaled by f; X and Z stay.
                if (cb.aimOriginTransform) cb.aimOriginTransform.localPosition =
                    Vector3.Scale(cb.aimOriginTransform.localPosition, new Vector3(1f, f, 1f));   // was at the clone's head height
            }
            // spawn, death and stagger run our own states
            var states = body.GetComponents<EntityStateMachine>();
            var bodyState = states.FirstOrDefault(m => m.customName == "Body");
            // With no "Weapon" machine, skills run on the "Body" machine.
            var weaponState = states.FirstOrDefault(m => m.customName == "Weapon") ?? bodyState;
            if (bodyState) bodyState.initialStateType = new SerializableEntityStateType(typeof(EnemySpawn));
            var deathB = body.GetComponent<CharacterDeathBehavior>();
            if (deathB) deathB.deathState = new SerializableEntityStateType(typeof(EnemyDeath));
            var stagger = body.GetComponent<SetStateOnHurt>();
            // The row's StaggerPct becomes the hurt-state hit threshold.
            if (stagger) { stagger.hurtState = new SerializableEntityStateType(typeof(EnemyHurt)); stagger.hitThreshold = r.StaggerPct; }
            var sfx = body.GetComponent<SfxLocator>();
            // The clone's death and bark sounds are set to empty strings.
            if (sfx) { sfx.deathSound = ""; sfx.barkSound = ""; }
            var rewards = body.GetComponent<DeathRewards>();
            if (rewards) rewards.logUnlockableDef = null;
            var skillLoc = body.GetComponent<SkillLocator>();

            // GenericSkill's family is a private field, so each slot is given its family by
            // reflection.
            var famField = AccessTools.Field(typeof(GenericSkill), "_skillFamily");
            foreach (var s in skills)
            {
                if (s.Slot == "passive") continue;
                var fn = Survivors.StateFor(s.Kind);
                // A skill whose Kind has no state in Survivors.StateFor is logged and skipped; the
                // row still builds without it.
                if (fn == null) { Log.Error("enemy skill " + s.Id + ": no state for " + s.Kind); continue; }
                var def = ScriptableObject.CreateInstance<SkillDef>();
                def.name = "sdDeadlock_" + s.Id;
                def.skillName = "Deadlock_" + s.Id;
                def.activationState = new SerializableEntityStateType(fn);
                // Must name the same machine chosen as weaponState above, falling back to "Body".
                def.activationStateMachineName = weaponState ? weaponState.customName : "Body";
                def.interruptPriority = InterruptPriority.Skill;
                def.baseRechargeInterval = s.Cooldown;
                // One charge, refilled whole on assignment. The cooldown from the sheet starts
                // only when the skill's state ends.
                def.baseMaxStock = 1; def.rechargeStock = 1; def.requiredStock = 1; def.stockToConsume = 1;
                def.fullRestockOnAssign = true; def.isCombatSkill = true; def.mustKeyPress = false;
                def.beginSkillCooldownOnSkillEnd = true;
                var family = ScriptableObject.CreateInstance<SkillFamily>();
                family.name = "sfDeadlock_" + s.Id;
                // Each skill gets its own one-variant family, so the slot can hold only this def.
                family.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.skillName, false, null) } };
                SkillDefs.Add(def); Families.Add(family);
                // Any slot other than "primary" lands in secondary. If the locator lacks that
                // slot, the family is made but never assigned.
                var slot = s.Slot == "primary" ? skillLoc.primary : skillLoc.secondary;
                if (slot) famField.SetValue(slot, family);
                // Only skills with a positive ProjectileSpeed get a projectile prefab.
                if (s.ProjectileSpeed > 0) shots[s.Id] = Shot(s);
            }
            // EnemyTag carries the row Id; IsMedic and OnDeath read it back through EnemyTag.Of.
            var tag = body.AddComponent<EnemyTag>();
            tag.Id = r.Id;
            tag.Look = model.GetComponent<EnemyLook>();
            if (!tag.Look) Log.Warn($"{r.Id}: the model has no EnemyLook");

            var medicSkill = skills.FirstOrDefault(s => s.Kind == "medic_pulse");
            // Only the first medic_pulse skill's Id is given to MedicPulse.
            if (medicSkill != null) body.AddComponent<MedicPulse>().RowId = medicSkill.Id;

            // ---------- master: the game's own brain with our drivers ----------
            var master = UnityEngine.Object.Instantiate(vanillaMaster, holder);
            master.name = "Deadlock" + Code(r) + "Master";
            AssetId(master);
            // The cloned master spawns this new body rather than the vanilla one.
            master.GetComponent<CharacterMaster>().bodyPrefab = body;
            // All vanilla drivers are removed first, so only the drivers Drivers adds remain.
            foreach (var d in master.GetComponents<AISkillDriver>()) UnityEngine.Object.DestroyImmediate(d);
            Drivers(master, r, skills);
            // Rows with a FleeRange also get MedicFollow, matching the flee and follow drivers
            // Drivers adds for them.
            if (r.FleeRange > 0) master.AddComponent<MedicFollow>();

            // ---------- card ----------
            var card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            card.name = "cscDeadlock" + Code(r);
            card.prefab = master;
            card.sendOverNetwork = true;
            card.hullSize = HullClassification.Human;
            card.nodeGraphType = RoR2.Navigation.MapNodeGroup.GraphType.Ground;
            card.requiredFlags = RoR2.Navigation.NodeFlags.None;
            // Spawning is barred on nodes flagged NoCharacterSpawn.
            card.forbiddenFlags = RoR2.Navigation.NodeFlags.NoCharacterSpawn;
            int vcost = vanillaCard ? vanillaCard.directorCreditCost : 10;
            // Scales the vanilla card's cost, or 10 when that card failed to load, with a floor of
            // 1. E.g. 28 × 1.5 = 42; 0.5 × 0.02 rounds to 0, then becomes 1.
            card.directorCreditCost = Mathf.Max(1, Mathf.RoundToInt(vcost * r.CostMult));
            card.occupyPosition = false; card.eliteRules = SpawnCard.EliteRules.Default;

            Cards[r.Id] = card; Bodies[r.Id] = body; Masters[r.Id] = master;
            Log.Info($"Built enemy {r.Name}: {r.Models.Length} looks, cost {card.directorCreditCost} (vanilla {vcost}), " +
                     $"health {r.Health} (+{r.HealthLvl})");
        }

        /// <summary>
        /// Drivers are added in priority order, since the game's AI takes the first driver whose
        /// conditions fit. Flee drivers come first, then melee, then ranged, and Chase is the
        /// catch-all.
        /// </summary>
        static void Drivers(GameObject master, EnemyRow r, List<EnemySkillRow> skills)
        {
            // Only the first row per slot counts.
            EnemySkillRow For(string slot) => skills.FirstOrDefault(s => s.Slot == slot);
            var primary = For("primary");
            var secondary = For("secondary");
            var exact = AISkillDriver.MovementType.ChaseMoveTarget;
            var stop = AISkillDriver.MovementType.Stop;
            var flee = AISkillDriver.MovementType.FleeMoveTarget;
            AISkillDriver Driver(string name, SkillSlot slot, float min, float max, AISkillDriver.MovementType mv, bool los, AISkillDriver.TargetType target)
            {
                var d = master.AddComponent<AISkillDriver>();
                // Movement-only drivers (SkillSlot.None) need no ready skill.
                d.customName = name; d.skillSlot = slot; d.requireSkillReady = slot != SkillSlot.None;
                d.minDistance = min; d.maxDistance = max; d.movementType = mv; d.moveTargetType = target;
                d.selectionRequiresTargetLoS = los; d.activationRequiresTargetLoS = los;
                d.aimType = AISkillDriver.AimType.AtCurrentEnemy;
                d.selectionRequiresAimTarget = false; d.ignoreNodeGraph = false; d.shouldSprint = false;
                d.buttonPressType = AISkillDriver.ButtonPressType.Hold;
                return d;
            }
            if (r.FleeRange > 0)                                // healer first: anyone near makes it run
            {
                Driver("Flee", SkillSlot.None, 0f, r.FleeRange, flee, false, AISkillDriver.TargetType.CurrentEnemy);
                // Beyond 3 m of the custom target the healer moves toward it; within 3 m it stops.
                Driver("FollowAllies", SkillSlot.None, 3f, float.PositiveInfinity, exact, false, AISkillDriver.TargetType.Custom);
                Driver("StayBehindAllies", SkillSlot.None, 0f, 3f, stop, false, AISkillDriver.TargetType.Custom);
            }
            if (primary != null)
            {
                Driver("Hit", SkillSlot.Primary, 0, primary.Reach, exact, false, AISkillDriver.TargetType.CurrentEnemy);
                // When the primary's MaxRange exceeds its Reach, the chase runs out to MaxRange.
                // Otherwise it stops inside Reach, and a direct chase within 8 m ignores the node
                // graph.
                if (primary.MaxRange > primary.Reach)
                    Driver("CloseChase", SkillSlot.None, 0f, primary.MaxRange, exact, false, AISkillDriver.TargetType.CurrentEnemy);
                else
                {
                    Driver("Close", SkillSlot.None, 0f, primary.Reach, stop, false, AISkillDriver.TargetType.CurrentEnemy);
                    var fallback = Driver("ChaseDirect", SkillSlot.None, 0f, 8f, exact, false, AISkillDriver.TargetType.CurrentEnemy);
                    fallback.ignoreNodeGraph = true;
                }
            }
            if (secondary != null)
            {
                // Shooting starts where the melee and flee bands end. E.g. no primary and
                // FleeRange 12 gives 12, so Shoot fires from 12 m out to the secondary's MaxRange.
                float reach = Mathf.Max(primary?.MaxRange ?? 0f, r.FleeRange);
                Driver("Shoot", SkillSlot.Secondary, reach, secondary.MaxRange, stop, true, AISkillDriver.TargetType.CurrentEnemy);
                // The backing-off band exists only when KeepMin lies beyond that start distance.
                if (r.KeepMin > reach)
                    Driver("BackOff", SkillSlot.None, reach, r.KeepMin, AISkillDriver.MovementType.FleeMoveTarget, false, AISkillDriver.TargetType.CurrentEnemy);
                // Between KeepMin and KeepMax the enemy stands still, if it can see its target.
                Driver("Hold", SkillSlot.None, r.KeepMin, r.KeepMax, stop, true, AISkillDriver.TargetType.CurrentEnemy);
            }
            Driver("Chase", SkillSlot.None, 0f, float.PositiveInfinity, exact, false, AISkillDriver.TargetType.CurrentEnemy);
        }

        // ---------- projectile ----------
        static GameObject Shot(EnemySkillRow s)
        {
            // The fireball is loaded again for each projectile skill. A missing fireball returns
            // null; a missing ghost only skips the recolour.
            var src = Load<GameObject>("RoR2/Base/Lemurian/Fireball.prefab");
            var ghostSrc = Load<GameObject>("RoR2/Base/Lemurian/FireballGhost.prefab");
            if (!src) return null;
            var go = UnityEngine.Object.Instantiate(src, holder);
            go.name = "Deadlock" + s.Id + "Projectile";
            AssetId(go);
            var ps = go.GetComponent<ProjectileSimple>();
            // The projectile flies at the sheet speed with velocity changes over its lifetime
            // turned off.
            if (ps) { ps.desiredForwardSpeed = s.ProjectileSpeed; ps.updateAfterFiring = false; ps.enableVelocityOverLifetime = false; }
            var rb = go.GetComponent<Rigidbody>();
            if (rb) { rb.useGravity = true; rb.isKinematic = false; }        // the shot falls in an arc
            // A HitSound of "none" adds no impact sound.
            if (s.HitSound != "none") go.AddComponent<ShotImpactSound>().Event = s.HitSound;
            var ctrl = go.GetComponent<ProjectileController>();
            if (ctrl && ghostSrc)
            {
                var ghost = UnityEngine.Object.Instantiate(ghostSrc, holder);
                ghost.name = "Deadlock" + s.Id + "Ghost";
                // The sheet colour is applied to particles, material tints and lights of the
                // cloned ghost.
                var col = Sheet.Color(s.Color);
                foreach (var p in ghost.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var mm = p.main; mm.startColor = col;
                }
                foreach (var rd in ghost.GetComponentsInChildren<Renderer>(true))
                {
                    var sh = rd.sharedMaterials.Select(m => {
                        // Each material is copied before tinting, so the loaded ghost's shared
                        // materials keep their colours. Null slots are kept as null.
                        if (!m) return m; var c = new Material(m);
                        if (c.HasProperty("_TintColor")) c.SetColor("_TintColor", col);
                        if (c.HasProperty("_Color")) c.SetColor("_Color", col);
                        return c; }).ToArray();
                    rd.sharedMaterials = sh;
                }
                foreach (var l in ghost.GetComponentsInChildren<Light>(true)) l.color = col;
                ctrl.ghostPrefab = ghost;
                // The ghost address is set to empty, and the directly assigned ghostPrefab holds
                // the tinted clone.
                ctrl.ghostPrefabAddress = new AssetReferenceT<GameObject>("");
            }
            Projectiles.Add(go);
            return go;
        }

        // ---------- deaths: a soul orb for every death; medics drop a health pack ----------
        static void OnDeath(DamageReport report)
        {
            // Runs only on the server, so the heal pack below is spawned once and reaches clients
            // through NetworkServer.Spawn.
            if (!NetworkServer.active || report == null) return;
            // Called for every death, Troopers or not.
            SoulOrb.SpawnFor(report.victimBody);
            if (!IsMedic(report.victimBody) || !HealPack) return;
            var pack = UnityEngine.Object.Instantiate(HealPack, report.victimBody.corePosition, UnityEngine.Random.rotation);
            var tf = pack.GetComponent<TeamFilter>();
            // The pack is put on the player team.
            if (tf) tf.teamIndex = TeamIndex.Player;
            var hp = pack.GetComponentInChildren<HealthPickup>();
            // Each pack heals 8 flat plus 2% of health and lasts 10 seconds.
            if (hp) { hp.flatHealing = 8f; hp.fractionalHealing = 0.02f; }
            var dt = pack.GetComponent<DestroyOnTimer>();
            if (dt) dt.duration = 10f;
            NetworkServer.Spawn(pack);
            LorviroTest.Report("medic-orb", true, "trooper_medic");
        }

        /// <summary>
        /// True only when the body's EnemyTag Id is "trooper_medic".
        /// </summary>
        public static bool IsMedic(CharacterBody b) => EnemyTag.Of(b) == "trooper_medic";

        // mob shots play their impact sound when they die before their lifetime runs out
        public sealed class ShotImpactSound : MonoBehaviour
        {
            public string Event;
            /// <summary>
            /// born stays 0 until Start runs, so a shot destroyed before Start plays nothing.
            /// </summary>
            float born, life;
            void Start()
            {
                born = Time.time;
                var ps = GetComponent<ProjectileSimple>();
                // Without a ProjectileSimple, a 99-second lifetime is assumed.
                life = ps ? ps.lifetime : 99f;
            }

            void OnDestroy()
            {
                // The sound plays only if the shot dies more than 0.1 s before its lifetime ends.
                // E.g. with lifetime 5, a shot destroyed at 2 s plays it, one destroyed at 4.95 s
                // does not.
                if (born > 0 && Time.time - born < life - 0.1f && !string.IsNullOrEmpty(Event))
                    DeadlockAudio.Play(Event, transform.position);
            }
        }
    }
}
