using System.Collections.Generic;
using UnityEngine;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;

namespace SteveTheTroll.Features.Hubs.Infrastructure
{
    /// <summary>
    /// Sits on the troll-hub piece. On the owning client, once the piece's creator is known, it gives the hub
    /// the creator's next free hub number and its default name, levels the ground and tells the creator.
    /// Gives up after about five seconds without a creator.
    /// </summary>
    internal class TrollHubPiece : MonoBehaviour
    {
        ZNetView _nview;
        Piece _piece;
        float _tries;

        void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
        }

        void Update()
        {
            // Only the ZDO owner writes the hub fields, so two clients never assign different
            // numbers to the same hub.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            var z = _nview.GetZDO();
            // A hub number above zero marks the setup as done, so a hub that is reloaded or
            // changes owner is not renumbered.
            if (z.GetInt(HubRegistry.NumberKey, 0) > 0) { enabled = false; return; }
            long owner = _piece != null ? _piece.GetCreator() : 0L;
            if (owner == 0)
            {
                // The creator can be unset for the first few frames; this waits up to about 5
                // seconds of frame time and then gives up, leaving the hub unnumbered.
                _tries += Time.deltaTime;
                if (_tries > 5f) enabled = false;
                return;
            }

            var nums = new List<int>();
            foreach (var h in HubRegistry.Own(owner)) nums.Add(h.Number);
            int no = Domain.HubRules.NextNumber(nums);
            var asker = Player.m_localPlayer;
            z.Set(HubRegistry.OwnerKey, owner);
            // The creator's display name can only be known when the local player is the creator;
            // otherwise it is stored as empty.
            z.Set(HubRegistry.OwnerNameKey, asker != null && asker.GetPlayerID() == owner ? asker.GetPlayerName() : "");
            z.Set(HubRegistry.NumberKey, no);
            z.Set(HubRegistry.NameKey, Domain.HubRules.DefaultName(no));
            bool flat = DepotGround.FlattenHub(transform.position);
            ModLog.Info("TrollHubPiece: " + Domain.HubRules.DefaultName(no) + " set up at " + transform.position.ToString("F1")
                + " for player " + owner + (flat ? ", ground levelled" : ", ground NOT levelled (no level op)"));
            // Forces a registry rescan so that the creator's next hub does not reuse this number.
            HubRegistry.All(true);
            if (asker != null && asker.GetPlayerID() == owner)
                Presentation.Notifications.Notify.Show(Loc.T("stevethetroll_hub_msg_built", Domain.HubRules.DefaultName(no)),
                    Presentation.Notifications.Notify.Kind.Good);
            enabled = false;
        }
    }
}
