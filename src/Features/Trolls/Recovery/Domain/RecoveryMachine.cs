namespace SteveTheTroll.Features.Trolls.Recovery.Domain
{
    // What one machine step asks the troll to do.
    internal enum RecoveryCmd { None, StartRage, EndRage, StartLeg, EndLeg, StartLedge, EndLedge, CycleFailed, CycleReset }

    // Where an escape attempt stands. Travel and Normal are the same idle stage: walking on as usual.
    internal enum RecoveryStage { Travel, Normal = Travel, Rage, Leg, Ledge }

    // One escape attempt as a small per-troll state machine, no memory of the
    // past but counters that are reset for each new attempt.
    internal sealed class RecoveryMachine
    {
        internal RecoveryStage Stage { get; private set; }
        internal bool Raged { get; private set; }
        internal int DetoursDone { get; private set; }
        internal int DetourNumber { get; private set; }
        internal int Leg { get; private set; }
        internal bool HeadOn { get; private set; }
        internal bool RightFirst { get; private set; }
        internal bool LedgeUsed { get; private set; }
        private float _stageStart;

        internal RecoveryMachine()
        {
            BeginCycle(0);
        }

        /// <summary>
        /// True once anything has been tried or a stage is running; sustained progress then yields
        /// CycleReset instead of None.
        /// </summary>
        internal bool Dirty { get { return Raged || LedgeUsed || DetoursDone > 0 || Stage != RecoveryStage.Travel; } }

        internal Side LegSide
        {
            get
            {
                // Head-on always starts to the right; otherwise RightFirst decides, and the second
                // leg goes the other way.
                Side first = HeadOn || RightFirst ? Side.Right : Side.Left;
                return Leg == 0 ? first : StuckRules.Opposite(first);
            }
        }

        // Let go of the attempt and start over from travel.
        internal void Abort()
        {
            // Rage, ledge use and detours done are kept, so an aborted attempt does not get them
            // again.
            Stage = RecoveryStage.Travel;
            DetourNumber = 0;
            Leg = 0;
            HeadOn = false;
        }

        internal void BeginCycle(int failedCycles)
        {
            Stage = RecoveryStage.Travel;
            Raged = false;
            LedgeUsed = false;
            DetoursDone = 0;
            DetourNumber = 0;
            Leg = 0;
            HeadOn = false;
            // Which way round the walls goes alternates: right of the thing first
            // after an even number of failed attempts, left after an odd number.
            RightFirst = failedCycles % 2 == 0;
        }

        // One pass.  Returns what to do right now.  All times in seconds.
        internal RecoveryCmd Step(float now, float stuck, float sustained,
                                  bool rageable, bool headOn, bool legDone,
                                  bool cliffAhead = false, bool ledgeOk = false, bool ledgeDone = false)
        {
            // Active stages finish first; only Travel looks at stuck and progress times.
            switch (Stage)
            {
                case RecoveryStage.Ledge:
                    if (!ledgeDone) { return RecoveryCmd.None; }
                    Stage = RecoveryStage.Travel;
                    return RecoveryCmd.EndLedge;

                case RecoveryStage.Rage:
                    // The rage lasts 5 s from its start, whatever the progress.
                    if (now - _stageStart < StuckRules.RageSeconds) { return RecoveryCmd.None; }
                    Stage = RecoveryStage.Travel;
                    return RecoveryCmd.EndRage;

                case RecoveryStage.Leg:
                    if (!legDone) { return RecoveryCmd.None; }

                    // The second detour is out and back: a second leg the other way.
                    if (DetourNumber == 2 && Leg == 0)
                    {
                        Leg = 1;
                        _stageStart = now;
                        return RecoveryCmd.StartLeg;
                    }
                    // The first detour ends after one leg, the second after two.
                    DetoursDone = DetourNumber;
                    DetourNumber = 0;
                    Leg = 0;
                    HeadOn = false;
                    Stage = RecoveryStage.Travel;
                    return RecoveryCmd.EndLeg;

                default: // Travel
                    // Long, clear, sustained progress: the attempt is over whether
                    // it worked or not.
                    if (sustained >= StuckRules.SustainedReset)
                    {
                        // Checked before the stuck time, so sustained progress ends the attempt
                        // even if stuck time is high.
                        return Dirty ? RecoveryCmd.CycleReset : RecoveryCmd.None;
                    }
                    if (stuck < StuckRules.StuckTrigger) { return RecoveryCmd.None; }

                    // Tried in the order rage, ledge, detours; each of the first two at most once
                    // per attempt.
                    if (rageable && !Raged)
                    {
                        Raged = true;
                        Stage = RecoveryStage.Rage;
                        _stageStart = now;
                        return RecoveryCmd.StartRage;
                    }

                    // The ledge is taken early for a cliff ahead, else only after two detours.
                    if (ledgeOk && !LedgeUsed && (cliffAhead || DetoursDone >= StuckRules.MaxFailedCycles))
                    {
                        LedgeUsed = true;
                        Stage = RecoveryStage.Ledge;
                        _stageStart = now;
                        return RecoveryCmd.StartLedge;
                    }

                    // The machine stays in Travel and keeps returning CycleFailed on every stuck
                    // pass until BeginCycle starts a new attempt.
                    if (DetoursDone >= 2)
                    {
                        return RecoveryCmd.CycleFailed;
                    }

                    DetourNumber = DetoursDone + 1;
                    Leg = 0;
                    // Head-on only for the first detour: for the second everyone is
                    // once again independent.
                    HeadOn = headOn && DetoursDone == 0;
                    Stage = RecoveryStage.Leg;
                    _stageStart = now;
                    return RecoveryCmd.StartLeg;
            }
        }
    }
}
