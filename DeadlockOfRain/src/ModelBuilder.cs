using DeadlockOfRain.Sheets;
using HarmonyLib;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DeadlockOfRain;

public static class ModelBuilder
{
    /// <summary>Scale from source units to the game, applied to the model root together with the hero's own scale.</summary>
    public static float GlobalScale = 0.75f;
    public static Material Template;
    private static bool vcLogged;

    /// <summary>Joins the cloth bones into chains from their bind positions alone. Each cloth bone below
    /// the height limit hangs from the closest cloth bone 3 to 40 cm above it and within 15 cm sideways.
    /// Returns the names of the chain tops that were formed.</summary>
    private static List<string> ChainCloth(HeroAsset asset, Transform[] bones, Transform root, float height)
    {
        // Positions in the model root's own space, so the root's scale does not enter and the
        // height limits are in source units.
        Vector3 P(int u) => root.InverseTransformPoint(bones[u].position);
        var cloth = new List<int>();
        for (int b = 0; b < bones.Length; b++)
            if (asset.Bones[b].Name.StartsWith("$cloth")) cloth.Add(b);
        var under = new HashSet<int>();
        foreach (int a in cloth)
        {
            Vector3 pa = P(a);
            // The height limit is measured in the same root space, so 0.9 means 0.9 source units
            // above the root.
            if (pa.y >= height) continue; // above the limit; left as it is
            int best = -1;
            float bestCost = float.MaxValue;
            foreach (int c in cloth)
            {
                if (c == a) continue;
                Vector3 pc = P(c);
                float dy = pc.y - pa.y;
                // only cloth bones a little above this one qualify
                if (dy < 0.03f || dy > 0.4f) continue;
                // Worked cost: 10 cm sideways and 20 cm up gives 0.10 + 0.2 * 0.3 = 0.16, which
                // beats 12 cm sideways and 5 cm up at 0.135 only if lower.
                float dh = new Vector2(pc.x - pa.x, pc.z - pa.z).magnitude;
                // sideways distance counts fully, height only lightly
                float cost = dh + dy * 0.3f;
                if (dh < 0.15f && cost < bestCost) { bestCost = cost; best = c; }
            }
            // A candidate already under this bone would close a loop in the hierarchy, so the bone
            // is left where it is.
            if (best < 0 || bones[best].IsChildOf(bones[a])) continue;
            // World position is kept so the bind pose does not move.
            bones[a].SetParent(bones[best], true);
            // Only bones that took a cloth child are candidates for chain tops.
            under.Add(best);
        }
        var heads = new List<string>();
        // A chain top is a parent whose own parent is not a cloth bone; a bone hung under another
        // cloth bone is not a top.
        foreach (int h in under)
            if (bones[h].parent == null || !bones[h].parent.name.StartsWith("$cloth"))
                heads.Add(bones[h].name);
        return heads;
    }

    private struct Locators
    {
        public Transform[] bones;
        public List<ChildLocator.NameTransformPair> pairs;

        /// <summary>
        /// Nothing is added when the bone is missing, and one name may gather several pairs, in the
        /// order of the calls.
        /// </summary>
        public void Locator(string name, string bone)
        {
            var t = Find(bones, bone);
            if (t) pairs.Add(new ChildLocator.NameTransformPair { name = name, transform = t });
        }
    }

