/*
 * Enemy attack, spawn, death and hurt states, plus a test stage that spawns those enemies on a
 * flat floor. A shot lights a glow at the muzzle that brightens over the wind-up. When it fires,
 * it aims a projectile in an arc at the AI's current enemy. The spawn, death and hurt states look
 * up the body's sheet row through EnemyTag and play its sounds and gestures; death also freezes
 * and detaches the model and hands it to EnemyFade. The test stage runs from Init's stage hook and
 * from Harmony patches that all check OnHere: one picks the first scene, one builds the Floor
 * before Stage.Start, and others block interactables and place players on the floor.
 * Floor.Instance is the shared state the patches and OnStage read, and Spawner then adds enemies
 * at each interval.
 */
using System;
using System.Linq;
using DeadlockOfRain.Sheets;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Navigation;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.Enemies
{
    /// <summary>A ranged attack: a glow at the muzzle grows over the wind-up, then
    /// the cast sound, a muzzle flash and a projectile lobbed at the current target.</summary>
    public abstract class EnemyShot : EnemyAttack
    {
        /// <summary>
        /// Exists only if Begin found a "Muzzle" child, so every use checks it; Fire or OnExit
        /// destroys it.
        /// </summary>
        private Light glow;

        /// <summary>
        /// Without a Muzzle child no light is made, but Fire still shoots from MuzzlePos.
        /// </summary>
        protected override void Begin()
        {
            var par = GetModelChildLocator();
            var muz = par ? par.FindChild("Muzzle") : null;
            if (!muz) return;
            var go = new GameObject("ShotGlow");
            go.transform.SetParent(muz, false);
            // Parenting with worldPositionStays false puts the light at the child's origin, so it
            // is then moved to MuzzlePos.
            go.transform.position = MuzzlePos();
            glow = go.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = Sheet.Color(row.Color);
            glow.range = 3f;
            glow.intensity = 0f;
            glow.shadows = LightShadows.None;
        }
        public override void Update()
        {
            base.Update();
            // Brightness grows linearly to 6 at the end of the wind-up; with windup 0.8 and age
            // 0.4 it is 3. The 0.05 floor avoids dividing by zero when windup is 0, and the light
            // goes dark once fired.
            if (glow) glow.intensity = fired ? 0f : 6f * Mathf.Clamp01(age / Mathf.Max(0.05f, windup));
        }
        protected override void Fire()
        {
            // Read once, so the sound, the launch point and the arc all use the same point.
            var muz = MuzzlePos();
            Sound(row.CastSound, muz);
            if (glow) Destroy(glow.gameObject);
            if (Enemies.MuzzleFlash) EffectManager.SimpleMuzzleFlash(Enemies.MuzzleFlash, gameObject, "Muzzle", false);
            // The sound, glow removal and flash run on every instance; only the authority spawns
            // the projectile.
            if (!isAuthority) return;
            var proto = Enemies.ShotFor(row.Id);
            if (!proto) return;
            // Straight along the aim ray at row speed, kept when there is no target.
            var dir = GetAimRay().direction * row.ProjectileSpeed;
            var target = TargetPoint();
            if (target != null)
            {
                // dv is muzzle-to-target; flat is its horizontal part, which sets the flight time.
                var dv = target.Value - muz; var flat = new Vector3(dv.x, 0, dv.z);
                // Flight time is horizontal distance over row speed, at least 0.15 s; the speed
                // floor of 1 guards against zero. A target 3 m away gives 0.15 s, so the
                // horizontal speed is 20 m/s even if the row speed is higher.
                var t = Mathf.Max(0.15f, flat.magnitude / Mathf.Max(1f, row.ProjectileSpeed));
                // The vertical speed solves dv.y = vy·t − ½g·t² under Physics.gravity. For
                // example, 20 m flat at speed 40 with gravity −9.81 gives t 0.5 and vy 2.45.
                dir = flat / t + Vector3.up * (dv.y / t + 0.5f * -Physics.gravity.y * t);
            }
            // The damage is damageStat times DamagePct with zero force. The speed override is the
            // full magnitude of the arc velocity, so the launch speed can differ from the row
            // speed.
            ProjectileManager.instance.FireProjectile(proto, muz, Util.QuaternionSafeLookRotation(dir), gameObject, damageStat * row.DamagePct, 0f, RollCrit(), DamageColorIndex.Default, null, dir.magnitude);
            LorviroTest.EnemyNote("shot", characterBody);
        }
        /// <summary>
        /// The AI's current enemy, at its core position when it has a body and at its transform
        /// otherwise; null when there is no AI or no enemy object.
        /// </summary>
        private Vector3? TargetPoint()
        {
            var ai = characterBody && characterBody.master ? characterBody.master.GetComponent<BaseAI>() : null;
            var enemy = ai != null ? ai.currentEnemy : null;
            return enemy != null && enemy.gameObject
                ? (enemy.characterBody ? (Vector3?)enemy.characterBody.corePosition : enemy.gameObject.transform.position)
                : null;
        }
        /// <summary>
        /// Covers leaving before Fire, such as an interruption, so the light is not left behind.
        /// </summary>
        public override void OnExit() { if (glow) Destroy(glow.gameObject); base.OnExit(); }
    }

    /// <summary>
    /// Each concrete shot differs only by its kind id, given both in the attribute and in Kind.
    /// </summary>
    [Kind("trooper_shot")]
    public sealed class TrooperShot : EnemyShot
    {
        protected override string Kind => "trooper_shot";
    }

    [Kind("medic_shot")]
    public sealed class MedicShot : EnemyShot
    {
        protected override string Kind => "medic_shot";
    }

    /// <summary>The spawn-in: an effect at the body, a sound, and the row's own
    /// spawn sound and clip.</summary>
    public sealed class EnemySpawn : BaseState
    {
        /// <summary>
        /// The fixed spawn sound and effect play even when the body has no sheet row.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            var row = Sheet.Enemy(EnemyTag.Of(characterBody));
            Util.PlaySound("Play_lemurian_spawn", gameObject);
            if (Enemies.SpawnEffect)
            {
                // A prefab with an EffectComponent goes through EffectManager; any other is
                // instantiated locally and destroyed after 3 s.
                if (Enemies.SpawnEffect.GetComponent<EffectComponent>())
                    EffectManager.SpawnEffect(Enemies.SpawnEffect, new EffectData { origin = transform.position, scale = 1f }, false);
                else UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(Enemies.SpawnEffect, transform.position, Quaternion.identity), 3f);
            }
            if (row != null)
            {
                // The string "none" means no spawn sound.
                if (row.SpawnSound != "none") DeadlockAudio.Play(row.SpawnSound, transform.position);
                EnemyLook.Of(characterBody)?.Animator?.Gesture(row.SpawnClip);
            }
        }
        /// <summary>
        /// After 1.4 s the authority hands over to the main state.
        /// </summary>
        private const float Duration = 1.4f;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }
        /// <summary>
        /// Only a death-level interrupt can end the spawn-in early.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    /// <summary>Death: the animation stops, a sound, a smoke burst, and the corpse
    /// fading and sinking where it fell.</summary>
    public sealed class EnemyDeath : GenericCharacterDeath
    {
        /// <summary>
        /// Nothing plays when the row is missing or its death sound is "none".
        /// </summary>
        protected override void PlayDeathSound()
        {
            var row = Sheet.Enemy(EnemyTag.Of(characterBody));
            if (row != null && row.DeathSound != "none") DeadlockAudio.Play(row.DeathSound, transform.position);
        }
        protected override void PlayDeathAnimation(float crossfadeDuration = 0.1f)
        {
            // the skeleton freezes, the body smokes, and the model is detached so
            // it outlives the body and fades in place
            var look = EnemyLook.Of(characterBody);
            var animator = look ? look.Animator : null;
            if (animator)
            {
                // Turning off both the Animator and any legacy Animation holds the pose the body
                // had at death.
                animator.enabled = false;
                var legacy = animator.GetComponent<Animation>();
                if (legacy) legacy.enabled = false;
            }
            DeathSmoke.Play(characterBody);
            var t = cachedModelTransform;
            if (!t) return;
            // Keeps the model when the body goes, skips the corpse handling, and stops the locator
            // moving it, so it can be freed.
            if (modelLocator) { modelLocator.preserveModel = true; modelLocator.noCorpse = true; modelLocator.autoUpdateModelTransform = false; }
            // Unparented with its world pose kept, so it stays where the body fell.
            t.SetParent(null, true);
            // Checked so a second death call does not add a second fader.
            if (!t.GetComponent<EnemyFade>())
            {
                var row = Sheet.Enemy(EnemyTag.Of(characterBody));
                var fade = t.gameObject.AddComponent<EnemyFade>();
                // Height is the source height times model scale. Radius is width times scale times
                // 1.6, at least 0.3; width 0.5 at scale 1.2 gives 0.96.
                if (row != null) { fade.Rest = row.CorpseTime; fade.Sink = row.SinkTime; fade.Height = row.SourceHeight * EnemyModel.Scale(row); fade.Radius = Mathf.Max(0.3f, row.Width * EnemyModel.Scale(row) * 1.6f); }
                var attacker = healthComponent ? healthComponent.lastHitAttacker : null;
                // Push runs from the last attacker to the body and is left unnormalised, so its
                // length is the distance between them.
                if (attacker) fade.Push = transform.position - attacker.transform.position;
            }
            LorviroTest.EnemyNote("death", characterBody);
        }
    }

    /// <summary>The hurt state plays the row's flinch gesture.</summary>
    public sealed class EnemyHurt : HurtState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            var row = Sheet.Enemy(EnemyTag.Of(characterBody));
            // No flinch plays without a row.
            if (row != null) EnemyLook.Of(characterBody)?.Animator?.Gesture(row.Flinch);
        }
    }

    /// <summary>The enemy test scene: on the run's first stage, a flat floor with a
    /// navigation grid replaces the level, the combat directors stop, and the row's
    /// enemies spawn around the players every interval, at most MaxAlive at once.</summary>
    public static class EnemyTestScene
    {
        /// <summary>
        /// The first test-scene row, or null when the sheet has none.
        /// </summary>
        private static DeadlockOfRain.Sheets.EnemyTestSceneRow Row => DeadlockOfRain.Sheets.EnemyTestSceneRow.All.FirstOrDefault();
        /// <summary>
        /// Re-evaluated on every use, and true only on the run's first stage in the row's scene
        /// with the test scene turned on.
        /// </summary>
        private static bool OnHere => TrooperRule.TestSceneOn() && Row != null && SceneCatalog.mostRecentSceneDef && SceneCatalog.mostRecentSceneDef.cachedName == Row.Scene && Run.instance && Run.instance.stageClearCount == 0;
        /// <summary>
        /// Waves counts spawner ticks that summoned at least one enemy, and Spawned counts the
        /// enemies summoned; UltPickups holds the last OnStage's layout count.
        /// </summary>
        public static int Waves;
        public static int Spawned;
        public static int UltPickups;

        /// <summary>
        /// Only the stage hook needs Init; the nested Harmony patches are applied separately.
        /// </summary>
        public static void Init() => Stage.onServerStageBegin += OnStage;

        /// <summary>The combat directors off (bar the teleporter's), the spawner
        /// started if enemies are on, and the ultimates laid out if that box is ticked.</summary>
        private static void OnStage(Stage stage)
        {
            // Server only, because directors, summons and pickups are server work.
            if (!NetworkServer.active || !OnHere) return;
            // Every combat director not under a teleporter is disabled, so only Spawner adds
            // enemies.
            foreach (var cd in UnityEngine.Object.FindObjectsOfType<CombatDirector>())
                if (!cd.GetComponentInParent<TeleporterInteraction>()) cd.enabled = false;
            var on = TrooperRule.OnThisRun();
            if (on) new GameObject("DeadlockEnemyTestScene").AddComponent<Spawner>();
            // Zero unless the lobby's ult-loot box is on and a floor exists.
            UltPickups = LobbyBox.UltLootOn(Run.instance) && Floor.Instance ? Floor.Instance.LayUltimates(Row) : 0;
            Log.Info($"Enemy test scene: {stage.sceneDef?.cachedName}: " + (on ? $"one of each of {string.Join(", ", Row.Enemies)} every {Row.Interval} s, at most {Row.MaxAlive}" : "the Troopers box is unticked: no enemies") + $"; {UltPickups} ultimates laid out");
        }

        /// <summary>The run's first stage is the test scene.</summary>
        [HarmonyPatch(typeof(Run), "PickNextStageScene")] private static class FirstStage
        {
            /// <summary>
            /// Runs after the game picks the next scene and overrides it only before any stage
            /// exists and none has been cleared.
            /// </summary>
            private static void Postfix(Run __instance)
            {
                try
                {
                    if (!NetworkServer.active || Stage.instance || __instance.stageClearCount > 0 || !TrooperRule.TestSceneOn()) return;
                    var scene = Row != null ? SceneCatalog.FindSceneDef(Row.Scene) : null;
                    // A missing row or scene leaves the game's own pick in place.
                    if (!scene) { Log.Warn("Enemy test scene: no scene " + Row?.Scene); return; }
                    __instance.nextStageScene = scene;
                    Log.Info("Enemy test scene: the run starts on " + scene.cachedName);
                }
                catch (Exception e) { Log.Warn("Enemy test scene: " + e.Message); }
            }
        }

        /// <summary>The floor is in place before anything spawns.</summary>
        [HarmonyPatch(typeof(Stage), "Start")] private static class BuildFloor
        { private static void Prefix() { try { if (OnHere && !Floor.Instance) Floor.Build(Row); } catch (Exception e) { Log.Warn($"Enemy test scene: floor: {e}"); } } }

        /// <summary>No interactables or teleporter in this scene.</summary>
        [HarmonyPatch(typeof(SceneDirector), "PopulateScene")] private static class NoInteractables
        { private static bool Prefix() { try { if (OnHere) { Log.Info("Enemy test scene: no interactables or teleporter"); return false; } } catch (Exception e) { Log.Warn("Enemy test scene: " + e.Message); } return true; } }

        /// <summary>The players spawn on the floor's spawn points.</summary>
        [HarmonyPatch(typeof(Stage), "GetPlayerSpawnTransform")] private static class SpawnOnFloor
        { private static bool Prefix(ref Transform __result) { if (!Floor.Instance || !NetworkServer.active) return true; __result = Floor.Instance.NextSpawn(); return false; } }

        /// <summary>The flat floor and its navigation grid: a slab above the stage's
        /// highest world collider, the stage's renderers and out-of-bounds zones off,
        /// and a baked ground node graph over the walk area.</summary>
        public sealed class Floor : MonoBehaviour
        {
            /// <summary>
            /// Set by Build and cleared in OnDestroy when this floor goes away with its scene.
            /// </summary>
            public static Floor Instance;
            /// <summary>The centre of the slab's top surface.</summary>
            public Vector3 Centre;
            /// <summary>
            /// Spawn points handed out in turn by NextSpawn, with nextSpawn as the running index.
            /// </summary>
            private readonly System.Collections.Generic.List<Transform> spawns = new System.Collections.Generic.List<Transform>();
            private int nextSpawn;

            public static void Build(DeadlockOfRain.Sheets.EnemyTestSceneRow row)
            {
                // the highest top of the scene's world colliders
                var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
                // Stays 0 with no world collider. The any flag lets the first collider set y even
                // if its top is negative, and inactive objects count too.
                var y = 0f; var any = false;
                foreach (var root in scene.GetRootGameObjects())
                    foreach (var c in root.GetComponentsInChildren<Collider>(true))
                        if (!c.isTrigger && (LayerIndex.world.mask & (1 << c.gameObject.layer)) != 0)
                        { y = any ? Mathf.Max(y, c.bounds.max.y) : c.bounds.max.y; any = true; }
                // the scene's renderers off
                var off = 0; var zonesOff = 0;
                foreach (var root in scene.GetRootGameObjects())
                {
                    // Disabled renderers are left alone and not counted.
                    foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                        if (r.enabled) { r.enabled = false; off++; }
                    // terrain is not a Renderer: off by type name
                    foreach (var mb in root.GetComponentsInChildren<Behaviour>(true))
                        if (mb && mb.GetType().Name == "Terrain" && mb.enabled) { mb.enabled = false; off++; }
                    // and the out-of-bounds zones
                    foreach (var zone in root.GetComponentsInChildren<MapZone>(true))
                        if (zone.enabled) { zone.enabled = false; zonesOff++; }
                }
                var go = new GameObject("DeadlockTestFloor");
                var f = go.AddComponent<Floor>(); Instance = f;
                // The floor's top surface sits FloorAbove metres over the highest collider top.
                var height = y + row.FloorAbove;
                f.Centre = new Vector3(0f, height, 0f);
                var slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
                slab.name = "slab"; slab.layer = LayerIndex.world.intVal;
                slab.transform.SetParent(go.transform, false);
                // The cube is 1 m thick and centred half a metre down, so its top face is at
                // Centre.
                slab.transform.position = f.Centre - Vector3.up * 0.5f;
                slab.transform.localScale = new Vector3(row.FloorSize, 1f, row.FloorSize);
                slab.GetComponent<MeshRenderer>().sharedMaterial = FloorMaterial(row.FloorSize);
                // Four points 2.5 m apart along x, at −3.75, −1.25, 1.25 and 3.75, each half a
                // metre above the surface.
                for (var i = 0; i < 4; i++)
                {
                    var sp = new GameObject("spawn" + i).transform;
                    sp.SetParent(go.transform, false);
                    sp.position = f.Centre + new Vector3((i - 1.5f) * 2.5f, 0.5f, 0f);
                    sp.rotation = Quaternion.identity;
                    f.spawns.Add(sp);
                }
                // Baked after the slab exists and Instance is set; the log reports the count.
                var baked = f.BakeNodes(row.WalkArea);
                Log.Info($"Enemy test scene: flat floor {row.FloorSize:0} m at y {height:0.0} ({row.FloorAbove:0} m over the stage's top {y:0.0}); {off} stage renderers and {zonesOff} out-of-bounds zones off; {baked} ground nodes");
            }
            /// <summary>The floor's material: the prop template (or Standard) with a
            /// matte tiled texture, one tile per ten metres.</summary>
            private static Material FloorMaterial(float size)
            {
                // A copy, so the template material itself is not changed.
                var m = ModelBuilder.Template ? new Material(ModelBuilder.Template) : new Material(Shader.Find("Standard"));
                m.name = "matDeadlockTestFloor";
                var tex = new Texture2D(128, 128, TextureFormat.RGBA32, true) { name = "texDeadlockTestFloor", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 8 };
                var px = new Color32[128 * 128];
                for (var y = 0; y < 128; y++) for (var x = 0; x < 128; x++)
                {
                    // grid lines at the tile edges
                    var edge = x < 2 || y < 2;
                    // Two-pixel lines on the left and bottom edges become a grid at every tile
                    // seam when repeated. The interior varies slightly between 96 and 100.
                    var v = edge ? (byte)150 : (byte)(96 + (x * 7 + y * 13) % 5);
                    px[y * 128 + x] = new Color32(v, v, (byte)(v + 4), 255);
                }
                // Apply(true) also builds the mipmaps used by trilinear filtering.
                tex.SetPixels32(px); tex.Apply(true);
                m.mainTexture = tex;
                // One tile per ten metres: a 200 m floor repeats the texture 20 times.
                if (m.HasProperty("_MainTex")) { m.SetTexture("_MainTex", tex); m.SetTextureScale("_MainTex", new Vector2(size / 10f, size / 10f)); }
                // Clears any normal map inherited from the template.
                if (m.HasProperty("_NormalTex")) m.SetTexture("_NormalTex", null);
                if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.05f);
                if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", 0.05f);
                return m;
            }
            /// <summary>A ten-metre grid of map nodes over the walk area, baked into a
            /// new ground node graph that replaces the scene's.</summary>
            private int BakeNodes(float area)
            {
                var si = SceneInfo.instance;
                if (!si) { Log.Warn("Enemy test scene: no SceneInfo; enemies can't walk"); return 0; }
                // Grid half-width in nodes, at least 1; an area of 100 gives n 5, so nodes run
                // from −50 to 50 m, 11 × 11 = 121.
                var n = Mathf.Max(1, Mathf.FloorToInt(area * 0.5f / 10f));
                var go = new GameObject("DeadlockTestNodes");
                go.transform.SetParent(transform, false);
                var group = go.AddComponent<MapNodeGroup>();
                group.graphType = MapNodeGroup.GraphType.Ground;
                for (var x = -n; x <= n; x++) for (var z = -n; z <= n; z++)
                {
                    var child = new GameObject($"n{x}_{z}");
                    child.transform.SetParent(go.transform, false);
                    child.transform.position = Centre + new Vector3(x * 10f, 0f, z * 10f);
                    child.AddComponent<MapNode>();
                }
                // Applies this frame's transform changes to physics before the bake reads them.
                Physics.SyncTransforms();
                var g = ScriptableObject.CreateInstance<NodeGraph>();
                group.Bake(g);
                var old = si.groundNodes;
                // The groundNodes setter is not public, so it is invoked through reflection.
                HarmonyLib.AccessTools.PropertySetter(typeof(SceneInfo), "groundNodes").Invoke(si, new object[] { g });
                // The replaced graph is destroyed once nothing in SceneInfo holds it.
                if (old) Destroy(old);
                var baked = (2 * n + 1) * (2 * n + 1);
                // The node objects are only needed for baking; the count returned is computed from
                // n, not read from the graph.
                Destroy(go); return baked;
            }
            /// <summary>The spawn points in turn, or the floor itself if there are none.</summary>
            public Transform NextSpawn()
            {
                // Round-robin: with four points, the fifth call returns spawn0 again.
                if (spawns.Count != 0) return spawns[nextSpawn++ % spawns.Count];
                return transform;
            }
            /// <summary>Every ultimate's pickup, in a row in front of the centre.</summary>
            public int LayUltimates(DeadlockOfRain.Sheets.EnemyTestSceneRow row)
            {
                // Equipment rows without a registered def are dropped.
                var defs = DeadlockOfRain.Sheets.EquipmentRow.All.Select(e => Equipment.Defs.TryGetValue(e.Id, out var d) ? d : null).Where(d => d).ToList();
                int n = 0;
                foreach (var def in defs)
                {
                    var pickup = PickupCatalog.FindPickupIndex(def.equipmentIndex);
                    if (!pickup.isValid) continue;
                    // Centred on the row: three defs at spacing 2 go to x −2, 0 and 2, one metre
                    // up and UltRowDistance ahead in z.
                    var x = (n - (defs.Count - 1) * 0.5f) * row.UltRowSpacing;
                    var info = new GenericPickupController.CreatePickupInfo { position = Centre + new Vector3(x, 1f, row.UltRowDistance), rotation = Quaternion.identity, pickupIndex = pickup };
                    GenericPickupController.CreatePickup(ref info);
                    n++;
                }
                return n;
            }
            /// <summary>
            /// Cleared only if this is still the instance, so a newer floor is kept.
            /// </summary>
            private void OnDestroy() { if (Instance == this) Instance = null; }
        }

        /// <summary>The waves: two seconds after start, then every interval, one of
        /// each of the row's enemies at a random player's distance and bearing, facing
        /// that player and targeting them, while fewer than MaxAlive tagged enemies live.</summary>
        private sealed class Spawner : MonoBehaviour
        {
            private float next;
            /// <summary>
            /// The first wave comes two seconds after the spawner starts.
            /// </summary>
            private void Start() { next = Time.time + 2f; }
            private void Update()
            {
                // Rescheduled before the checks, so a tick with no living players still waits a
                // full interval.
                var row = Row; if (row == null || !NetworkServer.active || Time.time < next) return;
                next = Time.time + row.Interval;
                var all = PlayerCharacterMasterController.instances.Select(p => p && p.master ? p.master.GetBody() : null)
                    .Where(b => b && b.healthComponent && b.healthComponent.alive).ToList();
                if (all.Count == 0) return;
                // Only living monster-team bodies carrying an EnemyTag count toward the cap.
                var alive = TeamComponent.GetTeamMembers(TeamIndex.Monster).Count(tc => tc && tc.body && tc.body.healthComponent && tc.body.healthComponent.alive && EnemyTag.Of(tc.body) != null);
                var spawned = 0;
                foreach (var name in row.Enemies)
                {
                    // For example, with MaxAlive 5, 4 alive and three names, one is summoned.
                    if (alive + spawned >= row.MaxAlive) break;
                    // Names without a master prefab are skipped and not counted.
                    if (!Enemies.Masters.TryGetValue(name, out var prefab)) continue;
                    var body = all[UnityEngine.Random.Range(0, all.Count)];
                    var dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                    // Row.Distance from a random living player's feet on a random bearing, snapped
                    // to the nearest ground node.
                    var pos = Ground(body.footPosition + dir * row.Distance);
                    // Facing −dir turns the enemy toward the player; the team member limit is
                    // ignored.
                    var master = new MasterSummon { masterPrefab = prefab, position = pos, rotation = Quaternion.LookRotation(-dir), teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true }.Perform();
                    if (!master) continue;
                    foreach (var ai in master.GetComponents<BaseAI>())
                    {
                        // Each AI starts locked on that player with its attention timer full.
                        ai.currentEnemy.gameObject = body.gameObject;
                        ai.enemyAttention = ai.enemyAttentionDuration;
                    }
                    spawned++;
                }
                if (spawned > 0) { Waves++; Spawned += spawned; }
            }

            /// <summary>The closest ground node to the point, else the point itself.</summary>
            private static Vector3 Ground(Vector3 near)
            {
                var graph = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
                if (graph)
                {
                    // Human hull with no distance limit; when no node position is found, the point
                    // itself is used.
                    var index = graph.FindClosestNode(near, HullClassification.Human, float.PositiveInfinity);
                    if (graph.GetNodePosition(index, out var p)) return p;
                }
                return near;
            }
        }
    }
}
