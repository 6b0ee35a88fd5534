/*
 * Holds an RGBA picture as a row-major pixel array, index y * Width + x, which the content builder
 * draws into with rectangle fills, soft blobs and font text before TextureWriter writes it out.
 */
using System;
using Microsoft.Xna.Framework;

namespace SolleviaContent
{
    /// <summary>
    /// An RGBA picture being drawn before it is written as a Texture2D.
    /// </summary>
    class Image
    {
        public int Width;
        public int Height;
        public Color[] Pixels;

        public Image(int width, int height, Color color)
        {
            Width = width;
            Height = height;
            Pixels = new Color[width * height];
            Array.Fill(Pixels, color);
        }

        /// <summary>
        /// Copies the first Width * height pixels, so it keeps the top rows; height must not exceed
        /// Height.
        /// </summary>
        public Image Crop(int height)
        {
            var image = new Image(Width, height, Color.Transparent);
            Array.Copy(Pixels, image.Pixels, image.Pixels.Length);
            return image;
        }

        /// <summary>
        /// No bounds checks are made, so the rectangle must lie inside the image.
        /// </summary>
        public void Fill(Rectangle r, Color color)
        {
            for (int y = r.Top; y < r.Bottom; y++)
                for (int x = r.Left; x < r.Right; x++)
                    Pixels[y * Width + x] = color;
        }

        /// <summary>Fills a rectangle with colour whose alpha falls from centre to edge (not premultiplied).</summary>
        public void Blob(Rectangle r, Color color, float hardness)
        {
            for (int y = r.Top; y < r.Bottom; y++)
                for (int x = r.Left; x < r.Right; x++)
                {
                    // dx and dy run from about -1 at one edge to 1 at the other, so d is 1 on the
                    // ellipse touching the rectangle's sides; alpha stays full out to d = hardness
                    // and falls linearly to 0 at d = 1, so with hardness 0.5, d = 0.75 gives half
                    // alpha.
                    float dx = (x + 0.5f - r.Center.X) / (r.Width / 2f);
                    float dy = (y + 0.5f - r.Center.Y) / (r.Height / 2f);
                    float d = (float)Math.Sqrt(dx * dx + dy * dy);
                    float a = MathHelper.Clamp((1 - d) / (1 - hardness), 0, 1);
                    Pixels[y * Width + x] = new Color(color.R, color.G, color.B, (byte)(color.A * a));
                }
        }

        /// <summary>Draws opaque text over the picture, its top-left corner at (x, y).</summary>
        public void Text(Font font, string text, int x, int y, Color color)
        {
            foreach (char c in text)
            {
                int w, h, gx, gy, advance;
                byte[] coverage = font.Glyph(c, out w, out h, out gx, out gy, out advance);
                for (int j = 0; j < h; j++)
                    for (int i = 0; i < w; i++)
                    {
                        // The glyph offset is relative to the baseline, so Ascent moves it down
                        // from the given top; each pixel outside the image is skipped on its own.
                        int px = x + gx + i, py = y + font.Ascent + gy + j;
                        if (px < 0 || py < 0 || px >= Width || py >= Height)
                            continue;
                        Color under = Pixels[py * Width + px];
                        Pixels[py * Width + px] = Color.Lerp(under, color, coverage[j * w + i] / 255f);
                    }
                x += advance;
            }
        }
    }
}
