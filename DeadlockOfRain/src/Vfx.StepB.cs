/*
 * Builds the visual effects for character abilities. Play takes an effect id and a moment string
 * ("aim", "cast", "loop", "hit", "end", "muzzle", "trigger") and passes them to one builder per
 * ability. Each builder switches on the moment. It either assembles a lasting GameObject and
 * returns it, or fires one-shot bursts, rings, flashes and bolts at a point and returns null. The
 * only state shared across calls in this part is nextBallImpact, which throttles the storm-strike
 * impact for both Seven ball effects. Any exception thrown while building is caught in Play and
 * logged, and the caller gets null.
 */
using System;
using UnityEngine;

namespace DeadlockOfRain
{
    public static partial class Vfx
    {
        /// <summary>
        /// Time.time before which no further "storm_strike_seven" impact is spawned. SevenBall and
        /// SevenFlight hits both read and set it, so together they spawn at most one impact per 0.1
        /// seconds. For example, hits at 5.00, 5.04 and 5.12 spawn impacts only at 5.00 and 5.12,
        /// because 5.04 is before 5.10.
        /// </summary>
        static float nextBallImpact;
        static GameObject chainTemplate;
        static float chainLength;
        static Vector3 chainAxis;
        static Material celMat;
        static Texture2D dropTex;
        static Mesh sphereMesh;
        internal static Vector3? StudioView;
        const int MaxStains = 30;
        static Mesh cubeMesh;

