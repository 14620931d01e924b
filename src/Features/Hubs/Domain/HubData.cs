/*
 * Describes a fixed hub building as plain data: a prefab name, two size limits, a five-item build
 * cost, one sign pose, four lantern placements and a long table of building pieces. Each piece is
 * given by prefab name, X/Y/Z offset, yaw and scale. No method here reads or places anything, so
 * these tables only take effect through whatever code walks them. Part and Cost are small
 * immutable value types that fill those tables. Because every member is static, all readers share
 * one copy of each array for as long as the type is loaded.
 */
namespace SteveTheTroll.Features.Hubs.Domain
{
    /// <summary>
    /// Being static, the class cannot be instantiated and holds no per-object state. The three
    /// arrays are built by static field initializers, which the runtime runs once before the type's
    /// statics are first used. Being internal, the class is visible only inside its own assembly or
    /// to assemblies that assembly grants access, so reshaping a member affects only code compiled
    /// with that access.
    /// </summary>
    internal static class HubData
    {
        /// <summary>
        /// Names the hub as one prefab, used as a literal string. Being const, the compiler copies
        /// the text into every place that reads it, so it also works where C# demands a
        /// compile-time constant, such as a case label or an attribute argument. Default .NET
        /// string equality is ordinal and case-sensitive, so a differently cased name would not
        /// equal this one.
        /// </summary>
        internal const string PrefabName = "STT_TrollHub";
        /// <summary>
        /// Horizontal reach of the layout, in the same units as the Part offsets. The farthest
        /// pieces in Parts are the outer stone stairs. For example, (-2.798, -13.232) lies
        /// sqrt(7.83 + 175.09) ≈ 13.52 from the origin in X/Z, and (2.871, -13.22) lies about 13.53
        /// away. Every Part therefore sits inside 13.6 with under 0.1 to spare, and a piece placed
        /// farther out would fall beyond this radius.
        /// </summary>
        internal const float Radius      = 13.6f;
        /// <summary>
        /// Vertical extent that matches the table. The highest Y in Parts is 15, held by the four
        /// top darkwood_roof_ocorner pieces and the last woodiron_pole. The lowest Y is 0, used by
        /// the outer stair ring. Anchor heights therefore run from 0 up to exactly this value, and
        /// a piece anchored above 15 would exceed it.
        /// </summary>
        internal const float Height      = 15f;
        /// <summary>
        /// Build cost as pairs of item name and count: five entries totalling 50 + 20 + 20 + 20 +
        /// 50 = 160 items. Names are plain strings with no check here, so a misspelt name still
        /// compiles. static readonly only stops the field from being pointed at another array. An
        /// element can still be overwritten with Recipe[i] = new Cost(...), and every reader would
        /// then see the change, since there is one shared array.
        /// </summary>
        internal static readonly Cost[] Recipe =
        {
            new Cost("Wood", 50), new Cost("CopperOre", 20), new Cost("TinOre", 20), new Cost("Resin", 20), new Cost("Stone", 50)
        };

        /// <summary>
        /// One piece of the hub: which prefab to use, its offset around a shared origin, its yaw
        /// and a uniform size factor. In the tables, Yaw values fall between 45 and 315, so they
        /// read as degrees. Scale is 1 everywhere except the cloth hangings, which use 0.69. As a
        /// struct, each Part is stored inline in its array, and copying a Part copies all six
        /// fields.
        /// </summary>
        internal struct Part
        {
            /// <summary>
            /// Prefab name used literally, such as piece_grausten_stonestair or woodiron_pole.
            /// Parts repeats seven distinct names across its entries, and Lanterns adds one more.
            /// Nothing in this type checks a name, so a typo surfaces only where the name is
            /// resolved.
            /// </summary>
            internal readonly string Prefab;
            /// <summary>
            /// Five readonly floats on one declaration, so a Part cannot be changed after
            /// construction. Y is the height axis: entries climb through the layers 0, 0.5, 1, 1.5,
            /// 2, 3, 5, 7, 8.905, 9, 11, 12, 13, 14 and 15, topping out at Height. X and Z form the
            /// ground plane. There the outer corner poles sit at (-11.283, -0.492), (0.03,
            /// -11.806), (0.03, 10.822) and (11.344, -0.492), a square turned 45° around a center
            /// near (0.03, -0.492).
            /// </summary>
            internal readonly float X, Y, Z, Yaw, Scale;
            /// <summary>
            /// Copies the six arguments straight into the fields with no checks, so null or empty
            /// names, zero or negative Scale and any Yaw are all accepted. The order is x, y, z,
            /// yaw, scale. Since the last five parameters are all float, swapping two of them, say
            /// yaw and scale, still compiles and yields a wrong pose or size.
            /// </summary>
            internal Part(string prefab, float x, float y, float z, float yaw, float scale)
            { Prefab = prefab; X = x; Y = y; Z = z; Yaw = yaw; Scale = scale; }
        }

        /// <summary>
        /// One line of the build cost: an item named by string and how many of it are needed, as
        /// listed in Recipe. Like Part, it is an immutable struct, so a Cost value cannot be edited
        /// in place, only replaced.
        /// </summary>
        internal struct Cost
        {
            /// <summary>
            /// Item name as a plain string, for example CopperOre in Recipe. It is not validated
            /// against any list here, so the text alone ties an entry to an item.
            /// </summary>
            internal readonly string Item;
            /// <summary>
            /// Count required, stored as int. The constructor does not restrict it, so 0 or a
            /// negative number would be kept as given. Each Recipe entry uses either 20 or 50.
            /// </summary>
            internal readonly int Amount;
            /// <summary>
            /// Stores both arguments unchanged. Being positional, Cost("Wood", 50) means fifty
            /// Wood, and no overload takes the count first.
            /// </summary>
            internal Cost(string item, int amount) { Item = item; Amount = amount; }
        }

