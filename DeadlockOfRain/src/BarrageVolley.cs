/*
 * Fires a chain of arcing bursts at a target. BarrageVolley.Begin attaches one volley component to
 * the owner. On each physics step that component tracks the target's foot position and spawns a
 * DlrBarrageBurst every Interval until ChainCount shots are out. Each burst flies a quadratic
 * curve to a randomized point near the target and can steer with a living target. On arrival it
 * plays effects and, when damage is set, hits, stuns and grants the owner's buff, then destroys
 * itself.
 */
using RoR2;
using UnityEngine;
namespace DeadlockOfRain {
    public sealed class DlrBarrageBurst : MonoBehaviour {
        public static void Launch(CharacterBody owner,Sheets.SkillRow row,Vector3 from,Vector3 to,bool damage,CharacterBody follow=null,Vector3 offset=default) {
            var go=new GameObject("DlrBarrageBurst_"+row.Id);go.transform.position=from;
            var c=go.AddComponent<DlrBarrageBurst>();
            c.owner=owner;c.row=row;c.from=from;c.to=to;c.damage=damage;c.follow=follow;c.offset=offset;
            float d=Vector3.Distance(from,to);
            // Flight time is distance over Speed, held to 0.35–1.4 s, and Speed below 1 counts as
            // 1. For example, 10 units at Speed 20 gives 0.5 s, while at Speed 5 the 2 s result is
            // clamped to 1.4 s.
            c.time=Mathf.Clamp(d/Mathf.Max(1f,row.Speed),0.35f,1.4f);
            // The control point sits above the midpoint and rises more for longer shots: a 10-unit
            // shot lifts it 1.5+3 = 4.5 units.
            c.mid=(from+to)*0.5f+Vector3.up*(1.5f+d*0.3f);
            c.vfx=Vfx.Play(row.Vfx,"orb",from,1f,go.transform);
            c.loop=Fx.Loop(row.Id,from);
        }
        Sheets.SkillRow row;
        CharacterBody owner;
        Vector3 from,to,mid,offset;float age,time;bool damage;GameObject vfx;int loop;CharacterBody follow;
        void FixedUpdate() {
            // A burst cannot outlive its owner; OnDestroy still stops the loop sound and fades the
            // effect.
            if(!owner){Destroy(gameObject);return;}
            age+=Time.fixedDeltaTime;
            float t=Mathf.Clamp01(age/time);
            // While the followed body lives, to and mid shift by the same delta so the arc keeps
            // its shape. Once the body dies, the burst lands at the last target point.
            if(follow&&follow.healthComponent&&follow.healthComponent.alive) {
                var target=follow.footPosition+offset;mid+=target-to;to=target;
            }
            // Quadratic Bezier from from through mid to to, evaluated by nested lerps.
            var p=Vector3.Lerp(Vector3.Lerp(from,mid,t),Vector3.Lerp(mid,to,t),t);
            transform.position=p;
            if(t>=1f)Burst();
        }
        void Burst() {
            Vfx.Play(row.Vfx,"hit",to,row.Radius);Fx.Sound(row.Id,"hit",to);
            var hits=Fx.Enemies(owner,to+Vector3.up*0.5f,row.Radius);
            foreach(var h in hits) {
                var cb=h.healthComponent.body;
                if(cb)Vfx.Play(row.Vfx,"stun",cb.corePosition+Vector3.up*cb.radius,1f,cb.transform);
            }
            if(hits.Count>0)Fx.Sound(row.Id,"end",to);
            if(damage) {
                var combo=new DamageTypeCombo{damageType=DamageType.Generic,damageTypeExtended=DamageTypeExtended.Generic,damageSource=DamageSource.Secondary};
                foreach(var h in hits) { Fx.Hit(owner,h,row.DamagePct/100f,row.ProcCoefficient,h.transform.position,combo,DamageColorIndex.Default,null,false);Fx.Stun(h.healthComponent,row.StunDuration); }
                // The owner gets the timed buff only when the query returned at least one entry
                // and the buff row exists.
                var amp=Sheet.Buff(row.Buff);if(hits.Count>0&&amp!=null){Buffs.AddTimed(owner,row.Buff,amp.Duration,(int)amp.MaxStacks);LorviroTest.Report("barrage-amp",true,owner.baseNameToken);}
            }
            // Setting enabled to false stops further FixedUpdate calls before the deferred Destroy
            // takes effect.
            enabled=false;Destroy(gameObject);
        }
        void OnDestroy(){DeadlockAudio.Stop(loop);Vfx.Stop(vfx,.3f);}
    }

