// Plain stand-in for the host game's monster directors and spawn cards (CombatDirector, DirectorCore, DirectorCard,
// SpawnCard/CharacterSpawnCard, card selections, DccsPool, ClassicStageInfo, WeightedSelection), with only the members the mod calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public enum HullClassification { Human, Golem, BeetleQueen, Count }

    [Flags]
    public enum HullMask { None = 0, Human = 1, Golem = 2, BeetleQueen = 4 }

    public class SpawnCard : ScriptableObject
    {
        public enum EliteRules { Default, ArtifactOnly, Lunar }

        public GameObject prefab;
        public bool sendOverNetwork;
        public HullClassification hullSize;
        public Navigation.MapNodeGroup.GraphType nodeGraphType;
        public Navigation.NodeFlags requiredFlags;
        public Navigation.NodeFlags forbiddenFlags;
        public int directorCreditCost;
        public bool occupyPosition;
        public EliteRules eliteRules;

        /// <summary>A copy of the prefab at the position.</summary>
        public virtual GameObject DoSpawn(Vector3 position, Quaternion rotation)
            => prefab ? UnityEngine.Object.Instantiate(prefab, position, rotation) : null;
    }

    public class CharacterSpawnCard : SpawnCard
    {
        public bool noElites;
        public bool forbiddenAsBoss;

        /// <summary>A master summoned from the prefab, its body spawned at the position.</summary>
        public override GameObject DoSpawn(Vector3 position, Quaternion rotation)
        {
            var master = new MasterSummon { masterPrefab = prefab, position = position, rotation = rotation }.Perform();
            return master ? master.gameObject : null;
        }
    }

    public class DirectorCore : MonoBehaviour
    {
        public enum MonsterSpawnDistance { Standard, Close, Far }

        public static DirectorCore instance { get; private set; }
        void OnEnable() { if (!instance) instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
    }

    public class DirectorCard
    {
        public SpawnCard spawnCard;
        public AssetReferenceT<SpawnCard> spawnCardReference;
        public int selectionWeight;
        public DirectorCore.MonsterSpawnDistance spawnDistance;
        public bool preventOverhead;
        public int minimumStageCompletions;

        public int cost => spawnCard ? spawnCard.directorCreditCost : 0;
        public bool IsAvailable() => spawnCard && (!Run.instance || Run.instance.stageClearCount >= minimumStageCompletions);
    }

    public class DirectorCardCategorySelection : ScriptableObject
    {
        [Serializable]
        public struct Category
        {
            public string name;
            public DirectorCard[] cards;
            public float selectionWeight;
        }

        public Category[] categories = Array.Empty<Category>();

        public int AddCategory(string name, float selectionWeight)
        {
            var list = new List<Category>(categories) { new Category { name = name, cards = Array.Empty<DirectorCard>(), selectionWeight = selectionWeight } };
            categories = list.ToArray();
            return categories.Length - 1;
        }

        public int AddCard(int categoryIndex, DirectorCard card)
        {
            if (categoryIndex < 0 || categoryIndex >= categories.Length) return -1;
            var cards = new List<DirectorCard>(categories[categoryIndex].cards ?? Array.Empty<DirectorCard>()) { card };
            categories[categoryIndex].cards = cards.ToArray();
            return cards.Count - 1;
        }

        public void Clear() => categories = Array.Empty<Category>();

        public virtual bool IsAvailable() => true;

        /// <summary>Every available card, weighted by its own weight times its category's.</summary>
        public WeightedSelection<DirectorCard> GenerateDirectorCardWeightedSelection()
        {
            var sel = new WeightedSelection<DirectorCard>();
            foreach (var cat in categories)
                foreach (var card in cat.cards ?? Array.Empty<DirectorCard>())
                    if (card != null && card.IsAvailable()) sel.AddChoice(card, card.selectionWeight * cat.selectionWeight);
            return sel;
        }
    }

    public class FamilyDirectorCardCategorySelection : DirectorCardCategorySelection
    {
        private string selectionChatString = "";
        private int minimumStageCompletion;
        private int maximumStageCompletion = int.MaxValue;

        public string SelectionChatString => selectionChatString;

        public override bool IsAvailable()
        {
            int cleared = Run.instance ? Run.instance.stageClearCount : 0;
            return cleared >= minimumStageCompletion && cleared <= maximumStageCompletion;
        }
    }

    public class DccsPool : ScriptableObject
    {
        [Serializable]
        public class PoolEntry
        {
            public DirectorCardCategorySelection dccs;
            public float weight;
        }

        [Serializable]
        public class ConditionalPoolEntry : PoolEntry
        {
            public ExpansionDef[] requiredExpansions = Array.Empty<ExpansionDef>();
        }

        [Serializable]
        public class Category
        {
            public string name = "";
            public float categoryWeight = 1f;
            public PoolEntry[] alwaysIncluded = Array.Empty<PoolEntry>();
            public ConditionalPoolEntry[] includedIfConditionsMet = Array.Empty<ConditionalPoolEntry>();
            public PoolEntry[] includedIfNoConditionsMet = Array.Empty<PoolEntry>();
        }

        public Category[] poolCategories = Array.Empty<Category>();
    }

    // In a run on the server, the director's credit grows with time; it draws a card from the stage's monster
    // selection and, once the credit covers it, spawns it near a living player.
    public class CombatDirector : MonoBehaviour
    {
        public float monsterCredit;
        public float creditPerSecond = 1f;
        public int spawnCountInCurrentWave;
        private DirectorCard currentMonsterCard;
        public readonly List<GameObject> spawnedObjects = new List<GameObject>();

        void FixedUpdate()
        {
            if (!UnityEngine.Networking.NetworkServer.active || !Run.instance) return;
            monsterCredit += creditPerSecond * Time.fixedDeltaTime;
            var selection = ClassicStageInfo.instance ? ClassicStageInfo.instance.monsterSelection : null;
            if (currentMonsterCard == null && selection != null && selection.Count > 0)
                PrepareNewMonsterWave(selection.Evaluate(UnityEngine.Random.value));
            if (currentMonsterCard == null || monsterCredit < currentMonsterCard.cost) return;
            CharacterBody player = null;
            foreach (var p in PlayerCharacterMasterController.instances)
            {
                var b = p && p.master ? p.master.GetBody() : null;
                if (b && b.healthComponent && b.healthComponent.alive) { player = b; break; }
            }
            if (!player) return;
            AttemptSpawnOnTarget(player.transform);
            currentMonsterCard = null; // the next spawn draws its card anew
        }

        public void SetNextSpawnAsBoss() { }

        /// <summary>The card the director will spawn next.</summary>
        public void PrepareNewMonsterWave(DirectorCard monsterCard) { currentMonsterCard = monsterCard; spawnCountInCurrentWave = 0; }

        /// <summary>Spends the current card's cost and spawns it near the target, at the card's spawn distance in any
        /// direction (or at the director), when the credit covers it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AttemptSpawnOnTarget(Transform spawnTarget)
        {
            var card = currentMonsterCard;
            if (card == null || !card.spawnCard || monsterCredit < card.cost) return false;
            float distance = card.spawnDistance == DirectorCore.MonsterSpawnDistance.Close ? 10f : card.spawnDistance == DirectorCore.MonsterSpawnDistance.Far ? 40f : 20f;
            var at = spawnTarget ? spawnTarget.position + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * distance : transform.position;
            var spawned = card.spawnCard.DoSpawn(at, Quaternion.identity);
            if (!spawned) return false;
            monsterCredit -= card.cost;
            spawnCountInCurrentWave++;
            spawnedObjects.Add(spawned);
            return true;
        }
    }

    public class ClassicStageInfo : MonoBehaviour
    {
        public static ClassicStageInfo instance { get; private set; }
        public DccsPool monsterDccsPool;
        public DirectorCardCategorySelection monsterCategories;
        public WeightedSelection<DirectorCard> monsterSelection { get; private set; }

        void Awake()
        {
            if (!instance) instance = this;
            R2API.DirectorAPI.OnStageInfoAwake(this, SceneCatalog.mostRecentSceneDef ? SceneCatalog.mostRecentSceneDef.cachedName : "");
            RebuildCards();
        }
        void OnDestroy() { if (instance == this) instance = null; }

        // A stage with a monster pool draws its card selection from the pool; the selection's available cards are the
        // stage's monster list.
        public void RebuildCards()
        {
            var drawn = monsterDccsPool ? Draw(monsterDccsPool) : null;
            if (drawn) monsterCategories = drawn;
            monsterSelection = monsterCategories ? monsterCategories.GenerateDirectorCardWeightedSelection() : new WeightedSelection<DirectorCard>();
        }

        // A pool category by its weight, then one of its entries by weight: the always-included ones with those whose
        // expansions the run has, or, where none has, the ones kept for that case. Entries whose selection is not
        // available (a family event before its stage) are left out.
        static DirectorCardCategorySelection Draw(DccsPool pool)
        {
            var categories = new WeightedSelection<WeightedSelection<DirectorCardCategorySelection>>();
            foreach (var cat in pool.poolCategories)
            {
                var entries = new WeightedSelection<DirectorCardCategorySelection>();
                bool Usable(DccsPool.PoolEntry e) => e != null && e.dccs && e.dccs.IsAvailable();
                var met = Array.FindAll(cat.includedIfConditionsMet ?? Array.Empty<DccsPool.ConditionalPoolEntry>(),
                    e => Usable(e) && Array.TrueForAll(e.requiredExpansions ?? Array.Empty<ExpansionDef>(), x => Run.instance && Run.instance.IsExpansionEnabled(x)));
                var others = met.Length > 0 ? met : cat.includedIfNoConditionsMet ?? Array.Empty<DccsPool.PoolEntry>();
                foreach (var e in cat.alwaysIncluded ?? Array.Empty<DccsPool.PoolEntry>()) if (Usable(e)) entries.AddChoice(e.dccs, e.weight);
                foreach (var e in others) if (Usable(e)) entries.AddChoice(e.dccs, e.weight);
                if (entries.Count > 0) categories.AddChoice(entries, cat.categoryWeight);
            }
            var picked = categories.Evaluate(UnityEngine.Random.value);
            return picked?.Evaluate(UnityEngine.Random.value);
        }
    }

    public class WeightedSelection<T>
    {
        public struct ChoiceInfo
        {
            public T value;
            public float weight;
        }

        public ChoiceInfo[] choices;
        public int Count { get; private set; }
        public float totalWeight { get; private set; }

        public WeightedSelection(int capacity = 8) { choices = new ChoiceInfo[Math.Max(1, capacity)]; }

        public void AddChoice(T value, float weight) => AddChoice(new ChoiceInfo { value = value, weight = weight });

        public void AddChoice(ChoiceInfo choice)
        {
            if (Count == choices.Length) Array.Resize(ref choices, choices.Length * 2);
            choices[Count++] = choice;
            totalWeight += choice.weight;
        }

        public void RemoveChoice(int index)
        {
            if (index < 0 || index >= Count) return;
            totalWeight -= choices[index].weight;
            for (int i = index; i < Count - 1; i++) choices[i] = choices[i + 1];
            choices[--Count] = default;
        }

        public void Clear() { for (int i = 0; i < Count; i++) choices[i] = default; Count = 0; totalWeight = 0f; }

        public ChoiceInfo GetChoice(int index) => choices[index];

        /// <summary>The index whose weight span holds normalizedIndex (0..1) of the total.</summary>
        public int EvaluateToChoiceIndex(float normalizedIndex)
        {
            if (Count == 0) return -1;
            float at = normalizedIndex * totalWeight, sum = 0f;
            for (int i = 0; i < Count; i++) { sum += choices[i].weight; if (at < sum) return i; }
            return Count - 1;
        }

        public T Evaluate(float normalizedIndex) { int i = EvaluateToChoiceIndex(normalizedIndex); return i < 0 ? default : choices[i].value; }
    }
}

