using DeadlockOfRain.Sheets;
using DeadlockOfRain.States;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    // "Quick Reload": refills the primary's clip at once, applies the skill's timed
    // buff and plays the reload cue partway through.
    [Kind("full_auto")]
    public sealed class FullAuto : DlrState
    {
        bool clipIn;

        public override void OnEnter()
        {
            base.OnEnter();
            if (row == null) return;
            Sound("cast");
            if (anim) anim.Gesture("reload", 1.6f);
            Vfx.Play(row.Vfx, "cast", characterBody.corePosition, characterBody.radius, transform); // body-anchored
            WraithAura.Ensure(characterBody);
            // The instant refill: ammo to full and the reload cancelled
            // (authority only — clip is synced via resync).
            var prim = Survivors.RowFor(skillLocator ? skillLocator.primary : null);
            if (isAuthority && rt != null && prim != null && prim.ClipSize > 0f)
            { rt.Reloading = false; rt.Ammo = (int)prim.ClipSize; }
            // The buff's sheet duration, else a 30s fallback.
            if (Server) Buffs.AddTimed(characterBody, row.Buff,
                Sheet.Buff(row.Buff)?.Duration ?? 30f);
            LorviroTest.Report("full-auto", true, characterBody.baseNameToken);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (row == null) { if (isAuthority) outer.SetNextStateToMain(); return; }
            if (!clipIn && fixedAge >= row.Duration * 0.6f) { clipIn = true; Sound("reload"); }
            if (fixedAge >= row.Duration && isAuthority)
                outer.SetNextStateToMain(); // the buff expires on its own — synced, and the UI must see it
        }
    }
}
