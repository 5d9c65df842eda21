/*
 * Heals a body over time in proportion to the damage it takes, when its hero row sets both
 * DamageHealBack and DamageHealBackTime. Each qualifying hit adds a part with a per-second rate
 * and an expiry time, and the component is attached on the first such hit. On the server,
 * FixedUpdate pays out the summed rates of the live parts every 0.25 s.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using DeadlockOfRain.Sheets;

namespace DeadlockOfRain
{
    public sealed class HealBack : MonoBehaviour
    {
        private struct Part { public float Rate; public float Until; }
        private HealthComponent hc;
        private readonly List<Part> parts = new List<Part>();
        private float next;

        public static void OnDamage(DamageReport r)
        {
            if (r == null || !r.victimBody || r.damageDealt <= 0f) return;
            var row = Sheet.Hero(Survivors.HeroOf(r.victimBody));
            if (row == null || row.DamageHealBack <= 0f || row.DamageHealBackTime <= 0f) return;
            var h = r.victimBody.GetComponent<HealBack>();
            if (!h) h = r.victimBody.gameObject.AddComponent<HealBack>();
            // Example: 100 damage with DamageHealBack 0.5 over 2 s gives 25 per second for 2 s, 50
            // in total.
            h.parts.Add(new Part { Rate = r.damageDealt * row.DamageHealBack / row.DamageHealBackTime, Until = Time.fixedTime + row.DamageHealBackTime });
        }

        private void Awake()
        {
            hc = GetComponent<HealthComponent>();
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !hc || !hc.alive || parts.Count == 0 || Time.fixedTime < next) return;
            next = Time.fixedTime + 0.25f;
            float amount = 0f;
            // Iterates backwards so RemoveAt does not skip the entry that follows a removed one.
            for (int i = parts.Count - 1; i >= 0; i--)
            {
                if (Time.fixedTime >= parts[i].Until) { parts.RemoveAt(i); continue; }
                amount += parts[i].Rate * 0.25f;
            }
            // Passes the third argument as true, which RoR2 treats as non-regen healing.
            if (amount > 0f) hc.Heal(amount, default, true);
        }
    }
}
