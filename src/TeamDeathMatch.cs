using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    /// <summary>
    /// The standard team deathmatch ruleset.
    /// </summary>
    class TeamDeathMatch : TeamGameMode
    {
        int teamFragLimit;
        public int TeamFragLimit
        {
            get { return teamFragLimit; }
            set { teamFragLimit = value; }
        }


        #region Setting spawn points

        /// <summary>
        /// Sets the respawn point of a player to a viable respawn point.
        /// </summary>
        /// <param name="player">The player.</param>
        public override void SetRespawnPosition(Player player)
        {
            // Find all the spawn points.
            List<GridSquare> safeSpots =
                ComponentBase<Grid>.Instance.GetMatchingSquares("Player Spawn Deathmatch");

            if (safeSpots.Count > 0)
            {
                // Find the safest spot we can.
                GridSquare safest = null;
                // Scores are squared horizontal distances to the nearest threat, and a larger
                // score means a safer spot.
                float safestScore = 0;
                foreach (GridSquare square in safeSpots)
                {
                    float score = float.PositiveInfinity;

                    // Check every enemy and find the nearest, this will be our measure of 'safe'.
                    foreach (Player enemy in ComponentBase<EntityManager>.Instance.PlayerEntities)
                    {
                        if (enemy.Alive && player != enemy)
                        {
                            Vector3 diff = square.Center - enemy.Position;
                            // Height is ignored, so an enemy on a floor above or below still
                            // counts as near.
                            diff.Y = 0;
                            float enemyDistSqr = diff.LengthSquared();

                            if (enemyDistSqr < score)
                            {
                                // Added some leeway, so a point 10u from our teammate is ok.
                                if (player.Team != enemy.Team || enemyDistSqr < 100)
                                {
                                    score = enemyDistSqr;
                                }
                            }
                        }
                    }

                    // If this spot is safer than our last one, it's the best choice
                    // so far.
                    if (score > safestScore && score != float.PositiveInfinity)
                    {
                        safestScore = score;
                        safest = square;
                    }
                }

                // The world is a death-trap, so put the player in a random spot as a
                // last-ditch effort to not be telefragged.
                if (safest == null)
                    safest = safeSpots[Util.Random.Next(safeSpots.Count)];

                // When the grid has no spawn squares, the player's position is left untouched.
                SetPlayerPosition(player, safest);
            }
        }

        #endregion


        /// <summary>
        /// Registers a death and increments the score of the aggressing team by one.
        /// </summary>
        public override void RegisterDeath(
            Player victim, Player aggressor, int damageAmount, DamageType damageType,
            Vector3 damageDirection,
            ref PlayerAnimationComponent.AnimationID deathAnimation)
        {
            base.RegisterDeath(victim, aggressor, damageAmount, damageType, 
                damageDirection, ref deathAnimation);
            victim.StartRespawnTimer();
            // Killing yourself costs your own team one point and can push a score below zero; the
            // frag limit is not checked on this path.
            if (victim == aggressor)
            {
                if (aggressor.Team == Team.Blue)
                {
                    blueTeamScore--;
                }
                else if (aggressor.Team == Team.Red)
                {
                    redTeamScore--;
                }
            }
            else if (aggressor.Team == Team.Blue)
            {
                blueTeamScore++;
                // The limit is checked with at least or equal, so the game ends as soon as the
                // limit is reached, and a limit of 0 or less ends it on the first kill.
                if (blueTeamScore >= teamFragLimit)
                    EndGame();
            }
            else if (aggressor.Team == Team.Red)
            {
                redTeamScore++;
                if (redTeamScore >= teamFragLimit)
                    EndGame();
            }
        }


        /// <summary>
        /// Draws the hud element specifying the current score of each team.
        /// </summary>
        public override void DrawGameModeHudElements(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
        {
            Microsoft.Xna.Framework.Rectangle safeArea = Game.Instance.TitleSafeArea;
            Microsoft.Xna.Framework.Rectangle redRect = hudScoreRedSource;
            // Each team's panel is offset 50 pixels from the centre of the shared title-safe area,
            // red on the left and blue on the right, because this is drawn once for the whole
            // screen rather than per camera.
            redRect.X = safeArea.Center.X - hudScoreRedSource.Width - 50;
            redRect.Y = safeArea.Top;
            Microsoft.Xna.Framework.Rectangle blueRect = hudScoreBlueSource;
            blueRect.X = safeArea.Center.X + 50;
            blueRect.Y = safeArea.Top;

            spriteBatch.Draw(
                ComponentBase<HudManager>.Instance.SpriteSheet.Texture, redRect,
                hudScoreRedSource, Microsoft.Xna.Framework.Color.White);
            spriteBatch.Draw(
                ComponentBase<HudManager>.Instance.SpriteSheet.Texture, blueRect,
                hudScoreBlueSource, Microsoft.Xna.Framework.Color.White);

            var font = ComponentBase<HudManager>.Instance.HudBigFont;
            var redTeam = RedTeamScoreString;
            var blueTeam = BlueTeamScoreString;
            Microsoft.Xna.Framework.Vector2 redTextSize = font.MeasureString(redTeam);
            Microsoft.Xna.Framework.Vector2 blueTextSize = font.MeasureString(blueTeam);
            Microsoft.Xna.Framework.Vector2 redPos =
                new Microsoft.Xna.Framework.Vector2(redRect.Center.X, redRect.Center.Y);
            Microsoft.Xna.Framework.Vector2 bluePos =
                new Microsoft.Xna.Framework.Vector2(blueRect.Center.X, blueRect.Center.Y);
            redPos -= redTextSize / 2;
            bluePos -= blueTextSize / 2;
            // Rounding the centred positions to whole pixels keeps the score text sharp.
            Util.Round(ref redPos);
            Util.Round(ref bluePos);
            spriteBatch.DrawString(
                font, redTeam, redPos, Microsoft.Xna.Framework.Color.White);
            spriteBatch.DrawString(
                font, blueTeam, bluePos, Microsoft.Xna.Framework.Color.White);

            base.DrawGameModeHudElements(spriteBatch);
        }


    }
}
