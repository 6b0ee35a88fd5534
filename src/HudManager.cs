using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Audio;

namespace Sollevia
{
    /// <summary>
    /// The HUD manager is a component which keeps track of the in-game
    /// HUD elements, which are the radar widget, the health bar, the
    /// ammo indicators and the like.
    /// </summary>
    public class HudManager : ComponentBase<HudManager>
    {
        #region Constants
        static readonly TimeSpan DeathMessageTime = TimeSpan.FromSeconds(5);
        static readonly TimeSpan TextMessageTime = TimeSpan.FromSeconds(5);

        public const float FogOfWarDistance = 50.0f;
        #endregion


        #region Sprite Rectangles
        public Rectangle healthBorders;
        public Rectangle healthYellow;
        public Rectangle healthRed;
        public Rectangle healthIcon; 
        public Rectangle armorIcon;
        
        Rectangle panelCorner;
        Rectangle panelCentre;
        Rectangle ammoBarBorder;
        Rectangle ammoBarCentre;

        Rectangle minimapDot;
        Rectangle minimapTriangle;
        Rectangle minimapBlueFlag;
        Rectangle minimapRedFlag;

        Dictionary<Type, Rectangle> weaponIcons = new Dictionary<Type, Rectangle>();
        Dictionary<int, Rectangle> deathIcons = new Dictionary<int, Rectangle>();
        #endregion
        #region Properties
        /// <summary>
        /// Gets the weapon icons.
        /// </summary>
        public Dictionary<Type, Rectangle> WeaponIcons
        {
            get { return weaponIcons; }
        }


        /// <summary>
        /// Gets the current sprite sheet.
        /// </summary>
        public SpriteSheet SpriteSheet
        {
            get { return spriteSheet; }
        }


        /// <summary>
        /// Gets the current HUD big font.
        /// </summary>
        public SpriteFont HudBigFont
        {
            get { return hudBigFont; }
        }


        /// <summary>
        /// Gets the current HUD medium font.
        /// </summary>
        public SpriteFont HudMediumFont
        {
            get { return hudMediumFont; }
        }


        /// <summary>
        /// Gets the current HUD small font.
        /// </summary>
        public SpriteFont HudSmallFont
        {
            get { return hudSmallFont; }
        }
        #endregion


        #region Initialization
        public HudManager()
        {
            loadingName = "HUD";
        }
        #endregion


        #region Graphics Content
        SpriteBatch spriteBatch;
        SpriteFont hudBigFont;
        SpriteFont hudMediumFont;
        SpriteFont hudSmallFont;
        SpriteSheet spriteSheet;


        /// <summary>
        /// Loads graphics content for the HUD manager.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            spriteBatch = new SpriteBatch(Game.Instance.GraphicsDevice);
            basicEffect = new BasicEffect(Game.Instance.GraphicsDevice);
            basicEffect.VertexColorEnabled = true;
            hudBigFont = Game.Instance.Content.Load<SpriteFont>(@"Fonts/ImpactBig");
            hudMediumFont = Game.Instance.Content.Load<SpriteFont>(@"Fonts/ImpactMedium");
            hudSmallFont = Game.Instance.Content.Load<SpriteFont>(@"Fonts/MenuFont");
            spriteSheet = Game.Instance.Content.Load<SpriteSheet>(@"Hud/SpriteSheet");

            healthBorders = spriteSheet.SourceRectangle("hud_health_borders");
            healthYellow = spriteSheet.SourceRectangle("hud_health_yellow");
            healthRed = spriteSheet.SourceRectangle("hud_health_red");
            healthIcon = spriteSheet.SourceRectangle("hud_health");
            armorIcon = spriteSheet.SourceRectangle("hud_armor");

            panelCorner = spriteSheet.SourceRectangle("hud_gunselection_corner");
            panelCentre = spriteSheet.SourceRectangle("hud_gunselection_yellow");
            ammoBarBorder = spriteSheet.SourceRectangle("hud_gunselection_miniammo_border");
            ammoBarCentre = spriteSheet.SourceRectangle("hud_gunselection_miniammo_center");

