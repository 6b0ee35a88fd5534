/*
 * Base rules for two-team modes. It holds red and blue scores for subclasses to change, exposes
 * them as numbers and as StringBuilder text, and loads the two HUD score sprite rectangles in
 * Initialize, so those rectangles hold their defaults until Initialize has run. Each frame, Update
 * opens the scoreboard on Back and ends the game once server level time reaches TimeLimit. After
 * the end, the scoreboard opens and the HUD shows the winning team or a draw.
 */
namespace Sollevia
{
    using System;
    using System.Text;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    public abstract class TeamGameMode : GameMode 
    {
        /// <summary>
        /// The current score for the blue team
        /// </summary>
        protected int blueTeamScore;

        /// <summary>
        /// The current score for the red team
        /// </summary>
        protected int redTeamScore;

        protected Rectangle hudScoreBlueSource;
        protected Rectangle hudScoreRedSource;

        /// <summary>
        /// Each team has its own cache, so the two score strings never share one.
        /// </summary>
        private StringCachedValue blueTeamScoreString = new StringCachedValue();
        private StringCachedValue redTeamScoreString = new StringCachedValue();

        public StringBuilder BlueTeamScoreString
        {
            get
            {
                return this.blueTeamScoreString.GetString(this.blueTeamScore);
            }
        }

        public StringBuilder RedTeamScoreString
        {
            get
            {
                return this.redTeamScoreString.GetString(this.redTeamScore);
            }
        }

        /// <summary>
        /// Gets or sets the current score for the blue team.
        /// </summary>
        public int BlueTeamScore
        {
            get
            {
                return this.blueTeamScore;
            }

            set
            {
                this.blueTeamScore = value;
            }
        }

        /// <summary>
        /// Gets or sets the current score for the red team.
        /// </summary>
        public int RedTeamScore
        {
            get
            {
                return this.redTeamScore;
            }

            set
            {
                this.redTeamScore = value;
            }
        }

        /// <summary>
        /// Creates a new instance of <see cref="TeamGameMode"/>,
        /// </summary>
        protected TeamGameMode()
        {
        }

        /// <summary>
        /// Initialize this <see cref="TeamGameMode"/>
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            // Both rectangles are looked up by name in the HUD sprite sheet on each Initialize.
            this.hudScoreBlueSource = HudManager.Instance.SpriteSheet.SourceRectangle("hud_score_blue");
            this.hudScoreRedSource = HudManager.Instance.SpriteSheet.SourceRectangle("hud_score_red");
        }

        /// <summary>
        /// Friendly fire is dropped. Damage reaches the base only between different teams or when a
        /// player hurts themself, so a teammate's hit does nothing, not even the Hit call.
        /// </summary>
        public override void RegisterDamage(Player victim, Player aggressor, int damageAmount, DamageType damageType, Microsoft.Xna.Framework.Vector3 damageDirection)
        {
            if (victim.Team != aggressor.Team || victim == aggressor)
            {
                base.RegisterDamage(victim, aggressor, damageAmount, damageType, damageDirection);
            }
        }

        public override void Update(TimeSpan elapsedTime)
        {
            // The base advances the end-of-game timers first, so the return to the lobby fires on
            // schedule whatever happens below.
            base.Update(elapsedTime);

            // Back opens the scoreboard only while no GUI element holds focus; the gamepad button
            // and the keyboard key both count.
            if (!GuiManager.Instance.HasFocus)
            {
                if (InputManager.Instance.IsButtonPressed(Microsoft.Xna.Framework.Input.Buttons.Back) ||
                    InputManager.Instance.IsKeyPressed(Microsoft.Xna.Framework.Input.Keys.Back))
                {
                    GuiManager.Instance.AddWindow(GuiManager.Instance.ScoreBoardWindow);
                }
            }

            // TimeLimit defaults to TimeSpan.MaxValue, so this never fires unless a limit is set.
            // EndGame returns early once the game has ended or on a non-host, so checking every
            // frame does nothing after the first end.
            if (Game.Instance.ServerLevelTime >= this.TimeLimit)
            {
                this.EndGame();
            }
        }

        /// <summary>
        /// Base runs first, so the ended flag and end time are set before the scoreboard window is
        /// added.
        /// </summary>
        public override void OnEndGame(TimeSpan time)
        {
            base.OnEndGame(time);
            GuiManager.Instance.AddWindow(GuiManager.Instance.ScoreBoardWindow);
        }

        public override void DrawGameModeHudElements(SpriteBatch spriteBatch)
        {
            if (this.GameHasEnded)
            {
                var titleSafeArea = Game.Instance.TitleSafeArea;

                SpriteFont fontToUse = HudManager.Instance.HudBigFont;

                string text = "THE GAME IS A DRAW!";
                Color textColor = Microsoft.Xna.Framework.Color.White;

                // Strict comparisons keep the draw text when scores are equal; red 5 to blue 3
                // gives RED TEAM WINS in red.
                if (redTeamScore > blueTeamScore)
                {
                    text = "RED TEAM WINS!";
                    textColor = Microsoft.Xna.Framework.Color.Red;
                }
                else if (blueTeamScore > redTeamScore)
                {
                    text = "BLUE TEAM WINS!";
                    textColor = Microsoft.Xna.Framework.Color.Blue;
                }

                Vector2 textSize = fontToUse.MeasureString(text);

                // The text is centred horizontally, 70 units below the top of the safe area. With
                // centre X 640 and a text width of 300, X becomes 490.
                Vector2 textLocation = new Vector2(titleSafeArea.Center.X, titleSafeArea.Top + 70);
                textLocation.X -= textSize.X / 2;

                Util.Round(ref textLocation);

                spriteBatch.DrawString(fontToUse, text, textLocation, textColor);
            }

            // The base call runs whether or not the banner was drawn.
            base.DrawGameModeHudElements(spriteBatch);
        }
    }
}
