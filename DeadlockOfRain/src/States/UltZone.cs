/*
 * Two ultimates. UltZone buffs the caster on the server, plants a zone at his feet and returns to
 * the main state after a 0.6 second gesture. UltSelfBomb slows its holder through a fuse of
 * row.Duration seconds that ticks once a second. It then blasts and stuns enemies within
 * row.Radius, heals per kill on the server, and ends 0.6 seconds later.
 */
using DeadlockOfRain.Sheets;
using EntityStates;
using RoR2;
using System;
using UnityEngine;

namespace DeadlockOfRain.States
{
    // A stationary global zone where the caster stands.
    [Kind("ult_zone")]
    public sealed class UltZone : UltState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            if (anim) anim.Override("ult_start", 0.6f);
            // Only the server adds the buff, and it lasts row.Duration rather than the 0.6 second
            // life of this state.
            if (Server) Buffs.AddTimed(characterBody, row.Buff, row.Duration);
            DlrZone.Plant(characterBody, row, characterBody.footPosition, Server);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The zone outlives the state; a short gesture suffices.
            if (fixedAge >= 0.6f && isAuthority) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (anim) anim.StopOverride();
            base.OnExit();
        }
    }

    [Kind("ult_selfbomb")]
    public sealed class UltSelfBomb : UltState
    {
        private bool exploded;
        private int loop;
        /// <summary>
        /// Ticks played so far; tick n sounds once fixedAge reaches n seconds, so the first plays
        /// on the first fixed step.
        /// </summary>
        private int ticks;
        /// <summary>
        /// Handle of the latest tick sound, stopped before the next one starts and when the bomb
        /// goes off.
        /// </summary>
        private int tickSound;
        private GameObject fuse, ring;

        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            loop = Fx.Loop(row.Id, transform.position);
            // The bomb makes the holder move SLOWER, not faster.
            SlowWhileActive(row.MoveSpeedMult);
            fuse = Vfx.Play(row.Vfx, "loop", characterBody.corePosition, row.Radius,
                characterBody.coreTransform ? characterBody.coreTransform : transform);
            ring = Vfx.Play(row.Vfx, "aim", characterBody.footPosition, row.Radius, transform);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The final tick has its own sound so the countdown reads as such.
            if (!exploded && fixedAge >= ticks)
            {
                // With row.Duration 5, ticks play at 0, 1, 2, 3 and 4 seconds, and the one at 4
                // uses the final sound.
                bool last = ticks + 1 >= row.Duration;
                DeadlockAudio.Stop(tickSound);
                tickSound = Sound(last ? "tickFinal" : "tick");
                ticks++;
            }
            if (!exploded && fixedAge >= row.Duration) Explode();
            if (fixedAge >= row.Duration + 0.6f && isAuthority) outer.SetNextStateToMain();
        }

        private void Explode()
        {
            exploded = true;
            DeadlockAudio.Stop(tickSound);
            if (anim) anim.Override("ult_end", 0.8f);
            Vfx.Stop(fuse, 0.2f); Vfx.Stop(ring);
            Fx.Impact(row.Effect, transform.position, row.Radius);
            Vfx.Play(row.Vfx, "hit", characterBody.footPosition, row.Radius);
            Sound("end");
            if (Server)
            {
                // Kills from the blast refund health, counted as the deaths happen.
                int kills = 0;
                // Only deaths credited to the caster and reported while Fx.Blast runs are counted;
                // the finally unsubscribes the handler even if the blast throws.
                Action<DamageReport> count = r => { if (r != null && r.attackerBody == characterBody) kills++; };
                GlobalEventManager.onCharacterDeathGlobal += count;
                try { Fx.Blast(characterBody, transform.position, row.Radius, Coef, row.ProcCoefficient); }
                finally { GlobalEventManager.onCharacterDeathGlobal -= count; }
                foreach (var hb in Fx.Enemies(characterBody, transform.position, row.Radius, 64))
                    Fx.Stun(hb.healthComponent, row.StunDuration);
                // Healing scales with kills: a HealFraction of 0.1 and three kills restores 0.3 of
                // full health.
                if (kills > 0 && row.HealFraction > 0f)
                    healthComponent.HealFraction(row.HealFraction * kills, default);
            }
        }

        /// <summary>
        /// With row.Duration 5, leaving at 3.5 seconds or later still detonates, while leaving
        /// earlier ends the bomb without a blast.
        /// </summary>
        public override void OnExit()
        {
            // Cut short near the end of the fuse: it still detonates.
            if (!exploded && fixedAge >= row.Duration - 1.5f && characterBody) Explode();
            DeadlockAudio.Stop(loop); DeadlockAudio.Stop(tickSound);
            Vfx.Stop(fuse, 0.2f); Vfx.Stop(ring); base.OnExit();
        }
    }
}
