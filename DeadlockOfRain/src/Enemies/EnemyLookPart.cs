using HarmonyLib;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.Enemies;

/// <summary>What one look contributes to the parent model: its renderers (for the
/// CharacterModel), the health-stage parts, and its locator entries (parallel arrays).</summary>
public sealed class EnemyLookPart : MonoBehaviour
{
    public CharacterModel.RendererInfo[] Infos;
    public string[] LocatorNames;
    public Transform[] LocatorTransforms;
    public GameObject[] HealthParts;
    public int[] HealthStageOf;
    public int HealthStages;
    /// <summary>This look's clip holder.</summary>
    public EnemyAnimator Animator;

    /// <summary>
    /// Builds a new array on every call. LocatorTransforms must be at least as long as
    /// LocatorNames; null names give an empty array.
    /// </summary>
    public ChildLocator.NameTransformPair[] Pairs()
    {
        string[] n = LocatorNames ?? System.Array.Empty<string>();
        ChildLocator.NameTransformPair[] p = new ChildLocator.NameTransformPair[n.Length];
        for (int i = 0; i < n.Length; i++)
            p[i] = new ChildLocator.NameTransformPair { name = n[i], transform = LocatorTransforms[i] };
        return p;
    }
}

/// <summary>
/// Picks one look per spawned instance (deterministic by body netId so host and clients agree
/// without synced state — mobs spawn everywhere), toggles health-stage parts by
/// combinedHealthFraction, and drives the candle's flame flicker.
/// </summary>
public sealed class EnemyLook : MonoBehaviour
{
    public EnemyLookPart[] Looks;
    /// <summary>The sheet row id ("trooper", "watchman", …) — decides the candle's colour.</summary>
    public string Row;

    /// <summary>The shown look's animator (null before Start).</summary>
    public EnemyAnimator Animator
    {
        get { if (!look) return null; return look.Animator; }
    }

    /// <summary>
    /// The tag's cached look is preferred; otherwise the EnemyLook on the model transform is used.
    /// </summary>
    public static EnemyLook Of(CharacterBody b)
    {
        if (!b) return null;
        EnemyTag t = b.GetComponent<EnemyTag>();
        if (t && t.Look) return t.Look;
        if (!b.modelLocator || !b.modelLocator.modelTransform) return null;
        return b.modelLocator.modelTransform.GetComponent<EnemyLook>();
    }
    EnemyLookPart look;
    CharacterBody body;
    public int Shown       = -1;
    public int HealthStage = -1;
    Light flame;
    float flameBase;

    void Start()
    {
        body = GetComponent<CharacterModel>() ? GetComponent<CharacterModel>().body : null;
        if (Looks == null || Looks.Length == 0) return;
        // The same netId gives the same look everywhere: netId 7 with 3 looks shows look 1. The
        // instance-id fallback is local to one process.
        uint net = (uint)(body && body.networkIdentity ? body.networkIdentity.netId.Value : (uint)GetInstanceID());
        Pick((int)(net % (uint)Looks.Length));
    }

    /// <summary>
    /// k must index Looks. HealthStage is reset so the next Update applies stage parts to the new
    /// look.
    /// </summary>
    public void Pick(int k)
    {
        Shown = k;
        for (int i = 0; i < Looks.Length; i++)
            if (Looks[i]) Looks[i].gameObject.SetActive(i == k);
        look = Looks[k];
        // Point the shared ChildLocator at the visible look's locator pairs.
        ChildLocator cl = GetComponent<ChildLocator>();
        // Must run before the Flame lookup below so the socket comes from the shown look.
        if (cl) AccessTools.Field(typeof(ChildLocator), "transformPairs").SetValue(cl, look.Pairs());
        HealthStage = -1;

        // A small candle glow at the Flame socket that dims when hurt and goes out on death.
        Transform socket = cl ? cl.FindChild("Flame") : null;
        // The light is only ever created once per model.
        if (socket && !flame)
        {
            GameObject g = new("CandleFlame");
            g.transform.SetParent(socket, false);
            flame = g.AddComponent<Light>();
            flame.type      = LightType.Point;
            // Medics burn green, everyone else a warm orange.
            flame.color     = Row == "trooper_medic" ? new Color(0.45f, 1f, 0.5f) : new Color(1f, 0.7f, 0.3f);
            flame.range     = 2.5f;
            flame.intensity = flameBase = 2.2f;
            flame.shadows   = LightShadows.None;
        }
    }

    void Update()
    {
        if (!look) return;
        HealthComponent hc = body ? body.healthComponent : null;
        float f     = hc ? hc.combinedHealthFraction : 1f;
        bool  dead  = hc && !hc.alive;

        int stages = look.HealthStages;
        // With 3 stages, full health gives 0, half health gives floor(1.5) = 1, and 0 health gives
        // 3, clamped to 2.
        int want   = Mathf.Clamp(Mathf.FloorToInt((1f - f) * stages), 0, stages - 1);
        if (stages > 0 && want != HealthStage)
        {
            HealthStage = want;
            for (int i = 0; i < look.HealthParts.Length; i++)
                if (look.HealthParts[i]) look.HealthParts[i].SetActive(look.HealthStageOf[i] == want);
        }

        if (flame)
        {
            if (dead) { flame.enabled = false; return; }
            // Perlin flicker spans 85–100 %, offset per instance so candles differ. Health then
            // scales it from 50 % at zero to 100 % at full.
            flame.intensity = flameBase * (0.85f + 0.15f * Mathf.PerlinNoise(Time.time * 6f, GetInstanceID() * 0.01f))
                              * Mathf.Lerp(0.5f, 1f, f);
        }
    }
}
