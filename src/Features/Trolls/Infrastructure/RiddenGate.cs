using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Contracts;

namespace SteveTheTroll.Features.Trolls.Infrastructure
{
    // One gate for every driver that steers a tamed troll: while the troll is ridden, the
    // rider steers it and the driver leaves it alone.
    //
    // Each refusal is sampled: a driver is called every frame and can refuse hundreds of
    // times, so the log shows at most one line every five seconds per driver.
    internal static class RiddenGate
    {
        private const double LogEverySeconds = 5.0;

        // Refusals since the last ResetRefusals.
        internal static int Refusals { get; private set; }

        // Zeroes the count and returns it.
        internal static int ResetRefusals() { Refusals = 0; return Refusals; }

        // True when this driver ("Home.follow", "Farming.free", ...) must leave the troll
        // alone because the rider drives it. Call at the top of the override (or the branch
        // that steers the troll) and return when it says so.
        internal static bool Refuses(Character troll, string driver)
        {
            bool ridden = TrollRiding.Is(troll);
            if (ridden)
            {
                // This counts every refusal, logged or not, summed over all drivers.
                Refusals++;
                // The throttle is keyed by the driver string, so each driver gets its own
                // five-second window.
                if (ModLog.IsDue(driver, LogEverySeconds))
                    ModLog.Every(driver, LogEverySeconds, "RiddenGate: " + driver
                                 + " refused on the ridden " + troll.name + " - the rider steers it ("
                                 + Refusals + " refusal(s) of all drivers since the last reset)");
            }
            // True means the caller must not steer this frame.
            return ridden;
        }
    }
}
