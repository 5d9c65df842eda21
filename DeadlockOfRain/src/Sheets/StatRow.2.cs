/*
 * Holds a fixed table of per-hero numbers as plain data, with nine StatRow entries, each pairing a
 * Hero string with an Analog string and a set of float values. Most numeric fields come in Base
 * and Level pairs, while the movement, jump, acceleration, shield and sprint fields have only a
 * base value. Nothing here computes from these values; consumers read the static All array.
 */
namespace DeadlockOfRain.Sheets
{
    /// <summary>
    /// The class has no constructor, so the array initializer sets each field by name, and any
    /// field left out stays at 0 or null.
    /// </summary>
    public sealed class StatRow
    {
        /// <summary>
        /// All nine rows in All use distinct Hero values, and their Analog values are distinct too.
        /// </summary>
        public string Hero;
        public string Analog;
        /// <summary>
        /// In every row except mokrill, LevelMaxHealth is 30% of BaseMaxHealth: 110 gives 33 and
        /// 175 gives 52.5, while mokrill has 180 and 75.
        /// </summary>
        public float BaseMaxHealth;
        public float LevelMaxHealth;
        /// <summary>
        /// LevelRegen is 20% of BaseRegen in all rows. A base of 1 gives 0.2, and abrams alone has
        /// 2.5, which gives 0.5.
        /// </summary>
        public float BaseRegen;
        public float LevelRegen;
        /// <summary>
        /// LevelDamage is likewise 20% of BaseDamage: 12 gives 2.4, and mokrill's 11 gives 2.2.
        /// </summary>
        public float BaseDamage;
        public float LevelDamage;
        /// <summary>
        /// BaseArmor ranges from 0 to 25 across rows, while LevelArmor, LevelAttackSpeed and
        /// LevelCrit are 0 in every row.
        /// </summary>
        public float BaseArmor;
        public float LevelArmor;
        public float BaseAttackSpeed;
        public float LevelAttackSpeed;
        public float BaseCrit;
        public float LevelCrit;
        /// <summary>
        /// BaseMoveSpeed is 7 in most rows, with haze at 7.5 and mokrill at 6.3.
        /// </summary>
        public float BaseMoveSpeed;
        public float BaseJumpPower;
        /// <summary>
        /// This field is a float, though the table holds only whole counts. Ratking is the only row
        /// with 2.
        /// </summary>
        public float BaseJumpCount;
        public float BaseAcceleration;
        public float BaseMaxShield;
        public float SprintingSpeedMultiplier;

