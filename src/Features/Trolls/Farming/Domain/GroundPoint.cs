namespace SteveTheTroll.Features.Trolls.Farming.Domain
{
    /// <summary>A spot on the ground as the rules need it: x and z only.</summary>
    internal readonly struct GroundPoint
    {
        /// <summary>
        /// Height is left out, so rules built on this point measure distance on the flat only.
        /// </summary>
        internal GroundPoint(float x, float z) { X = x; Z = z; }

        internal float X { get; }
        internal float Z { get; }
    }
}
