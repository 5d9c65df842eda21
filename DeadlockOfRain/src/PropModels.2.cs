/*
 * Builds a scene object for a prop id from the cached asset data, or returns null when the cache
 * has none. Assets without bones become one static mesh per submesh, each reusing the asset's full
 * vertex, normal and UV arrays with its own triangle list; the result then has a null Anim and an
 * empty Renderers array. Assets with bones get a transform hierarchy, one skinned renderer per
 * prebuilt part sharing that hierarchy, and an Animation component loaded with clips from
 * DeadlockAnimator.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain
{
    // A Deadlock prop. Same machinery a hero uses: one mesh per material, skeleton under
    // skinned renderers, clips built by DeadlockAnimator.
    public static class PropModels
    {
        public sealed class Built
        {
            public GameObject Root;
            public Animation Anim;
            public SkinnedMeshRenderer[] Renderers;
        }

        public static Built Build(string propId)
        {
            var a = DeadlockCache.PropAsset(propId);
            if (a is null)
            {
                return null;
            }
            var go = new GameObject("DeadlockProp_" + propId);
            // True both when Bones is null and when it is an empty array.
            if (a.Bones is not { Length: > 0 })
            {
                // No skeleton: plain static meshes, one per submesh.
                for (var i = 0; i < a.Submeshes.Count; i++)
                {
                    // Clamping keeps a bad submesh key from indexing past the materials: with 3
                    // materials, key 5 uses material 2 and key -1 uses material 0.
                    var mat = a.Materials[Mathf.Clamp(a.Submeshes[i].Key, 0, a.Materials.Length - 1)];
                    // UInt16 indices can address at most 65535 vertices, so larger vertex arrays
                    // switch to 32-bit indices.
                    var mesh = new Mesh
                    {
                        name = propId + "_" + i,
                        indexFormat = a.Positions.Length > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16,
                        vertices = a.Positions,
                        normals = a.Normals,
                        uv = a.Uvs
                    };
                    // Passing true recomputes the bounds for this mesh's own triangles.
                    mesh.SetTriangles(a.Submeshes[i].Value, 0, true);
                    var meshGo = new GameObject("mesh_" + mat.Name);
                    meshGo.transform.SetParent(go.transform, false);
                    meshGo.AddComponent<MeshFilter>().sharedMesh = mesh;
                    meshGo.AddComponent<MeshRenderer>().sharedMaterial = ModelBuilder.MakeMaterial(a, mat);
                }
                return new Built { Root = go, Renderers = System.Array.Empty<SkinnedMeshRenderer>() };
            }
            var skeleton = new GameObject("Armature").transform;
            skeleton.SetParent(go.transform, false);
            var bones = new Transform[a.Bones.Length];
            // Every bone is created before any is parented, so a parent index may point to a bone
            // later in the array.
            for (var i = 0; i < bones.Length; i++)
            {
                bones[i] = new GameObject(a.Bones[i].Name).transform;
            }
            for (var i = 0; i < bones.Length; i++)
            {
                var b = a.Bones[i];
                // A negative parent index marks a top-level bone, which hangs under the Armature
                // object.
                bones[i].SetParent(b.Parent >= 0 ? bones[b.Parent] : skeleton, false);
                bones[i].localPosition = b.Pos;
                bones[i].localRotation = b.Rot;
                bones[i].localScale = b.Scale;
            }

            var meshes = a.Parts;
            var renderers = new List<SkinnedMeshRenderer>();
            for (var i = 0; i < meshes.Length; i++)
            {
                // Parts and Submeshes are paired by position: part i takes the material of submesh
                // i.
                var mat = a.Materials[Mathf.Clamp(a.Submeshes[i].Key, 0, a.Materials.Length - 1)];
                var meshGo = new GameObject("mesh_" + mat.Name);
                meshGo.transform.SetParent(go.transform, false);
                var smr = meshGo.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = meshes[i];
                smr.bones = bones;
                smr.rootBone = skeleton;
                smr.sharedMaterial = ModelBuilder.MakeMaterial(a, mat);
                smr.updateWhenOffscreen = true;
                smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; // solid pieces
                renderers.Add(smr);
            }

            var anim = go.AddComponent<Animation>();
            // Nothing plays until the caller picks a clip, and animation stops while the renderers
            // are not visible.
            anim.playAutomatically = false;
            anim.cullingType = AnimationCullingType.BasedOnRenderers;
            foreach (var c in DeadlockAnimator.BuildClips("prop:" + propId, a, bones, go.transform))
            {
                // Each clip is registered under its dictionary key as the name used to play it.
                anim.AddClip(c.Value, c.Key);
            }
            return new Built { Root = go, Anim = anim, Renderers = renderers.ToArray() };
        }
    }
}
