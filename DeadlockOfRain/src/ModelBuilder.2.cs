using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using Mathf = UnityEngine.Mathf;
namespace DeadlockOfRain;

/// <summary>
/// Wraps an extracted bone hierarchy + meshes in an RoR2.CharacterModel. The result has a
/// ChildLocator naming the bones skills need (muzzles, head, chest, hands), a CharacterModel
/// listing every renderer, and outside of display models a HurtBoxGroup and a ragdoll.
/// </summary>
public static class ModelBuilder
{
    /// <summary>Material copied for every body material; falls back to the Standard shader
    /// when unset.</summary>
    public static Material Template;

    private static bool vcLogged;

    /// <summary>Scale applied to every hero model on top of the hero's own model scale.</summary>
    public static float GlobalScale = 0.75f;

    /// <summary>onlyMaterials is for offline screenshot tools: build only renderers whose material
    /// name contains the substring (e.g. "goo" isolates the goo pieces).</summary>
    public static GameObject Build(Sheets.HeroRow hero, bool forDisplay, string onlyMaterials = null)
    {
        var asset = DeadlockCache.LoadHero(hero.Id);
        if (asset == null) return null;

        var root = new GameObject("mdlDeadlock" + Survivors.CodeName(hero));
        root.transform.localScale = Vector3.one * GlobalScale * hero.ModelScale;
        var armature = new GameObject("Armature").transform;
        armature.SetParent(root.transform, false);

        var bones = new Transform[asset.Bones.Length];
        for (int i = 0; i < bones.Length; i++)
            bones[i] = new GameObject(asset.Bones[i].Name).transform;
        for (int i = 0; i < bones.Length; i++)
        {
            var def = asset.Bones[i];
            bones[i].SetParent(def.Parent >= 0 ? bones[def.Parent] : armature, false);
            bones[i].localPosition = def.Pos;
            bones[i].localRotation = def.Rot;
            bones[i].localScale = def.Scale;
        }

        var anims = Sheet.Anims(hero.Id);
        // Cloth roots ($cloth bones without a parent) would otherwise sit at the armature root.
        // Attach each to the nearest listed cloth parent so it follows the body; SetParent keeps
        // the imported pose as their rest pose.
        var clothParents = new List<Transform>();
        foreach (var name in anims.ClothParents)
        {
            var p = name == "none" ? null : Find(bones, name);
            if (p) clothParents.Add(p);
        }
        if (clothParents.Count > 0)
            for (int i = 0; i < bones.Length; i++)
                if (asset.Bones[i].Parent < 0 && asset.Bones[i].Name.StartsWith("$cloth"))
                {
                    Transform best = null; float bd = float.MaxValue;
                    foreach (var p in clothParents)
                    {
                        float d = (p.position - bones[i].position).sqrMagnitude;
                        if (d < bd) { bd = d; best = p; }
                    }
                    bones[i].SetParent(best, true);
                }

        var parts = asset.Parts;
        var rendererInfos = new List<CharacterModel.RendererInfo>();
        // Parts whose material name holds '@' go to AmmoBelt, keyed by the text after the '@'.
        var beltParts = new Dictionary<string, int>();

        for (int i = 0; i < parts.Length; i++)
        {
            var sub = asset.Submeshes[i];
            var def = asset.Materials[Mathf.Clamp(sub.Key, 0, asset.Materials.Length - 1)];
            if (def.Name != null && def.Name.Contains('@'))
            {
                if (onlyMaterials == null) beltParts[def.Name[(def.Name.IndexOf('@') + 1)..]] = i;
                continue;
            }
            if (onlyMaterials != null &&
                (def.Name == null || def.Name.IndexOf(onlyMaterials, StringComparison.OrdinalIgnoreCase) < 0))
                continue;
            // Goo and glass parts skinned to a single bone are handed to Vfx.GooPart instead of
            // the body renderer.
            if (Array.IndexOf(hero.GooMaterials, def.Name) >= 0 && GooPart(parts[i], bones, false))
                continue;
            if (Array.IndexOf(hero.GlassMaterials, def.Name) >= 0 && GooPart(parts[i], bones, true))
                continue;
            var go = new GameObject("DeadlockMesh_" + def.Name);
            go.transform.SetParent(root.transform, false);
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = parts[i];
            smr.bones = bones;
            smr.rootBone = armature;
            smr.updateWhenOffscreen = true;
            var mat = MakeMaterial(asset, def);
            smr.sharedMaterial = mat;
            smr.shadowCastingMode = ShadowCastingMode.On;
            rendererInfos.Add(new CharacterModel.RendererInfo
            {
                renderer = smr,
                defaultMaterial = mat,
                defaultShadowCastingMode = ShadowCastingMode.On,
                ignoreOverlays = false,
            });
        }

        if (beltParts.Count > 0)
            rendererInfos.Add(AmmoBelt.Build(root, asset, parts, beltParts, bones, armature));

        // Muzzle points (where tracers and effects spawn): the explicit muzzle tip first, then
        // the listed muzzle bones, then the hand bones as fallbacks.
        var locator = root.AddComponent<ChildLocator>();
        var pairs = new List<ChildLocator.NameTransformPair>();

        void Add(string name, string bone)
        {
            var b = Find(bones, bone);
            if (b) pairs.Add(new ChildLocator.NameTransformPair { name = name, transform = b });
        }

        if (anims.Muzzle != "none" && anims.MuzzleForward > 0)
        {
            var mb = Find(bones, anims.Muzzle);
            if (mb)
            {
                var tip = new GameObject("muzzle_tip").transform;
                tip.SetParent(mb, false);
                tip.localPosition = Vector3.forward * anims.MuzzleForward;
                pairs.Add(new ChildLocator.NameTransformPair { name = "MuzzleRight", transform = tip });
            }
        }
        if (anims.Muzzle != "none") Add("MuzzleRight", anims.Muzzle);
        if (anims.MuzzleLeft != "none") Add("MuzzleLeft", anims.MuzzleLeft);
        // Hand bones with the rig prefix; added last so an explicit muzzle entry always wins.
        string muzzleRoot = anims.RigPrefix == "none" ? "" : anims.RigPrefix;
        Add("MuzzleRight", muzzleRoot + "weapon_hand_R");
        Add("MuzzleRight", muzzleRoot + "hand_R");
        Add("MuzzleLeft", muzzleRoot + "weapon_hand_L");
        Add("MuzzleLeft", muzzleRoot + "hand_L");
        Add("Head", "head");
        Add("Chest", "spine_2");
        Add("Pelvis", "pelvis");
        Add("HandR", "hand_R");
        Add("HandL", "hand_L");
        AccessTools.Field(typeof(ChildLocator), "transformPairs").SetValue(locator, pairs.ToArray());

        SpringBones.Add(root, anims, hero.SourceHeight * GlobalScale * hero.ModelScale);

        var anim = root.AddComponent<DeadlockAnimator>();
        anim.Setup(hero.Id, asset, bones, armature);

        var model = root.AddComponent<CharacterModel>();
        model.baseRendererInfos = rendererInfos.ToArray();
        // Let the model pick up lights parented anywhere under it.
        model.autoPopulateLightInfos = true;

        if (!forDisplay)
        {
            // The box is built in source-height units; the root's scale brings it to size.
            var hbGo = new GameObject("HurtBox") { layer = LayerIndex.entityPrecise.intVal };
            hbGo.transform.SetParent(root.transform, false);
            float h = hero.SourceHeight;
            var col = hbGo.AddComponent<CapsuleCollider>();
            col.direction = 1;
            col.height = h;
            col.radius = 0.3f * h * hero.WidthScale / hero.HeightScale;
            col.center = new Vector3(0, h * 0.5f, 0);
            var hb = hbGo.AddComponent<HurtBox>();
            hb.isBullseye = true;
            hb.isSniperTarget = false;
            hb.damageModifier = HurtBox.DamageModifier.Normal;

            // A second hurtbox on the head bone serves as the sniper target.
            var headGo = new GameObject("HeadHurtBox") { layer = LayerIndex.entityPrecise.intVal };
            var head = Find(bones, "head");
            headGo.transform.SetParent(head ? head : root.transform, false);
            headGo.AddComponent<SphereCollider>().radius = 0.18f;
            var hHb = headGo.AddComponent<HurtBox>();
            hHb.isSniperTarget = true;
            var group = root.AddComponent<HurtBoxGroup>();
            group.hurtBoxes = new[] { hb, hHb };
            group.mainHurtBox = hb;
            group.bullseyeCount = 1;
            hb.hurtBoxGroup = group; hb.indexInGroup = 0;
            hHb.hurtBoxGroup = group; hHb.indexInGroup = 1;
            BuildRagdoll(root, bones, anims, anim);
        }

        return root;
    }

