/*
 * Holds a fixed table of per-hero animation settings, one AnimRow per hero, in the static All
 * array. Each row names the rig bones to use, and the animation clip for each movement or ability
 * slot. It also carries numbers for muzzle offset, spring bones and ragdoll thickness. Fields a
 * hero has no value for hold the literal string "none" rather than null. Array fields with no
 * value hold a one-element { "none" } array rather than an empty one.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.Sheets;

// ---------------------------------------------------------------- animation

/// <summary>
/// One hero's row of the animation sheet.
/// </summary>
public sealed class AnimRow
{
    /// <summary>
    /// Key for the row; the nine values in All are distinct and all lowercase, so a lookup by Hero
    /// finds at most one row.
    /// </summary>
    public string Hero;
    /// <summary>
    /// UpperBodyBone is "spine_0" in every row. GunArms is either "LR" or "R". GunBone is
    /// "weaponPivot", "weapon_bone_R" or "none". GunHand is "hand_R" except on mokrill, where it is
    /// "rider_hand_R", already carrying that row's RigPrefix.
    /// </summary>
    public string UpperBodyBone, GunArms, GunBone, GunHand;
    /// <summary>
    /// Muzzle is "muzzle_fx" in every row; MuzzleLeft is set only on haze ("muzzle_fx_L") and is
    /// "none" everywhere else.
    /// </summary>
    public string Muzzle, MuzzleLeft;
    /// <summary>
    /// Zero in every row except ratking, which uses 1.02.
    /// </summary>
    public float MuzzleForward;

    /// <summary>
    /// Only abrams and wraith list real bones here, the same five: pelvis and spine_0 through
    /// spine_3. Every other row holds { "none" }, so Length is 1 rather than 0 even when there are
    /// no cloth parents.
    /// </summary>
    public string[] ClothParents;
    /// <summary>
    /// Identical 12-bone list in every row: pelvis, spine_1, spine_3, head, then upper and lower
    /// arm and leg on each side. None of these names carry a rig prefix, including on mokrill.
    /// </summary>
    public string[] RagdollBones;
    /// <summary>
    /// 0.3 in every row.
    /// </summary>
    public float RagdollThickness;
    /// <summary>
    /// "none" everywhere except mokrill's "rider_", which matches the prefix seen on that row's
    /// GunHand.
    /// </summary>
    public string RigPrefix;
    /// <summary>
    /// True only for abrams.
    /// </summary>
    public bool LoopSecondary;
    /// <summary>
    /// Only ratking (five cloak chains plus tail_1, six roots) and wraith (two coattails) list
    /// roots. The rest hold { "none" }.
    /// </summary>
    public string[] SpringRoots;
    /// <summary>
    /// Non-zero only on the two rows with spring roots, and both use the same values: stiffness
    /// 0.12, damping 0.18, gravity 9. Rows without spring roots leave all three at 0.
    /// </summary>
    public float SpringStiffness, SpringDamping, SpringGravity;
    /// <summary>
    /// Only ratking names a prop bone ("banner_0"); others hold { "none" }.
    /// </summary>
    public string[] PropBones;
    /// <summary>
    /// Only seven lists clips here: "storm_cloud_intro" and "storm_cloud_scalar". These are the
    /// same names as that row's SpecialStart and SpecialLoop.
    /// </summary>
    public string[] SteadyClips;

    /// <summary>
    /// AimPose and Idle are both "weapon_stand_idle", and the four weapon_run directions are
    /// identical, in every row. Sprint varies: mokrill has "none", while ratking and billy reuse
    /// "weapon_run_n", the same clip as RunN.
    /// </summary>
    public string AimPose, Idle, RunN, RunS, RunE, RunW, Sprint;
    /// <summary>
    /// Land is "none" in every row except infernus ("jump_landing").
    /// </summary>
    public string JumpStart, JumpAir, Land;
    /// <summary>
    /// Fire and FireAlt are "none" in all nine rows. Reload always names a clip, and its name
    /// varies per hero.
    /// </summary>
    public string Fire, FireAlt, Reload, Secondary, Utility, UtilityLoop;
    /// <summary>
    /// Rows fill these slots unevenly. Infernus sets UltEnd while its UltStart and UltLoop are
    /// "none". Seven sets SpecialLoop with Special left "none".
    /// </summary>
    public string SpecialStart, Special, UltStart, UltLoop, UltEnd, SpecialLoop;
    /// <summary>
    /// Melee and MeleeAlt are set only on mokrill and billy. MeleeHeavy, MeleeAir, DashAir and Slam
    /// are set only on billy. Death is "none" for infernus, mokrill, viscous, ratking and billy.
    /// </summary>
    public string Melee, MeleeAlt, Death, MeleeHeavy, MeleeAir, DashAir, Slam;

    /// <summary>
    /// Nine rows, built once in the static initializer. readonly fixes only the array reference:
    /// its elements can still be replaced, and each row's public fields can still be changed at
    /// runtime.
    /// </summary>
    public static readonly AnimRow[] All =
    {
        new AnimRow
        {
            // Haze is the only row with a left-hand muzzle. Its Fire, Utility and Melee slots are
            // "none", while UtilityLoop is set to "invis_run_n".
            Hero = "haze", UpperBodyBone = "spine_0", GunArms = "LR", GunBone = "none", GunHand = "hand_R", Muzzle = "muzzle_fx", MuzzleLeft = "muzzle_fx_L", MuzzleForward = 0f, ClothParents = new[] { "none" }, RagdollBones = new[] { "pelvis", "spine_1", "spine_3", "head", "arm_upper_L", "arm_lower_L", "arm_upper_R", "arm_lower_R", "leg_upper_L", "leg_lower_L", "leg_upper_R", "leg_lower_R" }, RagdollThickness = 0.3f, RigPrefix = "none", LoopSecondary = false, SpringRoots = new[] { "none" }, SpringStiffness = 0f, SpringDamping = 0f, SpringGravity = 0f, PropBones = new[] { "none" }, SteadyClips = new[] { "none" }, AimPose = "weapon_stand_idle", Idle = "weapon_stand_idle", RunN = "weapon_run_n", RunS = "weapon_run_s", RunE = "weapon_run_e", RunW = "weapon_run_w", Sprint = "primary_sprint_n", JumpStart = "jump_start", JumpAir = "jump_in_air_loop", Land = "none", Fire = "none", FireAlt = "none", Reload = "reload_idle", Secondary = "ability_sleep_dagger", Utility = "none", UtilityLoop = "invis_run_n", SpecialStart = "melee_dash", Special = "melee_quick_1", UltStart = "ability_bullet_flurry_intro", UltLoop = "ability_bullet_flurry", UltEnd = "none", SpecialLoop = "none", Melee = "none", MeleeAlt = "none", Death = "death_static_1", MeleeHeavy = "none", MeleeAir = "none", DashAir = "none", Slam = "none"
        },
        new AnimRow
        {
            Hero = "abrams", UpperBodyBone = "spine_0", GunArms = "LR", GunBone = "weaponPivot", GunHand = "hand_R", Muzzle = "muzzle_fx", MuzzleLeft = "none", MuzzleForward = 0f, ClothParents = new[] { "pelvis", "spine_0", "spine_1", "spine_2", "spine_3" }, RagdollBones = new[] { "pelvis", "spine_1", "spine_3", "head", "arm_upper_L", "arm_lower_L", "arm_upper_R", "arm_lower_R", "leg_upper_L", "leg_lower_L", "leg_upper_R", "leg_lower_R" }, RagdollThickness = 0.3f, RigPrefix = "none", LoopSecondary = true, SpringRoots = new[] { "none" }, SpringStiffness = 0f, SpringDamping = 0f, SpringGravity = 0f, PropBones = new[] { "none" }, SteadyClips = new[] { "none" }, AimPose = "weapon_stand_idle", Idle = "weapon_stand_idle", RunN = "weapon_run_n", RunS = "weapon_run_s", RunE = "weapon_run_e", RunW = "weapon_run_w", Sprint = "primary_sprint_n", JumpStart = "jump_start", JumpAir = "jump_in_air_loop", Land = "none", Fire = "none", FireAlt = "none", Reload = "reload_idle_round", Secondary = "syphon_stand_idle", Utility = "none", UtilityLoop = "primary_sprint_n", SpecialStart = "melee_start", Special = "melee_hit", UltStart = "ability_leap_upwards", UltLoop = "ability_leap_hover_loop", UltEnd = "ability_leap_smash", SpecialLoop = "none", Melee = "none", MeleeAlt = "none", Death = "death_generic", MeleeHeavy = "none", MeleeAir = "none", DashAir = "none", Slam = "none"
        },
        new AnimRow
        {
            Hero = "seven", UpperBodyBone = "spine_0", GunArms = "R", GunBone = "none", GunHand = "hand_R", Muzzle = "muzzle_fx", MuzzleLeft = "none", MuzzleForward = 0f, ClothParents = new[] { "none" }, RagdollBones = new[] { "pelvis", "spine_1", "spine_3", "head", "arm_upper_L", "arm_lower_L", "arm_upper_R", "arm_lower_R", "leg_upper_L", "leg_lower_L", "leg_upper_R", "leg_lower_R" }, RagdollThickness = 0.3f, RigPrefix = "none", LoopSecondary = false, SpringRoots = new[] { "none" }, SpringStiffness = 0f, SpringDamping = 0f, SpringGravity = 0f, PropBones = new[] { "none" }, SteadyClips = new[] { "storm_cloud_intro", "storm_cloud_scalar" }, AimPose = "weapon_stand_idle", Idle = "weapon_stand_idle", RunN = "weapon_run_n", RunS = "weapon_run_s", RunE = "weapon_run_e", RunW = "weapon_run_w", Sprint = "primary_sprint_n", JumpStart = "jump_start", JumpAir = "jump_in_air_loop", Land = "none", Fire = "none", FireAlt = "none", Reload = "reload_idle", Secondary = "lightning_ball_upper_body", Utility = "static_charge_upper_body", UtilityLoop = "none", SpecialStart = "storm_cloud_intro", Special = "none", UltStart = "ability_power_surge", UltLoop = "none", UltEnd = "none", SpecialLoop = "storm_cloud_scalar", Melee = "none", MeleeAlt = "none", Death = "death_static_1", MeleeHeavy = "none", MeleeAir = "none", DashAir = "none", Slam = "none"
        },
        new AnimRow
        {
            Hero = "infernus", UpperBodyBone = "spine_0", GunArms = "R", GunBone = "none", GunHand = "hand_R", Muzzle = "muzzle_fx", MuzzleLeft = "none", MuzzleForward = 0f, ClothParents = new[] { "none" }, RagdollBones = new[] { "pelvis", "spine_1", "spine_3", "head", "arm_upper_L", "arm_lower_L", "arm_upper_R", "arm_lower_R", "leg_upper_L", "leg_lower_L", "leg_upper_R", "leg_lower_R" }, RagdollThickness = 0.3f, RigPrefix = "none", LoopSecondary = false, SpringRoots = new[] { "none" }, SpringStiffness = 0f, SpringDamping = 0f, SpringGravity = 0f, PropBones = new[] { "none" }, SteadyClips = new[] { "none" }, AimPose = "weapon_stand_idle", Idle = "weapon_stand_idle", RunN = "weapon_run_n", RunS = "weapon_run_s", RunE = "weapon_run_e", RunW = "weapon_run_w", Sprint = "out_of_combat_run_n", JumpStart = "jump_ground", JumpAir = "jump_in_air_loop", Land = "jump_landing", Fire = "none", FireAlt = "none", Reload = "reload_idle", Secondary = "melee_quick_1", Utility = "ability_flame_dash_intro", UtilityLoop = "ability_flame_dash", SpecialStart = "none", Special = "none", UltStart = "none", UltLoop = "none", UltEnd = "ability_stun_bomb_explode", SpecialLoop = "none", Melee = "none", MeleeAlt = "none", Death = "none", MeleeHeavy = "none", MeleeAir = "none", DashAir = "none", Slam = "none"
        },
        new AnimRow
        {
            Hero = "mokrill", UpperBodyBone = "spine_0", GunArms = "R", GunBone = "none", GunHand = "rider_hand_R", Muzzle = "muzzle_fx", MuzzleLeft = "none", MuzzleForward = 0f, ClothParents = new[] { "none" }, RagdollBones = new[] { "pelvis", "spine_1", "spine_3", "head", "arm_upper_L", "arm_lower_L", "arm_upper_R", "arm_lower_R", "leg_upper_L", "leg_lower_L", "leg_upper_R", "leg_lower_R" }, RagdollThickness = 0.3f, RigPrefix = "rider_", LoopSecondary = false, SpringRoots = new[] { "none" }, SpringStiffness = 0f, SpringDamping = 0f, SpringGravity = 0f, PropBones = new[] { "none" }, SteadyClips = new[] { "none" }, AimPose = "weapon_stand_idle", Idle = "weapon_stand_idle", RunN = "weapon_run_n", RunS = "weapon_run_s", RunE = "weapon_run_e", RunW = "weapon_run_w", Sprint = "none", JumpStart = "jump_start", JumpAir = "jump_in_air_loop", Land = "none", Fire = "none", FireAlt = "none", Reload = "primary_stand_reload", Secondary = "ability_throw_sand", Utility = "ability_burrow_intro_in_ground", UtilityLoop = "burrowing_loop", SpecialStart = "ability_tornado_cast", Special = "ability_burrow_spinning_start", UltStart = "item_throw", UltLoop = "none", UltEnd = "none", SpecialLoop = "ability_tornado_idle", Melee = "melee_quick_1", MeleeAlt = "melee_quick_2", Death = "none", MeleeHeavy = "none", MeleeAir = "none", DashAir = "none", Slam = "none"
        },
        new AnimRow
        {
            Hero = "viscous", UpperBodyBone = "spine_0", GunArms = "R", GunBone = "weapon_bone_R", GunHand = "hand_R", Muzzle = "muzzle_fx", MuzzleLeft = "none", MuzzleForward = 0f, ClothParents = new[] { "none" }, RagdollBones = new[] { "pelvis", "spine_1", "spine_3", "head", "arm_upper_L", "arm_lower_L", "arm_upper_R", "arm_lower_R", "leg_upper_L", "leg_lower_L", "leg_upper_R", "leg_lower_R" }, RagdollThickness = 0.3f, RigPrefix = "none", LoopSecondary = false, SpringRoots = new[] { "none" }, SpringStiffness = 0f, SpringDamping = 0f, SpringGravity = 0f, PropBones = new[] { "none" }, SteadyClips = new[] { "none" }, AimPose = "weapon_stand_idle", Idle = "weapon_stand_idle", RunN = "weapon_run_n", RunS = "weapon_run_s", RunE = "weapon_run_e", RunW = "weapon_run_w", Sprint = "sprint_run_n", JumpStart = "jump_start", JumpAir = "jump_in_air_loop", Land = "none", Fire = "none", FireAlt = "none", Reload = "reload_idle", Secondary = "throw", Utility = "ability_generic_cast", UtilityLoop = "none", SpecialStart = "none", Special = "ability_puddle_punch", UltStart = "ability_goo_ball_intro", UltLoop = "none", UltEnd = "none", SpecialLoop = "none", Melee = "none", MeleeAlt = "none", Death = "none", MeleeHeavy = "none", MeleeAir = "none", DashAir = "none", Slam = "none"
        },
        new AnimRow
        {
            Hero = "ratking", UpperBodyBone = "spine_0", GunArms = "LR", GunBone = "weaponPivot", GunHand = "hand_R", Muzzle = "muzzle_fx", MuzzleLeft = "none", MuzzleForward = 1.02f, ClothParents = new[] { "none" }, RagdollBones = new[] { "pelvis", "spine_1", "spine_3", "head", "arm_upper_L", "arm_lower_L", "arm_upper_R", "arm_lower_R", "leg_upper_L", "leg_lower_L", "leg_upper_R", "leg_lower_R" }, RagdollThickness = 0.3f, RigPrefix = "none", LoopSecondary = false, SpringRoots = new[] { "cloakA_0", "cloakB_0", "cloakC_0", "cloakD_0", "cloakE_0", "tail_1" }, SpringStiffness = 0.12f, SpringDamping = 0.18f, SpringGravity = 9f, PropBones = new[] { "banner_0" }, SteadyClips = new[] { "none" }, AimPose = "weapon_stand_idle", Idle = "weapon_stand_idle", RunN = "weapon_run_n", RunS = "weapon_run_s", RunE = "weapon_run_e", RunW = "weapon_run_w", Sprint = "weapon_run_n", JumpStart = "jump_ground", JumpAir = "in_air_loop_down", Land = "none", Fire = "none", FireAlt = "none", Reload = "reload_stand_idle", Secondary = "ability_scrap_grenade_toss", Utility = "ability_ratty_guard", UtilityLoop = "none", SpecialStart = "ability_bearer_start", Special = "ability_bearer_flag_plant", UltStart = "ability_nibble", UltLoop = "none", UltEnd = "none", SpecialLoop = "ability_bearer_charge_air", Melee = "none", MeleeAlt = "none", Death = "none", MeleeHeavy = "none", MeleeAir = "none", DashAir = "none", Slam = "none"
        },
        new AnimRow
        {
            Hero = "billy", UpperBodyBone = "spine_0", GunArms = "R", GunBone = "weaponPivot", GunHand = "hand_R", Muzzle = "muzzle_fx", MuzzleLeft = "none", MuzzleForward = 0f, ClothParents = new[] { "none" }, RagdollBones = new[] { "pelvis", "spine_1", "spine_3", "head", "arm_upper_L", "arm_lower_L", "arm_upper_R", "arm_lower_R", "leg_upper_L", "leg_lower_L", "leg_upper_R", "leg_lower_R" }, RagdollThickness = 0.3f, RigPrefix = "none", LoopSecondary = false, SpringRoots = new[] { "none" }, SpringStiffness = 0f, SpringDamping = 0f, SpringGravity = 0f, PropBones = new[] { "none" }, SteadyClips = new[] { "none" }, AimPose = "weapon_stand_idle", Idle = "weapon_stand_idle", RunN = "weapon_run_n", RunS = "weapon_run_s", RunE = "weapon_run_e", RunW = "weapon_run_w", Sprint = "weapon_run_n", JumpStart = "jump_ground", JumpAir = "in_air_loop_down", Land = "none", Fire = "none", FireAlt = "none", Reload = "reload_idle", Secondary = "melee_quick_1", Utility = "ult_intro_throw_bat_in_air", UtilityLoop = "none", SpecialStart = "ability_goat_ram_intro", Special = "ability_goat_ram_end", UltStart = "throw", UltLoop = "ability_ult_tether_loop", UltEnd = "ability_ult_tether_pull", SpecialLoop = "ability_goat_ram_loop", Melee = "melee_quick_1", MeleeAlt = "melee_quick_2", Death = "none", MeleeHeavy = "melee_quick_overhand_1", MeleeAir = "melee_in_air_hit", DashAir = "dash_air_forward", Slam = "melee_in_air_dash_down"
        },
        new AnimRow
        {
            Hero = "wraith", UpperBodyBone = "spine_0", GunArms = "LR", GunBone = "none", GunHand = "hand_R", Muzzle = "muzzle_fx", MuzzleLeft = "none", MuzzleForward = 0f, ClothParents = new[] { "pelvis", "spine_0", "spine_1", "spine_2", "spine_3" }, RagdollBones = new[] { "pelvis", "spine_1", "spine_3", "head", "arm_upper_L", "arm_lower_L", "arm_upper_R", "arm_lower_R", "leg_upper_L", "leg_lower_L", "leg_upper_R", "leg_lower_R" }, RagdollThickness = 0.3f, RigPrefix = "none", LoopSecondary = false, SpringRoots = new[] { "coattail_0_L", "coattail_0_R" }, SpringStiffness = 0.12f, SpringDamping = 0.18f, SpringGravity = 9f, PropBones = new[] { "none" }, SteadyClips = new[] { "none" }, AimPose = "weapon_stand_idle", Idle = "weapon_stand_idle", RunN = "weapon_run_n", RunS = "weapon_run_s", RunE = "weapon_run_e", RunW = "weapon_run_w", Sprint = "primary_sprint_n", JumpStart = "jump_start", JumpAir = "jump_in_air_loop", Land = "none", Fire = "none", FireAlt = "none", Reload = "reload_idle", Secondary = "ability_card_trick_cast", Utility = "ability_teleport_cast", UtilityLoop = "none", SpecialStart = "none", Special = "ability_full_auto", UltStart = "ability_telekinesis_cast", UltLoop = "ability_telekinesis", UltEnd = "none", SpecialLoop = "none", Melee = "none", MeleeAlt = "none", Death = "death_static_1", MeleeHeavy = "none", MeleeAir = "none", DashAir = "none", Slam = "none"
        },
    };
}
