/*
 * Runs a timed enemy attack. OnEnter looks up the skill row for this enemy and the subclass's
 * Kind, scales windup and duration by attack speed, starts the gesture clip and calls Begin.
 * FixedUpdate holds the attacker still on the authority, calls Fire once the windup passes, and
 * returns to the main state after the duration. EnemyMelee fills Begin and Fire with a cast sound
 * and an OverlapAttack through the model's melee HitBoxGroup.
 */
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.Enemies;

/// <summary>Shared windup → strike → recover state for melee and projectile attackers.
/// The attack catalogue (EnemySkillRow) supplies everything number-shaped; the concrete state
/// classes supply only how the hit lands.</summary>
public abstract class EnemyAttack : BaseState
{
    protected Sheets.EnemySkillRow row;
    protected EnemyAnimator anim;
    protected float windup, duration;
    protected bool fired;

    protected abstract string Kind { get; }
    protected abstract void Fire();

    public override void OnEnter()
    {
        base.OnEnter();
        string id = EnemyTag.Of(characterBody);
        // An enemy without its own row for this Kind borrows the first row of that Kind.
        row = Sheets.EnemySkillRow.All.FirstOrDefault(s => s.Enemy == id && s.Kind == Kind)
              ?? Sheets.EnemySkillRow.All.First(s => s.Kind == Kind);
        // Guard so a zero attack speed can never reach the division.
        float sp = Mathf.Max(0.1f, attackSpeedStat);
        // E.g. a 0.6 s windup at attack speed 1.5 becomes 0.4 s.
        windup   = row.Windup   / sp;
        duration = row.Duration / sp;
        anim     = EnemyLook.Of(characterBody)?.Animator;
        StartAimMode(duration + 0.5f);
        if (anim != null && row.Clip != "none") anim.Gesture(row.Clip, Mathf.Clamp(attackSpeedStat, 0.5f, 2f));
        Begin();
    }

    protected virtual void Begin() { }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (isAuthority && characterMotor) characterMotor.moveDirection = Vector3.zero;
        // The fired flag runs Fire once on every peer; subclasses decide what happens off the
        // authority.
        if (!fired && fixedAge >= windup) { fired = true; Fire(); }
        if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
    }

    /// <summary>Projectile origin: the look's Muzzle child locator (a hand or staff socket),
    /// else the body position.</summary>
    protected Vector3 MuzzlePos()
    {
        ChildLocator loc = GetModelChildLocator();
        Transform m = loc ? loc.FindChild("Muzzle") : null;
        Vector3 o   = m ? m.position : (characterBody ? characterBody.corePosition : transform.position);
        Sheets.EnemyRow row = Sheet.Enemy(EnemyTag.Of(characterBody));
        // E.g. a MuzzleRaise of 0.5 on a model with scale 2 lifts the origin 1 unit.
        return row == null ? o : o + Vector3.up * row.MuzzleRaise * EnemyModel.Scale(row);
    }

    protected void Sound(string ev, Vector3 at)
    {
        if (ev != "none") DeadlockAudio.Play(ev, at, false);
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
}

/// <summary>A close-range swing/tackle through our own melee HitBoxGroup.</summary>
public abstract class EnemyMelee : EnemyAttack
{
    protected override void Begin()
    {
        Sound(row.CastSound, transform.position);
        if (isAuthority) LorviroTest.EnemyNote("swingstart", characterBody);
    }

    protected override void Fire()
    {
        if (!isAuthority) return;
        LorviroTest.EnemyNote("swing", characterBody);
        // Damage is damageStat times the row's DamagePct, e.g. 12 × 1.5 = 18, with a push of 300
        // along the facing.
        OverlapAttack a = new()
        {
            attacker   = gameObject,
            inflictor  = gameObject,
            teamIndex  = GetTeam(),
            damage     = damageStat * row.DamagePct,
            procCoefficient = 1f,
            isCrit     = RollCrit(),
            hitBoxGroup = FindHitBoxGroup(EnemyModel.MeleeHitBoxGroup),
            hitEffectPrefab = Enemies.MeleeHitEffect,
            forceVector = characterDirection ? characterDirection.forward * 300f : Vector3.zero,
        };
        if (a.hitBoxGroup == null) { Log.Warn($"{row.Id}: no melee hitbox"); return; }
        System.Collections.Generic.List<HurtBox> hits = new();
        // Fire returns false when nothing was struck, so hits[0] below is read only once there is
        // a hit.
        if (!a.Fire(hits)) return;
        if (row.HitSound != "none")
            DeadlockAudio.Play(row.HitSound, hits[0].transform.position, false);
        // The "hit" note is written only when some struck body is player-controlled or its master
        // has a PlayerCharacterMasterController.
        if (hits.Any(h => h && h.healthComponent && h.healthComponent.body && h.healthComponent.body.isPlayerControlled
                          || (h && h.healthComponent && h.healthComponent.body && h.healthComponent.body.master
                              && h.healthComponent.body.master.GetComponent<PlayerCharacterMasterController>())))
            LorviroTest.EnemyNote("hit", characterBody);
    }
}
