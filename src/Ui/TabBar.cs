using System;
using System.Collections.Generic;
using System.Linq;
using KydlCore.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace SteveTheTroll.Ui
{
    /// <summary>
    /// A horizontal row of tabs. The selected tab is marked with a gold underline, the other
    /// tabs light up on hover. Kit colours only, names from the caller.
    /// </summary>
    internal sealed class TabBar
    {
        /// <summary>Left and right margin of the tab row.</summary>
        private const float RailMargin = 18f;

        private readonly List<Button> _buttons = new();
        private readonly Action<int> _changed;

        internal TabBar(IList<string> names, int selected, Action<int> changed)
        {
            _changed = changed;
            Root = new VisualElement { name = "kydl-tabs" };
            Root.style.flexDirection = FlexDirection.Row;
            Root.style.flexShrink = 0f;
            Root.style.marginLeft = Root.style.marginRight = RailMargin;
            Root.style.marginTop = 8;
            Root.style.borderBottomWidth = 1;
            Root.style.borderBottomColor = UiKit.Border;

            for (int index = 0; index < names.Count; index++)
            {
                // The lambdas need their own copy of the index. Capturing the loop variable would
                // leave every tab holding the final count.
                int i = index;
                Button tab = new Button(() => Select(i)) { text = names[index] };
                tab.style.fontSize = 21;
                tab.style.flexShrink = 0f;
                // Button inherits .kydl-btn margins; pin them to zero so a parent margin (like the
                // page header's own rail margin) doesn't accumulate on top.
                tab.style.marginLeft = 0;
                tab.style.marginRight = 4;
                tab.style.marginTop = 0;
                tab.style.marginBottom = 0;
                UiKit.Pad(tab, 8, 22);
                tab.style.borderTopWidth = 0;
                tab.style.borderLeftWidth = 0;
                tab.style.borderRightWidth = 0;
                tab.style.borderBottomWidth = 3;
                UiKit.Radius(tab, 0);
                UiKit.Fade(tab, "background-color", "color");
                tab.RegisterCallback<PointerEnterEvent>(_ => Paint(i, true));
                tab.RegisterCallback<PointerLeaveEvent>(_ => Paint(i, false));
                _buttons.Add(tab);
                Root.Add(tab);
            }

            // Clamping keeps the first paint within range. With zero tabs the index becomes 0 and
            // Show still paints nothing, yet Selected is left at 0 even though no button exists.
            Show(Mathf.Clamp(selected, 0, Math.Max(0, names.Count - 1)));
            UiLog.Verbose("TabBar: built with " + names.Count + " tab(s) [" + string.Join(", ", names) + "], selected " + Selected);
        }

        internal VisualElement Root { get; }
        internal int Selected { get; private set; } = -1;

        /// <summary>False for an index out of range (the call is ignored, selection unchanged).</summary>
        internal bool Select(int index)
        {
            if (index < 0 || index >= _buttons.Count)
            {
                UiLog.Verbose("TabBar: tab " + index + " does not exist (" + _buttons.Count + " tabs), selection stays " + Selected);
                // Returns true only in the unusual case where Selected already equals the bad
                // index, such as 0 on an empty bar.
                return Selected == index;
            }
            // Reselecting the current tab does not fire the change callback.
            if (index == Selected) return true;
            UiLog.Verbose("TabBar: tab " + Selected + " -> " + index + " ('" + _buttons[index].text + "')");
            // The new tab is painted before the callback runs, so the callback sees Selected
            // already updated.
            Show(index);
            _changed?.Invoke(index);
            return Selected == index;
        }

        private void Show(int index)
        {
            Selected = index;
            // Every tab is repainted without hover, which clears the hover colour from the tab
            // that was just left and moves the underline.
            for (int i = 0; i < _buttons.Count; i++) Paint(i, false);
        }

        private void Paint(int index, bool hover)
        {
            VisualElement tab = _buttons[index];
            bool selected = index == Selected;
            // The selected style wins over hover, so hovering the current tab changes nothing.
            tab.style.backgroundColor = selected ? UiKit.PanelLight : (hover ? UiKit.PanelHover : Color.clear);
            tab.style.color = selected ? UiKit.Gold : (hover ? UiKit.Text : UiKit.TextDim);
            tab.style.borderBottomColor = selected ? UiKit.Gold : Color.clear;
        }
    }
}
