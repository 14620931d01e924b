namespace SteveTheTroll.Features.Trolls.Farming.Domain
{
    /// <summary>What SwingLadder.Next asks for: swing again, step forward to a fresh spot, or give up.</summary>
    internal enum SwingAction { Swing, StepForward, GiveUp }

    /// <summary>The patient unload's ladder: a few swings on a spot, a step forward when they stay dry, and giving up after the last try.</summary>
    internal sealed class SwingLadder
    {
        /// <summary>
        /// Tries count from 1 up to Tries, so 4 tries allow 3 steps forward before giving up.
        /// </summary>
        internal int Try { get; private set; } = 1;
        internal int SwingsThisTry { get; private set; }
        internal int Dry { get; private set; }
        internal uint LastRevision { get; private set; }

        /// <summary>Reports what to do after the latest swing. A swing that left the revision unchanged counts as dry; a swing that changed it starts the ladder over.</summary>
        internal SwingAction Next(uint revision)
        {
            // The first call of a try has no earlier swing to compare against, so it only records
            // the revision.
            if (SwingsThisTry > 0)
            {
                if (revision == LastRevision) Dry++;
                else { Dry = 0; Try = 1; }
            }

            LastRevision = revision;
            // A try needs both 2 swings and 2 dry swings in a row; a changed revision resets Dry
            // and Try, so the ladder only climbs while nothing changes.
            if (SwingsThisTry < SwingsPerTry || Dry < SwingsPerTry) return SwingAction.Swing;
            if (Try >= Tries) return SwingAction.GiveUp;

            // Moving on clears the swing and dry counts so the next spot starts its own 2 swings.
            Try++;
            SwingsThisTry = 0;
            Dry = 0;
            return SwingAction.StepForward;
        }

        /// <summary>
        /// Called after each swing so Next can see how many swings this try has had; returns the
        /// new count.
        /// </summary>
        internal int Swung()
        {
            SwingsThisTry++;
            return SwingsThisTry;
        }

        /// <summary>Starts the ladder over and returns the first try.</summary>
        internal int Reset()
        {
            Try = 1;
            SwingsThisTry = 0;
            Dry = 0;
            LastRevision = 0;
            return Try;
        }

        internal const int SwingsPerTry = 2;
        internal const int Tries = 4;

        public override string ToString()
        {
            return "try " + Try + "/" + Tries + " (" + SwingsThisTry + " swing(s), " + Dry + " dry)";
        }
    }
}