        /// <summary>
        /// Routes an effect id to its builder and returns whatever that builder returns. Moments
        /// that build a lasting object return its root, and one-shot moments return null, so a null
        /// result does not by itself mean failure. Unknown ids and unknown moments also return
        /// null. Not every builder reads every argument; for example, life only reaches the trail,
        /// sand and splatter builders, and angle only reaches a few.
        /// </summary>
        public static GameObject Play(string id, string moment, Vector3 at, float radius = 1f,
            Transform follow = null, Vector3? to = null, float angle = 0f, float life = 0f)
        {
            // An empty id, a null id or the literal "none" disables the effect before any work is
            // done.
            if (string.IsNullOrEmpty(id) || id == "none") return null;
            // Builders touch many scene and component APIs. Any exception from them stays inside
            // this method instead of reaching the gameplay code that asked for the effect.
            try
            {
                switch (id)
                {
                    case "haze_dance": return HazeDance(moment, at, radius, follow);
                    case "abrams_slam": return AbramsSlam(moment, at, radius, follow);
                    case "abrams_charge": return AbramsCharge(moment, at, follow);
                    case "seven_ball": return SevenBall(moment, at, radius, follow, to);
                    case "seven_static": return SevenStatic(moment, at, radius, follow);
                    case "seven_storm": return SevenStorm(moment, at, radius, to);
                    case "infernus_afterburn": return InfernusAfterburn(moment, at, follow);
                    case "infernus_napalm": return InfernusNapalm(moment, at, radius, follow);
                    case "infernus_trail": return InfernusTrail(moment, at, radius, follow, life);
                    case "infernus_bomb": return InfernusBomb(moment, at, radius, follow);
                    case "infernus_pulse": return InfernusPulse(moment, at, radius, follow);
                    case "haze_phantom": return HazePhantom(moment, at, radius, to);
                    case "haze_dagger": return HazeDagger(moment, at, follow);
                    case "abrams_haymaker": return AbramsHaymaker(moment, at, radius, follow, to, angle);
                    case "seven_flight": return SevenFlight(moment, at, radius, follow, to);
                    case "mokrill_gun": return MokrillGun(moment, at, follow);
                    case "mokrill_sand": return MokrillSand(moment, at, radius, follow, to, angle, life);
                    case "mokrill_burrow": return MokrillBurrow(moment, at, radius, follow);
                    case "mokrill_devil": return MokrillDevil(moment, at, radius, follow, angle);
                    case "mokrill_krill": return MokrillKrill(moment, at, radius, to);
                    case "mokrill_punch": return MokrillPunch(moment, at, radius, follow);
                    case "viscous_goo": return ViscousGoo(moment, at, radius, follow, to);
                    case "viscous_splatter": return ViscousSplatter(moment, at, radius, follow, life);
                    case "viscous_cube": return ViscousCube(moment, at, radius, follow);
                    case "viscous_punch": return ViscousPunch(moment, at, radius);
                    case "viscous_ball": return ViscousBall(moment, at, radius);
                    case "viscous_gooed": return ViscousGooed(moment, follow);
                    // These ids share one builder, which gets the id itself to tell the variants
                    // apart.
                    case "ratking_gun":
                    case "ratking_scrap":
                    case "ratking_swarm":
                    case "ratking_ring":
                    case "ratking_banner":
                        return RatKing(id, moment, at, radius, follow);
                    // All the billy ids go to one builder with the full argument set, including to
                    // and angle.
                    case "billy_float":
                    case "billy_dodge":
                    case "billy_chains":
                    case "billy_bashdown":
                    case "billy_gun":
                    case "billy_bat":
                    case "billy_ram":
                        return Billy(id, moment, at, radius, follow, to, angle);
                    case "wraith_gun":
                    case "wraith_card":
                    case "wraith_mind":
                    case "wraith_fullauto":
                    case "wraith_tk":
                        return Wraith(id, moment, at, radius, follow, to, angle);
                    default:
                        return null;
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged, tagged with the id and moment. The stack
                // trace is dropped and execution falls through to return null.
                Log.Warn("vfx " + id + "/" + moment + ": " + e.Message);
            }
            return null;
        }

        // ---- Haze: the dance ----
        static GameObject HazeDance(string moment, Vector3 at, float radius, Transform follow)
        {
            switch (moment)
            {
                case "loop":
                {
                    // The loop is anchored with the follow transform, so the returned root is the
                    // piece the caller keeps and later removes.
                    GameObject root = Root(at, 0f, follow);
                    GameObject spin = new GameObject("spin");
                    spin.transform.SetParent(root.transform, false);
                    // The spinning hub sits one unit above the root, and every arm and spark
                    // emitter is its child, so they all turn at 900 degrees per second together.
                    spin.transform.localPosition = Vector3.up * 1f;
                    spin.AddComponent<Spin>().DegPerSec = 900f;
                    for (int i = 0; i < 3; i++)
                    {
                        GameObject arm = new GameObject("arm" + i);
                        arm.transform.SetParent(spin.transform, false);
                        // Arms are 120 degrees apart on a circle of radius 1.3, and each is
                        // stepped in height by (i - 1) * 0.25 before scaling. Worked through: i=0
                        // gives (1.3, -0.325, 0), i=1 gives about (-0.65, 0, 1.126), and i=2 gives
                        // about (-0.65, 0.325, -1.126). The result is a tilted, staggered spiral
                        // rather than a flat ring.
                        float theta = i * 120f * Mathf.Deg2Rad;
                        arm.transform.localPosition = new Vector3(Mathf.Cos(theta), (i - 1) * 0.25f,
                            Mathf.Sin(theta)) * 1.3f;
                        // The middle arm (i == 1) trails violet and the outer two trail pink,
                        // which alternates the colors around the spin.
                        Trail(arm, i == 1 ? hazeViolet : hazePink, 0.35f, 0.18f);
                        Particles(arm, "mat_glow", hazePink, 30f, 0, 0.25f, 0.2f, 0.35f, 0f, true);
                    }
                    Particles(spin, "mat_spark", hazeViolet, 60f, 0, 0.4f, 4f, 0.08f, 1.3f, true);
                    Light(root, hazeViolet, 8f, 2.5f, Vector3.up);
                    return root;
                }
                case "cast":
                    // Cast, hit and end only spawn self-contained one-shot effects at the given
                    // point, so they return null and leave nothing for the caller to manage.
                    Burst(at, "mat_glow", hazePink, 6, 0.12f, 0.5f, 0.6f, 0.2f);
                    Burst(at, "mat_spark", hazeViolet, 10, 0.2f, 6f, 0.06f, 0.2f);
                    return null;
                case "hit":
                    Burst(at, "mat_spark", hazePink, 8, 0.25f, 7f, 0.07f, 0.2f);
                    Burst(at, "mat_glow", hazeViolet, 2, 0.15f, 0f, 0.8f, 0.2f);
                    return null;
                case "end":
                    Ring(at + Vector3.up * 0.2f, hazePink, 0.5f, 6f, 0.4f, 0.25f);
                    Flash(at + Vector3.up, hazeViolet, 10f, 0.3f, 4f);
                    return null;
            }
            return null;
        }

        // ---- Abrams: Seismic Impact ----
        static GameObject AbramsSlam(string moment, Vector3 at, float radius, Transform follow)
        {
            switch (moment)
            {
                case "aim":
                {
                    // The aim indicator passes null for follow, so it stays at the targeted point
                    // even if a follow transform was supplied.
                    GameObject root = Root(at, 0f, null);
                    GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    // The collider of the primitive is destroyed so the indicator sphere is purely
                    // visual and does not collide with or block anything.
                    UnityEngine.Object.Destroy(disc.GetComponent<Collider>());
                    disc.transform.SetParent(root.transform, false);
                    // The sphere is scaled to a diameter of 2 * radius, so its edge matches the
                    // ability radius; radius 6 gives a 12-unit sphere.
                    disc.transform.localScale = Vector3.one * (radius * 2f);
                    disc.GetComponent<MeshRenderer>().sharedMaterial = Mat("mat_area", abramsRed);
                    GameObject rim = new GameObject("edge");
                    rim.transform.SetParent(root.transform, false);
                    rim.transform.localPosition = Vector3.up * 0.4f;
                    // The rim emitter on the edge gets radius as one of its parameters, so the
                    // glow ring grows with the area. Its last flag differs from the other emitters
                    // in this method.
                    Particles(rim, "mat_glow", abramsRed, 90f, 0, 0.6f, 1.5f, 0.7f, radius,
                        true, false, false, false, 0f, 0f, true);
                    Particles(rim, "mat_glow", new Color(1f, 0.75f, 0.4f), 10f, 0, 0.5f, 0f, 2.5f, 0f);
                    // A vertical beam is drawn from 0.2 to 14 units above the center. Its width
                    // curve runs from 1 at the base to 0 at the top, so the column tapers to a
                    // point.
                    Line(root.transform, abramsRed, 0.4f, Vector3.up * 0.2f, Vector3.up * 14f, "mat_tracer")
                        .widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
                    Light(root, abramsRed, radius, 3f, Vector3.up * 2f);
                    return root;
                }
                case "cast":
                    Burst(at, "mat_smoke", abramsDust, 14, 1f, 6f, 2.2f, 1.5f, true);
                    Ring(at + Vector3.up * 0.2f, abramsDust, 0.5f, 5f, 0.5f, 0.6f);
                    return null;
                case "loop":
                {
                    GameObject body = Root(at, 0f, follow);
                    // The local position is overwritten to one unit up after Root returns, which
                    // lifts the trail and fire emitter off the ground.
                    body.transform.localPosition = Vector3.up * 1f;
                    Trail(body, abramsRed, 1.6f, 0.35f);
                    Particles(body, "mat_fire", abramsRed, 80f, 0, 0.35f, 1f, 0.9f, 0.6f, true);
                    return body;
                }
                case "hit":
                    // Hit effects scale with radius. For radius 6, the outer ring reaches 6.9, the
                    // inner ring 4.2, the smoke burst gets 5.4, the flash 15 and the shake 18.
                    Ring(at + Vector3.up * 0.3f, abramsRed, 1f, radius * 1.15f, 0.45f, 1.2f);
                    Ring(at + Vector3.up * 0.3f, new Color(1f, 0.8f, 0.5f), 0.5f, radius * 0.7f, 0.3f, 0.6f);
                    Burst(at, "mat_smoke", abramsDust, 40, 1.6f, radius * 0.9f, 3.5f, 2f, true);
                    Burst(at, "mat_spark", new Color(1f, 0.6f, 0.3f), 60, 1.2f, 18f, 0.2f, 0.2f,
                        false, true, 2.5f);
                    Burst(at, "mat_glow", abramsRed, 4, 0.35f, 0f, radius * 0.8f, 0.2f);
                    Flash(at + Vector3.up * 2f, abramsRed, radius * 2.5f, 0.5f, 8f);
                    Shake(at, radius * 3f, 3f, 0.6f);
                    return null;
            }
            return null;
        }

        // ---- Abrams: Charge ----
        static GameObject AbramsCharge(string moment, Vector3 at, Transform follow)
        {
            switch (moment)
            {
                case "loop":
                {
                    GameObject body = Root(at, 0f, follow);
                    GameObject front = new GameObject("front");
                    front.transform.SetParent(body.transform, false);
                    // The front node is 1.2 up and one unit forward in the body's local space, so
                    // the glow and sparks lead the charge in whatever direction the body faces.
                    front.transform.localPosition = new Vector3(0f, 1.2f, 1f);
                    Particles(front, "mat_glow", chargeYellow, 40f, 0, 0.18f, 0f, 3.2f, 0f);
                    Particles(front, "mat_glow", chargeHot, 30f, 0, 0.12f, 0f, 1.6f, 0f);
                    Particles(front, "mat_spark", chargeYellow, 140f, 0, 0.35f, 7f, 0.09f, 0.9f, true,
                        false, false, false, 0f, 0.15f);
                    // Light returns something whose gameObject gets a Flicker component, so the
                    // charge light varies instead of staying steady.
                    Light(front, chargeYellow, 9f, 4f, Vector3.zero).gameObject.AddComponent<Flicker>();
                    // Two shoulder nodes are mirrored at x = -0.55 and x = 0.55, 1.5 units up,
                    // each leaving its own trail. Together with the core trail this gives three
                    // streaks behind the charge.
                    float[] sides = { -0.55f, 0.55f };
                    for (int i = 0; i < sides.Length; i++)
                    {
                        GameObject shoulder = new GameObject("shoulder");
                        shoulder.transform.SetParent(body.transform, false);
                        shoulder.transform.localPosition = new Vector3(sides[i], 1.5f, 0f);
                        Trail(shoulder, chargeYellow, 0.3f, 0.4f);
                    }
                    GameObject core = new GameObject("core");
                    core.transform.SetParent(body.transform, false);
                    core.transform.localPosition = new Vector3(0f, 1.1f, 0f);
                    Trail(core, chargeYellow, 0.5f, 0.2f);
                    GameObject back = new GameObject("back");
                    back.transform.SetParent(body.transform, false);
                    back.transform.localPosition = new Vector3(0f, 1.1f, -0.5f);
                    Particles(back, "mat_fire_puff", chargeYellow, 50f, 0, 0.45f, 0.6f, 1.2f, 0.5f, true);
                    // The dust emitter sits on the body itself rather than on a child node, so it
                    // stays at the root's height.
                    Particles(body, "mat_dust", abramsDust, 45f, 0, 0.8f, 1.5f, 1.6f, 0.8f, true, true);
                    return body;
                }
                case "cast":
                    Burst(at, "mat_dust", abramsDust, 18, 0.9f, 7f, 2f, 1f, true);
                    Ring(at + Vector3.up * 0.3f, chargeYellow, 0.5f, 4.5f, 0.35f, 0.8f);
                    Flash(at + Vector3.up * 1.2f, chargeYellow, 8f, 0.3f, 5f);
                    return null;
            }
            // Only "loop" and "cast" are handled; "hit", "end" and any other moment produce
            // nothing.
            return null;
        }

        // ---- Seven: the storm ball ----
        static void Shell(GameObject root, float radius, Color c, bool inside = true)
        {
            // Adds a spinning translucent sphere of diameter 2 * radius under root, plus a
            // particle emitter sized to the same radius. When inside is false it also adds an
            // opaque area sphere of the same size. The shell color keeps the RGB of c but forces
            // alpha to 0.5, whatever alpha c had.
            GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            UnityEngine.Object.Destroy(sphere.GetComponent<Collider>());
            sphere.transform.SetParent(root.transform, false);
            sphere.transform.localScale = Vector3.one * (radius * 2f);
            MeshRenderer mr = sphere.GetComponent<MeshRenderer>();
            mr.sharedMaterial = Remapped("mat_shell", new Color(c.r, c.g, c.b, 0.5f), inside);
            // Shadows are switched off both ways so the translucent shell neither darkens the
            // ground nor shows shadows across itself.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            sphere.AddComponent<Spin>().DegPerSec = 25f;
            // The emission rate is 6 * radius, so a radius-3 shell emits 18 per unit of rate. The
            // emitter's shape module is read back so its thickness can be adjusted.
            ParticleSystem.ShapeModule sh = Particles(root, "mat_glow", c, 6f * radius, 0, 0.5f, 0f, 0.5f,
                radius).shape;
            // In Unity, a radiusThickness of 0 makes particles spawn only on the surface of the
            // shape, so the glow outlines the shell instead of filling it.
            sh.radiusThickness = 0f;
            // Inside-style shells stop here. Outside-style shells, as used by SevenFlight, get the
            // extra area sphere below.
            if (inside) return;
            GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            UnityEngine.Object.Destroy(disc.GetComponent<Collider>());
            disc.transform.SetParent(root.transform, false);
            disc.transform.localScale = Vector3.one * (radius * 2f);
            disc.GetComponent<MeshRenderer>().sharedMaterial = Mat("mat_area", c);
        }

        static GameObject SevenBall(string moment, Vector3 at, float radius, Transform follow, Vector3? to)
        {
            switch (moment)
            {
                case "loop":
                {
                    // The ball follows the given transform. Its light, crackle and shell are all
                    // parented to the returned root, so they move and are removed with it.
                    GameObject root = Root(at, 0f, follow);
                    Particles(root, "mat_glow", sevenGold, 40f, 0, 0.2f, 0f, 1.4f, 0f);
                    Particles(root, "mat_glow", sevenYellow, 20f, 0, 0.4f, 0f, 3.2f, 0f);
                    Particles(root, "mat_spark", sevenYellow, 50f, 0, 0.3f, 5f, 0.06f, 0.5f, true);
                    Crackle cr = root.AddComponent<Crackle>();
                    cr.Color = sevenYellow;
                    cr.Recolor = true;
                    // The Crackle radius 2.2 and count 4 are set larger here than in the flight
                    // loop (1.8, 3) and the static cast (1.4, 2).
                    cr.Radius = 2.2f;
                    cr.Count = 4;
                    Light(root, sevenYellow, 12f, 4f, Vector3.zero).gameObject.AddComponent<Flicker>();
                    Shell(root, radius, sevenYellow);
                    return root;
                }
                case "hit":
                    // A hit without a target point draws nothing, because both bolts and the
                    // impact burst are placed at to.
                    if (!to.HasValue) return null;
                    Bolt(at, to.Value, sevenGold, 0.25f, 0.16f, 10, 0.6f, true);
                    Bolt(at, to.Value, sevenYellow, 0.7f, 0.12f, 8, 0.9f, true);
                    Burst(to.Value, "mat_spark", sevenGold, 8, 0.3f, 7f, 0.07f, 0.2f);
                    Flash(to.Value, sevenYellow, 5f, 0.12f, 2f);
                    // The bolts, sparks and flash play on every hit, but the heavier impact effect
                    // is rate-limited through the shared nextBallImpact timestamp.
                    if (Time.time >= nextBallImpact)
                    {
                        nextBallImpact = Time.time + 0.1f;
                        Fx.Impact("storm_strike_seven", to.Value);
                    }
                    return null;
                case "end":
                    Burst(at, "mat_glow", sevenGold, 3, 0.3f, 0f, 5f, 0.2f);
                    Burst(at, "mat_spark", sevenYellow, 40, 0.5f, 14f, 0.1f, 0.2f);
                    Ring(at, sevenYellow, 0.5f, 7f, 0.35f, 0.4f, true);
                    Flash(at, sevenYellow, 14f, 0.3f, 6f);
                    return null;
            }
            return null;
        }

        // ---- Seven: flight ----
        static GameObject SevenFlight(string moment, Vector3 at, float radius, Transform follow, Vector3? to)
        {
            switch (moment)
            {
                case "cast":
                    // The cast ring reaches radius * 0.6, so for radius 10 it spreads to 6 units.
                    Ring(at, sevenYellow, 0.5f, radius * 0.6f, 0.4f, 0.4f);
                    Burst(at, "mat_spark", sevenGold, 30, 0.4f, 10f, 0.08f, 0.2f, false, true);
                    Burst(at, "mat_smoke", new Color(0.35f, 0.33f, 0.25f, 0.6f), 10, 0.8f, 5f, 2f, 1.5f,
                        true);
                    Flash(at, sevenYellow, 12f, 0.35f, 6f);
                    return null;
                case "loop":
                {
                    GameObject root = Root(at, 0f, follow);
                    Particles(root, "mat_smoke", new Color(0.3f, 0.3f, 0.26f, 0.35f), 6f, 0, 1.2f, 0.5f,
                        3f, 1.2f, true);
                    Particles(root, "mat_glow", sevenYellow, 12f, 0, 0.3f, 0f, 2.2f, 0f);
                    Particles(root, "mat_spark", sevenGold, 40f, 0, 0.35f, 4f, 0.06f, 0.8f, true);
                    Crackle cr = root.AddComponent<Crackle>();
                    cr.Color = sevenYellow;
                    cr.Recolor = true;
                    cr.Radius = 1.8f;
                    cr.Count = 3;
                    // Unlike the ball loop, the light here gets radius instead of a fixed 12.
                    // Shell is passed false, so an area sphere is added under the flyer.
                    Light(root, sevenYellow, radius, 3f, Vector3.zero).gameObject.AddComponent<Flicker>();
                    Shell(root, radius, sevenYellow, false);
                    return root;
                }
                case "hit":
                    if (!to.HasValue) return null;
                    Bolt(at, to.Value, sevenGold, 0.3f, 0.18f, 12, 0.8f, true);
                    Bolt(at, to.Value, sevenYellow, 0.8f, 0.14f, 10, 1.2f, true);
                    Burst(to.Value, "mat_spark", sevenGold, 10, 0.3f, 8f, 0.07f, 0.2f);
                    Flash(to.Value, sevenYellow, 6f, 0.15f, 2.5f);
                    // This hit uses the same throttle field as SevenBall, so ball and flight hits
                    // close together share one 0.1-second window.
                    if (Time.time >= nextBallImpact)
                    {
                        nextBallImpact = Time.time + 0.1f;
                        Fx.Impact("storm_strike_seven", to.Value);
                    }
                    return null;
                case "end":
                    Burst(at, "mat_glow", sevenGold, 3, 0.3f, 0f, 6f, 0.2f);
                    Burst(at, "mat_spark", sevenYellow, 50, 0.5f, 16f, 0.1f, 0.2f);
                    Ring(at, sevenYellow, 0.5f, radius * 0.6f, 0.4f, 0.5f, true);
                    Flash(at, sevenYellow, 16f, 0.3f, 6f);
                    return null;
            }
            return null;
        }

        // ---- Seven: the gathering charge of the strike ----
        static GameObject SevenStatic(string moment, Vector3 at, float radius, Transform follow)
        {
            switch (moment)
            {
                case "cast":
                {
                    // The cast builds a lasting charge-up object that follows the caster. The hit
                    // moment is a separate one-shot strike at the point.
                    GameObject root = Root(at, 0f, follow);
                    GameObject ring = new GameObject("ring");
                    ring.transform.SetParent(root.transform, false);
                    ring.transform.localPosition = Vector3.up * 0.4f;
                    // The glow ring sits 0.4 units up with the ability radius. It is spun at 200
                    // degrees per second and given a Shrink component with To set to 0.12.
                    Particles(ring, "mat_glow", sevenYellow, 120f, 0, 0.25f, 0f, 0.5f, radius,
                        false, false, false, false, 0f, 0f, true);
                    ring.AddComponent<Spin>().DegPerSec = 200f;
                    ring.AddComponent<Shrink>().To = 0.12f;
                    Particles(root, "mat_spark", sevenYellow, 40f, 0, 0.3f, 3f, 0.07f, 0.8f, true);
                    Particles(root, "mat_glow", sevenGold, 12f, 0, 0.25f, 0f, 1.2f, 0f);
                    Crackle cr = root.AddComponent<Crackle>();
                    cr.Color = sevenYellow;
                    cr.Recolor = true;
                    cr.Radius = 1.4f;
                    cr.Count = 2;
                    Light(root, sevenYellow, 6f, 3f, Vector3.up).gameObject.AddComponent<Flicker>();
                    return root;
                }
                case "hit":
                {
                    // The strike starts 40 units above the point, shifted by up to 3 units on x
                    // and z. Each strike therefore comes down at a slightly different slant.
                    Vector3 sky = at + Vector3.up * 40f +
                        new Vector3(UnityEngine.Random.Range(-3f, 3f), 0f, UnityEngine.Random.Range(-3f, 3f));
                    // Two bolts share the same sky point, gold and then yellow, so they read as
                    // one layered strike.
                    Bolt(sky, at, sevenGold, 1.4f, 0.35f, 14, 2.5f, true);
                    Bolt(sky, at, sevenYellow, 2.6f, 0.25f, 10, 4f, true);
                    Ring(at + Vector3.up * 0.3f, sevenYellow, 0.5f, radius, 0.35f, 0.7f);
                    Burst(at, "mat_spark", sevenGold, 50, 0.6f, 16f, 0.12f, 0.2f, false, true);
                    Burst(at, "mat_glow", sevenYellow, 3, 0.3f, 0f, radius * 0.9f, 0.2f);
                    Flash(at + Vector3.up * 3f, sevenGold, radius * 3f, 0.25f, 10f);
                    // The flash range and the shake scale with radius, each at three times it;
                    // radius 4 gives 12.
                    Shake(at, radius * 3f, 1.5f, 0.3f);
                    return null;
                }
            }
            return null;
        }

        // ---- Seven: the storm, overhead and below ----
        static GameObject SevenStorm(string moment, Vector3 at, float radius, Vector3? to)
        {
            // The dark cloud color is built on every call but used only in the loop branch.
            Color dark = new Color(0.07f, 0.08f, 0.12f, 0.95f);
            switch (moment)
            {
                case "loop":
                {
                    // The storm root gets a null follow, so it stays where it was cast instead of
                    // tracking anyone.
                    GameObject root = Root(at, 0f, null);
                    GameObject cloud = new GameObject("cloud");
                    cloud.transform.SetParent(root.transform, false);
                    cloud.transform.localPosition = Vector3.up * 35f;
                    // Cloud emitters are filled at once with Emit (70, 40 and 20 particles) so the
                    // storm appears fully formed on its first frame. Their rates then sustain it.
                    Particles(cloud, "mat_dust", dark, 45f, 0, 4f, 0.4f, radius * 0.45f, radius * 1.05f,
                        false, true, false, false, 0f, 0f, false).Emit(70);
                    // The lighter and middle layers are offset 2.5 units down and 3 units up from
                    // the cloud center, which stacks three bands of different shade.
                    ParticleSystem lsCloudLight = Particles(cloud, "mat_dust", new Color(0.13f, 0.15f, 0.22f, 0.9f),
                        30f, 0, 3.5f, 0.3f, radius * 0.35f, radius * 0.9f, false, true);
                    lsCloudLight.transform.localPosition = Vector3.down * 2.5f;
                    lsCloudLight.Emit(40);
                    ParticleSystem lsCloudMid = Particles(cloud, "mat_dust", new Color(0.2f, 0.22f, 0.3f, 0.85f),
                        15f, 0, 4f, 0.2f, radius * 0.4f, radius * 0.75f, false, true);
                    lsCloudMid.transform.localPosition = Vector3.up * 3f;
                    lsCloudMid.Emit(20);
                    // The Spin is on the cloud node, so all three cloud layers and the light
                    // parented to it rotate slowly together at 10 degrees per second.
                    cloud.AddComponent<Spin>().DegPerSec = 10f;
                    GameObject low = new GameObject("haze");
                    low.transform.SetParent(root.transform, false);
                    // A faint haze layer sits at 15.75 units, roughly halfway between the ground
                    // and the cloud at 35.
                    low.transform.localPosition = Vector3.up * 15.75f;
                    Particles(low, "mat_dust", new Color(0.05f, 0.06f, 0.09f, 0.22f), 25f, 0, 4f, 0.2f,
                        radius * 0.5f, radius * 0.85f, false, true).Emit(30);
                    // The light hangs 3 units below the cloud and carries a StormFlash component,
                    // and its range is radius * 1.4.
                    Light(cloud, sevenBlue, radius * 1.4f, 0f, Vector3.down * 3f)
                        .gameObject.AddComponent<StormFlash>();
                    StormBolts bolts = root.AddComponent<StormBolts>();
                    // Ambient bolts are set to radius * 0.9 and a height of 33, just under the
                    // cloud base at 35.
                    bolts.Radius = radius * 0.9f;
                    bolts.Height = 33f;
                    return root;
                }
                case "hit":
                    // Storm hits need a target; without one nothing is drawn.
                    if (!to.HasValue) return null;
                    // The bolt starts at the storm's base height plus 33 (35 minus 2), taken from
                    // at.y and not from the target's height. It is jittered by up to 2 units
                    // horizontally around the target, so it drops from just under the cloud.
                    StrikeDown(
                        new Vector3(to.Value.x + UnityEngine.Random.Range(-2f, 2f), at.y + 35f - 2f,
                            to.Value.z + UnityEngine.Random.Range(-2f, 2f)), to.Value, true);
                    return null;
            }
            return null;
        }

        /// <summary>
        /// Draws one downward strike from the origin to the target: a white bolt, a blue bolt,
        /// sparks and a flash. The big flag picks the larger value of each pair; for example, big
        /// gives 14 sparks and a flash range of 9, while small gives 6 sparks and a range of 6.
        /// </summary>
        static void StrikeDown(Vector3 from, Vector3 to, bool big)
        {
            Bolt(from, to, sevenWhite, big ? 0.35f : 0.22f, 0.16f, 12, big ? 1.6f : 1.2f, false);
            Bolt(from, to, sevenBlue, big ? 0.9f : 0.55f, 0.12f, 9, big ? 2.2f : 1.6f, false);
            Burst(to, "mat_spark", sevenWhite, big ? 14 : 6, 0.35f, 8f, 0.07f, 0.2f, false, true);
            Flash(to + Vector3.up * 1.5f, sevenBlue, big ? 9f : 6f, 0.12f, big ? 2.2f : 1.4f);
        }

        // ---- Infernus: Afterburn ----
        static GameObject InfernusAfterburn(string moment, Vector3 at, Transform follow)
        {
            // The muzzle moment needs no target body, so it is handled before the body lookup and
            // works with only a position.
            if (moment == "muzzle")
            {
                Burst(at, "mat_glow", fireYellow, 1, 0.06f, 0f, 0.9f, 0.2f);
                Burst(at, "mat_fire_puff", fireOrange, 3, 0.15f, 3f, 0.35f, 0.05f);
                Burst(at, "mat_dust", new Color(0.32f, 0.28f, 0.25f, 0.45f), 2, 0.9f, 1.2f, 0.6f, 0.1f, false, true);
                Flash(at, fireOrange, 4f, 0.06f, 2f);
                return null;
            }
            // Unity's implicit bool check on the follow transform treats both null and destroyed
            // objects as missing. Every remaining moment needs a RoR2 CharacterBody on follow, and
            // without one the method returns null.
            RoR2.CharacterBody body = follow ? follow.GetComponent<RoR2.CharacterBody>() : null;
            if (!body) return null;
            switch (moment)
            {
                case "hit":
                    // The EmberFx component is added only when the body lacks one, so repeated
                    // hits do not stack duplicates on the same body.
                    if (!body.GetComponent<EmberFx>()) body.gameObject.AddComponent<EmberFx>();
                    return null;
                case "trigger":
                    if (!body.GetComponent<EmberFx>()) body.gameObject.AddComponent<EmberFx>();
                    // Trigger also makes sure the EmberFx component exists, then plays the ignite
                    // impact and bursts at the body's core position.
                    Fx.Impact("helfire_ignite", body.corePosition);
                    // Burst sizes scale with Mathf.Max(1, body.radius), so small bodies still get
                    // the base size. A body of radius 0.5 gets 1.8 for the large fire, while
                    // radius 3 gets 5.4. The fourth size argument uses body.radius * 0.6 directly,
                    // without that floor.
                    Burst(body.corePosition, "mat_fire_large", fireOrange, 18, 0.7f, 4f,
                        1.8f * Mathf.Max(1f, body.radius), body.radius * 0.6f, false, true);
                    Burst(body.corePosition, "mat_fire_puff", fireYellow, 10, 0.5f, 6f,
                        0.9f * Mathf.Max(1f, body.radius), 0.2f, false, true);
                    Burst(body.corePosition, "mat_glow", fireYellow, 3, 0.25f, 0f,
                        3f * Mathf.Max(1f, body.radius), 0.2f);
                    Flash(body.corePosition, fireOrange, 10f, 0.35f, 6f);
                    return null;
            }
            return null;
        }
    }
}
