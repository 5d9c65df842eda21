/*
 * Builds and animates the client-side visuals of a soul orb from the current SoulOrb.Row. Start
 * attaches two sphere parts (a dark core inside a textured shell), a looping glow particle system
 * and a dark trail, then hands off to the shared Vfx ambient and appear effects. Materials, the
 * mesh and the mesh scale live in static fields, so the first orb's colour and row decide them for
 * every later orb. Update spins both parts in opposite directions and scrolls the shell texture.
 * Once Vanish is called, Update shrinks the whole object away over half a second.
 */
using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DeadlockOfRain.Enemies;

// WP-12 orb looks, separated from the gameplay state (it runs client-side in EVERY spawned orb,
// so it checks nothing network-related). It builds the visible layer programmatically:
// core + shell, two counter-rotating spheres, with the shell carrying a scrolling soul texture,
// plus a particle glow and a dark trail.
public sealed class SoulOrbLook : MonoBehaviour
{
    /// <summary>
    /// Both stay null when Start finds no row, which is why Update null-checks them before
    /// rotating.
    /// </summary>
    Transform core, shell;
    /// <summary>
    /// Static and built once from the first orb's colour, so later orbs with another OrbColor still
    /// reuse these tints.
    /// </summary>
    static Material coreMat, shellMat;
    static Material glowMat;
    static Mesh sphereMesh;
    static Material trailMat;
    /// <summary>
    /// SphereMesh sets this when a model mesh is used, and Part reads it right after calling
    /// SphereMesh, so the order inside Part matters.
    /// </summary>
    static float meshUnit = 1f; // local scale per model size unit
    /// <summary>
    /// Negative means not vanishing; Vanish only starts the clock from -1, so calling it again does
    /// not restart the shrink.
    /// </summary>
    float gone = -1;             // vanish clock after a miss (the orb shrinks away)

