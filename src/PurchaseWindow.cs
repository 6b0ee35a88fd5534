/*
 * Shows a two-button message box offering the full game for purchase, with text chosen by the
 * reason passed to RequestPurchase. RequestPurchase sets and wraps the message, recentres the box
 * and adds it to the GUI manager. Update then answers A or Enter by removing a window and opening
 * the marketplace for the last controller that pressed a button, and answers B or Escape by only
 * removing a window.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;

namespace Sollevia
{
    public class PurchaseWindow : MessageBox
    {
        /// <summary>
        /// The window starts with empty text 800 units wide; RequestPurchase supplies the message
        /// later.
        /// </summary>
        public PurchaseWindow()
            : base(string.Empty, 800.0f, MessageBoxButtons.YesNo)
        {
            SetYesNoText("Purchase", "Cancel");
            CentreWindow();
        }

        public void RequestPurchase(PurchaseReason reason)
        {
            string message;
            switch (reason)
            {
                case PurchaseReason.XboxLive:
                    message = "In order to play on Xbox LIVE you need to purchase the full version of the game. Would you like to purchase Sollevia360: Gorilla Warfare?";
                    break;
                case PurchaseReason.UnlockMaps:
                    message = "This map is locked in the trial version, in order to unlock it you need to purchase the full version of the game. Would you like to purchase Sollevia360: Gorilla Warfare?";
                    break;
                // An unhandled reason throws before the text is changed or the window is added.
                default:
                    throw new NotImplementedException();
            }

            // The text is wrapped to the same 800-unit width given to the base constructor, and
            // the lines are joined with newlines.
            string[] lines = GuiManager.Instance.WrapString(message, 800.0f);
            Text = string.Join("\n", lines);

            // Centring runs again after Text is set, so the position is worked out with the new
            // text in place.
            CentreWindow();
            GuiManager.Instance.AddWindow(this);
        }

        public override void Update(TimeSpan elapsedTime)
        {
            if (IsButtonPressed(Buttons.A) || IsKeyPressed(Keys.Enter))
            {
                // RemoveWindow runs before the marketplace call, so it has already run even if
                // that call throws.
                GuiManager.Instance.RemoveWindow();

                try
                {
                    Guide.ShowMarketplace(InputManager.Instance.LastButtonPressIndex);
                }
                catch (Exception ex)
                {
                    // A failure to open the marketplace is shown to the player as a message box
                    // rather than being passed on to the caller.
                    GuiManager.Instance.ShowMessageBox(ex.Message);
                }
            }
            else if (IsButtonPressed(Buttons.B) || IsKeyPressed(Keys.Escape))
            {
                GuiManager.Instance.RemoveWindow();
            }
        }
    }
}
