/*
 * Hosts the game's own Game object inside the XNA loop. It requests a 1280x720 HiDef back buffer
 * with a variable time step and hands the device and content manager to the inner game before
 * initializing it. It then forwards update, draw and exit calls, copies the window's active state
 * after each update, and quits when the inner game's Exit flag is set.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;

namespace Sollevia
{
    class XnaGame : Microsoft.Xna.Framework.Game
    {
        GraphicsDeviceManager graphicsDeviceManager;
        public Game SolleviaGame { get { return solleviaGame; } set { solleviaGame = value; } }

        Game solleviaGame = new Game();

        public XnaGame()
        {
            graphicsDeviceManager = new GraphicsDeviceManager(this);
            graphicsDeviceManager.PreferredBackBufferWidth = 1280;
            graphicsDeviceManager.PreferredBackBufferHeight = 720;
            // The shadow map is a SurfaceFormat.Single render target, which needs HiDef.
            graphicsDeviceManager.GraphicsProfile = GraphicsProfile.HiDef;
            graphicsDeviceManager.PreparingDeviceSettings +=
                new System.EventHandler<PreparingDeviceSettingsEventArgs>(OnPreparingDeviceSettings);
            Content.RootDirectory = "Content";
            Components.Add(new GamerServicesComponent(this));
            // With a variable time step, the ElapsedGameTime passed to the inner Update changes
            // from frame to frame.
            IsFixedTimeStep = false;
        }

        void OnPreparingDeviceSettings(object sender, PreparingDeviceSettingsEventArgs e)
        {
            // If we have a PerfHUD graphics device, use it.
            foreach (GraphicsAdapter adapter in GraphicsAdapter.Adapters)
            {
                // The first adapter whose description contains this text is chosen along with the
                // reference device; if none matches, the device settings are left unchanged.
                if (adapter.Description.Contains("PerfHUD"))
                {
                    e.GraphicsDeviceInformation.Adapter = adapter;
                    GraphicsAdapter.UseReferenceDevice = true;
                    break;
                }
            }
        }

        protected override void Initialize()
        {
            // Device and content are set before the inner Initialize, which runs before the base
            // Initialize.
            solleviaGame.GraphicsDevice = GraphicsDevice;
            solleviaGame.Content = Content;
            solleviaGame.Initialize();
            
            base.Initialize();
        }

        protected override void OnExiting(object sender, System.EventArgs args)
        {
            solleviaGame.OnExiting();
            base.OnExiting(sender, args);
        }

        protected override void Update(GameTime gameTime)
        {
            solleviaGame.Update(gameTime.ElapsedGameTime);
            base.Update(gameTime);
            // IsActive is copied after the inner Update, so that Update sees the value from the
            // previous frame.
            solleviaGame.IsActive = IsActive;
            if(solleviaGame.Exit)
            {
                Exit();
            }
        }

        protected override void Draw(GameTime gameTime)
        {
            solleviaGame.Draw();
            base.Draw(gameTime);
        }
    }
}
