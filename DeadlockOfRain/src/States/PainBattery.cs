using System;
using System.Collections.Generic;
using DeadlockOfRain.Sheets;
using EntityStates;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States;

// Victor's pain-cost skill: spends passive stacks to throw a charge along the
// aim that bursts at the first enemy or surface it meets. The struck enemy and
// every enemy in `radius` are hit once, debuffed and pushed away; damage falls
// off with the throw distance. Without enough stacks the charge is refunded.
[Kind("pain_battery")]
public sealed class PainBattery : DlrState
{
    private bool fired;

    public override void OnEnter()
    {
        base.OnEnter();
        if (row == null) return;
        // BuffStacks is truncated. When the charge is refunded, `fired` stays false and
        // FixedUpdate ends the state at once.
        if (Buffs.Count(characterBody, row.Buff) < (int)row.BuffStacks)
        {
            RefundStock();
            return;
        }
        fired = true;
        if (anim) anim.Gesture("utility", 1.4f);
        characterBody.SetAimTimer(1.5f);
        Ray aim = new Ray(isAuthority ? GetAimRay().origin : inputBank ? inputBank.aimOrigin : characterBody.corePosition, ThrowDir);
        // When nothing is met, the burst happens at full range.
        Vector3 point = aim.origin + aim.direction * row.Range;
        HurtBox struck = null;

        // First surface or enemy along the throw; allies and self are passed through.
        int mask = (int)LayerIndex.world.mask | (int)LayerIndex.entityPrecise.mask;
        RaycastHit[] hits = Physics.RaycastAll(aim, row.Range, mask, QueryTriggerInteraction.Ignore);
        // RaycastAll returns hits unordered. Sorting by distance lets the nearest blocker win.
        Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
        foreach (RaycastHit hit in hits)
        {
            HurtBox hb = hit.collider.GetComponent<HurtBox>();
            // World geometry (no HurtBox) or an enemy hurtbox stops the throw. Own and allied
            // hurtboxes, and hurtboxes with no health component, are skipped. A hurtbox whose
            // health has no body counts as an enemy.
            if (!hb || (hb.healthComponent && hb.healthComponent != healthComponent
                && (!hb.healthComponent.body || hb.healthComponent.body.teamComponent.teamIndex != teamComponent.teamIndex)))
            {
                point = hit.point;
                struck = hb;
                break;
            }
        }

        Vector3 from = VictorAura.ArmPoint(characterBody);
        Sound("cast");
        Vfx.Play(row.Vfx, "cast", from, row.Radius, null, point);
        Fx.Sound(row.Id, "hit", point);
        Vfx.Play(row.Vfx, struck ? "impact" : "hit", point, row.Radius);
        LorviroTest.Report("pain-battery", true, characterBody.baseNameToken);
        if (!Server) return;

        // Stacks are spent on the server only. The visuals play everywhere.
        VictorPain.RemoveOldest(characterBody, row.Buff, (int)row.BuffStacks);
        float coef = Coef * DlrGoo.Falloff(row, Vector3.Distance(aim.origin, point));
        // The struck enemy goes in first, so the area pass never hits it a second time.
        var done = new HashSet<HealthComponent>();
        if (struck && struck.healthComponent && struck.healthComponent.alive)
        {
            done.Add(struck.healthComponent);
            Fx.Hit(characterBody, struck, coef, row.ProcCoefficient, point);
            Buffs.Apply(characterBody, struck.healthComponent.body, row.Debuff, 1f);
            // The push origin sits one unit back along the throw, so the struck enemy is shoved
            // along the throw direction.
            Push(struck.healthComponent, point - aim.direction);
        }
        foreach (HurtBox hb in Fx.Enemies(characterBody, point, row.Radius))
        {
            if (!done.Add(hb.healthComponent)) continue;
            CharacterBody t = hb.healthComponent.body;
            Fx.Hit(characterBody, hb, coef, row.ProcCoefficient, t ? t.corePosition : point);
            if (t) Buffs.Apply(characterBody, t, row.Debuff, 1f);
            Push(hb.healthComponent, point);
        }
    }

    // Horizontal shove away from `from` with a slight lift; champions are immune.
    private void Push(HealthComponent hc, Vector3 from)
    {
        CharacterBody body = hc ? hc.body : null;
        if (row.Knockback <= 0f || !body || body.isChampion || !hc.alive) return;
        Vector3 dir = body.corePosition - from;
        dir.y = 0f;
        // Under 0.1 m of horizontal offset, the push follows the caster's facing.
        if (dir.sqrMagnitude < 0.01f) dir = characterBody.transform.forward;
        Fx.KnockBack(characterBody, hc, dir.normalized + Vector3.up * 0.35f, row.Knockback);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // A refused throw ends the state on the first tick. A fired one ends after 0.3 s.
        if (isAuthority && (!fired || fixedAge >= 0.3f)) outer.SetNextStateToMain();
    }
}
