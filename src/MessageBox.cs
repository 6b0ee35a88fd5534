/*
 * Shows a block of text with optional OK or Yes/No prompts, each drawn as controller icons next to
 * their labels, and records the answer when closed. Whenever the text changes, three steps run in
 * order: UpdateSizeFromText sizes the inner area to the measured text plus room for buttons,
 * PositionMessageBox centres the box near the top of the title-safe area using that size, and
 * PopulateButtons lays out the prompts against the new inner bounds. Update closes the box through
 * GuiManager and sets AnsweredYes according to the key or button pressed.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

namespace Sollevia
{
    public class MessageBox : Window
    {
        /// <summary>
        /// The text is wrapped to maxWidth and rejoined with newlines, so MeasureString then sees
        /// the wrapped, multi-line size.
        /// </summary>
        public MessageBox(string text, float maxWidth, MessageBoxButtons buttons)
        {
            string[] lines = GuiManager.Instance.WrapString(text, maxWidth);
            this.text = String.Join("\n", lines);
            messageBoxButtons = buttons;
            UpdateSizeFromText();
            PositionMessageBox();
            PopulateButtons();
        }

        /// <summary>
        /// Uses the text as given, with no wrapping.
        /// </summary>
        public MessageBox(string text, MessageBoxButtons buttons)
        {
            this.text = text;
            messageBoxButtons = buttons;
            UpdateSizeFromText();
            PositionMessageBox();
            PopulateButtons();
        }

        public string Text
        {
            get { return text; }
            // Setting the text repeats the constructor's three steps in the same order, because
            // both position and button layout depend on the size measured from the text.
            set
            {
                text = value;
                UpdateSizeFromText();
                PositionMessageBox();
                PopulateButtons();
            }
        }

        /// <summary>
        /// The answer given when the box was closed: true for Yes (or OK), false for No.
        /// </summary>
        public bool AnsweredYes
        {
            get { return answeredYes; }
        }

        public Color TextColor
        {
            get { return textColor; }
            set { textColor = value; }
        }

        public SpriteFont Font
        {
            get { return font; }
            // Only the size is recomputed here; position and button layout stay as they were until
            // the text or button captions change.
            set
            {
                font = value;
                UpdateSizeFromText();
            }
        }

        /// <summary>
        /// Layout for one prompt: its caption, the icon's sprite-sheet rectangle, and where both
        /// are drawn inside the box.
        /// </summary>
        class Button
        {
            public string Text;
            public Rectangle SourceIcon;
            public Vector2 TextPos;
            public Rectangle DestIcon;
        }

        #region Property variables
        Color textColor = Color.White;
        SpriteFont font = GuiManager.Instance.MenuFont;
        string text = string.Empty;
        MessageBoxButtons messageBoxButtons = MessageBoxButtons.OK;
        List<Button> buttons = new List<Button>();
        int textHeight;
        /// <summary>
        /// Stays false until the box is closed with A or Enter.
        /// </summary>
        bool answeredYes;

        string okText = "Continue";
        string yesText = "Yes";
        string noText = "No";
        #endregion

        static Rectangle AButtonSource;
        static Rectangle BButtonSource;

        /// <summary>
        /// The A and B icon rectangles are looked up once in the shared sprite sheet and reused by
        /// every message box.
        /// </summary>
        static MessageBox()
        {
            AButtonSource = GuiManager.Instance.SpriteSheet.SourceRectangle("xboxControllerButtonA");
            BButtonSource = GuiManager.Instance.SpriteSheet.SourceRectangle("xboxControllerButtonB");
        }

        #region Drawing
        protected override void DrawInside(SpriteBatch spriteBatch, SpriteSheet spriteSheet)
        {
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);

            // The message starts at the inner origin; buttons are placed below it in the extra
            // band reserved by UpdateSizeFromText.
            spriteBatch.DrawString(font, text, Vector2.Zero, textColor);

            foreach (Button button in buttons)
            {
                spriteBatch.DrawString(font, button.Text, button.TextPos, textColor);
                spriteBatch.Draw(spriteSheet.Texture, button.DestIcon, button.SourceIcon, Color.White);
            }

            spriteBatch.End();
        }
        #endregion

        #region Update
        public override void Update(TimeSpan elapsedTime)
        {
            // Pressing A or Enter answers Yes (or OK) and closes the box; in a YesNo box, B or
            // Escape answers No and closes it.
            if (IsButtonPressed(Buttons.A) || IsKeyPressed(Keys.Enter))
            {
                answeredYes = true;
                GuiManager.Instance.RemoveWindow();
            }
            else if (messageBoxButtons == MessageBoxButtons.YesNo && (IsButtonPressed(Buttons.B) || IsKeyPressed(Keys.Escape)))
            {
                answeredYes = false;
                GuiManager.Instance.RemoveWindow();
            }
        }

        private void UpdateSizeFromText()
        {
            Vector2 textSize = font.MeasureString(text);
            // The inner bounds keep their current position and take the text's measured width and
            // height.
            Rectangle newInnerBounds = new Rectangle(Bounds.X, Bounds.Y, (int)textSize.X, (int)textSize.Y);
            textHeight = newInnerBounds.Height;

            // A 50-pixel band is added below the text for the prompts, unless the box has no
            // buttons.
            if (messageBoxButtons != MessageBoxButtons.None)
                newInnerBounds.Height += 50;

            InnerBounds = newInnerBounds;
        }

        private void PositionMessageBox()
        {
            Rectangle titleSafeArea = Game.Instance.TitleSafeArea;
            Rectangle newBounds = Bounds;
            // Centres the box horizontally in the title-safe area and places its top 90 pixels
            // below that area's top; with a safe area centred at x = 640 and a 400-pixel-wide box,
            // X becomes 440.
            newBounds.X = titleSafeArea.Center.X;
            newBounds.Y = titleSafeArea.Y + 90;
            newBounds.X -= Bounds.Width / 2;
            Bounds = newBounds;
        }
        #endregion

        #region Populate buttons
        public void SetOkText(string text)
        {
            okText = text;
            PopulateButtons();
        }

        public void SetYesNoText(string yes, string no)
        {
            yesText = yes;
            noText = no;
            PopulateButtons();
        }

        private void PopulateButtons()
        {
            // The list is cleared first so repeated calls replace the prompts instead of adding
            // more.
            buttons.Clear();

            if (messageBoxButtons == MessageBoxButtons.OK)
            {
                Button okButton = new Button();
                okButton.Text = okText;
                okButton.SourceIcon = AButtonSource;
                Vector2 okTextSize = font.MeasureString(okButton.Text);
                okButton.TextPos.X = InnerBounds.Width - okTextSize.X - 15;
                okButton.TextPos.Y = InnerBounds.Height - 15;
                okButton.TextPos.Y -= (int)(okTextSize.Y / 2);
                okButton.DestIcon.Width = 30;
                okButton.DestIcon.Height = 30;
                okButton.DestIcon.X = (int)okButton.TextPos.X - okButton.DestIcon.Width - 5;
                okButton.DestIcon.Y = InnerBounds.Height - 30;
                buttons.Add(okButton);
            }
            else if (messageBoxButtons == MessageBoxButtons.YesNo)
            {
                Button yesButton = new Button();
                yesButton.Text = yesText;
                yesButton.SourceIcon = AButtonSource;
                Vector2 yesTextSize = font.MeasureString(yesButton.Text);
                // The Yes caption ends 150 pixels from the right edge, leaving room for the No
                // prompt, which uses the same 15-pixel right margin as the OK prompt.
                yesButton.TextPos.X = InnerBounds.Width - yesTextSize.X - 150;
                yesButton.TextPos.Y = InnerBounds.Height - 15;
                yesButton.TextPos.Y -= (int)(yesTextSize.Y / 2);
                yesButton.DestIcon.Width = 30;
                yesButton.DestIcon.Height = 30;
                yesButton.DestIcon.X = (int)yesButton.TextPos.X - yesButton.DestIcon.Width - 5;
                yesButton.DestIcon.Y = InnerBounds.Height - 30;
                buttons.Add(yesButton);

                Button noButton = new Button();
                noButton.Text = noText;
                noButton.SourceIcon = BButtonSource;
                Vector2 noTextSize = font.MeasureString(noButton.Text);
                noButton.TextPos.X = InnerBounds.Width - noTextSize.X - 15;
                noButton.TextPos.Y = InnerBounds.Height - 15;
                noButton.TextPos.Y -= (int)(noTextSize.Y / 2);
                noButton.DestIcon.Width = 30;
                noButton.DestIcon.Height = 30;
                noButton.DestIcon.X = (int)noButton.TextPos.X - noButton.DestIcon.Width - 5;
                noButton.DestIcon.Y = InnerBounds.Height - 30;
                buttons.Add(noButton);
            }
        }
        #endregion
    }
}
