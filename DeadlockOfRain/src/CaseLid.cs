using UnityEngine;

namespace DeadlockOfRain {
    /// <summary>
    /// The briefcase prop's lid: Set eases it toward an opening (0 shut, 1 wide open) at the given
    /// rate, by holding the case's own clip at that point of its length.
    /// </summary>
    public sealed class CaseLid : MonoBehaviour {
        Animation anim;
        string clip;
        float open, target, rate;

        public void Init(Animation a, string c) { anim = a; clip = c; Apply(); }

        /// <summary>Eases the case's lid toward the opening; nothing without a case.</summary>
        public static void Set(GameObject caseRoot, float opening, float speed) {
            if (!caseRoot) return;
            var lid = caseRoot.GetComponent<CaseLid>();
            if (!lid) lid = caseRoot.AddComponent<CaseLid>();
            lid.target = Mathf.Clamp01(opening);
            lid.rate = Mathf.Max(0f, speed);
        }

        void Update() {
            if (Mathf.Approximately(open, target)) return;
            // A rate of 10 closes about 63% of the gap in 0.1 s.
            open = Mathf.Lerp(open, target, 1f - Mathf.Exp(-rate * Time.deltaTime));
            if (Mathf.Abs(open - target) < 0.001f) open = target;
            Apply();
        }

        void Apply() {
            if (!anim || clip == null) return;
            var st = anim[clip];
            if (st == null) return;
            st.enabled = true;
            st.weight = 1f;
            st.speed = 0f;
            st.normalizedTime = open;
            anim.Sample();
        }
    }
}
