using DeadlockOfRain.Sheets;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace DeadlockOfRain;

public static partial class Vfx
{
    internal enum Shape { Sphere, Ring, Disc, Cone, Up, Point, Box, Circle = Ring }
    internal enum Face { Camera, Ground, Fixed }

    /// <summary>
    /// A quad that grows from one size to another over its life, easing out, while its
    /// tint fades to nothing.
    /// </summary>
    sealed partial class QuadPulse : MonoBehaviour
    {
        void Start()
        {
            mr = GetComponent<MeshRenderer>();
            // A property block tints this renderer alone without instancing its material.
            mpb = new MaterialPropertyBlock();
        }

        void LateUpdate()
        {
            age += Time.deltaTime;
            // The floor of 0.01 keeps a zero or negative Life from dividing by zero. Such a pulse
            // jumps straight to its end state.
            float t = Mathf.Clamp01(age / Mathf.Max(0.01f, Life));
            // Ease-out: scale covers 1 − (1 − t)² of the way, so at half life it is 75% of the way
            // from From to To.
            transform.localScale = Vector3.one * Mathf.Lerp(From, To, 1f - (1f - t) * (1f - t));
            if (mr)
            {
                mpb.SetColor("_Color", new Color(Tint.r, Tint.g, Tint.b, Tint.a * (1f - t)));
                mr.SetPropertyBlock(mpb);
            }
        }
    }

    /// <summary>
    /// The violet point where an unsettled thought sits. Good and bad are separate
    /// transforms; only one is lit at a time.
    /// </summary>
    public sealed class MindMarker : MonoBehaviour
    {
        /// <summary>
        /// Starts true, so a first SetValid(true) does nothing. The children must start with good
        /// active and bad inactive.
        /// </summary>
        bool shown = true;
        GameObject good, bad;

        void Awake()
        {
            good = transform.Find("good")?.gameObject;
            bad = transform.Find("bad")?.gameObject;
        }

        /// <summary>Lights the good or the bad marker; does nothing when the state is
        /// unchanged.</summary>
        public void SetValid(bool v)
        {
            if (v == shown) return;
            shown = v;
            if (good) good.SetActive(v);
            if (bad) bad.SetActive(!v);
        }
    }

    /// <summary>Frees the mesh built for this object when it goes away.</summary>
    sealed class GhostMesh : MonoBehaviour
    {
        void OnDestroy()
        {
            var mf = GetComponent<MeshFilter>();
            // The mesh is destroyed, not merely dropped, so it must not be shared with anything
            // that outlives this object.
            if (mf && mf.sharedMesh) Object.Destroy(mf.sharedMesh);
        }
    }

    /// <summary>Bobs the "pose" child gently up and down.</summary>
    sealed class GhostBob : MonoBehaviour
    {
        void LateUpdate()
        {
            Transform pose = transform.Find("pose");
            // The pose bobs between 0.02 and 0.14 above its parent.
            if (pose) pose.localPosition = Vector3.up * (0.08f + Mathf.Sin(Time.time * 2.5f) * 0.06f);
        }
    }

    /// <summary>
    /// The line between the host's head and the player's body. Cards run along it at a
    /// steady tempo so it also shows which way the link is drawn.
    /// World space through and through — parenting them to either body turned them tiny.
    /// </summary>
    public sealed class MindLink : MonoBehaviour
    {
        public Transform From, To;

        readonly List<Transform> cards = new List<Transform>();
        const int Count = 6;
        const float Speed = 0.45f;   // a full link in a little over two seconds
        float phase;

        void Start()
        {
            for (int i = 0; i < Count; i++)
            {
                GameObject g = new GameObject("linkcard");
                g.transform.SetParent(transform, false);

                // The card is the letting-go feature's own prop, spinning — so the link is
                // read as the same thing that flies down at the wish goal, not as streaks.
                PropModels.Built card = PropModels.Build("wraith_card_prop");
                if (card != null)
                {
                    card.Root.transform.SetParent(g.transform, false);
                    card.Root.transform.localScale = Vector3.one * ModelBuilder.GlobalScale * 3.2f;
                }
                var tum = g.AddComponent<Tumble>();
                tum.DegPerSec = 200f + i * 40f;     // out of step, like the pocket's cards
                Quad(g, Glow("fx_glow", wraithViolet), 0.4f, 0.4f, 1f,
                     Face.Camera, 0f, 0.08f, 0.3f);
                Trail(g, wraithLilac, 0.06f, 0.25f);
                cards.Add(g.transform);
            }
        }

