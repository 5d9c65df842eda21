/*
 * Defines a fixed, in-memory table of rows. Each row ties a hero key and a trigger kind to a
 * slash-separated group path and to a few numeric settings. The class declares the ten columns as
 * public fields, and the static array All holds every row, written out as object initializers. The
 * rows are grouped by hero. Inside each hero the order is select, unselect, skill rows, the three
 * multikill rows, then idle rows. No lookup structure or behaviour lives here, so any query over
 * the table is a scan of All.
 */
namespace DeadlockOfRain.Sheets
{
	/// <summary>
	/// Plain row type with public mutable fields and only the implicit parameterless constructor.
	/// The rows in All are built through object initializers. Each entry sets all ten fields, so no
	/// field in the table is left null or zero by omission. A new row that skips a field gets null
	/// for a string or 0 for a float, and so departs from the literal "none" the table uses to mark
	/// an unused string column. Because the fields are writable, any code holding a row can change
	/// it for every other reader.
	/// </summary>
	public sealed class VoiceRow
	{
		/// <summary>
		/// Row key. The Ids in this table are distinct, while Group values repeat. Their spelling
		/// follows no single scheme: most skill rows end in "_vo", but some, such as
		/// "mokrill_sand", do not. Code should match whole Ids and not parse suffixes. This type
		/// has no index, so finding a row by Id means walking All.
		/// </summary>
		public string Id;
		/// <summary>
		/// Lower-case hero key, and all rows for one hero sit next to each other in All. It does
		/// not always equal the first segment of Group: abrams rows point under "atlas/", seven
		/// under "gigawatt/" and billy under "punkgoat/". Neither value can be derived from the
		/// other. Heroes also differ in row count. Some lack a "hunt" or "happy" idle row, baba has
		/// "baba_congrats" instead of a happy row, and mokrill and victor have three skill rows
		/// rather than four.
		/// </summary>
		public string Hero;
		/// <summary>
		/// One of five values in this table: "select", "unselect", "skill", "multikill" or "idle".
		/// The trigger decides which other columns carry data. Only "skill" rows name a Skill. Only
		/// "multikill" rows have nonzero Kills. Every non-skill row has Chance 1 and Gap 0.
		/// </summary>
		public string Trigger;
		/// <summary>
		/// Hero-prefixed ability key on "skill" rows, such as "haze_smoke_bomb". On every other
		/// trigger it is the literal string "none" rather than null. Within one hero the skill keys
		/// are distinct, although two of them may share a Group.
		/// </summary>
		public string Skill;
		/// <summary>
		/// Stored as a float but only ever holds whole numbers: 0, 4, 7 or 10. These small integers
		/// are exact in binary, so equality tests against them behave. Every hero has exactly one
		/// multikill row at each of 4, 7 and 10, and all other triggers carry 0. For example,
		/// haze_killstreak_mid is the row with Kills 7.
		/// </summary>
		public float Kills;
		/// <summary>
		/// Slash-separated path whose first segment is a per-hero folder. Most paths have two
		/// segments, but a few such as "atlas/emote/atlas_effort_melee_big" have three, so code
		/// splitting on '/' must not assume a fixed depth. Group is not unique. ratking_ring_vo and
		/// ratking_swarm_vo both use "ratking/ratking_use_power1", and paige_charge_vo and
		/// paige_ult_vo both use "bookworm/bookworm_use_power4".
		/// </summary>
		public string Group;
		/// <summary>
		/// Values range from 0.1 (billy_bat_vo) up to 1. The value is exactly 1 on every non-skill
		/// row and on one or two skill rows per hero. Literals such as 0.35f and 0.1f are not exact
		/// in binary floating point. Comparing them for equality with a computed value can fail,
		/// while comparing against the literal 1 is exact.
		/// </summary>
		public float Chance;
		/// <summary>
		/// Always paired with Chance in this table: Gap is 0 exactly where Chance is 1, and
		/// positive wherever Chance is below 1. The positive values used are 3, 6, 8, 10 and 20.
		/// For example, haze_sleep_dagger_vo has Chance 0.4 with Gap 8, and billy_bat_vo has Chance
		/// 0.1 with Gap 20. A new row should keep the two values consistent with that pairing.
		/// </summary>
		public float Gap;
		/// <summary>
		/// Declared as a float but written with integer literals, which C# converts implicitly.
		/// Only ratking_ring_vo sets a nonzero value, 6. Every other row has 0.
		/// </summary>
		public float Chain;
		/// <summary>
		/// Either the literal "none" or a comma-separated list of integers with no spaces. Only
		/// ratking_ring_vo and ratking_swarm_vo carry a list, and it is the same list in both rows.
		/// Those two rows also share the same Group, so editing one list without the other makes
		/// rows with the same path differ.
		/// </summary>
		public string SkipTakes;

