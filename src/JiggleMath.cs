using Microsoft.Xna.Framework;

namespace Sollevia
{

    /// <summary>
    /// Custom class of methods with high performence
    /// </summary>
    public static class JiggleMath
    {
        #region Constants
        /// <summary>
        /// Relative accepted error range
        /// </summary>
        public const float Epsilon = 1.0e-6f;
        /// <summary>
        /// The precision for vector squared length.
        /// </summary>
        public const float EpsilonSquared = 1.0e-12f;
        #endregion

        #region Methods
        #region NormalizeSafe
        /// <summary>
        /// Normalizes a vector with extra validations to the calculations.
        /// </summary>
        /// <param name="vec">The vector to normalize.</param>
        public static void NormalizeSafe(ref Vector3 vec)
        {
            // Only an exact zero is rejected, so tiny vectors still normalize. Squared components
            // can underflow to 0 or overflow to infinity, in which case the vector is left
            // unchanged or becomes zero.
            float sqrLen = (vec.X * vec.X) + (vec.Y * vec.Y) + (vec.Z * vec.Z);

            if (sqrLen == 0)
                return; // can't normalize a zero length vector

            // This uses one division and three multiplies instead of three divisions.
            float invNormFactor = 1.0f / (float)System.Math.Sqrt(sqrLen);

            vec.X *= invNormFactor;
            vec.Y *= invNormFactor;
            vec.Z *= invNormFactor;
        }

        /// <summary>
        /// Normalizes a vector with extra validations to the calculations.
        /// </summary>
        /// <param name="vec">The vector to normalize.</param>
        public static Vector3 NormalizeSafe(Vector3 vec)
        {
            // vec is passed by value, so the caller's vector is not changed. A zero vector is
            // returned as-is, not as a unit vector.
            float sqrLen = (vec.X * vec.X) + (vec.Y * vec.Y) + (vec.Z * vec.Z);

            if (sqrLen == 0)
                return vec; // can't normalize a zero length vector

            float invNormFactor = 1.0f / (float)System.Math.Sqrt(sqrLen);

            vec.X *= invNormFactor;
            vec.Y *= invNormFactor;
            vec.Z *= invNormFactor;

            return vec;

        }
        #endregion

        #region Max/Min
        // Must be this direct comparison to handle NaNs well...
        /// <summary>
        /// Find the max value between three floats - mostly used with Axis Aligned Bounding Boxes calculations.
        /// </summary>
        /// <param name="a">first float to check against.</param>
        /// <param name="b">second float to check against.</param>
        /// <param name="c">third float to check against.</param>
        /// <returns>It returns the max value between three floats</returns>
        public static float Max(float a, float b, float c)
        {
            // With a NaN in a or b, the comparison is false and the second operand is chosen, so
            // the result depends on argument order instead of propagating NaN.
            float value = a > b ? a : b;

            return (value > c ? value : c);
        }

        /// <summary>
        /// Find the min value between three floats - mostly used with Axis Aligned Bounding Boxes calculations.
        /// </summary>
        /// <param name="a">first float to check against.</param>
        /// <param name="b">second float to check against.</param>
        /// <param name="c">third float to check against.</param>
        /// <returns>It returns the min value between three floats</returns>
        public static float Min(float a, float b, float c)
        {
            // This follows the same NaN rule as Max: when a comparison is false, the later operand
            // wins.
            float value = a < b ? a : b;
            return (value < c ? value : c);
        }
        #endregion

        #endregion
    }

}
