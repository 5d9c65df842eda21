/*
 * Runs a held ultimate. At entry, the server starts a throw on each enemy within Radius of the
 * caster, aimed along the direction at cast time, while the caster is slowed and faces the aim.
 * Once Interval has passed, a one-time step stops the hold loop and plays the throw cue and the
 * effect reaching Reach ahead. The state returns to main at Duration.
 */
using DeadlockOfRain.Sheets;
using DeadlockOfRain.States;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    [Kind("ult_telekinesis")]
    public sealed class UltTelekinesis : UltState
    {
        int loop;
        bool thrown;

        public override void OnEnter()
        {
            base.OnEnter();
            if (row == null) return;
            Sound("cast");
            if (anim) anim.Override("ult_start", row.Interval);
            Vfx.Play(row.Vfx, "cast", characterBody.footPosition, row.Radius, transform);
            SlowWhileActive(row.MoveSpeedMult);
            characterBody.SetAimTimer(row.Duration + 0.5f);
            loop = Fx.Loop(row.Id, transform.position);
            if (Server)
            {
                // Enemies are gathered only once, at entry, so anything that enters the radius
                // later isn't caught.
                foreach (var h in Fx.Enemies(characterBody, characterBody.corePosition, row.Radius))
                    WraithThrown.Begin(characterBody, h.healthComponent.body, row, ThrowDir);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (row == null) { if (isAuthority) outer.SetNextStateToMain(); return; }
            // The throw plays once the hold interval has passed.
            if (!thrown && fixedAge >= row.Interval)
            {
                thrown = true;
                Sound("end");
                DeadlockAudio.Stop(loop);
                // The loop animation fills the time left after the hold, Duration minus Interval.
                if (anim) anim.Override("ult_loop", row.Duration - row.Interval);
                // The effect's far point is flattened onto the horizontal plane, so it reaches
                // Reach ahead at the caster's height.
                var fwd = ThrowDir; fwd.y = 0f;
                Vfx.Play(row.Vfx, "trigger", characterBody.corePosition, row.Radius, null,
                    characterBody.corePosition + fwd.normalized * row.Reach);
            }
            if (fixedAge >= row.Duration && isAuthority) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // The loop is stopped here as well, so an exit before Interval still silences it.
            DeadlockAudio.Stop(loop);
            if (anim) anim.StopOverride();
            base.OnExit();
        }
    }
}
