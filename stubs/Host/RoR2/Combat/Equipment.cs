// Stand-in for the host game's equipment: EquipmentDef (one kind), EquipmentIndex, EquipmentCatalog (registered defs,
// the ones random triggers and the Enigma may pick) and EquipmentSlot (a body's use of its equipment, the one its inventory holds when it has one).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public enum EquipmentIndex { None = -1 }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public float cooldown;
        public bool canDrop = true;
        public bool enigmaCompatible;
        public bool canBeRandomlyTriggered = true;
        public bool appearsInSinglePlayer = true;
        public bool appearsInMultiPlayer = true;
        public bool isLunar, isBoss;
        public Sprite pickupIconSprite;
        public GameObject pickupModelPrefab;
        public BuffDef passiveBuffDef;
        public ColorCatalog.ColorIndex colorIndex;
    }

    public static class EquipmentCatalog
    {
        static readonly List<EquipmentDef> defs = new List<EquipmentDef>();
        public static readonly List<EquipmentIndex> enigmaEquipmentList = new List<EquipmentIndex>();
        public static readonly List<EquipmentIndex> randomTriggerEquipmentList = new List<EquipmentIndex>();
        public static int equipmentCount => defs.Count;

        // Adds the defs not yet in the catalog, numbering them after the ones there, and lists them for the Enigma
        // and random triggers as their flags say.
        public static void SetEquipmentDefs(EquipmentDef[] newEquipmentDefs)
        {
            foreach (var d in newEquipmentDefs)
            {
                if (!d || defs.Contains(d)) continue;
                d.equipmentIndex = (EquipmentIndex)defs.Count;
                defs.Add(d);
                if (d.enigmaCompatible) enigmaEquipmentList.Add(d.equipmentIndex);
                if (d.canBeRandomlyTriggered && d.canDrop) randomTriggerEquipmentList.Add(d.equipmentIndex);
            }
        }

        public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex)
            => equipmentIndex >= 0 && (int)equipmentIndex < defs.Count ? defs[(int)equipmentIndex] : null;
        public static EquipmentIndex FindEquipmentIndex(string equipmentName)
            => defs.Find(d => d.name == equipmentName) is EquipmentDef d ? d.equipmentIndex : EquipmentIndex.None;
    }

    public static partial class RoR2Content
    {
        public static class Equipment
        {
            public static EquipmentDef BFG = Vanilla("BFG", 140f);
            static EquipmentDef Vanilla(string name, float cooldown)
            {
                var d = new EquipmentDef { name = name, cooldown = cooldown, enigmaCompatible = true };
                EquipmentCatalog.SetEquipmentDefs(new[] { d });
                return d;
            }
        }
    }

    public class EquipmentSlot : MonoBehaviour
    {
        public static event Action<EquipmentSlot, EquipmentIndex> onServerEquipmentActivated;

        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public float cooldownTimer;
        public byte stock = 1;
        CharacterBody body;

        public CharacterBody characterBody => body ? body : body = GetComponent<CharacterBody>();

        // A body with an inventory uses the equipment its inventory holds in the active slot.
        Inventory inventory => characterBody ? characterBody.inventory : null;

        void SyncFromInventory()
        {
            var inv = inventory;
            if (!inv) return;
            var state = inv.currentEquipmentState;
            equipmentIndex = state.equipmentIndex;
            stock = state.charges;
            cooldownTimer = state.charges > 0 ? 0f : Mathf.Max(0f, state.chargeFinishTime.timeUntil);
        }

        // Uses the equipment when it is ready: the action runs, and a use that worked starts the cooldown (and
        // spends a charge of the inventory's equipment).
        public bool ExecuteIfReady()
        {
            SyncFromInventory();
            if (cooldownTimer > 0f || stock <= 0) return false;
            var def = EquipmentCatalog.GetEquipmentDef(equipmentIndex);
            if (!def || !PerformEquipmentAction(def)) return false;
            cooldownTimer = def.cooldown;
            var inv = inventory;
            if (inv)
            {
                var state = inv.currentEquipmentState;
                inv.SetEquipment(new EquipmentState(state.equipmentIndex, Run.FixedTimeStamp.now + def.cooldown, (byte)Math.Max(0, state.charges - 1), state.isDisabled), inv.activeEquipmentLocation);
                SyncFromInventory();
            }
            onServerEquipmentActivated?.Invoke(this, equipmentIndex);
            RpcOnClientEquipmentActivationRecieved();
            return true;
        }

        // What the equipment does. The game's own kinds are not rebuilt here: none of them acts (a plug-in's patch
        // supplies its own).
        [MethodImpl(MethodImplOptions.NoInlining)]
        bool PerformEquipmentAction(EquipmentDef equipmentDef)
        {
            return false;
        }

        // Told to every client after a use (no network here: called in place).
        [MethodImpl(MethodImplOptions.NoInlining)]
        void RpcOnClientEquipmentActivationRecieved()
        {
            lastActivationTime = Time.time;
        }
        public float lastActivationTime { get; private set; } = -1f;

        void FixedUpdate()
        {
            if (cooldownTimer > 0f) cooldownTimer = Mathf.Max(0f, cooldownTimer - Time.deltaTime);
            SyncFromInventory();
            var b = characterBody;
            var input = b ? b.inputBank : null;
            bool requested = b && b.requestEquipmentFire;
            if (requested) b.requestEquipmentFire = false;
            if (requested || input && input.activateEquipment.justPressed) ExecuteIfReady();
        }
    }
}
