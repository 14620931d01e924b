/*
 * Builds the data the hub shows for the costume tab and the slipper details, makes 3D copies for
 * the hub's item viewer, and runs two hub actions on a troll's farm focus. Both Read methods pull
 * stats and recipes from ObjectDB item prefabs and return null while the database, the items or,
 * for the costume, the crafted-set condition are missing, so callers must treat null as no tab or
 * no details. The MakeModel methods return new instances so the stored prefabs stay unchanged.
 * GoFarm and FocusChosen find a troll by id through TrollRegistry, send or store its focus, and
 * report to the player through Notify.
 */
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Features.Costume.Infrastructure;
using SteveTheTroll.Features.Slippers.Infrastructure;
using SteveTheTroll.Features.Trolls.Orders.Commands;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using SteveTheTroll.Integrations.Unity;
using SteveTheTroll.Presentation.Notifications;
using SteveTheTroll.Ui;
using UnityEngine;

namespace SteveTheTroll.Presentation.Hub.ViewModels
{
    /// <summary>
    /// Nothing is cached here: each Read call re-reads ObjectDB and the local player's equipped
    /// items.
    /// </summary>
    internal static class CostumeMenuData
    {
        /// <summary>
        /// Bundle asset cloned by MakeModel for the id "costume".
        /// </summary>
        private const string ViewerPrefab = "CostumeViewer"; // assetbundle item, shown idle

        // Costume tab data - hidden until the whole costume set is crafted,
        // then level/ingredients per item, the set and the club.
        internal static CostumeData Read()
        {
            ObjectDB db = ObjectDB.instance;
            // ObjectDB.instance is null until the game has built its item database, so an early
            // call yields no tab instead of throwing.
            if (db == null)
            {
                ModLog.Verbose("CostumeMenuData: no ObjectDB yet - no Costume tab");
                return null;
            }
            // the tab exists only after the whole set is crafted
            if (!RecipeUnlockPatch.CostumeComplete(Player.m_localPlayer, db))
            {
                ModLog.Verbose("CostumeMenuData: not all 4 costume items crafted yet - no Costume tab (D-088)");
                return null;
            }

            // SetSize is a fixed value and is not derived from the number of pieces found below.
            CostumeData d = new CostumeData
            {
                SetName = Loc.T("stevethetroll_se_set"),
                SetDescription = Loc.T("stevethetroll_se_set_tooltip"),
                SetSize = 4,
            };
            // p may be null; AddPiece then skips worn quality and SetWorn falls back to 0.
            Player p = Player.m_localPlayer;
            // AddPiece appends only when the prefab resolves, so Pieces holds between 0 and 3
            // entries. The first piece whose recipe names a crafting station also fills Station
            // and StationLevel.
            AddPiece(d, db, p, "STT_CostumeHelmet", "stevethetroll_details_slot_helmet");
            AddPiece(d, db, p, "STT_CostumeChest", "stevethetroll_details_slot_chest");
            AddPiece(d, db, p, "STT_CostumeLegs", "stevethetroll_details_slot_legs");
            // If none of the three prefabs resolved, null hides the tab rather than showing it
            // empty.
            if (d.Pieces.Count == 0)
            {
                ModLog.Warn("CostumeMenuData: no costume item in ObjectDB - no Costume tab");
                return null;
            }
            // Humanoid.GetSetCount is reached by reflection through AccessTools and asked for the
            // "stevethetroll_set" set; the boxed result is unboxed to int.
            d.SetWorn = p != null ? (int)AccessTools.Method(typeof(Humanoid), "GetSetCount")
                .Invoke(p, new object[] { "stevethetroll_set" }) : 0;
            // The effect values are fixed numbers formatted into the strings for these keys and
            // are not read from any item. The "0" format prints whole numbers, so (-50f) becomes
            // "-50".
            d.SetEffects.Add(string.Format(Loc.T("stevethetroll_set_move"), 50f.ToString("0")));
            d.SetEffects.Add(string.Format(Loc.T("stevethetroll_set_carry"), 25f.ToString("0")));
            d.SetEffects.Add(string.Format(Loc.T("stevethetroll_set_stamina"), (-50f).ToString("0")));
            // The count 5 is passed as an int without a format string.
            d.SetEffects.Add(string.Format(Loc.T("stevethetroll_set_trolls"), 5));
            d.SetEffects.Add(string.Format(Loc.T("stevethetroll_set_stagger"), 75f.ToString("0")));

            // The club is optional: when its prefab is missing, the Club fields keep their
            // defaults and the tab is still returned.
            ItemDrop clubDrop = Drop(db, "STT_TrollClub");
            if (clubDrop != null)
            {
                ItemDrop.ItemData.SharedData cs = clubDrop.m_itemData.m_shared;
                // TrimStart('$') removes every leading '$' from the token before it reaches Loc.T,
                // so "$x" becomes "x".
                d.ClubName = Loc.T(cs.m_name.TrimStart('$'));
                d.ClubDescription = Loc.T(cs.m_description.TrimStart('$'));
                d.ClubBlunt = cs.m_damages.m_blunt;
                d.ClubChop = cs.m_damages.m_chop;
                d.ClubPickaxe = cs.m_damages.m_pickaxe;
                // Base and per-level damage are stored as separate raw values; no quality level is
                // applied here.
                d.ClubBluntPerLevel = cs.m_damagesPerLevel.m_blunt;
                d.ClubChopPerLevel = cs.m_damagesPerLevel.m_chop;
                d.ClubPickaxePerLevel = cs.m_damagesPerLevel.m_pickaxe;
                d.ClubMaxQuality = cs.m_maxQuality;
                Recipe r = db.GetRecipe(clubDrop.m_itemData);
                if (r != null)
                {
                    // This assignment is unconditional, so the club's recipe replaces any Station
                    // and StationLevel that AddPiece set. For example, a helmet station at level 2
                    // followed by a club recipe without a station leaves Station "-" and
                    // StationLevel set to the club recipe's value.
                    d.Station = r.m_craftingStation != null
                        ? Localization.instance.Localize(r.m_craftingStation.m_name) : "-";
                    d.StationLevel = r.m_minStationLevel;
                    foreach (Piece.Requirement req in r.m_resources)
                    {
                        // Requirements that are null or have no resource item are skipped and do
                        // not produce empty rows.
                        if (req != null && req.m_resItem != null)
                        {
                            // GetAmount(1) and GetAmount(2) give the amount for quality 1 and the
                            // amount for quality 2, so each row shows a craft cost and an upgrade
                            // cost.
                            d.ClubRecipe.Add(new SlipperData.Ingredient(
                                Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name),
                                req.GetAmount(1), req.GetAmount(2)));
                        }
                    }
                }
            }
            ModLog.Verbose("CostumeMenuData: " + d);
            return d;
        }

