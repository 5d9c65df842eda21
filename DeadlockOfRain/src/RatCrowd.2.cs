/*
 * Keeps a single scene object that pools rat GameObjects, each a plain MeshFilter and
 * MeshRenderer, and animates them by swapping pre-baked meshes. Bake runs once on the first Take,
 * sampling the first and last usable clips of the rat prop into twelve meshes each, or building
 * one squashed capsule for both slots when the prop or its clips are unavailable. Take pops pooled
 * rats or makes new ones and registers them as live; Give deactivates them and returns them to the
 * free list. Update advances each live rat's phase and picks its frame from the slot named by its
 * Clip.
 */
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DeadlockOfRain
{
    /// <summary>
    /// Pooled rat dummies for the ring. Each clip is baked once into a fixed
    /// number of meshes and the rats flip between them, so a rat is just a
    /// MeshFilter and a MeshRenderer. When the rat model can't be built, a
    /// flattened capsule stands in.
    /// </summary>
    public sealed class RatCrowd : MonoBehaviour
    {
        public const float StrideSpeed = 5f;
        private const float RatScale = 1.7f;
        private const int FramesPerClip = 12;

        /// <summary>
        /// Created by the Instance getter on demand and cleared in OnDestroy, so a destroyed crowd
        /// is rebuilt on the next Take.
        /// </summary>
        private static RatCrowd instance;
        private static Mesh[][] frames;
        private static Material material;
        private static bool baked;
        private static bool failed;
        private static float[] lengths = new float[] { 0.5f, 0.6f };

        private readonly List<Rat> free = new List<Rat>();
        private readonly List<Rat> live = new List<Rat>();

        private static RatCrowd Instance
        {
            get
            {
                if (instance)
                {
                    return instance;
                }
                instance = new GameObject("DeadlockRatCrowd").AddComponent<RatCrowd>();
                return instance;
            }
        }

        private static void Bake()
        {
            if (baked)
            {
                return;
            }
            baked = true;
            Sheets.EffectRow effect = Sheet.Effect("ratking_rat");
            string[] clips = effect != null
                ? Array.FindAll(effect.Clips, c => c != "none")
                : new string[0];
            PropModels.Built built = PropModels.Build("ratking_rat");
            if (built == null || built.Renderers.Length == 0 || clips.Length == 0)
            {
                failed = true;
                GameObject capsule = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                Mesh standIn = Instantiate(capsule.GetComponent<MeshFilter>().sharedMesh);
                Vector3[] verts = standIn.vertices;
                for (int i = 0; i < verts.Length; i++)
                {
                    // Unity's capsule spans -1..1 in y, so this flattens it to a body 0.24 high
                    // resting on y = 0, longest along z.
                    verts[i] = new Vector3(verts[i].x * 0.15f, verts[i].y * 0.12f + 0.12f, verts[i].z * 0.35f);
                }
                standIn.vertices = verts;
                standIn.RecalculateBounds();
                material = new Material(ModelBuilder.Template) { color = new Color(0.25f, 0.2f, 0.18f) };
                Destroy(capsule);
                // Both slots hold the same mesh so Clip 0 and Clip 1 both index a valid array.
                frames = new Mesh[][] { new Mesh[] { standIn }, new Mesh[] { standIn } };
                return;
            }
            SkinnedMeshRenderer skin = built.Renderers[0];
            material = skin.sharedMaterial;
            // With only one usable clip, both slots bake that same clip.
            string[] used = new string[] { clips[0], clips[clips.Length - 1] };
            frames = new Mesh[used.Length][];
            for (int k = 0; k < used.Length; k++)
            {
                AnimationState state = built.Anim[used[k]];
                AnimationClip clip = state ? state.clip : null;
                if (clip && clip.length > 0.05f)
                {
                    lengths[k] = clip.length;
                }
                frames[k] = new Mesh[FramesPerClip];
                for (int n = 0; n < FramesPerClip; n++)
                {
                    if (clip)
                    {
                        // Samples at n/12 of the clip, so the twelve frames cover the clip without
                        // repeating its end pose.
                        clip.SampleAnimation(built.Root, clip.length * n / FramesPerClip);
                    }
                    Mesh mesh = new Mesh();
                    mesh.name = string.Format("rat_{0}_{1}", used[k], n);
                    // BakeMesh captures the current skinned pose as a static mesh;
                    // UploadMeshData(true) then drops the CPU copy, so these meshes are not
                    // readable from script afterwards.
                    skin.BakeMesh(mesh);
                    mesh.RecalculateBounds();
                    mesh.UploadMeshData(true);
                    frames[k][n] = mesh;
                }
            }
            // The built prop is only a baking source and is destroyed once all frames exist.
            Destroy(built.Root);
            Log.Info(string.Format("rat crowd: baked {0} clips x {1} frames, {2} verts each",
                used.Length, FramesPerClip, frames[0][0].vertexCount));
        }

        public static List<Rat> Take(int n)
        {
            Bake();
            RatCrowd crowd = Instance;
            List<Rat> rats = new List<Rat>(n);
            for (int i = 0; i < n; i++)
            {
                Rat rat;
                if (crowd.free.Count > 0)
                {
                    // Taking from the end of the free list avoids shifting the rest.
                    rat = crowd.free[crowd.free.Count - 1];
                    crowd.free.RemoveAt(crowd.free.Count - 1);
                }
                else
                {
                    rat = crowd.Make();
                }
                rat.Phase = UnityEngine.Random.value;
                rat.Size = UnityEngine.Random.Range(0.9f, 1.1f);
                // Size scales both the mesh here and the animation rate in Update.
                rat.Go.transform.localScale = Vector3.one * RatScale * ModelBuilder.GlobalScale * rat.Size;
                rat.RayFrame = 0;
                rat.Show(false);
                rat.Go.SetActive(true);
                crowd.live.Add(rat);
                rats.Add(rat);
            }
            return rats;
        }
        public static void Give(IEnumerable<Rat> rats)
        {
            // Does nothing when no crowd exists; null or destroyed rats are skipped below.
            if (!instance)
            {
                return;
            }
            foreach (Rat rat in rats)
            {
                if (rat == null || !rat.Go)
                {
                    continue;
                }
                rat.Show(false);
                rat.Go.SetActive(false);
                instance.live.Remove(rat);
                instance.free.Add(rat);
            }
        }
        public static int Live => instance ? instance.live.Count : 0;
        /// <summary>True when the rat model could not be built and a flat
        /// capsule stands in for every rat.</summary>
        public static bool UsingStandIn => failed;

        private Rat Make()
        {
            GameObject go = new GameObject("DeadlockRat");
            go.transform.SetParent(transform, false);
            Rat rat = new Rat();
            rat.Go = go;
            rat.Filter = go.AddComponent<MeshFilter>();
            rat.Renderer = go.AddComponent<MeshRenderer>();
            rat.Filter.sharedMesh = frames[0][0];
            rat.Renderer.sharedMaterial = material;
            rat.Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rat.Renderer.receiveShadows = true;
            return rat;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            foreach (Rat rat in live)
            {
                if (rat.Hidden || !rat.Go)
                {
                    continue;
                }
                // Phase counts clip lengths: with Rate 1, Size 1 and a 0.5 s clip it rises by 2
                // per second; Size 1.1 slows that by a tenth, 0.9 speeds it by a tenth. It
                // advances even off screen; only the mesh swap below is skipped.
                rat.Phase += dt * rat.Rate * (2f - rat.Size) / lengths[Mathf.Clamp(rat.Clip, 0, lengths.Length - 1)];
                if (!rat.Renderer.isVisible)
                {
                    continue;
                }
                Mesh[] clip = frames[Mathf.Clamp(rat.Clip, 0, frames.Length - 1)];
                // Slot 1 plays once and holds its last frame; slot 0 loops, e.g. phase 2.3 gives
                // 0.3 × 12 = 3.6, frame 3.
                int frame = rat.Clip == 1
                    ? Mathf.Min(clip.Length - 1, (int)(rat.Phase * clip.Length))
                    : (int)(Mathf.Repeat(rat.Phase, 1f) * clip.Length) % clip.Length;
                if (rat.Filter.sharedMesh != clip[frame])
                {
                    rat.Filter.sharedMesh = clip[frame];
                }
            }
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }
    }
}
