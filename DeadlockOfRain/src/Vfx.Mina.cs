/*
 * Builds the visual effects for the Mokrill gun and for Mina's Rake, Bat Swarm, Nox and Mist. Each
 * effect is a static method that switches on a moment string such as "cast", "loop", "aim", "hit"
 * or "end". Each one is put together from helpers in the rest of the partial class, such as Root,
 * Burst, Ring, Flash, Swarm, Particles, Light, Trail and Shake. Moments that leave something to
 * hold or move return the GameObject root their pieces were parented to; the other moments spawn
 * free-standing pieces and return null, as does any moment string that no case matches. Mina's
 * palette colours are reused at other opacities by building a new Color from their r, g and b with
 * a new alpha.
 */
using UnityEngine;
using RoR2;

namespace DeadlockOfRain {
  public static partial class Vfx {
    /// <summary>
    /// Every path returns null, even after spawning quads and puffs, so a caller never gets an
    /// object to hold; follow is not read, and a moment other than "muzzle" or "hit" spawns
    /// nothing.
    /// </summary>
    static GameObject MokrillGun(string moment, Vector3 at, Transform follow) {
      switch (moment) {
        case "muzzle":
          // When Every turns down the "mokrill_mz" key for MuzzleGap, the whole muzzle effect is
          // skipped. The smoke below has its own key and a 0.2 gap, so it can be left out even
          // when the flash plays, and it also needs Rich.
          if (!Every("mokrill_mz", MuzzleGap)) return null;
          // The flash quad gets a random rotation between 0 and 360 degrees so that back-to-back
          // shots differ, while the glow quad under it stays unrotated.
          QuadAt(at, Glow("fx_muzzle", Hex("FF8B24"), null), 0.6f, 1.5f, 0.09f, Face.Camera, 0, 0, 0.25f, Random.Range(0, 360f));
          QuadAt(at, Glow("fx_glow", Hex("FECF78"), null), 0.4f, 0.9f, 0.1f, Face.Camera, 0, 0, 0.2f, 0);
          if (Rich && Every("mokrill_mz_smoke", 0.2f))
            Puff(at, new P { Mat = Soft("fx_cloud", Color.white), Count = 2, LifeMin = 0.4f, LifeMax = 0.7f, SpeedMin = 0.4f, SpeedMax = 1.4f, SizeMin = 0.35f, SizeMax = 0.6f, A = Hex("9C9C9C", 0.4f), B = Hex("9C9C9C", 0.15f), Size0 = 0.5f, Size1 = 1.6f, Drag = 2, Max = 3 });
          break;
        case "hit":
          // Hits are gated on their own key with a 0.06 gap, separate from the muzzle gate, so a
          // shot's flash and its impact are limited apart.
          if (!Every("mokrill_hit", 0.06f)) return null;
          QuadAt(at, Glow("fx_star", Hex("FFD455"), null), 0.3f, 1f, 0.1f, Face.Camera, 0, 0, 0.3f, Random.Range(0, 360f));
          Puff(at, new P { Mat = Mat("mat_spark", krillOrange), Count = 6, LifeMin = 0.2f, LifeMax = 0.4f, SpeedMin = 3f, SpeedMax = 8f, SizeMin = 0.05f, SizeMax = 0.08f, A = Hex("FFFB28"), B = Hex("DD9913"), Stretch = 3f, Gravity = 1.5f, Max = 7 });
          // MoDebris(at, 3, 4, 0.1f, 60) gives three flecks with speeds from 1.6 to 4, because the
          // lowest speed is 40% of the top, thrown in a 60-degree spread, with Max 5.
          if (Rich) MoDebris(at, 3, 4, 0.1f, 60);
          break;
      }
      return null;
    }

