using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States
{
    // Chain ult: chains up to ChainCount enemies in sight, hauls the non-bosses up while the bosses are stunned in place,
    // then slams every chained body once per chain on it at the end of the duration.
    [Kind("ult_chains")]
    public sealed class UltChains : UltState
    {
        readonly List<CharacterBody> victims = new List<CharacterBody>();
        readonly List<CharacterBody> chained = new List<CharacterBody>();
        bool hauled, slammed;
        GameObject chains;
        int loop;

        public override void OnEnter()
        {
            base.OnEnter();
            if (row == null) return;
            Sound("cast");
            if (anim) anim.Override("ult_start", row.Interval);
            var pos = characterBody.corePosition;
            foreach (var h in Fx.Enemies(characterBody, pos, row.Radius))
            {
                var b = h.healthComponent.body;
                // Contains keeps a body with several hurtboxes to one entry.
                if (!b || victims.Contains(b)) continue;
                // Only the world layer blocks the line.
                if (Physics.Linecast(pos, b.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue; // standing around corners escapes
                victims.Add(b);
                if (victims.Count >= row.ChainCount) break;
            }
            // chained holds one entry per chain, so a body can appear more than once.
            chained.AddRange(victims);
            // bosses take extra chains (BossMult in all) while the chain count allows
            for (var k = 1; k < row.BossMult && chained.Count < row.ChainCount; k++)
                foreach (var b in victims)
                    if (b.isChampion && chained.Count < row.ChainCount) chained.Add(b);
            chains = Vfx.Chains(characterBody, chained, row.Interval, row.Duration + 0.2f);
            loop = Fx.Loop(row.Id, transform.position);
            // he faces the aim while the chains hang
            characterBody.SetAimTimer(row.Duration + 0.5f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (row == null) { if (isAuthority) outer.SetNextStateToMain(); return; }
            // The caster is held still for the whole ult.
            if (isAuthority && characterMotor) { characterMotor.moveDirection = Vector3.zero; characterMotor.velocity = Vector3.zero; }
            if (!hauled && fixedAge >= row.Interval)
            {
                hauled = true;
                // The haul happens once, at Interval.
                if (anim) anim.Override("ult_loop", row.Duration - row.Interval, true);
                Fx.Sound(row.Id, "hit", transform.position);
                if (Server) foreach (var b in victims)
                        if (b && b.healthComponent && b.healthComponent.alive)
                        {
                            // bosses stay where they stand, stunned for the whole hold
                            if (b.isChampion) Fx.Stun(b.healthComponent, row.Duration);
                            else DlrLift.Haul(b, row.LaunchHeight, row.MinDuration - row.Interval, row.Duration - row.MinDuration);
                        }
            }
            if (!slammed && fixedAge >= row.Duration) Slam();
            // The extra 0.35 s lets the end animation play.
            if (slammed && fixedAge >= row.Duration + 0.35f && isAuthority) outer.SetNextStateToMain();
        }

        // the slam: one blow per chain on each victim (server only), then the drop and a stun
        void Slam()
        {
            // Set first so that OnExit never slams a second time.
            slammed = true;
            if (anim) anim.Override("ult_end", 0.35f);
            Sound("end");
            Vfx.Stop(chains, 0.1f);
            DeadlockAudio.Stop(loop);
            foreach (var v in victims)
            {
                if (!v || !v.healthComponent || !v.healthComponent.alive) continue;
                // One blow per entry in chained, so a boss with three chains takes three blows.
                var hits = System.Linq.Enumerable.Count(chained, c => c == v);
                // the impact effect sits on the ground under the body, or at its feet if none is found
                var ray = v.footPosition;
                var at = v.corePosition;
                if (Physics.Raycast(at, Vector3.down, out var ground, 40f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) ray = ground.point;
                Vfx.Play(row.Vfx, "hit", ray, Mathf.Max(2f, v.radius * 2f));
                if (Server)
                {
                    // The blows stop as soon as the body dies.
                    for (var i = 0; i < hits && v.healthComponent.alive; i++) Fx.Hit(characterBody, v.mainHurtBox, Coef, row.ProcCoefficient, v.corePosition);
                    BillyAir.SlamDown(v.healthComponent, row.Speed);
                    Fx.Stun(v.healthComponent, row.StunDuration);
                }
            }
            if (victims.Count > 0) Fx.Sound(row.Id, "hit", transform.position);
        }

        public override void OnExit()
        {
            // When the state is cut off, only the server slams here. Clients just stop their
            // effects.
            if (row != null && !slammed && Server) Slam(); // cut off before the end: the slam still lands
            Vfx.Stop(chains, 0.1f);
            DeadlockAudio.Stop(loop);
            if (anim) anim.StopOverride();
            base.OnExit();
        }
    }
}
