/*
 * Spawns the visual effects for two ability families: one named Seven (a static charge and a
 * storm) and one named Victor. Each family function switches on a `moment` string and builds
 * effects from the shared helpers `Bolt`, `Burst`, `Ring`, `Flash` and `Quad`. Most moments fire
 * one-shot effects and return null. The looping or lingering moments return a root GameObject, and
 * the caller then holds that object. `Victor` routes an id string to the matching Victor function.
 */
using RoR2;
using System;
using UnityEngine;

namespace DeadlockOfRain {
public static partial class Vfx {
  /// <summary>
  /// The "cast" moment builds a lasting root, which is parented to `follow` when one is given, and
  /// returns it. The "hit" moment fires a lightning strike at `at` and returns null. Any other
  /// moment returns null and spawns nothing.
  /// </summary>
  private static GameObject SevenStatic(string moment, Vector3 at, float radius, Transform follow) {
    switch (moment) {
      case "cast": {
        var root = Root(at, 0, follow);
        // The ring child sits 0.4 units up so that its local-space emitters, and the `Spin` and
        // `Shrink` components added below, move with the ring and not with the root.
        var ring = new GameObject("ring"); ring.transform.SetParent(root.transform, false); ring.transform.localPosition = Vector3.up * 0.4f;
        Emit(ring, new P { Mat = Glow("fx_glow", sevenAmber), Rate = 30, LifeMin = 0.2f, LifeMax = 0.3f, SizeMin = 0.4f, SizeMax = 0.7f, A = Hex("FFD181", 1f), B = Hex("FF7B00", 1f), Shape = Shape.Ring, Radius = radius, World = false, Max = 24 }, "dots");
        Emit(ring, new P { Mat = Glow("fx_arc", Hex("FFCF41", 1f), arcA), Rate = 9, LifeMin = 0.12f, LifeMax = 0.25f, SizeMin = 0.9f, SizeMax = 1.6f, A = Hex("FFD17C", 1f), B = Hex("B2641B", 1f), Shape = Shape.Ring, Radius = radius, FadeIn = 0.02f, FadeOutFrom = 0.5f, World = false, Max = 5 }, "arcs");
        ring.AddComponent<Spin>().DegPerSec = 200; ring.AddComponent<Shrink>().To = 0.12f;
        Quad(root, Glow("fx_glow_soft", Hex("F6A259", 1f)), 2.2f, 2.2f, 1f, Face.Camera, 0f, 0.08f, 0.3f, Vector3.up, 0f, 0f, true);
        Emit(root, new P { Mat = Mat("mat_spark", sevenAmber), Rate = 22, LifeMin = 0.2f, LifeMax = 0.35f, SpeedMin = 1.5f, SpeedMax = 3.5f, SizeMin = 0.05f, SizeMax = 0.09f, A = sevenGold, B = sevenDeep, Radius = 0.8f, Stretch = 2.5f, Max = 12 }, "sparks");
        var cr = root.AddComponent<Crackle>(); cr.Color = sevenAmber; cr.Recolor = true; cr.Radius = 1.4f; cr.Count = 2;
        Light(root, sevenAmber, 6, 3, Vector3.up).gameObject.AddComponent<Flicker>();
        return root;
      }
      case "hit": {
        // The bolt origin is 40 units above the target, moved up to 3 units on each horizontal
        // axis. This makes each strike come in at a slightly different slant.
        var sky = at + Vector3.up * 40 + new Vector3(UnityEngine.Random.Range(-3f, 3f), 0, UnityEngine.Random.Range(-3f, 3f));
        // Two bolts share the same sky point and end, so they draw as one strike with a thinner
        // gold core inside a wider amber one.
        Bolt(sky, at, sevenGold, 1.4f, 0.35f, 14, 2.5f, true);
        Bolt(sky, at, sevenAmber, 2.6f, 0.25f, 10, 4, true);
        var gd = Ground(at, 0.08f);
        QuadAt(gd, Glow("fx_ring", Hex("FFC061", 1f)), 1f, radius*2, 0.4f, Face.Ground, 0f, 0.05f, 0.3f, 0f, 0f);
        QuadAt(gd, Glow("fx_ring_burst", Hex("F97C39", 1f)), 0.8f, radius*1.3f, 0.3f, Face.Ground, 0f, 0.05f, 0.3f, 0f, 0f);
        QuadAt(at + Vector3.up, Glow("fx_glow", Hex("FFD58A", 1f)), radius*0.5f, radius*1.8f, 0.3f, Face.Camera, 0f, 0f, 0.2f, 0f, 0f);
        Puff(at, new P { Mat = Mat("mat_spark", sevenAmber), Count = 30, LifeMin = 0.3f, LifeMax = 0.75f, SpeedMin = 5, SpeedMax = 17, SizeMin = 0.08f, SizeMax = 0.14f, A = Hex("FFB77F", 1f), B = Hex("F97C39", 1f), Shape = Shape.Up, Angle = 65, Stretch = 3.5f, Gravity = 1.6f, Max = 32 });
        Arcs(at + Vector3.up * 0.8f, Hex("EE851D", 1f), Hex("FA7625", 1f), 4, radius*0.6f, radius*0.3f, 0.25f);
        // This extra arc quad is drawn only when `Rich` is set. It is the only step in the hit
        // gated that way.
        if (Rich) QuadAt(at + Vector3.up, Glow("fx_arc", Hex("69B0FF", 1f), arcA), radius*0.4f, radius*0.8f, 0.2f, Face.Camera, 0f, 0f, 0.3f, UnityEngine.Random.Range(0f, 360f), 0f);
        Flash(at + Vector3.up * 3, sevenGold, radius*3, 0.25f, 10); Shake(at, radius*3, 1.5f, 0.3f);
        return null;
      }
    }
    return null;
  }
  /// <summary>
  /// The "loop" moment builds a storm cloud over `at` and returns its root. The "hit" moment draws
  /// one strike down to `to`. The hit height is tied to the cloud height set in loop.
  /// </summary>
  private static GameObject SevenStorm(string moment, Vector3 at, float radius, Vector3? to) {
    var stormTint = new Color(0.07f, 0.08f, 0.12f, 0.95f);
    switch (moment) {
      // The cloud is placed 35 units above the root. `StormBolts.Height` is 33, and the "hit" sky
      // point also uses 35 minus 2, so strikes start just under the cloud.
      case "loop": {
        var root = Root(at, 0, null);
        var cloud = new GameObject("cloud"); cloud.transform.SetParent(root.transform, false); cloud.transform.localPosition = Vector3.up * 35f;
        // Each layer is filled with a one-time `Emit` burst (50, 28 and 14 particles), so the
        // cloud is full at once. A lower "roll" layer sits 2.5 units down and a "roof" layer 3
        // units up.
        Particles(cloud, "mat_dust", stormTint, 30, 0, 4, 0.4f, radius * 0.5f, radius * 1.05f).Emit(50);
        var roll = Particles(cloud, "mat_dust", new Color(0.13f, 0.15f, 0.22f, 0.9f), 20, 0, 3.5f, 0.3f, radius * 0.4f, radius * 0.9f);
        roll.transform.localPosition = Vector3.down * 2.5f; roll.Emit(28);
        var roof = Particles(cloud, "mat_dust", new Color(0.2f, 0.22f, 0.3f, 0.85f), 10, 0, 4, 0.2f, radius * 0.45f, radius * 0.75f);
        roof.transform.localPosition = Vector3.up * 3f; roof.Emit(14);
        cloud.AddComponent<Spin>().DegPerSec = 10;
        // The haze sits at 15.75, under half the cloud height, and has a low alpha of 0.22, giving
        // a faint column between ground and cloud.
        var storm = new GameObject("haze"); storm.transform.SetParent(root.transform, false); storm.transform.localPosition = Vector3.up * 15.75f;
        Particles(storm, "mat_dust", new Color(0.05f, 0.06f, 0.09f, 0.22f), 16, 0, 4, 0.2f, radius * 0.55f, radius * 0.85f).Emit(20);
        Quad(cloud, Glow("fx_glow_soft", Hex("8AA9F2", 0.4f)), radius * 0.8f, radius * 0.8f, 1f, Face.Ground, 6f, 0.08f, 0.3f, Vector3.down * 4f, 0, 0, true);
        // The light hangs 3 units under the cloud centre. `StormFlash` is put on the light's own
        // GameObject.
        var lit = Light(cloud, sevenBlue, radius*1.4f, 0, Vector3.down * 3f);
        lit.gameObject.AddComponent<StormFlash>();
        var bolts = root.AddComponent<StormBolts>(); bolts.Radius = radius * 0.9f; bolts.Height = 33f;
        return root;
      }
      case "hit": {
        // With no target there is nothing to strike, so the hit does nothing.
        if (to == null) return null;
        // The vertical offset cancels `to.y`, so the sky point lands at `at.y + 33` whatever the
        // target height. For example, with at.y = 10 and to.y = 4 the offset is 39, and the point
        // is at y = 43. The horizontal jitter is up to 2 units.
        var sky = to.Value + new Vector3(UnityEngine.Random.Range(-2f, 2f), at.y + 35f - 2f - to.Value.y, UnityEngine.Random.Range(-2f, 2f));
        StrikeDown(sky, to.Value, true);
        return null;
      }
    }
    return null;
  }
  /// <summary>
  /// Draws one downward strike. `big` picks wider bolts, a larger flare, 14 sparks instead of 6,
  /// and adds a dust puff and glint.
  /// </summary>
  private static void StrikeDown(Vector3 from, Vector3 to, bool big) {
    Bolt(from, to, sevenWhite, big ? 0.35f : 0.22f, 0.16f, 12, big ? 1.6f : 1.2f);
    Bolt(from, to, sevenBoltBlue, big ? 0.9f : 0.55f, 0.12f, 9, big ? 2.2f : 1.6f);
    QuadAt(to + Vector3.up * 0.4f, Glow("fx_flare", Hex("7C9FFF", 1f)), 0.6f, big ? 3.2f : 2f, 0.16f, Face.Camera, 0f, 0f, 0.2f, 0f, 0f);
    // A small strike gets the ground ring only when `Rich` is set. A big strike always gets it.
    if (big || Rich) QuadAt(to, Glow("fx_ring", Hex("83B2FF", 1f)), 0.5f, big ? 5 : 3, 0.35f, Face.Ground, 0f, 0.05f, 0.3f, 0f, 0f);
    Puff(to, new P { Mat = Spark(sevenBlue), Count = big ? 14 : 6, LifeMin = 0.25f, LifeMax = 0.7f, SpeedMin = 3, SpeedMax = 9, SizeMin = 0.05f, SizeMax = 0.09f, A = Hex("87A7F9", 1f), B = Hex("2478FF", 1f), Shape = Shape.Up, Angle = 60, Stretch = 3, Gravity = 1.5f, Max = 16 });
    if (big) {
      Puff(to + Vector3.up * 0.2f, new P { Mat = Soft("fx_cloud", Color.white), Count = 4, LifeMin = 0.5f, LifeMax = 1, SpeedMin = 1, SpeedMax = 3, SizeMin = 0.9f, SizeMax = 1.4f, A = Hex("DADADA", 0.28f), B = Hex("D0C4B6", 0.1f), Shape = Shape.Disc, Radius = 0.6f, Size0 = 0.5f, Size1 = 1.5f, Drag = 2, Max = 5 });
      Glint(to + Vector3.up * 1.5f, sevenBoltBlue, 9, 0.12f, 2.2f);
    } else if (Alive < 40) {
      Flash(to + Vector3.up * 1.5f, sevenBoltBlue, 6, 0.12f, 1.4f);
    }
  }
  /// <summary>
  /// An unknown id returns null. Each case passes on only the arguments its handler takes, so
  /// `angle` is not used here.
  /// </summary>
  private static GameObject Victor(string id, string moment, Vector3 at, float radius, Transform follow, Vector3? to, float angle) {
    switch (id) {
      case "victor_jumpstart": return VictorJumpstart(moment, at, radius, to);
      case "victor_gun": return VictorGun(moment, at);
      case "victor_battery": return VictorBattery(moment, at, radius, to);
      case "victor_aura": return VictorAuraFx(moment, at, radius, follow, to);
      case "victor_wire": return VictorWire(moment, at, follow);
      case "victor_reanimation": return VictorReanimation(moment, at, radius, follow);
    }
    return null;
  }
  /// <summary>
  /// Jumpstart moments. "nova" spreads strikes around a circle. "zap" and "cast" link `to` and
  /// `at`. "strike" drops a bolt from 30 units up. Each of them returns null.
  /// </summary>
  private static GameObject VictorJumpstart(string moment, Vector3 at, float radius, Vector3? to) {
    switch (moment) {
      case "nova": {
        // The radius is clamped to at least 1 so the ring and the spokes never collapse to a
        // point. Bolts start 0.1 units up so they sit just above the ground.
        float r = Mathf.Max(1, radius); Vector3 c = at + Vector3.up * 0.1f;
        const int n = 9;
        for (int i = 0; i < n; i++) {
          // The 9 spokes are spread evenly and each is jittered by up to a quarter slot. For
          // example, i = 3 gives 3/9 of a turn, which is 120°, plus or minus 10°.
          float ang = (i + UnityEngine.Random.Range(-0.25f, 0.25f)) / n * Mathf.PI * 2;
          var dir = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
          // Each spoke ends between 85% and 100% of the radius. Its sky bolt starts 9 to 14 units
          // above that end, plus up to 1.2 units of random offset.
          var target = c + dir * r * UnityEngine.Random.Range(0.85f, 1f);
          var orig = target + Vector3.up * UnityEngine.Random.Range(9f, 14f) + UnityEngine.Random.insideUnitSphere * 1.2f;
          Bolt(orig, target, victorBolt, 0.22f, 0.35f, 12, 0.9f, true);
          Bolt(c, target, victorArc, 0.1f, 0.4f, 12, 0.45f, true, true);
          Burst(target, "mat_spark", victorBolt, 8, 0.35f, 6, 0.05f, 0.2f, false, true);
        }
        Ring(c, victorBolt, 0.4f, r, 0.3f, 0.6f);
        Ring(c + Vector3.up * 0.05f, victorArc, 0.2f, r*0.9f, 0.5f, 0.25f);
        Ring(at + Vector3.up * 1.2f, victorField, 0.3f, r*0.7f, 0.35f, 0.2f);
        Burst(c, "mat_glow", new Color(victorField.r, victorField.g, victorField.b, 0.6f), 10, 0.5f, r*1.6f, 1.6f, 0.4f, true, false);
        Burst(c, "mat_glow", victorBolt, 2, 0.6f, 0, r*1.2f, 0.2f);
        Burst(at, "mat_spark", victorArc, 40, 0.6f, 9, 0.06f, r*0.5f, false, true, 0.6f);
        Flash(at + Vector3.up, victorBolt, r*3, 0.3f, 6);
        return null;
      }
      case "zap": {
        // When `to` is null the bolt runs from `at` to itself.
        Bolt(to ?? at, at, victorBolt, 0.12f, 0.25f, 10, 0.5f, true);
        Burst(at, "mat_spark", victorArc, 10, 0.3f, 6, 0.05f, 0.3f);
        Burst(at, "mat_glow", victorBolt, 1, 0.25f, 0, 1.2f, 0.2f);
        return null;
      }
      case "strike": {
        // The default target is 1 unit above `at`. The white core bolt and the flash aim there,
        // while the thick blue bolt still ends at `at` itself.
        var target = to ?? at + Vector3.up;
        var origin = at + Vector3.up * 30 + UnityEngine.Random.insideUnitSphere * 1.5f;
        Bolt(origin, target, Color.white, 0.55f, 0.3f, 18, 1.2f);
        Bolt(origin, at, victorBolt, 0.9f, 0.35f, 16, 1.8f, true);
        Bolt(origin + UnityEngine.Random.insideUnitSphere * 2, target, victorArc, 0.35f, 0.4f, 14, 2.2f, true);
        // Six ground crackles fan out about 2.5 units, one per sixth of a turn with about ±17° of
        // jitter. The end vector's 0.1 y is also scaled by 2.5, so each one rises from 0.1 to 0.25
        // above `at`.
        for (int i = 0; i < 6; i++) { float a = i / 6f * Mathf.PI * 2 + UnityEngine.Random.Range(-0.3f, 0.3f);
          Bolt(at + Vector3.up * 0.1f, at + new Vector3(Mathf.Cos(a), 0.1f, Mathf.Sin(a)) * 2.5f, victorBolt, 0.12f, 0.3f, 10, 0.3f, true, true);
        }
        Ring(at + Vector3.up * 0.15f, victorBolt, 0.3f, 3, 0.4f, 0.35f);
        Burst(at + Vector3.up * 0.2f, "mat_spark", victorArc, 30, 0.4f, 10, 0.07f, 0.4f);
        Burst(target, "mat_glow", victorBolt, 2, 0.3f, 0, 2.2f, 0.2f);
        Flash(target, victorBolt, 12, 0.3f, 7); Shake(at, 8, 0.6f, 0.2f);
        return null;
      }
      case "cast": {
        // With no `to` every bolt here starts and ends at `at`. The violet spikes then burst out
        // around that point.
        var b = to ?? at;
        Bolt(at, b, Color.white, 0.25f, 0.18f, 8, 0.25f);
        for (int i = 0; i < 3; i++) Bolt(at, b + UnityEngine.Random.insideUnitSphere * 0.5f, victorArc, 0.2f, 0.1f, 6, 0.3f);
        for (int i = 0; i < 3; i++) Bolt(b, b + UnityEngine.Random.onUnitSphere * 1.2f, victorViolet, 0.15f, 0.08f, 5, 0.35f);
        Burst(at, "mat_spark", victorArc, 14, 0.25f, 7, 0.05f, 0.2f);
        Burst(b, "mat_glow", victorViolet, 1, 0.15f, 0, 1.4f, 0.2f);
        Flash(b, victorViolet, 6, 0.15f, 3);
        return null;
      }
    }
    return null;
  }
  /// <summary>
  /// The gun effects are throttled. "muzzle" uses `nextMuzzle` and `MuzzleGap`, while "hit" and
  /// "impact" share `nextHit` and `HitGap`. A call made before the stored time returns null without
  /// drawing, so fast fire does not stack effects.
  /// </summary>
  private static GameObject VictorGun(string moment, Vector3 at) {
    if (moment == "muzzle") { if (Time.time < nextMuzzle) return null; nextMuzzle = Time.time + MuzzleGap; }
    else if (moment == "hit" || moment == "impact") { if (Time.time < nextHit) return null; nextHit = Time.time + HitGap; }
    switch (moment) {
      case "muzzle": {
        // Only the muzzle returns its root. The flash quads and the light burst are parented to
        // it.
        var root = Root(at, 0.5f, null);
        Quad(root, Glow("fx_muzzle", Hex("FBBF76", 1f)), 0.45f, 1.2f, 0.08f, Face.Camera, 0f, 0f, 0.25f, Vector3.zero, UnityEngine.Random.Range(0f, 360f), 0f, false);
        Quad(root, Glow("fx_glow", Hex("B9E1B7", 0.7f)), 0.3f, 0.8f, 0.1f, Face.Camera, 0f, 0f, 0.2f, Vector3.zero, 0f, 0f, false);
        Particles(root, "mat_spark", victorRed, 0, 4, 0.15f, 6, 0.04f, 0f, true, false, false, false, 0f, 2f, false);
        Glint(at, Hex("FFDC7B", 1f), 3.5f, 0.06f, 2.5f);
        return root;
      }
      case "hit": {
        Burst(at, "mat_spark", victorRed, 5, 0.22f, 4, 0.05f, 0.2f);
        Burst(at, "mat_glow", victorRed, 1, 0.1f, 0, 0.25f, 0.2f);
        return null;
      }
      case "impact": {
        Burst(at, "mat_spark", new Color(1f, 0.7f, 0.5f), 4, 0.2f, 3.5f, 0.04f, 0.2f);
        Burst(at, "mat_dust", victorDust, 2, 0.4f, 1, 0.25f, 0.2f);
        return null;
      }
    }
    return null;
  }
  /// <summary>
  /// "impact" reuses "hit" and then layers a bigger blast on top. "hit" is the only moment that
  /// returns an object.
  /// </summary>
  private static GameObject VictorBattery(string moment, Vector3 at, float radius, Vector3? to) {
    switch (moment) {
      case "cast": {
        var b = to ?? at;
        // The three stacked bolts share both ends and differ only in colour and width. The last
        // argument here is 0, while other bolts in this code pass values above 0.
        Bolt(at, b, Color.white, 0.7f, 0.3f, 18, 0f);
        Bolt(at, b, victorBolt, 0.5f, 0.35f, 16, 0f, true);
        Bolt(at, b, victorArc, 0.3f, 0.25f, 12, 0f, true);
        Burst(at, "mat_glow", victorViolet, 2, 0.2f, 0, 0.8f, 0.2f);
        Flash(at, victorViolet, 6, 0.15f, 4);
        return null;
      }
      case "impact": {
        // This runs the full "hit" effect, including its crackle root. The returned root is
        // dropped, so "impact" itself still returns null.
        VictorBattery("hit", at, radius, to);
        Burst(at, "mat_glow", Color.white, 2, 0.2f, 0, radius*0.6f, 0.2f);
        Burst(at, "mat_spark", victorBolt, 40, 0.6f, 18, 0.09f, 0.5f);
        Ring(at + Vector3.up * 0.2f, victorBolt, 0.5f, radius*1.6f, 0.5f, 0.45f);
        Ring(at, victorArc, 0.3f, radius*1.2f, 0.4f, 0.3f, true);
        // Eight bolts go to random points on a sphere 1.4 times the radius, so they spray in every
        // direction and are not kept flat.
        for (int i = 0; i < 8; i++) Bolt(at, at + UnityEngine.Random.onUnitSphere * radius*1.4f, victorBolt, 0.22f, 0.3f, 8, 0.6f, true);
        Flash(at, Color.white, radius*4, 0.2f, 9); Shake(at, radius*6, 1.5f, 0.3f);
        return null;
      }
      case "hit": {
        Burst(at, "mat_spark", victorArc, 24, 0.4f, 10, 0.07f, 0.3f);
        Burst(at, "mat_glow", victorViolet, 3, 0.3f, 0, radius*0.9f, 0.2f);
        Ring(at + Vector3.up * 0.2f, victorViolet, 0.3f, radius, 0.35f, 0.25f);
        for (int i = 0; i < 5; i++) Bolt(at, at + UnityEngine.Random.onUnitSphere * radius, victorArc, 0.15f, 0.2f, 6, 0.4f);
        Flash(at, victorArc, radius*3, 0.25f, 5);
        // The crackle root is what "hit" returns. Its `Crackle` uses 0.8 of the radius.
        var ring = Root(at, 0.6f, null);
        var ch = ring.AddComponent<Crackle>(); ch.Color = victorArc; ch.Radius = radius*0.8f; ch.Count = 2;
        return ring;
      }
    }
    return null;
  }
  /// <summary>
  /// Aura moments. "loop" builds the lasting field that follows `follow`. "hit" returns a fading
  /// tether line. "cast", "zap" and "mark" are one-shots that return null.
  /// </summary>
  private static GameObject VictorAuraFx(string moment, Vector3 at, float radius, Transform follow, Vector3? to) {
    switch (moment) {
      case "cast": {
        Ring(at + Vector3.up * 0.3f, victorBolt, 0.5f, radius, 0.4f, 0.5f);
        // Fourteen ground bolts reach out to the full radius at about 0.12 up, spaced one per
        // fourteenth of a turn with about ±11° of jitter.
        for (int i = 0; i < 14; i++) { float a = i / 14f * Mathf.PI * 2 + UnityEngine.Random.Range(-0.2f, 0.2f);
          Bolt(at + Vector3.up * 0.12f, at + new Vector3(Mathf.Cos(a), 0.12f, Mathf.Sin(a)) * radius, victorBolt, 0.2f, 0.35f, 28, 0.4f, true, true);
        }
        // The burst quad's size is capped. For example, radius 15 is clamped to 10 and gives 12,
        // so a huge aura does not get a huge screen quad.
        QuadAt(at + Vector3.up, Glow("fx_ring_burst", Hex("DDEA7B", 1f)), 1, Mathf.Min(radius, 10f)*1.2f, 0.35f, Face.Camera, 0f, 0f, 0.3f, UnityEngine.Random.Range(0f, 360f), 0f);
        Burst(at + Vector3.up, "mat_spark", victorArc, 40, 0.4f, 14, 0.08f, 0.5f);
        Flash(at + Vector3.up, victorBolt, radius*1.5f, 0.3f, 8); Shake(at, radius, 1.2f, 0.25f);
        return null;
      }
      case "loop": {
        var root = Root(at, 0, follow);
        // The collider is destroyed right away so the visual sphere cannot block physics or
        // raycasts. It is scaled to the diameter, radius × 2, and gets `Heartbeat`.
        var disc = GameObject.CreatePrimitive(PrimitiveType.Sphere); UnityEngine.Object.Destroy(disc.GetComponent<Collider>());
        disc.transform.SetParent(root.transform, false); disc.transform.localScale = Vector3.one * radius * 2;
        disc.GetComponent<MeshRenderer>().sharedMaterial = Mat("mat_area", Hex("99BB63", 1f));
        disc.AddComponent<Heartbeat>();
        // The edge children sit 0.3 up, and the dark ground quad at 2.1 × radius is drawn under
        // them. The two ring quads pass 38 and −22 in the same slot.
        var edge = new GameObject("edge"); edge.transform.SetParent(root.transform, false); edge.transform.localPosition = Vector3.up * 0.3f;
        var crackleCol = Hex("BCD48F", 1f); var edgeCol = Hex("99BB63", 1f);
        Quad(root, Soft("fx_glow_soft", Hex("0B0E0B", 0.6f)), radius * 2.1f, radius * 2.1f, 1f, Face.Ground, 0f, 0.08f, 0.3f, Vector3.up * 0.08f, 0, 0, true);
        Quad(edge, Glow("fx_ring_spiral", new Color(crackleCol.r, crackleCol.g, crackleCol.b, 0.75f)), radius * 2.06f, radius * 2.06f, 1f, Face.Ground, 38, 0.08f, 0.3f, Vector3.zero, 0, 0, true);
        Quad(edge, Glow("fx_ring_soft", new Color(edgeCol.r, edgeCol.g, edgeCol.b, 0.7f)), radius * 2f, radius * 2f, 1f, Face.Ground, -22, 0.08f, 0.3f, Vector3.zero, 0, 0, true);
        Emit(edge, new P { Mat = Glow("fx_arc", Hex("B5E773", 1f), arcA), Rate = 9, LifeMin = 0.12f, LifeMax = 0.2f, SizeMin = 1.2f, SizeMax = 2.4f, A = Hex("D8EF86", 1f), B = edgeCol, Shape = Shape.Ring, Radius = radius, FadeIn = 0.02f, FadeOutFrom = 0.5f, World = false, Max = 6 }, "edgeArcs");
        Emit(edge, new P { Mat = Soft("fx_dust", Color.white), Rate = 9, LifeMin = 0.9f, LifeMax = 1.5f, SpeedMin = 0.2f, SpeedMax = 0.6f, SizeMin = 1.2f, SizeMax = 2f, A = new Color(0.71f, 0.83f, 0.56f, 0.3f), B = new Color(0.6f, 0.73f, 0.39f, 0), Shape = Shape.Ring, Radius = radius, Velocity = Vector3.up * 0.7f, Size0 = 0.6f, Size1 = 1.4f, FadeIn = 0.2f, FadeOutFrom = 0.4f, World = false, Max = 14 }, "edgeSmoke");
        Particles(edge, "mat_spark", victorArc, 20, 0, 0.3f, 4, 0.06f, radius, false, false, false, false, 0, 2.5f, true);
        // The body emitters sit 1.1 up, around chest height, and the strike core sits at 1.2.
        // These are separate from the ground-level edge.
        var inner = new GameObject("body"); inner.transform.SetParent(root.transform, false); inner.transform.localPosition = Vector3.up * 1.1f;
        Emit(inner, new P { Mat = Soft("fx_dust", Color.white), Rate = 8, LifeMin = 0.4f, LifeMax = 0.8f, SpeedMin = 0.2f, SpeedMax = 0.7f, SizeMin = 0.6f, SizeMax = 1f,
          A = new Color(0.71f, 0.83f, 0.56f, 0.35f), B = new Color(0.86f, 0.79f, 0.55f, 0), Radius = 0.6f, Velocity = Vector3.up * 0.9f, Size0 = 0.6f, Size1 = 1.4f, FadeIn = 0.2f, FadeOutFrom = 0.4f, World = false, Max = 8 }, "bodySmoke");
        Emit(inner, new P { Mat = Glow("fx_arc", Hex("B5E773", 1f), arcB), Rate = 5, LifeMin = 0.1f, LifeMax = 0.18f, SizeMin = 0.7f, SizeMax = 1.3f, A = Hex("D8EF86", 1f), B = edgeCol, Radius = 0.6f, FadeIn = 0.02f, FadeOutFrom = 0.5f, World = false, Max = 4 }, "bodyArcs");
        var core = new GameObject("core"); core.transform.SetParent(root.transform, false); core.transform.localPosition = Vector3.up * 1.2f;
        // `AuraStrikes` gets the unscaled radius as its base value.
        core.AddComponent<AuraStrikes>().BaseRadius = radius;
        Light(root, victorBolt, radius*1.4f, 2.2f, Vector3.up * 1.5f).gameObject.AddComponent<Flicker>();
        return root;
      }
      case "zap": {
        var b = to ?? at;
        Bolt(b, at, victorBolt, 0.2f, 0.2f, 16, 0.35f, true);
        Bolt(b, at, victorArc, 0.07f, 0.15f, 12, 0.45f, true);
        Burst(at, "mat_spark", victorArc, 8, 0.2f, 6, 0.05f, 0.2f);
        return null;
      }
      case "mark": {
        var t = to ?? at;
        Bolt(t + Vector3.up * 0.5f, at, victorField, 0.06f, 0.18f, 10, 0.25f, true);
        // The ground crack is drawn only when `Every` returns true for this key and 0.25. The
        // bolt, sparks and glow are drawn on every call.
        if (Every("victor_aura_crack", 0.25f)) QuadAt(Ground(at, 0.08f), Glow("fx_ring_burst", Hex("B8DF6F", 0.7f)), 0.8f, 2.4f, 0.6f, Face.Ground, 0f, 0.05f, 0.4f, UnityEngine.Random.Range(0f, 360f), 0f);
        Burst(at, "mat_spark", victorArc, 4, 0.2f, 3, 0.04f, 0.2f);
        Burst(at, "mat_glow", victorField, 1, 0.25f, 0, 0.5f, 0.2f);
        return null;
      }
      case "hit": {
        var t = to ?? at;
        // The root is placed at `at`, so the line's end is given as the offset `t - at`.
        // `FadeLine`'s life of 0.35 matches the root's 0.35 value.
        var root = Root(at, 0.35f, null);
        Line(root.transform, victorBlood, 0.08f, Vector3.zero, t - at, "mat_tracer");
        root.AddComponent<FadeLine>().Life = 0.35f;
        Burst(at, "mat_glow", victorRed, 2, 0.3f, 1, 0.3f, 0.2f);
        return root;
      }
    }
    return null;
  }
}
}
