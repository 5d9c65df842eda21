using System.Collections.Generic;
using System.Linq;
using DeadlockOfRain.Sheets;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.Enemies;

// The soul orb a dying Trooper leaves: a small Neutral body built once from the drop row (the
// states in SoulOrb.cs, the look in SoulOrb.Look.cs), spawned by the server where the Trooper
// died. Breaking it pays the breaker the row's gold; the counters are read by the tests.
public static class SoulOrb
{
    /// <summary>The drop row, or null before Build.</summary>
    public static EnemyDropRow Row;
    /// <summary>The networked body prefab, registered by DeadlockContentProvider.</summary>
    public static GameObject Body;
    /// <summary>Orbs standing now (the idle state adds and every exit removes).</summary>
    public static readonly List<CharacterBody> Live = new List<CharacterBody>();
    public static int Spawned, Broken, Missed, Sounds;
    public static string LastSound;
    /// <summary>Set by SoulOrbLook when the exported orb model is used rather than the sphere.</summary>
    public static bool OwnMesh;

    public static void Build(Transform holder)
    {
        Row = EnemyDropRow.All.FirstOrDefault();
        if (Row == null) return;
        var go = new GameObject("DeadlockSoulOrbBody");
        go.transform.SetParent(holder, false);
        go.AddComponent<NetworkIdentity>();
        var team = go.AddComponent<TeamComponent>();
        team.teamIndex = TeamIndex.Neutral;
        var cb = go.AddComponent<CharacterBody>();
        cb.baseNameToken = Sheet.Token("name", Row.Id);
        cb.baseMaxHealth = 1f; cb.levelMaxHealth = 0f;
        var hc = go.AddComponent<HealthComponent>();
        var esm = go.AddComponent<EntityStateMachine>();
        esm.customName = "Body";
        esm.initialStateType = new SerializableEntityStateType(typeof(SoulOrbIdle));
        esm.mainStateType = new SerializableEntityStateType(typeof(SoulOrbIdle));
        var death = go.AddComponent<CharacterDeathBehavior>();
        death.deathStateMachine = esm;
        death.deathState = new SerializableEntityStateType(typeof(SoulOrbBreak));

        // the model: one sphere hurtbox the size of the orb, and the look
        var model = new GameObject("Model");
        model.transform.SetParent(go.transform, false);
        var locator = go.AddComponent<ModelLocator>();
        locator.modelTransform = model.transform;
        var hb = EnemyModel.OneHurtBox<SphereCollider>(model, sphere => sphere.radius = Row.Radius);
        hb.healthComponent = hc;
        var look = new GameObject("Look");
        look.transform.SetParent(model.transform, false);
        look.AddComponent<SoulOrbLook>();

        Enemies.AssetIdOf(go);
        Body = go;
    }

    /// <summary>Server: an orb where a Trooper named in the row died.</summary>
    public static void SpawnFor(CharacterBody victim)
    {
        if (!NetworkServer.active || !Body || Row == null || !victim) return;
        string tag = EnemyTag.Of(victim);
        if (tag == null || !Row.Enemies.Contains(tag)) return;
        var orb = Object.Instantiate(Body, victim.corePosition, Quaternion.identity);
        var team = orb.GetComponent<TeamComponent>();
        if (team) team.teamIndex = TeamIndex.Neutral;
        NetworkServer.Spawn(orb);
        Spawned++;
    }

    /// <summary>Plays one of the row's sound events and counts it.</summary>
    public static void Sound(string ev, GameObject on, Vector3 at)
    {
        if (string.IsNullOrEmpty(ev) || ev == "none") return;
        Sounds++;
        LastSound = ev;
        DeadlockAudio.Play(ev, on ? on.transform.position : at);
    }

    /// <summary>Server: the row's gold to whoever broke the orb (its last attacker's master).</summary>
    public static void Reward(CharacterBody orb)
    {
        if (Row == null || !orb || !orb.healthComponent) return;
        var attacker = orb.healthComponent.lastHitAttacker;
        var by = attacker ? attacker.GetComponent<CharacterBody>() : null;
        var master = by ? by.master : null;
        if (!master) return;
        master.money += (uint)Mathf.Max(0, Mathf.RoundToInt(Row.Gold));
    }
}