    private static void BuildRagdoll(GameObject root, Transform[] bones, Sheets.AnimRow anims,
        DeadlockAnimator anim)
    {
        var ragdollBones = new List<Transform>();
        foreach (var n in anims.RagdollBones)
        {
            var t = n == "none" ? null : Find(bones, n);
            if (t) ragdollBones.Add(t);
            else if (n != "none") Log.Warn("ragdoll: no bone " + n);
        }
        if (ragdollBones.Count < 2) return;

        // Each ragdoll bone's nearest ancestor that is itself a ragdoll bone.
        var parentOf = new Dictionary<Transform, Transform>();
        foreach (var b in ragdollBones)
        {
            for (Transform t = b.parent; t; t = t.parent)
                if (ragdollBones.Contains(t)) { parentOf[b] = t; break; }
        }
        // Each piece's collider runs from the bone towards its ragdoll child, or failing that its
        // farthest child. Pieces much shorter than their parent point away from the parent
        // instead, at 60% of the parent's length.
        var localLength = new Dictionary<Transform, float>();
        foreach (var b in ragdollBones)
        {
            Transform child = null;
            foreach (var c in ragdollBones)
                if (parentOf.TryGetValue(c, out var pp) && pp == b) { child = c; break; }
            if (!child)
            {
                float far = 0;
                foreach (Transform c in b)
                {
                    float d = (c.position - b.position).sqrMagnitude;
                    if (d > far) { far = d; child = c; }
                }
            }
            Vector3 to = child ? b.InverseTransformPoint(child.position) : Vector3.zero;
            float parentLen = parentOf.TryGetValue(b, out var par) && localLength.TryGetValue(par, out var pl) ? pl : to.magnitude;
            if (to.magnitude < 0.3f * parentLen)
                to = (par ? b.InverseTransformDirection(b.position - par.position).normalized
                          : Vector3.up) * parentLen * 0.6f;
            localLength[b] = to.magnitude;
            b.gameObject.layer = LayerIndex.ragdoll.intVal;
            var rb = b.gameObject.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.mass = 5f;
            var col = b.gameObject.AddComponent<CapsuleCollider>();
            int axis = Mathf.Abs(to.x) > Mathf.Abs(to.y) ? (Mathf.Abs(to.x) > Mathf.Abs(to.z) ? 0 : 2)
                                                         : (Mathf.Abs(to.y) > Mathf.Abs(to.z) ? 1 : 2);
            col.direction = axis;
            col.center = to * 0.5f;
            col.radius = Mathf.Max(0.01f, anims.RagdollThickness * to.magnitude);
            col.height = to.magnitude + col.radius;
            col.enabled = false; // switched on at death
        }

        // Each piece joins its ragdoll parent with fixed twist and swing limits.
        foreach (var b in ragdollBones)
        {
            if (!parentOf.TryGetValue(b, out var p)) continue;
            var j = b.gameObject.AddComponent<CharacterJoint>();
            j.connectedBody = p.GetComponent<Rigidbody>();
            j.enableProjection = true;
            j.lowTwistLimit = new SoftJointLimit { limit = -30f };
            j.highTwistLimit = new SoftJointLimit { limit = 30f };
            j.swing1Limit = new SoftJointLimit { limit = 50f };
            j.swing2Limit = new SoftJointLimit { limit = 40f };
        }
        var ragdoll = root.AddComponent<RagdollController>();
        ragdoll.bones = ragdollBones.ToArray();
        ragdoll.componentsToDisableOnRagdoll = new MonoBehaviour[] { anim };
    }