    /// <summary>
    /// A thin wrapper over Puff where speed is the top speed and 40% of it the lowest, so speed 4
    /// gives 1.6 to 4. Max is always count + 2, so count 3 caps at 5. The spread angle defaults to
    /// 45 when not passed.
    /// </summary>
    static void MoDebris(Vector3 at, int count, float speed, float radius, float angle = 45) =>
      Puff(at, new P {
        Mat = Soft("fx_fleks", Color.white), Count = count, LifeMin = 0.6f, LifeMax = 1.1f,
        SpeedMin = speed * 0.4f, SpeedMax = speed, SizeMin = 0.12f, SizeMax = 0.34f,
        A = moDebris, B = moDebrisGrey, Shape = Shape.Up, Angle = angle, Radius = radius,
        Gravity = 2.6f, FadeIn = 0.02f, FadeOutFrom = 0.8f,
        TilesX = 8, TilesY = 8, SpinMin = -8, SpinMax = 8, Max = count + 2
      });

    static GameObject MinaRake(string moment, Vector3 at, float radius, Transform follow, Vector3? to) {
      // dir is the level, normalised direction from at toward to. It falls back to world forward
      // when to is missing, or when to lies almost straight above or below at. This keeps
      // LookRotation from ever getting a zero vector.
      Vector3 dir = to != null ? to.Value - at : Vector3.forward;
      // Zeroing y before the length test keeps the effects flat. The 0.0001 squared threshold, or
      // 0.01 units, catches a target directly overhead.
      dir.y = 0; dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
      switch (moment) {
        case "cast":
          // a crimson wave on the ground in front of the caster, growing then held
          Vector3 pos = at - Vector3.up * 0.3f;
          // The wave sits 0.3 below at unless a ray straight down meets world geometry within 1.6.
          // In that case it sits 0.08 above the hit point. Triggers are ignored.
          if (Physics.Raycast(at, Vector3.down, out RaycastHit hit, 1.6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            pos = hit.point + Vector3.up * 0.08f;
          GameObject root = Root(pos, 0.6f);
          root.transform.rotation = Quaternion.LookRotation(dir);
          var red = new Color(minaCrimson.r, minaCrimson.g, minaCrimson.b, 0.6f);
          var wave = SymbolQuad(root, "mina_cone_tex", red, radius * 2f, false);
          // SymbolQuad can return nothing, so the offset and pulse are set only when a quad came
          // back.
          if (wave) {
            // Moving the quad forward by half the radius puts the wave in front of the caster.
            // QuadPulse is given From 1.6 and To 2 times the radius with a Life of 0.55, so radius
            // 3 gives 4.8 and 6.
            wave.transform.localPosition = Vector3.forward * radius * 0.5f;
            var p = wave.AddComponent<QuadPulse>();
            p.From = radius * 1.6f; p.To = radius * 2f; p.Life = 0.55f; p.Tint = red;
          }
          AddArc(root, new Color(minaRose.r, minaRose.g, minaRose.b, 0.85f), radius, 0.14f, 0.12f);
          Particles(root, "mat_glow", new Color(minaCrimson.r, minaCrimson.g, minaCrimson.b, 0.5f), 0, 6, 0.4f, 0, radius * 0.5f, radius * 0.4f, false, true);
          return root;
        case "swing":
          // an arc of red slash light at a point in front of the caster, scaled to the rake
          GameObject slash = Root(at, 0.6f);
          slash.transform.rotation = Quaternion.LookRotation(dir);
          AddArc(slash, minaCrimson, 2.4f, 0.35f, 0.16f);                          // the edge
          AddArc(slash, new Color(minaRose.r, minaRose.g, minaRose.b, 0.5f), 3.2f, 0.18f, 0.2f); // the shine
          // Unlike the two fixed arcs at 2.4 and 3.2, this third arc follows the rake's size:
          // radius 5 gives 4.
          AddArc(slash, new Color(minaBlood.r, minaBlood.g, minaBlood.b, 0.35f), radius * 0.8f, 0.12f, 0.26f);
          Particles(slash, "mat_spark", minaCrimson, 0, 24, 0.3f, 8, 0.06f, 1.5f, false, false, false, false, 0, 2f);
          // The FadeLight goes on the light's own GameObject, and its From matches the 2.5 passed
          // to Light.
          var sflash = Light(slash, minaGlow, 6, 2.5f, Vector3.forward * 1.5f).gameObject.AddComponent<FadeLight>();
          sflash.Life = 0.3f; sflash.From = 2.5f;
          return slash;
        case "hit":
          // For a hit, to is where the strike came from. Without it, a point one unit back along
          // world forward is used, so inward comes out as forward.
          Vector3 from = to != null ? to.Value : at - Vector3.forward;
          Vector3 inward = at - from; inward.y = 0;
          inward = inward.sqrMagnitude > 0.0001f ? inward.normalized : Vector3.forward;
          // The slice root is pulled 1.1 units back along inward so the arcs sweep in toward the
          // target. The random roll of up to 35 degrees either way about the forward axis varies
          // each slice.
          GameObject slice = Root(at - inward * 1.1f, 0.6f);
          slice.transform.rotation = Quaternion.LookRotation(inward) * Quaternion.Euler(0, 0, Random.Range(-35f, 35f));
          AddArc(slice, minaCrimson, 1.1f, 0.3f, 0.1f);
          AddArc(slice, new Color(minaRose.r, minaRose.g, minaRose.b, 0.6f), 1.4f, 0.14f, 0.13f);
          var sf = Light(slice, minaGlow, 4, 2.5f, inward * 1.1f).gameObject.AddComponent<FadeLight>();
          sf.Life = 0.2f; sf.From = 2.5f;
          // most of the burst on the enemy means zoom + the dash don't hide the effect
          Burst(at, "mat_spark", minaCrimson, 14, 0.3f, 8, 0.07f, 0.1f);
          Burst(at, "mat_glow", minaBlood, 3, 0.2f, 0, 1f, 0.2f);
          // Motes run from the hit toward to only when a source point was given.
          if (to != null) Motes(at, to.Value, minaRose, 3, 0.35f);
          break;
        case "execute":
          // Execute is a larger one-shot form of hit: more and faster sparks, smoke and a flash.
          // It makes no root and returns null.
          Burst(at, "mat_spark", minaCrimson, 30, 0.45f, 11, 0.09f, 0.2f);
          Burst(at, "mat_smoke", minaSmoke, 6, 0.7f, 2, 0.6f, 0.3f);
          Flash(at, minaGlow, 6, 0.25f, 5);
          if (to != null) Motes(at, to.Value, minaRose, 6, 0.45f);
          break;
      }
      return null;
    }

    // an open arc of stream light that sweeps around the swing's origin
    static void AddArc(GameObject root, Color c, float r, float width, float sweep) {
      // The arc lives on its own child so that several arcs can share one root.
      var host = new GameObject("arc");
      host.transform.SetParent(root.transform, false);
      var line = host.AddComponent<LineRenderer>();
      line.sharedMaterial = Mat("mat_tracer", c);
      // Local space makes the line move and turn with root, which is why the callers set root's
      // rotation first.
      line.useWorldSpace = false;
      // The line starts with no points. ArcSweep, given the line, radius, sweep and tint below, is
      // the only thing here that could fill it.
      line.positionCount = 0;
      // Width starts at 0, reaches the full width 70% of the way along, and tapers to half at the
      // end.
      line.widthCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(0.7f, width), new Keyframe(1, width * 0.5f));
      line.startColor = c; line.endColor = c;
      var arc = host.AddComponent<ArcSweep>();
      arc.Radius = r; arc.Sweep = sweep; arc.Line = line; arc.Tint = c;
    }

    // --- mina's Bat Swarm (radius is the swarm's size) ---
    static GameObject MinaBats(string moment, Vector3 at, float radius, Transform follow) {
      switch (moment) {
        case "cast":
          Flash(at, minaGlow, 7, 0.3f, 5);
          Burst(at, "mat_smoke", minaSmoke, 8, 0.6f, 2.5f, 0.7f, 0.4f);
          Burst(at, "mat_glow", minaCrimson, 4, 0.2f, 0, 1.6f, 0.2f);
          Ring(at, minaRing, 0.4f, 2.4f, 0.3f, 0.07f, circle: true);
          GameObject swarm = Root(at, 1.3f);
          Swarm(swarm, 8, at, null, 0.6f).Burst(7, 1f);
          return swarm;
        case "loop":
          GameObject held = Root(at, 0, follow);      // follows the player
          // The held swarm's radius never drops below 0.7: radius 0.3 becomes 0.7, while 1.5 stays
          // 1.5.
          BatSwarm s = Swarm(held, 18, at, follow, Mathf.Max(0.7f, radius), scale: 0.85f);
          s.Spread = 0.5f; s.Turns = 1.2f; s.Tightness = 9;
          // The smoke and glow are emitted on a circle, so they ring the player instead of coming
          // from one point.
          Particles(held, "mat_smoke", minaSmoke, 40, 0, 0.45f, 0.3f, 0.5f, 0.5f, circle: true);
          Particles(held, "mat_glow", minaCrimson, 30, 0, 0.25f, 0, 0.35f, 0.5f, circle: true);
          Light(held, minaGlow, 5, 2, Vector3.zero);
          var trail = new GameObject("trail");        // a ribbon streaming out behind as the swarm sweeps
          trail.transform.SetParent(held.transform, false);
          Trail(trail, minaCrimson, 0.45f, 0.3f);
          return held;
        case "aim":
          GameObject mark = Root(at, 0, null);
          SymbolQuad(mark, "mina_marker_tex", new Color(minaRose.r, minaRose.g, minaRose.b, 0.85f), 1.1f, true);
          // The glow quad lies under the marker symbol, which uses the rose tint at 0.85 alpha.
          Quad(mark, Glow("fx_glow", minaCrimson, null), 0.6f, 0.6f, 1f, Face.Camera, 0, 0.08f, 0.3f, Vector3.zero, 0, 0, true);
          return mark;
        case "end":
          GameObject end = Root(at, 1.2f, follow);
          Ring(at, minaRing, 2.2f, 0.3f, 0.25f, 0.06f, circle: true);
          Burst(at, "mat_smoke", minaSmoke, 6, 0.5f, 1.5f, 0.6f, 0.5f);
          Quad(end, Glow("fx_glow", minaRose, null), 0.66f, 1.5f, 0.2f, Face.Camera, 0, 0.1f, 0.3f);
          Flash(at, minaGlow, 5, 0.25f, 3);
          return end;
      }
      return null;
    }

    // --- mina's Nox: a portal opens at the throw and pours a stream onto the
    // thrown point. `life` is the stream's time in seconds. ---
    static GameObject MinaNox(string moment, Vector3 at, float radius, Transform follow, Vector3? to, float life) {
      switch (moment) {
        case "cast": {
          // the burst at the player: bats spiralling off, light, ground rings, smoke and sparks
          GameObject burst = Root(at, 1.6f);
          // The cast swarm starts 1.5 above the player through Offset and is set to spiral off.
          var bats = Swarm(burst, 24, at, follow, 1.4f, circle: true, scale: 0.8f);
          bats.Offset = Vector3.up * 1.5f;
          bats.Turns = 1.2f;
          bats.Burst(7, 1.4f);
          Flash(at + Vector3.up, minaGlow, 12, 0.4f, 8);
          Ring(at + Vector3.up * 0.1f, minaRing, 0.5f, 6, 0.5f, 0.3f);     // the ground outburst
          Ring(at + Vector3.up, minaRing, 0.4f, 3.5f, 0.4f, 0.15f, circle: true);
          Burst(at, "mat_smoke", minaSmoke, 14, 0.9f, 2.5f, 1.1f, 0.8f);
          Burst(at, "mat_spark", minaCrimson, 30, 0.5f, 9, 0.08f, 0.5f, circle: true);
          Shake(at, 20, 1.5f, 0.3f);
          return burst;
        }
        // the open portal: a few bats drifting below it and a dim light
        case "loop": {
          GameObject idle = Root(at, 0, follow);
          // The drifting bats sit 0.4 below the root and use fewer, smaller bats than the cast.
          var drift = Swarm(idle, 8, at, follow, 1.1f, scale: 0.7f);
          drift.Offset = Vector3.down * 0.4f;
          drift.Turns = 0.7f;
          drift.Spread = 0.4f;
          Light(idle, minaGlow, 4, 1f, Vector3.zero);
          return idle;
        }
        // the aim marker on the ground
        case "aim": {
          GameObject held = Root(at, 0, null);
          var marker = SymbolQuad(held, "mina_marker_tex", new Color(minaCrimson.r, minaCrimson.g, minaCrimson.b, 0.8f), 2.2f, false);
          // The ground marker is lifted 0.1, and only when SymbolQuad returned one.
          if (marker) marker.transform.localPosition = Vector3.up * 0.1f;
          return held;
        }
        // the hit: wet red against a wall or the ground
        case "hit":
          Burst(at, "mat_spark", minaCrimson, 6, 0.3f, 7, 0.08f, 0.2f);
          Burst(at, "mat_glow", minaBlood, 1, 0.25f, 0, 1.1f, 0.2f);
          return null;
        // the close: rings on the ground and up the column, smoke, sparks and a burst of bats
        case "end":
          // The whole close scales with radius. Radius 4 gives a flash of 8, a ground ring out to
          // 5.6, a ring of 4 at 1.5 up, and a shake of 12.
          Flash(at + Vector3.up, minaGlow, radius * 2, 0.5f, 8);
          Ring(at + Vector3.up * 0.1f, minaRing, 0.5f, radius * 1.4f, 0.6f, 0.45f);
          Ring(at + Vector3.up * 1.5f, minaRing, 0.5f, radius, 0.45f, 0.3f, circle: true);
          Burst(at, "mat_smoke", minaSmoke, 20, 1.1f, radius * 0.4f, 2, radius * 0.5f, circle: true);
          Burst(at, "mat_spark", minaCrimson, 60, 0.7f, 14, 0.1f, radius * 0.4f, false, true, 1f);
          Shake(at, radius * 3, 2.5f, 0.35f);
          GameObject burstHeld = Root(at, 1.6f);
          // The closing bats start one unit above at, and the size passed to their Burst grows
          // with radius.
          Swarm(burstHeld, 30, at + Vector3.up, null, radius * 0.4f, circle: true).Burst(radius * 1.2f, 1.2f);
          return burstHeld;
        // the travelling stream from the throw point to where it landed
        case "stream":
          GameObject host = Root(at, 0, null);
          NoxStreamFx stream = host.AddComponent<NoxStreamFx>();
          // Without to, the stream runs 5 units straight down from at. A life of zero or less
          // becomes 1 second.
          Vector3 start = at, end = to ?? at + Vector3.down * 5f;
          stream.Build(start, end, radius, life > 0 ? life : 1f);
          return host;
      }
      return null;
    }

    // --- mina's Mist: a bank of fog opens around a point and holds it ---
    static GameObject MinaMist(string moment, Vector3 at, float radius, Transform follow) {
      switch (moment) {
        case "cast":
          // a flash, rings, smoke and sparks around the player, and bats bursting outward
          Flash(at, minaGlow, 16, 0.5f, 10);
          Ring(at, minaRing, 0.5f, 6, 0.45f, 0.3f);
          Ring(at, minaRing, 0.5f, 4.5f, 0.4f, 0.2f, circle: true);
          Burst(at, "mat_smoke", minaSmoke, 24, 1.0f, 4, 1.4f, 0.6f, circle: true);
          Burst(at, "mat_spark", minaCrimson, 50, 0.6f, 14, 0.1f, 0.4f);
          Burst(at, "mat_glow", minaBlood, 4, 0.35f, 0, 3, 0.2f);
          Shake(at, 25, 3, 0.4f);
          GameObject burstHeld = Root(at, 1.4f);
          Swarm(burstHeld, 30, at, null, 0.8f, circle: true).Burst(12, 1.1f);
          return burstHeld;
        // the bank, held
        case "loop":
          GameObject bank = Root(at, 0, follow);
          // The bat count grows by 40 per unit of radius and is clamped to 40 through 90. Radius
          // 0.5 gives 40, 1.5 gives 60, and 3 gives 90.
          int n = Mathf.Clamp(Mathf.RoundToInt(40 * radius), 40, 90);
          BatSwarm ring = Swarm(bank, n, at, follow, radius, circle: true, scale: 0.75f);   // the bank's edge
          ring.Spread = radius * 0.6f; ring.Turns = 1.6f; ring.Tightness = 11;
          // The bed gets half as many bats by integer division, so 45 gives 22. It is wider at
          // radius * 1.9, looser, and turns more slowly than the edge.
          BatSwarm bed = Swarm(bank, n / 2, at, follow, radius * 1.9f, circle: true, scale: 0.6f);
          bed.Spread = radius * 0.9f; bed.Turns = 0.9f; bed.Tightness = 5;
          Particles(bank, "mat_smoke", minaSmoke, 60, 0, 0.7f, 0.5f, 0.8f * radius, radius * 0.8f, circle: true);
          Particles(bank, "mat_glow", minaGlow, 35, 0, 0.25f, 0, 0.5f, radius * 0.8f);
          Particles(bank, "mat_spark", minaCrimson, 50, 0, 0.5f, 2, 0.06f, radius * 0.9f, true, false, false, false, 0, 2f);
          // Light strength scales with radius, so a wider bank lights more, and Flicker is added
          // to that light.
          Light(bank, minaGlow, 8 * radius, 4, Vector3.zero).gameObject.AddComponent<Flicker>();
          var trail = new GameObject("trail");                  // the bank streams out behind it
          trail.transform.SetParent(bank.transform, false);
          // Two trails at different widths and tints (0.9 and 2 times radius) layer the wake
          // behind the moving bank.
          Trail(trail, minaCrimson, 0.9f * radius, 0.5f);
          var trail2 = new GameObject("trail2");
          trail2.transform.SetParent(bank.transform, false);
          Trail(trail2, new Color(minaBlood.r, minaBlood.g, minaBlood.b, 0.6f), 2f * radius, 0.35f);
          return bank;
        // the hit has to read from the crowd: darken, smoke up, sparks and red
        case "hit":
          Burst(at, "mat_spark", minaCrimson, 28, 0.4f, 11, 0.09f, 0.2f);
          Burst(at, "mat_glow", minaBlood, 4, 0.25f, 0, 1.8f, 0.2f);
          Burst(at, "mat_smoke", minaSmoke, 4, 0.6f, 1.5f, 0.8f, 0.2f);
          Flash(at, minaGlow, 5, 0.15f, 4);
          GameObject burstAt = Root(at, 1.6f, follow);
          // A small swarm of five bats sits at the hit and follows follow.
          BatSwarm veil = Swarm(burstAt, 5, at, follow, 0.6f, circle: true, scale: 0.7f);
          veil.Tightness = 14; veil.Turns = 2; veil.AutoStop = 0.7f; // the burst, then gone
          return burstAt;
        // it opens: thick fog, dark, red, a circular wave
        case "end":
          Flash(at, minaGlow, radius * 1.5f, 0.6f, 12);
          Ring(at, minaRing, 0.5f, radius, 0.45f, 0.45f);
          Ring(at, minaRing, 0.5f, radius * 0.7f, 0.35f, 0.3f, circle: true);
          Ring(at, minaRing, 0.5f, radius * 1.3f, 0.7f, 0.25f);
          // The extra ground ring appears only when world geometry lies within 30 units below at.
          // It sits 0.1 above that point.
          if (Physics.Raycast(at, Vector3.down, out RaycastHit hit, 30, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            Ring(hit.point + Vector3.up * 0.1f, minaRing, 1, radius * 1.2f, 0.6f, 0.5f);
          Burst(at, "mat_smoke", minaSmoke, 40, 1.2f, radius * 0.7f, 2, 1.5f);
          Burst(at, "mat_smoke", minaDark, 16, 1.6f, radius * 0.3f, 2.4f, 1f, circle: true);
          Burst(at, "mat_spark", minaCrimson, 90, 0.8f, radius * 1.2f, 0.14f, 0.6f);
          Burst(at, "mat_glow", minaBlood, 6, 0.4f, 0, radius * 0.5f, 0.2f);
          Shake(at, radius * 2.5f, 5, 0.5f);
          GameObject end = Root(at, 1.6f);
          // The final swarm uses 80 bats on a fixed radius of 1, while the size passed to its
          // Burst is 1.4 times the radius.
          Swarm(end, 80, at, null, 1, circle: true).Burst(radius * 1.4f, 1.3f);
          return end;
      }
      return null;
    }
  }
}
