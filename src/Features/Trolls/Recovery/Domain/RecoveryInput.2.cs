namespace SteveTheTroll.Features.Trolls.Recovery.Domain
{
    // What recovery looked at when it made a decision. Carrying this is what lets the trace answer "what did
    // it see" instead of only "what did it do".
    internal struct RecoveryInput
    {
        internal float Now { get; set; }
        internal float StuckSeconds { get; set; }
        internal float SustainedSeconds { get; set; }
        internal bool Rageable { get; set; }
        internal bool HeadOn { get; set; }
        internal bool LegDone { get; set; }

        // Recovery only acts for a living troll owned by this client, not on whichever client happens to
        // evaluate.
        internal bool IsAlive { get; set; }
        internal bool IsOwner { get; set; }

        public override string ToString()
        {
            return "t " + Now.ToString("F1") + " s, stuck " + StuckSeconds.ToString("F1") + " s"
                 + ", progress " + SustainedSeconds.ToString("F1") + " s"
                 + ", rageable " + Rageable + ", head-on " + HeadOn + ", leg done " + LegDone
                 + ", alive " + IsAlive + ", owner " + IsOwner;
        }
    }
}
