using System;
using KydlCore.Core;

namespace SteveTheTroll.Features.Trolls.Combat.Domain
{
    /// <summary>
    /// The input of the defence decision.
    /// </summary>
    internal readonly struct DefenceInput
    {
        internal DefenceInput(bool trollOwner, bool ownerWears, bool raid, float toOwner, float range) { TrollOwner = trollOwner; OwnerWears = ownerWears; Raid = raid; ToOwner = toOwner; Range = range; }
        internal bool TrollOwner { get; }
        internal bool OwnerWears { get; }
        internal bool Raid { get; }
        internal float ToOwner { get; }
        internal float Range { get; }
    }

    /// <summary>
    /// Why a troll does not defend: trolls defend while the owner wears slippers or a raid is on, the troll is within range of its owner and this client owns it.
    /// </summary>
    internal static class DefencePolicy
    {
        internal const string NoSlippers = "the owner has no slippers on and there is no raid - trolls stay at the bed";
        internal const string TooFar = "too far from its owner";
        internal const string NotOwner = "owned by another client - not steered here";
        internal static string WhyNot(DefenceInput i)
        {
            if (!i.OwnerWears && !i.Raid) return NoSlippers;
            // The negated form also rejects a NaN distance, which a plain > test would let
            // through.
            if (!(i.ToOwner <= i.Range)) return TooFar;
            if (!i.TrollOwner) return NotOwner;
            return "";
        }
    }
}