    public static Transform Find(Transform[] bones, string name)
    {
        foreach (var b in bones) if (b.name == name) return b;
        return null;
    }

    /// <summary>A mesh part whose skinning is one rigid bone is baked into bone-local space and
    /// handed to Vfx.GooPart for that bone. False leaves the part on the normal body
    /// skinning.</summary>
    private static bool GooPart(Mesh part, Transform[] bones, bool glass)
    {
        try
        {
            var bw = part.boneWeights;
            var bp = part.bindposes;
            if (bw.Length == 0 || bp.Length != bones.Length) return false;
            int b = bw[0].boneIndex0;
            foreach (var v in bw) if (v.boneIndex0 != b || v.weight0 < 0.99f) return false;
            if (b < 0 || b >= bones.Length) return false;
            Matrix4x4 m = bp[b];
            var verts = part.vertices;
            var nrm = part.normals;
            for (int i = 0; i < verts.Length; i++)
            {
                verts[i] = m.MultiplyPoint3x4(verts[i]);
                if (i < nrm.Length) nrm[i] = m.MultiplyVector(nrm[i]).normalized;
            }
            var baked = new Mesh { name = part.name + "_goo" };
            baked.indexFormat = part.indexFormat;
            baked.vertices = verts;
            if (nrm.Length == verts.Length)
                baked.normals = nrm;
            else baked.RecalculateNormals();
            baked.triangles = part.triangles;
            baked.RecalculateBounds();
            return Vfx.GooPart(bones[b], baked, glass);
        }
        catch (Exception ex) { Log.Warn("goo part " + part.name + ": " + ex.Message); return false; }
    }

