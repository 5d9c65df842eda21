/*
 * Turns a cached prop asset into a GameObject hierarchy. When the asset has no bones, each submesh
 * becomes a plain MeshFilter and MeshRenderer child that shares the one vertex set. Otherwise a
 * bone tree is rebuilt under an Armature node, and each prebuilt part gets a SkinnedMeshRenderer
 * bound to every bone. An Animation component then receives the clips DeadlockAnimator builds for
 * that skeleton. The returned Built lets callers, such as the rat baker, sample clips on the root
 * and bake the skinned renderers.
 */
using System.Collections.Generic;
using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace DeadlockOfRain
{
    // Builds cached prop models, static or rigged.
    public static class PropModels
    {
        /// <summary>
        /// For a static prop Anim is null and Renderers is empty, so callers check Renderers.Length
        /// before relying on a skeleton or clips.
        /// </summary>
        public sealed class Built
        {
            public GameObject Root;
            public Animation Anim;
            public SkinnedMeshRenderer[] Renderers;
        }

        public static Built Build(string propId)
        {
            var asset = DeadlockCache.PropAsset(propId);
            // A missing asset gives null rather than an empty root, so every caller must check the
            // result.
            if (asset == null) return null;

            var root = new GameObject("DeadlockProp_" + propId);
            if (asset.Bones == null || asset.Bones.Length == 0)
            {   // a static prop: no skeleton, just parts as plain meshes
                for (int s = 0; s < asset.Submeshes.Count; s++)
                {
                    var mat = asset.Materials[Mathf.Clamp(asset.Submeshes[s].Key, 0, asset.Materials.Length - 1)];
                    var tris = asset.Submeshes[s].Value;
                    var m = new Mesh { name = propId + "_" + s,
                        indexFormat = asset.Positions.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
                    m.vertices = asset.Positions;
                    m.normals = asset.Normals;
                    m.uv = asset.Uvs;
                    // Each submesh mesh carries the whole shared vertex array but only its own
                    // triangles; passing true recalculates bounds from those triangles.
                    m.SetTriangles(tris, 0, true);
                    var go = new GameObject("mesh_" + mat.Name);
                    go.transform.SetParent(root.transform, false);
                    go.AddComponent<MeshFilter>().sharedMesh = m;
                    go.AddComponent<MeshRenderer>().sharedMaterial = ModelBuilder.MakeMaterial(asset, mat, false);
                }
                return new Built { Root = root, Renderers = new SkinnedMeshRenderer[0] };
            }
            var armature = new GameObject("Armature").transform;
            armature.SetParent(root.transform, false);
            var bones = new Transform[asset.Bones.Length];
            // Every bone transform is created before any is parented, so a bone whose Parent index
            // points later in the list still finds its parent.
            for (int b = 0; b < bones.Length; b++) bones[b] = new GameObject(asset.Bones[b].Name).transform;
            for (int b = 0; b < bones.Length; b++)
            {
                var bd = asset.Bones[b];
                // A negative Parent marks a top-level bone, which hangs under the armature instead
                // of another bone.
                bones[b].SetParent(bd.Parent >= 0 ? bones[bd.Parent] : armature, false);
                bones[b].localPosition = bd.Pos;
                bones[b].localRotation = bd.Rot;
                bones[b].localScale = bd.Scale;
            }

            var parts = asset.Parts;
            var rends = new List<SkinnedMeshRenderer>();
            for (int s = 0; s < parts.Length; s++)
            {
                // The material comes from Submeshes[s], so parts and submeshes must line up index
                // for index; an out-of-range material key is clamped into the array.
                var mat = asset.Materials[Mathf.Clamp(asset.Submeshes[s].Key, 0, asset.Materials.Length - 1)];
                var go = new GameObject("mesh_" + mat.Name);
                go.transform.SetParent(root.transform, false);
                var sk = go.AddComponent<SkinnedMeshRenderer>();
                sk.sharedMesh = parts[s];
                sk.bones = bones;
                sk.rootBone = armature;
                sk.sharedMaterial = ModelBuilder.MakeMaterial(asset, mat, false);
                sk.updateWhenOffscreen = true;
                sk.shadowCastingMode = ShadowCastingMode.On;
                rends.Add(sk);
            }
            var anim = root.AddComponent<Animation>();
            anim.playAutomatically = false;
            // No clip plays on its own, so the caller picks one; renderer-based culling stops
            // sampling while no part is visible.
            anim.cullingType = AnimationCullingType.BasedOnRenderers;
            // Clips are requested under the key "prop:" plus the prop id and added by their names.
            foreach (var kv in DeadlockAnimator.BuildClips("prop:" + propId, asset, bones, root.transform))
                anim.AddClip(kv.Value, kv.Key);
            return new Built { Root = root, Anim = anim, Renderers = rends.ToArray() };
        }
    }
}
