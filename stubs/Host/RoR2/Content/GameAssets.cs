// Plain stand-in for the host game's asset bundle: blank placeholders for the assets the mod loads by key (the
// game's art is not here). At boot it registers itself as a resource locator, as the host does; each asset is built
// on its first load, holding only the plain objects and components its callers read, and kept under an inactive root
// so that, like a prefab, it never runs as a live object.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace RoR2.ContentManagement
{
    internal sealed class GameAssets : IResourceLocator
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register() => Addressables.AddResourceLocator(new GameAssets());

        readonly Dictionary<string, (Type type, Func<object> make)> makers;
        readonly Dictionary<string, object> made = new Dictionary<string, object>();
        GameObject root;

        GameAssets()
        {
            makers = new Dictionary<string, (Type, Func<object>)>
            {
                ["RoR2/Base/Commando/CommandoBody.prefab"] = (typeof(GameObject), () => Body("CommandoBody")),
                ["RoR2/Base/Commando/matCommandoDualies.mat"] = (typeof(Material), () => Blank("matCommandoDualies")),
                ["RoR2/Base/Beetle/BeetleBody.prefab"] = (typeof(GameObject), () => Monster("BeetleBody")),
                ["RoR2/Base/Beetle/BeetleMaster.prefab"] = (typeof(GameObject), () => Master("BeetleMaster", "BeetleBody")),
                ["RoR2/Base/Beetle/cscBeetle.asset"] = (typeof(CharacterSpawnCard), () => Card("cscBeetle", "BeetleMaster")),
                ["RoR2/Base/Lemurian/LemurianBody.prefab"] = (typeof(GameObject), () => Monster("LemurianBody")),
                ["RoR2/Base/Lemurian/LemurianMaster.prefab"] = (typeof(GameObject), () => Master("LemurianMaster", "LemurianBody")),
                ["RoR2/Base/Lemurian/cscLemurian.asset"] = (typeof(CharacterSpawnCard), () => Card("cscLemurian", "LemurianMaster")),
                ["RoR2/Base/Lemurian/Fireball.prefab"] = (typeof(GameObject), () => Fireball()),
                ["RoR2/Base/Lemurian/FireballGhost.prefab"] = (typeof(GameObject), () => Prefab("FireballGhost", typeof(Projectile.ProjectileGhostController))),
                ["RoR2/Base/Tooth/HealPack.prefab"] = (typeof(GameObject), () => HealPack()),
                ["RoR2/Base/golemplains/dpGolemplainsMonsters.asset"] = (typeof(DccsPool), () => Pool()),
                ["RoR2/Base/SiphonOnLowHealth/SiphonNearbyBodyAttachment.prefab"] = (typeof(GameObject), () => Prefab("SiphonNearbyBodyAttachment", typeof(UnityEngine.Networking.NetworkIdentity), typeof(NetworkedBodyAttachment), typeof(SiphonNearbyController))),
            };
        }

        public string LocatorId => "GameAssets";
        public IEnumerable<object> Keys => makers.Keys;

        public bool Locate(object key, Type type, out IList<IResourceLocation> locations)
        {
            locations = null;
            if (!(key is string k) || !makers.TryGetValue(k, out var m)) return false;
            if (type != null && !type.IsAssignableFrom(m.type)) return false;
            locations = new List<IResourceLocation> { new ResourceLocationBase(k, k, m.type, Load(k)) };
            return true;
        }

        Transform Root()
        {
            if (!root)
            {
                root = new GameObject("GameAssets");
                root.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(root);
            }
            return root.transform;
        }

        static Material Blank(string name) => new Material(Shader.Find("Standard")) { name = name };

        // A survivor body: its parts (team, motor, input, the Body and Weapon state machines), a model under a model base with a
        // skinned mesh, a capsule and the four skill slots.
        GameObject Body(string name)
        {
            var body = new GameObject(name);
            body.transform.SetParent(Root(), false);
            body.AddComponent<UnityEngine.Networking.NetworkIdentity>();
            body.AddComponent<CapsuleCollider>();
            body.AddComponent<KinematicCharacterController.KinematicCharacterMotor>();
            var direction = body.AddComponent<CharacterDirection>();
            body.AddComponent<CameraTargetParams>();
            body.AddComponent<Interactor>();

            var modelBase = new GameObject("ModelBase");
            modelBase.transform.SetParent(body.transform, false);
            var model = new GameObject("mdl" + name.Replace("Body", ""));
            model.transform.SetParent(modelBase.transform, false);
            model.AddComponent<CharacterModel>();
            var meshObject = new GameObject("mesh");
            meshObject.transform.SetParent(model.transform, false);
            meshObject.AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh { name = name + "Mesh" };
            var locator = body.AddComponent<ModelLocator>();
            locator.modelBaseTransform = modelBase.transform;
            locator.modelTransform = model.transform;
            direction.targetTransform = modelBase.transform; // the model turns with the body's direction

            body.AddComponent<TeamComponent>();
            body.AddComponent<CharacterMotor>();
            body.AddComponent<InputBankTest>();
            body.AddComponent<EquipmentSlot>();
            Machine(body, "Body", typeof(EntityStates.GenericCharacterMain));
            Machine(body, "Weapon", typeof(EntityStates.Idle));
            body.AddComponent<CharacterBody>();
            body.AddComponent<HealthComponent>();
            var skills = body.AddComponent<SkillLocator>();
            skills.primary = Slot(body, "Primary");
            skills.secondary = Slot(body, "Secondary");
            skills.utility = Slot(body, "Utility");
            skills.special = Slot(body, "Special");
            return body;
        }

        // A monster body: the survivor body's parts, with its death, hurt, sound and reward parts, plain health and
        // speed so that it lives until hurt and walks, and one hurt box on its model for hits to land on.
        GameObject Monster(string name)
        {
            var body = Body(name);
            var stats = body.GetComponent<CharacterBody>();
            stats.baseMaxHealth = 100f;
            stats.baseMoveSpeed = 7f;
            stats.baseAcceleration = 40f;
            var model = body.GetComponent<ModelLocator>().modelTransform;
            var box = new GameObject("HurtBox") { layer = LayerIndex.entityPrecise.intVal };
            box.transform.SetParent(model, false);
            var shape = box.AddComponent<CapsuleCollider>();
            shape.radius = 0.5f; shape.height = 2f; shape.center = new Vector3(0f, 1f, 0f);
            var hurt = box.AddComponent<HurtBox>();
            hurt.healthComponent = body.GetComponent<HealthComponent>();
            hurt.isBullseye = true;
            var group = model.gameObject.AddComponent<HurtBoxGroup>();
            group.hurtBoxes = new[] { hurt };
            group.mainHurtBox = hurt;
            group.bullseyeCount = 1;
            hurt.hurtBoxGroup = group;
            hurt.indexInGroup = 0;
            var main = EntityStateMachine.FindByCustomName(body, "Body");
            var death = body.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = main;
            death.deathState = new EntityStates.SerializableEntityStateType(typeof(EntityStates.GenericCharacterDeath));
            body.AddComponent<SetStateOnHurt>().targetStateMachine = main;
            body.AddComponent<SfxLocator>();
            body.AddComponent<DeathRewards>();
            return body;
        }

        // A monster master: its AI (with no skill drivers of its own here), on the monster team, with the body named.
        GameObject Master(string name, string bodyKey)
        {
            var master = new GameObject(name);
            master.transform.SetParent(Root(), false);
            master.AddComponent<UnityEngine.Networking.NetworkIdentity>();
            master.AddComponent<Inventory>();
            var m = master.AddComponent<CharacterMaster>();
            m.teamIndex = TeamIndex.Monster;
            m.bodyPrefab = (GameObject)Load("RoR2/Base/" + bodyKey.Replace("Body", "") + "/" + bodyKey + ".prefab");
            master.AddComponent<CharacterAI.BaseAI>();
            return master;
        }

        // A monster's spawn card: its master, at a plain cost.
        CharacterSpawnCard Card(string name, string masterKey)
        {
            var card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            card.name = name;
            card.prefab = (GameObject)Load("RoR2/Base/" + masterKey.Replace("Master", "") + "/" + masterKey + ".prefab");
            card.directorCreditCost = 10;
            return card;
        }

        // The blank first stage's monster pool: its basic monsters (the Lemurian and the Beetle) always in, and an
        // empty family category.
        DccsPool Pool()
        {
            var monsters = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
            monsters.name = "dccsGolemplainsMonsters";
            int basic = monsters.AddCategory("Basic Monsters", 1f);
            foreach (var key in new[] { "RoR2/Base/Lemurian/cscLemurian.asset", "RoR2/Base/Beetle/cscBeetle.asset" })
                monsters.AddCard(basic, new DirectorCard { spawnCard = (SpawnCard)Load(key), selectionWeight = 1 });
            var pool = ScriptableObject.CreateInstance<DccsPool>();
            pool.name = "dpGolemplainsMonsters";
            pool.poolCategories = new[]
            {
                new DccsPool.Category { name = "Standard", alwaysIncluded = new[] { new DccsPool.PoolEntry { dccs = monsters, weight = 1f } } },
                new DccsPool.Category { name = R2API.DirectorAPI.Helpers.MonsterPoolCategories.Family },
            };
            return pool;
        }

        GameObject Prefab(string name, params Type[] parts)
        {
            var go = new GameObject(name, parts);
            go.transform.SetParent(Root(), false);
            return go;
        }

        // A lobbed projectile: its controller, damage, straight flight and rigidbody.
        GameObject Fireball() => Prefab("Fireball", typeof(UnityEngine.Networking.NetworkIdentity), typeof(Projectile.ProjectileController),
            typeof(Projectile.ProjectileDamage), typeof(Projectile.ProjectileSimple), typeof(Rigidbody));

        // A healing orb: its team, its timer, and a trigger child that heals and removes the whole orb.
        GameObject HealPack()
        {
            var pack = Prefab("HealPack", typeof(UnityEngine.Networking.NetworkIdentity), typeof(TeamFilter), typeof(DestroyOnTimer));
            var trigger = new GameObject("PickupTrigger");
            trigger.transform.SetParent(pack.transform, false);
            trigger.AddComponent<SphereCollider>().isTrigger = true;
            var pickup = trigger.AddComponent<HealthPickup>();
            pickup.baseObject = pack;
            pickup.teamFilter = pack.GetComponent<TeamFilter>();
            return pack;
        }

        object Load(string key)
        {
            if (!made.TryGetValue(key, out var asset)) made[key] = asset = makers[key].make();
            return asset;
        }

        static void Machine(GameObject body, string name, Type state)
        {
            var machine = body.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.initialStateType = machine.mainStateType = new EntityStates.SerializableEntityStateType(state);
        }

        static GenericSkill Slot(GameObject body, string name)
        {
            var slot = body.AddComponent<GenericSkill>();
            slot.skillName = name;
            return slot;
        }
    }
}
