/*
 * Holds a fixed table of per-hero settings as one public static array of AnimRow objects, built
 * once when the type is first used. Each row pairs a hero key with bone names from that hero's rig
 * (upper body, gun, muzzle, cloth, ragdoll, spring, prop, hold and rest bones), a few tuning
 * numbers, and the clip name for each gameplay state such as idle, the four run directions, jumps,
 * abilities, melee and death. The type has no methods. Readers take a row out of All and read its
 * public fields directly, so any code that holds a row can change any of its fields at run time.
 */
namespace DeadlockOfRain.Sheets {
	// Deadlock hero animation name lists (ModelAnimationLabels strings). "none" = unavailable.
	public sealed class AnimRow {
		/// <summary>
		/// Hero is the lower-case key of each row and differs across the fourteen rows of All.
		/// UpperBodyBone is spine_0 in most rows; mina uses spine_1 and baba uses baba_spine_0.
		/// GunArms is either "LR" or "R". GunBone is "none", weaponPivot or weapon_bone_R
		/// (viscous). GunHand may carry the rig prefix, as rider_hand_R does for mokrill. Muzzle is
		/// muzzle_fx except for paige (book_top) and baba (weaponTip). MuzzleLeft is set only for
		/// haze; every other row has "none".
		/// </summary>
		public string Hero, UpperBodyBone, GunArms, GunBone, GunHand, Muzzle, MuzzleLeft; // rig info
		/// <summary>
		/// Non-zero only for ratking, at 1.02. Every other row carries 0.0f. As a float it cannot
		/// hold the "none" string, so zero is the value the other rows use.
		/// </summary>
		public float MuzzleForward;
		/// <summary>
		/// Either the one-element array { "none" } or the five bones pelvis, spine_0, spine_1,
		/// spine_2 and spine_3, which abrams, wraith and pocket use. An absent list is written as a
		/// one-element array holding "none", never as an empty array. Its Length is therefore 1
		/// both when the list is absent and when it holds a single real bone, and only the string
		/// itself tells the two cases apart.
		/// </summary>
		public string[] ClothParents;
		/// <summary>
		/// Every row lists twelve bones in the same order: pelvis, spine_1, spine_3, head, left
		/// upper and lower arm, right upper and lower arm, then left upper and lower leg and right
		/// upper and lower leg. baba's row prefixes the spine, head and arm names with baba_ but
		/// keeps the pelvis and leg names plain. Each name is therefore spelled out in full per row
		/// rather than built from RigPrefix.
		/// </summary>
		public string[] RagdollBones;
		/// <summary>
		/// Ranges from 0.28 (mina) to 0.35 (victor, paige and baba); every other row uses 0.3.
		/// </summary>
		public float RagdollThickness;
		/// <summary>
		/// Either "none" or a prefix string: "rider_" for mokrill and "baba_" for baba. In both
		/// rows some bone names already include the prefix (rider_hand_R, baba_spine_0), while
		/// others, such as the pelvis and leg ragdoll bones, do not.
		/// </summary>
		public string RigPrefix;
		/// <summary>
		/// True only for abrams, whose Secondary clip is syphon_stand_idle; every other row has
		/// false.
		/// </summary>
		public bool LoopSecondary;
		/// <summary>
		/// Bones that start spring chains, or { "none" } when a row has none. ratking lists six
		/// roots (cloakA_0 through cloakE_0 plus tail_1), wraith four, mina nine and pocket four.
		/// </summary>
		public string[] SpringRoots;
		/// <summary>
		/// Tuning numbers that pair with SpringRoots. Rows whose roots are { "none" } set all three
		/// to 0.0f. Rows with roots use stiffness 0.10 to 0.12, damping 0.10 to 0.18 and gravity
		/// 9.0. For example, ratking carries 0.12, 0.18 and 9.0, and wraith carries 0.10, 0.12 and
		/// 9.0.
		/// </summary>
		public float SpringStiffness, SpringDamping, SpringGravity;
		/// <summary>
		/// Only ratking names a prop bone, banner_0; every other row has { "none" }.
		/// </summary>
		public string[] PropBones;
		/// <summary>
		/// Only seven lists clips here. Both names match its own SpecialStart (storm_cloud_intro)
		/// and SpecialLoop (storm_cloud_scalar), so renaming either clip means changing it in both
		/// places in that row.
		/// </summary>
		public string[] SteadyClips;
		/// <summary>
		/// Entries are single strings, not pairs. mina's only entry, "umbrella&gt;hand_R", joins
		/// two bone names with '&gt;' inside one string. Every other row has { "none" }.
		/// </summary>
		public string[] HoldBones;
		/// <summary>
		/// AimPose and Idle hold the same clip in every row: weapon_stand_idle, or
		/// vampirebat_weapon_stand_idle for mina. The run clips cover the four directions N, S, E
		/// and W. Sprint can reuse the RunN clip (ratking and billy both use weapon_run_n) or be
		/// "none" (mokrill). Land is set only for infernus (jump_landing). JumpStart is "none" for
		/// mina, pocket, victor, paige and baba. Fire and FireAlt are "none" in all fourteen rows.
		/// </summary>
		public string AimPose, Idle, RunN, RunS, RunE, RunW, Sprint, JumpStart, JumpAir, Land, Fire, FireAlt, Reload;
		/// <summary>
		/// One clip name can fill more than one slot. paige uses ability_knights_charge_cast for
		/// both SpecialStart and UltStart, and ability_knights_charge for both Special and UltLoop.
		/// billy's Secondary equals its Melee (melee_quick_1), and abrams's UtilityLoop equals its
		/// Sprint. Death is set only for haze, seven and wraith (death_static_1) and for abrams
		/// (death_generic). A row can fill a later slot while its start slot is "none", as infernus
		/// does with UltEnd and no UltStart.
		/// </summary>
		public string Secondary, SecondaryAir, Utility, UtilityLoop, SpecialStart, Special, UltStart, UltLoop, UltEnd, SpecialLoop, Melee, MeleeAlt, Death;
		/// <summary>
		/// These slots are filled only in some rows. billy fills MeleeHeavy, MeleeAir, DashAir and
		/// Slam. baba fills the same four, with bench clips in all but DashAir. pocket, victor and
		/// paige fill only DashAir, all with dash_air_forward, and mina alone fills Float. Every
		/// other entry is "none".
		/// </summary>
		public string MeleeHeavy, MeleeAir, DashAir, Slam, Float;
		/// <summary>
		/// Only pocket lists bones here (suitcase1 and suitcase2); every other row has { "none" }.
		/// </summary>
		public string[] RestBones;
		/// <summary>
		/// A single float, not a list. It is 1.15 for pocket and 0.0f for every other row.
		/// </summary>
		public float ClothChains;
		/// <summary>
		/// A bone name or "none". Only pocket sets it, to clavicle_L, and pocket is also the only
		/// row with RestBones and a non-zero ClothChains.
		/// </summary>
		public string RunArm;
		/// <summary>
		/// True in all fourteen rows, so the table never sets the false case.
		/// </summary>
		public bool ReloadFit;
		/// <summary>
		/// The table that every reader indexes into. The readonly keyword fixes only the array
		/// reference. Elements can still be replaced and each row's public fields reassigned, and
		/// any such change is seen by all code reading All. A field left out of an initializer gets
		/// the C# default (null for strings and arrays, 0 for floats, false for bools) rather than
		/// "none". Each shown row sets every field explicitly.
		/// </summary>
		public static readonly AnimRow[] All = {
		    new AnimRow {
		        // haze is the only row with a second muzzle, muzzle_fx_L next to muzzle_fx. Like
		        // every row, it writes its fields in the same order: rig bones first, then physics
		        // lists and numbers, then clip slots, then the later fields from MeleeHeavy to
		        // ReloadFit. Keeping that order when adding a hero lets a missing field be found
		        // by comparing the row line by line with its neighbours.
		        Hero = "haze", UpperBodyBone = "spine_0", GunArms = "LR", GunBone = "none", GunHand = "hand_R", Muzzle = "muzzle_fx", MuzzleLeft = "muzzle_fx_L", MuzzleForward = 0.0f, ClothParents = new[] { "none" },
		        RagdollBones = new[] { "pelvis", "spine_1", "spine_3", "head", "arm_upper_L", "arm_lower_L", "arm_upper_R", "arm_lower_R", "leg_upper_L", "leg_lower_L", "leg_upper_R", "leg_lower_R" }, RagdollThickness = 0.3f, RigPrefix = "none", LoopSecondary = false, SpringRoots = new[] { "none" }, SpringStiffness = 0.0f, SpringDamping = 0.0f, SpringGravity = 0.0f, PropBones = new[] { "none" }, SteadyClips = new[] { "none" }, HoldBones = new[] { "none" },
		        AimPose = "weapon_stand_idle", Idle = "weapon_stand_idle",
		        RunN = "weapon_run_n", RunS = "weapon_run_s", RunE = "weapon_run_e", RunW = "weapon_run_w", Sprint = "primary_sprint_n",
		        JumpStart = "jump_start", JumpAir = "jump_in_air_loop", Land = "none",
		        Fire = "none", FireAlt = "none", Reload = "reload_idle",
		        Secondary = "ability_sleep_dagger", SecondaryAir = "none", Utility = "none", UtilityLoop = "invis_run_n",
		        SpecialStart = "melee_dash", Special = "melee_quick_1", UltStart = "ability_bullet_flurry_intro", UltLoop = "ability_bullet_flurry", UltEnd = "none", SpecialLoop = "none",
		        Melee = "none", MeleeAlt = "none", Death = "death_static_1", MeleeHeavy = "none", MeleeAir = "none", DashAir = "none", Slam = "none", Float = "none", RestBones = new[] { "none" }, ClothChains = 0.0f, RunArm = "none", ReloadFit = true
		    },
		    new AnimRow {
		        Hero = "abrams", UpperBodyBone = "spine_0", GunArms = "LR", GunBone = "weaponPivot", GunHand = "hand_R", Muzzle = "muzzle_fx", MuzzleLeft = "none", MuzzleForward = 0.0f, ClothParents = new[] { "pelvis", "spine_0", "spine_1", "spine_2", "spine_3" },
		        RagdollBones = new[] { "pelvis", "spine_1", "spine_3", "head", "arm_upper_L", "arm_lower_L", "arm_upper_R", "arm_lower_R", "leg_upper_L", "leg_lower_L", "leg_upper_R", "leg_lower_R" }, RagdollThickness = 0.3f, RigPrefix = "none", LoopSecondary = true, SpringRoots = new[] { "none" }, SpringStiffness = 0.0f, SpringDamping = 0.0f, SpringGravity = 0.0f, PropBones = new[] { "none" }, SteadyClips = new[] { "none" }, HoldBones = new[] { "none" },
		        AimPose = "weapon_stand_idle", Idle = "weapon_stand_idle",
		        RunN = "weapon_run_n", RunS = "weapon_run_s", RunE = "weapon_run_e", RunW = "weapon_run_w", Sprint = "primary_sprint_n",
		        JumpStart = "jump_start", JumpAir = "jump_in_air_loop", Land = "none",
		        Fire = "none", FireAlt = "none", Reload = "reload_idle_round",
		        Secondary = "syphon_stand_idle", SecondaryAir = "none", Utility = "none", UtilityLoop = "primary_sprint_n",
		        SpecialStart = "melee_start", Special = "melee_hit", UltStart = "ability_leap_upwards", UltLoop = "ability_leap_hover_loop", UltEnd = "ability_leap_smash", SpecialLoop = "none",
		        Melee = "none", MeleeAlt = "none", Death = "death_generic", MeleeHeavy = "none", MeleeAir = "none", DashAir = "none", Slam = "none", Float = "none", RestBones = new[] { "none" }, ClothChains = 0.0f, RunArm = "none", ReloadFit = true
		    },
		    new AnimRow {
		        Hero = "seven", UpperBodyBone = "spine_0", GunArms = "R", GunBone = "none", GunHand = "hand_R", Muzzle = "muzzle_fx", MuzzleLeft = "none", MuzzleForward = 0.0f, ClothParents = new[] { "none" },
		        RagdollBones = new[] { "pelvis", "spine_1", "spine_3", "head", "arm_upper_L", "arm_lower_L", "arm_upper_R", "arm_lower_R", "leg_upper_L", "leg_lower_L", "leg_upper_R", "leg_lower_R" }, RagdollThickness = 0.3f, RigPrefix = "none", LoopSecondary = false, SpringRoots = new[] { "none" }, SpringStiffness = 0.0f, SpringDamping = 0.0f, SpringGravity = 0.0f, PropBones = new[] { "none" }, SteadyClips = new[] { "storm_cloud_intro", "storm_cloud_scalar" }, HoldBones = new[] { "none" },
		        AimPose = "weapon_stand_idle", Idle = "weapon_stand_idle",
		        RunN = "weapon_run_n", RunS = "weapon_run_s", RunE = "weapon_run_e", RunW = "weapon_run_w", Sprint = "primary_sprint_n",
		        JumpStart = "jump_start", JumpAir = "jump_in_air_loop", Land = "none",
		        Fire = "none", FireAlt = "none", Reload = "reload_idle",
		        Secondary = "lightning_ball_upper_body", SecondaryAir = "none", Utility = "static_charge_upper_body", UtilityLoop = "none",
		        SpecialStart = "storm_cloud_intro", Special = "none", UltStart = "ability_power_surge", UltLoop = "none", UltEnd = "none", SpecialLoop = "storm_cloud_scalar",
		        Melee = "none", MeleeAlt = "none", Death = "death_static_1", MeleeHeavy = "none", MeleeAir = "none", DashAir = "none", Slam = "none", Float = "none", RestBones = new[] { "none" }, ClothChains = 0.0f, RunArm = "none", ReloadFit = true
		    },
		    new AnimRow {
		        Hero = "infernus", UpperBodyBone = "spine_0", GunArms = "R", GunBone = "none", GunHand = "hand_R", Muzzle = "muzzle_fx", MuzzleLeft = "none", MuzzleForward = 0.0f, ClothParents = new[] { "none" },
		        RagdollBones = new[] { "pelvis", "spine_1", "spine_3", "head", "arm_upper_L", "arm_lower_L", "arm_upper_R", "arm_lower_R", "leg_upper_L", "leg_lower_L", "leg_upper_R", "leg_lower_R" }, RagdollThickness = 0.3f, RigPrefix = "none", LoopSecondary = false, SpringRoots = new[] { "none" }, SpringStiffness = 0.0f, SpringDamping = 0.0f, SpringGravity = 0.0f, PropBones = new[] { "none" }, SteadyClips = new[] { "none" }, HoldBones = new[] { "none" },
		        AimPose = "weapon_stand_idle", Idle = "weapon_stand_idle",
		        RunN = "weapon_run_n", RunS = "weapon_run_s", RunE = "weapon_run_e", RunW = "weapon_run_w", Sprint = "out_of_combat_run_n",
		        JumpStart = "jump_ground", JumpAir = "jump_in_air_loop", Land = "jump_landing",
		        Fire = "none", FireAlt = "none", Reload = "reload_idle",
		        Secondary = "melee_quick_1", SecondaryAir = "none", Utility = "ability_flame_dash_intro", UtilityLoop = "ability_flame_dash",
		        SpecialStart = "none", Special = "none", UltStart = "none", UltLoop = "none", UltEnd = "ability_stun_bomb_explode", SpecialLoop = "none",
		        Melee = "none", MeleeAlt = "none", Death = "none", MeleeHeavy = "none", MeleeAir = "none", DashAir = "none", Slam = "none", Float = "none", RestBones = new[] { "none" }, ClothChains = 0.0f, RunArm = "none", ReloadFit = true
		    },
		    new AnimRow {
		        Hero = "mokrill", UpperBodyBone = "spine_0", GunArms = "R", GunBone = "none", GunHand = "rider_hand_R", Muzzle = "muzzle_fx", MuzzleLeft = "none", MuzzleForward = 0.0f, ClothParents = new[] { "none" },
		        RagdollBones = new[] { "pelvis", "spine_1", "spine_3", "head", "arm_upper_L", "arm_lower_L", "arm_upper_R", "arm_lower_R", "leg_upper_L", "leg_lower_L", "leg_upper_R", "leg_lower_R" }, RagdollThickness = 0.3f, RigPrefix = "rider_", LoopSecondary = false, SpringRoots = new[] { "none" }, SpringStiffness = 0.0f, SpringDamping = 0.0f, SpringGravity = 0.0f, PropBones = new[] { "none" }, SteadyClips = new[] { "none" }, HoldBones = new[] { "none" },
		        AimPose = "weapon_stand_idle", Idle = "weapon_stand_idle",
		        RunN = "weapon_run_n", RunS = "weapon_run_s", RunE = "weapon_run_e", RunW = "weapon_run_w", Sprint = "none",
		        JumpStart = "jump_start", JumpAir = "jump_in_air_loop", Land = "none",
		        Fire = "none", FireAlt = "none", Reload = "primary_stand_reload",
		        Secondary = "ability_throw_sand", SecondaryAir = "none", Utility = "ability_burrow_intro_in_ground", UtilityLoop = "burrowing_loop",
		        SpecialStart = "ability_tornado_cast", Special = "ability_burrow_spinning_start", UltStart = "item_throw", UltLoop = "none", UltEnd = "none", SpecialLoop = "ability_tornado_idle",
		        Melee = "melee_quick_1", MeleeAlt = "melee_quick_2", Death = "none", MeleeHeavy = "none", MeleeAir = "none", DashAir = "none", Slam = "none", Float = "none", RestBones = new[] { "none" }, ClothChains = 0.0f, RunArm = "none", ReloadFit = true
		    },
		    new AnimRow {
		        Hero = "viscous", UpperBodyBone = "spine_0", GunArms = "R", GunBone = "weapon_bone_R", GunHand = "hand_R", Muzzle = "muzzle_fx", MuzzleLeft = "none", MuzzleForward = 0.0f, ClothParents = new[] { "none" },
		        RagdollBones = new[] { "pelvis", "spine_1", "spine_3", "head", "arm_upper_L", "arm_lower_L", "arm_upper_R", "arm_lower_R", "leg_upper_L", "leg_lower_L", "leg_upper_R", "leg_lower_R" }, RagdollThickness = 0.3f, RigPrefix = "none", LoopSecondary = false, SpringRoots = new[] { "none" }, SpringStiffness = 0.0f, SpringDamping = 0.0f, SpringGravity = 0.0f, PropBones = new[] { "none" }, SteadyClips = new[] { "none" }, HoldBones = new[] { "none" },
		        AimPose = "weapon_stand_idle", Idle = "weapon_stand_idle",
		        RunN = "weapon_run_n", RunS = "weapon_run_s", RunE = "weapon_run_e", RunW = "weapon_run_w", Sprint = "sprint_run_n",
		        JumpStart = "jump_start", JumpAir = "jump_in_air_loop", Land = "none",
		        Fire = "none", FireAlt = "none", Reload = "reload_idle",
		        Secondary = "throw", SecondaryAir = "none", Utility = "ability_generic_cast", UtilityLoop = "none",
		        SpecialStart = "none", Special = "ability_puddle_punch", UltStart = "ability_goo_ball_intro", UltLoop = "none", UltEnd = "none", SpecialLoop = "none",
		        Melee = "none", MeleeAlt = "none", Death = "none", MeleeHeavy = "none", MeleeAir = "none", DashAir = "none", Slam = "none", Float = "none", RestBones = new[] { "none" }, ClothChains = 0.0f, RunArm = "none", ReloadFit = true
		    },
		    new AnimRow {
		        Hero = "ratking", UpperBodyBone = "spine_0", GunArms = "LR", GunBone = "weaponPivot", GunHand = "hand_R", Muzzle = "muzzle_fx", MuzzleLeft = "none", MuzzleForward = 1.02f, ClothParents = new[] { "none" },
		        RagdollBones = new[] { "pelvis", "spine_1", "spine_3", "head", "arm_upper_L", "arm_lower_L", "arm_upper_R", "arm_lower_R", "leg_upper_L", "leg_lower_L", "leg_upper_R", "leg_lower_R" }, RagdollThickness = 0.3f, RigPrefix = "none", LoopSecondary = false, SpringRoots = new[] { "cloakA_0", "cloakB_0", "cloakC_0", "cloakD_0", "cloakE_0", "tail_1" }, SpringStiffness = 0.12f, SpringDamping = 0.18f, SpringGravity = 9.0f, PropBones = new[] { "banner_0" }, SteadyClips = new[] { "none" }, HoldBones = new[] { "none" },
		        AimPose = "weapon_stand_idle", Idle = "weapon_stand_idle",
		        RunN = "weapon_run_n", RunS = "weapon_run_s", RunE = "weapon_run_e", RunW = "weapon_run_w", Sprint = "weapon_run_n",
		        JumpStart = "jump_ground", JumpAir = "in_air_loop_down", Land = "none",
		        Fire = "none", FireAlt = "none", Reload = "reload_stand_idle",
		        Secondary = "ability_scrap_grenade_toss", SecondaryAir = "none", Utility = "ability_ratty_guard", UtilityLoop = "none",
		        SpecialStart = "ability_bearer_start", Special = "ability_bearer_flag_plant", UltStart = "ability_nibble", UltLoop = "none", UltEnd = "none", SpecialLoop = "ability_bearer_charge_air",
		        Melee = "none", MeleeAlt = "none", Death = "none", MeleeHeavy = "none", MeleeAir = "none", DashAir = "none", Slam = "none", Float = "none", RestBones = new[] { "none" }, ClothChains = 0.0f, RunArm = "none", ReloadFit = true
		    },
		    new AnimRow {
		        Hero = "billy", UpperBodyBone = "spine_0", GunArms = "R", GunBone = "weaponPivot", GunHand = "hand_R", Muzzle = "muzzle_fx", MuzzleLeft = "none", MuzzleForward = 0.0f, ClothParents = new[] { "none" },
		        RagdollBones = new[] { "pelvis", "spine_1", "spine_3", "head", "arm_upper_L", "arm_lower_L", "arm_upper_R", "arm_lower_R", "leg_upper_L", "leg_lower_L", "leg_upper_R", "leg_lower_R" }, RagdollThickness = 0.3f, RigPrefix = "none", LoopSecondary = false, SpringRoots = new[] { "none" }, SpringStiffness = 0.0f, SpringDamping = 0.0f, SpringGravity = 0.0f, PropBones = new[] { "none" }, SteadyClips = new[] { "none" }, HoldBones = new[] { "none" },
		        AimPose = "weapon_stand_idle", Idle = "weapon_stand_idle",
		        RunN = "weapon_run_n", RunS = "weapon_run_s", RunE = "weapon_run_e", RunW = "weapon_run_w", Sprint = "weapon_run_n",
		        JumpStart = "jump_ground", JumpAir = "in_air_loop_down", Land = "none",
		        Fire = "none", FireAlt = "none", Reload = "reload_idle",
		        Secondary = "melee_quick_1", SecondaryAir = "none", Utility = "ult_intro_throw_bat_in_air", UtilityLoop = "none",
		        SpecialStart = "ability_goat_ram_intro", Special = "ability_goat_ram_end", UltStart = "throw", UltLoop = "ability_ult_tether_loop", UltEnd = "ability_ult_tether_pull", SpecialLoop = "ability_goat_ram_loop",
		        Melee = "melee_quick_1", MeleeAlt = "melee_quick_2", Death = "none", MeleeHeavy = "melee_quick_overhand_1", MeleeAir = "melee_in_air_hit", DashAir = "dash_air_forward", Slam = "melee_in_air_dash_down", Float = "none", RestBones = new[] { "none" }, ClothChains = 0.0f, RunArm = "none", ReloadFit = true
		    },
		    new AnimRow {
		        Hero = "wraith", UpperBodyBone = "spine_0", GunArms = "LR", GunBone = "none", GunHand = "hand_R", Muzzle = "muzzle_fx", MuzzleLeft = "none", MuzzleForward = 0.0f, ClothParents = new[] { "pelvis", "spine_0", "spine_1", "spine_2", "spine_3" },
		        RagdollBones = new[] { "pelvis", "spine_1", "spine_3", "head", "arm_upper_L", "arm_lower_L", "arm_upper_R", "arm_lower_R", "leg_upper_L", "leg_lower_L", "leg_upper_R", "leg_lower_R" }, RagdollThickness = 0.3f, RigPrefix = "none", LoopSecondary = false, SpringRoots = new[] { "coat_0", "coattail_0_L", "coattail_0_R", "ponytail_0" }, SpringStiffness = 0.10f, SpringDamping = 0.12f, SpringGravity = 9.0f, PropBones = new[] { "none" }, SteadyClips = new[] { "none" }, HoldBones = new[] { "none" },
		        AimPose = "weapon_stand_idle", Idle = "weapon_stand_idle",
		        RunN = "weapon_run_n", RunS = "weapon_run_s", RunE = "weapon_run_e", RunW = "weapon_run_w", Sprint = "primary_sprint_n",
		        JumpStart = "jump_start", JumpAir = "jump_in_air_loop", Land = "none",
		        Fire = "none", FireAlt = "none", Reload = "reload_idle",
		        Secondary = "ability_card_trick", SecondaryAir = "ability_card_trick_cast_in_air", Utility = "ability_teleport_cast", UtilityLoop = "none",
		        SpecialStart = "none", Special = "ability_full_auto", UltStart = "ability_telekinesis_cast", UltLoop = "ability_telekinesis", UltEnd = "none", SpecialLoop = "none",
		        Melee = "none", MeleeAlt = "none", Death = "death_static_1", MeleeHeavy = "none", MeleeAir = "none", DashAir = "none", Slam = "none", Float = "none", RestBones = new[] { "none" }, ClothChains = 0.0f, RunArm = "none", ReloadFit = true
		    },
		    new AnimRow {
		        Hero = "mina", UpperBodyBone = "spine_1", GunArms = "LR", GunBone = "weaponPivot", GunHand = "hand_L", Muzzle = "muzzle_fx", MuzzleLeft = "none", MuzzleForward = 0.0f, ClothParents = new[] { "none" },
		        RagdollBones = new[] { "pelvis", "spine_1", "spine_3", "head", "arm_upper_L", "arm_lower_L", "arm_upper_R", "arm_lower_R", "leg_upper_L", "leg_lower_L", "leg_upper_R", "leg_lower_R" }, RagdollThickness = 0.28f, RigPrefix = "none", LoopSecondary = false, SpringRoots = new[] { "skirt_0", "skirt_a_0_L", "skirt_b_0_L", "skirt_b_0_R", "skirt_a_0_R", "hair_0", "hair_0_L", "hair_0_R", "purse_charm_0" }, SpringStiffness = 0.12f, SpringDamping = 0.10f, SpringGravity = 9.0f, PropBones = new[] { "none" }, SteadyClips = new[] { "none" }, HoldBones = new[] { "umbrella>hand_R" },
		        AimPose = "vampirebat_weapon_stand_idle", Idle = "vampirebat_weapon_stand_idle",
		        RunN = "vampirebat_weapon_run_n", RunS = "vampirebat_weapon_run_s", RunE = "vampirebat_weapon_run_e", RunW = "vampirebat_weapon_run_w", Sprint = "vampirebat_outofcombat_run_n",
		        JumpStart = "none", JumpAir = "vampirebat_in_air_loop_down", Land = "none",
		        Fire = "none", FireAlt = "none", Reload = "vampirebat_reload_idle",
		        Secondary = "vampirebat_ability_rake", SecondaryAir = "none", Utility = "none", UtilityLoop = "none",
		        SpecialStart = "vampirebat_ability_ult_start", Special = "none", UltStart = "none", UltLoop = "none", UltEnd = "none", SpecialLoop = "vampirebat_ability_ult_loop",
		        Melee = "none", MeleeAlt = "none", Death = "none", MeleeHeavy = "none", MeleeAir = "none", DashAir = "none", Slam = "none", Float = "vampirebat_in_air_loop_glide", RestBones = new[] { "none" }, ClothChains = 0.0f, RunArm = "none", ReloadFit = true
		    },
		    new AnimRow {
		        Hero = "pocket", UpperBodyBone = "spine_0", GunArms = "R", GunBone = "none", GunHand = "hand_R", Muzzle = "muzzle_fx", MuzzleLeft = "none", MuzzleForward = 0.0f, ClothParents = new[] { "pelvis", "spine_0", "spine_1", "spine_2", "spine_3" },
		        RagdollBones = new[] { "pelvis", "spine_1", "spine_3", "head", "arm_upper_L", "arm_lower_L", "arm_upper_R", "arm_lower_R", "leg_upper_L", "leg_lower_L", "leg_upper_R", "leg_lower_R" }, RagdollThickness = 0.3f, RigPrefix = "none", LoopSecondary = false, SpringRoots = new[] { "scarf_0_L", "scarf_0_R", "hair_0_L", "hair_0_R" }, SpringStiffness = 0.12f, SpringDamping = 0.10f, SpringGravity = 9.0f, PropBones = new[] { "none" }, SteadyClips = new[] { "none" }, HoldBones = new[] { "none" },
		        AimPose = "weapon_stand_idle", Idle = "weapon_stand_idle",
		        RunN = "weapon_run_n", RunS = "weapon_run_s", RunE = "weapon_run_e", RunW = "weapon_run_w", Sprint = "sprint_355_n",
		        JumpStart = "none", JumpAir = "jump_in_air_loop", Land = "none",
		        Fire = "none", FireAlt = "none", Reload = "reload_idle",
		        Secondary = "ability_barrage_start", SecondaryAir = "ability_barrage_loop", Utility = "throw", UtilityLoop = "none",
		        SpecialStart = "ability_enchant_satchel_start", Special = "ability_enchant_satchel_exit", UltStart = "item_throw", UltLoop = "none", UltEnd = "none", SpecialLoop = "none",
		        Melee = "none", MeleeAlt = "none", Death = "none", MeleeHeavy = "none", MeleeAir = "none", DashAir = "dash_air_forward", Slam = "none", Float = "none", RestBones = new[] { "suitcase1", "suitcase2" }, ClothChains = 1.15f, RunArm = "clavicle_L", ReloadFit = true
		    },
		    new AnimRow {
		        Hero = "victor", UpperBodyBone = "spine_0", GunArms = "LR", GunBone = "weaponPivot", GunHand = "hand_R", Muzzle = "muzzle_fx", MuzzleLeft = "none", MuzzleForward = 0.0f, ClothParents = new[] { "none" },
		        RagdollBones = new[] { "pelvis", "spine_1", "spine_3", "head", "arm_upper_L", "arm_lower_L", "arm_upper_R", "arm_lower_R", "leg_upper_L", "leg_lower_L", "leg_upper_R", "leg_lower_R" }, RagdollThickness = 0.35f, RigPrefix = "none", LoopSecondary = false, SpringRoots = new[] { "none" }, SpringStiffness = 0.0f, SpringDamping = 0.0f, SpringGravity = 0.0f, PropBones = new[] { "none" }, SteadyClips = new[] { "none" }, HoldBones = new[] { "none" },
		        AimPose = "weapon_stand_idle", Idle = "weapon_stand_idle",
		        RunN = "weapon_run_n", RunS = "weapon_run_s", RunE = "weapon_run_e", RunW = "weapon_run_w", Sprint = "out_of_combat_run_n",
		        JumpStart = "none", JumpAir = "in_air_loop_apex", Land = "none",
		        Fire = "none", FireAlt = "none", Reload = "reload_idle",
		        Secondary = "ability_jumpstart", SecondaryAir = "none", Utility = "ability_pain_battery", UtilityLoop = "none",
		        SpecialStart = "cast_channeling_start", Special = "cast_end", UltStart = "ability_reanimation", UltLoop = "zipline_attached_loop", UltEnd = "none", SpecialLoop = "none",
		        Melee = "none", MeleeAlt = "none", Death = "none", MeleeHeavy = "none", MeleeAir = "none", DashAir = "dash_air_forward", Slam = "none", Float = "none", RestBones = new[] { "none" }, ClothChains = 0.0f, RunArm = "none", ReloadFit = true
		    },
		    new AnimRow {
		        Hero = "paige", UpperBodyBone = "spine_0", GunArms = "LR", GunBone = "weaponPivot", GunHand = "hand_L", Muzzle = "book_top", MuzzleLeft = "none", MuzzleForward = 0.0f, ClothParents = new[] { "none" },
		        RagdollBones = new[] { "pelvis", "spine_1", "spine_3", "head", "arm_upper_L", "arm_lower_L", "arm_upper_R", "arm_lower_R", "leg_upper_L", "leg_lower_L", "leg_upper_R", "leg_lower_R" }, RagdollThickness = 0.35f, RigPrefix = "none", LoopSecondary = false, SpringRoots = new[] { "none" }, SpringStiffness = 0.0f, SpringDamping = 0.0f, SpringGravity = 0.0f, PropBones = new[] { "none" }, SteadyClips = new[] { "none" }, HoldBones = new[] { "none" },
		        AimPose = "weapon_stand_idle", Idle = "weapon_stand_idle",
		        RunN = "weapon_run_n", RunS = "weapon_run_s", RunE = "weapon_run_e", RunW = "weapon_run_w", Sprint = "out_of_combat_run_n",
		        JumpStart = "none", JumpAir = "in_air_loop_apex", Land = "none",
		        Fire = "none", FireAlt = "none", Reload = "reload_idle",
		        Secondary = "cast_start", SecondaryAir = "none", Utility = "ability_excalibur_cast", UtilityLoop = "ability_excalibur_cast_complete",
		        SpecialStart = "ability_knights_charge_cast", Special = "ability_knights_charge", UltStart = "ability_knights_charge_cast", UltLoop = "ability_knights_charge", UltEnd = "none", SpecialLoop = "none",
		        Melee = "none", MeleeAlt = "none", Death = "none", MeleeHeavy = "none", MeleeAir = "none", DashAir = "dash_air_forward", Slam = "none", Float = "none", RestBones = new[] { "none" }, ClothChains = 0.0f, RunArm = "none", ReloadFit = true
		    },
		    new AnimRow {
		        Hero = "baba", UpperBodyBone = "baba_spine_0", GunArms = "LR", GunBone = "weaponPivot", GunHand = "hand_R", Muzzle = "weaponTip", MuzzleLeft = "none", MuzzleForward = 0.0f, ClothParents = new[] { "none" },
		        RagdollBones = new[] { "pelvis", "baba_spine_1", "baba_spine_3", "baba_head", "baba_arm_upper_L", "baba_arm_lower_L", "baba_arm_upper_R", "baba_arm_lower_R", "leg_upper_L", "leg_lower_L", "leg_upper_R", "leg_lower_R" }, RagdollThickness = 0.35f, RigPrefix = "baba_", LoopSecondary = false, SpringRoots = new[] { "none" }, SpringStiffness = 0.0f, SpringDamping = 0.0f, SpringGravity = 0.0f, PropBones = new[] { "none" }, SteadyClips = new[] { "none" }, HoldBones = new[] { "none" },
		        AimPose = "weapon_stand_idle", Idle = "weapon_stand_idle",
		        RunN = "weapon_run_n", RunS = "weapon_run_s", RunE = "weapon_run_e", RunW = "weapon_run_w", Sprint = "out_of_combat_run_n",
		        JumpStart = "none", JumpAir = "in_air_loop_apex", Land = "none",
		        Fire = "none", FireAlt = "none", Reload = "reload_idle",
		        Secondary = "ability_threadsap_cast", SecondaryAir = "none", Utility = "ability_bench_run_stand_idle", UtilityLoop = "ability_bench_run_n",
		        SpecialStart = "ability_hex_casting", Special = "ability_hex_throw", UltStart = "ability_pigeon_assault_castcomplete", UltLoop = "none", UltEnd = "none", SpecialLoop = "ability_hex_channeling",
		        Melee = "none", MeleeAlt = "none", Death = "none", MeleeHeavy = "ability_bench_slam_start", MeleeAir = "ability_bench_in_air_loop_apex", DashAir = "dash_air_forward", Slam = "ability_bench_slam_hit", Float = "none", RestBones = new[] { "none" }, ClothChains = 0.0f, RunArm = "none", ReloadFit = true
		    }
		};
	}
}
