/*
 * Plays the visual effects for five ability sets by adding private methods to the partial Vfx
 * class. Each method switches on a moment string and builds sprites, particle emitters, lights,
 * ribbons and screen shake through the class's shared helpers. Sustained moments build a root
 * object and return it to the caller. One-shot bursts and any unrecognised moment return null. The
 * hit moments of the sand, devil and punch sets first ask Every with a fixed key string whether
 * enough time has passed, so frequent hit calls collapse into occasional bursts.
 */
using UnityEngine;

namespace DeadlockOfRain {
    public static partial class Vfx {
        /// <summary>
        /// Sand wave ability: the telegraph builds a ground cone marker and the gather builds a
        /// muzzle charge-up, and both return their root. The cast fires a one-shot burst along the
        /// aim, loop builds the travelling wave and returns it, and hit marks the target and
        /// throttles a burst. The optional to is the aim point. spreadDeg only reaches the marker
        /// as its tangent.
        /// </summary>
        private static GameObject MokrillSand(string moment, Vector3 at, float radius, Transform follow,
            Vector3? to, float spreadDeg, float windUp) {
            switch (moment) {
                case "telegraph": {
                    // The marker is the cone on the ground, flattened to the horizontal.
                    var tip = to ?? (at + Vector3.forward);
                    // Zeroing y keeps a raised or lowered aim from tilting the marker. For
                    // example, at (0,0,0) and tip (3,2,4) give flat (3,0,4), so Range is 5 and Dir
                    // is (0.6,0,0.8). If the tip is straight above at, flat is zero, and Unity's
                    // normalized then gives a zero Dir.
                    var flat = tip - at; flat.y = 0f;
                    // Held a little past the wind-up so the marker is still up when the cast lands.
                    var hold = Root(at, windUp + 1.2f, null);
                    var m = hold.AddComponent<ConeMarker>();
                    m.Origin = at;
                    m.Dir = flat.normalized;
                    m.Range = flat.magnitude;
                    // The near value is half the radius, so a radius of 3 gives 1.5.
                    m.Near = radius * 0.5f;
                    // The tangent of the spread is stored rather than the angle. A spread of 20
                    // degrees gives about 0.364.
                    m.Tan = Mathf.Tan(spreadDeg * Mathf.Deg2Rad);
                    // Floored at 0.1, so a zero or negative wind-up still gives the marker a
                    // non-zero sweep time.
                    m.Sweep = Mathf.Max(0.1f, windUp);
                    return hold;
                }
                case "gather": {
                    // Grains draw into the muzzle, an orange ring tightening under them, a bloom
                    // at the center. Rooted on the body so it leaves with it.
                    var root = Root(at, 0f, follow);
                    // Radial -6.2 over a life of 0.3 to 0.36 seconds comes to about 1.9 to 2.2
                    // units. That is roughly the 2.2 spawn radius, so the grains reach the centre
                    // about as they expire. World = false keeps them in the root's space as the
                    // body moves.
                    Emit(root, new P {
                        Mat = Mat("mat_spark", sandEdge), Rate = 60f, Max = 26, LifeMin = 0.3f, LifeMax = 0.36f,
                        SizeMin = 0.07f, SizeMax = 0.11f, A = Hex("FFE1C5", 1f), B = sandEdge,
                        Radius = 2.2f, Radial = -6.2f, Stretch = 2f, World = false
                    }, "grains");
                    Quad(root, Glow("fx_ring_spiral", Hex("E28420", 1f)), 1.7f, 1.7f, 1f, Face.Camera,
                        spin: -420f, fadeIn: 0.08f, life: 0.3f, up: Vector3.zero, fade: true);
                    Quad(root, Glow("fx_glow", new Color(moLight.r, moLight.g, moLight.b, 0.7f)), 1.1f, 1.1f, 1f,
                        Face.Camera, fadeIn: 0.08f, life: 0.3f, fade: true);
                    // The light made by the shared helper gets a GrowLight component with a target
                    // of 5 over 0.4.
                    var gl = Light(root, moLight, 6f, 0.5f, Vector3.zero).gameObject.AddComponent<GrowLight>();
                    gl.To = 5f;
                    gl.Over = 0.4f;
                    return root;
                }
                case "cast": {
                    // The burst: a flash at the muzzle, a ring on the ground, and a cone of
                    // clouds and grains thrown along the aim.
                    QuadAt(at, Glow("fx_ring_burst", Hex("E28420", 1f)), 0.5f, 4.5f, 0.3f, Face.Camera,
                        0f, 0f, 0.3f, UnityEngine.Random.Range(0f, 360f), 0f);
                    QuadAt(at, Glow("fx_glow", new Color(moLight.r, moLight.g, moLight.b, 0.8f)), 1f, 3.2f, 0.2f,
                        Face.Camera, 0f, 0f, 0.2f, 0f, 0f);
                    // The ground ring size is twice the radius, capped at 12. A radius of 4 gives
                    // 8; a radius of 10 is held at 12.
                    QuadAt(Ground(at, 0.08f), Glow("fx_ring", sandEdge), 0.6f, Mathf.Min(radius * 2f, 12f), 0.4f,
                        Face.Ground, 0f, 0.05f, 0.3f, 0f, 0f);
                    // Same fallback as the telegraph: no aim point means one unit forward of at.
                    if (to == null) { to = at + Vector3.forward; }
                    var dir = to.Value - at;
                    // An aim shorter than 0.1 units (square length below 0.01) is replaced by
                    // world forward, because Quaternion.LookRotation cannot build a rotation from
                    // a zero vector. Unlike the telegraph, dir is not flattened, so the cone can
                    // tilt up or down.
                    if (dir.sqrMagnitude < 0.01f) { dir = Vector3.forward; }
                    // Both Puff calls below take this one rotation, so the cloud cone and the
                    // spark cone share the same aim and 18-degree angle.
                    var rot = Quaternion.LookRotation(dir);
                    Puff(at, new P {
                        Mat = Soft("fx_cloud", Color.white), Count = 12, Max = 14, LifeMin = 0.6f, LifeMax = 1f,
                        SpeedMin = 8f, SpeedMax = 22f, SizeMin = 1.3f, SizeMax = 2.2f, A = moSand, B = moSandEnd,
                        Shape = Shape.Cone, Angle = 18f, Radius = 0.4f, Drag = 2.5f, Size0 = 0.45f,
                        Size1 = 1.5f, FadeOutFrom = 0.4f, SpinMin = -0.6f, SpinMax = 0.6f
                    }, rot);
                    Puff(at, new P {
                        Mat = Mat("mat_spark", sandEdge), Count = 36, Max = 38, LifeMin = 0.35f, LifeMax = 0.55f,
                        SpeedMin = 14f, SpeedMax = 30f, SizeMin = 0.08f, SizeMax = 0.14f, A = Hex("FFE1C5", 1f),
                        B = sandEdge, Shape = Shape.Cone, Angle = 18f, Radius = 0.4f, Stretch = 3f, Gravity = 1f
                    }, rot);
                    Glint(at, moLight, 14f, 0.3f, 6f);
                    Shake(at, 18f, 3f, 0.35f);
                    // The cast returns nothing because every piece above is placed at a world
                    // point rather than under a returned root.
                    return null;
                }
                case "loop": {
                    // Sustained: clouds, grit and chips along the wave face, a quieter settling
                    // trail behind it.
                    var root = Root(at, 0f, null);
                    // The wave child holds the three emitters that share one box. Its width is the
                    // radius; for example, a radius of 6 gives a 6 by 2.2 by 0.8 box.
                    var band = new GameObject("wave");
                    band.transform.SetParent(root.transform, false);
                    var box = new Vector3(radius, 2.2f, 0.8f);
                    Emit(band, new P {
                        Mat = Soft("fx_cloud", Color.white), Max = 34, Rate = 15f, LifeMin = 0.6f, LifeMax = 0.85f,
                        SpeedMin = 1.5f, SpeedMax = 3.5f, SizeMin = 1.7f, SizeMax = 2.5f, A = moSand, B = moSandEnd,
                        Shape = Shape.Box, Box = box, Size0 = 0.5f, Size1 = 1.4f, FadeIn = 0.08f, FadeOutFrom = 0.4f,
                        Velocity = Vector3.up * 0.8f, SpinMin = -0.6f, SpinMax = 0.6f
                    }, "clouds");
                    Emit(band, new P {
                        Mat = Mat("mat_spark", sandEdge), Max = 110, Rate = 110f, LifeMin = 0.35f, LifeMax = 0.5f,
                        SpeedMin = 5f, SpeedMax = 10f, SizeMin = 0.08f, SizeMax = 0.13f, A = Hex("FFE1C5", 1f), B = sandEdge,
                        Shape = Shape.Box, Box = box, Stretch = 2.5f, Gravity = 1f
                    }, "grit");
                    Emit(band, new P {
                        Mat = Soft("fx_fleks", Color.white), Max = 40, Rate = 30f, LifeMin = 0.5f, LifeMax = 0.8f,
                        SpeedMin = 3f, SpeedMax = 7f, SizeMin = 0.12f, SizeMax = 0.26f, A = moDebris, B = moDebrisGrey,
                        Shape = Shape.Box, Box = box, Gravity = 2.2f, Velocity = Vector3.up * 5f,
                        FadeIn = 0.02f, FadeOutFrom = 0.8f, TilesX = 8, TilesY = 8, SpinMin = -8f, SpinMax = 8f
                    }, "chips");
                    // A separate child with a thinner box (radius by 0.4 by 0.4) and a low rate of
                    // 6 gives the slower settling dust behind the wave face.
                    var stream = new GameObject("trail");
                    stream.transform.SetParent(root.transform, false);
                    Emit(stream, new P {
                        Mat = Soft("fx_cloud", Color.white), Max = 30, Rate = 6f, LifeMin = 1f, LifeMax = 1.4f,
                        SpeedMin = 0.1f, SpeedMax = 0.4f, SizeMin = 1.6f, SizeMax = 2.2f,
                        A = new Color(moSandMid.r, moSandMid.g, moSandMid.b, 0.5f), B = moSandEnd,
                        Shape = Shape.Box, Box = new Vector3(radius, 0.4f, 0.4f), Size0 = 0.6f, Size1 = 1.4f,
                        FadeIn = 0.15f, FadeOutFrom = 0.35f, SpinMin = -0.3f, SpinMax = 0.3f
                    }, "settle");
                    // Two ribbons, one at each edge.
                    foreach (var edge in new[] { "edgeL", "edgeR" }) {
                        var ghost = new GameObject(edge);
                        ghost.transform.SetParent(root.transform, false);
                        // Each edge is offset by half the radius along local x. With a radius of 6
                        // they sit at -3 and +3, a span equal to the radius used as the box width.
                        ghost.transform.localPosition = Vector3.right * (edge == "edgeL" ? -0.5f : 0.5f) * radius;
                        Ribbon(ghost, Glow("fx_beam", Hex("DCAA72", 1f)), Hex("FFE1C5", 1f), Hex("5C5145", 1f), 0.7f, 0.6f);
                    }
                    Light(root, moLight, 10f, 1.5f, Vector3.up);
                    return root;
                }
                case "hit": {
                    // Sustained damage: the target carries the sand, and a throttled burst and
                    // grain puff per tick.
                    var tf = follow;
                    // The Unity bool check skips a missing or destroyed target. The GetComponent
                    // test keeps repeated ticks from stacking a second SandedFx. This runs before
                    // the throttle, so the target is marked on every call even when the burst is
                    // skipped.
                    if (tf && !tf.GetComponent<SandedFx>()) { tf.gameObject.AddComponent<SandedFx>(); }
                    // The key is a constant string with no target in it, so sand hits on different
                    // targets all consult the same Every entry.
                    if (!Every("mokrill_sand_hit", HitGap)) { return null; }
                    QuadAt(at, Glow("fx_ring_burst", sandEdge), 0.5f, 3.5f, 0.3f, Face.Camera,
                        0f, 0f, 0.3f, UnityEngine.Random.Range(0f, 360f), 0f);
                    QuadAt(at, Glow("fx_glow", new Color(moOrange.r, moOrange.g, moOrange.b, 0.8f)), 0.8f, 2.8f, 0.2f,
                        Face.Camera, 0f, 0f, 0.2f, 0f, 0f);
                    DustPuffs(at, 5, 1.6f, 5f, 0.9f, moSand, moSandEnd, false, 0.5f);
                    Puff(at, new P {
                        Mat = Mat("mat_spark", sandEdge), Count = 14, Max = 16, LifeMin = 0.3f, LifeMax = 0.5f,
                        SpeedMin = 4f, SpeedMax = 12f, SizeMin = 0.08f, SizeMax = 0.12f, A = Hex("F5A158", 1f),
                        B = Hex("DA8122", 1f), Stretch = 3f, Gravity = 1.5f
                    });
                    Glint(at, moLight, 8f, 0.25f, 5f);
                    return null;
                }
                default: {
                    return null;
                }
            }
        }

