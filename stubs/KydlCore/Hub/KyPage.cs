// Small working replacement of KydlCore's hub page model (pages, sections, cells, choices), not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements;

namespace KydlCore.Features.Hub.Contracts
{
    public partial class KyChoice
    {
        public KyChoice(string value, string text)
        {
            Value = value ?? "";
            Text = text ?? Value;
        }

        public string Value { get; }
        public string Text { get; }
    }

    public partial class KyCell
    {
        public string Kind { get; private set; }
        public string Text { get; private set; }
        public Action Action { get; private set; }
        public List<KyChoice> Choices { get; private set; }
        public string Current { get; private set; }
        public Action<string> Chosen { get; private set; }
        public string Question { get; private set; }
        public string Yes { get; private set; }
        public string No { get; private set; }

        public static KyCell Label(string text) => new() { Kind = "label", Text = text ?? "" };
        public static KyCell Rich(string text) => new() { Kind = "rich", Text = text ?? "" };
        public static KyCell Button(string text, Action onPress) => new() { Kind = "button", Text = text ?? "", Action = onPress };

        public static KyCell Drop(List<KyChoice> choices, string current, Action<string> chosen) => new()
        {
            Kind = "drop", Choices = choices ?? new List<KyChoice>(), Current = current, Chosen = chosen,
            Text = choices?.FirstOrDefault(c => c.Value == current)?.Text ?? current ?? ""
        };

        // The button asks first; its action runs only on "yes".
        public KyCell Confirm(string question, string yes, string no)
        {
            Question = question;
            Yes = yes;
            No = no;
            return this;
        }

        // Presses a button cell (a confirming one only runs when confirmed); the shown page refreshes after.
        public bool Press(bool confirmed = true)
        {
            if (Kind != "button" || Action == null || Question != null && !confirmed) return false;
            Action();
            KyHub.AfterInput();
            return true;
        }

        // Chooses a value in a drop cell.
        public bool Choose(string value) => KyLine.Pick(Choices, value, Chosen);
    }

    public partial class KyLine
    {
        // note, value, columns, table, choice or hosted
        public string Kind { get; internal set; }
        // note: text; value: label, value, max; columns: two headings; table: headers; choice: label, current
        public string[] Texts { get; internal set; } = new string[0];
        public IList<IList<KyCell>> Rows { get; internal set; }
        public List<KyChoice> Choices { get; internal set; }
        public Action<string> Chosen { get; internal set; }
        public Func<VisualElement> Host { get; internal set; }

        public bool Choose(string value) => Pick(Choices, value, Chosen);

        internal static bool Pick(List<KyChoice> choices, string value, Action<string> chosen)
        {
            KyChoice c = choices?.FirstOrDefault(x => x.Value == value) ?? choices?.FirstOrDefault(x => x.Text == value);
            if (c == null || chosen == null) return false;
            chosen(c.Value);
            KyHub.AfterInput();
            return true;
        }
    }

    public partial class KySection
    {
        readonly List<KyLine> _lines = new();

        public KySection(string title) { Title = title ?? ""; }

        public string Title { get; }
        public IList<KyLine> Lines => _lines;

        public void Note(string text) => Add("note", text);
        public void Value(string label, string value, string maxValue) => Add("value", label, value, maxValue ?? "");
        public void Columns(string q1, string qMax) => Add("columns", q1, qMax);

        public void Table(string[] headers, IList<IList<KyCell>> rows) =>
            _lines.Add(new KyLine { Kind = "table", Texts = headers ?? new string[0], Rows = rows ?? new List<IList<KyCell>>() });

        public void Choice(string label, List<KyChoice> choices, string current, Action<string> chosen) =>
            _lines.Add(new KyLine { Kind = "choice", Texts = new[] { label ?? "", current ?? "" }, Choices = choices ?? new List<KyChoice>(), Chosen = chosen });

        public void Hosted(Func<VisualElement> build) => _lines.Add(new KyLine { Kind = "hosted", Host = build });

        void Add(string kind, params string[] texts) =>
            _lines.Add(new KyLine { Kind = kind, Texts = texts.Select(t => t ?? "").ToArray() });
    }

    public partial class KyPage
    {
        readonly List<KySection> _sections = new();

        public string State { get; set; }
        public IList<KySection> Sections => _sections;

        public KySection Section(string title)
        {
            var s = new KySection(title);
            _sections.Add(s);
            return s;
        }

        // The nth choice line with this label.
        public KyLine Choice(string label, int nth = 0) => Lines("choice").Where(l => l.Texts[0] == label).Skip(nth).FirstOrDefault();

        IEnumerable<KyLine> Lines(string kind) => _sections.SelectMany(s => s.Lines).Where(l => l.Kind == kind);
    }
}
