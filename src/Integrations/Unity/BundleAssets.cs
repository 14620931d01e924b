/*
 * Names the assets the mod expects in its asset bundle and loads one of them by name as a given
 * Unity type. All pairs each name with the type it should load as: nine GameObject names and six
 * Sprite names. Load reads Plugin.Bundle on every call, so it only finds assets once that bundle
 * has been set. When the bundle is null or lacks the name, Load logs a warning and returns null
 * rather than throwing.
 */
using System;
using System.Collections.Generic;
using KydlCore.Common;
using SteveTheTroll.Bootstrap;
using UnityEngine;

namespace SteveTheTroll.Integrations.Unity;

/// <summary>
/// Typed loads from the mod's asset bundle, and the names and types of the assets it holds.
/// </summary>
internal static class BundleAssets
{
    /// <summary>
    /// Prefab names that are loaded as GameObject in All.
    /// </summary>
    internal const string SlipperParts = "SlipperParts";
    internal const string SlipperSkinParts = "SlipperSkinParts";
    internal const string CostumeHelmetParts = "CostumeHelmetParts";
    internal const string CostumeChestParts = "CostumeChestParts";
    internal const string CostumeLegsParts = "CostumeLegsParts";
    internal const string ClubParts = "ClubParts";
    internal const string CostumeChestGround = "CostumeChestGround";
    internal const string CostumeLegsGround = "CostumeLegsGround";
    internal const string CostumeViewer = "CostumeViewer";

    /// <summary>
    /// Icon names that are loaded as Sprite in All; the set icon's asset name differs from its
    /// constant's name.
    /// </summary>
    internal const string SlipperIcon = "SlipperIcon";
    internal const string CostumeHelmetIcon = "CostumeHelmetIcon";
    internal const string CostumeChestIcon = "CostumeChestIcon";
    internal const string CostumeLegsIcon = "CostumeLegsIcon";
    internal const string TrollClubIcon = "TrollClubIcon";
    internal const string SetIcon = "SteveTheTrollSetIcon";

    /// <summary>
    /// Each asset name with the type it must be loaded as, in the order the constants are declared.
    /// </summary>
    internal static readonly KeyValuePair<string, Type>[] All = new[]
    {
        Of<GameObject>(SlipperParts), Of<GameObject>(SlipperSkinParts), Of<GameObject>(CostumeHelmetParts), Of<GameObject>(CostumeChestParts),
        Of<GameObject>(CostumeLegsParts), Of<GameObject>(ClubParts), Of<GameObject>(CostumeChestGround), Of<GameObject>(CostumeLegsGround),
        Of<GameObject>(CostumeViewer),
        Of<Sprite>(SlipperIcon), Of<Sprite>(CostumeHelmetIcon), Of<Sprite>(CostumeChestIcon), Of<Sprite>(CostumeLegsIcon), Of<Sprite>(TrollClubIcon), Of<Sprite>(SetIcon),
    };

    /// <summary>
    /// Builds one All entry, so the type is written once as a type argument instead of typeof at
    /// every entry.
    /// </summary>
    private static KeyValuePair<string, Type> Of<T>(string name)
    {
        return new KeyValuePair<string, Type>(name, typeof(T));
    }
    /// <summary>LoadAsset with a warning when the bundle is not loaded or does not hold the asset.</summary>
    internal static T Load<T>(string name) where T : UnityEngine.Object
    {
        var bundle = Plugin.Bundle;
        // With no bundle, LoadAsset is not called and asset starts as null.
        T asset = bundle != null ? bundle.LoadAsset<T>(name) : default(T);
        // The cast picks UnityEngine.Object's equality, so a destroyed asset also counts as
        // missing.
        if (asset == (UnityEngine.Object)null)
        {
            // The message tells an unloaded bundle apart from a name the bundle does not hold.
            ModLog.Warn("BundleAssets: " + typeof(T).Name + " '" + name + "' " + (bundle == (UnityEngine.Object)null ? "- no bundle loaded" : "not in the bundle"));
        }
        return asset;
    }
}
