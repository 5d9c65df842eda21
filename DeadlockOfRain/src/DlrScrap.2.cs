using System;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain
{
    /// <summary>
    /// An ability that is thrown along the ground. It falls under gravity, blasts where it lands and hops
    /// from one enemy to the next; after its last landing it sits, ticks and ends in its zone.
    /// </summary>
    public sealed class DlrScrap : MonoBehaviour
    {
        public static void Launch(CharacterBody owner, Sheets.SkillRow row, Vector3 from, Vector3 dir, bool damage)
        {
            var obj = new GameObject("DlrScrap_" + row.Id);
            obj.transform.position = from;
            if (LorviroTest.Active)
            {
                Log.Info($"scrap: thrown from {from} along {dir.normalized} at {row.Speed} m/s (damage {damage})");
            }
            var procs = obj.AddComponent<DlrScrap>();
            procs.owner   = owner;
            procs.row     = row;
            procs.vel     = dir.normalized * row.Speed;
            procs.damage  = damage;
            // The spinning saw follows the scrap, so the thing you are following is where it is.
            procs.vfx     = Vfx.Play(row.Vfx, "loop", from, row.Radius, obj.transform);
            procs.loop    = Fx.Loop(row.Id, from);
        }

        private Vector3 vel;

        private CharacterBody owner;
        private Sheets.SkillRow row;
        private bool damage;
        private bool sitting;
        private int landed;
        private float age;
        private float ignoreUntil;
        private float sitAt;
        private int ticks;
        private GameObject vfx;
        private int loop;

        // A hop toward the next target: at most a fixed horizontal distance over a fixed time, so every hop
        // lands at the same pace whether the target was near or far.
        private const float HopDistance = 4f;
        private const float HopTime     = 0.6f;

        private void FixedUpdate()
        {
            if (!owner)
            {
                Destroy(gameObject);
                return;
            }
            float dt = Time.fixedDeltaTime;
            age += dt;

            if (sitting)
            {
                float t = Time.fixedTime - sitAt;
                if (ticks == 0) { ticks = 1; Fx.Sound(row.Id, "tick", transform.position); }
                if (ticks == 1 && t >= row.Interval * 0.5f) { ticks = 2; Fx.Sound(row.Id, "tickFinal", transform.position); }
                if (t >= row.Interval) { Final(); }
                return;
            }

            vel += Physics.gravity * dt;
            var from = transform.position;
            var step = vel * dt;
            if (age >= ignoreUntil && step.sqrMagnitude > 1e-8f)
            {
                // A small sphere swept along this step, against the world and the enemies' hurt boxes.
                var hits = Physics.SphereCastAll(from, 0.35f, step.normalized, step.magnitude,
                    LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore);
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (var hit in hits)
                {
                    var hurt = hit.collider.GetComponent<HurtBox>();
                    if (!hurt || (hurt.healthComponent && hurt.healthComponent.body
                            && hurt.healthComponent.body.teamComponent.teamIndex != owner.teamComponent.teamIndex))
                    {
                        Land(hit.distance > 0f ? hit.point : from, hurt != null);
                        return;
                    }
                }
            }

            transform.position = from + step;
            if (age > 6f) { Final(); } // A safety; in practice the zone ends it.
        }

        /// <summary>
        /// Where it has reached a piece of the world: it becomes its zone after its last landing,
        /// and otherwise it blasts and hops on to the next thing.
        /// </summary>
        private void Land(Vector3 at, bool onEnemy)
        {
            if (onEnemy)
            {
                at = DlrLob.Floor(at); // The floor it is on, not the top of the enemy's capsule.
            }
            transform.position = at + Vector3.up * 0.25f;
            landed++;
            if (LorviroTest.Active)
            {
                Log.Info($"scrap: landing {landed} at {at} (on an enemy: {onEnemy}) after {age:F2} s");
            }
            if (landed >= row.ChainCount)
            {
                sitting = true;
                sitAt = Time.fixedTime;
                vel = Vector3.zero;
                Vfx.Play(row.Vfx, "sit", at, row.Reach, transform);
            }
            else
            {
                Blast(at, row.Radius, row.DamagePct, row.Buff, "hit");
                Hop(at);
            }
        }

        /// <summary>
        /// Send it toward the nearest enemy in range, onto the floor a little way toward it, on an arc
        /// that takes the same time whatever the distance.
        /// </summary>
        private void Hop(Vector3 at)
        {
            var targets = Fx.Enemies(owner, at, row.SeekRange, 1);
            var g = -Physics.gravity.y;
            Vector3 dir;
            if (targets.Count > 0)
            {
                var body = targets[0].healthComponent.body;
                var aim  = Vector3.Scale(
                    (body ? body.footPosition : targets[0].transform.position) - at,
                    new Vector3(1f, 0f, 1f));
                var target = DlrLob.Floor(at + (aim.sqrMagnitude > 1e-4f ? aim.normalized * Mathf.Min(aim.magnitude, HopDistance) : Vector3.zero) + Vector3.up * 2f);
                var to = target - at;
                dir = new Vector3(to.x / HopTime, to.y / HopTime + g * 0.5f * HopTime, to.z / HopTime);
            }
            else
            {
                // Nothing in range: a small hop straight up, landing where it was.
                dir = Vector3.up * (g * 0.5f * HopTime);
            }
            vel = dir;
            ignoreUntil = age + 0.12f;
            Fx.Sound(row.Id + "/ready", "hit", at);
        }

        /// <summary>
        /// The explosion and whoever is in it: damage, the slow and knockback, stronger against champions.
        /// </summary>
        private void Blast(Vector3 at, float radius, float pct, string slow, string moment)
        {
            Vfx.Play(row.Vfx, moment, at, radius);
            Fx.Sound(row.Id, moment, at);
            if (LorviroTest.Active)
            {
                Log.Info($"scrap: {moment} blast at {at}, {radius} m, {Fx.Enemies(owner, at + Vector3.up * 0.5f, radius).Count} enemies, damage {damage}");
            }
            if (!damage)
            {
                return;
            }
            foreach (var hurt in Fx.Enemies(owner, at + Vector3.up * 0.5f, radius))
            {
                var body = hurt.healthComponent.body;
                Fx.Hit(owner, hurt, pct / 100f, row.ProcCoefficient, body ? body.corePosition : hurt.transform.position);
                if (body)
                {
                    Buffs.Apply(owner, body, slow, 1f);
                    Fx.KnockBack(owner, hurt.healthComponent, body.corePosition - at, row.Knockback * (body.isChampion ? row.BossMult : 1f));
                }
            }
        }

        /// <summary>The zone: the biggest damage of the ability, and where it ends.</summary>
        private void Final()
        {
            if (!this || !gameObject)
            {
                return;
            }
            var at = transform.position;
            Blast(at, row.Reach, row.SplashPct, row.Debuff, "end");
            LorviroTest.Report("scrap-blasts", true, owner ? owner.baseNameToken : "");
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            DeadlockAudio.Stop(loop);
            Vfx.Stop(vfx, 0.2f);
        }
    }
}
