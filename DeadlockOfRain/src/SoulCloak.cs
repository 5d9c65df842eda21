/*
 * Holds two short-lived skill objects. DlrCloak travels forward, slides along walkable ground,
 * sticks to steeper surfaces and hits each enemy it touches once. It is kept in a static per-owner
 * registry, so launching again ends the previous cloak silently. FrogOpening drives a suitcase
 * prop through a timed show: a flight or fall to the target point, a swelling phase with three
 * lid-peeking jolts, a burst open, a lid close, then a pop. Finish cuts the show short.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
namespace DeadlockOfRain {
    public sealed class DlrCloak : MonoBehaviour {
        /// <summary>
        /// Holds the enemies this cloak has already hit, so each is hit at most once in its
        /// lifetime.
        /// </summary>
        readonly HashSet<HealthComponent> hit=new HashSet<HealthComponent>();
        static readonly Dictionary<CharacterBody,DlrCloak> live=new Dictionary<CharacterBody,DlrCloak>();
        /// <summary>
        /// Returns null for ended or destroyed cloaks, so callers only ever get a live one.
        /// </summary>
        public static DlrCloak Of(CharacterBody owner) { DlrCloak c;return owner&&live.TryGetValue(owner,out c)&&c&&!c.ended?c:null; }
        public float Age=>age;
        public static void Launch(CharacterBody owner,Sheets.SkillRow row,Vector3 from,Vector3 dir,bool damage) {
            // Replacing a cloak ends the old one without its end sound or effect.
            var prev=Of(owner);if(prev)prev.End(false);
            var go=new GameObject("DlrCloak_"+row.Id);go.transform.position=from;
            var c=go.AddComponent<DlrCloak>();
            c.owner=owner;c.row=row;c.dir=dir.normalized;c.damage=damage;
            go.transform.rotation=Quaternion.LookRotation(c.dir);
            c.vfx=Vfx.Play(row.Vfx,"loop",from,row.Radius,go.transform);
            if(c.vfx)c.vfx.transform.rotation=Quaternion.LookRotation(c.dir);
            c.model=PocketParts.CloakModel(row.Extra);
            if(c.model){c.model.transform.SetParent(go.transform,false);c.model.transform.localRotation=Quaternion.Euler(-35f,0,0);
                // The model is tilted 35° back, enlarged 1.3 times and moved 1.1 units along its
                // tilted down axis, so it hangs below the pivot.
                c.model.transform.localScale*=1.3f;c.model.transform.localPosition=c.model.transform.localRotation*(Vector3.down*1.1f);}
            c.loop=Fx.Loop(row.Id,from);
            live[owner]=c;
        }
        Sheets.SkillRow row;
        CharacterBody owner;
        Vector3 dir;float age;bool damage,stuck,ended;
        GameObject vfx,model;int loop;
        void FixedUpdate() {
            if(!owner||ended){Destroy(gameObject);return;}
            float dt=Time.fixedDeltaTime;age+=dt;
            if(!stuck) {
                float step=row.Speed*dt;var pos=transform.position;
                if(Physics.SphereCast(pos,.4f,dir,out var hit,step,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)){
                    // A normal with y above 0.6 (a slope under about 53°) counts as floor: the
                    // direction is projected onto the surface and the cloak lifts 0.15 off it. A
                    // steeper hit parks it 0.3 from the surface, and it stops moving for the rest
                    // of its life.
                    if(hit.normal.y>0.6f){
                        var up=Vector3.ProjectOnPlane(dir,hit.normal);dir=up.sqrMagnitude>0.01f?up.normalized:dir;
                        transform.position=pos+hit.normal*0.15f+dir*step;
                    }else{transform.position=pos+dir*hit.distance+hit.normal*0.3f;stuck=true;Vfx.Play(row.Vfx,"stick",transform.position);}
                } else transform.position=pos+dir*step;
            }
            // Slerping by 0.3 each physics step turns the object toward the current direction over
            // a few steps rather than snapping.
            transform.rotation=Quaternion.Slerp(transform.rotation,Quaternion.LookRotation(dir),0.3f);
            if(vfx)vfx.transform.rotation=transform.rotation;
            foreach(var h in Fx.Enemies(owner,transform.position,row.Radius)) if(hit.Add(h.healthComponent)) {
                var cb=h.healthComponent.body;
                var p=cb?cb.corePosition:h.transform.position;
                if(damage)Fx.Hit(owner,h,row.DamagePct/100f,row.ProcCoefficient,p,new DamageTypeCombo{damageType=DamageType.Generic,damageTypeExtended=DamageTypeExtended.Generic,damageSource=DamageSource.Utility});
                Vfx.Play(row.Vfx,"hit",p,1f,null,transform.position);Fx.Sound(row.Id,"hit",p);
            }
            // Only expiry plays the end sound and effect; replacement passes false.
            if(age>=row.Duration)End(true);
        }
        public void End(bool expired) {
            // The guard makes End run only once; FixedUpdate also destroys a cloak that has
            // already ended.
            if(ended)return;ended=true;
            if(expired){Fx.Sound(row.Id,"end",transform.position);Vfx.Play(row.Vfx,"end",transform.position);}
            Destroy(gameObject);
        }
        /// <summary>
        /// The registry entry is removed only if it still points at this cloak, since a newer
        /// launch may already own the slot.
        /// </summary>
        void OnDestroy(){ended=true;DlrCloak c;if(owner&&live.TryGetValue(owner,out c)&&c==this)live.Remove(owner);DeadlockAudio.Stop(loop);Vfx.Stop(vfx,.5f);}
    }

    public sealed class FrogOpening : MonoBehaviour {
        public static FrogOpening Begin(Sheets.SkillRow row,string casePropId,Vector3 from,Vector3 to,Vector3 facing,float openTime,float size){
            var go=new GameObject("PocketFrogOpening");var c=go.AddComponent<FrogOpening>();
            c.row=row;c.from=from;c.to=to;c.facing=facing;c.open=Mathf.Max(.6f,openTime);c.size=size;
            // Starting more than 10 units above the landing point switches to a straight
            // accelerating drop instead of a spinning arc.
            c.falling=from.y>to.y+10f;
            c.suitcase=PocketParts.CaseProp(casePropId,from,facing,CaseScale);
            return c;
        }
        /// <summary>
        /// Early stop: pops the case in 0.25 s and removes this driver after 0.3 s. Clearing the
        /// reference stops OnDestroy from deleting the case while it pops.
        /// </summary>
        public void Finish(){if(suitcase)PocketParts.Pop(suitcase,ShutAfter);suitcase=null;Destroy(gameObject,FlyPart);}
        const float CaseScale=1.6f,SwellTo=1.5f,FlyPart=.3f,OpenAt=.75f,PeekTime=.12f,ShutAfter=.25f,PopAfter=.5f;
        const int Jolts=3;
        Sheets.SkillRow row;
        Vector3 from,to,facing;float open,size,age,peekUntil;int jolts;
        bool landed,burst,shut,falling;
        GameObject suitcase;
        void Update() {
            age+=Time.deltaTime;
            if(!suitcase)return;
            // The timeline runs in fractions of open, which is at least 0.6. With open 1 s the
            // case flies until 0.3 s, jolts until 0.75 s and bursts at 0.75 s. It then closes the
            // lid at 1.25 s and pops at 1.5 s.
            float fly=open*FlyPart,atOpen=open*OpenAt;
            var face=Quaternion.LookRotation(facing);
            if(age<fly) {
                float t=age/fly;
                // Falling uses t² for an accelerating drop. Otherwise the case takes a sine hop
                // that peaks 2 units up, with one full forward flip.
                var pos=Vector3.Lerp(from,to,falling?t*t:t)+Vector3.up*(falling?0f:Mathf.Sin(t*Mathf.PI)*2f);
                suitcase.transform.SetPositionAndRotation(pos,face*Quaternion.Euler(falling?0f:t*360f,0,0));
                return;
            }
            if(!landed){landed=true;Vfx.Play(row.Vfx,"land",to,size);Fx.Sound(row.Id,"hit",to);}
            if(age<atOpen) {
                float t=(age-fly)/(atOpen-fly);
                suitcase.transform.localScale=Vector3.one*CaseScale*Mathf.Lerp(1f,SwellTo,Mathf.SmoothStep(0,1,t))*ModelBuilder.GlobalScale;
                // The swell phase splits into three equal slots. Each jolt fires once, in the
                // second half of its slot, and opens the lid to 0.3 for 0.12 s.
                float phase=t*Jolts;int step=Mathf.Min(Jolts-1,Mathf.FloorToInt(phase));float local=phase-Mathf.Floor(phase);
                if(step>=jolts&&local>0.5f){jolts=step+1;peekUntil=age+PeekTime;CaseLid.Set(suitcase,FlyPart,10f);Vfx.Play(row.Vfx,"jolt",to,size);}
                if(peekUntil>0f&&age>=peekUntil){peekUntil=0f;CaseLid.Set(suitcase,0f,10f);}
                // The rock is a half-sine over the second half of each slot, lifting up to 0.3 and
                // rolling up to 8°. The roll direction alternates from slot to slot.
                float rock=local>0.5f?Mathf.Sin((local-0.5f)*2f*Mathf.PI):0f;
                float roll=rock*8f*(step%2==0?1f:-1f);
                suitcase.transform.SetPositionAndRotation(to+Vector3.up*rock*FlyPart,face*Quaternion.Euler(0,0,roll));
                return;
            }
            if(!burst){
                burst=true;
                suitcase.transform.localScale=Vector3.one*CaseScale*SwellTo*ModelBuilder.GlobalScale;
                suitcase.transform.SetPositionAndRotation(to,face);
                CaseLid.Set(suitcase,1f,12f);
                Vfx.Play(row.Vfx,"burst",to,size*1.2f);
                Fx.Sound(row.Id,"end",to);
            }
            if(!shut&&age>=open+ShutAfter){shut=true;CaseLid.Set(suitcase,0f,6f);}
            // The pop runs only once, because suitcase is cleared just below and the next Update
            // returns early.
            if(age>=open+PopAfter)PocketParts.Pop(suitcase,PopAfter*.7f);
            if(age>=open+PopAfter){
                suitcase=null;
                Vfx.Play(row.Vfx,"end",to+Vector3.up*0.5f,size);
                Destroy(gameObject,0.5f);
            }
        }
        /// <summary>
        /// Destroys the prop only if the show ended before popping it.
        /// </summary>
        void OnDestroy(){if(suitcase)Destroy(suitcase);}
    }
}
