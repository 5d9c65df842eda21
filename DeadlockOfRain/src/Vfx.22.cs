/*
 * Builds each ability's visual effects from one switch per ability on a moment string such as aim,
 * loop, cast, wave, telegraph, gather or hit. Each case is assembled from shared helpers for
 * roots, particles, bursts, rings, lights, flashes and screen shake. The loop, aim, gather,
 * telegraph and Haymaker cast moments return their root object so the caller can keep it or move
 * it. Other moments spawn their pieces and return null, and so does any moment a switch does not
 * list. FireRing and GroundFire are reused by several Infernus hits, and SetArc only works on a
 * Napalm aim marker, because it looks for the child line that marker names arc.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DeadlockOfRain {
  // Per-ability looks, one switch on `moment` (aim, loop, cast, hit, ...) per ability.
  public static partial class Vfx {
    // ===== CINNABAR =====
    private static GameObject InfernusNapalm(string moment, Vector3 at, float radius, Transform follow) {
      switch (moment) {
        case "loop": {
            // The root gets a zero lifetime and follows `follow`, so it lasts until the caller
            // removes it.
            GameObject root = Root(at, 0, follow);
            GameObject core = Fx.Ghost("flask", at, Quaternion.identity);
            // Fx.Ghost can come back empty. In that case a glowing 0.45-unit sphere stands in as
            // the flask, so the loop still shows a core.
            if (!core) {
              core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
              // The collider is removed so the visual sphere cannot take part in physics or
              // raycasts.
              Object.Destroy(core.GetComponent<Collider>());
              core.transform.localScale = Vector3.one * 0.45f;
              core.GetComponent<Renderer>().sharedMaterial = Mat("mat_glow", fireOrange);
            }
            // Passing false keeps the core's own local transform, so the next line can centre it
            // on the root.
            core.transform.SetParent(root.transform, false);
            core.transform.localPosition = Vector3.zero;
            // 540 degrees per second is one and a half turns each second. The trail and flames
            // hang off the spinning bottle.
            core.AddComponent<Spin>().DegPerSec = 540;
            // A flame curtain off the bottle, the tongues trailing behind its spin.
            Particles(root, "mat_glow", fireYellow, 30, 0, .15f, 0, .9f, 0, false, false, false, false, 0, 0, false);
            Particles(root, "mat_fire_large", fireOrange, 50, 0, .45f, .5f, .9f, 0, true, false, false, false, 0, 0, false);
            Vfx.Trail(root, fireOrange, .5f, .3f);
            Light(root, fireOrange, 8, 3, Vector3.zero).gameObject.AddComponent<Flicker>();
            return root;
          }
        case "aim": {
            // The area the Vial will burn: a cinnabar sphere with a lit edge where it is about to land.
            GameObject root = Root(at, 0, null);
            // The area is drawn as a sphere, not a flat disc, and its collider is removed before
            // it is parented.
            GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.Destroy(disc.GetComponent<Collider>());
            disc.transform.SetParent(root.transform, false);
            // A scale of radius * 2 makes the sphere's diameter match the burn area. A radius of 3
            // gives a 6-unit sphere.
            disc.transform.localScale = Vector3.one * radius * 2;
            disc.GetComponent<Renderer>().sharedMaterial = Mat("mat_area", fireOrange);
            GameObject edge = new GameObject("edge");
            edge.transform.SetParent(root.transform, false);
            // The edge particles sit 0.3 units above the root so they read on top of the area
            // sphere.
            edge.transform.localPosition = Vector3.up * .3f;
            Particles(edge, "mat_glow", fireOrange, 40, 0, .4f, 1, .4f, radius, true, false, false, false, 0, 0, true);
            // Named so SetArc can find it.
            LineRenderer arc = Line(root.transform, fireYellow, .12f, Vector3.zero, Vector3.zero, "mat_tracer");
            arc.name = "arc";
            // World space lets SetArc write path points directly. Moving the marker to the landing
            // point does not drag the arc with it.
            arc.useWorldSpace = true;
            // The width starts at 30% and reaches full width 15% of the way along, so the arc
            // thins toward its first point.
            arc.widthCurve = new AnimationCurve(new Keyframe(0, .3f), new Keyframe(.15f, 1), new Keyframe(1, 1));
            return root;
          }
        case "hit":
          // The landing stacks a ring of flame, fire and dust bursts, lasting ground fire at 0.8
          // of the radius, and a flash 1 unit up.
          Vfx.FireRing(at, radius, .35f);
          Burst(at, "mat_fire_large", fireOrange, 26, .9f, radius * 1.1f, 2.2f, radius * .4f, false, true);
          Burst(at, "mat_fire_puff", fireYellow, 14, .6f, radius * 1.5f, 1.2f, radius * .3f, false, true);
          Burst(at, "mat_dust", new Color(.18f, .13f, .1f, .7f), 8, 1.8f, 1.5f, 3, radius * .5f, false, true);   // the dust it throws
          Vfx.GroundFire(at, radius * .8f, 2.5f);            // then it stays burning
          Flash(at + Vector3.up, fireOrange, radius * 3, .4f, 7);
          return null;
      }
      return null;
    }

    // Fire left burning on the ground; it stops emitting after `life` and clears a little later.
    private static void GroundFire(Vector3 at, float radius, float life) {
      // The root is lifted 0.1 units and lives 1.2 seconds past `life`, which gives particles
      // already emitted time to finish after StopAfter halts emission.
      GameObject root = Root(at + Vector3.up * .1f, life + 1.2f, null);
      // Every emission amount scales with the radius, so a wider patch stays as dense as a small
      // one. A radius of 2 gives 20, 10 and 12.
      Particles(root, "mat_gas_fire", fireOrange, 10 * radius, 0, .9f, .3f, 1.1f, radius, true, true, false, false, 0, 0, false);
      Particles(root, "mat_fire_large", fireOrange, 5 * radius, 0, .7f, 1.6f, 1, radius * .8f, true, true, false, false, 0, 0, false);
      Particles(root, "mat_spark", fireYellow, 6 * radius, 0, 1, 2, .07f, radius, true, true, false, false, -.4f, 0, false);
      Light(root, fireOrange, radius * 2.5f, 1.5f, Vector3.up).gameObject.AddComponent<Flicker>();
      root.AddComponent<StopAfter>().After = life;
    }

    // A wall of fire around a circle, standing up. The Vial's landing, the Blast and the pulse all use it.
    private static void FireRing(Vector3 at, float radius, float life) {
      GameObject root = Root(at + Vector3.up * .3f, life + .8f, null);
      // The ring's count follows the circumference but is held between 24 and 140. A radius of 2
      // gives 14, raised to 24. A radius of 5 gives 35. A radius of 25 gives 175, capped at 140.
      int ring = Mathf.Clamp((int)(radius * 7), 24, 140);
      // Three flames on the same circle at different lives.
      Particles(root, "mat_fire_large", fireOrange, 0, ring, life + .3f, radius / life, Mathf.Clamp(radius * .22f, 1.4f, 3f), .4f, true, false, false, false, 0, 0, true);
      Particles(root, "mat_fire_puff", fireYellow, 0, ring, life, radius / life * .9f, 1.1f, .4f, true, false, false, false, 0, 0, true);
      Particles(root, "mat_gas_fire", fireOrange, 0, ring / 2, life + .5f, radius / life * .8f, 1.6f, .4f, true, false, false, false, 0, 0, true);
      // A flat ground ring under the wall, so the footprint keeps its shape once the flames above it thin out.
      Ring(at + Vector3.up * .25f, fireOrange, .5f, radius, life + .1f, 1.2f, false);
      // The flash lasts as long as the ring's `life`, so light and wall fade together.
      Flash(at + Vector3.up, fireOrange, radius * 1.5f, life, 4);
    }

    // A fire trail while the shot flies, and ground fire where it lands.
    private static GameObject InfernusTrail(string moment, Vector3 at, float radius, Transform follow, float life) {
      switch (moment) {
        case "loop":
          // This root has a zero lifetime and follows the projectile until the caller removes it.
          GameObject root = Root(at, 0, follow);
          Particles(root, "mat_fire_large", fireOrange, 45, 0, .45f, 1.5f, 1.1f, .6f, true, false, true, false, 0, 0, false);
          Particles(root, "mat_spark", fireYellow, 40, 0, .6f, 3, .08f, .5f, true, false, true, false, -.3f, 0, false);
          Light(root, fireOrange, 7, 3, Vector3.up).gameObject.AddComponent<Flicker>();
          return root;
        case "hit":
          // A `life` of zero or below falls back to 5 seconds of ground fire.
          Vfx.GroundFire(at, radius, life > 0 ? life : 5);
          return null;
      }
      return null;
    }

    // Moves the aim marker to the landing point and lays its arc along the path.
    public static void SetArc(GameObject marker, List<Vector3> path, Vector3 landing) {
      // A destroyed or missing marker is ignored.
      if (!marker) return;
      marker.transform.position = landing;
      foreach (LineRenderer line in marker.GetComponentsInChildren<LineRenderer>()) {
        // Only the child line named arc is rewritten. Other line renderers under the marker keep
        // their points.
        if (line.name != "arc") continue;
        // The point count follows the path each call, so an empty path leaves the arc with no
        // points.
        line.positionCount = path.Count;
        for (int i = 0; i < path.Count; i++) {
          line.SetPosition(i, path[i]);
        }
      }
    }

    private static GameObject InfernusBomb(string moment, Vector3 at, float radius, Transform follow) {
      switch (moment) {
        case "aim": {
            // The blast's radius painted at the feet while it winds up, with a dome sweeping in over it.
            GameObject root = Root(at, 0, follow);
            GameObject feet = new GameObject("feet");
            feet.transform.SetParent(root.transform, false);
            if (follow) {
              // The feet keep `at`'s offset from the followed transform as it stood at creation.
              // With no `follow` they stay at the root's origin.
              feet.transform.localPosition = at - follow.position;
            }
            GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.Destroy(disc.GetComponent<Collider>());
            disc.transform.SetParent(feet.transform, false);
            // As with the Napalm marker, the sphere's diameter is twice the blast radius.
            disc.transform.localScale = Vector3.one * radius * 2;
            disc.GetComponent<Renderer>().sharedMaterial = Mat("mat_area", bombYellow);
            GameObject rise = new GameObject("rise");
            rise.transform.SetParent(feet.transform, false);
            rise.transform.localPosition = Vector3.up * .3f;
            Particles(rise, "mat_glow", bombYellow, 8 * radius, 0, .7f, 2, .6f, radius, true, false, false, false, 0, 0, true);
            GameObject dome = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.Destroy(dome.GetComponent<Collider>());
            dome.transform.SetParent(feet.transform, false);
            dome.GetComponent<Renderer>().sharedMaterial = Mat("mat_area", fireYellow);
            DomeSweep sweep = dome.AddComponent<DomeSweep>();
            // The dome starts at the full blast diameter and sweeps down to a fifth of the radius
            // over a 1-second period.
            sweep.From = radius * 2; sweep.To = radius * .2f; sweep.Period = 1;
            GrowLight glow = Light(feet, bombYellow, radius, 1, Vector3.up * 2).gameObject.AddComponent<GrowLight>();
            // The light is set to grow toward 6 over 3 seconds, brightening through the wind-up.
            glow.To = 6; glow.Over = 3;
            return root;
          }
        case "loop": {
            GameObject root = Root(at, 0, follow);
            Particles(root, "mat_fire_large", fireOrange, 35, 0, .5f, 1.2f, 1.3f, .9f, true, false, true, false, 0, 0, false);
            Particles(root, "mat_fire_puff", fireYellow, 20, 0, .6f, 1.5f, .5f, 1.2f, true, false, false, false, 0, 0, false);
            Particles(root, "mat_spark", fireYellow, 60, 0, .7f, 4, .09f, .6f, true, false, false, false, 0, 0, false);
            GrowLight g = Light(root, fireOrange, 10, 1, Vector3.zero).gameObject.AddComponent<GrowLight>();
            g.To = 8; g.Over = 3;
            return root;
          }
        case "hit":
          // A ring of flame standing up at the blast's own edge, then the plume and the fire it leaves.
          Vfx.FireRing(at, radius, .45f);
          Burst(at + Vector3.up, "mat_fire_large", fireOrange, 60, 1.1f, radius * .7f, 4, 1.5f, false, true);
          Burst(at + Vector3.up, "mat_glow", fireYellow, 4, .35f, 0, radius * .9f, .2f, false, false);
          Burst(at, "mat_dust", new Color(.16f, .12f, .1f, .75f), 18, 2.4f, radius * .35f, 5, 2, false, true);
          Vfx.GroundFire(at, radius * .45f, 3);
          Flash(at + Vector3.up * 2, fireOrange, radius * 3, .6f, 10);
          // The shake reaches three times the blast radius.
          Shake(at, radius * 3, 4, .7f);
          return null;
      }
      return null;
    }

    // Sparks and flame around the caster while it pulses, and a ring of fire on each hit.
    private static GameObject InfernusPulse(string moment, Vector3 at, float radius, Transform follow) {
      switch (moment) {
        case "loop": {
            GameObject root = Root(at, 0, follow);
            Particles(root, "mat_spark", fireOrange, 50, 0, .9f, 1.5f, .09f, 1.4f, true, false, true, false, -.4f, 0, false);
            Particles(root, "mat_fire_puff", fireOrange, 14, 0, .5f, .6f, .8f, 1, true, true, false, false, 0, 0, false);
            Light(root, fireOrange, 9, 2.5f, Vector3.up * .5f).gameObject.AddComponent<Flicker>();
            return root;
          }
        case "hit":
          // Each pulse hit is a short 0.3-second fire ring plus a brief glow.
          Vfx.FireRing(at, radius, .3f);
          Burst(at + Vector3.up, "mat_glow", fireOrange, 2, .2f, 0, 3, .2f, false, false);
          return null;
      }
      return null;
    }

    // ===== HAZE =====
    // Dagger dash: a gust of smoke jumps along the way.
    private static GameObject HazePhantom(string moment, Vector3 at, float radius, Vector3? to) {
      switch (moment) {
        case "cast": {
            // With no `to` the dash ends where it began. Both smoke bursts, the mote and the flash
            // then land on one spot.
            Vector3 far = to ?? at;
            Burst(at, "mat_dust", new Color(.35f, .3f, .45f, .8f), 10, .9f, 2, 1.6f, .4f, false, false);
            Burst(far, "mat_dust", new Color(.35f, .3f, .45f, .8f), 8, .8f, 2.5f, 1.4f, .4f, false, false);
            GameObject mote = Root(at, .6f, null);
            Trail(mote, hazeViolet, .9f, .35f);
            Mover m = mote.AddComponent<Mover>();
            // The mote crosses the whole dash in 0.08 seconds, pulling its trail behind it. Its
            // root clears after 0.6 seconds.
            m.From = at; m.To = far; m.Time = .08f;
            // Glow motes along the road between the two ends.
            int crumbs = Mathf.Clamp((int)Vector3.Distance(at, far), 3, 12);
            for (int c = 1; c < crumbs; c++) {
              Burst(Vector3.Lerp(at, far, (float)c / crumbs), "mat_glow", c % 2 == 0 ? hazePink : hazeViolet, 1, .35f, 0, 1.4f, .2f, false, false);
            }
            Flash(far, hazeViolet, 8, .3f, 5);
            return null;
          }
        case "hit": {
            // what happens when it lands
            int drops = Mathf.RoundToInt(radius);
            Vector3 here = at;
            // An even count gives pink and an odd one violet. The roll is count * 70 + 25 degrees,
            // so 3 gives 235.
            Slash(here, drops % 2 == 0 ? hazePink : hazeViolet, 1.3f, drops * 70f + 25f);
            Burst(at, "mat_spark", hazePink, 14, .3f, 8, .08f, .2f);
            Burst(at, "mat_glow", hazeViolet, 2, .15f, 0, 1.6f, .2f);
            // Only counts of 3 or more add the ring and the pink flash.
            if (drops >= 3) {
              Ring(at, hazeViolet, .3f, 3.5f, .3f, .2f);
              Flash(at, hazePink, 8, .25f, 6);
            }
            return null;
          }
        default: return null;
      }
    }

    private static GameObject HazeDagger(string moment, Vector3 at, Transform follow) {
      switch (moment) {
        case "loop": {
            GameObject root = Root(at, 0, follow);
            // The dagger's loop is a steady glow with a pink trail and a violet light, all
            // following `follow`.
            Particles(root, "mat_glow", hazeViolet, 40, 0, .12f, 0, .8f, 0, false, false, false, false, 0, 0, false);
            Trail(root, hazePink, .35f, .25f);
            Light(root, hazeViolet, 6, 2.5f, Vector3.zero);
            return root;
          }
        default: return null;
      }
    }

    // A curved slash facing the camera, rolled by `rollDeg`.
    private static void Slash(Vector3 at, Color c, float size, float rollDeg) {
      GameObject root = Root(at, .3f, null);
      Camera cam = Camera.main;
      // With no main camera the slash faces Vector3.back instead.
      Vector3 toCam = cam ? (cam.transform.position - at).normalized : Vector3.back;
      // LookRotation points local z at the camera, so the arc drawn in local x/y faces the viewer.
      // The roll then turns it around that axis.
      root.transform.rotation = Quaternion.LookRotation(toCam) * Quaternion.Euler(0, 0, rollDeg);
      LineRenderer line = new GameObject("slash").AddComponent<LineRenderer>();
      line.transform.SetParent(root.transform, false);
      // Local space keeps the points tied to the rotated root.
      line.useWorldSpace = false;
      line.sharedMaterial = Mat("mat_tracer", c);
      line.startColor = line.endColor = c;
      // a wide arc in local x/y, fat in the middle and thin at both ends
      line.positionCount = 14;
      for (int i = 0; i < 14; i++) {
        // The 14 points sweep from -70 to 70 degrees. The -0.6 drops the ends below centre, so the
        // middle point sits at 0.4 * size up and the ends at about 0.94 across and 0.26 down.
        float a = Mathf.Lerp(-70, 70, i / 13f) * Mathf.Deg2Rad;
        line.SetPosition(i, new Vector3(Mathf.Sin(a), Mathf.Cos(a) - .6f, 0) * size);
      }
      // Width is zero at both ends and full at the middle, scaled down to a quarter.
      line.widthCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(.5f, 1), new Keyframe(1, 0));
      line.widthMultiplier = .25f;
      root.AddComponent<FadeLine>().Life = .25f;
    }

    // ===== RED =====
    private static GameObject AbramsHaymaker(string moment, Vector3 at, float radius, Transform follow, Vector3? to, float angle) {
      switch (moment) {
        case "cast": {
            GameObject root = Root(at, 0, follow);
            Particles(root, "mat_glow", abramsRed, 30, 0, .2f, 0, .9f, 0, false, false, false, false, 0, 0, false);
            Particles(root, "mat_spark", new Color(1, .7f, .35f), 50, 0, .4f, 2, .07f, 0, true, false, false, false, 0, 0, false);
            Light(root, abramsRed, 5, 3, Vector3.zero);
            return root;
          }
        case "hit": {
            // `??` binds after `+`, so with no `to` the direction is world forward. It is
            // flattened to the ground. A direction shorter than 0.1 units, such as `to` right
            // above `at`, also falls back to forward.
            Vector3 away = (to ?? at + Vector3.forward) - at; away.y = 0; if (away.sqrMagnitude < .01f) { away = Vector3.forward; } away.Normalize();
            Vfx.Ring(at, abramsRed, .4f, radius * 1.2f, .3f, .45f);
            GameObject view = Root(at, 1.2f, null);
            view.transform.rotation = Quaternion.LookRotation(away);
            // The cone points along `away` because the view root is turned that way and the shape
            // rotation is reset to zero.
            ParticleSystem.ShapeModule sp = Vfx.Particles(view, "mat_spark", new Color(1f, .75f, .4f), 0, MaxStains, .35f, 18, .09f, .2f, true, false, false, false, 0, 2).shape;
            sp.shapeType = ParticleSystemShapeType.Cone; sp.angle = 30; sp.rotation = Vector3.zero;
            Burst(at, "mat_glow", abramsRed, 3, .2f, 0, radius, .2f);
            Burst(at + Vector3.down * .8f, "mat_dust", abramsDust, 10, 1.2f, 4, 2, 1, true, false);
            Flash(at, abramsRed, radius * 3, .3f, 7);
            Flash(at, new Color(1, .85f, .6f), radius * 2, .1f, 12);
            Ring(at, new Color(1, .8f, .5f), .3f, radius * 2, .22f, .3f);
            Burst(at, "mat_fire_puff", abramsRed, 10, .4f, 10, .8f, .3f, false, false);
            Shake(at, radius * 6, 4.5f, .45f);
            return null;
          }
        case "wave": {
            Vector3 away = (to ?? at + Vector3.forward) - at; away.y = 0; if (away.sqrMagnitude < .01f) { away = Vector3.forward; } away.Normalize();
            // The cone angle is at least 5 degrees. Its reach is the radius, and particles leave
            // at radius / 0.35 per second, so they cover the reach in one burst time. A radius of
            // 7 gives 20 units per second.
            float burstTime = .35f, length = radius, w = Mathf.Max(5, angle);
            // thrown up from just below the ground, along the cone
            Vector3 gunfire = at + Vector3.down * .8f;
            GameObject chip = Root(gunfire, 1.5f, null);
            chip.transform.rotation = Quaternion.LookRotation(away);
            // stones hurled up off the ground, with a fine shower of sparks ahead of them
            ParticleSystem stones = Vfx.Particles(chip, "mat_dust", abramsDust, 0, 40, burstTime * 2.5f, length / burstTime, 1.6f, .4f, true, false, false, false, 0, 0, false);
            ParticleSystem.ShapeModule st = stones.shape;
            st.shapeType = ParticleSystemShapeType.Cone; st.angle = w; st.rotation = Vector3.zero;
            ParticleSystem.LimitVelocityOverLifetimeModule stl = stones.limitVelocityOverLifetime;
            stl.enabled = true;
            // The velocity limit of 1 with light damping slows the stones after launch, so they do
            // not fly on at full speed.
            stl.limit = 1f; stl.dampen = .15f;
            ParticleSystem.ShapeModule spray = Vfx.Particles(chip, "mat_spark", new Color(1f, .6f, .3f), 0, 40, burstTime, length / burstTime, .08f, .3f, true, false, false, false, 0, 3).shape;
            spray.shapeType = ParticleSystemShapeType.Cone; spray.angle = w; spray.rotation = Vector3.zero;
            // and three arcs of impacts across the cone, each one a little later and further out
            for (int p = 1; p <= 3; p++) {
              // With a radius of 6 the three arcs land 2, 4 and 6 units out.
              float f = length * p / 3f;
              // Each arc's root lives for its own delay plus one burst time: 0.35, about 0.47 and
              // about 0.58 seconds. That is long enough for each delayed emission to play.
              GameObject pf = Root(gunfire + away * f, burstTime * (p - 1) / 3f + burstTime, null);
              pf.transform.rotation = Quaternion.LookRotation(away);
              ParticleSystem pp = Vfx.Particles(pf, "mat_glow", abramsRed, 0, 14, burstTime * .8f, 0, .9f, 0, false, false, false, false, 0, 0, false);
              ParticleSystem.ShapeModule bs = pp.shape;
              // The circle's radius is the cone's half-width at that distance, f * tan(w), with a
              // floor of 0.2. The arc spans 2w degrees. The z turn of 90 - w centres it on +Y, and
              // the x turn of 90 then lays it flat along the forward direction.
              bs.shapeType = ParticleSystemShapeType.Circle; bs.radius = Mathf.Max(.2f, f * Mathf.Tan(w * Mathf.Deg2Rad)); bs.arc = 2 * w; bs.rotation = new Vector3(90, 0, 90 - w);
              bs.radiusThickness = 0; // the edge only, so each arc reads as a line of impacts rather than a filled-in flash
              // The start delays of 0, a third and two thirds of the burst time make the arcs
              // appear in order outward.
              ParticleSystem.MainModule bm = pp.main; bm.startDelay = burstTime * (p - 1) / 3f;
            }
            // The shake is centred halfway along the cone.
            Shake(at + away * length * .5f, length * 3, 2, .3f);
            return null;
          }
        default: return null;
      }
    }

    // ===== KRILL =====
    private static GameObject MokrillGun(string moment, Vector3 at, Transform follow) {
      switch (moment) {
        case "muzzle":
          // The muzzle is only a tiny glow and a puff of smoke, with nothing left behind.
          Burst(at, "mat_glow", tracerHot, 2, .08f, 0, .5f, .2f, false, false);
          Burst(at, "mat_smoke", smokeGrey, 2, .5f, .6f, .4f, .2f, false, false);
          return null;
        case "hit": {
            Burst(at, "mat_spark", krillOrange, 5, .25f, 5, .06f, .2f, false, false, 1.5f);
            Burst(at, "mat_dust", sandDark, 1, .5f, .5f, .6f, .2f, false, false);
            return null;
          }
        default: return null;
      }
    }

    // The Krill's sand: a cone telegraph, the wind-up, the cast, the rolling wave and its landing.
    private static GameObject MokrillSand(string moment, Vector3 at, float radius, Transform follow, Vector3? to, float spreadDeg, float windUp) {
      switch (moment) {
        // The cone the sand will cover, swept over the wind-up. With no `to` it points forward.
        case "telegraph": {
            // As in Haymaker, `to ?? at + Vector3.forward` means forward when there is no target.
            // The reach is then 1 unit.
            Vector3 dir = to ?? at + Vector3.forward;
            Vector3 flat = dir - at; flat.y = 0;
            // The reach is measured on the ground plane, so a target's height does not lengthen
            // the cone.
            float reach = flat.magnitude;
            GameObject root = Root(at, windUp + 1.2f, null);
            ConeMarker cone = root.AddComponent<ConeMarker>();
            cone.Origin = at;
            cone.Dir = flat.normalized;
            cone.Range = reach;
            cone.Near = radius * .5f;
            cone.Tan = Mathf.Tan(spreadDeg * Mathf.Deg2Rad);
            // The sweep time is never below 0.1 seconds, so a zero wind-up still animates. The
            // root lasts 1.2 seconds past the wind-up.
            cone.Sweep = Mathf.Max(.1f, windUp);
            return root;
          }
        // The wind-up: sand gathering into the mouth.
        case "gather": {
            GameObject mouth = Root(at, 0, follow);
            ParticleSystem.VelocityOverLifetimeModule sl = Particles(mouth, "mat_spark", sandEdge, 90, 0, .35f, 0, .09f, 2.2f, false, false, false, false, 0, .2f, false).velocityOverLifetime;
            sl.enabled = true;
            // Local space keeps the inward pull centred on the mouth as it follows `follow`.
            sl.space = ParticleSystemSimulationSpace.Local;
            sl.radial = new ParticleSystem.MinMaxCurve(-6.2857146f);
            // The x, y and z curves are zeroed, so the negative radial term is the only velocity,
            // and it draws the sparks inward toward the mouth.
            sl.x = new ParticleSystem.MinMaxCurve(0); sl.y = new ParticleSystem.MinMaxCurve(0); sl.z = new ParticleSystem.MinMaxCurve(0);
            Particles(mouth, "mat_dust", sandTan, 10, 0, .4f, .5f, .5f, .8f, false, false, false, false, 0, 0, false);
            GrowLight grow = Light(mouth, moLight, 6, .5f, Vector3.zero).gameObject.AddComponent<GrowLight>();
            // The light is set to grow to 5 in 0.4 seconds, so it peaks quickly during the gather.
            grow.To = 5; grow.Over = .4f;
            return mouth;
          }
        // The release.
        case "cast": {
            Vfx.Ring(at, moOrange, .3f, 4, .35f, .5f);
            // The second ring is placed 1 unit below `at` and uses the sand's radius.
            Vfx.Ring(at - Vector3.up, sandEdge, .5f, radius, .4f, .4f, false);
            Flash(at, moLight, 14, .3f, 6);
            Burst(at, "mat_smoke", sandTan, 22, .9f, 12, 2.4f, 1, false, false);
            Burst(at, "mat_dust", sandTan, 12, .7f, 10, .5f, .6f, false, false, 1.5f);
            Burst(at, "mat_spark", sandEdge, 70, .6f, 18, .14f, .6f, false, false, 1);
            // The spray is added only when a target is given. It gets the raw, unnormalised offset
            // to it.
            if (to.HasValue) { Spray(at, to.Value - at, sandTan, sandEdge); }
            Shake(at, 18, 3, .35f);
            return null;
          }
        // The flow itself: a wall of grit with smoke and spray off it, a smoke trail behind and trails at both edges.
        case "loop": {
            GameObject root = Root(at, 0, null);
            GameObject front = new GameObject("wave");
            front.transform.SetParent(root.transform, false);
            // All six wave emitters share the front object, so the loop below can shape them
            // together.
            ParticleSystem[] wave = {
              // The leading wall and the billow breaking off it.
              Particles(front, "mat_dust", sandTan, 140, 0, .45f, 3, 1.1f, 0, true, false, false, false, .6f, 0, false),
              Particles(front, "mat_dust", sandEdge, 70, 0, .5f, 4, .7f, 0, true, false, false, false, 1.2f, 0, false),
              // The smoke: a light column and a darker core.
              Particles(front, "mat_smoke", sandTan, 200, 0, .6f, 3, 3, 0, true),
              Particles(front, "mat_smoke", sandDark, 90, 0, .9f, 1.5f, 2.6f, 0, true),
              // The spray off the crest.
              Particles(front, "mat_spark", sandEdge, 320, 0, .5f, 9, .12f, 0, true, false, false, false, 1, .2f, false),
              // Dirt kicked back up off the ground.
              Particles(front, "mat_spark", dirt, 70, 0, .8f, 8, .22f, 0, true, false, true, false, 2.5f, 0, false),
            };
            for (int i = 0; i < wave.Length; i++) {
              ParticleSystem.ShapeModule s = wave[i].shape;
              s.shapeType = ParticleSystemShapeType.Box;
              // Each front emitter becomes a box as wide as the radius, 2.5 tall and 0.8 deep, so
              // the wall spans the wave's full width.
              s.scale = new Vector3(radius, 2.5f, .8f);
            }
            GameObject trail = new GameObject("trail");
            trail.transform.SetParent(root.transform, false);
            ParticleSystem.ShapeModule t = Particles(trail, "mat_smoke", sandTan, 60, 0, 1.6f, .3f, 2.4f, 0, true, false, false, false, 0, 0, false).shape;
            t.shapeType = ParticleSystemShapeType.Box;
            // The trail behind uses the same width but a thin 0.4 box.
            t.scale = new Vector3(radius, .4f, .4f);
            // Both edges of the wave.
            foreach (string edge in new[] { "edgeL", "edgeR" }) {
              GameObject child = new GameObject(edge);
              child.transform.SetParent(root.transform, false);
              // The edges sit at plus and minus half the radius, on the two sides of the front
              // box's width.
              child.transform.localPosition = Vector3.right * (edge == "edgeL" ? -0.5f : 0.5f) * radius;
              Trail(child, sandEdge, .7f, .6f);
              Particles(child, "mat_smoke", sandTan, 40, 0, .5f, 2, 1.8f, 0, true, false, true, false, 0, 0, false);
            }
            Light(root, moLight, 10, 1.5f, Vector3.up);
            return root;
          }
        // The wave meeting its target: grit, sparks, a ring, and sand left on whatever it hit.
        case "hit":
          Burst(at, "mat_smoke", sandTan, 16, .9f, 7, 2.4f, .8f);
          Burst(at, "mat_dust", sandTan, 14, .8f, 8, .5f, .5f, false, true, 2);
          Burst(at, "mat_spark", sandEdge, 40, .5f, 12, .12f, .2f, false, false, 1.5f);
          Burst(at, "mat_glow", moOrange, 3, .25f, 0, 3, .2f, false, false);
          Ring(at, sandEdge, .5f, 3.5f, .35f, .5f);
          Flash(at, moLight, 8, .25f, 5);
          // The sand marker is added at most once to a hit target. A target that already carries
          // SandedFx, or a missing `follow`, gets none.
          if (follow && !follow.GetComponent<SandedFx>()) { follow.gameObject.AddComponent<SandedFx>(); }
          return null;
      }
      return null;
    }
  }
}
