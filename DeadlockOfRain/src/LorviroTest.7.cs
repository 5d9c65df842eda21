/*
 * Small holder classes keep values that the caller sets in their fields. Their methods are then
 * used as filters over sheet rows and pixel indices, or as handlers that add up damage and healing
 * from game events. One waits for a reload to end. The enumerator class bx keeps its progress in
 * an integer state and many working fields, and its Dispose runs yr for some states before it
 * clears every reference.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using HG;
using DeadlockOfRain.Sheets;

namespace DeadlockOfRain
{
    public sealed partial class LorviroTest : MonoBehaviour
    {
        private sealed partial class bd
        {
            /// <summary>
            /// The ?. turns a missing NetworkedBodyAttachment into null, so that case matches only
            /// when medic is itself null.
            /// </summary>
            internal bool wn(HealNearbyController h) { return h.GetComponent<NetworkedBodyAttachment>()?.attachedBody == medic; }

            /// <summary>
            /// Builds a label from the name without "(Clone)" and the healed total rounded to whole
            /// units. For example, "Commando(Clone)" with 12.6 in healedBy gives "Commando +13". A
            /// body not in healedBy shows +0.
            /// </summary>
            internal string wo(CharacterBody b) { float a; return string.Format("{0} +{1:F0}", b.name.Replace("(Clone)", ""), healedBy.TryGetValue(b, out a) ? a : 0f); }

            internal bool wp(HealNearbyController h) { return h.GetComponent<NetworkedBodyAttachment>()?.attachedBody == medic; }
        }

        private sealed class bg
        {
            public DeadlockOfRain.Sheets.HeroRow[] tested;
            public HashSet<string> built;
            public System.Func<DeadlockOfRain.Sheets.SkillRow, bool> ws;
            public bg() { }

            /// <summary>
            /// Keeps rows whose Kind is one of the seven listed ult kinds and whose Hero equals the
            /// Id of some tested hero. With an empty tested array, Any gives false and no row
            /// passes.
            /// </summary>
            internal bool wt(DeadlockOfRain.Sheets.SkillRow r) { return (((r.Kind == "ult_selfbomb" || r.Kind == "ult_devil") || r.Kind == "ult_gooball") || r.Kind == "ult_swarm" || r.Kind == "ult_chains" || r.Kind == "ult_mist" || r.Kind == "ult_frog") && tested.Any(delegate(HeroRow h) { return h.Id == r.Hero; }); }

            /// <summary>
            /// Keeps voice lines of built heroes whose "vo:" plus Group key is not yet known to
            /// DeadlockAudio.
            /// </summary>
            internal bool wu(DeadlockOfRain.Sheets.VoiceRow v) { return built.Contains(v.Hero) && !DeadlockAudio.Has("vo:" + v.Group); }

            /// <summary>
            /// Only the part of Skill before the first '/' is looked up, so "abc/cast" uses "abc".
            /// If no skill row is found, the sound is kept anyway.
            /// </summary>
            internal bool wv(DeadlockOfRain.Sheets.SoundRow s) { SkillRow r = Sheet.Skill(s.Skill.Split('/')[0]); return r == null || built.Contains(r.Hero); }
        }

        private sealed class bh
        {
            public bool dll;
            public int w;
            public int h;
            public Color32[] px;
            public System.Func<int, bool> inBadge;
            public bh() { }

            /// <summary>
            /// i is a row-major pixel index. With w = 64 and i = 130, x = 2 and y = 2. When dll is
            /// false, no pixel counts as inside the badge.
            /// </summary>
            internal bool ww(int i) { return this.dll && MissingHeroes.DevBadgeArea(i % this.w, i / this.w, this.w, this.h); }

            /// <summary>
            /// Counts pixels with alpha over 20 that lie outside the badge.
            /// </summary>
            internal bool wx(int i) { return this.px[i].a > 20 && !this.inBadge(i); }

            /// <summary>
            /// Also rejects pure black. The OR of the three channels is zero only when r, g and b
            /// are all zero.
            /// </summary>
            internal bool wy(int i) { return this.px[i].a > 20 && !this.inBadge(i) && (this.px[i].r | this.px[i].g | this.px[i].b) != 0; }

            /// <summary>
            /// Matches badge pixels with r exactly 255 and g exactly 176. Blue and alpha are not
            /// checked.
            /// </summary>
            internal bool wz(int i) { return this.inBadge(i) && this.px[i].r == 255 && this.px[i].g == 176; }
        }

        private sealed class bi
        {
            public HeroRow hero;
            public bi() { }

            /// <summary>
            /// Selects this hero's krill_hop rows that carry a debuff other than "none".
            /// </summary>
            internal bool xa(SkillRow r) { return r.Hero == this.hero.Id && r.Kind == "krill_hop" && r.Debuff != "none"; }
        }

        private sealed class bj
        {
            public HealthComponent hc;
            public float healed;
            public bj() { }

            /// <summary>
            /// Heals on any other HealthComponent are ignored, so healed sums only hc's amounts.
            /// </summary>
            internal void xb(HealthComponent h, float amount, ProcChainMask mask) { if (h == this.hc) { this.healed += amount; } }
        }

        private sealed class bl
        {
            public HeroRuntime rt;
            public bl() { }

            /// <summary>
            /// Yields one frame at a time while Reloading stays true. It stops after 10 seconds
            /// from the first call even if reloading never ends.
            /// </summary>
            internal System.Collections.IEnumerator xd() { float t = Time.time; while (this.rt.Reloading && Time.time - t < 10.0) { yield return null; } }
        }

        private sealed class bn
        {
            public Effects fx;
            public CharacterBody body;
            public HashSet<CharacterBody> victims;
            public List<string> others;
            public bn() { }

            /// <summary>
            /// Gives the foot-to-foot distance to body. A destroyed body, a missing health
            /// component or a dead target gives "dead".
            /// </summary>
            internal string xf(CharacterBody x) { return x && x.healthComponent && x.healthComponent.alive ? string.Format("{0:F1} m away", Vector3.Distance(x.footPosition, this.body.footPosition)) : "dead"; }

            /// <summary>
            /// Damage from body to a tracked victim goes into fx.Damage and stops there. Any other
            /// report that has body as attacker or a tracked victim is logged as
            /// "attacker-&gt;victim amount", with "?" when there is no attacker.
            /// </summary>
            internal void xg(DamageReport r) { if (r == null || !r.victimBody) { return; } if (r.attackerBody == this.body && this.victims.Contains(r.victimBody)) { this.fx.Damage += r.damageDealt; return; } if ((r.attackerBody == this.body || this.victims.Contains(r.victimBody))) { this.others.Add(string.Format("{0}->{1} {2:F0}", r.attackerBody ? r.attackerBody.name : "?", r.victimBody.name, r.damageDealt)); } }

            /// <summary>
            /// Only positive heals on body's own HealthComponent are added.
            /// </summary>
            internal void xh(HealthComponent hc, float amount, ProcChainMask mask) { if (hc == this.body.healthComponent && amount > 0.0) { this.fx.Healed += amount; } }
        }

        private sealed class bt
        {
            public CharacterBody t;
            public GameObject killer;
            public bool oob;
            public bt() { }

            /// <summary>
            /// Reports for other victims are skipped. A later matching report overwrites killer and
            /// oob. oob is true when the OutOfBounds bit is set.
            /// </summary>
            internal void xl(DamageReport r) { if (r == null || r.victimBody != this.t) { return; } this.killer = r.attacker; this.oob = (r.damageInfo.damageType.damageType & DamageType.OutOfBounds) != 0; }
        }

        private sealed class bu
        {
            public CharacterBody body;
            public CharacterBody t;
            public float dealt;
            public CharacterBody g;
            public bu() { }

            /// <summary>
            /// Only damage from body to t is added.
            /// </summary>
            internal void xm(DamageReport r) { if (r != null && r.attackerBody == this.body && r.victimBody == this.t) { this.dealt += r.damageDealt; } }

            /// <summary>
            /// Height is dropped before measuring. An offset of (3, 5, 4) gives 5.
            /// </summary>
            internal float xn(CharacterBody v) { Vector3 d = v.corePosition - this.body.corePosition; d.y = 0.0f; return d.magnitude; }
        }

        private sealed class bv
        {
            public bu xo;
            public float hit2;
            public bv() { }

            /// <summary>
            /// Uses body and g from the shared bu, and keeps its total apart from bu.dealt.
            /// </summary>
            internal void xp(DamageReport r) { if (r != null && r.attackerBody == this.xo.body && r.victimBody == this.xo.g) { this.hit2 += r.damageDealt; } }
        }

        private sealed partial class bx : IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            private int xr;
            private object xs;
            private au xt;
            private av xu;
            private LocalUser xv;
            private float xw;
            private NetworkUser xx;
            private CharacterMaster xy;
            private CharacterBody xz;
            private int ya;
            private int yb;
            private string yc;
            private HeroRow[] yd;
            private int ye;
            private HeroRow yf;
            private int yg;
            private string yh;
            private string[] yi;
            private int yj;
            private SkillRow yk;
            private float yl;
            private System.Action<DamageReport> ym;
            private System.Action<HealthComponent, float, ProcChainMask> yn;
            private Vector3 yo;
            private float yp;
            private int yq;

            public bx(int state) { this.xr = state; }

            void System.IDisposable.Dispose()
            {
                int state = this.xr;
                // Only states -3 and 16 run yr before the references are cleared.
                if (state == -3 || state == 16) { try { } finally { this.yr(); } }
                this.xt = null;
                this.xu = null;
                this.xv = null;
                this.xx = null;
                this.xy = null;
                this.xz = null;
                this.yc = null;
                this.yd = null;
                this.yf = null;
                this.yh = null;
                this.yi = null;
                this.yk = null;
                this.ym = null;
                this.yn = null;
                // -2 marks the enumerator as disposed.
                this.xr = -2;
            }
        }
    }
}
