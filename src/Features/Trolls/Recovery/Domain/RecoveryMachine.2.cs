namespace SteveTheTroll.Features.Trolls.Recovery.Domain
{
    // The stage machine that decides what a stuck troll does. Pure logic: no Unity, no time source, no
    // allocation per step. The trolls hand it a clock and it hands back an answer, so it can be tested and
    // fuzzed without a game.
    //
    // Escalation order:
    //   1. nothing happens while the troll is making real progress (Step returns None)
    //   2. sustained progress for 10s resets everything
    //   3. stuck 3s with something destructible ahead -> rage
    //   4. failing again after that -> detours, up to two
    //   5. every detour failing -> a CYCLE has failed, and the whole thing starts over
    internal sealed class RecoveryMachine
    {
        private float _stageStart;

        internal RecoveryMachine()
        {
            // The constructor passes 0 failed cycles, so a new machine starts with detours going
            // right first.
            BeginCycle(0);
        }

        internal RecoveryStage Stage { get; private set; }
        internal bool Raged { get; private set; }
        internal int DetoursDone { get; private set; }

        // The detour being worked right now: 0 for none, 1 or 2 for a detour. Leg is which of a detour's
        // legs is running, 0 or 1.
        internal int DetourNumber { get; private set; }
        internal int Leg { get; private set; }
        internal bool HeadOn { get; private set; }

        // Whether this cycle's detours go right first. It alternates with each failed cycle, which is what
        // stops a wedge from being re-tried identically forever.
        internal bool RightFirst { get; private set; }

        // Whether the troll has changed anything it would otherwise reset on. A clean recovery has nothing to
        // report and nothing to forget.
        internal bool Dirty => Raged || DetoursDone > 0 || Stage != RecoveryStage.Travel;

        internal Side LegSide
        {
            get
            {
                // A head-on meeting always makes the first leg go right, whatever the cycle's
                // order. Both trolls then sidestep the same way relative to themselves, so they
                // swerve apart.
                Side first = HeadOn || RightFirst ? Side.Right : Side.Left;
                return Leg == 0 ? first : StuckRules.Opposite(first);
            }
        }

        // Leave whatever is running and give control back. The cycle counters are reset by whoever calls
        // this rather than this guessing which ones should go.
        internal void Abort()
        {
            // Raged and DetoursDone are left alone, so aborting mid-cycle does not grant a second
            // rage.
            Stage = RecoveryStage.Travel;
            DetourNumber = 0;
            Leg = 0;
            HeadOn = false;
        }

        // A NEW cycle, so a stuck troll does not do the same rage and the same first detour forever: whether
        // the detours go right first, or left, alternates between cycles.
        internal void BeginCycle(int failedCycles)
        {
            Stage = RecoveryStage.Travel;
            Raged = false;
            DetoursDone = 0;
            DetourNumber = 0;
            Leg = 0;
            HeadOn = false;
            // Even failure counts go right first and odd counts go left first. For example, 0
            // gives right, 1 gives left and 2 gives right.
            RightFirst = failedCycles % 2 == 0;
        }

        internal RecoveryCmd Step(float now, float stuck, float sustained, bool rageable, bool headOn, bool legDone)
        {
            // A rage waits out its hold; a leg runs until the caller reports it done.
            if (Stage == RecoveryStage.Rage)
            {
                // The rage lasts RageSeconds (5 s) from StartRage. During that time stuck and
                // progress inputs are ignored.
                if (now - _stageStart < StuckRules.RageSeconds) return RecoveryCmd.None;
                Stage = RecoveryStage.Travel;
                return RecoveryCmd.EndRage;
            }

            if (Stage == RecoveryStage.Leg)
            {
                // While a leg runs, progress and stuck timers cannot interrupt it. Only the
                // caller's LegDone ends it.
                if (!legDone) return RecoveryCmd.None;

                // The second detour is two legs and only ends after its SECOND: its first leg ending starts
                // the other one.
                if (DetourNumber == 2 && Leg == 0)
                {
                    Leg = 1;
                    _stageStart = now;
                    return RecoveryCmd.StartLeg;   // the second leg, measured from where the first left off
                }

                // DetoursDone is set to the detour just finished, so the next trigger starts
                // detour 2, or reports CycleFailed after detour 2.
                DetoursDone = DetourNumber;
                DetourNumber = 0;
                Leg = 0;
                HeadOn = false;
                Stage = RecoveryStage.Travel;
                return RecoveryCmd.EndLeg;
            }

            // Sustained progress is checked before the stuck trigger. A troll that is moving well
            // is never escalated, and a clean machine has nothing to reset.
            if (sustained >= StuckRules.SustainedReset)
            {
                return Dirty ? RecoveryCmd.CycleReset : RecoveryCmd.None;
            }

            if (stuck < StuckRules.StuckTrigger) return RecoveryCmd.None;

            // Rage is tried at most once per cycle, and only before any detour. An obstruction
            // that can be broken gets a rage even after detours have started, as long as no rage
            // has happened yet.
            if (rageable && !Raged)
            {
                Raged = true;
                Stage = RecoveryStage.Rage;
                _stageStart = now;
                return RecoveryCmd.StartRage;       // charging the obstruction to break it down
            }

            if (DetoursDone >= 2) return RecoveryCmd.CycleFailed;  // detours failed too: start over

            DetourNumber = DetoursDone + 1;
            Leg = 0;
            // A head-on state only applies to the first detour. The second detour uses the cycle's
            // side order.
            HeadOn = headOn && DetoursDone == 0;   // a face-on obstacle cannot be swept past
            Stage = RecoveryStage.Leg;
            _stageStart = now;
            return RecoveryCmd.StartLeg;
        }
    }
}
