using System.Collections.Generic;
using System.Linq;
using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.Enemies;

// the puff a dying enemy leaves behind - CLIENT ONLY, same as the orb look
// (server-only VFX don't replicate). Built as a particle system; only enemies listed
// in the drop row get one. The tint is picked from the row's smoke colours by the
// level the enemy currently shows, so the colour tells what it was upon.
public static class DeathSmoke
{
    static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();

    // the smoke material for one colour, cached by the colour's hex
    static Material Mat(DeadlockOfRain.Sheets.EnemyDropRow row, Color c)
    {
        // Keyed by RGB only, so colours differing just in alpha share a material, and its texture
        // comes from the first row seen for that colour.
        string key = ColorUtility.ToHtmlStringRGB(c);
        // The truthiness check rebuilds the entry if Unity destroyed the cached material.
        if (mats.TryGetValue(key, out var m) && m) return m;
        m = new Material(Vfx.Remapped("mat_smoke", c, false));
        var tex = DeadlockCache.Image(row.SmokeTexture);
        if (tex) m.mainTexture = tex; // otherwise keep the mat_smoke texture
        mats[key] = m;
        return m;
    }

    public static int Played;
    public static Color LastColor; // the tint of the last puff (for diagnosis)

    public static void Play(CharacterBody body)
    {
        // Falls back to the first listed row when no orb row is set.
        var row = SoulOrb.Row
            ?? System.Linq.Enumerable.FirstOrDefault(DeadlockOfRain.Sheets.EnemyDropRow.All);
        if (row == null || !body) return;
        string tag = EnemyTag.Of(body);
        if (tag == null || !row.Enemies.Contains(tag)) return;
        var look = EnemyLook.Of(body);
        // A negative level counts as 0, and a level past the last colour uses the last: 3 colours
        // and level 5 give index 2.
        int level = look ? Mathf.Max(0, look.Shown) : 0;
        var c = Sheet.Color(row.SmokeColors[Mathf.Min(level, row.SmokeColors.Length - 1)]);
        var en = Sheet.Enemy(tag);
        // 2.5 is the size used for an enemy with no sheet entry.
        float size = en != null ? en.SourceHeight * EnemyModel.Scale(en) : 2.5f;
        var go = new GameObject("DeadlockDeathSmoke");
        // Spawns 30% of the body height above the feet.
        go.transform.position = body.footPosition + Vector3.up * size * 0.3f;
        var ps = go.AddComponent<ParticleSystem>();
        // Stopped before setup for the same reason as the orb glow: duration can't change while
        // playing.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = false;
        main.duration = 0.3f;
        // Each puff lives between 60% and 100% of SmokeTime.
        main.startLifetime = new ParticleSystem.MinMaxCurve(row.SmokeTime * 0.6f, row.SmokeTime);
        // drift UP off the body: the negative gravity modifier lifts the puffs
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 2.4f);
        main.startSize = new ParticleSystem.MinMaxCurve(size * 0.35f, size * 0.6f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = c;
        main.gravityModifier = -0.08f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 64;
        var em = ps.emission;
        em.rateOverTime = 0f;
        // A 60/40 split: SmokePuffs 10 gives 6 at once and 4 at 0.15 s. Each burst is at least 1,
        // so SmokePuffs 1 still gives 2.
        em.SetBursts(new[]
        {
            new ParticleSystem.Burst(0f, (short)Mathf.Max(1, Mathf.RoundToInt(row.SmokePuffs * 0.6f))),
            new ParticleSystem.Burst(0.15f, (short)Mathf.Max(1, Mathf.RoundToInt(row.SmokePuffs * 0.4f)))
        });
        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Hemisphere;
        shape.rotation = new Vector3(-90f, 0f, 0f); // along the mesh's local up
        // The 0.2 floor keeps tiny enemies from emitting from a point.
        shape.radius = Mathf.Max(0.2f, size * 0.25f);
        var rot = ps.rotationOverLifetime; // the puffs churn instead of sliding as a unit
        rot.enabled = true;
        rot.z = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);
        var col = ps.colorOverLifetime; // fade in, then out
        col.enabled = true;
        var fade = new Gradient();
        fade.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) }, new[]
        {
            new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.85f, 0.12f),
            new GradientAlphaKey(0.5f, 0.6f), new GradientAlphaKey(0f, 1f)
        });
        col.color = fade;
        var sz = ps.sizeOverLifetime; // a puff expands as it dies
        sz.enabled = true;
        // Start size times 0.5, rising to 1 at 40% of life and 1.6 at death.
        sz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, 0.5f), new Keyframe(0.4f, 1f), new Keyframe(1f, 1.6f)));
        go.GetComponent<ParticleSystemRenderer>().sharedMaterial = Mat(row, c);
        ps.Play();
        // The latest puff ends at 0.15 s plus SmokeTime, inside the extra half second.
        Object.Destroy(go, row.SmokeTime + 0.5f);
        Played++;
        LastColor = c;
    }
}
