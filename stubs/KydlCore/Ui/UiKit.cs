// Small working replacement of KydlCore's UI kit (window, labels, colours, style helpers, UI log), not the real library.
using System;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.UIElements;

namespace KydlCore.Ui
{
    public static partial class UiKit
    {
        public static readonly Color Border = new Color(0.55f, 0.44f, 0.27f, 1f);
        static readonly Color Panel = new Color(0.09f, 0.08f, 0.07f, 0.96f);
        public static readonly Color PanelLight = new Color(0.17f, 0.15f, 0.12f, 1f);
        public static readonly Color PanelHover = new Color(0.23f, 0.2f, 0.16f, 1f);
        public static readonly Color Gold = new Color(0.95f, 0.75f, 0.3f, 1f);
        public static readonly Color Text = new Color(0.92f, 0.89f, 0.83f, 1f);
        public static readonly Color TextDim = new Color(0.66f, 0.62f, 0.55f, 1f);
        public static readonly Color Track = new Color(0.05f, 0.05f, 0.05f, 0.9f);

        // The panel settings the kit's windows are shown with (scaled to a 1920 x 1080 reference).
        public static PanelSettings Settings { get; set; } = NewSettings();

        static PanelSettings NewSettings()
        {
            var ps = ScriptableObject.CreateInstance<PanelSettings>();
            ps.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            ps.referenceResolution = new Vector2Int(1920, 1080);
            return ps;
        }

        // A framed window: title bar with a close button, a scrolling body and a footer line.
        public static VisualElement Window(string title, string footer, Action onClose, out UiScroll scroll)
        {
            var window = new VisualElement { name = "kydl-window" };
            window.AddToClassList("kydl-window");
            window.style.backgroundColor = Panel;
            Borders(window, 2f, Border);
            Radius(window, 6f);
            Pad(window, 10f, 14f);

            var bar = new VisualElement { name = "kydl-titlebar" };
            bar.style.flexDirection = FlexDirection.Row;
            bar.style.alignItems = Align.Center;
            Label head = Label(title ?? "", 28f, Gold, true);
            head.style.flexGrow = 1f;
            bar.Add(head);
            var close = new Button(() => onClose?.Invoke()) { text = "X", name = "kydl-close" };
            bar.Add(close);
            window.Add(bar);

            scroll = new UiScroll();
            scroll.View.style.flexGrow = 1f;
            window.Add(scroll.View);
            if (!string.IsNullOrEmpty(footer)) window.Add(Label(footer, 16f, TextDim));
            return window;
        }

        public static Label Label(string text, float size, Color color, bool bold = false)
        {
            var label = new Label(text ?? "");
            label.style.fontSize = size;
            label.style.color = color;
            if (bold) label.AddToClassList("kydl-bold");
            return label;
        }

        // Pad, Radius and Fade mark the element with the kit's style classes.
        public static void Pad(VisualElement el, float v, float h) => el.AddToClassList("kydl-pad-" + v + "-" + h);

        public static void Radius(VisualElement el, float r) => el.AddToClassList("kydl-radius-" + r);

        public static void Borders(VisualElement el, float width, Color color)
        {
            el.style.borderTopWidth = width;
            el.style.borderBottomWidth = width;
            el.style.borderLeftWidth = width;
            el.style.borderRightWidth = width;
            el.style.borderBottomColor = color;
        }

        public static void Fade(VisualElement el, params string[] properties)
        {
            foreach (string p in properties) el.AddToClassList("kydl-fade-" + p);
        }
    }

    // A scroll view and the element its content goes into.
    public partial class UiScroll
    {
        public readonly ScrollView View = new ScrollView();
        public VisualElement Content => View.contentContainer;
    }

    public static partial class UiLog
    {
        public static void Verbose(string text) => ModLog.Verbose("UI: " + text);
        public static void Error(string text) => ModLog.Error("UI: " + text);
    }
}
