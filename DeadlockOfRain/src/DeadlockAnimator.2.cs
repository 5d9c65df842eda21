using System;
using System.Collections.Generic;
using System.Linq;
using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain
{
    /// Drives a hero model from its captured clips. Clips are built from the captured keyframes, then fixed here: root
    /// folded into its children, yaw removed from the hip on steady clips, and split keys made continuous. Legacy Animation
    /// states blend: locomotion loops on the base layer; a gesture (fire/reload) runs on its own layer masked to the upper
    /// body; a full take (death, utility, ult) replaces the body and can be stretched to a given length.
    public sealed class DeadlockAnimator : MonoBehaviour
    {
        private static readonly Dictionary<string, Dictionary<string, AnimationClip>> clipCache = new Dictionary<string, Dictionary<string, AnimationClip>>();
        private static readonly Dictionary<string, Dictionary<string, HipCurve>> hipCache = new Dictionary<string, Dictionary<string, HipCurve>>();

        /// set once, in Setup
        public string HeroId;

        private sealed class HipCurve { public Quaternion[] Rot; public float Fps; }

        private Animation anim;
        private AnimRow rows;
        private Transform upperBody;
        private Transform[] spine;
        private string rig = "";
        private CharacterBody body;
        private CharacterMotor motor;
        private InputBankTest inputs;
        private bool wasGrounded = true;

        private readonly Dictionary<string, string> logical = new Dictionary<string, string>();
        private string loco, overrideClip;
        private float overrideUntil, landUntil;
        private bool dead, frozen;
        private Dictionary<string, AnimationClip> clips;
        private Dictionary<string, HipCurve> hips;   // baked hip facing per clip, to join model space for the upper pose
        private string gestureClip;

        // Gun-arm posing: pose the aim pose's arm chain, aim the spine at the target, then hold the gun's
        // children (grip, sights, barrel) at their captured poses and the gun bone to the hand.
        private Transform[] rigBones, gunParts;          // arm chain to pose / gun children to hold
        private Vector3[] rigPos, gunPartPos;
        private Quaternion[] rigRot, gunPartRot;
        private Transform gunHand, gunBone;              // main hand (aim source) and the gun's root bone
        private Transform mainHand;
        private Vector3 gunOffPos; private Quaternion gunOffRot;   // gun bone's local pose relative to the hand
        private Vector3 gunFwdLocal;                     // gun's forward axis in hand space (capture pose)
        private float armFreeUntil;                      // suspend gun posing while the arm plays its own clip
        private float recoil, recoilTime;
        private Transform gunRoot;
        private Vector3 gunRootInHand;
        public float GunDrift { get; private set; }
        public void ResetDrift() { GunDrift = 0f; }
        private float armWeight = 1f;

        private SpringBones springs;
        private Transform[] propBones;
        private Vector3[] propScale;
        private bool propsShown;
        private Transform armature;
        private float flipStart = -1f, flipTime;
        private Vector3 flipMid = Vector3.up;
        private float lastY, lastVy, airSince;
        private int lastJumpCount;
        private bool airLeap;
        public float AimError { get; private set; } = -1f;

        // Builds the clips at spawn.
        public void Setup(string heroId, HeroAsset asset, Transform[] bones, Transform armature)
        {
            HeroId = heroId;
            var anim = gameObject.AddComponent<Animation>();
            anim.playAutomatically = false;
            anim.cullingType = AnimationCullingType.AlwaysAnimate;
            var clips = BuildClips(heroId, asset, bones, transform);
            foreach (var kv in clips)
                anim.AddClip(kv.Value, kv.Key);

            Init();   // anyone who interrogates the animator between Setup and our Awake gets a live one
        }

        /// Awake may run before Setup, so it initializes whatever data Setup hadn't set by then; OnEnable covers the
        /// reactivated-disabled-object path.
        private void Init()
        {
            if (anim != null) return;                     // Setup already initialized us before Awake
            anim = GetComponent<Animation>();
            if (!anim || string.IsNullOrEmpty(HeroId) || !clipCache.TryGetValue(HeroId, out clips)) { anim = null; return; }
            hipCache.TryGetValue(HeroId, out hips);
            rows = Sheet.Anims(HeroId);
            logical["idle"] = rows.Idle; logical["run_n"] = rows.RunN; logical["run_s"] = rows.RunS; logical["run_e"] = rows.RunE; logical["run_w"] = rows.RunW; logical["sprint"] = rows.Sprint;
            logical["jump_start"] = rows.JumpStart; logical["jump_air"] = rows.JumpAir; logical["land"] = rows.Land;
            logical["fire"] = rows.Fire; logical["fire_alt"] = rows.FireAlt; logical["reload"] = rows.Reload; logical["secondary"] = rows.Secondary;
            logical["utility"] = rows.Utility; logical["utility_loop"] = rows.UtilityLoop;
            logical["special_start"] = rows.SpecialStart; logical["special"] = rows.Special;
            logical["ult_start"] = rows.UltStart; logical["ult_loop"] = rows.UltLoop; logical["ult_end"] = rows.UltEnd;
            logical["death"] = rows.Death; logical["special_loop"] = rows.SpecialLoop; logical["melee"] = rows.Melee; logical["melee_alt"] = rows.MeleeAlt; logical["melee_heavy"] = rows.MeleeHeavy; logical["melee_air"] = rows.MeleeAir; logical["dash_air"] = rows.DashAir; logical["slam"] = rows.Slam;

            rig = rows.RigPrefix == "none" ? "" : rows.RigPrefix;
            var all = GetComponentsInChildren<Transform>(true);
            Transform Bone(string n) { foreach (var b in all) if (b.name == n) return b; return null; }
            upperBody = Bone(rows.UpperBodyBone);
            spine = new[] { Bone(rig + "spine_1"), Bone(rig + "spine_2"), Bone(rig + "spine_3") };

            foreach (var kv in clips)
            {
                var state = anim[kv.Key];
                if (state == null) continue;
                bool loop = IsLocomotion(kv.Key);
                state.layer = loop ? 0 : 1;
                state.wrapMode = loop || kv.Key == rows.UltLoop || kv.Key == rows.UtilityLoop || kv.Key == rows.SpecialLoop || (kv.Key == rows.Secondary && rows.LoopSecondary) ? WrapMode.Loop : WrapMode.Once;
            }


            CaptureRig(all);

            springs = GetComponent<SpringBones>();
            armature = transform.Find("Armature");
            var hero = Sheet.Hero(HeroId);
            airLeap = hero != null && hero.AirJumpMult > 1f;   // extra jumps get a spin
            if (hero != null)   // spin pivot at mid-chest, scaled to this model's size
                flipMid = Vector3.up * hero.SourceHeight * 0.45f;


            var pb = new List<Transform>();
            foreach (var n in rows.PropBones)
            {
                var t = n == "none" ? null : Bone(n);
                if (t) pb.Add(t);
            }
            propBones = pb.ToArray();
            propScale = new Vector3[propBones.Length];
            for (int i = 0; i < propBones.Length; i++)
            {
                var s = propBones[i].localScale;
                propScale[i] = s.sqrMagnitude < 1e-6f ? Vector3.one : s;
                propBones[i].localScale = Vector3.zero;   // hidden until shown
            }

            propsShown = false;
            loco = null;
            Play(rows.Idle, 0f);
            loco = rows.Idle;
        }

        // ---------------- gun rig ---------------------------------------------

        /// Holds the capture-mesh gun parts glued to the skeleton and captures how the gun hangs from the main hand.

        private void CaptureRig(Transform[] all)
        {
            Transform Bone(string s) { foreach (var b in all) if (b.name == s) return b; return null; }
            if (rows.AimPose == "none" || !clips.TryGetValue(rows.AimPose, out var pose)) return;
            pose.SampleAnimation(gameObject, 0f);

            gunHand = Bone(rows.GunHand);
            mainHand = gunHand ? gunHand : Bone(rig + "hand_R");
            gunBone = rows.GunBone == "none" ? null : Bone(rows.GunBone);

            var parts = new List<Transform>();
            foreach (var t in new[] { Bone(rig + "weapon_hand_R"), Bone(rig + "weapon_hand_L") })
                if (t) parts.AddRange(t.GetComponentsInChildren<Transform>(true));
            if (gunBone && gunHand)
            {
                foreach (var t in gunBone.GetComponentsInChildren<Transform>(true)) if (t != gunBone) parts.Add(t);
                gunOffPos = gunHand.InverseTransformPoint(gunBone.position);
                gunOffRot = Quaternion.Inverse(gunHand.rotation) * gunBone.rotation;
            }

            var arm = new List<Transform>();
            foreach (var side in rows.GunArms == "LR" ? new[] { "R", "L" } : new[] { "R" })
            {
                var c = Bone(rig + "clavicle_" + side);
                if (c) foreach (var b in c.GetComponentsInChildren<Transform>(true)) if (!parts.Contains(b)) arm.Add(b);
            }

            Snapshot(arm, out rigBones, out rigPos, out rigRot);
            Snapshot(parts, out gunParts, out gunPartPos, out gunPartRot);

            // Drift metric: where the gun root sits relative to the main hand, frozen at spawn.
            gunRoot = gunBone ? gunBone : Bone(rig + "weapon_hand_R");
            if (gunRoot && mainHand) gunRootInHand = mainHand.InverseTransformPoint(gunRoot.position);

            // Gun axis in hand space, taken from the muzzle.
            var fx = Bone("muzzle_fx");
            var fwd = fx && mainHand ? fx.position - mainHand.position : (Vector3)transform.forward;
            var tip = Bone("muzzle_tip");
            if (tip && tip.parent) fwd = tip.position - tip.parent.position;   // the barrel direction wins where there is one
            if (fwd.sqrMagnitude < 1e-6f) fwd = transform.forward;
            gunFwdLocal = mainHand ? Quaternion.Inverse(mainHand.rotation) * fwd.normalized : Vector3.forward;
            if (LorviroTest.Active) Log.Info($"gun rig {HeroId}: gun points {transform.InverseTransformDirection(fwd.normalized).ToString("F2")} (model space) in {rows.AimPose}, tip {(tip ? "yes" : "no")}, hand {(mainHand ? mainHand.name : "-")}, gun bone {(gunBone ? gunBone.name : "-")}");
        }

        private static void Snapshot(List<Transform> bones, out Transform[] t, out Vector3[] pos, out Quaternion[] rot)
        {
            t = bones.ToArray(); pos = new Vector3[t.Length]; rot = new Quaternion[t.Length];
            for (int i = 0; i < t.Length; i++) { pos[i] = t[i].localPosition; rot[i] = t[i].localRotation; }
        }

        // ---------------- clip build ------------------------------------------

        private void Awake() => Init();

        private bool IsLocomotion(string clip) => clip == rows.Idle || clip == rows.RunN || clip == rows.RunS || clip == rows.RunE
                                               || clip == rows.RunW || clip == rows.Sprint || clip == rows.JumpAir;

        internal static Dictionary<string, AnimationClip> BuildClips(string hero, HeroAsset asset, Transform[] bones, Transform root)
        {
            if (clipCache.TryGetValue(hero, out var cached)) return cached;
            var result = new Dictionary<string, AnimationClip>();
            var path = new string[bones.Length];
            for (int i = 0; i < bones.Length; i++) path[i] = PathTo(bones[i], root);

            int rm = Array.FindIndex(asset.Bones, b => b.Name == "root_motion");

            var rows = AnimRow.All.FirstOrDefault(a => a.Hero == hero);
            int pelvis = rows != null ? Array.FindIndex(asset.Bones, b => b.Name == rows.UpperBodyBone) : -1;
            int hip = pelvis >= 0 ? asset.Bones[pelvis].Parent : -1;
            var curves = new Dictionary<string, HipCurve>();
            var steady = new HashSet<string>(rows?.SteadyClips ?? new string[0]);
            var hipFwd = Vector3.forward;
            if (hip >= 0 && rows != null && asset.Clips.TryGetValue(rows.Idle, out var idleClip))
            {
                var t = RootFolded(asset, idleClip, rm).Find(t => t.Bone == hip);
                hipFwd = Quaternion.Inverse(t != null && t.Rot.Length > 0 ? t.Rot[0] : asset.Bones[hip].Rot) * Vector3.forward;
            }

            foreach (var c in asset.Clips.Values)
            {
                var clip = new AnimationClip { name = c.Name, legacy = true, frameRate = c.Fps };
                var tracks = new List<TrackDef>(RootFolded(asset, c, rm));

                if (hip >= 0)
                {
                    int hi = tracks.FindIndex(t => t.Bone == hip);
                    if (hi >= 0 && steady.Contains(c.Name)) tracks[hi] = Steady(tracks[hi], hipFwd);
                    var q = hi >= 0 && tracks[hi].Rot.Length > 0 ? tracks[hi].Rot : new[] { asset.Bones[hip].Rot };
                    curves[c.Name] = new HipCurve { Rot = q, Fps = c.Fps };
                }

                foreach (var t in tracks)
                {
                    if (t.Bone < 0 || t.Bone >= bones.Length) continue;
                    if (asset.Bones[t.Bone].Parent < 0 && bones[t.Bone].parent && bones[t.Bone].parent.name != "Armature")
                        continue;   // a root bone that is not under the armature

                    string rel = path[t.Bone];
                    bool detach = asset.Bones[t.Bone].Parent < 0 || asset.Bones[t.Bone].Name == "root_motion";
                    if (t.Pos.Length > 0 && !detach)
                    {
                        var px = new Keyframe[t.Pos.Length]; var py = new Keyframe[t.Pos.Length]; var pz = new Keyframe[t.Pos.Length];
                        for (int i = 0; i < t.Pos.Length; i++)
                        {
                            float tt = t.Pos.Length == 1 ? 0f : Mathf.Min(i / c.Fps, c.Length);   // last frame sits at the clip end so every track plays the same wall time
                            px[i] = new Keyframe(tt, t.Pos[i].x);
                            py[i] = new Keyframe(tt, t.Pos[i].y);
                            pz[i] = new Keyframe(tt, t.Pos[i].z);
                        }
                        clip.SetCurve(rel, typeof(Transform), "localPosition.x", Linear(px));
                        clip.SetCurve(rel, typeof(Transform), "localPosition.y", Linear(py));
                        clip.SetCurve(rel, typeof(Transform), "localPosition.z", Linear(pz));
                    }

                    int n = t.Rot.Length;
                    if (n == 0) continue;   // position-only track: no rotation curves
                    var kx = new Keyframe[n]; var ky = new Keyframe[n]; var kz = new Keyframe[n]; var kw = new Keyframe[n];
                    var prev = t.Rot[0];
                    for (int i = 0; i < n; i++)
                    {
                        var q = t.Rot[i];
                        if (i > 0 && Quaternion.Dot(prev, q) < 0f) q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
                        prev = q;
                        float tt = n == 1 ? 0f : Mathf.Min(i / c.Fps, c.Length);    // last frame sits at the clip end, so every track plays the same wall time
                        kx[i] = new Keyframe(tt, q.x); ky[i] = new Keyframe(tt, q.y); kz[i] = new Keyframe(tt, q.z); kw[i] = new Keyframe(tt, q.w);
                    }
                    clip.SetCurve(rel, typeof(Transform), "localRotation.x", Linear(kx));
                    clip.SetCurve(rel, typeof(Transform), "localRotation.y", Linear(ky));
                    clip.SetCurve(rel, typeof(Transform), "localRotation.z", Linear(kz));
                    clip.SetCurve(rel, typeof(Transform), "localRotation.w", Linear(kw));
                }

                clip.EnsureQuaternionContinuity();
                result[c.Name] = clip;
            }
            clipCache[hero] = result; hipCache[hero] = curves;
            return result;
        }

        private static TrackDef Steady(TrackDef t, Vector3 hipFwd)
        {
            var rot = new Quaternion[t.Rot.Length];
            for (int i = 0; i < rot.Length; i++)
            {
                var f = t.Rot[i] * hipFwd;
                float yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
                rot[i] = Quaternion.AngleAxis(-yaw, Vector3.up) * t.Rot[i];
            }
            return new TrackDef { Bone = t.Bone, Pos = t.Pos, Rot = rot };
        }

        private static List<TrackDef> RootFolded(HeroAsset asset, ClipDef c, int rm)
        {
            var root = rm >= 0 ? c.Tracks.Find(t => t.Bone == rm) : null;
            if (root == null || root.Rot.Length == 0) return c.Tracks;   // root not among this clip's capture

            var restInv = Quaternion.Inverse(asset.Bones[rm].Rot);
            var result = new List<TrackDef>();
            var folded = new HashSet<int>();
            foreach (var t in c.Tracks)
            {
                if (t.Bone == rm) continue;   // folded into its children
                if (t.Bone >= 0 && t.Bone < asset.Bones.Length && asset.Bones[t.Bone].Parent == rm)
                {
                    result.Add(Fold(asset, c, root, restInv, t));
                    folded.Add(t.Bone);
                }
                else
                    result.Add(t);   // deep bones keep their local pose
            }

            // Children the motion never keyed still ride the root's bend
            for (int b = 0; b < asset.Bones.Length; b++)
                if (asset.Bones[b].Parent == rm && !folded.Contains(b))
                    result.Add(Fold(asset, c, root, restInv, new TrackDef { Bone = b, Pos = new[] { asset.Bones[b].Pos }, Rot = new[] { asset.Bones[b].Rot } }));
            return result;
        }

        private static TrackDef Fold(HeroAsset asset, ClipDef c, TrackDef root, Quaternion restInv, TrackDef t)
        {
            var bone = asset.Bones[t.Bone];
            int n = root.Rot.Length > 1 || t.Rot.Length > 1 || t.Pos.Length > 1 ? Mathf.Max(1, c.Frames) : 1;
            var pos = new Vector3[n]; var rot = new Quaternion[n];
            for (int i = 0; i < n; i++)
            {
                var q = restInv * root.Rot[Mathf.Min(i, root.Rot.Length - 1)];
                var r = t.Rot.Length > 0 ? t.Rot[Mathf.Min(i, t.Rot.Length - 1)] : bone.Rot;
                var p = t.Pos.Length > 0 ? t.Pos[Mathf.Min(i, t.Pos.Length - 1)] : bone.Pos;
                rot[i] = q * r;
                pos[i] = q * p;
            }
            return new TrackDef { Bone = t.Bone, Pos = pos, Rot = rot };
        }

        private static AnimationCurve Linear(Keyframe[] k)
        {
            var c = new AnimationCurve(k);
            for (int i = 0; i < k.Length; i++) AnimationUtilityLite.SetLinear(c, i);
            return c;
        }

        private static string PathTo(Transform t, Transform root)
        {
            var parts = new List<string>();
            for (var n = t; n != null && n != root; n = n.parent) parts.Insert(0, n.name);
            return string.Join("/", parts.ToArray());
        }

        // ---------------- playback --------------------------------------------

        private void OnEnable()
        {
            Init();
            if (anim && rows != null && !anim.isPlaying) Play(rows.Idle, 0f);
        }

        private void Start()
        {
            var model = GetComponentInParent<CharacterModel>();
            body = model ? model.body : null;
            if (!body) body = GetComponentInParent<CharacterBody>();
            if (body) { motor = body.characterMotor; inputs = body.inputBank; }
        }

        /// The hero dress driving this model, or null for an ordinary NPC model.
        public static DeadlockAnimator Of(CharacterBody b)
        {
            if (!b || !b.modelLocator || !b.modelLocator.modelTransform) return null;
            return b.modelLocator.modelTransform.GetComponent<DeadlockAnimator>();
        }

        private string Clip(string logicalName)
        {
            if (logicalName == null) return null;
            if (logical.TryGetValue(logicalName.ToLowerInvariant(), out var c) && c != "none" && clips.ContainsKey(c)) return c;
            return null;
        }

        private void Play(string clip, float fade)
        {
            if (clip == null || clip == "none" || !clips.ContainsKey(clip)) return;
            if (fade <= 0f) anim.Play(clip); else anim.CrossFade(clip, fade);
        }

        /// Upper-body gesture on a layer/mask, for as long as the clip runs. Invisible to locomotion blending.
        public void Gesture(string logicalName, float speed = 1f)
        {
            var clip = Clip(logicalName);
            if (clip == null) return;
            var state = anim[clip];
            if (upperBody) { state.RemoveMixingTransform(upperBody); state.AddMixingTransform(upperBody, true); }
            state.layer = 1; state.speed = speed; state.time = 0f;
            anim.CrossFade(clip, 0.05f);
            gestureClip = clip;
            // Landing and jump starts leave the gun arm posed
            if (logicalName != "land" && logicalName != "jump_start")
                armFreeUntil = Mathf.Max(armFreeUntil, Time.time + state.length / Mathf.Max(0.1f, speed));
        }

        /// Recoil kick, decays in Rig()
        public void Recoil(float degrees = 4f) { recoil = degrees; recoilTime = Time.time; }

        /// Full-body one-shot or loop (death, utility, ult); stretches the clip to the duration when one is given.
        public void Override(string logicalName, float duration, bool loop = false)
        {
            var clip = Clip(logicalName);
            if (clip == null) return;
            var state = anim[clip];
            if (upperBody) state.RemoveMixingTransform(upperBody);
            state.layer = 2; state.wrapMode = loop ? WrapMode.Loop : WrapMode.ClampForever; state.time = 0f;
            state.speed = !loop && duration > 0f ? Mathf.Max(0.2f, state.length / duration) : 1f;
            anim.CrossFade(clip, 0.1f);
            overrideClip = clip;
            overrideUntil = duration > 0f ? Time.time + duration : float.MaxValue;
        }

        public void StopOverride()
        {
            if (overrideClip != null) anim.Blend(overrideClip, 0f, 0.15f);
            overrideClip = null;
        }

        public bool HasClip(string logicalName) => Clip(logicalName) != null;


        /// One-line dump of skeleton state, for diagnostics.
        public string Describe()
        {
            var all = GetComponentsInChildren<Transform>(true);
            Transform B(string w) { foreach (var b in all) if (b.name == w) return b; return null; }
            var head = B("head"); var pelvis = B("pelvis");
            string sp = "";
            if (spine != null) foreach (var t in spine) if (t) sp += " " + t.name + " " + t.localEulerAngles.ToString("F0");
            var muzzle = B("muzzle_tip");
            string gun = !mainHand ? "" : "rig gun " + transform.InverseTransformDirection(mainHand.rotation * gunFwdLocal).ToString("F2");
            if (muzzle && muzzle.parent) gun += ", barrel " + transform.InverseTransformDirection((muzzle.position - muzzle.parent.position).normalized).ToString("F2");
            return gun + ", flip " + (flipStart >= 0f ? "on" : "off") + ", armature " + (armature ? armature.localEulerAngles.ToString("F0") : "-")
                + ", model up " + transform.up.ToString("F2")
                + ", head " + (head ? (head.position.y - transform.position.y).ToString("F2") : "-")
                + " m, pelvis " + (pelvis ? (pelvis.position.y - transform.position.y).ToString("F2") : "-")
                + " m, override " + (overrideClip ?? "-") + ", loco " + loco + "," + sp
                + ", pelvis local " + (pelvis ? pelvis.localPosition.ToString("F2") + " " + pelvis.localEulerAngles.ToString("F0") + " under " + pelvis.parent.name : "-")
                + ", root " + (B("root_motion") ? B("root_motion").localPosition.ToString("F2") + " " + B("root_motion").localEulerAngles.ToString("F0") : "-")
                + ", enabled " + (anim ? anim.enabled.ToString() : "-") + ", playing " + (anim ? anim.isPlaying.ToString() : "-");
        }

        public void ShowProps(bool on)
        {
            if (propBones == null || propsShown == on) return;
            propsShown = on;
            for (int i = 0; i < propBones.Length; i++)
                if (propBones[i]) propBones[i].localScale = on ? propScale[i] : Vector3.zero;
        }

        /// Spin about the model's X axis, around a mid-chest pivot.
        public void Flip(float time = 0.5f)
        {
            if (!armature || dead) return;
            flipStart = Time.time; flipTime = time;
        }

        /// Cutscene toggle: stop and unstop the legacy clocks, holding whatever pose is live.
        public void Freeze(bool on)
        {
            frozen = on;
            if (anim) anim.enabled = !on;
        }

        // ---------------- update ------------------------------------------------

        private void Update()
        {
            if (anim == null || frozen) return;
            if (overrideClip != null && Time.time > overrideUntil) StopOverride();

            if (body && body.healthComponent && !body.healthComponent.alive)
            {
                if (!dead)
                {
                    dead = true;
                    var death = Clip("death");
                    if (death != null) { anim.Stop(); anim[death].layer = 3; anim[death].wrapMode = WrapMode.ClampForever; anim.Play(death); }
                }
                return;
            }

            // Locomotion state from the capsule.
            string want = rows.Idle;
            float speedScale = 1f;
            if (motor)
            {
                var v = motor.velocity; v.y = 0f;
                bool grounded = motor.isGrounded;
                if (!grounded)
                    want = Clip("jump_air") ?? rows.Idle;
                else if (v.sqrMagnitude > 0.5f)
                {
                    // Quadrant by body-relative direction
                    var fwd = transform.forward; fwd.y = 0; fwd.Normalize();
                    var right = new Vector3(fwd.z, 0f, -fwd.x);
                    float ahead = Vector3.Dot(v, fwd), strafe = Vector3.Dot(v, right);
                    if (body && body.isSprinting && ahead > 0f) want = Clip("sprint") ?? rows.RunN;
                    else if (Mathf.Abs(ahead) >= Mathf.Abs(strafe)) want = ahead >= 0f ? rows.RunN : rows.RunS;
                    else want = strafe >= 0f ? rows.RunE : rows.RunW;

                    float gait = body ? Mathf.Max(1f, body.moveSpeed) : 7f;
                    speedScale = Mathf.Clamp(v.magnitude / gait, 0.6f, 1.8f);
                }

                if (grounded && !wasGrounded && Clip("land") != null)
                {
                    Gesture("land");
                    landUntil = Time.time + 0.2f;
                }
                else if (!grounded && wasGrounded && inputs && inputs.jump.down && Clip("jump_start") != null)
                    Gesture("jump_start");

                // Extra jumps spin.
                float y = transform.position.y, dt = Time.deltaTime;
                if (airLeap && dt > 0f)
                {
                    float vy = (y - lastY) / dt;
                    if (grounded) airSince = Time.time;
                    bool notSpinning = Time.time > flipStart + flipTime + 0.1f;
                    if (body && body.hasEffectiveAuthority)
                    {
                        // The owner sees the motor's jump count
                        bool leaped = motor.jumpCount > lastJumpCount && lastJumpCount >= 1 && !grounded;   // air jumps only, not the ground start
                        if (leaped && notSpinning) Flip();
                        lastJumpCount = motor.jumpCount;
                    }
                    else
                    {
                        // Guests don't see the jump count: spot it by a sudden rise in vertical speed.
                        bool leap = !grounded && !wasGrounded && Time.time - airSince > 0.25f
                            && vy - lastVy > 6f && vy > 4f && vy < 40f;
                        if (leap && notSpinning) Flip();
                    }
                    lastVy = vy;
                }
                lastY = y; wasGrounded = grounded;
            }

            if (want != loco && clips.ContainsKey(want))
            {
                // WrapMode lives on the state, not the track: crossfading to a looping clip still loops it.
                anim.CrossFade(want, 0.15f);
                loco = want;
            }

            if (loco != null && anim[loco] != null) anim[loco].speed = speedScale;
        }

        private void OnDisable()
        {
            if (!body || !body.healthComponent || body.healthComponent.alive) return;
            // Dead: freeze the pose, return the gun to the hand and turn off the hurtbox colliders.
            if (anim) { anim.Stop(); anim.enabled = false; }   // frozen at the last pose
            if (gunBone && gunHand) gunBone.SetParent(gunHand, true);
            foreach (var hb in GetComponentsInChildren<HurtBox>(true))
            {
                var c = hb.GetComponent<Collider>();
                if (c) c.enabled = false;
            }
        }

        private void LateUpdate()
        {
            ModelSpaceGesture();
            Rig();
            FlipPose();
            if (springs) springs.Step(Time.deltaTime);
        }

        /// Eased full turn of the armature about the pivot, reset when done or dead.
        private void FlipPose()
        {
            if (!armature) return;
            if (flipStart < 0f || dead) { armature.localRotation = Quaternion.identity; armature.localPosition = Vector3.zero; return; }
            float u = (Time.time - flipStart) / Mathf.Max(0.1f, flipTime);
            if (u >= 1f) { flipStart = -1f; armature.localRotation = Quaternion.identity; armature.localPosition = Vector3.zero; return; }
            float s = u * u * (3f - 2f * u);
            var q = Quaternion.AngleAxis(360f * s, Vector3.right);
            armature.localRotation = q;
            armature.localPosition = flipMid - q * flipMid;
        }

        /// Adds the gesture clip's baked hip facing to the upper body, by the gesture's weight.
        private void ModelSpaceGesture()
        {
            if (gestureClip == null || hips == null || !upperBody || !upperBody.parent || frozen || dead) return;
            var state = anim[gestureClip];
            if (state == null || !state.enabled || state.weight <= 0f) { gestureClip = null; return; }
            if (overrideClip != null || !hips.TryGetValue(gestureClip, out var hip)) return;
            int last = hip.Rot.Length - 1;
            float f = Mathf.Clamp(state.time * hip.Fps, 0f, last);
            int i = Mathf.Min((int)f, last);
            var wa = Quaternion.Slerp(hip.Rot[i], hip.Rot[Mathf.Min(i + 1, last)], f - i);
            var q = Quaternion.Inverse(upperBody.parent.localRotation) * wa;
            upperBody.localRotation = Quaternion.Slerp(Quaternion.identity, q, Mathf.Clamp01(state.weight)) * upperBody.localRotation;
        }

        private void Rig()
        {
            if (anim == null || rigBones == null || frozen) return;

            // Arm posing steps aside for death, any override, and while an arm-driving gesture plays.
            // Otherwise it blends back so the aim fades in as the gesture ends.
            bool wantFree = dead || overrideClip != null || Time.time < armFreeUntil;
            armWeight = Mathf.MoveTowards(armWeight, wantFree ? 0f : 1f, Time.deltaTime / 0.15f);

            // 1. Arm chain toward the aim pose, by the arm weight
            if (armWeight > 0f)
                for (int i = 0; i < rigBones.Length; i++)
                {
                    var t = rigBones[i];
                    if (!t) continue;
                    t.localPosition = Vector3.Lerp(t.localPosition, rigPos[i], armWeight);
                    t.localRotation = Quaternion.Slerp(t.localRotation, rigRot[i], armWeight);
                }

            // 2. Gun children back to their captured poses: grip, sights, barrel
            for (int i = 0; i < gunParts.Length; i++)
                if (gunParts[i])
                {
                    gunParts[i].localPosition = gunPartPos[i];
                    gunParts[i].localRotation = gunPartRot[i];
                }

            // 3. Spine into the aim, a growing share per spine bone
            if (inputs && mainHand && armWeight > 0f)
            {
                var aim = ClampAim(inputs.aimDirection);
                float tYaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
                float tPitch = Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f)) * Mathf.Rad2Deg;
                float[] share = { 2f / 6f, 3f / 6f, 1f };
                for (int i = 0; i < spine.Length; i++)
                {
                    if (!spine[i]) continue;
                    var gun = mainHand.rotation * gunFwdLocal;   // the gun's current world axis
                    float gYaw = Mathf.Atan2(gun.x, gun.z) * Mathf.Rad2Deg;
                    var yaw = Quaternion.AngleAxis(Mathf.DeltaAngle(gYaw, tYaw) * share[i] * armWeight, Vector3.up);
                    gun = yaw * gun;
                    float remYaw = tPitch - Mathf.Asin(Mathf.Clamp(gun.y, -1f, 1f)) * Mathf.Rad2Deg;
                    var flat = new Vector3(gun.x, 0f, gun.z);
                    var axis = flat.sqrMagnitude > 1e-6f ? Vector3.Cross(flat.normalized, Vector3.up) : transform.right;
                    var pitch = Quaternion.AngleAxis(remYaw * share[i] * armWeight, axis);
                    spine[i].rotation = pitch * yaw * spine[i].rotation;
                }
                AimError = Vector3.Angle(mainHand.rotation * gunFwdLocal, inputs.aimDirection);
            }
            else AimError = -1f;

            // 3b. Recoil: a spine pitch kick that decays quickly.
            if (recoil > 0f && spine.Length > 2 && spine[2])
            {
                float u = recoil * Mathf.Exp(-(Time.time - recoilTime) / 0.05f);
                if (u < 0.05f) recoil = 0f;
                else spine[2].rotation = Quaternion.AngleAxis(-u, transform.right) * spine[2].rotation;
            }

            // 4. Gun IK: hold the gun bone to the animated hand
            if (gunBone && gunHand)
            {
                gunBone.position = gunHand.TransformPoint(gunOffPos);
                gunBone.rotation = gunHand.rotation * gunOffRot;
            }

            if (gunRoot && mainHand && mainHand.lossyScale.x > 1e-3f)
                GunDrift = Mathf.Max(GunDrift, Vector3.Distance(mainHand.InverseTransformPoint(gunRoot.position), gunRootInHand) * transform.lossyScale.x);
        }

        /// Clamps the aim to ±70° yaw and ±80° pitch of the model's facing.
        private Vector3 ClampAim(Vector3 aim)
        {
            var local = transform.InverseTransformDirection(aim.normalized);
            float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            float pitch = Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg;
            yaw = Mathf.Clamp(yaw, -70f, 70f);
            pitch = Mathf.Clamp(pitch, -80f, 80f);
            return transform.TransformDirection(Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward);
        }
    }
}