        /// <summary>
        /// The burrow: the dig, the tunnel, the mound that follows him, and the blowout.
        /// </summary>
        private static GameObject MokrillBurrow(string moment, Vector3 at, float radius, Transform follow) {
            // Burrow ability: cast is the dig, under is a per-position tunnel mark, loop is the
            // mound that follows the body, and hit is the blowout sized by radius. Only loop
            // returns an object.
            switch (moment) {
                case "cast": {
                    // The dig: a dust plume where he goes in and a debris spray.
                    var g = Ground(at, 0.08f);
                    QuadAt(g, Soft("fx_puff", moDarkGround), 2f, 4.4f, 3f, Face.Ground, 0f, 0.05f, 0.7f,
                        UnityEngine.Random.Range(0f, 360f), 0f);
                    QuadAt(g, Glow("fx_ring_burst", moRing), 0.6f, 5.5f, 0.35f, Face.Ground, 0f, 0.05f, 0.3f,
                        UnityEngine.Random.Range(0f, 360f), 0f);
                    // Dust and debris start 0.2 above at so they spray up out of the ground rather
                    // than from it.
                    DustPuffs(at + Vector3.up * 0.2f, 6, 1.3f, 5f, 1.2f, moSandDeep, moSandMid, true, 1.2f);
                    MoDebris(at + Vector3.up * 0.2f, 24, 10f, 0.8f, 45f);
                    Glint(at + Vector3.up, Hex("FF9E58", 1f), 8f, 0.4f, 4f);
                    Shake(at, 12f, 1.5f, 0.25f);
                    return null;
                }
                case "under": {
                    // The tunnel: a crack on the ground and a handful of clods where he passes.
                    QuadAt(Ground(at, 0.08f), Soft("fx_ring_soft", crack), 5f, 0.8f, 0.3f, Face.Ground,
                        0f, 0.05f, 0.5f, 0f, 0f);
                    // Fewer, slower clods (12 at 4) than the dig's 24 at 10, since this moment
                    // marks passage, not entry.
                    MoDebris(at + Vector3.up * 0.2f, 12, 4f, 1.1f, 30f);
                    DustPuffs(at + Vector3.up * 0.2f, 4, 1.5f, 1.5f, 0.9f, moSandDeep, moSandMid, true, 0.9f);
                    return null;
                }
                case "loop": {
                    // Rooted on follow so the mound emitters, ring and crack travel with the
                    // burrowing body.
                    var root = Root(at, 0f, follow);
                    // A turned-over spot he keeps plowing, so the mound reads under the figure.
                    Emit(root, new P {
                        Mat = Soft("fx_cloud", Color.white), Max = 16, Rate = 9f, LifeMin = 0.9f, LifeMax = 1.4f,
                        SpeedMin = 0.5f, SpeedMax = 1.6f, SizeMin = 1.2f, SizeMax = 1.9f, A = moSandDeep, B = moSandEnd,
                        Shape = Shape.Disc, Radius = 0.9f, Size0 = 0.5f, Size1 = 1.5f, FadeIn = 0.1f, FadeOutFrom = 0.4f,
                        Velocity = Vector3.up * 0.9f, SpinMin = -0.5f, SpinMax = 0.5f
                    }, "dust");
                    Emit(root, new P {
                        Mat = Soft("fx_fleks", Color.white), Max = 20, Rate = 22f, LifeMin = 0.4f, LifeMax = 0.75f,
                        SpeedMin = 2f, SpeedMax = 4.5f, SizeMin = 0.1f, SizeMax = 0.26f, A = Hex("806D59", 1f),
                        B = Hex("3B3B3B", 1f), Shape = Shape.Up, Angle = 35f, Radius = 0.9f, Gravity = 2f,
                        FadeIn = 0.02f, FadeOutFrom = 0.8f, TilesX = 8, TilesY = 8, SpinMin = -8f, SpinMax = 8f
                    }, "chips");
                    Quad(root, Glow("fx_ring_soft", new Color(moRing.r, moRing.g, moRing.b, 0.7f)), 2.8f, 2.8f, 1f,
                        Face.Ground, spin: 70f, fadeIn: 0.08f, life: 0.3f, up: Vector3.up * 0.12f, fade: true);
                    var crackGo = new GameObject("crack");
                    crackGo.transform.SetParent(root.transform, false);
                    // The crack ribbon sits 0.1 up, just under the soft ring's 0.12 offset.
                    crackGo.transform.localPosition = Vector3.up * 0.1f;
                    Ribbon(crackGo, Soft("fx_beam", Color.white), new Color(crack.r, crack.g, crack.b, 0.7f),
                        new Color(0.13f, 0.13f, 0.13f, 0f), 1.1f, 1.5f, 0.5f);
                    return root;
                }
                case "hit": {
                    // The blowout: rings on the ground, a flash, debris and clouds thrown wide.
                    var g = Ground(at, 0.08f);
                    // w is the blast diameter and core is the radius capped at 8. A radius of 5
                    // gives w 10, ground rings reaching about 11 and 7, and core 5. A radius of 12
                    // gives w 24 but core only 8.
                    var w = radius * 2f;
                    var core = Mathf.Min(radius, 8f);
                    QuadAt(g, Glow("fx_ring", moBurst), 1f, w * 1.1f, 0.45f, Face.Ground, 0f, 0.03f, 0.3f, 0f, 0f);
                    QuadAt(g, Glow("fx_ring_burst", Hex("FF853E", 1f)), 0.8f, w * 0.7f, 0.3f, Face.Ground,
                        0f, 0.03f, 0.3f, UnityEngine.Random.Range(0f, 360f), 0f);
                    QuadAt(g, Soft("fx_puff", moDarkGround), w * 0.4f, w * 0.62f, 3f, Face.Ground, 0f, 0.03f, 0.7f,
                        UnityEngine.Random.Range(0f, 360f), 0f);
                    QuadAt(g, Glow("fx_ring_spiral", moHotGround), w * 0.36f, w * 0.46f, 2.2f, Face.Ground,
                        20f, 0.03f, 0.3f, 0f, 0f);
                    // The flash is sized from core, so it stops growing past a radius of 8 while
                    // the ground rings keep scaling with w.
                    QuadAt(at + Vector3.up, Glow("fx_star", new Color(1f, 0.52f, 0.24f, 0.8f)), core * 0.4f, core * 1.3f,
                        0.2f, Face.Camera, 0f, 0f, 0.2f, 0f, 0f);
                    // The debris spread argument scales as a quarter of the radius; for example, a
                    // radius of 8 gives 2.
                    MoDebris(at + Vector3.up * 0.3f, 30, 15f, radius * 0.25f, 50f);
                    Puff(at + Vector3.up * 0.3f, new P {
                        Mat = Mat("mat_spark", hotCrack), Count = 20, Max = 22, LifeMin = 0.3f, LifeMax = 0.7f,
                        SpeedMin = 5f, SpeedMax = 14f, SizeMin = 0.06f, SizeMax = 0.12f, A = Hex("FFC98A", 1f),
                        B = Hex("9F4217", 1f), Shape = Shape.Up, Angle = 60f, Stretch = 3f, Gravity = 2f
                    });
                    Puff(at + Vector3.up * 0.4f, new P {
                        Mat = Soft("fx_cloud", Color.white), Count = 10, Max = 16, LifeMin = 0.9f, LifeMax = 1.5f,
                        SpeedMin = radius * 0.4f, SpeedMax = radius * 0.9f, SizeMin = 1.3f, SizeMax = 2.1f,
                        A = moSandMid, B = moSandEnd, Shape = Shape.Disc, Radius = 1.4f, Drag = 2.4f,
                        Size0 = 0.45f, Size1 = 1.5f, FadeOutFrom = 0.35f, Velocity = Vector3.up * 0.8f,
                        SpinMin = -0.4f, SpinMax = 0.4f
                    });
                    Puff(at + Vector3.up * 0.5f, new P {
                        Mat = Soft("fx_cloud", Color.white), Count = 5, Max = 8, LifeMin = 0.7f, LifeMax = 1.1f,
                        SpeedMin = 6f, SpeedMax = 11f, SizeMin = 1f, SizeMax = 1.6f, A = moSand, B = moSandEnd,
                        Shape = Shape.Up, Angle = 14f, Radius = 0.6f, Drag = 2f, Size0 = 0.5f, Size1 = 1.5f,
                        FadeOutFrom = 0.4f
                    });
                    // Both the glint and the shake take radius multiples (2.5 and 3), so a larger
                    // blowout reaches further.
                    Glint(at + Vector3.up * 1.5f, moLight, radius * 2.5f, 0.5f, 6f);
                    Shake(at, radius * 3f, 4f, 0.5f);
                    return null;
                }
                default: {
                    return null;
                }
            }
        }