        /// <summary>
        /// The readonly modifier fixes only the array reference, so any caller can still replace
        /// its elements or change their public fields. BaseAttackSpeed, BaseCrit, BaseAcceleration,
        /// BaseMaxShield and SprintingSpeedMultiplier are the same in every row (1, 1, 80, 0,
        /// 1.45), and viscous alone has BaseJumpPower 20 against 15.
        /// </summary>
        public static readonly StatRow[] All = new StatRow[]
        {
            new StatRow { Hero = "haze", Analog = "CommandoBody", BaseMaxHealth = 110f, LevelMaxHealth = 33f, BaseRegen = 1f, LevelRegen = 0.2f, BaseDamage = 12f, LevelDamage = 2.4f, BaseArmor = 0f, LevelArmor = 0f, BaseAttackSpeed = 1f, LevelAttackSpeed = 0f, BaseCrit = 1f, LevelCrit = 0f, BaseMoveSpeed = 7.5f, BaseJumpPower = 15f, BaseJumpCount = 1f, BaseAcceleration = 80f, BaseMaxShield = 0f, SprintingSpeedMultiplier = 1.45f },
            new StatRow { Hero = "abrams", Analog = "LoaderBody", BaseMaxHealth = 160f, LevelMaxHealth = 48f, BaseRegen = 2.5f, LevelRegen = 0.5f, BaseDamage = 12f, LevelDamage = 2.4f, BaseArmor = 20f, LevelArmor = 0f, BaseAttackSpeed = 1f, LevelAttackSpeed = 0f, BaseCrit = 1f, LevelCrit = 0f, BaseMoveSpeed = 7f, BaseJumpPower = 15f, BaseJumpCount = 1f, BaseAcceleration = 80f, BaseMaxShield = 0f, SprintingSpeedMultiplier = 1.45f },
            new StatRow { Hero = "seven", Analog = "MageBody", BaseMaxHealth = 110f, LevelMaxHealth = 33f, BaseRegen = 1f, LevelRegen = 0.2f, BaseDamage = 12f, LevelDamage = 2.4f, BaseArmor = 0f, LevelArmor = 0f, BaseAttackSpeed = 1f, LevelAttackSpeed = 0f, BaseCrit = 1f, LevelCrit = 0f, BaseMoveSpeed = 7f, BaseJumpPower = 15f, BaseJumpCount = 1f, BaseAcceleration = 80f, BaseMaxShield = 0f, SprintingSpeedMultiplier = 1.45f },
            new StatRow { Hero = "infernus", Analog = "EngiBody", BaseMaxHealth = 130f, LevelMaxHealth = 39f, BaseRegen = 1f, LevelRegen = 0.2f, BaseDamage = 12f, LevelDamage = 2.4f, BaseArmor = 0f, LevelArmor = 0f, BaseAttackSpeed = 1f, LevelAttackSpeed = 0f, BaseCrit = 1f, LevelCrit = 0f, BaseMoveSpeed = 7f, BaseJumpPower = 15f, BaseJumpCount = 1f, BaseAcceleration = 80f, BaseMaxShield = 0f, SprintingSpeedMultiplier = 1.45f },
            new StatRow { Hero = "mokrill", Analog = "ToolbotBody", BaseMaxHealth = 180f, LevelMaxHealth = 75f, BaseRegen = 1f, LevelRegen = 0.2f, BaseDamage = 11f, LevelDamage = 2.2f, BaseArmor = 25f, LevelArmor = 0f, BaseAttackSpeed = 1f, LevelAttackSpeed = 0f, BaseCrit = 1f, LevelCrit = 0f, BaseMoveSpeed = 6.3f, BaseJumpPower = 15f, BaseJumpCount = 1f, BaseAcceleration = 80f, BaseMaxShield = 0f, SprintingSpeedMultiplier = 1.45f },
            new StatRow { Hero = "viscous", Analog = "TreebotBody", BaseMaxHealth = 130f, LevelMaxHealth = 39f, BaseRegen = 1f, LevelRegen = 0.2f, BaseDamage = 12f, LevelDamage = 2.4f, BaseArmor = 20f, LevelArmor = 0f, BaseAttackSpeed = 1f, LevelAttackSpeed = 0f, BaseCrit = 1f, LevelCrit = 0f, BaseMoveSpeed = 7f, BaseJumpPower = 20f, BaseJumpCount = 1f, BaseAcceleration = 80f, BaseMaxShield = 0f, SprintingSpeedMultiplier = 1.45f },
            new StatRow { Hero = "ratking", Analog = "CaptainBody", BaseMaxHealth = 130f, LevelMaxHealth = 39f, BaseRegen = 1f, LevelRegen = 0.2f, BaseDamage = 12f, LevelDamage = 2.4f, BaseArmor = 10f, LevelArmor = 0f, BaseAttackSpeed = 1f, LevelAttackSpeed = 0f, BaseCrit = 1f, LevelCrit = 0f, BaseMoveSpeed = 7f, BaseJumpPower = 15f, BaseJumpCount = 2f, BaseAcceleration = 80f, BaseMaxShield = 0f, SprintingSpeedMultiplier = 1.45f },
            new StatRow { Hero = "billy", Analog = "MercBody", BaseMaxHealth = 175f, LevelMaxHealth = 52.5f, BaseRegen = 1f, LevelRegen = 0.2f, BaseDamage = 12f, LevelDamage = 2.4f, BaseArmor = 20f, LevelArmor = 0f, BaseAttackSpeed = 1f, LevelAttackSpeed = 0f, BaseCrit = 1f, LevelCrit = 0f, BaseMoveSpeed = 7f, BaseJumpPower = 15f, BaseJumpCount = 1f, BaseAcceleration = 80f, BaseMaxShield = 0f, SprintingSpeedMultiplier = 1.45f },
            new StatRow { Hero = "wraith", Analog = "Bandit2Body", BaseMaxHealth = 110f, LevelMaxHealth = 33f, BaseRegen = 1f, LevelRegen = 0.2f, BaseDamage = 12f, LevelDamage = 2.4f, BaseArmor = 0f, LevelArmor = 0f, BaseAttackSpeed = 1f, LevelAttackSpeed = 0f, BaseCrit = 1f, LevelCrit = 0f, BaseMoveSpeed = 7f, BaseJumpPower = 15f, BaseJumpCount = 1f, BaseAcceleration = 80f, BaseMaxShield = 0f, SprintingSpeedMultiplier = 1.45f }
        };
    }
}
