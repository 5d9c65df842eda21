using System.Collections.Generic;
using EntityStates;
using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    /// Aiming the lob: shows the predicted arc until primary is pressed (or a
    /// test run has waited long enough), then hands off to the throw.
    /// Secondary again cancels.
    [Kind("lob_ammo")]
    public sealed class ThrowSplatter : DlrState
    {
        private GameObject marker;
        private readonly List<Vector3> path = new List<Vector3>();
        private float scale = 1f;

        public override void OnEnter()
        {
            base.OnEnter();
            // Renewed every step to keep the body facing the aim for the whole state.
            characterBody.SetAimTimer(2f);
            if (!isAuthority) return;
            var primary = Survivors.RowFor(skillLocator ? skillLocator.primary : null);
            // Negative ammo means the clip was never filled, so it starts at the primary's
            // ClipSize.
            if (rt != null && rt.Ammo < 0 && primary != null) rt.Ammo = (int)primary.ClipSize;
            if (rt != null && !rt.CanFire)
            {
                if (!rt.Reloading && primary != null)
                {
                    rt.BeginReload(primary, attackSpeedStat);
                    if (anim) anim.Gesture("reload", 1f);
                    Relay.Reload(characterBody, 0);
                }
                // An empty clip leaves the state at once, starting a reload unless one is already
                // running.
                outer.SetNextStateToMain();
                return;
            }
            scale = SplatterThrow.Scale(row, rt);
            // The marker shrinks with the share of a full throw that the loaded rounds cover.
            marker = Vfx.Play(row.Vfx, "aim", transform.position, row.Radius * scale);
        }

        public override void Update()
        {
            base.Update();
            if (!marker) return;
            var landing = DlrLob.Predict(characterBody, row, MuzzlePos(), GetAimRay().direction, path);
            Vfx.SetArc(marker, path, landing);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            characterBody.SetAimTimer(2f);
            var bot = LorviroTest.Active || DpsBench.Active;
            // Test and bench runs throw on their own after 0.8 s.
            if ((inputBank && inputBank.skill1.justPressed) || (bot && fixedAge >= 0.8f))
            {
                outer.SetNextState(new SplatterThrow { RowOverride = row });
                return;
            }
            // The 0.1 s wait keeps the press that opened aiming from cancelling it.
            if (!bot && inputBank && inputBank.skill2.justPressed && fixedAge > 0.1f)
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            Vfx.Stop(marker, 0.1f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }

    /// The throw itself: spends rounds from the clip and launches the lob
    /// partway through the cast.
    public sealed class SplatterThrow : DlrState
    {
        private int rounds = -1;
        private bool thrown, botAim;

        /// The throw lowers to where the owner's target is standing: the foe
        /// closest to the aim line within half the range, taking the launch
        /// angle whose predicted landing meets them. Falls back to the raw
        /// aim when nothing is in line.
        private Vector3 FloorAim(Vector3 aim)
        {
            var lob = MuzzlePos();
            CharacterBody best = null;
            float miss = float.MaxValue;
            // Only foes in front of the muzzle within half the range count. The one nearest the
            // aim line is chosen by perpendicular distance.
            foreach (var target in Fx.Enemies(characterBody, lob, row.Range * 0.5f))
            {
                var tb = target.healthComponent.body;
                if (!tb) continue;
                var to = tb.corePosition - lob;
                float along = Vector3.Dot(to, aim);
                if (along <= 0f) continue;
                var offsetting = (to - aim * along).magnitude;
                if (offsetting < miss) { miss = offsetting; best = tb; }
            }
            if (!best) return aim;
            var flat = best.footPosition - lob;
            flat.y = 0f;
            // A target almost straight above or below leaves no horizontal heading, so the raw aim
            // is kept.
            if (flat.sqrMagnitude < 0.01f) return aim;
            // Sweep launch angles and keep the one whose predicted landing is
            // closest to the target's feet.
            var horizontal = flat.normalized;
            var floored = aim;
            float spent = float.MaxValue;
            // 47 angles in 2.5° steps, from 70° down to 45° up.
            for (var step = -70f; step <= 45f; step += 2.5f)
            {
                var dir = Vector3.RotateTowards(horizontal, step < 0f ? Vector3.down : Vector3.up, Mathf.Abs(step) * Mathf.Deg2Rad, 0f);
                float spend = Vector3.Distance(DlrLob.Predict(characterBody, row, lob, dir), best.footPosition);
                if (spend >= spent) continue;
                spent = spend;
                floored = dir;
            }
            return floored;
        }

        /// Share of a full throw that the loaded rounds would cover right now.
        public static float Scale(SkillRow row, HeroRuntime rt)
        {
            if (row.AmmoCost <= 0f || rt == null || rt.Ammo < 0) return 1f;
            // For example AmmoCost 4 with 2 rounds loaded gives 0.5. Unset ammo counts as a full
            // throw.
            return Mathf.Clamp01(Mathf.Min(rt.Rounds, row.AmmoCost) / row.AmmoCost);
        }

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority && rt != null)
            {
                // Spends at least one round and at most AmmoCost. Only the authority spends; the
                // count reaches others through serialization.
                rounds = Mathf.Max(1, Mathf.Min(rt.Rounds, (int)row.AmmoCost));
                rt.Spend(rounds);
            }
            if (isAuthority)
            {
                // Test and bench runs aim at the nearest enemy.
                if (LorviroTest.Active || DpsBench.Active)
                {
                    OwnerAim = FloorAim(GetAimRay().direction);
                    botAim = true;
                }
            }
            dur = row.Duration / attackSpeedStat;
            if (anim) anim.Gesture("secondary", 1f);
            Sound("cast");
            characterBody.SetAimTimer(2f);
        }

        /// Share of a full throw's rounds actually spent.
        private float Fraction
        {
            // Stays 1 until rounds is known; 3 of 4 rounds gives 0.75.
            get { return rounds < 0 || row.AmmoCost <= 0f ? 1f : Mathf.Clamp01(rounds / row.AmmoCost); }
        }

        private void Throw()
        {
            thrown = true;
            DlrLob.Launch(characterBody, row, MuzzlePos(),
                botAim ? OwnerAim : ThrowDir, Server, Fraction);
            // Reload starts once the clip is empty.
            var primary = Survivors.RowFor(skillLocator ? skillLocator.primary : null);
            if (isAuthority && rt != null && rt.Ammo <= 0 && !rt.Reloading && primary != null)
            {
                rt.BeginReload(primary, attackSpeedStat);
                if (anim) anim.Gesture("reload", 1f);
                Relay.Reload(characterBody, 0);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Launches at 30% of the attack-speed-scaled duration, so Duration 1 at speed 2
            // launches at 0.15 s.
            if (!thrown && fixedAge >= dur * 0.3f) Throw();
            if (fixedAge >= dur && isAuthority) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // An interrupted cast still launches, so spent rounds are never lost.
            if (!thrown && row != null) Throw();
            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Carries the spent count so every copy scales the lob the same way.
            writer.Write(rounds);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            rounds = reader.ReadInt32();
        }
    }
}
