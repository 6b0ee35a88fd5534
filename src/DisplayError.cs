/*
 * Separate XNA game run to show a crash report. It draws the assembly title and the exception text
 * in white over a darkened screenshot of the crashed frame. It stays open until Back is pressed on
 * any of the four gamepads or Escape on the keyboard.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Sollevia
{
    class DisplayError : Microsoft.Xna.Framework.Game
    {
        private SpriteBatch spriteBatch;
        
        private SpriteFont font;

        private Texture2D screenshotTexture;

        private Color[] screenshotData;

        private string message = string.Empty;

        private GraphicsDeviceManager graphicsDeviceManager;

        public DisplayError(Exception exception, Color[] screenshot, int width, int height)
        {
            graphicsDeviceManager = new GraphicsDeviceManager(this);
            // The back buffer matches the screenshot size because LoadContent builds the texture
            // with these dimensions, so screenshot must hold width times height colours.
            graphicsDeviceManager.PreferredBackBufferWidth = width;
            graphicsDeviceManager.PreferredBackBufferHeight = height;

            Content.RootDirectory = "Content";

            var assembly = this.GetType().Assembly;

            var titleAttributes = assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyTitleAttribute), false);
            string name = string.Empty;

            // The title is used only when exactly one AssemblyTitleAttribute is found; otherwise
            // the message starts with an empty name.
            if (titleAttributes.Length == 1)
            {
                name = ((System.Reflection.AssemblyTitleAttribute)titleAttributes[0]).Title;
            }

            message = name + " has crashed.\nPlease report the information below to help identify the cause.\n\n";
            
            message += exception.ToString();

            // Each inner-exception marker gets a line break after it, so each nested exception
            // starts on its own line.
            message = message.Replace("--->", "--->\n");

            screenshotData = screenshot;
        }

        protected override void LoadContent()
        {
            font = Content.Load<SpriteFont>("Fonts/DebugText");

            spriteBatch = new SpriteBatch(GraphicsDevice);

            // With no screenshot, no texture is made and Draw shows the message on black alone.
            if (screenshotData != null)
            {
                screenshotTexture = new Texture2D(GraphicsDevice, graphicsDeviceManager.PreferredBackBufferWidth, graphicsDeviceManager.PreferredBackBufferHeight);
                screenshotTexture.SetData(screenshotData);
            }
        }

        protected override void Update(GameTime gameTime)
        {
            GamePadState state = GamePad.GetState(PlayerIndex.One);
            if (state.Buttons.Back == ButtonState.Pressed ||
                GamePad.GetState(PlayerIndex.Two).Buttons.Back == ButtonState.Pressed ||
                GamePad.GetState(PlayerIndex.Three).Buttons.Back == ButtonState.Pressed ||
                GamePad.GetState(PlayerIndex.Four).Buttons.Back == ButtonState.Pressed ||
                Keyboard.GetState().IsKeyDown(Keys.Escape))
            {
                Exit();
            }

            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.Black);

            // The text starts at the top-left of the title-safe area, which is taken from the main
            // Game instance rather than from this one.
            Rectangle titleSafeArea = Game.Instance.TitleSafeArea;
            Vector2 position = new Vector2();
            position.X = titleSafeArea.Left;
            position.Y = titleSafeArea.Top;

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);

            if (screenshotTexture != null)
                spriteBatch.Draw(screenshotTexture, Vector2.Zero, new Color(100, 100, 100));

            spriteBatch.DrawString(font, message, position, Color.White);

            spriteBatch.End();

            base.Draw(gameTime);
        }
    }
}
