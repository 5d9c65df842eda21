using System.Collections.Generic;
using System.Linq;
using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States;

// Pain: enemy hits a hero takes convert into passive stacks (`HitsPerStack`
// hits = 1 stack). Stacks decay one at a time over the buff's duration.
public static class VictorPain
{
    /// <summary>
    /// Hits counted toward the next stack, per body. Destroyed bodies stay as keys until they are
    /// pruned.
    /// </summary>
    private static readonly Dictionary<CharacterBody, int> hits = new();
    private static readonly Dictionary<CharacterBody, float> decayAt = new();

    public static void Init()
    {
        GlobalEventManager.onServerDamageDealt += OnDamage;
        RoR2Application.onFixedUpdate += Decay;
    }

    // Every enemy hit the hero takes counts toward his next stack.
    private static void OnDamage(DamageReport r)
    {
        if (r == null || r.damageInfo == null) return;
        CharacterBody victim = r.victimBody;
        CharacterBody att = r.attackerBody;
        if (victim && att && att != victim && r.damageDealt > 0f && att.teamComponent.teamIndex != victim.teamComponent.teamIndex)
        {
            HeroRow hero = Sheet.Hero(Survivors.HeroOf(victim));
            if (hero != null && hero.PassiveBuff != "none" && hero.HitsPerStack > 0f)
            {
                // Prunes only past 64 entries. Destroyed bodies test false through Unity's object
                // check.
                if (hits.Count > 64)
                    foreach (CharacterBody b in hits.Keys.Where(b => !b).ToList()) hits.Remove(b);
                int n = hits.TryGetValue(victim, out int c) ? c + 1 : 1;
                // HitsPerStack is truncated: a value of 3 gives one stack on every third hit, then
                // the count restarts at 0, and 2.5 acts as 2.
                if (n >= (int)hero.HitsPerStack) { n = 0; Add(victim, hero.PassiveBuff, 1); }
                hits[victim] = n;
            }
        }
        // Any hit between two different bodies also feeds the reanimation charge.
        if (att && victim && att != victim) ReanimationCharge.OnHit(r);
    }

    public static void Add(CharacterBody b, string id, int n)
    {
        BuffRow row = Sheet.Buff(id); var buff = Buffs.Get(id);
        if (row == null || !buff || !b || !NetworkServer.active) return;
        int cap = Mathf.Max(1, (int)row.MaxStacks);
        // The decay timer restarts only when going up from zero stacks, so gaining stacks never
        // delays the next decay.
        if (b.GetBuffCount(buff) == 0) decayAt[b] = Time.fixedTime + row.Duration;
        // Stacks beyond MaxStacks (at least 1) are dropped.
        for (int i = 0; i < n && b.GetBuffCount(buff) < cap; i++) b.AddBuff(buff);
        // Covers a body that already had stacks but has no timer entry.
        if (!decayAt.ContainsKey(b)) decayAt[b] = Time.fixedTime + row.Duration;
        if (LorviroTest.Active) LorviroTest.Report("pain-stacks", true, b.baseNameToken);
    }

    // Spends up to `n` stacks.
    public static void RemoveOldest(CharacterBody b, string id, int n)
    {
        var buff = Buffs.Get(id);
        if (!b || !buff || !NetworkServer.active) return;
        // Removes fewer than `n` when the body holds fewer.
        for (int i = 0; i < n && b.HasBuff(buff); i++) b.RemoveBuff(buff);
    }

    // Self-inflicted ability cost: drops the body's health by `amount`;
    // non-lethal unless `lethal` is set.
    public static void HurtSelf(CharacterBody b, float amount, bool lethal = false)
    {
        HealthComponent hc = b ? b.healthComponent : null;
        if (!hc || !hc.alive || amount <= 0f || !NetworkServer.active) return;
        // The attacker is the body itself, so OnDamage skips this hit and a self-cost never builds
        // pain. Ignoring armor and block makes the loss exactly `amount`, and proc 0 triggers no
        // procs.
        hc.TakeDamage(new DamageInfo {
            attacker = b.gameObject, inflictor = b.gameObject,
            damage = amount, position = b.corePosition,
            damageType = (lethal ? DamageType.Generic : DamageType.NonLethal)
                | DamageType.BypassArmor | DamageType.BypassBlock,
            procCoefficient = 0f, crit = false,
            damageColorIndex = DamageColorIndex.Item,
        });
    }

    // Stacks bleed off one at a time, one per buff duration.
    private static void Decay()
    {
        if (!NetworkServer.active || decayAt.Count == 0) return;
        float now = Time.fixedTime;
        // The keys are copied because entries are removed or rescheduled inside the loop.
        foreach (CharacterBody b in decayAt.Keys.ToList())
        {
            HeroRow hero = b ? Sheet.Hero(Survivors.HeroOf(b)) : null;
            BuffDef buff = hero != null ? Buffs.Get(hero.PassiveBuff) : null;
            BuffRow row = hero != null ? Sheet.Buff(hero.PassiveBuff) : null;
            // The entry is dropped once the body is gone or has no stacks. The next Add restarts
            // the timer.
            if (!b || !buff || row == null || b.GetBuffCount(buff) == 0) { decayAt.Remove(b); continue; }
            if (now < decayAt[b]) continue;
            b.RemoveBuff(buff);
            // The next deadline is counted from now, so a late check never removes several stacks
            // at once.
            decayAt[b] = now + row.Duration;
        }
    }
}
