namespace SteveTheTroll.Features.Trolls.Combat.Domain
{
    /// <summary>
    /// Rules for a tamed troll closing in on a mob: after DrySwingsBeforeClosing dry swings it swings from a shortened reach.
    /// </summary>
    internal static class ChaseRules
    {
        internal const int DrySwingsBeforeClosing = 2;
        internal const float CloseFactor = 0.5f;

        /// <summary>
        /// The range the swing is aimed from - the full reach until the dry streak, shortened by CloseFactor after it.
        /// </summary>
        internal static float ApproachDistance(float reach, int drySwings)
        {
            return drySwings >= DrySwingsBeforeClosing ? reach * CloseFactor : reach;
        }

        /// <summary>
        /// A swing is dry when no damage left it.
        /// </summary>
        internal static bool IsDry(float healthBefore, float healthAfter)
        {
            // The 0.01 tolerance keeps tiny float changes from counting as a hit. A heal also
            // counts as dry.
            return healthAfter >= healthBefore - 0.01f;
        }
    }
}