            weaponIcons[typeof(Katana)] = spriteSheet.SourceRectangle("hud_gunselection_katana");
            weaponIcons[typeof(MachineGun)] = spriteSheet.SourceRectangle("hud_gunselection_machinegun");
            weaponIcons[typeof(Shotgun)] = spriteSheet.SourceRectangle("hud_gunselection_shotgun");
            weaponIcons[typeof(BananaCocktail)] = spriteSheet.SourceRectangle("hud_gunselection_banana");
            weaponIcons[typeof(RocketLauncher)] = spriteSheet.SourceRectangle("hud_gunselection_rocket");
            weaponIcons[typeof(ShockRifle)] = spriteSheet.SourceRectangle("hud_gunselection_shockrifle");
            weaponIcons[typeof(CocoFlash)] = spriteSheet.SourceRectangle("hud_gunselection_cocoflash");

            // Maps damage type numbers to kill-feed icons by reusing the weapon icons loaded
            // above, so these must be set after weaponIcons.
            deathIcons[(int)DamageType.Katana] = weaponIcons[typeof(Katana)];
            deathIcons[(int)DamageType.MachineGun] = weaponIcons[typeof(MachineGun)];
            deathIcons[(int)DamageType.Shotgun] = weaponIcons[typeof(Shotgun)];
            deathIcons[(int)DamageType.BananaCocktail] = weaponIcons[typeof(BananaCocktail)];
            deathIcons[(int)DamageType.RocketLauncher] = weaponIcons[typeof(RocketLauncher)];
            deathIcons[(int)DamageType.ShockRifle] = weaponIcons[typeof(ShockRifle)];
            deathIcons[(int)DamageType.ShockBall] = weaponIcons[typeof(ShockRifle)];
            deathIcons[(int)DamageType.ShockCombo] = weaponIcons[typeof(ShockRifle)];

            minimapDot = spriteSheet.SourceRectangle("minimap_dot");
            minimapTriangle = spriteSheet.SourceRectangle("minimap_triangle");

            minimapBlueFlag = spriteSheet.SourceRectangle("minimap_blue_flag");
            minimapRedFlag = spriteSheet.SourceRectangle("minimap_red_flag");

            fogOfWarTexture = Game.Instance.Content.Load<Texture2D>(@"Hud/fog_of_war");

            // 256x256 texture for the top-down height map. It is stretched into minimapRectangle
            // when drawn.
            minimapRenderTarget = new RenderTarget2D(Game.Instance.GraphicsDevice, 256, 256,
                false, SurfaceFormat.Color, DepthFormat.Depth24);
        }


        public override IEnumerable<float> OnLoadLevel(ProgressReport progressReport)
        {
            // Progress values 0 and 1 mark the start and end of loading. All the work runs between
            // these two yields.
            yield return 0;

            // Load the current minimap texture. If none is found, we simply use null which is fine
            // because it's checked for in the Draw method
            if (Game.Instance.MapName != "tutorial")
            {
                try
                {
                    minimapTexture = Game.Instance.Content.Load<Texture2D>(string.Format("Thumbnails/{0}/{1}",
                        Game.Instance.Theme, Game.Instance.MapName));
                }
                catch (ContentLoadException)
                {
                    minimapTexture = null;
                }

                Rectangle titleSafeArea = Game.Instance.TitleSafeArea;
                // Aspect ratio of the grid, used to shrink the shorter side of the minimap. For a
                // 30x20 grid it is 1.5: the largest side is 300, capped to 250, so the minimap is
                // 250x166.
                float gridAspect = (float)Grid.Instance.Width / (float)Grid.Instance.Height;
                int largestSide = Math.Max(Grid.Instance.Width, Grid.Instance.Height);
                // Each grid square spans 10 world units, the same factor used in
                // CreateMinimapTexture and minimapScale.
                largestSide *= 10;
                largestSide = Math.Min(largestSide, 250);
                int width = largestSide, height = largestSide;

                if (gridAspect > 1.0f)
                {
                    height = (int)(width / gridAspect);
                }
                else
                {
                    width = (int)(height * gridAspect);
                }

                // Converts world units into minimap pixels. In the 30x20 example this is 250 / 300
                // ≈ 0.833. The X axis is used for the height as well, which is only right because
                // width and height keep the grid's aspect ratio.
                minimapScale = width / (Grid.Instance.Width * Grid.SectionSize);
                // Anchors the minimap to the top-right corner of the title-safe area. On the
                // tutorial map none of this runs, so minimapRectangle and minimapScale keep their
                // earlier values.
                minimapRectangle = new Rectangle(titleSafeArea.Right - width, titleSafeArea.Top, width, height);
            }




            yield return 1;
        }


