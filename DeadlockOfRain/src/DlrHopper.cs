using System;
using System.Collections.Generic;
using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain
{
    // Krill: a thrown piece that keeps jumping at an enemy in reach, preferring ones it hasn't landed on, hitting and stunning the target and splashing those around it.
    // When its time runs out, or nothing is in reach for long enough, it jumps back to the owner and goes.
    public sealed class DlrHopper : MonoBehaviour
    {
        const float Flight = 0.3f;                // in the air between the two ends of a jump

        public static void Throw(CharacterBody owner, SkillRow row, Vector3 from, HurtBox first, Vector3 aim)
        {
            if (!owner || row == null || !NetworkServer.active)
            {
                return;
            }

            var g = new GameObject("DlrHopper_" + row.Id) { transform = { position = from } };
            var hopper = g.AddComponent<DlrHopper>();
            hopper.owner = owner;
            hopper.row = row;
            hopper.pos = from;
            // One hopper's buff on the owner at a time.
            Buffs.Clear(owner, row.Buff);
            // A touch over the hopper's own life.
            Buffs.AddTimed(owner, row.Buff, row.Duration + 2f, 0);
            current[(owner, row)] = hopper;
            // The hurtbox it was thrown at, or else the nearest enemy a little way out along the aim.
            hopper.target = !first ? hopper.Nearest(from + (aim.normalized * 6f), row.Reach * 0.5f) : first;
            if (hopper.target)
            {
                hopper.HopTo(hopper.target);
            }
        }

        CharacterBody owner;
        SkillRow row;
        HurtBox target;
        Vector3 pos;
        float age, landAt = -1f, returnAt = -1f, nextHop, idle;
        readonly HashSet<HealthComponent> landed = new();
        // The latest hopper thrown per owner and skill; only that one clears the owner's buff.
        static readonly Dictionary<(CharacterBody, SkillRow), DlrHopper> current = new();

        HurtBox Nearest(Vector3 from, float within)
        {
            HurtBox fallback = null;
            foreach (var hb in Fx.Enemies(owner, from, within))
            {
                if (!hb.healthComponent.body)
                {
                    continue;
                }
                if (!landed.Contains(hb.healthComponent))
                {
                    return hb;
                }
                // Everything in reach already landed on: take the first of those.
                fallback ??= hb;
            }
            return fallback;
        }

        // Where a hurtbox stands: its body's core if it has one, else the hurtbox itself.
        Vector3 Point(HurtBox hb) => hb && hb.healthComponent && hb.healthComponent.body ? hb.healthComponent.body.corePosition : hb ? hb.transform.position : pos;

        void HopTo(HurtBox hb)
        {
            target = hb;
            var p = Point(hb);
            Relay.Vfx(row.Vfx, "hop", p, Flight, null, pos);
            landAt = age + Flight;
        }

        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (!owner || !owner.healthComponent || !owner.healthComponent.alive)
            {
                Destroy(gameObject);
                return;
            }

            if (returnAt >= 0f)
            {
                if (age >= returnAt)
                {
                    Destroy(gameObject);
                }
                return;
            }
            if (landAt >= 0f && age >= landAt)
            {
                Land();
            }
            if (landAt >= 0f)
            {
                return; // in the air
            }

            if (age >= row.Duration)
            {
                Return();
                return;
            }
            if (age < nextHop)
            {
                return;
            }
            var far = Nearest(pos, row.Reach);
            if (far)
            {
                idle = 0f;
                HopTo(far);
            }
            else if ((idle += Time.fixedDeltaTime) >= row.MinDuration)
            {
                Return(); // nothing it can reach
            }
        }

        void Land()
        {
            landAt = -1f;
            nextHop = age + Mathf.Max(0.05f, row.Interval - Flight);
            if (!target || !target.healthComponent || !target.healthComponent.alive)
            {
                return;
            }
            pos = Point(target);
            landed.Add(target.healthComponent);
            Fx.Hit(owner, target, row.DamagePct / 100f, row.ProcCoefficient, pos, killer: gameObject);
            Fx.Stun(target.healthComponent, row.StunDuration);
            // Splash round the landing point, sparing the target already hit.
            foreach (var hb in Fx.Enemies(owner, pos, row.Radius))
            {
                if (hb.healthComponent != target.healthComponent)
                {
                    Fx.Hit(owner, hb, row.SplashPct / 100f, row.ProcCoefficient, pos, killer: gameObject);
                }
            }
            Relay.Vfx(row.Vfx, "hit", pos, row.Radius);
            Relay.Sound(row.Id, "hit", pos);
            LorviroTest.Report("krill-lands", true, owner.baseNameToken);
        }

        void Return()
        {
            var at = owner.corePosition;
            Relay.Vfx(row.Vfx, "hop", at, Flight, null, pos);
            Relay.Vfx(row.Vfx, "end", at);
            Relay.Sound(row.Id, "end", at);
            returnAt = age + Flight;
        }

        // Kills by a hero with a krill hop skill lay stacks of its debuff on the killer — more for a champion.
        public static void InitTrophies() => GlobalEventManager.onCharacterDeathGlobal += OnKill;

        static void OnKill(DamageReport r)
        {
            if (r == null || !NetworkServer.active)
            {
                return;
            }
            var body = r.attackerBody;
            var hero = Survivors.HeroOf(body);
            if (hero == null)
            {
                return;
            }
            foreach (var row in SkillRow.All)
            {
                if (row.Hero != hero || row.Kind != "krill_hop" || row.Debuff == "none")
                {
                    continue;
                }
                var n = Mathf.Max(1, (int)row.BuffStacks) * (r.victimBody && r.victimBody.isChampion ? Mathf.Max(1, (int)row.BossMult) : 1);
                var max = (int)(Sheet.Buff(row.Debuff)?.MaxStacks ?? 0);
                for (var i = 0; i < n; i++)
                {
                    Buffs.AddTimed(body, row.Debuff, maxStacks: max);
                }
            }
        }

        void OnDestroy()
        {
            if (row != null && current.TryGetValue((owner, row), out var latest) && ReferenceEquals(latest, this))
            {
                current.Remove((owner, row));
                if (owner)
                {
                    Buffs.Clear(owner, row.Buff);
                }
            }
        }
    }
}
