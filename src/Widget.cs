/*
 * A base widget that holds bounds, focus, visibility and enabled flags and a parent window, with
 * empty virtual hooks for drawing, updating, focus and layout changes that subclasses override.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
	/// <summary>
	/// Base class for all the toolkit widgets.
	/// </summary>
	public class Widget
	{
		protected bool hasFocus;
		protected bool hidden;
		protected bool disabled;

		protected Window parentWindow;
		/// <summary>
		/// Widgets start at the origin, 100 wide and 20 high, until a subclass or caller changes
		/// them.
		/// </summary>
		protected Rectangle bounds = new Rectangle(0, 0, 100, 20);
		protected bool canFocus = true;

		public bool HasFocus
		{
			get { return hasFocus; }
			set
			{
				// The hooks run only on an actual change, so setting the same value twice calls
				// nothing.
				if (hasFocus != value)
				{
					hasFocus = value;
					if (hasFocus)
					{
						OnFocus();
					}
					else
					{
						OnLostFocus();
					}
				}
			}
		}

		public bool CanFocus
		{
			// Read-only here; only subclasses can change canFocus.
			get { return canFocus; }
		}

		public bool Hidden
		{
			get { return hidden; }
			set { hidden = value; }
		}

		public bool Disabled
		{
			get { return disabled; }
			set { disabled = value; }
		}

		public int Width
		{
			get { return bounds.Width; }
			set
			{
				bounds.Width = value;
				// The position setters call OnSizeChanged too, so subclasses that lay out from
				// bounds, such as CheckBox, follow moves as well as resizes.
				OnSizeChanged();
			}
		}

		public int Height
		{
			get { return bounds.Height; }
			set
			{
				bounds.Height = value;
				OnSizeChanged();
			}
		}

		public int X
		{
			get { return bounds.X; }
			set
			{
				bounds.X = value;
				OnSizeChanged();
			}
		}

		public int Y
		{
			get { return bounds.Y; }
			set
			{
				bounds.Y = value;
				OnSizeChanged();
			}
		}

		public Rectangle Bounds
		{
			get { return bounds; }
			set
			{
				bounds = value;
				OnSizeChanged();
			}
		}

		public Window Parent
		{
			get { return parentWindow; }
			set { parentWindow = value; }
		}

		public Widget()
		{
		}

		protected virtual void OnSizeChanged()
		{
		}

		protected virtual void OnFocus()
		{
		}

		protected virtual void OnLostFocus()
		{
		}

		public virtual void Draw(SpriteBatch spriteBatch, SpriteSheet spriteSheet)
		{
		}

		public virtual void Update(System.TimeSpan elapsedTime)
		{

		}
	}
}