        public override void OnUnloadLevel()
        {
            deathMessages.Clear();
            textMessages.Clear();
        }
        #endregion
        

        #region Minimap Render Target
        RenderTarget2D minimapRenderTarget;
        Texture2D fogOfWarTexture;
        Texture2D minimapTexture;
        Rectangle minimapRectangle;
        float minimapScale;


        /// <summary>
        /// Creates the minimap texture from scratch.
        /// </summary>
        public void CreateMinimapTexture()
        {
            GraphicsDevice graphicsDevice = Game.Instance.GraphicsDevice;
            Camera camera = new Camera(CameraManager.Instance.DefaultViewPort, false);
            float minimapWidth = Grid.Instance.Width * Grid.SectionSize;
            float minimapHeight = Grid.Instance.Height * Grid.SectionSize;

            // Setup a camera that's looking down onto the grid entirely
            Vector3 cameraPosition = new Vector3(minimapWidth / 2, 0, minimapHeight / 2);
            // Starts at 1, so maxLevel is never zero even on a completely flat grid.
            float maxLevel = 1.0f;
            foreach (GridSquare square in Grid.Instance.Squares)
            {
                maxLevel = Math.Max(maxLevel, square.Levels.MaxLevel);
            }

            Vector3 cameraTarget = cameraPosition + Vector3.UnitY * 100;
            // The eye sits 100 units above the grid centre and looks straight down. Using -Z as
            // the up vector puts world -Z at the top of the render target, which matches
            // GetMinimapPosition mapping Z to screen Y.
            Matrix view = Matrix.CreateLookAt(cameraTarget, cameraPosition, -Vector3.UnitZ);
            // The orthographic volume covers the whole grid in X and Z. A depth range of 0..200
            // around an eye at height 100 includes geometry from 100 units above the grid down to
            // 100 units below it.
            Matrix projection = Matrix.CreateOrthographic(minimapWidth, minimapHeight, 0.0f, 200.0f);
            camera.SetViewProjectionMatrices(view, projection);

            // Create the height map in a render target
            graphicsDevice.SetRenderTarget(minimapRenderTarget);
            graphicsDevice.Clear(Color.White);

            BlockManager.Instance.DrawMinimap(camera, maxLevel);

            // Sets the back buffer as the render target again. Without this, later drawing would
            // keep going into the minimap texture.
            graphicsDevice.SetRenderTarget(null);
        }
        #endregion


        #region Drawing
        /// <summary>
        /// Draws the in-game HUD.
        /// </summary>
        public void Draw2D()
        {
            DrawScreenSplit();

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
            DrawTimeLeft();
            DrawDeathMessages();
            DrawTextMessages();
            GameMode.Instance.DrawGameModeHudElements(spriteBatch);
            spriteBatch.End();
            Util.ResetSpriteBatchRenderStates();
        }


        /// <summary>
        /// Draws the 3D elements of the HUD.
        /// </summary>
        /// <param name="camera">Camera to use for drawing.</param>
        /// <param name="player">Local player to look at.</param>
        public void Draw3D(Camera camera, Player player)
        {
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
            PlayerHudComponent playerHudComponent = player.GetComponent<PlayerHudComponent>();
            if (playerHudComponent != null)
            {
                playerHudComponent.DrawHud(camera, spriteBatch);
            }
            GameMode.Instance.DrawGameModeHudElements(camera, player, spriteBatch);
            spriteBatch.End();

            // Draw the minimap last so that no sprites are drawn over it. This avoids
            // status symbols being visible over the minimap and ruining the fog of war illusion.
            DrawMinimap(camera, player);

            Util.ResetSpriteBatchRenderStates();
        }


