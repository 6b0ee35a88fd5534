/*
 * Creates a bloom and a toon postprocessor and initializes both after the base component. Draw
 * applies only the bloom, and only when the camera follows a Player whose flash timer still has
 * repeats left, passing how far through its interval the timer is. The toon processor is exposed
 * through ToonEffect but is not drawn here.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using System.Diagnostics;

namespace Sollevia
{
    public class PostProcessorManager : ComponentBase<PostProcessorManager>
    {
        #region Fields
        private BloomPostprocessor bloom = new BloomPostprocessor();
        private ToonPostprocessor toon = new ToonPostprocessor();
        #endregion

        #region Properties
        /// <summary>
        /// For changing the parameters of the toon effect (AmbientIntensity, and the toon shading properties)!
        /// </summary>
        public ToonPostprocessor ToonEffect
        {
            get { return (toon); }
        }
        #endregion

        #region Construction/Initialization
        public PostProcessorManager()
        {
            loadingName = "Post Processors";
        }

        public override void Initialize()
        {
            base.Initialize();

            bloom.Initialize();
            toon.Initialize();
        }
        #endregion

        #region Drawing
        public void Draw(Camera camera)
        {
            // Check if player conditions should be applied pre-draw.
            Player player = camera.FollowEntity as Player;
            if (player != null)
            {
                GameTimer flashTimer = player.FlashTimer;
                if (flashTimer.Enabled)
                {
                    // TimeFraction is elapsed time over the interval: 0.1 s into a 0.4 s flash
                    // gives 0.25.
                    bloom.Draw(camera, player.FlashTimer.TimeFraction);
                }
            }
        }

        /// <summary>
        /// The method has no body, and the Conditional attribute drops its calls from builds
        /// without DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        public void DrawDebug()
        {
        }
        #endregion
    }
}
