/*
 * Builds the pink effects for Billy's skills and for the Baba birds, choosing what to spawn from
 * an effect id and a moment string such as "cast", "loop", "hit", "end" or "wave". Billy routes
 * each id to its own builder, which routes again on the moment; an unknown id or moment spawns
 * nothing and returns null. One-shot moments fire bursts, rings, quads, cracks, rocks and shakes
 * through the shared helpers and return null. The "loop" moments and some "cast" moments build a
 * root that follows the given transform and hand it back to the caller. Chains is the public entry
 * that links a thrower to each victim through a ChainFx component set up here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain;

public static partial class Vfx
{
    /// <summary>
    /// Only the "loop" moment returns an object; "cast" and "end" spawn one-shot pieces and return
    /// null, as does any other moment string.
    /// </summary>
    static GameObject BabaBirds(string moment, Vector3 at, float radius, Transform follow)
    {
        switch (moment)
        {
            case "cast":
                // The ground ring is given radius * 2, the area's full width, as its size, so a
                // radius of 5 gives 10.
                QuadAt(Ground(at, 0.08f), Glow("fx_ring", babaPink), 1f, radius * 2f, 0.5f,
                    Face.Ground, growth: 0.03f, slowAt: 0.3f);
                // The bread is thrown upward from 1.2 above the point inside an 80 degree cone,
                // and its gravity pulls it back down.
                Puff(at + Vector3.up * 1.2f, new P
                {
                    Mat = Soft("baba_bread_tex"), Count = N(24), LifeMin = 0.8f, LifeMax = 1.4f,
                    SpeedMin = 3f, SpeedMax = 8f, SizeMin = 0.12f, SizeMax = 0.25f,
                    A = babaBread, B = babaCrust, Shape = Shape.Up, Angle = 80f, Gravity = 1.5f,
                    SpinMin = -5, SpinMax = 5, Max = 26,
                });
                Glint(at + Vector3.up * 2f, babaPink, 12f, 0.5f, 3f);
                return null;

            case "loop":
            {
                // The root follows the given transform and is returned, so the caller holds on to
                // the loop.
                var go = Root(at, 0f, follow);
                var t = go.AddComponent<BabaTornado>();
                // Body stays null when no transform is given or the transform carries no
                // CharacterBody, so BabaTornado can be handed a null Body.
                t.Body = follow ? follow.GetComponent<CharacterBody>() : null;
                t.Radius = radius;

                // The floor, so you know where you are standing when the sky is full of toast.
                var floor = new GameObject("floor");
                floor.transform.SetParent(go.transform, false);
                floor.transform.localPosition = Vector3.up * 0.15f;
                // Both floor rings span the area, the second at 0.8 of it, and they spin opposite
                // ways at 160 and -110, so the two layers slide past each other.
                Quad(floor, Glow("fx_ring_spiral", Hex("8A1CD3", 0.75f)), radius * 2f, radius * 2f, 1f,
                    Face.Ground, spin: 160f, followAlpha: true);
                Quad(floor, Glow("fx_ring_soft", Hex("FB36FF", 0.5f)), radius * 1.6f, radius * 1.6f, 1f,
                    Face.Ground, spin: -110f, followAlpha: true);

                // The air keeps turning for as long as you are in it.
                var air = new GameObject("air");
                air.transform.SetParent(go.transform, false);
                // The air emitters sit 2 above the root and spawn on rings at 0.6, 0.7 and 0.8 of
                // the radius, so smoke, bread and feathers form nested bands rather than one
                // cloud.
                air.transform.localPosition = Vector3.up * 2f;
                Emit(air, new P
                {
                    Mat = Mat("mat_smoke", Hex("B79AD6", 0.5f)), Rate = 6f, LifeMin = 1.5f, LifeMax = 2.2f,
                    SizeMin = 2f, SizeMax = 3.2f, A = Hex("B79AD6", 0.4f), B = Hex("672C87", 0f),
                    Shape = Shape.Ring, Radius = radius * 0.6f, Orbit = 2.5f,
                    Velocity = Vector3.up * 0.8f, Size0 = 0.6f, Size1 = 1.3f, Max = 14,
                }, "cloud");
                Emit(air, new P
                {
                    Mat = Soft("baba_bread_tex"), Rate = 30f, LifeMin = 0.6f, LifeMax = 1f,
                    SizeMin = 0.1f, SizeMax = 0.2f, A = babaBread, B = babaCrust,
                    Shape = Shape.Ring, Radius = radius * 0.7f, Orbit = 4f,
                    Gravity = 0.6f, SpinMin = -4, SpinMax = 4, Max = 40,
                }, "bread");
                Emit(air, new P
                {
                    Mat = Soft("fx_fleks"), Rate = 14f, LifeMin = 1f, LifeMax = 2f,
                    SizeMin = 0.12f, SizeMax = 0.22f, A = Hex("E8D7EF"), B = Hex("7712FC", 0.6f),
                    Shape = Shape.Ring, Radius = radius * 0.8f, Orbit = 3f,
                    Gravity = 0.25f, Noise = 1f, TilesX = 8, TilesY = 8,
                    SpinMin = -6, SpinMax = 6, Max = 30,
                }, "feathers");
                Light(air, babaMagenta, radius, 1.4f);
                return go;
            }

            case "end":
                // The end scatters feathers from 2 above the point over 0.4 of the radius, then
                // lays a magenta ring a little wider than the cast's, radius * 2.2 against radius
                // * 2.
                Puff(at + Vector3.up * 2f, new P
                {
                    Mat = Soft("fx_fleks"), Count = N(40), LifeMin = 0.8f, LifeMax = 1.8f,
                    SpeedMin = 4f, SpeedMax = 10f, SizeMin = 0.12f, SizeMax = 0.25f,
                    A = Hex("F0C7EF"), B = Hex("290A67", 0.6f),
                    Radius = radius * 0.4f, Gravity = 0.6f, Drag = 1f,
                    TilesX = 8, TilesY = 8, SpinMin = -8, SpinMax = 8, Max = 44,
                });
                // The burst back down.
                QuadAt(Ground(at, 0.08f), Glow("fx_ring", babaMagenta), 2f, radius * 2.2f, 0.5f,
                    Face.Ground, growth: 0.03f, slowAt: 0.3f);
                return null;
        }
        return null;
    }

    // Spikes up from the floor around the point, each to a random height.
    static void LightSpikes(Vector3 at, float radius, int count)
    {
        // A count of 0 skips the loop, so the division by count never runs. Each spike gets an
        // even slice of the circle: count 4 gives bearings 0, 90, 180 and 270, each nudged up to
        // 20 degrees either way. Each spike then stands between 0.25 and 0.7 of the radius out.
        for (int i = 0; i < count; i++)
        {
            var off = Quaternion.Euler(0, i * 360f / count + UnityEngine.Random.Range(-20f, 20f),
                0) * Vector3.forward * radius * UnityEngine.Random.Range(0.25f, 0.7f);
            // The top sits at 1.15 times the offset and 3 to 6 up, so every spike leans outward
            // from the centre; the base is lifted 0.1 to clear the floor.
            Beam(at + off + Vector3.up * 0.1f, at + off * 1.15f + Vector3.up * UnityEngine.Random.Range(3f, 6f),
                Glow("fx_beam", Hex("D9B44F")), billySpike, 0.4f, UnityEngine.Random.Range(0.3f, 0.5f));
        }
    }

    /// <summary>
    /// One material per colour is kept in rockMats and reused. An entry is rebuilt when it is
    /// missing or when its Unity object has been destroyed, which the !m test catches, so a
    /// destroyed material is replaced rather than returned.
    /// </summary>
    static Material RockMat(Color c)
    {
        if (!rockMats.TryGetValue(c, out var m) || !m)
            rockMats[c] = m = new Material(ModelBuilder.Template) { color = c };
        return m;
    }

    // ==================================================================
    // Billysplosions. Downward, on the floor, pink, and never over the player.
    // ==================================================================

    static GameObject Billy(string id, string moment, Vector3 at, float radius, Transform follow,
        Vector3? to, float angle)
    {
        // Dispatches on the skill's effect id, and an id not listed returns null. BillyFloat
        // receives radius in its seconds slot, and the gun and dodge builders take no radius at
        // all.
        switch (id)
        {
            case "billy_gun": return BillyGun(moment, at, follow);
            case "billy_bat": return BillyBat(moment, at, radius, to, angle);
            case "billy_bashdown": return BillyBashdown(moment, at, radius, follow);
            case "billy_ram": return BillyRam(moment, at, radius, follow);
            case "billy_float": return BillyFloat(moment, at, radius, follow);
            case "billy_dodge": return BillyDodge(moment, at, follow);
            case "billy_chains": return BillyChainSlam(moment, at, radius);
        }
        return null;
    }

    static GameObject BillyGun(string moment, Vector3 at, Transform follow)
    {
        switch (moment)
        {
            case "muzzle":
                // When Every turns down the "billy_mz" key for MuzzleGap, the whole flash is
                // skipped for that shot and nothing is spawned.
                if (!Every("billy_mz", MuzzleGap)) return null;

                // The flare is a quad that spreads and dies on its own.
                QuadAt(at, Glow("fx_muzzle", Hex("FFC072")), 0.5f, 1.4f, 0.09f, Face.Camera,
                    slowAt: 0.25f, yaw: UnityEngine.Random.Range(0f, 360f));
                QuadAt(at, Glow("fx_glow", Hex("FF9823", 0.8f)), 0.4f, 0.9f, 0.1f, Face.Camera);
                Burst(at, "mat_spark", billyPink, 4, 0.12f, 6f, 0.05f, 0.2f, additive: false);

                // A puff of smoke after the flash.
                Burst(at, "mat_smoke", new(0.6f, 0.58f, 0.56f, 0.35f), 1, 0.4f, 0.6f, 0.4f, 0.2f);
                return null;

            case "hit":
                // A gun hit throws four grit sparks and a single smoke puff, and unlike the muzzle
                // it is not gated by Every.
                Burst(at, "mat_spark", billyGrit, 4, 0.3f, 4f, 0.05f, 0.2f, false, false, 1.5f);
                Burst(at, "mat_smoke", billyDust, 1, 0.5f, 0.4f, 0.35f, 0.2f, false);
                return null;
        }
        return null;
    }

    static GameObject BillyBat(string moment, Vector3 at, float radius, Vector3? to, float angle)
    {
        switch (moment)
        {
            case "cast":
            {
                // Swung the way the hits go.
                var fwd = to.HasValue ? to.Value - at : Vector3.forward; if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
                // The arc's spread comes from the first SkillRow whose Vfx is "billy_bat", and
                // falls back to 60 when none matches. The fwd above falls back to world forward
                // when there is no target or when the target sits within 0.01 of the point.
                var sr = SkillRow.All.FirstOrDefault(r => r.Vfx == "billy_bat");
                Sweep(at, fwd.normalized, radius, sr?.SpreadDeg ?? 60f, angle, billyPink, 0.35f);
                // The inner arc is 0.7 of the radius and 0.9 of the spread: radius 4 with spread
                // 60 gives an outer arc of 4 at 60 and an inner one of 2.8 at 54, drawn narrower
                // and in the hot colour.
                Sweep(at, fwd.normalized, radius * 0.7f, (sr?.SpreadDeg ?? 60f) * 0.9f, angle, billyHot, 0.22f);
                // The two slashes sit 35% of the radius ahead and are rolled by three times the
                // given angle, the second 8 degrees further so the two don't line up exactly.
                var f2 = at + fwd.normalized * radius * 0.35f;
                Slash(f2, billyPink, 0.45f * radius, angle * 3f);
                Slash(f2, billyHot, 0.33f * radius, angle * 3f + 8f);
                return null;
            }

            case "hit":
            {
                // Toward the thing it landed on.
                var dir = to.HasValue ? (to.Value - at).normalized : Vector3.up;
                // The dir above points at the target, or straight up when there is none, and its
                // only use is to set the rocks 0.3 along it.
                Burst(at, "mat_glow", billyPink, 2, 0.15f, 0f, 1.2f * radius, 0.2f);

                // Spikes where it landed, briefly, so a hit reads as a hit.
                if (Every("billy_bat_spikes", 0.04f))
                    QuadAt(at, Glow("fx_ring_burst", billySpike), 0.4f * radius, 2.4f * radius, 0.16f,
                        Face.Camera, slowAt: 0.3f, yaw: UnityEngine.Random.Range(0f, 360f));
                // Spark and rock counts scale with radius and are truncated to int. Radius 1.5
                // gives 21 grit, 12 pink and 4 rocks, and a radius below 1/14 gives no grit at
                // all.
                Burst(at, "mat_spark", billyGrit, (int)(14 * radius), 0.5f, 9f, 0.08f, 0.3f, gravity: 2.5f);
                Burst(at, "mat_spark", billyPink, (int)(8 * radius), 0.25f, 7f, 0.06f, 0.2f);
                Burst(at, "mat_smoke", billyDust, 3, 0.6f, 1.5f, 0.8f * radius, 0.3f, false);
                Rocks(at + dir * 0.3f, (int)(3 * radius), 0.6f, 0.12f);
                Flash(at, billyPink, 5f * radius, 0.15f, 4f);
                Shake(at, 8f, 0.6f * radius, 0.12f);
                return null;
            }

            // The raycast starts 2 above the point and reaches 5 down against world geometry only,
            // ignoring triggers, so it finds floor up to 3 below the point. With no floor in that
            // range the end draws nothing.
            case "end":
            {
                // A mark on the floor and a burst of grit back off it.
                if (Physics.Raycast(at + Vector3.up * 2f, Vector3.down, out var h, 5f, RoR2.LayerIndex.world.mask,
                        QueryTriggerInteraction.Ignore))
                {
                    Cracks(h.point, 1.6f, 4);
                    Burst(h.point, "mat_smoke", billyDust, 5, 0.7f, 2f, 0.9f, 0.4f, true);
                    Rocks(h.point, 3, 0.5f, 0.1f);
                }
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// An arc of line across the swing, facing the way the hits go and tilted by the given angle.
    /// It lasts a moment and is gone.
    /// </summary>
    static void Sweep(Vector3 at, Vector3 fwd, float radius, float half, float tilt, Color c, float width)
    {
        // Only the horizontal part of fwd is tested. If it is near zero, as for a swing straight
        // up or down, the arc faces world forward; otherwise it faces the full fwd vector. Either
        // way it is then rolled by tilt degrees about that facing.
        var f = new Vector3(fwd.x, 0, fwd.z);
        var rot = Quaternion.LookRotation(f.sqrMagnitude > 0.0001f ? fwd : Vector3.forward, Vector3.up) *
                  Quaternion.Euler(0, 0, tilt);
        // The root lives 0.35 and carries the rotation; the line is parented to it with
        // useWorldSpace off, so the points below are in the root's frame.
        var at0 = Root(at, 0.35f, follow: null);
        at0.transform.rotation = rot;
        const int n = 24;
        var lr = new GameObject("sweep").AddComponent<LineRenderer>();
        lr.transform.SetParent(at0.transform, false);
        lr.useWorldSpace = false;
        lr.sharedMaterial = Mat("mat_tracer", c);
        lr.startColor = lr.endColor = c;
        var pts = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            // The value half is a half-angle in degrees. The 24 points run evenly from -half to
            // +half, placed by sine and cosine at distance radius, so half 60 sweeps 120 degrees
            // centred on the root's forward.
            float a = Mathf.Lerp(-half, half, i / (float)(n - 1)) * Mathf.Deg2Rad;
            pts[i] = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)) * radius;
        }
        // The width rises from 0.1 at the start to full at three quarters along, then tapers to
        // nothing at the end.
        lr.widthCurve = new AnimationCurve(new Keyframe(0, 0.1f), new Keyframe(0.75f, 1f), new Keyframe(1, 0f));
        // Width grows with radius only past 3: a width of 0.35 stays 0.35 up to radius 3 and
        // doubles to 0.7 at radius 6.
        lr.widthMultiplier = width * Mathf.Max(1f, radius / 3f);
        // SweepLine is handed the points and the line; the points are not written into the
        // LineRenderer here.
        var s = at0.AddComponent<SweepLine>();
        s.Points = pts;
        s.Line = lr;
    }

    static GameObject BillyBashdown(string moment, Vector3 at, float radius, Transform follow)
    {
        switch (moment)
        {
            // Dust off the floor and sparks above it as he goes up.
            case "cast":
                Burst(at, "mat_smoke", billyDust, 6, 0.7f, 2.5f, 1f, 0.6f, true);
                Burst(at + Vector3.up * 2f, "mat_spark", billyPink, 10, 0.35f, 3f, 0.06f, 0.2f);
                return null;

            // Follows you for as long as you are in the air.
            case "loop":
            {
                // The root follows the body and is returned for the caller to keep.
                var at0 = Root(at, 0f, follow);

                // A streak behind you while you ride it.
                var rider = new GameObject("streak");
                rider.transform.SetParent(at0.transform, false);
                // The trail rides 1 above the root, so it streaks at body height rather than along
                // the ground.
                rider.transform.localPosition = Vector3.up;
                Trail(rider, billyPink, 0.35f, 0.25f);
                Particles(at0, "mat_spark", billyGrit, 60, 0, 0.4f, 2f, 0.07f, 0.5f,
                    stretch: true, gravity: 1f);
                return at0;
            }

            case "hit":
                // A landing with radius 6 or more gets the big smash, so radius 5.9 still gets the
                // small one.
                Smash(at, radius, radius >= 6f);
                Nail(at);
                return null;

            case "wave":
                // The wave is one-shot: a ring out to the radius, flat smoke pushed out to 1.6
                // times the radius from a root that lives 1.2, and six rocks within half the
                // radius.
                Ring(at + Vector3.up * 0.2f, billyPink, 0.5f, radius, 0.3f, 0.5f);
                Particles(Root(at + Vector3.up * 0.2f, 1.2f), "mat_smoke", billyDust, 0, 18, 0.9f,
                    radius * 1.6f, 0.9f, 0.5f, stretch: true, flat: true);
                Rocks(at, 6, radius * 0.5f, 0.12f);
                return null;
        }
        return null;
    }

    static void Smash(Vector3 at, float radius, bool big)
    {
        // The factor k scales counts and sizes by 1.6 for the big smash, and the counts are
        // truncated: 22 dust becomes 35, 26 grit becomes 41 and 14 pink becomes 22.
        float k = big ? 1.6f : 1f;

        Burst(at + Vector3.up * 0.5f, "mat_glow", billyHot, 3, 0.2f, 0f, 2.5f * k, 0.2f);
        Flash(at + Vector3.up, billyPink, radius * 2.5f, 0.4f, 7f);
        Ring(at + Vector3.up * 0.25f, billyPink, 0.5f, radius, 0.4f, big ? 1f : 0.6f);
        Ring(at + Vector3.up * 0.25f, billyHot, 0.3f, radius * 0.4f, 0.25f, 0.5f);

        // The split, and a spiral threaded through it while it is open.
        QuadAt(Ground(at, 0.08f), Glow("fx_ring_burst", billyGold), 0.8f, radius * 1.3f, 0.35f,
            Face.Ground, growth: 0.04f, slowAt: 0.3f, yaw: UnityEngine.Random.Range(0f, 360f));
        // The spiral is drawn only on a big smash, at 0.7 alpha of the violet. The spikes below
        // number 8 or 4 on a big smash and 5 or 3 on a small one, taking the larger count when
        // Rich is set.
        if (big)
            QuadAt(Ground(at, 0.08f), Glow("fx_ring_spiral", new Color(billyViolet.r, billyViolet.g, billyViolet.b, 0.7f)),
                radius * 0.9f, radius * 1.2f, 1.2f, Face.Ground, spin: 40f, growth: 0.05f, slowAt: 0.3f);

        // The spikes, high enough that they read.
        LightSpikes(at, radius, big ? (Rich ? 8 : 4) : (Rich ? 5 : 3));

        // Two layers of dust, so the second rolls along the floor under the first.
        Burst(at, "mat_smoke", billyDust, (int)(22 * k), 1.4f, radius * 1.1f, 2f * k, 1f, true);
        Burst(at, "mat_smoke", billyDust, (int)(8 * k), 1.2f, 3f, 1.6f * k, 0.8f, false, true);
        Burst(at, "mat_spark", billyGrit, (int)(26 * k), 0.9f, 14f, 0.1f, 0.5f, false, true, 2.5f);
        Burst(at, "mat_spark", billyPink, (int)(14 * k), 0.4f, 10f, 0.07f, 0.4f, false, true);
        Scorch(at, 1.4f * k, 4f);
        // The crack spread follows radius rather than k; only the crack count changes with size,
        // 10 against 7.
        Cracks(at, radius * 0.55f, big ? 10 : 7);
        Spikes(at, 1.6f * k, big ? 9 : 6, 1.1f * k);
        Rocks(at, big ? 14 : 8, radius * 0.6f, 0.22f);
        Shake(at, radius * 3f, big ? 2.2f : 1.4f, big ? 0.45f : 0.3f);
    }

    // The tool, struck into the floor where it landed, and sunk after a moment.
    static void Nail(Vector3 at)
    {
        // When Build returns null, no nail is placed.
        var m = PropModels.Build("billy_nail_prop");
        if (m == null) return;
        // The root lives 1.4, and NailSink is given a delay of 0.9, which falls inside that life.
        var go = Root(at, 1.4f);
        m.Root.transform.SetParent(go.transform, false);
        // A random yaw and up to 8 degrees of lean on the other two axes keep repeated nails from
        // lining up.
        m.Root.transform.localRotation = Quaternion.Euler(UnityEngine.Random.Range(-8f, 8f),
            UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-8f, 8f));
        m.Root.AddComponent<NailSink>().Delay = 0.9f;
    }

    static GameObject BillyRam(string moment, Vector3 at, float radius, Transform follow)
    {
        switch (moment)
        {
            // Glowing horns, and dirt kicked up as he takes off.
            case "cast":
            {
                // The cast root follows the body and is returned to the caller along with its
                // horns and dust.
                var at0 = Root(at, 0f, follow);

                var horns = new GameObject("horns");
                horns.transform.SetParent(at0.transform, false);
                // The horn glow sits 2.1 up, with a spinning star over it and a light of the same
                // colour.
                horns.transform.localPosition = Vector3.up * 2.1f;
                Quad(horns, Glow("fx_glow", billyHorn), 1.1f, 1.1f, 1f, Face.Camera, followAlpha: true);
                Quad(horns, Glow("fx_star", billyPink), 1.5f, 1.5f, 1f, Face.Camera, spin: 200, followAlpha: true);
                Light(horns, billyHorn, 4f, 2.5f);

                Emit(at0, new P
                {
                    Mat = Soft("fx_cloud"), Rate = 8f, LifeMin = 0.5f, LifeMax = 0.8f,
                    SpeedMin = 0.6f, SpeedMax = 1.5f, SizeMin = 0.6f, SizeMax = 0.9f,
                    A = billyDust, B = new Color(billyDust.r, billyDust.g, billyDust.b, 0.2f),
                    Shape = Shape.Up, Angle = 50f, Radius = 0.4f,
                    Size0 = 0.5f, Size1 = 1.4f, Max = 9,
                }, "dust");
                Particles(at0, "mat_spark", billyGrit, 24, 0, 0.5f, 3f, 0.06f, 0.3f,
                    true, false, true, false, 2f);
                return at0;
            }

            // The two horns, writing wherever he has been.
            case "loop":
            {
                var go = Root(at, 0f, follow);
                // One ribbon per side at ±0.35, 2 up and 0.4 forward, so the two trails draw
                // parallel lines behind him.
                foreach (float side in new[] { -0.35f, 0.35f })
                {
                    var horn = new GameObject("horn");
                    horn.transform.SetParent(go.transform, false);
                    horn.transform.localPosition = new Vector3(side, 2f, 0.4f);
                    Ribbon(horn, Glow("fx_beam", billyHorn), Hex("FEFC7F"), Hex("C338D6"),
                        0.2f, 0.25f, 0f);
                }

                // Dust behind him.
                Emit(go, new P
                {
                    Mat = Soft("fx_cloud"), Rate = 11f, LifeMin = 0.6f, LifeMax = 0.9f,
                    SpeedMin = 0.4f, SpeedMax = 1.2f, SizeMin = 0.7f, SizeMax = 1f,
                    A = Hex("D1D6DD", 0.6f), B = Hex("89919D", 0.2f),
                    Radius = 0.5f, Size0 = 0.5f, Size1 = 1.4f, Max = 12,
                }, "dust");
                Particles(go, "mat_spark", billyGrit, 36, 0, 0.45f, 4f, 0.07f, 0.5f, true, false, true, false, 2f);
                return go;
            }

            // The landing.
            case "hit":
                // The landing spawns only one-shot pieces and returns null.
                Burst(at + Vector3.up * 1.2f, "mat_glow", billyHot, 3, 0.2f, 0f, 3f, 0.2f);
                Flash(at + Vector3.up * 1.5f, billyPink, radius * 2.5f, 0.45f, 8f);
                Ring(at + Vector3.up * 0.25f, billyPink, 0.5f, radius, 0.45f, 1f);
                // The beam rises from just above the ground to 11 up.
                Beam(at + Vector3.up * 0.2f, at + Vector3.up * 11f,
                    Glow("fx_beam", Hex("FFFF81")), Hex("F26727"), 1.3f, 0.5f);
                QuadAt(at + Vector3.up * 1.2f, Glow("fx_flare_wide", Hex("FFF6B5")), 1.5f, 5f, 0.2f,
                    Face.Camera);
                QuadAt(Ground(at, 0.08f), Glow("fx_ring_burst", billyGold), 0.8f, radius * 1.3f, 0.35f,
                    Face.Ground, growth: 0.04f, slowAt: 0.3f, yaw: UnityEngine.Random.Range(0f, 360f));

                Burst(at, "mat_smoke", billyDust, 26, 1.5f, radius * 1.1f, 2.2f, 1.2f, true);
                Burst(at, "mat_spark", billyGrit, 30, 1f, 15f, 0.1f, 0.6f, false, true, 2.5f);
                Burst(at + Vector3.up, "mat_spark", billyPink, 16, 0.4f, 12f, 0.07f, 0.3f);
                Cracks(at, radius, 10);
                Rocks(at, 12, radius * 0.7f, 0.26f);
                Shake(at, radius * 3f, 2f, 0.4f);
                // The warning sphere's root lives 0.9.
                var warn = Root(at, 0.9f);
                var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The primitive's collider is destroyed so the sphere is only drawn and takes no
                // part in physics or raycasts.
                UnityEngine.Object.Destroy(sphere.GetComponent<Collider>());
                sphere.transform.SetParent(warn.transform, false);
                // Unity's sphere primitive is 1 across, so scaling by radius * 2 puts its surface
                // at the radius: radius 5 gives a sphere 10 wide.
                sphere.transform.localScale = Vector3.one * radius * 2f;
                sphere.GetComponent<MeshRenderer>().sharedMaterial = Mat("mat_area", billyPink);
                return null;
        }
        return null;
    }

    // Follows the body while it floats, then stops.
    static GameObject BillyFloat(string moment, Vector3 at, float seconds, Transform follow)
    {
        // Only the loop moment draws anything, and the seconds value here is the radius that the
        // dispatcher was given.
        if (moment != "loop") return null;

        // The root outlives the stop by at least 0.3. Seconds 2 gives a root of 2.3 and a stop at
        // 2, while seconds 0.1 is raised to a root of 0.8 and a stop at 0.3.
        var at0 = Root(at, Mathf.Max(0.5f, seconds) + 0.3f, follow);
        Particles(at0, "mat_spark", billyGrit, 30, 0, 0.8f, 0.5f, 0.07f, 0.6f, stretch: true, gravity: 2f);
        Particles(at0, "mat_smoke", billyDust, 5, 0, 0.9f, 0.3f, 0.6f, 0.5f, stretch: true, gravity: 0.3f);
        Quad(at0, Glow("fx_glow", billyMagenta), 1.6f, 1.6f, 1f, Face.Camera, followAlpha: true);

        // StopAfter is told when to stop, and the root is still returned so the caller can hold
        // it.
        var stop = at0.AddComponent<StopAfter>();
        stop.After = Mathf.Max(0.3f, seconds);
        return at0;
    }

    static GameObject BillyDodge(string moment, Vector3 at, Transform follow)
    {
        switch (moment)
        {
            case "cast":
            {
                // The cast throws one-shot dust and sparks at the start point, and also returns a
                // root that follows the body.
                Burst(at, "mat_smoke", billyDust, 6, 0.6f, 2.5f, 0.8f, 0.4f);
                Burst(at, "mat_spark", billyPink, 10, 0.25f, 6f, 0.06f, 0.2f);
                var at0 = Root(at, 0f, follow);
                foreach (float side in new[] { -0.3f, 0.3f })
                {
                    var horn = new GameObject("horn");
                    horn.transform.SetParent(at0.transform, false);
                    // Two trails at ±0.3, 1 up and 0.3 forward, lower than the ram's ribbons at 2
                    // up.
                    horn.transform.localPosition = new Vector3(side, 1f, 0.3f);
                    Trail(horn, billyPink, 0.15f, 0.25f);
                }
                return at0;
            }

            case "hit":
                Burst(at, "mat_spark", billyGrit, 12, 0.45f, 8f, 0.07f, 0.2f, gravity: 2f);
                Burst(at, "mat_glow", billyPink, 2, 0.15f, 0f, 1.2f, 0.2f);
                Rocks(at, 3, 0.5f, 0.1f);
                return null;
        }
        return null;
    }

    static GameObject BillyChainSlam(string moment, Vector3 at, float radius)
    {
        // Only the hit moment draws. Every piece is one-shot, so no follow transform is taken.
        if (moment != "hit") return null;

        Burst(at, "mat_smoke", billyDust, 14, 1.3f, 3f, 1.6f, 0.8f, true);
        Burst(at, "mat_smoke", billyDust, 6, 1f, 4f, 1.2f, 0.4f, false, true);
        Burst(at, "mat_spark", billyGrit, 20, 0.8f, 10f, 0.08f, 0.4f, false, true, 2.5f);
        // The ring reaches 1.5 times the radius, past the cracks and rocks, which stay within the
        // radius.
        Ring(at + Vector3.up * 0.2f, billyPink, 0.3f, radius * 1.5f, 0.3f, 0.5f);
        Scorch(at, radius * 0.5f, 3f);
        Cracks(at, radius, 5);
        Rocks(at, 5, radius, 0.18f);
        Shake(at, 25f, 1.2f, 0.3f);
        return null;
    }

    /// <summary>
    /// Chains across from the player to each thing they hit, with sparks and a glow on each one.
    /// </summary>
    public static GameObject Chains(CharacterBody owner, List<CharacterBody> victims, float throwTime, float life,
        Transform from = null)
    {
        // A missing owner, or a null or empty victim list, returns null and builds nothing.
        if (!owner || victims == null || victims.Count == 0) return null;

        // Everything hangs off one root at the owner's core position that lives for life seconds
        // and does not follow the owner.
        var root = Root(owner.corePosition, life);
        var fx = root.AddComponent<ChainFx>();
        // When the character names the muzzle the run starts there, so chains spring from the
        // mesh's own gun and not from the collider in the middle of it.
        var muzzle = Fx.Muzzle(owner);
        // The start is chosen in order: the from argument, then the muzzle, then the owner's core
        // transform.
        fx.From = from ? from : muzzle ? muzzle : owner.coreTransform;
        fx.Owner = owner;
        // The throw never takes less than 0.05, even when zero or a negative value is passed.
        fx.Throw = Mathf.Max(0.05f, throwTime);
        // The victims are copied into a new list, so later changes to the caller's list don't
        // reach ChainFx. Null entries are copied too, because only the loop below skips them.
        fx.Victims = new(victims);
        // ChainTemplate returns the link template and writes the link's length and axis straight
        // into the component's fields.
        fx.Template = ChainTemplate(out fx.LinkLength, out fx.LinkAxis);

        // Sparks where the chains land, and a glow that follows each one hit.
        foreach (var v in victims)
            if (v)
            {
                // Each live victim gets sparks at its core and a glow that follows its core
                // transform for life seconds, sized 1.6 plus the body radius, so a radius of 1
                // gives 2.6.
                Burst(v.corePosition, "mat_spark", billyPink, 14, 0.35f, 6f, 0.09f, 0.2f);
                Quad(Root(v.corePosition, life, v.coreTransform), Glow("fx_glow", billyPink),
                    1.6f + v.radius, 1.6f + v.radius, 1f, Face.Camera, followAlpha: true);
            }
        // fx.From is checked because the last fallback above can still be empty, and then the glow
        // at the start is skipped.
        if (fx.From)
            Burst(fx.From.position, "mat_glow", billyPink, 2, 0.25f, 0f, 1.8f, 0.2f);

        return root;
    }
}
