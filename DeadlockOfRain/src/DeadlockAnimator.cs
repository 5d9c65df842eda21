/*
 * Bakes legacy animation clips per hero from an imported asset's tracks, plays them on a legacy
 * Animation component, and layers procedural bone work on top each frame. BuildClips folds the
 * exporter's root-motion node into the root-level bones, optionally levels hip tracks, and caches
 * the clips and hip curves per hero in static dictionaries that every instance of that hero
 * shares. Init needs those cached clips, so Setup bakes first and then initialises; Init also runs
 * from Awake and OnEnable but only completes once. Update picks the layer-0 locomotion clip from
 * the motor's velocity and grounded state; gestures, overrides and death play on higher layers.
 * LateUpdate then runs its passes in a fixed order after the animation is sampled: run-arm
 * overlay, rest bones, weld capture, gesture facing, gun rig, weld reapply, flip and springs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain
{
    /// <summary>
    /// Drives a hero clip set. Clips are baked from the asset's animation
    /// tracks. Locomotion plays on layer 0 and loops; gestures play on layer 1
    /// masked to the upper body; overrides play full-body on layer 2 and the
    /// death clip on layer 3.
    /// </summary>
    public sealed class DeadlockAnimator : MonoBehaviour
    {
        /// <summary>
        /// Key into clipCache, hipCache and the sheet lookups; Init fails until it is set and the
        /// hero's clips are baked.
        /// </summary>
        public string HeroId;
        /// <summary>
        /// Stays null until Init succeeds; Update, Rig and RestPose all return early while it is
        /// null.
        /// </summary>
        private Animation anim;
        private Sheets.AnimRow rows;
        private Transform upperBody;
        private Transform[] spine;
        private CharacterBody body;
        private CharacterMotor motor;
        private InputBankTest inputs;
        /// <summary>
        /// Lower-case logical names such as "idle" or "fire", mapped to this hero's clip names from
        /// its sheet row; a mapped value of "none" is rejected by Clip.
        /// </summary>
        private readonly Dictionary<string, string> logical = new Dictionary<string, string>();
        /// <summary>
        /// Bone-name prefix put in front of the spine, clavicle, hand and weapon bone names; a
        /// sheet value of "none" becomes an empty prefix.
        /// </summary>
        private string rig = "";
        /// <summary>
        /// The clip last started on layer 0; Update compares it with the wanted clip so that a
        /// crossfade starts only when the choice changes.
        /// </summary>
        private string loco;
        /// <summary>
        /// Non-null while a layer-2 override plays; it frees the arms from the rig, blocks gesture
        /// facing and makes MovePlaying report true.
        /// </summary>
        private string overrideClip;
        /// <summary>
        /// overrideUntil is the time at which Update calls StopOverride, or float.MaxValue for an
        /// open-ended override; landUntil is set 0.2 s past each landing.
        /// </summary>
        private float overrideUntil, landUntil;
        /// <summary>
        /// Grounded state from the previous frame, used to detect the landing and takeoff edges.
        /// </summary>
        private bool wasGrounded = true;
        /// <summary>
        /// Set once in Update when health reports dead; from then on the run arm, welds, flip and
        /// gesture facing stop and the arms leave the rig.
        /// </summary>
        private bool dead;
        /// <summary>
        /// Set by Freeze; Update, Rig, the welds and the gesture facing skip their work while it is
        /// true.
        /// </summary>
        private bool frozen;

        // clips are baked per hero from the asset's animation tracks
        private static readonly Dictionary<string, Dictionary<string, AnimationClip>> clipCache =
            new Dictionary<string, Dictionary<string, AnimationClip>>();
        /// <summary>
        /// This hero's entry in clipCache, the same dictionary object for every instance of the
        /// hero.
        /// </summary>
        private Dictionary<string, AnimationClip> clips;
        /// <summary>
        /// Per-clip hip rotations, for reading the animator's facing out of a
        /// gesture pose: the upper-body override uses the hip's delta so the
        /// torso turns with shot motions that turn the whole body.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, HipCurve>> hipCache =
            new Dictionary<string, Dictionary<string, HipCurve>>();
        /// <summary>
        /// This hero's hip curves from hipCache, keyed by clip name; null when the hero has none.
        /// </summary>
        private Dictionary<string, HipCurve> hips;
        /// <summary>
        /// Gesture started last; ModelSpaceGesture clears it once its state stops being enabled or
        /// loses its weight.
        /// </summary>
        private string gestureClip;

        // gun rig: arm bones and weapon parts with their aim-pose rest transforms
        private UnityEngine.Transform[] rigBones, gunParts;
        private UnityEngine.Vector3[] rigPos, gunPartPos;
        private UnityEngine.Quaternion[] rigRot, gunPartRot;
        private UnityEngine.Transform gunHand;      // wrist whose frame the gun bone is welded to
        private UnityEngine.Transform gunBone;      // the actual gun part
        private UnityEngine.Transform mainHand;     // dominant hand, the gun's aim reference
        /// <summary>
        /// gunOffPos is the gun bone's position in the wrist frame; gunFwdLocal is the barrel
        /// direction in the main hand's local frame, so that mainHand.rotation * gunFwdLocal gives
        /// the current aim of the gun.
        /// </summary>
        private UnityEngine.Vector3 gunOffPos, gunFwdLocal;
        private UnityEngine.Quaternion gunOffRot;
        /// <summary>
        /// armFreeUntil is the time until which a gesture keeps the arms off the rig; armWeight
        /// eases between 0 and 1 over 0.15 s; recoil holds the kick in degrees, and recoilTime the
        /// time it started.
        /// </summary>
        private float armFreeUntil, armWeight = 1f, recoil, recoilTime;

        /// <summary>Aim error after the spine solve, for logging.</summary>
        public float AimError { get; private set; } = -1f;
        /// <summary>How far an extra weapon part has drifted from its hand, model units.</summary>
        public float GunDrift { get; private set; }
        /// <summary>Clears the drift watch; call after the weapon rig is rebuilt (skin swap).</summary>
        public void ResetDrift() { GunDrift = 0f; }
        /// <summary>
        /// The transform whose distance from its aim-pose spot in the main hand feeds GunDrift.
        /// </summary>
        private UnityEngine.Transform gunRoot;
        /// <summary>
        /// gunRoot's position in the main hand's local frame, captured in the aim pose.
        /// </summary>
        private UnityEngine.Vector3 gunRootInHand;

        /// <summary>
        /// Optional spring component on the same object, stepped last in LateUpdate.
        /// </summary>
        private SpringBones springs;
        public SpringBones Springs => springs;
        /// <summary>
        /// Prop bones are hidden by zero scale; propScale keeps the scale each one had in Init, or
        /// one when that scale was near zero.
        /// </summary>
        private UnityEngine.Transform[] propBones;
        private UnityEngine.Vector3[] propScale;
        private bool propsShown;
        /// <summary>
        /// Child named "Armature"; FlipPose owns its local rotation and position and resets them
        /// every frame when no flip runs.
        /// </summary>
        private UnityEngine.Transform armature;
        /// <summary>
        /// flipStart is -1 when no flip runs; flipTime is the flip's length in seconds.
        /// </summary>
        private float flipStart = -1f, flipTime;
        /// <summary>
        /// Pivot of the flip in armature space, set in Init to 0.45 of the hero's source height
        /// straight up.
        /// </summary>
        private UnityEngine.Vector3 flipMid = UnityEngine.Vector3.up;
        /// <summary>
        /// Previous height and vertical speed, plus the last grounded time, used to spot a mid-air
        /// jump on non-authoritative clients.
        /// </summary>
        private float lastY, lastVy, airSince;
        /// <summary>
        /// Which mask each clip's state carries: true for the upper body minus the off arm, false
        /// for the whole upper body; a clip with no entry is unmasked.
        /// </summary>
        private readonly Dictionary<string, bool> maskNoOff = new Dictionary<string, bool>();
        /// <summary>
        /// Logical name of the held locomotion clip, or null; set by Hold.
        /// </summary>
        private string holdLogical;
        private bool[] rigOff;                  // parallel to rigBones: bones of the off arm
        private List<UnityEngine.Transform> upperNoOff;  // upperBody minus the off arm's clavicle
        /// <summary>
        /// Rig weight of the off arm, eased toward 0 while a clip is held so that arm can follow
        /// the held pose.
        /// </summary>
        private float offWeight = 1f;
        /// <summary>
        /// Parallel arrays from the "bone&gt;hand" hold list: each weldBone[i] is kept at
        /// weldPos[i] and weldRot[i] relative to weldHand[i].
        /// </summary>
        private UnityEngine.Transform[] weldBone, weldHand;
        private UnityEngine.Vector3[] weldPos;
        private UnityEngine.Quaternion[] weldRot;

        /// <summary>
        /// Motor jump count at the previous frame, read on the authority to spot a fresh air jump.
        /// </summary>
        private int lastJumpCount;
        /// <summary>
        /// True when the hero's air-jump multiplier is above 1; the somersault check in Update runs
        /// only then.
        /// </summary>
        private bool airLeap;
        /// <summary>
        /// Clip names that were already resolved, not logical names; null when AltLoco was given a
        /// name the hero lacks.
        /// </summary>
        private string altIdle, altRun, altAir;

        /// <summary>
        /// Bones reset each frame to the local pose they had in Init whenever no move clip plays.
        /// </summary>
        private UnityEngine.Transform[] restBones;
        private UnityEngine.Quaternion[] restRot;
        private UnityEngine.Vector3[] restPos;

        /// <summary>
        /// Number of evenly spaced samples taken from the jump_air clip for the sprint arm overlay.
        /// </summary>
        private const int RunArmFrames = 16;
        /// <summary>
        /// runArm is the RunArm bone and its descendants; runArmRot[frame][bone] holds their
        /// sampled local rotations.
        /// </summary>
        private UnityEngine.Transform[] runArm;
        private UnityEngine.Quaternion[][] runArmRot;
        /// <summary>
        /// runArmLen is the jump_air clip's length and sets the overlay's cycle time; runArmWeight
        /// eases the overlay in and out.
        /// </summary>
        private float runArmLen, runArmWeight;
        /// <summary>
        /// The sampling is tried only once, whether or not it finds the bone and clip.
        /// </summary>
        private bool runArmTried;

        /// <summary>
        /// Until this time RestPose lays the rest bones on the opening pose of secondary_air.
        /// </summary>
        private float openUntil;
        /// <summary>
        /// Opening pose of secondary_air for each rest bone, sampled lazily on the first hold.
        /// </summary>
        private UnityEngine.Quaternion[] openRot;

        /// <summary>
        /// Hip rotation per frame of one clip and that clip's frame rate, for reading back at a
        /// gesture's playback time.
        /// </summary>
        private sealed class HipCurve
        {
            public UnityEngine.Quaternion[] Rot;
            public float Fps;
        }

        /// <summary>Adds the legacy animation component with the hero's baked clips.</summary>
        public void Setup(string heroId, HeroAsset asset, UnityEngine.Transform[] bones, UnityEngine.Transform armature)
        {
            // Setup adds the Animation component itself, so the Init that ran in Awake found none
            // and left anim null; the Init call below completes it.
            HeroId = heroId;
            var a = gameObject.AddComponent<Animation>();
            a.playAutomatically = false;
            a.cullingType = AnimationCullingType.AlwaysAnimate;
            // BuildClips returns the cached set when this hero was already baked, and each clip is
            // registered under its asset name.
            foreach (var c in BuildClips(heroId, asset, bones, transform)) a.AddClip(c.Value, c.Key);
            Init();
        }

        private void Init()
        {
            // Completes only once: later calls from OnEnable return here.
            if (anim != null) return;
            anim = GetComponent<Animation>();
            // Fails without an Animation component, without a hero id, or before this hero's clips
            // are baked; anim is reset to null so that a later call can try again.
            if (!anim || string.IsNullOrEmpty(HeroId) || !clipCache.TryGetValue(HeroId, out clips))
            {
                anim = null;
                return;
            }
            hipCache.TryGetValue(HeroId, out hips);
            // The hero's animation sheet row; a column value of "none" marks a clip the hero
            // lacks.
            rows = Sheet.Anims(HeroId);
            logical["idle"] = rows.Idle;
            logical["run_n"] = rows.RunN;
            logical["run_s"] = rows.RunS;
            logical["run_e"] = rows.RunE;
            logical["run_w"] = rows.RunW;
            logical["sprint"] = rows.Sprint;
            logical["jump_start"] = rows.JumpStart;
            logical["jump_air"] = rows.JumpAir;
            logical["land"] = rows.Land;
            logical["fire"] = rows.Fire;
            logical["fire_alt"] = rows.FireAlt;
            logical["reload"] = rows.Reload;
            logical["secondary"] = rows.Secondary;
            logical["secondary_air"] = rows.SecondaryAir;
            logical["utility"] = rows.Utility;
            logical["utility_loop"] = rows.UtilityLoop;
            logical["special_start"] = rows.SpecialStart;
            logical["special"] = rows.Special;
            logical["ult_start"] = rows.UltStart;
            logical["ult_loop"] = rows.UltLoop;
            logical["ult_end"] = rows.UltEnd;
            logical["death"] = rows.Death;
            logical["special_loop"] = rows.SpecialLoop;
            logical["melee"] = rows.Melee;
            logical["melee_alt"] = rows.MeleeAlt;
            logical["float"] = rows.Float;
            logical["melee_heavy"] = rows.MeleeHeavy;
            logical["melee_air"] = rows.MeleeAir;
            logical["dash_air"] = rows.DashAir;
            logical["slam"] = rows.Slam;
            rig = rows.RigPrefix == "none" ? "" : rows.RigPrefix;
            var all = GetComponentsInChildren<UnityEngine.Transform>(true);
            // Linear search by exact name over every transform, inactive ones included; the first
            // match wins and null means absent.
            Transform Bone(string w) { foreach (var b in all) if (b.name == w) return b; return null; }
            upperBody = Bone(rows.UpperBodyBone);
            // Entries may be null when a bone is absent; Rig skips null spine bones.
            spine = new[] { Bone(rig + "spine_1"), Bone(rig + "spine_2"), Bone(rig + "spine_3") };
            foreach (var kv in clips)
            {
                var st = anim[kv.Key];
                if (st == null) continue;
                var isLoco = IsLocomotion(kv.Key);
                // Locomotion goes on layer 0 and everything else on layer 1 for now; Override and
                // the death code move their clips to layers 2 and 3 when they play them.
                st.layer = isLoco ? 0 : 1;
                // && binds tighter than ||, so Secondary loops only when the row's LoopSecondary
                // is set; the other named loop clips always loop.
                st.wrapMode = isLoco || kv.Key == rows.UltLoop || kv.Key == rows.UtilityLoop || kv.Key == rows.SpecialLoop
                              || kv.Key == rows.Secondary && rows.LoopSecondary
                    ? WrapMode.Loop : WrapMode.Once;
            }
            // Samples the aim pose onto the bones and leaves it there, so the rest-bone capture
            // below reads bones as that frame left them.
            CaptureRig(all);
            springs = GetComponent<SpringBones>();
            armature = transform.Find("Armature");
            var hero = Sheet.Hero(HeroId);
            // A hero without a sheet entry gets no somersaults and keeps the default flip pivot.
            airLeap = hero != null && hero.AirJumpMult > 1f;
            if (hero != null) flipMid = UnityEngine.Vector3.up * hero.SourceHeight * 0.45f;

            var props = new List<UnityEngine.Transform>();
            foreach (var n in rows.PropBones)
            {
                // Entries of "none" and names with no matching bone are dropped.
                var p = n == "none" ? null : Bone(n);
                if (p) props.Add(p);
            }
            propBones = props.ToArray();
            propScale = new UnityEngine.Vector3[propBones.Length];
            for (var i = 0; i < propBones.Length; i++)
            {
                var s = propBones[i].localScale;
                // Near-zero scale is stored as one, so showing the prop later doesn't leave it
                // invisible; e.g. (0,0,0) has a squared magnitude of 0 and is stored as (1,1,1).
                propScale[i] = s.sqrMagnitude < 1e-6f ? UnityEngine.Vector3.one : s;
                // Props start hidden; ShowProps(true) restores the stored scale.
                propBones[i].localScale = UnityEngine.Vector3.zero;
            }
            propsShown = false;

            var rest = new List<UnityEngine.Transform>();
            foreach (var n in rows.RestBones)
            {
                var r = n == "none" ? null : Bone(n);
                if (r) rest.Add(r);
            }
            restBones = rest.ToArray();
            // Local pose captured now, restored by RestPose while no move clip plays.
            restRot = restBones.Select(t => t.localRotation).ToArray();
            restPos = restBones.Select(t => t.localPosition).ToArray();

            // hold bones are written "bone>hand"
            var welded = new List<UnityEngine.Transform>();
            var hands = new List<UnityEngine.Transform>();
            foreach (var pair in rows.HoldBones)
            {
                // An entry "a>b" welds bone a to hand b; entries without exactly one '>' or naming
                // a missing bone are skipped, so weldBone and weldHand stay the same length.
                var parts = pair.Split('>');
                if (parts.Length != 2) continue;
                var wb = Bone(parts[0].Trim());
                var wh = Bone(parts[1].Trim());
                if (wb && wh)
                {
                    welded.Add(wb);
                    hands.Add(wh);
                }
            }
            weldBone = welded.ToArray();
            weldHand = hands.ToArray();
            weldPos = new UnityEngine.Vector3[weldBone.Length];
            weldRot = new UnityEngine.Quaternion[weldBone.Length];

            // loco is cleared before the idle plays and set after, so the next Update compares
            // against idle.
            holdLogical = null;
            loco = null;
            Play(rows.Idle, 0f);
            loco = rows.Idle;
        }

        /// <summary>Reads the gun rig's rest transforms from the aim pose's first frame.</summary>
        private void CaptureRig(UnityEngine.Transform[] all)
        {
            Transform Bone(string w) { foreach (var b in all) if (b.name == w) return b; return null; }
            // Heroes without an aim pose get no gun rig: rigBones stays null and Rig returns at
            // once.
            if (rows.AimPose == "none" || !clips.TryGetValue(rows.AimPose, out var aimClip)) return;
            // Writes frame 0 of the aim clip onto this hierarchy, so every rest value captured
            // below is the aim pose.
            aimClip.SampleAnimation(gameObject, 0f);
            gunHand = Bone(rows.GunHand);
            // Without a named gun hand, the right hand with the rig prefix serves as the aim
            // reference.
            mainHand = gunHand ? gunHand : Bone(rig + "hand_R");
            gunBone = rows.GunBone != "none" ? Bone(rows.GunBone) : null;

            var parts = new List<UnityEngine.Transform>();
            // GetComponentsInChildren includes the weapon hand bone itself as well as everything
            // under it.
            foreach (var w in new[] { Bone(rig + "weapon_hand_R"), Bone(rig + "weapon_hand_L") })
                if (w) parts.AddRange(w.GetComponentsInChildren<UnityEngine.Transform>(true));
            if (gunBone && gunHand)
            {
                foreach (var p in gunBone.GetComponentsInChildren<UnityEngine.Transform>(true))
                    if (p != gunBone) parts.Add(p);
                // The gun bone's offset in the wrist frame; Rig puts the bone back there each
                // frame.
                gunOffPos = gunHand.InverseTransformPoint(gunBone.position);
                gunOffRot = Quaternion.Inverse(gunHand.rotation) * gunBone.rotation;
            }

            var arms = new List<UnityEngine.Transform>();
            var off = new List<bool>();
            // "LR" rigs both arms; any other value rigs only the right arm.
            foreach (var side in rows.GunArms == "LR" ? new[] { "R", "L" } : new[] { "R" })
            {
                var clav = Bone(rig + "clavicle_" + side);
                if (!clav) continue;
                // An arm is the off arm when its clavicle doesn't hold the main hand, so with "LR"
                // and a right-hand gun the left arm is the off arm.
                var isOff = mainHand && !mainHand.IsChildOf(clav);
                // Every transform under the clavicle, the clavicle itself included, except weapon
                // parts, which get their own rest list below.
                foreach (var b in clav.GetComponentsInChildren<UnityEngine.Transform>(true))
                    if (!parts.Contains(b))
                    {
                        arms.Add(b);
                        off.Add(isOff);
                    }
                // IsChildOf is also true for the clavicle itself, so the list is the upper body
                // minus the whole off arm, which Gesture uses as its mask while a pose is held.
                if (isOff && upperBody && clav.IsChildOf(upperBody))
                    upperNoOff = upperBody.GetComponentsInChildren<UnityEngine.Transform>(true)
                        .Where(t => !t.IsChildOf(clav)).ToList();
            }
            // Both captures store local transforms, so Rig later restores them relative to each
            // bone's parent.
            Snapshot(arms, out rigBones, out rigPos, out rigRot);
            rigOff = off.ToArray();
            Snapshot(parts, out gunParts, out gunPartPos, out gunPartRot);

            // Drift is watched on the gun bone when one is named, otherwise on the right weapon
            // hand.
            gunRoot = gunBone ? gunBone : Bone(rig + "weapon_hand_R");
            if (gunRoot && mainHand) gunRootInHand = mainHand.InverseTransformPoint(gunRoot.position);

            var fx = Bone("muzzle_fx");
            // The barrel direction starts as hand-to-muzzle_fx; a muzzle_tip, when present,
            // overrides it with tip minus its parent.
            var dir = fx && mainHand ? fx.position - mainHand.position : transform.forward;
            var tip = Bone("muzzle_tip");
            if (tip && tip.parent) dir = tip.position - tip.parent.position;
            // A zero-length direction falls back to the model's forward.
            if (dir.sqrMagnitude < 1e-6f) dir = transform.forward;
            // Stored in the main hand's frame so it turns with the hand; without a main hand it is
            // plain forward.
            gunFwdLocal = mainHand ? Quaternion.Inverse(mainHand.rotation) * dir.normalized : UnityEngine.Vector3.forward;

            // Test-only log of where the gun points in model space.
            if (LorviroTest.Active)
                Log.Info("gun rig " + HeroId + ": gun points " + transform.InverseTransformDirection(dir.normalized).ToString("F2")
                         + " (model space) in " + rows.AimPose + ", tip " + (tip ? "yes" : "no")
                         + ", hand " + (mainHand ? mainHand.name : "-")
                         + ", gun bone " + (gunBone ? gunBone.name : "-"));
        }

        /// <summary>
        /// Copies the list into an array and records each bone's local position and rotation at the
        /// moment of the call.
        /// </summary>
        private static void Snapshot(List<UnityEngine.Transform> bones, out UnityEngine.Transform[] t,
            out UnityEngine.Vector3[] pos, out UnityEngine.Quaternion[] rot)
        {
            t = bones.ToArray();
            pos = new UnityEngine.Vector3[t.Length];
            rot = new UnityEngine.Quaternion[t.Length];
            for (var i = 0; i < t.Length; i++)
            {
                pos[i] = t[i].localPosition;
                rot[i] = t[i].localRotation;
            }
        }

        /// <summary>
        /// In the Setup path the Animation component doesn't exist yet, so this Init returns early
        /// and leaves anim null.
        /// </summary>
        private void Awake()
        {
            Init();
        }

        /// <summary>
        /// jump_air counts as locomotion, so it loops on layer 0; jump_start and land stay one-shot
        /// gestures.
        /// </summary>
        private bool IsLocomotion(string clip)
        {
            return clip == rows.Idle || clip == rows.RunN || clip == rows.RunS || clip == rows.RunE
                   || clip == rows.RunW || clip == rows.Sprint || clip == rows.JumpAir;
        }

        /// <summary>Holds the rest bones on the secondary_air clip's opening pose for the given time.</summary>
        public void HoldOpen(float seconds) { openUntil = Mathf.Max(openUntil, Time.time + seconds); }

        /// <summary>
        /// Runs after animation each frame: while no clip on layer 1 or above plays, the rest bones
        /// go back to their captured local pose, overwriting whatever the locomotion clip wrote.
        /// </summary>
        private void RestPose()
        {
            if (restBones == null || restBones.Length == 0 || anim == null) return;
            if (Time.time < openUntil)
            {
                // held: lay the bones on the clip's opening pose, whatever the
                // animation is doing (idle blink after one frame would close it)
                if (openRot == null) openRot = SamplePose("secondary_air", restBones, 0f);
                if (openRot != null)
                {
                    for (var i = 0; i < restBones.Length; i++)
                        if (restBones[i]) restBones[i].localRotation = openRot[i];
                    return;
                }
            }
            // A move clip or an override drives these bones itself, so the rest pose is skipped.
            if (MovePlaying()) return;
            for (var i = 0; i < restBones.Length; i++)
                if (restBones[i]) { restBones[i].localRotation = restRot[i]; restBones[i].localPosition = restPos[i]; }
        }

        /// <summary>
        /// Blends the sampled jump_air arm cycle over the RunArm chain while the body sprints on
        /// the ground, in place of the arm motion of the sprint clip.
        /// </summary>
        private void RunArm()
        {
            if (anim == null || rows == null || rows.RunArm == "none" || dead) return;
            // A failed sample leaves runArm null, and every later call returns at the next line.
            if (!runArmTried) { runArmTried = true; SampleRunArm(); }
            if (runArm == null) return;
            // Move clips and held poses keep the arm, so the target weight drops to zero.
            var suppress = MovePlaying() || holdLogical != null;
            var cm = body ? body.characterMotor : null;
            var speed = 0f;
            if (cm)
            {
                var v = cm.velocity;
                v.y = 0;
                speed = v.magnitude;
            }
            // Target weight ramps with ground speed: (speed - 1) / 2 gives 0 at 1 m/s, 0.5 at 2
            // m/s and 1 from 3 m/s up.
            var want = cm && cm.isGrounded && !suppress && body.isSprinting
                ? Mathf.Clamp01((speed - 1f) / 2f) : 0f;
            // Rate 1/0.15 per second: a full change from 0 to 1 takes 0.15 s.
            runArmWeight = Mathf.MoveTowards(runArmWeight, want, Time.deltaTime / 0.15f);
            if (runArmWeight <= 0.001f) return;
            // Phase scaled to the 16 samples: with a 0.8 s clip at time 1.0 s, Repeat gives 0.25,
            // so t = 4.0, i = 4, j = 5 and f = 0.
            var t = Mathf.Repeat(Time.time / Mathf.Max(0.1f, runArmLen), 1f) * RunArmFrames;
            var i = (int)t % RunArmFrames;
            // Wraps 15 to 0, so the cycle closes without a jump.
            var j = (i + 1) % RunArmFrames;
            var f = t - Mathf.Floor(t);
            for (var k = 0; k < runArm.Length; k++)
            {
                var r = Quaternion.Slerp(runArmRot[i][k], runArmRot[j][k], f);
                // Slerped over what the animation wrote, by the current overlay weight.
                runArm[k].localRotation = Quaternion.Slerp(runArm[k].localRotation, r, runArmWeight);
            }
        }

        /// <summary>
        /// True while an override is set or any enabled state on layer 1 or above still has weight
        /// or hasn't reached its end; the layer-3 death clip counts too.
        /// </summary>
        private bool MovePlaying()
        {
            if (overrideClip != null) return true;
            foreach (AnimationState s in anim)
                if (s.layer >= 1 && s.enabled && (s.weight > 0.001f || s.time < s.length)) return true;
            return false;
        }

        // one frame of the clip through our own bones, bone rotations saved
        // and restored around it
        private Quaternion[] SamplePose(string logicalName, UnityEngine.Transform[] of, float t)
        {
            var clip = Clip(logicalName);
            if (clip == null || anim[clip] == null) return null;
            var ac = anim[clip].clip;
            var all = GetComponentsInChildren<UnityEngine.Transform>(true);
            // SampleAnimation writes the whole hierarchy, so every local rotation and position is
            // saved and put back after the read.
            var sRot = all.Select(x => x.localRotation).ToArray();
            var sPos = all.Select(x => x.localPosition).ToArray();
            // t is clamped to the clip's length.
            ac.SampleAnimation(gameObject, Mathf.Min(t, ac.length));
            var pose = of.Select(x => x ? x.localRotation : Quaternion.identity).ToArray();
            for (var i = 0; i < all.Length; i++) { all[i].localRotation = sRot[i]; all[i].localPosition = sPos[i]; }
            return pose;
        }

        /// <summary>
        /// Finds the RunArm bone by name and samples jump_air at 16 times spaced by length/16,
        /// never at the very end, so frame 15 interpolates back to frame 0 as one loop.
        /// </summary>
        private void SampleRunArm()
        {
            var jumpAirName = Clip("jump_air");
            Transform root = null;
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name == rows.RunArm) { root = t; break; }
            if (jumpAirName == null || !root || anim[jumpAirName] == null) return;
            var ac = anim[jumpAirName].clip;
            var all = GetComponentsInChildren<UnityEngine.Transform>(true);
            var rot = all.Select(t => t.localRotation).ToArray();
            var pos = all.Select(t => t.localPosition).ToArray();
            // The chain includes the RunArm bone itself.
            runArm = root.GetComponentsInChildren<Transform>(true);
            runArmLen = ac.length;
            var F = RunArmFrames;
            runArmRot = new UnityEngine.Quaternion[F][];
            for (var f = 0; f < F; f++)
            {
                ac.SampleAnimation(gameObject, ac.length * f / (float)F);
                runArmRot[f] = runArm.Select(t => t.localRotation).ToArray();
            }
            // Puts back the pose that was live before sampling.
            for (var i = 0; i < all.Length; i++) { all[i].localRotation = rot[i]; all[i].localPosition = pos[i]; }
        }

        /// <summary>Bakes the hero's clips from its asset once; cached per hero.</summary>
        internal static Dictionary<string, AnimationClip> BuildClips(string hero, HeroAsset asset, UnityEngine.Transform[] bones, UnityEngine.Transform root)
        {
            // A cached hero returns at once, and the asset and bones passed in are not read again.
            if (clipCache.TryGetValue(hero, out var cached)) return cached;
            var clips = new Dictionary<string, AnimationClip>();
            var paths = new string[bones.Length];
            // Paths run from root down to each bone, joined by '/', the form SetCurve expects.
            for (var i = 0; i < bones.Length; i++) paths[i] = PathTo(bones[i], root);
            // -1 when the asset has no root-motion node; RootFolded then returns the tracks
            // unchanged.
            var rm = Array.FindIndex(asset.Bones, b => b.Name == "root_motion");
            var rows = Sheets.AnimRow.All.FirstOrDefault(a => a.Hero == hero);
            // The hip is the upper-body bone's parent; without a sheet row or that bone, no hip
            // curves or steady resets are made.
            var up = rows != null ? Array.FindIndex(asset.Bones, b => b.Name == rows.UpperBodyBone) : -1;
            var hip = up >= 0 ? asset.Bones[up].Parent : -1;
            var ownHips = new Dictionary<string, HipCurve>();
            var steady = new HashSet<string>(rows != null ? rows.SteadyClips : new string[0]);
            // the leg-pose neutral the steady resets correct toward: the idle's first hip
            var hipFwd = Vector3.forward;
            if (hip >= 0 && rows != null && asset.Clips.TryGetValue(rows.Idle, out var idle))
            {
                var t0 = RootFolded(asset, idle, rm).Find(t => t.Bone == hip);
                hipFwd = Quaternion.Inverse(t0 != null && t0.Rot.Length > 0 ? t0.Rot[0] : asset.Bones[hip].Rot)
                         * Vector3.forward;
            }
            foreach (var c in asset.Clips.Values)
            {
                // Legacy clips are the kind the Animation component plays.
                var clip = new AnimationClip { legacy = true, name = c.Name, frameRate = c.Fps };
                // the mesh's motion lives on the exporter's root-motion node,
                // but the imported hierarchy has no such bone: fold it into
                // every track first, and the clip reads the mesh's absolute pose
                var folded = new List<TrackDef>(RootFolded(asset, c, rm));
                if (hip >= 0)
                {
                    var hi = folded.FindIndex(t => t.Bone == hip);
                    // Only clips listed in the row's steady set get their hip re-levelled; the
                    // stored hip curve below is the levelled one.
                    if (hi >= 0 && steady.Contains(c.Name)) folded[hi] = Steady(folded[hi], hipFwd);
                    // A clip without hip rotations stores the bind rotation as a one-frame curve.
                    var rot = hi >= 0 && folded[hi].Rot.Length > 0 ? folded[hi].Rot
                              : new[] { asset.Bones[hip].Rot };
                    ownHips[c.Name] = new HipCurve { Rot = rot, Fps = c.Fps };
                }
                foreach (var tr in folded)
                {
                    // Tracks for bone indices outside the supplied bones are skipped.
                    if (tr.Bone < 0 || tr.Bone >= bones.Length) continue;
                    // A root-level asset bone is written only when its transform has no parent or
                    // sits directly under "Armature".
                    if (asset.Bones[tr.Bone].Parent < 0 && bones[tr.Bone].parent
                        && bones[tr.Bone].parent.name != "Armature") continue;
                    var path = paths[tr.Bone];
                    // Root-level and root-motion bones get rotation curves but no position curves,
                    // so the folded root positions don't move the model.
                    var isRoot = asset.Bones[tr.Bone].Parent < 0 || asset.Bones[tr.Bone].Name == "root_motion";
                    if (tr.Pos.Length > 0 && !isRoot)
                    {
                        var px = new Keyframe[tr.Pos.Length]; var py = new Keyframe[tr.Pos.Length]; var pz = new Keyframe[tr.Pos.Length];
                        for (var f = 0; f < tr.Pos.Length; f++)
                        {
                            // Key time is frame / fps, capped at the clip length; e.g. at 30 fps
                            // frame 15 lands at 0.5 s. A single key sits at 0.
                            var t = tr.Pos.Length == 1 ? 0f : Mathf.Min(f / c.Fps, c.Length);
                            px[f] = new Keyframe(t, tr.Pos[f].x); py[f] = new Keyframe(t, tr.Pos[f].y); pz[f] = new Keyframe(t, tr.Pos[f].z);
                        }
                        clip.SetCurve(path, typeof(Transform), "localPosition.x", Linear(px));
                        clip.SetCurve(path, typeof(Transform), "localPosition.y", Linear(py));
                        clip.SetCurve(path, typeof(Transform), "localPosition.z", Linear(pz));
                    }
                    var n = tr.Rot.Length;
                    if (n == 0) continue;   // position-only track: no rotation curves
                    var x = new Keyframe[n]; var y = new Keyframe[n]; var z = new Keyframe[n]; var o = new Keyframe[n];
                    var prev = tr.Rot[0];
                    for (var f = 0; f < n; f++)
                    {
                        var q = tr.Rot[f];
                        // q and -q are the same rotation; flipping q to the previous key's
                        // hemisphere keeps the per-component linear curves from swinging the long
                        // way, e.g. a key with w = 0.9 followed by one with w = -0.9 is negated.
                        if (f > 0 && Quaternion.Dot(prev, q) < 0f) q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
                        prev = q;
                        var t = n == 1 ? 0f : Mathf.Min(f / c.Fps, c.Length);
                        x[f] = new Keyframe(t, q.x); y[f] = new Keyframe(t, q.y); z[f] = new Keyframe(t, q.z); o[f] = new Keyframe(t, q.w);
                    }
                    clip.SetCurve(path, typeof(Transform), "localRotation.x", Linear(x));
                    clip.SetCurve(path, typeof(Transform), "localRotation.y", Linear(y));
                    clip.SetCurve(path, typeof(Transform), "localRotation.z", Linear(z));
                    clip.SetCurve(path, typeof(Transform), "localRotation.w", Linear(o));
                }
                clip.EnsureQuaternionContinuity();
                clips[c.Name] = clip;
            }
            // Both caches are filled together, so Init's clip lookup and hip lookup agree.
            clipCache[hero] = clips;
            hipCache[hero] = ownHips;
            return clips;
        }

        /// <summary>
        /// The hip track re-levelled against a start hip: every frame turns
        /// about the vertical until the model's forward matches the
        /// reference's, so a directional pose holds its authored direction
        /// while the leg cycle keeps rocking the body on it.
        /// </summary>
        private static TrackDef Steady(TrackDef t, UnityEngine.Vector3 hipFwd)
        {
            var rot = new UnityEngine.Quaternion[t.Rot.Length];
            for (var f = 0; f < rot.Length; f++)
            {
                // Heading of the frame's forward about the vertical: (1,0,0) gives 90 degrees, and
                // turning by -90 about up brings it back to (0,0,1).
                var fwd = t.Rot[f] * hipFwd;
                var heading = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
                rot[f] = Quaternion.AngleAxis(-heading, Vector3.up) * t.Rot[f];
            }
            return new TrackDef { Bone = t.Bone, Pos = t.Pos, Rot = rot };
        }

        /// <summary>
        /// The clip's tracks with the exporter's root-motion node folded into
        /// every root-level bone (weapon bones included). Rest transforms are
        /// the asset's bind pose; the node's attitude over time becomes each
        /// track's rotation, its location a positional delta.
        /// </summary>
        private static List<TrackDef> RootFolded(HeroAsset asset, ClipDef c, int rm)
        {
            // Without a root-motion node, or one with no rotation keys, the clip's own track list
            // comes back unchanged.
            var m = rm >= 0 ? c.Tracks.Find(t => t.Bone == rm) : null;
            if (m == null || m.Rot.Length == 0) return c.Tracks;
            // Inverse bind rotation of the node, so restInv * animated rotation is the node's turn
            // away from its bind pose.
            var rootRest = Quaternion.Inverse(asset.Bones[rm].Rot);
            var list = new List<TrackDef>();
            var done = new HashSet<int>();
            foreach (var t in c.Tracks)
            {
                // The node's own track is dropped: its motion lives on in the folded children.
                if (t.Bone == rm) continue;
                // Direct children of the node are folded; done records them so the loop below
                // doesn't fold them twice.
                if (t.Bone >= 0 && t.Bone < asset.Bones.Length && asset.Bones[t.Bone].Parent == rm)
                {
                    list.Add(Fold(asset, c, m, rootRest, t));
                    done.Add(t.Bone);
                }
                else list.Add(t);
            }
            // root-level bones the clip doesn't name (weapon attachments)
            for (var i = 0; i < asset.Bones.Length; i++)
                if (asset.Bones[i].Parent == rm && !done.Contains(i))
                    list.Add(Fold(asset, c, m, rootRest,
                        new TrackDef { Bone = i, Pos = new[] { asset.Bones[i].Pos }, Rot = new[] { asset.Bones[i].Rot } }));
            return list;
        }

        private static TrackDef Fold(HeroAsset asset, ClipDef c, TrackDef root, UnityEngine.Quaternion restInv, TrackDef t)
        {
            var rest = asset.Bones[t.Bone];
            // A folded track is a single frame only when the node and the child are both static;
            // otherwise it has c.Frames frames (at least 1), and shorter inputs hold their last
            // key.
            var n = root.Rot.Length > 1 || t.Rot.Length > 1 || t.Pos.Length > 1
                ? Mathf.Max(1, c.Frames) : 1;
            var pos = new UnityEngine.Vector3[n];
            var rot = new UnityEngine.Quaternion[n];
            for (var f = 0; f < n; f++)
            {
                // Index clamping holds a short input's last key, e.g. a one-key child folded under
                // a 40-key node gives 40 frames of the child's bind values turned by each node
                // frame.
                var d = restInv * root.Rot[Mathf.Min(f, root.Rot.Length - 1)];
                var r = t.Rot.Length > 0 ? t.Rot[Mathf.Min(f, t.Rot.Length - 1)] : rest.Rot;
                var p = t.Pos.Length > 0 ? t.Pos[Mathf.Min(f, t.Pos.Length - 1)] : rest.Pos;
                // Rotation and local position both pass through d, so the child swings about the
                // node's origin; the node's own positions are not read here.
                rot[f] = d * r;
                pos[f] = d * p;
            }
            return new TrackDef { Bone = t.Bone, Pos = pos, Rot = rot };
        }

        // Linear tangents: without them a bone following a bumpy path
        // overshoots past its keys and the pieces visibly separate on
        // turnarounds.
        private static AnimationCurve Linear(Keyframe[] k)
        {
            var c = new AnimationCurve(k);
            for (var i = 0; i < k.Length; i++) AnimationUtilityLite.SetLinear(c, i);
            return c;
        }

        /// <summary>
        /// Names from t up to but not including root; if root isn't an ancestor, the path runs to
        /// the top of the hierarchy.
        /// </summary>
        private static string PathTo(Transform t, Transform root)
        {
            var parts = new List<string>();
            for (var p = t; p != null && p != root; p = p.parent) parts.Insert(0, p.name);
            return string.Join("/", parts);
        }

        private void OnEnable()
        {
            Init();    // re-enabled models reclaim the transform without Awake
            // Restarts idle when re-enabling finds nothing playing.
            if (anim && rows != null && !anim.isPlaying) Play(rows.Idle, 0f);
        }

        /// <summary>
        /// The body comes from the CharacterModel, or failing that from a parent CharacterBody;
        /// without one, Update skips the motor branch and locomotion stays on idle.
        /// </summary>
        private void Start()
        {
            var model = GetComponentInParent<CharacterModel>();
            body = model ? model.body : null;
            if (!body) body = GetComponentInParent<CharacterBody>();
            if (body)
            {
                motor = body.characterMotor;
                inputs = body.inputBank;
            }
        }

        /// <summary>Animator for a character body, wherever the model is mounted.</summary>
        public static DeadlockAnimator Of(CharacterBody b)
        {
            if (!b || !b.modelLocator || !b.modelLocator.modelTransform) return null;
            return b.modelLocator.modelTransform.GetComponent<DeadlockAnimator>();
        }

        /// <summary>
        /// The input is lower-cased; the result is a clip name only when it is mapped, not "none",
        /// and baked, so a null result means the hero lacks that clip.
        /// </summary>
        private string Clip(string logicalName)
        {
            if (logicalName == null) return null;
            return logical.TryGetValue(logicalName.ToLowerInvariant(), out var n)
                   && n != "none" && clips.ContainsKey(n) ? n : null;
        }

        /// <summary>
        /// Names that are null, "none" or unbaked are ignored; zero fade plays at once, anything
        /// above crossfades.
        /// </summary>
        private void Play(string clip, float fade)
        {
            if (clip == null || clip == "none" || !clips.ContainsKey(clip)) return;
            if (fade <= 0) anim.Play(clip);
            else anim.CrossFade(clip, fade);
        }

        /// <summary>Upper-body gesture by logical name on layer 1; frees the arms from the gun rig for the clip's length.</summary>
        public void Gesture(string logicalName, float speed = 1f)
        {
            // Unknown logical names are ignored.
            var clip = Clip(logicalName);
            if (clip == null) return;
            var st = anim[clip];
            // while a pose is held, the gesture is masked to the upper body
            // minus the off arm, so that arm stays on the gun
            MaskUpper(st, clip, holdLogical != null && upperNoOff != null);
            st.layer = 1;
            st.speed = speed;
            // Restarts from the start even when the clip is already playing.
            st.time = 0f;
            // StopSameLayer ends any other gesture on layer 1, so one gesture plays at a time.
            anim.CrossFade(clip, 0.05f, PlayMode.StopSameLayer);
            gestureClip = clip;
            // land and jump_start are body settles, not arm moves: the arms
            // stay on the gun through them
            if (logicalName != "land" && logicalName != "jump_start")
                armFreeUntil = Mathf.Max(armFreeUntil, Time.time + st.length / Mathf.Max(0.1f, speed));
        }

        /// <summary>Masks an upper-body clip to the whole upper body, or to the upper body minus the off arm.</summary>
        private void MaskUpper(AnimationState st, string c, bool noOff)
        {
            // Mixing transforms add up on a state, so the mode in use is cached per clip and the
            // old mask is removed before a different one is added.
            if (!upperBody) return;
            if (maskNoOff.TryGetValue(c, out var mode) && mode == noOff) return;
            Unmask(st, c);
            // The off-arm list is already flattened, so each transform is added without recursion.
            if (noOff) foreach (var b in upperNoOff) st.AddMixingTransform(b, false);
            else st.AddMixingTransform(upperBody, true);
            maskNoOff[c] = noOff;
        }
        private void Unmask(AnimationState st, string c)
        {
            // No-op for a clip that has no mask recorded.
            if (!upperBody || !maskNoOff.TryGetValue(c, out var mode)) return;
            if (mode) foreach (var b in upperNoOff) st.RemoveMixingTransform(b);
            else st.RemoveMixingTransform(upperBody);
            maskNoOff.Remove(c);
        }

        /// <summary>Kicks the weapon: the body pitches back for a fraction of a second, the shoulders riding it. The clips' own fire beats vary between animations; a uniform pitch is the same on every one.</summary>
        public void Recoil(float degrees = 4f) { recoil = degrees; recoilTime = Time.time; }

        /// <summary>Layer-2 full-body pose lingering after the state ends; non-looping scales to the duration.</summary>
        public void Override(string logicalName, float duration, bool loop = false)
        {
            var clip = Clip(logicalName);
            if (clip == null) return;
            var st = anim[clip];
            // Full-body: any upper-body mask left from a gesture is removed.
            Unmask(st, clip);
            st.layer = 2;
            // ClampForever holds the last frame until StopOverride fires.
            st.wrapMode = loop ? WrapMode.Loop : WrapMode.ClampForever;
            st.time = 0f;
            // Non-looping clips are stretched to fill the duration: a 1.5 s clip over 0.5 s plays
            // at 3x, and over 10 s it would be 0.15x, clamped to 0.2x.
            st.speed = !loop && duration > 0 ? Mathf.Max(0.2f, st.length / duration) : 1f;
            anim.CrossFade(clip, 0.1f);
            overrideClip = clip;
            // A duration of zero or less keeps the override until StopOverride is called.
            overrideUntil = duration > 0 ? Time.time + duration : float.MaxValue;
        }

        public void StopOverride()
        {
            // Fades the clip's weight to 0 over 0.15 s instead of cutting it.
            if (overrideClip != null) anim.Blend(overrideClip, 0f, 0.15f);
            overrideClip = null;
        }

        /// <summary>Whether the hero has a clip for this logical name.</summary>
        public bool HasClip(string logicalName) { return Clip(logicalName) != null; }

        /// <summary>
        /// Stride multiplier of every move-speed buff in the body's jump-start
        /// set, so a raised moveSpeed doesn't stretch the gait past the clip's
        /// authored stride.
        /// </summary>
        private static readonly Dictionary<string, Sheets.BuffRow[]> strideBuffs
            = new Dictionary<string, Sheets.BuffRow[]>();
        /// <summary>
        /// Product of 1 + MoveSpeedAdd over the listed buffs the body carries: buffs of 0.3 and 0.2
        /// give 1.3 * 1.2 = 1.56; a body with no hero gives 1.
        /// </summary>
        private static float StrideMult(CharacterBody b)
        {
            var hero = Survivors.HeroOf(b);
            if (hero == null) return 1f;
            if (!strideBuffs.TryGetValue(hero, out var buffs))
                strideBuffs[hero] = buffs = Sheet.SkillsOf(hero)
                    .Where(r => r.Kind == "jumpstart" && r.Buff != "none")
                    .Select(r => Sheet.Buff(r.Buff)).Where(r => r != null).ToArray();
            var m = 1f;
            foreach (var bf in buffs)
                if (Buffs.Count(b, bf.Id) > 0) m *= 1f + bf.MoveSpeedAdd;
            return m;
        }

        /// <summary>Scales a playing gesture's speed and moves the arm-free window to its new end.</summary>
        public void GestureSpeed(string logicalName, float mult)
        {
            var clip = Clip(logicalName);
            if (clip == null || gestureClip != clip || !anim || !anim.IsPlaying(clip)) return;
            var st = anim[clip];
            st.speed *= mult;
            // Remaining clip time over the new speed: length 1.0, time 0.4 and speed 1 doubled to
            // 2 free the arms for 0.3 s more.
            armFreeUntil = Time.time + Mathf.Max(0f, st.length - st.time) / Mathf.Max(0.1f, st.speed);
        }

        public float ClipLength(string logicalName)
        {
            var clip = Clip(logicalName);
            // Zero when the hero lacks the clip.
            return clip == null || !anim || anim[clip] == null ? 0 : anim[clip].length;
        }

        // transform state for the geometry checks
        public string Describe()
        {
            var all = GetComponentsInChildren<UnityEngine.Transform>(true);
            Transform B(string w) { foreach (var b in all) if (b.name == w) return b; return null; }
            var h = B("head");
            var pelvis = B("pelvis");
            var sp = "";
            if (spine != null) foreach (var s in spine)
                if (s) sp += " " + s.name + " " + s.localEulerAngles.ToString("F0");
            // Gun direction as the rig computes it, in model space.
            var gun = mainHand ? "rig gun " + transform.InverseTransformDirection(mainHand.rotation * gunFwdLocal).ToString("F2") : "";
            var muzzle = B("muzzle_tip");
            if (muzzle && muzzle.parent) gun += ", barrel " + transform.InverseTransformDirection((muzzle.position - muzzle.parent.position).normalized).ToString("F2");
            return gun + ", flip " + (flipStart >= 0 ? "on" : "off") + ", armature " + (armature ? armature.localEulerAngles.ToString("F0") : "-") + ", model up " + transform.up.ToString("F2")
                   + ", head " + (h ? (h.position.y - transform.position.y).ToString("F2") : "-") + " m"
                   + ", pelvis " + (pelvis ? (pelvis.position.y - transform.position.y).ToString("F2") : "-") + " m"
                   + ", override " + (overrideClip ?? "-")
                   + ", loco " + loco + "," + sp
                   + ", pelvis local " + (pelvis ? pelvis.localPosition.ToString("F2") + " " + pelvis.localEulerAngles.ToString("F0") + " under " + pelvis.parent.name : "-")
                   + ", root " + (B("root_motion") ? B("root_motion").localPosition.ToString("F2") + " " + B("root_motion").localEulerAngles.ToString("F0") : "-")
                   + ", enabled " + (anim ? anim.enabled.ToString() : "-")
                   + ", playing " + (anim ? anim.isPlaying.ToString() : "-");
        }

        /// <summary>Holds this clip as the locomotion pose until released.</summary>
        public void Hold(string logicalName) { holdLogical = logicalName != null && Clip(logicalName) != null ? logicalName : null; }

        /// <summary>Loco clips used in place of idle, run and air.</summary>
        public void AltLoco(string idle, string run, string air) { altIdle = Clip(idle); altRun = Clip(run); altAir = Clip(air); }

        public string Holding => holdLogical;

        /// <summary>Show/hide the asset's weapon prop bones, so the prop meshes don't over-render the ability weapons.</summary>
        public void ShowProps(bool on)
        {
            if (propBones == null || propsShown == on) return;
            propsShown = on;
            for (var i = 0; i < propBones.Length; i++)
                if (propBones[i]) propBones[i].localScale = on ? propScale[i] : UnityEngine.Vector3.zero;
        }

        /// <summary>360'd reverse flip over the given time, riding the armature's rotation.</summary>
        public void Flip(float time = 0.5f)
        {
            // Ignored without an armature or after death; a second call restarts the flip from
            // now.
            if (!armature || dead) return;
            flipStart = Time.time;
            flipTime = time;
        }

        /// <summary>Stops and resumes the animator.</summary>
        public void Freeze(bool on) { frozen = on; if (anim) anim.enabled = !on; }

        private void Update()
        {
            if (anim == null || frozen) return;
            // Ends a timed override once its time has passed.
            if (overrideClip != null && Time.time > overrideUntil) StopOverride();

            if (body && body.healthComponent && !body.healthComponent.alive)
            {
                // The death clip starts only once, on the first dead frame.
                if (!dead)
                {
                    dead = true;
                    var death = Clip("death");
                    if (death != null)
                    {
                        // All states stop first so nothing blends under the death clip.
                        anim.Stop();
                        anim[death].layer = 3;          // above everything
                        anim[death].wrapMode = WrapMode.ClampForever;
                        anim.Play(death);
                    }
                }
                // Every dead frame returns here, before any locomotion choice.
                return;
            }

            var want = rows.Idle;
            var speedMul = 1f;

            // Clip(null) gives null, so no hold means the motor branch runs.
            var held = Clip(holdLogical);
            if (held != null)
            {
                var hs = anim[held];
                hs.layer = 0;
                hs.wrapMode = WrapMode.Loop;
                // Crossfades only when the held clip isn't already the loco clip.
                if (held != loco) { anim.CrossFade(held, 0.2f); loco = held; }
                anim[held].speed = 1f;
                // Keeps the grounded edge current so releasing the hold doesn't fire a false land
                // or jump_start.
                if (motor) wasGrounded = motor.isGrounded;
                // While held, no land or jump gestures, no flips and no speed matching.
                return;
            }
            else if (motor)
            {
                var vel = motor.velocity;
                vel.y = 0;
                var grounded = motor.isGrounded;
                // Airborne picks jump_air, or idle when the hero lacks it.
                if (!grounded) want = Clip("jump_air") ?? rows.Idle;
                else if (vel.sqrMagnitude > 0.5f)
                {
                    var anchor = transform.forward;
                    anchor.y = 0;
                    anchor.Normalize();
                    // Forward turned 90 degrees about up: (0,0,1) gives (1,0,0).
                    var right = new UnityEngine.Vector3(anchor.z, 0, -anchor.x);
                    var fwd = UnityEngine.Vector3.Dot(vel, anchor);
                    var side = UnityEngine.Vector3.Dot(vel, right);
                    // Sprint only when moving forward; without a sprint clip, the forward run is
                    // used.
                    if (body && body.isSprinting && fwd > 0) want = Clip("sprint") ?? rows.RunN;
                    else if (Mathf.Abs(fwd) >= Mathf.Abs(side)) want = fwd >= 0 ? rows.RunN : rows.RunS;
                    else want = side >= 0 ? rows.RunE : rows.RunW;
                    // The gait's reference speed has the stride buffs divided out: moveSpeed 10.4
                    // with a multiplier of 1.3 gives 8; with no body it is 7.
                    var moveSpeed = body ? Mathf.Max(1f, body.moveSpeed / StrideMult(body)) : 7f;
                    // Playback speed is ground speed over reference, clamped: 6 m/s against 8
                    // gives 0.75, 20 m/s is held at 1.8.
                    speedMul = Mathf.Clamp(vel.magnitude / moveSpeed, 0.6f, 1.8f);
                }

                // takeoff/landing pops
                if (grounded && !wasGrounded && Clip("land") != null)
                {
                    Gesture("land");
                    landUntil = Time.time + 0.2f;
                }

                // Takeoff edge with the jump input pressed this frame.
                if (!grounded && wasGrounded && inputs && inputs.jump.down)
                    Gesture("jump_start");

                // somersault on a fresh mid-air jump: the authority counts
                // jumps, other clients read a sudden upward kick
                var y = transform.position.y;
                var dt = Time.deltaTime;
                if (airLeap && dt > 0)
                {
                    // Vertical speed from this frame's height change.
                    var vy = (y - lastY) / dt;
                    // airSince tracks the last grounded time.
                    if (grounded) airSince = Time.time;
                    // Cooldown: a new flip is allowed only 0.1 s after the last one ends;
                    // flipStart starts at -1, so the first flip is always allowed.
                    var gun = Time.time > flipStart + flipTime + 0.1f;
                    if (body && body.hasEffectiveAuthority)
                    {
                        // A jump count that rises from 1 or more while airborne is a second or
                        // later jump.
                        if (motor.jumpCount > lastJumpCount && lastJumpCount >= 1 && !grounded && gun) Flip();
                        lastJumpCount = motor.jumpCount;
                    }
                    else if (!grounded && !wasGrounded && Time.time - airSince > 0.25f && vy - lastVy > 6f && vy > 4f && vy < 40f && gun)
                        Flip();
                    // lastVy updates only when a positive frame time lets vy be computed.
                    lastVy = vy;
                }
                lastY = y;
                wasGrounded = grounded;
            }

            if (altRun != null || altIdle != null)
            {
                // True when moving on the ground, that is neither idle nor jump_air.
                var locoClip = want != rows.Idle && want != Clip("jump_air");
                // In the air: altAir, then altIdle, then the normal choice; on the ground: altRun
                // when moving or altIdle when still, falling back to the normal choice.
                want = motor && !motor.isGrounded
                    ? altAir ?? altIdle ?? want
                    : (locoClip ? altRun : altIdle) ?? want;
            }

            // A sheet value of "none" or an unbaked name is never started.
            if (want != loco && clips.ContainsKey(want))
            {
                anim.CrossFade(want, 0.15f);
                loco = want;
            }

            // match the gait's playback speed to the ground speed
            if (loco != null && anim[loco] != null) anim[loco].speed = speedMul;
        }

        /// <summary>
        /// On death: stops the animator, parents the gun bone to its hand so
        /// it stays with the body, and turns off the hurt box colliders.
        /// </summary>
        private void OnDisable()
        {
            // Acts only when the body exists and is dead; other disables leave everything as is.
            if (!body || !body.healthComponent || body.healthComponent.alive) return;
            if (anim) { anim.Stop(); anim.enabled = false; }
            // Keeps its world pose while reparenting.
            if (gunBone && gunHand) gunBone.SetParent(gunHand, true);
            foreach (var hb in GetComponentsInChildren<HurtBox>(true))
            {
                var col = hb.GetComponent<Collider>();
                if (col) col.enabled = false;
            }
        }

        /// <summary>
        /// Records each welded bone's pose in its hand's frame after animation and before Rig moves
        /// the hands, so ApplyWelds can carry it along.
        /// </summary>
        private void CaptureWelds()
        {
            if (weldBone == null || frozen || dead) return;
            for (var i = 0; i < weldBone.Length; i++)
                if (weldBone[i] && weldHand[i])
                {
                    weldPos[i] = weldHand[i].InverseTransformPoint(weldBone[i].position);
                    weldRot[i] = Quaternion.Inverse(weldHand[i].rotation) * weldBone[i].rotation;
                }
        }

        /// <summary>
        /// Restores each welded bone to the recorded hand-relative pose after Rig has moved the
        /// arms.
        /// </summary>
        private void ApplyWelds()
        {
            if (weldBone == null || frozen || dead) return;
            for (var i = 0; i < weldBone.Length; i++)
                if (weldBone[i] && weldHand[i])
                {
                    weldBone[i].position = weldHand[i].TransformPoint(weldPos[i]);
                    weldBone[i].rotation = weldHand[i].rotation * weldRot[i];
                }
        }

        /// <summary>
        /// Holds the arms and weapon parts at their aim-pose rest, turns the
        /// spine onto the crosshair, applies the recoil kick and re-welds the
        /// gun bone to its hand.
        /// </summary>
        private void Rig()
        {
            if (anim == null || rigBones == null || frozen) return;
            // Death, an override or a live gesture window free the arms.
            var freeArms = dead || overrideClip != null || Time.time < armFreeUntil;
            // The arms ease over 0.15 s, the off arm over 0.2 s.
            armWeight = Mathf.MoveTowards(armWeight, freeArms ? 0f : 1f, Time.deltaTime / 0.15f);
            offWeight = Mathf.MoveTowards(offWeight, holdLogical != null ? 0f : 1f, Time.deltaTime / 0.2f);
            if (armWeight > 0)
                for (var i = 0; i < rigBones.Length; i++)
                    if (rigBones[i])
                    {
                        // Off-arm bones take the smaller of the two weights, so a held pose frees
                        // them even when the arms are otherwise on the rig.
                        var w = rigOff != null && i < rigOff.Length && rigOff[i] ? Mathf.Min(armWeight, offWeight) : armWeight;
                        if (w <= 0) continue;
                        rigBones[i].localPosition = Vector3.Lerp(rigBones[i].localPosition, rigPos[i], w);
                        rigBones[i].localRotation = Quaternion.Slerp(rigBones[i].localRotation, rigRot[i], w);
                    }
            // extra weapon parts back on their rest: a move clip still driving
            // an arm holds the part off it otherwise
            for (var i = 0; i < gunParts.Length; i++)
                if (gunParts[i]) { gunParts[i].localPosition = gunPartPos[i]; gunParts[i].localRotation = gunPartRot[i]; }

            if (inputs && mainHand && armWeight > 0)
            {
                // Clamped first, so the solve never chases a target behind the model.
                var aim = ClampAim(inputs.aimDirection);
                var aimYaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
                var aimPitch = Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f)) * Mathf.Rad2Deg;
                // each spine bone takes its share of what's still left
                var weights = new[] { 1f / 3f, 0.5f, 1f };
                for (var i = 0; i < spine.Length; i++)
                {
                    if (!spine[i]) continue;
                    var gun = mainHand.rotation * gunFwdLocal;
                    var send = Mathf.DeltaAngle(Mathf.Atan2(gun.x, gun.z) * Mathf.Rad2Deg, aimYaw);
                    var turn = Quaternion.AngleAxis(send * weights[i] * armWeight, Vector3.up);
                    gun = turn * gun;
                    // whatever pitch the turned gun still can't reach, added
                    // after the turn so it spreads by the same ratios
                    var elevate = aimPitch - Mathf.Asin(Mathf.Clamp(gun.y, -1f, 1f)) * Mathf.Rad2Deg;
                    Vector3 flat = new Vector3(gun.x, 0, gun.z);
                    // Horizontal axis across the gun's flat direction; a gun pointing straight up
                    // or down falls back to the model's right.
                    Vector3 lift = flat.sqrMagnitude > 1e-6f ? Vector3.Cross(flat.normalized, Vector3.up) : transform.right;
                    var pitch = Quaternion.AngleAxis(elevate * weights[i] * armWeight, lift);
                    // Pre-multiplied in world space, so the turn and pitch act about the world
                    // axes through the bone.
                    spine[i].rotation = pitch * turn * spine[i].rotation;
                }
                // Measured against the unclamped aim, so aiming outside the clamp reports the gap.
                AimError = Vector3.Angle(mainHand.rotation * gunFwdLocal, inputs.aimDirection);
            }
            else AimError = -1f;

            // the kick: a fast pitch-back decaying over 0.05s, after every
            // other body adjustment so it isn't eaten back by the solve
            if (recoil > 0 && spine.Length > 2 && spine[2])
            {
                // Exponential decay with a 0.05 s time constant: 4 degrees falls to about 1.47
                // after 0.05 s and drops below 0.05 near 0.22 s, where it ends.
                var k = recoil * Mathf.Exp(-(Time.time - recoilTime) / 0.05f);
                if (k < 0.05f) recoil = 0;
                else spine[2].rotation = Quaternion.AngleAxis(-k, transform.right) * spine[2].rotation;
            }

            if (gunBone && gunHand)
            {
                // gun bone at its aim-pose offset in the wrist frame
                gunBone.position = gunHand.TransformPoint(gunOffPos);
                gunBone.rotation = gunHand.rotation * gunOffRot;
            }

            if (gunRoot && mainHand)
            {
                // watch how far the gun root drifts from where it sat in the main hand
                if (mainHand.lossyScale.x > 1e-3f)
                    GunDrift = Mathf.Max(GunDrift,
                        Vector3.Distance(mainHand.InverseTransformPoint(gunRoot.position), gunRootInHand)
                        * transform.lossyScale.x);
            }
        }

        private void LateUpdate()
        {
            // The overlay runs first, so RestPose and the rig can still override the arm bones.
            RunArm();
            RestPose();
            // Captured before gesture facing and the rig move the hands, then reapplied right
            // after them.
            CaptureWelds();
            ModelSpaceGesture();
            Rig();
            ApplyWelds();
            // The flip comes after every bone pass, turning the finished pose as a whole.
            FlipPose();
            // Springs step last, reading the final pose.
            if (springs) springs.Step(Time.deltaTime);
        }

        private void FlipPose()
        {
            if (!armature) return;
            // With no flip running, or after death, the armature is put back at identity every
            // frame.
            if (flipStart < 0 || dead) { armature.localRotation = Quaternion.identity; armature.localPosition = Vector3.zero; return; }
            var t = (Time.time - flipStart) / Mathf.Max(0.1f, flipTime);
            if (t >= 1f) { flipStart = -1f; armature.localRotation = Quaternion.identity; armature.localPosition = Vector3.zero; return; }
            // Smoothstep easing: t = 0.25 gives 0.156, t = 0.5 gives 0.5.
            var e = t * t * (3f - 2f * t);
            // One full turn about the armature's local x axis over the flip.
            var rot = Quaternion.AngleAxis(360f * e, Vector3.right);
            armature.localRotation = rot;
            // pivot near half source height so the body turns about its middle
            armature.localPosition = flipMid - rot * flipMid;
        }

        /// <summary>
        /// Lays the body's facing delta (this clip's hip against the upper
        /// body's parent) onto the upper body before the weapon rig's spine
        /// solve, slerped at the gesture's weight.
        /// </summary>
        private void ModelSpaceGesture()
        {
            if (gestureClip == null || hips == null || !upperBody || !upperBody.parent
                || frozen || dead) return;
            var st = anim ? anim[gestureClip] : null;
            if (st == null || !st.enabled || st.weight <= 0)
            {
                // The gesture has faded out, so tracking stops until the next one.
                gestureClip = null;
                return;
            }
            // Overrides are full-body and already turn the hips; clips without a hip curve are
            // skipped.
            if (overrideClip != null || !hips.TryGetValue(gestureClip, out var hc))
                return;
            var last = hc.Rot.Length - 1;
            // Fractional frame of the hip curve: 0.5 s at 30 fps gives 15.0, clamped to the last
            // frame.
            var f = Mathf.Clamp(st.time * hc.Fps, 0f, last);
            var i0 = Mathf.Min((int)f, last);
            var q = Quaternion.Slerp(hc.Rot[i0], hc.Rot[Mathf.Min(i0 + 1, last)], f - i0);
            var parent = upperBody.parent.localRotation;
            // The hip's rotation expressed against the upper body parent's current local rotation.
            var d = Quaternion.Inverse(parent) * q;
            // Slerped from identity by the gesture's weight and pre-multiplied onto the upper
            // body's local rotation.
            upperBody.localRotation = Quaternion.Slerp(Quaternion.identity, d,
                                          Mathf.Clamp01(st.weight)) * upperBody.localRotation;
        }

        /// <summary>
        /// Clamps the aim to ±70 deg yaw and ±80 deg pitch in model space, so
        /// the spine solve can't wrap the long way around.
        /// </summary>
        private UnityEngine.Vector3 ClampAim(UnityEngine.Vector3 aim)
        {
            var l = transform.InverseTransformDirection(aim.normalized);
            var yaw = Mathf.Atan2(l.x, l.z) * Mathf.Rad2Deg;
            var pitch = Mathf.Asin(Mathf.Clamp(l.y, -1f, 1f)) * Mathf.Rad2Deg;
            yaw = Mathf.Clamp(yaw, -70f, 70f);
            pitch = Mathf.Clamp(pitch, -80f, 80f);
            return transform.TransformDirection(
                Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward);
        }
    }
}