    public static GameObject Build(HeroRow hero, bool forDisplay, string onlyMaterials = null)
    {
        var asset = DeadlockCache.LoadHero(hero.Id);
        if (asset == null) return null;

        var root = new GameObject("mdlDeadlock" + Survivors.CodeName(hero));
        root.transform.localScale = Vector3.one * GlobalScale * hero.ModelScale;
        var renderRoot = new GameObject("Armature").transform;
        renderRoot.SetParent(root.transform, false);

        var ctx = new Locators();
        // All bones are created first so a parent index may point at a bone later in the list.
        ctx.bones = new Transform[asset.Bones.Length];
        for (int i = 0; i < ctx.bones.Length; i++)
            ctx.bones[i] = new GameObject(asset.Bones[i].Name).transform;
        for (int i = 0; i < ctx.bones.Length; i++)
        {
            var d = asset.Bones[i];
            // A negative parent index puts the bone directly under the armature; the asset's
            // values are local to that parent.
            ctx.bones[i].SetParent(d.Parent >= 0 ? ctx.bones[d.Parent] : renderRoot, false);
            ctx.bones[i].localPosition = d.Pos;
            ctx.bones[i].localRotation = d.Rot;
            ctx.bones[i].localScale = d.Scale;
        }

        var anims = Sheet.Anims(hero.Id);

        // Give the root-level cloth bones the nearest listed socket as parent so the spring bones drag them along.
        var sockets = new List<Transform>();
        foreach (var name in anims.ClothParents)
        {
            // "none" stands for an empty slot in the sheet list.
            var t = name == "none" ? null : Find(ctx.bones, name);
            if (t) sockets.Add(t);
        }
        if (sockets.Count > 0)
        {
            for (int i = 0; i < ctx.bones.Length; i++)
            {
                // Only cloth bones with no parent in the asset are moved; cloth bones already
                // inside the hierarchy stay put.
                if (asset.Bones[i].Parent >= 0 || !asset.Bones[i].Name.StartsWith("$cloth")) continue;
                Transform best = null;
                float bd = float.MaxValue;
                foreach (var s in sockets)
                {
                    float d = (s.position - ctx.bones[i].position).sqrMagnitude;
                    if (d < bd) { bd = d; best = s; }
                }
                // Distances compare world positions, and the parent is changed with the world
                // position kept.
                ctx.bones[i].SetParent(best, true);
            }
        }
        // Join the cloth bones into chains by height so each swings as a whole.
        var orphans = anims.ClothChains > 0f
            ? ChainCloth(asset, ctx.bones, root.transform, anims.ClothChains)
            : null;

        asset.AtlasVertexColors = true;

        var parts = asset.Parts;
        var infos = new List<RoR2.CharacterModel.RendererInfo>();
        var ammoParts = new Dictionary<string, int>();
        for (int i = 0; i < parts.Length; i++)
        {
            // A submesh key outside the material list is pinned to the first or last material.
            var matDef = asset.Materials[Mathf.Clamp(asset.Submeshes[i].Key, 0, asset.Materials.Length - 1)];
            // A material named with '@' is an ammo part, keyed by the text after the '@'.
            if (matDef.Name != null && matDef.Name.Contains('@'))
            {
                // When one key appears twice, the later part wins; with onlyMaterials set, ammo
                // parts are dropped entirely.
                if (onlyMaterials == null) ammoParts[matDef.Name.Substring(matDef.Name.IndexOf('@') + 1)] = i;
                continue;
            }
            // With onlyMaterials set, only the matching materials are drawn.
            if (onlyMaterials != null && (matDef.Name == null || matDef.Name.IndexOf(onlyMaterials, StringComparison.OrdinalIgnoreCase) < 0)) continue;

            // Goo and glass materials become rigid effect parts where the mesh allows it.
            if (Array.IndexOf(hero.GooMaterials, matDef.Name) >= 0 && GooPart(parts[i], ctx.bones, false)) continue;
            if (Array.IndexOf(hero.GlassMaterials, matDef.Name) >= 0 && GooPart(parts[i], ctx.bones, true)) continue;

            var partGo = new GameObject("DeadlockMesh_" + matDef.Name);
            partGo.transform.SetParent(root.transform, false);
            var smr = partGo.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = parts[i];
            // Every part shares the full bone array, so mesh bone indices must follow the asset's
            // bone order.
            smr.bones = ctx.bones;
            smr.rootBone = renderRoot;
            // Bounds follow the moved and reparented bones, so parts are not culled by stale
            // bounds.
            smr.updateWhenOffscreen = true;

            var mat = MakeMaterial(asset, matDef, hero: true);
            // Tinted materials draw flat in the configured colour and gloss.
            if (hero.TintColor != "none" && Array.IndexOf(hero.TintMaterials, matDef.Name) >= 0)
            {
                // A white texture lets _Color alone set the part's colour.
                mat.mainTexture = Texture2D.whiteTexture;
                if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", Texture2D.whiteTexture);
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", Sheet.Color(hero.TintColor));
                if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", hero.TintGloss);
                if (mat.HasProperty("_SpecularStrength")) mat.SetFloat("_SpecularStrength", hero.TintGloss);
                Log.Info($"{hero.Id}: {matDef.Name} drawn in {hero.TintColor}, gloss {hero.TintGloss}");
            }
            smr.sharedMaterial = mat;
            smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

            infos.Add(new RoR2.CharacterModel.RendererInfo
            {
                renderer = smr,
                defaultMaterial = mat,
                defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                ignoreOverlays = false,
            });
        }

        // The ammo parts are built together as one belt.
        if (ammoParts.Count > 0) infos.Add(AmmoBelt.Build(root, asset, parts, ammoParts, ctx.bones, renderRoot));

        var cl = root.AddComponent<ChildLocator>();
        ctx.pairs = new List<ChildLocator.NameTransformPair>();
        // A tip needs a positive forward offset; it is added before the plain muzzle bone so it
        // comes first under MuzzleRight.
        if (anims.Muzzle != "none" && anims.MuzzleForward > 0f)
        {
            // A tip ahead of the muzzle bone takes MuzzleRight first.
            var hand = Find(ctx.bones, anims.Muzzle);
            if (hand)
            {
                var tip = new GameObject("muzzle_tip").transform;
                tip.SetParent(hand, false);
                tip.localPosition = Vector3.forward * anims.MuzzleForward;
                ctx.pairs.Add(new ChildLocator.NameTransformPair { name = "MuzzleRight", transform = tip });
            }
        }
        if (anims.Muzzle != "none") ctx.Locator("MuzzleRight", anims.Muzzle);
        if (anims.MuzzleLeft != "none") ctx.Locator("MuzzleLeft", anims.MuzzleLeft);
        string rig = anims.RigPrefix == "none" ? "" : anims.RigPrefix;
        // These fallbacks come after the sheet's own muzzle bones under the same names.
        ctx.Locator("MuzzleRight", rig + "weapon_hand_R");
        ctx.Locator("MuzzleRight", rig + "hand_R");
        ctx.Locator("MuzzleLeft", rig + "weapon_hand_L");
        ctx.Locator("MuzzleLeft", rig + "hand_L");
        // Head and chest fall back to the rig-prefixed bones where the plain ones are missing.
        bool rigHead = Find(ctx.bones, "head") || rig == "";
        ctx.Locator("Head", rigHead ? "head" : rig + "head");
        bool rigChest = Find(ctx.bones, "spine_2") || rig == "";
        ctx.Locator("Chest", rigChest ? "spine_2" : rig + "spine_2");
        ctx.Locator("Pelvis", "pelvis");
        ctx.Locator("HandR", "hand_R");
        ctx.Locator("HandL", "hand_L");
        // The pairs go in once, after all are gathered; pairs added to the list later would not
        // reach the component.
        AccessTools.Field(typeof(ChildLocator), "transformPairs")
            .SetValue(cl, ctx.pairs.ToArray());

        // Spring height in game units, e.g. 2.0 * 0.75 * 1.2 = 1.8.
        var springs = SpringBones.Add(root, anims, hero.SourceHeight * GlobalScale * hero.ModelScale);
        if (orphans != null && orphans.Count > 0)
        {
            // Where the sheet wired no spring chain at all, the cloth chains get their own.
            if (!springs)
            {
                springs = root.AddComponent<SpringBones>();
                springs.Roots = Array.Empty<string>();
                springs.Stiffness = anims.SpringStiffness;
                springs.Damping = anims.SpringDamping;
                springs.Gravity = anims.SpringGravity;
                springs.Height = hero.SourceHeight * GlobalScale * hero.ModelScale;
            }
            // "none" placeholders are dropped before the chain tops are appended.
            springs.Roots = springs.Roots.Where(r => r != "none").Concat(orphans).ToArray();
        }

        var animator = root.AddComponent<DeadlockAnimator>();
        animator.Setup(hero.Id, asset, ctx.bones, renderRoot);

        var model = root.AddComponent<RoR2.CharacterModel>();
        model.baseRendererInfos = infos.ToArray();
        model.autoPopulateLightInfos = true;

        // Hit boxes only for the live body; display models never take damage.
        if (forDisplay) return root;

        // --- HurtBox (the main, bullseye hurt box over the whole body) ---
        var hurtGo = new GameObject("HurtBox") { layer = LayerIndex.entityPrecise.intVal };
        hurtGo.transform.SetParent(root.transform, false);
        // Source units, since the hurt box sits under the scaled root.
        float bodyH = hero.SourceHeight;
        var col = hurtGo.AddComponent<CapsuleCollider>();
        col.direction = 1; // y
        col.height = bodyH;
        // Worked: height 2, WidthScale 1.2, HeightScale 1 gives radius 0.72.
        col.radius = 0.3f * bodyH * hero.WidthScale / hero.HeightScale;
        // Centred at half height so the capsule stands on the root origin.
        col.center = new Vector3(0f, bodyH * 0.5f, 0f);
        var hc = hurtGo.AddComponent<HurtBox>();
        hc.isBullseye = true;
        hc.isSniperTarget = false;
        hc.damageModifier = HurtBox.DamageModifier.Normal;

        // Extra target on the head, sniper-only (non-bullseye, sniperTarget=true)
        var headGo = new GameObject("HeadHurtBox") { layer = LayerIndex.entityPrecise.intVal };
        var headBone = Find(ctx.bones, "head");
        if (!headBone && anims.RigPrefix != "none") headBone = Find(ctx.bones, anims.RigPrefix + "head");
        // On the head bone when there is one, else on the model root.
        headGo.transform.SetParent(headBone ? headBone : root.transform, false);
        var hs = headGo.AddComponent<SphereCollider>();
        // In the head bone's local units, so the bone chain's scale applies.
        hs.radius = 0.18f;
        var hh = headGo.AddComponent<HurtBox>();
        hh.isSniperTarget = true;

        var group = root.AddComponent<HurtBoxGroup>();
        group.hurtBoxes = new[] { hc, hh };
        group.mainHurtBox = hc;
        // Only the main box is a bullseye; the indices match the order in hurtBoxes.
        group.bullseyeCount = 1;
        hc.hurtBoxGroup = group; hc.indexInGroup = 0;
        hh.hurtBoxGroup = group; hh.indexInGroup = 1;

        BuildRagdoll(root, ctx.bones, anims, animator);
        return root;
    }

