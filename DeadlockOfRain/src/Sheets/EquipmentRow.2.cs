/*
 * Holds a fixed catalogue of nine equipment rows, each tying an equipment id to a hero, that
 * hero's skill, two display strings and three flags. The rows are built by object initialisers in
 * the static All array, so finding a row by Id or Hero means scanning that array. Nothing here
 * enforces unique ids; the nine shown are all distinct.
 */
namespace DeadlockOfRain.Sheets;

/// <summary>
/// Plain public fields and no constructor let the table below fill each row with object
/// initialisers.
/// </summary>
public sealed class EquipmentRow
{
    /// <summary>
    /// Every row builds this as "eq_" followed by its Skill value, for example eq_haze_bullet_dance
    /// for haze_bullet_dance.
    /// </summary>
    public string Id;
    public string Hero;
    /// <summary>
    /// Each Skill value here begins with the Hero value and an underscore, as seven_thunderhead
    /// does for seven.
    /// </summary>
    public string Skill;
    public string PickupText;
    /// <summary>
    /// Strings may hold escaped quotes, as the abrams row shows.
    /// </summary>
    public string Lore;
    /// <summary>
    /// CanDrop, EnigmaCompatible and RandomTrigger are true in every row, so a filter on any of
    /// them keeps all nine.
    /// </summary>
    public bool CanDrop;
    public bool EnigmaCompatible;
    public bool RandomTrigger;
    /// <summary>
    /// Every row sets this to "all".
    /// </summary>
    public string Figure;

    /// <summary>
    /// Readonly only stops the field from being reassigned; the array slots and each row's fields
    /// stay writable, so a change made at runtime is seen by every reader.
    /// </summary>
    public static readonly EquipmentRow[] All = new EquipmentRow[] {
new EquipmentRow { Id = "eq_haze_bullet_dance", Hero = "haze", Skill = "haze_bullet_dance", PickupText = "Spin and fire at every enemy nearby, evading attacks.", Lore = "Haze never misses twice. The second shot is for the one who saw the first.", CanDrop = true, EnigmaCompatible = true, RandomTrigger = true, Figure = "all" },
new EquipmentRow { Id = "eq_abrams_seismic", Hero = "abrams", Skill = "abrams_seismic", PickupText = "Leap, hover and crash down on the spot you pick, stunning everything there.", Lore = "\"Case closed.\" The crater was the only evidence left.", CanDrop = true, EnigmaCompatible = true, RandomTrigger = true, Figure = "all" },
new EquipmentRow { Id = "eq_seven_thunderhead", Hero = "seven", Skill = "seven_thunderhead", PickupText = "Call a storm where you stand: lightning strikes enemies inside, allies get a Warbanner.", Lore = "The storm follows Seven the way a dog follows its master: loyal, loud, and dangerous to strangers.", CanDrop = true, EnigmaCompatible = true, RandomTrigger = true, Figure = "all" },
new EquipmentRow { Id = "eq_infernus_combustion", Hero = "infernus", Skill = "infernus_combustion", PickupText = "Become a bomb: after 3s, explode, stunning everything nearby. Kills heal you.", Lore = "Infernus doesn't run from fires. He is the fire.", CanDrop = true, EnigmaCompatible = true, RandomTrigger = true, Figure = "all" },
new EquipmentRow { Id = "eq_mokrill_dust_devil", Hero = "mokrill", Skill = "mokrill_dust_devil", PickupText = "Spin into a sand tornado for 8s, pulling enemies in and grinding them down.", Lore = "Mo digs, Mo spins. The desert goes where Mo goes, and so does everything standing in it.", CanDrop = true, EnigmaCompatible = true, RandomTrigger = true, Figure = "all" },
new EquipmentRow { Id = "eq_viscous_gooball", Hero = "viscous", Skill = "viscous_gooball", PickupText = "Become a huge ball of goo for 10s: roll into enemies to smash and launch them, jump to slam.", Lore = "Cubes are for healing. Balls are for something else entirely.", CanDrop = true, EnigmaCompatible = true, RandomTrigger = true, Figure = "all" },
new EquipmentRow { Id = "eq_ratking_swarm", Hero = "ratking", Skill = "ratking_swarm", PickupText = "Release 50 rats that latch onto enemies within 40m and bite until they die, for 15s.", Lore = "Every sewer has a king. Every king has subjects. They are hungry.", CanDrop = true, EnigmaCompatible = true, RandomTrigger = true, Figure = "all" },
new EquipmentRow { Id = "eq_billy_chains", Hero = "billy", Skill = "billy_chains", PickupText = "Up to 20 chains, one per enemy within 20m (up to 5 on a boss): haul them into the air and slam them into the floor.", Lore = "The punk goat doesn't fight fair. He fights everyone at once.", CanDrop = true, EnigmaCompatible = true, RandomTrigger = true, Figure = "all" },
new EquipmentRow { Id = "eq_wraith_telekinesis", Hero = "wraith", Skill = "wraith_telekinesis", PickupText = "Lift every enemy within 30m and throw them 50m where you aim.", Lore = "The house always wins. Especially when the house can move the table.", CanDrop = true, EnigmaCompatible = true, RandomTrigger = true, Figure = "all" },
};
}
