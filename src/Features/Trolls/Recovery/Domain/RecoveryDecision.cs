namespace SteveTheTroll.Features.Trolls.Recovery.Domain
{
    // The outcome of one evaluation: what to do now, and the state to show the
    // user.  Here so the dump's Recovery line reports the real thing rather than
    // a reading of it.
    internal readonly struct RecoveryDecision
    {
        internal RecoveryCmd Command { get; }
        internal RecoveryStage Stage { get; }
        internal int DetourNumber { get; }
        internal int Leg { get; }
        internal Side LegSide { get; }
        internal bool HeadOn { get; }
        internal bool Raged { get; }
        internal int DetoursDone { get; }
        internal bool RightFirst { get; }

        /// <summary>
        /// Every value is copied from the machine here, so later steps do not change a decision
        /// already made.
        /// </summary>
        private RecoveryDecision(RecoveryCmd command, RecoveryMachine m)
        {
            Command = command;
            Stage = m.Stage;
            DetourNumber = m.DetourNumber;
            Leg = m.Leg;
            LegSide = m.LegSide;
            HeadOn = m.HeadOn;
            Raged = m.Raged;
            DetoursDone = m.DetoursDone;
            RightFirst = m.RightFirst;
        }

        internal static RecoveryDecision Of(RecoveryCmd command, RecoveryMachine m)
        {
            return new RecoveryDecision(command, m);
        }

        /// <summary>
        /// A None decision carries the state but asks for nothing to be done.
        /// </summary>
        internal bool IsNone { get { return Command == RecoveryCmd.None; } }

        /// <summary>
        /// The side shown belongs to the current leg, from the machine's LegSide.
        /// </summary>
        public override string ToString()
        {
            return Command
                + " (stage " + Stage
                + ", detour " + DetourNumber + " leg " + Leg + " " + LegSide
                + (HeadOn ? ", head-on" : "")
                + ", raged " + Raged + ", detours done " + DetoursDone + ")";
        }
    }
}
