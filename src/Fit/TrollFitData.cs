/*
 * Keeps one saved set of fitting values as constants and static arrays: body offsets and a yaw, a
 * second set for the slippers, the club's length, offset and Euler turn, and a flat table of
 * per-bone rotations. Nothing here computes, and the values are only ever read. Because the arrays
 * are static readonly, their references cannot be replaced, but their elements can still be
 * changed at run time.
 */
namespace SteveTheTroll.Fit
{
    public static class TrollFitData
    {
        public const string SavedAt = "2026-10-27 16:12";

        public const float Height    = 0.28f;
        public const float Forward   = 0.19818f;
        public const float Side      = 0.004f;
        public const float Up        = -0.09495f;
        public const float Yaw       = 0f;      // extra turn around up, degrees

        // Slipper fine tuning
        public const float SlipperForward = 0.09727f;
        public const float SlipperUp      = -0.134f;
        public const float SlipperSide    = 0.00909f;
        public const float SlipperYaw     = 2.63637f;
        public const float SlipperScale   = 1.1f;
        public const float SlipperWidth   = 1.05394f;

        // The club
        public const float LogLength = 0.55f;            // length in model-heights
        /// <summary>
        /// Three values, one per axis. PlaceLog multiplies an offset in model-heights by height and
        /// turns it with the figure before it moves the club, so a value of 0.17099 at a height of
        /// 2 m means about 0.34 m.
        /// </summary>
        public static readonly float[] LogOffset = { -0.05071f, -0.00696f, 0.17099f };
        /// <summary>
        /// Unity's Quaternion.Euler takes degrees, so 327.5392 turns the same as -32.4608: a value
        /// past 180 is just the negative turn written the other way round.
        /// </summary>
        public static readonly float[] LogEuler = { 327.5392f, 305.5487f, 349.9485f };

        // One rotation per posed bone, as a quaternion (x,y,z,w).
        public static readonly float[] Delta = { 0f, 0f, 0f, 1f, 0.12187f, 0f, 0f, 0.99255f, 0.08716f, 0f, 0f, -0.99619f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f, 0.1712f, 0.02646f, 0.76194f, 0.62405f, -0.00228f, -0.0284f, -0.70653f, -0.70711f, 0f, 0f, 0f, 1f, 0.1712f, -0.02646f, -0.76194f, 0.62405f, -0.00228f, 0.0284f, 0.70653f, -0.70711f, 0f, 0f, 0f, 1f, -0.02937f, -0.00812f, 0.11738f, -0.99262f, -0.26596f, -0.03832f, 0.3683f, 0.89003f, -0.0547f, 0.05722f, 0.77536f, 0.62654f, 0.15249f, -0.15371f, -0.04549f, -0.97522f, 0f, 0f, 0f, 1f, -0.49438f, -0.17425f, -0.35735f, 0.773f, 0.03844f, 0.0374f, 0.25582f, -0.96524f, 0.02738f, 0.71695f, -0.30196f, -0.62774f, -0.29995f, -0.00079f, -0.02125f, 0.95372f, 0.29079f, -0.0377f, -0.06667f, -0.95372f, -0.29348f, 0.01729f, 0.06319f, 0.95372f, 0.29642f, -0.01614f, -0.04797f, -0.95372f, 0.29313f, -0.02363f, -0.06276f, -0.95372f, -0.29406f, 0.01718f, 0.06047f, 0.95372f, -0.26771f, 0.01742f, 0.13584f, 0.95372f, -0.29451f, -0.01294f, 0.05933f, 0.95372f, -0.29406f, 0.00496f, 0.06265f, 0.95372f, -0.67319f, 0.2995f, -0.08927f, 0.67019f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f, 0.05084f, -0.01998f, -0.02032f, -0.9983f, -0.21966f, -0.02009f, 0.0587f, 0.9736f, -0.31661f, 0.01912f, 0.00476f, 0.94835f, 0.15685f, 0.00436f, 0.01153f, -0.98755f, -0.38189f, -0.01105f, 0.02267f, 0.92386f, -0.31879f, 0.00049f, 0.00675f, 0.9478f, 0.08871f, 0.00185f, 0.00985f, -0.99601f, -0.36331f, 0.01573f, -0.01244f, 0.93145f, -0.39276f, -0.01289f, 0.00234f, 0.91955f, 0.32441f, -0.03159f, -0.01089f, -0.94533f, -0.05292f, -0.03295f, 0.03451f, -0.99746f, -0.00344f, -0.02772f, 0.08873f, -0.99566f };

    }
}
