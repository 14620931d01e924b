// Small working replacement of KydlCore's hub (per-mod tabs of pages in one window), not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using KydlCore.Common;
using KydlCore.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace KydlCore.Features.Hub.Contracts
{
    public partial class KyTab
    {
        readonly Func<KyPage> _build;
        float _builtAt = float.NegativeInfinity;

        internal KyTab(string modGuid, string id, string title, Func<KyPage> build, int order, int refreshSeconds)
        {
            ModGuid = modGuid;
            Id = id;
            Title = title ?? id;
            Order = order;
            RefreshSeconds = refreshSeconds;
            _build = build;
        }

        public string ModGuid { get; }
        public string Id { get; }
        public string Title { get; }
        public int Order { get; }
        public int RefreshSeconds { get; }
        // The page last built, and its rendered tree (rebuilt only when the page's State changes).
        public KyPage Page { get; private set; }
        public VisualElement View { get; private set; }
        public int Renders { get; private set; }

        // Builds the shown page again now (the hub also does so every RefreshSeconds).
        public void Refresh()
        {
            if (KyHub.Current == this && Build(false)) KyHub.Shown(this);
        }

        // Builds the page; renders it again when forced or when its State changed. True when it did.
        internal bool Build(bool force)
        {
            KyPage page;
            try { page = _build() ?? new KyPage(); }
            catch (Exception e)
            {
                ModLog.Error("KyHub: tab " + Id + " of " + ModGuid + " failed to build: " + e.GetType().Name + ": " + e.Message);
                page = new KyPage { State = "error|" + e.Message };
                page.Section("").Note(e.GetType().Name + ": " + e.Message);
            }
            _builtAt = Time.time;
            bool same = !force && Page != null && View != null && page.State != null && page.State == Page.State;
            Page = page;
            if (same) return false;
            View = HubView.Render(page);
            Renders++;
            return true;
        }

        internal bool Due => RefreshSeconds > 0 && Time.time - _builtAt >= RefreshSeconds;
    }

    public static partial class KyHub
    {
        sealed partial class Mod
        {
            public string Title;
            public readonly List<KyTab> Tabs = new();
        }

        static readonly Dictionary<string, Mod> Mods = new();
        static VisualElement _bar, _content;

        public static bool IsOpen { get; private set; }
        // The tab shown while the hub is open, and the hub's window (tab buttons and the shown page).
        public static KyTab Current { get; private set; }
        public static VisualElement View { get; private set; }

        public static void SetModTitle(string modGuid, string title, Sprite icon)
        {
            ModOf(modGuid).Title = title ?? modGuid;
        }

        public static KyTab AddTab(string modGuid, string id, string title, Func<KyPage> build, int order) =>
            AddPage(modGuid, id, title, build, order, 0);

        public static KyTab AddPage(string modGuid, string id, string title, Func<KyPage> build, int order, int refreshSeconds)
        {
            if (string.IsNullOrEmpty(modGuid) || string.IsNullOrEmpty(id) || build == null) return null;
            Mod m = ModOf(modGuid);
            if (m.Tabs.Any(t => t.Id == id)) { ModLog.Warn("KyHub: tab " + id + " of " + modGuid + " exists already"); return null; }
            var tab = new KyTab(modGuid, id, title, build, order, refreshSeconds);
            m.Tabs.Add(tab);
            var sorted = m.Tabs.OrderBy(t => t.Order).ToList();
            m.Tabs.Clear();
            m.Tabs.AddRange(sorted);
            ModLog.Verbose("KyHub: " + modGuid + " tab " + id + " added (order " + order + ", refresh " + refreshSeconds + " s)");
            if (IsOpen && Current != null && Current.ModGuid == modGuid) Shown(Current);
            return tab;
        }

        public static bool HasTab(string modGuid, string id) => modGuid != null && Mods.TryGetValue(modGuid, out Mod m) && m.Tabs.Any(t => t.Id == id);

        public static bool RemoveTab(string modGuid, string id)
        {
            if (modGuid == null || !Mods.TryGetValue(modGuid, out Mod m)) return false;
            KyTab tab = m.Tabs.FirstOrDefault(t => t.Id == id);
            if (tab == null) return false;
            m.Tabs.Remove(tab);
            if (Current == tab)
            {
                Current = null;
                if (IsOpen && m.Tabs.Count > 0) Show(modGuid, m.Tabs[0].Id);
                else Close();
            }
            return true;
        }

        // The tabs of a mod in their order.
        public static IList<KyTab> Tabs(string modGuid) =>
            modGuid != null && Mods.TryGetValue(modGuid, out Mod m) ? m.Tabs.ToList() : new List<KyTab>();

        public static void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            Current = null;
            View?.RemoveFromHierarchy();
            View = null;
            ModLog.Verbose("KyHub: closed");
        }

        // Shows a tab (opening the hub if needed): builds its page now and returns it.
        public static KyPage Show(string modGuid, string tabId)
        {
            KyTab tab = Tabs(modGuid).FirstOrDefault(t => t.Id == tabId);
            if (tab == null) return null;
            if (!IsOpen) ModLog.Verbose("KyHub: opened");
            IsOpen = true;
            Current = tab;
            tab.Build(true);
            Shown(tab);
            return tab.Page;
        }

        // Rebuilds the shown page once its refresh time has passed (every frame while open).
        internal static void Tick()
        {
            if (IsOpen && Current != null && Current.Due) Current.Refresh();
        }

        // After a button or a choice: the shown page is built again at once.
        internal static void AfterInput()
        {
            if (IsOpen && Current != null) Current.Refresh();
        }

        // Puts the hub window on the panel: the mod's title, a button per tab and the shown page.
        internal static void Shown(KyTab tab)
        {
            if (!IsOpen || tab != Current) return;
            Mod m = ModOf(tab.ModGuid);
            if (View == null)
            {
                View = UiKit.Window(m.Title, "", Close, out UiScroll scroll);
                _content = scroll.Content;
                _bar = UiControls.Line();
                View.Insert(1, _bar);
                KyPanel.Root.Add(View);
            }
            View.Q<Label>().text = m.Title;
            _bar.Clear();
            foreach (KyTab t in m.Tabs) _bar.Add(UiControls.Button(t.Title, () => Show(t.ModGuid, t.Id), t != tab));
            if (_content.childCount == 1 && _content[0] == tab.View) return;
            _content.Clear();
            _content.Add(tab.View);
        }

        // A settings page made of a config file's entries: a choice for switches and key lists, a text field otherwise.
        public static KyPage ConfigEntries(ConfigFile config)
        {
            var page = new KyPage();
            var state = new System.Text.StringBuilder();
            var entries = config.Select(kv => kv.Value).ToList();
            foreach (var group in entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Any(ConfigOrder.IsFirst) ? 0 : 1))
            {
                KySection section = page.Section(group.Key);
                foreach (ConfigEntryBase e in group.OrderBy(e => ConfigOrder.IsFirst(e) ? 0 : 1))
                {
                    ConfigEntryBase entry = e;
                    string value = entry.GetSerializedValue();
                    state.Append(entry.Definition).Append('=').Append(value).Append('|');
                    List<KyChoice> choices = ChoicesOf(entry);
                    if (choices != null)
                        section.Choice(entry.Definition.Key, choices, value, v => Set(entry, v));
                    else
                    {
                        section.Value(entry.Definition.Key, value, "");
                        section.Hosted(() => UiControls.TextField(entry.GetSerializedValue(), 200, v => Set(entry, v)));
                    }
                    if (!string.IsNullOrEmpty(entry.Description.Description)) section.Note(entry.Description.Description);
                }
            }
            page.State = state.ToString();
            return page;
        }

        static List<KyChoice> ChoicesOf(ConfigEntryBase e)
        {
            if (e.SettingType == typeof(bool)) return new List<KyChoice> { new("true", "On"), new("false", "Off") };
            if (e.SettingType.IsEnum) return Enum.GetNames(e.SettingType).Select(n => new KyChoice(n, n)).ToList();
            return null;
        }

        static void Set(ConfigEntryBase e, string text)
        {
            string before = e.GetSerializedValue();
            e.SetSerializedValue(text);
            ModLog.Info("KyHub: setting " + e.Definition + " " + before + " -> " + e.GetSerializedValue());
        }

        static Mod ModOf(string guid)
        {
            if (!Mods.TryGetValue(guid, out Mod m)) Mods[guid] = m = new Mod { Title = guid };
            return m;
        }
    }
}
