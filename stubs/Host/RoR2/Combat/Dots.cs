// Stand-in for the host game's damage over time: DotController (one per victim, created on the first dot) keeps the
// dots on a body, each a stack with its attacker, time left and damage; every tick they hit the victim, and each
// kind of dot holds its buff on the victim while stacks of it remain.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public struct InflictDotInfo
    {
        public GameObject victimObject;
        public GameObject attackerObject;
        public DotController.DotIndex dotIndex;
        public float duration;
        public float damageMultiplier;
        public float totalDamage;
        public uint? maxStacksFromAttacker;
    }

    public class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1, Bleed, Burn, Helfire, PercentBurn, Poison, Blight, SuperBleed, StrongerBurn, Fracture, LunarRuin, Count }

        // Each kind: seconds between ticks, the attacker's damage fraction per tick, its color and its buff.
        public class DotDef { public float interval; public float damageCoefficient; public DamageColorIndex damageColorIndex; public BuffDef associatedBuff; }

        public class DotStack
        {
            public DotIndex dotIndex;
            public DotDef dotDef;
            public GameObject attackerObject;
            public float timer;
            public float damage;
        }

        static readonly Dictionary<DotIndex, DotDef> dotDefs = new Dictionary<DotIndex, DotDef>
        {
            [DotIndex.Bleed] = new DotDef { interval = 0.25f, damageCoefficient = 0.2f, damageColorIndex = DamageColorIndex.Bleed, associatedBuff = RoR2Content.Buffs.Bleeding },
            [DotIndex.Burn] = new DotDef { interval = 0.2f, damageCoefficient = 0.1f, damageColorIndex = DamageColorIndex.Item, associatedBuff = RoR2Content.Buffs.OnFire },
            [DotIndex.Blight] = new DotDef { interval = 0.2f, damageCoefficient = 0.2f, damageColorIndex = DamageColorIndex.Poison, associatedBuff = RoR2Content.Buffs.Blight },
            [DotIndex.Fracture] = new DotDef { interval = 3f, damageCoefficient = 4f, damageColorIndex = DamageColorIndex.Void, associatedBuff = DLC1Content.Buffs.Fracture },
            [DotIndex.LunarRuin] = new DotDef { interval = 1f, damageCoefficient = 0f, damageColorIndex = DamageColorIndex.Void, associatedBuff = DLC2Content.Buffs.lunarruin },
        };

        static readonly Dictionary<GameObject, DotController> byVictim = new Dictionary<GameObject, DotController>();

        public GameObject victimObject;
        public readonly List<DotStack> dotStackList = new List<DotStack>();
        readonly Dictionary<DotIndex, float> tickTimers = new Dictionary<DotIndex, float>();
        CharacterBody victimBody;

        public static DotDef GetDotDef(DotIndex dotIndex) => dotDefs.TryGetValue(dotIndex, out var d) ? d : null;

        public static DotController FindDotController(GameObject victimObject)
            => victimObject && byVictim.TryGetValue(victimObject, out var c) && c ? c : null;

        public bool HasDotActive(DotIndex dotIndex) => dotStackList.Exists(s => s.dotIndex == dotIndex);

        public static void InflictDot(GameObject victimObject, GameObject attackerObject, DotIndex dotIndex, float duration = 8f, float damageMultiplier = 1f, uint? maxStacksFromAttacker = null)
        {
            var info = new InflictDotInfo { victimObject = victimObject, attackerObject = attackerObject, dotIndex = dotIndex, duration = duration, damageMultiplier = damageMultiplier, maxStacksFromAttacker = maxStacksFromAttacker };
            InflictDot(ref info);
        }

        public static void InflictDot(ref InflictDotInfo inflictDotInfo)
        {
            var victim = inflictDotInfo.victimObject;
            var hc = victim ? victim.GetComponent<HealthComponent>() : null;
            if (!hc || !hc.alive || GetDotDef(inflictDotInfo.dotIndex) == null) return;
            var controller = FindDotController(victim);
            if (!controller)
            {
                controller = new GameObject("DotController").AddComponent<DotController>();
                controller.victimObject = victim;
                controller.victimBody = victim.GetComponent<CharacterBody>();
                byVictim[victim] = controller;
            }
            controller.AddDot(inflictDotInfo);
        }

        void AddDot(InflictDotInfo info)
        {
            var def = GetDotDef(info.dotIndex);
            var attackerBody = info.attackerObject ? info.attackerObject.GetComponent<CharacterBody>() : null;
            float perTick = attackerBody ? attackerBody.damage * def.damageCoefficient * info.damageMultiplier : 0f;
            float duration = info.duration;
            if (info.totalDamage > 0f && def.interval > 0f && perTick > 0f) duration = Mathf.Ceil(info.totalDamage / perTick) * def.interval;
            if (info.maxStacksFromAttacker is uint cap)
            {
                var mine = dotStackList.FindAll(s => s.dotIndex == info.dotIndex && s.attackerObject == info.attackerObject);
                if (mine.Count >= cap)
                {
                    mine.Sort((a, b) => a.timer.CompareTo(b.timer));
                    mine[0].timer = duration;
                    mine[0].damage = perTick;
                    return;
                }
            }
            dotStackList.Add(new DotStack { dotIndex = info.dotIndex, dotDef = def, attackerObject = info.attackerObject, timer = duration, damage = perTick });
            if (!tickTimers.ContainsKey(info.dotIndex)) tickTimers[info.dotIndex] = def.interval;
            if (victimBody && def.associatedBuff) victimBody.AddBuff(def.associatedBuff);
        }

        void FixedUpdate()
        {
            if (!victimObject) { Destroy(gameObject); return; }
            float dt = Time.deltaTime;
            var hc = victimObject.GetComponent<HealthComponent>();
            foreach (var kind in new List<DotIndex>(tickTimers.Keys))
            {
                var def = GetDotDef(kind);
                float t = tickTimers[kind] - dt;
                while (t <= 0f && HasDotActive(kind))
                {
                    t += def.interval;
                    foreach (var s in dotStackList.FindAll(s => s.dotIndex == kind))
                        if (hc && hc.alive && s.damage > 0f)
                            hc.TakeDamage(new DamageInfo { attacker = s.attackerObject, damage = s.damage, position = victimObject.transform.position, procCoefficient = 0f, damageColorIndex = def.damageColorIndex, dotIndex = kind, damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.DOT) });
                }
                tickTimers[kind] = t;
            }
            for (int i = dotStackList.Count - 1; i >= 0; i--)
            {
                var s = dotStackList[i];
                s.timer -= dt;
                if (s.timer > 0f) continue;
                dotStackList.RemoveAt(i);
                if (victimBody && s.dotDef.associatedBuff) victimBody.RemoveBuff(s.dotDef.associatedBuff);
                if (!HasDotActive(s.dotIndex)) tickTimers.Remove(s.dotIndex);
            }
            if (dotStackList.Count == 0 || hc && !hc.alive) { byVictim.Remove(victimObject); Destroy(gameObject); }
        }
    }
}
