namespace SteveTheTroll.Features.Trolls.Combat.Domain
{
    /// <summary>
    /// Rules for ground slams: the troll slams while slams remain, and the timeout ends the order.
    /// </summary>
    internal static class SlamRules
    {
        /// <summary>
        /// True when no slams remain and the troll is not attacking, or the timeout ran.
        /// </summary>
        internal static bool Done(int left, bool inAttack, float elapsed, float maxSeconds)
        {
            // The timeout ends the order even while slams remain or a swing is running.
            return left <= 0 && !inAttack || elapsed > maxSeconds;
        }

        /// <summary>
        /// A slam starts when slams remain, the troll is not attacking, the gap passed and it faces the aim point.
        /// </summary>
        internal static bool Ready(int left, bool inAttack, bool gapPassed, bool facing)
        {
            return left > 0 && !inAttack && gapPassed && facing;
        }
    }
}
