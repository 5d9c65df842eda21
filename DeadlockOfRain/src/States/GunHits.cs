using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States
{
    /// <summary>Server-side on-hit riders for primary gun and punch hits: melee knockback and stacking buffs.</summary>
    public static class GunHits
    {
        public static void Init() => GlobalEventManager.onServerDamageDealt += OnDamage;
        static void OnDamage(DamageReport r)
        {
            var info = r?.damageInfo;
            var a = r?.attackerBody;
            var v = r?.victimBody;
            // Own primary hits only, bullet or punch.
            if (info == null || !a || !v || info.damageType.damageSource != DamageSource.Primary || info.inflictor != a.gameObject) return;
            if (v.teamComponent.teamIndex == a.teamComponent.teamIndex) return;
            var gun = Survivors.GunRow(a);
            if (gun == null || !gun.Kind.StartsWith("gun_")) return;
            // Punch knockback toward the victim, weaker against champions.
            if (gun.MeleeKnock > 0f && HeroRuntime.Melee(a))
                Fx.KnockBack(a, v.healthComponent, v.corePosition - a.corePosition, gun.MeleeKnock * (v.isChampion ? 0.25f : 1f));
            // Stacking on-hit buff; the stack result picks the trigger effect over the plain hit effect.
            if (gun.Buff != "none")
            {
                // Buffs.Stack returns true when the stack sets off its trigger, which then shows
                // the trigger effect instead of the plain hit.
                bool fourth = Buffs.Stack(a, v, gun.Buff, info.crit);
                Relay.Vfx(gun.Vfx, fourth ? "trigger" : "hit", info.position, 1f, v.gameObject);
            }
        }
    }
}
