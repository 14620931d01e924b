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
    /// <summary>
    /// A pin on the map for each of our living trolls. Made through the game's own AddPin and placed in
    /// its own PinData list, so the map treats them exactly as it does its own pins. The troll icon is
    /// loaded from the mod's asset bundle; without it the pin keeps the game's own icon. A frozen troll's
    /// pin is marked as stuck. Gone with the setting OFF.
    /// </summary>
    internal static class TrollMapPins
    {
        // The pin icon of a troll, loaded from the mod's asset bundle.
        private const string IconName = "CostumeHelmetIcon";

        /// <summary>
        /// Keyed by the registry's troll id, holding the exact PinData objects AddPin handed out.
        /// </summary>
        private static readonly Dictionary<string, Minimap.PinData> Pins = new Dictionary<string, Minimap.PinData>();
        private static readonly MethodInfo AddPinMethod = AccessTools.Method(typeof(Minimap), "AddPin");

        private static Minimap _map;
        private static Sprite _icon;
        private static bool _iconLooked;
        private static float _next;

        private const float RefreshSeconds = 2f;

        /// <summary>One pass: a pin per living troll, moved as the troll is, gone of the dead and missing.</summary>
        internal static int Tick()
        {
            if (Time.time < _next) return -1;
            _next = Time.time + RefreshSeconds;

            Minimap map = Minimap.instance;
            // The old entries are dropped without RemovePin, since the new map never had them.
            if (!ReferenceEquals(map, _map)) { Pins.Clear(); _map = map; }    // a new map knows none of them

            // No map, no player, or either setting off: every pin is taken off, while a pass
            // skipped by the timer leaves them in place.
            if (map == null || Player.m_localPlayer == null || !ModSettings.TrollsOn || !ModSettings.TrollMapPins.Value)
            { Clear(); return 0; }

            Sprite icon = Icon();
            HashSet<string> alive = new HashSet<string>();

            // The registry's own snapshot, so loaded and unloaded trolls alike show their last spot.
            foreach (TrollInfo t in TrollRegistry.Peek())
            {
                if (t.DiedTicks > 0L) continue;                      // dead trolls get no pin
                // Only ids added here keep their pin in the removal pass below.
                alive.Add(t.Id);
                Vector3 pos = new Vector3(t.X, t.Y, t.Z);
                string name = t.Shown(key => Loc.T(key));
                // A frozen troll reads "! Name (" plus the localised stuck word and ")"; the name
                // is rebuilt every pass, so it reverts once the troll is no longer frozen.
                if (TrollFrozenWatch.IsFrozen(t.Id)) name = "! " + name + " (" + Loc.T("stevethetroll_stuck_short") + ")";

                Minimap.PinData pin;
                if (!Pins.TryGetValue(t.Id, out pin) || pin == null)
                {
                    pin = Add(map, pos, name);
                    if (pin != null)
                    {
                        if (icon != null) pin.m_icon = icon;
                        Pins[t.Id] = pin;
                        ModLog.Verbose("TrollMapPins: pin for " + name + " [" + t.Id + "] at " + pos.ToString("F0")
                                       + (t.Loaded ? " (live)" : " (last seen)") + ", icon " + (icon != null));
                    }
                    // A new pin already stands at the troll's spot with its name, so the update
                    // below is skipped.
                    continue;
                }
                pin.m_pos = pos;                                      // it wanders - follow it
                // The name is written only when it changed.
                if (pin.m_name != name) pin.m_name = name;
            }

            // Gone: removed troll, died, or failed to be added - pins of our registry entries only.
            List<string> gone = new List<string>();
            // Keys are gathered first; removing from Pins while enumerating it would throw.
            foreach (KeyValuePair<string, Minimap.PinData> kv in Pins) if (!alive.Contains(kv.Key)) gone.Add(kv.Key);
            foreach (string id in gone)
            {
                map.RemovePin(Pins[id]);
                Pins.Remove(id);
                ModLog.Verbose("TrollMapPins: pin of [" + id + "] removed (dead / gone)");
            }
            return Pins.Count;
        }

        /// <summary>Every pin off the map (the setting turned off, or no map).</summary>
        private static void Clear()
        {
            // _map is already the current map here, so pins are removed from the map showing them;
            // with no map the entries are only forgotten.
            if (_map != null) foreach (Minimap.PinData p in Pins.Values) if (p != null) _map.RemovePin(p);
            Pins.Clear();
        }

        private static Sprite Icon()
        {
            // Looked up once; a missing icon warns once and is not retried.
            if (_iconLooked) return _icon;
            _iconLooked = true;
            _icon = BundleAssets.Load<Sprite>(IconName);
            if (_icon == null) ModLog.Warn("TrollMapPins: icon '" + IconName + "' not in the bundle - the game's pin icon is used");
            return _icon;
        }

        /// <summary>Makes a game pin the way the game makes its own — via its AddPin — and returns it.</summary>
        private static Minimap.PinData Add(Minimap map, Vector3 pos, string name)
        {
            if (AddPinMethod == null)
            {
                ModLog.Warn("TrollMapPins: Minimap.AddPin not found");
                return null;
            }
            // Called by reflection: the first five arguments are position, pin type Icon3, name
            // and two false flags, so their order relies on AddPin's parameter list.
            var p = AddPinMethod.GetParameters();
            object[] args = new object[p.Length];
            args[0] = pos;
            args[1] = Minimap.PinType.Icon3;
            args[2] = name;
            args[3] = false;
            args[4] = false;
            for (int i = 5; i < p.Length; i++)        // the later parameters: their types' default values
                args[i] = p[i].ParameterType == typeof(long) ? (object)0L
                        : p[i].ParameterType.IsValueType ? System.Activator.CreateInstance(p[i].ParameterType)
                        : null;
            // null if AddPin returns anything but a PinData.
            return AddPinMethod.Invoke(map, args) as Minimap.PinData;
        }
    }
}
