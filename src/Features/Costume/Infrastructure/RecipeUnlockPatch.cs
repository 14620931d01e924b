using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Core;
using SteveTheTroll.Features.Costume.Domain;
using UnityEngine;

namespace SteveTheTroll.Features.Costume.Infrastructure
{
    /// <summary>
    /// The slippers and the costume pieces appear in the crafting menu once the player
    /// knows at least one material of their recipe. The costume pieces additionally
    /// need the slippers to have been worn once; until then they are held back.
    /// </summary>
    internal static class RecipeUnlockPatch
    {
        /// <summary>
        /// Resolved lazily on first use in Known, so the private field is looked up once and then
        /// reused for every player.
        /// </summary>
        static AccessTools.FieldRef<Player, HashSet<string>> _known;
        static string _lastMissing;

        static HashSet<string> Known(Player p)
        {
            if (_known == null) _known = AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownMaterial");
            return _known(p);
        }

        /// <summary>The rule of every piece: discoverable as soon as at least one
        /// of its materials is known.</summary>
        internal static bool AnyKnown(System.Collections.Generic.IEnumerable<string> materials,
                                      System.Collections.Generic.ICollection<string> known)
        {
            if (materials == null || known == null) return false;
            foreach (string name in materials)
                if (name != null && known.Contains(name)) return true;
            return false;
        }

        /// <summary>Decides whether one of our recipes is discovered: the slippers as soon
        /// as a material is known, the costume pieces only once the slippers have been
        /// worn as well.</summary>
        internal static void Postfix(Player __instance, Recipe piece, bool discover, ref bool __result)
        {
            // Leaves every recipe that is not one of this mod's items untouched, and only acts
            // when the game is asking for discovery.
            if (!discover || piece == null || piece.m_item == null
                || !Ours.Contains(piece.m_item.name) || piece.m_resources == null) return;

            bool costumePiece = CostumePieces.Contains(piece.m_item.name);
            // Only the slippers can return here: a costume piece the game already discovers still
            // has to pass the worn check below, so its true can be taken back.
            if (__result && !costumePiece) return;   // already discovered - never downgrade

            var known = Known(__instance);
            // Materials are matched by their shared display name, the same kind of entry the
            // known-material set holds; an entry without an item is skipped.
            var materials = new List<string>();
            foreach (var req in piece.m_resources)
                if (req != null && req.m_resItem != null)
                    materials.Add(req.m_resItem.m_itemData.m_shared.m_name);

            bool anyMaterialKnown = AnyKnown(materials, known);
            bool gameSays = __result;

            if (costumePiece)
            {
                // A costume piece needs the game's own yes or a known material,
                // and the slippers worn at least once.
                bool worn = CostumeUnlock.WornOnce(__instance);
                // Even when the game says yes, the result turns false until the slippers have been
                // worn.
                __result = CostumeUnlockRules.Discoverable(gameSays, anyMaterialKnown, worn);
                // Held logs each held-back piece only once, and the removal below clears it, so
                // the message shows again if the piece is later held back.
                if (!__result && (gameSays || anyMaterialKnown)
                    && Held.Add(piece.m_item.name))
                    ModLog.Verbose($"RecipeUnlockPatch: {piece.m_item.name} held back for {__instance.GetPlayerName()} - the slippers were never equipped (T-201; game {gameSays}, a material known {anyMaterialKnown})");
                if (__result) Held.Remove(piece.m_item.name);
            }
            else if (anyMaterialKnown)
            {
                __result = true;
            }

            // Logs only when this patch, not the game, turned the recipe on, and only once per
            // item name.
            if (__result && !gameSays && Logged.Add(piece.m_item.name))
                ModLog.Verbose($"RecipeUnlockPatch: {piece.m_item.name} discovered by {__instance.GetPlayerName()} (knows {string.Join(", ", materials.FindAll(known.Contains))} of {string.Join(", ", materials)})");
        }

        static readonly HashSet<string> Ours = new HashSet<string>
            { "STT_TrollSlippers", "STT_CostumeHelmet", "STT_CostumeChest", "STT_CostumeLegs", "STT_TrollClub" };
        static readonly HashSet<string> Logged = new HashSet<string>();
        static readonly HashSet<string> CostumePieces = new HashSet<string>
            { "STT_CostumeHelmet", "STT_CostumeChest", "STT_CostumeLegs", "STT_TrollClub" };
        static readonly HashSet<string> Held = new HashSet<string>();

        /// <summary>True when the player knows all of the items (ICollection lets
        /// the rule be proved without a Player).</summary>
        internal static bool AllKnown(ICollection<string> items, ICollection<string> known)
        {
            // An empty list counts as not known, so a missing costume list never unlocks the set
            // bonus.
            if (items == null || known == null || items.Count == 0) return false;
            foreach (string name in items)
                if (name == null || !known.Contains(name)) return false;
            return true;
        }

        /// <summary>The player knows the whole costume (helmet, chest, legs, club).</summary>
        internal static bool CostumeComplete(Player p, ObjectDB db)
        {
            if (p == null || db == null) return false;
            var needed = new List<string>();
            // Same four pieces as CostumePieces; the two lists must be changed together.
            foreach (string prefab in new[] { "STT_CostumeHelmet", "STT_CostumeChest", "STT_CostumeLegs", "STT_TrollClub" })
            {
                GameObject go = db.GetItemPrefab(prefab);
                ItemDrop id = go != null ? go.GetComponent<ItemDrop>() : null;
                // A prefab that is not in the database adds null, which AllKnown treats as
                // unknown, so the costume stays incomplete.
                needed.Add(id != null ? id.m_itemData.m_shared.m_name : null);
            }
            var known = Known(p);
            bool complete = AllKnown(needed, known);
            string missing = complete ? "" : string.Join(", ", needed.FindAll(n => n == null || known == null || !known.Contains(n)).ConvertAll(n => n ?? "(item missing)").ToArray());
            // This runs on every slippers tooltip, so it only logs when the list of missing pieces
            // changes.
            if (missing != _lastMissing)
            {
                _lastMissing = missing;
                ModLog.Verbose($"RecipeUnlockPatch: costume {(complete ? "complete" : "not complete")} for {p.GetPlayerName()}" + (complete ? "" : $" - not known yet: {missing}"));
            }
            return complete;
        }
    }
}
