// Small working replacement of Jotunn's item, piece and requirement configs and name tables, not the real library.
using System.Linq;
using UnityEngine;

namespace Jotunn.Configs
{
    public partial class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = true)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    public partial class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public Sprite[] Icons { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        public void AddRequirement(RequirementConfig requirement) => Requirements = Requirements.Concat(new[] { requirement }).ToArray();
    }

    public partial class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public static partial class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }

    public static partial class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }
}
