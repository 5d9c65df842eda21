using UnityEngine;

namespace DeadlockOfRain.States {
    /// <summary>Stops a looping sound when its object goes, optionally playing an end cue.</summary>
    public sealed class StopSoundOnDestroy : MonoBehaviour {
        public int Loop;
        public string EndOf;

        private void OnDestroy() {
            DeadlockAudio.Stop(Loop);
            // The loop is always stopped. The end cue plays only when EndOf is set.
            if (EndOf != null) Fx.Sound(EndOf, "end", transform.position);
        }
    }
}