        void LateUpdate()
        {
            // While either end is missing, the cards stay frozen where they were last placed.
            if (!From || !To) return;
            phase += Time.deltaTime * Speed;
            Vector3 a = From.position;
            Vector3 b = To.position + Vector3.up * 1f;
            for (int i = 0; i < cards.Count; i++)
            {
                // Cards sit 1/6 of the link apart and wrap from the far end back to the near one.
                // At Speed 0.45 one pass takes about 2.2 s.
                float t = Mathf.Repeat(phase + (float)i / cards.Count, 1f);
                // Lifted on a sine so they travel over the ground rather than through it.
                Vector3 p = Vector3.Lerp(a, b, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 1.2f;
                cards[i].position = p;
                // This is local scale, so it is relative to this object's own scale. It goes 0 at
                // both ends and 1 at mid-link.
                cards[i].localScale = Vector3.one * Mathf.Sin(t * Mathf.PI);  // none at either end
            }
        }
    }

    /// <summary>Keeps a two-point beam running from this object to a fixed point.</summary>
    sealed class TkBeam : MonoBehaviour
    {
        LineRenderer lr;
        Vector3 from;

        public void Init(LineRenderer l, Vector3 f)
        {
            lr = l;
            from = f;
        }

        void LateUpdate()
        {
            if (!lr || !lr.enabled) return;
            // Point 0 follows this object and point 1 stays on the fixed point. The renderer needs
            // at least two positions.
            lr.SetPosition(0, transform.position);
            lr.SetPosition(1, from);
        }
    }
}

/// <summary>
/// Tendrils of violet light running from one point toward each of a list of targets —
/// one line per target, wavering.
/// </summary>
public sealed class PocketTendrils : MonoBehaviour
{
    public Material Mat;

    readonly List<LineRenderer> lines = new List<LineRenderer>();
    readonly List<Vector3> to = new List<Vector3>();
    Vector3 from;

    public void Set(Vector3 a, List<Vector3> b)
    {
        from = a;
        to.Clear(); to.AddRange(b);
    }

    const int Points = 12;   // joints along each tendril

    void Update()
    {
        // One continuous strand per target, wavering.
        while (lines.Count < to.Count)
        {
            GameObject g = new GameObject("tendril");
            g.transform.SetParent(transform, false);
            var l = g.AddComponent<LineRenderer>();
            // Mat must be set before the first Update that creates strands, because existing
            // strands keep the material they were made with.
            l.sharedMaterial = Mat;
            l.useWorldSpace = true;
            l.positionCount = Points;
            l.widthCurve = new AnimationCurve(new Keyframe(0f, 0.16f), new Keyframe(1f, 0.05f));
            lines.Add(l);
        }

        for (int i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            // Strands are never removed. Surplus ones are only disabled when the target list
            // shrinks, and reused if it grows again.
            l.enabled = i < to.Count;
            if (!l.enabled) continue;

            Vector3 end = to[i];
            // The bend runs across the band, so it reads as a tube from the pocket
            // doors rather than a flat strip seen edge-on.
            Vector3 across = Vector3.Cross(end - from, Vector3.up).normalized;
            // A target straight above or below gives a zero cross product, so the bend falls back
            // to world right.
            if (across.sqrMagnitude < 0.01f) across = Vector3.right;

            for (int j = 0; j < Points; j++)
            {
                float a = (float)j / (Points - 1);
                // The sine envelope is zero at both ends, so each strand meets its start and
                // target exactly. Mid-strand the swing ranges from 0.25 to 0.95.
                float wave = Mathf.Sin(a * Mathf.PI) *
                    (0.6f + 0.35f * Mathf.Sin(Time.time * 6f + i * 1.7f + a * 5f));
                Vector3 p = Vector3.Lerp(from, end, a)
                    + across * wave * Mathf.Sin(Time.time * 3f + i)
                    + Vector3.up * wave * 0.6f;
                l.SetPosition(j, p);
            }
        }
    }
}

/// <summary>
/// Holds the prop's "root" bone at its rest position every frame, so the clips animate
/// the limbs without carrying the whole prop away from where it is placed.
/// </summary>
public sealed class FrogRootPin : MonoBehaviour
{
    Transform root;
    Vector3 rest;

