/*
 * Declares the four card suits; values are numbered 0 to 3 in declaration order.
 */
namespace DeadlockOfRain
{
    public enum CardSuit
    {
        Bleed,
        Crit,
        Stun,
        Burn
    }
}
