using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States;

// Jumpstart: a short cast that zaps every enemy in `radius`, costs the caster
// a flat slice of health, refreshes the skill's buff and adds passive stacks.
// The cast pose is frozen and the caster rooted for `MinDuration`.
[Kind("jumpstart")]
public sealed class Jumpstart : DlrState
{
    private bool paused, released;        // pose freeze state

    public override void OnEnter()
    {
        base.OnEnter();
        // With no row nothing happens here, and FixedUpdate ends the state on its first tick.
        if (row == null) return;
        WhiteFlash(characterBody, row.MinDuration);
        // Rooted for the pose window.
        if (Server && row.MinDuration > 0f)
            characterBody.AddTimedBuff(RoR2Content.Buffs.Entangle, row.MinDuration);
        // The motor is driven by the authority. Zeroing it keeps momentum from carrying the rooted
        // caster.
        if (isAuthority && characterMotor) characterMotor.velocity = Vector3.zero;
        Sound("cast");
        // The clip is sped up to fit Duration but never slowed. A 1.2 s clip plays at rate 2 for a
        // Duration of 0.6 and at rate 1 for a Duration of 2.
        if (anim) anim.Gesture("secondary", Mathf.Max(1f, anim.ClipLength("secondary") / Mathf.Max(0.1f, row.Duration)));
        Vfx.Play(row.Vfx, "cast", VictorAura.ArmPoint(characterBody), 1f, null, characterBody.corePosition);
        Vfx.Play(row.Vfx, "strike", characterBody.footPosition, 1f, null, characterBody.corePosition);
        if (row.Radius > 0f) Vfx.Play(row.Vfx, "nova", characterBody.footPosition, row.Radius);
        // Clients stop after the visuals. The damage, health cost, buff and stacks are applied on
        // the server only.
        if (!Server) return;
        if (row.DamagePct > 0f && row.Radius > 0f)
            foreach (HurtBox hb in Fx.Enemies(characterBody, characterBody.corePosition, row.Radius))
            {
                CharacterBody t = hb.healthComponent.body;
                Vector3 at = t ? t.corePosition : hb.transform.position;
                Fx.Hit(characterBody, hb, row.DamagePct / 100f, row.ProcCoefficient, at);
                Relay.Vfx(row.Vfx, "zap", at, 1f, null, characterBody.corePosition);
            }
        // Non-lethal by default, so the cast itself cannot kill the caster.
        VictorPain.HurtSelf(characterBody, row.SelfDamageFlat);
        // Refresh the skill buff.
        Buffs.Clear(characterBody, row.Buff);
        // When the buff has no sheet row, the duration falls back to 5 s.
        Buffs.AddTimed(characterBody, row.Buff, Sheet.Buff(row.Buff)?.Duration ?? 5f);
        HeroRow hero = Sheet.Hero(Survivors.HeroOf(characterBody));
        // At least one stack. A BuffStacks of 2.7 truncates to 2.
        if (hero != null && hero.PassiveBuff != "none") VictorPain.Add(characterBody, hero.PassiveBuff, (int)Mathf.Max(1f, row.BuffStacks));
    }

    // Shortly after the cast starts the animator is frozen and the caster held
    // still until `MinDuration`, then everything is released.
    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (row != null && !released)
        {
            if (fixedAge < row.MinDuration)
            {
                // The 0.06 s delay lets the gesture start before the animator is disabled.
                if (!paused && anim && fixedAge >= 0.06f) { anim.enabled = false; paused = true; }
                // Hold still while the pose is frozen.
                if (isAuthority && characterMotor) characterMotor.velocity = Vector3.zero;
            }
            else Release();
        }
        // State ends with the swing, not with the click.
        if (isAuthority && (row == null || fixedAge >= row.Duration)) outer.SetNextStateToMain();
    }

    /// <summary>
    /// Safe to repeat. It re-enables the animator only if this state disabled it.
    /// </summary>
    private void Release()
    {
        released = true;
        if (paused && anim) anim.enabled = true;
        paused = false;
    }

    /// <summary>
    /// An interrupted cast would otherwise leave the animator disabled.
    /// </summary>
    public override void OnExit() { Release(); base.OnExit(); }

    // A brief white flash over the model, fading 1 -> 0 over `seconds`.
    private static void WhiteFlash(CharacterBody b, float seconds)
    {
        CharacterModel cm = b && b.modelLocator && b.modelLocator.modelTransform ? b.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
        if (!cm || seconds <= 0f) return;
        TemporaryOverlayInstance o = TemporaryOverlayManager.AddOverlay(cm.gameObject);
        o.duration = seconds;
        o.animateShaderAlpha = true;
        o.alphaCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
        o.destroyComponentOnEnd = true;
        o.originalMaterial = Vfx.Mat("mat_flash_white", Color.white);
        o.AddToCharacterModel(cm);
    }

    public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.PrioritySkill;
}