    public sealed class BarrageVolley : MonoBehaviour {
        public static void Begin(CharacterBody owner,Sheets.SkillRow row,HurtBox target,int seed,bool damage) {
            if(!owner||!target||!target.healthComponent)return;
            // Only one volley runs per owner: a new Begin replaces the running one.
            var old=owner.GetComponent<BarrageVolley>();if(old)Destroy(old);
            var c=owner.gameObject.AddComponent<BarrageVolley>();
            c.owner=owner;c.row=row;c.target=target.healthComponent.body;
            c.seed=seed;c.damage=damage;
            c.last=c.target?c.target.footPosition:target.transform.position;
            c.marker=Vfx.Play(row.Vfx,"aim",c.last,row.Radius);
            c.aura=Vfx.Play(row.Vfx,"loop",owner.corePosition,1f,PocketParts.Case(owner));
            var anim=DeadlockAnimator.Of(owner);
            // The animator hold covers all shots plus 0.4 s, so 5 shots at 0.2 s hold it for 1.4
            // s.
            if(anim)anim.HoldOpen(row.ChainCount*row.Interval+0.4f);
        }
        Sheets.SkillRow row;
        CharacterBody owner,target;
        int seed,fired;float age;bool damage;
        Vector3 last;
        GameObject marker,aura;
        bool Alive=>target&&target.healthComponent&&target.healthComponent.alive;
        /// <summary>
        /// The per-frame update keeps the aim marker smooth between physics steps. The last
        /// position is kept once the target dies.
        /// </summary>
        void Update(){if(Alive)last=target.footPosition;if(marker)marker.transform.position=last;}
        void FixedUpdate() {
            if(!owner){Destroy(this);return;}
            age+=Time.fixedDeltaTime;
            if(Alive)last=target.footPosition;
            // Shot k fires once age reaches k times Interval, so the first shot goes out on the
            // first step. At most one shot fires per physics step.
            if(fired<row.ChainCount&&age>=fired*row.Interval) {
                // Seeding from seed plus a per-shot multiple makes every shot's offset
                // reproducible from the seed alone.
                var rng=new System.Random(seed+fired*7919);fired++;
                // The square root of a uniform value spreads offsets evenly over the disc of
                // radius Reach instead of bunching them at the centre.
                float a=(float)rng.NextDouble()*Mathf.PI*2f,r=Mathf.Sqrt((float)rng.NextDouble())*row.Reach;
                var offset=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*r;
                var from=PocketParts.CaseMouth(owner);
                DlrBarrageBurst.Launch(owner,row,from,last+offset,damage,Alive?target:null,offset);
                Fx.Sound(row.Id,"fire",from);
                Vfx.Play(row.Vfx,"muzzle",from);
                var anim=DeadlockAnimator.Of(owner);if(anim)anim.Gesture("secondary_air");
            }
            // The component removes itself 1.5 s after the last shot time (5 shots at 0.2 s gives
            // 2.3 s). Bursts already in flight finish on their own.
            if(fired>=row.ChainCount&&age>=(row.ChainCount-1)*row.Interval+1.5f)Destroy(this);
        }
        void OnDestroy(){Vfx.Stop(marker,.1f);Vfx.Stop(aura,.4f);}
    }
}
