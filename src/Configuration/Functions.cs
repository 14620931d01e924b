namespace SteveTheTroll.Configuration
{
    internal static class Functions
    {
        /// <summary>Feature switch predicate: global flag ∧ per-feature flag.</summary>
        internal static bool IsOn(bool enableAll, bool own)
        {
            // A feature is only on when both the global switch and its own switch are on.
            return enableAll && own;
        }
    }
}
