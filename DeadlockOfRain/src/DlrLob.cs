using System.Collections.Generic;
using UnityEngine.Networking;
using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain;

// --- Lob ----------------------------------------------------------------------

/// <summary>One round lobbed in an arc that bursts where it lands; lob_ammo rounds also leave a
/// puddle behind.</summary>
public sealed class DlrLob : MonoBehaviour
{
    CharacterBody owner;
    SkillRow row;
    Vector3 velocity;
    float age, scale = 1f;
    GameObject vfx;
    bool damage;
    int loop;

    /// <param name="scale">Fraction of the row's radius and reach, clamped to 0.05..1.</param>
    public static void Launch(CharacterBody owner, SkillRow row, Vector3 from, Vector3 dir, bool damage, float scale = 1f)
    {
        var go = new GameObject("DlrLob_" + row.Id);
        go.transform.position = from;
        var me = go.AddComponent<DlrLob>();
        me.owner = owner;
        me.row = row;
        me.velocity = dir.normalized * row.Speed;
        me.damage = damage;
        // Worked example: a scale of 0.5 halves both the burst radius and the puddle reach.
        me.scale = Mathf.Clamp(scale, 0.05f, 1f);
        me.vfx = Vfx.Play(row.Vfx, "loop", from, row.Radius * me.scale, go.transform);
        // A loop is started only when the sound sheet gives this row one.
        if (Sheet.Sound(row.Id) is { Loop: not "none" })                                // one per round, each moving
            me.loop = Fx.Loop(row.Id, from);
    }

    void FixedUpdate()
    {
        if (!owner) { Destroy(gameObject); return; }
        var p = transform.position;
        // once the round has hit something it bursts there and stops moving
        if (Step(owner, row, ref p, ref velocity, ref age))
            Burst(p);
        else transform.position = p;
    }

    /// <summary>One fixed frame of the lob's own arc; true when it's done.  Pure of anything in
    /// the scene, so <see cref="Predict"/> walks exactly the same trajectory that gets fired down.</summary>
    static bool Step(CharacterBody owner, SkillRow row, ref Vector3 pos, ref Vector3 velocity, ref float age)
    {
        float dt = Time.fixedDeltaTime;
        age += dt;
        velocity += Physics.gravity * dt;
        var seg = velocity * dt;
        // lob_ammo rounds pass through bodies and only stop on the world; other rounds also stop
        // on precise hurtboxes.
        int mask = row.Kind == "lob_ammo" ? (int)LayerIndex.world.mask : (int)LayerIndex.world.mask | (int)LayerIndex.entityPrecise.mask;
        var hits = Physics.SphereCastAll(pos, 0.4f, seg.normalized, seg.magnitude, mask, QueryTriggerInteraction.Ignore);
        // Sorting nearest-first makes the first blocking collider along the segment decide where
        // the round stops.
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));           // nearest first
        foreach (var hit in hits)
        {
            // Hurtboxes of the owner's team, or those without a body, are skipped. An enemy
            // hurtbox or any plain world collider ends the flight.
            if (hit.collider.GetComponent<HurtBox>() is { } hb && hb &&
                !(hb.healthComponent && hb.healthComponent.body && hb.healthComponent.body.teamComponent.teamIndex != owner.teamComponent.teamIndex))
                continue;                                                               // the arc's own team, seen through
            // A hit at distance 0 began already overlapping, so its point is not used and the
            // round bursts where it is.
            if (hit.distance > 0) pos = hit.point;
            return true;
        }
        pos += seg;
        // Range is measured as flight time times launch speed, not path length. Speed 40 with
        // Range 60 ends after 1.5 s.
        return age * row.Speed > row.Range;                                             // out of range
    }

    /// <summary>Walks the same arc <see cref="Step"/> fires down and returns where the round
    /// ends up, filling <paramref name="points"/> with every third position along the way.</summary>
    public static Vector3 Predict(CharacterBody owner, SkillRow row, Vector3 from, Vector3 dir, List<Vector3> points = null)
    {
        var (pos, velocity, age) = (from, dir.normalized * row.Speed, 0f);
        points?.Clear();
        points?.Add(pos);
        // Predict calls the same Step, so the preview and the fired round step frame for frame
        // through the same physics.
        for (int s = 0; !Step(owner, row, ref pos, ref velocity, ref age); s++)
            if ((s + 1) % 3 == 0) points?.Add(pos);                                     // one point for every three fixed frames
        // This matches the Floor call in Burst, so the predicted end is where the puddle goes.
        if (row.Kind == "lob_ammo") pos = Floor(pos);                                   // the puddle lands on the ground below
        points?.Add(pos);
        return pos;
    }

    /// <summary>The ground under <paramref name="at"/>, or <paramref name="at"/> itself when
    /// there's none within reach.</summary>
    public static Vector3 Floor(Vector3 at)
    {
        var from = at + Vector3.up * 0.5f;
        // The ray starts 0.5 m up, so it finds ground up to 39.5 m below.
        return Physics.Raycast(from, Vector3.down, out var hit, 40f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
            ? hit.point : at;
    }

    void Burst(Vector3 at)
    {
        if (row.Kind == "lob_ammo") at = Floor(at);                                     // the puddle belongs under its own feet
        var radius = row.Radius * scale;
        Fx.Impact(row.Effect, at, radius);
        Vfx.Play(row.Vfx, "hit", at, radius);
        Fx.Sound(row.Id, "hit", at);
        if (damage)
            foreach (var hb in Fx.Enemies(owner, at, radius, 64))
            {
                Fx.Hit(owner, hb, row.DamagePct / 100f, row.ProcCoefficient, hb.transform.position);
                // A stackable buff with positive BuffStacks gets that many stacks, truncated to an
                // integer. Any other buff is applied once with a multiplier of 1.
                if (row.Buff != "none" && hb.healthComponent.body)
                    if (Sheet.Buff(row.Buff) is { CanStack: true } && row.BuffStacks > 0)
                        Buffs.AddStacks(owner, hb.healthComponent.body, row.Buff, (int)row.BuffStacks);
                    else Buffs.Apply(owner, hb.healthComponent.body, row.Buff, 1f);
            }
        // A puddle is left only by lob_ammo rounds with a positive Reach, scaled like the radius.
        if (row.Kind == "lob_ammo" && row.Reach > 0)                                    // it stayed where it landed
            DlrPuddle.Plant(owner, row, at, row.Reach * scale, damage);
        enabled = false;
        Destroy(gameObject);
    }

    void OnDestroy()
    {
        DeadlockAudio.Stop(loop);
        Vfx.Stop(vfx, 0.6f);
    }
}