        /// <summary>
        /// Devil's Eye: a spinning sand column over the field while it stands, a dust ring when it
        /// starts and ends, and grains drawn in from past the field's edge when the pull reaches further.
        /// </summary>
        private static GameObject MokrillDevil(string moment, Vector3 at, float radius, Transform follow, float pull) {
            // Devil's Eye: loop builds the whole standing field around follow and returns it. Cast
            // and end share one dust ring. Hit is throttled on its own fixed 0.1 gap rather than
            // HitGap.
            switch (moment) {
                case "loop": {
                    var root = Root(at, 0f, follow);
                    // Two spiral rings turning in opposite directions (520 and -380) at heights
                    // 0.3 and 2.4 frame the bottom and middle of the column.
                    Quad(root, Glow("fx_ring_spiral", Hex("FFE1C5", 1f)), 4.6f, 4.6f, 1f, Face.Ground,
                        spin: 520f, fadeIn: 0.08f, life: 0.3f, up: Vector3.up * 0.3f, fade: true);
                    Quad(root, Glow("fx_ring_spiral", new Color(1f, 0.88f, 0.77f, 0.6f)), 5.8f, 5.8f, 1f, Face.Ground,
                        spin: -380f, fadeIn: 0.08f, life: 0.3f, up: Vector3.up * 2.4f, fade: true);
                    var spin = new GameObject("spin");
                    spin.transform.SetParent(root.transform, false);
                    // The four arms below are children of this spinning object, so their trails
                    // orbit at 720 degrees per second without moving each arm.
                    spin.AddComponent<Spin>().DegPerSec = 720f;
                    for (var i = 0; i < 4; i++) {
                        var arm = new GameObject("arm" + i);
                        arm.transform.SetParent(spin.transform, false);
                        // Arm i sits at i times 90 degrees, at distance 1.4 + 0.5i and height 0.6
                        // + 1.1i. This gives (1.4 out, 0.6 up), (1.9, 1.7), (2.4, 2.8) and (2.9,
                        // 3.9), one arm per quarter turn, climbing and widening.
                        var a = i * 90f * Mathf.Deg2Rad;
                        arm.transform.localPosition = new Vector3(
                            Mathf.Cos(a) * (1.4f + i * 0.5f), 0.6f + i * 1.1f, Mathf.Sin(a) * (1.4f + i * 0.5f));
                        Trail(arm, sandEdge, 0.3f, 0.25f);
                    }
                    // World = false keeps the column's particles in the root's space, so the
                    // column travels with follow.
                    Emit(root, new P {
                        Mat = Soft("fx_cloud", Color.white), Max = 10, Rate = 7f, LifeMin = 0.6f, LifeMax = 0.9f,
                        SizeMin = 0.9f, SizeMax = 1.4f, A = new Color(moSandMid.r, moSandMid.g, moSandMid.b, 0.35f),
                        B = moSandEnd, Shape = Shape.Disc, Radius = 1.7f, Orbit = 5f,
                        Velocity = Vector3.up * 3.8f, World = false, Size0 = 0.5f, Size1 = 1.4f, FadeIn = 0.12f,
                        FadeOutFrom = 0.4f, SpinMin = -1f, SpinMax = 1f
                    }, "column");
                    // The foot: the base of the dust column on the ground.
                    Emit(root, new P {
                        Mat = Soft("fx_cloud", Color.white), Max = 8, Rate = 5f, LifeMin = 0.7f, LifeMax = 1f,
                        SpeedMin = 1.5f, SpeedMax = 3f, SizeMin = 1f, SizeMax = 1.5f,
                        A = new Color(moSandDeep.r, moSandDeep.g, moSandDeep.b, 0.35f), B = moSandEnd,
                        Shape = Shape.Disc, Radius = 2f, Drag = 1.5f, Size0 = 0.5f, Size1 = 1.5f, FadeOutFrom = 0.4f
                    }, "foot");
                    // The field itself as a sand-filled sphere, and when the pull reaches past it,
                    // grains streaking in from the pull's edge.
                    var arena = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    // The primitive comes with a collider. It is destroyed so the visual sphere
                    // takes no part in physics or raycasts. Unity removes it at the end of the
                    // frame.
                    Object.Destroy(arena.GetComponent<Collider>());
                    arena.transform.SetParent(root.transform, false);
                    // Unity's sphere primitive has a diameter of 1, so a scale of twice the radius
                    // gives a sphere of about that radius under an unscaled root.
                    arena.transform.localScale = Vector3.one * radius * 2f;
                    arena.GetComponent<MeshRenderer>().sharedMaterial = Mat("mat_area", sandEdge);
                    // The streaks appear only when the pull reaches past the field's radius.
                    if (pull > radius) {
                        var sheet = new GameObject("pull");
                        sheet.transform.SetParent(root.transform, false);
                        sheet.transform.localPosition = Vector3.up * 0.6f;
                        // Radial -pull/0.7 over a life of 0.65 to 0.7 brings grains spawned on the
                        // pull ring nearly to the centre. For example, a pull of 8 gives a speed
                        // of about 11.4, which covers 8 units in 0.7 seconds.
                        Emit(sheet, new P {
                            Mat = Mat("mat_spark", sandEdge), Max = 40, Rate = 50f, LifeMin = 0.65f, LifeMax = 0.7f,
                            SizeMin = 0.1f, SizeMax = 0.14f, A = Hex("FFE1C5", 1f), B = sandEdge, Shape = Shape.Ring, Radius = pull,
                            Radial = -pull / 0.7f, Stretch = 2.5f, World = false
                        }, "streaks");
                    }
                    Light(root, moLight, radius * 1.5f, 1.2f, Vector3.up * 2f);
                    return root;
                }
                // Start and end look the same: a dust burst and a ground ring twice the radius
                // wide.
                case "cast":
                case "end": {
                    DustPuffs(at + Vector3.up * 0.2f, 5, 1.3f, 6f, 0.9f, moSand, moSandEnd, true, 1.5f);
                    QuadAt(Ground(at, 0.08f), Glow("fx_ring", sandEdge), 0.8f, radius * 2f, 0.35f, Face.Ground,
                        0f, 0.05f, 0.3f, 0f, 0f);
                    return null;
                }
                case "hit": {
                    // Sustained while it stands: a throttled, quiet pair of puffs.
                    if (!Every("mokrill_devil_hit", 0.1f)) { return null; }
                    DustPuffs(at, 2, 0.7f, 2f, 0.4f, moSand, moSandEnd);
                    return null;
                }
                default: {
                    return null;
                }
            }
        }

