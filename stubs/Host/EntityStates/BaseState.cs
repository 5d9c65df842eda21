// Stand-in for the host game's EntityStates.BaseState: an EntityState that takes its body's combat stats on entering
// (damage, attack speed, crit chance, move speed) and rolls crits against that chance.
using UnityEngine;

namespace EntityStates
{
    public class BaseState : EntityState
    {
        protected float damageStat;
        protected float attackSpeedStat = 1f;
        protected float critStat;
        protected float moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            var body = characterBody;
            if (!body) return;
            damageStat = body.damage;
            attackSpeedStat = body.attackSpeed;
            critStat = body.crit;
            moveSpeedStat = body.moveSpeed;
        }

        // critStat is a percent chance.
        protected bool RollCrit() => critStat > 0f && Random.Range(0f, 100f) < critStat;
    }
}
