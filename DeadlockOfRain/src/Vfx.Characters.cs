/*
 * Builds the visual effects for two characters out of primitives, textured quads, particles,
 * lights, trails and rings, chosen by a string moment such as cast, aim, loop, hit or root. Pocket
 * sends each Pocket Frog effect id to its own handler, and each handler, like the Paige ones,
 * switches on the moment. Handlers that build something held return the object made by Root, often
 * given a follow transform, while one-shot bursts return null. Frequent moments pass through Every
 * with a named key and interval, and the Rich flag adds extra pieces.
 */
using System;
using KinematicCharacterController;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain
{
    // Per-character looks for Paige and the Pocket Frog.
    public static partial class Vfx
    {
        // ---------- Paige ----------
        // Her look: sword, stone, book and the heptagram - ghosts and mythology rather than
        // gunfire.

        //   cast  - the book flare
        //   aim   - the heptagram and the circle of letters on the ground
        //   loop  - a held aimed cast
        //   hit   - the sword and a stone come down
        //   root  - the pin on another player
        static GameObject PaigeReadFx(string moment, Vector3 at, float radius, Transform follow, float life)
        {
            // The first switch handles cast and aim, which need no lifetime, and lets only loop,
            // hit and root through; any other moment returns null before life is touched.
            switch (moment)
            {
                case "cast":
                    // The book flare is spawned on its own and nothing is returned, so a cast
                    // gives the caller null.
                    PaigeBookFlare(at, follow, 1.4f);
                    return null;

                case "aim":
                {
                    // Root gets a life of 0 here, while loop uses life plus 0.3, and the aim root
                    // is returned to the caller.
                    var ghost = Root(at, 0f);
                    var field = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    // The sphere's collider is removed at once so the field is visual only and
                    // takes no part in physics.
                    UnityEngine.Object.Destroy(field.GetComponent<Collider>());
                    field.transform.SetParent(ghost.transform, false);
                    // Scale is a diameter, so radius 3 gives a 6-unit sphere matching the skill's
                    // reach.
                    field.transform.localScale = Vector3.one * radius * 2f;
                    field.GetComponent<MeshRenderer>().sharedMaterial =
                        Mat("mat_area", new Color(paigeGhost.r, paigeGhost.g, paigeGhost.b, 0.55f));

                    // The two drawings turn in opposite directions, and the letters move over them.
                    var heptagram = new GameObject("hepta");
                    heptagram.transform.SetParent(ghost.transform, false);
                    // The heptagram sits 0.08 up and the ring 0.1 up, so the two flat quads never
                    // share a plane.
                    heptagram.transform.localPosition = Vector3.up * 0.08f;
                    heptagram.AddComponent<Spin>().DegPerSec = 12f;
                    PaigeQuad(heptagram, "paige_heptagram_tex", new Color(paigeGhost.r, paigeGhost.g, paigeGhost.b, 0.6f),
                        radius * 2f);

                    // The ring turns at a different speed to the heptagram, so neither sits still.
                    var ring = new GameObject("ring");
                    ring.transform.SetParent(ghost.transform, false);
                    ring.transform.localPosition = Vector3.up * 0.1f;
                    ring.AddComponent<Spin>().DegPerSec = -20f;
                    // The ring is drawn at 2.15 times the radius against the heptagram's 2, so
                    // with radius 4 it spans 8.6 units around the 8-unit heptagram.
                    PaigeQuad(ring, "paige_ring_tex", new Color(paigePale.r, paigePale.g, paigePale.b, 0.75f),
                        radius * 2.15f);

                    // Letters sit at 0.9 of the radius, just inside the drawn edge, with count 0
                    // and rate 0.8; the held loop uses the same pairing with rate 1.
                    PaigeLetters(ghost, paigePale, spin: 6f, count: 0, rate: 0.8f, popLife: 0.6f,
                        size: 0.25f, radius: radius * 0.9f, rise: true, pop: true);
                    return ghost;
                }

                // These three fall out of the first switch so they share the life default below
                // and reach the second switch.
                case "loop": case "hit": case "root":
                    break;
                default:
                    return null;
            }
            // A zero or negative life becomes 1.25 seconds, so callers can pass 0 for the default;
            // the value drives the loop's root life and the sword timing.
            life = life > 0f ? life : 1.25f;

            switch (moment)
            {
                case "loop":
                {
                    // The root lives 0.3 seconds longer than life, 1.55 with the default, while
                    // the sword's rise and slam together take exactly life seconds.
                    var ghost = Root(at, life + 0.3f);
                    var field = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    UnityEngine.Object.Destroy(field.GetComponent<Collider>());
                    field.transform.SetParent(ghost.transform, false);
                    field.transform.localScale = Vector3.one * radius * 2f;
                    // Alphas here (0.8, 0.95, 0.9) are higher than aim's and both spin speeds are
                    // doubled, so the held cast reads stronger than the aiming preview.
                    field.GetComponent<MeshRenderer>().sharedMaterial =
                        Mat("mat_area", new Color(paigeGhost.r, paigeGhost.g, paigeGhost.b, 0.8f));

                    var heptagram = new GameObject("hepta");
                    heptagram.transform.SetParent(ghost.transform, false);
                    heptagram.transform.localPosition = Vector3.up * 0.08f;
                    heptagram.AddComponent<Spin>().DegPerSec = 25f;
                    PaigeQuad(heptagram, "paige_heptagram_tex", new Color(paigeGhost.r, paigeGhost.g, paigeGhost.b, 0.95f),
                        radius * 2f);

                    var ring = new GameObject("ring");
                    ring.transform.SetParent(ghost.transform, false);
                    ring.transform.localPosition = Vector3.up * 0.1f;
                    ring.AddComponent<Spin>().DegPerSec = -40f;
                    PaigeQuad(ring, "paige_ring_tex", new Color(paigePale.r, paigePale.g, paigePale.b, 0.9f),
                        radius * 2.15f);

                    // The field is filled up with glowing ghost-green drifters.
                    Particles(ghost, "mat_glow", paigeGhost, 60f, 0, 0.5f, 0.6f, 0.5f, radius,
                        true, false, false, false, 0f, 0f, true);

                    PaigeLetters(ghost, paigePale, spin: 16f, count: 0, rate: 1f, popLife: 1.4f,
                        size: 0.3f, radius: radius * 0.9f, rise: true, pop: true);

                    // Her signature sword hangs over the field - part of what makes the play read
                    // as hers.
                    var swordHolder = new GameObject("excalibur");
                    swordHolder.transform.SetParent(ghost.transform, false);
                    // The sword image hangs 2.5 units over the centre, and PaigeDrift is given an
                    // upward velocity of 1.2.
                    swordHolder.transform.localPosition = Vector3.up * 2.5f;
                    var swordHalo = PaigeQuad(swordHolder, "paige_excalibur_tex", paigePale, 2.6f, true);
                    // PaigeQuad can return null, so the stretch to a tall 0.65 by 2.6 blade is
                    // applied only when a quad was made.
                    if (swordHalo != null) swordHalo.transform.localScale = new Vector3(0.65f, 2.6f, 1f);
                    swordHolder.AddComponent<PaigeDrift>().Velocity = Vector3.up * 1.2f;
                    var swordGlow = Light(ghost, paigeGhost, radius * 1.8f, 0.5f, Vector3.up)
                        .gameObject.AddComponent<GrowLight>();
                    // To is 3 and Over is life, so the light's growth spans the same time as the
                    // sword's rise and slam.
                    swordGlow.To = 3f; swordGlow.Over = life;

                    // The start point is 1.5 below SwordRest; the component also gets a point 8
                    // above SwordRest and the rest point itself.
                    var from = at + Vector3.up * (SwordRest - 1.5f);
                    var sword = PaigeGhostProp("paige_sword", from, SwordRot, scale: SwordScale);
                    var rise = sword.AddComponent<PaigeSwordRiseSlam>();
                    rise.Low = from;
                    rise.High = at + Vector3.up * (SwordRest + 8f);
                    rise.Rest = at + Vector3.up * SwordRest;
                    // Rise is capped at 1 second and Slam takes what is left, so the two add up to
                    // life: with the default 1.25, Rise is 1 and Slam 0.25; with life 0.8, Rise is
                    // 0.68 and Slam 0.12.
                    rise.Rise = Mathf.Min(1f, life - 0.12f);
                    rise.Slam = life - rise.Rise;
                    // The sword is parented with its world position kept, so it stays at its world
                    // start point instead of being offset by the root's position.
                    sword.transform.SetParent(ghost.transform, true);
                    return ghost;
                }

                case "hit":
                {
                    // A fixed 2.4-second root, not tied to life, holds the props while they fade.
                    var ghost = Root(at, 2.4f);
                    // The sword and the stone come down with the hit, and fade - what's left is
                    // the letters and the mark on the ground.
                    var swordDown = PaigeGhostProp("paige_sword", at + Vector3.up * SwordRest, SwordRot, scale: SwordScale);
                    swordDown.transform.SetParent(ghost.transform, true);
                    // The stone sits 0.15 into the ground with a random yaw, so repeated hits
                    // differ.
                    var stone = PaigeGhostProp("paige_stone", at - Vector3.up * 0.15f,
                        Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), scale: 2.2f);
                    stone.transform.SetParent(ghost.transform, true);
                    // Both props get the same Begin(1.6, 0.7) arguments, so they fade together.
                    swordDown.AddComponent<PaigeFadeOut>().Begin(1.6f, 0.7f);
                    stone.AddComponent<PaigeFadeOut>().Begin(1.6f, 0.7f);

                    // Shockwaves, sparks, a flash and the mark on the ground.
                    Ring(at + Vector3.up * 0.15f, paigeGhost, 0.5f, radius, 0.35f, 0.7f);
                    Ring(at + Vector3.up * 0.25f, paigePale, 0.3f, radius * 0.97f, 0.5f, 0.3f);
                    Ring(at + Vector3.up * 0.1f, paigeGhost, 0.2f, radius * 0.6f, 0.25f, 0.4f);
                    // The spark and glow speeds divide the radius by 0.45 and 0.5: radius 4.5
                    // gives 10 and 9, so a larger hit throws them farther.
                    Burst(at + Vector3.up * 0.2f, "mat_spark", paigePale,
                        50, 0.4f, radius / 0.45f, 0.08f, 0.5f,
                        true, false, 0f);
                    Burst(at + Vector3.up * 0.3f, "mat_glow", new Color(paigeGhost.r, paigeGhost.g, paigeGhost.b, 0.5f),
                        14, 0.45f, radius / 0.5f, 1.4f, 0.5f,
                        true, false, 0f);
                    Burst(at, "mat_glow", paigeGhost, 3, life: 0.5f, speed: 1f, size: radius * 0.9f, spread: 0.6f);

                    // A second spark burst at a fixed speed of 12 adds spread that does not depend
                    // on the radius.
                    Burst(at, "mat_spark", paigePale, 30, 0.6f, 12f, 0.07f, 0.5f, false, true, 1f);
                    // 26 letters burst from half a unit up over 0.4 of the radius.
                    PaigeLetterBurst(at + Vector3.up * 0.5f, paigePale, 26, 1.2f, 6f, 0.32f, radius * 0.4f, true);

                    // The mark is her sword laid on the ground so you can see where she hit,
                    // scaled with the skill's radius, so a small hit reads as one.
                    PaigeGroundGraphic(at, "paige_sword_tex", new Color(paigeGhost.r, paigeGhost.g, paigeGhost.b, 0.9f),
                        radius * 1.3f, 0.9f, UnityEngine.Random.Range(0f, 360f));

                    // A small flash and shake.
                    Flash(at + Vector3.up, paigeGhost, radius * 3f, 0.4f, brightness: 6f);
                    // The flash and the shake both reach three times the radius, so radius 2
                    // affects a 6-unit range.
                    Shake(at, radius: radius * 3f, amplitude: 2.5f, duration: 0.35f);
                    return ghost;
                }

                case "root":
                {
                    // Root receives the follow transform, as the other attached effects do, with a
                    // fixed 1.1-second life.
                    var ghost = Root(at, 1.1f, follow);
                    // A heptagram around their feet and her letters popping around them.
                    var glyph = new GameObject("glyph");
                    glyph.transform.SetParent(ghost.transform, false);
                    glyph.transform.localPosition = Vector3.up * 0.05f;
                    glyph.AddComponent<Spin>().DegPerSec = 90f;
                    // The glyph is at least 1.2 wide: radius 0.3 gives 0.72, raised to 1.2, while
                    // radius 2 gives 4.8.
                    PaigeQuad(glyph, "paige_heptagram_tex", paigeGhost, Mathf.Max(1.2f, radius * 2.4f));
                    // The letter radius has its own floor of 0.5, and rise is off here, unlike the
                    // aim and loop letters.
                    PaigeLetters(ghost, paigePale, spin: 18f, count: 0, rate: 0.6f, popLife: 0.4f,
                        size: 0.2f, radius: Mathf.Max(0.5f, radius), rise: false, pop: true);
                    return ghost;
                }
                default:
                    // Only reached by a moment the first switch let through, so in practice loop,
                    // hit and root always return above.
                    return null;
            }
        }

        // The knight: its cast, the dashing form, the ride, the hit, the heal and the fade.
        static GameObject PaigeKnightsFx(string moment, Vector3 at, float scale, Transform follow, Vector3? to)
        {
            // Scale is floored at 1, so 0 or a negative value gives the base size; several sizes
            // use its square root so they grow more slowly than scale itself, for example scale 4
            // gives 2.
            scale = Mathf.Max(1f, scale);
            switch (moment)
            {
                case "cast":
                {
                    // The flare grows linearly with scale: 1.5 at scale 1, 2.4 at scale 4.
                    PaigeBookFlare(at, follow, 1.2f + 0.3f * scale);
                    // The knight head sits 1.6 above the cast point on a 1-second root, and
                    // PaigeDrift is given an upward velocity of 1.5.
                    var holder = Root(at + Vector3.up * 1.6f, 1f);
                    var head = PaigeQuad(holder, "paige_knight_tex", new Color(paigeGhost.r, paigeGhost.g, paigeGhost.b, 0.9f),
                        1.6f * Mathf.Sqrt(scale), true);
                    // Null-checked because PaigeQuad can return null; the pulse runs from 1.2 to
                    // 2.4 times sqrt(scale) with a Life of 1, matching the root.
                    if (head != null)
                    {
                        var fade = head.AddComponent<QuadPulse>();
                        fade.From = 1.2f * Mathf.Sqrt(scale); fade.To = 2.4f * Mathf.Sqrt(scale); fade.Life = 1f;
                        fade.Tint = paigeGhost;
                    }
                    holder.AddComponent<PaigeDrift>().Velocity = Vector3.up * 1.5f;
                    // The holder is not handed back; the caller gets null for a cast.
                    return null;
                }

                case "knight":
                {
                    // Without a target the knight faces world forward, and the vector is flattened
                    // so the form never tilts up or down.
                    var toward = (to ?? (at + Vector3.forward)) - at;
                    toward.y = 0f;
                    // A flattened direction under 0.1 units (squared under 0.01) falls back to
                    // forward, which keeps LookRotation away from a zero vector.
                    var form = PaigeGhostProp("paige_knight", at,
                        Quaternion.LookRotation(toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.forward),
                        scale, "knight", 1.3f, true);
                    // Trailing motes say "this is dashing".
                    var sqrt = Mathf.Sqrt(scale);
                    // The first values scale with sqrt(scale) and the later ones with scale
                    // itself: at scale 4, 18 becomes 36 while 0.6 becomes 2.4.
                    Particles(form, "mat_spark", paigePale, 18f * sqrt, 0, 0.35f, 2.5f,
                        0.05f * sqrt, 0.6f * scale, true, true, false, false, 0.6f, 0f, false);
                    Particles(form, "mat_glow", new Color(paigeGhost.r, paigeGhost.g, paigeGhost.b, 0.4f),
                        12f * sqrt, 0, 0.9f, 0.2f, 1.4f * sqrt, 0.8f * scale, true, true, false, false, 0f, 0f, false);
                    // The form is returned to the caller, unlike the one-shot moments.
                    form.AddComponent<PaigeFadeIn>();
                    return form;
                }

                case "ride":
                {
                    // The ride ring grows with scale: 3 units at scale 1, 6 at scale 2.
                    Ring(at + Vector3.up * 0.1f, paigeGhost, 0.5f, 3f * scale, 0.5f, 0.2f * scale);
                    Burst(at, "mat_glow", paigeGhost, 2, life: 0.4f, speed: 0f, size: 2f * scale, spread: 1f);
                    return null;
                }

                case "hit":
                {
                    // The armor breaking - small, in her colours, quick.
                    Burst(at, "mat_glow", paigeGhost, 1, life: 0.25f, speed: 0f, size: 1.5f * scale, spread: 0.2f);
                    // Counts are truncated to int: scale 1.5 gives 15 sparks and 9 letters, scale
                    // 1.25 gives 12 and 7.
                    Burst(at, "mat_spark", paigePale, (int)(10f * scale), 0.4f, 6f, 0.06f, 0.2f);
                    PaigeLetterBurst(at, paigePale, (int)(6f * scale), 0.7f, 3f, 0.25f, 0.2f);
                    Flash(at, paigeGhost, 4f * scale, 0.15f, 2.5f);
                    return null;
                }

                case "heal":
                {
                    // Light, because it only mends; no smoke.
                    var holder = Root(at, 1.2f, follow);
                    Particles(holder, "mat_glow", paigeGhost, 0f, 14, 0.9f, 1.6f, 0.4f, 0.6f,
                        false, false, true, false, 0f, 0f, false);
                    // The positional arguments follow PaigeLetters' order: spin 0, count 6, rate
                    // 1, popLife 1.4, size 0.22, radius 0.5, rise false, pop true.
                    PaigeLetters(holder, paigePale, 0f, 6, 1f, 1.4f, 0.22f, 0.5f, false, true);
                    return holder;
                }

                case "fade":
                {
                    // Both pieces start scale units up, and the letter count is truncated, so
                    // scale 2.5 gives 25.
                    Burst(at + Vector3.up * scale, "mat_glow", paigeGhost, 2, 0.5f, 0.6f, 1.8f * scale, 0.6f * scale);
                    PaigeLetterBurst(at + Vector3.up * scale, paigePale, (int)(10f * scale), 1f, 2.5f, 0.28f, 0.8f * scale, true);
                    return null;
                }
            }
            // An unrecognised moment returns null, as the one-shot cases do.
            return null;
        }

        // Plot Armor: her letters orbiting and a little shield glow while it lasts.
        static GameObject PaigePlotArmor(string moment, Vector3 at, Transform follow)
        {
            // Only the loop moment builds anything; every other moment returns null.
            if (moment != "loop") return null;
            var holder = Root(at, 0f, follow);
            Particles(holder, "mat_glow", new Color(paigeGhost.r, paigeGhost.g, paigeGhost.b, 0.45f),
                8f, 0, 0.8f, 0.3f, 1.2f, 0.5f, false, false, true, false, 0f, 0f, false);
            // The letters hang on a child that spins 70 degrees a second on top of their own spin
            // of 6, so they circle the holder at radius 1.
            var orbit = new GameObject("orbit");
            orbit.transform.SetParent(holder.transform, false);
            orbit.AddComponent<Spin>().DegPerSec = 70f;
            PaigeLetters(orbit, paigePale, spin: 6f, count: 0, rate: 1.2f, popLife: 0.1f,
                size: 0.2f, radius: 1f, rise: false, pop: false);
            // The light sits 0.6 above the holder.
            Light(holder, paigeGhost, 4f, 0.8f, Vector3.up * 0.6f);
            return holder;
        }

        // ----- The Pocket Frog: slime, not paint -----

        // Flat gloop on the ground that fades out.
        static void PocketSplat(Vector3 at, float radius, Color goo, Color dark, float life = 3.5f)
        {
            // Every gates the whole splat, spray included, by the pocket_splat key with a 0.1
            // interval; when it returns false nothing is spawned.
            if (!Every("pocket_splat", 0.1f)) return;
            // The footprint is clamped to 1.2 to 9, so radius 0.5 still gives 1.2 and radius 12
            // gives 9.
            float size = Mathf.Clamp(radius, 1.2f, 9f);
            var ground = Ground(at, lift: 0.08f);
            // The dark underlay, then the goo on top at 0.85 of the life, then a short 0.3-second
            // ring; each one gets a random roll so stacked splats differ.
            QuadAt(ground, Soft("fx_puff", dark), size * 0.9f, size * 1.5f, life, Face.Ground, 0f, 0.03f, 0.7f,
                UnityEngine.Random.Range(0f, 360f));
            QuadAt(ground, Soft("fx_puff", goo), size * 0.55f, size * 1.25f, life * 0.85f, Face.Ground, 0f, 0.03f, 0.65f,
                UnityEngine.Random.Range(0f, 360f));
            // The ring doubles each goo channel, at alpha 0.8.
            QuadAt(ground, Glow("fx_ring_burst", new Color(goo.r * 2f, goo.g * 2f, goo.b * 2f, 0.8f)), size * 0.4f,
                size * 1.9f, 0.3f, Face.Ground, 0f, 0.03f, 0.3f, UnityEngine.Random.Range(0f, 360f));

            // Rich adds blobs: 4 instead of 2.
            int count = Rich ? 4 : 2;
            for (int i = 0; i < count; i++)
            {
                // Each blob lands in a random direction at 0.55 to 1.05 of size from the centre,
                // 0.3 above ground, alternating goo and dark; with size 4 it sits 2.2 to 4.2 away.
                var dir = UnityEngine.Random.insideUnitCircle.normalized * size * UnityEngine.Random.Range(0.55f, 1.05f);
                float puff = size * UnityEngine.Random.Range(0.18f, 0.38f);
                QuadAt(ground + new Vector3(dir.x, 0.3f, dir.y), Soft("fx_puff", i % 2 == 0 ? goo : dark), puff * 0.5f,
                    puff, life * UnityEngine.Random.Range(0.6f, 0.9f), Face.Ground, 0f, 0.03f, 0.65f,
                    UnityEngine.Random.Range(0f, 360f));
            }

            // The spray's top speed follows size but is clamped to 4 to 11: size 1.2 gives 2.64,
            // raised to 4, and size 9 gives 19.8, cut to 11.
            Puff(at + Vector3.up * 0.2f, new P
            {
                Mat = Soft("fx_fleks", Color.white), Count = 10, LifeMin = 0.4f, LifeMax = 0.8f,
                SpeedMin = 2f, SpeedMax = Mathf.Clamp(size * 2.2f, 4f, 11f), SizeMin = 0.1f, SizeMax = 0.24f,
                A = new Color(goo.r * 1.6f, goo.g * 1.6f, goo.b * 1.6f, 0.9f), B = dark,
                Shape = Shape.Up, Angle = 65f, Gravity = 2.4f, FadeIn = 0.02f, FadeOutFrom = 0.8f,
                TilesX = 8, TilesY = 8, SpinMin = -7f, SpinMax = 7f, Max = 12
            });
        }

        // ----- Dispatch -----

        static GameObject Pocket(string id, string moment, Vector3 at, float radius, Transform follow, Vector3? to,
            float angle)
        {
            // Each id goes to its own handler with only the arguments that handler takes;
            // pocket_frog also gets the id and the angle, and an unknown id returns null.
            switch (id)
            {
                case "pocket_gun": return PocketGun(moment, at);
                case "pocket_dodge": return PocketDodge(moment, at, follow);
                case "pocket_barrage": return PocketBarrage(moment, at, radius, follow);
                case "pocket_cloak": return PocketCloak(moment, at, radius, follow, to);
                case "pocket_satchel": return PocketSatchel(moment, at, radius, follow, to);
                case "pocket_frog": return PocketFrog(id, moment, at, radius, angle);
            }
            return null;
        }

        // The rifle's round - small and fast, so it reads as a shot rather than a projectile.
        static GameObject PocketGun(string moment, Vector3 at)
        {
            switch (moment)
            {
                case "muzzle":
                    // The muzzle, its smoke and the hit each have their own Every key and interval
                    // (0.07, 0.2, 0.06), so they are gated separately.
                    if (!Every("pocket_mz", 0.07f)) return null;
                    QuadAt(at, Glow("fx_muzzle", Hex("E46C11")), 0.55f, 1.5f, 0.09f, Face.Camera,
                        0f, 0f, 0.25f, UnityEngine.Random.Range(0f, 360f));
                    QuadAt(at, Glow("fx_glow", Hex("FECF78", 0.8f)), 0.4f, 0.9f, 0.1f, Face.Camera, 0f, 0f, 0.2f);
                    Puff(at, new P
                    {
                        Mat = Mat("mat_spark", Hex("E46C11")), Count = 5, LifeMin = 0.12f, LifeMax = 0.22f,
                        SpeedMin = 3f, SpeedMax = 7f, SizeMin = 0.04f, SizeMax = 0.06f,
                        A = Hex("FECF78"), B = Hex("CB1C05"), Stretch = 2f, Max = 6
                    });
                    // Smoke needs both Rich and its own gate to pass.
                    if (Rich && Every("pocket_mz_smoke", 0.2f))
                        Puff(at, new P
                        {
                            Mat = Soft("fx_cloud", Color.white), Count = 2, LifeMin = 0.4f, LifeMax = 0.6f,
                            SpeedMin = 0.5f, SpeedMax = 1.4f, SizeMin = 0.35f, SizeMax = 0.55f,
                            A = Hex("A59E89", 0.4f), B = Hex("9C9C9C", 0.15f), Size0 = 0.5f, Size1 = 1.6f, Drag = 2f,
                            Max = 3
                        });
                    // Every path through the gun returns null; nothing is held.
                    return null;

                case "hit":
                    // A spark only, so it reads as the one shot.
                    if (!Every("pocket_hit", 0.06f)) return null;
                    QuadAt(at, Glow("fx_star", Hex("FFFDE5")), 0.25f, 0.8f, 0.1f, Face.Camera,
                        0f, 0f, 0.3f, UnityEngine.Random.Range(0f, 360f));
                    // The impact is five short sparks with a 0.2 spread.
                    Burst(at, "mat_spark", Hex("FFB23E"), count: 5, life: 0.25f, speed: 4f, size: 0.05f, spread: 0.2f);
                    return null;
            }
            return null;
        }

        // Her jump: a vanish cloud in, a trail on the way out, a cloud at the other end.
        static GameObject PocketDodge(string moment, Vector3 at, Transform follow)
        {
            switch (moment)
            {
                case "cast":
                {
                    // The start cloud is spawned loose at the start point, while the streak hangs
                    // on a root given follow.
                    Burst(at, "mat_smoke", pocketSmoke, 10, life: 0.6f, speed: 2f, size: 0.6f, spread: 0.4f);
                    Burst(at, "mat_glow", pocketSpirit, 8, life: 0.4f, speed: 3f, size: 0.2f, spread: 0.3f);
                    var holder = Root(at, 0f, follow);
                    var streak = new GameObject("streak");
                    streak.transform.SetParent(holder.transform, false);
                    // The streak sits 1 unit above the root, and both the trail and its particles
                    // are attached to it.
                    streak.transform.localPosition = Vector3.up * 1f;
                    Trail(streak, pocketSpirit, 0.35f, 0.25f);
                    Particles(streak, "mat_glow", pocketPale, 40f, 0, 0.3f, 0.3f, 0.18f, 0.3f,
                        true, false, false, false, 0f, 0f, false);
                    return holder;
                }

                case "end":
                    // The end cloud is smaller than the start cloud: 6 against 10, size 0.45
                    // against 0.6.
                    Burst(at, "mat_smoke", pocketSmoke, 6, life: 0.5f, speed: 1.2f, size: 0.45f, spread: 0.3f);
                    return null;
            }
            return null;
        }

        // Spores: the loading ring, muzzle motes, the shot's light - and on a hit the bog
        // blooms, with a slime mark on the ground under it.
        static GameObject PocketBarrage(string moment, Vector3 at, float radius, Transform follow)
        {
            switch (moment)
            {
                case "loop":
                {
                    // The loading aura while she holds it.
                    var holder = Root(at, 0f, follow);
                    // A ring spinning around her.
                    var ring = new GameObject("ring");
                    ring.transform.SetParent(holder.transform, false);
                    ring.transform.localPosition = Vector3.up * 0.4f;
                    // The ring child turns 240 degrees a second, two thirds of a turn, 0.4 above
                    // the holder; its Circle gets 0.45 and 32, against radius and 48 for the aim
                    // circle.
                    ring.AddComponent<Spin>().DegPerSec = 240f;
                    Circle(ring.transform, pocketSpirit, 0.45f, 0.05f, 32, true);

                    // Motes only - no fill, so the gathering is read as light and nothing heavier.
                    Particles(holder, "mat_glow", pocketSpirit, 25f, 0, 0.5f, 1.2f, 0.22f, 0.25f,
                        false, false, true, false, 0f, 0f, false);
                    // A wisp of smoke over it, so the spores have something to gather into.
                    Particles(holder, "mat_smoke", pocketSmoke, 8f, 0, 0.7f, 0.6f, 0.4f, 0.2f,
                        true, false, true, false, 0f, 0f, false);
                    Light(holder, pocketSpirit, 5f, 2.5f, Vector3.up * 0.4f);
                    return holder;
                }

                case "aim":
                {
                    // Aim uses a root with no follow and life 0, and draws its circle at the
                    // skill's radius, 0.15 above the root.
                    var holder = Root(at, 0f);
                    var rings = new GameObject("lift");
                    rings.transform.SetParent(holder.transform, false);
                    rings.transform.localPosition = Vector3.up * 0.15f;
                    Circle(rings.transform, pocketPale, radius, 0.06f, 48, true);
                    Particles(holder, "mat_glow", pocketSpirit, 18f, 0, 0.5f, 0.4f, 0.25f, radius,
                        false, false, false, false, 0f, 0f, true);
                    return holder;
                }

                case "orb":
                {
                    var orb = Root(at, 0f, follow);
                    // One glow, a comet trail behind it and a shed of spores.
                    Quad(orb, Glow("fx_glow", pocketPale), 0.7f, 0.7f, 1f, Face.Camera, 0f, 0.08f, 0.3f, default, 0f, 0f, true);
                    Particles(orb, "mat_glow", pocketSpirit, 30f, 0, 0.35f, 0.4f, 0.3f, 0.2f,
                        true, false, false, false, 0f, 0f, false);
                    Trail(orb, pocketSpirit, 0.3f, 0.3f);
                    // The light is centred on the orb itself, with no offset.
                    Light(orb, pocketSpirit, 4f, 2f, Vector3.zero);
                    return orb;
                }

                case "muzzle":
                    Burst(at, "mat_glow", pocketPale, 6, life: 0.25f, speed: 3f, size: 0.25f, spread: 0.15f);
                    return null;

                case "hit":
                    // One bloom is one hit, not a wall: a soft flash, the mark, a scatter of
                    // spores and one shockwave.
                    Flash(at + Vector3.up, pocketSpirit, radius * 2.5f, 0.25f, brightness: 5f);
                    // The slime mark goes through PocketSplat, so it is subject to the
                    // pocket_splat gate while the flash, ring and bursts here are not.
                    PocketSplat(at, radius, pocketSlime, pocketSlimeDark, 3.5f);
                    Ring(at + Vector3.up * 0.2f, pocketPale, 0.5f, radius, 0.35f, 0.25f);
                    // The glow speed is twice the radius and the spark speed 2.5 times it: radius
                    // 3 gives 6 and 7.5.
                    Burst(at + Vector3.up * 0.5f, "mat_glow", pocketSpirit,
                        count: 18, life: 0.5f, speed: radius * 2f, size: 0.35f, spread: 0.4f);
                    Burst(at, "mat_spark", pocketPale, 16, 0.4f, radius * 2.5f, 0.07f, 0.3f, false, true, 1f);
                    // The smoke's speed, size and spread all scale with the radius, at 0.6, 0.35
                    // and 0.4 of it.
                    Burst(at, "mat_smoke", pocketSmoke, 8, 0.8f, radius * 0.6f, radius * 0.35f, radius * 0.4f, true, false, 0f);
                    Shake(at, radius: radius * 3f, amplitude: 1f, duration: 0.15f);
                    return null;

                case "stun":
                {
                    // A swirl over whoever the bog caught: a little vortex that spins for a
                    // moment.
                    var holder = Root(at, 1.2f, follow);
                    var swirl = new GameObject("swirl");
                    swirl.transform.SetParent(holder.transform, false);
                    swirl.transform.localPosition = Vector3.up * 0.5f;
                    // The swirl turns a full circle each second and carries its child motes with
                    // it.
                    swirl.AddComponent<Spin>().DegPerSec = 360f;
                    for (int i = 0; i < 3; i++)
                    {
                        var mote = new GameObject("mote");
                        mote.transform.SetParent(swirl.transform, false);
                        // Three motes 120 degrees apart at radius 0.45: i = 1 gives about (-0.225,
                        // 0, 0.39).
                        float a = i * 120f * Mathf.Deg2Rad;
                        mote.transform.localPosition = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.45f;
                        Particles(mote, "mat_glow", pocketPale, 20f, 0, 0.25f, 0f, 0.18f, 0f,
                            true, false, false, false, 0f, 0f, false);
                    }
                    return holder;
                }
            }
            return null;
        }

        // The veil to hide in.
        //
        //   loop        - the veil around her
        //   hit         - a slash across what it hit
        //   stick       - a spark where it sticks
        //   end / port  - it fading, and her coming back
        static GameObject PocketCloak(string moment, Vector3 at, float radius, Transform follow, Vector3? to)
        {
            switch (moment)
            {
                case "loop":
                {
                    // The veil root is given follow and life 0, and it is returned to the caller.
                    var holder = Root(at, 0f, follow);
                    // Teal light for the Frog and deep green-teal for the bog - the two
                    // read as one veil.
                    Particles(holder, "mat_glow", pocketTeal, 40f, 0, 0.25f, 0.2f, 1.6f, 0.4f,
                        false, false, false, false, 0f, 0f, false);
                    Particles(holder, "mat_glow", pocketTealDeep, 60f, 0, 0.6f, 0.4f, 0.35f, 1.1f,
                        true, false, false, false, 0f, 0f, false);
                    // The bog: green-teal smoke.
                    Particles(holder, "mat_smoke", new Color(0.55f, 1f, 0.9f, 1f), 12f, 0, 0.8f, 0.3f, 0.6f, 0.7f,
                        true, false, false, false, 0f, 0f, false);
                    // Two trails sit 0.7 to each side, 0.2 up and 0.3 behind the holder's local
                    // centre.
                    foreach (float side in new[] { -0.7f, 0.7f })
                    {
                        var streak = new GameObject("streak");
                        streak.transform.SetParent(holder.transform, false);
                        streak.transform.localPosition = new Vector3(side, 0.2f, -0.3f);
                        Trail(streak, pocketTeal, 0.3f, 0.45f);
                    }
                    var reach = new GameObject("reach");
                    reach.transform.SetParent(holder.transform, false);
                    Circle(reach.transform, new Color(pocketTeal.r, pocketTeal.g, pocketTeal.b, 0.35f),
                        radius, 0.04f, 48, true);
                    // The reach circle is drawn at the skill's radius at alpha 0.35 and turns 60
                    // degrees a second.
                    reach.AddComponent<Spin>().DegPerSec = 60f;
                    Light(holder, pocketTeal, 7f, 2.5f, Vector3.zero);
                    return holder;
                }

                case "hit":
                {
                    var holder = Root(at, 0.4f);
                    // Without a target, goal equals at, pull is zero, and the slash falls back to
                    // world right.
                    var goal = to ?? at;
                    var pull = at - goal; pull.y = 0f;
                    // side is the horizontal perpendicular of pull: at the origin with goal (0, 0,
                    // -5), pull is (0, 0, 5) and side is (1, 0, 0).
                    var side = pull.sqrMagnitude > 0.01f ? Vector3.Cross(Vector3.up, pull.normalized) : Vector3.right;
                    // The slash runs from -side*0.9 raised 0.4 to side*0.9 lowered 0.4, a 1.8-wide
                    // diagonal; with side (1, 0, 0) it goes from (-0.9, 0.4, 0) to (0.9, -0.4, 0).
                    var line = Line(holder.transform, pocketTeal, 0.12f,
                        -side * 0.9f + Vector3.up * 0.4f, side * 0.9f - Vector3.up * 0.4f, "mat_tracer");
                    // FadeLine gets 0.3 seconds, inside the root's 0.4-second life.
                    line.gameObject.AddComponent<FadeLine>().Life = 0.3f;
                    Burst(at, "mat_spark", pocketPale, 10, life: 0.3f, speed: 5f, size: 0.06f, spread: 0.2f);
                    Burst(at, "mat_glow", pocketSpirit, 4, life: 0.25f, speed: 1f, size: 0.35f, spread: 0.2f);
                    return holder;
                }

                case "stick":
                    Burst(at, "mat_spark", pocketSpirit, 10, life: 0.3f, speed: 4f, size: 0.06f, spread: 0.2f);
                    return null;

                case "end": case "port":
                    // Vanish and reappear in the same visual language: bog splat underfoot,
                    // teal/green glow and a spore cloud.
                    PocketSplat(at, 2.2f, pocketSlime, pocketSlimeDark, 2.5f);
                    Burst(at, "mat_smoke", new Color(0.55f, 1f, 0.9f, 1f), 12, life: 0.7f, speed: 2f,
                        size: 0.7f, spread: 0.5f);
                    Burst(at, "mat_glow", pocketTeal, 14, life: 0.4f, speed: 4f, size: 0.3f, spread: 0.4f);
                    Flash(at, pocketTeal, 7f, 0.2f, brightness: 3f);
                    return null;
            }
            return null;
        }
    }
}
