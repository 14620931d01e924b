using System.Collections.Generic;

namespace SteveTheTroll.Ui
{
    // What the Details panel of an item base menu shows: a number of titled groups,
    // each a column of rows with a name on the left, its value on the right and
    // optionally a second (maxed) value after a separator.
    internal sealed class DetailGroup
    {
        internal readonly List<DetailRow> Rows = new List<DetailRow>();
        internal readonly string Title;

        internal DetailGroup(string title)
        {
            Title = title ?? "";
        }

        internal DetailRow Add(string label, string value, string maxValue = "")
        {
            var row = new DetailRow(label, value, maxValue);
            Rows.Add(row);
            return row;
        }

        public override string ToString()
        {
            return Title + " (" + Rows.Count + " rows)";
        }
    }

    internal sealed class DetailRow
    {
        internal readonly string Label;
        internal readonly string Value;
        internal readonly string MaxValue;

        internal DetailRow(string label, string value, string maxValue = "")
        {
            Label = label ?? "";
            Value = value ?? "";
            MaxValue = maxValue ?? "";
        }

        /// <summary>
        /// An empty maxValue means there is no second column; null has already been turned into "".
        /// </summary>
        internal bool HasMax { get { return MaxValue.Length > 0; } }

        public override string ToString()
        {
            return Label + " = " + Value + (HasMax ? " -> " + MaxValue : "");
        }
    }
}
