/*
 * Builds one BuffDef per BuffRow sheet entry and wraps the game's buff calls in server-only
 * helpers for timed buffs, stacks, damage over time and clearing. Stack counts hits toward a row's
 * trigger threshold, and when it is reached Trigger spreads damage, stun, follow-up buffs and
 * burns to the victim and nearby enemies. A per-id map records which body last applied each buff
 * to each victim, and OwnerOf exposes it to the damage prefix. Create must run before any other
 * call, because Get returns null for ids not yet registered and every helper then does nothing.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using DeadlockOfRain.Sheets;

namespace DeadlockOfRain
{
    public static class Buffs
    {
        /// <summary>
        /// Keyed by sheet row id and filled only by Create; a repeated id overwrites the earlier
        /// def.
        /// </summary>
        public static readonly Dictionary<string, BuffDef> Defs = new Dictionary<string, BuffDef>();
        /// <summary>
        /// For each buff id, maps a victim to the body that last applied that buff; entries are
        /// overwritten on reapplication and never removed here.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<CharacterBody, CharacterBody>> owners = new Dictionary<string, Dictionary<CharacterBody, CharacterBody>>();

        public static BuffDef Get(string id)
        {
            // A null or unknown id yields null instead of throwing, so callers test the result
            // with Unity's implicit bool.
            return id != null && Defs.TryGetValue(id, out var def) ? def : null;
        }

        public static void Create()
        {
            foreach (var b in BuffRow.All)
            {
                var def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = "bdDeadlock" + b.Id;
                def.buffColor = Sheet.Color(b.Color);
                def.canStack = b.CanStack;
                def.isDebuff = b.IsDebuff;
                def.isHidden = b.IsHidden;
                // The sprite is assigned only when the icon is "none" or its image file exists on
                // disk; otherwise iconSprite is left unset.
                if (b.Icon == "none" || System.IO.File.Exists(DeadlockCache.ImageFile(b.Icon))) def.iconSprite = DeadlockCache.Sprite(b.Icon);
                Defs[b.Id] = def;
            }
        }

        public static void InitHooks()
        {
            // Subscribes HealBack to server-side damage events; each call adds another
            // subscription.
            GlobalEventManager.onServerDamageDealt += HealBack.OnDamage;
        }

        public static int Count(CharacterBody b, string id)
        {
            var def = Get(id);
            // Yields 0 when the body is missing or the id is unregistered, so callers need no null
            // checks.
            return b && def ? b.GetBuffCount(def) : 0;
        }

        public static CharacterBody OwnerOf(CharacterBody victim, string id)
        {
            return victim && owners.TryGetValue(id, out var d) && d.TryGetValue(victim, out var o) ? o : null;
        }

        /// <summary>
        /// A max of 0 or less means the stack count is uncapped.
        /// </summary>
        public static void AddTimed(CharacterBody b, string id, float duration, int max = 0)
        {
            var def = Get(id);
            if (!b || !def || !NetworkServer.active) return;
            // A non-positive duration adds a permanent stack instead, still respecting max when
            // one is set.
            if (duration <= 0f)
            {
                if (max <= 0 || b.GetBuffCount(def) < max) b.AddBuff(def);
                return;
            }
            // At the cap, the timed stacks are cleared and max fresh ones added, so a hit on a
            // full stack refreshes every timer. Example: max 3 with 3 stacks gives 3 new stacks at
            // full duration.
            if (max > 0 && b.GetBuffCount(def) >= max)
            {
                b.ClearTimedBuffs(def);
                for (int i = 0; i < max; i++) b.AddTimedBuff(def, duration);
            }
            else b.AddTimedBuff(def, duration);
        }

        public static void Apply(CharacterBody owner, CharacterBody victim, string id, float bossMult = 1f)
        {
            var row = Sheet.Buff(id);
            if (row == null || !victim || !NetworkServer.active) return;
            // Champions get the duration scaled by bossMult, so 4 s with bossMult 0.5 becomes 2 s;
            // a result of 0 or less applies nothing.
            float d = row.Duration * (victim.isChampion ? bossMult : 1f);
            if (d <= 0f) return;
            // Clearing first makes reapplication a refresh to a single stack instead of an extra
            // stack.
            Clear(victim, id);
            AddTimed(victim, id, d);
            SetOwner(owner, victim, id);
            // Disarm rows also apply the base game's skill-disable buff for the same duration,
            // refreshed the same way, and skip it if that def is unavailable.
            if (row.Disarm && DLC2Content.Buffs.DisableAllSkills)
            {
                victim.ClearTimedBuffs(DLC2Content.Buffs.DisableAllSkills);
                victim.AddTimedBuff(DLC2Content.Buffs.DisableAllSkills, d);
            }
            // Chains to the row's companion buff; the id check stops a row from reapplying itself.
            if (row.WithBuff != "none" && row.WithBuff != id) Apply(owner, victim, row.WithBuff, bossMult);
        }

        public static void AddStacks(CharacterBody owner, CharacterBody victim, string id, int n)
        {
            var row = Sheet.Buff(id);
            var def = Get(id);
            if (row == null || !def || !victim || n <= 0 || !NetworkServer.active) return;
            int old = victim.GetBuffCount(def);
            // The new count is old + n, capped at MaxStacks (at least 1) for stackable rows and at
            // 1 otherwise. Example: old 2, n 3, MaxStacks 4 gives 4.
            int max = Mathf.Min(row.CanStack ? Mathf.Max(1, (int)row.MaxStacks) : 1, old + n);
            // Every stack is removed and re-added so that all of them share the row's full
            // duration.
            victim.ClearTimedBuffs(def);
            while (victim.GetBuffCount(def) > 0) victim.RemoveBuff(def);
            for (int i = 0; i < max; i++) victim.AddTimedBuff(def, row.Duration);
            if (owner) SetOwner(owner, victim, id);
            // Plays the hit VFX only when the victim had no stacks before.
            if (old == 0 && row.Vfx != "none") Relay.Vfx(row.Vfx, "hit", victim.corePosition, 1f, victim.gameObject);
        }

        /// <summary>
        /// Returns true only when this call fired the row's trigger.
        /// </summary>
        public static bool Stack(CharacterBody owner, CharacterBody victim, string id, bool crit)
        {
            var row = Sheet.Buff(id);
            if (row == null || !owner || !victim || !NetworkServer.active) return false;
            int cap = row.CanStack ? Mathf.Max(1, (int)row.MaxStacks) : 1;
            int old = Count(victim, id);
            // A crit adds CritStacks stacks (truncated) when that value is positive; every other
            // hit adds one.
            int inc = crit && row.CritStacks > 0f ? (int)row.CritStacks : 1;
            for (int i = 0; i < inc; i++) AddTimed(victim, id, row.Duration, cap);
            SetOwner(owner, victim, id);
            if (row.WithBuff != "none") Apply(owner, victim, row.WithBuff);
            int goal = (int)row.TriggerStacks;
            if (goal <= 0) return false;
            // Derived from old + inc capped at cap rather than recounted from the body.
            int now = Mathf.Min(cap, old + inc);
            // With TriggerClears, it fires once the count reaches goal and then resets the stacks;
            // otherwise it fires whenever the count crosses a multiple of goal. Example: goal 3,
            // old 2, inc 2 gives now 4, and 0 < 1 fires; old 4 to now 5 gives 1 vs 1, which does
            // not fire.
            bool fire = row.TriggerClears ? now >= goal : old / goal < now / goal;
            if (!fire) return false;
            if (row.TriggerClears) Clear(victim, id);
            Trigger(owner, victim, row);
            return true;
        }

        /// <summary>
        /// Hits the victim plus up to TriggerTargets other enemies within TriggerRadius of it.
        /// </summary>
        private static void Trigger(CharacterBody owner, CharacterBody victim, BuffRow row)
        {
            var targets = new List<HurtBox>();
            if (victim.mainHurtBox) targets.Add(victim.mainHurtBox);
            if (row.TriggerTargets > 0f)
                foreach (var h in Fx.Enemies(owner, victim.corePosition, row.TriggerRadius, 64))
                {
                    // The victim is already counted, so with TriggerTargets 2 the list stops at
                    // the victim plus two others.
                    if (targets.Count > row.TriggerTargets) break;
                    // Skips the victim's own extra hurtboxes so that it is hit only once.
                    if (h.healthComponent.body != victim) targets.Add(h);
                }
            var color = Sheet.Color(row.Color);
            Relay.Flash(victim.corePosition, color, 6f, 0.25f);
            foreach (var h in targets)
            {
                var b = h.healthComponent.body;
                // Draws a bolt from the victim to each other target, using the hurtbox position
                // when the target has no body.
                if (b != victim) Relay.Bolt(victim.corePosition, b ? b.corePosition : h.transform.position, color, 0.35f, 0.25f);
                // TriggerDamagePct is converted from a percentage to a fraction before it is
                // passed to Fx.Hit.
                if (row.TriggerDamagePct > 0f) Fx.Hit(owner, h, row.TriggerDamagePct / 100f, 0.5f, h.transform.position, default, DamageColorIndex.WeakPoint, null, false);
                if (row.TriggerStun > 0f) Fx.Stun(h.healthComponent, row.TriggerStun);
                if (row.TriggerBuff != "none" && b) Apply(owner, b, row.TriggerBuff);
                if (row.DotDamagePct > 0f && b) Burn(owner, b, row.DotDamagePct);
            }
            LorviroTest.Report("trigger:" + row.Id, true, owner.baseNameToken);
        }

        public static void Burn(CharacterBody owner, CharacterBody victim, float pct)
        {
            if (!owner || !victim || !NetworkServer.active) return;
            // Fixed 3 s burn with a multiplier of twice the fraction, so pct 10 gives 0.2.
            var info = new InflictDotInfo { attackerObject = owner.gameObject, victimObject = victim.gameObject, dotIndex = DotController.DotIndex.Burn, duration = 3f, damageMultiplier = pct / 100f * 2f };
            DotController.InflictDot(ref info);
            Relay.Sound("infernus_gun", "hit", victim.corePosition);
        }

        public static void Dot(CharacterBody owner, CharacterBody victim, DotController.DotIndex index, float seconds, int stacks)
        {
            if (!owner || !victim || !NetworkServer.active) return;
            // Makes one InflictDot call per requested stack, each at multiplier 1.
            for (int i = 0; i < stacks; i++)
            {
                var info = new InflictDotInfo { attackerObject = owner.gameObject, victimObject = victim.gameObject, dotIndex = index, duration = seconds, damageMultiplier = 1f };
                DotController.InflictDot(ref info);
            }
        }

        public static void Clear(CharacterBody b, string id)
        {
            var def = Get(id);
            if (!b || !def || !NetworkServer.active) return;
            // Timed stacks are cleared first, then any remaining stacks are removed one by one
            // until the buff is gone.
            b.ClearTimedBuffs(def);
            while (b.HasBuff(def)) b.RemoveBuff(def);
        }

        private static void SetOwner(CharacterBody owner, CharacterBody victim, string id)
        {
            // Creates the victim map for an id the first time that id is owned.
            if (!owners.TryGetValue(id, out var d)) owners[id] = d = new Dictionary<CharacterBody, CharacterBody>();
            d[victim] = owner;
        }
    }
}
