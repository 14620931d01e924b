namespace SteveTheTroll.Features.Trolls.Backpack.Domain {
    // One stack's step: Put, Commit and Take are the same step (into a chest with room).
    internal enum UnloadStep { Put, Commit = Put, Take = Put, Leave, BuildDepot }

    // What to do with one stack: put it in a chest with room, else build a depot while the
    // limit allows, else leave it.
    internal static class UnloadRules {
        /// <summary>
        /// Example: no room, built 2, maxNew 2 gives Leave; built 1 gives BuildDepot. A maxNew of 0
        /// or less never builds.
        /// </summary>
        internal static UnloadStep ForStack(bool chestWithRoom, int built, int maxNew) {
            if (chestWithRoom) return UnloadStep.Put;
            if (built >= maxNew) return UnloadStep.Leave;
            return UnloadStep.BuildDepot;
        }
    }
}
