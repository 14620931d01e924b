/*
 * Console command stt_levelground that flattens ground through DepotGround.Repair, either at the
 * nearest STT_TrollDepot within 15 m or at the player's feet. It does nothing without a local
 * player, a loaded scene and devcommands. A first scan picks the spot and its height, and a second
 * scan lowers that height to the lowest depot standing on the same spot. The result goes to both
 * the console and the log.
 */
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Testing.Commands
{
    /// <summary>stt_levelground - levels a 14 x 14 m square flat, the same way the troll depot does.
    /// It levels at the nearest troll depot within 15 m if there is one, otherwise right where you
    /// stand, with your height as reference.</summary>
    internal sealed class LevelGroundCommand : SttCommand
    {
        private const float DepotSearch = 15f;

        public override string Name => "stt_levelground";

        public override string Help =>
            "SteveTheTroll test: level a 14 x 14 m square flat (at the nearest troll depot within 15 m, else where you stand)";

        protected override void Execute(string[] args)
        {
            Player me = Player.m_localPlayer;
            if (me == null || ZNetScene.instance == null) { Console.instance.Print("stt_levelground: no player / world"); return; }
            if (!Terminal.m_cheat) { Console.instance.Print("stt_levelground: needs devcommands"); return; }

            Vector3 ground = me.transform.position;
            float reference = ground.y;
            string where = "where you stand";
            float search = DepotSearch;

            foreach (var view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (view == null || !view.IsValid() || Utils.GetPrefabName(view.gameObject) != "STT_TrollDepot") continue;
                float d = Vector3.Distance(view.transform.position, me.transform.position);
                // Each nearer depot shrinks the search radius, so the loop ends on the closest
                // one: depots at 12 m and then 7 m pick the 7 m one, and a later depot at 9 m is
                // skipped.
                if (d > search) continue;
                search = d;
                ground = view.transform.position;
                reference = view.transform.position.y;
                where = $"at the troll depot {d:0} m away";
            }

            // Depots standing on the same spot: level to the lowest of them.
            foreach (var piece in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (piece == null || !piece.IsValid() || Utils.GetPrefabName(piece.gameObject) != "STT_TrollDepot") continue;
                // Only x and z are compared, so depots stacked within 0.5 m of each other count as
                // one spot. This scan also runs when no depot was found, and then it checks
                // against the player's own position.
                if (new Vector2(piece.transform.position.x - ground.x, piece.transform.position.z - ground.z).magnitude < 0.5f)
                    reference = Mathf.Min(reference, piece.transform.position.y);
            }

            string msg = DepotGround.Repair(ground, reference)
                ? $"stt_levelground: levelled {14f:0} x {14f:0} m {where} at height {reference:F1}"
                : "stt_levelground: the level op is not available";
            Console.instance.Print(msg);
            ModLog.Info("LevelGroundCommand: " + msg);
        }
    }
}
