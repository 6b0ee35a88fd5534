/*
 * Base for on-screen windows: it keeps an outer rectangle and an inner content rectangle in step,
 * draws a nine-piece border from shared sprite-sheet regions, and runs subclass drawing inside a
 * viewport limited to the inner area. Setting Bounds, Width or Height recomputes the inner area,
 * while setting InnerBounds, InnerWidth or InnerHeight recomputes the outer one. Both paths go
 * through UpdateRectangles, which also rebuilds the eight border pieces. The input helpers send
 * button queries to one player when playerIndex is set, and to the InputManager's player-free
 * overloads otherwise.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;

namespace Sollevia
{
    public class Window
    {
        public event WindowClosedEventHandler Closed;

        /// <summary>
        /// Source regions shared by every window, filled once by the static constructor.
        /// </summary>
        protected static Rectangle windowSourceLeft;
        protected static Rectangle windowSourceTop;
        protected static Rectangle windowSourceRight;
        protected static Rectangle windowSourceBottom;
        protected static Rectangle windowSourceCentre;
        protected static Rectangle windowSourceTopLeft;
        protected static Rectangle windowSourceTopRight;
        protected static Rectangle windowSourceBottomLeft;
        protected static Rectangle windowSourceBottomRight;
        
        protected bool drawWindowBorder = true;

        // For dealing with input from a specific player.
        protected PlayerIndex? playerIndex;

        /// <summary>
        /// Outer rectangle including the border; innerBounds is derived from it, or it from
        /// innerBounds, depending on which was set last.
        /// </summary>
        private Rectangle bounds        = new Rectangle(300, 300, 300, 300);
        private Rectangle innerBounds;

        private Rectangle topLeft;
        private Rectangle topRight;
        private Rectangle bottomLeft;
        private Rectangle bottomRight;
        private Rectangle left;
        private Rectangle right;
        private Rectangle top;
        private Rectangle bottom;

        /// <summary>
        /// Reads the GuiManager's sprite sheet the first time Window is used, so that sprite sheet
        /// must already be loaded; the regions then stay fixed for all windows.
        /// </summary>
        static Window()
        {
            windowSourceLeft        = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("window_left");
            windowSourceTop         = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("window_top");
            windowSourceRight       = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("window_right");
            windowSourceBottom      = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("window_bottom");
            windowSourceCentre      = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("window_center");
            windowSourceTopLeft     = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("window_top_left");
            windowSourceTopRight    = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("window_top_right");
            windowSourceBottomLeft  = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("window_bottom_left");
            windowSourceBottomRight = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("window_bottom_right");
        }

        public Window()
        {
            // Derives the inner area and border pieces from the default bounds.
            UpdateRectangles(false);
        }

        public void Draw(SpriteBatch spriteBatch, SpriteSheet spriteSheet)
        {
            // Draw the window border.
            if (drawWindowBorder)
            {
                // The border batch ends before the viewport changes, because deferred drawing only
                // reaches the device at End and would otherwise be clipped to the inner area.
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);

                // The centre fills the inner area; the corners keep their source size, and each
                // edge stretches along one axis to span the inner width or height.
                spriteBatch.Draw(spriteSheet.Texture, innerBounds,  windowSourceCentre,     Color.White);
                spriteBatch.Draw(spriteSheet.Texture, topLeft,      windowSourceTopLeft,    Color.White);
                spriteBatch.Draw(spriteSheet.Texture, topRight,     windowSourceTopRight,   Color.White);
                spriteBatch.Draw(spriteSheet.Texture, bottomLeft,   windowSourceBottomLeft, Color.White);
                spriteBatch.Draw(spriteSheet.Texture, bottomRight,  windowSourceBottomRight,Color.White);
                spriteBatch.Draw(spriteSheet.Texture, left,         windowSourceLeft,       Color.White);
                spriteBatch.Draw(spriteSheet.Texture, right,        windowSourceRight,      Color.White);
                spriteBatch.Draw(spriteSheet.Texture, top,          windowSourceTop,        Color.White);
                spriteBatch.Draw(spriteSheet.Texture, bottom,       windowSourceBottom,     Color.White);

                spriteBatch.End();
            }

            // Draw inner area (with widgets)

            GraphicsDevice device = Game.Instance.GraphicsDevice;

            Viewport oldViewport    = device.Viewport;
            Viewport viewport       = new Viewport();
            viewport.X              = InnerBounds.X;
            viewport.Y              = InnerBounds.Y;
            viewport.Width          = InnerBounds.Width;
            viewport.Height         = InnerBounds.Height;
            viewport.MinDepth       = 0;
            viewport.MaxDepth       = 1;

            // With the viewport on the inner area, DrawInside draws relative to its top-left
            // corner, and anything outside it is clipped.
            device.Viewport         = viewport;

            DrawInside(spriteBatch, spriteSheet);
            
            // Restored so windows drawn afterwards are not confined to this window's inner area.
            device.Viewport         = oldViewport;
        }

        protected virtual void DrawInside(SpriteBatch spriteBatch, SpriteSheet spriteSheet)
        {}

        public virtual void Update(TimeSpan elapsedTime)
        {}

        public virtual void OnShow()
        {
        }

        public virtual void OnClosed()
        {
            if (Closed != null)
            {
                // Raised only when a handler is attached; subclasses that override this need to
                // call the base method or the event is never raised.
                Closed(this);
            }
        }

        /// <summary>
        /// Excluded from XmlSerializer output and input.
        /// </summary>
        [XmlIgnore]
        public Rectangle Bounds
        {
            get { return bounds; }
            set
            {
                bounds = value;
                UpdateRectangles(false);
            }
        }

        private void UpdateRectangles(bool fromInnerBounds)
        {
            int leftSize = windowSourceLeft.Width;
            int topSize = windowSourceTop.Height;
            int rightSize = windowSourceRight.Width;
            int bottomSize = windowSourceBottom.Height;

            // When the inner area was set, the outer one grows by the edge sizes; otherwise the
            // inner one shrinks. For example, with bounds (300, 300, 300, 300) and 16-pixel edges
            // all round, innerBounds becomes (316, 316, 268, 268).
            if (fromInnerBounds)
            {
                bounds = innerBounds;
                bounds.X -= leftSize;
                bounds.Y -= topSize;
                bounds.Width += leftSize + rightSize;
                bounds.Height += topSize + bottomSize;
            }
            else
            {
                innerBounds = bounds;
                innerBounds.X += leftSize;
                innerBounds.Y += topSize;
                innerBounds.Width -= leftSize + rightSize;
                innerBounds.Height -= topSize + bottomSize;
            }

            // Corners sit at the outer rectangle's corners, and the right and bottom pieces start
            // at the inner area's Right and Bottom, so they meet it with no gap or overlap.
            topLeft = new Rectangle(bounds.X, bounds.Y, leftSize, topSize);
            topRight = new Rectangle(innerBounds.Right, bounds.Y, rightSize, topSize);
            bottomLeft = new Rectangle(bounds.X, innerBounds.Bottom, leftSize, bottomSize);
            bottomRight = new Rectangle(innerBounds.Right, innerBounds.Bottom, rightSize, bottomSize);
            left = new Rectangle(bounds.X, innerBounds.Y, leftSize, innerBounds.Height);
            right = new Rectangle(innerBounds.Right, innerBounds.Y, rightSize, innerBounds.Height);
            top = new Rectangle(innerBounds.X, bounds.Y, innerBounds.Width, topSize);
            bottom = new Rectangle(innerBounds.X, innerBounds.Bottom, innerBounds.Width, bottomSize);
        }

        public int Width
        {
            get { return bounds.Width; }
            set
            {
                // Changes only the outer width and keeps X, so the inner width shrinks or grows by
                // the same amount.
                bounds.Width = value;
                UpdateRectangles(false);
            }
        }

        public int Height
        {
            get { return bounds.Height; }
            set
            {
                bounds.Height = value;
                UpdateRectangles(false);
            }
        }

        public Rectangle InnerBounds
        {
            get { return innerBounds; }
            set
            {
                innerBounds = value;
                UpdateRectangles(true);
            }
        }

        public int InnerWidth
        {
            get { return innerBounds.Width; }
            set
            {
                // Keeps the inner X and grows or shrinks the outer rectangle around it.
                innerBounds.Width = value;
                UpdateRectangles(true);
            }
        }

        public int InnerHeight
        {
            get { return innerBounds.Height; }
            set
            {
                innerBounds.Height = value;
                UpdateRectangles(true);
            }
        }

        public void CentreWindow()
        {
            Rectangle titleSafeArea = Game.Instance.TitleSafeArea;
            Rectangle bounds = this.Bounds;
            // Centres on the title-safe area rather than the full screen; for example, a safe-area
            // centre of (640, 360) and a 300 by 200 window gives X 490 and Y 260.
            bounds.X = titleSafeArea.Center.X - (Bounds.Width / 2);
            bounds.Y = titleSafeArea.Center.Y - (Bounds.Height / 2);
            // Assigned through Bounds so the inner area and border pieces are rebuilt.
            this.Bounds = bounds;
        }

        #region Input Properties

        public bool IsKeyPressed(Keys key)
        {
            // Keys are not tied to a player, so these checks ignore playerIndex.
            return ComponentBase<InputManager>.Instance.IsKeyPressed(key);
        }

        public bool IsKeyDown(Keys key)
        {
            return ComponentBase<InputManager>.Instance.IsKeyDown(key);
        }

        public bool IsButtonPressed(Buttons button)
        {
            // Without a player index, the InputManager overload that takes no player is used.
            if (!playerIndex.HasValue)
            {
                return ComponentBase<InputManager>.Instance.IsButtonPressed(button);
            }
            else
            {
                return ComponentBase<InputManager>.Instance.IsButtonPressed(playerIndex.Value, button);
            }
        }

        public bool IsButtonDown(Buttons button)
        {
            if (!playerIndex.HasValue)
            {
                return ComponentBase<InputManager>.Instance.IsButtonDown(button);
            }
            else
            {
                return ComponentBase<InputManager>.Instance.IsButtonDown(playerIndex.Value, button);
            }
        }

        #endregion
    }
}
