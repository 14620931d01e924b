// Stand-in for Unity's UI Toolkit inline style and style value types (plain values, no layout), not the real engine.
namespace UnityEngine.UIElements
{
    public enum LengthUnit { Pixel, Percent }
    public enum Overflow { Visible, Hidden }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum WhiteSpace { Normal, NoWrap }
    public enum DisplayStyle { Flex, None }

    public partial struct Length
    {
        public float value;
        public LengthUnit unit;

        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static implicit operator Length(float value) => new Length(value);
    }

    public partial struct StyleLength
    {
        /// <summary>
        /// Holds only a length. Unity's StyleLength also carries a StyleKeyword, so a default value
        /// here cannot be told from an explicit 0 px.
        /// </summary>
        public Length value;

        public static implicit operator StyleLength(float v) => new StyleLength { value = v };
        public static implicit operator StyleLength(Length v) => new StyleLength { value = v };
    }

    public partial struct StyleFloat
    {
        public float value;

        public static implicit operator StyleFloat(float v) => new StyleFloat { value = v };
    }

    public partial struct StyleColor
    {
        public Color value;

        public static implicit operator StyleColor(Color v) => new StyleColor { value = v };
    }

    public partial struct StyleEnum<T> where T : struct
    {
        /// <summary>
        /// Like the other Style types in this stub, it has no keyword, so "unset" and the enum's
        /// first value look the same.
        /// </summary>
        public T value;

        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T> { value = v };
    }

    // The element's inline style: what the code sets is kept, nothing is laid out.
    public sealed partial class InlineStyle
    {
        public StyleFloat flexGrow, flexShrink;
        public StyleFloat borderTopWidth, borderBottomWidth, borderLeftWidth, borderRightWidth;
        public StyleLength width, height, minWidth;
        public StyleLength left, top, right, bottom;
        public StyleLength marginTop, marginBottom, marginLeft, marginRight;
        public StyleLength fontSize;
        public StyleColor color, backgroundColor, borderBottomColor;
        public StyleEnum<Overflow> overflow;
        public StyleEnum<Justify> justifyContent;
        public StyleEnum<Align> alignItems;
        public StyleEnum<Position> position;
        public StyleEnum<FlexDirection> flexDirection;
        public StyleEnum<Wrap> flexWrap;
        public StyleEnum<TextAnchor> unityTextAlign;
        public StyleEnum<WhiteSpace> whiteSpace;
        public StyleEnum<DisplayStyle> display;
    }
}