    void Start()
    {
        var row = SoulOrb.Row;
        if (row == null) return; // not started yet
        var c = Sheet.Color(row.OrbColor);
        float r = row.Radius;
        // The shell is nearly twice the core's size so it encloses it: with r = 0.5 the core is
        // 0.55 and the shell 1.0 model units before meshUnit.
        core = Part("Core", r * 1.1f, CoreMat(c));
        shell = Part("Shell", r * 2f, ShellMat(row, c));

        // the light: a few soft glow particles in the orb's colour
        var go = new GameObject("Glow");
        go.transform.SetParent(transform, false);
        var ps = go.AddComponent<ParticleSystem>();
        // The system is stopped and cleared before its main module is set up, because Unity does
        // not allow the duration to be changed while a system is playing.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        main.duration = 1f;
        main.startLifetime = 0.6f;
        main.startSpeed = 0f;
        main.startSize = r * 3.6f;
        main.startColor = new Color(c.r * 0.55f, c.g * 0.55f, c.b * 0.55f, 0.55f);
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.maxParticles = 4;
        // Hierarchy scaling makes the glow shrink with the object when Vanish scales it down.
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        var em = ps.emission;
        // At 3 per second with a 0.6 s lifetime, about two glow particles are alive at once, well
        // under the cap of 4.
        em.rateOverTime = 3f;
        var sh = ps.shape;
        sh.enabled = false;
        var colr = ps.colorOverLifetime;
        colr.enabled = true;
        var fade = new Gradient();
        // The alpha pulses from 0.5 up to 1 and back to 0.5 over each particle's life.
        fade.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) }, new[]
        {
            new GradientAlphaKey(0.5f, 0f), new GradientAlphaKey(1f, 0.3f),
            new GradientAlphaKey(0.5f, 1f)
        });
        colr.color = fade;
        if (!glowMat) glowMat = Vfx.Mat("mat_glow", c);
        go.GetComponent<ParticleSystemRenderer>().sharedMaterial = glowMat;

        // the trail - a comet tail trailing behind the spin; dark, so it reads against the sky
        var tr = gameObject.AddComponent<TrailRenderer>();
        tr.time = 1.1f;
        tr.minVertexDistance = 0.05f;
        tr.startWidth = r * 1.3f;
        tr.endWidth = 0f;
        tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        tr.startColor = new Color(0.05f, 0.09f, 0.08f, 0.9f);
        tr.endColor = new Color(0.05f, 0.09f, 0.08f, 0f);
        tr.sharedMaterial = TrailMat();
        ps.Play();

        Vfx.SoulOrbAmbient(gameObject, c, r);
        Vfx.SoulOrbAppear(transform.position, c, r);
    }

    Transform Part(string name, float size, Material m)
    {
        var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
        go.GetComponent<MeshFilter>().sharedMesh = SphereMesh();
        var mr = go.GetComponent<MeshRenderer>();
        mr.sharedMaterial = m;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        go.transform.SetParent(transform, false);
        // Example: for a model 4 units tall meshUnit is 0.25, so a shell of size 1.0 gets a local
        // scale of 0.25 and ends up one unit tall.
        go.transform.localScale = Vector3.one * size * meshUnit;
        return go.transform;
    }

    static Material CoreMat(Color c)
    {
        if (coreMat) return coreMat;
        // WP-16: a copy of the custom template if there is one, otherwise the mat_glow conversion.
        coreMat = ModelBuilder.Template != null
            ? new Material(ModelBuilder.Template)
            : new Material(Vfx.Mat("mat_glow", c));
        coreMat.name = "matDeadlockSoulOrbCore";
        foreach (var kw in coreMat.shaderKeywords)
            if (kw.Contains("LIMB") || kw.Contains("SPLATMAP") || kw.Contains("FLOWMAP")
                || kw.Contains("VERTEX")) coreMat.DisableKeyword(kw);
        // The core is tinted to 12% of the orb colour with weak emission, so it reads almost black
        // inside the brighter shell.
        if (coreMat.HasProperty("_Color")) coreMat.SetColor("_Color", c * 0.12f); // black-diamond look
        if (coreMat.HasProperty("_MainTex")) coreMat.SetTexture("_MainTex", Texture2D.whiteTexture);
        if (coreMat.HasProperty("_NormalTex")) coreMat.SetTexture("_NormalTex", null);
        if (coreMat.HasProperty("_EmTex")) coreMat.SetTexture("_EmTex", Texture2D.whiteTexture);
        if (coreMat.HasProperty("_EmColor")) coreMat.SetColor("_EmColor", c * 0.25f);
        if (coreMat.HasProperty("_EmPower")) coreMat.SetFloat("_EmPower", 0.6f);
        if (coreMat.HasProperty("_LimbRemovalOn")) coreMat.SetFloat("_LimbRemovalOn", 0f);
        return coreMat;
    }

    static Material ShellMat(EnemyDropRow row, Color c)
    {
        if (shellMat) return shellMat;
        shellMat = ModelBuilder.Template != null
            ? new Material(ModelBuilder.Template)
            : new Material(Vfx.Mat("mat_glow", c));
        shellMat.name = "matDeadlockSoulOrbShell";
        foreach (var kw in shellMat.shaderKeywords)
            if (kw.Contains("LIMB") || kw.Contains("SPLATMAP") || kw.Contains("FLOWMAP")
                || kw.Contains("VERTEX")) shellMat.DisableKeyword(kw);
        var tex = DeadlockCache.Image(row.ShellTexture);
        if (tex)
        {
            // Repeat wrapping is needed for both the doubled texture scale and the endless offset
            // scroll in Update.
            tex.wrapMode = TextureWrapMode.Repeat;
            shellMat.mainTexture = tex;
            if (shellMat.HasProperty("_MainTex")) shellMat.SetTexture("_MainTex", tex);
        }
        // The texture tiles twice across the U direction of the sphere.
        shellMat.mainTextureScale = new Vector2(2f, 1f); // ring twice around
        if (shellMat.HasProperty("_Color")) shellMat.SetColor("_Color", c);
        if (shellMat.HasProperty("_NormalTex")) shellMat.SetTexture("_NormalTex", null);
        if (shellMat.HasProperty("_EmTex")) shellMat.SetTexture("_EmTex", Texture2D.whiteTexture);
        if (shellMat.HasProperty("_EmColor")) shellMat.SetColor("_EmColor", c * 0.8f);
        if (shellMat.HasProperty("_EmPower")) shellMat.SetFloat("_EmPower", 0.9f);
        if (shellMat.HasProperty("_EnableCutout")) shellMat.SetFloat("_EnableCutout", 1f);
        // Texels below an alpha of 0.45 are cut away, and with culling off the inside faces show
        // through those gaps.
        shellMat.EnableKeyword("CUTOUT");
        if (shellMat.HasProperty("_Cutoff")) shellMat.SetFloat("_Cutoff", 0.45f);
        if (shellMat.HasProperty("_Cull")) shellMat.SetFloat("_Cull", 0f);
        if (shellMat.HasProperty("_LimbRemovalOn")) shellMat.SetFloat("_LimbRemovalOn", 0f);
        return shellMat;
    }

    static Material TrailMat()
    {
        if (trailMat) return trailMat;
        trailMat = new Material(Vfx.Remapped(
            "mat_smoke", new Color(0.06f, 0.1f, 0.09f, 0.9f), false));
        return trailMat;
    }

    // "none": the primitive sphere - any other value: the exported model mesh, normalised to 1 unit height
    static Mesh SphereMesh()
    {
        if (sphereMesh) return sphereMesh;
        var row = SoulOrb.Row;
        // The model is looked up as the row's Id plus "_model"; a missing model or one with
        // near-zero height falls back to the primitive sphere.
        var model = row != null && row.OrbModel != "none" ? DeadlockCache.Prop(row.Id + "_model") : null;
        if (model && model.bounds.size.y > 1e-4f)
        {
            sphereMesh = model;
            meshUnit = 1f / model.bounds.size.y;
            // Records on SoulOrb that the orb uses its own model mesh instead of the primitive.
            SoulOrb.OwnMesh = true;
            return sphereMesh;
        }
        // A temporary primitive is created only to take its shared sphere mesh, then destroyed at
        // once; the mesh reference is kept.
        var gen = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        sphereMesh = gen.GetComponent<MeshFilter>().sharedMesh;
        Object.DestroyImmediate(gen);
        return sphereMesh;
    }

    public void Vanish()
    {
        if (gone < 0) gone = 0f;
    }

    void Update()
    {
        // Because shellMat is static, every orb's shell scrolls in step, and the offset comes from
        // absolute time, not from the orb's age.
        if (shellMat)
            shellMat.mainTextureOffset = new Vector2(Time.time * 0.5f, Time.time * 1.0f);
        if (core) core.Rotate(0f, 40f * Time.deltaTime, 0f, Space.Self);
        if (shell) shell.Rotate(0f, -25f * Time.deltaTime, 0f, Space.Self);
        if (gone >= 0f)
        {
            // shrink to nothing over half a second, compensating the parent's scale
            gone += Time.deltaTime;
            // k falls linearly from 1 to 0. Example: at 0.25 s k is 0.5, and under a parent with
            // lossy scale 2 the local scale becomes 0.25, so the world size is 0.5. Past 0.5 s, k
            // stays at 0.
            float k = Mathf.Clamp01(1f - gone / 0.5f);
            transform.localScale = Vector3.one * k
                / Mathf.Max(0.001f, transform.parent ? transform.parent.lossyScale.x : 1f);
        }
    }
}
