// Plain stand-in for the host game's expansions and entitlements (RoR2.ExpansionManagement, RoR2.EntitlementManagement),
// with only the members the mod calls.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.EntitlementManagement
{
    public class EntitlementDef : ScriptableObject
    {
        public string nameToken = "";
    }

    /// <summary>Which entitlements the local users hold.</summary>
    public class LocalUserEntitlementTracker
    {
        readonly HashSet<EntitlementDef> held = new HashSet<EntitlementDef>();
        public void Grant(EntitlementDef entitlementDef) { if (entitlementDef) held.Add(entitlementDef); }
        public void Revoke(EntitlementDef entitlementDef) => held.Remove(entitlementDef);
        public bool AnyUserHasEntitlement(EntitlementDef entitlementDef) => entitlementDef && held.Contains(entitlementDef);
    }

    public static class EntitlementManager
    {
        public static LocalUserEntitlementTracker localUserEntitlementTracker { get; set; }
    }
}

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : ScriptableObject
    {
        public string nameToken = "";
        public string descriptionToken = "";
        public Sprite iconSprite;
        public EntitlementManagement.EntitlementDef requiredEntitlement;
    }

    public class ExpansionRequirementComponent : MonoBehaviour
    {
        public ExpansionDef requiredExpansion;
    }
}
