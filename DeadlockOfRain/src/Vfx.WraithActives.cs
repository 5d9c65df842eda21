/*
 * Builds the wraith ability effects, picked by a moment string, from shared helpers in this
 * partial class. Moments that must persist or be driven later (the aim marker, travel, loops, the
 * wave) return a rooted GameObject the caller keeps. One-shot moments spawn stand-alone pieces at
 * world positions and return null. MindGhost freezes a character's current skinned pose into
 * static meshes that use one lazily cached ghost material, and Flat gives it a safe horizontal
 * facing.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace DeadlockOfRain
{
    public static partial class Vfx
    {
        /// <summary>
        /// Unknown moments fall to the default and return null, so a mistyped moment shows nothing
        /// rather than failing.
        /// </summary>
        static GameObject WraithMind(string moment, Vector3 at, float radius, Vector3? to, Transform follow)
        {
            switch (moment)
            {
                case "aim":
                {
                    // Two states: a valid target and a blocked one, toggled by the marker.
                    var root = Root(at, 0f, null);
                    // The valid and blocked looks hang under two sibling objects, so activating
                    // one and deactivating the other switches a whole set of quads, emitters and
                    // light at once.
                    var good = new GameObject("good");
                    good.transform.SetParent(root.transform, false);
                    var bad = new GameObject("bad");
                    bad.transform.SetParent(root.transform, false);

                    var swirl = new GameObject("swirl");
                    swirl.transform.SetParent(good.transform, false);
                    // The sigil sits 0.06 up and the ring 0.04 up, so the two flat quads never
                    // share a plane and cannot flicker through each other.
                    swirl.transform.localPosition = Vector3.up * 0.06f;
                    // The sigil turns at 60 degrees per second and the ring at -25, so the two
                    // layers counter-rotate.
                    swirl.AddComponent<Spin>().DegPerSec = 60f;
                    // Sizes scale with radius: at radius 2 the sigil gets 5.2 and the ring 6.8, so
                    // the ring always reaches past the sigil.
                    SymbolQuad(swirl, "wraith_sigil_tex", new Color(0.86f, 0.6f, 1f, 0.95f), radius * 2.6f, false);

                    var ring = new GameObject("ring");
                    ring.transform.SetParent(good.transform, false);
                    ring.transform.localPosition = Vector3.up * 0.04f;
                    ring.AddComponent<Spin>().DegPerSec = -25f;
                    SymbolQuad(ring, "wraith_ring_tex", new Color(0.62f, 0.35f, 0.95f, 0.55f), radius * 3.4f, false);

                    // These emitters are children of swirl, so their transforms turn with its
                    // spin.
                    Particles(swirl, "mat_smoke", wraithSmoke, N(24f), 0, 1f, 0.4f, 1.2f, radius,
                        false, false, false, onSphere: true);
                    Particles(swirl, "mat_glow", wraithMagenta, 30f, 0, 0.5f, 0.2f, 0.45f, radius,
                        false, false, false, onSphere: true);
                    Particles(good, "mat_glow", wraithViolet, 18f, 0, 0.8f, 1.2f, 0.8f, radius * 0.6f,
                        false, false, true);
                    Particles(good, "mat_spark", wraithLilac, 20f, 0, 0.6f, 1.8f, 0.04f, radius * 0.6f,
                        false, false, true);
                    Symbols(good, "wraith_suits_tex", 1, wraithLilac, 4f, 0, 1.4f, 0.8f, 0.28f, radius * 0.8f, false, true);
                    // The light sits 0.6 above the marker, and a Flicker is added to the light's
                    // own GameObject.
                    Light(good, wraithViolet, radius * 3f, 1.5f, Vector3.up * 0.6f).gameObject.AddComponent<Flicker>();

                    // The blocked state reuses the ring texture at the sigil's 2.6 × radius size,
                    // tinted with wraithBad.
                    SymbolQuad(bad, "wraith_ring_tex", wraithBad, radius * 2.6f, false);
                    Particles(bad, "mat_smoke", new Color(0.9f, 0.3f, 0.35f, 0.6f), 12f, 0, 0.8f, 0.3f, 0.8f, radius,
                        false, false, false, onSphere: true);
                    // Only the blocked set starts hidden, so a fresh marker shows the valid target
                    // until it is switched.
                    bad.SetActive(false);

                    // MindMarker is added only after both child sets exist.
                    root.AddComponent<MindMarker>();
                    return root;
                }
                case "travel":
                {
                    // This root takes follow, so the travel effect can move with a transform; the
                    // aim marker above passes null instead.
                    var root = Root(at, 0f, follow);
                    Particles(root, "mat_smoke", wraithSmoke, N(48f), 0, 0.7f, 0.6f, 1.5f, 0.5f, true);
                    Particles(root, "mat_smoke", wraithSmokeDark, N(22f), 0, 0.9f, 0.4f, 1.9f, 0.4f, true);
                    Quad(root, Glow("fx_glow", wraithLilac), 1.6f, 1.6f, 1f, Face.Camera, 0f, 0.08f, 0.3f,
                         Vector3.zero, 0f, 0f, true);
                    Particles(root, "mat_glow", wraithViolet, N(26f), 0, 0.5f, 0.4f, 1.05f, 0.4f, true);
                    Particles(root, "mat_spark", wraithMagenta, N(30f), 0, 0.4f, 2f, 0.05f, 0.4f, true);
                    // Four symbol emitters use indices 0 to 3; the even ones are lilac and the odd
                    // ones magenta.
                    for (int i = 0; i < 4; i++)
                        Symbols(root, "wraith_suits_tex", i, i % 2 == 0 ? wraithLilac : wraithMagenta,
                            10f, 0, 0.6f, 1f, 0.35f, 0.5f, true);

                    // The decks spin off her and follow.
                    var spin = new GameObject("whirl");
                    spin.transform.SetParent(root.transform, false);
                    // At 540 degrees per second the whirl makes one and a half turns each second
                    // and carries all five cards with it.
                    spin.AddComponent<Spin>().DegPerSec = 540f;
                    for (int i = 0; i < 5; i++)
                    {
                        var k = new GameObject("card");
                        k.transform.SetParent(spin.transform, false);
                        // Cards sit 72 degrees apart on a 0.8 circle. For i = 1 the angle is 72
                        // degrees and the position is about (0.25, ±0.3, 0.76). Even indices sit
                        // 0.3 up and odd ones 0.3 down, so with five cards, cards 0 and 4 are
                        // neighbours at the same height.
                        float a = i * Mathf.PI * 2f / 5f;
                        k.transform.localPosition = new Vector3(Mathf.Cos(a) * 0.8f,
                            i % 2 == 0 ? 0.3f : -0.3f, Mathf.Sin(a) * 0.8f);
                        // If the prop cannot be built, the holder object is still made and still
                        // gets its Tumble, only without a card model. A built card is scaled to
                        // 3.5 × ModelBuilder.GlobalScale.
                        var card = PropModels.Build("wraith_card_prop");
                        if (card != null)
                        {
                            card.Root.transform.SetParent(k.transform, false);
                            card.Root.transform.localScale = Vector3.one * ModelBuilder.GlobalScale * 3.5f;
                        }
                        // Spins on its own axis too, so a card shows its wide face half the time
                        // instead of always its edge.
                        k.AddComponent<Tumble>().DegPerSec = 600f + i * 60f;
                    }
                    // One trail follows the root and one follows the spinning whirl, with
                    // different colour, size and time.
                    Trail(root, wraithViolet, 0.9f, 0.4f);
                    Trail(spin, wraithLilac, 0.12f, 0.25f);
                    Light(root, wraithViolet, 6f, 2f, Vector3.zero).gameObject.AddComponent<Flicker>();
                    return root;
                }
                case "end":
                case "hit":
                {
                    // End and hit share one look. Hit adds more smoke (26 instead of 20) and more
                    // suits (16 instead of 12), plus a camera shake. Nothing is parented, so null
                    // is returned.
                    bool hit = moment == "hit";
                    PurpleSmoke(at + Vector3.up * 0.8f, 1.5f, hit ? 26 : 20, 1.2f, 2.5f, 0.7f, true);
                    Burst(at, "mat_smoke", wraithSmoke, 14, 1f, radius * 2.5f, 1.1f, 0.4f, true, false, 0f);
                    Burst(at + Vector3.up, "mat_spark", wraithLilac, 30, 0.6f, 5f, 0.06f, 0.5f, false, true, 0f);
                    Burst(at + Vector3.up, "mat_glow", wraithMagenta, 3, 0.25f, 0f, 2.6f, 0.2f, false, false, 0f);
                    SuitScatter(at + Vector3.up, hit ? 16 : 12, 4f, 0.4f, 0.5f);
                    SymbolPulse(at + Vector3.up * 0.1f, "wraith_sigil_tex",
                        new Color(0.86f, 0.6f, 1f, 1f), radius * 1.5f, radius * 4.5f, 0.5f, false);
                    Ring(at + Vector3.up * 0.15f, wraithViolet, 0.4f, radius * 2.5f, 0.45f, 0.35f, false);
                    Flash(at + Vector3.up, wraithViolet, 8f, 0.4f, 6f);
                    if (hit) Shake(at, 12f, 0.6f, 0.2f);
                    return null;
                }
                default:
                    return null;
            }
        }

        //   The ghost. Its own mesh copies — nothing animated on the live body is disturbed.
        public static GameObject MindGhost(CharacterBody body)
        {
            // Unity's overloaded bool test also treats destroyed objects as missing. Without a
            // body, a model locator and a model transform there is no ghost.
            var src = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            if (!src) return null;

            // The material is built once and shared by every ghost and every slot. If the sheet
            // has no mat_ghost, a violet mat_shell material is used instead.
            if (!ghostMat)
                ghostMat = Sheet.Effect("mat_ghost") != null ? Remapped("mat_ghost", wraithMagenta, true) : Mat("mat_shell", wraithViolet);

            var root = new GameObject("WraithGhost");

            // Bake the avatar as it happens to be standing, not its bind pose.
            var pose = new GameObject("pose");
            pose.transform.SetParent(root.transform, false);
            var feet  = body.footPosition;
            // The basis undoes the body's horizontal facing, so every baked piece is stored as if
            // the body faced +Z. Example: facing +X, a part 1 unit ahead of the feet at offset
            // (1,0,0) becomes local (0,0,1).
            var basis = Quaternion.Inverse(Quaternion.LookRotation(Flat(body.transform.forward)));

            foreach (var smr in src.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                // Disabled renderers, renderers on inactive objects and renderers without a mesh
                // are skipped, so hidden parts don't appear in the ghost.
                if (!smr.enabled || !smr.gameObject.activeInHierarchy || !smr.sharedMesh) continue;

                var m = new Mesh();
                // BakeMesh copies the renderer's current deformed pose into a new Mesh owned by
                // this ghost, so later animation of the live body does not change it.
                smr.BakeMesh(m);

                var go = new GameObject("ghost_" + smr.name);
                go.transform.SetParent(pose.transform, false);
                // Offsets are taken from the feet, so the pose object's origin stands where the
                // body's feet were.
                go.transform.localPosition = basis * (smr.transform.position - feet);
                go.transform.localRotation = basis * smr.transform.rotation;
                go.transform.localScale    = smr.transform.lossyScale;

                go.AddComponent<MeshFilter>().sharedMesh = m;
                var rend = go.AddComponent<MeshRenderer>();

                // One ghost material per surface of the body.
                var mats = new Material[Mathf.Max(1, smr.sharedMaterials.Length)];
                for (int i = 0; i < mats.Length; i++) mats[i] = ghostMat;
                rend.sharedMaterials = mats;
                // Shadows are turned off both ways on each baked piece.
                rend.shadowCastingMode = ShadowCastingMode.Off;
                rend.receiveShadows    = false;
                go.AddComponent<GhostMesh>();
            }

            // These emitters sit on the root, not on pose, so they stay outside the baked-piece
            // hierarchy.
            Particles(root, "mat_glow",  wraithViolet, 14, 0, 0.7f, 0.6f, 0.7f, 0.4f, false, false, true);
            Particles(root, "mat_smoke", wraithSmoke, 10, 0, 1.1f, 0.5f, 0.8f, 0.4f, false, false, true);
            Symbols(root, "wraith_suits_tex", 3, wraithMagenta, 3f, 0, 1.2f, 0.7f, 0.25f, 0.5f, false, true);

            root.AddComponent<GhostBob>();
            return root;
        }

        /// <summary>
        /// A facing that is nearly vertical has a horizontal length of 0.01 or less. In that case
        /// Vector3.forward is returned, so LookRotation never gets a zero vector. Example: (0,1,0)
        /// flattens to zero and comes back as forward.
        /// </summary>
        static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward; }

        static GameObject WraithFullAuto(string moment, Vector3 at, float radius, Transform follow)
        {
            switch (moment)
            {
                case "cast":
                {
                    // The cast root passes 2 for the value that Tk's loop and wave roots fill with
                    // radius, and it follows the given transform.
                    var root = Root(at, 2f, follow);
                    Particles(root, "mat_smoke", wraithSmoke, 0, 26, 1.1f, 3f, 1.1f, radius + 0.3f,
                        false, false, false, onSphere: true);
                    Particles(root, "mat_smoke", wraithSmokeDark, 0, 12, 1.3f, 1.5f, 1.4f, radius,
                        false, false, true);
                    Particles(root, "mat_spark", wraithLilac, 0, 35, 0.6f, 5f, 0.05f, radius,
                        false, false, true);
                    // The glow quad is 1.65 wide (0.3 × 5.5) and 3.75 tall, and it faces the
                    // camera.
                    Quad(root, Glow("fx_glow", wraithMagenta), 0.3f * 5.5f, 3.75f, 0.3f, Face.Camera,
                         0f, 0.1f, 0.3f, Vector3.zero, 0f, 0f, false);
                    // The ring pulse is placed 0.85 below the cast point and the expanding ring
                    // 0.6 below, so both sit under the staff and not at its height.
                    SymbolPulse(at - Vector3.up * 0.85f, "wraith_ring_tex",
                        new Color(0.75f, 0.45f, 1f, 0.9f), 1f, 6f, 0.6f, false);
                    // Cards in the air around the staff.
                    SuitScatter(at, 12, 3.5f, 0.35f, radius);
                    Ring(at - Vector3.up * 0.6f, wraithViolet, 0.5f, 4f, 0.45f, 0.4f, false);
                    Flash(at, wraithViolet, 7f, 0.4f, 5f);
                    return root;
                }
                case "loop":
                {
                    // The loop root takes follow, so the whole spiral can move with the caster.
                    var loop = Root(at, 0, follow);
                    Particles(loop, "mat_smoke", wraithSmoke, 30, 0, 0.8f, 0.8f, 0.6f, 0.1f,
                        true, false, true);
                    Particles(loop, "mat_spark", wraithMagenta, 18, 0, 0.3f, 2f, 0.04f, 0f, true);
                    Particles(loop, "mat_glow", wraithViolet, 25, 0, 0.4f, 0.5f, 0.6f, 0f, true);
                    // Opposite arms of suit symbols.
                    var spin = new GameObject("spiral");
                    spin.transform.SetParent(loop.transform, false);
                    // At 420 degrees per second the spiral turns both arms about the root's up
                    // axis.
                    spin.AddComponent<Spin>().DegPerSec = 420f;
                    var arm = new GameObject("arm");
                    arm.transform.SetParent(spin.transform, false);
                    // The arms sit at +0.28 and -0.28 on X, opposite each other. They emit symbol
                    // indices 0 and 2 in lilac and magenta.
                    arm.transform.localPosition = new Vector3(0.28f, 0, 0);
                    Symbols(arm, "wraith_suits_tex", 0, wraithLilac, 14, 0, 0.45f, 0.2f, 0.16f, 0f, true);
                    var arm2 = new GameObject("arm2");
                    arm2.transform.SetParent(spin.transform, false);
                    arm2.transform.localPosition = new Vector3(-0.28f, 0, 0);
                    Symbols(arm2, "wraith_suits_tex", 2, wraithMagenta, 14, 0, 0.45f, 0.2f, 0.16f, 0f, true);
                    Light(loop, wraithViolet, 3f, 1f, Vector3.zero).gameObject.AddComponent<Flicker>();
                    return loop;
                }
                default:
                    return null;
            }
        }

        static GameObject WraithTk(string moment, Vector3 at, float radius, Transform follow, Vector3? to)
        {
            switch (moment)
            {
                case "cast":
                {
                    // Channel ring at the feet.
                    Ring(at + Vector3.up * 0.3f, wraithViolet, 1f, radius, 0.7f, 1.2f, false);
                    Ring(at + Vector3.up * 1.2f, wraithMagenta, 0.5f, radius * 0.8f, 0.9f, 0.6f, false);
                    SymbolPulse(at + Vector3.up * 0.15f, "wraith_ring_tex",
                        new Color(0.7f, 0.4f, 1f, 0.8f), 2f, radius * 2f, 0.8f, false);
                    SymbolPulse(at + Vector3.up * 0.2f, "wraith_sigil_tex",
                        new Color(0.86f, 0.6f, 1f, 1f), 1f, radius * 0.7f, 0.7f, false);
                    Burst(at, "mat_smoke", wraithSmoke, 40, 1.4f, radius * 0.9f,
                        2.6f, 1f, gravity: true);
                    Burst(at, "mat_smoke", wraithSmokeDark, 16, 1.6f, radius * 0.5f, 3.2f, 1f, gravity: true);
                    PurpleSmoke(at + Vector3.up, 1.6f, 18, 1.4f, 2f, 0.8f, true);
                    // A spark zap lifting off the staff.
                    Burst(at + Vector3.up, "mat_spark", wraithLilac, 60, 0.9f, 12f, 0.07f, 0.6f, false, true);
                    Flash(at + Vector3.up * 1.5f, wraithViolet, radius * 0.6f, 0.6f, 7f);
                    // Both the shake and the flash size scale with radius, so a wider channel hits
                    // harder.
                    Shake(at, radius, 1.2f, sec: 0.4f);
                    return null;
                }
                case "loop":
                {
                    // Unlike the full-auto loop, this root gets radius and the follow transform.
                    var loop = Root(at, radius, follow);
                    Particles(loop, "mat_smoke", wraithSmoke, N(26f), 0, 1.1f, 1.2f, 1.9f, 1f, true);
                    Particles(loop, "mat_smoke", wraithSmokeDark, 20f, 0, 1.3f, 1.5f, 2.2f, 0.8f,
                        true, false, false, true);
                    Particles(loop, "mat_glow", wraithViolet, N(16f), 0, 0.6f, 0.6f, 1.7f, 0.9f, true);
                    Particles(loop, "mat_glow", wraithMagenta, 12f, 0, 0.3f, 0.3f, 2.2f, 0.4f, false);
                    Particles(loop, "mat_spark", wraithLilac, 25f, 0, 0.5f, 1.5f, 0.05f, 0.8f, true);

                    var eye = new GameObject("eye");
                    eye.transform.SetParent(loop.transform, false);
                    // The eye symbol floats 2.2 above the loop origin, and the ring under it sits
                    // 1 below, turning at 90 degrees per second.
                    eye.transform.localPosition = Vector3.up * 2.2f;
                    SymbolQuad(eye, "wraith_eye_tex", new Color(0.9f, 0.65f, 1f, 0.95f), 0.9f, true);

                    var under = new GameObject("under");
                    under.transform.SetParent(loop.transform, false);
                    under.transform.localPosition = Vector3.down * 1f;
                    under.AddComponent<Spin>().DegPerSec = 90f;
                    SymbolQuad(under, "wraith_ring_tex", new Color(0.7f, 0.4f, 1f, 0.7f), 3f, false);

                    // The beam is built only when a target is given. Its end is written as the
                    // offset to the target, and the target point is also handed to TkBeam.
                    if (to.HasValue)
                    {
                        var beam = Line(loop.transform, wraithMagenta, 0.18f, Vector3.zero, to.Value - at, "mat_tracer");
                        beam.useWorldSpace = true;
                        loop.AddComponent<TkBeam>().Init(beam, to.Value);
                    }
                    Light(loop, wraithViolet, 4f, 1.5f, Vector3.up * 0.5f).gameObject.AddComponent<Flicker>();
                    return loop;
                }
                case "wave":
                {
                    var root = Root(at, radius, follow);
                    Trail(root, wraithViolet, time: 0.5f, width: 0.35f);
                    Particles(root, "mat_smoke", wraithSmoke, N(38f), 0, 0.9f, 0.3f, 1.7f, 0.5f, true);
                    Particles(root, "mat_glow", wraithViolet, N(22f), 0, 0.4f, 0.2f, 1.25f, 0.4f, true);
                    Particles(root, "mat_spark", wraithMagenta, 30, 0, 0.3f, 1f, 0.05f, 0.4f, true);
                    // The violet suit symbols riding the wake.
                    Symbols(root, "wraith_suits_tex", 3, wraithLilac, 12, 0, 0.6f, 0.5f, 0.35f, 0.5f, true);
                    return root;
                }
                case "trigger":    // cast beam
                {
                    // With no target, the beam runs 20 units along world +Z from the cast point.
                    var end = to ?? at + Vector3.forward * 20f;
                    var root = Root(at, 0.4f, null);
                    // The width curve goes from 1 to 0, so the beam tapers from the caster down to
                    // a point at its end.
                    Line(root.transform, wraithMagenta, 0.5f, Vector3.zero, end - at, "mat_tracer").widthCurve =
                        new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 0));
                    // FadeLine gets a 0.35 life. The root is still not returned, so the caller
                    // holds no handle to it.
                    root.AddComponent<FadeLine>().Life = 0.35f;
                    PurpleSmoke(at, 1f, 10, 0.8f, 3f, 0.3f, true);
                    SuitScatter(at, 8, 5f, 0.35f, 0.3f);
                    return null;
                }
                case "hit":
                case "slam":
                {
                    // A slam scales everything by 1.6. Counts are cut down to whole numbers: 16 ×
                    // 1.6 gives 25 smoke, 10 × 1.6 gives 16, 30 × 1.6 gives 48 sparks and 8 × 1.6
                    // gives 12 suits.
                    float f = moment == "slam" ? 1.6f : 1f;
                    PurpleSmoke(at + Vector3.up * 0.5f, 1.8f * f, (int)(16 * f), 1.2f, 3f * f, radius * 0.4f, true);
                    Burst(at, "mat_smoke", wraithSmoke, (int)(10 * f), 0.9f, radius * 2f, 1.2f * f, 0.4f, gravity: true);
                    Burst(at, "mat_spark", wraithLilac, (int)(30 * f), 0.7f, 9f * f, 0.07f, 0.3f, false, true, 1.5f);
                    // Decks flung out.
                    SuitScatter(at + Vector3.up * 0.5f, (int)(8 * f), 4f * f, 0.4f, 0.4f);
                    Ring(at + Vector3.up * 0.2f, wraithViolet, 0.4f, radius * 2f * f, 0.4f, 0.6f, false);
                    Flash(at + Vector3.up, wraithViolet, 8f * f, 0.35f, 6f * f);
                    // The shake always passes 25 and 0.3 and scales only its middle value: 1.2 for
                    // a hit and 1.92 for a slam.
                    Shake(at, 25f, 1.2f * f, 0.3f);
                    return null;
                }
                default:
                    return null;
            }
        }
    }
}
