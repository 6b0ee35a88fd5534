/*
 * Draws a list of widgets inside a window and moves keyboard or gamepad focus among them.
 * AddWidget gives focus to the first visible, focusable widget added. Update turns up and down
 * presses into SelectNextWidget or SelectPrevWidget, closes the window on Back, B or Escape, and
 * then passes the frame only to the focused widget. The FocusedWidget setter keeps each widget's
 * HasFocus flag in step, so focus should be changed through it rather than through the field.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Sollevia
{
    public class WidgetContainerWindow : Window
    {
        protected List<Widget> widgets = new List<Widget>();

        private Widget focusedWidget;
        public Widget FocusedWidget
        {
            get { return focusedWidget; }
            // Clears HasFocus on the old widget before setting it on the new one, so at most one
            // widget in this window reports focus; assigning the same widget does nothing.
            set 
            {
                if (focusedWidget != value)
                {
                    if (focusedWidget != null)
                    {
                        focusedWidget.HasFocus = false;
                    }

                    focusedWidget = value;

                    if (focusedWidget != null)
                    {
                        focusedWidget.HasFocus = true;
                    }
                }
            }
        }


        protected override void DrawInside(SpriteBatch spriteBatch, SpriteSheet spriteSheet)
        {
            // Draw any widgets (text, slider bars etc)

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
            foreach (Widget widget in widgets)
            {
                if (!widget.Hidden)
                {
                    // Widgets draw in list order inside one deferred batch, so later widgets
                    // appear over earlier ones.
                    widget.Draw(spriteBatch, spriteSheet);
                }
            }
            spriteBatch.End();
        }

        public void AddWidget(Widget widget)
        {
            widget.Parent = this;
            widgets.Add(widget);

            // If no widget had focus, set it to this one
            if (widget.CanFocus && !widget.Hidden && FocusedWidget == null)
            {
                // A widget added while hidden or unable to take focus does not take it here, but a
                // later suitable widget can.
                FocusedWidget = widget;
            }
        }

        public override void Update(TimeSpan elapsedTime)
        {

            // select next / down
            if ( IsButtonPressed(Buttons.DPadDown) ||
                 IsButtonPressed(Buttons.LeftThumbstickDown) ||
                 IsKeyPressed(Keys.Down) )
            {
                SelectNextWidget();
            }
            // select prev / up
            else if ( IsButtonPressed(Buttons.DPadUp) ||
                      IsButtonPressed(Buttons.LeftThumbstickUp) ||
                      IsKeyPressed(Keys.Up) )
            {
                SelectPrevWidget();
            }
            // cancel this window
            else if ( IsButtonPressed(Buttons.Back) ||
                      IsButtonPressed(Buttons.B) ||
                      IsKeyPressed(Keys.Escape) )
            {
                ComponentBase<GuiManager>.Instance.RemoveWindow();
            }

            // update focused widget
            if (FocusedWidget != null && !FocusedWidget.Disabled)
            {
                // This still runs on the frame the cancel branch removed the window, and a
                // disabled focused widget keeps focus but gets no update.
                FocusedWidget.Update(elapsedTime);
            }

        }

        protected void SelectNextWidget()
        {
            if (widgets.Count > 0)
            {
                if (FocusedWidget == null)
                {
                    FocusedWidget = widgets[0];
                }

                Widget newWidget = null;

                // The search starts after the current widget and wraps at the end. For example,
                // with A focused, B hidden and C focusable, the loop steps to B, rejects it, then
                // stops at C. If no other widget qualifies, it comes back round to the current one
                // and stops there, so the loop always ends.
                int index = widgets.IndexOf(FocusedWidget);
                do 
                {
                    // Move along to the next widget
                    index++;
                    if (index >= widgets.Count)
                    {
                        index = 0;
                    }

                    // Get the potential next widget
                    newWidget = widgets[index];
                }
                while (newWidget != FocusedWidget && (!newWidget.CanFocus || newWidget.Hidden));

                FocusedWidget = newWidget;
                // The cue plays even when the search lands back on the same widget.
                ComponentBase<SoundManager>.Instance.PlayCue("Menu Select");

            }
        }

        protected void SelectPrevWidget()
        {
            if (widgets.Count > 0)
            {
                if (FocusedWidget == null)
                {
                    FocusedWidget = widgets[0];
                }

                Widget newWidget = null;

                int index = widgets.IndexOf(FocusedWidget);
                do 
                {
                    // Move along to the previous widget
                    index--;
                    if (index < 0)
                    {
                        // Wraps from the first widget to the last, mirroring SelectNextWidget.
                        index = widgets.Count - 1;
                    }

                    // Get the potential previous widget
                    newWidget = widgets[index];
                }
                while (newWidget != FocusedWidget && (!newWidget.CanFocus || newWidget.Hidden));

                FocusedWidget = newWidget;
                ComponentBase<SoundManager>.Instance.PlayCue("Menu Select");
            }
        }
    }
}
