/*
 * Keeps an object's visible mesh from sinking into level geometry. Each late update it unions the
 * bounds of the enabled child renderers and casts down against world at the centre and four
 * corners. It then raises the transform so the lowest point sits 0.02 above the highest ground
 * hit, and it never lowers it.
 */
using RoR2; using UnityEngine;
namespace DeadlockOfRain {
    public sealed class CaseFloorGuard : MonoBehaviour {
        const float Clearance=0.02f,Probe=3f;
        Renderer[] rends;
        void Start(){rends=GetComponentsInChildren<Renderer>(true);}
        void LateUpdate(){
            if(rends==null)return;
            bool f=false;Bounds b=new Bounds();
            foreach(var r in rends)if(r&&r.enabled){if(!f){b=r.bounds;f=true;}else b.Encapsulate(r.bounds);}
            if(!f)return;
            var xz=new Vector2[]{new Vector2(b.center.x,b.center.z),new Vector2(b.min.x,b.min.z),new Vector2(b.min.x,b.max.z),new Vector2(b.max.x,b.min.z),new Vector2(b.max.x,b.max.z)};
            // Rays start 0.5 above the top of the bounds and reach 3 units below the bottom.
            float g=float.MinValue,s=b.max.y+0.5f,l=b.size.y+0.5f+Probe;
            foreach(var p in xz) { RaycastHit h;if(Physics.Raycast(new Vector3(p.x,s,p.y),Vector3.down,out h,l,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))g=Mathf.Max(g,h.point.y); }
            if(g==float.MinValue)return;
            float d=g+Clearance-b.min.y;
            if(d>0f)transform.position+=Vector3.up*d;
        }
    }
}
