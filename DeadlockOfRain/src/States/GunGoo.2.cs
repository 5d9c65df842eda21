/*
 * Fires one goo projectile per shot: the aim ray picks a target point, the shot leaves the chosen
 * muzzle toward it with optional random spread, and DlrGoo.Launch spawns it.
 */
using DeadlockOfRain.Sheets;
using EntityStates;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States
{
    [Kind("gun_goo")]
    public sealed class GunGoo : GunState
    {
        protected override bool Shoot(Ray aim, bool left)
        {
            Vector3 target = aim.origin + aim.direction * row.Range;
            if (Physics.Raycast(aim, out var hit, row.Range, LayerIndex.world.mask | LayerIndex.entityPrecise.mask,
                QueryTriggerInteraction.Ignore))
                target = hit.point;

            Vector3 muzzle = MuzzlePos(left);
            // If world geometry sits between the camera and the muzzle, the shot starts at the
            // camera instead, so it cannot spawn behind a wall.
            if (Physics.Linecast(aim.origin, muzzle, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) muzzle = aim.origin;
            Vector3 dir = target - muzzle;
            if (dir.sqrMagnitude < 1f) dir = aim.direction;

            if (row.SpreadDeg > 0f)
                dir = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), dir) *
                      Quaternion.AngleAxis(UnityEngine.Random.Range(0f, row.SpreadDeg),
                      Vector3.Cross(dir, Vector3.up).normalized) * dir;

            DlrGoo.Launch(characterBody, row, muzzle, dir.normalized, Server);
            return true;
        }
    }
}
