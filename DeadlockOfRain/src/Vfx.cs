/*
 * Turns an effect id plus a moment string ("muzzle", "aim", "loop", "hit", "trigger") into scene
 * objects for the hero abilities. Play sends each id to a handler, and the handlers build on Root,
 * which makes the parent object, and on shared helpers for particles, lights and lines. Looping
 * handlers and aim markers return their root so the caller can keep, move or end it, while
 * one-shot hits return null. SetArc and SetWave update objects built earlier, finding children by
 * name. Every tinted material comes from Mat, Remapped or Solid, which cache copies in
 * dictionaries keyed by a material id and a colour hex string.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DeadlockOfRain
{
    public static partial class Vfx
    {
        /// <summary>
        /// Filled on the first successful SpriteShader call and reused after that.
        /// </summary>
        private static Shader spriteShader;
        private static GameObject chainTemplate;
        private static float chainLength;
        private static Vector3 chainAxis;
        private static Material flameMat;
        private static bool flameTried;
        private static Mesh quadMesh, sphereMesh, cubeMesh;
        private static Material markMat, biteMat, paigeGhostMat, spiritPlain;
        private const float SwordScale = 1.8f;
        private const float SwordRiseTime = 1.0f;
        private const float SwordRiseHeight = 8f;
        private static Material[] scrapMats;
        private static float nextBallImpact;
        private static float nextMuzzle;
        private static float nextHit;
        private const float MuzzleGap = 0.07f;
        private const float HitGap = 0.05f;
        private static Material celMat;
        private static Texture2D dropTex;
        internal static Vector3? StudioView;
        /// <summary>
        /// GroundFire reads this count and adds its flickering light only while it is below 50.
        /// </summary>
        internal static int Alive;
        private const int MaxStains = 30;
        private static Material ghostMat;

        /// <summary>
        /// Returns the effect's root for looping and aim moments so the caller can keep it, and
        /// null for moments that play and clean up alone or that a handler does not know.
        /// </summary>
        public static GameObject Play(string id, string moment, Vector3 at, float radius = 1f, Transform follow = null, Vector3? to = null, float angle = 0f, float life = 0f,
            float? lifetime = null, Transform attach = null, Vector3? lookAt = null, int? index = null)
        {
            // Other names the callers use: lifetime for life, attach for follow, lookAt for to,
            // and index (a card's suit) for angle.
            life = lifetime ?? life; follow = attach ? attach : follow; to = lookAt ?? to; angle = index ?? angle;
            // A null, empty or "none" id returns null before any objects are made, so callers can
            // pass an unset effect id straight through.
            if (string.IsNullOrEmpty(id) || id == "none")
            {
                return null;
            }
            // An exception thrown while building any effect is caught and logged, and Play returns
            // null instead of passing the error back to gameplay code.
            try
            {
                // Ids for one hero mostly share a handler, which gets the id and branches on it.
                // Infernus, Mokrill and Viscous ids each get their own method, which takes only
                // the arguments it uses.
                switch (id)
                {
                    case "haze_gun":
                    case "haze_dagger":
                    case "haze_smoke":
                    case "haze_dance":
                    case "haze_phantom":
                    case "haze_fixation":
                        return Haze(id, moment, at, radius, follow, to);
                    case "abrams_slam":
                    case "abrams_gun":
                    case "abrams_siphon":
                    case "abrams_charge":
                    case "abrams_haymaker":
                        return Abrams(id, moment, at, radius, follow, to, angle, life);
                    case "seven_storm":
                    case "seven_ball":
                    case "seven_static":
                    case "seven_flight":
                    case "seven_gun":
                        return Seven(id, moment, at, radius, follow, to);
                    case "infernus_afterburn":
                        return InfernusAfterburn(moment, at, follow);
                    case "infernus_napalm":
                        return InfernusNapalm(moment, at, radius, follow);
                    case "infernus_trail":
                        return InfernusTrail(moment, at, radius, follow, life);
                    case "infernus_bomb":
                        return InfernusBomb(moment, at, radius, follow);
                    case "infernus_pulse":
                        return InfernusPulse(moment, at, radius, follow);
                    case "mokrill_gun":
                        return MokrillGun(moment, at, follow);
                    case "mokrill_sand":
                        return MokrillSand(moment, at, radius, follow, to, angle, life);
                    case "mokrill_burrow":
                        return MokrillBurrow(moment, at, radius, follow);
                    case "mokrill_devil":
                        return MokrillDevil(moment, at, radius, follow, angle);
                    case "mokrill_krill":
                        return MokrillKrill(moment, at, radius, to);
                    case "mokrill_punch":
                        return MokrillPunch(moment, at, radius, follow);
                    case "viscous_goo":
                        return ViscousGoo(moment, at, radius, follow, to);
                    case "viscous_splatter":
                        return ViscousSplatter(moment, at, radius, follow, life);
                    case "viscous_cube":
                        return ViscousCube(moment, at, radius, follow);
                    case "viscous_punch":
                        return ViscousPunch(moment, at, radius);
                    case "viscous_ball":
                        return ViscousBall(moment, at, radius);
                    case "viscous_gooed":
                        return ViscousGooed(moment, follow);
                    case "ratking_gun":
                    case "ratking_ring":
                    case "ratking_scrap":
                    case "ratking_swarm":
                    case "ratking_banner":
                        return RatKing(id, moment, at, radius, follow);
                    case "billy_float":
                    case "billy_dodge":
                    case "billy_chains":
                    case "billy_gun":
                    case "billy_bat":
                    case "billy_ram":
                    case "billy_bashdown":
                        return Billy(id, moment, at, radius, follow, to, angle);
                    case "wraith_card":
                    case "wraith_mind":
                    case "wraith_gun":
                    case "wraith_fullauto":
                    case "wraith_tk":
                        return Wraith(id, moment, at, radius, follow, to, angle);
                    case "mina_gun":
                    case "mina_nox":
                    case "mina_bites":
                    case "mina_umbrella":
                    case "mina_rake":
                    case "mina_bats":
                    case "mina_mist":
                        return Mina(id, moment, at, radius, follow, to, life);
                    case "pocket_frog":
                    case "pocket_gun":
                    case "pocket_dodge":
                    case "pocket_cloak":
                    case "pocket_barrage":
                    case "pocket_satchel":
                        return Pocket(id, moment, at, radius, follow, to, angle);
                    case "victor_aura":
                    case "victor_wire":
                    case "victor_gun":
                    case "victor_reanimation":
                    case "victor_battery":
                    case "victor_jumpstart":
                        return Victor(id, moment, at, radius, follow, to, angle);
                    case "paige_read":
                    case "paige_knights":
                    case "paige_gun":
                    case "paige_bookwyrm":
                    case "paige_plot_armor":
                        return Paige(id, moment, at, radius, follow, to, angle, life);
                    case "baba_gun":
                    case "baba_hex":
                    case "baba_birds":
                    case "baba_brew":
                    case "baba_legs":
                    case "baba_threadsap":
                        return Baba(id, moment, at, radius, follow, to);
                    // An unknown id returns null without a log line, unlike a handler that throws.
                    default:
                        return null;
                }
            }
            catch (System.Exception e)
            {
                // The warning reads, for example, "vfx haze_gun/hit: " followed by the exception
                // message.
                Log.Warn("vfx " + id + "/" + moment + ": " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Always returns null. "muzzle" needs only the position. "hit" and "trigger" need follow
        /// to carry a CharacterBody and do nothing without one, and any other moment is ignored.
        /// </summary>
        private static GameObject InfernusAfterburn(string moment, Vector3 at, Transform follow)
        {
            if (moment == "muzzle")
            {
                InfernusMuzzle(at);
                return null;
            }
            var body = follow ? follow.GetComponent<CharacterBody>() : null;
            if (!body)
            {
                return null;
            }
            if (moment == "hit")
            {
                // The check keeps repeated hits on one body from adding a second EmberFx.
                if (!body.GetComponent<EmberFx>())
                {
                    body.gameObject.AddComponent<EmberFx>();
                }
                return null;
            }
            if (moment != "trigger")
            {
                return null;
            }
            if (!body.GetComponent<EmberFx>())
            {
                body.gameObject.AddComponent<EmberFx>();
            }
            // Unlike "hit", "trigger" also plays the ignite impact and the flame bursts at the
            // body's core position.
            Fx.Impact("helfire_ignite", body.corePosition, 1f, null);
            // Sizes use the body radius with a floor of 1. A radius of 0.5 still gives a flame
            // size of 1.8.
            Burst(body.corePosition, "mat_fire_large", fireOrange, 18, 0.7f, 4f, 1.8f * Mathf.Max(1f, body.radius), body.radius * 0.6f, false, true, 0f);
            Burst(body.corePosition, "mat_fire_puff", fireYellow, 10, 0.5f, 6f, 0.9f * Mathf.Max(1f, body.radius), 0.2f, false, true, 0f);
            InfernusIgnite(body.corePosition, Mathf.Max(1f, body.radius));
            return null;
        }

        /// <summary>
        /// "loop" builds a spinning flask that follows the thrower. "aim" builds a ground marker
        /// whose "arc" line SetArc fills in later. "hit" stacks a ring, bursts, a splash, ground
        /// fire and a glint at the landing point.
        /// </summary>
        private static GameObject InfernusNapalm(string moment, Vector3 at, float radius, Transform follow)
        {
            if (moment == "loop")
            {
                var loop = Root(at, 0f, follow);
                var flask = Fx.Ghost("flask", at, Quaternion.identity);
                // If no "flask" model is returned, a plain orange-tinted sphere 0.45 across is
                // used instead.
                if (!flask)
                {
                    flask = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    // The primitive's collider is removed so the visual does not take part in
                    // physics.
                    UnityEngine.Object.Destroy(flask.GetComponent<Collider>());
                    flask.transform.localScale = Vector3.one * 0.45f;
                    flask.GetComponent<Renderer>().sharedMaterial = Mat("mat_glow", fireOrange);
                }
                // Parenting without keeping the world position, then zeroing the local position,
                // centres the flask on the loop root whichever object was used.
                flask.transform.SetParent(loop.transform, false);
                flask.transform.localPosition = Vector3.zero;
                // 540 degrees a second is one and a half turns a second.
                flask.AddComponent<Spin>().DegPerSec = 540f;
                Particles(loop, "mat_glow", fireYellow, 30f, 0, 0.15f, 0f, 0.9f, 0f,
                    false, false, false, false, 0f, 0f, false);
                Particles(loop, "mat_fire_large", fireOrange, 50f, 0, 0.45f, 0.5f, 0.9f, 0f,
                    true, false, false, false, 0f, 0f, false);
                Trail(loop, fireOrange, 0.5f, 0.3f);
                Light(loop, fireOrange, 8f, 3f, Vector3.zero).gameObject.AddComponent<Flicker>();
                return loop;
            }
            if (moment == "aim")
            {
                // The aim marker is created without a follow target, because SetArc sets its
                // position directly each time it is called.
                var marker = Root(at, 0f, null);
                var pool = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                UnityEngine.Object.Destroy(pool.GetComponent<Collider>());
                pool.transform.SetParent(marker.transform, false);
                // A Unity primitive sphere is one unit across, so scaling by radius times 2 makes
                // the area match the radius. A radius of 3 gives a sphere 6 units wide.
                pool.transform.localScale = Vector3.one * radius * 2f;
                pool.GetComponent<MeshRenderer>().sharedMaterial = Mat("mat_area", fireOrange);
                var edge = new GameObject("edge");
                edge.transform.SetParent(marker.transform, false);
                edge.transform.localPosition = Vector3.up * 0.3f;
                Particles(edge, "mat_glow", fireOrange, 40f, 0, 0.4f, 1f, 0.4f, radius,
                    true, false, false, false, 0f, 0f, true);
                // The start and end points are both zero here; the line stays empty until SetArc
                // sets its points.
                var arc = Line(marker.transform, fireYellow, 0.12f, Vector3.zero, Vector3.zero, "mat_tracer");
                // SetArc finds this line by the name "arc". Renaming it stops the arc from
                // updating.
                arc.name = "arc";
                // World space is needed because SetArc passes the path points in world
                // coordinates.
                arc.useWorldSpace = true;
                // The line starts at 0.3 of its width and reaches full width 15% along its length.
                // With a width of 0.12 the first point is 0.036 wide.
                arc.widthCurve = new AnimationCurve(new Keyframe(0f, 0.3f), new Keyframe(0.15f, 1f), new Keyframe(1f, 1f));
                return marker;
            }
            if (moment == "hit")
            {
                at = Floor(at);
                FireRing(at, radius, 0.35f);
                Burst(at, "mat_fire_large", fireOrange, 26, 0.9f, radius * 1.1f, 2.2f, radius * 0.4f, false, true, 0f);
                Burst(at, "mat_fire_puff", fireYellow, 14, 0.6f, radius * 1.5f, 1.2f, radius * 0.3f, false, true, 0f);
                InfernusNapalmSplash(at, radius);
                // The lingering fire covers 0.8 of the blast radius and burns for 2.5 seconds.
                GroundFire(at, radius * 0.8f, 2.5f);
                Glint(at + Vector3.up, fireOrange, radius * 3f, 0.4f, 7f);
                return null;
            }
            return null;
        }

        /// <summary>
        /// The root lives 1.2 seconds longer than the value given to StopAfter. A life of 2.5 gives
        /// a root lasting 3.7 seconds.
        /// </summary>
        private static void GroundFire(Vector3 at, float radius, float life)
        {
            var root = Root(at + Vector3.up * 0.1f, life + 1.2f, null);
            // Emission rates grow with the radius before N gets them: a radius of 2 passes 12 and
            // 6 to the two systems.
            Particles(root, "mat_gas_fire", fireOrange, N(6f * radius), 0, 0.9f, 0.3f, 1.3f, radius,
                true, true, false, false, 0f, 0f, false);
            Particles(root, "mat_fire_large", fireOrange, N(3f * radius), 0, 0.7f, 1.6f, 1.2f, radius * 0.8f,
                true, true, false, false, 0f, 0f, false);
            InfernusGroundLayers(root, radius, life);
            // Skipping the light while 50 or more effects are counted as alive keeps large fights
            // from stacking many flickering lights.
            if (Alive < 50)
            {
                Light(root, fireOrange, radius * 2.5f, 1.5f, Vector3.up).gameObject.AddComponent<Flicker>();
            }
            root.AddComponent<StopAfter>().After = life;
        }

        /// <summary>
        /// Sends one burst of flames and half as many puffs outward at radius divided by life, so
        /// they cover about the radius in that time. At radius 6 and life 0.35 the speed is about
        /// 17.1.
        /// </summary>
        private static void FireRing(Vector3 at, float radius, float life)
        {
            var root = Root(at + Vector3.up * 0.3f, life + 0.8f, null);
            // The count is three per unit of radius, clamped to 12 to 44 before N. Radius 2 gives
            // 6, which becomes 12. Radius 20 gives 60, which becomes 44.
            int count = N(Mathf.Clamp((int)(radius * 3f), 12, 44));
            // Flame size is a quarter of the radius held between 1.6 and 3.4, so a radius of 10
            // gives 2.6.
            Particles(root, "mat_fire_large", fireOrange, 0f, count, life + 0.3f, radius / life, Mathf.Clamp(radius * 0.26f, 1.6f, 3.4f), 0.4f,
                true, false, false, false, 0f, 0f, true);
            Particles(root, "mat_fire_puff", fireYellow, 0f, count / 2, life, radius / life * 0.9f, 1.3f, 0.4f,
                true, false, false, false, 0f, 0f, true);
            InfernusRingLayers(at, radius, life);
        }

        /// <summary>
        /// "loop" builds a following flame and ember trail with a ground glow and light. "hit"
        /// leaves ground fire, and any other moment does nothing.
        /// </summary>
        private static GameObject InfernusTrail(string moment, Vector3 at, float radius, Transform follow, float life)
        {
            if (moment == "loop")
            {
                var loop = Root(at, 0f, follow);
                Particles(loop, "mat_fire_large", fireOrange, 45f, 0, 0.45f, 1.5f, 1.1f, 0.6f,
                    true, false, true, false, 0f, 0f, false);
                InfernusEmbers(loop, 26f, 0.6f, 3f);
                Quad(loop, Glow("fx_glow_soft", Hex("FF952B", 1f), null, false), 2.6f, 2.6f, 1f, Face.Ground, 30f, 0.08f, 0.3f, Vector3.up * 0.1f, 0f, 0f, true);
                Light(loop, fireOrange, 7f, 3f, Vector3.up).gameObject.AddComponent<Flicker>();
                return loop;
            }
            if (moment == "hit")
            {
                // A life of zero or less means the caller gave none, so the fire burns for 5
                // seconds.
                GroundFire(at, radius, life > 0f ? life : 5f);
                return null;
            }
            return null;
        }

        /// <summary>
        /// Moves a marker from InfernusNapalm's "aim" moment to the landing point and copies the
        /// path into each child line named "arc". A null or destroyed marker is ignored, but path
        /// must not be null, because its Count is read.
        /// </summary>
        public static void SetArc(GameObject marker, List<Vector3> path, Vector3 landing)
        {
            if (!marker)
            {
                return;
            }
            marker.transform.position = landing;
            foreach (var line in marker.GetComponentsInChildren<LineRenderer>())
            {
                if (line.name != "arc")
                {
                    continue;
                }
                // Setting positionCount first resizes the line, so a shorter path leaves no stale
                // points from the last call.
                line.positionCount = path.Count;
                for (int i = 0; i < path.Count; i++)
                {
                    line.SetPosition(i, path[i]);
                }
            }
        }

        /// <summary>
        /// "aim" builds a following area marker with a shrinking dome and a brightening light.
        /// "loop" builds the flaming body effect, and "hit" plays the explosion, ground fire, flash
        /// and camera shake.
        /// </summary>
        private static GameObject InfernusBomb(string moment, Vector3 at, float radius, Transform follow)
        {
            if (moment == "aim")
            {
                var marker = Root(at, 0f, follow);
                var feet = new GameObject("feet");
                feet.transform.SetParent(marker.transform, false);
                // The "feet" child is offset by the gap between the aim point and the followed
                // transform. With no follow target it stays at the root's centre.
                if (follow)
                {
                    feet.transform.localPosition = at - follow.position;
                }
                var area = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                UnityEngine.Object.Destroy(area.GetComponent<Collider>());
                area.transform.SetParent(feet.transform, false);
                area.transform.localScale = Vector3.one * radius * 2f;
                area.GetComponent<MeshRenderer>().sharedMaterial = Mat("mat_area", bombYellow);
                var rise = new GameObject("rise");
                rise.transform.SetParent(feet.transform, false);
                rise.transform.localPosition = Vector3.up * 0.3f;
                Particles(rise, "mat_glow", bombYellow, 8f * radius, 0, 0.7f, 2f, 0.6f, radius,
                    true, false, false, false, 0f, 0f, true);
                var dome = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                UnityEngine.Object.Destroy(dome.GetComponent<Collider>());
                dome.transform.SetParent(feet.transform, false);
                dome.GetComponent<MeshRenderer>().sharedMaterial = Mat("mat_area", fireYellow);
                var sweep = dome.AddComponent<DomeSweep>();
                // The dome is swept from twice the radius down to a fifth of it, once per second.
                // A radius of 5 sweeps from 10 to 1.
                sweep.From = radius * 2f;
                sweep.To = radius * 0.2f;
                sweep.Period = 1f;
                // The light starts with a range equal to the radius, and GrowLight is given a
                // target of 6 over 3 seconds.
                var glow = Light(feet, bombYellow, radius, 1f, Vector3.up * 2f).gameObject.AddComponent<GrowLight>();
                glow.To = 6f;
                glow.Over = 3f;
                return marker;
            }
            if (moment == "loop")
            {
                var loop = Root(at, 0f, follow);
                Particles(loop, "mat_fire_large", fireOrange, 35f, 0, 0.5f, 1.2f, 1.3f, 0.9f,
                    true, false, true, false, 0f, 0f, false);
                Particles(loop, "mat_fire_puff", fireYellow, 20f, 0, 0.6f, 1.5f, 0.5f, 1.2f,
                    true, false, false, false, 0f, 0f, false);
                Particles(loop, "mat_spark", fireYellow, 60f, 0, 0.7f, 4f, 0.09f, 0.6f,
                    true, false, false, false, 0f, 0f, false);
                var glow = Light(loop, fireOrange, 10f, 1f, Vector3.zero).gameObject.AddComponent<GrowLight>();
                glow.To = 8f;
                glow.Over = 3f;
                return loop;
            }
            if (moment == "hit")
            {
                FireRing(at, radius, 0.45f);
                Burst(at + Vector3.up, "mat_fire_large", fireOrange, N(34), 1.1f, radius * 0.7f, 4.6f, 1.5f, false, true, 0f);
                InfernusBombBlast(at, radius);
                // Ground fire after the bomb covers 0.45 of the radius for 3 seconds.
                GroundFire(at, radius * 0.45f, 3f);
                Flash(at + Vector3.up * 2f, fireOrange, radius * 3f, 0.6f, 10f);
                // Shake is passed three times the blast radius, the same value given to Flash for
                // its size.
                Shake(at, radius * 3f, 4f, 0.7f);
                return null;
            }
            return null;
        }

        /// <summary>
        /// "loop" builds a following ember ring with a spinning ground quad and light. "hit" plays
        /// a short fire ring and a camera-facing glow.
        /// </summary>
        private static GameObject InfernusPulse(string moment, Vector3 at, float radius, Transform follow)
        {
            if (moment == "loop")
            {
                var loop = Root(at, 0f, follow);
                InfernusEmbers(loop, 30f, 1.4f, 1.8f);
                Particles(loop, "mat_fire_puff", fireOrange, 10f, 0, 0.5f, 0.6f, 0.9f, 1f,
                    true, true, false, false, 0f, 0f, false);
                Quad(loop, Glow("fx_ring_spiral", Hex("FD953A", 1f), null, false), 3.6f, 3.6f, 1f, Face.Ground, 200f, 0.08f, 0.3f, Vector3.up * 0.12f, 0f, 0f, true);
                Light(loop, fireOrange, 9f, 2.5f, Vector3.up * 0.5f).gameObject.AddComponent<Flicker>();
                return loop;
            }
            if (moment == "hit")
            {
                FireRing(at, radius, 0.3f);
                QuadAt(at + Vector3.up, Glow("fx_glow", fireOrange, null, false), 1.5f, 3.6f, 0.2f, Face.Camera, 0f, 0f, 0.2f, 0f, 0f);
                return null;
            }
            return null;
        }

        /// <summary>
        /// Draws a short crescent line facing the camera, rolled by rollDeg around the view
        /// direction. It fades over 0.25 seconds under a root that lives 0.3 seconds.
        /// </summary>
        private static void Slash(Vector3 at, Color c, float size, float rollDeg)
        {
            var root = Root(at, 0.3f, null);
            var cam = Camera.main;
            // With no main camera the slash faces down the world's negative z axis.
            var toCam = cam ? (cam.transform.position - at).normalized : Vector3.back;
            root.transform.rotation = Quaternion.LookRotation(toCam) * Quaternion.Euler(0f, 0f, rollDeg);
            var line = new GameObject("slash").AddComponent<LineRenderer>();
            line.transform.SetParent(root.transform, false);
            line.useWorldSpace = false;
            line.sharedMaterial = Mat("mat_tracer", c);
            line.startColor = line.endColor = c;
            line.positionCount = 14;
            for (int i = 0; i < 14; i++)
            {
                // Fourteen points span -70 to 70 degrees, with i divided by 13 so the last point
                // lands on exactly 70.
                float rad = Mathf.Lerp(-70f, 70f, i / 13f) * Mathf.Deg2Rad;
                // Each point is (sin, cos minus 0.6) times size. The ends sit near (±0.94, -0.26)
                // and the middle near (0, 0.4), which makes an arch that bows upward.
                line.SetPosition(i, new Vector3(Mathf.Sin(rad), Mathf.Cos(rad) - 0.6f, 0f) * size);
            }
            // The width is zero at both ends and full in the middle, so the crescent tapers to
            // points.
            line.widthCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0f));
            line.widthMultiplier = 0.25f;
            root.AddComponent<FadeLine>().Life = 0.25f;
        }

        /// <summary>
        /// Moves a wave effect to its front position, 1.2 units up, and resizes its "wave" and
        /// "trail" emitters and its "edgeL" and "edgeR" markers to the given half width. A missing
        /// child is skipped.
        /// </summary>
        public static void SetWave(GameObject wave, Vector3 front, Vector3 dir, float halfWidth)
        {
            if (!wave)
            {
                return;
            }
            wave.transform.position = front + Vector3.up * 1.2f;
            // Rotation is only set when dir is longer than 0.1, so a near-zero direction keeps the
            // last facing instead of passing a zero vector to LookRotation.
            if (dir.sqrMagnitude > 0.01f)
            {
                wave.transform.rotation = Quaternion.LookRotation(dir);
            }
            foreach (var name in new[] { "wave", "trail" })
            {
                var part = wave.transform.Find(name);
                if (!part)
                {
                    continue;
                }
                foreach (var ps in part.GetComponentsInChildren<ParticleSystem>())
                {
                    var shape = ps.shape;
                    // The emitter shape spans the full width, so a half width of 3 sets its x
                    // scale to 6 and keeps y and z.
                    shape.scale = new Vector3(halfWidth * 2f, shape.scale.y, shape.scale.z);
                    var em = ps.emission;
                    // Emission rises with width but never drops below normal: a half width of 5
                    // doubles it, and anything up to 2.5 keeps a multiplier of 1.
                    em.rateMultiplier = Mathf.Max(1f, halfWidth / 2.5f);
                }
            }
            var left = wave.transform.Find("edgeL");
            if (left)
            {
                left.localPosition = new Vector3(-halfWidth, 0.2f, 0f);
            }
            var right = wave.transform.Find("edgeR");
            if (right)
            {
                right.localPosition = new Vector3(halfWidth, 0.2f, 0f);
            }
        }

        /// <summary>
        /// Returns a copy of a base material tinted with the colour, cached under the id plus its
        /// RGBA hex. The base is loaded once per id, and tinted copies are made once per id and
        /// colour.
        /// </summary>
        public static Material Mat(string id, Color tint)
        {
            var key = id + "|" + ColorUtility.ToHtmlStringRGBA(tint);
            Material mat;
            // The extra truth check rejects a cached material that Unity has since destroyed, so a
            // new one is made.
            if (tinted.TryGetValue(key, out mat) && mat)
            {
                return mat;
            }
            Material source;
            if (!baseMats.TryGetValue(id, out source) || !source)
            {
                // The effect sheet row names the Addressables key, and "none" means the id has no
                // asset to load.
                var row = Sheet.Effect(id);
                try
                {
                    if (row != null && row.Addressable != "none")
                    {
                        // WaitForCompletion blocks the calling thread until the load finishes, so
                        // the first call for each id can stall a frame.
                        source = Addressables.LoadAssetAsync<Material>(row.Addressable).WaitForCompletion();
                    }
                }
                catch (System.Exception e)
                {
                    Log.Warn("vfx material " + id + ": " + e.Message);
                }
                if (!source)
                {
                    // If the load fails or is skipped, a plain sprite-shader material is used, and
                    // it is stored as the base, so a failed id is not loaded again.
                    source = new Material(SpriteShader());
                }
                baseMats[id] = source;
            }
            mat = new Material(source);
            // The tint goes to whichever of _TintColor and _Color the shader has, so both shader
            // styles get the colour.
            if (mat.HasProperty("_TintColor"))
            {
                mat.SetColor("_TintColor", tint);
            }
            if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", tint);
            }
            tinted[key] = mat;
            return mat;
        }

        /// <summary>
        /// Recolours a material's colour ramp instead of only tinting it, starting from the white
        /// copy from Mat. The cache key adds "remap" and a "|2" suffix for two-sided copies, so
        /// they never collide with Mat's keys.
        /// </summary>
        public static Material Remapped(string id, Color c, bool twoSided = false)
        {
            var key = "remap|" + id + "|" + ColorUtility.ToHtmlStringRGBA(c) + (twoSided ? "|2" : "");
            Material mat;
            if (tinted.TryGetValue(key, out mat) && mat)
            {
                return mat;
            }
            mat = RecolorMat(Mat(id, Color.white), c);
            if (twoSided && mat.HasProperty("_Cull"))
            {
                // A _Cull value of 0 is Unity's CullMode.Off, so both faces of the mesh are drawn.
                mat.SetFloat("_Cull", 0f);
            }
            tinted[key] = mat;
            return mat;
        }

        /// <summary>
        /// Always returns a new material. When the source has a _RemapTex, a recoloured 128-pixel
        /// ramp replaces it, cached by the ramp's name and the colour's RGB, so alpha does not make
        /// a new ramp. Otherwise only the RGB of _TintColor and _Color changes.
        /// </summary>
        private static Material RecolorMat(Material src, Color c)
        {
            var mat = new Material(src);
            var remap = mat.HasProperty("_RemapTex") ? mat.GetTexture("_RemapTex") : null;
            if (remap)
            {
                var key = remap.name + "|" + ColorUtility.ToHtmlStringRGB(c);
                Texture2D ramp;
                if (!ramps.TryGetValue(key, out ramp) || !ramp)
                {
                    // The remap texture is blitted into a temporary 128 by 1 target, whatever its
                    // own size, so its pixels can be read back on the CPU.
                    var rt = RenderTexture.GetTemporary(128, 1, 0, RenderTextureFormat.ARGB32);
                    var prev = RenderTexture.active;
                    Graphics.Blit(remap, rt);
                    // ReadPixels reads from the active render texture, so the target must be made
                    // active first and the old one restored after.
                    RenderTexture.active = rt;
                    ramp = new Texture2D(128, 1, TextureFormat.RGBA32, false);
                    ramp.wrapMode = TextureWrapMode.Clamp;
                    ramp.ReadPixels(new Rect(0f, 0f, 128f, 1f), 0, 0);
                    RenderTexture.active = prev;
                    RenderTexture.ReleaseTemporary(rt);
                    for (int i = 0; i < 128; i++)
                    {
                        var px = ramp.GetPixel(i, 0);
                        float max = Mathf.Max(px.r, Mathf.Max(px.g, px.b));
                        // The white value is the smallest channel divided by the largest. Grey and
                        // white pixels score near 1 and pure hues score 0.
                        float white = max > 0.001f ? Mathf.Min(px.r, Mathf.Min(px.g, px.b)) / max : 0f;
                        // Each pixel takes the new hue, lifted up to 40% toward white by its
                        // whiteness, then scaled by its brightness. A white pixel becomes 40%
                        // white over the hue. Pixel (0.8, 0.2, 0) becomes the hue times 0.8.
                        var col = Color.Lerp(new Color(c.r, c.g, c.b), Color.white, white * 0.4f) * max;
                        col.a = px.a;
                        ramp.SetPixel(i, 0, col);
                    }
                    ramp.Apply();
                    ramps[key] = ramp;
                }
                mat.SetTexture("_RemapTex", ramp);
                if (mat.HasProperty("_TintColor"))
                {
                    var tint = mat.GetColor("_TintColor");
                    // The ramp now carries the colour, so the tint is set to white to avoid
                    // tinting twice, and the alphas are multiplied.
                    mat.SetColor("_TintColor", new Color(1f, 1f, 1f, tint.a * c.a));
                }
            }
            else
            {
                if (mat.HasProperty("_TintColor"))
                {
                    float alpha = mat.GetColor("_TintColor").a;
                    mat.SetColor("_TintColor", new Color(c.r, c.g, c.b, alpha));
                }
                if (mat.HasProperty("_Color"))
                {
                    float alpha = mat.GetColor("_Color").a;
                    mat.SetColor("_Color", new Color(c.r, c.g, c.b, alpha));
                }
            }
            return mat;
        }

        /// <summary>
        /// Recolours every renderer, line, trail, particle system and light under root, inactive
        /// children included. Each material slot gets a fresh RecolorMat copy on every call.
        /// </summary>
        public static void Recolor(GameObject root, Color c)
        {
            // Keeps each part's own alpha, so fades and transparency are kept while the hue
            // changes.
            Color Keep(Color s)
            {
                return new Color(c.r, c.g, c.b, s.a);
            }
            foreach (var rend in root.GetComponentsInChildren<Renderer>(true))
            {
                var mats = rend.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i])
                    {
                        mats[i] = RecolorMat(mats[i], c);
                    }
                }
                // The edited array must be assigned back, because sharedMaterials returns a copy
                // of the array.
                rend.sharedMaterials = mats;
            }
            foreach (var line in root.GetComponentsInChildren<LineRenderer>(true))
            {
                line.startColor = Keep(line.startColor);
                line.endColor = Keep(line.endColor);
            }
            foreach (var trail in root.GetComponentsInChildren<TrailRenderer>(true))
            {
                trail.startColor = Keep(trail.startColor);
                trail.endColor = Keep(trail.endColor);
            }
            foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.startColor = Keep(main.startColor.color);
            }
            foreach (var light in root.GetComponentsInChildren<UnityEngine.Light>(true))
            {
                // Lights take the full colour, since their alpha is not used for fading.
                light.color = c;
            }
        }

        /// <summary>
        /// Gets the shader of a temporary SpriteRenderer's default material, then tries Shader.Find
        /// as a fallback. The result is only cached once found, so a null result is tried again on
        /// the next call.
        /// </summary>
        internal static Shader SpriteShader()
        {
            if (spriteShader)
            {
                return spriteShader;
            }
            var probe = new GameObject("dlrSpriteShaderProbe");
            try
            {
                var sprite = probe.AddComponent<SpriteRenderer>();
                if (sprite.sharedMaterial)
                {
                    spriteShader = sprite.sharedMaterial.shader;
                }
            }
            catch (System.Exception e)
            {
                Log.Warn("sprite shader probe: " + e.Message);
            }
            finally
            {
                // The probe is destroyed right away in finally, so it is not left in the scene
                // even when the probe throws.
                UnityEngine.Object.DestroyImmediate(probe);
            }
            if (!spriteShader)
            {
                try
                {
                    spriteShader = Shader.Find("Sprites/Default");
                }
                catch (System.Exception e)
                {
                    Log.Warn("sprite shader: " + e.Message);
                }
            }
            return spriteShader;
        }

        /// <summary>
        /// A flat-coloured sprite-shader material, cached under "solid" and the RGBA hex, apart
        /// from Mat's keys.
        /// </summary>
        private static Material Solid(Color tint)
        {
            var key = "solid|" + ColorUtility.ToHtmlStringRGBA(tint);
            Material mat;
            if (tinted.TryGetValue(key, out mat) && mat)
            {
                return mat;
            }
            mat = new Material(SpriteShader()) { color = tint };
            tinted[key] = mat;
            return mat;
        }

        /// <summary>
        /// Loads every "material" row once in white, so the base materials and their Addressables
        /// loads are done up front and not when an effect first plays.
        /// </summary>
        public static void Preload()
        {
            foreach (var row in Sheets.EffectRow.All)
            {
                if (row.Kind == "material")
                {
                    Mat(row.Id, Color.white);
                }
            }
            WarmKit();
            WarmHeroFx();
        }

        /// <summary>
        /// Every effect hangs under a "DlrVfx" object at the given position. Its VfxLife gets the
        /// follow transform in both Follow and Following, and gets the life value. Loops and
        /// markers pass 0, while one-shot roots pass a life in seconds.
        /// </summary>
        private static GameObject Root(Vector3 at, float life = 0f, Transform follow = null)
        {
            var root = new GameObject("DlrVfx");
            root.transform.position = at;
            var vfxLife = root.AddComponent<VfxLife>();
            vfxLife.Follow = follow;
            vfxLife.Following = follow;
            vfxLife.Life = life;
            return root;
        }
    }
}
