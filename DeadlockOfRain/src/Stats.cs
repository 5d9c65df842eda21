/*
 * Harmony patches layer the sheet's buff and hero rows onto vanilla character stats, buff
 * durations and incoming damage. After RecalculateStats the postfix sums each active buff's
 * modifiers and writes the results through cached reflective setters; the prefix and a weak
 * per-body table carry the last max-health bonus across calls so current health can be rebuilt. A
 * prefix on the internal timed-buff add shortens debuffs for heroes with resistance, and a prefix
 * on TakeDamage handles evasion, forced crits and owner-bound amplification before vanilla damage
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain {
  [HarmonyPatch(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats))]
  internal static class StatsPatch {
    /// <summary>
    /// The one-element array is a mutable box for the last health bonus; weak keys let entries go
    /// away with their bodies.
    /// </summary>
    private static readonly ConditionalWeakTable<CharacterBody, float[]> lastHealthAdd = new ConditionalWeakTable<CharacterBody, float[]>();
    private static readonly Dictionary<string, MethodInfo> setters = new Dictionary<string, MethodInfo>();

    /// <summary>
    /// Saves current health and the max health without the previous bonus; with no table entry or a
    /// zero bonus, state stays null and the postfix leaves health alone.
    /// </summary>
    private static void Prefix(CharacterBody __instance, out float[] __state) {
      __state = null;
      var b = __instance;
      float[] last;
      if (!NetworkServer.active || !b.healthComponent || !lastHealthAdd.TryGetValue(b, out last) || last[0] == 0f) return;
      __state = new[] { b.healthComponent.health, b.maxHealth - last[0] };
    }

    private static void Postfix(CharacterBody __instance, float[] __state) {
      var b = __instance;
      var preMax = b.maxHealth;
      var moveAdd = 0f;
      var attackAdd = 0f;
      var armorAdd = 0f;
      var regenAdd = 0f;
      var slowResist = 0f;
      var healthAdd = 0f;
      var linearMoveAdd = 0f;
      var accelAdd = 0f;
      var jumpPowerAdd = 0f;
      var jumpCountAdd = 0f;
      var damageAdd = 0f;
      var attackBaseAdd = 0f;
      foreach (var row in Sheets.BuffRow.All) {
        if (row.MoveSpeedAdd == 0 && row.AttackSpeedAdd == 0 && row.ArmorAdd == 0 && row.RegenAdd == 0 && row.SlowResist == 0 && row.MaxHealthAdd == 0 && row.AccelerationAdd == 0 && row.JumpPowerAdd == 0 && row.JumpCountAdd == 0 && row.DamageAdd == 0 && row.AttackSpeedBaseAdd == 0) continue;
        var buff = Buffs.Get(row.Id);
        if (!buff) continue;
        var raw = b.GetBuffCount(buff);
        if (raw <= 0) continue;
        var n = row.CanStack ? raw : 1;
        // On champions only movement and attack speed shrink: BossStatCut 0.4 makes each stack
        // count as 0.6.
        var atk = n * (b.isChampion ? 1f - row.BossStatCut : 1f);
        if (row.LinearSlow) linearMoveAdd += row.MoveSpeedAdd * atk;
        else moveAdd += row.MoveSpeedAdd * atk;
        attackAdd     += row.AttackSpeedAdd   * atk;
        attackBaseAdd += row.AttackSpeedBaseAdd * atk;
        armorAdd      += row.ArmorAdd          * n;
        regenAdd      += row.RegenAdd          * n;
        healthAdd     += row.MaxHealthAdd      * n;
        accelAdd      += row.AccelerationAdd   * n;
        jumpPowerAdd  += row.JumpPowerAdd      * n;
        jumpCountAdd  += row.JumpCountAdd      * n;
        damageAdd     += row.DamageAdd         * n;
        // Slow resistance takes the highest row, not a sum.
        if (row.SlowResist > slowResist) slowResist = row.SlowResist;
      }
      // Once a body has an entry it keeps being updated, including back to zero, so the prefix
      // stops restoring health when the bonus ends.
      if (healthAdd != 0f || lastHealthAdd.TryGetValue(b, out _)) lastHealthAdd.GetValue(b, _ => new float[1])[0] = healthAdd;
      if (healthAdd != 0f) Set(b, "maxHealth", b.maxHealth + healthAdd);
      if (__state != null && NetworkServer.active && b.healthComponent && b.healthComponent.alive)
        b.healthComponent.Networkhealth = Mathf.Clamp(__state[0] + Mathf.Max(0f, preMax - __state[1]), 1f, b.maxHealth);
      if (accelAdd != 0f)   Set(b, "acceleration", b.acceleration * Mathf.Max(0.02f, 1f + accelAdd));
      if (jumpPowerAdd != 0f) Set(b, "jumpPower", b.jumpPower * Mathf.Max(0.1f, 1f + jumpPowerAdd));
      if (jumpCountAdd != 0f) SetInt(b, nameof(CharacterBody.maxJumpCount), Mathf.Max(0, b.maxJumpCount + (int)jumpCountAdd));
      if (damageAdd != 0f)
        Set(b, "damage", b.damage * Mathf.Max(0.1f, 1f + damageAdd));
      var mina = b.GetComponent<MinaRuntime>();
      if (mina && mina.Floating) {
        var row = Sheet.Hero(Survivors.HeroOf(b));
        if (row != null && row.FloatMoveSpeedMult > 0f) Set(b, nameof(CharacterBody.moveSpeed), b.moveSpeed * row.FloatMoveSpeedMult);
      }
      // Health, acceleration, jumps, damage and the floating speed are already written above, so
      // this early exit only skips the remaining stats.
      if (moveAdd == 0f && attackAdd == 0f && attackBaseAdd == 0f && armorAdd == 0f && regenAdd == 0f && slowResist == 0f && linearMoveAdd == 0f) return;
      var ms = b.moveSpeed;
      // Gains multiply while slows divide, so -0.5 turns 10 into about 6.67 and a stacked slow
      // never reaches zero.
      if (moveAdd > 0f)      ms *= 1f + moveAdd;
      else if (moveAdd < 0f) ms /= 1f - moveAdd;
      if (linearMoveAdd < 0f) ms *= Mathf.Max(0.1f, 1f + linearMoveAdd);
      if (slowResist > 0f) {
        var baseMs = (b.baseMoveSpeed + b.levelMoveSpeed * (b.level - 1f)) * (b.isSprinting ? b.sprintingSpeedMultiplier : 1f);
        // Restores a share of the gap to base speed, including sprint: base 7, current 4 and
        // resistance 0.5 give 5.5.
        if (ms < baseMs) ms += (baseMs - ms) * slowResist;
      }
      Set(b, nameof(CharacterBody.moveSpeed), ms);
      var attackBase = b.baseAttackSpeed + b.levelAttackSpeed * (b.level - 1f);
      // The base bonus adds a share of level-scaled base attack speed before the percentage
      // multiplier, floored at 0.1.
      Set(b, nameof(CharacterBody.attackSpeed), (b.attackSpeed + attackBase * attackBaseAdd) * Mathf.Max(0.1f, 1f + attackAdd));
      Set(b, nameof(CharacterBody.armor), b.armor + armorAdd);
      // Regen bonuses grow 20 percent per level past the first, doubling at level 6.
      Set(b, nameof(CharacterBody.regen), b.regen + regenAdd * (1f + 0.2f * (b.level - 1f)));
    }

    /// <summary>
    /// Setters are cached per property name and shared with SetInt, so the boxed value must match
    /// each property's type.
    /// </summary>
    private static void Set(CharacterBody b, string prop, float v) {
      MethodInfo set;
      if (!setters.TryGetValue(prop, out set)) setters[prop] = set = AccessTools.PropertySetter(typeof(CharacterBody), prop);
      set.Invoke(b, new object[] { v });
    }
    private static void SetInt(CharacterBody b, string prop, int v) {
      MethodInfo set;
      if (!setters.TryGetValue(prop, out set)) setters[prop] = set = AccessTools.PropertySetter(typeof(CharacterBody), prop);
      set.Invoke(b, new object[] { v });
    }
  }

  [HarmonyPatch(typeof(CharacterBody), "AddTimedBuffInternal")]
  internal static class DebuffResistPatch {
    /// <summary>
    /// Applies to every timed buff that goes through this method, including those from Buffs;
    /// DebuffResist 0.3 turns a 10 second debuff into 7.
    /// </summary>
    private static void Prefix(CharacterBody __instance, BuffDef buffDef, ref float duration) {
      if (!buffDef || !buffDef.isDebuff) return;
      var row = Sheet.Hero(Survivors.HeroOf(__instance));
      if (row != null && row.DebuffResist > 0f) duration *= 1f - row.DebuffResist;
    }
  }

  [HarmonyPatch(typeof(HealthComponent), nameof(HealthComponent.TakeDamage))]
  internal static class DamagePatch {
    private static readonly System.Random rng = new System.Random();

    private static void Prefix(HealthComponent __instance, DamageInfo damageInfo) {
      if (damageInfo == null || !__instance) return;
      var victim = __instance.body;
      if (!victim) return;
      var attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
      var row = Sheet.Buff("bullet_dance");
      // Evasion needs an attacking body other than the victim and returns before crits or
      // amplification apply.
      if (row != null && Buffs.Count(victim, "bullet_dance") > 0 && attacker && attacker != victim && rng.NextDouble() < row.EvasionChance) {
        damageInfo.rejected = true;
        return;
      }
      if (!attacker) return;
      // A mark forces a crit and is used up only by hits that deal damage and can proc.
      if (NetworkServer.active && damageInfo.procCoefficient > 0f && damageInfo.damage > 0f) {
        foreach (var r in Sheets.BuffRow.All)
          if (r.MarkCrit && Buffs.Count(victim, r.Id) > 0) {
            damageInfo.crit = true;
            Buffs.Clear(victim, r.Id);
          }
      }
      foreach (var r in Sheets.BuffRow.All) {
        if (r.DamageTakenFromOwnerPerStack <= 0f) continue;
        var n = Buffs.Count(victim, r.Id);
        // Amplification applies only when the attacker is the recorded owner: 0.05 per stack with
        // 4 stacks gives 1.2 times damage.
        if (n > 0 && Buffs.OwnerOf(victim, r.Id) == attacker) damageInfo.damage *= 1f + (r.CanStack ? n : 1) * r.DamageTakenFromOwnerPerStack;
      }
    }
  }
}
