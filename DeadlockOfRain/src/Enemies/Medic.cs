using System.Collections.Generic;
using System.Linq;
using DeadlockOfRain.Sheets;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.Enemies
{
    // The Medic Trooper's heal pulse (HookRow medic_pulse): every Interval the server heals the
    // most hurt allies within Radius (MaxTargets of them, never the Medic itself) by HealPct of
    // their full health (HealPctBoss on champions), with a ring and a beam to each. A row with an
    // Affix gives the Medic that buff instead, and the game's own healer attached by it heals; the
    // pulse then only counts.
    public sealed class MedicPulse : MonoBehaviour
    {
        public string RowId;
        /// <summary>Pulses given with someone to heal (read by the tests).</summary>
        public int Pulses;
        /// <summary>The row's buff on the Medic, or null when the row has none.</summary>
        public BuffDef Affix { get; private set; }
        CharacterBody body;
        EnemySkillRow row;
        float next;

        void Start()
        {
            body = GetComponent<CharacterBody>();
            row = EnemySkillRow.All.FirstOrDefault(r => r.Id == RowId);
            if (row == null || row.Affix == "none") return;
            Affix = BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex(row.Affix));
            if (Affix && body && NetworkServer.active && !body.HasBuff(Affix)) body.AddBuff(Affix);
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active || row == null || !body || !body.healthComponent || !body.healthComponent.alive) return;
            next -= Time.fixedDeltaTime;
            if (next > 0f) return;
            next = Mathf.Max(0.1f, row.Interval);
            var team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Monster;
            // the most hurt first; full-health allies need nothing
            var hurt = TeamComponent.GetTeamMembers(team)
                .Select(t => t ? t.body : null)
                .Where(b => b && b != body && b.healthComponent && b.healthComponent.alive
                    && b.healthComponent.combinedHealthFraction < 1f
                    && (b.corePosition - body.corePosition).sqrMagnitude <= row.Radius * row.Radius)
                .OrderBy(b => b.healthComponent.combinedHealthFraction)
                .Take(Mathf.Max(1, (int)row.MaxTargets))
                .ToList();
            if (hurt.Count == 0) return;
            Pulses++;
            if (Affix) return; // the buff's healer does the healing
            var c = Sheet.Color(row.Color);
            MedicFx.Ring(body.corePosition, row.Radius, c);
            foreach (var b in hurt)
            {
                float pct = b.isChampion ? row.HealPctBoss : row.HealPct;
                b.healthComponent.Heal(b.healthComponent.fullHealth * pct, default(ProcChainMask), true);
                MedicFx.Beam(body.corePosition, b.corePosition, c);
            }
            LorviroTest.Report("medic-heal", true, "trooper_medic");
        }
    }

    // The Medic's place behind its allies (HookRow medic_pulse): on the master, the AI's custom
    // target is set to the nearest living ally, and the drivers that follow it (FollowAllies,
    // StayBehindAllies) are on only while there is one; alone, the Medic fights like a Trooper.
    public sealed class MedicFollow : MonoBehaviour
    {
        const float Look = 60f;
        CharacterMaster master;
        AISkillDriver[] follow;
        float next;

        void Start()
        {
            master = GetComponent<CharacterMaster>();
            follow = GetComponents<AISkillDriver>()
                .Where(d => d.customName == "FollowAllies" || d.customName == "StayBehindAllies").ToArray();
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active || !master) return;
            next -= Time.fixedDeltaTime;
            if (next > 0f) return;
            next = 0.5f;
            var body = master.GetBody();
            if (!body) return;
            var team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Monster;
            CharacterBody ally = null;
            float best = Look * Look;
            foreach (var t in TeamComponent.GetTeamMembers(team))
            {
                var b = t ? t.body : null;
                if (!b || b == body || !b.healthComponent || !b.healthComponent.alive || Enemies.IsMedic(b)) continue;
                float d = (b.corePosition - body.corePosition).sqrMagnitude;
                if (d < best) { best = d; ally = b; }
            }
            foreach (var ai in GetComponents<BaseAI>())
                ai.customTarget.gameObject = ally ? ally.gameObject : null;
            foreach (var d in follow) if (d) d.enabled = ally;
        }
    }

    // The Medic's visible pulse: a ring growing to the heal radius and a beam to each healed ally,
    // drawn as fading lines; the counts are read by the tests.
    public static class MedicFx
    {
        public static int RingsShown, BeamsShown;

        /// <summary>Loads the line material in the pulse rows' colours ahead of the first pulse.</summary>
        public static void Build(Transform parent)
        {
            foreach (var r in EnemySkillRow.All.Where(r => r.Kind == "medic_pulse"))
                Vfx.Mat("mat_tracer", Sheet.Color(r.Color));
        }

        public static void Ring(Vector3 at, float radius, Color c)
        {
            const int n = 40;
            var lr = Line("MedicRing", c, 0.25f);
            lr.positionCount = n;
            lr.loop = true;
            var fade = lr.gameObject.AddComponent<MedicFxFade>();
            fade.Begin(0.6f, at, radius, n);
            RingsShown++;
        }

        public static void Beam(Vector3 from, Vector3 to, Color c)
        {
            var lr = Line("MedicBeam", c, 0.12f);
            lr.positionCount = 2;
            lr.SetPosition(0, from);
            lr.SetPosition(1, to);
            lr.gameObject.AddComponent<MedicFxFade>().Begin(0.35f, from, 0f, 0);
            BeamsShown++;
        }

        static LineRenderer Line(string name, Color c, float width)
        {
            var go = new GameObject(name);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.sharedMaterial = Vfx.Mat("mat_tracer", c);
            lr.startColor = lr.endColor = c;
            lr.startWidth = lr.endWidth = width;
            return lr;
        }
    }

    /// <summary>Fades a Medic line out over its life; a ring also grows to its radius.</summary>
    public sealed class MedicFxFade : MonoBehaviour
    {
        LineRenderer lr;
        float life, age, radius;
        Vector3 at;
        int points;
        Color c0;

        public void Begin(float l, Vector3 centre, float r, int n)
        {
            lr = GetComponent<LineRenderer>();
            life = l; at = centre; radius = r; points = n;
            c0 = lr.startColor;
            Step();
        }

        void Update() { age += Time.deltaTime; Step(); }

        void Step()
        {
            float k = Mathf.Clamp01(age / life);
            if (points > 0)
            {
                // eases out to the full radius
                float r = radius * (1f - (1f - k) * (1f - k));
                for (int i = 0; i < points; i++)
                {
                    float a = i * Mathf.PI * 2f / points;
                    lr.SetPosition(i, at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r);
                }
            }
            var c = new Color(c0.r, c0.g, c0.b, c0.a * (1f - k));
            lr.startColor = lr.endColor = c;
            if (k >= 1f) Destroy(gameObject);
        }
    }
}