        /// <summary>
        /// Krill throw: the cast puffs at the hand, hop flies a spinning figure, hit bursts at the
        /// impact, and end puffs. Every case returns null, hop included, so the flight object is
        /// never handed back.
        /// </summary>
        private static GameObject MokrillKrill(string moment, Vector3 at, float radius, Vector3? to) {
            switch (moment) {
                case "cast": {
                    QuadAt(at, Glow("fx_glow", krillOrange), 0.5f, 1.6f, 0.2f, Face.Camera,
                        0f, 0f, 0.2f, 0f, 0f);
                    DustPuffs(at, 3, 0.8f, 3f, 0.5f, moSand, moSandEnd);
                    return null;
                }
                case "hop": {
                    // The krill figure flies on an arc from the target point back to where it was cast.
                    var dest = to ?? at;
                    // Here the radius sets the flight time, floored at 0.1. A radius of 0.6 gives
                    // a 0.6 second flight and a root value of 0.65, just past it.
                    var rank = Mathf.Max(0.1f, radius);
                    var root = Root(dest, rank + 0.05f, null);
                    var krill = Equipment.FigureFor("mokrill_krill");
                    // FigureFor can come back empty; without a figure the flight still shows its
                    // ribbon and sparks.
                    if (krill) {
                        // A spinning copy of the figure as it flies.
                        var mass = Object.Instantiate(krill, root.transform);
                        mass.SetActive(true);
                        mass.transform.localPosition = Vector3.zero;
                        mass.transform.localScale = Vector3.one * 0.6f;
                        mass.AddComponent<Spin>().DegPerSec = 540f;
                    }
                    // A ribbon and sparks trailing the flight.
                    Ribbon(root, Glow("fx_beam", krillOrange), krillHot, Hex("AF5A00", 1f), 0.45f, 0.3f, 0f);
                    Emit(root, new P {
                        Mat = Mat("mat_spark", krillArc), Max = 16, Rate = 40f, LifeMin = 0.25f, LifeMax = 0.35f,
                        SpeedMin = 0.5f, SpeedMax = 1.5f, SizeMin = 0.06f, SizeMax = 0.09f, A = krillHot, B = krillDeep
                    }, "ps");
                    var mv = root.AddComponent<ArcMover>();
                    mv.From = dest;
                    mv.To = at;
                    mv.Time = rank;
                    // The arc height grows with the distance covered: 10 units gives 3, and a
                    // zero-distance hop still arcs 2 high.
                    mv.Height = 2f + Vector3.Distance(dest, at) * 0.15f;
                    return null;
                }
                case "hit": {
                    QuadAt(Ground(at, 0.08f), Glow("fx_ring", krillRing), 0.5f, radius * 2f, 0.35f, Face.Ground,
                        0f, 0.05f, 0.3f, 0f, 0f);
                    // The star is capped through the radius at 5, so it never exceeds 6, while the
                    // ground ring keeps scaling at twice the radius.
                    QuadAt(at, Glow("fx_star", krillHot), 0.5f, Mathf.Min(radius, 5f) * 1.2f, 0.15f, Face.Camera,
                        0f, 0f, 0.3f, UnityEngine.Random.Range(0f, 360f), 0f);
                    // Four arcs whose reach is half the radius but at least 1.2, with a spread of
                    // 0.3 of the radius.
                    Arcs(at + Vector3.up * 0.3f, krillHot, krillDeep, 4,
                        Mathf.Max(1.2f, radius * 0.5f), radius * 0.3f);
                    Puff(at, new P {
                        Mat = Mat("mat_spark", krillArc), Count = 14, Max = 16, LifeMin = 0.25f, LifeMax = 0.4f,
                        SpeedMin = 4f, SpeedMax = 10f, SizeMin = 0.06f, SizeMax = 0.09f, A = krillHot,
                        B = krillDeep, Stretch = 3f
                    });
                    Glint(at, krillOrange, radius * 3f, 0.25f, 5f);
                    return null;
                }
                case "end": {
                    DustPuffs(at, 3, 0.8f, 3f, 0.5f, moSand, moSandEnd);
                    return null;
                }
                default: {
                    return null;
                }
            }
        }

