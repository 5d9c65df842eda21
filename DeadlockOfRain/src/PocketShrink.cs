/*
 * Shrinks the object linearly from its starting scale to zero over Time seconds, then destroys it.
 */
using UnityEngine;
namespace DeadlockOfRain {
    public sealed class PocketShrink : MonoBehaviour {
        public float Time=0.25f;
        Vector3 from;
        float age;
        void Start(){from=transform.localScale;}
        void Update(){
            age+=UnityEngine.Time.deltaTime;
            // The field named Time hides the engine clock, so the clock needs its full name. The
            // 0.01 floor prevents dividing by zero.
            transform.localScale=from*Mathf.Max(0f,1f-age/Mathf.Max(0.01f,Time));
            if(age>=Time)Destroy(gameObject);
        }
    }
}
