using UnityEngine;

namespace DeadlockOfRain
{
    /// <summary>A flame at the muzzle while full-auto is on.
    /// Set dressing only: it has nothing to do with what the shots hit.</summary>
    public sealed class WraithAura : MonoBehaviour
    {
        private RoR2.CharacterBody body;
        private GameObject fx;
        private bool on;

        /// <summary>Adds the aura to a body, once.</summary>
        public static void Ensure(RoR2.CharacterBody b)
        {
            if (b && !b.GetComponent<WraithAura>()) b.gameObject.AddComponent<WraithAura>();
        }

        private void Awake() => body = GetComponent<RoR2.CharacterBody>();

        private void Update()
        {
            bool now = States.GunState.FullAutoOn(body);
            if (now == on) return;
            on = now;
            if (on)
            {
                var mz = Fx.Muzzle(body, false);
                fx = Vfx.Play("wraith_fullauto", "loop", mz ? mz.position : body.corePosition, 1f,
                    mz ? mz : transform);
            }
            else { Vfx.Stop(fx, 0.8f); fx = null; }
        }

        private void OnDestroy() => Vfx.Stop(fx, 0.3f);  // don't leave a flame burning on nothing
    }
}
