/*
 * Holds a fixed in-code table of fourteen hero stat rows, each pairing a lowercase hero key with
 * an analog body name and a set of base and per-level numbers. The table is a static readonly
 * array built by a field initializer, so it is filled before any code first reads StatRow.All, and
 * its order is the order in which the rows are written. The class has no methods, so readers take
 * values straight from the public fields. Only the array reference is readonly: any caller can
 * still reassign a row's fields, and every other reader of All then sees that change.
 */
namespace DeadlockOfRain.Sheets;

/// <summary>
/// One hero's Deadlock base stats, linear growth, and analog RoR2 chassis.
/// </summary>
public sealed class StatRow {
    /// <summary>
    /// Lowercase key that is distinct in every row of the table, so it can pick out a single row.
    /// </summary>
    public string Hero;
    /// <summary>
    /// Analog body name, which is not unique: Bandit2Body, TreebotBody, EngiBody and MercBody each
    /// appear in two rows (for example wraith and pocket), so a lookup by this value can match more
    /// than one hero.
    /// </summary>
    public string Analog;

    /// <summary>
    /// Base health runs from 110 to 180 across the rows, and mokrill has both the highest base and
    /// the highest per-level gain.
    /// </summary>
    public float BaseMaxHealth;
    /// <summary>
    /// Per-level health gain is 30% of base in most rows (110 gives 33, 160 gives 48, 175 gives
    /// 52.5). mokrill (180 with 75) and mina (150 with 27) do not follow that ratio.
    /// </summary>
    public float LevelMaxHealth;

    /// <summary>
    /// Every row has a base regen of 1 except abrams, which has 2.5.
    /// </summary>
    public float BaseRegen;
    /// <summary>
    /// Per-level regen is 20% of base in every row: 1 gives 0.2, and abrams' 2.5 gives 0.5.
    /// </summary>
    public float LevelRegen;

    /// <summary>
    /// Base damage is 12 in every row except mokrill (11) and paige (14).
    /// </summary>
    public float BaseDamage;
    /// <summary>
    /// Per-level damage is 20% of base in every row: 12 gives 2.4, 11 gives 2.2 and 14 gives 2.8.
    /// </summary>
    public float LevelDamage;

    /// <summary>
    /// Base armor is 0, 10, 20 or 25, with mokrill the highest at 25.
    /// </summary>
    public float BaseArmor;
    /// <summary>
    /// Zero in every row, so armor has no per-level growth in this table.
    /// </summary>
    public float LevelArmor;

    /// <summary>
    /// Base attack speed is 1 in every row.
    /// </summary>
    public float BaseAttackSpeed;
    /// <summary>
    /// Zero in every row, as is LevelCrit, so neither attack speed nor crit has any per-level
    /// growth in this table.
    /// </summary>
    public float LevelAttackSpeed;

    /// <summary>
    /// Base crit is 1 in every row.
    /// </summary>
    public float BaseCrit;
    public float LevelCrit;

    /// <summary>
    /// Only haze (7.5), abrams (7.0) and mokrill (6.3) differ from 7, and mokrill is the slowest.
    /// </summary>
    public float BaseMoveSpeed;
    /// <summary>
    /// Jump power is 15 in every row except viscous, which has 20.
    /// </summary>
    public float BaseJumpPower;
    /// <summary>
    /// Stored as a float even though every row sets a whole number; the integer literals 1 and 2
    /// convert to float implicitly. ratking is the only row with 2.
    /// </summary>
    public float BaseJumpCount;

    /// <summary>
    /// Acceleration, max shield and the sprint multiplier are the same in every row: 80, 0 and
    /// 1.45.
    /// </summary>
    public float BaseAcceleration;
    public float BaseMaxShield;
    public float SprintingSpeedMultiplier;

