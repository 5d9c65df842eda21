// Stand-in for the host game's CharacterMaster: the lasting side of a character (team, money, its body prefab) that
// spawns, keeps and swaps its body.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public class CharacterMaster : MonoBehaviour
    {
        static readonly List<CharacterMaster> instances = new List<CharacterMaster>();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = instances.AsReadOnly();

        public GameObject bodyPrefab;
        public TeamIndex teamIndex;
        public uint money;
        public bool destroyOnBodyDeath = true;
        public event Action<CharacterBody> onBodyStart;
        public event Action onBodyDeath;
        CharacterBody body;

        public Inventory inventory { get; private set; }
        public MinionOwnership minionOwnership { get; private set; }

        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public bool hasEffectiveAuthority => true;
        public bool hasBody => body;
        // The AI parts on this master.
        public CharacterAI.BaseAI[] AiComponents => GetComponents<CharacterAI.BaseAI>();

        void Awake()
        {
            inventory = GetComponent<Inventory>();
            minionOwnership = GetComponent<MinionOwnership>();
            instances.Add(this);
        }
        void OnDestroy() => instances.Remove(this);

        public CharacterBody GetBody() => body;
        public GameObject GetBodyObject() => body ? body.gameObject : null;

        // Makes a body from bodyPrefab at the place given and takes it as its own.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            var go = Instantiate(bodyPrefab, position, rotation);
            var b = go.GetComponent<CharacterBody>();
            if (!b) return null;
            b.master = this;
            var team = go.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            body = b;
            onBodyStart?.Invoke(b);
            return b;
        }

        // Swaps the body for one of the named body prefab, where the old one stood.
        public void TransformBody(string bodyName)
        {
            var prefab = BodyCatalog.FindBodyPrefab(bodyName);
            if (!prefab) return;
            Vector3 at = body ? body.footPosition : transform.position;
            Quaternion rot = body ? body.transform.rotation : Quaternion.identity;
            bodyPrefab = prefab;
            if (body) Destroy(body.gameObject);
            body = null;
            SpawnBody(at, rot);
        }

        // Kills the body for good: its death reaches this master as any death does.
        public void TrueKill()
        {
            var dead = body;
            if (!dead || !dead.healthComponent) OnBodyDeath();
            else if (dead.healthComponent.alive) dead.healthComponent.Suicide(); // a body that died already told it
            if (dead) Destroy(dead.gameObject);
            body = null;
        }

        // The body died: the listeners hear it, and a master that goes with its body (a monster's) is removed.
        internal void OnBodyDeath()
        {
            onBodyDeath?.Invoke();
            if (destroyOnBodyDeath) Destroy(gameObject);
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        static readonly List<PlayerCharacterMasterController> list = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = list.AsReadOnly();
        public string displayName;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        void OnEnable() => list.Add(this);
        void OnDisable() => list.Remove(this);
        public string GetDisplayName() => displayName;
    }
}
