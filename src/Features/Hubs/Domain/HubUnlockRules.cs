using System;

namespace SteveTheTroll.Features.Hubs.Domain
{
    /// <summary>
    /// When the hub piece unlocks (the costume set bonus active for the first time) and what the build menu is told about it.
    /// </summary>
    internal static class HubUnlockRules
    {
        internal static bool ShouldUnlock(bool alreadyUnlocked, bool setActive) => !alreadyUnlocked && setActive;

        /// <summary>Whether an object is the hub piece: its name before any "(Clone)" or id suffix is the prefab's.</summary>
        internal static bool IsHub(string objectName, string prefabName)
        {
            if (string.IsNullOrEmpty(objectName) || string.IsNullOrEmpty(prefabName)) return false;
            int cut = objectName.IndexOf('(');
            return string.Equals((cut >= 0 ? objectName.Substring(0, cut) : objectName).Trim(), prefabName, StringComparison.Ordinal);
        }

        /// <summary>The build menu's answer: asked whether the hub is known, only an unlocked hub is; anything else keeps the game's answer.</summary>
        internal static bool KnownAnswer(bool vanilla, bool isHub, bool askingIsKnown, bool unlocked)
            => isHub && askingIsKnown ? unlocked : vanilla;
    }
}
