/*
 * Holds a fixed table of equipment entries, one per hero, each tying an id to a hero key, a skill
 * key, two display strings, three flags and a figure string. The only data path is the static All
 * array, built once when the class is first used. Nothing here looks up, filters or checks rows,
 * so any search by Id or Hero is left to callers. Rows are plain objects with public fields, so
 * every reader of All shares the same instances and sees any change made to them.
 */
namespace DeadlockOfRain.Sheets
{
    /// <summary>
    /// Has no constructor of its own, so each row is built with an object initializer, and any
    /// field left out of the initializer keeps its default of null or false.
    /// </summary>
    public sealed class EquipmentRow
    {
        /// <summary>
        /// Id differs in each of the 14 rows. Most Ids are "eq_" plus the Skill key, as
        /// eq_haze_bullet_dance with haze_bullet_dance, but eq_paige_green_knight pairs with
        /// paige_ult and eq_baba_birds with baba_ult, so an Id cannot be built from its Skill. In
        /// every row, Skill starts with the Hero key. PickupText and Lore are only text: their
        /// durations, ranges and percentages are read by nothing here, so if a skill's numbers
        /// change, its text must be edited by hand to match.
        /// </summary>
        public string Id, Hero, Skill, PickupText, Lore;
        /// <summary>
        /// All three flags are set to true in every row shown. A new row that leaves any of them
        /// out of its initializer gets false for it, unlike all the others.
        /// </summary>
        public bool CanDrop, EnigmaCompatible, RandomTrigger;
        /// <summary>
        /// Holds the string "all" in every row. Like the other fields, it stays null if a row's
        /// initializer omits it.
        /// </summary>
        public string Figure;

