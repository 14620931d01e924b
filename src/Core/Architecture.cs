/*
 * Holds the architecture version number and two identifying strings, one a compile-time constant
 * and one a static read-only field.
 */
namespace SteveTheTroll.Core
{
    /// <summary>Architecture version marker.</summary>
    internal static class Architecture
    {
        internal const int Version = 2;
        internal const string Marker = "STT-ARCH-V2";
        internal static readonly string Tag = "SteveTheTroll-KYDL-SPEC-V1";
    }
}
