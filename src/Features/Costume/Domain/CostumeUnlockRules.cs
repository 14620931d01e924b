namespace SteveTheTroll.Features.Costume.Domain
{
    /// <summary>
    /// The rules that tie the costume to the slippers: the costume pieces only
    /// become discoverable once the slippers have been worn.
    /// </summary>
    internal static class CostumeUnlockRules
    {
        /// <summary>
        /// The save key that marks the slippers as worn once.
        /// </summary>
        internal const string WornKey = "stt_slippers_worn";

        /// <summary>
        /// A costume piece shows up in the crafting menu once the slippers have been
        /// worn once <b>and</b> either the game already discovers it or one of its materials
        /// is known.
        /// </summary>
        internal static bool Discoverable(bool gameSays, bool anyMaterialKnown, bool slippersWornOnce)
        {
            // Either sign of discovery is enough, but only together with the worn mark.
            bool unlocked = gameSays || anyMaterialKnown;
            return slippersWornOnce && unlocked;
        }

        /// <summary>
        /// The mark 'slippers worn' is set when the local player equips the slippers
        /// and the mark is not set yet.
        /// </summary>
        internal static bool ShouldMark(bool localPlayer, bool isSlippers, bool equipped, bool alreadyMarked)
        {
            // Marks only the first time, so an equip that happens later does not write the mark
            // again.
            return localPlayer && isSlippers && equipped && !alreadyMarked;
        }
    }
}
