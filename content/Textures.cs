using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace SolleviaContent
{
    /// <summary>
    /// Placeholder pictures: the menu background, HUD, thumbnails, flags, decals, particle
    /// textures, and the three sprite sheets.
    /// </summary>
    static class Textures
    {
        public static void Build(string contentDir)
        {
            Font title = new Font("DejaVuSansCondensed-Bold.ttf", 96);
            Font label = new Font("DejaVuSans-Bold.ttf", 22);

            var background = new Image(1280, 720, Color.Black);
            for (int y = 0; y < 720; y++)
                background.Fill(new Rectangle(0, y, 1280, 1), Color.Lerp(new Color(40, 90, 160), new Color(230, 200, 120), y / 720f));
            background.Text(title, "SOLLEVIA", 640 - title.Measure("SOLLEVIA") / 2, 120, Color.White);
            TextureWriter.Write(contentDir, "MainMenu/background", background);

            var fog = new Image(256, 256, Color.Transparent);
            fog.Blob(new Rectangle(0, 0, 256, 256), Color.White, 0.5f);
            TextureWriter.Write(contentDir, "Hud/fog_of_war", Premultiply(fog));

            WriteLabel(contentDir, "Thumbnails/locked", label, "LOCKED", new Color(90, 30, 30));
            WriteLabel(contentDir, "Thumbnails/no_preview", label, "NO PREVIEW", new Color(60, 60, 60));

            TextureWriter.WriteSolid(contentDir, "GameModes/blue_flag", new Color(40, 70, 220), 16, 16);
            TextureWriter.WriteSolid(contentDir, "GameModes/red_flag", new Color(220, 40, 40), 16, 16);
            TextureWriter.WriteSolid(contentDir, "Blocks/Desert/wall_white", new Color(235, 225, 205), 16, 16);
            TextureWriter.WriteSolid(contentDir, "Blocks/Jungle/clay_jungle", new Color(150, 95, 60), 16, 16);

            // Decals and particles are blended NonPremultiplied or Additive: soft blobs, alpha not premultiplied.
            Blob(contentDir, "Decals/bullet_hole", new Color(20, 20, 20), 0.7f);
            Blob(contentDir, "Decals/leftfootprint", new Color(60, 45, 30, 160), 0.6f);
            Blob(contentDir, "Decals/rightfootprint", new Color(60, 45, 30, 160), 0.6f);
            Blob(contentDir, "Decals/rocket_impact", new Color(25, 20, 15), 0.2f);
            Blob(contentDir, "Decals/banana_impact_1", new Color(230, 210, 40), 0.3f);
            Blob(contentDir, "Decals/banana_impact_2", new Color(200, 180, 30), 0.5f);
            Blob(contentDir, "Decals/ball_impact", new Color(80, 140, 255), 0.3f);
            for (int i = 1; i <= 5; i++)
            {
                Blob(contentDir, "Decals/ground_blood_big_" + i, new Color(140, 0, 0), 0.2f + i * 0.1f);
                Blob(contentDir, "Decals/ground_blood_small_" + i, new Color(150, 10, 10), 0.3f + i * 0.1f);
            }

            Blob(contentDir, "Textures/banana_splat", new Color(240, 220, 60), 0.4f);
            for (int i = 1; i <= 4; i++)
                Blob(contentDir, "Textures/blood_splat_" + i, new Color(170, 0, 0), 0.2f * i);
            Blob(contentDir, "Textures/blur", Color.White, 0f);
            Blob(contentDir, "Textures/blurstar", new Color(255, 250, 220), 0f);
            Blob(contentDir, "Textures/cresty", new Color(255, 200, 90), 0.5f);
            Blob(contentDir, "Textures/debris", new Color(90, 70, 50), 0.9f);
            for (int i = 1; i <= 4; i++)
                Blob(contentDir, "Textures/fuse" + i, new Color(255, 180 + i * 15, 60), 0.3f);
            Blob(contentDir, "Textures/muzzleflash1", new Color(255, 220, 120), 0.2f);
            Blob(contentDir, "Textures/muzzleflash2", new Color(255, 200, 100), 0.3f);
            Blob(contentDir, "Textures/muzzleflash3", new Color(255, 180, 80), 0.4f);
            Blob(contentDir, "Textures/muzzlefrontflash1", new Color(255, 230, 150), 0.3f);
            Blob(contentDir, "Textures/muzzlefrontflash2", new Color(255, 210, 130), 0.4f);
            Blob(contentDir, "Textures/pang", new Color(255, 255, 200), 0.6f);
            Blob(contentDir, "Textures/rocket_bright", new Color(255, 230, 160), 0.1f);
            Blob(contentDir, "Textures/shock_beam_particles", new Color(150, 120, 255), 0.2f);
            Blob(contentDir, "Textures/shock_glow", new Color(130, 150, 255), 0f);
            Blob(contentDir, "Textures/smoke_trail", new Color(200, 200, 200, 180), 0f);
            Blob(contentDir, "Textures/spikeystar", new Color(255, 255, 230), 0.1f);
            Blob(contentDir, "Textures/toon_impact", new Color(255, 240, 180), 0.8f);
            Blob(contentDir, "Textures/toon_impact_smoke", new Color(220, 220, 220), 0.7f);
            Blob(contentDir, "Textures/toonpuff", new Color(250, 250, 240), 0.8f);

            var ring = new Image(64, 64, Color.Transparent);
            ring.Blob(new Rectangle(0, 0, 64, 64), Color.White, 0.8f);
            var hole = new Image(64, 64, Color.Transparent);
            hole.Blob(new Rectangle(10, 10, 44, 44), Color.White, 0.6f);
            for (int i = 0; i < ring.Pixels.Length; i++)
                ring.Pixels[i].A = (byte)Math.Max(0, ring.Pixels[i].A - hole.Pixels[i].A);
            TextureWriter.Write(contentDir, "Textures/ring", ring);

            // Trails: across u the strip fades out at both edges, along v it stays.
            Strip(contentDir, "Textures/katana_trace", new Color(230, 240, 255));
            Strip(contentDir, "Textures/shock_beam_centre", new Color(160, 130, 255));
            Strip(contentDir, "Textures/tracer_bullet", new Color(255, 240, 160));
            Strip(contentDir, "Textures/tracer_smoke", new Color(210, 210, 210));

            BuildGuiSheet(contentDir);
            BuildHudSheet(contentDir);
            BuildMainMenuSheet(contentDir, new Font("DejaVuSansCondensed-Bold.ttf", 20));
        }

        static void WriteLabel(string contentDir, string assetName, Font font, string text, Color color)
        {
            var image = new Image(256, 256, color);
            image.Text(font, text, 128 - font.Measure(text) / 2, 128 - font.LineSpacing / 2, Color.White);
            TextureWriter.Write(contentDir, assetName, image);
        }

        static void Blob(string contentDir, string assetName, Color color, float hardness)
        {
            var image = new Image(64, 64, Color.Transparent);
            image.Blob(new Rectangle(0, 0, 64, 64), color, hardness);
            TextureWriter.Write(contentDir, assetName, image);
        }

        static void Strip(string contentDir, string assetName, Color color)
        {
            var image = new Image(32, 32, Color.Transparent);
            for (int x = 0; x < 32; x++)
                image.Fill(new Rectangle(x, 0, 1, 32), new Color(color.R, color.G, color.B, (int)(255 * Math.Sin(Math.PI * (x + 0.5) / 32))));
            TextureWriter.Write(contentDir, assetName, image);
        }

        public static Image Premultiply(Image image)
        {
            for (int i = 0; i < image.Pixels.Length; i++)
            {
                Color c = image.Pixels[i];
                image.Pixels[i] = Color.FromNonPremultiplied(c.R, c.G, c.B, c.A);
            }
            return image;
        }

        /// <summary>
        /// A sprite sheet being packed: sprites go left to right in rows of a 512-wide picture,
        /// each in a 1-pixel frame of its own edge pixels (stretched sprites are sampled half a
        /// texel past their edge, which would otherwise blend in the neighbour).
        /// </summary>
        class Sheet
        {
            public Image Image = new Image(512, 512, Color.Transparent);
            public List<Rectangle> Rectangles = new List<Rectangle>();
            public Dictionary<string, int> Names = new Dictionary<string, int>();
            int x, y, rowHeight;

            public Rectangle Add(string name, int width, int height, Color color)
            {
                if (x + width + 2 > Image.Width)
                {
                    x = 0;
                    y += rowHeight;
                    rowHeight = 0;
                }
                var r = new Rectangle(x + 1, y + 1, width, height);
                Image.Fill(r, color);
                x += width + 2;
                rowHeight = Math.Max(rowHeight, height + 2);
                Names[name] = Rectangles.Count;
                Rectangles.Add(r);
                return r;
            }

            public void Save(string contentDir, string assetName)
            {
                foreach (Rectangle r in Rectangles)
                    for (int j = r.Top - 1; j <= r.Bottom; j++)
                        for (int i = r.Left - 1; i <= r.Right; i++)
                            Image.Pixels[j * Image.Width + i] = Image.Pixels[MathHelper.Clamp(j, r.Top, r.Bottom - 1) * Image.Width + MathHelper.Clamp(i, r.Left, r.Right - 1)];
                var xnb = new Xnb("Sollevia.SpriteSheetReader, Sollevia");
                xnb.Type(Xnb.Reader + "Texture2DReader");
                TextureWriter.WriteData(xnb.W, Premultiply(Image.Crop(y + rowHeight)));
                xnb.Type(Xnb.Reader + "ListReader`1[[Microsoft.Xna.Framework.Rectangle" + Xnb.Xna);
                xnb.Id(Xnb.Reader + "RectangleReader");
                xnb.W.Write(Rectangles.Count);
                foreach (Rectangle r in Rectangles)
                    xnb.Write(r);
                xnb.Type(Xnb.Reader + "DictionaryReader`2[[System.String, mscorlib],[System.Int32, mscorlib]]");
                xnb.Id(Xnb.Reader + "Int32Reader");
                xnb.W.Write(Names.Count);
                foreach (var name in Names)
                {
                    xnb.Type(Xnb.Reader + "StringReader");
                    xnb.W.Write(name.Key);
                    xnb.W.Write(name.Value);
                }
                xnb.Save(contentDir, assetName);
            }
        }

        static void BuildGuiSheet(string contentDir)
        {
            var sheet = new Sheet();
            Font font = new Font("DejaVuSans-Bold.ttf", 22);
            string[] states = { "", "_hover", "_down" };
            Color[] buttonColors = { new Color(70, 90, 130), new Color(100, 130, 190), new Color(40, 55, 90) };
            for (int i = 0; i < 3; i++)
            {
                sheet.Add("button_left" + states[i], 12, 40, buttonColors[i]);
                sheet.Add("button_center" + states[i], 16, 40, buttonColors[i]);
                sheet.Add("button_right" + states[i], 12, 40, buttonColors[i]);
            }
            // CheckBox and ComboBox draw their sprites at 1.5 times and stack rows of that height.
            Rectangle box = sheet.Add("checkbox_checked", 24, 24, Color.Transparent);
            sheet.Image.Fill(new Rectangle(box.X + 3, box.Y + 3, 18, 18), new Color(200, 200, 200));
            sheet.Image.Fill(new Rectangle(box.X + 7, box.Y + 7, 10, 10), new Color(30, 120, 30));
            box = sheet.Add("checkbox_unchecked", 24, 24, Color.Transparent);
            sheet.Image.Fill(new Rectangle(box.X + 3, box.Y + 3, 18, 18), new Color(200, 200, 200));
            Rectangle colors = sheet.Add("slider_colors", 256, 24, Color.White);
            for (int x = 0; x < 256; x++)
                sheet.Image.Fill(new Rectangle(colors.X + x, colors.Y, 1, 24), Hue(x / 256f));
            sheet.Add("slider_selection", 8, 32, Color.White);
            Font arrow = new Font("DejaVuSans-Bold.ttf", 16);
            Rectangle left = sheet.Add("combo_left", 16, 24, new Color(70, 90, 130));
            sheet.Image.Text(arrow, "<", left.X + 3, left.Y + 2, Color.White);
            Rectangle right = sheet.Add("combo_right", 16, 24, new Color(70, 90, 130));
            sheet.Image.Text(arrow, ">", right.X + 3, right.Y + 2, Color.White);
            sheet.Add("combo_center", 16, 24, new Color(45, 55, 80));
            left = sheet.Add("combo_left_selected", 16, 24, new Color(110, 140, 200));
            sheet.Image.Text(arrow, "<", left.X + 3, left.Y + 2, Color.White);
            right = sheet.Add("combo_right_selected", 16, 24, new Color(110, 140, 200));
            sheet.Image.Text(arrow, ">", right.X + 3, right.Y + 2, Color.White);
            sheet.Add("horizontal_line", 16, 4, new Color(180, 180, 200));
            sheet.Add("panel_center", 16, 16, new Color(30, 35, 50, 200));
            sheet.Add("progressbar_left", 12, 32, new Color(50, 50, 60));
            sheet.Add("progressbar_center", 16, 32, new Color(50, 50, 60));
            sheet.Add("progressbar_right", 12, 32, new Color(50, 50, 60));
            sheet.Add("progressfill_left", 12, 24, new Color(90, 200, 90));
            sheet.Add("progressfill_center", 16, 24, new Color(90, 200, 90));
            sheet.Add("progressfill_right", 12, 24, new Color(90, 200, 90));
            sheet.Add("voice_available", 24, 24, new Color(120, 120, 120));
            sheet.Add("voice_talking", 24, 24, new Color(80, 220, 80));
            foreach (string part in new[] { "left", "top", "right", "bottom", "top_left", "top_right", "bottom_left", "bottom_right" })
                sheet.Add("window_" + part, 16, 16, new Color(110, 130, 170));
            sheet.Add("window_center", 16, 16, new Color(25, 30, 45, 230));
            Rectangle a = sheet.Add("xboxControllerButtonA", 32, 32, new Color(40, 160, 40));
            sheet.Image.Text(font, "A", a.X + 8, a.Y + 2, Color.White);
            Rectangle b = sheet.Add("xboxControllerButtonB", 32, 32, new Color(190, 40, 40));
            sheet.Image.Text(font, "B", b.X + 8, b.Y + 2, Color.White);
            sheet.Save(contentDir, "Gui/SpriteSheet");
        }

        static void BuildHudSheet(string contentDir)
        {
            var sheet = new Sheet();
            Font font = new Font("DejaVuSansCondensed-Bold.ttf", 28);
            Font small = new Font("DejaVuSans-Bold.ttf", 12);
            sheet.Add("hud_health_borders", 32, 128, new Color(0, 0, 0, 0));
            Rectangle r = sheet.Rectangles[0];
            sheet.Image.Fill(new Rectangle(r.X, r.Y, 32, 2), Color.White);
            sheet.Image.Fill(new Rectangle(r.X, r.Bottom - 2, 32, 2), Color.White);
            sheet.Image.Fill(new Rectangle(r.X, r.Y, 2, 128), Color.White);
            sheet.Image.Fill(new Rectangle(r.Right - 2, r.Y, 2, 128), Color.White);
            sheet.Add("hud_health_yellow", 32, 128, new Color(230, 200, 40));
            sheet.Add("hud_health_red", 32, 128, new Color(220, 40, 30));
            sheet.Add("hud_health", 32, 32, new Color(230, 60, 60));
            sheet.Add("hud_armor", 32, 32, new Color(90, 120, 200));
            // Sizes as PlayerHudComponent lays them out: panel corners about 6 wide, the mini ammo
            // bar (a frame drawn over its fill) in a 23-high row, icons 35 wide at 0.7 scale.
            sheet.Add("hud_gunselection_corner", 6, 6, new Color(230, 200, 40));
            sheet.Add("hud_gunselection_yellow", 64, 40, new Color(230, 200, 40, 160));
            Rectangle bar = sheet.Add("hud_gunselection_miniammo_border", 6, 23, new Color(40, 40, 40));
            sheet.Image.Fill(new Rectangle(bar.X + 1, bar.Y + 1, 4, 21), Color.Transparent);
            sheet.Add("hud_gunselection_miniammo_center", 6, 23, new Color(230, 200, 40));
            string[] guns = { "katana", "machinegun", "shotgun", "banana", "rocket", "shockrifle", "cocoflash" };
            string[] labels = { "KAT", "MG", "SG", "BAN", "RL", "SR", "CF" };
            for (int i = 0; i < guns.Length; i++)
            {
                Rectangle gun = sheet.Add("hud_gunselection_" + guns[i], 50, 40, new Color(50, 50, 50, 200));
                sheet.Image.Text(small, labels[i], gun.Center.X - small.Measure(labels[i]) / 2, gun.Y + 12, Color.White);
            }
            sheet.Add("minimap_dot", 8, 8, Color.White);
            sheet.Add("minimap_triangle", 12, 12, Color.White);
            sheet.Add("minimap_blue_flag", 12, 12, new Color(40, 70, 220));
            sheet.Add("minimap_red_flag", 12, 12, new Color(220, 40, 40));
            sheet.Add("hud_flag_blue", 40, 40, new Color(40, 70, 220));
            sheet.Add("hud_flag_red", 40, 40, new Color(220, 40, 40));
            sheet.Add("hud_flag_dropped", 40, 40, new Color(230, 200, 40));
            sheet.Add("hud_flag_taken", 40, 40, new Color(120, 120, 120));
            sheet.Add("hud_score_blue", 96, 40, new Color(40, 70, 220, 200));
            sheet.Add("hud_score_red", 96, 40, new Color(220, 40, 40, 200));
            // The rank badge is drawn at (27, 20) from the head's corner, under the head.
            Rectangle head = sheet.Add("hud_dm_head", 64, 64, Color.Transparent);
            sheet.Image.Blob(new Rectangle(head.X, head.Y, 36, 40), new Color(240, 200, 150), 0.9f);
            sheet.Add("hud_dm_head_back", 40, 40, Color.White);
            for (int i = 1; i <= 9; i++)
            {
                Rectangle number = sheet.Add("hud_dm_head_" + i, 40, 40, Color.Transparent);
                sheet.Image.Text(font, i.ToString(), number.X + 11, number.Y, Color.Black);
            }
            sheet.Save(contentDir, "Hud/SpriteSheet");
        }

        static void BuildMainMenuSheet(string contentDir, Font font)
        {
            var sheet = new Sheet();
            string[] items = { "tutorial", "play_game", "settings", "credits", "quit_game" };
            string[] labels = { "Tutorial", "Play Game", "Settings", "Credits", "Quit Game" };
            for (int i = 0; i < items.Length; i++)
            {
                // Mainmenu shows "_selected" for an idle item and "_default" for the highlighted one.
                // Its places overlap (Credits 750..900, Quit Game 870..1020), so each label sits on
                // a box 112 wide in the middle of a transparent 150.
                Label(sheet, items[i] + "_selected", font, labels[i], new Color(30, 40, 70, 180), new Color(200, 200, 210));
                Label(sheet, items[i] + "_default", font, labels[i], new Color(240, 190, 40), Color.Black);
            }
            sheet.Save(contentDir, "MainMenu/SpriteSheet");
        }

        static void Label(Sheet sheet, string name, Font font, string text, Color box, Color color)
        {
            Rectangle r = sheet.Add(name, 150, 44, Color.Transparent);
            sheet.Image.Fill(new Rectangle(r.X + 19, r.Y, 112, 44), box);
            sheet.Image.Text(font, text, r.Center.X - font.Measure(text) / 2, r.Y + 22 - font.LineSpacing / 2, color);
        }

        static Color Hue(float h)
        {
            float r = MathHelper.Clamp(Math.Abs(h * 6 - 3) - 1, 0, 1);
            float g = MathHelper.Clamp(2 - Math.Abs(h * 6 - 2), 0, 1);
            float b = MathHelper.Clamp(2 - Math.Abs(h * 6 - 4), 0, 1);
            return new Color(r, g, b);
        }
    }
}
