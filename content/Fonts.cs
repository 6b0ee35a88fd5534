/*
 * Rasterises TrueType faces from the DejaVu folder and packs them into SpriteFont assets. Font
 * loads a face at one pixel height and gives per-character coverage bitmaps with their baseline
 * offsets and advances, which Fonts.Write and Image.Text both consume. Fonts.Write lays the 95
 * characters from ' ' to '~' into one atlas image, builds the glyph, cropping and kerning lists
 * from the same metrics, and writes them with the texture through Xnb in SpriteFontReader's field
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using StbTrueTypeSharp;

namespace SolleviaContent
{
    /// <summary>
    /// A TrueType face at one pixel height, rasterised by StbTrueTypeSharp.
    /// </summary>
    unsafe class Font
    {
        public const string Folder = "/usr/share/fonts/truetype/dejavu/";

        StbTrueType.stbtt_fontinfo info = new StbTrueType.stbtt_fontinfo();
        float scale;
        public int Ascent;
        public int LineSpacing;

        public Font(string file, float pixelHeight)
        {
            byte[] data = File.ReadAllBytes(Folder + file);
            // The face keeps a pointer into its data for its whole life.
            byte* copy = (byte*)Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, (IntPtr)copy, data.Length);
            StbTrueType.stbtt_InitFont(info, copy, 0);
            scale = StbTrueType.stbtt_ScaleForPixelHeight(info, pixelHeight);
            int ascent, descent, lineGap;
            StbTrueType.stbtt_GetFontVMetrics(info, &ascent, &descent, &lineGap);
            // TrueType descent is negative, so ascent - descent adds the two, and both values
            // round up so no pixel row is lost; ascent 1901, descent -483 and lineGap 0 at scale
            // 0.01 give Ascent 20 and LineSpacing 24.
            Ascent = (int)Math.Ceiling(ascent * scale);
            LineSpacing = (int)Math.Ceiling((ascent - descent + lineGap) * scale);
        }

        /// <summary>The glyph's coverage (w×h), its offset from the pen on the baseline, and its advance.</summary>
        public byte[] Glyph(char c, out int w, out int h, out int x, out int y, out int advance)
        {
            int x0, y0, x1, y1, adv, lsb;
            StbTrueType.stbtt_GetCodepointHMetrics(info, c, &adv, &lsb);
            // The box is in pixels relative to the pen on the baseline with y growing downward, so
            // y0 is negative for ink above the baseline.
            StbTrueType.stbtt_GetCodepointBitmapBox(info, c, scale, scale, &x0, &y0, &x1, &y1);
            w = x1 - x0;
            h = y1 - y0;
            x = x0;
            y = y0;
            advance = (int)Math.Round(adv * scale);
            // A space has an empty box, yet the array still holds one zero byte, so Fonts.Write,
            // which clamps w and h to 1, reads a transparent pixel.
            byte[] pixels = new byte[Math.Max(w * h, 1)];
            // The stride equals w, so pixel (i, j) sits at j * w + i, the indexing both
            // Fonts.Write and Image.Text use.
            if (w > 0 && h > 0)
                fixed (byte* p = pixels)
                    StbTrueType.stbtt_MakeCodepointBitmap(info, p, w, h, w, scale, scale, c);
            return pixels;
        }

        /// <summary>
        /// Sums the rounded advances without kerning, the same steps Image.Text moves its pen by.
        /// </summary>
        public int Measure(string text)
        {
            int width = 0, w, h, x, y, advance;
            foreach (char c in text)
            {
                Glyph(c, out w, out h, out x, out y, out advance);
                width += advance;
            }
            return width;
        }
    }

    /// <summary>
    /// Builds the SpriteFonts: printable ASCII with '?' for any other character.
    /// </summary>
    static class Fonts
    {
        public static void Build(string contentDir)
        {
            Write(contentDir, "Fonts/DebugText", new Font("DejaVuSansMono.ttf", 14));
            Write(contentDir, "Fonts/MenuFont", new Font("DejaVuSans-Bold.ttf", 20));
            Write(contentDir, "Fonts/ImpactBig", new Font("DejaVuSansCondensed-Bold.ttf", 48));
            Write(contentDir, "Fonts/ImpactMedium", new Font("DejaVuSansCondensed-Bold.ttf", 30));
        }

        static void Write(string contentDir, string assetName, Font font)
        {
            var glyphs = new List<Rectangle>();
            var cropping = new List<Rectangle>();
            var kerning = new List<Vector3>();
            var image = new Image(512, 512, Color.Transparent);
            // Cells start one pixel in and stay one pixel apart, leaving a transparent gap around
            // every glyph.
            int penX = 1, penY = 1, rowHeight = 0;
            for (char c = ' '; c <= '~'; c++)
            {
                int w, h, x, y, advance;
                byte[] coverage = font.Glyph(c, out w, out h, out x, out y, out advance);
                // Empty glyphs such as the space still get a 1×1 cell so every character has a
                // rectangle; the clamped index below then reads the single zero byte.
                w = Math.Max(w, 1);
                h = Math.Max(h, 1);
                // Wraps when the glyph plus its gap would pass the right edge; the next row starts
                // one pixel below the tallest glyph of the row before.
                if (penX + w + 1 > image.Width)
                {
                    penX = 1;
                    penY += rowHeight + 1;
                    rowHeight = 0;
                }
                for (int j = 0; j < h; j++)
                    for (int i = 0; i < w; i++)
                    {
                        // White, premultiplied by its coverage, as SpriteBatch's default blend wants.
                        byte a = coverage[Math.Min(j * w + i, coverage.Length - 1)];
                        image.Pixels[(penY + j) * image.Width + penX + i] = new Color(a, a, a, a);
                    }
                glyphs.Add(new Rectangle(penX, penY, w, h));
                // The Y offset puts the glyph's top below the line top: with Ascent 15 and y = -11
                // the glyph is drawn 4 pixels down, and every line is LineSpacing tall.
                cropping.Add(new Rectangle(0, font.Ascent + y, w, font.LineSpacing));
                // Left bearing, width and right bearing add up to the advance: x = 1, w = 7 and
                // advance 9 give (1, 7, 1).
                kerning.Add(new Vector3(x, w, advance - x - w));
                penX += w + 1;
                rowHeight = Math.Max(rowHeight, h);
            }
            // Drops the unused rows under the last row and its gap; the width stays 512.
            image = image.Crop(penY + rowHeight + 1);

            // Written in SpriteFontReader's order: texture, glyph rectangles, cropping rectangles,
            // characters, line spacing, extra spacing 0, kerning, then a present default character
            // '?'.
            var xnb = new Xnb(Xnb.Reader + "SpriteFontReader");
            xnb.Type(Xnb.Reader + "Texture2DReader");
            TextureWriter.WriteData(xnb.W, image);
            WriteList(xnb, "Microsoft.Xna.Framework.Rectangle" + Xnb.Xna, "RectangleReader", glyphs, xnb.Write);
            WriteList(xnb, "Microsoft.Xna.Framework.Rectangle" + Xnb.Xna, "RectangleReader", cropping, xnb.Write);
            var chars = new List<char>();
            for (char c = ' '; c <= '~'; c++)
                chars.Add(c);
            WriteList(xnb, "System.Char, mscorlib]]", "CharReader", chars, xnb.W.Write);
            xnb.W.Write(font.LineSpacing);
            xnb.W.Write(0f);
            WriteList(xnb, "Microsoft.Xna.Framework.Vector3" + Xnb.Xna, "Vector3Reader", kerning, xnb.Write);
            xnb.W.Write(true);
            xnb.W.Write('?');
            xnb.Save(contentDir, assetName);
        }

        /// <summary>
        /// Names the list reader and its element reader to the Xnb, then writes the count and each
        /// item with write.
        /// </summary>
        static void WriteList<T>(Xnb xnb, string type, string elementReader, List<T> items, Action<T> write)
        {
            xnb.Type(Xnb.Reader + "ListReader`1[[" + type);
            xnb.Id(Xnb.Reader + elementReader);
            xnb.W.Write(items.Count);
            foreach (T item in items)
                write(item);
        }
    }
}
