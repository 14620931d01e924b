using System;
using System.Globalization;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Recovery.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Testing.TestHooks;

/// <summary>
/// Test hooks for steep cliffs (a ledge the troll walks beside and jumps off).
/// </summary>
internal static class CliffTestHooks
{
	private const float BakedFootZ = -118f;

	private const float BakedGround = 53f;

	private static float _bakedRise;

	private static Vector3 _bottom;

	private static Vector3 _top;

	private static Vector3 _goal;

	private static Vector3 _dir;

	private const float HubBeyond = 70f;

	/// <summary>
	/// Registers the foot and top of a cliff baked into the flat ground (53 m) of the isolated test world near
	/// z = -118 m: 'small' rises 3.2 m, 'medium' 7 m, 'high' 12 m and 'mountain' 20 m, each over its own run.
	/// Returns "x,z | x,z | rise m", or a "none" message for an unknown cliff kind.
	/// </summary>
	[TestHook("stt.bakedCliff")]
	private static string BakedCliff(string kind)
	{
		float x;
		float rise;
		float run;
		switch (kind)
		{
			case "small":
				x = -100f;
				rise = 3.2f;
				run = 3f;
				break;
			case "medium":
				x = 0f;
				rise = 7f;
				run = 6f;
				break;
			case "high":
				x = 100f;
				rise = 12f;
				run = 8f;
				break;
			case "mountain":
				x = 200f;
				rise = 20f;
				run = 25f;
				break;
			default:
				return "none (unknown cliff kind '" + kind + "')";
		}
		// The bottom sits 2 m before the foot at z = -118 and the top 2 m past the end of the run,
		// so both ground samples stay clear of the slope. For 'medium' the top is z = -118 - (6 +
		// 2) = -126 at y = 60.
		_bottom = new Vector3(x, BakedGround, -116f);
		_top = new Vector3(x, BakedGround + rise, BakedFootZ - (run + 2f));
		_bakedRise = rise;
		return Format(_bottom) + " | " + Format(_top) + " | " + rise.ToString("F1", CultureInfo.InvariantCulture) + " m";
	}

	/// <summary>
	/// True (logged) when the measured ground rise between the registered baked cliff's two ends is within
	/// 0.3 m of the rise it was baked with.
	/// </summary>
	[TestHook("stt.bakedCliffOk")]
	private static bool BakedCliffOk()
	{
		float bottomHeight = Height(_bottom);
		float topHeight = Height(_top);
		float rise = topHeight - bottomHeight;
		ModLog.Info("CliffTestHooks: baked cliff bottom " + Format(_bottom) + " ground " + bottomHeight.ToString("F2") + " m, top " + Format(_top) + " ground " + topHeight.ToString("F2") + " m, measured rise " + rise.ToString("F2") + " m, expected " + _bakedRise.ToString("F2") + " m");
		ModLog.Check("CliffTestHooks: measured rise of the baked cliff", rise, _bakedRise, 0.3, "m");
		// A NaN height makes the rise NaN, and the comparison is then false, so a missing
		// heightmap counts as a failure.
		return Mathf.Abs(rise - _bakedRise) <= 0.3f;
	}

	private static string Format(Vector3 v)
	{
		return v.x.ToString("F0", CultureInfo.InvariantCulture) + "," + v.z.ToString("F0", CultureInfo.InvariantCulture);
	}

	private static float Height(Vector3 at)
	{
		Heightmap heightmap = Heightmap.FindHeightmap(at);
		float result;
		// Gives NaN when no heightmap covers the point, for example when the terrain there is not
		// loaded.
		return (heightmap != null && heightmap.GetWorldHeight(at, out result)) ? result : float.NaN;
	}

	/// <summary>
	/// Adds one hub a fixed distance beyond the far side of the registered cliff, in the direction of the last
	/// troll spawned at it.
	/// </summary>
	[TestHook("stt.addHubAtCliff")]
	private static int AddHubAtCliff()
	{
		// _goal and _dir are only set by SpawnAtCliff and are zero vectors before that. The hub is
		// passed to AddHub as an x,z offset from the local player.
		Vector3 offset = _goal + _dir * HubBeyond - Player.m_localPlayer.transform.position;
		ModLog.Info("CliffTestHooks: hub 70 m beyond the cliff's far side (cliff goal " + _goal.ToString("F0") + ")");
		return TestHooks.AddHub(1, offset.x, offset.z, "");
	}

	/// <summary>
	/// Same as the default kind of <see cref="FindCliffKind(float, string)" />: a rise of 4-15 m over a 6-12 m
	/// run with flat ground at both ends.
	/// </summary>
	[TestHook("stt.findCliff")]
	private static string FindCliff(float radius)
	{
		return Search(radius, 4f, 15f, 6f, 12f, flatEnds: true, 0f, 4f);
	}

