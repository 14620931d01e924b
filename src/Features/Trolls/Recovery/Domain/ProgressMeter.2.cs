namespace SteveTheTroll.Features.Trolls.Recovery.Domain
{
    // How far the troll has gotten toward where it is going - measured, not guessed - and how long it has
    // been making real progress. One meter lives for a whole recovery attempt; stage resets keep the
    // series record, so a detour is judged against how stuck the troll already was.
    internal sealed class ProgressMeter
    {
        /// <summary>
        /// Best is the closest distance in the current stage only. Reset overwrites it, so a detour
        /// starts a fresh record. float.MaxValue means no stage has begun yet.
        /// </summary>
        internal float Best { get; private set; } = float.MaxValue;

        // The closest the troll has gotten since the series began. NOT reset by detours: a detour is not
        // allowed to erase the record of how stuck the troll was, only to be judged against it.
        internal float SeriesBest { get; private set; } = float.MaxValue;

        // Time that has passed without real progress against Best.
        internal float StuckSeconds { get; private set; }

        // Time with real progress since the last reset.
        internal float SustainedSeconds { get; private set; }

        // How long the SERIES has gone without coming closer to the target. It is NOT reset by detours.
        private float _sinceSeries;

        // Starts a new stage. SeriesBest and the series clock carry over once set.
        internal void Reset(float distance)
        {
            Best = distance;
            StuckSeconds = 0;
            SustainedSeconds = 0;
            // float.MaxValue marks that no series exists. Only the first Reset of an attempt seeds
            // the series, and later stage resets leave it alone.
            if (SeriesBest >= float.MaxValue)
            {
                SeriesBest = distance;
                _sinceSeries = 0;
            }
        }

        // A NEW recovery: forget the previous one entirely. The series clock restarts together with the
        // record, so a fresh attempt is not judged against an old stall.
        internal void NewAttempt(float distance)
        {
            SeriesBest = float.MaxValue;
            _sinceSeries = 0;
            // Clearing SeriesBest first is what lets this Reset seed the series from the new
            // distance.
            Reset(distance);
        }

        internal void Update(float distance, float dt, bool expectMovement)
        {
            // Frames where the troll is not meant to move, or zero or negative time steps, change
            // nothing. A rage hold is not counted as being stuck.
            if (!expectMovement || dt <= 0) return;

            // "No progress" means the distance to the target is NOT DECREASING by at least 0.25 m. A slow
            // drift is motion, not progress.
            if (distance < Best - 0.25f)
            {
                Best = distance;
                StuckSeconds = 0;                         // real progress: keep going
            }
            else
            {
                StuckSeconds += dt;                       // not getting closer to the target
            }

            // Only measurable progress - distance DECREASING - against the series record.
            if (distance < SeriesBest - 0.25f)
            {
                SeriesBest = distance;
                _sinceSeries = 0;
            }
            else
            {
                _sinceSeries += dt;
            }

            // Progress counts as sustained while the series improved within the last GainWindow
            // (1.5 s). It drops straight to 0 after that. For example, at 60 fps a 10 s run needs
            // about 600 steps that each came within 1.5 s of a series gain.
            SustainedSeconds = _sinceSeries <= StuckRules.GainWindow ? SustainedSeconds + dt : 0;
        }
    }
}
