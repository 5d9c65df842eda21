using DeadlockOfRain.Sheets;
using EntityStates;
using UnityEngine;

namespace DeadlockOfRain.States
{
    // SECONDARY: Splatter Throw, aim window. Press M1 to throw.
    [Kind("lob_ammo")]
    public sealed class ThrowSplatter : DlrState
    {
        private GameObject marker;
        private readonly System.Collections.Generic.List<Vector3> path = new System.Collections.Generic.List<Vector3>();
        private float scale = 1f;

        // Redraw the arc and landing marker every frame so it tracks the aim.
        public override void Update()
        {
            base.Update();
            if (!marker) return;
            Vector3 impactAt = DlrLob.Predict(characterBody, row, MuzzlePos(), GetAimRay().direction, path);
            Vfx.SetArc(marker, path, impactAt);
        }

        public override void OnEnter()
        {
            base.OnEnter();
            characterBody.SetAimTimer(2f);
            if (!isAuthority) return;

            var r = Survivors.RowFor(skillLocator ? skillLocator.primary : null);
            // Fill an unset clip, and start the reload if there is nothing to fire.
            if (rt != null && rt.Ammo < 0 && r != null) rt.Ammo = (int)r.ClipSize;
            if (rt != null && !rt.CanFire)
            {
                if (!rt.Reloading && r != null)
                {
                    rt.BeginReload(r, attackSpeedStat);
                    if (anim) anim.Gesture("reload", 1f);
                    Relay.Reload(characterBody);
                }
                outer.SetNextStateToMain();
                return;
            }
            scale = SplatterThrow.Scale(row, rt);
            // Same radius the landing will have.
            marker = Vfx.Play(row.Vfx, "aim", transform.position, row.Radius * scale);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            characterBody.SetAimTimer(2f);

            // Test bots throw on their own after a short aim.
            bool bot = LorviroTest.Active || DpsBench.Active;
            if ((inputBank && inputBank.skill1.justPressed) || (bot && fixedAge >= 0.8f))
            { outer.SetNextState(new SplatterThrow { RowOverride = row }); return; }
            bool press = !bot && inputBank && inputBank.skill2.justPressed;
            if (press && fixedAge > 0.1f) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            Vfx.Stop(marker);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
            => InterruptPriority.PrioritySkill;
    }

    // THE throw, entered from the aim window. Wind up and let fly.
    public sealed class SplatterThrow : DlrState
    {
        private bool thrown;
        private int rounds = -1;  // -1: not set
        private bool botAim;

        // Test bots aim at the enemy closest to their aim line and pick the pitch whose predicted
        // landing comes nearest to its feet.
        private Vector3 FloorAim(Vector3 aim)
        {
            Vector3 origin = MuzzlePos();
            RoR2.CharacterBody best = null;
            float bestPerp = float.MaxValue;
            foreach (var hb in Fx.Enemies(characterBody, origin, row.Range * 0.5f, 64))
            {
                var tb = hb.healthComponent.body;
                if (!tb) continue;
                Vector3 to = tb.corePosition - origin;
                float along = Vector3.Dot(to, aim);
                if (along <= 0f) continue;  // behind the camera: not what he is aiming at
                float perp = (to - aim * along).magnitude;
                if (perp < bestPerp) { bestPerp = perp; best = tb; }
            }
            if (!best) return aim;
            Vector3 flat = best.footPosition - origin; flat.y = 0;
            if (flat.sqrMagnitude < 0.01f) return aim;
            Vector3 dir = flat.normalized;

            // Sweep pitches from 70 degrees down to 45 up in 2.5 degree steps.
            Vector3 best2 = aim;
            float bestd = float.MaxValue;
            for (float pp = -70f; pp <= 45f; pp += 2.5f)
            {
                Vector3 cand = Vector3.RotateTowards(dir, pp < 0f ? Vector3.down : Vector3.up,
                    Mathf.Abs(pp) * Mathf.Deg2Rad, 0f);
                float m = Vector3.Distance(DlrLob.Predict(characterBody, row, origin, cand), best.footPosition);
                if (m < bestd) { bestd = m; best2 = cand; }
            }
            return best2;
        }

        // Share of a full charge the loaded rounds make up; 1 when ammo is not tracked.
        public static float Scale(SkillRow row, HeroRuntime rt)
        {
            if (row.AmmoCost <= 0f || rt == null || rt.Ammo < 0) return 1f;
            return Mathf.Clamp01(Mathf.Min((float)rt.Rounds, row.AmmoCost) / row.AmmoCost);
        }

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority && rt != null)
            {
                // Spend up to a full charge, at least one round.
                rounds = Mathf.Max(1, Mathf.Min(rt.Rounds, (int)row.AmmoCost));
                rt.Spend(rounds);
            }
            // Test bots aim at the nearest enemy instead of following the crosshair.
            if (isAuthority && (LorviroTest.Active || DpsBench.Active))
            { OwnerAim = FloorAim(GetAimRay().direction); botAim = true; }
            dur = row.Duration / attackSpeedStat;
            if (anim) anim.Gesture("secondary", 1f);
            Sound("cast");
            characterBody.SetAimTimer(2f);
        }

        // Share of a full charge the spent rounds make up.
        private float Fraction
            => rounds < 0 || row.AmmoCost <= 0f ? 1f : Mathf.Clamp01(rounds / row.AmmoCost);

        private void Throw()
        {
            thrown = true;
            DlrLob.Launch(characterBody, row, MuzzlePos(), botAim ? OwnerAim : ThrowDir,
                Server, Fraction);
            var r = Survivors.RowFor(skillLocator ? skillLocator.primary : null);
            if (isAuthority && rt != null && rt.Ammo <= 0 && !rt.Reloading && r != null)
            {
                rt.BeginReload(r, attackSpeedStat);
                if (anim) anim.Gesture("reload", 1f);
                Relay.Reload(characterBody);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!thrown && fixedAge >= dur * 0.3f) Throw();
            if (fixedAge >= dur && isAuthority) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (!thrown && row != null) Throw();   // a cancelled throw still goes
            base.OnExit();
        }

        // Rounds travel with the state so every copy throws with the same charge.
        public override void OnSerialize(UnityEngine.Networking.NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(rounds);
        }
        public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader)
        {
            base.OnDeserialize(reader);
            rounds = reader.ReadInt32();
        }
    }
}