    void Start()
    {
        // The first bone named "root" is used, inactive ones included.
        foreach (Transform t in GetComponentsInChildren<Transform>(true))
            if (t.name == "root") { root = t; break; }
        if (root) rest = root.localPosition;
    }

    void LateUpdate()
    {
        // Animation is applied before LateUpdate, so this overrides any root movement the clip
        // wrote this frame.
        if (root) root.localPosition = rest;
    }
}

public sealed class PocketFrogs : MonoBehaviour
{
    Vector3 start, dir;
    float age, life = 1.3f, size;
    Animation anim;

    public static void Scatter(string propId, Vector3 at, float radius, int count)
    {
        var effectRow = Sheet.Effect(propId);
        string[] clips = effectRow?.Clips ?? new string[0];
        string hop = clips.Length > 1 ? clips[1] : null;
        // Armatures built before this prop's limbs carried animation have no clip at
        // all; such a prop gets no hop.

        for (int i = 0; i < count; i++)
        {
            PropModels.Built corpse = PropModels.Build(propId);
            // One failed build ends the whole scatter, so the remaining frogs are not made.
            if (corpse == null) return;

            var f = corpse.Root.AddComponent<PocketFrogs>();
            // Each frog gets its own slice of the circle, jittered by up to 0.6 of a slice.
            float a = (i + UnityEngine.Random.value * 0.6f) * Mathf.PI * 2f / count;
            f.dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            // Cluster around where they land before bursting — one long line of
            // corpses is a pile of things, not one thing in pieces.
            f.start = at + f.dir * radius * 0.25f;
            f.size = PocketParts.FrogScale(0.45f + UnityEngine.Random.value * 0.2f);

            corpse.Root.transform.SetPositionAndRotation(f.start, Quaternion.LookRotation(f.dir));
            corpse.Root.transform.localScale = Vector3.one * f.size;

            f.anim = corpse.Anim;
            // Pinned in place: the hop moves the limbs, Update moves the body.
            corpse.Root.AddComponent<FrogRootPin>();

            if (f.anim && hop != null && f.anim[hop] != null)
            {
                f.anim[hop].wrapMode = WrapMode.Loop;
                f.anim[hop].speed = 1.4f;
                f.anim.Play(hop);
            }
        }
    }

    void Update()
    {
        age += Time.deltaTime;
        float f = Mathf.Clamp01(age / life);
        // Two hops over one life: 0.7 high, 3.5 outward in total over 1.3 s.
        float phase = Mathf.Repeat(f * 2f, 1f);

        Vector3 p = start + dir * f * 3.5f + Vector3.up * Mathf.Sin(phase * Mathf.PI) * 0.7f;
        transform.position = p;

        // These go on hopping right up to vanishing.
        if (f > 0.75f)
            transform.localScale = Vector3.one * size * Mathf.Max(0f, 1f - (f - 0.75f) / 0.25f);

        if (age >= life) Object.Destroy(gameObject);
    }
}

/// <summary>
/// The goo, in flight: a ball that carries its own effect, falls under the row's
/// gravity, flies its range, and splats on the world or the first enemy it meets.
/// </summary>
public sealed class DlrGoo : MonoBehaviour
{
    CharacterBody owner;
    SkillRow row;
    Vector3 velocity, start;
    float travelled;
    bool damage;
    GameObject vfx;

    public static void Launch(CharacterBody owner, SkillRow row,
        Vector3 from, Vector3 dir, bool damage)
    {
        if (!owner || row == null || dir.sqrMagnitude < 0.000001f) return;
        var g = new GameObject("DlrGoo_" + row.Id);
        g.transform.position = from;
        g.transform.rotation = Quaternion.LookRotation(dir);
        var d = g.AddComponent<DlrGoo>();
        d.owner = owner;
        d.row = row;
        d.velocity = dir.normalized * row.Speed;
        d.start = from;
        d.damage = damage;
        // Carried on the ball itself — a ball left behind at the moment of the cast
        // read as the goo failing to leave at all.
        d.vfx = Vfx.Play(row.Vfx, "loop", from, row.Radius, g.transform);
    }

