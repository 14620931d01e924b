// Small working replacement of KydlCore's hub rendering (pages to UIElements trees), not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using KydlCore.Common;
using KydlCore.Ui;
using UnityEngine.UIElements;

namespace KydlCore.Features.Hub.Contracts
{
    internal static partial class HubView
    {
        internal static VisualElement Render(KyPage page)
        {
            var root = new VisualElement { name = "kydl-page" };
            foreach (KySection s in page.Sections)
            {
                var box = new VisualElement();
                box.AddToClassList("kydl-section");
                if (s.Title.Length > 0) box.Add(UiControls.Heading(s.Title));
                foreach (KyLine line in s.Lines) box.Add(Line(line));
                root.Add(box);
            }
            return root;
        }

        static VisualElement Line(KyLine l)
        {
            switch (l.Kind)
            {
                case "note": return UiControls.Note(l.Texts[0]);
                case "value": return Cells(UiKit.TextDim, l.Texts[0], l.Texts[1], l.Texts[2]);
                case "columns": return Cells(UiKit.TextDim, "", l.Texts[0], l.Texts[1]);
                case "choice":
                    return UiControls.Row(l.Texts[0], UiControls.Dropdown(l.Choices.Select(c => c.Value).ToList(), l.Texts[1],
                        v => l.Choices.FirstOrDefault(c => c.Value == v)?.Text ?? v, v => l.Choose(v)));
                case "table":
                    var table = new VisualElement();
                    if (l.Texts.Length > 0) table.Add(Cells(UiKit.TextDim, l.Texts));
                    foreach (IList<KyCell> row in l.Rows) table.Add(UiControls.Line(row.Where(c => c != null).Select(Cell).ToArray()));
                    return table;
                case "hosted":
                    try { return l.Host?.Invoke() ?? new VisualElement(); }
                    catch (Exception e)
                    {
                        ModLog.Error("KyHub: a hosted view failed: " + e.GetType().Name + ": " + e.Message);
                        return UiControls.Note(e.GetType().Name + ": " + e.Message);
                    }
                default: return new VisualElement();
            }
        }

        static VisualElement Cells(UnityEngine.Color color, params string[] texts)
        {
            var row = UiControls.Line();
            for (int i = 0; i < texts.Length; i++)
            {
                Label l = UiKit.Label(texts[i], 20f, i == 0 ? color : UiKit.Text);
                l.style.minWidth = i == 0 ? 220f : 120f;
                row.Add(l);
            }
            return row;
        }

        static VisualElement Cell(KyCell c)
        {
            switch (c.Kind)
            {
                case "button":
                    if (c.Question == null) return UiControls.Button(c.Text, () => c.Press());
                    var box = UiControls.Line();
                    box.Add(UiControls.Button(c.Text, () =>
                    {
                        if (box.childCount > 1) return;
                        box.Add(UiControls.Note(c.Question));
                        box.Add(UiControls.Button(c.Yes, () => c.Press(true), false));
                        box.Add(UiControls.Button(c.No, () => { while (box.childCount > 1) box[1].RemoveFromHierarchy(); }));
                    }));
                    return box;
                case "drop":
                    return UiControls.Dropdown(c.Choices.Select(x => x.Value).ToList(), c.Current,
                        v => c.Choices.FirstOrDefault(x => x.Value == v)?.Text ?? v, v => c.Choose(v));
                default:
                    Label l = UiKit.Label(c.Text, 20f, UiKit.Text);
                    if (c.Kind == "rich") l.AddToClassList("kydl-rich");
                    l.style.minWidth = 120f;
                    return l;
            }
        }
    }
}