        /// <summary>
        /// Returns null when the prefab is unknown or has no ItemDrop component; callers check for
        /// null.
        /// </summary>
        private static ItemDrop Drop(ObjectDB db, string prefab)
        {
            GameObject go = db.GetItemPrefab(prefab);
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }

        /// <summary>
        /// Adds one costume piece to d, or only logs a warning when the prefab is missing. It can
        /// also fill the shared Station fields.
        /// </summary>
        private static void AddPiece(CostumeData d, ObjectDB db, Player p, string prefab, string slotKey)
        {
            ItemDrop drop = Drop(db, prefab);
            if (drop == null)
            {
                ModLog.Warn("CostumeMenuData: item " + prefab + " missing");
                return;
            }
            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            CostumeData.Piece piece = new CostumeData.Piece
            {
                Name = Loc.T(s.m_name.TrimStart('$')),
                SlotKey = slotKey,
                Armor = s.m_armor,
                ArmorPerLevel = s.m_armorPerLevel,
                MaxQuality = s.m_maxQuality,
            };
            if (p != null)
            {
                // Equipped items are matched by their shared name token. If several match, the
                // last one's quality wins; an unworn piece keeps the default WornQuality.
                foreach (ItemDrop.ItemData wornPiece in p.GetInventory().GetEquippedItems())
                {
                    if (wornPiece.m_shared.m_name == s.m_name)
                    {
                        piece.WornQuality = wornPiece.m_quality;
                    }
                }
            }
            Recipe recipe = db.GetRecipe(drop.m_itemData);
            if (recipe != null)
            {
                // This uses the same requirement filter and quality-1/quality-2 amounts as the
                // club recipe.
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    if (req != null && req.m_resItem != null)
                    {
                        piece.Recipe.Add(new SlipperData.Ingredient(
                            Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name),
                            req.GetAmount(1), req.GetAmount(2)));
                    }
                }
            }
            d.Pieces.Add(piece);
            // Only the first piece whose recipe has a station fills Station while it is still
            // empty; later pieces leave it alone. Read's club step can still overwrite it
            // afterwards.
            if (d.Station.Length == 0 && recipe != null && recipe.m_craftingStation != null)
            {
                d.Station = Localization.instance.Localize(recipe.m_craftingStation.m_name);
                d.StationLevel = recipe.m_minStationLevel;
            }
        }
        /// <summary>
        /// Only the id "costume" is accepted; any other id is logged and yields null.
        /// </summary>
        internal static GameObject MakeModel(string id)
        {
            if (id != "costume")
            {
                ModLog.Warn("CostumeMenuData: unknown viewer model '" + id + "'");
                return null;
            }
            GameObject prefab = BundleAssets.Load<GameObject>(ViewerPrefab);
            if (prefab == null)
            {
                ModLog.Warn("CostumeMenuData: '" + ViewerPrefab + "' not in the bundle");
                return null;
            }
            // the stored prefab stays untouched, every viewer gets its own copy
            GameObject model = Object.Instantiate(prefab);
            model.name = "SteveTheTroll_ViewerCostume";
            // Activating the copy makes it show even when the stored prefab is inactive. Nothing
            // here destroys the new object.
            model.SetActive(true);
            ModLog.Verbose("CostumeMenuData: viewer model with "
                + model.GetComponentsInChildren<Renderer>(true).Length + " renderer(s)");
            return model;
        }
    }

    /// <summary>
    /// Reads the slipper item's details, builds its viewer model and handles the hub's troll focus
    /// actions.
    /// </summary>
    internal static class SlipperMenuData
    {
        // Hub details - the slipper item.
        internal static SlipperData Read()
        {
            ObjectDB db = ObjectDB.instance;
            // Each step is guarded, so a missing ObjectDB, prefab or ItemDrop all end in the
            // single null check below.
            GameObject prefab = db != null ? db.GetItemPrefab("STT_TrollSlippers") : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                ModLog.Verbose("SlipperMenuData: no ObjectDB / item yet (db " + (db != null)
                    + ", prefab " + (prefab != null) + ") - no details");
                return null;
            }
            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            SlipperData d = new SlipperData
            {
                Name = Loc.T(s.m_name.TrimStart('$')),
                Description = Loc.T(s.m_description.TrimStart('$')),
                BaseArmor = s.m_armor,
                ArmorPerLevel = s.m_armorPerLevel,
                MaxQuality = s.m_maxQuality,
                FrostResistant = SlipperStatsPatch.FrostResistant(s),
            };
            // db is non-null here because a non-null drop could only come from a non-null db.
            Recipe recipe = db.GetRecipe(drop.m_itemData);
            if (recipe != null)
            {
                // "-" marks a recipe without a crafting station. Without any recipe, Station and
                // Recipe keep SlipperData's own defaults.
                d.Station = recipe.m_craftingStation != null
                    ? Localization.instance.Localize(recipe.m_craftingStation.m_name) : "-";
                d.StationLevel = recipe.m_minStationLevel;
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    if (req != null && req.m_resItem != null)
                    {
                        d.Recipe.Add(new SlipperData.Ingredient(
                            Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name),
                            req.GetAmount(1), req.GetAmount(2)));
                    }
                }
            }
            // WornQuality becomes 0 whenever SlipperStatsPatch.Worn returns null.
            ItemDrop.ItemData worn = SlipperStatsPatch.Worn(Player.m_localPlayer);
            d.WornQuality = worn != null ? worn.m_quality : 0;
            ModLog.Verbose("SlipperMenuData: " + d + " (recipe " + (recipe != null) + ")");
            return d;
        }

        // The item's own ground model "attach" for the hub viewer; the
        // table's prefab stays untouched, the viewer gets its own copy.
        internal static GameObject MakeModel(string id)
        {
            // Only the id "slippers" is accepted.
            if (id != "slippers")
            {
                ModLog.Warn("SlipperMenuData: unknown viewer model '" + id + "'");
                return null;
            }
            GameObject prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab("STT_TrollSlippers") : null;
            // Transform.Find with a plain name searches only the prefab's direct children.
            Transform model = prefab != null ? prefab.transform.Find("attach") : null;
            if (model == null)
            {
                ModLog.Warn("SlipperMenuData: no ground model 'attach' on STT_TrollSlippers (prefab "
                    + (prefab != null) + ")");
                return null;
            }
            // once a troll is tamed the hub viewer shows the item already baked
            // with its skin (SlipperSkinParts attach_skin)
            if (TamedOnce())
            {
                // The baked skin copy is returned as it is, unlike the fallback copy below, whose
                // behaviours are switched off.
                GameObject parts = BundleAssets.Load<GameObject>("SlipperSkinParts");
                Transform skinPiece = parts != null
                    ? parts.transform.Find("attach_skin") : null;
                if (skinPiece != null)
                {
                    GameObject baked = Object.Instantiate(skinPiece.gameObject);
                    baked.name = "SteveTheTroll_ViewerSlippers";
                    baked.SetActive(true);
                    ModLog.Verbose("SlipperMenuData: viewer model = the baked slipper skin (first troll tamed), "
                        + baked.GetComponentsInChildren<Renderer>(true).Length + " renderer(s)");
                    return baked;
                }
                // Falls through to the plain slipper copy.
                ModLog.Warn("SlipperMenuData: the baked slipper skin is missing - the viewer shows the slippers only");
            }
            // Instantiate copies the "attach" child on its own, without the rest of the item
            // prefab.
            GameObject model3D = Object.Instantiate(model.gameObject);
            model3D.name = "SteveTheTroll_ViewerSlippers";
            // ALL scripts on the copy are switched off, only renderers set
            // the look.
            int behaviours = 0;
            // The true argument includes inactive children, so scripts on hidden parts are also
            // switched off; the count is only used for the log.
            foreach (MonoBehaviour mb in model3D.GetComponentsInChildren<MonoBehaviour>(true))
            {
                mb.enabled = false;
                behaviours++;
            }
            // Activation follows the loop, in case the "attach" child is stored inactive.
            model3D.SetActive(true);
            ModLog.Verbose("SlipperMenuData: viewer model from '" + model.name + "', "
                + model3D.GetComponentsInChildren<Renderer>(true).Length + " renderer(s), "
                + behaviours + " behaviour(s) off");
            return model3D;
        }

        // True once a troll was tamed: own player flag first, the Registry
        // as the fallback.
        private static bool TamedOnce()
        {
            // || short-circuits, so the registry is queried only when the player flag is absent;
            // with no local player the registry decides alone.
            Player p = Player.m_localPlayer;
            return (p != null && p.m_customData.ContainsKey("stevethetroll_first_tame"))
                || TrollRegistry.Trolls().Count > 0;
        }

        /// <summary>
        /// Returns true only when TrollOrderService accepted the command. An unloaded troll gets a
        /// warning and false without any command being sent.
        /// </summary>
        internal static bool GoFarm(string id)
        {
            // the order goes through the command service
            Character troll = TrollRegistry.FindLoaded(id);
            // info can be null for an id missing from the snapshot; the title then falls back to
            // the raw id.
            TrollInfo info = TrollRegistry.Trolls().Find(t => t.Id == id);
            string title = info != null ? info.Shown(k => Loc.T(k)) : id;
            if (troll == null)
            {
                Tell(Loc.T("stevethetroll_gofarm_far", title), Notify.Kind.Warn);
                ModLog.Info("SlipperMenuData: Go farm for " + title + " - not loaded");
                return false;
            }
            // With no registry entry the focus is an empty string.
            string focus = info != null ? TrollFocus.Normalize(info.Focus) : "";
            bool ok = TrollOrderService.Send(new FarmFocusCommand(troll, focus, false));
            // A refused command shows the same message as an unloaded troll, in the Warn colour;
            // success uses the Farm colour.
            Tell(ok
                ? Loc.T("stevethetroll_gofarm_started", title, Loc.T(TrollFocus.KeyOf(focus)))
                : Loc.T("stevethetroll_gofarm_far", title), ok ? Notify.Kind.Farm : Notify.Kind.Warn);
            // The returned list is discarded; the call is made only for its side effect.
            TrollRegistry.Trolls(); // refresh the snapshot
            ModLog.Info("SlipperMenuData: Go farm for " + title + " focus '" + focus + "' -> " + ok);
            return ok;
        }

        /// <summary>
        /// Kind defaults to Info when the caller omits it.
        /// </summary>
        private static void Tell(string msg, Notify.Kind kind = Notify.Kind.Info)
        {
            Notify.Show(msg, kind);
        }

        // The hub's focus list was changed - stored at once. When the
        // troll is loaded and following, the player is told the new duty.
        // Returns true when that note was shown.
        internal static bool FocusChosen(string id, string value)
        {
            // The focus is normalized and stored before the loaded check, so unloaded trolls keep
            // the new value too.
            string focus = TrollFocus.Normalize(value);
            TrollRegistry.SetFocus(id, focus);
            Character troll = TrollRegistry.FindLoaded(id);
            MonsterAI ai = troll != null ? troll.GetComponent<MonsterAI>() : null;
            // Working means a MonsterAI exists and currently has a follow target.
            bool working = ai != null && ai.GetFollowTarget() != null;
            ModLog.Verbose("SlipperMenuData: troll [" + id + "] " + (troll != null
                ? "loaded, following " + working : "not loaded") + ", focus '" + focus + "'");
            // A troll that is not following, or an empty focus, returns false with no note shown.
            if (!working || focus.Length == 0)
            {
                return false;
            }
            string msg = Loc.T("stevethetroll_focus_following", Loc.T(TrollFocus.KeyOf(focus)));
            ModLog.Info("SlipperMenuData: told the player the troll is following (" + msg + ")");
            // The result is Notify.Show's own, so it is also false when there is no local player.
            return Notify.Show(msg, Notify.Kind.Warn);
        }
    }
}
