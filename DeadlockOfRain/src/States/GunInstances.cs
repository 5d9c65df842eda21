/*
 * Three empty sealed GunState subclasses, each bound by a Kind attribute to a gun kind.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States
{
    [Kind("gun_auto")] public sealed class GunAuto : GunState { }
    [Kind("gun_burst")] public sealed class GunBurst : GunState { }
    [Kind("gun_shotgun")] public sealed class GunShotgun : GunState { }
}