namespace RoR2.Navigation
{
    [Flags]
    public enum NodeFlags : byte { None = 0, NoCeiling = 1, TeleporterOK = 2, NoCharacterSpawn = 4, NoChestSpawn = 8, NoShrineSpawn = 16 }

    public class NodeGraph : ScriptableObject
    {
        public struct NodeIndex : IEquatable<NodeIndex>
        {
            public int nodeIndex;
            public static readonly NodeIndex invalid = new NodeIndex(-1);
            public NodeIndex(int nodeIndex) { this.nodeIndex = nodeIndex; }
            public bool Equals(NodeIndex other) => nodeIndex == other.nodeIndex;
            public override bool Equals(object obj) => obj is NodeIndex n && Equals(n);
            public override int GetHashCode() => nodeIndex;
            public static bool operator ==(NodeIndex a, NodeIndex b) => a.nodeIndex == b.nodeIndex;
            public static bool operator !=(NodeIndex a, NodeIndex b) => a.nodeIndex != b.nodeIndex;
        }

        public struct Node
        {
            public Vector3 position;
            public HullMask forbiddenHulls;
            public NodeFlags flags;
        }

        public Node[] nodes = Array.Empty<Node>();

        public void SetNodes(IList<Node> newNodes) { nodes = new Node[newNodes.Count]; newNodes.CopyTo(nodes, 0); }