    internal static Material MakeMaterial(HeroAsset asset, MaterialDef def)
    {
        // The template's shader may carry keywords we don't want, so those get switched off
        // explicitly.
        var mat = Template
            ? new Material(Template)
            : new Material(Shader.Find("Standard"));
        mat.name = "matDeadlock_" + def.Name;
        foreach (string k in mat.shaderKeywords)
        {
            if (k.Contains("LIMB") || k.Contains("SPLATMAP") || k.Contains("FLOWMAP") ||
                k.Contains("VERTEX") || k.Contains("FORCE_SPEC") || k.Contains("SKIN"))
                mat.DisableKeyword(k);
        }

        var diffuse = asset.Texture(def.Albedo, false);
        if (diffuse)
        {
            mat.mainTexture = diffuse;
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", diffuse);
        }
        if (mat.HasProperty("_LimbRemovalOn")) mat.SetFloat("_LimbRemovalOn", 0f);
        mat.DisableKeyword("LIMBREMOVAL");
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", def.Color);
        if (mat.HasProperty("_NormalTex")) mat.SetTexture("_NormalTex", null);
        if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", null);
        // No emission.
        if (mat.HasProperty("_EmTex")) mat.SetTexture("_EmTex", null);
        if (mat.HasProperty("_EmPower")) mat.SetFloat("_EmPower", 0f);
        // Vertex-coloured materials switch the shader's vertex colour path on; the shader in use
        // is logged once.
        if (def.VertexColor)
        {
            if (mat.HasProperty("_ColorsOn")) mat.SetFloat("_ColorsOn", 1f);
            mat.EnableKeyword("VERTEXCOLOR");
            if (!vcLogged)
            {
                vcLogged = true;
                Log.Info("vertex colours: shader " + mat.shader.name + ", _ColorsOn " +
                    (mat.HasProperty("_ColorsOn") ? "yes" : "no"));
            }
        }
        if (mat.HasProperty("_FresnelMask")) mat.SetTexture("_FresnelMask", null);
        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.2f);
        if (def.AlphaMode != 0)
        {
            if (mat.HasProperty("_EnableCutout")) mat.SetFloat("_EnableCutout", 1f);
            mat.EnableKeyword("CUTOUT");
            if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0);
        }
        else
        {
            if (mat.HasProperty("_EnableCutout")) mat.SetFloat("_EnableCutout", 0f);
            mat.DisableKeyword("CUTOUT");
        }
        return mat;
    }
}
