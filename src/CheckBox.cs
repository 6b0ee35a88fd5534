/*
 * Draws a labelled toggle from two sprite-sheet images. When the parent window reports A or Enter
 * pressed, it flips its state, plays a sound and raises ValueChanged. Layout is held in labelPos
 * and checkBox, which UpdateRectangles recomputes from the inherited bounds at construction and
 * whenever the base class reports a size or position change.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Sollevia
{
	/// <summary>
	/// A CheckBox that shows a label and check box.
	/// </summary>
	public class CheckBox : Widget
	{
		private const int textWidth = 150;
		private const float scale = 1.5f;
		/// <summary>
		/// These are read once, when the class is first used, so the GuiManager instance and its
		/// sprite sheet must exist before any CheckBox is touched.
		/// </summary>
		private static Rectangle checkBoxSourceChecked = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("checkbox_checked");
		private static Rectangle checkBoxSourceUnChecked = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("checkbox_unchecked");
		private Rectangle checkBox;
		private Vector2 labelPos;
		private bool isChecked;
		private string label;

		/// <summary>
		/// Invoked when the IsChecked property changes. 
		/// This event is not invoked when IsChecked is set programmatically.
		/// </summary>
		public event CheckBoxValueChangedEventHandler ValueChanged;

		public bool IsChecked
		{
			get { return isChecked; }
			// Setting the value directly skips ToggleValue, so no sound plays and ValueChanged
			// does not fire.
			set { isChecked = value; }
		}

		public CheckBox(string label)
			: base()
		{
			this.label = label;
			bounds.Height = (int)(checkBoxSourceChecked.Height * scale);
			UpdateRectangles();
		}

		public override void Draw(SpriteBatch spriteBatch, SpriteSheet spriteSheet)
		{
			Rectangle source;
			Color color = Label.DefaultLabelColor;

			if (HasFocus)
			{
				color = Color.White;
			}

			if (isChecked)
			{
				source = checkBoxSourceChecked;
			}
			else
			{
				source = checkBoxSourceUnChecked;
			}

			spriteBatch.Draw(spriteSheet.Texture,
				checkBox, source, Color.White);
			Util.DrawOutlinedString(spriteBatch, ComponentBase<GuiManager>.Instance.MenuFont, label, labelPos, color);
		}

		public override void Update(TimeSpan elapsedTime)
		{
			// parentWindow must be assigned before the first Update, and any press the window
			// reports toggles the box.
			if (parentWindow.IsButtonPressed(Buttons.A) || parentWindow.IsKeyPressed(Keys.Enter))
			{
				ToggleValue();
			}
		}

		private void ToggleValue()
		{
			// NOTE: Don't make the ValueChanged event fire if IsChecked is set programmatically
			isChecked = !isChecked;
			this.OnValueChanged();
		}

		private void OnValueChanged()
		{
			ComponentBase<SoundManager>.Instance.PlayCue("Menu Select");
			if (ValueChanged != null)
			{
				ValueChanged(this);
			}
		}

		protected override void OnSizeChanged()
		{
			UpdateRectangles();
		}

		private void UpdateRectangles()
		{
			labelPos = new Vector2(bounds.X, bounds.Y + 10);
			// With bounds at (100, 50), the label sits at (100, 60) and the box at (280, 54), 180
			// pixels right of where the label starts.
			checkBox = new Rectangle(bounds.X + textWidth + 30, bounds.Y + 4, (int)(checkBoxSourceChecked.Width * scale), (int)(checkBoxSourceChecked.Height * scale));
		}
	}
}
