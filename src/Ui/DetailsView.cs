/*
 * Builds one vertical page from a list of detail groups, so the caller gets a single element to
 * place in a tab. For each group, Build adds a heading, decides whether the group needs a max
 * column, and then adds an optional column header and one row per entry. ColumnHeader and StatRow
 * lay out their rows through RowBox and Cell, and both use the same two width constants. A null
 * group list gives an empty page.
 */
using KydlCore.Ui;

using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UIElements;

namespace SteveTheTroll.Ui
{
    /// <summary>
    /// Renders a <see cref="DetailGroup"/> list as a heading plus table rows
    /// per group and returns the element. The label and quality columns have
    /// fixed widths so the rows line up.
    /// </summary>
    internal static class DetailsView
    {
        /// <summary>
        /// The header rows and the stat rows both use these widths, which is what keeps their cells
        /// in the same columns.
        /// </summary>
        private const float LabelWidth = 210.0f;
        private const float ValueWidth = 140.0f;

        internal static VisualElement Build(IList<DetailGroup> groups,
            string qualityHeader, string maxQualityHeader)
        {
            VisualElement page = new VisualElement { name = "kydl-details" };
            page.style.flexShrink = 0.0f;

            // Counts stat rows only, not headings or column headers, for the log line.
            int totalRows = 0;
            if (groups != null)
            {
                foreach (DetailGroup group in groups)
                {
                    page.Add(UiControls.Heading(group.Title));

                    // show the max column only when something in this block has it
                    bool hasMax = false;
                    // Stops at the first row that has a max. The decision is made per group, so
                    // one group can show the max column while the next does not.
                    foreach (DetailRow row in group.Rows)
                    {
                        if (row.HasMax)
                        {
                            hasMax = true;
                            break;
                        }
                    }

                    if (hasMax)
                    {
                        page.Add(ColumnHeader(qualityHeader, maxQualityHeader));
                    }

                    foreach (DetailRow row in group.Rows)
                    {
                        page.Add(StatRow(row, hasMax));
                        totalRows++;
                    }
                }
            }

            UiLog.Verbose("DetailsView: " + (groups != null ? groups.Count : 0) +
                " group(s), " + totalRows + " row(s)");

            return page;
        }

        /// <summary>
        /// The first cell is blank and as wide as a label, so the two headings sit above the value
        /// and max cells below. Null headings become empty text.
        /// </summary>
        private static VisualElement ColumnHeader(string q, string max)
        {
            VisualElement wrap = RowBox();
            wrap.Add(Cell("", LabelWidth, UiKit.TextDim, 18.0f));
            wrap.Add(Cell(q ?? "", ValueWidth, UiKit.TextDim, 18.0f));
            wrap.Add(Cell(max ?? "", ValueWidth, UiKit.TextDim, 18.0f));
            return wrap;
        }

        private static VisualElement StatRow(DetailRow row, bool blockHasMax)
        {
            VisualElement wrap = RowBox();
            wrap.Add(Cell(row.Label, LabelWidth, UiKit.TextDim, 22.0f));
            // The value gets the fixed width only when both the group and this row have a max.
            // Otherwise width -1 makes it stretch. Example: in a group where row A has a max and
            // row B does not, A shows label 210, value 140 and a gold max cell of 140, while B
            // shows label 210 and a value that fills the rest of the row.
            wrap.Add(Cell(row.Value, blockHasMax && row.HasMax ? ValueWidth : -1.0f,
                UiKit.Text, 22.0f));
            if (blockHasMax && row.HasMax)
            {
                wrap.Add(Cell(row.MaxValue, ValueWidth, UiKit.Gold, 22.0f));
            }

            return wrap;
        }

        private static VisualElement RowBox()
        {
            return new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.FlexStart,
                    flexShrink = 0.0f,
                    marginTop = 2.0f,
                    marginBottom = 2.0f
                }
            };
        }

        private static Label Cell(string content, float width, Color color, float size)
        {
            Label label = UiKit.Label(content, size, color);
            label.style.whiteSpace = WhiteSpace.Normal;
            // A negative width means no fixed size: the label grows and shrinks to fill what the
            // row leaves over.
            if (width >= 0.0f)
            {
                label.style.width = width;
                label.style.flexShrink = 0.0f;
            }
            else
            {
                label.style.flexGrow = 1.0f;
                label.style.flexShrink = 1.0f;
            }

            return label;
        }
    }
}