    /// <summary>1 inside falloff, the per-row fraction at the edge.</summary>
    public static float Falloff(SkillRow row, float distance)
    {
        // A zero-width or reversed band means no falloff.
        if (row.FalloffEnd <= row.FalloffStart) return 1f;
        float t = Mathf.Clamp01((distance - row.FalloffStart) /
                                (row.FalloffEnd - row.FalloffStart));
        // Example: start 10, end 30, min 40% gives 0.7 at distance 20, and 0.4 from 30 onward.
        return Mathf.Lerp(1f, row.FalloffMinPct / 100f, t);
    }

    void FixedUpdate()
    {
        // The goo dies with its caster.
        if (!owner) { Object.Destroy(gameObject); return; }

        float dt = Time.fixedDeltaTime;
        velocity += Vector3.down * row.Gravity * dt;
        Vector3 step = velocity * dt;
        Vector3 pos = transform.position;

        // A sphere, not a ray: the goo has the row's radius and a volume. World and
        // hurtboxes in one cast, nearest first, so a compound body answers as one target
        // from whichever collider came first.
        float r = Mathf.Max(0.1f, row.Radius);
        // The cast runs before the move, so a hit anywhere along this step splats at the contact
        // point instead of after the ball has passed through.
        RaycastHit[] hits = Physics.SphereCastAll(pos, r, step.normalized, step.magnitude,
            LayerIndex.world.mask | LayerIndex.entityPrecise.mask,
            QueryTriggerInteraction.Ignore);
        // SphereCastAll returns its hits in no set order, so they are sorted by distance before
        // the first valid one is taken.
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var h in hits)
        {
            var hb = h.collider.GetComponent<HurtBox>();
            // Only world colliders (no HurtBox) and enemy hurtboxes stop the goo. Allied
            // hurtboxes, and hurtboxes with no health component or body, are passed through, so
            // whenever Splat gets a HurtBox it has a health component with a body.
            if (!hb || (hb.healthComponent && hb.healthComponent.body &&
                hb.healthComponent.body.teamComponent.teamIndex != owner.teamComponent.teamIndex))
            {
                // A sphere starting inside cover reports the near side as its hit with
                // distance 0, so the splat stands where the goo is and faces back
                // along its flight.
                bool inside = h.distance <= 0f;
                Splat(inside ? pos : h.point,
                      inside ? -step.normalized : h.normal, hb);
                return;
            }
        }

        transform.position = pos + step;
        // LookRotation of a zero vector is undefined, so a ball that stalls keeps its last facing.
        if (step.sqrMagnitude > 1e-8f) transform.rotation = Quaternion.LookRotation(step);
        if (vfx) vfx.transform.rotation = transform.rotation;

        travelled += step.magnitude;
        // Range is measured along the path flown, including any drop under gravity.
        if (travelled > row.Range) Object.Destroy(gameObject);
    }

    void Splat(Vector3 at, Vector3 normal, HurtBox hb)
    {
        Vfx.Play(row.Vfx, "hit", at, row.Radius, hb ? hb.transform : null, at + normal);
        Fx.Sound(row.Id, "hit", at);

        if (damage && hb)
        {
            // DamagePct is in percent, so 250 is 2.5 times damage, reduced by the straight-line
            // distance from the launch point, not by the path flown.
            float dmg = row.DamagePct / 100f * Falloff(row, Vector3.Distance(start, at));
            Fx.Hit(owner, hb, dmg, row.ProcCoefficient, at);
            CharacterBody body = hb.healthComponent.body;
            if (body && row.Buff != "none")
                Buffs.AddStacks(owner, body, row.Buff, Mathf.Max(1, (int)row.BuffStacks));
        }
        Object.Destroy(gameObject);
    }

    void OnDestroy() { Vfx.Stop(vfx); }
}

/// <summary>
/// A puddle, planted: it hands its ammo to its caster once, and for as long as it lasts
/// ticks its buff onto enemies and its debuff onto the caster's team standing in it.
/// It dies with the caster.
/// </summary>
public sealed class DlrPuddle : MonoBehaviour
{
    /// <summary>
    /// Every puddle joins this list in Plant and leaves it in OnDestroy, so the static queries only
    /// see puddles that still exist.
    /// </summary>
    public static readonly List<DlrPuddle> Live = new List<DlrPuddle>();