        /// <summary>
        /// Draws the seperator for split screen.
        /// </summary>
        public void DrawScreenSplit()
        {
            int numSplitScreen = CameraManager.Instance.NumSplitScreen;
            // A single screen needs no dividers.
            if (numSplitScreen == 1) return;

            int width, height;
            width = Game.Instance.GraphicsDevice.Viewport.Width;
            height = Game.Instance.GraphicsDevice.Viewport.Height;

            // Use vertex primitives because we want thick lines and we don't want
            // to deal with rotating sprites, we're lazy :D
            int stripCount;
            if (numSplitScreen == 2)
            {
                // With two players the screen splits into left and right halves, so one vertical
                // line is drawn.
                vertices[0].Position = new Vector3(width / 2, 0, 0);
                vertices[0].Color = Color.Black;
                vertices[1].Position = new Vector3(width / 2, height, 0);
                vertices[1].Color = Color.Black;
                stripCount = 1;
            }
            else if (numSplitScreen == 3)
            {
                // With three players the vertical line only runs down the top half. The bottom
                // half holds a single full-width view.
                vertices[0].Position = new Vector3(width / 2, 0, 0);
                vertices[0].Color = Color.Black;
                vertices[1].Position = new Vector3(width / 2, height / 2, 0);
                vertices[1].Color = Color.Black;

                vertices[2].Position = new Vector3(0, height / 2, 0);
                vertices[2].Color = Color.Black;
                vertices[3].Position = new Vector3(width, height / 2, 0);
                vertices[3].Color = Color.Black;
                stripCount = 2;
            }
            else
            {
                vertices[0].Position = new Vector3(width / 2, 0, 0);
                vertices[0].Color = Color.Black;
                vertices[1].Position = new Vector3(width / 2, height, 0);
                vertices[1].Color = Color.Black;
                vertices[2].Position = new Vector3(0, height / 2, 0);
                vertices[2].Color = Color.Black;
                vertices[3].Position = new Vector3(width, height / 2, 0);
                vertices[3].Color = Color.Black;

                stripCount = 2;
            }

            basicEffect.View = Matrix.Identity;
            // Maps pixel coordinates to clip space with Y pointing down, the same layout
            // SpriteBatch uses.
            basicEffect.Projection = Matrix.CreateOrthographicOffCenter(0, width, height, 0, -1, 1);
            basicEffect.CurrentTechnique.Passes[0].Apply();
            // The count passed here is the number of lines, and each line uses two vertices from
            // the 4-element array.
            Game.Instance.GraphicsDevice.DrawUserPrimitives(PrimitiveType.LineList, vertices, 0, stripCount);
        }


        /// <summary>
        /// Draws a nice panel within a rectangle.
        /// </summary>
        /// <param name="rectangle">Rectangle to fit the frame in.</param>
        public void DrawPanel(Rectangle rectangle)
        {
            // Moves every corner 3 px up and to the left. For the flipped corners this assumes the
            // corner sprite is about 6 px wide.
            Vector2 offset = new Vector2(-3, -3);
            Vector2 topLeft = new Vector2(rectangle.Left, rectangle.Top) + offset;
            Vector2 topRight = new Vector2(rectangle.Right, rectangle.Top) + offset;
            Vector2 bottomLeft = new Vector2(rectangle.Left, rectangle.Bottom) + offset;
            Vector2 bottomRight = new Vector2(rectangle.Right, rectangle.Bottom) + offset;

            // Draw the corners of the panel
            spriteBatch.Draw(spriteSheet.Texture, topLeft, panelCorner, Color.White);
            spriteBatch.Draw(spriteSheet.Texture, topRight, panelCorner, Color.White,
                0.0f, Vector2.Zero, 1.0f, SpriteEffects.FlipHorizontally, 0.0f);
            spriteBatch.Draw(spriteSheet.Texture, bottomLeft, panelCorner, Color.White,
                0.0f, Vector2.Zero, 1.0f, SpriteEffects.FlipVertically, 0.0f);
            spriteBatch.Draw(spriteSheet.Texture, bottomRight, panelCorner, Color.White,
                0.0f, Vector2.Zero, 1.0f,
                SpriteEffects.FlipHorizontally | SpriteEffects.FlipVertically, 0.0f);

            // And the centre fill
            spriteBatch.Draw(spriteSheet.Texture, rectangle, panelCentre, Color.White);
        }


