// Stand-in for the host game's GlobalEventManager: the server-side events every hit and every death go through.
using System;
using UnityEngine;

namespace RoR2
{
    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance { get; private set; }
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageInfo, GameObject> onHitEnemyServer;
        public static event Action<DamageInfo, GameObject> onHitAllServer;

        void Awake() => instance = this;
        void OnDestroy() { if (instance == this) instance = null; }

        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void ServerCharacterDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);

        // A hit landed on an enemy: the on-hit effects that its damage type asks for start here.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            if (damageInfo == null || !victim || damageInfo.rejected) return;
            onHitEnemyServer?.Invoke(damageInfo, victim);
        }

        // A hit landed anywhere (enemy or world).
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject)
        {
            if (damageInfo == null) return;
            onHitAllServer?.Invoke(damageInfo, hitObject);
        }
    }
}
