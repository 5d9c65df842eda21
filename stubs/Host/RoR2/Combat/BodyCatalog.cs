// Stand-in for the host game's BodyCatalog: every registered body prefab, numbered and found by name.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    public static class BodyCatalog
    {
        static readonly List<GameObject> prefabs = new List<GameObject>();
        public static int bodyCount => prefabs.Count;
        public static IEnumerable<GameObject> allBodyPrefabs => prefabs;

        // Adds the prefabs not yet in the catalog.
        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            foreach (var p in newBodyPrefabs) if (p && !prefabs.Contains(p)) prefabs.Add(p);
        }

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => bodyIndex >= 0 && (int)bodyIndex < prefabs.Count ? prefabs[(int)bodyIndex] : null;
        public static CharacterBody GetBodyPrefabBodyComponent(BodyIndex bodyIndex) { var p = GetBodyPrefab(bodyIndex); return p ? p.GetComponent<CharacterBody>() : null; }
        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)prefabs.FindIndex(p => p && p.name == bodyName);
        public static BodyIndex FindBodyIndex(GameObject bodyObject) => bodyObject ? FindBodyIndex(bodyObject.name.Replace("(Clone)", "")) : BodyIndex.None;
        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));
        public static string GetBodyName(BodyIndex bodyIndex) => GetBodyPrefab(bodyIndex)?.name;
    }
}
