/*
 * Defines the trooper's two melee attacks, which differ only in the Kind string that EnemyAttack
 * uses to select their skill row.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.Enemies;

/// <summary>Trooper's melee swing.</summary>
[Kind("trooper_swing")]
public sealed class TrooperSwing : EnemyMelee
{
    protected override string Kind => "trooper_swing";
}

/// <summary>Trooper's close-range hit.</summary>
[Kind("trooper_close_hit")]
public sealed class TrooperCloseHit : EnemyMelee
{
    protected override string Kind => "trooper_close_hit";
}
