/*
 * Registers the mod's hub tabs with KyHub. The settings and slipper tabs are added directly. The
 * costume, troll and hub tabs are gated: their Add methods mark the tab as wanted and add it at
 * once if the gate is open. Otherwise Tick, when called, adds the tab after its gate opens. The
 * gates read the local player's custom data, or for the costume whether hub placement is unlocked.
 * Remove clears the wanted flags, and each tab is given its own order from 0 to 5 and a refresh
 * interval in seconds.
 */
using KydlCore.Features.Hub.Contracts;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Presentation.Hub.Pages;
using SteveTheTroll.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace SteveTheTroll.Presentation.Hub.Registration
{
    /// <summary>
    /// Registers the mod's hub tabs: the settings page and the slipper, costume,
    /// troll and hub pages. A gated tab is added once its gate opens.
    /// </summary>
    internal static class HubTabs
    {
        public const string SlippersId = "slippers";
        public const string CostumeId = "costume";
        public const string MyTrollsId = "mytrolls";
        public const string WorkId = "work";
        public const string TrollsId = "trolls";
        public const string SettingsId = "settings";
        public const string HubId = "trollhub";

        public const string HubBuiltKey = "stt_hub_built";

        /// <summary>
        /// Set by AddCostume, AddTrolls and AddHub and cleared by Remove; Tick only adds a tab
        /// whose flag is set.
        /// </summary>
        private static bool _wantCostume;
        private static bool _wantTrolls;
        private static bool _wantHub;
        /// <summary>
        /// Time.time before which Tick returns false without checking gates.
        /// </summary>
        private static float _nextTick;

        // -- always ---------------------------------------------------------------

        /// <summary>Hub page: the mod title, then the settings tab.</summary>
        public static bool RegisterModPage(BepInEx.Configuration.ConfigFile config)
        {
            KyHub.SetModTitle(ModInfo.Guid, ModInfo.Name, null);
            var tab = KyHub.AddTab(ModInfo.Guid, SettingsId, KydlCore.Common.Loc.T("stevethetroll_tab_settings"),
                () => KyHub.ConfigEntries(config), 10);
            KydlCore.Common.ModLog.Verbose($"{nameof(HubTabs)}: mod title + settings tab {(tab != null ? "registered" : "FAILED")}");
            // Counts as success only if a tab came back and HasTab confirms it is registered.
            return tab != null && KyHub.HasTab(ModInfo.Guid, SettingsId);
        }

        /// <summary>Removes the settings tab again.</summary>
        public static bool UnregisterModPage()
        {
            KyHub.RemoveTab(ModInfo.Guid, SettingsId);
            return !KyHub.HasTab(ModInfo.Guid, SettingsId);
        }

        // -- gated ------------------------------------------------------------------

        /// <summary>The costume tab opens once the hub is unlocked for the local player.</summary>
        public static bool CostumeGateOpen(Player p)
            => HubPlacement.Unlocked(p);

        /// <summary>The troll pages open once the local player has met a troll.</summary>
        public static bool TrollsGateOpen(Player p)
            => p != null && p.m_customData != null && p.m_customData.ContainsKey("stevethetroll_first_tame");

        /// <summary>The hub page opens once the local player has built at least one hub.</summary>
        public static bool HubGateOpen(Player p)
            => p != null && p.m_customData != null && p.m_customData.ContainsKey(HubBuiltKey);

        /// <summary>Adds the gated tabs whose gate has opened, at most every two seconds.</summary>
        public static bool Tick()
        {
            // Throttles Tick to one check per 2 seconds: a check at 10.0 sets the next to 12.0,
            // and the deadline moves even when no player is present below.
            if (Time.time < _nextTick)
            {
                return false;
            }
            _nextTick = Time.time + 2f;

            Player p = Player.m_localPlayer;
            if (p == null || p.m_customData == null)
            {
                return false;
            }

            // The flag is set once, by the first hub the player owns.
            if (!HubGateOpen(p) && Configuration.ModSettings.HubsOn && HubRegistry.Own(p.GetPlayerID()).Count > 0)
            {
                // Once this key is written HubGateOpen stays true, so later ticks skip the
                // registry lookup.
                p.m_customData[HubBuiltKey] = "1";
                KydlCore.Common.ModLog.Info("HubTabs: the first hub is built - the Troll Hub tab opens");
            }

            bool changed = false;
            // The HasTab check keeps a tab from being added twice while its gate stays open.
            if (_wantCostume && CostumeGateOpen(p) && !KyHub.HasTab(ModInfo.Guid, CostumeId))
            {
                changed |= AddPage(CostumeId, "stevethetroll_tab_costume", ModelKyPages.Costume, order: 1, refreshSeconds: 3);
            }
            if (_wantTrolls && TrollsGateOpen(p) && !KyHub.HasTab(ModInfo.Guid, TrollsId))
            {
                changed |= AddTrollPages();
            }
            if (_wantHub && HubGateOpen(p) && !KyHub.HasTab(ModInfo.Guid, HubId))
            {
                changed |= AddHubPage();
            }
            // True only if this tick added at least one tab.
            return changed;
        }

        /// <summary>TEST SEAM: clears the gate flags and removes every gated tab - the
        /// state of a fresh character. Gate tests only.</summary>
        public static int ResetGatesForTests(Player p)
        {
            // Clears the three gate keys from the player's custom data; without a player, only the
            // tabs are removed.
            if (p != null && p.m_customData != null)
            {
                p.m_customData.Remove(HubBuiltKey);
                p.m_customData.Remove("stt_hub_unlocked");
                p.m_customData.Remove("stevethetroll_first_tame");
            }
            int removed = 0;
            // Only gated tabs are removed; settings and slippers stay, and the wanted flags are
            // left as they are, so Tick adds the tabs back once their gates open again.
            foreach (string id in new[] { CostumeId, MyTrollsId, WorkId, TrollsId, HubId })
            {
                if (KyHub.HasTab(ModInfo.Guid, id))
                {
                    KyHub.RemoveTab(ModInfo.Guid, id);
                    removed++;
                }
            }
            // Clears the hub tab reference so Assign doesn't refresh a removed tab.
            HubTab.Tab = null;
            return removed;
        }

        // -- static -----------------------------------------------------------------

        public static bool AddSlippers()
            => AddPage(SlippersId, "stevethetroll_tab_slippers", ModelKyPages.Slippers, order: 0, refreshSeconds: 3);

        public static bool AddCostume()
        {
            _wantCostume = true;
            // When the gate is closed the deferred tab counts as success, and Tick adds it later.
            return CostumeGateOpen(Player.m_localPlayer)
                ? AddPage(CostumeId, "stevethetroll_tab_costume", ModelKyPages.Costume, order: 1, refreshSeconds: 3)
                : true;
        }

        public static bool AddTrolls()
        {
            _wantTrolls = true;
            return TrollsGateOpen(Player.m_localPlayer) ? AddTrollPages() : true;
        }

        private static bool AddTrollPages()
        {
            // &= still calls all three AddPage even after a failure; the result is true only if
            // all three tabs were added.
            bool ok = AddPage(MyTrollsId, "stevethetroll_tab_mytrolls", TrollListKyPages.MyTrolls, order: 2, refreshSeconds: 2);
            ok &= AddPage(WorkId, "stevethetroll_tab_troll", TrollListKyPages.Work, order: 3, refreshSeconds: 2);
            ok &= AddPage(TrollsId, "stevethetroll_tab_trolls", TrollsKyPage.Build, order: 4, refreshSeconds: 2);
            return ok;
        }

        /// <summary>The Troll Hub page - opens with the first hub the player owns.</summary>
        public static bool AddHub()
        {
            _wantHub = true;
            return HubGateOpen(Player.m_localPlayer) ? AddHubPage() : true;
        }

        /// <summary>
        /// Registered through KyHub.AddPage directly, not through AddPage, so the returned tab is
        /// kept in HubTab.Tab for Assign to refresh.
        /// </summary>
        private static bool AddHubPage()
        {
            HubTab.Tab = KyHub.AddPage(ModInfo.Guid, HubId, KydlCore.Common.Loc.T("stevethetroll_hub_tab"),
                HubTab.Build, 5, 2);
            KydlCore.Common.ModLog.Verbose($"{nameof(HubTabs)}: tab {HubId} {(HubTab.Tab != null ? "added" : "FAILED")}");
            return HubTab.Tab != null;
        }

        /// <summary>Removes tabs and forgets their gates.</summary>
        public static bool Remove(params string[] ids)
        {
            int stillThere = 0;
            foreach (string id in ids)
            {
                // TrollsId carries the wanted flag for all three troll pages, since AddTrolls sets
                // it for all of them.
                if (id == CostumeId) _wantCostume = false;
                if (id == TrollsId) _wantTrolls = false;
                if (id == HubId) _wantHub = false;
                KyHub.RemoveTab(ModInfo.Guid, id);
                if (id == HubId) HubTab.Tab = null;
                if (KyHub.HasTab(ModInfo.Guid, id)) stillThere++;
            }
            KydlCore.Common.ModLog.Verbose($"{nameof(HubTabs)}: removed {string.Join(", ", ids)}"
                + (stillThere > 0 ? $" - {stillThere} STILL registered" : ""));
            // True only if none of the given ids is still registered afterwards.
            return stillThere == 0;
        }

        /// <summary>
        /// Adds one page under the mod's guid with a localized title, its build function, its tab
        /// order and its refresh interval in seconds, and reports whether a tab came back.
        /// </summary>
        private static bool AddPage(string id, string titleKey, System.Func<KyPage> build, int order, int refreshSeconds)
        {
            KyTab tab = KyHub.AddPage(ModInfo.Guid, id, KydlCore.Common.Loc.T(titleKey), build,
                order, refreshSeconds);
            KydlCore.Common.ModLog.Verbose($"{nameof(HubTabs)}: tab {id} {(tab != null ? "added" : "FAILED")}");
            return tab != null;
        }

        /// <summary>Viewer settings for the pages, from configuration.</summary>
        internal static ViewerSettings Viewer() => new ViewerSettings
        {
            KeyLight = Configuration.ModSettings.ViewerKeyLight.Value,
            FillLight = Configuration.ModSettings.ViewerFillLight.Value,
            Ambient = Configuration.ModSettings.ViewerAmbient.Value,
        };
    }
}