        /// <summary>
        /// Draws the ammo bar for weapons.
        /// </summary>
        /// <param name="position">Position of bar.</param>
        /// <param name="fraction">Fraction of bar to fill.</param>
        public void DrawAmmoBar(Point position, float fraction)
        {
            Rectangle outer = new Rectangle(position.X, position.Y, ammoBarBorder.Width, ammoBarBorder.Height);

            Rectangle inner = outer;
            // Fills from the bottom: fraction 0.5 on a 40 px bar gives a 20 px fill moved down 20
            // px. The fraction is not clamped, so values outside 0..1 draw outside the border.
            inner.Height = (int)(fraction * outer.Height);
            inner.Y += (outer.Height - inner.Height);

            // Note that we only draw the bottom portion of the ammo bar centre rectangle,
            // because the border is the full height, and we don't have to do anything
            // to the border, since the texture itself is shaped like a bar.
            spriteBatch.Draw(spriteSheet.Texture, inner, ammoBarCentre, Color.White);
            spriteBatch.Draw(spriteSheet.Texture, outer, ammoBarBorder, Color.White);
        }
        #endregion


        #region Updating
        /// <summary>
        /// Updates the in-game HUD.
        /// </summary>
        /// <param name="elapsedTime">The elapsed time since the last frame.</param>
        public override void Update(TimeSpan elapsedTime)
        {
            // Cycle death messages
            for (int i = 0; i < deathMessages.Count; ++i)
            {
                // DeathMessage is copied out, updated and written back, which suggests a struct.
                // Changing the copy alone would not update the list.
                DeathMessage deathMessage = deathMessages[i];
                deathMessage.Time += elapsedTime;
                if (deathMessage.Time > DeathMessageTime)
                {
                    // Steps the index back after removing, so the element that shifted into slot i
                    // is not skipped.
                    deathMessages.RemoveAt(i);
                    --i;
                }
                else
                {
                    deathMessages[i] = deathMessage;
                }
            }

            // Cycle text messages
            for (int i = 0; i < textMessages.Count; ++i)
            {
                TextMessage textMessage = textMessages[i];
                textMessage.Time += elapsedTime;
                if (textMessage.Time > TextMessageTime)
                {
                    textMessages.RemoveAt(i);
                    --i;
                }
                else
                {
                    textMessages[i] = textMessage;
                }
            }
        }

        /// <summary>
        /// Adds a death message.
        /// </summary>
        /// <param name="victim">The victim of the attack.</param>
        /// <param name="aggressor">The player performing the attack.</param>
        /// <param name="damageType">The damage type.</param>
        public void AddDeathMessage(Player victim, Player aggressor, DamageType damageType)
        {
            deathMessages.Add(new DeathMessage
                {
                    VictimName = victim.Name,
                    VictimColor = victim.PlayerColor,
                    AggressorName = aggressor.Name,
                    AggressorColor = aggressor.PlayerColor,
                    DamageType = damageType,
                });
        }


        /// <summary>
        /// Adds a text message.
        /// </summary>
        /// <param name="message">Message.</param>
        public void AddTextMessage(string message)
        {
            textMessages.Add(new TextMessage { Message = message });
        }


        /// <summary>
        /// Adds a text message. This overload of the method is similar to
        /// string.Format and automatically sets the text message to the combination of
        /// message and the args.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="args">Arguments.</param>
        public void AddTextMessage(string message, params object[] args)
        {
            textMessages.Add(new TextMessage { Message = string.Format(message, args) });
        }