		/// <summary>
		/// Built once by the static field initializer before the type is first used, with entries
		/// created in source order. readonly fixes only the array reference. Array slots and row
		/// fields can still be overwritten, and the change is seen by every reader of All. Array
		/// order is meaningful only as grouping: by hero, then by trigger block. A new row inside
		/// the list needs a separating comma, and the last entry has none.
		/// </summary>
		public static readonly VoiceRow[] All =
		{
			new VoiceRow { Id = "haze_select", Hero = "haze", Trigger = "select", Skill = "none", Kills = 0f, Group = "haze/haze_select", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "haze_unselect", Hero = "haze", Trigger = "unselect", Skill = "none", Kills = 0f, Group = "haze/haze_unselect", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "haze_sleep_dagger_vo", Hero = "haze", Trigger = "skill", Skill = "haze_sleep_dagger", Kills = 0f, Group = "haze/haze_use_power1", Chance = 0.4f, Gap = 8f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "haze_smoke_bomb_vo", Hero = "haze", Trigger = "skill", Skill = "haze_smoke_bomb", Kills = 0f, Group = "haze/haze_use_power2", Chance = 0.4f, Gap = 8f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "haze_phantom_strike_vo", Hero = "haze", Trigger = "skill", Skill = "haze_phantom_strike", Kills = 0f, Group = "haze/haze_use_phantom_strike", Chance = 0.4f, Gap = 8f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "haze_bullet_dance_vo", Hero = "haze", Trigger = "skill", Skill = "haze_bullet_dance", Kills = 0f, Group = "haze/haze_use_power4", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "haze_killstreak_start", Hero = "haze", Trigger = "multikill", Skill = "none", Kills = 4f, Group = "haze/haze_killstreak_start", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "haze_killstreak_mid", Hero = "haze", Trigger = "multikill", Skill = "none", Kills = 7f, Group = "haze/haze_killstreak_mid", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "haze_killstreak_high", Hero = "haze", Trigger = "multikill", Skill = "none", Kills = 10f, Group = "haze/haze_killstreak_high", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "haze_idle_hunt", Hero = "haze", Trigger = "idle", Skill = "none", Kills = 0f, Group = "haze/haze_hunt", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "haze_idle_happy", Hero = "haze", Trigger = "idle", Skill = "none", Kills = 0f, Group = "haze/haze_happy", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "abrams_select", Hero = "abrams", Trigger = "select", Skill = "none", Kills = 0f, Group = "atlas/atlas_select", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "abrams_unselect", Hero = "abrams", Trigger = "unselect", Skill = "none", Kills = 0f, Group = "atlas/atlas_unselect", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "abrams_siphon_vo", Hero = "abrams", Trigger = "skill", Skill = "abrams_siphon", Kills = 0f, Group = "atlas/atlas_use_power1", Chance = 0.4f, Gap = 8f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "abrams_charge_vo", Hero = "abrams", Trigger = "skill", Skill = "abrams_charge", Kills = 0f, Group = "atlas/atlas_use_power2", Chance = 0.4f, Gap = 8f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "abrams_haymaker_vo", Hero = "abrams", Trigger = "skill", Skill = "abrams_haymaker", Kills = 0f, Group = "atlas/emote/atlas_effort_melee_big", Chance = 0.6f, Gap = 3f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "abrams_seismic_vo", Hero = "abrams", Trigger = "skill", Skill = "abrams_seismic", Kills = 0f, Group = "atlas/atlas_use_power4", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "abrams_killstreak_start", Hero = "abrams", Trigger = "multikill", Skill = "none", Kills = 4f, Group = "atlas/atlas_killstreak_start", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "abrams_killstreak_mid", Hero = "abrams", Trigger = "multikill", Skill = "none", Kills = 7f, Group = "atlas/atlas_killstreak_mid", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "abrams_killstreak_high", Hero = "abrams", Trigger = "multikill", Skill = "none", Kills = 10f, Group = "atlas/atlas_killstreak_high", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "abrams_idle_hunt", Hero = "abrams", Trigger = "idle", Skill = "none", Kills = 0f, Group = "atlas/atlas_hunt", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "abrams_idle_happy", Hero = "abrams", Trigger = "idle", Skill = "none", Kills = 0f, Group = "atlas/atlas_happy", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "seven_select", Hero = "seven", Trigger = "select", Skill = "none", Kills = 0f, Group = "gigawatt/gigawatt_select", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "seven_unselect", Hero = "seven", Trigger = "unselect", Skill = "none", Kills = 0f, Group = "gigawatt/gigawatt_unselect", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "seven_lightning_ball_vo", Hero = "seven", Trigger = "skill", Skill = "seven_lightning_ball", Kills = 0f, Group = "gigawatt/gigawatt_use_power1", Chance = 0.4f, Gap = 8f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "seven_static_charge_vo", Hero = "seven", Trigger = "skill", Skill = "seven_static_charge", Kills = 0f, Group = "gigawatt/gigawatt_use_power2", Chance = 0.4f, Gap = 8f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "seven_storm_cloud_vo", Hero = "seven", Trigger = "skill", Skill = "seven_storm_cloud", Kills = 0f, Group = "gigawatt/gigawatt_use_power3", Chance = 0.4f, Gap = 8f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "seven_thunderhead_vo", Hero = "seven", Trigger = "skill", Skill = "seven_thunderhead", Kills = 0f, Group = "gigawatt/gigawatt_use_power4", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "seven_killstreak_start", Hero = "seven", Trigger = "multikill", Skill = "none", Kills = 4f, Group = "gigawatt/gigawatt_killstreak_start", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "seven_killstreak_mid", Hero = "seven", Trigger = "multikill", Skill = "none", Kills = 7f, Group = "gigawatt/gigawatt_killstreak_mid", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "seven_killstreak_high", Hero = "seven", Trigger = "multikill", Skill = "none", Kills = 10f, Group = "gigawatt/gigawatt_killstreak_high", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "seven_idle_hunt", Hero = "seven", Trigger = "idle", Skill = "none", Kills = 0f, Group = "gigawatt/gigawatt_hunt", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "seven_idle_happy", Hero = "seven", Trigger = "idle", Skill = "none", Kills = 0f, Group = "gigawatt/gigawatt_happy", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "infernus_select", Hero = "infernus", Trigger = "select", Skill = "none", Kills = 0f, Group = "inferno/inferno_select", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "infernus_unselect", Hero = "infernus", Trigger = "unselect", Skill = "none", Kills = 0f, Group = "inferno/inferno_unselect", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "infernus_napalm_vo", Hero = "infernus", Trigger = "skill", Skill = "infernus_napalm", Kills = 0f, Group = "inferno/inferno_use_power1", Chance = 0.4f, Gap = 8f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "infernus_flame_dash_vo", Hero = "infernus", Trigger = "skill", Skill = "infernus_flame_dash", Kills = 0f, Group = "inferno/inferno_use_power2", Chance = 0.4f, Gap = 8f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "infernus_torment_pulse_vo", Hero = "infernus", Trigger = "skill", Skill = "infernus_torment_pulse", Kills = 0f, Group = "inferno/emote/inferno_effort_general", Chance = 0.6f, Gap = 3f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "infernus_combustion_vo", Hero = "infernus", Trigger = "skill", Skill = "infernus_combustion", Kills = 0f, Group = "inferno/inferno_use_power4", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "infernus_killstreak_start", Hero = "infernus", Trigger = "multikill", Skill = "none", Kills = 4f, Group = "inferno/inferno_killstreak_start", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "infernus_killstreak_mid", Hero = "infernus", Trigger = "multikill", Skill = "none", Kills = 7f, Group = "inferno/inferno_killstreak_mid", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "infernus_killstreak_high", Hero = "infernus", Trigger = "multikill", Skill = "none", Kills = 10f, Group = "inferno/inferno_killstreak_high", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "infernus_idle_hunt", Hero = "infernus", Trigger = "idle", Skill = "none", Kills = 0f, Group = "inferno/inferno_hunt", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "infernus_idle_happy", Hero = "infernus", Trigger = "idle", Skill = "none", Kills = 0f, Group = "inferno/inferno_happy", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "mokrill_select", Hero = "mokrill", Trigger = "select", Skill = "none", Kills = 0f, Group = "krill/krill_select", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "mokrill_unselect", Hero = "mokrill", Trigger = "unselect", Skill = "none", Kills = 0f, Group = "krill/krill_unselect", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "mokrill_sand", Hero = "mokrill", Trigger = "skill", Skill = "mokrill_sand_blast", Kills = 0f, Group = "krill/krill_use_power3", Chance = 0.4f, Gap = 8f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "mokrill_burrow", Hero = "mokrill", Trigger = "skill", Skill = "mokrill_burrow", Kills = 0f, Group = "krill/krill_use_power2", Chance = 0.4f, Gap = 8f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "mokrill_tag_team", Hero = "mokrill", Trigger = "skill", Skill = "mokrill_tag_team", Kills = 0f, Group = "krill/krill_use_power4", Chance = 0.5f, Gap = 20f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "mokrill_streak4", Hero = "mokrill", Trigger = "multikill", Skill = "none", Kills = 4f, Group = "krill/krill_killstreak_start", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "mokrill_streak7", Hero = "mokrill", Trigger = "multikill", Skill = "none", Kills = 7f, Group = "krill/krill_killstreak_mid", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "mokrill_streak10", Hero = "mokrill", Trigger = "multikill", Skill = "none", Kills = 10f, Group = "krill/krill_killstreak_high", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "mokrill_hunt", Hero = "mokrill", Trigger = "idle", Skill = "none", Kills = 0f, Group = "krill/krill_hunt", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "mokrill_happy", Hero = "mokrill", Trigger = "idle", Skill = "none", Kills = 0f, Group = "krill/krill_happy", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "viscous_select", Hero = "viscous", Trigger = "select", Skill = "none", Kills = 0f, Group = "viscous/viscous_select", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "viscous_unselect", Hero = "viscous", Trigger = "unselect", Skill = "none", Kills = 0f, Group = "viscous/viscous_unselect", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "viscous_splatter_vo", Hero = "viscous", Trigger = "skill", Skill = "viscous_splatter", Kills = 0f, Group = "viscous/viscous_use_power1", Chance = 0.3f, Gap = 10f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "viscous_cube_vo", Hero = "viscous", Trigger = "skill", Skill = "viscous_cube", Kills = 0f, Group = "viscous/viscous_use_power2", Chance = 0.4f, Gap = 8f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "viscous_punch_vo", Hero = "viscous", Trigger = "skill", Skill = "viscous_punch", Kills = 0f, Group = "viscous/viscous_use_power3", Chance = 0.4f, Gap = 8f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "viscous_gooball_vo", Hero = "viscous", Trigger = "skill", Skill = "viscous_gooball", Kills = 0f, Group = "viscous/viscous_use_power4", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "viscous_streak4", Hero = "viscous", Trigger = "multikill", Skill = "none", Kills = 4f, Group = "viscous/viscous_killstreak_start", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "viscous_streak7", Hero = "viscous", Trigger = "multikill", Skill = "none", Kills = 7f, Group = "viscous/viscous_killstreak_mid", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "viscous_streak10", Hero = "viscous", Trigger = "multikill", Skill = "none", Kills = 10f, Group = "viscous/viscous_killstreak_high", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "viscous_hunt", Hero = "viscous", Trigger = "idle", Skill = "none", Kills = 0f, Group = "viscous/viscous_hunt", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "viscous_happy", Hero = "viscous", Trigger = "idle", Skill = "none", Kills = 0f, Group = "viscous/viscous_happy", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "ratking_select", Hero = "ratking", Trigger = "select", Skill = "none", Kills = 0f, Group = "ratking/ratking_select", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "ratking_unselect", Hero = "ratking", Trigger = "unselect", Skill = "none", Kills = 0f, Group = "ratking/ratking_unselect", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "ratking_scrap_vo", Hero = "ratking", Trigger = "skill", Skill = "ratking_scrap", Kills = 0f, Group = "ratking/ratking_use_power2", Chance = 0.3f, Gap = 10f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "ratking_ring_vo", Hero = "ratking", Trigger = "skill", Skill = "ratking_ring", Kills = 0f, Group = "ratking/ratking_use_power1", Chance = 1f, Gap = 0f, Chain = 6, SkipTakes = "106,111,114,116,117" },
			new VoiceRow { Id = "ratking_banner_vo", Hero = "ratking", Trigger = "skill", Skill = "ratking_banner", Kills = 0f, Group = "ratking/ratking_use_power4", Chance = 0.5f, Gap = 8f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "ratking_swarm_vo", Hero = "ratking", Trigger = "skill", Skill = "ratking_swarm", Kills = 0f, Group = "ratking/ratking_use_power1", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "106,111,114,116,117" },
			new VoiceRow { Id = "ratking_streak4", Hero = "ratking", Trigger = "multikill", Skill = "none", Kills = 4f, Group = "ratking/ratking_killstreak_start", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "ratking_streak7", Hero = "ratking", Trigger = "multikill", Skill = "none", Kills = 7f, Group = "ratking/ratking_killstreak_mid", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "ratking_streak10", Hero = "ratking", Trigger = "multikill", Skill = "none", Kills = 10f, Group = "ratking/ratking_killstreak_high", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "ratking_hunt", Hero = "ratking", Trigger = "idle", Skill = "none", Kills = 0f, Group = "ratking/ratking_hunt", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "billy_select", Hero = "billy", Trigger = "select", Skill = "none", Kills = 0f, Group = "punkgoat/punkgoat_select", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "billy_unselect", Hero = "billy", Trigger = "unselect", Skill = "none", Kills = 0f, Group = "punkgoat/punkgoat_unselect", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "billy_bat_vo", Hero = "billy", Trigger = "skill", Skill = "billy_bat", Kills = 0f, Group = "punkgoat/punkgoat_use_power3", Chance = 0.1f, Gap = 20f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "billy_bashdown_vo", Hero = "billy", Trigger = "skill", Skill = "billy_bashdown", Kills = 0f, Group = "punkgoat/punkgoat_use_power1", Chance = 0.35f, Gap = 10f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "billy_ram_vo", Hero = "billy", Trigger = "skill", Skill = "billy_ram", Kills = 0f, Group = "punkgoat/punkgoat_bespoke_ability_line", Chance = 0.5f, Gap = 10f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "billy_chains_vo", Hero = "billy", Trigger = "skill", Skill = "billy_chains", Kills = 0f, Group = "punkgoat/punkgoat_use_power4", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "billy_streak4", Hero = "billy", Trigger = "multikill", Skill = "none", Kills = 4f, Group = "punkgoat/punkgoat_killstreak_start", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "billy_streak7", Hero = "billy", Trigger = "multikill", Skill = "none", Kills = 7f, Group = "punkgoat/punkgoat_killstreak_mid", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "billy_streak10", Hero = "billy", Trigger = "multikill", Skill = "none", Kills = 10f, Group = "punkgoat/punkgoat_killstreak_high", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "billy_hunt", Hero = "billy", Trigger = "idle", Skill = "none", Kills = 0f, Group = "punkgoat/punkgoat_hunt", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "billy_happy", Hero = "billy", Trigger = "idle", Skill = "none", Kills = 0f, Group = "punkgoat/punkgoat_happy", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "wraith_select", Hero = "wraith", Trigger = "select", Skill = "none", Kills = 0f, Group = "wraith/wraith_select", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "wraith_unselect", Hero = "wraith", Trigger = "unselect", Skill = "none", Kills = 0f, Group = "wraith/wraith_unselect", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "wraith_card_vo", Hero = "wraith", Trigger = "skill", Skill = "wraith_card", Kills = 0f, Group = "wraith/wraith_use_power1", Chance = 0.3f, Gap = 10f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "wraith_mind_vo", Hero = "wraith", Trigger = "skill", Skill = "wraith_mind", Kills = 0f, Group = "wraith/wraith_use_power2", Chance = 0.5f, Gap = 8f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "wraith_fullauto_vo", Hero = "wraith", Trigger = "skill", Skill = "wraith_fullauto", Kills = 0f, Group = "wraith/wraith_use_power3", Chance = 0.7f, Gap = 6f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "wraith_telekinesis_vo", Hero = "wraith", Trigger = "skill", Skill = "wraith_telekinesis", Kills = 0f, Group = "wraith/wraith_use_power4", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "wraith_streak4", Hero = "wraith", Trigger = "multikill", Skill = "none", Kills = 4f, Group = "wraith/wraith_killstreak_start", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "wraith_streak7", Hero = "wraith", Trigger = "multikill", Skill = "none", Kills = 7f, Group = "wraith/wraith_killstreak_mid", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "wraith_streak10", Hero = "wraith", Trigger = "multikill", Skill = "none", Kills = 10f, Group = "wraith/wraith_killstreak_high", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "wraith_happy", Hero = "wraith", Trigger = "idle", Skill = "none", Kills = 0f, Group = "wraith/wraith_happy", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "mina_select", Hero = "mina", Trigger = "select", Skill = "none", Kills = 0f, Group = "vampirebat/vampirebat_select", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "mina_unselect", Hero = "mina", Trigger = "unselect", Skill = "none", Kills = 0f, Group = "vampirebat/vampirebat_unselect", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "mina_rake_vo", Hero = "mina", Trigger = "skill", Skill = "mina_rake", Kills = 0f, Group = "vampirebat/vampirebat_use_power1", Chance = 0.3f, Gap = 10f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "mina_retreat_vo", Hero = "mina", Trigger = "skill", Skill = "mina_retreat", Kills = 0f, Group = "vampirebat/vampirebat_use_power2", Chance = 0.4f, Gap = 10f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "mina_nox_vo", Hero = "mina", Trigger = "skill", Skill = "mina_nox", Kills = 0f, Group = "vampirebat/vampirebat_use_power4", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "mina_mist_vo", Hero = "mina", Trigger = "skill", Skill = "mina_mist", Kills = 0f, Group = "vampirebat/vampirebat_use_power3", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "mina_streak4", Hero = "mina", Trigger = "multikill", Skill = "none", Kills = 4f, Group = "vampirebat/vampirebat_killstreak_start", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "mina_streak7", Hero = "mina", Trigger = "multikill", Skill = "none", Kills = 7f, Group = "vampirebat/vampirebat_killstreak_mid", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "mina_streak10", Hero = "mina", Trigger = "multikill", Skill = "none", Kills = 10f, Group = "vampirebat/vampirebat_killstreak_high", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "mina_happy", Hero = "mina", Trigger = "idle", Skill = "none", Kills = 0f, Group = "vampirebat/vampirebat_happy", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "pocket_select", Hero = "pocket", Trigger = "select", Skill = "none", Kills = 0f, Group = "synth/synth_select", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "pocket_unselect", Hero = "pocket", Trigger = "unselect", Skill = "none", Kills = 0f, Group = "synth/synth_unselect", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "pocket_barrage_vo", Hero = "pocket", Trigger = "skill", Skill = "pocket_barrage", Kills = 0f, Group = "synth/synth_use_power1", Chance = 0.3f, Gap = 10f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "pocket_cloak_vo", Hero = "pocket", Trigger = "skill", Skill = "pocket_cloak", Kills = 0f, Group = "synth/synth_use_power2", Chance = 0.4f, Gap = 10f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "pocket_satchel_vo", Hero = "pocket", Trigger = "skill", Skill = "pocket_satchel", Kills = 0f, Group = "synth/synth_use_power3", Chance = 0.5f, Gap = 10f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "pocket_frog_vo", Hero = "pocket", Trigger = "skill", Skill = "pocket_frog", Kills = 0f, Group = "synth/synth_use_power4", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "pocket_streak4", Hero = "pocket", Trigger = "multikill", Skill = "none", Kills = 4f, Group = "synth/synth_killstreak_start", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "pocket_streak7", Hero = "pocket", Trigger = "multikill", Skill = "none", Kills = 7f, Group = "synth/synth_killstreak_mid", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "pocket_streak10", Hero = "pocket", Trigger = "multikill", Skill = "none", Kills = 10f, Group = "synth/synth_killstreak_high", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "pocket_hunt", Hero = "pocket", Trigger = "idle", Skill = "none", Kills = 0f, Group = "synth/synth_hunt", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "victor_select", Hero = "victor", Trigger = "select", Skill = "none", Kills = 0f, Group = "frank/frank_select", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "victor_unselect", Hero = "victor", Trigger = "unselect", Skill = "none", Kills = 0f, Group = "frank/frank_unselect", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "victor_battery_vo", Hero = "victor", Trigger = "skill", Skill = "victor_battery", Kills = 0f, Group = "frank/frank_use_power1", Chance = 0.3f, Gap = 10f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "victor_aura_vo", Hero = "victor", Trigger = "skill", Skill = "victor_aura", Kills = 0f, Group = "frank/frank_use_power3", Chance = 0.5f, Gap = 10f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "victor_reanimation_vo", Hero = "victor", Trigger = "skill", Skill = "victor_reanimation", Kills = 0f, Group = "frank/frank_use_power4", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "victor_streak4", Hero = "victor", Trigger = "multikill", Skill = "none", Kills = 4f, Group = "frank/frank_killstreak_start", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "victor_streak7", Hero = "victor", Trigger = "multikill", Skill = "none", Kills = 7f, Group = "frank/frank_killstreak_mid", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "victor_streak10", Hero = "victor", Trigger = "multikill", Skill = "none", Kills = 10f, Group = "frank/frank_killstreak_high", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "victor_hunt", Hero = "victor", Trigger = "idle", Skill = "none", Kills = 0f, Group = "frank/frank_hunt", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "paige_select", Hero = "paige", Trigger = "select", Skill = "none", Kills = 0f, Group = "bookworm/bookworm_select", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "paige_unselect", Hero = "paige", Trigger = "unselect", Skill = "none", Kills = 0f, Group = "bookworm/bookworm_unselect", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "paige_bookwyrm_vo", Hero = "paige", Trigger = "skill", Skill = "paige_bookwyrm", Kills = 0f, Group = "bookworm/bookworm_use_power1", Chance = 0.4f, Gap = 10f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "paige_read_vo", Hero = "paige", Trigger = "skill", Skill = "paige_read", Kills = 0f, Group = "bookworm/bookworm_use_power3", Chance = 0.5f, Gap = 10f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "paige_charge_vo", Hero = "paige", Trigger = "skill", Skill = "paige_charge", Kills = 0f, Group = "bookworm/bookworm_use_power4", Chance = 0.6f, Gap = 10f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "paige_ult_vo", Hero = "paige", Trigger = "skill", Skill = "paige_ult", Kills = 0f, Group = "bookworm/bookworm_use_power4", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "paige_streak4", Hero = "paige", Trigger = "multikill", Skill = "none", Kills = 4f, Group = "bookworm/bookworm_killstreak_start", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "paige_streak7", Hero = "paige", Trigger = "multikill", Skill = "none", Kills = 7f, Group = "bookworm/bookworm_killstreak_mid", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "paige_streak10", Hero = "paige", Trigger = "multikill", Skill = "none", Kills = 10f, Group = "bookworm/bookworm_killstreak_high", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "paige_hunt", Hero = "paige", Trigger = "idle", Skill = "none", Kills = 0f, Group = "bookworm/bookworm_hunt", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "paige_happy", Hero = "paige", Trigger = "idle", Skill = "none", Kills = 0f, Group = "bookworm/bookworm_happy", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "baba_select", Hero = "baba", Trigger = "select", Skill = "none", Kills = 0f, Group = "baba/baba_select", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "baba_unselect", Hero = "baba", Trigger = "unselect", Skill = "none", Kills = 0f, Group = "baba/baba_unselect", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "baba_threadsap_vo", Hero = "baba", Trigger = "skill", Skill = "baba_threadsap", Kills = 0f, Group = "baba/baba_use_power1", Chance = 0.35f, Gap = 10f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "baba_legs_vo", Hero = "baba", Trigger = "skill", Skill = "baba_legs", Kills = 0f, Group = "baba/baba_use_power2", Chance = 0.5f, Gap = 10f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "baba_brew_vo", Hero = "baba", Trigger = "skill", Skill = "baba_brew", Kills = 0f, Group = "baba/baba_use_power3", Chance = 0.5f, Gap = 10f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "baba_ult_vo", Hero = "baba", Trigger = "skill", Skill = "baba_ult", Kills = 0f, Group = "baba/baba_use_power4", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "baba_streak4", Hero = "baba", Trigger = "multikill", Skill = "none", Kills = 4f, Group = "baba/baba_killstreak_start", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "baba_streak7", Hero = "baba", Trigger = "multikill", Skill = "none", Kills = 7f, Group = "baba/baba_killstreak_mid", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "baba_streak10", Hero = "baba", Trigger = "multikill", Skill = "none", Kills = 10f, Group = "baba/baba_killstreak_high", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "baba_hunt", Hero = "baba", Trigger = "idle", Skill = "none", Kills = 0f, Group = "baba/baba_hunt", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" },
			new VoiceRow { Id = "baba_congrats", Hero = "baba", Trigger = "idle", Skill = "none", Kills = 0f, Group = "baba/baba_congrats", Chance = 1f, Gap = 0f, Chain = 0, SkipTakes = "none" }
		};
	}
}
