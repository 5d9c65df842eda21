/*
 * Builds the visual effects for Paige's abilities from particles, quads, lights and recolored
 * materials. The Paige switch picks a handler from the id, and each handler then switches on the
 * moment string. Persistent moments return a root GameObject. One-shot moments spawn their pieces
 * and return null. Materials and keyed textures are built lazily and kept in static caches keyed
 * by texture, by id plus tint, or by id. WarmHeroFx fills those caches at load.
 */
using System;
using System.Diagnostics;
using System.IO;
using DeadlockOfRain.Sheets;
using UnityEngine;
using UnityEngine.Rendering;

namespace DeadlockOfRain;

// Paige's effects: her gun and Bookwyrm Battle, plus the ghost, spirit and texture materials
// they share. Ids starting "paige_" are dispatched here.
public static partial class Vfx
{
    /// <summary>
    /// Maps each paige_ id to its handler, and any other id yields null. The handler decides from
    /// moment whether a rig comes back.
    /// </summary>
    static GameObject Paige(string id, string moment, Vector3 at, float radius, Transform follow,
        Vector3? to, float angle, float life) => id switch
    {
        "paige_gun" => PaigeGun(moment, at, follow, to),
        "paige_bookwyrm" => PaigeWyrmFx(moment, at, radius, follow, to, life),
        "paige_read" => PaigeReadFx(moment, at, radius, follow, life),
        "paige_knights" => PaigeKnightsFx(moment, at, radius, follow, to),
        "paige_plot_armor" => PaigePlotArmor(moment, at, follow),
        _ => null
    };

    // Shared ghost trim material: the mat_ghost remap when that effect exists, else a tinted shell.
    static Material PaigeGhostMat()
    {
        // Unity's bool check fails for a destroyed material as well as null, so a destroyed cache
        // entry is rebuilt on the next call.
        if (paigeGhostMat) return paigeGhostMat;
        paigeGhostMat = Sheet.Effect("mat_ghost") != null
            ? Remapped("mat_ghost", paigeGhost, true)
            : Mat("mat_shell", paigeGhost);
        return paigeGhostMat;
    }

    // Body material for spirit art: a translucent green-tinted sprite material per texture.
    // Textureless stand-ins get a flat see-through tint.
    static Material PaigeSpiritMat(Texture tex)
    {
        // The alpha of 0.42 makes the body see-through. Both branches share this tint, so textured
        // and plain bodies match.
        var tint = new Color(0.42f, 1f, 0.62f, 0.42f);
        if (!tex)
        {
            // Queue 3000 is Unity's transparent queue, so spirit bodies draw after opaque
            // geometry.
            if (!spiritPlain) spiritPlain = new Material(SpriteShader()) { color = tint, renderQueue = 3000 };
            return spiritPlain;
        }
        // A cached entry is reused only while the material still exists. A destroyed one falls
        // through and is replaced under the same texture key.
        if (spiritMats.TryGetValue(tex, out var m) && m) return m;
        m = new Material(SpriteShader()) { mainTexture = tex, color = tint, renderQueue = 3000 };
        spiritMats[tex] = m;
        return m;
    }

    // Keyed paige_* texture as a sprite material, cached per texture and tint.
    static Material PaigeTexMat(string texId, Color tint)
    {
        // The key joins the id with the RGBA hex of the tint, so one texture in two tints gets two
        // materials.
        string key = texId + "|" + ColorUtility.ToHtmlStringRGBA(tint);
        // A missing texture is cached as null too, so later calls return null at once instead of
        // looking it up again.
        if (paigeTexMats.TryGetValue(key, out var cached)) return cached;
        var tex = PaigeAlphaTex(texId);
        if (tex)
            cached = new Material(SpriteShader())
                { mainTexture = tex, color = tint, renderQueue = 3100 };
        paigeTexMats[key] = cached;
        return cached;
    }

