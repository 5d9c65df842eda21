/*
 * Goo visuals and goo gameplay objects that run on their own once spawned. The nested Vfx
 * components animate themselves each frame and destroy themselves when done: drippers and bubblers
 * spawn drips and bubbles, and tether sets draw sagging strands. DlrGoo is a projectile stepped in
 * FixedUpdate by sphere casts, which splats on the world or the first enemy hurtbox. DlrPuddle
 * instances register in the static Live list, which Supply, Draw and On read, and apply buffs and
 * debuffs at each interval. DlrPunch waits row.Duration, then strikes; it can plant a DlrPuddle,
 * and it launches the owner's team and gives them SoftLanding, which sets IgnoreFallDamage and
 * clears it again later.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain {
  public static partial class Vfx {
    // A flung goo blob: falls under reduced gravity, stretches along its velocity and shrinks out over its life.
    private sealed partial class Glob : MonoBehaviour {
      void Update() {
        var dt = Time.deltaTime;
        age += dt;
        // Gravity is scaled to 60%, so the glob arcs more slowly than physics objects.
        Velocity += Physics.gravity * 0.6f * dt;
        transform.position += Velocity * dt;
        var k = Mathf.Clamp01(1f - age / life);
        // Stretch grows with speed and is capped at 2.2; at speed 10 it is 1 + 0.6 = 1.6.
        var stretch = 1f + Mathf.Min(1.2f, Velocity.magnitude * 0.06f);
        // Below a tiny speed it points up, so a near-zero vector is never normalized.
        transform.rotation = Quaternion.FromToRotation(Vector3.up, Velocity.sqrMagnitude > 0.01f ? Velocity.normalized : Vector3.up);
        transform.localScale = new Vector3(k, k * stretch, k);
        // Scale factor k reaches 0 at the same moment age reaches life, so the glob has shrunk
        // away when it is destroyed.
        if (age >= life) Destroy(gameObject);
      }
    }

    // Spawns drips at a random spot within Radius, Height above the object, about Rate times a second.
    private sealed class Dripper : MonoBehaviour {
      public float Height;
      public float Radius = 0.5f;
      public float Rate = 3f;
      /// <summary>
      /// Time of the next spawn; it starts at 0, so the first drip appears on the first Update.
      /// </summary>
      float next;

      void Update() {
        if (Time.time < next) return;
        // The delay is a random 0.5–1.5 divided by Rate, averaging 1/Rate; Rate 3 gives 0.17–0.5
        // s. The 0.1 floor keeps Rate 0 or negative from dividing by zero, giving 5–15 s instead.
        next = Time.time + UnityEngine.Random.Range(0.5f, 1.5f) / Mathf.Max(0.1f, Rate);
        var off = UnityEngine.Random.insideUnitCircle * Radius;
        var at = transform.position + new Vector3(off.x, Height, off.y);
        var o = new GameObject("drip") { transform = { position = at } };
        // The drip size only grows with Radius once Radius exceeds about 1.67, where Radius * 0.6
        // passes 1.
        GooBall(o.transform, UnityEngine.Random.Range(0.12f, 0.22f) * Mathf.Max(1f, Radius * 0.6f), false, 0.06f);
        // Drip is added after the position is set, because its Start records that position as the
        // hang point.
        o.AddComponent<Drip>();
      }
    }

    // Hangs and swells for a moment, then falls and shrinks away.
    private sealed class Drip : MonoBehaviour {
      float age;
      float hang;
      Vector3 velocity;
      Vector3 start;

      void Start() {
        // Each drip hangs for a random 0.25–0.5 s before falling.
        hang = UnityEngine.Random.Range(0.25f, 0.5f);
        start = transform.position;
      }
      void Update() {
        var dt = Time.deltaTime;
        age += dt;
        if (age < hang) {
          var t = age / hang;
          // While hanging, the drip swells from 0.6 to 1.0 wide and from 0.6 to 2.2 tall, and
          // sinks 0.15 below its start.
          transform.localScale = new Vector3(0.6f + 0.4f * t, 0.6f + 1.6f * t, 0.6f + 0.4f * t);
          transform.position = start + Vector3.down * 0.15f * t;
          return;
        }
        // The velocity starts at zero, so the fall begins from rest at 70% gravity.
        velocity += Physics.gravity * 0.7f * dt;
        transform.position += velocity * dt;
        // After hanging, the drip shrinks linearly to nothing over 0.6 s and is destroyed when k
        // hits 0.
        var k = Mathf.Clamp01(1f - (age - hang) / 0.6f);
        transform.localScale = new Vector3(k, k * 1.8f, k);
        if (k <= 0f) Destroy(gameObject);
      }
    }

    // Raises bubbles at random spots within Radius, about Rate times a second.
    private sealed class Bubbler : MonoBehaviour {
      public float Radius = 2f;
      public float Rate = 4f;
      float next;

      void Update() {
        if (Time.time < next) return;
        // Same timing as Dripper: Rate 4 averages one bubble every 0.25 s.
        next = Time.time + UnityEngine.Random.Range(0.5f, 1.5f) / Mathf.Max(0.1f, Rate);
        var off = UnityEngine.Random.insideUnitCircle * Radius;
        var o = new GameObject("bubble") { transform = { position = transform.position + new Vector3(off.x, 0.05f, off.y) } };
        GooBall(o.transform, UnityEngine.Random.Range(0.3f, 0.7f), false, 0.05f);
        o.AddComponent<Bubble>();
      }
    }

    // Grows to full size, then pops into a few droplets.
    private sealed class Bubble : MonoBehaviour {
      float age;
      float life;

      void Start() {
        // A random life of 0.5–0.9 s, starting from a tenth of full size.
        life = UnityEngine.Random.Range(0.5f, 0.9f);
        transform.localScale = Vector3.one * 0.1f;
      }
      void Update() {
        age += Time.deltaTime;
        var t = Mathf.Clamp01(age / life);
        // The bubble is flattened to 0.55 height and grows linearly to full size over its life.
        transform.localScale = new Vector3(1f, 0.55f, 1f) * Mathf.Lerp(0.1f, 1f, t);
        if (age < life) return;
        // Once full size, the bubble pops through DropBurst just above its centre and removes
        // itself.
        DropBurst(transform.position + Vector3.up * 0.2f, gooBase, 4, 0.4f, 2f, 0.1f, 0.1f, 1.6f);
        Destroy(gameObject);
      }
    }

    // Sagging goo strands from one point to each target, with a bulge running along them.
    private sealed class TetherSet : MonoBehaviour {
      Vector3 from;
      const int Points = 12;
      readonly List<LineRenderer> lines = new List<LineRenderer>();
      readonly List<Vector3> to = new List<Vector3>();

      /// <summary>
      /// The targets are copied into the component's own list, so the caller may reuse its list.
      /// Changes show on the next LateUpdate.
      /// </summary>
      public void Set(Vector3 origin, List<Vector3> targets) {
        from = origin;
        to.Clear();
        to.AddRange(targets);
      }

      /// <summary>
      /// Each strand is a child line in world space whose colour runs deep, base, sheen, base along
      /// its length, fully opaque.
      /// </summary>
      LineRenderer Make() {
        var o = new GameObject("tether");
        o.transform.SetParent(transform, false);
        var l = o.AddComponent<LineRenderer>();
        l.useWorldSpace = true;
        l.sharedMaterial = Solid(Color.white);
        l.startColor = l.endColor = gooBase;
        l.positionCount = Points;
        l.widthMultiplier = 0.16f;
        l.numCapVertices = 3;
        var g = new Gradient();
        g.SetKeys(new GradientColorKey[] {
            new GradientColorKey(gooDeep, 0f), new GradientColorKey(gooBase, 0.3f),
            new GradientColorKey(gooSheen, 0.85f), new GradientColorKey(gooBase, 1f) },
          new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
        l.colorGradient = g;
        lines.Add(l);
        return l;
      }

      void LateUpdate() {
        while (lines.Count < to.Count) Make();
        for (var i = 0; i < lines.Count; i++) {
          var l = lines[i];
          l.enabled = i < to.Count;
          if (!l.enabled) continue;
          var target = to[i];
          // Sag is 12% of the span, capped at 2; a 10-unit span sags 1.2.
          var sag = Mathf.Min(2f, Vector3.Distance(from, target) * 0.12f);
          for (var j = 0; j < Points; j++) {
            var t = j / (Points - 1f);
            // t runs from 0 at the target to 1 at the origin. The term 4t(1-t) peaks at 1 at the
            // midpoint, so the middle drops by exactly sag.
            l.SetPosition(j, Vector3.Lerp(target, from, t) + Vector3.down * sag * 4f * t * (1f - t));
          }
          // The bulge sweeps from 0.12 to 0.88 every 0.625 s. Each strand is offset by 0.3 of a
          // cycle so they don't pulse in step.
          var bulge = Mathf.Lerp(0.12f, 0.88f, Mathf.Repeat(Time.time * 1.6f + i * 0.3f, 1f));
          // The base width is 0.6 with a 1.9 peak at the bulge and 0.9 at the origin end. Keeping
          // the bulge at 0.12–0.88 keeps bulge±0.1 between the end keys.
          l.widthCurve = new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(bulge - 0.1f, 0.6f),
            new Keyframe(bulge, 1.9f), new Keyframe(bulge + 0.1f, 0.6f), new Keyframe(1f, 0.9f));
        }
      }
    }
  }

  /// <summary>
  /// A goo projectile that moves itself in FixedUpdate and splats on the first world surface or
  /// enemy it sweeps into.
  /// </summary>
  public sealed class DlrGoo : MonoBehaviour {
    public static void Launch(CharacterBody owner, Sheets.SkillRow row, Vector3 from, Vector3 dir, bool damage) {
      // A null owner or row, or a near-zero direction, launches nothing.
      if (owner == null || row == null || dir.sqrMagnitude < 1e-6f) return;
      var o = new GameObject("DlrGoo_" + row.Id);
      o.transform.position = from;
      o.transform.rotation = Quaternion.LookRotation(dir);
      var g = o.AddComponent<DlrGoo>();
      g.owner = owner; g.row = row; g.velocity = dir.normalized * row.Speed; g.start = from; g.damage = damage;
      g.vfx = Vfx.Play(row.Vfx, "loop", from, row.Radius, o.transform, null);
    }
    /// <summary>
    /// Falloff scales linearly between FalloffStart and FalloffEnd. With start 10, end 30 and 40%,
    /// a distance of 20 gives t 0.5 and 0.7. It gives 1 below the start and 0.4 past the end, and 1
    /// everywhere when the end isn't past the start.
    /// </summary>
    public static float Falloff(Sheets.SkillRow row, float distance) {
      if (row.FalloffEnd <= row.FalloffStart) return 1;
      var t = Mathf.Clamp01((distance - row.FalloffStart) / (row.FalloffEnd - row.FalloffStart));
      return Mathf.Lerp(1, row.FalloffMinPct / 100f, t);
    }

    CharacterBody owner;
    Sheets.SkillRow row;
    Vector3 velocity;
    Vector3 start;
    float travelled;
    bool damage;
    GameObject vfx;

    void FixedUpdate() {
      // The projectile removes itself if its owner is gone.
      if (!owner) { Destroy(gameObject); return; }
      var dt = Time.fixedDeltaTime;
      // Drop comes from row.Gravity, not from physics gravity.
      velocity += Vector3.down * row.Gravity * dt;
      var step = velocity * dt;
      var from = transform.position;
      var end = from;
      // SphereCast: the glob has a radius, and a Raycast would mostly tunnel through enemies.
      var hits = Physics.SphereCastAll(end, Mathf.Max(0.1f, row.Radius),
        step.normalized, step.magnitude,
        LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore);
      // Hits are sorted nearest first so the splat lands on the first thing along the step.
      Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
      foreach (var h in hits) {
        var hb = h.collider.GetComponent<HurtBox>();
        // Hurtboxes with no body or on the owner's team are passed over. Colliders without a
        // HurtBox, such as world geometry, stop the glob.
        if (hb && (!hb.healthComponent || !hb.healthComponent.body || hb.healthComponent.body.teamComponent.teamIndex == owner.teamComponent.teamIndex)) continue;
        var under = h.distance <= 0; // already overlapping: spherecast reports point=0
        Splat(under ? from : h.point, under ? -step.normalized : h.normal, hb);
        return;
      }
      transform.position = from + step;
      // The rotation is skipped for a zero step, which LookRotation can't use.
      if (step.sqrMagnitude > 1e-8f) transform.rotation = Quaternion.LookRotation(step);
      if (vfx) vfx.transform.rotation = transform.rotation;
      travelled += step.magnitude;
      // Range is measured as path length travelled, not straight-line distance.
      if (travelled > row.Range) Destroy(gameObject);
    }

    void Splat(Vector3 at, Vector3 normal, HurtBox hb) {
      // The hit effect follows the struck hurtbox if there is one.
      Vfx.Play(row.Vfx, "hit", at, row.Radius, hb ? hb.transform : null, at + normal);
      Fx.Sound(row.Id, "hit", at);
      // One hit is one hit, even when the capsule overlaps several child hurtboxes.
      if (damage && hb) {
        // The distance for falloff is straight-line from the launch point. With DamagePct 250 and
        // falloff 0.7, the coefficient is 1.75.
        Fx.Hit(owner, hb, (row.DamagePct / 100f) * Falloff(row, Vector3.Distance(start, at)), row.ProcCoefficient, at);
        var body = hb.healthComponent.body;
        // At least one stack is applied even when BuffStacks is below 1.
        if (body && row.Buff != "none") Buffs.AddStacks(owner, body, row.Buff, Mathf.Max(1, (int)row.BuffStacks));
      }
      Destroy(gameObject);
    }
    void OnDestroy() { Vfx.Stop(vfx, 0.3f); }

  }

  // A lingering goo patch. It holds ammo its owner can draw while standing in it, stacks the row's buff
  // on enemies inside and applies the row's debuff to the owner's team inside.
  public sealed class DlrPuddle : MonoBehaviour {
    /// <summary>
    /// A shared registry of every live puddle: Plant adds to it, OnDestroy removes from it, and the
    /// static queries walk it.
    /// </summary>
    public static readonly List<DlrPuddle> Live = new List<DlrPuddle>();

    public static void Plant(CharacterBody owner, Sheets.SkillRow row, Vector3 at, float radius, bool damage) {
      Vector3 floor;
      // Nothing is planted when no world surface lies below the point.
      if (!Floor(at, out floor)) return;
      var o = new GameObject("DlrPuddle_" + row.Id);
      o.transform.position = floor;
      var p = o.AddComponent<DlrPuddle>();
      p.owner = owner; p.row = row; p.radius = radius; p.damage = damage;
      // PuddleAmmo is truncated to a whole number of rounds.
      p.supply = (int)row.PuddleAmmo;
      p.vfx = Vfx.Play(row.Vfx, "puddle", floor, radius, null, null, 0, Life(row));
      Vfx.SetShrink(p.vfx, row.ChainCount, row.PuddleShrink);
      Live.Add(p);
    }
    public static bool Floor(Vector3 at, out Vector3 floor) {
      floor = at;
      var from = at + Vector3.up * 1f;
      RaycastHit h;
      // The ray starts 1 m above the point so a point slightly under the floor still finds it.
      // Only world geometry within 1000 m counts, and on a miss floor stays at the given point.
      if (!Physics.Raycast(from, Vector3.down, out h, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
      floor = h.point;
      return true;
    }

    CharacterBody owner;
    Sheets.SkillRow row;
    float radius;
    float age;
    float next;
    bool damage;
    bool supplied;
    int supply;
    GameObject vfx;
    const float Reach = 3f; // vertical tolerance, in metres, for standing in the patch

    /// <summary>
    /// Sums the remaining ammo of every puddle the body owns that contains its feet.
    /// </summary>
    public static int Supply(CharacterBody b) {
      var n = 0;
      if (!b) return 0;
      foreach (var p in Live) if (p && p.owner == b && p.supply > 0 && p.Inside(b.footPosition)) n += p.supply;
      return n;
    }
    /// <summary>
    /// Takes from puddles in Live order until n is met. With puddles of 3 and 5 and n = 4, it takes
    /// 3 then 1, leaving 0 and 4. It can return less than n.
    /// </summary>
    public static int Draw(CharacterBody b, int n) {
      var taken = 0;
      if (!b) return 0;
      foreach (var p in Live) {
        if (taken >= n) break;
        if (!p || p.owner != b || p.supply <= 0 || !p.Inside(b.footPosition)) continue;
        var take = Mathf.Min(p.supply, n - taken);
        p.supply -= take;
        taken += take;
      }
      return taken;
    }
    /// <summary>
    /// True when the point is inside any live puddle, whatever its owner.
    /// </summary>
    public static bool On(Vector3 at) {
      foreach (var p in Live) if (p && p.Inside(at)) return true;
      return false;
    }

    /// <summary>
    /// The puddle holds full size for ChainCount seconds, then shrinks for PuddleShrink seconds; 4
    /// and 2 give 6 s.
    /// </summary>
    static float Life(Sheets.SkillRow row) { return row.ChainCount + Mathf.Max(0, row.PuddleShrink); }
    // The patch holds its full size for the chain window, then contracts
    float Radius {
      // With radius 5, ChainCount 4 and PuddleShrink 2, age 5 gives 5 × 0.5 = 2.5.
      get { return row.PuddleShrink <= 0 || age <= row.ChainCount ? radius : radius * Mathf.Clamp01(1 - (age - row.ChainCount) / row.PuddleShrink); }
    }

    bool Inside(Vector3 at) {
      var d = (at - transform.position);
      // A cylinder test: within Reach above or below, and horizontally within the current
      // shrinking radius.
      return Mathf.Abs(d.y) < Reach && new Vector2(d.x, d.z).magnitude <= Radius;
    }

    void FixedUpdate() {
      age += Time.fixedDeltaTime;
      if (!owner || age >= Life(row)) { Destroy(gameObject); return; }
      Sheets.BuffRow buff;
      // supplied makes the refill effect and sound play once per puddle, only where the owner has
      // authority. It doesn't change supply.
      if (!supplied && supply > 0 && owner.hasEffectiveAuthority && Inside(owner.footPosition)) {
        supplied = true;
        // The primary skill's row is used only to choose the reload sound.
        var fed = Survivors.RowFor(owner.skillLocator ? owner.skillLocator.primary : null);
        Vfx.Play(row.Vfx, "refill", owner.footPosition, 1, owner.transform);
        if (fed != null) Fx.Sound(fed.Id, "reload", owner.footPosition);
        LorviroTest.Report("puddle-ammo", true, owner.baseNameToken);
      }
      // next starts at 0, so the first tick happens at once; later ticks are at least 0.1 s apart.
      if (!damage || age < next) return;
      next = age + Mathf.Max(0.1f, row.Interval);
      // The search is widened by Reach, and Inside then applies the exact shape.
      foreach (var hb in Fx.Enemies(owner, transform.position, Radius + Reach, 64)) {
        var b = hb.healthComponent.body;
        if (b && Inside(b.footPosition) && row.Buff != "none") Buffs.AddStacks(owner, b, row.Buff, 1);
      }
      if (row.Debuff == "none") return;
      buff = Sheet.Buff(row.Debuff);
      foreach (var t in TeamComponent.GetTeamMembers(owner.teamComponent.teamIndex)) {
        var b = t ? t.body : null;
        if (!b || !Inside(b.footPosition)) continue;
        Buffs.Clear(b, row.Debuff);
        // The buff is cleared and re-added so its timer restarts every tick. The fallback duration
        // of Interval + 0.1 outlasts the gap to the next tick, so it stays on while the ally
        // remains inside.
        Buffs.AddTimed(b, row.Debuff, buff != null ? buff.Duration : (row.Interval + 0.1f));
      }
    }

    void OnDestroy() { Live.Remove(this); Vfx.Stop(vfx, 1f); }
  }

  // A ground blast that strikes after the row's duration. It can leave a follow-up puddle at the same
  // spot, knocks enemies up, and launches the owner's team standing on it.
  public sealed class DlrPunch : MonoBehaviour {
    public static void Plant(CharacterBody owner, Sheets.SkillRow row, Vector3 at, float radius, bool damage) {
      Vector3 floor;
      // The result is ignored, so with no floor below the blast sits at the given point.
      DlrPuddle.Floor(at, out floor);
      var o = new GameObject("DlrPunch_" + row.Id);
      o.transform.position = floor;
      var p = o.AddComponent<DlrPunch>();
      p.owner = owner; p.row = row; p.radius = radius; p.damage = damage;
      p.telegraph = Vfx.Play(row.Vfx, "telegraph", floor, radius);
      Fx.Sound(row.Id, "cast", floor);
    }

    CharacterBody owner;
    Sheets.SkillRow row;
    float radius;
    float age;
    bool damage;
    bool struck;
    GameObject telegraph;

    void FixedUpdate() {
      age += Time.fixedDeltaTime;
      // The strike happens even if the owner is gone, but then Strike only plays the effect and
      // sound.
      if (!struck && age >= row.Duration) Strike();
      // One second of lingering window for the splat to finish; the pond outlives it on its own.
      if (age >= row.Duration + 1f) Destroy(gameObject);
    }
    void Strike() {
      struck = true;
      var at = transform.position;
      Vfx.Stop(telegraph, 0.3f);
      Vfx.Play(row.Vfx, "hit", at, radius);
      Fx.Sound(row.Id, "hit", at);
      if (!owner) return;
      // The follow-up puddle, planted at the same spot.
      Sheets.SkillRow pond = row.Extra != "none" ? Sheet.Skill(row.Extra) : null;
      // The pond's radius is the row's Reach value, not DlrPuddle's vertical Reach constant.
      if (pond != null && row.Reach > 0f) DlrPuddle.Plant(owner, pond, at, row.Reach, damage);
      if (damage) {
        Fx.Blast(owner, at + Vector3.up * 0.5f, radius,
          row.DamagePct / 100f, row.ProcCoefficient);
        // Enemies up to one unit past the blast radius get the buff and knockback.
        foreach (var hb in Fx.Enemies(owner, at, radius + 1f, 64)) {
          var b = hb.healthComponent.body;
          if (!b) continue;
          if (row.Buff != "none") Buffs.AddStacks(owner, b, row.Buff, Mathf.Max(1, (int)row.BuffStacks));
          // Upward knockback scaled by mass; BossMult scales it for champions, and at 0 they aren't moved.
          var km = b.isChampion ? row.BossMult : 1f;
          if (row.Knockback > 0f && km > 0f) {
            // Mass comes from the motor, else the rigidbody, else defaults to 100.
            var mass = b.characterMotor ? b.characterMotor.mass : (b.rigidbody ? b.rigidbody.mass : 100f);
            // The body is ungrounded first so the motor doesn't snap it back to the ground.
            if (b.characterMotor) b.characterMotor.Motor.ForceUnground(0.1f);
            // The force is proportional to mass; Knockback 20 on a 100-mass body gives 2000
            // upward.
            hb.healthComponent.TakeDamageForce(Vector3.up * row.Knockback * km * mass, true, true);
          }
        }
      }
      // The owner's team standing on the blast is launched to LaunchHeight and spared fall damage.
      if (row.LaunchHeight <= 0f) return;
      // The launch speed comes from v = sqrt(2gh). With |g| = 30 and LaunchHeight 5, up is
      // sqrt(300) ≈ 17.3.
      var up = Mathf.Sqrt(2f * Mathf.Abs(Physics.gravity.y) * row.LaunchHeight);
      foreach (var tc in TeamComponent.GetTeamMembers(owner.teamComponent.teamIndex)) {
        var b = tc ? tc.body : null;
        if (!b || !b.characterMotor) continue;
        var d = b.footPosition - at;
        // This uses the same 3 m vertical and horizontal-radius cylinder as the puddle test.
        if (Mathf.Abs(d.y) > 3f || new Vector2(d.x, d.z).magnitude > radius) continue;
        // SoftLanding is given on every instance, but velocity is only changed where the body has
        // authority.
        SoftLanding.Give(b);
        if (!b.hasEffectiveAuthority) continue;
        b.characterMotor.Motor.ForceUnground(0.1f);
        var v = b.characterMotor.velocity;
        b.characterMotor.velocity = new Vector3(v.x, up, v.z); // straight up, not the caller's aim
        Fx.Sound(row.Id + "/launch", "cast", b.footPosition);
        LorviroTest.Report("punch-bounce", true, b.baseNameToken);
      }
    }
    void OnDestroy() { Vfx.Stop(telegraph, 0.2f); }
  }

  // Ignores fall damage until the body has left the ground and landed again, or for at most eight seconds.
  public sealed class SoftLanding : MonoBehaviour {
    public static void Give(CharacterBody b) {
      if (!b) return;
      var s = b.GetComponent<SoftLanding>();
      // Giving it again to a body that already has it restarts the timer and landing check.
      if (s) { s.age = 0f; s.left = false; return; }
      b.gameObject.AddComponent<SoftLanding>();
    }

    CharacterBody body;
    /// <summary>
    /// Whether IgnoreFallDamage was already set on arrival, so OnDestroy never clears a flag it
    /// didn't add.
    /// </summary>
    bool had;
    bool left;
    float age;

    void Awake() {
      body = GetComponent<CharacterBody>();
      had = body && (body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0;
      if (body) body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
    }
    void FixedUpdate() {
      age += Time.fixedDeltaTime;
      var grounded = body && body.characterMotor && body.characterMotor.isGrounded;
      if (!grounded) left = true;
      // The 0.3 s floor gives a launched body time to leave the ground before a landing can count.
      if (!body || (left && grounded && age > 0.3f) || age > 8f) Destroy(this);
    }
    void OnDestroy() {
      // The flag stays set if the body had it before or if Survivors.NoFallDamage says it keeps
      // it.
      if (body && !had && !Survivors.NoFallDamage(body)) body.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
    }
  }
}
