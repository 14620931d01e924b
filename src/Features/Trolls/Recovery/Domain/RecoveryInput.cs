namespace SteveTheTroll.Features.Trolls.Recovery.Domain
{
    // What the machine is shown.
    internal struct RecoveryInput
    {
        internal float Now { get; set; }
        internal float StuckSeconds { get; set; }
        internal float SustainedSeconds { get; set; }   // time real progress has been sustained
        internal bool Rageable { get; set; }            // the way looks destructible
        /// <summary>
        /// The machine honours this only when starting the first detour.
        /// </summary>
        internal bool HeadOn { get; set; }              // they are walking straight at each other
        /// <summary>
        /// Read only while in the leg stage; the ledge flag likewise only in the ledge stage.
        /// </summary>
        internal bool LegDone { get; set; }             // the current lateral leg finished
        internal bool CliffAhead { get; set; }
        internal bool LedgeOk { get; set; }

        public override string ToString()
        {
            return "t " + Now.ToString("F1") + " s, stuck " + StuckSeconds.ToString("F1")
                + " s, progress " + SustainedSeconds.ToString("F1") + " s"
                + ", rageable " + Rageable
                + ", head-on " + HeadOn + ", leg done " + LegDone
                + ", alive " + IsAlive + ", owner " + IsOwner;
        }
        internal bool LedgeDone { get; set; }
        internal bool IsAlive { get; set; }
        internal bool IsOwner { get; set; }
    }
}
