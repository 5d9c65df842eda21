/*
 * Casts, throws one projectile along the aim partway through, and returns to main when the
 * attack-speed-scaled duration ends. The thrown flag ties FixedUpdate and OnExit together so the
 * projectile launches once, even when the state is cut short.
 */
using DeadlockOfRain.Sheets;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace DeadlockOfRain.States
{
    /// <summary>Geyser / icetrap style: cast, pause briefly, throw a projectile.</summary>
    [Kind("projectile")]
    public sealed class ThrowProjectile : DlrState
    {
        /// <summary>
        /// Set by Throw, so neither FixedUpdate nor OnExit can launch a second projectile.
        /// </summary>
        private bool thrown;

        public override void OnEnter()
        {
            base.OnEnter();
            // For example, Duration 1 s at attack speed 2 gives dur 0.5 s, and the throw lands at
            // 0.2 s.
            dur = row.Duration / attackSpeedStat;
            if (anim) anim.Gesture("secondary", 1f);
            Sound("cast");
            characterBody.SetAimTimer(2f);
            // Only multipliers below 1 slow the caster; anything at or above 1 leaves speed
            // unchanged.
            SlowWhileActive(row.MoveSpeedMult < 1 ? row.MoveSpeedMult : 1f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!thrown && fixedAge >= dur * 0.4f) Throw();
            if (fixedAge >= dur && isAuthority) outer.SetNextStateToMain();
        }

        private void Throw()
        {
            thrown = true;
            var ray = GetAimRay();
            DlrProjectile.Launch(characterBody, row, ray.origin, ThrowDir, Server);
        }

        public override void OnExit()
        {
            if (!thrown && row != null) Throw();   // never lose a thrown ability to an early exit
            base.OnExit();
        }
    }
}
