// Plain stand-in for the host game's run and stage flow (Run, Stage, SceneDef/SceneCatalog, SceneDirector, SceneInfo,
// TeleporterInteraction, ChestBehavior), with only the members the mod calls. A run keeps the rule book it started with
// and builds its equipment drop list from the equipment catalog.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard, Count }

    public enum SceneType { Invalid = -1, Menu, Stage, Cutscene, Intermission, UntitledScene }

    public class SceneDef : ScriptableObject
    {
        public string cachedName = "";
        public string baseSceneName = "";
        public string nameToken = "";
        public string subtitleNameToken = "";
        public SceneType sceneType = SceneType.Stage;
        public int stageOrder;
        public ExpansionDef requiredExpansion;
        public int sceneDefIndex { get; internal set; } = -1;
    }

    public static class SceneCatalog
    {
        static readonly List<SceneDef> defs = new List<SceneDef>();

        public static IEnumerable<SceneDef> allSceneDefs => defs;
        public static int sceneDefCount => defs.Count;
        public static SceneDef mostRecentSceneDef { get; private set; }

        /// <summary>Adds the defs not yet in the catalog, numbered after those there.</summary>
        public static void SetSceneDefs(SceneDef[] newSceneDefs)
        {
            foreach (var d in newSceneDefs)
            {
                if (!d || defs.Contains(d)) continue;
                d.sceneDefIndex = defs.Count;
                defs.Add(d);
            }
        }

        public static SceneDef FindSceneDef(string sceneName)
        {
            foreach (var d in defs) if (d && string.Equals(d.cachedName, sceneName, StringComparison.OrdinalIgnoreCase)) return d;
            return null;
        }

        public static SceneDef GetSceneDefFromSceneName(string sceneName)
        {
            foreach (var d in defs) if (d && d.cachedName == sceneName) return d;
            return null;
        }

        internal static void SetMostRecent(SceneDef def) => mostRecentSceneDef = def;
    }

    public class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;

        public int stageClearCount;
        public DifficultyIndex selectedDifficulty { get; set; } = DifficultyIndex.Normal;
        public SceneDef nextStageScene;
        public bool preventGameOver { get; private set; }
        public readonly List<SceneDef> startingScenes = new List<SceneDef>();
        public RuleBook ruleBook { get; } = new RuleBook();
        public readonly List<PickupIndex> availableEquipmentDropList = new List<PickupIndex>();
        readonly HashSet<ExpansionDef> enabledExpansions = new HashSet<ExpansionDef>();

        public struct FixedTimeStamp
        {
            public readonly float t;
            public FixedTimeStamp(float t) { this.t = t; }
            public static FixedTimeStamp now => new FixedTimeStamp(Time.fixedTime);
            public float timeSince => Time.fixedTime - t;
            public float timeUntil => t - Time.fixedTime;
            public bool hasPassed => timeSince >= 0f;
            public static FixedTimeStamp operator +(FixedTimeStamp a, float b) => new FixedTimeStamp(a.t + b);
            public static FixedTimeStamp operator -(FixedTimeStamp a, float b) => new FixedTimeStamp(a.t - b);
            public static float operator -(FixedTimeStamp a, FixedTimeStamp b) => a.t - b.t;
        }

        void OnEnable() { if (!instance) instance = this; }
        void OnDisable() { if (instance == this) { instance = null; onRunDestroyGlobal?.Invoke(this); } }

        void Start()
        {
            if (NetworkServer.active)
            {
                foreach (var user in NetworkUser.readOnlyInstancesList) if (!user.master) user.master = PlayerMaster(user);
                BuildDropTable();
                PickNextStageScene(startingScenes.ToArray());
            }
            onRunStartGlobal?.Invoke(this);
            if (NetworkServer.active && nextStageScene) AdvanceStage(nextStageScene);
        }

        // A player's master on the player team, with the body of the survivor the player's profile prefers.
        static CharacterMaster PlayerMaster(NetworkUser user)
        {
            var go = new GameObject("PlayerMaster");
            go.SetActive(false);
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<Inventory>();
            var master = go.AddComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Player;
            master.destroyOnBodyDeath = false; // a player's master stays for the run
            master.bodyPrefab = user.localUser?.userProfile?.survivorPreference?.bodyPrefab;
            go.AddComponent<PlayerCharacterMasterController>().displayName = user.userName;
            go.SetActive(true);
            NetworkServer.Spawn(go);
            return master;
        }

        public void EnableExpansion(ExpansionDef expansionDef, bool enabled = true)
        {
            if (enabled) enabledExpansions.Add(expansionDef); else enabledExpansions.Remove(expansionDef);
        }

        public bool IsExpansionEnabled(ExpansionDef expansionDef) => expansionDef && enabledExpansions.Contains(expansionDef);

        /// <summary>Builds the run's drop lists from the catalogs: the equipment list holds the pickup of every equipment
        /// that can drop.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void BuildDropTable()
        {
            availableEquipmentDropList.Clear();
            for (int i = 0; i < EquipmentCatalog.equipmentCount; i++)
            {
                var def = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)i);
                if (!def || !def.canDrop) continue;
                var pickup = PickupCatalog.FindPickupIndex(def.equipmentIndex);
                if (pickup.isValid) availableEquipmentDropList.Add(pickup);
            }
        }

        /// <summary>The next stage: the first of the choices whose expansion is on, kept in nextStageScene.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PickNextStageScene(SceneDef[] choices)
        {
            foreach (var c in choices ?? Array.Empty<SceneDef>())
                if (c && (!c.requiredExpansion || IsExpansionEnabled(c.requiredExpansion))) { nextStageScene = c; return; }
        }

        /// <summary>Leaves the current stage (counting it cleared) and makes the scene the active one, with a new Stage in it.</summary>
        public virtual void AdvanceStage(SceneDef nextScene)
        {
            if (!nextScene) return;
            if (Stage.instance)
            {
                stageClearCount++;
                Destroy(Stage.instance.gameObject);
            }
            nextStageScene = null;
            SceneCatalog.SetMostRecent(nextScene);
            UnityEngine.SceneManagement.SceneManager.LoadScene(nextScene.cachedName);
            var stage = new GameObject("Stage").AddComponent<Stage>();
            stage.sceneDef = nextScene;
        }
    }

    public class Stage : NetworkBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onServerStageBegin;
        public static event Action<Stage> onStageStartGlobal;

        public SceneDef sceneDef;
        public readonly List<Transform> playerSpawnPoints = new List<Transform>();
        int nextSpawn;

        void OnEnable() { if (!instance) instance = this; }
        void OnDisable() { if (instance == this) instance = null; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Start()
        {
            if (!sceneDef) sceneDef = SceneCatalog.mostRecentSceneDef;
            if (NetworkServer.active) onServerStageBegin?.Invoke(this);
            onStageStartGlobal?.Invoke(this);
            // The server brings each player in at a spawn point.
            if (NetworkServer.active)
                foreach (var player in new List<PlayerCharacterMasterController>(PlayerCharacterMasterController.instances))
                    if (player.master && !player.master.GetBody())
                    {
                        var at = GetPlayerSpawnTransform();
                        player.master.SpawnBody(at.position, at.rotation);
                    }
        }

        /// <summary>The stage's player spawn points in turn, else the stage itself.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Transform GetPlayerSpawnTransform()
        {
            playerSpawnPoints.RemoveAll(t => !t);
            return playerSpawnPoints.Count > 0 ? playerSpawnPoints[nextSpawn++ % playerSpawnPoints.Count] : transform;
        }
    }

    public class SceneDirector : MonoBehaviour
    {
        public static event Action<SceneDirector> onPrePopulateSceneServer;
        public static event Action<SceneDirector> onPostPopulateSceneServer;
        public int interactableCredit;

        void Start() { if (NetworkServer.active) PopulateScene(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void PopulateScene()
        {
            onPrePopulateSceneServer?.Invoke(this);
            onPostPopulateSceneServer?.Invoke(this);
        }
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public Navigation.NodeGraph groundNodes { get; private set; }
        public Navigation.NodeGraph airNodes { get; private set; }
        public SceneDef sceneDef;

        void Awake() { if (!instance) instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }
    }

    public class TeleporterInteraction : NetworkBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }
        public static event Action<TeleporterInteraction> onTeleporterBeginChargingGlobal;
        public static event Action<TeleporterInteraction> onTeleporterChargedGlobal;
        public static event Action<TeleporterInteraction> onTeleporterFinishGlobal;

        public bool isCharging { get; private set; }
        public bool isCharged { get; private set; }
        public bool isFinished { get; private set; }

        void OnEnable() { if (!instance) instance = this; }
        void OnDisable() { if (instance == this) instance = null; }

        public void BeginCharging() { if (isCharging || isCharged) return; isCharging = true; onTeleporterBeginChargingGlobal?.Invoke(this); }
        public void FinishCharging() { if (isCharged) return; isCharging = false; isCharged = true; onTeleporterChargedGlobal?.Invoke(this); }
        public void Finish() { if (isFinished) return; isFinished = true; onTeleporterFinishGlobal?.Invoke(this); }
    }

    public class ChestBehavior : NetworkBehaviour
    {
        public bool isChestOpened { get; private set; }
        public void Open() => isChestOpened = true;
    }
}
