/*
 * Finds the nearest living-or-not tamed troll within 30 m that this client owns and fills each of
 * its four backpack slots with full stacks of one item prefab. Each slot is read from the troll's
 * ZDO through BackpackStore, filled, and written back. After that, a farming order is sent, unless
 * the troll already carries a TrollFarmer component. The item comes from ZNetScene by its prefab
 * name and must have an ItemDrop.
 */
using System;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using SteveTheTroll.Features.Trolls.Orders.Commands;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Testing.Commands;

/// <summary>
/// <c>stt_fillbackpack [item]</c> fills your nearest tamed troll's backpack with full stacks of an item (default Wood) and sends it farming –
/// so its haul home to the troll depot can be watched in test mode.
/// </summary>
internal sealed class FillBackpackCommand : Jotunn.Entities.ConsoleCommand
{
  /// <inheritdoc />
  public override string Name => "stt_fillbackpack";

  /// <inheritdoc />
  public override string Help => "SteveTheTroll test: fill your nearest tamed troll's backpack (default Wood) so it goes to the troll depot";

  /// <inheritdoc />
  public override void Run(string[] args)
  {
    Player player = Player.m_localPlayer;
    // Only the first argument is used, and it must be an exact prefab name that ZNetScene knows.
    string itemName = args != null && args.Length > 0 && args[0].Length > 0 ? args[0] : "Wood";
    GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(itemName) : null;
    ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;

    if (player == null || item == null)
    {
      Console.instance.Print("stt_fillbackpack: no player / no item '" + itemName + "'");

      return;
    }

    Character troll = null;
    // Starting at 30 sets the search limit; the strict < below excludes a troll at exactly 30 m
    // and keeps the first of two equally close trolls.
    float nearest = 30f;

    foreach (Character candidate in Character.GetAllCharacters())
    {
      if (candidate == null || !candidate.IsTamed() || !TrollTaming.IsTroll(candidate))
      {
        continue;
      }

      float distance = Vector3.Distance(candidate.transform.position, player.transform.position);

      if (distance < nearest)
      {
        nearest = distance;
        troll = candidate;
      }
    }

    ZNetView view = troll != null ? troll.GetComponent<ZNetView>() : null;

    // Only a troll whose ZDO this client owns is accepted; a tamed troll owned by another client
    // gets the same refusal.
    if (view == null || !view.IsValid() || !view.IsOwner())
    {
      Console.instance.Print("stt_fillbackpack: no tamed troll of yours within 30 m");

      return;
    }

    int stacks = 0;
    ZDO zdo = view.GetZDO();

    // Slots 0 to 3 are handled in turn, and each filled inventory is written back to the same slot
    // of the ZDO.
    for (int slot = 0; slot < 4; slot++)
    {
      Inventory inventory = BackpackStore.Read(zdo, slot);

      while (inventory.HaveEmptySlot())
      {
        // Each stack is its own clone, carrying the drop prefab and set to the item's maximum
        // stack size.
        ItemDrop.ItemData instance = item.m_itemData.Clone();
        instance.m_dropPrefab = prefab;
        instance.m_stack = instance.m_shared.m_maxStackSize;

        // If AddItem fails while an empty slot is still reported, the loop stops here; without the
        // break it would never end.
        if (!inventory.AddItem(instance))
        {
          break;
        }

        stacks++;
      }

      BackpackStore.Write(zdo, slot, inventory);
    }

    // Short-circuits: with a TrollFarmer already present, no order is sent and the result is
    // logged as true.
    bool sent = troll.GetComponent<TrollFarmer>() != null || TrollOrderService.Send(new FarmFocusCommand(troll, "", true));
    ModLog.Info("FillBackpackCommand: " + TrollTaming.Tag(troll) + " got " + stacks + " stack(s) of " + itemName + ", farming " + sent);
    Console.instance.Print("stt_fillbackpack: " + stacks + " stack(s) of " + itemName + " added; the troll heads home");
  }
}