    /// <summary>All rows in declaration order.</summary>
    public static readonly StatRow[] All = new[] {
        new StatRow {
            // Each row is built with an object initializer, so any field a row leaves out keeps
            // its default value: null for the two strings and 0 for every float.
            Hero = "haze", Analog = "CommandoBody",
            BaseMaxHealth = 110f, LevelMaxHealth = 33f,
            BaseRegen = 1f, LevelRegen = 0.2f,
            BaseDamage = 12f, LevelDamage = 2.4f,
            BaseArmor = 0f, LevelArmor = 0f,
            BaseAttackSpeed = 1f, LevelAttackSpeed = 0f,
            BaseCrit = 1f, LevelCrit = 0f,
            BaseMoveSpeed = 7.5f, BaseJumpPower = 15f, BaseJumpCount = 1,
            BaseAcceleration = 80f, BaseMaxShield = 0f, SprintingSpeedMultiplier = 1.45f,
        },
        new StatRow {
            Hero = "abrams", Analog = "LoaderBody",
            BaseMaxHealth = 160f, LevelMaxHealth = 48f,
            BaseRegen = 2.5f, LevelRegen = 0.5f,
            BaseDamage = 12f, LevelDamage = 2.4f,
            BaseArmor = 20f, LevelArmor = 0f,
            BaseAttackSpeed = 1f, LevelAttackSpeed = 0f,
            BaseCrit = 1f, LevelCrit = 0f,
            BaseMoveSpeed = 7.0f, BaseJumpPower = 15f, BaseJumpCount = 1,
            BaseAcceleration = 80f, BaseMaxShield = 0f, SprintingSpeedMultiplier = 1.45f,
        },
        new StatRow {
            Hero = "seven", Analog = "MageBody",
            BaseMaxHealth = 110f, LevelMaxHealth = 33f,
            BaseRegen = 1f, LevelRegen = 0.2f,
            BaseDamage = 12f, LevelDamage = 2.4f,
            BaseArmor = 0f, LevelArmor = 0f,
            BaseAttackSpeed = 1f, LevelAttackSpeed = 0f,
            BaseCrit = 1f, LevelCrit = 0f,
            BaseMoveSpeed = 7f, BaseJumpPower = 15f, BaseJumpCount = 1,
            BaseAcceleration = 80f, BaseMaxShield = 0f, SprintingSpeedMultiplier = 1.45f,
        },
        new StatRow {
            Hero = "infernus", Analog = "EngiBody",
            BaseMaxHealth = 130f, LevelMaxHealth = 39f,
            BaseRegen = 1f, LevelRegen = 0.2f,
            BaseDamage = 12f, LevelDamage = 2.4f,
            BaseArmor = 0f, LevelArmor = 0f,
            BaseAttackSpeed = 1f, LevelAttackSpeed = 0f,
            BaseCrit = 1f, LevelCrit = 0f,
            BaseMoveSpeed = 7f, BaseJumpPower = 15f, BaseJumpCount = 1,
            BaseAcceleration = 80f, BaseMaxShield = 0f, SprintingSpeedMultiplier = 1.45f,
        },
        new StatRow {
            Hero = "mokrill", Analog = "ToolbotBody",
            BaseMaxHealth = 180f, LevelMaxHealth = 75f,
            BaseRegen = 1f, LevelRegen = 0.2f,
            BaseDamage = 11f, LevelDamage = 2.2f,
            BaseArmor = 25f, LevelArmor = 0f,
            BaseAttackSpeed = 1f, LevelAttackSpeed = 0f,
            BaseCrit = 1f, LevelCrit = 0f,
            BaseMoveSpeed = 6.3f, BaseJumpPower = 15f, BaseJumpCount = 1,
            BaseAcceleration = 80f, BaseMaxShield = 0f, SprintingSpeedMultiplier = 1.45f,
        },
        new StatRow {
            Hero = "viscous", Analog = "TreebotBody",
            BaseMaxHealth = 130f, LevelMaxHealth = 39f,
            BaseRegen = 1f, LevelRegen = 0.2f,
            BaseDamage = 12f, LevelDamage = 2.4f,
            BaseArmor = 20f, LevelArmor = 0f,
            BaseAttackSpeed = 1f, LevelAttackSpeed = 0f,
            BaseCrit = 1f, LevelCrit = 0f,
            BaseMoveSpeed = 7f, BaseJumpPower = 20f, BaseJumpCount = 1,
            BaseAcceleration = 80f, BaseMaxShield = 0f, SprintingSpeedMultiplier = 1.45f,
        },
        new StatRow {
            Hero = "ratking", Analog = "CaptainBody",
            BaseMaxHealth = 130f, LevelMaxHealth = 39f,
            BaseRegen = 1f, LevelRegen = 0.2f,
            BaseDamage = 12f, LevelDamage = 2.4f,
            BaseArmor = 10f, LevelArmor = 0f,
            BaseAttackSpeed = 1f, LevelAttackSpeed = 0f,
            BaseCrit = 1f, LevelCrit = 0f,
            BaseMoveSpeed = 7f, BaseJumpPower = 15f, BaseJumpCount = 2,
            BaseAcceleration = 80f, BaseMaxShield = 0f, SprintingSpeedMultiplier = 1.45f,
        },
        new StatRow {
            Hero = "billy", Analog = "MercBody",
            BaseMaxHealth = 175f, LevelMaxHealth = 52.5f,
            BaseRegen = 1f, LevelRegen = 0.2f,
            BaseDamage = 12f, LevelDamage = 2.4f,
            BaseArmor = 20f, LevelArmor = 0f,
            BaseAttackSpeed = 1f, LevelAttackSpeed = 0f,
            BaseCrit = 1f, LevelCrit = 0f,
            BaseMoveSpeed = 7f, BaseJumpPower = 15f, BaseJumpCount = 1,
            BaseAcceleration = 80f, BaseMaxShield = 0f, SprintingSpeedMultiplier = 1.45f,
        },
        new StatRow {
            Hero = "wraith", Analog = "Bandit2Body",
            BaseMaxHealth = 110f, LevelMaxHealth = 33f,
            BaseRegen = 1f, LevelRegen = 0.2f,
            BaseDamage = 12f, LevelDamage = 2.4f,
            BaseArmor = 0f, LevelArmor = 0f,
            BaseAttackSpeed = 1f, LevelAttackSpeed = 0f,
            BaseCrit = 1f, LevelCrit = 0f,
            BaseMoveSpeed = 7f, BaseJumpPower = 15f, BaseJumpCount = 1,
            BaseAcceleration = 80f, BaseMaxShield = 0f, SprintingSpeedMultiplier = 1.45f,
        },
        new StatRow {
            Hero = "mina", Analog = "HuntressBody",
            BaseMaxHealth = 150f, LevelMaxHealth = 27f,
            BaseRegen = 1f, LevelRegen = 0.2f,
            BaseDamage = 12f, LevelDamage = 2.4f,
            BaseArmor = 0f, LevelArmor = 0f,
            BaseAttackSpeed = 1f, LevelAttackSpeed = 0f,
            BaseCrit = 1f, LevelCrit = 0f,
            BaseMoveSpeed = 7f, BaseJumpPower = 15f, BaseJumpCount = 1,
            BaseAcceleration = 80f, BaseMaxShield = 0f, SprintingSpeedMultiplier = 1.45f,
        },
        new StatRow {
            Hero = "pocket", Analog = "Bandit2Body",
            BaseMaxHealth = 110f, LevelMaxHealth = 33f,
            BaseRegen = 1f, LevelRegen = 0.2f,
            BaseDamage = 12f, LevelDamage = 2.4f,
            BaseArmor = 0f, LevelArmor = 0f,
            BaseAttackSpeed = 1f, LevelAttackSpeed = 0f,
            BaseCrit = 1f, LevelCrit = 0f,
            BaseMoveSpeed = 7f, BaseJumpPower = 15f, BaseJumpCount = 1,
            BaseAcceleration = 80f, BaseMaxShield = 0f, SprintingSpeedMultiplier = 1.45f,
        },
        new StatRow {
            Hero = "victor", Analog = "TreebotBody",
            BaseMaxHealth = 160f, LevelMaxHealth = 48f,
            BaseRegen = 1f, LevelRegen = 0.2f,
            BaseDamage = 12f, LevelDamage = 2.4f,
            BaseArmor = 20f, LevelArmor = 0f,
            BaseAttackSpeed = 1f, LevelAttackSpeed = 0f,
            BaseCrit = 1f, LevelCrit = 0f,
            BaseMoveSpeed = 7f, BaseJumpPower = 15f, BaseJumpCount = 1,
            BaseAcceleration = 80f, BaseMaxShield = 0f, SprintingSpeedMultiplier = 1.45f,
        },
        new StatRow {
            Hero = "paige", Analog = "EngiBody",
            BaseMaxHealth = 130f, LevelMaxHealth = 39f,
            BaseRegen = 1f, LevelRegen = 0.2f,
            BaseDamage = 14f, LevelDamage = 2.8f,
            BaseArmor = 0f, LevelArmor = 0f,
            BaseAttackSpeed = 1f, LevelAttackSpeed = 0f,
            BaseCrit = 1f, LevelCrit = 0f,
            BaseMoveSpeed = 7f, BaseJumpPower = 15f, BaseJumpCount = 1,
            BaseAcceleration = 80f, BaseMaxShield = 0f, SprintingSpeedMultiplier = 1.45f,
        },
        new StatRow {
            Hero = "baba", Analog = "MercBody",
            BaseMaxHealth = 110f, LevelMaxHealth = 33f,
            BaseRegen = 1f, LevelRegen = 0.2f,
            BaseDamage = 12f, LevelDamage = 2.4f,
            BaseArmor = 20f, LevelArmor = 0f,
            BaseAttackSpeed = 1f, LevelAttackSpeed = 0f,
            BaseCrit = 1f, LevelCrit = 0f,
            BaseMoveSpeed = 7f, BaseJumpPower = 15f, BaseJumpCount = 1,
            BaseAcceleration = 80f, BaseMaxShield = 0f, SprintingSpeedMultiplier = 1.45f,
        },
    };
}
