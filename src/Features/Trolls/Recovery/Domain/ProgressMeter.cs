/*
 * Tracks progress towards a goal distance with two bests: Best restarts at every Reset and drives
 * StuckSeconds, while SeriesBest survives Resets until NewAttempt and drives SustainedSeconds.
 * Update is meant to be called each tick after one of the seeding calls.
 */
namespace SteveTheTroll.Features.Trolls.Recovery.Domain
{
    // All the progress bookkeeping in one place: how long without progress, how
    // long the progress is sustained, and whether a fresh attempt has set in.
    internal sealed class ProgressMeter
    {
        /// <summary>
        /// Starts at float.MaxValue, so the first real distance always counts as a gain.
        /// </summary>
        internal float Best { get; private set; } = float.MaxValue;
        internal float SeriesBest { get; private set; } = float.MaxValue;
        private float _sinceSeries;
        internal float StuckSeconds { get; private set; }
        internal float SustainedSeconds { get; private set; }

        internal void Reset(float distance)
        {
            Best = distance;
            StuckSeconds = 0f;
            SustainedSeconds = 0f;
            // SeriesBest is seeded only when it is still unset, so a Reset inside an attempt keeps
            // the progress already made in that series.
            if (SeriesBest >= float.MaxValue) { SeriesBest = distance; _sinceSeries = 0f; }
        }

        internal void NewAttempt(float distance)
        {
            // The series is cleared before Reset is called, so Reset then seeds it from this
            // distance.
            SeriesBest = float.MaxValue; _sinceSeries = 0f; Reset(distance);
        }

        internal void Update(float distance, float dt, bool expectMovement)
        {
            // When no movement is expected or dt is not positive, every counter stays frozen.
            if (!expectMovement || dt <= 0f) { return; }

            // A gain must beat the best by more than 0.25 m: with Best at 10, a distance of 9.8
            // adds dt to StuckSeconds.
            if (distance < Best - StuckRules.MinGain) { Best = distance; StuckSeconds = 0f; }
            else { StuckSeconds += dt; }

            if (distance < SeriesBest - StuckRules.MinGain) { SeriesBest = distance; _sinceSeries = 0f; }
            else { _sinceSeries += dt; }

            // SustainedSeconds grows only while the last series gain is at most 1.5 s old;
            // otherwise it drops straight back to 0.
            SustainedSeconds = _sinceSeries <= StuckRules.GainWindow ? SustainedSeconds + dt : 0f;
        }
    }
}
