/*
 * Draws many small rats cheaply. A rigged prop's two animations are baked into fixed mesh frames
 * once, and each pooled rat gets a plain MeshRenderer whose mesh is swapped as it animates.
 * Callers Take a list of Rat handles, drive each one every frame with Run or Pose, and hand them
 * back with Give. A single RatCrowd component, made on first use, advances each live rat's Phase
 * in Update and picks the matching frame. Rats never leave the pool: Give deactivates them and
 * moves them to a free list for the next Take.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace DeadlockOfRain
{
    /// <summary>
    /// The caller sets position, clip and rate here, and RatCrowd.Update reads Clip, Rate, Size and
    /// Phase from it to choose a mesh frame.
    /// </summary>
    public sealed class Rat
    {
        public GameObject Go;
        public MeshFilter Filter;
        public MeshRenderer Renderer;
        public int Clip;      // 0 scuttles, 1 stands
        public float Phase;
        public float Speed;
        public float Rate = 1f;
        public float Size = 1f;
        public bool Hidden;
        public float GroundY;
        /// <summary>
        /// Run casts for ground again once the frame count reaches this; Take resets it to 0, so a
        /// reused rat casts on its first Run.
        /// </summary>
        public int RayFrame;
        public bool OnGround;
        public Vector3 GroundNormal = Vector3.up;
        public Vector3 Pos, Facing = Vector3.forward;

        // takes them where it says. false means they've no floor there and are hanging over the hole,
        // the caller had best call them back before they fall through something
        public bool Run(Vector3 at, Vector3 dir, float speed, float refY, float maxDrop = 6f)
        {
            if (Time.frameCount >= RayFrame)
            {   // the ground is only re-cast every few frames, staggered between rats
                // Random.value * 2 truncates to 0 or 1, or to 2 only when the value is exactly 1,
                // so the next cast comes 3 to 5 frames later.
                RayFrame = Time.frameCount + 3 + (int)(UnityEngine.Random.value * 2);
                // The ray starts 2.5 above refY and is 2.5 + maxDrop long. It finds world ground
                // from 2.5 above the reference height down to maxDrop below it, ignoring triggers.
                OnGround = Physics.Raycast(new Vector3(at.x, refY + 2.5f, at.z), Vector3.down,
                    out var ground, 2.5f + maxDrop, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                if (OnGround) { GroundY = ground.point.y; GroundNormal = ground.normal; }
            }
            // Between casts the last hit height is reused; with no ground the rat keeps refY but
            // is hidden by Show.
            at.y = OnGround ? GroundY : refY;
            dir.y = 0;
            if (dir.sqrMagnitude > 1e-4f) Facing = dir.normalized;
            Pos = at;
            Speed = speed;
            Clip = 0;
            // Animation rate follows ground speed against StrideSpeed, with a floor of 0.3; for
            // example, speed 10 gives Rate 2 and speed 0 gives 0.3.
            Rate = Mathf.Max(0.3f, speed / RatCrowd.StrideSpeed);
            Show(OnGround);
            if (!Hidden)
            {
                // Facing is tilted onto the ground plane so the rat lies along slopes; if that
                // projection vanishes, the flat facing is used instead.
                var forward = Vector3.ProjectOnPlane(Facing, GroundNormal);
                Go.transform.SetPositionAndRotation(at,
                    Quaternion.LookRotation(forward.sqrMagnitude > 1e-4f ? forward : Facing, GroundNormal));
            }
            return OnGround;
        }

        /// <summary>
        /// Places the rat directly with a caller-given rotation, clip and rate. It casts no ray and
        /// always shows the rat.
        /// </summary>
        public void Pose(Vector3 at, Quaternion rot, int clip, float rate)
        {
            Pos = at;
            Clip = clip;
            Rate = rate;
            Show(true);
            Go.transform.SetPositionAndRotation(at, rot);
        }

        public void Show(bool on)
        {
            Hidden = !on;
            // The renderer is touched only when its state actually changes.
            if (Renderer.enabled != on) Renderer.enabled = on;
        }
    }

    // A pool of rats, each animated by swapping between pre-baked meshes.
    public sealed class RatCrowd : MonoBehaviour
    {
        public const float StrideSpeed = 5;
        const float RatScale = 1.7f;
        const int FramesPerClip = 12;

        /// <summary>
        /// The one crowd that owns every rat object and both pools; it is made lazily by Instance.
        /// </summary>
        static RatCrowd instance;
        static Mesh[][] frames;       // [clip][frame], clip 0 scuttles, clip 1 stands
        /// <summary>
        /// Default lengths in seconds for the scuttle and stand clips; Bake replaces them with the
        /// real clip lengths when they are longer than 0.05.
        /// </summary>
        static float[] lengths = { 0.5f, 0.6f };
        static Material material;
        static bool baked, failed;

        readonly List<Rat> free = new List<Rat>();
        readonly List<Rat> live = new List<Rat>();

        static RatCrowd Instance
        {
            get
            {
                if (instance) return instance;
                instance = new GameObject("DeadlockRatCrowd").AddComponent<RatCrowd>();
                return instance;
            }
        }

        // A mesh renderer can't run an Animation, so the rat is baked by hand: sample the clip at a
        // dozen times through and bake the mesh at each, then swap meshes instead of animating.
        static void Bake()
        {
            if (baked) return;
            // The flag is set before any work, so Bake runs at most once even if it returns early.
            baked = true;
            var effect = Sheet.Effect("ratking_rat");
            // Clips named none are dropped; without an effect row the list is empty, which sends
            // Bake to the capsule branch.
            var clips = effect != null ? Array.FindAll(effect.Clips, c => c != "none") : new string[0];
            var props = PropModels.Build("ratking_rat");
            if (props == null || props.Renderers.Length == 0 || clips.Length == 0)
            {
                // stand-in, cached model not present: a squashed capsule
                failed = true;
                // A copy of the capsule mesh is squashed to 0.15 wide, 0.12 tall (raised by 0.12)
                // and 0.35 long. That one mesh is the only frame of both clips, and the primitive
                // object is destroyed after copying.
                var quad = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                var mesh = UnityEngine.Object.Instantiate(quad.GetComponent<MeshFilter>().sharedMesh);
                var vs = mesh.vertices;
                for (int i = 0; i < vs.Length; i++) vs[i] = new Vector3(vs[i].x * 0.15f, vs[i].y * 0.12f + 0.12f, vs[i].z * 0.35f);
                mesh.vertices = vs;
                mesh.RecalculateBounds();
                material = new Material(ModelBuilder.Template) { color = new Color(0.25f, 0.2f, 0.18f) };
                UnityEngine.Object.Destroy(quad);
                frames = new[] { new[] { mesh }, new[] { mesh } };
                return;
            }
            var smr = props.Renderers[0];
            material = smr.sharedMaterial;
            var wanted = new[] { clips[0], clips[clips.Length - 1] }; // scuttle and stand: the first and last clips
            frames = new Mesh[wanted.Length][];
            for (int c = 0; c < wanted.Length; c++)
            {
                // A clip missing from the Animation leaves clip null; its default length then
                // stays, and all twelve frames bake the current pose.
                var state = props.Anim[wanted[c]];
                var clip = state ? state.clip : null;
                if (clip && clip.length > 0.05f) lengths[c] = clip.length;
                frames[c] = new Mesh[FramesPerClip];
                for (int f = 0; f < FramesPerClip; f++)
                {
                    // Frame f samples the clip at f/12 of its length, so frame 0 is the start and
                    // the last frame is 11/12 through. Sampling poses the prop's bones, and
                    // BakeMesh then captures the skinned result.
                    if (clip) clip.SampleAnimation(props.Root, clip.length * f / (float)FramesPerClip);
                    var mesh = new Mesh { name = "rat_" + wanted[c] + "_" + f };
                    smr.BakeMesh(mesh);
                    mesh.RecalculateBounds();
                    mesh.UploadMeshData(true); // no CPU-side copy needed after upload
                    frames[c][f] = mesh;
                }
            }
            // The baked meshes and the material outlive the prop hierarchy, which is no longer
            // needed.
            UnityEngine.Object.Destroy(props.Root);
            Log.Info($"rat crowd: baked {wanted.Length} clips x {FramesPerClip} frames, {frames[0][0].vertexCount} verts each");
        }

        /// <summary>
        /// Bakes on the first call, then hands out n rats, reusing the most recently returned first
        /// and making new ones only when the free list is empty. Each rat gets a random phase so
        /// they don't move in step and a size of 0.9 to 1.1 for its scale. Each starts hidden until
        /// its first Run or Pose.
        /// </summary>
        public static List<Rat> Take(int n)
        {
            Bake();
            var c = Instance;
            var got = new List<Rat>(n);
            for (int i = 0; i < n; i++)
            {
                Rat r;
                if (c.free.Count > 0) { r = c.free[c.free.Count - 1]; c.free.RemoveAt(c.free.Count - 1); }
                else r = c.Make();
                r.Phase = UnityEngine.Random.value;
                r.Size = UnityEngine.Random.Range(0.9f, 1.1f);
                r.Go.transform.localScale = Vector3.one * RatScale * ModelBuilder.GlobalScale * r.Size;
                r.RayFrame = 0;
                r.Show(false);
                r.Go.SetActive(true);
                c.live.Add(r);
                got.Add(r);
            }
            return got;
        }

        public static void Give(IEnumerable<Rat> rats)
        {
            // With no crowd there are no rats to return; null or destroyed entries are skipped.
            if (!instance) return;
            foreach (var r in rats)
            {
                if (r == null || !r.Go) continue;
                r.Show(false);
                r.Go.SetActive(false);
                instance.live.Remove(r);
                instance.free.Add(r);
            }
        }

        public static int Live { get { return instance ? instance.live.Count : 0; } }
        public static bool UsingStandIn { get { return failed; } }

        Rat Make()
        {
            var go = new GameObject("DeadlockRat");
            go.transform.SetParent(transform, false);
            var r = new Rat { Go = go, Filter = go.AddComponent<MeshFilter>(), Renderer = go.AddComponent<MeshRenderer>() };
            r.Filter.sharedMesh = frames[0][0];
            r.Renderer.sharedMaterial = material;
            r.Renderer.shadowCastingMode = ShadowCastingMode.Off; // many of these at once; shadows would cost
            r.Renderer.receiveShadows = true;
            return r;
        }

        void Update()
        {
            var dt = Time.deltaTime;
            foreach (var r in live)
            {
                if (r.Hidden || !r.Go) continue;
                // Phase counts clip cycles: Rate over clip length, times 2 - Size, so bigger rats
                // animate slower. For example, Rate 1, Size 1 and a 0.5 s scuttle give 2 cycles a
                // second. Phase advances even off screen, so the frame is right when the rat comes
                // back into view.
                r.Phase += dt * r.Rate * (2 - r.Size) / lengths[Mathf.Clamp(r.Clip, 0, lengths.Length - 1)];
                if (!r.Renderer.isVisible) continue; // off screen, nobody sees which frame this is
                // Scuttle wraps Phase into [0,1) and takes floor(Phase * 12), so Phase 2.3 gives
                // frame 3; stand stops at frame 11. With the capsule's single frame per clip, both
                // formulas give 0.
                var fs = frames[Mathf.Clamp(r.Clip, 0, frames.Length - 1)];
                // the stand clip holds on its last frame
                int f = r.Clip == 1 ? Mathf.Min(fs.Length - 1, (int)(r.Phase * fs.Length))
                                    : (int)(Mathf.Repeat(r.Phase, 1) * fs.Length) % fs.Length;
                // The mesh is assigned only when the frame changes.
                if (r.Filter.sharedMesh != fs[f]) r.Filter.sharedMesh = fs[f];
            }
        }

        /// <summary>
        /// Clears the static only if this is the live instance, so the next Instance call builds a
        /// new crowd; the baked frames stay in the statics.
        /// </summary>
        void OnDestroy() { if (instance == this) instance = null; }
    }
}
