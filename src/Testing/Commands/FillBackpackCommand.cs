using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using SteveTheTroll.Features.Trolls.Orders.Commands;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Testing.Commands
{
    /// <summary>Puts a test item into the backpack of the player's nearest tamed troll so you can
    /// see it travel to the troll depot and deposit. Usage: stt_fillbackpack [itemprefab]
    /// (default Wood). All four backpack frames are filled with full stacks.</summary>
    internal sealed class FillBackpackCommand : SttCommand
    {
        public override string Name => "stt_fillbackpack";

        public override string Help =>
            "SteveTheTroll test: fill your nearest tamed troll's backpack (default Wood) so it goes to the troll depot";

        protected override void Execute(string[] args)
        {
            var me = Player.m_localPlayer;
            // The item is looked up as a prefab name in ZNetScene; an unknown name gives no
            // ItemDrop and stops the command.
            string wanted = args != null && args.Length > 0 && args[0].Length > 0 ? args[0] : "Wood";
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(wanted) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (me == null || drop == null)
            {
                Console.instance.Print($"stt_fillbackpack: no player / no item '{wanted}'");
                return;
            }

            Character nearest = null;
            // Only tamed trolls strictly closer than 30 m count; best shrinks to each hit, so the
            // closest one wins.
            float best = 30f;
            foreach (var character in Character.GetAllCharacters())
            {
                if (character == null || !character.IsTamed() || !TrollTaming.IsTroll(character)) continue;
                float d = Vector3.Distance(character.transform.position, me.transform.position);
                if (d < best) { best = d; nearest = character; }
            }
            var nv = nearest != null ? nearest.GetComponent<ZNetView>() : null;
            // The backpack is written straight into the troll's ZDO, so this only goes ahead on
            // the client that owns it.
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
            {
                Console.instance.Print("stt_fillbackpack: no tamed troll of yours within 30 m");
                return;
            }

            int added = 0;
            var z = nv.GetZDO();
            // Four frames, 0 to 3, each read, filled and written back on its own.
            for (int frame = 0; frame < 4; frame++)
            {
                var inv = BackpackStore.Read(z, frame);
                while (inv.HaveEmptySlot())
                {
                    // A fresh clone for every stack, so no two slots share one ItemData.
                    var item = drop.m_itemData.Clone();
                    item.m_dropPrefab = prefab;
                    item.m_stack = item.m_shared.m_maxStackSize;      // a full stack
                    // A refused add ends this frame; without the break, a failing add would loop
                    // forever while a slot stays empty.
                    if (!inv.AddItem(item)) break;
                    added++;
                }
                BackpackStore.Write(z, frame, inv);
            }
            // Make the test go through: send the troll farming in case the driver is off - otherwise nothing
            // would ever notice the backpack.
            bool farming = nearest.GetComponent<TrollFarmer>() != null
                           || TrollOrderService.Send(new FarmFocusCommand(nearest, "", true));
            // farming is true with no order sent when a TrollFarmer is already present, because
            // the || then skips Send.
            ModLog.Info($"FillBackpackCommand: {TrollTaming.Tag(nearest)} got {added} stack(s) of {wanted}, farming {farming}");
            Console.instance.Print($"stt_fillbackpack: {added} stack(s) of {wanted} added; the troll heads home");
        }
    }
}
