/*
 * Casts a siphon cloud that rides on the caster. On every instance it plays the cast and loop
 * effects, the sound and the gesture, and starts a TimedLoop for row.Duration. The server alone
 * adds the timed buff and spawns the effect prefab, sets up its siphon controller from the row,
 * attaches it to the caster and schedules its destruction at row.Duration. The state itself hands
 * back to main after 0.3 s, while the cloud keeps running.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using DeadlockOfRain.Sheets;

namespace DeadlockOfRain.States {
    // Mired Urn: a siphon cloud attached to the caster that drains nearby enemies.

    [Kind("mired_urn")]
    public sealed class MiredUrn : DlrState {
        public override void OnEnter() {
            base.OnEnter();
            Vfx.Play(row.Vfx, "cast", characterBody.footPosition, row.Radius);
            Vfx.Play(row.Vfx, "loop", characterBody.footPosition, row.Radius, transform, null, 0f, row.Duration);
            Sound("cast");
            if (anim) anim.Gesture("secondary");
            TimedLoop.Run(gameObject, row, row.Duration, null);
            // Everything below runs only on the server.
            if (!Server) return;
            Buffs.AddTimed(characterBody, row.Buff, row.Duration);
            GameObject prefab = Fx.Prefab(row.Effect);
            if (!prefab) return;
            GameObject coop = Instantiate(prefab, transform.position, Quaternion.identity);
            var vortex = coop.GetComponent<SiphonNearbyController>();
            if (vortex) {
                vortex.Networkradius = row.Radius;
                // ChainCount is truncated toward zero when cast to int, so 3.9 allows 3 targets.
                vortex.NetworkmaxTargets = (int)row.ChainCount;
                vortex.damagePerSecondCoefficient = Coef;
                // Ticks per second are the inverse of Interval, floored at 0.05 s: Interval 0.5
                // gives 2 ticks a second, and Interval 0 gives 20.
                vortex.tickRate = 1f / Mathf.Max(0.05f, row.Interval);
                vortex.allowSiphonOutOfCombat = true;
            }
            coop.GetComponent<NetworkedBodyAttachment>().AttachToGameObjectAndSpawn(gameObject);
            // The cloud lasts exactly the row's duration, independent of this short state.
            Destroy(coop, row.Duration);
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (fixedAge >= 0.3f && isAuthority) outer.SetNextStateToMain();
        }
    }
}
