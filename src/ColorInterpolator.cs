/*
 * Maps a fraction to a colour by linear blending between colour stops, which are kept in the order
 * they were added.
 */
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public class ColorInterpolator
    {
        List<Pair<float, Color>> colors = new List<Pair<float, Color>>();
        public List<Pair<float, Color>> Colors { get { return colors; } }

        public void AddColor(float fraction, Color color)
        {
            colors.Add(new Pair<float, Color>(fraction, color));
        }

        /// <summary>
        /// Stops are expected in ascending fraction order. The first stop above fraction is blended
        /// with the one before it; for example, stops (0, black) and (1, white) with 0.25 give a
        /// quarter of the way to white. A fraction below the first stop gives its colour, one at or
        /// past the last gives the last colour, and no stops gives red.
        /// </summary>
        public Color GetColor(float fraction)
        {
            if (colors.Count > 0)
            {
                for (int i = 0; i < colors.Count; ++i)
                {
                    if (fraction < colors[i].First)
                    {
                        if (i > 0)
                        {
                            float start = colors[i - 1].First;
                            float end = colors[i].First;

                            return Color.Lerp(colors[i - 1].Second, colors[i].Second, (fraction - start) / (end - start));
                        }
                        else
                        {
                            return colors[0].Second;
                        }
                    }
                }
                return colors[colors.Count - 1].Second;
            }
            else
            {
                return Color.Red;
            }
        }
    }
}
