/*
 * Checks that the built content loads and works on a real graphics device. Each test hands
 * TestGame.Run a delegate that receives the running game and loads assets through game.Content.
 * The name tables below feed the load test. A second test applies every technique of several
 * effects and draws once with each. A third loads the player model and steps an AnimationPlayer to
 * check bone transforms. ContentManager.Load throws on a missing asset, so most loads need no
 * assert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Sollevia;
using Xunit;

namespace Sollevia.Tests
{
    /// <summary>
    /// The built content loads through the game's ContentManager on its graphics device.
    /// </summary>
    public class ContentTests
    {
        /// <summary>
        /// Effect names without their folder; LoadEveryAsset prepends Shaders/ when loading them.
        /// </summary>
        static readonly string[] Effects = { "ModelShader", "ShockBall", "GaussianBlur", "BloomCombine", "ToonEffect", "ParticleEffect", "BillboardShader" };
        /// <summary>
        /// Font names, loaded under Fonts/.
        /// </summary>
        static readonly string[] Fonts = { "DebugText", "MenuFont", "ImpactBig", "ImpactMedium" };
        /// <summary>
        /// Texture paths relative to the content root. Numbered series such as the blood decals and
        /// fuse frames are not listed here; the loop in LoadEveryAsset generates them.
        /// </summary>
        static readonly string[] Textures =
        {
            "MainMenu/background", "Hud/fog_of_war", "Thumbnails/locked", "Thumbnails/no_preview", "GameModes/blue_flag",
            "GameModes/red_flag", "Blocks/Desert/wall_white", "Blocks/Jungle/clay_jungle", "Decals/bullet_hole",
            "Decals/leftfootprint", "Decals/rightfootprint", "Decals/rocket_impact", "Decals/banana_impact_1",
            "Decals/banana_impact_2", "Decals/ball_impact", "Textures/banana_splat", "Textures/blur", "Textures/blurstar",
            "Textures/cresty", "Textures/debris", "Textures/katana_trace", "Textures/muzzleflash1", "Textures/muzzleflash2",
            "Textures/muzzleflash3", "Textures/muzzlefrontflash1", "Textures/muzzlefrontflash2", "Textures/pang",
            "Textures/ring", "Textures/rocket_bright", "Textures/shock_beam_centre", "Textures/shock_beam_particles",
            "Textures/shock_glow", "Textures/smoke_trail", "Textures/spikeystar", "Textures/toon_impact",
            "Textures/toon_impact_smoke", "Textures/toonpuff", "Textures/tracer_bullet", "Textures/tracer_smoke",
        };
        /// <summary>
        /// Loaded as SolleviaModel, and every part of each model must carry an effect.
        /// </summary>
        static readonly string[] Models =
        {
            "Misc/placeholder", "Weapons/mp5", "Weapons/shotgun", "Weapons/shock_rifle", "Weapons/katana",
            "Weapons/rocket_launcher", "Weapons/rocket", "Weapons/banana_cocktail", "Weapons/coco_flash",
            "Weapons/shock_ball", "Characters/helmet", "Characters/cigar", "GameModes/flag", "Characters/player",
            "Items/small_health_pack", "Items/medium_health_pack", "Items/big_health_pack", "Items/mega_health_pack",
            "Items/armored_vest", "Items/armor_repair",
        };

        [Fact]
        public void EveryAssetTheCodeLoadsIsBuilt()
        {
            TestGame.Run(game => LoadEveryAsset(game.Content));
        }

        /// <summary>
        /// An asset that fails to load throws out of Load and fails the test. Asserts are added
        /// only where a loaded asset could still be unusable.
        /// </summary>
        static void LoadEveryAsset(ContentManager content)
        {
            foreach (string name in Effects)
                content.Load<Effect>("Shaders/" + name);
            // Each font must also have a default character that is not null.
            foreach (string name in Fonts)
                Assert.NotNull(content.Load<SpriteFont>("Fonts/" + name).DefaultCharacter);
            foreach (string name in Textures)
                content.Load<Texture2D>(name);
            // Ground-blood decals run 1 to 5, while blood splats and fuse frames run 1 to 4, so
            // the inner branch skips i = 5. For example, ground_blood_big_5 loads but fuse5 is
            // never requested.
            for (int i = 1; i <= 5; i++)
            {
                content.Load<Texture2D>("Decals/ground_blood_big_" + i);
                content.Load<Texture2D>("Decals/ground_blood_small_" + i);
                if (i <= 4)
                {
                    content.Load<Texture2D>("Textures/blood_splat_" + i);
                    content.Load<Texture2D>("Textures/fuse" + i);
                }
            }
            // Assert.All passes for a model with no parts; for any other model, every part's
            // Effect must be set.
            foreach (string name in Models)
                Assert.All(content.Load<SolleviaModel>(name).ModelParts, part => Assert.NotNull(part.Effect));
            // The quit button's source rectangle must be 150 by 44. Only Size is compared, so its
            // position in the sheet is free to change.
            Assert.Equal(new Rectangle(0, 0, 150, 44).Size, content.Load<SpriteSheet>("MainMenu/SpriteSheet").SourceRectangle("quit_game_default").Size);
            // These two sheets are checked only by loading them and looking a name up without an
            // exception; nothing is asserted.
            content.Load<SpriteSheet>("Gui/SpriteSheet").SourceRectangle("xboxControllerButtonB");
            content.Load<SpriteSheet>("Hud/SpriteSheet").SourceRectangle("hud_dm_head_9");
            // Every map in the list needs a Desert thumbnail named after the map.
            foreach (MapInfo map in content.Load<List<MapInfo>>("Maps/MapList"))
                content.Load<Texture2D>("Thumbnails/Desert/" + map.MapName);

            // Util.LoadShaderParams looks each field up by name; a missing one would alias parameter 0.
            Effect model = content.Load<Effect>("Shaders/ModelShader");
            // Every public field of ModelShaderParams must name a parameter of the effect. The
            // Parameters indexer yields null for an unknown name, which the assert catches.
            foreach (FieldInfo field in typeof(ModelShaderParams).GetFields())
                Assert.NotNull(model.Parameters[field.Name]);
            // The same check for ShockBallParams against the ShockBall effect. Repeated loads of
            // the same asset come from the content manager's cache.
            foreach (FieldInfo field in typeof(ShockBallParams).GetFields())
                Assert.NotNull(content.Load<Effect>("Shaders/ShockBall").Parameters[field.Name]);
            // Techniques looked up by name must exist; the Techniques indexer yields null
            // otherwise.
            Assert.NotNull(content.Load<Effect>("Shaders/ParticleEffect").Techniques["PerpendicularParticles"]);
            Assert.NotNull(model.Techniques["DrawPlayerWithShadowMap"]);
        }

        /// <summary>The GLSL is compiled and linked on first draw, so each technique draws once.</summary>
        [Fact]
        public void EveryShaderCompilesAndLinks()
        {
            TestGame.Run(game => DrawEveryTechnique(game.Content, game.GraphicsDevice));
        }

        static void DrawEveryTechnique(ContentManager content, GraphicsDevice device)
        {
            // Three default vertices all sit at the origin and form a degenerate triangle, so
            // nothing covers the screen. The draw call still runs the applied pass.
            var triangle = new VertexPositionColorTexture[3];
            foreach (string name in new[] { "ModelShader", "ShockBall", "ParticleEffect", "BillboardShader" })
                foreach (EffectTechnique technique in content.Load<Effect>("Shaders/" + name).Techniques)
                {
                    // Only the first pass of each technique is applied and drawn.
                    technique.Passes[0].Apply();
                    device.DrawUserPrimitives(PrimitiveType.TriangleList, triangle, 0, 1);
                }
            // The postprocessing effects have only pixel shaders, run inside SpriteBatch.
            var sprites = new SpriteBatch(device);
            foreach (string name in new[] { "GaussianBlur", "BloomCombine", "ToonEffect" })
            {
                // Immediate mode sets SpriteBatch's own state at Begin and draws at each Draw
                // call. The pass applied on the next line is therefore still in place for the
                // sprite.
                sprites.Begin(SpriteSortMode.Immediate, BlendState.Opaque);
                content.Load<Effect>("Shaders/" + name).CurrentTechnique.Passes[0].Apply();
                // Any texture serves as input here; this one is also covered by the load test.
                sprites.Draw(content.Load<Texture2D>("Textures/blur"), Vector2.Zero, Color.White);
                sprites.End();
            }
        }

        [Fact]
        public void PlayerModelPlaysAClip()
        {
            // The model is assigned inside the delegate, so the rest of the test runs after
            // TestGame.Run returns, using only the loaded model.
            SolleviaModel model = null;
            TestGame.Run(game => model = game.Content.Load<SolleviaModel>("Characters/player"));
            // Clip names are the AnimationID names for values 0 to Count−1, in order. Each clip's
            // index therefore equals its AnimationID value, which PlayClip below relies on.
            string[] names = Enumerable.Range(0, (int)PlayerAnimationComponent.AnimationID.Count)
                .Select(i => ((PlayerAnimationComponent.AnimationID)i).ToString()).ToArray();
            AnimationPlayer player = new AnimationPlayer(model, names);
            player.PlayClip((int)PlayerAnimationComponent.AnimationID.Run, AnimationStartBehaviour.StartInstantly, AnimationEndBehaviour.Loop);
            // Advances the looping run clip by 0.2 seconds, the moment the comment below calls a
            // quarter into the run.
            player.Update(TimeSpan.FromSeconds(0.2));

            int foot = model.GetBoneIndexFromName("cheville_gauche");
            Matrix[] world = player.WorldTransforms;
            Matrix[] skin = player.SkinTransforms;
            // A quarter into the run the left leg has swung forwards, off its bind pose.
            Assert.True(world[foot].Translation.Z > 0.5f);
            // The head's skin transform must keep a zero translation, equal within a distance of
            // 0.001.
            Assert.Equal(Matrix.Identity.Translation, skin[model.GetBoneIndexFromName("tete")].Translation, new Vector3Comparer());
        }

        /// <summary>
        /// Compares vectors by distance under 0.001. GetHashCode returns 0 for every vector, so
        /// near-equal vectors never land in different hash buckets.
        /// </summary>
        class Vector3Comparer : IEqualityComparer<Vector3>
        {
            public bool Equals(Vector3 a, Vector3 b) { return Vector3.Distance(a, b) < 0.001f; }
            public int GetHashCode(Vector3 v) { return 0; }
        }
    }
}