    /// <summary>Ragdoll from the sheet's listed bones: kinematic bodies with disabled capsules, each jointed
    /// to its nearest listed ancestor. Twist limits ±30 degrees, swing limits 50 and 40.</summary>
    private static void BuildRagdoll(GameObject root, Transform[] bones, AnimRow anims, DeadlockAnimator anim)
    {
        var segs = new List<Transform>();
        foreach (var name in anims.RagdollBones)
        {
            var t = name == "none" ? null : Find(bones, name);
            if (t) segs.Add(t);
            else if (name != "none") Log.Warn("ragdoll: no bone " + name);
        }
        // Fewer than two segments cannot form a joint, so no ragdoll is built.
        if (segs.Count < 2) return;

        // Parent segment = nearest ancestor that is also a segment.
        var parent = new Dictionary<Transform, Transform>();
        foreach (var s in segs)
        {
            // Segments with no segment ancestor become roots and get no joint.
            for (var p = s.parent; p; p = p.parent)
                if (segs.Contains(p)) { parent[s] = p; break; }
        }

        // A segment points at its child segment, else at its farthest child bone. One shorter than 0.3 of its
        // parent segment's length instead takes 0.6 of that length, pointing away from the parent.
        var length = new Dictionary<Transform, float>();
        foreach (var s in segs)
        {
            Transform child = null;
            foreach (var c in segs)
                if (parent.TryGetValue(c, out var pp) && pp == s) { child = c; break; }
            if (!child)
            {
                float best = 0f;
                foreach (Transform c in s)
                {
                    float d = (c.position - s.position).sqrMagnitude;
                    if (d > best) { best = d; child = c; }
                }
            }
            var dir = child != null ? s.InverseTransformPoint(child.position) : Vector3.zero;
            // A parent's length is used only when the parent was handled earlier in the list, so
            // the sheet order matters.
            length[s] = parent.TryGetValue(s, out var par) && length.TryGetValue(par, out var pl) ? pl : dir.magnitude;
            // Worked: parent length 0.4, own reach 0.1 < 0.12, so it becomes 0.24 pointing away
            // from the parent. A root segment with no child bone keeps length zero.
            if (dir.magnitude < 0.3f * length[s])
                dir = (parent.TryGetValue(s, out var p2) ? s.InverseTransformDirection(s.position - p2.position).normalized : Vector3.up)
                      * length[s] * 0.6f;
            length[s] = dir.magnitude;

            s.gameObject.layer = LayerIndex.ragdoll.intVal;
            var rb = s.gameObject.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.mass = 5f;
            var col = s.gameObject.AddComponent<CapsuleCollider>();
            // The capsule runs along the largest axis of dir; ties go to z.
            col.direction = Mathf.Abs(dir.x) > Mathf.Abs(dir.y) ? (Mathf.Abs(dir.x) > Mathf.Abs(dir.z) ? 0 : 2)
                         : (Mathf.Abs(dir.y) > Mathf.Abs(dir.z) ? 1 : 2);
            col.center = dir * 0.5f;
            col.radius = Mathf.Max(0.01f, anims.RagdollThickness * dir.magnitude);
            // Height covers the length plus one radius.
            col.height = dir.magnitude + col.radius;
            col.enabled = false;
        }
        foreach (var s in segs)
        {
            if (!parent.TryGetValue(s, out var p)) continue;
            var j = s.gameObject.AddComponent<CharacterJoint>();
            j.connectedBody = p.GetComponent<Rigidbody>();
            // Each joint links to the parent's body, which the loop above always added.
            j.enableProjection = true;
            j.lowTwistLimit = new SoftJointLimit { limit = -30f };
            j.highTwistLimit = new SoftJointLimit { limit = 30f };
            j.swing1Limit = new SoftJointLimit { limit = 50f };
            j.swing2Limit = new SoftJointLimit { limit = 40f };
        }

        var rag = root.AddComponent<RagdollController>();
        rag.bones = segs.ToArray();
        rag.componentsToDisableOnRagdoll = new MonoBehaviour[] { anim };
    }

