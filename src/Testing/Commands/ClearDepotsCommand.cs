using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Testing.Commands;

/// <summary>
/// Removes every troll depot — the frame and its chest along with what is in it. A depot chest is an
/// ordinary chest, so "which one is a depot" is the stt_depot flag on its own ZDO.
/// </summary>
internal sealed class ClearDepotsCommand : SttCommand
{
    /// <inheritdoc />
    public override string Name => "stt_cleardepots";

    /// <inheritdoc />
    public override string Help =>
        "SteveTheTroll test: remove every troll depot (frames + depot chests WITH contents) "
        + "[within radius m, default whole world]";

    /// <inheritdoc />
    protected override void Execute(string[] args)
    {
        // With float.MaxValue, radius * radius in Within becomes +Infinity, so every distance
        // passes.
        float radius = float.MaxValue;
        if (args != null && args.Length > 0
                         && float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture,
                             out float parsed) && parsed > 0f)
        {
            radius = parsed;
        }

        Player player = Player.m_localPlayer;
        if (player == null || ZNetScene.instance == null || ZDOMan.instance == null)
        {
            Console.instance.Print("stt_cleardepots: no player / world");
            return;
        }

        if (!Terminal.m_cheat)
        {
            Console.instance.Print("stt_cleardepots: needs devcommands");
            return;
        }

        // The names are hashed the same way as ZDO prefabs, so they compare directly with
        // GetPrefab.
        int depotFramePrefab = "STT_TrollDepot".GetStableHashCode();
        int chestPrefab = "piece_chest".GetStableHashCode();
        Vector3 center = player.transform.position;

        // Snapshot first: DestroyZDO removes from the live dictionary while we walk it.
        List<ZDO> victims = new();
        foreach (ZDO zdo in Objects(ZDOMan.instance).Values)
        {
            if (zdo == null)
            {
                continue;
            }

            int prefab = zdo.GetPrefab();
            bool isDepot = prefab == depotFramePrefab
                           || (prefab == chestPrefab && zdo.GetBool("stt_depot", false));
            if (!isDepot || !ClearCommand.Within(center, zdo.GetPosition(), radius))
            {
                continue;
            }

            victims.Add(zdo);
        }

        int frames = 0;
        int chests = 0;
        int loaded = 0;
        long session = ZDOMan.GetSessionID();
        foreach (ZDO zdo in victims)
        {
            // Only frames and flagged chests were collected, so anything that is not a frame is a
            // chest.
            if (zdo.GetPrefab() == depotFramePrefab)
            {
                frames++;
            }
            else
            {
                chests++;
            }

            // A loaded depot is destroyed through its object; one far away through its ZDO, after taking
            // ownership of it.
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            if (view != null && view.IsValid())
            {
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
                loaded++;
            }
            else
            {
                zdo.SetOwner(session);
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }

        // "Far away" is derived: every victim not destroyed through a loaded object.
        string result = $"stt_cleardepots: removed {frames} depot frame(s) and {chests} depot chest(s) "
                        + $"({loaded} loaded, {victims.Count - loaded} far away)" +
                        $"{(radius < float.MaxValue ? " within " + radius.ToString("0", CultureInfo.InvariantCulture) + " m" : " in the whole world")}";
        Console.instance.Print(result);
        ModLog.Info($"ClearDepotsCommand: {result}");
    }

    private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> Objects
        = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
}
