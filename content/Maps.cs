using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xna.Framework;

namespace SolleviaContent
{
    /// <summary>
    /// Maps/MapList (List&lt;MapInfo&gt;) from Data/Maps/*.map, and a thumbnail per map and theme.
    /// A map allows CTF when it has both flag spawns; it is a demo map (playable in trial mode)
    /// when its root element has Demo="true" (arena and fortress; the tutorial map is not, so the
    /// match setup shows it locked, while the tutorial itself starts from the main menu).
    /// </summary>
    static class Maps
    {
        public static void Build(string contentDir, string dataDir)
        {
            string folder = Path.Combine(dataDir, "Maps");
            string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.map") : new string[0];
            Array.Sort(files, StringComparer.Ordinal);

            var xnb = new Xnb(Xnb.Reader + "ListReader`1[[Sollevia.MapInfo, Sollevia]]");
            xnb.Id(Xnb.Reader + "ReflectiveReader`1[[Sollevia.MapInfo, Sollevia]]");
            xnb.Id(Xnb.Reader + "StringReader");
            xnb.Id(Xnb.Reader + "Int32Reader");
            xnb.Id(Xnb.Reader + "BooleanReader");
            xnb.W.Write(files.Length);
            foreach (string file in files)
            {
                XElement root = XDocument.Load(file).Root;
                XElement squares = root.Element("Squares");
                string name = Path.GetFileNameWithoutExtension(file);
                int width = int.Parse(squares.Attribute("Width").Value);
                int height = int.Parse(squares.Attribute("Height").Value);
                var types = squares.Descendants("Layer").Select(l => (string)l.Attribute("TypeName")).ToList();

                foreach (string text in new[] { name, "Data/Maps/" + name + ".map", root.Attribute("Author").Value, root.Attribute("Version").Value })
                {
                    xnb.Type(Xnb.Reader + "StringReader");
                    xnb.W.Write(text);
                }
                xnb.W.Write(width);
                xnb.W.Write(height);
                xnb.W.Write(types.Contains("Flag Spawn Blue") && types.Contains("Flag Spawn Red"));
                xnb.W.Write((string)root.Attribute("Demo") == "true");

                Image thumbnail = Thumbnail(squares, width, height);
                TextureWriter.Write(contentDir, "Thumbnails/Desert/" + name, thumbnail);
                TextureWriter.Write(contentDir, "Thumbnails/Jungle/" + name, thumbnail);
            }
            xnb.Save(contentDir, "Maps/MapList");
        }

        /// <summary>Four pixels per square, lighter the more layers it has, red/blue at flag spawns.</summary>
        static Image Thumbnail(XElement squares, int width, int height)
        {
            var image = new Image(width * 4, height * 4, Color.Black);
            int i = 0;
            foreach (XElement square in squares.Elements("Square"))
            {
                var layers = square.Elements("Layer").Select(l => (string)l.Attribute("TypeName")).ToList();
                Color color = Color.Lerp(new Color(60, 50, 40), new Color(240, 225, 190), Math.Min(layers.Count, 4) / 4f);
                if (layers.Count == 0)
                    color = new Color(20, 20, 30);
                if (layers.Contains("Flag Spawn Red"))
                    color = Color.Red;
                if (layers.Contains("Flag Spawn Blue"))
                    color = Color.Blue;
                if (i < width * height)
                    image.Fill(new Rectangle(i % width * 4, i / width * 4, 4, 4), color);
                i++;
            }
            return image;
        }
    }
}
