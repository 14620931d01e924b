using KydlCore.Common;

namespace SteveTheTroll.Testing.TestHooks
{
    /// <summary>
    /// Tells the harness which architecture version the DLL loaded by the game belongs to.
    /// </summary>
    internal static class ArchitectureTestHooks
    {
        /// <summary>
        /// The number returned, the "V2" in the log and the marker string must agree. Change them
        /// together.
        /// </summary>
        [TestHook("stt.architecture")]
        private static int Version()
        {
            ModLog.Info("ArchitectureTestHooks: running DLL is architecture V" + 2 + " (STT-ARCH-V2)");
            return 2;
        }

        [TestHook("stt.architectureMarker")]
        private static string Marker() { return "STT-ARCH-V2"; }
    }
}
