/*
 * Keeps minimap pins in step with TrollRegistry. Tick is meant to be called repeatedly and does
 * real work at most once per RefreshSeconds: it adds pins for living trolls through a reflected
 * Minimap.AddPin, moves and renames existing ones, and removes those whose troll died or vanished.
 * Pins and _map are static state tied to one Minimap instance, and Clear wipes both the map pins
 * and the dictionary when the feature cannot or should not run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using SteveTheTroll.Integrations.Unity;
using SteveTheTroll.Ui;
using UnityEngine;

namespace SteveTheTroll.Presentation.Map
{
    // Every tamed troll gets its own map pin with the bundle's
    // CostumeHelmetIcon, refreshed from the registry. A dead troll's pin is
    // removed, as is the pin of any troll no longer in the registry.
    internal static class TrollMapPins
    {
        private const string IconName = "CostumeHelmetIcon";
        /// <summary>
        /// With Tick called every frame, a sync runs at most once every 2 seconds of Time.time.
        /// </summary>
        private const float RefreshSeconds = 2f;

        /// <summary>
        /// Records which Minimap instance the pins in Pins belong to.
        /// </summary>
        private static Minimap _map;
        private static readonly Dictionary<string, Minimap.PinData> Pins =
            new Dictionary<string, Minimap.PinData>();

        /// <summary>
        /// Resolved once at class initialization; it is null when Minimap has no method of that
        /// name, and Add checks for that.
        /// </summary>
        private static readonly MethodInfo AddPinMethod =
            AccessTools.Method(typeof(Minimap), "AddPin");
        private static Sprite _icon;
        /// <summary>
        /// Set after the first lookup even when it fails, so a missing icon is not searched for
        /// again.
        /// </summary>
        private static bool _iconLooked;
        private static float _next;

        // Returns the pin count, -1 on skipped ticks (rate).
        internal static int Tick()
        {
            // -1 lets callers tell a skipped tick from a tick that found 0 pins.
            if (Time.time < _next)
            {
                return -1;
            }
            // The next deadline is set before the checks below, so disabled or map-less ticks are
            // rate limited too.
            _next = Time.time + RefreshSeconds;

            Minimap map = Minimap.instance;
            if (map != _map)
            {
                // _map is updated right after, so the Clear below works on the current map.
                Pins.Clear(); // a new map's pins are removed with it
                _map = map;
            }
            if (map == null || Player.m_localPlayer == null || !ModSettings.On
                || !ModSettings.TrollMapPins.Value)
            {
                // Removes every pin we added and empties Pins; with map null, only the dictionary
                // is emptied.
                Clear();
                return 0;
            }

            Sprite icon = Icon();
            HashSet<string> alive = new HashSet<string>();
            foreach (TrollInfo t in TrollRegistry.Peek())
            {
                // A dead troll is left out of alive, so the stale pass below removes its pin.
                if (t.DiedTicks > 0)
                {
                    continue; // dead trolls are removed below
                }
                alive.Add(t.Id);

                Vector3 pos = new Vector3(t.X, t.Y, t.Z);
                string title = t.Shown(s => Loc.T(s));
                Minimap.PinData pin;
                // A stored null entry is treated as missing and rebuilt.
                if (!Pins.TryGetValue(t.Id, out pin) || pin == null)
                {
                    pin = Add(map, pos, title);
                    if (pin == null)
                    {
                        continue; // retried next refresh
                    }
                    if (icon != null)
                    {
                        // Without a bundle icon the pin keeps the icon that AddPin gave it.
                        pin.m_icon = icon;
                    }
                    Pins[t.Id] = pin;
                    ModLog.Verbose("TrollMapPins: pin for " + title + " [" + t.Id + "] at "
                        + pos.ToString("F0") + (t.Loaded ? " (live)" : " (last seen)")
                        + ", icon " + (icon != null));
                }
                else
                {
                    // Position comes from the registry's X, Y and Z, which the log above labels as
                    // last seen when the troll is not loaded.
                    pin.m_pos = pos;
                    if (pin.m_name != title)
                    {
                        pin.m_name = title;
                    }
                }
            }

            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws InvalidOperationException.
            List<string> stale = new List<string>();
            foreach (KeyValuePair<string, Minimap.PinData> kv in Pins)
            {
                if (!alive.Contains(kv.Key))
                {
                    stale.Add(kv.Key);
                }
            }
            foreach (string id in stale)
            {
                map.RemovePin(Pins[id]);
                Pins.Remove(id);
                ModLog.Verbose("TrollMapPins: pin of [" + id + "] removed (dead / gone)");
            }
            // The count covers only pins kept after this refresh.
            return Pins.Count;
        }

        private static void Clear()
        {
            // With no map the pin objects are just forgotten, since there is no map to remove them
            // from.
            if (_map != null)
            {
                foreach (Minimap.PinData pin in Pins.Values)
                {
                    if (pin != null)
                    {
                        _map.RemovePin(pin);
                    }
                }
            }
            Pins.Clear();
        }

        private static Sprite Icon()
        {
            if (_iconLooked)
            {
                return _icon;
            }
            _iconLooked = true;
            _icon = BundleAssets.Load<Sprite>(IconName);
            if (_icon == null)
            {
                ModLog.Warn("TrollMapPins: icon '" + IconName
                    + "' not in the bundle - the game's pin icon is used");
            }
            return _icon;
        }

        /// <summary>
        /// Adds a pin by reflection and returns it, or null when the method is missing or returns
        /// something else.
        /// </summary>
        private static Minimap.PinData Add(Minimap map, Vector3 pos, string name)
        {
            if (AddPinMethod == null)
            {
                ModLog.Warn("TrollMapPins: Minimap.AddPin not found");
                return null;
            }
            // version-proof: only the first five arguments carry meaning (pos,
            // type, name, save, isChecked), the rest get default values
            ParameterInfo[] ps = AddPinMethod.GetParameters();
            // The code writes args[0] to args[4], so AddPin must take at least five parameters or
            // this indexing throws.
            object[] args = new object[ps.Length];
            args[0] = pos;
            args[1] = Minimap.PinType.Icon3;
            args[2] = name;
            args[3] = false;
            args[4] = false;
            for (int i = 5; i < ps.Length; i++)
            {
                // Each extra parameter gets a default: long gets 0L, other value types get
                // Activator.CreateInstance (a bool becomes false), and reference types get null.
                args[i] = ps[i].ParameterType == typeof(long) ? (object)0L
                    : ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;
            }
            // as yields null when the call returns something that is not a PinData.
            return AddPinMethod.Invoke(map, args) as Minimap.PinData;
        }
    }
}
