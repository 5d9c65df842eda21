/*
 * Chains up to ChainCount enemies near the caster on enter, lifts them once Interval passes and
 * slams them down at Duration. Champions can fill extra places in `chained`, and each entry a
 * victim holds is one hit on the slam. The owner is held still every tick. Only the server applies
 * stuns, lifts, hits and slam-downs, while every peer plays the animation, sound and effects.
 */
namespace DeadlockOfRain.States;

using DeadlockOfRain.Sheets;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

[Kind("ult_chains")]
public sealed class UltChains: UltState
{
    readonly List<CharacterBody> victims = new();
    readonly List<CharacterBody> chained = new();
    bool hauled;
    bool slammed;
    GameObject chains;
    int loop;

    public override void OnEnter()
    {
        base.OnEnter();
        if (row == null) return;
        Sound("cast");
        if (anim) anim.Override("ult_start", row.Interval);

        Vector3 origin = characterBody.corePosition;
        foreach (var hit in Fx.Enemies(characterBody, origin, row.Radius))
        {
            var body = hit.healthComponent.body;
            if (!body || victims.Contains(body)) continue;
            // Skips enemies with world geometry between the caster's core and theirs.
            if (Physics.Linecast(origin, body.corePosition,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
            victims.Add(body);
            if (victims.Count >= row.ChainCount) break;
        }

        chained.AddRange(victims);
        // Example: ChainCount 6, BossMult 3, victims [champion A, B]. Chained starts as [A, B],
        // then passes 1 and 2 each add A, giving [A, B, A, A], so A takes three hits.
        for (int mult = 1; mult < row.BossMult && chained.Count < row.ChainCount; mult++)
        {
            foreach (var body in victims)
                if (body.isChampion && chained.Count < row.ChainCount)
                    chained.Add(body);
        }
        chains = Vfx.Chains(characterBody, chained, row.Interval, row.Duration + 0.2f);
        loop = Fx.Loop(row.Id, transform.position);
        characterBody.SetAimTimer(row.Duration + 0.5f);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (row == null)
        {
            if (isAuthority) outer.SetNextStateToMain();
            return;
        }
        if (isAuthority && characterMotor)
        {
            // Zeroed on every tick rather than once, so the caster stays rooted for the whole
            // channel.
            characterMotor.moveDirection = Vector3.zero;
            characterMotor.velocity = Vector3.zero;
        }

        if (!hauled && fixedAge >= row.Interval)
        {
            hauled = true;
            if (anim) anim.Override("ult_loop", row.Duration - row.Interval, loop: true);
            Fx.Sound(row.Id, "hit", transform.position);
            if (Server)
            {
                foreach (var body in victims)
                {
                    if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                    // Champions are stunned in place instead of lifted. Other victims get the time
                    // left until MinDuration and then the span from MinDuration to Duration.
                    if (body.isChampion) Fx.Stun(body.healthComponent, row.Duration);
                    else DlrLift.Haul(body, row.LaunchHeight, row.MinDuration - row.Interval,
                        row.Duration - row.MinDuration);
                }
            }
        }

        if (!slammed && fixedAge >= row.Duration) Slam();
        // The 0.35 s wait matches the length of the ult_end override before control goes back to
        // the main state.
        if (slammed && fixedAge >= row.Duration + 0.35f && isAuthority)
            outer.SetNextStateToMain();
    }

    void Slam()
    {
        slammed = true;
        if (anim) anim.Override("ult_end", 0.35f);
        Sound("end");
        Vfx.Stop(chains);
        DeadlockAudio.Stop(loop);
        foreach (var body in victims)
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
            int chainCount = chained.Count(c => c == body);
            Vector3 at = body.footPosition;
            // Places the impact effect on ground up to 40 units below the victim, or at its feet
            // if none is found.
            if (Physics.Raycast(body.corePosition, Vector3.down,
                out RaycastHit ground, 40f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                at = ground.point;
            Vfx.Play(row.Vfx, "hit", at, Mathf.Max(2f, body.radius * 2f));
            if (Server)
            {
                // Stops dealing hits as soon as the victim dies.
                for (int i = 0; i < chainCount && body.healthComponent.alive; i++)
                    Fx.Hit(characterBody, body.mainHurtBox, Coef, row.ProcCoefficient,
                        body.corePosition);
                BillyAir.SlamDown(body.healthComponent, row.Speed);
                Fx.Stun(body.healthComponent, row.StunDuration);
            }
        }
        if (victims.Count > 0) Fx.Sound(row.Id, "hit", transform.position);
    }

    public override void OnExit()
    {
        // An interrupted ult still slams on the server, so its damage and stuns land.
        if (row != null && !slammed && Server) Slam();
        Vfx.Stop(chains);
        DeadlockAudio.Stop(loop);
        if (anim) anim.StopOverride();
        base.OnExit();
    }
}
