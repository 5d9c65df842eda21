// Plain stand-in for the host game's pickups (PickupIndex, PickupDef, PickupCatalog, GenericPickupController,
// PickupDropletController), its item catalog and own items (ItemCatalog, RoR2Content.Items), interaction
// reach (Interactor) and colour names (ColorCatalog), with only the members the mod calls: the item catalog numbers
// the items registered, the pickup catalog numbers a pickup for each registered equipment it is asked about, a pickup
// shows its model, a droplet flies under gravity and becomes a pickup where it lands.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public static class ItemCatalog
    {
        static readonly List<ItemDef> defs = new List<ItemDef>();

        // Numbers the defs not yet in the catalog after the ones there.
        internal static void SetItemDefs(ItemDef[] newItemDefs)
        {
            foreach (var d in newItemDefs)
            {
                if (!d || defs.Contains(d)) continue;
                d.itemIndex = (ItemIndex)defs.Count;
                defs.Add(d);
            }
        }

        internal static ItemDef Make(string name)
        {
            var d = ScriptableObject.CreateInstance<ItemDef>();
            d.name = name;
            SetItemDefs(new[] { d });
            return d;
        }
    }

    public static partial class RoR2Content
    {
        public static class Items
        {
            public static ItemDef BoostHp = ItemCatalog.Make("BoostHp");
            public static ItemDef SecondarySkillMagazine = ItemCatalog.Make("SecondarySkillMagazine");
        }
    }

    public static class ColorCatalog
    {
        public enum ColorIndex { None, Equipment }
    }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public static readonly PickupIndex none = new PickupIndex(-1);
        public readonly int value;
        public PickupIndex(int value) { this.value = value < 0 ? -1 : value; }
        public bool isValid => value >= 0 && value < PickupCatalog.pickupCount;
        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex p && Equals(p);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
    }

    internal class PickupDef
    {
        public PickupIndex pickupIndex;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public GameObject displayPrefab;
    }

    public static class PickupCatalog
    {
        static readonly List<PickupDef> defs = new List<PickupDef>();
        static readonly Dictionary<EquipmentIndex, PickupDef> byEquipment = new Dictionary<EquipmentIndex, PickupDef>();

        internal static int pickupCount => defs.Count;

        internal static PickupDef GetPickupDef(PickupIndex pickupIndex)
            => pickupIndex.value >= 0 && pickupIndex.value < defs.Count ? defs[pickupIndex.value] : null;

        /// <summary>The pickup of an equipment in the equipment catalog (numbered the first time it is asked for), else none.</summary>
        public static PickupIndex FindPickupIndex(EquipmentIndex equipmentIndex)
        {
            if (byEquipment.TryGetValue(equipmentIndex, out var known)) return known.pickupIndex;
            var equipmentDef = EquipmentCatalog.GetEquipmentDef(equipmentIndex);
            if (!equipmentDef) return PickupIndex.none;
            var def = new PickupDef { pickupIndex = new PickupIndex(defs.Count), equipmentIndex = equipmentIndex, displayPrefab = equipmentDef.pickupModelPrefab };
            defs.Add(def);
            byEquipment[equipmentIndex] = def;
            return def.pickupIndex;
        }
    }

    /// <summary>A pickup lying in the world, showing its model.</summary>
    public class GenericPickupController : MonoBehaviour
    {
        public PickupIndex pickupIndex = PickupIndex.none;

        public struct CreatePickupInfo
        {
            public Vector3 position;
            public Quaternion rotation;
            public PickupIndex pickupIndex;
        }

        public static GenericPickupController CreatePickup(ref CreatePickupInfo createPickupInfo)
        {
            var go = new GameObject("GenericPickup");
            go.transform.position = createPickupInfo.position;
            go.transform.rotation = createPickupInfo.rotation;
            var pickup = go.AddComponent<GenericPickupController>();
            pickup.pickupIndex = createPickupInfo.pickupIndex;
            var def = PickupCatalog.GetPickupDef(createPickupInfo.pickupIndex);
            if (def != null && def.displayPrefab) Instantiate(def.displayPrefab, go.transform, false);
            return pickup;
        }
    }

    /// <summary>A thrown pickup: it flies under gravity and becomes a pickup where it lands (on what it hits, or back at
    /// the height it was thrown from).</summary>
    public class PickupDropletController : MonoBehaviour
    {
        PickupIndex pickupIndex = PickupIndex.none;
        Vector3 velocity;
        float launchHeight;

        public static void CreatePickupDroplet(PickupIndex pickupIndex, Vector3 position, Vector3 velocity)
        {
            var go = new GameObject("PickupDroplet");
            go.transform.position = position;
            var droplet = go.AddComponent<PickupDropletController>();
            droplet.pickupIndex = pickupIndex;
            droplet.velocity = velocity;
            droplet.launchHeight = position.y;
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            velocity += Physics.gravity * dt;
            var from = transform.position;
            var step = velocity * dt;
            if (velocity.y < 0f)
            {
                if (step.sqrMagnitude > 0f && Physics.Raycast(from, step.normalized, out var hit, step.magnitude)) { Land(hit.point); return; }
                if (from.y + step.y <= launchHeight) { Land(new Vector3(from.x + step.x, launchHeight, from.z + step.z)); return; }
            }
            transform.position = from + step;
        }

        void Land(Vector3 at)
        {
            var info = new GenericPickupController.CreatePickupInfo { position = at, rotation = Quaternion.identity, pickupIndex = pickupIndex };
            GenericPickupController.CreatePickup(ref info);
            Destroy(gameObject);
        }
    }

    /// <summary>How far a body reaches to interact.</summary>
    public class Interactor : MonoBehaviour
    {
        public float maxInteractionDistance = 1f;
    }
}
