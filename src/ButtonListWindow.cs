using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.GamerServices;

namespace Sollevia
{ 
    /// <summary>
    /// Acts as a container for multiple buttons. Buttons will be aligned to span
    /// the width of the window.
    /// </summary>
    public class ButtonListWindow : WidgetContainerWindow
    {
        /// <summary>
        /// Initializes a new instance of the ButtonListWindow class.
        /// </summary>
        public ButtonListWindow()
        {
            // Arranged buttons take their width from the inner bounds, so the width should be set
            // before ArrangeButtons is called.
            Width = 300; // Default width.
        }

        /// <summary>
        /// Re-sizes and moves the widgets to ensure they span the entire width
        /// of the window and that they are centred.
        /// </summary>
        public void ArrangeButtons()
        {
            // Stacks the widgets top to bottom in the order they were added, each one stretched to
            // the full inner width.
            int nextY = 0;

            foreach (Widget w in widgets)
            {
                Rectangle bounds = w.Bounds;
                bounds.X = 0;
                bounds.Y = nextY;
                bounds.Width = InnerBounds.Width;
                w.Bounds = bounds;

                nextY = nextY + bounds.Height;
            }

            // The inner height shrinks or grows to exactly the total height of the buttons.
            Rectangle innerBounds = InnerBounds;
            innerBounds.Height = nextY;
            InnerBounds = innerBounds;
        }
    }
}
