/*
 * Performs a single claw sweep. On entry it plays the cast cues and kicks the animation springs
 * sideways. Once the state's age reaches the row's MinDuration it swings once, and at Duration the
 * authority returns to the main state. The swing keeps enemies near enough and within SpreadDeg of
 * the throw direction. On the server it damages each one, kills any non-champion left under the
 * DamageMinPct health fraction, and heals per target caught.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States
{
    /// <summary>One lateral sweep of the claws - no charge. A cone in front, a heal for how many were
    /// caught, and below the sheet's threshold a self-destruct on anything that is not a boss.</summary>
    [Kind("rake_arc")]
    public sealed class RakeArc : DlrState
    {
        /// <summary>
        /// Keeps Swing to one run, even though FixedUpdate keeps ticking until Duration.
        /// </summary>
        private bool swung;

        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            if (anim) anim.Gesture("secondary", 1.4f);
            var dir = ThrowDir;
            Vfx.Play(row.Vfx, "cast", characterBody.corePosition, row.Radius, characterBody.transform, characterBody.corePosition + dir);
            if (anim && anim.Springs)
            {
                // kick sideways - the claws lag behind a moving body
                anim.Springs.Kick(Vector3.Cross(Vector3.up, dir) * 3f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // This call is not gated on authority, so every instance plays the swing visuals;
            // damage, kills and the heal sit behind the Server checks inside.
            if (!swung && fixedAge >= row.MinDuration) Swing();
            if (fixedAge >= row.Duration && isAuthority) outer.SetNextStateToMain();
        }

        private void Swing()
        {
            swung = true;
            var o = characterBody.corePosition;
            var dir = ThrowDir.normalized;

            Vfx.Play(row.Vfx, "swing", o, row.Radius, characterBody.transform, o + dir);
            var hits = new System.Collections.Generic.List<HurtBox>();
            foreach (var hb in Fx.Enemies(characterBody, o, row.Radius + 1f))
            {
                var body = hb.healthComponent.body;
                var p = (body ? body.corePosition : hb.transform.position) - o;
                // Distance is measured to the body core and padded by the body's radius (0.5
                // without a body), so a radius of 6 and a body radius of 1.5 accept a core 7.5
                // away.
                if (p.magnitude > row.Radius + (body ? body.radius : 0.5f)) continue;
                // SpreadDeg acts as a half-angle, so 45 gives a 90-degree wedge.
                if (Vector3.Angle(dir, p) > row.SpreadDeg) continue;
                hits.Add(hb);
            }

            var executed = false;
            foreach (var hb in hits)
            {
                var hc = hb.healthComponent;
                var at = hc.body ? hc.body.corePosition : hb.transform.position;
                Vfx.Play(row.Vfx, "hit", at, 1f, null, o);
                if (Server)
                {
                    Fx.Hit(characterBody, hb, Coef, row.ProcCoefficient, at,
                        new DamageTypeCombo { damageType = DamageType.Generic, damageTypeExtended = DamageTypeExtended.Generic, damageSource = DamageSource.Secondary },
                        DamageColorIndex.Default, null, false);
                    // below the threshold and not a boss
                    if (hc.alive && hc.body && !hc.body.isChampion && hc.combinedHealthFraction < row.DamageMinPct / 100f)
                    {
                        hc.Suicide(characterBody.gameObject, characterBody.gameObject);
                        executed = true;
                        Relay.Vfx(row.Vfx, "execute", at, 1f, null, o);
                    }
                }
            }

            if (hits.Count > 0)
            {
                Sound("hit");
                // The heal scales with the number caught: a HealFraction of 0.02 and three hits
                // restore 6% of full health.
                if (Server && healthComponent) healthComponent.Heal(row.HealFraction * hits.Count * healthComponent.fullHealth, default, true);
                LorviroTest.Report("rake-hits", true, characterBody.baseNameToken);
            }
            if (executed) Relay.Sound(row.Id, "end", o);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
