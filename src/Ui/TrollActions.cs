using System;

namespace SteveTheTroll.Ui
{
    /// <summary>
    /// The dialog's contact with the world: the distance to a troll and two commands, each
    /// keyed by the troll's id.
    /// </summary>
    internal sealed class TrollActions
    {
        /// <summary>Metres from you to the troll, or negative when the position is not known here.</summary>
        internal Func<string, float> Distance;

        /// <summary>Makes the troll follow you.</summary>
        internal Action<string> Follow;

        /// <summary>Kills the troll.</summary>
        internal Action<string> Kill;
    }
}
