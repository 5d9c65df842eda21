using System;
using System.Collections.Generic;
using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain;

// --- Zone ---------------------------------------------------------------------

/// <summary>A field that, when it deals damage, strikes up to ChainCount random enemies inside it
/// every interval, and can bring a ward prefab along for its duration.</summary>
public sealed class DlrZone : MonoBehaviour
{
    static readonly System.Random rng = new();

    CharacterBody owner;
    SkillRow row;
    float age, next;
    int loop;
    GameObject vfx, ward;
    bool damage;

    public static void Plant(CharacterBody owner, SkillRow row, Vector3 at, bool damage)
    {
        var me = new GameObject("DlrZone_" + row.Id) { transform = { position = at } }.AddComponent<DlrZone>();
        me.owner = owner; me.row = row; me.damage = damage;
        me.loop = Fx.Loop(row.Id, at);
        me.vfx = Vfx.Play(row.Vfx, "loop", at, row.Radius);
        // A ward comes along only for a damaging zone whose Extra names a prefab.
        if (damage && Fx.Prefab(row.Extra) is { } ward && ward)
        {
            me.ward = Instantiate(ward, at, Quaternion.identity);
            // The team is set before the ward is spawned to the network, so it goes out already on
            // the owner's side.
            if (me.ward.GetComponent<TeamFilter>()) me.ward.GetComponent<TeamFilter>().teamIndex = owner.teamComponent.teamIndex;
            // The ward times out on its own after Duration, the same lifetime as the zone.
            // OnDestroy removes it sooner if the zone ends early.
            if (me.ward.GetComponent<BuffWard>()) { me.ward.GetComponent<BuffWard>().radius = row.Radius; me.ward.GetComponent<BuffWard>().expires = true; me.ward.GetComponent<BuffWard>().expireDuration = row.Duration; }
            UnityEngine.Networking.NetworkServer.Spawn(me.ward);
        }
    }

    void FixedUpdate()
    {
        age += Time.fixedDeltaTime;
        if (!owner || age >= row.Duration) { Destroy(gameObject); return; }
        // A non-damaging zone still lives out its Duration with loop and visuals, but never
        // strikes.
        if (!damage || age < next) return;
        next = age + row.Interval;

        var pool = Fx.Enemies(owner, transform.position, row.Radius, 64);
        if (pool.Count == 0) return;
        // Targets are drawn without replacement, so no enemy is struck twice in one tick.
        // ChainCount 3 with 2 enemies gives 2 strikes.
        for (int i = 0; i < row.ChainCount && pool.Count > 0; i++)
        {
            int j = rng.Next(pool.Count);
            var hr = pool[j];
            pool.RemoveAt(j);
            var at = hr.healthComponent.body ? hr.healthComponent.body.corePosition : hr.transform.position;
            Fx.Hit(owner, hr, row.DamagePct / 100f, row.ProcCoefficient, at);
            // Only the first strike of a tick plays the impact.
            if (i == 0) Relay.Impact(row.Effect, at, 1f);
            Relay.Vfx(row.Vfx, "hit", transform.position, row.Radius, null, at);
        }
        // One sound per tick, and only on ticks that found at least one enemy.
        Relay.Sound(row.Id, "hit", transform.position);
    }

    void OnDestroy()
    {
        DeadlockAudio.Stop(loop);
        if (row != null) Fx.Sound(row.Id, "end", transform.position);
        Vfx.Stop(vfx, 2.5f);
        if (ward) Destroy(ward);
    }
}

// DlrSandWave and DlrHopper below are lesser copies of those in DlrSandWave.cs and DlrHopper.cs, which are
// built (README, "Left out of the build"). DlrZone above is only here, so the file stays built.
#if DLR_LEGACY_COPY
// --- Wall ---------------------------------------------------------------------

/// <summary>Sand Wave: a wall that travels along the ground, widening into a V as it goes. It
/// climbs low steps, stops at high ones, and hits each enemy it reaches once.</summary>
public sealed class DlrSandWave : MonoBehaviour
{
    const float Climb = 1.2f;                                                           // highest step the wave climbs
    const float Reach = 4f;

