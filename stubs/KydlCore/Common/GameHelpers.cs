// Small working replacement of KydlCore's game helpers (ModCache, PieceLearning, KyCategory, TestArena), not the real library.
using System;
using System.IO;
using UnityEngine;

namespace KydlCore.Common
{
    public static partial class ModCache
    {
        // A writable path for the file in the mod's cache folder (created when missing).
        public static string File(string mod, string file)
        {
            string dir = Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "KydlCache"), mod ?? "shared");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, file);
        }
    }

    public static partial class PieceLearning
    {
        // Teaches the player the piece of this prefab; true only when it was not known before.
        public static bool Learn(Player player, string prefabName)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (player == null || piece == null || KnowsPiece(player, piece)) return false;
            player.AddKnownPiece(piece);
            ModLog.Verbose("PieceLearning: " + prefabName + " (" + piece.m_name + ") learned");
            return true;
        }

        public static bool KnowsPiece(Player player, Piece piece) => player != null && piece != null && player.IsRecipeKnown(piece.m_name);
    }

    public static partial class KyCategory
    {
        // The maker's mods put their build pieces into one shared hammer tab.
        public static string For(string prefabName) => "KY-Items";
    }

    public static partial class TestArena
    {
        const string StartKey = "Kydl.TestArena.Start";
        static readonly Vector3 Offset = new Vector3(40f, 0f, 0f);

        // The shared arena spot: 40 m east of the lab start, on the ground.
        public static Vector3 Spot
        {
            get
            {
                Vector3 s = Start() + Offset;
                if (ZoneSystem.instance != null) s.y = ZoneSystem.instance.GetGroundHeight(s);
                return s;
            }
        }

        // The lab start, shared through the AppDomain; the player's place when the lab first asks.
        static Vector3 Start()
        {
            if (AppDomain.CurrentDomain.GetData(StartKey) is Vector3 v) return v;
            Vector3 at = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            AppDomain.CurrentDomain.SetData(StartKey, at);
            return at;
        }

        // Puts the local player on the arena spot and says where.
        public static string MovePlayer()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "no local player";
            Vector3 from = p.transform.position, to = Spot;
            p.transform.position = to;
            p.transform.rotation = Quaternion.identity;
            return "player moved from " + from.ToString("F0") + " to the arena spot " + to.ToString("F0") + " (lab start " + Start().ToString("F0") + ")";
        }
    }
}
