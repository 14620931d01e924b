/*
 * Builds the Troll Hub piece once, when the game's vanilla prefabs become available. Install
 * subscribes Build, which unsubscribes itself and runs Make inside a catch, so a failure is logged
 * instead of thrown. Make starts from an empty networked prefab and places a visual copy of each
 * listed game piece at its offset, yaw and scale, with that piece's colliders. It then adds
 * lanterns and a stripped copy of the game's sign as props, adds the Piece and hub components, and
 * registers the piece on the hammer with a recipe from HubData. HubInfo is a plain record of one
 * hub's fields.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using KydlCore.Common;
using KydlCore.Features.Items.Contracts;
using SteveTheTroll.Features.Hubs.Domain;
using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;
using SteveTheTroll.Integrations.KydlCore;
using SteveTheTroll.Integrations.Unity;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SteveTheTroll.Features.Hubs.Infrastructure
{
  /// <summary>The Troll Hub built piece, assembled once from the game's own pieces when
  /// the vanilla prefabs become available.</summary>
  internal static class HubPrefab
  {
    internal const string IconResource = "stevethetroll_hub_icon.png";
    private const string LanternPrefab = "Lantern_DN";

    internal static void Install()
    {
      PrefabManager.OnVanillaPrefabsAvailable += Build;
    }

    private static void Build()
    {
      // Unsubscribing before building keeps the prefab from being created a second time if the
      // event is raised again.
      PrefabManager.OnVanillaPrefabsAvailable -= Build;
      try
      {
        Make();
      }
      catch (System.Exception ex)
      {
        ModLog.Error("HubPrefab: building the Troll Hub failed: " + ex);
      }
    }

    private static void Make()
    {
      GameObject go = PrefabManager.Instance.CreateEmptyPrefab("STT_TrollHub", false);
      // Any collider, renderer or mesh filter on the empty prefab is removed, so the hub's shape
      // and hit area come only from the copied parts.
      foreach (Collider col in go.GetComponents<Collider>())
        Object.DestroyImmediate(col);
      foreach (MeshRenderer mr in go.GetComponents<MeshRenderer>())
        Object.DestroyImmediate(mr);
      foreach (MeshFilter mf in go.GetComponents<MeshFilter>())
        Object.DestroyImmediate(mf);
      ZNetView znv = go.GetComponent<ZNetView>();
      if (znv == null)
        znv = go.AddComponent<ZNetView>();
      // Persistent, so each placed hub's ZDO is kept with the world.
      znv.m_persistent = true;

      // These counters only feed the summary log and the parts check at the end.
      int built = 0, colliders = 0, missing = 0;
      foreach (HubData.Part part in HubData.Parts)
      {
        GameObject prefab = PrefabManager.Instance.GetPrefab(part.Prefab);
        // A part whose prefab is absent is skipped and counted as missing; the hub is still built
        // from the rest.
        if (prefab == null)
        {
          missing++;
          ModLog.Warn("HubPrefab: piece '" + part.Prefab + "' not found");
          continue;
        }
        GameObject visual = BackpackVisual.VisualCopy(prefab, out int _);
        visual.transform.SetParent(go.transform, false);
        visual.transform.localPosition = new Vector3(part.X, part.Y, part.Z);
        visual.transform.localRotation = Quaternion.Euler(0f, part.Yaw, 0f);
        visual.transform.localScale = Vector3.one * part.Scale;
        // Colliders from the source prefab go under the visual copy; the returned count is summed
        // only for the log.
        colliders += PieceCopy.Colliders(prefab, visual.transform);
        built++;
      }

      // Fixtures - lanterns and a sign - added as props, not as part of the build recipe.
      int lanterns = AddLanterns(go);
      bool hasSign = AddSign(go);

      go.AddComponent<TrollHubPiece>();
      Piece piece = go.AddComponent<Piece>();
      piece.m_name = "Troll Hub";
      piece.m_canBeRemoved = true;
      piece.m_groundOnly = true;
      piece.m_canRotate = true;
      Sprite icon = EmbeddedImages.Sprite(IconResource);
      // Falls back to the stone floor piece's icon when the embedded image is absent; if that
      // piece is missing too, the icon is null.
      piece.m_icon = icon != null ? icon : IconOf("stone_floor_2x2");

      PieceConfig cfg = new PieceConfig
      {
        Name = Loc.Token("stevethetroll_hub_piece"),
        Description = Loc.Token("stevethetroll_hub_piece_desc"),
        PieceTable = Jotunn.Configs.PieceTables.Hammer,
        Category = KyCategory.For("STT_TrollHub"),
        Icon = piece.m_icon
      };
      // One requirement per recipe entry; the final true marks the materials as recovered when the
      // piece is removed.
      RequirementConfig[] req = new RequirementConfig[HubData.Recipe.Length];
      for (int i = 0; i < req.Length; i++)
        req[i] = new RequirementConfig(HubData.Recipe[i].Item, HubData.Recipe[i].Amount, 0, true);
      cfg.Requirements = req;
      PieceManager.Instance.AddPiece(new CustomPiece(go, false, cfg));
      ModLog.Info("HubPrefab: STT_TrollHub built: " + built + " of " + HubData.Parts.Length + " part(s), "
                   + colliders + " collider(s), " + missing + " missing, " + lanterns + " lantern(s), sign " + hasSign);
      // Flags a hub built without all of its parts.
      ModLog.Check("HubPrefab: parts", built, HubData.Parts.Length, 0, "");
    }

    /// <summary>
    /// Returns how many lanterns were placed, or 0 when the lantern prefab is absent. Unlike the
    /// parts in Make, no colliders are copied here and the Part's scale is not applied.
    /// </summary>
    private static int AddLanterns(GameObject go)
    {
      GameObject prefab = PrefabManager.Instance.GetPrefab("Lantern_DN");
      if (prefab == null)
      {
        ModLog.Warn("HubPrefab: lantern 'Lantern_DN' not found");
        return 0;
      }
      int built = 0;
      foreach (HubData.Part lantern in HubData.Lanterns)
      {
        GameObject visual = BackpackVisual.VisualCopy(prefab, out int _);
        visual.transform.SetParent(go.transform, false);
        visual.transform.localPosition = new Vector3(lantern.X, lantern.Y, lantern.Z);
        visual.transform.localRotation = Quaternion.Euler(0f, lantern.Yaw, 0f);
        built++;
      }
      return built;
    }

    private static Sprite IconOf(string pieceName)
    {
      GameObject stand = PrefabManager.Instance.GetPrefab(pieceName);
      // Null when either the named prefab or its Piece component is missing.
      Piece p = stand != null ? stand.GetComponent<Piece>() : null;
      return p != null ? p.m_icon : null;
    }

    /// <summary>Copies the game's own <b>sign</b> onto the hub. The copy keeps everything
    /// but its Sign/ZNetView/Piece/WearNTear: the hub is ONE piece and the engraved text
    /// is its OWN (the <see cref="HubSign"/>). The <see cref="Collider"/>s stay, so a
    /// hammer hit on the sign lands on the hub.</summary>
    private static bool AddSign(GameObject hub)
    {
      GameObject original = PrefabManager.Instance.GetPrefab("sign");
      if (original == null)
      {
        ModLog.Warn("HubPrefab: the game's 'sign' prefab was not found - no sign on the hub");
        return false;
      }
      // Instantiated directly under the hub, so the copy moves and rotates with it.
      GameObject copy = Object.Instantiate(original, hub.transform);
      copy.name = "hub_sign";
      foreach (Component c in copy.GetComponents<Component>())
      {
        if (c is Sign || c is ZNetView || c is Piece || c is WearNTear)
          Object.DestroyImmediate(c);
      }
      copy.transform.localPosition = new Vector3(6.44f, 11.885f, -5.671f);
      copy.transform.localRotation = Quaternion.Euler(0f, 135f, 0f);
      copy.AddComponent<HubSign>(); // styleable, its own menu
      // True only when the copy has a TMP_Text, including an inactive child, for HubSign to draw
      // on; the copy stays on the hub either way.
      return copy.GetComponentInChildren<TMP_Text>(true) != null;
    }
  }

  /// <summary>One live Troll Hub, with its fields copied out of the ZDO.</summary>
  internal sealed class HubInfo
  {
    internal int Number;
    internal long Owner;
    internal string OwnerName;
    internal string Name;
    internal UnityEngine.Vector3 Pos;
    /// <summary>
    /// The ZDO these fields were read from, kept so later writes reach the same hub.
    /// </summary>
    internal ZDO Zdo;
  }
}
