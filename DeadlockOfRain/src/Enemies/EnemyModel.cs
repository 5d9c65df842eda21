/*
 * Builds an enemy's prefab model from its sheet row. The root is scaled by the global scale times
 * the row's size multiplier, with one child per look model id, each carrying its own bone
 * hierarchy, skinned meshes, health-stage parts, locator pairs and EnemyAnimator. Only the first
 * built look starts active. Build gathers every look's renderers into one CharacterModel and adds
 * an EnemyLook to switch between them. It then adds one capsule hurtbox and, when reach is
 * positive, a forward melee hitbox. Tints and the "@" material suffix let the sheet recolour a
 * look and tie meshes to health stages.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using HarmonyLib;
using RoR2;
using RoR2.HudOverlay;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace DeadlockOfRain.Enemies;

/// <summary>
/// Build the enemy's prefab model: one child per look with its own Armature (Deadlock's
/// models each have one), wired the way CharacterModel expects.
/// </summary>
public static class EnemyModel
{
    public const string MeleeHitBoxGroup = "TrooperMelee";

    /// <summary>
    /// E.g. a global scale of 1.2 and a SizeMult of 1.5 give 1.8; children of the root are
    /// multiplied by this factor in the world.
    /// </summary>
    public static float Scale(Sheets.EnemyRow row) => ModelBuilder.GlobalScale * row.SizeMult;

    public static GameObject Build(Sheets.EnemyRow row, float reach)
    {
        GameObject model = new("mdlDeadlock" + row.Id);
        model.transform.localScale = Vector3.one * Scale(row);

        List<EnemyLookPart> looks = new();
        foreach (string id in row.Models)
        {
            EnemyLookPart part = BuildLook(model.transform, id, row);
            if (part != null) looks.Add(part);
        }
        // Looks whose asset fails to load are skipped; with none left, the model is destroyed and
        // the caller gets null.
        if (looks.Count == 0) { Object.Destroy(model); return null; }
        for (int i = 1; i < looks.Count; i++) looks[i].gameObject.SetActive(false);

        // ChildLocator reads its name->transform pairs on Awake, so point it at look 0 now;
        // EnemyLook repoints it when it picks a different look.
        ChildLocator locator = model.AddComponent<ChildLocator>();
        AccessTools.Field(typeof(ChildLocator), "transformPairs").SetValue(locator, looks[0].Pairs());

        List<CharacterModel.RendererInfo> infos = new();
        // Every look's renderers are registered, hidden ones included, since EnemyLook may pick
        // any look to show.
        foreach (EnemyLookPart l in looks) infos.AddRange(l.Infos);
        CharacterModel charModel = model.AddComponent<CharacterModel>();
        charModel.baseRendererInfos      = infos.ToArray();
        charModel.autoPopulateLightInfos = true;
        EnemyLook look = model.AddComponent<EnemyLook>();
        look.Looks = looks.ToArray();
        look.Row   = row.Id;

        // HurtBox
        OneHurtBox<CapsuleCollider>(model, capsule =>
        {
        // The capsule is a child of the scaled root, so the source height and width end up
        // multiplied by Scale in the world.
        capsule.direction = 1;
        capsule.height    = row.SourceHeight;
        capsule.radius    = row.Width;
        capsule.center    = new Vector3(0f, row.SourceHeight * 0.5f, 0f);
        });

        // Melee HitBox in front (the attack states use the HitBoxGroup) — melee only.
        if (reach > 0f)
        {
            float k = Scale(row);
            GameObject hit = new("MeleeHitBox");
            hit.transform.SetParent(model.transform, false);
            // Box geometry is multiplied by the parent scale, so divide by it to keep the
            // *world* size the sheet asked for.
            float h = row.SourceHeight * k;
            // E.g. a SourceHeight of 2 and k of 1.5 give h = 3, so the box centre sits at local y
            // 1.1 (world 1.65) and half the reach ahead.
            hit.transform.localPosition = new Vector3(0f, h * 0.55f, reach * 0.5f) / k;
            // The width is at least 1.6 world units, else four times the scaled row width; the
            // height is 1.1 × h and the depth is the full reach.
            hit.transform.localScale    = new Vector3(Mathf.Max(1.6f, row.Width * 4f * k), h * 1.1f, reach) / k;
            HitBox hb2  = hit.AddComponent<HitBox>();
            // With reach 0 no HitBoxGroup exists, and EnemyMelee's lookup of MeleeHitBoxGroup
            // finds nothing.
            HitBoxGroup hbg = model.AddComponent<HitBoxGroup>();
            hbg.groupName = MeleeHitBoxGroup;
            hbg.hitBoxes  = new[] { hb2 };
        }
        return model;
    }

    /// <summary>The model's only hurtbox (shaped by the collider set up in shape) and its group.</summary>
    internal static HurtBox OneHurtBox<T>(GameObject model, System.Action<T> shape) where T : Collider
    {
        // The collider sits on the entityPrecise layer, and the box is the group's sole, main and
        // bullseye hurtbox at index 0.
        GameObject hb = new("HurtBox") { layer = LayerIndex.entityPrecise.intVal };
        hb.transform.SetParent(model.transform, false);
        shape(hb.AddComponent<T>());
        HurtBox box     = hb.AddComponent<HurtBox>();
        box.isBullseye  = true;
        box.damageModifier = HurtBox.DamageModifier.Normal;
        HurtBoxGroup group = model.AddComponent<HurtBoxGroup>();
        group.hurtBoxes  = new[] { box };
        group.mainHurtBox = box;
        group.bullseyeCount = 1;
        box.hurtBoxGroup = group;
        box.indexInGroup = 0;
        return box;
    }

    // ---- looks -------------------------------------------------------------

    static Color Tint(Sheets.EnemyRow row, string id)
    {
        int slot = System.Array.IndexOf(row.Models, id);
        // A model id not in Models, a tint list that is too short, or "none" leaves the look
        // untinted.
        if (slot < 0 || row.LookTints == null || slot >= row.LookTints.Length || row.LookTints[slot] == "none")
            return Color.white;
        string[] p = row.LookTints[slot].Split(',');
        // Missing or unparseable components default to 1, e.g. "0.8,x" gives (0.8, 1, 1).
        float F(int i) => p.Length > i && float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 1f;
        return new Color(F(0), F(1), F(2), 1f);
    }

    /// <summary>An extra Armature with one look's meshes. Its child locators are handed
    /// to the parent model's shared ChildLocator so muzzle socket / melee hitbox follow
    /// whichever look is showing.</summary>
    static EnemyLookPart BuildLook(Transform root, string id, Sheets.EnemyRow row)
    {
        HeroAsset asset = DeadlockCache.LoadHero(id);
        if (asset == null) return null;

        GameObject part = new(id);
        part.transform.SetParent(root, false);
        Transform arm = new GameObject("Armature").transform;
        arm.SetParent(part.transform, false);
        Transform[] bones = new Transform[asset.Bones.Length];
        for (int i = 0; i < bones.Length; i++) bones[i] = new GameObject(asset.Bones[i].Name).transform;
        // Bones are parented in a second pass so a parent index can refer to a bone later in the
        // array; a negative index roots the bone under the Armature.
        for (int i = 0; i < bones.Length; i++)
        {
            BoneDef b = asset.Bones[i];
            bones[i].SetParent(b.Parent >= 0 ? bones[b.Parent] : arm, false);
            bones[i].localPosition = b.Pos; bones[i].localRotation = b.Rot; bones[i].localScale = b.Scale;
        }

        List<CharacterModel.RendererInfo> infos = new();
        List<GameObject>[] healthParts = new List<GameObject>[row.HealthMeshes.Length];
        for (int s = 0; s < healthParts.Length; s++) healthParts[s] = new();
        asset.AtlasVertexColors = true;
        for (int p = 0; p < asset.Parts.Length; p++)
        {
            KeyValuePair<int, int[]> sub = asset.Submeshes[p];
            // The submesh's material index is clamped into the materials array.
            MaterialDef def = asset.Materials[Mathf.Clamp(sub.Key, 0, asset.Materials.Length - 1)];
            int stage = -1;
            if (def.Name != null && def.Name.Contains("@"))
            {
                string h = def.Name.Substring(def.Name.IndexOf('@') + 1);
                // A material named "x@y" belongs to the health stage whose HealthMeshes entry is
                // y; without a match the stage stays -1 and the mesh is never toggled.
                stage = System.Array.IndexOf(row.HealthMeshes, h);
            }
            GameObject go = new("DeadlockMesh_" + def.Name);
            go.transform.SetParent(part.transform, false);
            SkinnedMeshRenderer smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh     = asset.Parts[p];
            smr.bones          = bones;
            smr.rootBone       = arm;
            smr.updateWhenOffscreen = true;
            Material mat = ModelBuilder.MakeMaterial(asset, def, true);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", mat.GetColor("_Color") * Tint(row, id));
            smr.sharedMaterial = mat;
            smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            infos.Add(new CharacterModel.RendererInfo { renderer = smr, defaultMaterial = mat, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On });
            if (stage >= 0) healthParts[stage].Add(go);
        }

        // Child locators: muzzle (projectile origin, also the hand bone), head, chest,
        // pelvis, the candle's flame socket and the banner.
        List<ChildLocator.NameTransformPair> pairs = new();
        // Names whose bone is missing from this skeleton are skipped, and one name may get several
        // candidate bones, added in the order listed.
        void P(string name, string bone) { Transform t = ModelBuilder.Find(bones, bone); if (t) pairs.Add(new ChildLocator.NameTransformPair { name = name, transform = t }); }
        P("Muzzle", row.MuzzleBone);
        P("Muzzle", "hand_R");
        P("Head", "head");
        P("Chest", "spine_1");
        P("Pelvis", "pelvis");
        P("Flame", "flame_0");
        P("Flame", "wick_end");
        P("Flame", "head_end");
        P("Banner", "banner_end");

        EnemyAnimator ea = part.AddComponent<EnemyAnimator>();
        ea.Setup(id, row, asset, bones);

        EnemyLookPart look = part.AddComponent<EnemyLookPart>();
        look.Infos            = infos.ToArray();
        look.LocatorNames     = pairs.Select(x => x.name).ToArray();
        look.LocatorTransforms = pairs.Select(x => x.transform).ToArray();
        look.HealthParts      = healthParts.SelectMany(h => h).ToArray();
        // HealthStageOf runs parallel to HealthParts, e.g. stages [[a, b], [c]] flatten to parts
        // [a, b, c] and stage indices [0, 0, 1].
        look.HealthStageOf    = healthParts.SelectMany((h, k) => h.Select(_ => k)).ToArray();
        // HealthStages counts the HealthMeshes entries even when a stage has no meshes.
        look.HealthStages     = healthParts.Length;
        look.Animator         = ea;
        return look;
    }
}
