/*
 * Moves a skill projectile by hand each physics step with sphere casts, in two modes chosen by
 * row.Kind. Ordinary shots cast against world and hurt boxes and pass through non-enemies. They
 * stop at the first enemy or wall unless Extra is pierce, and they expire past Range. Orb shots
 * cast only against world and bounce off it, slowing where the query finds entries. Every Interval
 * they damage and buff the returned entries, until Duration or Range runs out.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
namespace DeadlockOfRain {
    public sealed class DlrProjectile : MonoBehaviour {
        public static void Launch(CharacterBody owner,Sheets.SkillRow row,Vector3 from,Vector3 dir,bool damage) {
            var go=new GameObject("DlrProjectile_"+row.Id);go.transform.position=from;
            var c=go.AddComponent<DlrProjectile>();
            c.owner=owner;c.row=row;c.dir=dir.normalized;c.damage=damage;
            c.ghost=Fx.Ghost(row.Effect,from,Quaternion.LookRotation(dir));
            if(c.ghost)c.ghost.transform.SetParent(go.transform,true);
            if(row.Kind=="projectile_orb")c.loop=Fx.Loop(row.Id,from);
            c.vfx=Vfx.Play(row.Vfx,"loop",from,row.Radius,go.transform);
        }
        Sheets.SkillRow row;
        CharacterBody owner;
        Vector3 dir;float travelled,age,nextTick;bool damage;
        GameObject ghost,vfx;int loop;
        HashSet<HealthComponent> pierced;
        float speedMul=1f;
        bool crowded;float nextLook;
        void FixedUpdate() {
            if(!owner){Destroy(gameObject);return;}
            float dt=Time.fixedDeltaTime;age+=dt;
            bool orb=row.Kind=="projectile_orb";
            var pos=transform.position;
            if(orb&&row.MoveSpeedMult>0f) {
                // Crowding is re-checked every 0.1 s, and speedMul eases toward its target at
                // 1/0.15 per second, so going from 1 to 0.4 takes 0.09 s.
                if(age>=nextLook){nextLook=age+0.1f;crowded=Fx.Enemies(owner,pos,row.Radius,1).Count>0;}
                speedMul=Mathf.MoveTowards(speedMul,crowded?row.MoveSpeedMult:1f,dt/0.15f);
            }
            float step=row.Speed*speedMul*dt;
            int mask=orb?LayerIndex.world.mask:LayerIndex.world.mask|LayerIndex.entityPrecise.mask;
            // Cast radius is at least 0.3: orbs use 1, other shots use half of Radius.
            bool hitSomething=Physics.SphereCast(pos,Mathf.Max(0.3f,orb?1f:row.Radius*0.5f),dir,out var hit,step,mask,QueryTriggerInteraction.Ignore);
            if(hitSomething) {
                var hb=hit.collider.GetComponent<HurtBox>();
                bool enemy=hb&&hb.healthComponent&&hb.healthComponent.body&&hb.healthComponent.body.teamComponent.teamIndex!=owner.teamComponent.teamIndex;
                // Hurt boxes that do not count as enemies are passed through.
                if(hb&&!enemy)transform.position+=dir*step;
                else if(enemy&&!orb&&row.Extra=="pierce") {
                    // The set ensures each enemy takes a pierce hit at most once.
                    pierced??=new HashSet<HealthComponent>();
                    if(pierced.Add(hb.healthComponent))HitEnemy(hb,hit.point);
                    transform.position+=dir*step;
                }
                else if(orb) { transform.position=pos+dir*hit.distance+hit.normal*0.05f;dir=Vector3.Reflect(dir,hit.normal).normalized; }
                else { transform.position=hit.point;if(enemy)HitEnemy(hb,hit.point);Destroy(gameObject);return; }
            } else transform.position+=dir*step;
            // The full step counts toward Range even when a bounce cut the move short.
            travelled+=step;
            if(!orb&&travelled>row.Range){Destroy(gameObject);return;}
            if(orb) {
                if(age>=nextTick) {
                    nextTick=age+row.Interval;
                    var hits=Fx.Enemies(owner,transform.position,row.Radius);
                    foreach(var h in hits) {
                        var cb=h.healthComponent.body;
                        if(damage) { Fx.Hit(owner,h,row.DamagePct/100f,row.ProcCoefficient,h.transform.position);if(row.Buff!="none"&&cb)Buffs.Stack(owner,cb,row.Buff); }
                        Vfx.Play(row.Vfx,"hit",transform.position,row.Radius,null,cb?cb.corePosition:h.transform.position);
                    }
                    // The hit sound plays only on ticks that fall in the first Interval of each
                    // half second. With Interval 0.1 that is about one sound per 0.5 s instead of
                    // five.
                    if(hits.Count>0&&Mathf.Repeat(age,0.5f)<row.Interval)Fx.Sound(row.Id,"hit",transform.position);
                }
                if(age>=row.Duration||travelled>row.Range){ Fx.Sound(row.Id,"end",transform.position);Fx.Impact("static_blast",transform.position,2f);Vfx.Play(row.Vfx,"end",transform.position,row.Radius);Destroy(gameObject); }
            }
        }
        void HitEnemy(HurtBox hb,Vector3 at) {
            if(damage) { Fx.Hit(owner,hb,row.DamagePct/100f,row.ProcCoefficient,at);Fx.Stun(hb.healthComponent,row.StunDuration); }
            Fx.Impact("stun",at);Vfx.Play(row.Vfx,"hit",at);Fx.Sound(row.Id,"hit",at);
        }
        /// <summary>
        /// The loop effect fades over 1.5 s after the projectile object is gone.
        /// </summary>
        void OnDestroy(){DeadlockAudio.Stop(loop);Vfx.Stop(vfx,1.5f);}
    }
}
