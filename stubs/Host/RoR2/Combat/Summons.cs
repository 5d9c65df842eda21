// Plain stand-in for the host game's MasterCatalog and MasterSummon, with only the members the mod calls: the catalog
// keeps the registered master prefabs and finds them by name; a summon makes a master from its prefab (on the team
// given), lets the caller set it up, and spawns its body at the place given.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public static class MasterCatalog
    {
        static readonly List<GameObject> prefabs = new List<GameObject>();

        // Adds the prefabs not yet in the catalog.
        public static void SetEntries(GameObject[] newMasterPrefabs)
        {
            foreach (var p in newMasterPrefabs) if (p && !prefabs.Contains(p)) prefabs.Add(p);
        }

        public static GameObject FindMasterPrefab(string name) => prefabs.Find(p => p && p.name == name);
    }

    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public TeamIndex? teamIndexOverride;
        // No team member limit is kept here, so there is nothing to ignore; the value is kept.
        public bool ignoreTeamMemberLimit;
        public Action<CharacterMaster> preSpawnSetupCallback;

        public CharacterMaster Perform()
        {
            if (!masterPrefab || !masterPrefab.GetComponent<CharacterMaster>()) return null;
            var go = UnityEngine.Object.Instantiate(masterPrefab, position, rotation);
            var master = go.GetComponent<CharacterMaster>();
            if (teamIndexOverride.HasValue) master.teamIndex = teamIndexOverride.Value;
            preSpawnSetupCallback?.Invoke(master);
            master.SpawnBody(position, rotation);
            return master;
        }
    }
}
