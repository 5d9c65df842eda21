/*
 * Builds one BuffDef per sheet buff row and runs its lifecycle on the server: timed stacking with
 * caps, chained and disarming applications, stack counters that fire an area trigger, and burn or
 * plain damage-over-time. Each public method that changes buffs on a body returns early unless
 * NetworkServer is active. A per-buff map records which body last applied a buff to each victim,
 * so damage code can ask OwnerOf. Create must run first; until then Get returns null and the other
 * methods do nothing. HealBack, hooked by InitHooks, turns damage a hero takes into healing paid
 * out over time.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain {
  public static class Buffs {
    public static readonly Dictionary<string, BuffDef> Defs = new Dictionary<string, BuffDef>();

    /// <summary>
    /// Null or unknown ids give null, so every caller can test the result as a Unity object and
    /// skip the work.
    /// </summary>
    public static BuffDef Get(string id) {
      BuffDef buff;
      return id != null && Defs.TryGetValue(id, out buff) ? buff : null;
    }

    /// <summary>
    /// The icon is set when the row says "none" or when the image file exists, which keeps a
    /// missing file from reaching the sprite loader. A repeated row id overwrites the earlier def.
    /// </summary>
    public static void Create() {
      foreach (var row in Sheets.BuffRow.All) {
        var buff = ScriptableObject.CreateInstance<BuffDef>();
        buff.name = "bdDeadlock" + row.Id;
        buff.buffColor = Sheet.Color(row.Color);
        buff.canStack = row.CanStack;
        buff.isDebuff = row.IsDebuff;
        buff.isHidden = row.IsHidden;
        if (row.Icon == "none" || System.IO.File.Exists(DeadlockCache.ImageFile(row.Icon))) buff.iconSprite = DeadlockCache.Sprite(row.Icon);
        Defs[row.Id] = buff;
      }
    }

    public static void InitHooks() {
      GlobalEventManager.onServerDamageDealt += HealBack.OnDamage;
    }
    public static int Count(CharacterBody b, string id) {
      var buff = Get(id);
      return b && buff ? b.GetBuffCount(buff) : 0;
    }
    /// <summary>
    /// Sums DamageAdd over active rows, counting stacks only for stackable rows; for example 0.1
    /// with 3 stacks gives 1.3. The floor of 0.1 keeps large negative sums from zeroing or flipping
    /// damage.
    /// </summary>
    public static float DamageMult(CharacterBody b) {
      var add = 0f;
      if (b) foreach (var row in Sheets.BuffRow.All) if (row.DamageAdd != 0) {
          var n = Count(b, row.Id);
          if (n > 0) add += row.DamageAdd * (row.CanStack ? n : 1);
        }
      return Mathf.Max(0.1f, 1f + add);
    }
    public static CharacterBody OwnerOf(CharacterBody victim, string id) {
      Dictionary<CharacterBody, CharacterBody> by;
      CharacterBody owner;
      return victim && owners.TryGetValue(id, out by) && by.TryGetValue(victim, out owner) ? owner : null;
    }

    /// <summary>
    /// A duration of zero or less adds a permanent stack, still under the cap. A timed add at the
    /// cap rebuilds exactly maxStacks timers of the new duration, so hitting the cap refreshes
    /// every stack instead of adding one.
    /// </summary>
    public static void AddTimed(CharacterBody b, string id, float duration = 0f, int maxStacks = 0) {
      var buff = Get(id);
      if (!b || !buff || !NetworkServer.active) return;
      if (duration <= 0f) {
        if (maxStacks <= 0 || b.GetBuffCount(buff) < maxStacks) b.AddBuff(buff);
        return;
      }
      if (maxStacks > 0 && b.GetBuffCount(buff) >= maxStacks) {
        b.ClearTimedBuffs(buff);
        for (var i = 0; i < maxStacks; i++) b.AddTimedBuff(buff, duration);
      } else {
        b.AddTimedBuff(buff, duration);
      }
    }

    /// <summary>
    /// Re-applying resets the buff to one fresh stack. On champions the duration is scaled, so
    /// Duration 4 with bossMult 0.5 lasts 2 seconds. The disarm buff copies the same duration and
    /// only runs when the DLC2 def exists. WithBuff chains another application, skipping a row that
    /// names itself.
    /// </summary>
    public static void Apply(CharacterBody owner, CharacterBody victim, string id, float bossMult = 1f) {
      var row = Sheet.Buff(id);
      if (row == null || !victim || !NetworkServer.active) return;
      var duration = row.Duration * (victim.isChampion ? bossMult : 1f);
      if (duration <= 0f) return;
      Clear(victim, id);
      AddTimed(victim, id, duration);
      SetOwner(owner, victim, id);
      if (row.Disarm && DLC2Content.Buffs.DisableAllSkills) {
        victim.ClearTimedBuffs(DLC2Content.Buffs.DisableAllSkills);
        victim.AddTimedBuff(DLC2Content.Buffs.DisableAllSkills, duration);
      }
      if (row.WithBuff != "none" && row.WithBuff != id) Apply(owner, victim, row.WithBuff, bossMult);
    }

    /// <summary>
    /// Rebuilds the stack count with all timers reset; with 2 stacks, n 3 and MaxStacks 4 the
    /// victim ends with 4 stacks of Duration each. Non-stackable rows cap at 1. The hit effect
    /// plays only when the victim had no stacks before.
    /// </summary>
    public static void AddStacks(CharacterBody owner, CharacterBody victim, string id, int n) {
      var row = Sheet.Buff(id);
      var buff = Get(id);
      if (row == null || !buff || !victim || n <= 0 || !NetworkServer.active) return;
      var before = victim.GetBuffCount(buff);
      var max = row.CanStack ? Mathf.Max(1, (int)row.MaxStacks) : 1;
      var target = Mathf.Min(max, before + n);
      victim.ClearTimedBuffs(buff);
      while (victim.GetBuffCount(buff) > 0) victim.RemoveBuff(buff);
      for (var i = 0; i < target; i++) victim.AddTimedBuff(buff, row.Duration);
      if (owner) SetOwner(owner, victim, id);
      if (before == 0 && row.Vfx != "none") Relay.Vfx(row.Vfx, "hit", victim.corePosition, 1f, victim.gameObject);
    }

    /// <summary>
    /// Returns true only when this call fired the row's trigger, so callers can react to the payoff
    /// hit.
    /// </summary>
    public static bool Stack(CharacterBody owner, CharacterBody victim, string id, bool crit = false) {
      var row = Sheet.Buff(id);
      if (row == null || !owner || !victim || !NetworkServer.active) return false;
      var max   = row.CanStack ? Mathf.Max(1, (int)row.MaxStacks) : 1;
      var count = Count(victim, id);
      // A crit adds CritStacks at once when the row sets it; otherwise one stack.
      var inc   = crit && row.CritStacks > 0 ? (int)row.CritStacks : 1;
      // RefreshAll resets every stack's timer on each hit; the other branch adds stacks one at a
      // time through AddTimed, which only refreshes once the cap is reached.
      if (row.RefreshAll && row.Duration > 0) {
        var buff   = Get(id);
        var target = Mathf.Min(max, count + inc);
        victim.ClearTimedBuffs(buff);
        while (victim.HasBuff(buff)) victim.RemoveBuff(buff);
        for (var i = 0; i < target; i++) victim.AddTimedBuff(buff, row.Duration);
      } else {
        for (var i = 0; i < inc; i++) AddTimed(victim, id, row.Duration, max);
      }
      SetOwner(owner, victim, id);
      if (row.WithBuff != "none") Apply(owner, victim, row.WithBuff, 1f);
      var interval = (int)row.TriggerStacks;
      if (interval <= 0) return false;
      var after = Mathf.Min(max, count + inc);
      // Without TriggerClears the trigger fires when the count crosses a multiple of the interval:
      // with interval 3, going from 2 to 3 gives 0 < 1 and fires, while 3 to 4 gives 1 < 1 and
      // does not. Because after is capped at max, a victim already at the cap does not fire again.
      var fire  = row.TriggerClears ? after >= interval : count / interval < after / interval;
      if (!fire) return false;
      if (row.TriggerClears) Clear(victim, id);
      Trigger(owner, victim, row);
      return true;
    }

    /// <summary>
    /// The victim's main hurtbox is always hit first; nearby enemies of the owner are added when
    /// TriggerTargets is positive. Each target gets a bolt from the victim, percent damage (50
    /// becomes 0.5), a stun, a follow-up buff and a burn, each only when its row value is set.
    /// </summary>
    private static void Trigger(CharacterBody owner, CharacterBody victim, Sheets.BuffRow row) {
      var hits = new List<HurtBox>();
      if (victim.mainHurtBox) hits.Add(victim.mainHurtBox);
      if (row.TriggerTargets > 0)
        foreach (var hit in Fx.Enemies(owner, victim.corePosition, row.TriggerRadius, 64)) {
          if (hits.Count > row.TriggerTargets) break;
          if (hit.healthComponent.body != victim) hits.Add(hit);
        }
      var color = Sheet.Color(row.Color);
      Relay.Flash(victim.corePosition, color, 6f, 0.25f);
      if (row.Vfx != "none") Relay.Vfx(row.Vfx, "trigger", victim.corePosition, row.TriggerRadius);
      foreach (var hit in hits) {
        var body = hit.healthComponent.body;
        if (body != victim) Relay.Bolt(victim.corePosition, body ? body.corePosition : hit.transform.position, color, 0.35f, 0.25f);
        if (row.TriggerDamagePct > 0)
          Fx.Hit(owner, hit, row.TriggerDamagePct / 100f, 0.5f, hit.transform.position, default, DamageColorIndex.WeakPoint);
        if (row.TriggerStun > 0) Fx.Stun(hit.healthComponent, row.TriggerStun);
        if (row.TriggerBuff != "none" && body) Apply(owner, body, row.TriggerBuff);
        if (row.DotDamagePct > 0 && body) Burn(owner, body, row.DotDamagePct);
      }
      LorviroTest.Report("trigger:" + row.Id, true, owner.baseNameToken);
    }

    /// <summary>
    /// The burn lasts 3 seconds with a multiplier of twice the fraction, so pct 25 gives 0.5.
    /// </summary>
    public static void Burn(CharacterBody owner, CharacterBody victim, float pct) {
      if (!owner || !victim || !NetworkServer.active) return;
      var dot = new InflictDotInfo {
        attackerObject = owner.gameObject,
        victimObject = victim.gameObject,
        dotIndex = DotController.DotIndex.Burn,
        duration = 3f,
        damageMultiplier = (pct / 100f) * 2f
      };
      DotController.InflictDot(ref dot);
      Relay.Sound("infernus_gun", "hit", victim.corePosition);
    }

    /// <summary>
    /// Each stack is a separate InflictDot call with multiplier 1, so stacks is the number of dot
    /// instances.
    /// </summary>
    public static void Dot(CharacterBody owner, CharacterBody victim, DotController.DotIndex index, float seconds, int stacks) {
      if (!owner || !victim || !NetworkServer.active) return;
      for (var i = 0; i < stacks; i++) {
        var dot = new InflictDotInfo {
          attackerObject = owner.gameObject,
          victimObject = victim.gameObject,
          dotIndex = index,
          duration = seconds,
          damageMultiplier = 1f
        };
        DotController.InflictDot(ref dot);
      }
    }

    /// <summary>
    /// Clears timed entries first, then removes any remaining stacks, including permanent ones
    /// added with zero duration.
    /// </summary>
    public static void Clear(CharacterBody b, string id) {
      var buff = Get(id);
      if (!b || !buff || !NetworkServer.active) return;
      b.ClearTimedBuffs(buff);
      while (b.HasBuff(buff)) b.RemoveBuff(buff);
    }

    /// <summary>
    /// Maps buff id to victim to the last body that applied it; a later application by another body
    /// overwrites the owner.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<CharacterBody, CharacterBody>> owners = new Dictionary<string, Dictionary<CharacterBody, CharacterBody>>();

    private static void SetOwner(CharacterBody owner, CharacterBody victim, string id) {
      Dictionary<CharacterBody, CharacterBody> by;
      if (!owners.TryGetValue(id, out by)) owners[id] = by = new Dictionary<CharacterBody, CharacterBody>();
      by[victim] = owner;
    }
  }

  /// <summary>
  /// Gives back a share of damage taken over a set time, as overlapping parts that each pay a fixed
  /// rate until they expire.
  /// </summary>
  public sealed class HealBack : MonoBehaviour {
    private struct Part {
      public float Rate;
      public float Until;
    }

    private readonly List<Part> parts = new List<Part>();
    private HealthComponent hc;
    private float next;

    public static void OnDamage(DamageReport r) {
      if (r == null || !r.victimBody || r.damageDealt <= 0f) return;
      var row = Sheet.Hero(Survivors.HeroOf(r.victimBody));
      if (row == null || row.DamageHealBack <= 0 || row.DamageHealBackTime <= 0) return;
      var comp = r.victimBody.GetComponent<HealBack>();
      if (!comp) comp = r.victimBody.gameObject.AddComponent<HealBack>();
      // The rate spreads the returned share over the window: 100 damage, DamageHealBack 0.5 and a
      // 2 second time give 25 per second until now plus 2. The component is added to the victim on
      // its first qualifying hit.
      comp.parts.Add(new Part { Rate = (r.damageDealt * row.DamageHealBack) / row.DamageHealBackTime, Until = Time.fixedTime + row.DamageHealBackTime });
    }

    private void Awake() { hc = GetComponent<HealthComponent>(); }
    private void FixedUpdate() {
      // Payouts run at most every 0.25 seconds and only on the server while the body is alive.
      if (!NetworkServer.active || !hc || !hc.alive || parts.Count == 0 || Time.fixedTime < next) return;
      next = Time.fixedTime + 0.25f;
      var sum = 0f;
      // Walking backwards lets RemoveAt run without skipping entries. An expired part is dropped
      // without paying.
      for (var i = parts.Count - 1; i >= 0; i--) {
        if (Time.fixedTime >= parts[i].Until) { parts.RemoveAt(i); continue; }
        // Each live part pays a quarter second of its rate, 6.25 per tick in the 25 per second
        // case.
        sum += parts[i].Rate * 0.25f;
      }
      if (sum > 0f) hc.Heal(sum, new ProcChainMask(), true);
    }
  }
}