        /// <summary>
        /// Punch hits, and the frenzy aura of embers and red glow at the feet.
        /// </summary>
        private static GameObject MokrillPunch(string moment, Vector3 at, float radius, Transform follow) {
            switch (moment) {
                case "hit": {
                    // Like the sand hit, this uses a constant key, so all punch hits share one
                    // throttle entry.
                    if (!Every("mokrill_punch_hit", HitGap)) { return null; }
                    QuadAt(at, Glow("fx_star", frenzyRed), 0.5f, 2.6f, 0.14f, Face.Camera,
                        0f, 0f, 0.3f, UnityEngine.Random.Range(0f, 360f), 0f);
                    QuadAt(at, Glow("fx_ring_burst", frenzyEmber), 0.4f, 3f, 0.22f, Face.Camera,
                        0f, 0f, 0.3f, UnityEngine.Random.Range(0f, 360f), 0f);
                    Puff(at, new P {
                        Mat = Mat("mat_spark", frenzyEmber), Count = 12, Max = 14, LifeMin = 0.25f, LifeMax = 0.4f,
                        SpeedMin = 5f, SpeedMax = 12f, SizeMin = 0.06f, SizeMax = 0.09f, A = Hex("FFC08A", 1f),
                        B = frenzyRed, Stretch = 3f
                    });
                    // The dust puffs are added only when Rich is set.
                    if (Rich) { DustPuffs(at, 3, 1f, 3.5f, 0.6f, moSand, moSandEnd); }
                    Glint(at, frenzyRed, 6f, 0.15f, 4f);
                    return null;
                }
                case "frenzy": {
                    var root = Root(at, 0f, follow);
                    var feet = new GameObject("feet");
                    feet.transform.SetParent(root.transform, false);
                    // The world offset between at and the followed transform is stored as the feet
                    // child's local position, so an aura requested at the feet stays there rather
                    // than at the followed object's origin.
                    if (follow) { feet.transform.localPosition = at - follow.position; }
                    // r is at least 1. For example, a radius of 0.5 still gives a ring of 2.7, a
                    // glow of 3.2 and a light value of 5.
                    var r = Mathf.Max(1f, radius);
                    Emit(feet, new P {
                        Mat = Glow("fx_fleks", frenzyEmber), Max = 24, Rate = 20f, LifeMin = 0.7f, LifeMax = 1.1f,
                        SpeedMin = 0.3f, SpeedMax = 1f, SizeMin = 0.1f, SizeMax = 0.2f, A = frenzyEmber,
                        B = Hex("5E0A05", 1f), Shape = Shape.Disc, Radius = r,
                        Velocity = Vector3.up * 2.6f, Noise = 0.5f, TilesX = 8, TilesY = 8,
                        SpinMin = -5f, SpinMax = 5f
                    }, "embers");
                    Quad(feet, Glow("fx_ring_soft", frenzyRed), r * 2.7f, r * 2.7f, 1f, Face.Ground,
                        spin: 90f, fadeIn: 0.08f, life: 0.3f, up: Vector3.up * 0.1f, fade: true);
                    Quad(feet, Glow("fx_glow_soft", new Color(frenzyRed.r, frenzyRed.g, frenzyRed.b, 0.5f)),
                        r * 3.2f, r * 3.2f, 1f, Face.Ground, fadeIn: 0.08f, life: 0.3f,
                        up: Vector3.up * 0.12f, fade: true);
                    var l = Light(feet, frenzyRed, r * 5f, 2.5f, Vector3.up * 1.5f).gameObject.AddComponent<Flicker>();
                    return root;
                }
                default: {
                    return null;
                }
            }
        }
    }
}
