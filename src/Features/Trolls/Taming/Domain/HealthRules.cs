/*
 * Pure checks on a troll's state: each returns true only when its case holds, as when a full,
 * idle, non-fighting troll has stayed full beyond 90 seconds, farms beyond its leash plus 30, or
 * has waited too long.
 */
namespace SteveTheTroll.Features.Trolls.Taming.Domain
{
	internal static class HealthRules
	{
		internal const float FullGraceSeconds = 90f;

		internal const float LeashSlack = 30f;

		internal const float DepotWaitSeconds = 120f;

		internal static bool FullNotUnloading(bool full, bool unloading, bool fighting, float fullForSeconds)
		{
			if (full && !unloading && !fighting)
			{
				return fullForSeconds > FullGraceSeconds;
			}
			return false;
		}

		internal static bool FarmingBeyondLeash(bool farming, bool following, bool hasHub, float trollToHub, float leash)
		{
			if (farming && !following && hasHub)
			{
				// With a leash of 50 the troll must be more than 80 from its hub; 80 exactly still
				// passes.
				return trollToHub > leash + LeashSlack;
			}
			return false;
		}

		internal static bool StaleAssignment(int assigned, bool hubExists)
		{
			return assigned > 0 && !hubExists;
		}

		internal static bool DepotStuck(float emptyWaitingSeconds)
		{
			return emptyWaitingSeconds > DepotWaitSeconds;
		}
	}
}