    // ================================================================ helpers

    public static Transform Find(Transform[] bones, string name)
    {
        foreach (var t in bones)
            if (t.name == name) return t;
        return null;
    }

    /// <summary>A part skinned wholly to one bone is baked into that bone's space and handed to the
    /// effects as a rigid goo or glass piece. False leaves it to draw as an ordinary part.</summary>
    private static bool GooPart(Mesh part, Transform[] bones, bool glass)
    {
        try
        {
            var weights = part.boneWeights;
            var bindposes = part.bindposes;
            // Bind poses must line up one to one with the bones, or the bone index would point at
            // the wrong bone.
            if (weights.Length == 0 || bindposes.Length != bones.Length) return false;
            int bone = weights[0].boneIndex0;
            foreach (var w in weights)
                if (w.boneIndex0 != bone || w.weight0 < 0.99f) return false;
            if (bone < 0 || bone >= bones.Length) return false;

            var bind = bindposes[bone];
            var verts = part.vertices;
            var normals = part.normals;
            for (int v = 0; v < verts.Length; v++)
            {
                // The bind pose moves vertices into the bone's space, so the mesh can ride the
                // bone rigidly.
                verts[v] = bind.MultiplyPoint3x4(verts[v]);
                if (v < normals.Length) normals[v] = bind.MultiplyVector(normals[v]).normalized;
            }
            var mesh = new Mesh { name = part.name + "_goo" };
            // The index format is set before the vertices so meshes past 65535 vertices still fit.
            mesh.indexFormat = part.indexFormat;
            mesh.vertices = verts;
            if (normals.Length == verts.Length) mesh.normals = normals;
            else mesh.RecalculateNormals();
            mesh.triangles = part.triangles;
            mesh.RecalculateBounds();
            return Vfx.GooPart(bones[bone], mesh, glass);
        }
        catch (Exception e)
        {
            Log.Warn("goo part " + part.name + ": " + e.Message);
            return false;
        }
    }

