/*
 * Harmony postfix on SkillIcon.LateUpdate that, after each call, finds or adds an AmmoLabel on the
 * icon and calls Show; only primary icons qualify, plus secondary icons whose Survivors row has a
 * Kind starting with "gun_".
 */
using BepInEx;
using HarmonyLib;
using System;
using RoR2;
using UnityEngine.Networking;

namespace DeadlockOfRain
{
  [HarmonyPatch(typeof(RoR2.UI.SkillIcon), "LateUpdate")]
  static class AmmoCounter
  {
    static void Postfix(RoR2.UI.SkillIcon __instance)
    {
      if (__instance.targetSkillSlot != SkillSlot.Primary && __instance.targetSkillSlot != SkillSlot.Secondary) return;
      if (__instance.targetSkillSlot == SkillSlot.Secondary)
      {
        var r = Survivors.RowFor(__instance.targetSkill);
        if (r == null || !r.Kind.StartsWith("gun_")) return;
      }
      var label = __instance.GetComponent<AmmoLabel>();
      if (label == null) label = __instance.gameObject.AddComponent<AmmoLabel>();
      label.Show(__instance);
    }
  }
}
