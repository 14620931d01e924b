namespace SteveTheTroll.Features.Trolls.Recovery.Domain
{
    // What one stage switch tells the caller to DO, together with the machine's state at that moment, so the
    // caller does not have to re-read the machine's fields.
    // Pure value: a struct, no allocation per tick.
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
        /// This is a snapshot taken after Step has run, so the fields show the state the command
        /// leaves behind, not the state before it.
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

        internal static RecoveryDecision Of(RecoveryCmd command, RecoveryMachine m) => new RecoveryDecision(command, m);

        /// <summary>
        /// None means keep doing what you are doing. The executor ignores it before it checks
        /// ownership.
        /// </summary>
        internal bool IsNone => Command == RecoveryCmd.None;

        public override string ToString()
        {
            return Command + " (stage " + Stage + ", detour " + DetourNumber + " leg " + Leg + " "
                 + LegSide + (HeadOn ? ", head-on" : "")
                 + ", raged " + Raged + ", detours done " + DetoursDone + ")";
        }
    }
}
