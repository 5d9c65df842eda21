using System;
using System.Linq;
using DeadlockOfRain.States;
using HarmonyLib;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
namespace DeadlockOfRain;

/// <summary>
/// Purely cosmetic replication through one effect with a generic payload: the effect's
/// genericUInt packs the kind, the moment and a row index, it replicates like any other effect,
/// and RelayFx plays it back on every client through the normal effect paths.
/// </summary>
public static class Relay
{
    internal enum Kind : uint { Vfx = 1, Sound, Impact, Flash, Bolt, Shot, Reload, Cards }
    internal static readonly string[] Moments = { "cast", "loop", "hit", "end", "wave", "muzzle", "trigger", "aim", "reload", "hop", "slam" };
    /// <summary>Low 4 bits kind, next 4 the moment's index into Moments, the rest the row's
    /// index into its own table.</summary>
    static void Send(Kind k, int index, int moment, EffectData d)
    {
        if (Net.RelayDef == null || Net.RelayDef.index == EffectIndex.Invalid || index < 0 || moment < 0)
            return;
        d.genericUInt = (uint)k | (uint)moment << 4 | (uint)index << 8;
        EffectManager.SpawnEffect(Net.RelayDef.index, d, true);
    }

    static int Moment(string m) => Array.IndexOf(Moments, m);

    public static void Vfx(string id, string moment, Vector3 at, float radius = 1f,
        GameObject follow = null, Vector3? to = null, float angle = 0f)
    {
        if (id == null || id == "none") return;
        var d = new EffectData { origin = at, scale = radius, genericFloat = angle,
            genericBool = to.HasValue, start = to ?? at };
        if (follow && follow.GetComponent<NetworkIdentity>()) d.SetNetworkedObjectReference(follow);
        Send(Kind.Vfx, Array.FindIndex(Sheets.EffectRow.All, r => r.Id == id), Moment(moment), d);
    }

    public static void Sound(string skillId, string moment, Vector3 at) =>
        Send(Kind.Sound, Array.FindIndex(Sheets.SoundRow.All, r => r.Skill == skillId),
            Moment(moment), new EffectData { origin = at });

    public static void Impact(string effectId, Vector3 at, float radius = 1f) =>
        Send(Kind.Impact, Array.FindIndex(Sheets.EffectRow.All, r => r.Id == effectId), 0,
            new EffectData { origin = at, scale = radius });

    public static void Flash(Vector3 at, Color c, float range, float life) =>
        Send(Kind.Flash, 0, 0, new EffectData { origin = at, color = c, scale = range, genericFloat = life });

    public static void Bolt(Vector3 a, Vector3 b, Color c, float width, float life) =>
        Send(Kind.Bolt, 0, 0, new EffectData { origin = a, start = b, color = c, scale = width, genericFloat = life });

    /// <summary>A Deadlock gun shot: breaks the shooter's smoke everywhere and plays the shot
    /// effects on the other clients.</summary>
    public static void Shot(CharacterBody body, bool left, Vector3 aim = default)
    {
        if (!body || (!NetworkServer.active && !NetworkClient.active)) return;
        var d = new EffectData { origin = body.corePosition, genericBool = left, start = aim };
        d.SetNetworkedObjectReference(body.gameObject);
        Send(Kind.Shot, 0, 0, d);
    }

    /// <summary>A reload: its effects on the other clients and the server-side full-auto buff
    /// reset. The outcome rides in the moment: 0 a reload begun, 1 an active reload hit, 2 a miss.</summary>
    public static void Reload(CharacterBody body, int outcome = 0)
    {
        if (!body || (!NetworkServer.active && !NetworkClient.active)) return;
        var d = new EffectData { origin = body.corePosition };
        d.SetNetworkedObjectReference(body.gameObject);
        Send(Kind.Reload, 0, outcome, d);
    }

    /// <summary>The Wraith's stored cards: the owner's count (in the index) and maximum, shown by
    /// WraithCardHalo on the other clients.</summary>
    public static void Cards(CharacterBody body, int count, int max)
    {
        if (!body || (!NetworkServer.active && !NetworkClient.active)) return;
        var d = new EffectData { origin = body.corePosition, genericFloat = max };
        d.SetNetworkedObjectReference(body.gameObject);
        Send(Kind.Cards, count, 0, d);
    }

    public static int Received;

    internal static void Play(EffectData d)
    {
        Received++;
        var kind = (Kind)(d.genericUInt & 15u);
        int moment = (int)(d.genericUInt >> 4 & 15);
        int file = (int)(d.genericUInt >> 8);
        var target = d.ResolveNetworkedObjectReference();
        switch (kind)
        {
            case Kind.Vfx when file < Sheets.EffectRow.All.Length:
                DeadlockOfRain.Vfx.Play(Sheets.EffectRow.All[file].Id, Moments[moment], d.origin, d.scale,
                    target ? target.transform : null, d.genericBool ? d.start : (Vector3?)null, d.genericFloat);
                break;
            case Kind.Sound when file < Sheets.SoundRow.All.Length:
                Fx.Sound(Sheets.SoundRow.All[file].Skill, Moments[moment], d.origin);
                break;
            case Kind.Impact when file < Sheets.EffectRow.All.Length:
                Fx.Impact(Sheets.EffectRow.All[file].Id, d.origin, d.scale);
                break;
            case Kind.Flash:
                DeadlockOfRain.Vfx.Flash(d.origin, d.color, d.scale, d.genericFloat);
                break;
            case Kind.Bolt:
                DeadlockOfRain.Vfx.Bolt(d.origin, d.start, d.color, d.scale, d.genericFloat);
                break;
            case Kind.Shot:
            case Kind.Reload:
            {
                var body = target ? target.GetComponent<CharacterBody>() : null;
                if (body)
                {
                    if (kind == Kind.Shot) GunState.BreakSmoke(body);
                    // The shooter's own client already played these effects; every other
                    // client plays them here.
                    if (!body.hasEffectiveAuthority)
                    {
                        if (kind == Kind.Shot) GunState.ShotFx(body, d.genericBool, d.start);
                        else if (moment == 0) GunState.ReloadFx(body);
                        else GunState.ReloadTryFx(body, moment);
                        LorviroTest.Report("coop-remote-" + (kind == Kind.Shot ? "shot" : "reload"),
                            true, body.baseNameToken);
                    }
                    if (kind == Kind.Reload && NetworkServer.active) Buffs.Clear(body, GunState.FullAutoBuff);
                }
                break;
            }
            case Kind.Cards:
            {
                var halo = target ? target.GetComponent<WraithCardHalo>() : null;
                // The owner shows its own count; the others take the relayed one.
                if (halo && !(target.GetComponent<CharacterBody>() is { hasEffectiveAuthority: true }))
                    halo.Set(file, (int)d.genericFloat);
                break;
            }
        }
    }
}

public sealed class RelayFx : MonoBehaviour
{
    void Start()
    {
        var effect = GetComponent<EffectComponent>();
        try { if (effect && effect.effectData != null) Relay.Play(effect.effectData); }
        catch (Exception x) { Log.Warn("relay: " + x.Message); }
        Destroy(gameObject);
    }
}