    const float Reach = 3f; // how far above or below the floor a body still counts as in it

    CharacterBody owner;
    SkillRow row;
    float radius, age, next;
    bool damage, supplied;
    int supply;
    GameObject vfx;

    public static void Plant(CharacterBody owner, SkillRow row,
        Vector3 at, float radius, bool damage)
    {
        // The goo settles where it LANDS — straight down to the world, or not at all if
        // the floor cannot be found.
        if (!Floor(at, out at)) return;

        var g = new GameObject("DlrPuddle_" + row.Id);
        g.transform.position = at;
        var p = g.AddComponent<DlrPuddle>();
        p.owner = owner;
        p.row = row;
        p.radius = radius;
        p.damage = damage;
        p.supply = (int)row.PuddleAmmo;
        p.vfx = Vfx.Play(row.Vfx, "puddle", at, radius, null, null, 0f, Life(row));
        Vfx.SetShrink(p.vfx, row.ChainCount, row.PuddleShrink);
        Live.Add(p);
    }

    /// <summary>Where a drop actually rests: straight down from a metre above the point
    /// onto the world. False when no floor lies below.</summary>
    public static bool Floor(Vector3 at, out Vector3 floor)
    {
        floor = at;
        Vector3 from = at + Vector3.up * 1f;
        if (!Physics.Raycast(from, Vector3.down, out RaycastHit hit,
            1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            return false;
        floor = hit.point;
        return true;
    }

    /// <summary>Residency plus the shrink at the end, so a drawn puddle never waits
    /// around as an empty disc once it has stopped being a thing.</summary>
    static float Life(SkillRow row) { return row.ChainCount + Mathf.Max(0f, row.PuddleShrink); }

    /// <summary>Full cover until the hold ends, then down to nothing over the shrink.</summary>
    float Radius
    {
        get
        {
            // A shrink of zero or less keeps the full radius until the puddle is destroyed.
            if (row.PuddleShrink <= 0f || age <= row.ChainCount) return radius;
            // Example: ChainCount 4, PuddleShrink 2, age 5 gives half the radius, and zero at age
            // 6.
            return radius * Mathf.Clamp01(1f - (age - row.ChainCount) / row.PuddleShrink);
        }
    }

    /// <summary>Within the current radius and no more than Reach above or below.</summary>
    bool Inside(Vector3 at)
    {
        Vector3 d = at - transform.position;
        // Strictly under Reach: a body exactly 3 above the floor is out.
        if (Mathf.Abs(d.y) >= Reach) return false;
        return new Vector2(d.x, d.z).magnitude <= Radius;
    }

    public static int Supply(CharacterBody b)
    {
        int n = 0;
        if (!b) return 0;
        foreach (var p in Live)
            if (p && p.owner == b && p.supply > 0 && p.Inside(b.footPosition)) n += p.supply;
        return n;
    }

    public static int Draw(CharacterBody b, int n)
    {
        int got = 0;
        if (!b) return 0;
        foreach (var p in Live)
        {
            // Puddles are drained in Live order until n is met. For n of 0 or less this returns 0
            // at once, and it returns less than n when the puddles hold less.
            if (got >= n) break;
            if (!p || p.owner != b || p.supply <= 0 || !p.Inside(b.footPosition)) continue;
            int take = Mathf.Min(p.supply, n - got);
            p.supply -= take;
            got += take;
        }
        return got;
    }

    /// <summary>Whether a point is on ground covered by any puddle right now, not only
    /// by its own caster's.</summary>
    public static bool On(Vector3 at)
    {
        foreach (var p in Live)
            if (p && p.Inside(at)) return true;
        return false;
    }

    void FixedUpdate()
    {
        age += Time.fixedDeltaTime;
        // The puddle dies with its caster or at the end of Life.
        if (!owner || age >= Life(row)) { Object.Destroy(gameObject); return; }

        // Supplied only gates the refill effect, sound and report, so they play once. The ammo
        // itself leaves through Draw. This needs owner authority, so it fires on the owning
        // client.
        if (!supplied && supply > 0 && owner.hasEffectiveAuthority && Inside(owner.footPosition))
        {
            supplied = true;
            var recharge = Survivors.RowFor(owner.skillLocator ? owner.skillLocator.primary : null);
            Vfx.Play(row.Vfx, "refill", owner.footPosition, 1f, owner.transform);
            if (recharge != null) Fx.Sound(recharge.Id, "reload", owner.footPosition);
            LorviroTest.Report("puddle-ammo", true, owner.baseNameToken);
        }

        // Next starts at 0, so the first tick lands on the first FixedUpdate. With damage false
        // the puddle never buffs or debuffs anyone.
        if (!damage || age < next) return;
        next = age + Mathf.Max(0.1f, row.Interval);

        // The search reaches Radius + Reach so bodies up to Reach above the floor are found.
        // Inside then applies the real cylinder.
        foreach (var hb in Fx.Enemies(owner, transform.position, Radius + Reach, 64))
        {
            CharacterBody b = hb.healthComponent.body;
            if (b && Inside(b.footPosition) && row.Buff != "none") Buffs.AddStacks(owner, b, row.Buff, 1);
        }
        if (row.Debuff != "none")
        {
            BuffRow debuff = Sheet.Buff(row.Debuff);
            foreach (var tc in TeamComponent.GetTeamMembers(owner.teamComponent.teamIndex))
            {
                CharacterBody b = tc ? tc.body : null;
                if (b && Inside(b.footPosition))
                {
                    // Clearing before adding refreshes the debuff instead of stacking it. The
                    // fallback duration of Interval + 0.1 s carries it past the next tick.
                    Buffs.Clear(b, row.Debuff);
                    Buffs.AddTimed(b, row.Debuff, debuff != null ? debuff.Duration : row.Interval + 0.1f, 0);
                }
            }
        }
    }

    void OnDestroy() { Live.Remove(this); Vfx.Stop(vfx, 1f); }
}

/// <summary>
/// A swing struck into the ground: telegraph, then ONE wave when its duration runs out —
/// damage and knockback for enemies, the high launch for the caster's team, and where
/// the skill has an extra, a puddle planted where the wave lands.
/// </summary>
public sealed class DlrPunch : MonoBehaviour
{
    CharacterBody owner;
    SkillRow row;
    float radius, age;
    bool damage, struck;
    GameObject telegraph;

    public static void Plant(CharacterBody owner, SkillRow row, Vector3 at,
        float radius, bool damage)
    {
        // The wave strikes where its ball LANDS, not where the caster was standing when
        // the damage was asked for — the two only agreed while aim stayed level.
        DlrPuddle.Floor(at, out at);

        var g = new GameObject("DlrPunch_" + row.Id);
        g.transform.position = at;
        var d = g.AddComponent<DlrPunch>();
        d.owner = owner;
        d.row = row;
        d.radius = radius;
        d.damage = damage;
        d.telegraph = Vfx.Play(row.Vfx, "telegraph", at, radius);
        Fx.Sound(row.Id, "cast", at);
    }

    void FixedUpdate()
    {
        age += Time.fixedDeltaTime;
        if (!struck && age >= row.Duration) Strike();
        // The object outlives the strike by one second. Strike runs once, guarded by struck.
        if (age >= row.Duration + 1f) Object.Destroy(gameObject);
    }

    void Strike()
    {
        struck = true;
        Vector3 at = transform.position;
        Vfx.Stop(telegraph);
        Vfx.Play(row.Vfx, "hit", at, radius);
        Fx.Sound(row.Id, "hit", at);
        // Without an owner the wave is only seen and heard: no puddle, damage or launch.
        if (!owner) return;

        // The extra landing is one motion: wherever the ball settled is where the
        // puddle is planted.
        SkillRow extra = row.Extra != "none" ? Sheet.Skill(row.Extra) : null;
        if (extra != null && row.Reach > 0f)
            DlrPuddle.Plant(owner, extra, at, row.Reach, damage);

        if (damage)
        {
            Fx.Blast(owner, at + Vector3.up * 0.5f, radius, row.DamagePct / 100f, row.ProcCoefficient);
            foreach (var hb in Fx.Enemies(owner, at, radius + 1f, 64))
            {
                CharacterBody b = hb.healthComponent.body;
                if (!b) continue;
                if (row.Buff != "none")
                    Buffs.AddStacks(owner, b, row.Buff, Mathf.Max(1, (int)row.BuffStacks));
                // Bosses take the row's multiplier on the knockback, and the push is
                // scaled by mass so heavy bodies move as much as light ones.
                float boss = b.isChampion ? row.BossMult : 1f;
                if (row.Knockback > 0f && boss > 0f)
                {
                    float mass = b.characterMotor ? b.characterMotor.mass
                        : b.rigidbody ? b.rigidbody.mass : 100f;
                    // The impulse barely lifts a grounded body — the motor's grounded
                    // state is only re-read next frame and loses to the ground, so it is
                    // ungrounded first.
                    if (b.characterMotor) b.characterMotor.Motor.ForceUnground(0.1f);
                    hb.healthComponent.TakeDamageForce(
                        Vector3.up * row.Knockback * boss * mass, true, true);
                }
            }
        }

        // The high arc for the caster's team standing in the band: jump to LaunchHeight,
        // with a landing that ignores fall damage. The velocity is written only by
        // whoever has authority over the body — a velocity pasted onto a remote body is
        // overwritten by its client's next state sync.
        if (row.LaunchHeight <= 0f) return;
        // Launch speed from v² = 2gh. Example: gravity magnitude 30 and height 15 give 30 upward.
        float jump = Mathf.Sqrt(2f * Mathf.Abs(Physics.gravity.y) * row.LaunchHeight);
        foreach (var tc in TeamComponent.GetTeamMembers(owner.teamComponent.teamIndex))
        {
            CharacterBody b = tc ? tc.body : null;
            if (!b || !b.characterMotor) continue;
            Vector3 d = b.footPosition - at;
            if (Mathf.Abs(d.y) > 3f || new Vector2(d.x, d.z).magnitude > radius) continue;

            // Every ally in the band gets the soft landing on every peer, before the authority
            // check. Only the launch velocity is limited to the body's owner.
            SoftLanding.Give(b);
            if (!b.hasEffectiveAuthority) continue;

            b.characterMotor.Motor.ForceUnground(0.1f);
            Vector3 v = b.characterMotor.velocity;
            // Only the vertical part is replaced, so the body keeps its run-up across the ground.
            b.characterMotor.velocity = new Vector3(v.x, jump, v.z);
            Fx.Sound(row.Id + "/launch", "cast", b.footPosition);
            LorviroTest.Report("punch-bounce", true, b.baseNameToken);
        }
    }

    void OnDestroy() { Vfx.Stop(telegraph, 0.2f); }
}

/// <summary>
/// The landing the punch's bounce asks for: no fall damage until the body has left the
/// ground and come back down, or eight seconds pass. The flag is taken off on the way
/// out only if it was not already held and nothing else still asks for it.
/// </summary>
public sealed class SoftLanding : MonoBehaviour
{
    CharacterBody body;
    bool had, left;
    float age;

    public static void Give(CharacterBody b)
    {
        if (!b) return;
        var existing = b.GetComponent<SoftLanding>();
        if (existing)
        {
            // A second bounce during the hold restarts it in full. Had keeps the value from the
            // first Give, because Awake does not run again.
            existing.age = 0f;
            existing.left = false;
            return;
        }
        b.gameObject.AddComponent<SoftLanding>();
    }

    void Awake()
    {
        body = GetComponent<CharacterBody>();
        // Whether the flag was already set is read before this component sets it, so OnDestroy can
        // leave a flag that was there first.
        had = body && (body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0;
        if (body) body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
    }

    void FixedUpdate()
    {
        age += Time.fixedDeltaTime;
        bool ground = body && body.characterMotor && body.characterMotor.isGrounded;
        if (!ground) left = true;
        // Back on the ground after the bounce ends the hold, as does a hard cap.
        if (!body || (left && ground && age > 0.3f) || age > 8f)
            Object.Destroy(this);
    }

    void OnDestroy()
    {
        // The flag is cleared only when it was not set before this hold and Survivors.NoFallDamage
        // does not claim the body.
        if (body && !had && !Survivors.NoFallDamage(body))
            body.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
    }
}
