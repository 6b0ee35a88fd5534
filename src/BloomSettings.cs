using Microsoft.Xna.Framework;

namespace Sollevia
{
    /// <summary>
    /// Represents settings for a bloom effect. Some settings use interpolators as parameters.
    /// </summary>
    public class BloomSettings
    {
        /// <summary>
        /// Creates a new BloomSettings.
        /// </summary>
        public BloomSettings()
        {
        }

        public static BloomSettings FlashSettings;

        static BloomSettings()
        {
            // The flash begins with blur 4 and intensity 10 at fraction 0, then fades the
            // intensity to 0 at fraction 1. The blur stays at 4 throughout.
            FlashSettings = new BloomSettings();
            FlashSettings.BlurAmount.AddValue(0, 4f);
            FlashSettings.BloomIntensity.AddValue(0, 10f);
            FlashSettings.BloomIntensity.AddValue(1, 0f);
        }
        
        /// <summary>
        /// Gets a reference to the blur amount.
        /// </summary>
        public Interpolator BlurAmount
        {
            get { return blurAmount; }
        }

        /// <summary>
        /// Gets a reference to the bloom intensity.
        /// </summary>
        public Interpolator BloomIntensity
        {
            get { return bloomIntensity; }
        }

        /// <summary>
        /// Each BloomSettings has its own Interpolators, but the static FlashSettings instance is
        /// shared by every postprocessor that keeps the default.
        /// </summary>
        private Interpolator blurAmount = new Interpolator();
        private Interpolator bloomIntensity = new Interpolator();
    }
}
