using System.Collections.Generic;
using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain;

// One-off effect actors; each one's GameObject is named after its skill row's Id.

/// <summary>Incineration Field: ticks the row's burn onto every enemy inside it, for a lifetime
/// taken from the row's ChainCount.</summary>
public sealed class DlrFirePocket : MonoBehaviour
{
    CharacterBody owner;
    SkillRow row;
    string buff;
    float age, next;

    /// <summary>
    /// Nothing is planted without an owner or row, when the buff is "none", or anywhere but the
    /// server, so clients never run a pocket.
    /// </summary>
    public static void Plant(CharacterBody owner, SkillRow row, string buff, Vector3 at)
    {
        if (!owner || row == null || buff == "none" || !UnityEngine.Networking.NetworkServer.active) return;
        var p = new GameObject("DlrFirePocket_" + row.Id) { transform = { position = at } }.AddComponent<DlrFirePocket>();
        p.owner = owner; p.row = row; p.buff = buff;
    }

    void FixedUpdate()
    {
        age += Time.fixedDeltaTime;
        // The pocket also ends as soon as its owner is gone.
        if (!owner || age >= row.ChainCount) { Destroy(gameObject); return; }           // ChainCount = lifetime
        if (age < next) return;
        // next starts at 0, so the first tick lands on the first fixed frame. With Interval 0.5
        // the ticks then follow about every half second.
        next = age + row.Interval;
        foreach (var hb in Fx.Enemies(owner, transform.position, row.Radius, 64))
            if (hb.healthComponent.body is { } body && body)
                for (int i = 0; i < Mathf.Max(1, (int)row.BuffStacks); i++)
                    Buffs.Stack(owner, body, buff);                                     // one tick per stack
    }
}

/// <summary>A delayed blast: marks a spot (or follows a transform), then once the row's Duration
/// is up it bursts, damaging and stunning the enemies in its radius.</summary>
public sealed class DlrDelayed : MonoBehaviour
{
    CharacterBody owner;
    SkillRow row;
    Transform follow;
    float age;
    int loop;
    GameObject vfx;
    bool damage;

    public static void Plant(CharacterBody owner, SkillRow row, Vector3 at, Transform follow, bool damage)
    {
        var go = new GameObject("DlrDelayed_" + row.Id);
        go.transform.position = at;
        var me = go.AddComponent<DlrDelayed>();
        me.owner = owner;
        me.row = row;
        me.follow = follow;
        me.damage = damage;
        me.loop = Fx.Loop(row.Id, at);
        Fx.Impact("stun", at, 1f);
        // The cast effect rides the followed transform when there is one, otherwise this object.
        me.vfx = Vfx.Play(row.Vfx, "cast", at, row.Radius, follow ? follow : go.transform);
    }

    void FixedUpdate()
    {
        // Once the followed transform is destroyed, the blast stays where it last was.
        if (follow) transform.position = follow.position;
        age += Time.fixedDeltaTime;
        if (age < row.Duration) return;
        // If the owner is gone when time is up, nothing bursts; the object is only removed.
        if (owner)
        {
            Fx.Impact(row.Effect, transform.position, row.Radius);
            Vfx.Play(row.Vfx, "hit", transform.position, row.Radius);
            Fx.Sound(row.Id, "hit", transform.position);
            if (damage)
            {
                Fx.Blast(owner, transform.position, row.Radius, row.DamagePct / 100f, row.ProcCoefficient);
                foreach (var hb in Fx.Enemies(owner, transform.position, row.Radius, 64))
                    Fx.Stun(hb.healthComponent, row.StunDuration);
            }
        }
        Destroy(gameObject);
    }

    void OnDestroy()
    {
        DeadlockAudio.Stop(loop);
        Vfx.Stop(vfx, 0.2f);
    }
}
