/*
 * Fires one goo bolt per shot for the gun_goo kind. It aims at whatever the crosshair ray hits
 * within range and launches from the chosen barrel. It always reports the shot as fired.
 */
using EntityStates;
using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States
{
    [Kind("gun_goo")]
    public sealed class GunGoo : GunState
    {
        protected override bool Shoot(Ray aim, bool left)
        {
            // Crosshair ray out to the row's range; the bolt leaves the matching barrel.
            var target = aim.origin + aim.direction * row.Range;
            if (Physics.Raycast(aim, out RaycastHit hit, row.Range,
                    LayerIndex.world.mask | LayerIndex.entityPrecise.mask,
                    QueryTriggerInteraction.Ignore))
                target = hit.point;
            var muzzle = MuzzlePos(left);
            // If world geometry lies between the aim origin and the barrel, the bolt starts at the
            // aim origin instead, so it never spawns behind a wall.
            if (Physics.Linecast(aim.origin, muzzle, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                muzzle = aim.origin;
            var dir = target - muzzle;
            // A target closer than 1 unit gives an unstable direction, so the raw aim direction is
            // used.
            if (dir.sqrMagnitude < 1f) dir = aim.direction;
            // Tilts the direction by up to SpreadDeg off its axis, then spins that tilt to a
            // random angle around it.
            if (row.SpreadDeg > 0f)
                dir = Quaternion.AngleAxis(Random.Range(0f, 360f), dir)
                    * Quaternion.AngleAxis(Random.Range(0f, row.SpreadDeg), Vector3.Cross(dir, Vector3.up).normalized) * dir;
            DlrGoo.Launch(characterBody, row, muzzle, dir.normalized, Server);
            return true;
        }
    }
}
