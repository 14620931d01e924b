// Small working replacement of Jotunn's custom entities (item, piece, prefab, status effect, console command), not the real library.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public partial class CustomPrefab
    {
        public GameObject Prefab { get; }

        /// <summary>
        /// This stub ignores fixReference, as it also does in CustomStatusEffect and CustomPiece.
        /// In Jotunn, a true value makes it swap the prefab's mock references for the game's real
        /// objects.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
        }
    }

    public partial class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }
    }

    public partial class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig Config { get; }
        public Recipe Recipe { get; internal set; }

        // Clones the base prefab (children and components, the ItemDrop with its own item and shared data) and applies the config's texts and icons.
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            Config = itemConfig ?? new ItemConfig();
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(basePrefabName);
            if (basePrefab == null)
            {
                Logger.LogWarning("CustomItem " + name + ": base prefab '" + basePrefabName + "' not found");
                return;
            }
            ItemPrefab = PrefabManager.Instance.Clone(basePrefab, name);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop == null) return;
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            if (!string.IsNullOrEmpty(Config.Name)) shared.m_name = Config.Name;
            if (!string.IsNullOrEmpty(Config.Description)) shared.m_description = Config.Description;
            if (Config.Icons != null && Config.Icons.Length > 0) shared.m_icons = Config.Icons;
        }
    }

    public partial class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Config = pieceConfig ?? new PieceConfig();
            Piece = piecePrefab != null ? piecePrefab.GetComponent<Piece>() : null;
            if (Piece == null) return;
            if (!string.IsNullOrEmpty(Config.Name)) Piece.m_name = Config.Name;
            if (!string.IsNullOrEmpty(Config.Description)) Piece.m_description = Config.Description;
            if (Config.Icon != null) Piece.m_icon = Config.Icon;
        }
    }

    public abstract partial class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }
}
