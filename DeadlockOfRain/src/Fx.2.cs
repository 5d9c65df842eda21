/*
 * Turns effect and sound ids from the sheets into spawned visuals and audio, and gives skills
 * hand-built hits, blasts, stuns, knockbacks and pulls. Effect prefabs are loaded once through
 * Addressables and cached, and tinted variants are recoloured clones of the plain prefab kept
 * under a hidden holder that survives scene loads. Spawning goes through RoR2's EffectManager when
 * the prefab has an EffectComponent, and a plain instantiate otherwise. The combat helpers do
 * nothing off the server, and Pull finds its targets through Enemies, so they follow the game's
 * own team and layer rules.
 */
using System;
using System.Collections.Generic;
using DeadlockOfRain.Sheets;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain
{
  public static class Fx
  {
    /// <summary>
    /// Filled by Tinted with one EffectDef per tinted clone that carries an EffectComponent; clones
    /// without one are not added.
    /// </summary>
    public static readonly List<EffectDef> TintedDefs = new List<EffectDef>();

    public static GameObject Prefab(string effectId)
    {
      return Prefab(Sheet.Effect(effectId));
    }

    /// <summary>
    /// Returns null for rows with no address or of kind material or prop. The cache key is the
    /// address, or the address plus the tint when the tint parses as an HTML colour, so one address
    /// can hold a plain prefab and several tinted ones. A tint that fails to parse falls back to
    /// the plain prefab. A failed load is logged and its null is cached as well, so later calls for
    /// that key return null without loading again.
    /// </summary>
    static GameObject Prefab(EffectRow row)
    {
      string effectId = row != null ? row.Id : null;
      if (row == null || row.Addressable == "none" || row.Kind == "material" || row.Kind == "prop") return null;
      bool tinted = row.Tint != "none" && ColorUtility.TryParseHtmlString(row.Tint, out _);
      string key = tinted ? row.Addressable + "|" + row.Tint : row.Addressable;
      if (prefabs.TryGetValue(key, out GameObject g)) return g;
      if (tinted) { g = Tinted(row); prefabs[key] = g; return g; }
      try
      {
        g = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(row.Addressable).WaitForCompletion();
      }
      catch (Exception e)
      {
        Log.Warn($"effect {effectId}: {e.Message}");
      }
      prefabs[key] = g;
      return g;
    }

    static GameObject Tinted(EffectRow row)
    {
      // Recursing with Tint "none" loads the untinted prefab, or reuses it from the cache; the
      // tinted prefab is a recoloured clone of it.
      GameObject held = Prefab(new EffectRow { Id = row.Id, Kind = row.Kind, Addressable = row.Addressable, Tint = "none" });
      if (!held) return null;
      ColorUtility.TryParseHtmlString(row.Tint, out Color tint);
      // The holder is inactive and kept across scene loads, so clones parented to it stay dormant
      // and remain available for later spawns.
      if (!tintHolder) { var holder = new GameObject("DeadlockOfRainTinted"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder); tintHolder = holder.transform; }
      var copy = UnityEngine.Object.Instantiate(held, tintHolder);
      copy.name = held.name + "_Dlr_" + row.Id;
      Vfx.Recolor(copy, tint);
      if (copy.GetComponent<EffectComponent>()) TintedDefs.Add(new EffectDef(copy));
      return copy;
    }

    static Transform tintHolder;
    static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
    /// <summary>
    /// Harmony accessor for SetStateOnHurt's private buffDurationControllers array; Stun only
    /// checks it for null before calling SetStun.
    /// </summary>
    static readonly AccessTools.FieldRef<SetStateOnHurt, AlterBuffDuration[]> stunControllers = AccessTools.FieldRefAccess<SetStateOnHurt, AlterBuffDuration[]>("buffDurationControllers");

    /// <summary>
    /// Coroutine that loads one effect row per frame to spread out the Addressables waits, then
    /// hands over to Vfx.Preload.
    /// </summary>
    public static System.Collections.IEnumerator Preload() { foreach (var row in EffectRow.All) { Prefab(row.Id); yield return null; } Vfx.Preload(); }

    /// <summary>
    /// A non-null prefab implies the row exists, so row is not null-checked. EffectComponent
    /// prefabs go through EffectManager.SpawnEffect without network transmission, scaled by radius
    /// when the row asks and turned to face normal. Anything else becomes a local copy, scaled the
    /// same way and destroyed after three seconds.
    /// </summary>
    public static void Impact(string effectId, Vector3 at, float radius = 1f, Vector3? normal = null)
    {
      GameObject fx = Prefab(effectId);
      if (!fx) return;
      EffectRow row = Sheet.Effect(effectId);
      if (fx.GetComponent<EffectComponent>())
      { EffectManager.SpawnEffect(fx, new EffectData { origin = at, scale = row.ScaleWithRadius ? radius : 1f, rotation = normal == null ? Quaternion.identity : Util.QuaternionSafeLookRotation(normal.Value) }, false); return; }
      var g = UnityEngine.Object.Instantiate(fx, at, Quaternion.identity);
      if (row.ScaleWithRadius) g.transform.localScale *= radius;
      UnityEngine.Object.Destroy(g, 3f);
    }

    /// <summary>
    /// Makes a purely visual copy: ghost controllers and colliders are destroyed, inactive children
    /// included, so it neither follows a projectile nor blocks anything. Nothing here destroys the
    /// returned object.
    /// </summary>
    public static GameObject Ghost(string effectId, Vector3 at, Quaternion rot)
    {
      GameObject fx = Prefab(effectId);
      if (!fx) return null;
      var g = UnityEngine.Object.Instantiate(fx, at, rot);
      foreach (var script in g.GetComponentsInChildren<RoR2.Projectile.ProjectileGhostController>(true)) UnityEngine.Object.Destroy(script);
      foreach (var col in g.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(col);
      return g;
    }

    /// <summary>A model's barrel: its child locator's MuzzleRight/MuzzleLeft, else the aim origin.</summary>
    public static Transform Muzzle(CharacterBody body, bool left = false)
    {
      var locator = body ? body.modelLocator : null;
      var children = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ChildLocator>() : null;
      var t = children ? children.FindChild(left ? "MuzzleLeft" : "MuzzleRight") : null;
      return t ? t : (body ? body.aimOriginTransform : null);
    }

    /// <summary>The hand flash: RoR2's own when the effect is a real muzzle flash (attaches to the
    /// barrel by name), a plain impact at the barrel otherwise.</summary>
    public static void MuzzleFlash(CharacterBody body, bool left = false)
    {
      GameObject fx = Prefab("muzzle");
      if (!fx || !body) return;
      // EffectComponent flashes attach to the named muzzle child through SimpleMuzzleFlash; any
      // other prefab plays as an Impact at the barrel from Muzzle, which may be the aim origin.
      if (fx.GetComponent<EffectComponent>())
      { EffectManager.SimpleMuzzleFlash(fx, body.gameObject, left ? "MuzzleLeft" : "MuzzleRight", false); return; }
      Transform barrel = Muzzle(body, left);
      if (barrel) Impact("muzzle", barrel.position);
    }

    /// <summary>
    /// Maps a moment name to a sound on the row: cast, loop, hit, end, tick and tickFinal by name,
    /// and any other string to Reload. Cast and hit also play their layer sound at the same gain,
    /// but only the main sound's handle is returned. That handle is 0 when the row is missing or
    /// the sound is "none". For example, "hit" plays Hit, then HitLayer, and returns what Hit's
    /// play call gave.
    /// </summary>
    public static int Sound(string skillId, string moment, Vector3? at = null)
    {
      SoundRow row = Sheet.Sound(skillId);
      if (row == null) return 0;
      string sound = moment == "cast" ? row.Cast : moment == "loop" ? row.Loop : moment == "hit" ? row.Hit : moment == "end" ? row.End : moment == "tick" ? row.Tick : moment == "tickFinal" ? row.TickFinal : row.Reload;
      int playing = sound == "none" ? 0 : DeadlockAudio.Play(sound, at, false, row.Gain);
      string layer = moment == "cast" ? row.CastLayer : moment == "hit" ? row.HitLayer : "none";
      if (layer != "none") DeadlockAudio.Play(layer, at, false, row.Gain);
      return playing;
    }

    /// <summary>
    /// Plays the row's Loop sound as a looping sound, at loopingAt when it is given and at
    /// otherwise. Unlike Sound, this has no "none" check; a missing row returns 0.
    /// </summary>
    public static int Loop(string skillId, Vector3? at = null, Vector3? loopingAt = null)
    {
      at = loopingAt ?? at;
      SoundRow row = Sheet.Sound(skillId);
      return row != null ? DeadlockAudio.Play(row.Loop, at, true, row.Gain) : 0;
    }

    /// <summary>Enemies within a swing of a point: every live mob whose hurtbox centre is inside the
    /// sphere. RoR2's own search, so mask, team and layers all agree with the game.</summary>
    public static List<HurtBox> Enemies(CharacterBody owner, Vector3 center, float radius, int max = 64)
    {
      // Precise entity hurtboxes in the sphere are kept only for teams hostile to the owner's
      // team, or to the player team when owner is null, with one hurtbox per entity, nearest
      // first.
      var search = new SphereSearch { origin = center, radius = radius, mask = LayerIndex.entityPrecise.mask, queryTriggerInteraction = QueryTriggerInteraction.UseGlobal };
      var found = new List<HurtBox>();
      search.RefreshCandidates();
      search.FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(owner ? owner.teamComponent.teamIndex : TeamIndex.Player))
            .FilterCandidatesByDistinctHurtBoxEntities().OrderCandidatesByDistance().GetHurtBoxes(found);
      // Drops hurtboxes with no health or dead health, then keeps the max nearest: 70 live hits
      // with max 64 lose the 6 farthest.
      found.RemoveAll(h => !h || !h.healthComponent || !h.healthComponent.alive);
      if (found.Count > max) found.RemoveRange(max, found.Count - max);
      return found;
    }

    /// <summary>A stun by hand, for a target the attack has already done its damage to: set through
    /// the target's own SetStateOnHurt when it can be stunned, otherwise nothing happens.</summary>
    public static void Stun(HealthComponent hc, float duration)
    {
      if (!hc || duration <= 0f || !NetworkServer.active) return;
      var state = hc.GetComponent<SetStateOnHurt>();
      // Reads the controller array through the Harmony accessor; a stunnable target whose array is
      // null is left unstunned.
      if (state && state.canBeStunned && stunControllers(state) != null) state.SetStun(duration);
    }

    public static void KnockAside(CharacterBody owner, HealthComponent hc, Vector3 forward, float speed)
    {
      if (!hc || !hc.body || speed <= 0f || !NetworkServer.active) return;
      // The side vector is the flattened forward's right-hand perpendicular, flipped to the side
      // the target stands on relative to the owner; a null owner gives a zero rel, so the push
      // goes right. Weights 0.8 and 0.6 on perpendicular unit vectors already give unit length, so
      // speed 10 gives 10 sideways-forward plus 3.5 up. The impulse is then multiplied by motor or
      // rigidbody mass, with 100 used when neither exists.
      forward.y = 0f; forward.Normalize();
      Vector3 side = Vector3.Cross(Vector3.up, forward);
      Vector3 rel = hc.body.corePosition - (owner ? owner.corePosition : hc.body.corePosition);
      Vector3 impulse = (side * (Vector3.Dot(rel, side) >= 0f ? 1f : -1f) * 0.8f + forward * 0.6f).normalized * speed + Vector3.up * speed * 0.35f;
      float mass = hc.body.characterMotor ? hc.body.characterMotor.mass : hc.body.rigidbody ? hc.body.rigidbody.mass : 100f;
      hc.TakeDamageForce(impulse * mass, true, true);
    }

    /// <summary>Straight back along the given direction, with a little lift, through the target's mass.</summary>
    public static void KnockBack(CharacterBody owner, HealthComponent hc, Vector3 forward, float speed)
    {
      if (!hc || !hc.body || speed <= 0f || !NetworkServer.active) return;
      forward.y = 0f; forward.Normalize();
      // Speed 10 gives 10 along the flattened direction plus 4.5 up, scaled by mass the same way
      // as in KnockAside.
      Vector3 impulse = forward * speed + Vector3.up * speed * 0.45f;
      float mass = hc.body.characterMotor ? hc.body.characterMotor.mass : hc.body.rigidbody ? hc.body.rigidbody.mass : 100f;
      hc.TakeDamageForce(impulse * mass, true, true);
    }

    /// <summary>Drags every close enemy toward a point, stronger the farther out it stands.</summary>
    public static int Pull(CharacterBody owner, Vector3 center, float rMin, float rMax, float speed, float bossMult)
    {
      // Returns how many enemies received a force. Grounded targets are pulled only horizontally,
      // and targets inside rMin or almost at the centre are skipped. The ramp runs from 0 at rMin
      // to 1 at rMax, clamped, and is multiplied by bossMult for champions: rMin 2, rMax 10 and
      // distance 6 give 0.5, so speed 20 aims for 10 toward the centre. Only the missing velocity
      // is applied, so a target already closing at 4 gets 6 times its mass, and a faster one gets
      // nothing.
      if (!owner || !NetworkServer.active) return 0;
      int pulled = 0;
      foreach (var h in Enemies(owner, center, rMax))
      {
        var body = h.healthComponent.body; if (!body) continue;
        Vector3 toward = center - body.corePosition; toward.y *= body.isFlying ? 1f : 0f;
        float d = toward.magnitude; if (d <= rMin || d < 0.01f) continue;
        float ramp = Mathf.Clamp01((d - rMin) / Mathf.Max(0.1f, rMax - rMin)) * (body.isChampion ? bossMult : 1f);
        if (ramp <= 0f) continue;
        float mass = body.characterMotor ? body.characterMotor.mass : body.rigidbody ? body.rigidbody.mass : 100f;
        Vector3 dir = toward / d, vel = body.characterMotor ? body.characterMotor.velocity : body.rigidbody ? body.rigidbody.velocity : Vector3.zero;
        float along = speed * ramp - Vector3.Dot(vel, dir);
        if (along <= 0f) continue;
        h.healthComponent.TakeDamageForce(dir * along * mass, false, false);
        pulled++;
      }
      return pulled;
    }

    /// <summary>One weapon hit, by hand: DamageInfo straight into the hurtbox, then the event
    /// manager's own hit passes so items, buffs and loot treat it like any other hit.</summary>
    public static void Hit(CharacterBody owner, HurtBox target, float coefficient, float proc, Vector3 at = default, DamageTypeCombo type = default, DamageColorIndex color = DamageColorIndex.Default, GameObject inflictor = null, bool forceCrit = false,
      GameObject killer = null, Vector3? pos = null)
    {
      // Other names the callers use: killer for inflictor, pos for at.
      inflictor = killer ? killer : inflictor; at = pos ?? at;
      // Server only. Damage is the owner's damage times coefficient, adjusted by the hurtbox's
      // damage modifier, with zero force and an empty proc chain. The event manager's hit passes
      // run after TakeDamage.
      if (!owner || !target || !target.healthComponent || !NetworkServer.active) return;
      var info = new DamageInfo { attacker = owner.gameObject, inflictor = inflictor ? inflictor : owner.gameObject, damage = owner.damage * coefficient, crit = forceCrit || owner.RollCrit(), position = at, procCoefficient = proc, damageType = type, damageColorIndex = color, force = Vector3.zero, procChainMask = default(ProcChainMask), inflictedHurtbox = target };
      info.ModifyDamageInfo(target.damageModifier);
      target.healthComponent.TakeDamage(info);
      GlobalEventManager.instance.OnHitEnemy(info, target.healthComponent.gameObject);
      GlobalEventManager.instance.OnHitAll(info, target.healthComponent.gameObject);
    }

    /// <summary>One radial hit around a point, through RoR2's own BlastAttack, without falloff and
    /// never hitting the owner.</summary>
    public static BlastAttack.Result Blast(CharacterBody owner, Vector3 at, float radius, float coefficient, float proc, DamageTypeCombo type = default)
    {
      if (!owner || !NetworkServer.active) return default;
      // Uses no falloff, a fixed base force of 400, the owner's team and a freshly rolled crit;
      // without an owner or off the server, a default Result is returned.
      var attack = new BlastAttack { attacker = owner.gameObject, inflictor = owner.gameObject, teamIndex = owner.teamComponent.teamIndex, position = at, radius = radius, baseDamage = owner.damage * coefficient, crit = owner.RollCrit(), procCoefficient = proc, damageType = type, falloffModel = BlastAttack.FalloffModel.None, baseForce = 400f, attackerFiltering = AttackerFiltering.NeverHitSelf };
      return attack.Fire();
    }
  }
}
