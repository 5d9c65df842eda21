/*
 * Holds compile-time constants: two anchor name strings and a shared read time of sixty seconds.
 */
namespace DeadlockOfRain.Sheets
{
    public static class SheetInfo
    {
        public const string AnchorHero = "haze";

        public const float SharedReadSeconds = 60f;

        public const string AnchorRoR2Body = "CommandoBody";
    }
}