	/// <summary>
	/// Scans the ground within <paramref name="radius" /> m of the local player for a step of the given kind
	/// ("small", "high", "mountain", anything else for the default) and registers it as the current cliff.
	/// </summary>
	[TestHook("stt.findCliffKind")]
	private static string FindCliffKind(float radius, string kind)
	{
		switch (kind)
		{
			case "small":
				return Search(radius, 2.5f, 4f, 3f, 6f, flatEnds: true, 0f, 4f);
			case "high":
				return Search(radius, 9f, 15f, 6f, 12f, flatEnds: true, 0f, 4f);
			case "mountain":
				// Mountains skip the flat-ends test, need a slope of at least 0.6 and use a
				// coarser 8 m grid.
				return Search(radius, 15f, 40f, 15f, 45f, flatEnds: false, 0.6f, 8f);
			default:
				return Search(radius, 4f, 15f, 6f, 12f, flatEnds: true, 0f, 4f);
		}
	}

	/// <summary>
	/// Arms <see cref="TrollRecovery.TestForceLedge" /> on the followed troll's own instance, forcing a ledge walk.
	/// </summary>
	[TestHook("stt.forceLedge")]
	private static bool ForceLedge()
	{
		ZDO zdo = TestHooks.FollowedZdo();
		if (zdo == null)
		{
			ModLog.Info("TestHooks: forceLedge refused - no followed troll ZDO (stt.followTroll was not called or the troll is gone)");
			return false;
		}
		ZNetView zNetView = ((ZNetScene.instance != null) ? ZNetScene.instance.FindInstance(zdo) : null);
		if (zNetView == null || !zNetView.IsValid())
		{
			ModLog.Info("TestHooks: forceLedge refused - the followed troll " + zdo.m_uid.ToString() + " has no loaded instance (owner " + zdo.GetOwner().ToString() + ", here " + zdo.IsOwner().ToString() + ")");
			return false;
		}
		TrollRecovery.Of(zNetView).TestForceLedge();
		ModLog.Info("TestHooks: forceLedge armed for " + zdo.m_uid.ToString() + " (owner here " + zdo.IsOwner().ToString() + ") - the walk starts with the next Tick of the troll's walk; started so far: " + TrollRecovery.LedgeStats());
		return true;
	}

	[TestHook("stt.ledgeStarted")]
	private static bool LedgeStartedAtLeast(int min)
	{
		return TrollRecovery.LedgeStarted >= min;
	}

	[TestHook("stt.ledgeArrived")]
	private static bool LedgeArrivedAtLeast(int min)
	{
		return TrollRecovery.LedgeArrived >= min;
	}

	[TestHook("stt.ledgeStats")]
	private static string LedgeStatsText()
	{
		return TrollRecovery.LedgeStats();
	}

	/// <summary>
	/// Sets all four ledge counters back to zero.
	/// </summary>
	[TestHook("stt.resetLedgeStats")]
	private static bool ResetLedgeStats()
	{
		// A chained assignment that sets all four counters to zero.
		TrollRecovery.LedgeTimeouts = (TrollRecovery.LedgeStalledEnds = (TrollRecovery.LedgeArrived = (TrollRecovery.LedgeStarted = 0)));
		return true;
	}

	/// <summary>
	/// True when nothing solid stands between two points: 1 m spheres are checked every 1.2 m along the
	/// straight line between them, 1.2 m above the ground, against the "Default", "static_solid",
	/// "Default_small", "piece" and "vehicle" layers.
	/// </summary>
	private static bool ChestClear(ZoneSystem zs, Vector3 bottom, Vector3 top)
	{
		int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
		float length = Vector3.Distance(bottom, top);
		// Samples are taken at 0, 1.2, 2.4 m and so on. The far end is only checked when the
		// length is a multiple of 1.2 m, so a 7 m line is sampled up to 6.0 m.
		for (float along = 0f; along <= length; along += 1.2f)
		{
			// When the two points coincide the fraction is forced to 0, which avoids dividing by
			// zero.
			Vector3 point = Vector3.Lerp(bottom, top, (length > 0f) ? (along / length) : 0f);
			// The sphere reaches from 0.2 m to 2.2 m above the ground, so level ground does not
			// count as an obstacle.
			if (Physics.CheckSphere(new Vector3(point.x, zs.GetGroundHeight(point) + 1.2f, point.z), 1f, mask))
			{
				return false;
			}
		}
		return true;
	}

