/*
 * Stores one float level per NeighborDirection for a block section, with helpers that derive edge
 * midpoints, add, copy and sample the levels.
 */
using System.Linq;

namespace Sollevia
{
    public class SectionLevels
    {
        float[] levels = new float[(int)NeighborDirection.Count];

        // Interpolates edge values, if we have a 3x3 grid, we will only update the midpoints 
        public void InterpLevels()
        {
            // tops are the average between the two corner levels
            this[NeighborDirection.Top]      = 0.5f * (this[NeighborDirection.TopLeft] + this[NeighborDirection.TopRight]);
            // E.g. BottomLeft 1 and BottomRight 3 give Bottom 2; corners and any other entries are
            // left as they are.
            this[NeighborDirection.Bottom]   = 0.5f * (this[NeighborDirection.BottomLeft] + this[NeighborDirection.BottomRight]);
            this[NeighborDirection.Left]     = 0.5f * (this[NeighborDirection.TopLeft] + this[NeighborDirection.BottomLeft]);
            this[NeighborDirection.Right]    = 0.5f * (this[NeighborDirection.TopRight] + this[NeighborDirection.BottomRight]);
        }

        public float MaxLevel
        {
            // Max and average cover every entry of the array, including ones never set, which are
            // 0.
            get { return levels.Max(); }
        }
        public float AverageLevel
        {
            get { return levels.Average(); }
        }

        public float this[NeighborDirection index]
        {
            get { return levels[(int)index]; }
            set { levels[(int)index] = value; }
        }

        public void AddLevels(SectionLevels other)
        {
            for (int i = 0; i < (int)NeighborDirection.Count; ++i)
            {
                // Element-wise sum into this instance; other is left unchanged.
                levels[i] += other.levels[i];
            }
        }


        public SectionLevels Clone()
        {
            SectionLevels clone = new SectionLevels();
            for (int i = 0; i < (int)NeighborDirection.Count; ++i)
            {
                clone[(NeighborDirection)i] = this[(NeighborDirection)i];
            }

            return clone;
        }

        /// <summary>
        /// Bilinear blend of the four corners, with u running left to right and v top to bottom; u
        /// = 0.5, v = 0 gives the average of TopLeft and TopRight, and u = v = 0 gives TopLeft.
        /// </summary>
        public float GetInterpolatedLevel(float u, float v)
        {
            float top = ((1 - u) * this[NeighborDirection.TopLeft]) + (u * this[NeighborDirection.TopRight]);
            float bottom = ((1 - u) * this[NeighborDirection.BottomLeft]) + (u * this[NeighborDirection.BottomRight]);
            float level = ((1 - v) * top) + (v * bottom);

            return level;
        }
    }
}
