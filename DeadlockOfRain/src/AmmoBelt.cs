using System.Collections.Generic;
using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace DeadlockOfRain
{
    // Shows the ammo belt with as many rounds as are left in the primary's clip,
    // by swapping between one mesh per round count.
    public sealed class AmmoBelt : MonoBehaviour
    {
        public SkinnedMeshRenderer Renderer;
        public Mesh[] ByRounds;
        RoR2.CharacterBody body;
        HeroRuntime rt;
        SkillRow gun;                // resolved with the body, per Survivors.RowFor
        int shown = -1;

        public static RoR2.CharacterModel.RendererInfo Build(GameObject root, HeroAsset asset,
            Mesh[] parts, Dictionary<string, int> belt, Transform[] bones, Transform armature)
        {
            // ammo_NN parts give the belt per round count; a missing count reuses the one below it
            int top = 0;
            // top is the highest N among ammo_N keys. Lookups below use two-digit names, so counts
            // under 10 must be named like ammo_03.
            foreach (var k in belt.Keys)
            {
                int n;
                if (k.StartsWith("ammo_") && int.TryParse(k.Substring(5), out n)) top = Mathf.Max(top, n);
            }
            // Index 0 is empty, 1 to top hold the counts, and top+1 is full. With ammo_01, ammo_03
            // and ammo_full the array is [none, 01, 01, 03, full].
            var byRounds = new Mesh[top + 2];
            int firstIdx = -1;
            // belt must not be empty. Its first entry supplies bindposes and stands in when there
            // is no ammo_full.
            foreach (var kv in belt) { firstIdx = kv.Value; break; }
            // The empty mesh carries the belt parts' bindposes to go with the same bones array.
            var empty = new Mesh { name = "ammo_none", bindposes = parts[firstIdx].bindposes };
            byRounds[0] = empty; // no rounds left
            for (int n = 1; n <= top; n++)
                byRounds[n] = belt.TryGetValue("ammo_" + n.ToString("00"), out var idx) ? parts[idx] : byRounds[n - 1];
            int fullIdx = belt.TryGetValue("ammo_full", out int f) ? f : firstIdx;
            byRounds[top + 1] = parts[fullIdx];

            var go = new GameObject("DeadlockMesh_ammo_belt");
            go.transform.SetParent(root.transform, false);
            var sk = go.AddComponent<SkinnedMeshRenderer>();
            sk.sharedMesh = byRounds[top + 1]; // full
            sk.bones = bones;
            sk.rootBone = armature;
            sk.updateWhenOffscreen = true;
            // Every round count draws with the full belt's material.
            var sub = asset.Submeshes[fullIdx];
            var mat = asset.Materials[Mathf.Clamp(sub.Key, 0, asset.Materials.Length - 1)];
            var material = ModelBuilder.MakeMaterial(asset, mat, false);
            sk.sharedMaterial = material;

            var belt2 = root.AddComponent<AmmoBelt>();
            belt2.Renderer = sk;
            belt2.ByRounds = byRounds;
            return new RoR2.CharacterModel.RendererInfo
            {
                renderer = sk,
                defaultMaterial = material,
                defaultShadowCastingMode = ShadowCastingMode.On,
                ignoreOverlays = false
            };
        }

        // The body is found lazily from the CharacterModel; only a body with authority
        // shows its own ammo, any other shows the full belt.
        void LateUpdate()
        {
            if (!Renderer || ByRounds == null) return;
            if (!body)
            {
                var cm = GetComponent<CharacterModel>();
                body = cm ? cm.body : null;
                // rt and gun are looked up once, when the body is first found.
                if (body) { rt = body.GetComponent<HeroRuntime>(); gun = Survivors.RowFor(body.skillLocator ? body.skillLocator.primary : null); }
            }
            // span is the full belt's index, and it is shown by default.
            int span = ByRounds.Length - 1, show = span;
            if (rt != null && gun != null && body.hasEffectiveAuthority)
            {
                int clip = (int)gun.ClipSize;
                // Mid-reload the belt fills with the reload: a clip of 12 at fraction 0.5 shows 6.
                // A negative Ammo counts as a full clip.
                int current = rt.Reloading ? Mathf.RoundToInt(clip * rt.ReloadFraction)
                            : rt.Ammo < 0 ? clip : rt.Ammo;
                // Counts at or above span show the full belt. With top 3 and a clip of 10,
                // anything from 4 to 10 rounds shows it.
                show = current >= span ? span : Mathf.Clamp(current, 0, span);
            }
            // The mesh is only reassigned when the count changes.
            if (show == shown) return;
            shown = show;
            Renderer.sharedMesh = ByRounds[show];
        }
    }
}
