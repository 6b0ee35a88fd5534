using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    /// <summary>
    /// Manages all the scene's cameras
    /// </summary>
    public class CameraManager : ComponentBase<CameraManager>
    {
        private Viewport defaultViewPort;
        public Viewport DefaultViewPort
        {
            get { return defaultViewPort; }
            set { defaultViewPort = value; }
        }

        private List<Camera> cameras = new List<Camera>();
        public List<Camera> Cameras
        {
            get { return cameras; }
        }

        public int NumSplitScreen
        {
            get { return cameras.Count; }
        }

        public CameraManager()
        {
            loadingName = "Cameras";
        }

        public override void Initialize()
        {
            base.Initialize();

            // Create the default viewport
            defaultViewPort = Game.Instance.GraphicsDevice.Viewport;
        }

        public override void OnUnloadLevel()
        {
            // The menus have no camera (the sound listener is then at the origin).
            cameras.Clear();
        }

        /// <summary>
        /// Sets the number of split screens.
        /// </summary>
        public void SetNumSplitScreen(int value)
        {
            // Clear out the old list of cameras.
            cameras.Clear();

            // Any value other than 1 to 4 leaves the list empty, so NumSplitScreen becomes 0 and
            // no camera is updated.
            if (value == 1)
            {
                // One player (full screen)
                cameras.Add(new Camera(defaultViewPort, true));
            }
            else if (value == 2)
            {
                // Two Players (Left Right / Right Left)
                Viewport p = defaultViewPort;

                // Integer division: a 1280-wide viewport gives two 640-wide halves, and an odd
                // width loses one pixel.
                p.Width /= 2;
                cameras.Add(new Camera(p, true));

                // The second camera starts where the first ends, e.g. X moves from 0 to 640.
                p.X += p.Width;

                cameras.Add(new Camera(p, true));
            }
            else if (value == 3 || value == 4)
            {
                // Three or four Players.
                Viewport p = defaultViewPort;

                p.Width /= 2;
                p.Height /= 2;

                cameras.Add(new Camera(p, true));

                p.X += p.Width;
                cameras.Add(new Camera(p, true));

                // Go back to the left column and down one row for the bottom pair.
                p.X -= p.Width;
                p.Y += p.Height;

                // The bottom viewport spans both columns, e.g. its width goes from 640 back to
                // 1280.
                if (value == 3)
                {
                    // This is 3 player split screen so widen Player 3's viewport.
                    p.Width *= 2;
                }

                cameras.Add(new Camera(p, true));

                if (value == 4)
                {
                    // Four player split Screen
                    p.X += p.Width;
                    cameras.Add(new Camera(p, true));
                }
            }

            // Initialize each camera.
            foreach (Camera camera in cameras)
            {
                // Cameras are initialized only after every viewport has been laid out.
                camera.Initialize();
            }
        }

        public override void Update(TimeSpan elapsedTime)
        {
            // Update each camera.
            foreach (Camera camera in cameras)
            {
                camera.Update(elapsedTime);
            }
        }
    }
}