    internal static Material MakeMaterial(HeroAsset asset, MaterialDef def, bool hero = false)
    {
        Material mat = Template != null
            ? new Material(Template)
            : new Material(Shader.Find("Standard"));
        mat.name = "matDeadlock_" + def.Name;

        // The template's limb, splat/flow map, vertex colour, forced spec and skin keywords are switched off.
        foreach (var kw in mat.shaderKeywords)
            if (kw.Contains("LIMB") || kw.Contains("SPLATMAP") || kw.Contains("FLOWMAP")
                || kw.Contains("VERTEX") || kw.Contains("FORCE_SPEC") || kw.Contains("SKIN"))
                mat.DisableKeyword(kw);

        Texture2D albedoTex = asset.Texture(def.Albedo, false);
        bool painted = false;

        // Hero vertex colours are painted into an atlas texture where the asset can do so.
        Texture2D recoloured = (hero && def.VertexColor) ? asset.VertexColorAtlas(def) : null;
        if (recoloured != null)
        {
            albedoTex = recoloured;
            painted = true;
            Log.Info($"vertex colours of {def.Name} painted into a {recoloured.width} px texture, one square per triangle");
        }
        if (albedoTex != null)
        {
            mat.mainTexture = albedoTex;
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", albedoTex);
        }

        if (mat.HasProperty("_LimbRemovalOn")) mat.SetFloat("_LimbRemovalOn", 0f);
        mat.DisableKeyword("LIMBREMOVAL");

        if (mat.HasProperty("_Color")) mat.SetColor("_Color", def.Color);
        if (mat.HasProperty("_NormalTex")) mat.SetTexture("_NormalTex", null);
        if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", null);
        if (mat.HasProperty("_EmTex")) mat.SetTexture("_EmTex", null);
        if (mat.HasProperty("_EmPower")) mat.SetFloat("_EmPower", 0f);

        if (def.VertexColor && !painted)
        {
            if (mat.HasProperty("_ColorsOn")) mat.SetFloat("_ColorsOn", 1f);
            mat.EnableKeyword("VERTEXCOLOR");
            // The shader report is logged only once per process.
            if (!vcLogged)
            {
                vcLogged = true;
                Log.Info($"vertex colours: shader {mat.shader.name}, _ColorsOn {(mat.HasProperty("_ColorsOn") ? "yes" : "no")}");
            }
        }
        // No fresnel mask and a low, even gloss.
        if (mat.HasProperty("_FresnelMask")) mat.SetTexture("_FresnelMask", (Texture2D)null);
        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.2f);
        if (def.AlphaMode != 0)
        {
            if (mat.HasProperty("_EnableCutout")) mat.SetFloat("_EnableCutout", 1f);
            mat.EnableKeyword("CUTOUT");
            // A _Cull of 0 draws both faces of cutout parts.
            if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f);
        }
        else
        {
            if (mat.HasProperty("_EnableCutout")) mat.SetFloat("_EnableCutout", 0f);
            mat.DisableKeyword("CUTOUT");
        }
        return mat;
    }
}
