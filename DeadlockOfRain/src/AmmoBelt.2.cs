/*
 * Builds one skinned renderer for the magazine plus a table of meshes indexed by rounds left, then
 * keeps that renderer's mesh in step with the primary skill's ammo each frame. Build reads the
 * belt's "ammo_NN" and "ammo_full" entries into the table, creates the renderer and its material,
 * and attaches an AmmoBelt to the model root holding both. LateUpdate finds the body through the
 * CharacterModel on the same object, works out a round count from HeroRuntime and the skill row,
 * and swaps the mesh only when the index changes.
 */
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DeadlockOfRain
{
    /// <summary>
    /// The visible magazine: one mesh per rounds-left count under a single
    /// skinned renderer, swapped to match the primary's live ammo (and the
    /// reload progress while reloading).
    /// </summary>
    public sealed class AmmoBelt : MonoBehaviour
    {
        public SkinnedMeshRenderer Renderer;
        public Mesh[] ByRounds;
        /// <summary>
        /// Index of the mesh currently assigned; -1 makes the first LateUpdate assign one.
        /// </summary>
        private int shown = -1;
        private CharacterBody body;
        private HeroRuntime rt;
        private Sheets.SkillRow gun;

        public static CharacterModel.RendererInfo Build(GameObject root, HeroAsset asset, Mesh[] parts,
            Dictionary<string, int> belt, Transform[] bones, Transform armature)
        {
            int maxRounds = 0;
            foreach (string key in belt.Keys)
            {
                int rounds;
                // Only keys whose tail after "ammo_" parses as an integer count here, so
                // "ammo_full" is skipped.
                if (key.StartsWith("ammo_") && int.TryParse(key.Substring(5), out rounds))
                {
                    maxRounds = Mathf.Max(maxRounds, rounds);
                }
            }
            // Slot 0 is an empty mesh, slots 1..maxRounds follow the numbered entries, and the
            // last slot is the full magazine; e.g. keys ammo_01, ammo_03, ammo_full give [none,
            // p01, p01, p03, full].
            Mesh[] byRounds = new Mesh[maxRounds + 2];
            int first = -1;
            foreach (KeyValuePair<string, int> pair in belt)
            {
                // "first" is the part of whichever entry the dictionary enumerates first; it
                // supplies the empty mesh's bind poses and stands in for a missing "ammo_full".
                first = pair.Value;
                break;
            }
            Mesh none = new Mesh();
            none.name = "ammo_none";
            none.bindposes = parts[first].bindposes;
            byRounds[0] = none;
            for (int i = 1; i <= maxRounds; i++)
            {
                int part;
                // Keys are looked up with two-digit padding, so 3 rounds reads "ammo_03"; a gap
                // reuses the slot below, and a missing ammo_01 falls back to the empty mesh.
                byRounds[i] = belt.TryGetValue(string.Format("ammo_{0:00}", i), out part) ? parts[part] : byRounds[i - 1];
            }
            int full;
            int fullPart = belt.TryGetValue("ammo_full", out full) ? full : first;
            byRounds[maxRounds + 1] = parts[fullPart];

            GameObject go = new GameObject("DeadlockMesh_ammo_belt");
            go.transform.SetParent(root.transform, false);
            SkinnedMeshRenderer renderer = go.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = byRounds[maxRounds + 1];
            renderer.bones = bones;
            renderer.rootBone = armature;
            renderer.updateWhenOffscreen = true;

            // The material comes from the full part's submesh entry, its index clamped into the
            // material array.
            KeyValuePair<int, int[]> sub = asset.Submeshes[fullPart];
            MaterialDef def = asset.Materials[Mathf.Clamp(sub.Key, 0, asset.Materials.Length - 1)];
            Material mat = ModelBuilder.MakeMaterial(asset, def);
            renderer.sharedMaterial = mat;

            AmmoBelt ammoBelt = root.AddComponent<AmmoBelt>();
            ammoBelt.Renderer = renderer;
            ammoBelt.ByRounds = byRounds;
            return new CharacterModel.RendererInfo
            {
                renderer = renderer,
                defaultMaterial = mat,
                defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                ignoreOverlays = false
            };
        }

        private void LateUpdate()
        {
            if (!Renderer || ByRounds == null)
            {
                return;
            }
            if (!body)
            {
                CharacterModel model = GetComponent<CharacterModel>();
                body = model ? model.body : null;
                if (body)
                {
                    rt = body.GetComponent<HeroRuntime>();
                    gun = Survivors.RowFor(body.skillLocator ? body.skillLocator.primary : null);
                }
            }
            // Default is the full mesh, shown whenever the runtime or skill row is missing or this
            // client lacks authority over the body.
            int last = ByRounds.Length - 1;
            int index = last;
            if (rt != null && gun != null && body.hasEffectiveAuthority)
            {
                int clip = (int)gun.ClipSize;
                // While reloading, the belt fills with reload progress, e.g. clip 6 at fraction
                // 0.5 rounds to 3; a negative Ammo counts as a full clip.
                int rounds = rt.Reloading
                    ? Mathf.RoundToInt(clip * rt.ReloadFraction)
                    : rt.Ammo < 0 ? clip : rt.Ammo;
                // With maxRounds 3 the last index is 4, so 4 or more rounds shows the full mesh
                // and 0 shows the empty one.
                index = rounds >= last ? last : Mathf.Clamp(rounds, 0, last);
            }
            if (index != shown)
            {
                shown = index;
                Renderer.sharedMesh = ByRounds[index];
            }
        }
    }
}