        #endregion


        #region Drawing Implementation
        void DrawTimeLeft()
        {
            Rectangle titleSafeArea = Game.Instance.TitleSafeArea;
            Vector2 position = new Vector2(titleSafeArea.Left, titleSafeArea.Top);
            SpriteFont font = hudSmallFont;

            TimeSpan gameTime = Game.Instance.ServerLevelTime;

            if (GameMode.Instance.GameHasEnded)
            {
                gameTime = GameMode.Instance.GameEndTime;
            }

            if ((prevLevelTime.Seconds != gameTime.Seconds) || (timeString.Length == 0))
            {
                // Rebuilding the string in place only when the second changes avoids allocating a
                // new string every frame. An empty builder forces the first build.
                timeString.Length = 0;
                // Minutes only covers 0..59, so the hour part of the time is dropped from the
                // display.
                Util.AppendNumber(timeString, gameTime.Minutes, 2);
                timeString.Append(':');
                Util.AppendNumber(timeString, gameTime.Seconds, 2);
            }
            Util.DrawShadowedString(spriteBatch, font, timeString, position, Color.White);
            prevLevelTime = gameTime;
        }

        void DrawDeathMessages()
        {
            Rectangle titleSafeArea = Game.Instance.TitleSafeArea;
            Vector2 position = new Vector2(titleSafeArea.Right, titleSafeArea.Top);
            if (IsMinimapVisible)
            {
                // Starts the kill feed 10 px below the minimap so the two don't overlap. The
                // minimap shares the same top-right corner.
                position.Y = minimapRectangle.Bottom + 10;
            }
            SpriteFont font = hudSmallFont;

            foreach (DeathMessage deathMessage in deathMessages)
            {
                // Indexes by the numeric value of the damage type. Only values 1..8 are
                // registered, so any other value throws KeyNotFoundException. Values 6, 7 and 8
                // all show the shock rifle icon.
                Rectangle sourceRectangle = deathIcons[(int)deathMessage.DamageType];
                float iconWidth = sourceRectangle.Width * 0.6f;

                Vector2 aggressorTextSize = font.MeasureString(deathMessage.AggressorName);
                Vector2 victimTextSize = font.MeasureString(deathMessage.VictimName);

                Vector2 currentPosition = position;
                // Lays out the line right-aligned: aggressor, a 10 px gap, the icon at 60% scale,
                // a 10 px gap, then the victim, ending at the safe-area edge.
                currentPosition.X -= (aggressorTextSize.X + 10 + iconWidth + 10 + victimTextSize.X);
                Util.DrawShadowedString(spriteBatch, font, deathMessage.AggressorName,
                    currentPosition, deathMessage.AggressorColor);
                currentPosition.X += aggressorTextSize.X + 10;
                spriteBatch.Draw(spriteSheet.Texture, currentPosition, sourceRectangle, Color.White, 0.0f,
                    Vector2.Zero, 0.6f, SpriteEffects.None, 0.0f);
                currentPosition.X += iconWidth + 10;

                Util.DrawShadowedString(spriteBatch, font, deathMessage.VictimName,
                    currentPosition, deathMessage.VictimColor);
                
                position.Y += 35;
            }
        }

        void DrawTextMessages()
        {
            Rectangle titleSafeArea = Game.Instance.TitleSafeArea;
            Vector2 position = new Vector2(titleSafeArea.Left, titleSafeArea.Bottom - 90);
            SpriteFont font = hudSmallFont;

            // Moves up by one 35 px row per message, so the newest message always ends up on the
            // lowest row, 90 px above the bottom of the safe area.
            position.Y -= 35 * textMessages.Count;
            foreach (TextMessage textMessage in textMessages)
            {
                Util.DrawShadowedString(spriteBatch, font, textMessage.Message, position, Color.White);

                position.Y += 35;
            }
        }


