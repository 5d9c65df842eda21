/*
 * Turns each equipment row from the sheet into an EquipmentDef for a hero whose body was built,
 * with a baked idle-pose figure as its pickup model, and remembers which skill row each def came
 * from so a def can be mapped back to its move. Init hooks body start so each player master gets
 * their hero's equipment once, on the first stage of a run, and clears that record when a run
 * starts. When the game performs an equipment action, a Harmony prefix replaces it for these defs
 * by running the skill's entity state on the body through Fire. On clients, the owning body runs
 * the same state when the activation RPC arrives. Build only makes defs for heroes already in
 * Survivors.Bodies, so those bodies must be registered first.
 */
using System;
using System.Collections.Generic;
using DeadlockOfRain.Sheets;
using DeadlockOfRain.States;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace DeadlockOfRain
{
    public static class Equipment
    {
        /// <summary>
        /// Keyed by the equipment row id. Build fills it and OfHero reads it.
        /// </summary>
        public static readonly Dictionary<string, EquipmentDef> Defs = new Dictionary<string, EquipmentDef>();

        /// <summary>
        /// Maps each built def to the skill row its move comes from. The patches treat a non-null
        /// row as the sign of a Deadlock equipment; the game's own equipment has no entry.
        /// </summary>
        private static readonly Dictionary<EquipmentDef, SkillRow> rowOf = new Dictionary<EquipmentDef, SkillRow>();
        /// <summary>
        /// Masters already handled this run, so a body that starts again for the same master gets
        /// nothing more. Init's run-start hook clears it.
        /// </summary>
        private static readonly HashSet<CharacterMaster> given = new HashSet<CharacterMaster>();
        /// <summary>
        /// Scales the figure's bounds in PickupModel. For example, 1×2×1 bounds become 2.2×4.4×2.2
        /// around the same centre.
        /// </summary>
        internal const float FigurePadding = 2.2f;

        /// <summary>
        /// Linear search for the first built def whose skill row has this Vfx and which has a
        /// pickup model. It returns null when none match, and if several match, the dictionary's
        /// enumeration order decides.
        /// </summary>
        public static GameObject FigureFor(string vfx)
        {
            foreach (var pair in rowOf)
            {
                if (pair.Value.Vfx == vfx && pair.Key.pickupModelPrefab) { return pair.Key.pickupModelPrefab; }
            }
            return null;
        }

        public static SkillRow RowOf(EquipmentDef def)
        {
            // A null or destroyed def, or one not built here, gives null.
            return def && rowOf.TryGetValue(def, out SkillRow row) ? row : null;
        }

        /// <summary>
        /// Returns the def of the first sheet row for this hero that Build actually turned into a
        /// def. Rows skipped at build time are passed over.
        /// </summary>
        public static EquipmentDef OfHero(string hero)
        {
            if (hero == null) { return null; }
            foreach (EquipmentRow row in EquipmentRow.All)
            {
                if (row.Hero == hero && Defs.TryGetValue(row.Id, out EquipmentDef def)) { return def; }
            }
            return null;
        }

        // ---- build -------------------------------------------------------------------------

        public static void Init()
        {
            CharacterBody.onBodyStartGlobal += GiveStartingEquipment;
            // Clearing per run lets the same master receive the starting equipment again in a new
            // run.
            Run.onRunStartGlobal += _ => given.Clear();
        }

        public static void Build(Transform holder)
        {
            foreach (EquipmentRow row in EquipmentRow.All)
            {
                SkillRow skill = Sheet.Skill(row.Skill);
                HeroRow hero = Sheet.Hero(row.Hero);
                // A row naming an unknown skill or hero, or a hero with no built body, produces no
                // equipment at all.
                if (skill == null || hero == null || !Survivors.Bodies.ContainsKey(hero.Id)) { continue; }

                EquipmentDef def = ScriptableObject.CreateInstance<EquipmentDef>();
                def.name = "edDeadlock_" + skill.Id;
                def.nameToken = Sheet.Token("equip", row.Id);
                def.pickupToken = Sheet.Token("equippickup", row.Id);
                def.descriptionToken = Sheet.Token("equipdesc", row.Id);
                def.loreToken = Sheet.Token("equiplore", row.Id);
                def.cooldown = skill.Cooldown;
                def.canDrop = row.CanDrop;
                def.enigmaCompatible = row.EnigmaCompatible;
                def.canBeRandomlyTriggered = row.RandomTrigger;
                def.appearsInSinglePlayer = true;
                def.appearsInMultiPlayer = true;
                def.colorIndex = ColorCatalog.ColorIndex.Equipment;
                def.pickupIconSprite = DeadlockCache.Sprite(skill.Icon);
                // PickupModel can return null, which leaves the def without a model; FigureFor
                // then passes over that def.
                def.pickupModelPrefab = PickupModel(hero, holder, row.Figure);

                Defs[row.Id] = def;
                rowOf[def] = skill;
                // The display name is the hero's name in the possessive, followed by the skill's
                // name.
                Survivors.Tokens[def.nameToken] = hero.DisplayName + "'s " + skill.Name;
                Survivors.Tokens[def.pickupToken] = row.PickupText;
                Survivors.Tokens[def.descriptionToken] = skill.Description;
                Survivors.Tokens[def.loreToken] = row.Lore;
                Log.Info($"Built equipment {skill.Name} ({skill.Cooldown:F0}s)");
            }
        }

        // Bakes the hero in the idle pose into one static mesh for the pickup. A "figure" other than
        // "all" picks which part of the model to build.
        private static GameObject PickupModel(HeroRow hero, Transform holder, string figure)
        {
            // A figure of "all" passes null, so ModelBuilder builds the whole model; any other
            // value names the part to build.
            GameObject model = ModelBuilder.Build(hero, true, figure == "all" ? null : figure);
            if (!model) { return null; }
            // The finally block destroys the temporary model on every path: success, a null return
            // or an exception. Only the baked copies outlive this method.
            try
            {
                Animation legacy = model.GetComponent<Animation>();
                string idle = Sheet.Anims(hero.Id).Idle;
                // Sampling the idle clip at time 0 poses the bones so BakeMesh captures that
                // frame; the state is disabled again afterwards. With no legacy Animation, an idle
                // of "none" or a missing clip, the model keeps the pose it was built in.
                if (legacy && idle != "none" && legacy[idle] != null)
                {
                    AnimationState state = legacy[idle];
                    state.enabled = true;
                    state.weight = 1f;
                    state.time = 0f;
                    legacy.Sample();
                    state.enabled = false;
                }

                // The true argument includes inactive children.
                SkinnedMeshRenderer[] renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                List<Mesh> parts = new List<Mesh>();
                List<Material> materials = new List<Material>();
                Bounds bounds = default(Bounds);
                bool first = true;
                foreach (SkinnedMeshRenderer renderer in renderers)
                {
                    // A renderer without a mesh adds neither a part nor a material, which keeps
                    // both lists the same length and in the same order.
                    if (!renderer.sharedMesh) { continue; }
                    Mesh part = new Mesh();
                    renderer.BakeMesh(part);
                    part.RecalculateBounds();
                    // share the textures, own the material instance, so the figure's settings
                    // don't touch the body's material.
                    Material material = new Material(renderer.sharedMaterial);
                    material.name = renderer.sharedMaterial.name + "_Figure";
                    Material flat = material;
                    // The fade and dither settings change only on this copy, and only when the
                    // shader has a _Fade property.
                    if (flat.HasProperty("_Fade")) { flat.SetFloat("_Fade", 1f); }
                    flat.DisableKeyword("DITHER");
                    parts.Add(part);
                    materials.Add(flat);
                    // The bounds start from the first part rather than default(Bounds), which
                    // would otherwise drag the origin into the box.
                    if (first) { bounds = part.bounds; first = false; }
                    else { bounds.Encapsulate(part.bounds); }
                }
                // If no renderer had a mesh, there is nothing to bake; the finally block still
                // removes the model.
                if (parts.Count == 0) { return null; }

                CombineInstance[] combine = new CombineInstance[parts.Count];
                // Moving every part by minus the combined centre puts the figure's centre at the
                // root's origin. For example, a bounds centre of (0,1,0) shifts every vertex down
                // by 1.
                Matrix4x4 centre = Matrix4x4.Translate(-bounds.center);
                for (int i = 0; i < parts.Count; i++)
                {
                    combine[i] = new CombineInstance { mesh = parts[i], transform = centre };
                }
                Mesh figureMesh = new Mesh();
                figureMesh.name = "mshDeadlock" + hero.DisplayName + "Figure";
                // 32-bit indices let the combined mesh pass 65535 vertices.
                figureMesh.indexFormat = IndexFormat.UInt32;
                // With merging off, each part stays its own submesh and lines up with the material
                // at the same index. Using the matrices applies the centring.
                figureMesh.CombineMeshes(combine, false, true);
                figureMesh.RecalculateBounds();
                // Only the bounds grow; the vertices stay where they are.
                figureMesh.bounds = new Bounds(figureMesh.bounds.center, figureMesh.bounds.size * FigurePadding);
                // CombineMeshes has copied the data, so the baked parts are no longer needed.
                foreach (Mesh part in parts) { UnityEngine.Object.Destroy(part); }

                GameObject root = new GameObject("PickupDeadlock" + hero.DisplayName);
                root.transform.SetParent(holder, false);
                root.AddComponent<MeshFilter>().sharedMesh = figureMesh;
                root.AddComponent<MeshRenderer>().sharedMaterials = materials.ToArray();
                return root;
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(model);
            }
        }

        // ---- give one starting equipment per survivor --------------------------------

        private static void GiveStartingEquipment(CharacterBody body)
        {
            // Runs only on the server, for a live body, while a run exists.
            if (!NetworkServer.active || !body || !Run.instance) { return; }

            EquipmentDef def = OfHero(Survivors.HeroOf(body));
            CharacterMaster master = body.master;
            // Only masters with a PlayerCharacterMasterController and an inventory qualify, and
            // only when their hero has a built equipment.
            if (!def || !master || !master.inventory || !master.playerCharacterMasterController) { return; }
            // The master is recorded before the slot check, so a master that already holds
            // equipment is not offered this one again later in the run.
            if (given.Contains(master) || Run.instance.stageClearCount > 0) { return; }
            given.Add(master);

            // Equipment the master already holds is never replaced.
            if (master.inventory.currentEquipmentIndex != EquipmentIndex.None) { return; }
            EquipmentLocation location = master.inventory.activeEquipmentLocation;
            master.inventory.SetEquipmentIndex(def.equipmentIndex, ref location);
            LorviroTest.Report("starting-equipment", true, body.baseNameToken);
        }

        // ---- run the move's entity state on the body's machines ---------------------------

        public static bool Fire(CharacterBody body, SkillRow row)
        {
            if (!body || row == null) { return false; }
            // The machine is searched in order: the one named for this kind, then "Weapon", then
            // the first EntityStateMachine on the body. Fire returns false if none is found.
            Type type = Survivors.StateFor(row.Kind);
            if (type == null) { return false; }
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(body.gameObject, Survivors.MachineFor(row.Kind));
            if (!machine) { machine = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon"); }
            if (!machine) { machine = body.GetComponent<EntityStateMachine>(); }
            if (!machine) { return false; }

            DlrState state = (DlrState)Activator.CreateInstance(type);
            // RowOverride gives the state this row instead of whatever it would look up itself.
            state.RowOverride = row;
            bool fired;
            // A devil ultimate used from Burrow is queued as the next state with FromBurrow set,
            // skipping the interrupt-priority check, and always counts as fired.
            if (machine.state is Burrow && state is UltDevil ultimate)
            {
                ultimate.FromBurrow = true;
                machine.SetNextState(state);
                fired = true;
            }
            else
            {
                // This succeeds only if the current state can be interrupted at PrioritySkill.
                fired = machine.SetInterruptState(state, EntityStates.InterruptPriority.PrioritySkill);
            }
            // The voice line plays only on the local player's own authoritative body.
            if (fired && body.isPlayerControlled && body.hasEffectiveAuthority) { Voice.SkillLine(row); }
            return fired;
        }

        /// <summary>
        /// A Deadlock equipment runs its move instead of the game's equipment action.
        /// </summary>
        [HarmonyPatch(typeof(EquipmentSlot), "PerformEquipmentAction")]
        private static class FirePatch
        {
            private static bool Prefix(EquipmentSlot __instance, EquipmentDef equipmentDef, ref bool __result)
            {
                SkillRow row = Equipment.RowOf(equipmentDef);
                if (row == null) { return true; }
                CharacterBody body = __instance.characterBody;
                // A body without effective authority counts as used without firing here; its owner
                // runs the move through ClientFirePatch. A missing body gives false. Returning
                // false skips the game's action, but only for Deadlock defs.
                __result = body && (!body.hasEffectiveAuthority || Equipment.Fire(body, row));
                if (__result) { LorviroTest.Report("equipment-fires", true, body.baseNameToken); }
                return false;
            }
        }

        /// <summary>
        /// On a client, the body's owner runs the move when the activation comes over.
        /// </summary>
        [HarmonyPatch(typeof(EquipmentSlot), "RpcOnClientEquipmentActivationRecieved")]
        private static class ClientFirePatch
        {
            private static void Postfix(EquipmentSlot __instance)
            {
                // The server already handled the activation in the prefix, so this only acts on
                // clients.
                if (NetworkServer.active) { return; }
                CharacterBody body = __instance.characterBody;
                if (!body || !body.hasEffectiveAuthority) { return; } // nothing to animate on the proxy
                // Equipment that is not from Deadlock has no row, and nothing runs for it.
                SkillRow row = Equipment.RowOf(EquipmentCatalog.GetEquipmentDef(__instance.equipmentIndex));
                if (row != null) { Equipment.Fire(body, row); }
            }
        }
    }
}