        /// <summary>
        /// Pose of the hub's sign, kept as four loose floats rather than a Part, so it carries no
        /// prefab name and no scale. It sits at X 6.44, Z -5.671, about sqrt(41.47 + 32.16) ≈ 8.58
        /// from the origin in X/Z. Its Y of 11.885 is just under the 12 layer where the roof
        /// begins. Its yaw of 135 equals that of the darkwood_roof pieces on the same quarter of
        /// the roof, such as (5.687, 12, -4.735) and (7.102, 12, -3.321).
        /// </summary>
        internal const float SignX = 6.44f, SignY = 11.885f, SignZ = -5.671f, SignYaw = 135f;

        /// <summary>
        /// Four Lantern_DN placements kept apart from Parts, so code that walks Parts alone never
        /// reaches them. All four sit at Y 8.908, within about 0.9 of the central column at (0.03,
        /// -0.492), where woodiron_pole pieces stack from Y 3 up to 15. For example, the first
        /// lantern is offset from that column by (-0.615, -0.655), about 0.9 away. Their yaws of
        /// 45, 135, 224.5 and 315 turn each lantern roughly a quarter turn from the one before.
        /// </summary>
        internal static readonly Part[] Lanterns =
        {
            new Part("Lantern_DN", -0.585f, 8.908f, -1.147f, 45f, 1f),
            new Part("Lantern_DN", -0.369f, 8.908f, -0.16f, 135f, 1f),
            new Part("Lantern_DN", 0.447f, 8.908f, -0.259f, 224.5f, 1f),
            new Part("Lantern_DN", 0.538f, 8.908f, -1.116f, 315f, 1f),
        };

