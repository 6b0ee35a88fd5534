/*
 * Builds the placeholder model assets at content-build time out of axis-aligned boxes. Build
 * writes a one-row palette texture first, then a magenta fallback box, the weapon and item models,
 * and finally hands off to PlayerModel. Box and Add colour each box by pointing all of its
 * vertices' texture coordinates at the centre of one palette texel, so every box part shares one
 * shader and one texture. Model gathers parts into a ModelData, callers attach named locator
 * matrices and rigid-body spheres, and Write passes the result to ModelWriter. The palette is
 * written from the same Colors order that Add uses to compute coordinates, so the two must stay in
 * step.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace SolleviaContent
{
    /// <summary>
    /// Placeholder models built from boxes, coloured through a small palette texture. Weapons are
    /// modelled in the wrist bone's frame: grip at the origin, barrel along +Z, up along +Y.
    /// </summary>
    static class Models
    {
        /// <summary>
        /// Palette is both the material texture name for box parts and the asset name the palette
        /// image is written under in Build, so one constant keeps them in agreement.
        /// </summary>
        const string Shader = "Shaders/ModelShader";
        const string Palette = "Misc/palette";

        // Palette entries, one texel each.
        static readonly Color[] Colors =
        {
            new Color(255, 0, 255), new Color(45, 45, 50), new Color(110, 110, 120), new Color(120, 80, 45),
            new Color(230, 230, 230), new Color(210, 30, 30), new Color(240, 220, 60), new Color(60, 90, 200),
            new Color(130, 90, 230), new Color(150, 100, 60), new Color(110, 180, 255), new Color(240, 200, 160),
            new Color(90, 90, 95), new Color(200, 200, 210), new Color(230, 160, 40), new Color(30, 120, 40),
        };
        /// <summary>
        /// Each index is the entry's position in Colors and must stay below Colors.Length, since
        /// Add turns it straight into a U coordinate.
        /// </summary>
        internal const int Magenta = 0, Dark = 1, Grey = 2, Wood = 3, White = 4, Red = 5, Yellow = 6, Blue = 7,
            Purple = 8, Brown = 9, Glow = 10, Skin = 11, Trousers = 12, Shirt = 13, Orange = 14, Green = 15;

        public static void Build(string contentDir)
        {
            // The image is exactly Colors.Length texels wide, so CopyTo overwrites every white
            // fill texel.
            var palette = new Image(Colors.Length, 1, Color.White);
            Colors.CopyTo(palette.Pixels, 0);
            TextureWriter.Write(contentDir, Palette, palette);

            // Fallback model: a 2×2×2 magenta box standing on y = 0.
            Write(contentDir, "Misc/placeholder", Model(Box(Magenta, -1, 0, -1, 1, 2, 1)));
            BuildWeapons(contentDir);
            BuildItems(contentDir);
            PlayerModel.Build(contentDir);
        }

        static void BuildWeapons(string contentDir)
        {
            // Body from z = -0.3 to 1.6, a grey barrel continuing to z = 2.0, and a wooden grip
            // hanging below the origin.
            MeshPart gun = Box(Dark, -0.15f, -0.25f, -0.3f, 0.15f, 0.3f, 1.6f);
            Add(gun, Grey, -0.07f, 0.05f, 1.6f, 0.07f, 0.2f, 2.0f);
            Add(gun, Wood, -0.12f, -0.9f, -0.1f, 0.12f, -0.25f, 0.2f);
            Add(gun, Dark, -0.1f, -0.8f, 0.7f, 0.1f, -0.25f, 0.9f);
            // The second part repeats the body, barrel and grip but leaves out the dark box at z
            // 0.7–0.9; it becomes part 1 of the model.
            MeshPart leftGun = Box(Dark, -0.15f, -0.25f, -0.3f, 0.15f, 0.3f, 1.6f);
            Add(leftGun, Grey, -0.07f, 0.05f, 1.6f, 0.07f, 0.2f, 2.0f);
            Add(leftGun, Wood, -0.12f, -0.9f, -0.1f, 0.12f, -0.25f, 0.2f);
            ModelData mp5 = Model(gun, leftGun);
            // Both tips sit on the barrel's front face at z = 2.0, at y = 0.12 inside the barrel's
            // 0.05–0.2 height; each part has its own copy of the same geometry, so they share one
            // offset.
            mp5.Locators["WeaponTip"] = Matrix.CreateTranslation(0, 0.12f, 2.0f);
            mp5.Locators["LeftWeaponTip"] = Matrix.CreateTranslation(0, 0.12f, 2.0f);
            Write(contentDir, "Weapons/mp5", mp5);

            MeshPart shotgun = Box(Wood, -0.14f, -0.3f, -1.0f, 0.14f, 0.15f, 0.4f);
            Add(shotgun, Dark, -0.1f, -0.05f, 0.4f, 0.1f, 0.2f, 2.6f);
            Add(shotgun, Wood, -0.1f, -0.3f, 1.0f, 0.1f, -0.05f, 1.8f);
            Add(shotgun, Wood, -0.1f, -0.8f, -0.2f, 0.1f, -0.3f, 0.1f);
            ModelData shotgunModel = Model(shotgun);
            // The tip is the end of the dark barrel at z = 2.6, within its y range of -0.05 to
            // 0.2.
            shotgunModel.Locators["WeaponTip"] = Matrix.CreateTranslation(0, 0.08f, 2.6f);
            Write(contentDir, "Weapons/shotgun", shotgunModel);

            MeshPart rifle = Box(Purple, -0.2f, -0.3f, -0.8f, 0.2f, 0.35f, 1.2f);
            Add(rifle, Glow, -0.1f, -0.1f, 1.2f, 0.1f, 0.15f, 2.4f);
            Add(rifle, Dark, -0.1f, -0.8f, -0.1f, 0.1f, -0.3f, 0.2f);
            ModelData rifleModel = Model(rifle);
            // The tip is the far end of the glowing tube at z = 2.4.
            rifleModel.Locators["WeaponTip"] = Matrix.CreateTranslation(0, 0.02f, 2.4f);
            Write(contentDir, "Weapons/shock_rifle", rifleModel);

            // Held upright in the right hand; the sheath rests along the left forearm.
            MeshPart blade = Box(White, -0.03f, 0.4f, -0.12f, 0.03f, 3.4f, 0.08f);
            // Handle from y = -0.5 to 0.3, then a yellow guard slab from 0.3 to 0.4 where the
            // blade begins.
            Add(blade, Dark, -0.06f, -0.5f, -0.1f, 0.06f, 0.3f, 0.1f);
            Add(blade, Yellow, -0.25f, 0.3f, -0.25f, 0.25f, 0.4f, 0.25f);
            MeshPart sheath = Box(Dark, -0.08f, -0.15f, -2.6f, 0.08f, 0.15f, 0.6f);
            ModelData katana = Model(blade, sheath);
            // BladeBase and WeaponTip mark the blade's two ends, y = 0.4 and 3.4.
            katana.Locators["BladeBase"] = Matrix.CreateTranslation(0, 0.4f, 0);
            katana.Locators["WeaponTip"] = Matrix.CreateTranslation(0, 3.4f, 0);
            Write(contentDir, "Weapons/katana", katana);

            MeshPart launcher = Box(Green, -0.5f, -0.1f, -1.2f, 0.5f, 0.9f, 1.8f);
            Add(launcher, Dark, -0.1f, -0.7f, -0.1f, 0.1f, -0.1f, 0.2f);
            ModelData launcherModel = Model(launcher);
            for (int i = 0; i < 4; i++)
            {
                // Four dark plates in a 2×2 grid on the front face; for example i = 0 spans x
                // -0.45..-0.05, y -0.05..0.35, and i = 3 spans x 0.05..0.45, y 0.45..0.85.
                Add(launcher, Dark, (i % 2) * 0.5f - 0.45f, (i / 2) * 0.5f - 0.05f, 1.8f, (i % 2) * 0.5f - 0.05f, (i / 2) * 0.5f + 0.35f, 1.85f);
                // Each locator is its plate's centre, 0.05 in front of the plate's face;
                // RocketBarrel1 is at (-0.25, 0.15, 1.9) and RocketBarrel4 at (0.25, 0.65, 1.9).
                launcherModel.Locators["RocketBarrel" + (i + 1)] = Matrix.CreateTranslation((i % 2) * 0.5f - 0.25f, (i / 2) * 0.5f + 0.15f, 1.9f);
            }
            Write(contentDir, "Weapons/rocket_launcher", launcherModel);

            // Flies along +Y.
            MeshPart rocket = Box(Grey, -0.15f, -0.6f, -0.15f, 0.15f, 0.5f, 0.15f);
            // A red nose from y = 0.5 to 0.8, and a thin dark fin slab across the tail.
            Add(rocket, Red, -0.1f, 0.5f, -0.1f, 0.1f, 0.8f, 0.1f);
            Add(rocket, Dark, -0.3f, -0.6f, -0.03f, 0.3f, -0.3f, 0.03f);
            Write(contentDir, "Weapons/rocket", Model(rocket));

            // A bottle; its collision capsule (radius 1) runs between P1 and P4.
            MeshPart bottle = Box(Yellow, -0.5f, 0, -0.5f, 0.5f, 1.8f, 0.5f);
            // A narrower neck up to y = 2.5, then a thin white wick up to 2.9.
            Add(bottle, Yellow, -0.25f, 1.8f, -0.25f, 0.25f, 2.5f, 0.25f);
            Add(bottle, White, -0.05f, 2.5f, -0.05f, 0.05f, 2.9f, 0.05f);
            ModelData banana = Model(bottle);
            for (int i = 1; i <= 5; i++)
                banana.Locators["Fuse" + i] = Matrix.CreateTranslation(0.03f * i, 2.5f + 0.1f * i, 0);
            // Sphere centres at y = 1.0 and 1.6, each with radius 1.
            banana.RigidBodies["P1"] = new BoundingSphere(new Vector3(0, 1.0f, 0), 1);
            banana.RigidBodies["P4"] = new BoundingSphere(new Vector3(0, 1.6f, 0), 1);
            Write(contentDir, "Weapons/banana_cocktail", banana);

            MeshPart coconut = Box(Brown, -0.6f, 0, -0.6f, 0.6f, 1.2f, 0.6f);
            Add(coconut, Wood, -0.4f, 0.2f, -0.7f, 0.4f, 1.0f, 0.7f);
            ModelData coco = Model(coconut);
            // Centre is half of the 1.2 body height.
            coco.Locators["Centre"] = Matrix.CreateTranslation(0, 0.6f, 0);
            Write(contentDir, "Weapons/coco_flash", coco);

            // With 12 steps the sphere has 13 × 13 = 169 vertices and 12 × 12 × 2 = 288 triangles;
            // it gets its own effect and texture instead of the palette.
            MeshPart ball = Sphere(0.8f, 12);
            ball.Material = new Material { Effect = "Shaders/ShockBall", Texture = "Textures/shock_glow" };
            Write(contentDir, "Weapons/shock_ball", Model(ball));

            // Both are drawn in the neck bone's frame: x up the neck, y backwards, z to the right.
            MeshPart helmet = Box(Green, 0.75f, -0.6f, -0.6f, 1.35f, 0.6f, 0.6f);
            // A thin slab at the helmet's base (x 0.75–0.85) that reaches 0.15 past the front face
            // toward -y, which is forward in this frame.
            Add(helmet, Green, 0.75f, -0.75f, -0.45f, 0.85f, -0.6f, 0.45f);
            Write(contentDir, "Characters/helmet", Model(helmet));
            // The cigar runs from y = 0 forward to -0.5, with an orange tip out to -0.55.
            MeshPart cigar = Box(Brown, -0.05f, -0.5f, -0.05f, 0.05f, 0, 0.05f);
            Add(cigar, Orange, -0.05f, -0.55f, -0.05f, 0.05f, -0.5f, 0.05f);
            Write(contentDir, "Characters/cigar", Model(cigar));

            // Part 0 the pole, part 1 the cloth: it waves in z, hanging from the pole along +x.
            MeshPart pole = Box(Grey, -0.12f, 0, -0.12f, 0.12f, 7.5f, 0.12f);
            // The cloth is not built through Box, so it gets its own material and texture
            // coordinates further down.
            MeshPart cloth = new MeshPart();
            for (int i = 0; i < 8; i++)
            {
                // Eight strips 0.4 wide together cover x 0..3.2 and y 4.8..7.2.
                ModelWriter.AddBox(cloth, new Vector3(i * 0.4f, 4.8f, -0.03f), new Vector3((i + 1) * 0.4f, 7.2f, 0.03f));
                // Only the vertices just added are remapped, which relies on each AddBox call
                // appending exactly 24 vertices.
                for (int v = cloth.Vertices.Count - 24; v < cloth.Vertices.Count; v++)
                {
                    var vertex = cloth.Vertices[v];
                    // U runs 0..1 across all eight strips and V runs from 0 at the top edge to 1
                    // at the bottom; a vertex at (1.2, 4.8) gets (0.375, 1).
                    vertex.TextureCoordinate = new Vector2(vertex.Position.X / 3.2f, (7.2f - vertex.Position.Y) / 2.4f);
                    cloth.Vertices[v] = vertex;
                }
            }
            cloth.Material = new Material { Effect = Shader, Texture = "GameModes/blue_flag" };
            Write(contentDir, "GameModes/flag", Model(pole, cloth));
        }

        static void BuildItems(string contentDir)
        {
            string[] packs = { "small", "medium", "big" };
            for (int i = 0; i < packs.Length; i++)
            {
                // s is 0.6, 0.9 and 1.2 for small, medium and big, giving box heights of 0.72,
                // 1.08 and 1.44.
                float s = 0.6f + 0.3f * i;
                MeshPart pack = Box(White, -s, 0, -s, s, s * 1.2f, s);
                // Two crossing red bars, 0.05·s thick, form a plus on the lid.
                Add(pack, Red, -s * 0.7f, s * 1.2f, -s * 0.2f, s * 0.7f, s * 1.25f, s * 0.2f);
                Add(pack, Red, -s * 0.2f, s * 1.2f, -s * 0.7f, s * 0.2f, s * 1.25f, s * 0.7f);
                // This produces names such as "Items/small_health_pack".
                Write(contentDir, "Items/" + packs[i] + "_health_pack", Model(pack));
            }
            // A fixed size larger than the big pack, with the same red cross on top.
            MeshPart mega = Box(Yellow, -1.2f, 0, -1.2f, 1.2f, 1.6f, 1.2f);
            Add(mega, Red, -0.9f, 1.6f, -0.25f, 0.9f, 1.65f, 0.25f);
            Add(mega, Red, -0.25f, 1.6f, -0.9f, 0.25f, 1.65f, 0.9f);
            Write(contentDir, "Items/mega_health_pack", Model(mega));

            MeshPart vest = Box(Blue, -1.0f, 0, -0.4f, 1.0f, 2.2f, 0.4f);
            // Two shoulder blocks, at x -1..-0.5 and 0.5..1, stand on top of the body.
            Add(vest, Blue, -1.0f, 2.2f, -0.4f, -0.5f, 2.6f, 0.4f);
            Add(vest, Blue, 0.5f, 2.2f, -0.4f, 1.0f, 2.6f, 0.4f);
            Write(contentDir, "Items/armored_vest", Model(vest));
            MeshPart repair = Box(Blue, -0.6f, 0, -0.6f, 0.6f, 0.8f, 0.6f);
            Add(repair, Grey, -0.2f, 0.8f, -0.2f, 0.2f, 1.2f, 0.2f);
            Write(contentDir, "Items/armor_repair", Model(repair));
        }

        /// <summary>
        /// Parts keep their argument order, which is their part index; the flag relies on the pole
        /// being 0 and the cloth 1. Locators and rigid bodies are filled in by the caller
        /// afterwards.
        /// </summary>
        public static ModelData Model(params MeshPart[] parts)
        {
            var model = new ModelData();
            model.Parts.AddRange(parts);
            return model;
        }

        public static void Write(string contentDir, string assetName, ModelData model)
        {
            ModelWriter.Write(contentDir, assetName, model);
        }

        /// <summary>A new ModelShader part holding one box of a palette colour.</summary>
        public static MeshPart Box(int color, float x0, float y0, float z0, float x1, float y1, float z1)
        {
            // Every Box part carries the shared shader and palette texture, so only the texture
            // coordinates set by Add decide its colour.
            var part = new MeshPart();
            part.Material = new Material { Effect = Shader, Texture = Palette };
            Add(part, color, x0, y0, z0, x1, y1, z1);
            return part;
        }

        public static void Add(MeshPart part, int color, float x0, float y0, float z0, float x1, float y1, float z1, byte bone = 0)
        {
            // Recording the vertex count first restricts recolouring to this box's vertices, so
            // boxes already in the part keep their colours.
            int first = part.Vertices.Count;
            ModelWriter.AddBox(part, new Vector3(x0, y0, z0), new Vector3(x1, y1, z1), Matrix.Identity, bone);
            for (int i = first; i < part.Vertices.Count; i++)
            {
                var vertex = part.Vertices[i];
                // U points at the centre of the colour's texel, so linear filtering blends in no
                // neighbour; Red = 5 gives 5.5 / 16 = 0.34375, and V = 0.5 is the middle of the
                // one-texel row.
                vertex.TextureCoordinate = new Vector2((color + 0.5f) / Colors.Length, 0.5f);
                part.Vertices[i] = vertex;
            }
        }

        /// <summary>A UV sphere around the origin, its texture wrapped once around.</summary>
        static MeshPart Sphere(float radius, int steps)
        {
            var part = new MeshPart();
            for (int j = 0; j <= steps; j++)
                for (int i = 0; i <= steps; i++)
                {
                    // theta runs from the +Y pole (0) to the -Y pole (π) and phi goes once around;
                    // the unit vector n serves as the normal and, scaled, as the position.
                    double theta = Math.PI * j / steps, phi = 2 * Math.PI * i / steps;
                    var n = new Vector3((float)(Math.Sin(theta) * Math.Cos(phi)), (float)Math.Cos(theta), (float)(Math.Sin(theta) * Math.Sin(phi)));
                    // The column i = steps repeats the position of i = 0 but with U = 1, so the
                    // texture wraps once without a seam.
                    part.Vertices.Add(new Microsoft.Xna.Framework.Graphics.VertexPositionNormalTexture(n * radius, n, new Vector2((float)i / steps, (float)j / steps)));
                }
            for (int j = 0; j < steps; j++)
                for (int i = 0; i < steps; i++)
                {
                    // a is vertex (j, i) and b is the one below it in the next ring (rows are
                    // steps + 1 wide); the quad becomes two triangles. ushort indices limit (steps
                    // + 1)² to 65536.
                    ushort a = (ushort)(j * (steps + 1) + i), b = (ushort)(a + steps + 1);
                    part.Indices.AddRange(new ushort[] { a, b, (ushort)(a + 1), b, (ushort)(b + 1), (ushort)(a + 1) });
                }
            return part;
        }
    }
}
