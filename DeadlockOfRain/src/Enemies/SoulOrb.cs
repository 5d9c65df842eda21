using System.Linq;
using DeadlockOfRain.Sheets;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace DeadlockOfRain.Enemies;

// The soul orb's entity states: idle (rises, bobs, becomes breakable after the arm time and
// fades out once its lifetime has passed), fade (a miss dissipates) and break (the reward,
// granted on the server).
public sealed class SoulOrbIdle : BaseState
{
    Vector3 from;
    bool armed; // hurtbox open, breakable

    /// <summary>
    /// Colliders toggle on every client; godMode is server state, so only the server sets it.
    /// </summary>
    void Arm(bool on)
    {
        armed = on;
        // toggle, not remove - the prefab's colliders are loaded once and shared
        foreach (var hb in gameObject.GetComponentsInChildren<HurtBox>(true))
            foreach (var c in hb.GetComponents<Collider>()) c.enabled = on;
        if (NetworkServer.active && healthComponent)
            healthComponent.godMode = !on;
    }

    public override void OnEnter()
    {
        base.OnEnter();
        // The check keeps a re-entered state from listing the same body twice.
        if (characterBody && !SoulOrb.Live.Contains(characterBody))
            SoulOrb.Live.Add(characterBody);
        from = transform.position;
        Arm(false); // immune; armed after the arm time
        if (SoulOrb.Row != null) SoulOrb.Sound(SoulOrb.Row.SpawnSound, gameObject, transform.position);
    }

    public override void Update()
    {
        base.Update();
        var row = SoulOrb.Row;
        if (row == null) return;
        // Arms once; the idle state never disarms again.
        if (!armed && age >= row.ArmTime) Arm(true);
        // The 0.05 floor avoids dividing by zero. RiseTime 1 at age 0.5 gives t = 0.5 and ease
        // 0.75.
        float t = Mathf.Clamp01(age / Mathf.Max(0.05f, row.RiseTime));
        float ease = 1f - (1f - t) * (1f - t);
        // The bob starts at sine phase zero when the rise ends, so the orb doesn't jump.
        float bob = t >= 1f ? Mathf.Sin((age - row.RiseTime) * 2.5f) * 0.08f : 0f;
        // The position is rebuilt from the spawn point each frame, so no drift accumulates.
        transform.position = from + Vector3.up * (row.Rise * ease + bob);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // Only the server decides a miss; lifetime counts from arming, so ArmTime 1 and Lifetime 5
        // fade at 6 s.
        if (NetworkServer.active && SoulOrb.Row is { } row
            && fixedAge >= row.ArmTime + row.Lifetime)
            outer.SetNextState(new SoulOrbFade()); // missed - the charge dissipates where it was
    }

    public override void OnExit()
    {
        // Clears immunity so the orb is never left in god mode after leaving idle.
        if (NetworkServer.active && healthComponent) healthComponent.godMode = false;
        if (characterBody) SoulOrb.Live.Remove(characterBody);
        base.OnExit();
    }
}

public sealed class SoulOrbFade : BaseState
{
    public override void OnEnter()
    {
        base.OnEnter();
        if (characterBody) SoulOrb.Live.Remove(characterBody);
        var row = SoulOrb.Row;
        if (row != null) SoulOrb.Sound(row.MissSound, gameObject, transform.position);
        // colliders off, so the fading orb can no longer be hit
        foreach (var hb in gameObject.GetComponentsInChildren<HurtBox>(true))
            foreach (var c in hb.GetComponents<Collider>()) c.enabled = false;
        var look = gameObject.GetComponentInChildren<SoulOrbLook>(true);
        if (look) look.Vanish(); // the orb shrinks away
        if (row != null)
            Vfx.SoulOrbEnd(transform.position, Sheet.Color(row.OrbColor), row.Radius, 8);
        // Counted on the server only, so clients don't add to the tally.
        if (NetworkServer.active) SoulOrb.Missed++;
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // The 0.6 s wait outlasts Vanish's 0.5 s shrink, so it completes before the object goes.
        if (NetworkServer.active && fixedAge >= 0.6f) Destroy(gameObject);
    }

    /// <summary>
    /// Only death may interrupt, so a fade or break can't be replaced by another state.
    /// </summary>
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
}

public sealed class SoulOrbBreak : BaseState
{
    public override void OnEnter()
    {
        base.OnEnter();
        if (characterBody) SoulOrb.Live.Remove(characterBody);
        var row = SoulOrb.Row;
        var at = characterBody ? characterBody.corePosition : transform.position;
        if (row != null)
        {
            SoulOrb.Sound(row.BreakSound, gameObject, at);
            SoulOrb.Sound(row.ClaimSound, gameObject, at);
            SoulOrb.Sound(row.GoldSound, gameObject, at);
            Vfx.SoulOrbClaim(at, Sheet.Color(row.OrbColor), row.Radius);
        }
        // hide the look for the burst
        var look = gameObject.GetComponentInChildren<SoulOrbLook>(true);
        // Deactivating also stops the look's Update and hides its trail.
        if (look) look.gameObject.SetActive(false);
        if (NetworkServer.active)
        {
            // The reward and the count run only on the server; sounds and effects play everywhere.
            SoulOrb.Reward(characterBody);
            SoulOrb.Broken++;
        }
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // The short delay lets the claim sounds and burst start before the object is destroyed.
        if (NetworkServer.active && fixedAge >= 0.1f)
            Destroy(gameObject);
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
}