    CharacterBody owner;
    SkillRow row;
    Vector3 origin, dir;
    float dist, groundY;
    bool damage;
    GameObject vfx;
    readonly HashSet<HealthComponent> hit = new();
    readonly List<float> heights = new();                                               // ground height per metre along the wave

    public static void Launch(CharacterBody owner, SkillRow row, Vector3 from, Vector3 dir, bool damage)
    {
        var go = new GameObject("DlrSandWave_" + row.Id) { transform = { position = from } };
        var me = go.AddComponent<DlrSandWave>();
        me.owner = owner; me.row = row; me.origin = from; me.dir = dir.normalized;
        me.damage = damage; me.groundY = from.y; me.heights.Add(from.y);
        me.vfx = Vfx.Play(row.Vfx, "loop", from, row.Radius, aim: from + dir);
    }

    /// <summary>
    /// Worked example: Radius 4, SpreadDeg 15, d = 10 gives 2 + 10 × 0.268 ≈ 4.68 m.
    /// </summary>
    float HalfWidth(float d) => row.Radius * 0.5f + d * Mathf.Tan(row.SpreadDeg * Mathf.Deg2Rad);   // it opens into a V as it goes

    void FixedUpdate()
    {
        if (!owner) { Destroy(gameObject); return; }
        // Progress is capped at Range, so the final frame stops exactly there.
        float to = Mathf.Min(row.Range, dist + row.Speed * Time.fixedDeltaTime);

        // how far it can come this frame before hitting something too high to go round
        bool blocked = false;
        while (dist < to && !blocked)
        {
            // The path is sampled every half metre; a blocked sample leaves dist at the last clear
            // one.
            float d = Mathf.Min(to, dist + 0.5f);
            var at = origin + dir * d;
            if (Physics.Raycast(new Vector3(at.x, groundY + Climb + .3f, at.z) - dir * .5f, dir, .5f, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            { blocked = true; break; }                                                  // a wall taller than the ray's start
            // The ray starts 1.5 m above the current ground and reaches 31.2 m, so drops of up to
            // about 29.7 m are followed down.
            if (Physics.Raycast(new Vector3(at.x, groundY + Climb + .3f, at.z), Vector3.down,
                out var hit, 31.2f, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                // Worked example: from ground at 0, a 1.1 m ledge is climbed and a 1.3 m one stops
                // the wave.
                if (hit.point.y > groundY + Climb) { blocked = true; break; }           // too high to step: stops here
                groundY = hit.point.y;                                                  // low enough: the wall climbs the step
            }
            else if (Physics.Raycast(new Vector3(at.x, groundY + .5f, at.z) - dir * .5f, dir, .5f, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            { blocked = true; break; }                                                  // a wall in its face
            dist = d;
            while (heights.Count <= Mathf.FloorToInt(dist)) heights.Add(groundY);       // record the ground height for each metre covered
        }

        var face = origin + dir * dist; face.y = groundY;
        transform.position = face;
        Vfx.SetWave(vfx, face, dir, HalfWidth(dist));

        // enemies inside the V the wave has covered so far
        var mid = (origin + face) * 0.5f;
        // The sphere is centred halfway along and padded by the width plus 4 m, so it covers the
        // whole V. At dist 10 and half width 4.68, the radius is 5 + 4.68 + 4 = 13.68.
        foreach (var hr in Fx.Enemies(owner, mid, (face - origin).magnitude * 0.5f + HalfWidth(dist) + 4f, 64))
        {
            // The hit set lasts for the wave's whole life, so each enemy is struck at most once.
            if (hit.Contains(hr.healthComponent)) continue;
            var body = hr.healthComponent.body;
            var at = body ? body.corePosition : hr.transform.position;                  // his chest, not his heels
            var o = at - origin; o.y = 0;
            float along = Vector3.Dot(o, dir);
            // Allows one metre behind the origin and one metre past the face.
            if (along < -1f || along > dist + 1f) continue;
            if ((o - dir * along).magnitude > HalfWidth(Mathf.Max(0f, along)) + (body ? body.radius : .5f)) continue;  // outside the V

            // and close enough in height to the ground the wave ran over there
            float wall = heights[Mathf.Clamp(Mathf.FloorToInt(along), 0, heights.Count - 1)];
            if (Mathf.Abs(at.y - wall) > 4f + (body ? body.radius : .5f)) continue;
            hit.Add(hr.healthComponent);
            Vfx.Play(row.Vfx, "hit", at, 1f, body ? body.transform : null);
            Fx.Sound(row.Id, "hit", at);
            if (damage)
            {
                Fx.Hit(owner, hr, row.DamagePct / 100f, row.ProcCoefficient, at);
                if (row.Buff != "none" && body) Buffs.Apply(owner, body, row.Buff, row.BossMult);
                // Champions are never knocked back.
                if (row.Knockback > 0 && body && !body.isChampion) Fx.KnockBack(owner, hr.healthComponent, dir, row.Knockback);
            }
        }

        // Once the wave is blocked it is not retried; it ends that frame.
        bool over = blocked || dist >= row.Range;
        if (over) Destroy(gameObject);
    }

    void OnDestroy() => Vfx.Stop(vfx, 0.8f);
}

/// <summary>Krill Hopper: the Krill hops to the next target, strikes, and frees up for another.</summary>
public sealed class DlrHopper : MonoBehaviour
{
    const float Flight = 0.3f;

    CharacterBody owner;
    SkillRow row;
    HurtBox target;                                                                    // what he's on his way to
    Vector3 pos;                                                                       // where he is
    float age = 0f;
    float landAt = -1f;                                                                // when the hop lands
    float nextHop = 0f;
    float returnAt = -1f;                                                              // when he's back at my hand
    float idle;
    readonly HashSet<HealthComponent> landed = new();
    static readonly Dictionary<(CharacterBody, string), DlrHopper> latest = new();         // the newest hopper holding each owner's buff

    public static void Throw(CharacterBody owner, SkillRow row, Vector3 from, HurtBox first, Vector3 aim)
    {
        if (!owner || row == null || !UnityEngine.Networking.NetworkServer.active) return;
        var go = new GameObject("DlrHopper_" + row.Id) { transform = { position = from } };
        var me = go.AddComponent<DlrHopper>();
        me.owner = owner;
        me.row = row;
        me.pos = from;
        // Clearing first means a new throw replaces any earlier buff. The +2 s keeps it past
        // Duration until OnDestroy clears it.
        Buffs.Clear(owner, row.Buff);
        Buffs.AddTimed(owner, row.Buff, row.Duration + 2f);
        latest[(owner, row.Buff)] = me;
        // Without a given target, this searches around a point 6 m along the aim, within half of
        // Reach.
        me.target = first ? first : me.Nearest(from + aim.normalized * 6f, row.Reach * 0.5f);
        // With no target found, no hop starts; FixedUpdate keeps searching from the throw point.
        if (me.target) me.HopTo(me.target);
    }

    /// <summary>The nearest thing to <paramref name="from"/> that he hasn't landed on yet.</summary>
    HurtBox Nearest(Vector3 from, float within)
    {
        HurtBox spare = null;
        // The first enemy returned that hasn't been landed on wins. Otherwise the first
        // already-landed one is reused, so he can strike the same enemy again.
        foreach (var hb in Fx.Enemies(owner, from, within, 64))
            if (hb.healthComponent.body) { if (!landed.Contains(hb.healthComponent)) return hb; spare = spare ? spare : hb; }
        return spare;
    }

    Vector3 Point(HurtBox hb) => hb && hb.healthComponent && hb.healthComponent.body
        ? hb.healthComponent.body.corePosition : hb ? hb.transform.position : pos;      // chest, and falls back to where he was

    void HopTo(HurtBox hb)
    {
        target = hb;
        var at = Point(hb);
        Relay.Vfx(row.Vfx, "hop", at, Flight, from: pos);                               // everyone sees him go
        // The hop takes Flight (0.3 s); Land runs on the first frame at or after landAt.
        landAt = age + Flight;
    }

    void FixedUpdate()
    {
        age += Time.fixedDeltaTime;
        if (!owner || !owner.healthComponent || !owner.healthComponent.alive) { Destroy(gameObject); return; }

        // After Return starts, only the flight back is waited out.
        if (returnAt >= 0f) { if (age >= returnAt) Destroy(gameObject); return; }
        if (landAt >= 0f && age >= landAt) Land();
        // While a hop is in the air nothing else runs, so a hop under way always lands before
        // Duration can send him back.
        if (landAt >= 0f) return;

        if (age >= row.Duration) { Return(); return; }
        if (age < nextHop) return;
        var near = Nearest(pos, row.Reach);
        // idle only builds on frames with nothing in reach and resets on every hop. MinDuration of
        // idle time sends him back early.
        if (near) { idle = 0f; HopTo(near); }
        else if ((idle += Time.fixedDeltaTime) >= row.MinDuration) Return();
    }

    void Land()
    {
        landAt = -1f;
        // Flight is subtracted so hops start about Interval apart: Interval 1 waits 0.7 s after
        // landing. The floor of 0.05 s holds when Interval is shorter than Flight.
        nextHop = age + Mathf.Max(0.05f, row.Interval - Flight);
        // A target that died mid-flight is neither struck nor moved to; pos stays put.
        if (!target || !target.healthComponent || !target.healthComponent.alive) return;
        pos = Point(target);
        landed.Add(target.healthComponent);
        Fx.Hit(owner, target, row.DamagePct / 100f, row.ProcCoefficient, pos, parent: base.gameObject);
        Fx.Stun(target.healthComponent, row.StunDuration);
        foreach (var hb in Fx.Enemies(owner, pos, row.Radius, 64))                      // the fall hurts whoever's standing near it
            if (hb.healthComponent != target.healthComponent)
                Fx.Hit(owner, hb, row.SplashPct / 100f, row.ProcCoefficient, pos, parent: base.gameObject);
        Relay.Vfx(row.Vfx, "hit", pos, row.Radius);                                     // the ground where he struck, for everyone
        Relay.Sound(row.Id, "hit", pos);
        LorviroTest.Report("krill-lands", true, owner.baseNameToken);
    }

    void Return()
    {
        var back = owner.corePosition;
        // pos is not updated here, because the object only waits out the flight back and is
        // destroyed.
        Relay.Vfx(row.Vfx, "hop", back, Flight, from: pos);                             // the whole way back, for everyone
        Relay.Vfx(row.Vfx, "end", back, 1f);
        Relay.Sound(row.Id, "end", back);
        returnAt = age + Flight;
    }

    // --- Trophy ---
    /// <summary>A kill hangs the hero's krill_hop rows' stackable debuff on the one who scored it.
    /// Wire it once.</summary>
    public static void InitTrophies() => GlobalEventManager.onCharacterDeathGlobal += OnKill;
    static void OnKill(DamageReport r)
    {
        if (r == null || !UnityEngine.Networking.NetworkServer.active) return;
        var attacker = r.attackerBody;
        string hero = Survivors.HeroOf(attacker);
        if (hero == null) return;
        foreach (var sk in SkillRow.All)
        {
            if (sk.Hero != hero || sk.Kind != "krill_hop" || sk.Debuff == "none") continue;
            // Worked example: BuffStacks 2 against a champion with BossMult 3 gives 6 stacks; a
            // non-champion gets 2.
            int n = Mathf.Max(1, (int)sk.BuffStacks) * (r.victimBody && r.victimBody.isChampion ? Mathf.Max(1, (int)sk.BossMult) : 1);
            var cap = Sheet.Buff(sk.Debuff);
            // A cap of 0 is passed when the debuff has no buff sheet row.
            for (int i = 0; i < n; i++) Buffs.AddTimed(attacker, sk.Debuff, 0f, cap != null ? (int)cap.MaxStacks : 0);
        }
    }

    void OnDestroy()
    {
        // This clears the buff Throw added, however the hopper ends, unless a later throw holds it.
        if (row == null || !latest.TryGetValue((owner, row.Buff), out var last) || !ReferenceEquals(last, this)) return;
        latest.Remove((owner, row.Buff));
        if (owner) Buffs.Clear(owner, row.Buff);
    }
}
#endif
