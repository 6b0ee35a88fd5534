/*
 * A labelled selector that steps through a list of strings. It is drawn as a label followed by
 * left-arrow, centre-panel and right-arrow sprites, with the current string on top. Callers fill
 * it with AddValue or Clear. Update reads directional, trigger and shoulder presses from
 * parentWindow and moves selectedIndex by one step, by five, or to either end, clamped without
 * wrapping. Each such move plays a menu sound and raises ValueChanged. UpdateRectangles lays out
 * the pieces from bounds and must run again whenever the size changes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
namespace Sollevia
{
    public class ComboBox : Widget
    {
        #region Fields

        /// <summary>
        /// Horizontal space kept for the label; the combo parts start this far right of bounds.X.
        /// </summary>
        private const int textWidth = 150;
        /// <summary>
        /// Enlargement applied to the sprite sizes when setting the height and the arrow widths.
        /// </summary>
        private const float scale = 1.5f;
        /// <summary>
        /// Number of items to skip when the block buttons are pressed.
        /// </summary>
        private const int skipSize = 5;       

        static Rectangle comboSourceLeft = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("combo_left");
        static Rectangle comboSourceRight = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("combo_right");
        static Rectangle comboSourceCentre = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("combo_center");
        static Rectangle comboSourceLeftHover = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("combo_left_selected");
        static Rectangle comboSourceRightHover = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("combo_right_selected");

        Rectangle left;
        Rectangle right;
        Rectangle centre;
        /// <summary>
        /// Bounds minus the label area; left, right and centre are laid out inside it.
        /// </summary>
        Rectangle comboBounds;

        Vector2 labelPos;
        Vector2 valuePos;

        string label;

        /// <summary>
        /// Index into values. The navigation methods hold it between 0 and Count-1, or at 0 when
        /// the list is empty.
        /// </summary>
        int selectedIndex;
        List<String> values = new List<string>();

        public event ComboValueChangedEventHandler ValueChanged;
        #endregion

        #region Properties

        public int SelectedIndex
        {
            get
            {
                return selectedIndex;
            }

            set
            {
                // Indexes at or past Count are ignored, leaving the old selection in place. This
                // setter plays no sound and raises no event.
                if(value < values.Count)
                {
                    selectedIndex = value;
                }
            }
        }

        public string Value
        {
            get
            {
                // An empty list yields null instead of indexing.
                if (values.Count > 0)
                {
                    return values[selectedIndex];
                }
                return null;
            }

            set
            {
                // Selects the first equal string found by IndexOf; no sound or event follows.
                selectedIndex = values.IndexOf(value);
            }
        }

        public int NumValues
        {
            get
            {
                return values.Count;
            }
        }
        #endregion

        #region Initialization

        public ComboBox(string label)
        {
            this.label = label;

            // Only the height is fixed here: the centre sprite's height times 1.5.
            bounds.Height = (int)(comboSourceCentre.Height * scale);

            UpdateRectangles();
        }

        /// <summary>
        /// Clear the values
        /// </summary>
        public void Clear()
        {
            values.Clear();
            // Resets to the first slot without raising ValueChanged; with the list empty, index 0
            // is also what the navigation methods produce.
            selectedIndex = 0;
        }

        public void AddValue(string value)
        {
            // Appends without checking for duplicates and leaves the selection where it is.
            values.Add(value);
        }
        #endregion

        #region Update and Draw

        /// <summary>
        /// Draw the combo box.
        /// </summary>
        /// <param name="spriteBatch">Spritebatch to use for drawing.</param>
        /// <param name="spriteSheet">Spritesheet containing the textures.</param>
        public override void Draw(SpriteBatch spriteBatch, SpriteSheet spriteSheet)
        {
            Rectangle sourceLeft;
            Rectangle sourceRight;
            Rectangle sourceCentre;

            Color labelColor = Label.DefaultLabelColor;


            sourceLeft = comboSourceLeft;
            sourceRight = comboSourceRight;
            sourceCentre = comboSourceCentre;
            // When focused, each arrow lights only if there is a value in that direction. With
            // three values, index 0 lights only the right arrow and index 2 only the left.
            if (HasFocus)
            {
                if (selectedIndex > 0)
                {
                    sourceLeft = comboSourceLeftHover;
                }

                if (selectedIndex < values.Count - 1)
                {
                    sourceRight = comboSourceRightHover;
                }

                labelColor = Color.White;
            }

            spriteBatch.Draw(spriteSheet.Texture,
                             left,
                             sourceLeft,
                             Color.White);

            spriteBatch.Draw(spriteSheet.Texture,
                             right,
                             sourceRight,
                             Color.White);


            spriteBatch.Draw(spriteSheet.Texture,
                                    centre,
                                    sourceCentre,
                                    Color.White);

            Util.DrawOutlinedString(spriteBatch,
                                    ComponentBase<GuiManager>.Instance.MenuFont,
                                    label,
                                    labelPos,
                                    labelColor);

            // draw the value
            if (selectedIndex < values.Count)
            {
                // Skipped when the list is empty, since index 0 is not below a Count of 0.
                spriteBatch.DrawString(ComponentBase<GuiManager>.Instance.MenuFont,
                                       values[selectedIndex],
                                       valuePos,
                                       Color.White);
            }

        }

        /// <summary>
        /// Updates the contents of the custom component
        /// </summary>
        public override void Update(TimeSpan elapsedTime)
        {
            // Every input here uses press checks, so holding a direction moves one step per press,
            // not per update. Only the first matching branch runs.
            if (parentWindow.IsButtonPressed(Buttons.LeftThumbstickRight) ||
                parentWindow.IsButtonPressed(Buttons.DPadRight) ||
                parentWindow.IsKeyPressed(Keys.Right))
            {
                SelectNextValue();
            }
            else if (parentWindow.IsButtonPressed(Buttons.LeftThumbstickLeft) ||
                     parentWindow.IsButtonPressed(Buttons.DPadLeft) ||
                     parentWindow.IsKeyPressed(Keys.Left))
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
            selectedIndex = 0;
            OnValueChanged();
        }

        private void SelectLastValue()
        {
            // Math.Max keeps the index at 0 rather than -1 when the list is empty.
            selectedIndex = Math.Max(values.Count - 1, 0);
            OnValueChanged();
        }

        private void SelectNextValue()
        {
            // Stops at the last item instead of wrapping, but still plays the cue and raises
            // ValueChanged when already there.
            selectedIndex++;
            if (selectedIndex >= values.Count)
            {
                selectedIndex = Math.Max(values.Count - 1, 0);
            }

            OnValueChanged();
        }

        private void SelectPrevValue()
        {
            selectedIndex--;
            if (selectedIndex < 0)
            {
                selectedIndex = 0;
            }

            OnValueChanged();
        }

        private void SkipNextValue()
        {
            // Jumps by skipSize and clamps: with 12 values, index 9 becomes 14 and is held at 11.
            selectedIndex += skipSize;
            if (selectedIndex >= values.Count)
            {
                selectedIndex = Math.Max(values.Count - 1, 0);
            }
            OnValueChanged();
        }

        private void SkipPrevValue()
        {
            // From index 3 the step gives -2, which is raised to 0.
            selectedIndex -= skipSize;
            if (selectedIndex < 0)
            {
                selectedIndex = 0;
            }

            OnValueChanged();
        }

        private void OnValueChanged()
        {
            // Plays the menu cue before notifying listeners, on every navigation step whether or
            // not the index moved.
            ComponentBase<SoundManager>.Instance.PlayCue("Menu Select");

            if (ValueChanged != null)
            {
                ValueChanged(this);
            }
        }

        /// <summary>
        /// Called when the size of the combo box changes.
        /// </summary>
        protected override void OnSizeChanged()
        {
            UpdateRectangles();
        }

        /// <summary>
        /// Update the positions of the label, value and combo box parts.
        /// </summary>
        private void UpdateRectangles()
        {
            // Label and value text sit 10 pixels below the top; the value starts 30 pixels past
            // the label area.
            labelPos = new Vector2(bounds.X,
                                   bounds.Y + 10);

            valuePos = new Vector2(bounds.X + textWidth + 30,
                                   bounds.Y + 10);

            // Example: bounds at X 0 and width 450, with a 20-pixel arrow sprite, give comboBounds
            // at X 150 and width 300. That places 30-wide arrows at 150 and 420, and the centre at
            // 180 with width 240.
            comboBounds = Bounds;
            comboBounds.X += textWidth;
            comboBounds.Width -= textWidth;

            // Both arrows take the left sprite's scaled width; the centre fills the space between
            // them.
            int arrowWidth = (int)(comboSourceLeft.Width * scale);
            left.X = comboBounds.X;
            left.Y = comboBounds.Y;
            left.Width = arrowWidth;
            left.Height = comboBounds.Height;

            right.X = comboBounds.Right - arrowWidth;
            right.Y = comboBounds.Y;
            right.Width = arrowWidth;
            right.Height = comboBounds.Height;

            centre.X = comboBounds.X + arrowWidth;
            centre.Y = comboBounds.Y;
            centre.Width = comboBounds.Width - (2 * arrowWidth);
            centre.Height = comboBounds.Height;
        }
        #endregion
    }
}
