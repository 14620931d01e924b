// Small working replacement of KydlCore's UI controls (headings, notes, buttons, drop-downs, fields, colour picker), not the real library.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace KydlCore.Ui
{
    public static partial class UiControls
    {
        public static VisualElement Heading(string text)
        {
            Label l = UiKit.Label(text ?? "", 24f, UiKit.Gold, true);
            l.AddToClassList("kydl-heading");
            l.style.marginTop = 8f;
            return l;
        }

        public static Label Note(string text)
        {
            Label l = UiKit.Label(text ?? "", 18f, UiKit.TextDim);
            l.style.whiteSpace = WhiteSpace.Normal;
            return l;
        }

        // A button; neutral ones are plain, the others carry the gold accent.
        public static Button Button(string text, Action onClick, bool neutral = true)
        {
            var b = new Button(() => onClick?.Invoke()) { text = text ?? "" };
            b.AddToClassList("kydl-btn");
            b.style.backgroundColor = UiKit.PanelLight;
            b.style.color = neutral ? UiKit.Text : UiKit.Gold;
            UiKit.Borders(b, 1f, neutral ? UiKit.Border : UiKit.Gold);
            UiKit.Radius(b, 4f);
            return b;
        }

        // A button showing the current option; pressing it lists the options, choosing one closes the list.
        public static Button Dropdown(List<string> options, string current, Func<string, string> label, Action<string> chosen)
        {
            Func<string, string> shown = v => label != null ? label(v) ?? v : v;
            Button b = null;
            VisualElement list = null;
            b = Button(shown(current) + " \u25be", () =>
            {
                if (list != null) { list.RemoveFromHierarchy(); list = null; return; }
                list = new VisualElement { name = "kydl-dropdown-list" };
                list.style.position = Position.Absolute;
                list.style.backgroundColor = UiKit.PanelLight;
                foreach (string option in options ?? new List<string>())
                {
                    string o = option;
                    list.Add(Button(shown(o), () =>
                    {
                        b.text = shown(o) + " \u25be";
                        list?.RemoveFromHierarchy();
                        list = null;
                        chosen?.Invoke(o);
                    }));
                }
                b.Add(list);
            });
            b.AddToClassList("kydl-dropdown");
            return b;
        }

        public static VisualElement Row(string label, VisualElement control)
        {
            var row = Line();
            Label l = UiKit.Label(label ?? "", 20f, UiKit.TextDim);
            l.style.minWidth = 180f;
            row.Add(l);
            if (control != null) row.Add(control);
            return row;
        }

        public static VisualElement Line(params VisualElement[] items)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.flexWrap = Wrap.Wrap;
            foreach (VisualElement e in items ?? new VisualElement[0]) if (e != null) row.Add(e);
            return row;
        }

        public static Toggle Toggle(string label, bool value, Action<bool> changed)
        {
            var t = new Toggle(label ?? "");
            t.SetValueWithoutNotify(value);
            t.RegisterValueChangedCallback(e => changed?.Invoke(e.newValue));
            return t;
        }

        // A slider with its value shown in the given number format.
        public static VisualElement Slider(float min, float max, float value, string format, Action<float> changed)
        {
            var s = new Slider(min, max);
            s.style.minWidth = 200f;
            s.SetValueWithoutNotify(Mathf.Clamp(value, min, max));
            Label shown = UiKit.Label(s.value.ToString(format, CultureInfo.InvariantCulture), 20f, UiKit.Text);
            s.RegisterValueChangedCallback(e =>
            {
                shown.text = e.newValue.ToString(format, CultureInfo.InvariantCulture);
                changed?.Invoke(e.newValue);
            });
            return Line(s, shown);
        }

        public static TextField TextField(string value, int maxLength, Action<string> changed)
        {
            var f = new TextField { maxLength = maxLength };
            f.SetValueWithoutNotify(value ?? "");
            f.RegisterValueChangedCallback(e => changed?.Invoke(e.newValue));
            return f;
        }

        static readonly string[] Palette =
            { "#FFFFFF", "#000000", "#E53935", "#FB8C00", "#FDD835", "#43A047", "#1E88E5", "#8E24AA", "#6D4C41", "#9E9E9E" };

        // A swatch, a "#RRGGBB" field and a palette; set shows a colour without reporting it.
        public static VisualElement ColorPicker(string hex, Action<string> picked, out Action<string> set)
        {
            var swatch = new VisualElement { name = "kydl-swatch" };
            swatch.style.width = 32f;
            swatch.style.height = 24f;
            UiKit.Borders(swatch, 1f, UiKit.Border);
            var field = new TextField { maxLength = 7 };
            Action<string> show = h =>
            {
                field.SetValueWithoutNotify(h ?? "");
                if (ColorUtility.TryParseHtmlString(h, out Color c)) swatch.style.backgroundColor = c;
            };
            Action<string> pick = h =>
            {
                if (!ColorUtility.TryParseHtmlString(h, out _)) return;
                show(h);
                picked?.Invoke(h);
            };
            field.RegisterValueChangedCallback(e => pick(e.newValue));
            var chips = Line();
            foreach (string p in Palette)
            {
                string h = p;
                var chip = new Button(() => pick(h)) { text = "" };
                chip.style.width = 22f;
                chip.style.height = 22f;
                if (ColorUtility.TryParseHtmlString(h, out Color c)) chip.style.backgroundColor = c;
                chips.Add(chip);
            }
            show(hex);
            set = show;
            var root = Line(swatch, field);
            root.Add(chips);
            return root;
        }
    }
}
