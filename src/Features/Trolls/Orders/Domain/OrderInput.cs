namespace SteveTheTroll.Features.Trolls.Orders.Domain
{
    /// <summary>
    /// The facts ONE attack-key press leaves behind - the order pipeline is pure over
    /// this. The defaults are "the press did not establish it", so a bare OrderInput
    /// (e.g. a press blocked by the UI) decides to do nothing.
    /// </summary>
    internal struct OrderInput
    {
        /// <summary>The attack key (settings, the game's Attack binding as default) is down.</summary>
        internal bool KeyPressed { get; set; }

        /// <summary>The local player exists and is alive.</summary>
        internal bool PlayerAlive { get; set; }

        /// <summary>A UI window is open (Kydl hub, inventory, menu, console, chat, text input).</summary>
        internal bool UiBlocked { get; set; }

        /// <summary>There is an own TAMED troll of the player within the order range.</summary>
        internal bool HasTroll { get; set; }
        /// <summary>The troll can be steered from this client (the owner of its network object).</summary>
        internal bool CanSteer { get; set; }

        /// <summary>The crosshair ray met a creature the troll may attack.</summary>
        internal bool HasCreature { get; set; }
        /// <summary>Otherwise, the ray met a source the troll could break.</summary>
        internal bool HasSource { get; set; }
        /// <summary>That source is the troll's salt wall and may take a wall order.</summary>
        internal bool SourceIsWall { get; set; }

        /// <summary>
        /// Order rules: HasSource counts only when HasCreature is false, and SourceIsWall means
        /// something only when HasSource is true.
        /// </summary>
        public override string ToString()
        {
            return "key " + KeyPressed + ", alive " + PlayerAlive + ", ui blocked " + UiBlocked +
                ", troll " + HasTroll + ", steer " + CanSteer +
                ", creature " + HasCreature + ", source " + HasSource + ", wall " + SourceIsWall;
        }
    }
}
