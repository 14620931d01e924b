namespace SteveTheTroll
{
    // The mod's identity: its id (the hub and item ids use it), name and version, and the Harmony id of its patches.
    internal static class ModInfo
    {
        internal const string Guid = "com.velvemex.SteveTheTroll";
        internal const string Name = "SteveTheTroll";
        internal const string Version = "1.0.0";
        internal const string HarmonyId = "com.kydldev.SteveTheTroll";
    }
}
