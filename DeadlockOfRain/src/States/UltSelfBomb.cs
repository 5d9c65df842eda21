using DeadlockOfRain.Sheets;
using EntityStates;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States;

// Self-destruct: a ticking countdown while moving slowed. At t=duration
// everything in `radius` is hurt and stunned, and each kill the blast lands
// heals a fraction of health.
[Kind("ult_selfbomb")]
public sealed class UltSelfBomb : UltState
{
    private bool exploded;
    private int loop;
    private int ticks;
    private int tickSound;
    private GameObject fuse, ring;

    public override void OnEnter()
    {
        base.OnEnter();
        Sound("cast");
        loop = Fx.Loop(row.Id, transform.position);
        // Slowed for the whole countdown.
        SlowWhileActive(row.MoveSpeedMult);
        fuse = Vfx.Play(row.Vfx, "loop", characterBody.corePosition, row.Radius, characterBody.coreTransform ? characterBody.coreTransform : transform);
        // The blast outline runs at ground level so the player sees where the
        // explosion lands.
        ring = Vfx.Play(row.Vfx, "aim", characterBody.footPosition, row.Radius, transform);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // One tick per whole second of age, starting at 0. With Duration 5 the ticks fall at 0, 1,
        // 2, 3 and 4 s, and the one at 4 s plays "tickFinal" because 4 + 1 >= 5.
        if (!exploded && fixedAge >= ticks)
        {
            bool last = ticks + 1 >= row.Duration;
            // Stops the previous tick sound so consecutive ticks never overlap.
            DeadlockAudio.Stop(tickSound);
            tickSound = Sound(last ? "tickFinal" : "tick");
            ticks++;
        }
        if (!exploded && fixedAge >= row.Duration) Explode();
        // Hold briefly after the detonation, then the authority side ends the state.
        if (fixedAge >= row.Duration + 0.6f && isAuthority) outer.SetNextStateToMain();
    }

    // Detonation: end pose and impact effects, then on the server the blast,
    // the stuns and the per-kill heal.
    private void Explode()
    {
        // Set first so FixedUpdate and OnExit can never detonate twice.
        exploded = true;
        DeadlockAudio.Stop(tickSound);
        if (anim) anim.Override("ult_end", 0.8f, false);
        Vfx.Stop(fuse, 0.2f);
        Vfx.Stop(ring, 0.1f);
        Fx.Impact(row.Effect, transform.position, row.Radius);
        Vfx.Play(row.Vfx, "hit", characterBody.footPosition, row.Radius);
        Sound("end");
        if (Server)
        {
            // Count the kills credited to this body while the blast resolves.
            int kills = 0;
            // Only deaths credited to this body count. The handler is attached just around the
            // blast call.
            void Count(DamageReport r) { if (r != null && r.attackerBody == characterBody) kills++; }
            GlobalEventManager.onCharacterDeathGlobal += Count;
            try { Fx.Blast(characterBody, transform.position, row.Radius, Coef, row.ProcCoefficient); }
            finally { GlobalEventManager.onCharacterDeathGlobal -= Count; }
            foreach (HurtBox hb in Fx.Enemies(characterBody, transform.position, row.Radius))
                Fx.Stun(hb.healthComponent, row.StunDuration);
            if (kills > 0 && row.HealFraction > 0f)
                healthComponent.HealFraction(row.HealFraction * kills, default);
        }
    }

    // An interrupt right at the wire still detonates - the blast is the skill.
    public override void OnExit()
    {
        // With Duration 5, an exit at 3.5 s or later still detonates. An earlier exit ends with no
        // blast.
        if (!exploded && fixedAge >= row.Duration - 1.5f && characterBody) Explode();
        DeadlockAudio.Stop(loop);
        DeadlockAudio.Stop(tickSound);
        Vfx.Stop(fuse, 0.2f);
        Vfx.Stop(ring, 0.1f);
        base.OnExit();
    }
}
