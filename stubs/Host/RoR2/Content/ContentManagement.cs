// Stand-in for the host game's content loading (RoR2.ContentManagement): providers register, load their packs, the manager merges them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class ProgressArgs
    {
        public float progress { get; private set; }
        public void ReportProgress(float value) => progress = Mathf.Clamp01(value);
    }
    public class LoadStaticContentAsyncArgs : ProgressArgs { }
    public class GetContentPackAsyncArgs : ProgressArgs
    {
        public ContentPack output = new ContentPack();
        public int retriesRemaining;
    }
    public class FinalizeAsyncArgs : ProgressArgs { }

    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> items = new List<T>();
        public int Length => items.Count;
        public T this[int i] => items[i];
        public void Add(T[] more) { foreach (var x in more) if (x != null && !items.Contains(x)) items.Add(x); }
        public void Clear() => items.Clear();
        public void CopyFrom(NamedAssetCollection<T> other) { items.Clear(); items.AddRange(other.items); }
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier = "";
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new();
        public readonly NamedAssetCollection<GameObject> masterPrefabs = new();
        public readonly NamedAssetCollection<GameObject> projectilePrefabs = new();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new();
        public readonly NamedAssetCollection<UnlockableDef> unlockableDefs = new();
        public readonly NamedAssetCollection<Skills.SkillDef> skillDefs = new();
        public readonly NamedAssetCollection<Skills.SkillFamily> skillFamilies = new();
        public readonly NamedAssetCollection<Type> entityStateTypes = new();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new();
        public readonly NamedAssetCollection<EquipmentDef> equipmentDefs = new();
        public readonly NamedAssetCollection<EffectDef> effectDefs = new();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.CopyFrom(src.bodyPrefabs);
            dest.masterPrefabs.CopyFrom(src.masterPrefabs);
            dest.projectilePrefabs.CopyFrom(src.projectilePrefabs);
            dest.survivorDefs.CopyFrom(src.survivorDefs);
            dest.unlockableDefs.CopyFrom(src.unlockableDefs);
            dest.skillDefs.CopyFrom(src.skillDefs);
            dest.skillFamilies.CopyFrom(src.skillFamilies);
            dest.entityStateTypes.CopyFrom(src.entityStateTypes);
            dest.buffDefs.CopyFrom(src.buffDefs);
            dest.equipmentDefs.CopyFrom(src.equipmentDefs);
            dest.effectDefs.CopyFrom(src.effectDefs);
        }
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        static readonly List<ContentPack> packs = new List<ContentPack>();
        public static IReadOnlyList<ContentPack> allLoadedContentPacks => packs;

        /// <summary>Asks every subscriber for providers, then runs each provider's three steps to the end and keeps its pack.</summary>
        public static void LoadAll()
        {
            LoadGameContent();
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            foreach (var p in providers)
            {
                Drain(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                var get = new GetContentPackAsyncArgs();
                Drain(p.GenerateContentPackAsync(get));
                get.output.identifier = p.identifier; // the manager names each pack by its provider
                Drain(p.FinalizeAsync(new FinalizeAsyncArgs()));
                packs.Add(get.output);
                foreach (var s in get.output.survivorDefs) SurvivorCatalog.Register(s);
                foreach (var e in get.output.effectDefs) EffectCatalog.Register(e);
                BodyCatalog.SetBodyPrefabs(new List<GameObject>(get.output.bodyPrefabs).ToArray());
                MasterCatalog.SetEntries(new List<GameObject>(get.output.masterPrefabs).ToArray());
                BuffCatalog.SetBuffDefs(new List<BuffDef>(get.output.buffDefs).ToArray());
                EquipmentCatalog.SetEquipmentDefs(new List<EquipmentDef>(get.output.equipmentDefs).ToArray());
            }
        }

        // The game's own content before the mods': its survivor body (a blank placeholder asset) with its survivor def, and
        // a blank first stage.
        static void LoadGameContent()
        {
            if (BodyCatalog.FindBodyPrefab("CommandoBody")) return;
            var commando = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion();
            BodyCatalog.SetBodyPrefabs(new[] { commando });
            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.cachedName = "Commando";
            survivor.bodyPrefab = commando;
            SurvivorCatalog.Register(survivor);
            var stage = ScriptableObject.CreateInstance<SceneDef>();
            stage.cachedName = "golemplains";
            stage.stageOrder = 1;
            SceneCatalog.SetSceneDefs(new[] { stage });
            var masters = new[] { "Lemurian", "Beetle" }.Select(n => UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>($"RoR2/Base/{n}/{n}Master.prefab").WaitForCompletion()).ToArray();
            MasterCatalog.SetEntries(masters);
            // The blank stage's scene holds its ground (a flat plane on the world layer), its stage info with the stage's
            // monster pool (woken as the scene loads) and its combat director.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) =>
            {
                if (scene.name != stage.cachedName) return;
                var ground = new GameObject("Ground") { layer = LayerIndex.world.intVal };
                ground.transform.position = new Vector3(0f, -0.5f, 0f);
                ground.AddComponent<BoxCollider>().size = new Vector3(500f, 1f, 500f);
                var director = new GameObject("Director");
                director.SetActive(false);
                director.AddComponent<DirectorCore>();
                director.AddComponent<CombatDirector>();
                director.AddComponent<ClassicStageInfo>().monsterDccsPool = UnityEngine.AddressableAssets.Addressables
                    .LoadAssetAsync<DccsPool>("RoR2/Base/golemplains/dpGolemplainsMonsters.asset").WaitForCompletion();
                director.SetActive(true);
                UnityEngine.SceneManagement.SceneManager.sceneUnloaded += Unload;
                void Unload(UnityEngine.SceneManagement.Scene gone)
                {
                    UnityEngine.SceneManagement.SceneManager.sceneUnloaded -= Unload;
                    UnityEngine.Object.Destroy(ground);
                    UnityEngine.Object.Destroy(director);
                }
            };
        }

        static void Drain(IEnumerator e)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(e);
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is IEnumerator inner) stack.Push(inner);
                else Loop.Step(); // the host loads content over frames: each other yield waits for the next one
            }
        }
    }
}