        /// <summary>
        /// readonly only fixes which array the field points to: slots can still be replaced and row
        /// fields changed at run time by any caller. Entries keep declaration order, index 0 being
        /// haze and index 13 being baba. A new equipment is added as another initializer line, and
        /// nothing checks that its Id or Hero is not already used.
        /// </summary>
        public static readonly EquipmentRow[] All = new EquipmentRow[]
        {
            new EquipmentRow { Id = "eq_haze_bullet_dance",     Hero = "haze",    Skill = "haze_bullet_dance",     PickupText = "Spin and fire at every enemy nearby, evading attacks.",                  Lore = "Haze never misses twice. The second shot is for the one who saw the first.",                                                                                                                                      CanDrop = true, EnigmaCompatible = true, RandomTrigger = true, Figure = "all" },
            new EquipmentRow { Id = "eq_abrams_seismic",        Hero = "abrams",  Skill = "abrams_seismic",        PickupText = "Leap, hover and crash down on the spot you pick, stunning everything there.", Lore = "\"Case closed.\" The crater was the only evidence left.",                                                                                                                                                              CanDrop = true, EnigmaCompatible = true, RandomTrigger = true, Figure = "all" },
            new EquipmentRow { Id = "eq_seven_thunderhead",     Hero = "seven",   Skill = "seven_thunderhead",     PickupText = "Call a storm where you stand: lightning strikes enemies inside, allies get a Warbanner.", Lore = "The storm follows Seven the way a dog follows its master: loyal, loud, and dangerous to strangers.",                                                                                                                      CanDrop = true, EnigmaCompatible = true, RandomTrigger = true, Figure = "all" },
            new EquipmentRow { Id = "eq_infernus_combustion",   Hero = "infernus",Skill = "infernus_combustion",   PickupText = "Become a bomb: after 3s, explode, stunning everything nearby. Kills heal you.",    Lore = "Infernus doesn't run from fires. He is the fire.",                                                                                                                                                                                CanDrop = true, EnigmaCompatible = true, RandomTrigger = true, Figure = "all" },
            new EquipmentRow { Id = "eq_mokrill_dust_devil",    Hero = "mokrill", Skill = "mokrill_dust_devil",    PickupText = "Spin into a sand tornado for 8s, pulling enemies in and grinding them down.",                 Lore = "Mo digs, Mo spins. The desert goes where Mo goes, and so does everything standing in it.",                                                                                                                                     CanDrop = true, EnigmaCompatible = true, RandomTrigger = true, Figure = "all" },
            new EquipmentRow { Id = "eq_viscous_gooball",       Hero = "viscous", Skill = "viscous_gooball",       PickupText = "Become a huge ball of goo for 10s: roll into enemies to smash and launch them, jump to slam.",  Lore = "Cubes are for healing. Balls are for something else entirely.",                                                                                                                                                                    CanDrop = true, EnigmaCompatible = true, RandomTrigger = true, Figure = "all" },
            new EquipmentRow { Id = "eq_ratking_swarm",         Hero = "ratking", Skill = "ratking_swarm",         PickupText = "Release 50 rats that latch onto enemies within 40m and bite until they die, for 15s.",        Lore = "Every sewer has a king. Every king has subjects. They are hungry.",                                                                                                                                                                  CanDrop = true, EnigmaCompatible = true, RandomTrigger = true, Figure = "all" },
            new EquipmentRow { Id = "eq_billy_chains",          Hero = "billy",   Skill = "billy_chains",          PickupText = "Up to 20 chains, one per enemy within 20m (up to 5 on a boss): haul them into the air and slam them into the floor.", Lore = "The punk goat doesn't fight fair. He fights everyone at once.",                                                                                                                                            CanDrop = true, EnigmaCompatible = true, RandomTrigger = true, Figure = "all" },
            new EquipmentRow { Id = "eq_wraith_telekinesis",    Hero = "wraith",  Skill = "wraith_telekinesis",    PickupText = "Lift every enemy within 30m and throw them 50m where you aim.",                              Lore = "The house always wins. Especially when the house can move the table.",                                                                                                                                                            CanDrop = true, EnigmaCompatible = true, RandomTrigger = true, Figure = "all" },
            new EquipmentRow { Id = "eq_mina_mist",             Hero = "mina",    Skill = "mina_mist",             PickupText = "Become a flock of bats for 8s, biting everything you fly through, then reform in a 3000% burst.", Lore = "Every party ends. Hers end with the guests running for the doors and something with wings between them and it.",                                                                                         CanDrop = true, EnigmaCompatible = true, RandomTrigger = true, Figure = "all" },
            new EquipmentRow { Id = "eq_pocket_frog",           Hero = "pocket",  Skill = "pocket_frog",           PickupText = "Become a giant, ever-hopping frog for 8s: every landing splashes for 1000%, Space for a 2000% high leap.", Lore = "Nobody knows what else is in the briefcase. Nobody who has seen the frog asks.",                                                                                                                                    CanDrop = true, EnigmaCompatible = true, RandomTrigger = true, Figure = "all" },
            new EquipmentRow { Id = "eq_victor_reanimation",    Hero = "victor",  Skill = "victor_reanimation",    PickupText = "Rise into a lightning strike that stuns everything within 30m, then carry 10 Ukuleles and 10 Tesla Coils for 20s.", Lore = "The heart stops. Something with a lot of volts starts it again, and everybody nearby regrets being close.", CanDrop = true, EnigmaCompatible = true, RandomTrigger = true, Figure = "all" },
            new EquipmentRow { Id = "eq_paige_green_knight",    Hero = "paige",   Skill = "paige_ult",             PickupText = "A giant green knight rides beside you and charges 5 times at the strongest enemy in 100m, trampling for 6000% damage each charge.", Lore = "The last page of the story is always the same: the knight rides, and the heroine lives.", CanDrop = true, EnigmaCompatible = true, RandomTrigger = true, Figure = "all" },
            new EquipmentRow { Id = "eq_baba_birds",            Hero = "baba",    Skill = "baba_ult",              PickupText = "A tornado of pigeons spins around you for 10s, growing with every enemy your abilities hit.", Lore = "She never runs out of bread. The birds have noticed.",                                                                                                         CanDrop = true, EnigmaCompatible = true, RandomTrigger = true, Figure = "all" },
        };
    }
}
