// Small working replacement of KydlCore's mod windows and input lock, not the real library.
using System;
using System.Collections.Generic;
using KydlCore.Common;
using KydlCore.Ui;
using UnityEngine.UIElements;

namespace KydlCore.Features.Hub.Contracts
{
    public partial class KyWindow
    {
        readonly Action _onClosed;

        internal KyWindow(string modGuid, string id, VisualElement content, Action onClosed)
        {
            ModGuid = modGuid;
            Id = id;
            Content = content;
            _onClosed = onClosed;
        }

        public string ModGuid { get; }
        public string Id { get; }
        public VisualElement Content { get; }
        public bool IsOpen { get; private set; } = true;

        // Closes the window once; its onClosed runs.
        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            KyUi.Windows.Remove(this);
            Content.RemoveFromHierarchy();
            ModLog.Verbose("KyUi: window " + ModGuid + "/" + Id + " closed");
            _onClosed?.Invoke();
        }
    }

    public static partial class KyUi
    {
        internal static readonly List<KyWindow> Windows = new();

        // Opens a mod's window on the content; a window of the same id is closed first. Null without content.
        public static KyWindow Open(string modGuid, string windowId, VisualElement content, Action onClosed)
        {
            if (content == null || string.IsNullOrEmpty(windowId)) return null;
            Windows.Find(w => w.ModGuid == modGuid && w.Id == windowId)?.Close();
            var w = new KyWindow(modGuid, windowId, content, onClosed);
            Windows.Add(w);
            KyPanel.Root.Add(content);
            ModLog.Verbose("KyUi: window " + modGuid + "/" + windowId + " opened");
            return w;
        }
    }

    public static partial class UiInputLock
    {
        static readonly HashSet<string> Holders = new();

        public static void Hold(string name) => Holders.Add(name ?? "");
        public static void Release(string name) => Holders.Remove(name ?? "");
    }
}