	private static string Search(float radius, float minRise, float maxRise, float minRun, float maxRun, bool flatEnds, float minSlope, float gridStep)
	{
		ZoneSystem instance = ZoneSystem.instance;
		Player localPlayer = Player.m_localPlayer;
		if (instance == null || localPlayer == null)
		{
			return "none (no world)";
		}
		Vector3 position = localPlayer.transform.position;
		// The grid is scanned from one corner and the first match is returned, not the nearest
		// one. A radius of 40 with a 4 m step gives 21 × 21 start points.
		for (float dx = 0f - radius; dx <= radius; dx += gridStep)
		{
			for (float dz = 0f - radius; dz <= radius; dz += gridStep)
			{
				Vector3 start = position + new Vector3(dx, 0f, dz);
				if (!instance.IsZoneLoaded(ZoneSystem.GetZone(start)))
				{
					continue;
				}
				float groundHeight = instance.GetGroundHeight(start);
				// Start points within 1 m of the water level are skipped.
				if (groundHeight < instance.m_waterLevel + 1f)
				{
					continue;
				}
				for (int i = 0; i < 8; i++)
				{
					// Eight headings, 45° apart.
					float angle = (float)i * 45f * ((float)Math.PI / 180f);
					Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
					// The run step is at least 3 m. A 6–12 m range tries 6, 9 and 12; the mountain
					// range of 15–45 m tries 15, 25, 35 and 45.
					for (float run = minRun; run <= maxRun; run += Mathf.Max(3f, (maxRun - minRun) / 3f))
					{
						Vector3 end = start + dir * run;
						if (!instance.IsZoneLoaded(ZoneSystem.GetZone(end)))
						{
							continue;
						}
						float endHeight = instance.GetGroundHeight(end);
						float rise = endHeight - groundHeight;
						// Rises and drops are both accepted. The slope is |rise| / run, so 15 m
						// over 25 m gives 0.6 and just meets the mountain minimum. With flatEnds,
						// the ground 2 m beyond each end must be within 1.5 m of that end's
						// height.
						if (!(Mathf.Abs(rise) < minRise) && !(Mathf.Abs(rise) > maxRise) && !(Mathf.Abs(rise) / run < minSlope) && !(endHeight < instance.m_waterLevel + 1f) && (!flatEnds || (!(Mathf.Abs(instance.GetGroundHeight(end + dir * 2f) - endHeight) > 1.5f) && !(Mathf.Abs(instance.GetGroundHeight(start - dir * 2f) - groundHeight) > 1.5f))) && ChestClear(instance, start, end))
						{
							// _bottom and _top are ordered so that _bottom is always the lower
							// end, whichever way the step was found.
							bool rising = rise > 0f;
							_bottom = new Vector3(rising ? start.x : end.x, rising ? groundHeight : endHeight, rising ? start.z : end.z);
							_top = new Vector3(rising ? end.x : start.x, rising ? endHeight : groundHeight, rising ? end.z : start.z);
							return _bottom.x.ToString("F0", CultureInfo.InvariantCulture) + "," + _bottom.z.ToString("F0", CultureInfo.InvariantCulture) + " | " + _top.x.ToString("F0", CultureInfo.InvariantCulture) + "," + _top.z.ToString("F0", CultureInfo.InvariantCulture) + " | " + Mathf.Abs(rise).ToString("F1", CultureInfo.InvariantCulture) + " m";
						}
					}
				}
			}
		}
		return "none within " + radius.ToString("F0") + " m";
	}

	/// <summary>
	/// Teleports the local player 8 m back from one end of the registered cliff (the bottom when
	/// <paramref name="up" />, else the top), facing away from the other end.
	/// </summary>
	[TestHook("stt.teleportToCliff")]
	private static string TeleportToCliff(bool up)
	{
		Player localPlayer = Player.m_localPlayer;
		Vector3 from = (up ? _bottom : _top);
		Vector3 across = ((up ? _top : _bottom) - from);
		// The height difference is flattened out so the 8 m step back is horizontal. If both ends
		// share x,z, normalized gives zero and the target becomes the end itself.
		across.y = 0f;
		Vector3 target = from - across.normalized * 8f;
		target.y = ZoneSystem.instance.GetGroundHeight(target) + 1f;
		localPlayer.TeleportTo(target, localPlayer.transform.rotation, distantTeleport: true);
		return target.ToString("F0");
	}

	/// <summary>
	/// Spawns a troll 1.5 m behind one end of the registered cliff, aimed at the other end (goal and heading are
	/// remembered for stt.cliffDistance and stt.addHubAtCliff), and returns its GameObject.
	/// </summary>
	[TestHook("stt.spawnAtCliff")]
	private static GameObject SpawnAtCliff(bool up)
	{
		Vector3 from = (up ? _bottom : _top);
		_goal = (up ? _top : _bottom);
		Vector3 across = _goal - from;
		across.y = 0f;
		_dir = across.normalized;
		Vector3 point = from - across.normalized * 1.5f;
		point.y = ZoneSystem.instance.GetGroundHeight(point) + 0.5f;
		return TestHooks.SpawnTrollAt(point);
	}

	/// <summary>
	/// Horizontal meters from the followed troll to the registered cliff's far end; -1 when no troll is followed.
	/// </summary>
	[TestHook("stt.cliffDistance")]
	private static int CliffDistance()
	{
		ZDO zdo = TestHooks.FollowedZdo();
		if (zdo == null)
		{
			return -1;
		}
		// Only the horizontal distance counts. The height difference is ignored.
		Vector3 offset = zdo.GetPosition() - _goal;
		offset.y = 0f;
		return Mathf.RoundToInt(offset.magnitude);
	}
}