        /// <summary>
        /// Gets a value indicating whether the minimap should be visible.
        /// </summary>
        private bool IsMinimapVisible
        {
            // The minimap is shown only with a single local player, outside the tutorial, and when
            // that player hasn't chosen the minimal HUD.
            get { return Game.Instance.LocalPlayers.Count == 1 && GameMode.Instance.GameModeType != GameModeType.Tutorial && !Game.Instance.LocalPlayers[0].Target.MinimalHud; }
        }


        void DrawMinimap(Camera camera, Player localPlayer)
        {
            // Local player death cam can cause a crash if we turn off the minimap.
            if (IsMinimapVisible == false) return;

            // Get a list of positions from where we can see
            viewPoints.Clear();
            foreach (Player player in EntityManager.Instance.PlayerEntities)
            {
                // Only visible friendly players reveal fog. Enemies are drawn later only when they
                // are inside one of these reveals.
                if (player.Visible && player.IsFriendly(localPlayer))
                {
                    viewPoints.Add(player.Position);
                }
            }

            // Draw fog of war. The fog of war works by drawing the level in black first, and then
            // revealing it in areas where the friendlies have visibility.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
            // Paints the whole minimap area black before the reveals are drawn. The ammo bar
            // centre sprite is only used as a source of solid pixels here, and its colour is
            // replaced by the black tint.
            spriteBatch.Draw(spriteSheet.Texture, minimapRectangle, ammoBarCentre, Color.Black);
            foreach (Vector3 viewPoint in viewPoints)
            {
                DrawFogOfWarViewPoint(viewPoint);
            }
            spriteBatch.End();

            // Actual minimap
            spriteBatch.Begin(SpriteSortMode.Deferred, Util.MinimapBlendState);
            // The generated height map is blended onto the fog layer below it, so the unrevealed
            // parts stay dark. This only works because the fog pass above was drawn first.
            spriteBatch.Draw(minimapRenderTarget, minimapRectangle, Color.White);
            spriteBatch.End();

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);

            // If we have a picture of the current map, draw it transparent over the generated, since it's much better
            if (this.minimapTexture != null)
            {
                spriteBatch.Draw(this.minimapTexture, minimapRectangle,
                    new Color(1.0f, 1.0f, 1.0f, 0.5f));
            }
            foreach (Player player in EntityManager.Instance.PlayerEntities)
            {
                if (player.Visible)
                {
                    if (player.IsFriendly(localPlayer) || IsVisibleInFogOfWar(player.Position))
                    {
                        DrawPlayerOnMinimap(player);
                    }
                }
            }

            // Draw flags
            if (GameMode.Instance is CaptureTheFlag)
            {
                CaptureTheFlag ctf = (CaptureTheFlag)GameMode.Instance;

                // Draw the blue flag 
                DrawFlagOnMinimap(ctf.BlueFlag);

                // And the red flag
                DrawFlagOnMinimap(ctf.RedFlag);
            }

