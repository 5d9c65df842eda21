/*
 * Patches the loadout panel's private Row.FromSkin, reached through reflection, so that a skin row
 * built for a Deadlock hero body with no skins gets one button, using the hero's small image and
 * primary colour.
 */
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Events;

namespace DeadlockOfRain
{
    /// <summary>
    /// No artwork for the skin: the default gets one button, which is "this hero's look".
    /// </summary>
    [HarmonyPatch]
    internal static class LoadoutSkinRowPatch
    {
        /// <summary>
        /// The inner Row type is private, so it is looked up by name and then used for both field
        /// and method access.
        /// </summary>
        private static System.Type rowType = AccessTools.Inner(typeof(LoadoutPanelController), "Row");

        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(rowType, "FromSkin");
        }

        private static void Postfix(object __result, LoadoutPanelController owner, BodyIndex bodyIndex)
        {
            if (__result == null) { return; }
            System.Collections.IList rowData = (System.Collections.IList)AccessTools.Field(rowType, "rowData").GetValue(__result);
            // A row that already has entries is left alone.
            if (rowData == null || rowData.Count > 0) { return; }
            CharacterBody prefab = BodyCatalog.GetBodyPrefabBodyComponent(bodyIndex);
            DeadlockHero dh = prefab ? prefab.GetComponent<DeadlockHero>() : null;
            if (!dh) { return; }
            Sheets.HeroRow row = Sheet.Hero(dh.HeroId);
            Sprite icon = DeadlockCache.Sprite(row.ImageSmall);
            Survivors.Tokens["DLR_SKIN_DEFAULT"] = "Default";
            // The argument array must match AddButton's parameter order exactly, and the button's
            // click action does nothing.
            AccessTools.Method(rowType, "AddButton").Invoke(__result, new object[]
            {
                owner, icon, "DLR_SKIN_DEFAULT", "", Sheet.Color(row.PrimaryColor), (UnityAction)(() => { }), "", null, false, 0
            });
        }
    }
}
