/*
 * Harmony patches that fold sheet-defined buff effects into the game's stat and damage code. After
 * RecalculateStats, the postfix sums each active buff row's stat changes and writes them back
 * through CharacterBody property setters, which it finds by reflection and caches. The prefix and
 * a per-body record of the last bonus health keep current health in step when max health changes.
 * Two further patches shorten debuffs by a hero's DebuffResist, and in TakeDamage they roll
 * evasion for one buff and scale damage dealt by a buff's owner.
 */
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using DeadlockOfRain.Sheets;

namespace DeadlockOfRain
{
    [HarmonyPatch(typeof(CharacterBody), "RecalculateStats")]
    internal static class StatsPatch
    {
        /// <summary>
        /// Stores per body the max-health bonus added on the previous pass; the weak table does not
        /// keep destroyed bodies alive.
        /// </summary>
        private static readonly ConditionalWeakTable<CharacterBody, float[]> lastHealthAdd = new ConditionalWeakTable<CharacterBody, float[]>();
        private static readonly Dictionary<string, MethodInfo> setters = new Dictionary<string, MethodInfo>();

        private static void Prefix(CharacterBody __instance, out float[] __state)
        {
            __state = null;
            CharacterBody b = __instance;
            // Captured only after a non-zero bonus was applied: current health and the max health
            // without that bonus.
            if (!NetworkServer.active || !b.healthComponent || !lastHealthAdd.TryGetValue(b, out var h) || h[0] == 0f) return;
            __state = new float[] { b.healthComponent.health, b.maxHealth - h[0] };
        }

        private static void Postfix(CharacterBody __instance, float[] __state)
        {
            CharacterBody b = __instance;
            float oldMax = b.maxHealth;
            float ms = 0f, atk = 0f, arm = 0f, reg = 0f, resist = 0f, hp = 0f, accel = 0f, jp = 0f, jc = 0f, lin = 0f;
            foreach (BuffRow row in BuffRow.All)
            {
                if (row.MoveSpeedAdd == 0f && row.AttackSpeedAdd == 0f && row.ArmorAdd == 0f && row.RegenAdd == 0f
                    && row.SlowResist == 0f && row.MaxHealthAdd == 0f && row.AccelerationAdd == 0f && row.JumpPowerAdd == 0f && row.JumpCountAdd == 0f) continue;
                BuffDef def = Buffs.Get(row.Id);
                if (!def) continue;
                int count = b.GetBuffCount(def);
                if (count <= 0) continue;
                int n = row.CanStack ? count : 1;
                // Bosses take only (1 - BossStatCut) of the move and attack speed changes.
                float boss = b.isChampion ? 1f - row.BossStatCut : 1f;
                if (row.LinearSlow) lin += row.MoveSpeedAdd * n * boss; else ms += row.MoveSpeedAdd * n * boss;
                atk += row.AttackSpeedAdd * n * boss;
                arm += row.ArmorAdd * n;
                reg += row.RegenAdd * n;
                hp += row.MaxHealthAdd * n;
                accel += row.AccelerationAdd * n;
                jp += row.JumpPowerAdd * n;
                jc += row.JumpCountAdd * n;
                // Slow resist uses the strongest row rather than a sum.
                resist = Mathf.Max(resist, row.SlowResist);
            }
            // Written when non-zero or already recorded, so a bonus dropping to 0 is stored as 0
            // and the prefix stops acting.
            if (hp != 0f || lastHealthAdd.TryGetValue(b, out _)) lastHealthAdd.GetValue(b, _ => new float[1])[0] = hp;
            if (hp != 0f) Set(b, "maxHealth", b.maxHealth + hp);
            if (__state != null && NetworkServer.active && b.healthComponent && b.healthComponent.alive)
                b.healthComponent.Networkhealth = Mathf.Clamp(__state[0] + Mathf.Max(0f, oldMax - __state[1]), 1f, b.maxHealth);
            // Multipliers are floored at 0.02 and 0.1, and the jump count at 0.
            if (accel != 0f) Set(b, "acceleration", b.acceleration * Mathf.Max(0.02f, 1f + accel));
            if (jp != 0f) Set(b, "jumpPower", b.jumpPower * Mathf.Max(0.1f, 1f + jp));
            if (jc != 0f) SetInt(b, "maxJumpCount", Mathf.Max(0, b.maxJumpCount + (int)jc));
            if (ms == 0f && atk == 0f && arm == 0f && reg == 0f && resist == 0f && lin == 0f) return;
            float speed = b.moveSpeed;
            // Positive sums multiply the speed and negative ones divide it, so ms -1 halves the
            // speed and never reaches zero; linear slows scale directly, floored at 10%.
            if (ms > 0f) speed *= 1f + ms; else if (ms < 0f) speed /= 1f - ms;
            if (lin < 0f) speed *= Mathf.Max(0.1f, 1f + lin);
            if (resist > 0f)
            {
                // Resist pulls a slowed speed back toward the level-based speed, including sprint,
                // by the fraction resist. Example: speed 4, base 7 and resist 0.5 give 5.5.
                float baseSpeed = (b.baseMoveSpeed + b.levelMoveSpeed * (b.level - 1f)) * (b.isSprinting ? b.sprintingSpeedMultiplier : 1f);
                if (speed < baseSpeed) speed += (baseSpeed - speed) * resist;
            }
            Set(b, "moveSpeed", speed);
            Set(b, "attackSpeed", b.attackSpeed * Mathf.Max(0.1f, 1f + atk));
            Set(b, "armor", b.armor + arm);
            // Scales the regen bonus by 20% per level above 1, so level 6 doubles it.
            Set(b, "regen", b.regen + reg * (1f + 0.2f * (b.level - 1f)));
        }

