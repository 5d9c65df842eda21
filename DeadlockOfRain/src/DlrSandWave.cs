using System;
using System.Collections.Generic;
using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain
{
    // The generic sand line: a bank that crawls forward, climbs onto whatever it travels over up to Climb metres, and stops at anything taller or at Range.
    // Enemies inside the widening band along its travelled length, and near the ground height it passed under them, are hit once each.
    public sealed class DlrSandWave : MonoBehaviour
    {
        const float Climb = 1.2f;
        const float Reach = 4f; // slack on the enemy search radius
        readonly HashSet<HealthComponent> hit = new(); // once each, even as the bank keeps crawling
        readonly List<float> heights = new(); // ground height at successive metres along travel

        CharacterBody owner;
        SkillRow row;
        Vector3 origin, dir;
        float dist, groundY;
        bool damage;
        GameObject vfx;

        public static void Launch(CharacterBody owner, SkillRow row, Vector3 from, Vector3 dir, bool damage)
        {
            var g = new GameObject("DlrSandWave_" + row.Id) { transform = { position = from } };
            var slider = g.AddComponent<DlrSandWave>();
            slider.owner = owner;
            slider.row = row;
            slider.origin = from;
            slider.dir = dir.normalized;
            slider.damage = damage;
            slider.groundY = from.y;
            slider.heights.Add(from.y);

            slider.vfx = Vfx.Play(row.Vfx, "loop", from, row.Radius, null, from + dir);
        }

        float HalfWidth(float d) => (row.Radius * 0.5f) + (d * Mathf.Tan(row.SpreadDeg * Mathf.Deg2Rad));

        void FixedUpdate()
        {
            if (!owner)
            {
                Destroy(gameObject);
                return;
            }

            var tip = Mathf.Min(row.Range, dist + (row.Speed * Time.fixedDeltaTime));
            var blocked = false;
            while (dist < tip && !blocked)
            {
                var next = Mathf.Min(tip, dist + 0.5f);
                var ahead = origin + (dir * next);
                // Anything standing above the climbable height between here and the next step stops the bank.
                var here = origin + (dir * dist);
                if (Physics.Raycast(new Vector3(here.x, groundY + Climb + 0.3f, here.z), dir, next - dist, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    blocked = true;
                    break;
                }
                // Down from just above the climbable height at the next step.
                if (Physics.Raycast(new Vector3(ahead.x, groundY + Climb + 0.3f, ahead.z), Vector3.down, out var climb, Climb + 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    if (climb.point.y > groundY + Climb)
                    {
                        blocked = true;
                        break;
                    }
                    groundY = climb.point.y;
                }
                // No ground found: a wall just along the heading still stops the bank.
                else if (Physics.Raycast(new Vector3(ahead.x, groundY + 0.5f, ahead.z) - (dir * 0.5f), dir, 0.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    blocked = true;
                    break;
                }
                dist = next;
                while (heights.Count <= Mathf.FloorToInt(dist))
                {
                    heights.Add(groundY);
                }
            }

            var tipAt = origin + (dir * dist);
            tipAt.y = groundY;
            transform.position = tipAt;
            Vfx.SetWave(vfx, tipAt, dir, HalfWidth(dist));

            var span = (origin + tipAt) * 0.5f;
            foreach (var hb in Fx.Enemies(owner, span, ((tipAt - origin).magnitude * 0.5f) + HalfWidth(dist) + Reach))
            {
                var hc = hb.healthComponent;
                if (hit.Contains(hc))
                {
                    continue;
                }
                var body = hc.body;
                var p = body ? body.corePosition : hb.transform.position;
                var rel = p - origin;
                rel.y = 0f;
                var along = Vector3.Dot(rel, dir);
                if (along < -1f || along > dist + 1f || (rel - (dir * along)).magnitude > HalfWidth(Mathf.Max(0f, along)) + (body ? body.radius : 0.5f))
                {
                    continue;
                }
                // Ground height where the bank passed at that distance, not at the current front.
                var under = heights[Mathf.Clamp(Mathf.FloorToInt(along), 0, heights.Count - 1)];
                if (Mathf.Abs(p.y - under) > 4f + (body ? body.radius : 0.5f))
                {
                    continue;
                }

                hit.Add(hc);
                Vfx.Play(row.Vfx, "hit", p, 1f, body ? body.transform : null);
                Fx.Sound(row.Id, "hit", p);
                if (damage)
                {
                    Fx.Hit(owner, hb, row.DamagePct / 100f, row.ProcCoefficient, p);
                    if (row.Buff != "none" && body)
                    {
                        Buffs.Apply(owner, body, row.Buff, row.BossMult);
                    }
                    // Bosses aren't knocked back.
                    if (row.Knockback > 0f && body && !body.isChampion)
                    {
                        Fx.KnockBack(owner, hc, dir, row.Knockback);
                    }
                }
            }

            if (blocked || dist >= row.Range)
            {
                Destroy(gameObject);
            }
        }

        void OnDestroy() => Vfx.Stop(vfx, 0.8f);
    }
}