        /// <summary>
        /// Every piece of the building, listed in ascending Y so the table reads bottom to top. At
        /// Y 0 a ring of stone stairs traces the outline, followed by floor tiles at 0.5, more
        /// stairs at 1 and a full floor at 1.5. That floor's tiles step 1.414 in X and 2.828 in Z,
        /// the diagonal of a 2-unit square turned 45°. Beams ring Y 2, and poles rise every 2 units
        /// from 3 to 11 at the four corners and the center. Roof tiers at 12, 13 and 14 each move
        /// their corner piece 2.828 inward, from X -9.869 to -7.041 to -4.212.
        /// </summary>
        internal static readonly Part[] Parts =
        {
            new Part("piece_grausten_stonestair", -12.716f, 0f, -3.327f, 224.5f, 1f),
            new Part("piece_grausten_stonestair", -12.685f, 0f, 2.324f, 315f, 1f),
            new Part("piece_grausten_stonestair", -11.283f, 0f, -4.747f, 224.5f, 1f),
            new Part("piece_grausten_stonestair", -11.271f, 0f, 3.738f, 315f, 1f),
            new Part("piece_grausten_stonestair", -9.875f, 0f, -6.155f, 224.5f, 1f),
            new Part("piece_grausten_stonestair", -9.857f, 0f, 5.152f, 315f, 1f),
            new Part("piece_grausten_stonestair", -8.455f, 0f, -7.576f, 224.5f, 1f),
            new Part("piece_grausten_stonestair", -8.442f, 0f, 6.567f, 315f, 1f),
            new Part("piece_grausten_stonestair", -7.041f, 0f, -8.99f, 224.5f, 1f),
            new Part("piece_grausten_stonestair", -7.028f, 0f, 7.981f, 315f, 1f),
            new Part("piece_grausten_stonestair", -5.626f, 0f, -10.404f, 224.5f, 1f),
            new Part("piece_grausten_stonestair", -5.614f, 0f, 9.395f, 315f, 1f),
            new Part("piece_grausten_stonestair", -4.212f, 0f, -11.818f, 224.5f, 1f),
            new Part("piece_grausten_stonestair", -4.2f, 0f, 10.809f, 315f, 1f),
            new Part("piece_grausten_stonestair", -2.798f, 0f, -13.232f, 224.5f, 1f),
            new Part("piece_grausten_stonestair", -2.786f, 0f, 12.223f, 315f, 1f),
            new Part("piece_grausten_stonestair", 2.859f, 0f, 12.248f, 45f, 1f),
            new Part("piece_grausten_stonestair", 2.871f, 0f, -13.22f, 135f, 1f),
            new Part("piece_grausten_stonestair", 4.273f, 0f, 10.822f, 45f, 1f),
            new Part("piece_grausten_stonestair", 4.285f, 0f, -11.806f, 135f, 1f),
            new Part("piece_grausten_stonestair", 5.687f, 0f, 9.42f, 45f, 1f),
            new Part("piece_grausten_stonestair", 5.7f, 0f, -10.392f, 135f, 1f),
            new Part("piece_grausten_stonestair", 7.101f, 0f, 8.005f, 45f, 1f),
            new Part("piece_grausten_stonestair", 7.114f, 0f, -8.977f, 135f, 1f),
            new Part("piece_grausten_stonestair", 8.516f, 0f, 6.591f, 45f, 1f),
            new Part("piece_grausten_stonestair", 8.528f, 0f, -7.563f, 135f, 1f),
            new Part("piece_grausten_stonestair", 9.93f, 0f, 5.177f, 45f, 1f),
            new Part("piece_grausten_stonestair", 9.942f, 0f, -6.149f, 135f, 1f),
            new Part("piece_grausten_stonestair", 11.35f, 0f, -4.741f, 135f, 1f),
            new Part("piece_grausten_stonestair", 11.357f, 0f, 3.751f, 45f, 1f),
            new Part("piece_grausten_stonestair", 12.771f, 0f, -3.321f, 135f, 1f),
            new Part("piece_grausten_stonestair", 12.771f, 0f, 2.336f, 45f, 1f),
            new Part("stone_floor_2x2", -11.271f, 0.5f, -1.919f, 315f, 1f),
            new Part("stone_floor_2x2", -11.271f, 0.5f, 0.91f, 315f, 1f),
            new Part("stone_floor_2x2", -9.888f, 0.5f, -3.327f, 315f, 1f),
            new Part("stone_floor_2x2", -9.857f, 0.5f, 2.324f, 315f, 1f),
            new Part("stone_floor_2x2", -8.443f, 0.5f, -4.735f, 315f, 1f),
            new Part("stone_floor_2x2", -8.442f, 0.5f, 3.738f, 315f, 1f),
            new Part("stone_floor_2x2", -7.053f, 0.5f, -6.161f, 315f, 1f),
            new Part("stone_floor_2x2", -7.028f, 0.5f, 5.152f, 315f, 1f),
            new Part("stone_floor_2x2", -5.614f, 0.5f, 6.567f, 315f, 1f),
            new Part("stone_floor_2x2", -4.225f, 0.5f, 7.993f, 315f, 1f),
            new Part("stone_floor_2x2", -2.798f, 0.5f, 9.395f, 315f, 1f),
            new Part("stone_floor_2x2", -1.396f, 0.5f, 10.822f, 315f, 1f),
            new Part("stone_floor_2x2", -1.384f, 0.5f, -11.806f, 315f, 1f),
            new Part("stone_floor_2x2", -1.384f, 0.5f, 7.993f, 134.5f, 1f),
            new Part("stone_floor_2x2", 0.03f, 0.5f, 9.407f, 134.5f, 1f),
            new Part("stone_floor_2x2", 1.457f, 0.5f, -11.806f, 315f, 1f),
            new Part("stone_floor_2x2", 2.859f, 0.5f, -10.379f, 315f, 1f),
            new Part("stone_floor_2x2", 2.859f, 0.5f, 9.407f, 315f, 1f),
            new Part("stone_floor_2x2", 4.273f, 0.5f, -8.965f, 315f, 1f),
            new Part("stone_floor_2x2", 4.273f, 0.5f, 7.993f, 315f, 1f),
            new Part("stone_floor_2x2", 5.687f, 0.5f, 6.579f, 315f, 1f),
            new Part("stone_floor_2x2", 7.101f, 0.5f, 5.177f, 315f, 1f),
            new Part("stone_floor_2x2", 8.516f, 0.5f, -4.722f, 315f, 1f),
            new Part("stone_floor_2x2", 8.516f, 0.5f, 3.763f, 315f, 1f),
            new Part("stone_floor_2x2", 9.942f, 0.5f, -3.321f, 315f, 1f),
            new Part("stone_floor_2x2", 9.942f, 0.5f, 2.336f, 315f, 1f),
            new Part("stone_floor_2x2", 11.344f, 0.5f, -1.894f, 315f, 1f),
            new Part("stone_floor_2x2", 11.344f, 0.5f, 0.934f, 315f, 1f),
            new Part("piece_grausten_stonestair", -11.296f, 1f, 0.922f, 315f, 1f),
            new Part("piece_grausten_stonestair", -11.283f, 1f, -1.919f, 224.5f, 1f),
            new Part("piece_grausten_stonestair", -9.881f, 1f, 2.336f, 315f, 1f),
            new Part("piece_grausten_stonestair", -9.869f, 1f, -3.333f, 224.5f, 1f),
            new Part("piece_grausten_stonestair", -8.467f, 1f, 3.75f, 315f, 1f),
            new Part("piece_grausten_stonestair", -8.461f, 1f, -4.741f, 224.5f, 1f),
            new Part("piece_grausten_stonestair", -7.053f, 1f, 5.165f, 315f, 1f),
            new Part("piece_grausten_stonestair", -7.041f, 1f, -6.161f, 224.5f, 1f),
            new Part("piece_grausten_stonestair", -5.639f, 1f, 6.579f, 315f, 1f),
            new Part("piece_grausten_stonestair", -5.626f, 1f, -7.576f, 224.5f, 1f),
            new Part("piece_grausten_stonestair", -4.225f, 1f, 7.993f, 315f, 1f),
            new Part("piece_grausten_stonestair", -4.212f, 1f, -8.99f, 224.5f, 1f),
            new Part("piece_grausten_stonestair", -2.81f, 1f, 9.407f, 315f, 1f),
            new Part("piece_grausten_stonestair", -2.798f, 1f, -10.404f, 224.5f, 1f),
            new Part("piece_grausten_stonestair", -1.396f, 1f, 10.822f, 315f, 1f),
            new Part("piece_grausten_stonestair", -1.384f, 1f, -11.818f, 224.5f, 1f),
            new Part("piece_grausten_stonestair", 1.445f, 1f, 10.834f, 45f, 1f),
            new Part("piece_grausten_stonestair", 1.457f, 1f, -11.806f, 135f, 1f),
            new Part("piece_grausten_stonestair", 2.859f, 1f, 9.42f, 45f, 1f),
            new Part("piece_grausten_stonestair", 2.871f, 1f, -10.392f, 135f, 1f),
            new Part("piece_grausten_stonestair", 4.273f, 1f, 7.993f, 45f, 1f),
            new Part("piece_grausten_stonestair", 4.285f, 1f, -8.977f, 135f, 1f),
            new Part("piece_grausten_stonestair", 5.687f, 1f, 6.591f, 45f, 1f),
            new Part("piece_grausten_stonestair", 5.694f, 1f, -7.569f, 135f, 1f),
            new Part("piece_grausten_stonestair", 7.101f, 1f, 5.177f, 45f, 1f),
            new Part("piece_grausten_stonestair", 7.114f, 1f, -6.149f, 135f, 1f),
            new Part("piece_grausten_stonestair", 8.516f, 1f, 3.763f, 45f, 1f),
            new Part("piece_grausten_stonestair", 8.528f, 1f, -4.735f, 135f, 1f),
            new Part("piece_grausten_stonestair", 9.93f, 1f, 2.349f, 45f, 1f),
            new Part("piece_grausten_stonestair", 9.936f, 1f, -3.327f, 135f, 1f),
            new Part("piece_grausten_stonestair", 11.357f, 1f, -1.906f, 135f, 1f),
            new Part("piece_grausten_stonestair", 11.357f, 1f, 0.922f, 45f, 1f),
            new Part("woodiron_pole", -11.283f, 1f, -0.492f, 224.5f, 1f),
            new Part("woodiron_pole", -5.626f, 1f, -6.149f, 134.5f, 1f),
            new Part("woodiron_pole", 0.03f, 1f, -11.806f, 224.5f, 1f),
            new Part("woodiron_pole", 0.03f, 1f, 10.822f, 224.5f, 1f),
            new Part("woodiron_pole", 5.687f, 1f, -6.149f, 315f, 1f),
            new Part("woodiron_pole", 5.687f, 1f, 5.165f, 315f, 1f),
            new Part("woodiron_pole", 11.344f, 1f, -0.492f, 224.5f, 1f),
            new Part("stone_floor_2x2", -9.869f, 1.5f, -0.492f, 134.5f, 1f),
            new Part("stone_floor_2x2", -8.455f, 1.5f, -1.906f, 134.5f, 1f),
            new Part("stone_floor_2x2", -8.455f, 1.5f, 0.922f, 134.5f, 1f),
            new Part("stone_floor_2x2", -7.041f, 1.5f, -3.321f, 134.5f, 1f),
            new Part("stone_floor_2x2", -7.041f, 1.5f, -0.492f, 134.5f, 1f),
            new Part("stone_floor_2x2", -7.041f, 1.5f, 2.336f, 134.5f, 1f),
            new Part("stone_floor_2x2", -5.626f, 1.5f, -4.735f, 134.5f, 1f),
            new Part("stone_floor_2x2", -5.626f, 1.5f, -1.906f, 134.5f, 1f),
            new Part("stone_floor_2x2", -5.626f, 1.5f, 0.922f, 134.5f, 1f),
            new Part("stone_floor_2x2", -5.626f, 1.5f, 3.75f, 134.5f, 1f),
            new Part("stone_floor_2x2", -4.212f, 1.5f, -6.149f, 134.5f, 1f),
            new Part("stone_floor_2x2", -4.212f, 1.5f, -3.321f, 134.5f, 1f),
            new Part("stone_floor_2x2", -4.212f, 1.5f, -0.492f, 134.5f, 1f),
            new Part("stone_floor_2x2", -4.212f, 1.5f, 2.336f, 315f, 1f),
            new Part("stone_floor_2x2", -4.212f, 1.5f, 5.165f, 134.5f, 1f),
            new Part("stone_floor_2x2", -2.798f, 1.5f, -7.563f, 134.5f, 1f),
            new Part("stone_floor_2x2", -2.798f, 1.5f, -4.735f, 134.5f, 1f),
            new Part("stone_floor_2x2", -2.798f, 1.5f, -1.906f, 134.5f, 1f),
            new Part("stone_floor_2x2", -2.798f, 1.5f, 0.922f, 315f, 1f),
            new Part("stone_floor_2x2", -2.798f, 1.5f, 3.75f, 315f, 1f),
            new Part("stone_floor_2x2", -2.798f, 1.5f, 6.579f, 134.5f, 1f),
            new Part("stone_floor_2x2", -1.384f, 1.5f, -8.977f, 134.5f, 1f),
            new Part("stone_floor_2x2", -1.384f, 1.5f, -6.149f, 134.5f, 1f),
            new Part("stone_floor_2x2", -1.384f, 1.5f, -3.321f, 134.5f, 1f),
            new Part("stone_floor_2x2", -1.384f, 1.5f, -0.492f, 134.5f, 1f),
            new Part("stone_floor_2x2", -1.384f, 1.5f, 2.336f, 315f, 1f),
            new Part("stone_floor_2x2", -1.384f, 1.5f, 5.165f, 315f, 1f),
            new Part("stone_floor_2x2", -1.384f, 1.5f, 7.993f, 134.5f, 1f),
            new Part("stone_floor_2x2", 0.03f, 1.5f, -10.392f, 134.5f, 1f),
            new Part("stone_floor_2x2", 0.03f, 1.5f, -7.563f, 134.5f, 1f),
            new Part("stone_floor_2x2", 0.03f, 1.5f, -4.735f, 134.5f, 1f),
            new Part("stone_floor_2x2", 0.03f, 1.5f, -1.906f, 315f, 1f),
            new Part("stone_floor_2x2", 0.03f, 1.5f, 0.922f, 315f, 1f),
            new Part("stone_floor_2x2", 0.03f, 1.5f, 3.75f, 315f, 1f),
            new Part("stone_floor_2x2", 0.03f, 1.5f, 6.579f, 315f, 1f),
            new Part("stone_floor_2x2", 0.03f, 1.5f, 9.407f, 134.5f, 1f),
            new Part("stone_floor_2x2", 1.445f, 1.5f, -8.977f, 134.5f, 1f),
            new Part("stone_floor_2x2", 1.445f, 1.5f, -6.149f, 134.5f, 1f),
            new Part("stone_floor_2x2", 1.445f, 1.5f, -3.321f, 134.5f, 1f),
            new Part("stone_floor_2x2", 1.445f, 1.5f, -0.492f, 315f, 1f),
            new Part("stone_floor_2x2", 1.445f, 1.5f, 2.336f, 315f, 1f),
            new Part("stone_floor_2x2", 1.445f, 1.5f, 5.165f, 315f, 1f),
            new Part("stone_floor_2x2", 1.445f, 1.5f, 7.993f, 134.5f, 1f),
            new Part("stone_floor_2x2", 2.859f, 1.5f, -7.563f, 134.5f, 1f),
            new Part("stone_floor_2x2", 2.859f, 1.5f, -4.735f, 134.5f, 1f),
            new Part("stone_floor_2x2", 2.859f, 1.5f, -1.906f, 134.5f, 1f),
            new Part("stone_floor_2x2", 2.859f, 1.5f, 0.922f, 315f, 1f),
            new Part("stone_floor_2x2", 2.859f, 1.5f, 3.75f, 315f, 1f),
            new Part("stone_floor_2x2", 2.859f, 1.5f, 6.579f, 134.5f, 1f),
            new Part("stone_floor_2x2", 4.273f, 1.5f, -6.149f, 134.5f, 1f),
            new Part("stone_floor_2x2", 4.273f, 1.5f, -3.321f, 134.5f, 1f),
            new Part("stone_floor_2x2", 4.273f, 1.5f, -0.492f, 134.5f, 1f),
            new Part("stone_floor_2x2", 4.273f, 1.5f, 2.336f, 315f, 1f),
            new Part("stone_floor_2x2", 4.273f, 1.5f, 5.165f, 134.5f, 1f),
            new Part("stone_floor_2x2", 5.687f, 1.5f, -4.735f, 134.5f, 1f),
            new Part("stone_floor_2x2", 5.687f, 1.5f, -1.906f, 134.5f, 1f),
            new Part("stone_floor_2x2", 5.687f, 1.5f, 0.922f, 134.5f, 1f),
            new Part("stone_floor_2x2", 5.687f, 1.5f, 3.75f, 134.5f, 1f),
            new Part("stone_floor_2x2", 7.102f, 1.5f, -3.321f, 134.5f, 1f),
            new Part("stone_floor_2x2", 7.102f, 1.5f, -0.492f, 134.5f, 1f),
            new Part("stone_floor_2x2", 7.102f, 1.5f, 2.336f, 134.5f, 1f),
            new Part("stone_floor_2x2", 8.516f, 1.5f, -1.906f, 134.5f, 1f),
            new Part("stone_floor_2x2", 8.516f, 1.5f, 0.922f, 134.5f, 1f),
            new Part("stone_floor_2x2", 9.93f, 1.5f, -0.492f, 134.5f, 1f),
            new Part("woodiron_beam", -10.576f, 2f, -1.199f, 224.5f, 1f),
            new Part("woodiron_beam", -10.576f, 2f, 0.215f, 315f, 1f),
            new Part("woodiron_beam", -9.162f, 2f, -2.613f, 224.5f, 1f),
            new Part("woodiron_beam", -9.162f, 2f, 1.629f, 315f, 1f),
            new Part("woodiron_beam", -7.748f, 2f, -4.028f, 224.5f, 1f),
            new Part("woodiron_beam", -7.748f, 2f, 3.043f, 315f, 1f),
            new Part("woodiron_beam", -6.334f, 2f, -5.442f, 224.5f, 1f),
            new Part("woodiron_beam", -6.334f, 2f, 4.458f, 315f, 1f),
            new Part("woodiron_beam", -4.919f, 2f, -6.856f, 225f, 1f),
            new Part("woodiron_beam", -4.919f, 2f, 5.872f, 315f, 1f),
            new Part("woodiron_beam", -3.505f, 2f, -8.27f, 225f, 1f),
            new Part("woodiron_beam", -3.505f, 2f, 7.286f, 315f, 1f),
            new Part("woodiron_beam", -2.091f, 2f, -9.685f, 225f, 1f),
            new Part("woodiron_beam", -2.091f, 2f, 8.7f, 315f, 1f),
            new Part("woodiron_beam", -0.677f, 2f, -11.099f, 225f, 1f),
            new Part("woodiron_beam", -0.677f, 2f, 10.114f, 315f, 1f),
            new Part("woodiron_beam", 0.738f, 2f, -11.099f, 134.5f, 1f),
            new Part("woodiron_beam", 0.738f, 2f, 10.114f, 45f, 1f),
            new Part("woodiron_beam", 2.152f, 2f, -9.685f, 134.5f, 1f),
            new Part("woodiron_beam", 2.152f, 2f, 8.7f, 45f, 1f),
            new Part("woodiron_beam", 3.566f, 2f, -8.27f, 134.5f, 1f),
            new Part("woodiron_beam", 3.566f, 2f, 7.286f, 45f, 1f),
            new Part("woodiron_beam", 4.98f, 2f, -6.856f, 134.5f, 1f),
            new Part("woodiron_beam", 4.98f, 2f, 5.872f, 45f, 1f),
            new Part("woodiron_beam", 6.394f, 2f, -5.442f, 134.5f, 1f),
            new Part("woodiron_beam", 6.394f, 2f, 4.458f, 45f, 1f),
            new Part("woodiron_beam", 7.809f, 2f, -4.028f, 134.5f, 1f),
            new Part("woodiron_beam", 7.809f, 2f, 3.043f, 45f, 1f),
            new Part("woodiron_beam", 9.223f, 2f, -2.613f, 134.5f, 1f),
            new Part("woodiron_beam", 9.223f, 2f, 1.629f, 45f, 1f),
            new Part("woodiron_beam", 10.637f, 2f, -1.199f, 134.5f, 1f),
            new Part("woodiron_beam", 10.637f, 2f, 0.215f, 45f, 1f),
            new Part("woodiron_pole", -11.283f, 3f, -0.492f, 224.5f, 1f),
            new Part("woodiron_pole", 0.03f, 3f, -11.806f, 315f, 1f),
            new Part("woodiron_pole", 0.03f, 3f, -0.492f, 134.5f, 1f),
            new Part("woodiron_pole", 0.03f, 3f, 10.822f, 224.5f, 1f),
            new Part("woodiron_pole", 11.344f, 3f, -0.492f, 224.5f, 1f),
            new Part("woodiron_pole", -11.283f, 5f, -0.492f, 224.5f, 1f),
            new Part("woodiron_pole", 0.03f, 5f, -11.806f, 224.5f, 1f),
            new Part("woodiron_pole", 0.03f, 5f, -0.492f, 134.5f, 1f),
            new Part("woodiron_pole", 0.03f, 5f, 10.822f, 224.5f, 1f),
            new Part("woodiron_pole", 11.344f, 5f, -0.492f, 224.5f, 1f),
            new Part("woodiron_pole", -11.283f, 7f, -0.492f, 224.5f, 1f),
            new Part("woodiron_pole", 0.03f, 7f, -11.806f, 224.5f, 1f),
            new Part("woodiron_pole", 0.03f, 7f, -0.492f, 134.5f, 1f),
            new Part("woodiron_pole", 0.03f, 7f, 10.822f, 224.5f, 1f),
            new Part("woodiron_pole", 11.344f, 7f, -0.492f, 224.5f, 1f),
            new Part("piece_cloth_hanging_door_blue", -10.541f, 8.905f, 0.21f, 45f, 0.69f),
            new Part("piece_cloth_hanging_door_blue", -10.499f, 8.905f, -1.234f, 315f, 0.69f),
            new Part("piece_cloth_hanging_door_blue", -0.7f, 8.905f, 10.141f, 45f, 0.69f),
            new Part("piece_cloth_hanging_door_blue", -0.617f, 8.905f, -11.033f, 315f, 0.69f),
            new Part("piece_cloth_hanging_door_blue", 0.599f, 8.905f, 10.353f, 135f, 0.69f),
            new Part("piece_cloth_hanging_door_blue", 0.686f, 8.905f, -11.308f, 224.5f, 0.69f),
            new Part("piece_cloth_hanging_door_blue", 10.79f, 8.905f, -0.021f, 135f, 0.69f),
            new Part("piece_cloth_hanging_door_blue", 10.878f, 8.905f, -1.073f, 224.5f, 0.69f),
            new Part("woodiron_pole", -11.283f, 9f, -0.492f, 224.5f, 1f),
            new Part("woodiron_pole", 0.03f, 9f, -11.806f, 224.5f, 1f),
            new Part("woodiron_pole", 0.03f, 9f, -0.492f, 134.5f, 1f),
            new Part("woodiron_pole", 0.03f, 9f, 10.822f, 224.5f, 1f),
            new Part("woodiron_pole", 11.344f, 9f, -0.492f, 224.5f, 1f),
            new Part("woodiron_pole", -11.283f, 11f, -0.492f, 224.5f, 1f),
            new Part("woodiron_pole", 0.03f, 11f, -11.806f, 224.5f, 1f),
            new Part("woodiron_pole", 0.03f, 11f, -0.492f, 134.5f, 1f),
            new Part("woodiron_pole", 0.03f, 11f, 10.822f, 224.5f, 1f),
            new Part("woodiron_pole", 11.344f, 11f, -0.492f, 224.5f, 1f),
            new Part("darkwood_roof", -8.455f, 12f, -1.906f, 225f, 1f),
            new Part("darkwood_roof", -8.455f, 12f, 0.922f, 315f, 1f),
            new Part("darkwood_roof", -7.041f, 12f, -3.321f, 225f, 1f),
            new Part("darkwood_roof", -7.041f, 12f, 2.336f, 315f, 1f),
            new Part("darkwood_roof", -5.626f, 12f, -4.735f, 225f, 1f),
            new Part("darkwood_roof", -5.626f, 12f, 3.75f, 315f, 1f),
            new Part("darkwood_roof", -4.212f, 12f, -6.149f, 225f, 1f),
            new Part("darkwood_roof", -4.212f, 12f, 5.165f, 315f, 1f),
            new Part("darkwood_roof", -2.798f, 12f, -7.563f, 225f, 1f),
            new Part("darkwood_roof", -2.798f, 12f, 6.579f, 315f, 1f),
            new Part("darkwood_roof", -1.384f, 12f, -8.977f, 225f, 1f),
            new Part("darkwood_roof", -1.384f, 12f, 7.993f, 315f, 1f),
            new Part("darkwood_roof", 1.445f, 12f, -8.977f, 135f, 1f),
            new Part("darkwood_roof", 1.445f, 12f, 7.993f, 45f, 1f),
            new Part("darkwood_roof", 2.859f, 12f, -7.563f, 135f, 1f),
            new Part("darkwood_roof", 2.859f, 12f, 6.579f, 45f, 1f),
            new Part("darkwood_roof", 4.273f, 12f, -6.149f, 135f, 1f),
            new Part("darkwood_roof", 4.273f, 12f, 5.165f, 45f, 1f),
            new Part("darkwood_roof", 5.687f, 12f, -4.735f, 135f, 1f),
            new Part("darkwood_roof", 5.687f, 12f, 3.75f, 45f, 1f),
            new Part("darkwood_roof", 7.102f, 12f, -3.321f, 135f, 1f),
            new Part("darkwood_roof", 7.102f, 12f, 2.336f, 45f, 1f),
            new Part("darkwood_roof", 8.516f, 12f, -1.906f, 135f, 1f),
            new Part("darkwood_roof", 8.516f, 12f, 0.922f, 45f, 1f),
            new Part("darkwood_roof_ocorner", -9.869f, 12f, -0.492f, 225f, 1f),
            new Part("darkwood_roof_ocorner", 0.03f, 12f, -10.392f, 135f, 1f),
            new Part("darkwood_roof_ocorner", 0.03f, 12f, 9.407f, 315f, 1f),
            new Part("darkwood_roof_ocorner", 9.93f, 12f, -0.492f, 45f, 1f),
            new Part("woodiron_beam", -10.576f, 12f, -1.199f, 224.5f, 1f),
            new Part("woodiron_beam", -10.576f, 12f, 0.215f, 315f, 1f),
            new Part("woodiron_beam", -10.283f, 12f, -0.492f, 180f, 1f),
            new Part("woodiron_beam", -9.656f, 12f, -0.492f, 180f, 1f),
            new Part("woodiron_beam", -9.162f, 12f, -2.613f, 224.5f, 1f),
            new Part("woodiron_beam", -9.162f, 12f, 1.629f, 315f, 1f),
            new Part("woodiron_beam", -7.748f, 12f, -4.028f, 224.5f, 1f),
            new Part("woodiron_beam", -7.748f, 12f, 3.043f, 315f, 1f),
            new Part("woodiron_beam", -7.656f, 12f, -0.492f, 180f, 1f),
            new Part("woodiron_beam", -6.334f, 12f, -5.442f, 224.5f, 1f),
            new Part("woodiron_beam", -6.334f, 12f, 4.458f, 315f, 1f),
            new Part("woodiron_beam", -5.656f, 12f, -0.492f, 180f, 1f),
            new Part("woodiron_beam", -4.919f, 12f, -6.856f, 224.5f, 1f),
            new Part("woodiron_beam", -4.919f, 12f, 5.872f, 315f, 1f),
            new Part("woodiron_beam", -3.656f, 12f, -0.492f, 180f, 1f),
            new Part("woodiron_beam", -3.505f, 12f, -8.27f, 224.5f, 1f),
            new Part("woodiron_beam", -3.505f, 12f, 7.286f, 315f, 1f),
            new Part("woodiron_beam", -2.091f, 12f, -9.685f, 224.5f, 1f),
            new Part("woodiron_beam", -2.091f, 12f, 8.7f, 315f, 1f),
            new Part("woodiron_beam", -1.656f, 12f, -0.492f, 180f, 1f),
            new Part("woodiron_beam", -0.677f, 12f, -11.099f, 224.5f, 1f),
            new Part("woodiron_beam", -0.677f, 12f, 10.114f, 315f, 1f),
            new Part("woodiron_beam", 0.03f, 12f, -10.806f, 270f, 1f),
            new Part("woodiron_beam", 0.03f, 12f, -10.178f, 270f, 1f),
            new Part("woodiron_beam", 0.03f, 12f, -8.178f, 270f, 1f),
            new Part("woodiron_beam", 0.03f, 12f, -6.178f, 270f, 1f),
            new Part("woodiron_beam", 0.03f, 12f, -4.178f, 270f, 1f),
            new Part("woodiron_beam", 0.03f, 12f, -2.178f, 270f, 1f),
            new Part("woodiron_beam", 0.03f, 12f, -1.492f, 270f, 1f),
            new Part("woodiron_beam", 0.03f, 12f, -0.178f, 270f, 1f),
            new Part("woodiron_beam", 0.03f, 12f, 1.822f, 270f, 1f),
            new Part("woodiron_beam", 0.03f, 12f, 3.822f, 270f, 1f),
            new Part("woodiron_beam", 0.03f, 12f, 5.822f, 270f, 1f),
            new Part("woodiron_beam", 0.03f, 12f, 7.822f, 270f, 1f),
            new Part("woodiron_beam", 0.03f, 12f, 9.822f, 270f, 1f),
            new Part("woodiron_beam", 0.344f, 12f, -0.492f, 180f, 1f),
            new Part("woodiron_beam", 0.738f, 12f, -11.099f, 135f, 1f),
            new Part("woodiron_beam", 0.738f, 12f, 10.114f, 45f, 1f),
            new Part("woodiron_beam", 2.152f, 12f, -9.685f, 315f, 1f),
            new Part("woodiron_beam", 2.152f, 12f, 8.7f, 45f, 1f),
            new Part("woodiron_beam", 2.344f, 12f, -0.492f, 180f, 1f),
            new Part("woodiron_beam", 3.566f, 12f, -8.27f, 135f, 1f),
            new Part("woodiron_beam", 3.566f, 12f, 7.286f, 45f, 1f),
            new Part("woodiron_beam", 4.344f, 12f, -0.492f, 180f, 1f),
            new Part("woodiron_beam", 4.98f, 12f, -6.856f, 135f, 1f),
            new Part("woodiron_beam", 4.98f, 12f, 5.872f, 45f, 1f),
            new Part("woodiron_beam", 6.344f, 12f, -0.492f, 180f, 1f),
            new Part("woodiron_beam", 6.394f, 12f, -5.442f, 135f, 1f),
            new Part("woodiron_beam", 6.394f, 12f, 4.458f, 45f, 1f),
            new Part("woodiron_beam", 7.809f, 12f, -4.028f, 135f, 1f),
            new Part("woodiron_beam", 7.809f, 12f, 3.043f, 45f, 1f),
            new Part("woodiron_beam", 8.344f, 12f, -0.492f, 180f, 1f),
            new Part("woodiron_beam", 9.223f, 12f, -2.613f, 135f, 1f),
            new Part("woodiron_beam", 9.223f, 12f, 1.629f, 45f, 1f),
            new Part("woodiron_beam", 10.344f, 12f, -0.492f, 180f, 1f),
            new Part("woodiron_beam", 10.637f, 12f, -1.199f, 135f, 1f),
            new Part("woodiron_beam", 10.637f, 12f, 0.215f, 45f, 1f),
            new Part("darkwood_roof", -5.626f, 13f, -1.906f, 225f, 1f),
            new Part("darkwood_roof", -5.626f, 13f, 0.922f, 315f, 1f),
            new Part("darkwood_roof", -4.212f, 13f, -3.321f, 225f, 1f),
            new Part("darkwood_roof", -4.212f, 13f, 2.336f, 315f, 1f),
            new Part("darkwood_roof", -2.798f, 13f, -4.735f, 225f, 1f),
            new Part("darkwood_roof", -2.798f, 13f, 3.75f, 315f, 1f),
            new Part("darkwood_roof", -1.384f, 13f, -6.149f, 225f, 1f),
            new Part("darkwood_roof", -1.384f, 13f, 5.165f, 315f, 1f),
            new Part("darkwood_roof", 1.445f, 13f, -6.149f, 135f, 1f),
            new Part("darkwood_roof", 1.445f, 13f, 5.165f, 45f, 1f),
            new Part("darkwood_roof", 2.859f, 13f, -4.735f, 135f, 1f),
            new Part("darkwood_roof", 2.859f, 13f, 3.75f, 45f, 1f),
            new Part("darkwood_roof", 4.273f, 13f, -3.321f, 135f, 1f),
            new Part("darkwood_roof", 4.273f, 13f, 2.336f, 45f, 1f),
            new Part("darkwood_roof", 5.687f, 13f, -1.906f, 135f, 1f),
            new Part("darkwood_roof", 5.687f, 13f, 0.922f, 45f, 1f),
            new Part("darkwood_roof_ocorner", -7.041f, 13f, -0.492f, 225f, 1f),
            new Part("darkwood_roof_ocorner", 0.03f, 13f, -7.563f, 135f, 1f),
            new Part("darkwood_roof_ocorner", 0.03f, 13f, 6.579f, 315f, 1f),
            new Part("darkwood_roof_ocorner", 7.102f, 13f, -0.492f, 45f, 1f),
            new Part("woodiron_pole", 0.03f, 13f, -0.492f, 225f, 1f),
            new Part("darkwood_roof", -2.798f, 14f, -1.906f, 225f, 1f),
            new Part("darkwood_roof", -2.798f, 14f, 0.922f, 315f, 1f),
            new Part("darkwood_roof", -1.384f, 14f, -3.321f, 225f, 1f),
            new Part("darkwood_roof", -1.384f, 14f, 2.336f, 315f, 1f),
            new Part("darkwood_roof", 1.445f, 14f, -3.321f, 135f, 1f),
            new Part("darkwood_roof", 1.445f, 14f, 2.336f, 45f, 1f),
            new Part("darkwood_roof", 2.859f, 14f, -1.906f, 135f, 1f),
            new Part("darkwood_roof", 2.859f, 14f, 0.922f, 45f, 1f),
            new Part("darkwood_roof_ocorner", -4.212f, 14f, -0.492f, 225f, 1f),
            new Part("darkwood_roof_ocorner", 0.03f, 14f, -4.735f, 135f, 1f),
            new Part("darkwood_roof_ocorner", 0.03f, 14f, 3.75f, 315f, 1f),
            new Part("darkwood_roof_ocorner", 4.273f, 14f, -0.492f, 45f, 1f),
            new Part("darkwood_roof_ocorner", -1.384f, 15f, -0.492f, 225f, 1f),
            new Part("darkwood_roof_ocorner", 0.03f, 15f, -1.906f, 135f, 1f),
            new Part("darkwood_roof_ocorner", 0.03f, 15f, 0.922f, 315f, 1f),
            new Part("darkwood_roof_ocorner", 1.445f, 15f, -0.492f, 45f, 1f),
            new Part("woodiron_pole", 0.03f, 15f, -0.492f, 225f, 1f),
        };
    }
}