        private static void Set(CharacterBody b, string prop, float v)
        {
            // Caches each setter by name, and SetInt shares the same cache.
            if (!setters.TryGetValue(prop, out var m)) setters[prop] = m = AccessTools.PropertySetter(typeof(CharacterBody), prop);
            m.Invoke(b, new object[] { v });
        }

        private static void SetInt(CharacterBody b, string prop, int v)
        {
            if (!setters.TryGetValue(prop, out var m)) setters[prop] = m = AccessTools.PropertySetter(typeof(CharacterBody), prop);
            m.Invoke(b, new object[] { v });
        }
    }

    [HarmonyPatch(typeof(CharacterBody), "AddTimedBuffInternal")]
    internal static class DebuffResistPatch
    {
        private static void Prefix(CharacterBody __instance, BuffDef buffDef, ref float duration)
        {
            if (!buffDef || !buffDef.isDebuff) return;
            var h = Sheet.Hero(Survivors.HeroOf(__instance));
            // A DebuffResist of 0.3 leaves 70% of the debuff's duration.
            if (h != null && h.DebuffResist > 0f) duration *= 1f - h.DebuffResist;
        }
    }

    [HarmonyPatch(typeof(HealthComponent), nameof(HealthComponent.TakeDamage))]
    internal static class DamagePatch
    {
        private static readonly System.Random rng = new System.Random();

        private static void Prefix(HealthComponent __instance, DamageInfo damageInfo)
        {
            if (damageInfo == null || !__instance) return;
            CharacterBody victim = __instance.body;
            if (!victim) return;
            CharacterBody attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            var dance = Sheet.Buff("bullet_dance");
            // Evasion applies only to damage from another body, and a rejected hit skips the owner
            // bonus below.
            if (dance != null && Buffs.Count(victim, "bullet_dance") > 0 && attacker && attacker != victim && rng.NextDouble() < dance.EvasionChance)
            {
                damageInfo.rejected = true;
                return;
            }
            if (!attacker) return;
            foreach (BuffRow row in BuffRow.All)
            {
                if (row.DamageTakenFromOwnerPerStack <= 0f) continue;
                int count = Buffs.Count(victim, row.Id);
                if (count <= 0 || Buffs.OwnerOf(victim, row.Id) != attacker) continue;
                // Each matching row multiplies in turn; 3 stacks at 0.1 give 1.3, and two such
                // rows give 1.69.
                damageInfo.damage *= 1f + (row.CanStack ? count : 1) * row.DamageTakenFromOwnerPerStack;
            }
        }
    }
}
