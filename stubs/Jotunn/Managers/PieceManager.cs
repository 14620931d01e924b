// Small working replacement of Jotunn's PieceManager (pieces into a tool's PieceTable and the game's ZNetScene), not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class PieceManager
    {
        private static PieceManager _instance;
        public static PieceManager Instance => _instance ??= new PieceManager();

        static PieceManager() => GameHooks.Apply();

        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        // Adds the piece now when the game is up, else when it comes up.
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null || customPiece.Piece == null) return false;
            if (_pieces.Any(p => p.PiecePrefab != null && p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                Logger.LogWarning("PieceManager: a piece named " + customPiece.PiecePrefab.name + " is already added");
                return false;
            }
            _pieces.Add(customPiece);
            if (GameHooks.Ready) Register(customPiece);
            return true;
        }

        internal void RegisterAll()
        {
            foreach (CustomPiece piece in _pieces) Register(piece);
        }

        private static void Register(CustomPiece custom)
        {
            GameObject prefab = custom.PiecePrefab;
            // This stub accepts only the game's own category names; an unknown name is ignored and
            // the prefab keeps its category, whereas Jotunn creates a new custom category for it.
            if (Enum.TryParse(custom.Config.Category, true, out Piece.PieceCategory category)) custom.Piece.m_category = category;
            custom.Piece.m_resources = ItemManager.Requirements(custom.Config.Requirements, prefab.name);
            PrefabManager.RegisterToScene(prefab);
            PieceTable table = Table(custom.Config.PieceTable);
            if (table == null)
            {
                Logger.LogWarning("PieceManager: piece table '" + custom.Config.PieceTable + "' not found - " + prefab.name + " is not buildable");
                return;
            }
            if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
        }

        // The piece table of the build tool whose table (or item) carries this name.
        private static PieceTable Table(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                PieceTable table = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (table != null && (table.name == name || item.name == name)) return table;
            }
            return null;
        }
    }
}