            spriteBatch.End();
        }

        /// <summary>
        /// Gets a value indicating whether the specified position is 
        /// visible using the fog of war algorithm.
        /// </summary>
        /// <param name="position">
        /// Position to check.
        /// </param>
        /// <returns>
        /// True if the position is visible, otherwise false.
        /// </returns>
        private bool IsVisibleInFogOfWar(Vector3 position)
        {
            foreach (Vector3 viewPoint in viewPoints)
            {
                Vector3 delta = position - viewPoint;
                // Ignores height, so players on different levels within 50 units horizontally
                // still count as seeing each other.
                delta.Y = 0; // This is an effective way to remove vertical height from consideration.
                float distanceSquared = delta.LengthSquared();
                // Compares squared distances to avoid a square root. The limit is 50 squared,
                // 2500.
                if (distanceSquared < HudManager.FogOfWarDistance * HudManager.FogOfWarDistance)
                {
                    return true;
                }
            }
            return false;
        }

        private void DrawFogOfWarViewPoint(Vector3 viewPoint)
        {
            Vector2 positionOnMinimap = GetMinimapPosition(viewPoint);
            // Converts minimap pixels into fog texture pixels, so the reveal's size on screen
            // stays fixed in world units. With minimapScale 0.25 this is 96 / 25 = 3.84 texture
            // pixels per minimap pixel.
            float cameraScale = 96f / (minimapScale * 100f);
            Rectangle sourceRectangle = new Rectangle();
            // Offsets the source window so the fog texture's centre lands on the view point. A
            // point further right on the minimap moves the window left, which shifts the bright
            // centre right.
            sourceRectangle.X = (int)(fogOfWarTexture.Width / 2 - positionOnMinimap.X * cameraScale);
            sourceRectangle.Y = (int)(fogOfWarTexture.Height / 2 - positionOnMinimap.Y * cameraScale);
            // The source window covers the whole minimap at fog-texture scale, so one draw per
            // view point reveals only the area around that point. Revealed areas from several
            // friendlies add up under AlphaBlend.
            sourceRectangle.Width = (int)(minimapRectangle.Width * cameraScale);
            sourceRectangle.Height = (int)(minimapRectangle.Height * cameraScale);
            spriteBatch.Draw(fogOfWarTexture, minimapRectangle, sourceRectangle, new Color(1f, 1f, 1f, 1f));
        }

        private void DrawPlayerOnMinimap(Player player)
        {
            Vector2 position = GetMinimapPosition(player.Position);
            position.X += minimapRectangle.X;
            position.Y += minimapRectangle.Y;
            
            // Get the rotation
            Vector3 lookDirection = player.LookDirection;
            // A heading with Atan2(X, -Z) gives 0 when looking toward -Z, which is screen up on
            // the minimap. The angle grows clockwise.
            float rotation = (float)Math.Atan2(lookDirection.X, -lookDirection.Z);

            // Get the origin
            Vector2 origin = new Vector2(minimapTriangle.Width / 2f, minimapTriangle.Height / 2f);

            // And get the color
            Color color = player.PlayerColor;
            if (!player.Alive)
            {
                color = Color.Gray;
            }

            Rectangle source;
            if (player.PlayerType == PlayerType.Menu)
            {
                source = minimapDot;
            }
            else
            {
                source = minimapTriangle;
            }

            // Finally, draw the thing on the minimap
            spriteBatch.Draw(spriteSheet.Texture, position, source, color,
                rotation, origin, 0.8f, SpriteEffects.None, 0.0f);
        }

        private void DrawFlagOnMinimap(Flag flag)
        {
            // Flags at home are always shown; otherwise only when visible through the fog of war
            if (flag.IsAtHome == false && !IsVisibleInFogOfWar(flag.Position)) return;

            Vector2 position = GetMinimapPosition(flag.Position);
            position.X += minimapRectangle.X;
            position.Y += minimapRectangle.Y;
            // Both flag sprites are centred using the blue flag's size, which assumes the two
            // sprites have the same dimensions.
            Vector2 origin = new Vector2(minimapBlueFlag.Width / 2f, minimapBlueFlag.Height / 2f);
            Color color = Color.White;
            Rectangle source;
            if (flag.Team == Team.Blue)
            {
                source = minimapBlueFlag;
            }
            else
            {
                source = minimapRedFlag;
            }

            // Finally, draw the thing on the minimap
            spriteBatch.Draw(spriteSheet.Texture, position, source, color,
                0, origin, 1.0f, SpriteEffects.None, 0.0f);
        }


        Vector2 GetMinimapPosition(Vector3 position)
        {
            // Gives a position relative to the minimap's top-left corner. Callers add
            // minimapRectangle's position when they draw to the screen.
            return new Vector2(position.X * minimapScale, position.Z * minimapScale);
        }
        #endregion


        #region Fields

        TimeSpan prevLevelTime;

        BasicEffect basicEffect;
        VertexPositionColor[] vertices = new VertexPositionColor[4];

        /// <summary>
        /// These timestamps are used for drawing death messages.
        /// </summary>
        List<DeathMessage> deathMessages = new List<DeathMessage>();
        List<TextMessage> textMessages = new List<TextMessage>();

        StringBuilder timeString = new StringBuilder();
        List<Vector3> viewPoints = new List<Vector3>();
        #endregion
    }
}
