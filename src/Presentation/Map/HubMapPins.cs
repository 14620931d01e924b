using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Features.Hubs.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Presentation.Map
{
    /// <summary>
    /// Pins for OUR HUBS, the same way the troll pins show our trolls, driven by the HubRegistry view
    /// of all hubs. Each pin carries the hub's own embedded icon when there is one.
    ///
    /// Made through the game's own AddPin and placed in its own PinData list, so the map treats it
    /// exactly as its own; a pin the game removed from its list is made anew, and pins of vanished
    /// hubs are removed.
    /// </summary>
    internal static class HubMapPins
    {
        /// <summary>
        /// Keyed by hub key, holding the exact PinData objects AddPin handed out.
        /// </summary>
        private static readonly Dictionary<string, Minimap.PinData> Pins = new Dictionary<string, Minimap.PinData>();
        private static readonly MethodInfo AddPinMethod = AccessTools.Method(typeof(Minimap), "AddPin");
        private static readonly FieldInfo PinsField = AccessTools.Field(typeof(Minimap), "m_pins");

        private static Minimap _map;
        private static Sprite _icon;
        private static bool _iconLooked;
        private static float _next;
        internal static bool Removing;

        private const float RefreshSeconds = 2f;

        /// <summary>Is this pin the mod's hub pin?</summary>
        internal static bool IsHubPin(Minimap.PinData pin)
        {
            // Matches by reference against every pin we hold.
            return pin != null && Pins.ContainsValue(pin);
        }

        /// <summary>One pass: a pin per hub, moved and renamed as they are, our pins of vanished hubs removed.</summary>
        internal static int Tick()
        {
            // Runs at most every 2 s; -1 means skipped, 0 means no map, no player or the setting
            // off.
            if (Time.time < _next) return -1;
            _next = Time.time + RefreshSeconds;

            Minimap map = Minimap.instance;
            // The old entries are dropped without RemovePin, since the new map never had them.
            if (!ReferenceEquals(map, _map)) { Pins.Clear(); _map = map; }   // a new map knows none of them

            // With the setting off, this returns before touching any pin.
            if (map == null || Player.m_localPlayer == null || !Configuration.ModSettings.On)
                return 0;

            Sprite icon = Icon();
            HashSet<string> hubs = new HashSet<string>();
            foreach (HubInfo h in HubRegistry.All(false))
            {
                // The ZDO uid when there is one, else the number plus the rounded position, such
                // as "3@(120, 35, -48)"; that key changes when the hub moves, so its pin is
                // replaced.
                string key = h.Zdo != null ? h.Zdo.m_uid.ToString() : h.Number.ToString() + "@" + h.Pos.ToString("F0");
                hubs.Add(key);
                string name = h.Name;
                Minimap.PinData pin;
                // A pin the game removed from its list is not ours any more: a new one takes its place.
                bool have = Pins.TryGetValue(key, out pin) && pin != null;
                List<Minimap.PinData> pins = PinsField != null ? PinsField.GetValue(map) as List<Minimap.PinData> : null;
                if (have && pins != null && !pins.Contains(pin)) { have = false; Pins.Remove(key); }
                if (!have)
                {
                    pin = Add(map, h.Pos, name);
                    if (pin != null)
                    {
                        if (icon != null) pin.m_icon = icon;
                        Pins[key] = pin;
                        ModLog.Info("HubMapPins: pin '" + name + "' at " + h.Pos.ToString("F0") + " (icon " + (icon != null) + ")");
                    }
                    // A new pin already stands at the hub's spot with its name, so the update
                    // below is skipped.
                    continue;
                }
                pin.m_pos = h.Pos;
                if (pin.m_name != name) pin.m_name = name;
            }

            List<string> gone = new List<string>();
            // Keys are gathered first; removing from Pins while enumerating it would throw.
            foreach (KeyValuePair<string, Minimap.PinData> kv in Pins) if (!hubs.Contains(kv.Key)) gone.Add(kv.Key);
            foreach (string key in gone)
            {
                // Removing is true only during our own RemovePin, and is reset even if it throws.
                Removing = true;
                try { map.RemovePin(Pins[key]); }
                finally { Removing = false; }
                Pins.Remove(key);
                ModLog.Info("HubMapPins: the hub of pin " + key + " is gone - its pin is removed");
            }
            return Pins.Count;
        }

        private static Sprite Icon()
        {
            // Looked up once; a missing icon warns once and is not retried.
            if (_iconLooked) return _icon;
            _iconLooked = true;
            _icon = Integrations.Unity.EmbeddedImages.Sprite("stevethetroll_hub_icon.png");
            if (_icon == null) ModLog.Warn("HubMapPins: the hub icon is not embedded - the game's pin icon is used");
            return _icon;
        }

        /// <summary>Makes a game pin the way the game makes its own - via its AddPin - and returns it.</summary>
        private static Minimap.PinData Add(Minimap map, Vector3 pos, string name)
        {
            if (AddPinMethod == null)
            {
                ModLog.Warn("HubMapPins: Minimap.AddPin not found");
                return null;
            }
            // The later arguments get their types' default values.
            var p = AddPinMethod.GetParameters();
            // Called by reflection: the first five arguments are position, pin type Icon3, name
            // and two false flags, so their order relies on AddPin's parameter list.
            object[] args = new object[p.Length];
            args[0] = pos;
            args[1] = Minimap.PinType.Icon3;
            args[2] = name;
            args[3] = false;
            args[4] = false;
            // long parameters get 0, other value types their default, reference types null.
            for (int i = 5; i < p.Length; i++)
                args[i] = p[i].ParameterType == typeof(long) ? (object)0L
                        : p[i].ParameterType.IsValueType ? Activator.CreateInstance(p[i].ParameterType)
                        : null;
            // null if AddPin returns anything but a PinData.
            return AddPinMethod.Invoke(map, args) as Minimap.PinData;
        }
    }
}