    // Luminance key: black pixels turn transparent, the rest are brightened to full value and
    // their alpha scaled by the source brightness. On failure the source texture is used as is.
    static Texture2D PaigeAlphaTex(string texId)
    {
        // The cache holds whatever the first call produced: the keyed copy, the unmodified source
        // after an exception, or null when there was no source.
        if (paigeAlphaTex.TryGetValue(texId, out var cached)) return cached;
        var eff = Sheet.Effect(texId);
        var src = eff != null ? DeadlockCache.Image(eff.Addressable) : null;
        Texture2D tex = null;
        if (src)
            try
            {
                var px = src.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    var c = px[i];
                    // Brightness is the largest channel. Dividing each channel by it scales colors
                    // to full value while keeping their ratios.
                    int m = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                    if (m == 0) { px[i] = new(0, 0, 0, 0); continue; }
                    // The arithmetic is in int, so c.r * 255 cannot overflow a byte. For example,
                    // (100, 50, 0, 255) has m = 100 and becomes (255, 127, 0, 100), so a dim pixel
                    // keeps its hue and becomes partly transparent.
                    px[i] = new((byte)(c.r * 255 / m), (byte)(c.g * 255 / m), (byte)(c.b * 255 / m),
                        (byte)(m * c.a / 255));
                }
                tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true)
                    { wrapMode = TextureWrapMode.Clamp, name = src.name + "_alpha" };
                tex.SetPixels32(px);
                // Mipmaps are regenerated from the new pixels. The CPU copy is released
                // afterwards, so this texture can't be read back with GetPixels32.
                tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            }
            catch (Exception e) { Log.Warn($"paige texture {texId}: {e.Message}"); tex = src; }
        paigeAlphaTex[texId] = tex;
        return tex;
    }

    // Warm-load: builds prop models and Paige's keyed textures and materials once at load,
    // so their first use in play doesn't pay for it.
    static void WarmHeroFx()
    {
        // The stopwatch only feeds the timing in the final log line.
        var sw = Stopwatch.StartNew();
        int built = 0, textures = 0;
        string root = DeadlockCache.Dir;
        // Each check needs the cache directory and the subfolder to exist, so a missing cache
        // makes warming a no-op for both props and textures.
        bool Has(string sub) => root != null && Directory.Exists(Path.Combine(root, sub));
        // Build each prop model once, then free its meshes and root.
        foreach (var e in EffectRow.All)
            try
            {
                // Models are built and then thrown away. Only the first-build cost is paid here,
                // and the meshes are destroyed so the warm leaves no objects behind.
                if (e.Kind == "prop" && Has(Path.Combine("props", e.Id)))
                {
                    var model = PropModels.Build(e.Id);
                    // A row whose build returns null is skipped uncounted.
                    if (model == null) continue;
                    foreach (var f in model.Root.GetComponentsInChildren<MeshFilter>(true))
                        if (f.sharedMesh) UnityEngine.Object.Destroy(f.sharedMesh);
                    UnityEngine.Object.Destroy(model.Root);
                    built++;
                }
                else if (e.Kind == "texture" && e.Id.StartsWith("paige_")
                    && Has(Path.Combine("heroes", "paige")) && PaigeAlphaTex(e.Id))
                    textures++;
            }
            catch (Exception ex) { Log.Warn($"warm {e.Id}: {ex.Message}"); }
        // The ghost material is warmed only when the Paige hero folder is present.
        if (Has(Path.Combine("heroes", "paige"))) PaigeGhostMat();
        // Warm the mat_lightning recolors used in play.
        if (Sheet.Effect("mat_lightning") != null)
            foreach (var c in new[] { paigeGhost, paigePale, victorBolt, victorArc, victorField,
                victorViolet, victorRed, Color.white })
                Remapped("mat_lightning", c, false);
        // The counts cover only successful builds and keyed textures.
        Log.Info($"effects warmed: {built} prop models, {textures} textures in {sw.ElapsedMilliseconds} ms");
    }

    /// <summary>
    /// Returns null when the keyed texture is unavailable, and callers must check for it. The
    /// collider is removed so the quad can't block physics or raycasts. A billboard quad turns
    /// toward the camera; the other kind lies flat on the ground.
    /// </summary>
    static GameObject PaigeQuad(GameObject parent, string texId, Color c, float size, bool billboard = false)
    {
        var mat = PaigeTexMat(texId, c);
        if (!mat) return null;
        var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
        UnityEngine.Object.Destroy(q.GetComponent<Collider>());
        q.name = "paige_" + texId;
        q.transform.SetParent(parent.transform, false);
        q.transform.localScale = Vector3.one * size;
        if (billboard) q.AddComponent<FaceCamera>();
        else q.transform.localRotation = Quaternion.Euler(90f, 0, 0);  // ground-laid, facing up
        var r = q.GetComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        return q;
    }

    // ---------------------------------------------------------- spectral ghosts
    // A ghost of a prop model: spirit body plus ghost trim, an optional looping clip, a light,
    // and optionally a mist with rising letters.
    static GameObject PaigeGhostProp(string propId, Vector3 at, Quaternion rot, float scale,
        string clip = null, float rate = 1f, bool mist = true)
    {
        // The root carries the world rotation. The model is parented locally, so its scale and
        // animation play in the root's frame.
        var root = Root(at);
        root.transform.rotation = rot;
        var model = PropModels.Build(propId);
        if (model != null)
        {
            model.Root.transform.SetParent(root.transform, false);
            model.Root.transform.localScale = Vector3.one * scale;
            var ghostMat = PaigeGhostMat();
            // Spirit body from each renderer's own texture, plus the shared trim.
            foreach (var r in model.Root.GetComponentsInChildren<Renderer>(true))
            {
                // The renderer's own texture is read before its materials are replaced. Afterwards
                // the first material slot holds the spirit body.
                Texture tex = r.sharedMaterial ? r.sharedMaterial.mainTexture : null;
                r.sharedMaterials = new[] { PaigeSpiritMat(tex), ghostMat };
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            if (model.Anim && clip != null)
            {
                string play = null;
                // Every state loops at the given rate. The first state whose name contains clip is
                // played.
                foreach (AnimationState s in model.Anim)
                {
                    s.wrapMode = WrapMode.Loop;
                    s.speed = rate;
                    if (play == null && s.name.Contains(clip)) play = s.name;
                }
                if (play != null) model.Anim.Play(play);
            }
            // The model's meshes are tied to this ghost's lifetime through the cleanup component.
            model.Root.AddComponent<PropMeshCleanup>();  // sharedMesh meshes die with the ghost
        }
        else Particles(root, "mat_glow", paigeGhost, 20f, 0, 0.4f, 0.2f, 1.6f * scale, 0.4f * scale, false);
        // Light range grows with scale: 7 at scale 1, 25.2 at the dragon's 3.6.
        Light(root, paigeGhost, 7f * scale, 1.6f, Vector3.up * 1.2f * scale).gameObject.AddComponent<Flicker>();
        if (mist)
        {
            // Rate and letter size follow the square root of scale, while the spread grows
            // linearly. At scale 4 that is 36 mist particles per second, letter size 0.56 and
            // spread 2.8.
            float s2 = Mathf.Sqrt(scale);
            Particles(root, "mat_glow", paigeMist, 18f * s2, 0, 0.8f, 0.4f, 0.9f * s2, 0.7f * scale, true);
            PaigeLetters(root, paigePale, 5f * s2, 0, 1f, 0.6f, 0.28f * s2, 0.8f * scale, true, true, 0f);
        }
        return root;
    }

    // Drifting letters: glow particles that, when the text atlas is available, show a random
    // tile of its 2x2 sheet and sway as they move.
    static ParticleSystem PaigeLetters(GameObject parent, Color c, float rate = 0, int count = 0,
        float life = 0.6f, float speed = 1f, float size = 0.3f, float shapeRadius = 0,
        bool world = false, bool upward = false, float gravity = 0,
        float? spin = null, float popLife = 0f, float? radius = null, bool? rise = null, bool pop = false)
    {
        // Other names the callers use: radius for shapeRadius, rise for upward. Popping letters
        // each last popLife; spin is each letter's own turn in degrees per second.
        if (pop) life = popLife;
        // The aliases override the base parameters only when the caller passes them.
        shapeRadius = radius ?? shapeRadius; upward = rise ?? upward;
        var ps = Particles(parent, "mat_glow", c, rate, count, life, speed, size, shapeRadius,
            world, upward: upward, gravity: gravity);
        // Without the text atlas the system stays plain glow particles with no tiles or rotation.
        var atlasMat = SymbolMat("paige_text_tex", Color.white);
        if (atlasMat)
        {
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = atlasMat;
            var tsa = ps.textureSheetAnimation;
            tsa.enabled = true;
            tsa.numTilesX = 2; tsa.numTilesY = 2;
            tsa.animation = ParticleSystemAnimationType.WholeSheet;
            tsa.frameOverTime = new ParticleSystem.MinMaxCurve(0f);           // no animation
            // startFrame is normalized over the four tiles. Capping it at 0.999 keeps the pick
            // inside tiles 0 to 3, so it can't land one past the last tile.
            tsa.startFrame = new ParticleSystem.MinMaxCurve(0f, 0.999f);      // random tile
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            // Rotation over lifetime takes radians, so 90 degrees per second becomes about 1.57.
            // Without spin each letter turns at a random rate up to 2 radians per second either
            // way.
            rot.z = spin.HasValue ? new ParticleSystem.MinMaxCurve(spin.Value * Mathf.Deg2Rad)
                : new ParticleSystem.MinMaxCurve(-2f, 2f);                  // radians, each way
        }
        return ps;
    }

    /// <summary>
    /// Fires count letters in world space from a standalone root at the hit point, so the burst
    /// stays in place even if the target moves.
    /// </summary>
    static void PaigeLetterBurst(Vector3 at, Color c, int count, float life, float speed, float size, float shapeRadius = 0.2f, bool upward = false)
    {
        // The root is given 0.2 s more than the letters' life.
        var rig = Root(at, life + 0.2f);
        PaigeLetters(rig, c, count: count, life: life, speed: speed, size: size,
            shapeRadius: shapeRadius, world: true, upward: upward);
    }

    // One-shot flare: a glow quad, rising letters, sparks and a light flash.
    static void PaigeBookFlare(Vector3 at, Transform follow, float size = 1)
    {
        var rig = Root(at, 1.2f, follow);
        // Both quad sizes scale with size. At size 1.2 they are about 0.73 and 1.65.
        Quad(rig, Glow("fx_glow", paigeGhost), 1.1f * size * 0.55f, 1.1f * size * 1.25f, 0.35f,
            Face.Camera);
        // The letter count is truncated, so size 1.2 gives 12 letters.
        PaigeLetters(rig, paigePale, count: (int)(10 * size), life: 0.9f, speed: 2.2f, size: 0.22f,
            shapeRadius: 0.2f, world: true, upward: true);
        Particles(rig, "mat_spark", paigePale, 0f, 8, 0.4f, 4f, 0.04f, 0f, true, false, false, false, 0f, 2f);
        Flash(at, paigeGhost, 5f * size, 0.25f, 3f);
    }

    // A marker painted on the ground: the art quad lying flat, pulsing over its life.
    static GameObject PaigeGroundGraphic(Vector3 at, string texId, Color c, float size, float life, float yawDeg)
    {
        // The 0.06 lift keeps the flat quad just above the ground surface. The root is given 0.1 s
        // beyond the pulse's life.
        var root = Root(at + Vector3.up * 0.06f, life + 0.1f);
        root.transform.rotation = Quaternion.Euler(0, yawDeg, 0);
        var art = PaigeQuad(root, texId, c, size, false);
        // Without art the empty root is destroyed at once and the caller gets null.
        if (!art) { UnityEngine.Object.Destroy(root); return null; }
        var pulse = art.AddComponent<QuadPulse>();
        // The quad grows by 8 percent over life, and the pulse reapplies the caller's tint.
        pulse.From = size; pulse.To = size * 1.08f; pulse.Life = life; pulse.Tint = c;
        return root;
    }

    /// <summary>
    /// loop builds the persistent glow that follows the projectile. muzzle is a short rig of 0.6 s.
    /// hit and impact are free-standing bursts and return null.
    /// </summary>
    static GameObject PaigeGun(string moment, Vector3 at, Transform follow, Vector3? to)
    {
        switch (moment)
        {
            case "loop":
            {
                var rig = Root(at, follow: follow);
                // Two camera-facing glows are stacked, a wide ghost halo and a small pale core,
                // both following the rig.
                Quad(rig, Glow("fx_glow", paigeGhost), 1.1f, 1.1f, 1f, Face.Camera, fadeOut: 0.08f, follow: true);
                Quad(rig, Glow("fx_glow", paigePale), 0.3f, 0.3f, 1f, Face.Camera, fadeOut: 0.08f, follow: true);
                PaigeLetters(rig, paigePale, 22f, life: 0.55f, speed: 0.5f, size: 0.2f, shapeRadius: 0.15f, world: true);
                Particles(rig, "mat_spark", paigeGhost, 20f, 0, 0.25f, 1f, 0.03f, 0.1f, true);
                Trail(rig, paigeGhost, 0.32f, 0.2f);
                Light(rig, paigeGhost, 4f, 1.2f, Vector3.zero);
                return rig;
            }
            case "muzzle":
            {
                var rig = Root(at, 0.6f, follow);
                Quad(rig, Glow("fx_glow", paigeGhost), 0.33f, 0.75f, 0.1f, Face.Camera, fadeOut: 0.1f);
                PaigeLetters(rig, paigePale, count: 3, life: 0.45f, speed: 1.6f, size: 0.18f, world: true, upward: true);
                Flash(at, paigeGhost, 3.5f, 0.08f, 2.2f);
                return rig;
            }
            case "hit":
                PaigeLetterBurst(at, paigePale, 6, 0.55f, 3f, 0.22f);
                Burst(at, "mat_glow", paigeGhost, 1, 0.15f, 0, 1f, 0.2f);
                Burst(at, "mat_spark", paigeGhost, 6, 0.25f, 5f, 0.05f, 0.2f);
                Flash(at, paigeGhost, 3f, 0.1f, 2f);
                return null;
            case "impact":
                Burst(at, "mat_glow", paigeGhost, 1, 0.15f, 0, 0.7f, 0.2f);
                PaigeLetterBurst(at, paigePale, 3, 0.4f, 1.5f, 0.18f);
                return null;
            default:
                return null;
        }
    }

    // --------------------------------------------------------------- Bookwyrm Battle
    static GameObject PaigeWyrmFx(string moment, Vector3 at, float radius, Transform follow,
        Vector3? to, float life)
    {
        switch (moment)
        {
            case "cast":
                PaigeBookFlare(at, follow, 1.2f);                 // lift-off flare
                return null;
            // Aim: a translucent area over the spot, the dragon art laid flat, a streak lane
            // out to the reach and a spinning ring at its end.
            case "aim":
            {
                // life is reused here as the lane length, and 20 applies when it is zero or
                // negative.
                float laneLength = life > 0f ? life : 20f;
                // The direction is flattened to the ground. Below 0.1 units of horizontal length,
                // the check on the next lines falls back to forward.
                var dir = to.HasValue ? to.Value - at : Vector3.forward; dir.y = 0;
                var rig = Root(at, follow: null);
                rig.transform.rotation = Quaternion.LookRotation(dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward);
                var area = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                UnityEngine.Object.Destroy(area.GetComponent<Collider>());
                area.transform.SetParent(rig.transform, false);
                // The sphere's scale is a diameter, so radius times 2 matches the area's radius.
                area.transform.localScale = Vector3.one * radius * 2f;
                area.GetComponent<MeshRenderer>().sharedMaterial = Mat("mat_area",
                    new Color(paigeGhost.r, paigeGhost.g, paigeGhost.b, 0.8f));
                var dragon = new GameObject("dragon");
                dragon.transform.SetParent(rig.transform, false);
                dragon.transform.localPosition = Vector3.up * 0.08f;
                PaigeQuad(dragon, "paige_dragon_tex", new Color(paigeGhost.r, paigeGhost.g, paigeGhost.b, 0.85f),
                    radius * 1.6f, false);
                var lane = new GameObject("lane");
                lane.transform.SetParent(rig.transform, false);
                // The quad is centered at half the length, so it spans from the caster to the
                // reach. With length 20 it runs from z 0 to z 20.
                lane.transform.localPosition = new Vector3(0, 0.07f, laneLength * 0.5f);
                var laneQ = PaigeQuad(lane, "paige_streak_tex", new Color(paigePale.r, paigePale.g, paigePale.b, 0.45f),
                    1f, false);
                // A flat quad's local Y points forward, so the Y scale stretches the lane along
                // the aim. Width is radius * 1.2.
                if (laneQ) laneQ.transform.localScale = new Vector3(radius * 1.2f, laneLength, 1f);
                var endLane = new GameObject("end");
                endLane.transform.SetParent(rig.transform, false);
                // The heights 0.07, 0.08 and 0.09 stack lane, dragon and ring so the flat layers
                // don't overlap in depth.
                endLane.transform.localPosition = new Vector3(0, 0.09f, laneLength);
                endLane.AddComponent<Spin>().DegPerSec = -40f;
                PaigeQuad(endLane, "paige_ring_tex", new Color(paigePale.r, paigePale.g, paigePale.b, 0.7f),
                    radius * 0.9f, false);
                PaigeLetters(rig, paigePale, 6f, life: 0.8f, speed: 0.6f,
                    size: 0.25f, shapeRadius: radius * 0.8f, world: true, upward: true);
                return rig;
            }
            // The dragon lands as a ground graphic facing the cast direction, with a ring and glow.
            case "spawn":
            {
                var dir = to.HasValue ? to.Value - at : Vector3.forward; dir.y = 0;
                // The graphic takes a yaw angle instead of a vector, so only the heading of the
                // flattened direction is used, with 0 when it is too short.
                float spawnYaw = dir.sqrMagnitude > 0.01f ? Quaternion.LookRotation(dir).eulerAngles.y : 0f;
                PaigeGroundGraphic(at, "paige_dragon_tex", new Color(paigeGhost.r, paigeGhost.g, paigeGhost.b, 0.9f),
                    radius * 1.1f, 1.2f, spawnYaw);
                var cast0 = at + Vector3.up * 0.1f;
                Ring(cast0, paigeGhost, 0.5f, radius * 1.4f, 0.6f, 0.25f);
                Burst(at, "mat_glow", paigeGhost, 2, 0.5f, 0f, radius * 1.2f, 0.5f);
                return null;
            }
            // Flight: the ghost dragon flying toward the aim point with fumes, letters and a
            // breath of flame from its mouth.
            case "loop":
            {
                var dir = to.HasValue ? to.Value - at : Vector3.forward; dir.y = 0;
                var q = Quaternion.LookRotation(dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward);
                var rig = Root(at, follow: follow);
                rig.transform.rotation = q;
                // The ghost is built at world coordinates and given its own particles first.
                // SetParent with worldPositionStays then keeps its pose as it joins the following
                // rig.
                var anim = PaigeGhostProp("paige_dragon", at, q, 3.6f, "dragon_fly", 1.2f, mist: false);
                Particles(anim, "mat_glow", new Color(paigeGhost.r, paigeGhost.g, paigeGhost.b, .35f),
                    rate: 25f, count: 0, life: 0.6f, speed: 0.3f, size: 1f, shapeRadius: 1.4f,
                    world: true);
                PaigeLetters(anim, paigePale, rate: 10f, count: 0, life: 0.9f, speed: 0.8f,
                    size: 0.3f, shapeRadius: 1.6f, world: true);
                anim.transform.SetParent(rig.transform, true);
                var tip = new GameObject("breath");
                tip.transform.SetParent(rig.transform, false);
                // The breath sits 3 units ahead of the rig and slightly below it, pitched down 55
                // degrees so the flame angles toward the ground.
                tip.transform.localPosition = new Vector3(0f, -0.3f, 3f);
                tip.transform.localRotation = Quaternion.Euler(55f, 0f, 0f);
                var core = Particles(tip, "mat_fire", paigeFire, 60f, 0, 0.35f, 11f, 0.9f, 0.15f,
                    true, false, false, false, 0f, 0.6f);
                // When FlameMat returns nothing usable, the fire is recolored from mat_fire
                // instead. The same fallback guards the burn particles below.
                if (!FlameMat()) core.GetComponent<ParticleSystemRenderer>().sharedMaterial = Remapped("mat_fire", paigeFire, false);
                var sh = core.shape; sh.shapeType = ParticleSystemShapeType.Cone;
                // A narrow 14 degree cone keeps the fire in a jet. The lick below uses 8 degrees,
                // so it stays inside the fire.
                sh.angle = 14f; sh.radius = 0.15f; sh.rotation = Vector3.zero;
                var lick = Particles(tip, "mat_glow", paigePale, rate: 40f, count: 0, life: 0.25f,
                    speed: 9f, size: 0.5f, shapeRadius: 0.1f, world: true);
                var lickSh = lick.shape; lickSh.shapeType = ParticleSystemShapeType.Cone;
                lickSh.angle = 8f; lickSh.radius = 0.1f; lickSh.rotation = Vector3.zero;
                Light(tip, paigeFire, 8f, 2.2f, Vector3.forward * 2f).gameObject.AddComponent<Flicker>();
                // The cleanup component on the rig holds the ghost, which was created under its
                // own root.
                rig.AddComponent<PaigeChildCleanup>().Child = anim;
                return rig;
            }
            // Burn window: fire, sparks and letters over the area for its life, with a streak
            // graphic on the ground.
            case "burn":
            {
                // life is the burn window, and 3 s applies when none is given.
                float win = life > 0f ? life : 3f;
                // The rig outlives the window by 1.2 s, so particles emitted until StopAfter fires
                // can fade before the rig goes.
                var rig = Root(at + Vector3.up * 0.08f, win + 1.2f, null);
                // Emission scales with radius. At radius 4 that is 24 fire and 24 swell particles
                // per second, 20 sparks and 8 letters.
                var core = Particles(rig, "mat_gas_fire", paigeFire, 6f * radius, 0, 0.9f, 0.3f,
                    1f, radius, true, true);
                if (!FlameMat()) core.GetComponent<ParticleSystemRenderer>().sharedMaterial = Remapped("mat_gas_fire", paigeFire, false);
                var swell = Particles(rig, "mat_fire", paigeFire, 6f * radius, 0, 0.7f, 1.5f,
                    0.8f, radius * 0.8f, true, true);
                if (!FlameMat()) swell.GetComponent<ParticleSystemRenderer>().sharedMaterial = Remapped("mat_fire", paigeFire, false);
                var lick = Particles(rig, "mat_spark", paigePale, 5f * radius, 0, 1f, 2f,
                    0.06f, radius, true, true, false, false, -0.4f);
                PaigeLetters(rig, paigeGhost, rate: 2f * radius, life: 1.2f, speed: 0.8f,
                    size: 0.25f, shapeRadius: radius, world: true, upward: true);
                Light(rig, paigeFire, radius * 2.2f, 1.2f, Vector3.up).gameObject.AddComponent<Flicker>();
                rig.AddComponent<StopAfter>().After = win;
                var fwd = to.HasValue ? to.Value - at : Vector3.forward; fwd.y = 0;
                // The streak graphic pulses for the same window and faces the flattened cast
                // direction, with yaw 0 when that direction is too short.
                PaigeGroundGraphic(at, "paige_streak_tex", new Color(1f, 1f, 1f, .7f), radius * 1.3f, win,
                    fwd.sqrMagnitude > 0.01f ? Quaternion.LookRotation(fwd).eulerAngles.y : 0f);
                return rig;
            }
            case "hit":
                Burst(at, "mat_glow", paigeGhost, 1, 0.2f, 0, 1.4f, 0.2f);
                Burst(at, "mat_spark", paigePale, 10, 0.35f, 6f, 0.05f, 0.2f);
                PaigeLetterBurst(at, paigePale, 5, 0.6f, 2.5f, 0.22f);
                return null;
            case "end":
                Burst(at, "mat_glow", paigeGhost, 2, 0.5f, 0.5f, 2.5f, 0.8f);
                // The end burst is the largest letter spray in this file, 18 letters rising from a
                // 1.2 spread.
                PaigeLetterBurst(at, paigePale, 18, 1.1f, 3f, 0.3f, 1.2f, true);
                Flash(at, paigeGhost, 8f, 0.3f, 2.5f);
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Fixed values that are the same on every read: a rest value of -1.5 and no rotation.
    /// </summary>
    static float SwordRest => -1.5f;
    static Quaternion SwordRot => Quaternion.identity;
}
