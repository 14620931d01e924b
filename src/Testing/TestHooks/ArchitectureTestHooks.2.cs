using KydlCore.Common;

namespace SteveTheTroll.Testing.TestHooks
{
    /// <summary>
    /// Test hooks that report which architecture version of the mod is
    /// running, so a test can assert it loaded the expected DLL.
    /// </summary>
    internal static class ArchitectureTestHooks
    {
        /// <summary>
        /// The number returned here and the one in the log text must be changed together.
        /// </summary>
        [TestHook("stt.architecture")]
        private static int Version()
        {
            ModLog.Info("ArchitectureTestHooks: running DLL is architecture V" + 2 + " (STT-ARCH-V2)");
            return 2;
        }

        [TestHook("stt.architectureMarker")]
        private static string Marker()
        {
            // Must match the marker in the Version log line.
            return "STT-ARCH-V2";
        }
    }
}
