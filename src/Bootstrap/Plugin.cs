/*
 * Starts the mod once and then drives it every frame. Awake sends log output to the BepInEx log
 * source and binds the settings. It then registers the English texts with the mod's own table and
 * the game's localization, and loads the asset bundle from the plug-in's folder. Next it installs
 * each part its switch allows, patches every class in the Harmony integration namespace and hands
 * the same switches to ModInstaller, whose current instance is refreshed on any later setting
 * change. Update runs the UI, map and hub ticks on every frame, but runs the troll ticks only
 * while TrollsFeature.Running is true.
 */
using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Costume.Infrastructure;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Riding.Infrastructure;
using SteveTheTroll.Features.Slippers.Infrastructure;
using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;
using SteveTheTroll.Features.Trolls.Combat.Infrastructure;
using SteveTheTroll.Features.Trolls.Home.Infrastructure;
using SteveTheTroll.Features.Trolls.Infrastructure;
using SteveTheTroll.Features.Trolls.Orders.Infrastructure;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Presentation.Hub.Commands;
using SteveTheTroll.Presentation.Hub.Registration;
using SteveTheTroll.Presentation.Map;
using SteveTheTroll.Testing;
using SteveTheTroll.Testing.Commands;
using SteveTheTroll.Ui;
using UnityEngine;

namespace SteveTheTroll.Bootstrap
{
    // The plug-in the loader creates: binds the settings, adds the items and pieces, applies the patches,
    // installs the features, registers the console commands and drives the per-frame ticks.
    [BepInPlugin(ModInfo.Guid, ModInfo.Name, ModInfo.Version)]
    internal sealed class Plugin : BaseUnityPlugin
    {
        internal const string BundleFile = "stevethetroll";

        // The mod's asset bundle; null when it is not loaded.
        internal static AssetBundle Bundle { get; private set; }

        private void Awake()
        {
            // Set first, so anything the later steps log goes through the plug-in's BepInEx log
            // source.
            ModLog.Sink = Logger.Log;
            ModSettings.Bind(Config);
            // The handler fires only when the setting changes later; this line does not copy the
            // value the setting has at start-up into DebugOn.
            ModSettings.DebugLog.SettingChanged += (_, __) => ModLog.DebugOn = ModSettings.DebugLog.Value;
            foreach (var texts in new[] { UiText.En, HubText.En })
            {
                Loc.Register(texts);
                // Each key goes both into the mod's Loc table and into the game's Localization, so
                // either kind of lookup finds the text.
                foreach (var text in texts) Localization.instance.AddWord(text.Key, text.Value);
            }
            // The bundle is looked for beside the plug-in DLL; if the directory comes back null,
            // the bare file name is used, which resolves against the working directory.
            string bundlePath = Path.Combine(Path.GetDirectoryName(Info.Location) ?? "", BundleFile);
            Bundle = AssetBundle.LoadFromFile(bundlePath);
            // A missing bundle only gives a warning: Bundle stays null and start-up goes on.
            if (Bundle == null) ModLog.Warn("Plugin: no asset bundle at " + bundlePath);

            // Each part is installed by its own switch, so that Enable Mod switched on later starts every part that is on.
            bool slippers = ModSettings.SlippersEnable.Value, costume = ModSettings.CostumeEnable.Value, trolls = ModSettings.TrollsEnable.Value,
                hubs = trolls && ModSettings.HubEnable.Value, riding = trolls && ModSettings.RidingEnable.Value;
            if (slippers) SlipperItem.Install();
            if (costume) CostumeItems.Install();
            if (trolls) { TrollTaming.Install(); DepotPrefab.Install(); DepotGround.Install(); }
            if (hubs) HubPrefab.Install();
            if (riding) RideItem.Install();

            var harmony = new Harmony(ModInfo.HarmonyId);
            // The namespace must match exactly, so patch classes in a nested namespace such as
            // SteveTheTroll.Integrations.Harmony.X are not patched here.
            foreach (Type t in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
                if (t.Namespace == "SteveTheTroll.Integrations.Harmony") harmony.CreateClassProcessor(t).Patch();

            // Gets the same five derived switches that gated the installs above.
            new ModInstaller(Config).Install(slippers, costume, trolls, hubs, riding);
            // Any setting change in the plug-in's config file calls Refresh; the ?. skips the call
            // when ModInstaller.Current is null.
            Config.SettingChanged += (_, __) => ModInstaller.Current?.Refresh();

            // These commands are registered whatever the feature switches say.
            foreach (var command in new Jotunn.Entities.ConsoleCommand[] { new ComingPreviewCommand(), new LevelGroundCommand(),
                new ClearCommand(), new ClearDepotsCommand(), new FillBackpackCommand(), new BuildDumpCommand() })
                CommandManager.Instance.AddConsoleCommand(command);
            ModLog.Info("Plugin: " + ModInfo.Name + " " + ModInfo.Version + " loaded");
        }

        private void Update()
        {
            // These ticks run on every frame, even when the troll feature is not running.
            HubTabs.Tick(); TrollMapPins.Tick(); HubMapPins.Tick(); TrollCommands.Tick(); HubSpeed.Tick();
            HubPlacement.Tick(); HubSignMenu.Tick(); RuntimeHealth.Tick();
            // Every tick after this return is skipped while TrollsFeature.Running is false; when
            // it is true, they run each frame in the order written, and TrollLedger gets both a
            // Tick and a ScanStep.
            if (!TrollsFeature.Running) return;
            TrollRegistry.Tick(); TrollCensus.Tick(); TrollFrozenWatch.Tick(); TrollLedger.Tick(); TrollLedger.ScanStep();
            TrollGuard.Tick(); TrollOrders.Tick(); TrollDepot.Tick(); BackpackPickup.Tick(); BackpackVisual.Tick();
            TrollIdle.Tick(); TrollHome.Tick(); TrollBedHeal.Tick(); RideRecovery.Tick();
        }
    }
}
