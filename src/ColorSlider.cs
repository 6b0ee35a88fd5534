/*
 * A horizontal hue picker, drawn as a colour strip with a sliding marker over it. The hue is kept
 * in degrees from 0 to 360. It changes through the Color property or through directional, trigger
 * and shoulder input that Update reads from parentWindow. Every change goes through
 * OnValueChanged, which clamps the hue, recomputes the marker rectangle with UpdateRectangles and
 * raises ValueChanged. Color converts between the stored hue and a colour through Util.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Sollevia
{
    public class ColorSlider : Widget
    {
        #region Fields

        /// <summary>
        /// Marker tint when the slider lacks focus; a focused slider draws its marker white
        /// instead.
        /// </summary>
        public static readonly Color SliderColor = new Color(255,204,0);

        /// <summary>
        /// Read from the GUI manager's sprite sheet when the type is first used, so that sheet must
        /// already be loaded by then. The strip's source size also fixes the slider's size in the
        /// constructor.
        /// </summary>
        static Rectangle sliderSource = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("slider_colors");
        static Rectangle selectionSource = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("slider_selection");

        /// <summary>
        /// Destination of the marker, rebuilt by UpdateRectangles from hue and bounds.
        /// </summary>
        Rectangle selection;

        /// <summary>
        /// Hue in degrees; OnValueChanged clamps it to 0–360 after every change.
        /// </summary>
        float hue;

        float scale = 1.5f;

        public event ColorSliderValueChangedEventHandler ValueChanged;

        #endregion

        #region Properties

        public Color Color
        {
            get
            {
                return Util.GetColorFromHue(hue);
            }

            set
            {
                // Routing through OnValueChanged means setting Color also clamps the hue, moves
                // the marker and raises ValueChanged.
                hue = Util.GetHueFromColor(value);
                OnValueChanged();
            }
        }
        #endregion

        #region Initialization

        public ColorSlider()
        {
            // The slider is the strip sprite enlarged by scale, so a 200 by 20 source becomes 300
            // by 30.
            bounds.Width = (int)(sliderSource.Width * scale);
            bounds.Height = (int)(sliderSource.Height * scale);

            UpdateRectangles();
        }
        #endregion

        #region Update and Draw

        public override void Update(TimeSpan elapsedTime)
        {
            // Left and right use held-state checks, so holding them moves one degree on every
            // update. The triggers and shoulders use press checks and act once per press. Only the
            // first matching branch runs in a given update.
            if (parentWindow.IsButtonDown(Buttons.LeftThumbstickRight) ||
                parentWindow.IsButtonDown(Buttons.DPadRight) ||
                parentWindow.IsKeyDown(Keys.Right))
            {
                SelectNextValue();
            }
            else if (parentWindow.IsButtonDown(Buttons.LeftThumbstickLeft) ||
                     parentWindow.IsButtonDown(Buttons.DPadLeft) ||
                     parentWindow.IsKeyDown(Keys.Left))
            {
                SelectPrevValue();
            }
            else if (parentWindow.IsButtonPressed(Buttons.RightTrigger))
            {
                SkipNextValue();
            }
            else if (parentWindow.IsButtonPressed(Buttons.LeftTrigger))
            {
                SkipPrevValue();
            }
            else if (parentWindow.IsButtonPressed(Buttons.RightShoulder))
            {
                SelectLastValue();
            }
            else if (parentWindow.IsButtonPressed(Buttons.LeftShoulder))
            {
                SelectFirstValue();
            }
        }

        private void SelectFirstValue()
        {
            hue = 0;
            OnValueChanged();
        }

        private void SelectLastValue()
        {
            hue = 360;
            OnValueChanged();
        }

        private void SelectNextValue()
        {
            hue++;
            OnValueChanged();
        }

        private void SelectPrevValue()
        {
            hue--;
            OnValueChanged();
        }

        private void SkipNextValue()
        {
            hue += 60;
            OnValueChanged();

        }

        private void SkipPrevValue()
        {
            hue -= 60;
            OnValueChanged();
        }

        private void OnValueChanged()
        {
            // Clamping here covers every path: at hue 340 a right-trigger skip gives 400, stored
            // as 360, and at 20 a left-trigger skip gives -40, stored as 0.
            hue = MathHelper.Clamp(hue, 0, 360);
            UpdateRectangles();

            if (ValueChanged != null)
            {
                ValueChanged(this);
            }
        }

        public override void Draw(SpriteBatch spriteBatch, SpriteSheet spriteSheet)
        {
            Color selectionColor;

            if (HasFocus)
            {
                selectionColor = Color.White;
            }
            else
            {
                selectionColor = SliderColor;
            }
            spriteBatch.Draw(spriteSheet.Texture,
                             bounds,
                             sliderSource,
                             Color.White);

            spriteBatch.Draw(spriteSheet.Texture,
                             selection,
                             selectionSource,
                             selectionColor);
        }

        /// <summary>
        /// Called when the size of the slider changes.
        /// </summary>
        protected override void OnSizeChanged()
        {
            UpdateRectangles();
        }

        /// <summary>
        /// Update the rectangles used for drawing.
        /// </summary>
        private void UpdateRectangles()
        {
            // The marker travels between 3% and 97% of the width and is centred on that point.
            // With width 300 and hue 180: fraction 0.5, minShift 9, maxShift 291, shift 150, so a
            // 10-pixel marker starts at bounds.X + 145.
            float fraction = hue / 360.0f;

            float minShift = 0.03f * bounds.Width;
            float maxShift = 0.97f * bounds.Width;
            float shift = minShift + (maxShift - minShift) * fraction;

            selection.X = bounds.X + (int)(shift - selectionSource.Width / 2);
            selection.Y = bounds.Y;
            selection.Width = selectionSource.Width;
            selection.Height = bounds.Height;
        }
        #endregion
    }
}
