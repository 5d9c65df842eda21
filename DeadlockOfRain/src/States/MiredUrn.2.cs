/*
 * Casts a siphon field around the caster. Every machine plays the cast sound, the gesture and a
 * timed loop. Only the server adds the row's timed buff and spawns the effect prefab, then sets
 * the prefab's siphon controller from the sheet row, attaches it to the caster and destroys it
 * after the row's duration. The state itself hands back to main after 0.3 s, so the field outlives
 * it.
 */
using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States
{
    /// <summary>A siphon field around the caster for the ability's duration.</summary>
    [Kind("mired_urn")]
    public sealed class MiredUrn : DlrState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            if (anim) anim.Gesture("secondary", 1f);
            TimedLoop.Run(gameObject, row, row.Duration);
            // Clients stop here, so the buff, the field spawn and its later destruction are the
            // server's alone.
            if (!Server) return;
            Buffs.AddTimed(characterBody, row.Buff, row.Duration);
            // The game's own siphon field, attached to the caster.
            var prefab = Fx.Prefab(row.Effect);
            // A row whose effect has no prefab still gets its buff, just no field.
            if (!prefab) return;
            var field = UnityEngine.Object.Instantiate(prefab, base.transform.position, Quaternion.identity);
            var siphon = field.GetComponent<RoR2.SiphonNearbyController>();
            if (siphon)
            {
                siphon.Networkradius = row.Radius;
                // The cast truncates, so a ChainCount of 3.7 allows 3 targets.
                siphon.NetworkmaxTargets = (int)row.ChainCount;
                siphon.damagePerSecondCoefficient = Coef;
                // Interval is seconds between ticks and tickRate is ticks per second. Interval 0.5
                // gives 2 ticks a second, and the 0.05 floor caps it at 20 even for an Interval of
                // 0.
                siphon.tickRate = 1f / Mathf.Max(0.05f, row.Interval);
                siphon.allowSiphonOutOfCombat = true;   // it's your field, not an item's
            }
            field.GetComponent<RoR2.NetworkedBodyAttachment>().AttachToGameObjectAndSpawn(gameObject);
            // Timed to the same duration as the buff, so field and buff end together.
            UnityEngine.Object.Destroy(field, row.Duration);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= 0.3f && isAuthority) outer.SetNextStateToMain();
        }
    }
}
