namespace SteveTheTroll.Features.Trolls.Registry.Domain
{
    // How far a frozen troll has climbed; stages only climb, in this order.
    internal enum FrozenStage { None, Reclaim, Rebuild, CatchUp }

    // Pure policy of the frozen-troll watch: when a troll that should travel counts as frozen,
    // which stage its still time reaches, and how far one catch-up step moves it.
    internal static class FrozenRules
    {
        // Flat metres since the last reset that count as moving.
        internal const float MoveMetres = 2f;
        // Seconds standing still before each stage starts.
        internal const float ReclaimSeconds = 30f;
        internal const float RebuildSeconds = 60f;
        internal const float CatchUpSeconds = 120f;
        // The longest single catch-up step towards the hub.
        internal const float CatchUpMetres = 20f;

        // A loaded troll is claimed only when no client owns it (owner 0).
        internal static bool ShouldClaim(long owner) => owner == 0L;

        internal static bool Moved(float metres) => metres >= MoveMetres;

        // A troll that need not move is never frozen; otherwise its still time picks the stage.
        internal static FrozenStage StageFor(bool shouldMove, float stillSeconds)
        {
            if (!shouldMove || stillSeconds < ReclaimSeconds) return FrozenStage.None;
            if (stillSeconds < RebuildSeconds) return FrozenStage.Reclaim;
            return stillSeconds < CatchUpSeconds ? FrozenStage.Rebuild : FrozenStage.CatchUp;
        }

        // Holding, attacking and staggering trolls stand still on purpose.
        internal static bool ExpectsMovement(bool walking, bool holding, bool inAttack, bool staggering)
        {
            return walking && !holding && !inAttack && !staggering;
        }

        // One step towards the hub: the whole way when it is short, never past the hub.
        internal static float CatchUpStep(float distanceToHub)
        {
            if (distanceToHub <= 0f) return 0f;
            return distanceToHub < CatchUpMetres ? distanceToHub : CatchUpMetres;
        }
    }
}
