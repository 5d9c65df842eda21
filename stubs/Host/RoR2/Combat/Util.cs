// Plain stand-in for the host game's LayerIndex, Util and TeleportHelper, with only the members the mod calls: the
// named physics layers (their number and mask), a chance roll, proc damage, a look rotation that takes a zero vector
// and moving a body to a place.
using UnityEngine;

namespace RoR2
{
    public struct LayerIndex
    {
        public readonly int intVal;
        public LayerIndex(int intVal) { this.intVal = intVal; }
        public LayerMask mask => intVal >= 0 ? (LayerMask)(1 << intVal) : (LayerMask)0;

        public static readonly LayerIndex world = new LayerIndex(8);
        public static readonly LayerIndex entityPrecise = new LayerIndex(9);
        public static readonly LayerIndex debris = new LayerIndex(10);
        public static readonly LayerIndex ragdoll = new LayerIndex(11);
    }

    public static class Util
    {
        static uint lastSoundId;

        // percentChance is out of 100.
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster = null)
            => percentChance > 0f && Random.Range(0f, 100f) < percentChance;

        // The damage of an on-hit proc: the coefficient of the hit that procced it.
        public static float OnHitProcDamage(float damageThatProccedIt, float damageStat, float damageCoefficient)
            => damageThatProccedIt * damageCoefficient;

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
            => forward.sqrMagnitude > 0f ? Quaternion.LookRotation(forward) : Quaternion.identity;

        // No sound engine here: a play of a named sound on an object gets a new id, anything else 0.
        public static uint PlaySound(string soundString, GameObject gameObject)
            => string.IsNullOrEmpty(soundString) || !gameObject ? 0u : ++lastSoundId;
    }

    public static class TeleportHelper
    {
        // Puts the body's feet at the position given and stops its motion; forced out of a vehicle when asked.
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool forceOutOfVehicle = true)
        {
            if (!body) return;
            if (forceOutOfVehicle && body.currentVehicle) body.currentVehicle.EjectPassenger(body.gameObject);
            Vector3 to = targetFootPosition + (body.transform.position - body.footPosition);
            var motor = body.characterMotor;
            if (motor)
            {
                motor.velocity = Vector3.zero;
                motor.rootMotion = Vector3.zero;
                if (motor.Motor) { motor.Motor.SetPosition(to); return; }
            }
            body.transform.position = to;
        }
    }
}
