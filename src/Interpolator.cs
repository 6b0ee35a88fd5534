using Microsoft.Xna.Framework;
using System.Collections.Generic;

namespace Sollevia
{
    /// <summary>
    /// Piecewise-linear curve of floats, the float twin of ColorInterpolator. Keys are not sorted,
    /// so add them in ascending time order.
    /// </summary>
    public class Interpolator
    {
        List<Pair<float, float>> values = new List<Pair<float, float>>();
        public List<Pair<float, float>> Values { get { return values; } }

        public void AddValue(float time, float value)
        {
            values.Add(new Pair<float, float>(time, value));
        }

        public float GetValue(float time)
        {
            if (values.Count > 0)
            {
                for (int i = 0; i < values.Count; ++i)
                {
                    if (time < values[i].First)
                    {
                        if (i > 0)
                        {
                            float start = values[i - 1].First;
                            float end = values[i].First;

                            // For example, with keys 0 at 15 and 0.1 at 30, 0.05 gives 22.5.
                            return MathHelper.Lerp(values[i - 1].Second, values[i].Second, (time - start) / (end - start));
                        }
                        else
                        {
                            // Times below the first key clamp to it; those at or past the last
                            // key clamp to the last.
                            return values[0].Second;
                        }
                    }
                }
                return values[values.Count - 1].Second;
            }
            else
            {
                // An empty curve returns zero.
                return 0.0f;
            }
        }
    }
}
