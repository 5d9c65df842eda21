using EntityStates;
using RoR2;

namespace DeadlockOfRain.States
{
    /// <summary>Stops a looping sound when it is destroyed.</summary>
    public sealed class StopSoundOnDestroy : UnityEngine.MonoBehaviour
    {
        public int Loop;
        /// <summary>The sheet id of the loop: when set, its end sound plays on destroy.</summary>
        public string EndOf;
        private void OnDestroy()
        {
            DeadlockAudio.Stop(Loop);
            if (EndOf != null) Fx.Sound(EndOf, "end", transform.position);
        }
    }
}
