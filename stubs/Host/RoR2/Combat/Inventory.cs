// Plain stand-in for the host game's Inventory (with ItemIndex/ItemDef and EquipmentState/EquipmentLocation), with only
// the members the mod calls: it counts the items given and taken, and holds one equipment state per slot; the state in
// the active slot is the current equipment, and a spent charge comes back when its charge time has passed.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex { None = -1 }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
    }

    // One equipment held: which one, when its next charge is ready and how many charges it has now.
    public struct EquipmentState
    {
        public readonly EquipmentIndex equipmentIndex;
        public readonly Run.FixedTimeStamp chargeFinishTime;
        public readonly byte charges;
        public readonly bool isDisabled;

        public EquipmentState(EquipmentIndex equipmentIndex, Run.FixedTimeStamp chargeFinishTime, byte charges, bool isDisabled = false)
        {
            this.equipmentIndex = equipmentIndex;
            this.chargeFinishTime = chargeFinishTime;
            this.charges = charges;
            this.isDisabled = isDisabled;
        }

        public static readonly EquipmentState empty = new EquipmentState(EquipmentIndex.None, Run.FixedTimeStamp.now, 0);
        public EquipmentDef equipmentDef => EquipmentCatalog.GetEquipmentDef(equipmentIndex);
    }

    // Where an equipment state is held in an inventory.
    public struct EquipmentLocation
    {
        public readonly int slot;
        public EquipmentLocation(int slot) { this.slot = slot; }
    }

    public class Inventory : MonoBehaviour
    {
        public event Action onInventoryChanged;

        Dictionary<ItemIndex, int> items = new Dictionary<ItemIndex, int>();
        Dictionary<int, EquipmentState> equipment = new Dictionary<int, EquipmentState>();

        // A copy of a prefab's inventory counts its own items (starting from the prefab's).
        void Awake()
        {
            items = new Dictionary<ItemIndex, int>(items);
            equipment = new Dictionary<int, EquipmentState>(equipment);
        }

        public EquipmentLocation activeEquipmentLocation { get; set; } = new EquipmentLocation(0);
        public EquipmentState currentEquipmentState => GetEquipment(activeEquipmentLocation);
        public EquipmentIndex currentEquipmentIndex => currentEquipmentState.equipmentIndex;

        public int GetItemCount(ItemIndex itemIndex) => items.TryGetValue(itemIndex, out int n) ? n : 0;
        public int GetItemCount(ItemDef itemDef) => itemDef ? GetItemCount(itemDef.itemIndex) : 0;

        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            if (itemIndex == ItemIndex.None || count <= 0) return;
            items[itemIndex] = GetItemCount(itemIndex) + count;
            Changed();
        }
        public void GiveItem(ItemDef itemDef, int count = 1) { if (itemDef) GiveItem(itemDef.itemIndex, count); }

        public void RemoveItem(ItemIndex itemIndex, int count = 1)
        {
            int had = GetItemCount(itemIndex);
            if (had <= 0 || count <= 0) return;
            int left = Math.Max(0, had - count);
            if (left == 0) items.Remove(itemIndex); else items[itemIndex] = left;
            Changed();
        }
        public void RemoveItem(ItemDef itemDef, int count = 1) { if (itemDef) RemoveItem(itemDef.itemIndex, count); }

        public EquipmentState GetEquipment(EquipmentLocation location)
            => equipment.TryGetValue(location.slot, out var s) ? s : EquipmentState.empty;

        public void SetEquipment(EquipmentState equipmentState, EquipmentLocation location)
        {
            equipment[location.slot] = equipmentState;
            Changed();
        }
        public void SetEquipment(ref EquipmentState equipmentState, ref EquipmentLocation location) => SetEquipment(equipmentState, location);

        // A fresh state of the equipment given (one charge, ready now) in the slot.
        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex, ref EquipmentLocation location)
            => SetEquipment(new EquipmentState(newEquipmentIndex, Run.FixedTimeStamp.now, 1), location);

        // An equipment with no charge left gets one back once its charge time has passed.
        void FixedUpdate()
        {
            foreach (var slot in new List<int>(equipment.Keys))
            {
                var s = equipment[slot];
                if (s.equipmentIndex == EquipmentIndex.None || s.charges > 0 || !s.chargeFinishTime.hasPassed) continue;
                SetEquipment(new EquipmentState(s.equipmentIndex, s.chargeFinishTime, 1, s.isDisabled), new EquipmentLocation(slot));
            }
        }

        void Changed() => onInventoryChanged?.Invoke();
    }

    // Who a minion belongs to: its owner's master.
    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster { get; set; }
    }
}