        public int GetNodeCount() => nodes.Length;

        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        {
            if (nodeIndex.nodeIndex >= 0 && nodeIndex.nodeIndex < nodes.Length) { position = nodes[nodeIndex.nodeIndex].position; return true; }
            position = Vector3.zero;
            return false;
        }

        static HullMask MaskOf(HullClassification hull) => (HullMask)(1 << (int)hull);

        public NodeIndex FindClosestNode(Vector3 position, HullClassification hullClassification, float maxDistance = float.PositiveInfinity)
        {
            var mask = MaskOf(hullClassification);
            int best = -1; float bestSq = maxDistance * maxDistance;
            for (int i = 0; i < nodes.Length; i++)
            {
                if ((nodes[i].forbiddenHulls & mask) != 0) continue;
                float sq = (nodes[i].position - position).sqrMagnitude;
                if (sq <= bestSq) { bestSq = sq; best = i; }
            }
            return new NodeIndex(best);
        }

        public List<NodeIndex> FindNodesInRange(Vector3 position, float minRange, float maxRange, HullMask hullMask)
        {
            var found = new List<NodeIndex>();
            float minSq = minRange * minRange, maxSq = maxRange * maxRange;
            for (int i = 0; i < nodes.Length; i++)
            {
                if ((nodes[i].forbiddenHulls & hullMask) != 0) continue;
                float sq = (nodes[i].position - position).sqrMagnitude;
                if (sq >= minSq && sq <= maxSq) found.Add(new NodeIndex(i));
            }
            return found;
        }
    }

    public class MapNode : MonoBehaviour
    {
        public HullMask forbiddenHulls;
        public NodeFlags flags;
    }

    public class MapNodeGroup : MonoBehaviour
    {
        public enum GraphType { Ground, Air, Rail }

        public GraphType graphType;
        public NodeGraph nodeGraph;

        /// <summary>Writes the positions and flags of the group's MapNodes into the graph.</summary>
        public void Bake(NodeGraph graph)
        {
            var nodes = new List<NodeGraph.Node>();
            foreach (var n in GetComponentsInChildren<MapNode>())
                nodes.Add(new NodeGraph.Node { position = n.transform.position, forbiddenHulls = n.forbiddenHulls, flags = n.flags });
            graph.SetNodes(nodes);
            nodeGraph = graph;
        }
    }
}
