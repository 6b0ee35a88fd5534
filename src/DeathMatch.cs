using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Sollevia
{
    /// <summary>
    /// The game ends when an aggressor reaches fragLimit kills, or when server level time reaches
    /// TimeLimit.
    /// </summary>
    class DeathMatch : GameMode
    {
        private List<Player> sortedPlayers = new List<Player>();
        private int fragLimit;

        public int FragLimit { get { return fragLimit; } set { fragLimit = value; } }

        /// <remarks>
        /// Players are spawned at the spawn zone farthest from the nearest living opponent,
        /// or at a random spawn zone when no opponent is alive.
        /// </remarks>
        public override void SetRespawnPosition(Player player)
        {
            // Get valid spawn zones
            List<GridSquare> spawnZones = Grid.Instance.GetMatchingSquares("Player Spawn Deathmatch");

            // With no deathmatch spawn squares, the player's position is left unchanged.
            if(spawnZones.Count > 0)
            {
                // Search for the spawn zone that is farthest away from all players in the game.
                GridSquare bestZone = null;
                float distance = 0.0f;
                foreach (GridSquare zone in spawnZones)
                {
                    float minDist = float.PositiveInfinity;

                    foreach (Player p in EntityManager.Instance.PlayerEntities)
                    {
                        if (!p.Alive || player == p) // only spawn players away from players who are alive
                            continue;

                        Vector3 diff = zone.Center - p.Position;
                        diff.Y = 0;
                        // Squared distances are enough for comparison. Y is zeroed so that height
                        // differences don't count.
                        float sqDist = diff.LengthSquared();
                        if (sqDist < minDist)
                            minDist = sqDist;
                    }

                    // only chose new spawn if there's an existing player in the game being used to determine location
                    if (minDist > distance && minDist != float.PositiveInfinity) 
                    {
                        // A zone must be strictly farther than the best so far, so on a tie the
                        // first zone found is kept.
                        distance = minDist;
                        bestZone = zone;
                    }
                }

                // pick a spawn point at random when no other player is alive
                if (bestZone == null)
                    bestZone = spawnZones[Util.Random.Next(spawnZones.Count)];

                SetPlayerPosition(player, bestZone);
            }
        }

        public override void RegisterDeath(Player victim, Player aggressor, int damageAmount,
            DamageType damageType, Vector3 damageDirection, ref PlayerAnimationComponent.AnimationID deathAnimation)
        {
            base.RegisterDeath(victim, aggressor, damageAmount, damageType, damageDirection,
                ref deathAnimation);

            // The respawn timer starts before the frag-limit check, so it runs even when this kill
            // ends the game.
            victim.StartRespawnTimer();

            // End game when aggressor has enough kills
            if (aggressor.Kills >= fragLimit)
                EndGame();
        }

        public override void Update(TimeSpan elapsedTime)
        {
            base.Update(elapsedTime);

            // show menu scoreboard if player is pressing back
            if (!GuiManager.Instance.HasFocus)
            {
                if (InputManager.Instance.IsButtonPressed(Buttons.Back) ||
                    InputManager.Instance.IsKeyPressed(Keys.Back))
                {
                    GuiManager.Instance.AddWindow(GuiManager.Instance.ScoreBoardWindow);
                }
            }

            // End game when time is up
            if (Game.Instance.ServerLevelTime >= TimeLimit)
                EndGame();
        }
        
        public override void DrawGameModeHudElements(Camera camera, Player player,
            SpriteBatch spriteBatch)
        {
            // The per-player score is drawn only when there are fewer than three local players.
            if (Game.Instance.LocalPlayers.Count < 3)
            {
                PlayerHudComponent hud = player.GetComponent<PlayerHudComponent>();
                if (hud != null)
                    hud.DrawDeathMatchScore(camera, spriteBatch);
            }
        }

        public override void DrawGameModeHudElements(SpriteBatch spriteBatch)
        {
            if (GameHasEnded)
            {
                string str = string.Empty;
                Color strColor = Color.White;

                // Determine winner
                sortedPlayers.Clear();
                foreach (Player player in EntityManager.Instance.PlayerEntities)
                    sortedPlayers.Add(player);
                // Only the top two players after sorting are compared. Equal kills and deaths
                // between them count as a draw, and a lone player always wins.
                sortedPlayers.Sort(DeathMatchSorter.Instance);

                // Declare winner or draw
                if (sortedPlayers.Count > 1 && sortedPlayers[0].Kills == sortedPlayers[1].Kills &&
                    sortedPlayers[0].Deaths == sortedPlayers[1].Deaths)
                {
                    str = "THE GAME IS A DRAW!";
                    strColor = Color.White;
                }
                else
                {
                    Player w = sortedPlayers[0];
                    str = string.Format("{0} WINS!", w.Name.ToUpper());
                    strColor = w.PlayerColor;
                }

                // Draw winner text
                Rectangle titleSafeArea = Game.Instance.TitleSafeArea;
                SpriteFont font = HudManager.Instance.HudBigFont;
                Vector2 size = font.MeasureString(str);
                // The text is centred horizontally 80 px below the top of the title-safe area.
                // Rounding keeps it on whole pixels.
                Vector2 pos = new Vector2(titleSafeArea.Center.X, titleSafeArea.Top + 80);
                pos.X -= size.X / 2;
                Util.Round(ref pos);
                spriteBatch.DrawString(font, str, pos, strColor);
            }
            base.DrawGameModeHudElements(spriteBatch);
        }

        public override void OnEndGame(TimeSpan time)
        {
            base.OnEndGame(time);

            // Show scoreboard window
            GuiManager.Instance.AddWindow(GuiManager.Instance.ScoreBoardWindow);
        }
    }
}
