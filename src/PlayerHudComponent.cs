/*
 * Draws one player's heads-up display inside a camera's safe region: health and armor indicators,
 * a list of owned weapons, the selected weapon with its ammo text, a join prompt, and a deathmatch
 * rank panel. Numeric text comes from per-instance StringCachedValue fields fed with the player's
 * current values. The deathmatch panel keeps its own two strings, rebuilt only when kill count,
 * rank or top score change. DrawHud runs DrawHealth, then the owned-weapon list when DrawFullHud
 * holds, then the selected weapon and join prompt; DrawDeathMatchScore is called separately. The
 * static constructor reads sprite-sheet rectangles from the HudManager instance, so that instance
 * and its sprite sheet must exist before the type is first touched.
 */
using System;
using System.Text;

namespace Sollevia
{
    /// <summary>
    /// Every accessor casts the owning entity to Player, so this component only works when attached
    /// to a Player entity.
    /// </summary>
    class PlayerHudComponent : EntityComponent
    {
        // Source rectangle of the DeathMatch head piece.
        static Microsoft.Xna.Framework.Rectangle headSource;

        // Source rectangle of the DeathMatch head background.
        static Microsoft.Xna.Framework.Rectangle headBackSource;

        // Source rectangle of the DeathMatch number pieces.
        static Microsoft.Xna.Framework.Rectangle[] headNumbersSource;

        // Cached DeathMatch strings.
        string dmKillsString, dmRankString;

        // Previous-frame DeathMatch data, must match current-frame data for
        // the cached strings above to be valid.
        int dmPrevTopScore, dmPrevScore, dmPrevRank;


        // The player entity.
        public Player Player
        {
            // A non-Player entity makes this cast throw InvalidCastException rather than return
            // null.
            get { return (Player)entity; }
        }


        // Current health value.
        public StringBuilder HealthString
        {
            get { return hudHealthString.GetString(Player.Health); }
        }


        // Current kiil count.
        public StringBuilder KillsString
        {
            get { return killsString.GetString(Player.Kills); }
        }


        // Current death count.
        public StringBuilder DeathsString
        {
            get { return deathsString.GetString(Player.Deaths); }
        }


        // Current flag capture count.
        public StringBuilder FlagCapsString
        {
            get { return flagCapsString.GetString(Player.FlagCaps); }
        }


        // Current ping-time to server.
        public StringBuilder PingString
        {
            get
            {
                // Without a RemotePlayerNetworkComponent on the player, the ping text falls back
                // to 0.
                RemotePlayerNetworkComponent networkComponent = 
                    Player.GetComponent<RemotePlayerNetworkComponent>();

                // TimeSpan.Milliseconds is only the millisecond part of the round trip, not the
                // total; a 1.25 s round trip gives 250.
                if (networkComponent != null)
                    return pingString.GetString(networkComponent.NetworkGamer.RoundtripTime.Milliseconds);
                else
                    return pingString.GetString(0);
            }
        }


        // Armor value.
        public StringBuilder ArmorString
        {
            get { return hudArmorString.GetString(Player.Armor); }
        }


        // True if the player's hud should be drawn at full size (i.e. there
        // isn't enough space on screen to display all health info and weapon
        // info).
        bool DrawFullHud
        {
            get
            {
                // Full size needs fewer than three local players and MinimalHud off; for example,
                // two local players with MinimalHud false gives true, and three local players
                // always gives false.
                return (Game.Instance.LocalPlayers.Count < 3 &&
                    !Player.MinimalHud);
            }
        }


        // Contructor
        static PlayerHudComponent()
        {
            // Locate hud pieces in the hud sprite sheet.
            headSource = ComponentBase<HudManager>.Instance.SpriteSheet.SourceRectangle("hud_dm_head");
            headBackSource = ComponentBase<HudManager>.Instance.SpriteSheet.SourceRectangle("hud_dm_head_back");
            // Nine rank-digit pieces, where index i - 1 holds the piece for rank i.
            headNumbersSource = new Microsoft.Xna.Framework.Rectangle[9];

            // Fills indices 0 to 8 from the names "hud_dm_head_1" through "hud_dm_head_9".
            for (int i = 1; i <= 9; i++)
                headNumbersSource[i - 1] =
                    ComponentBase<HudManager>.Instance.SpriteSheet.SourceRectangle(
                        string.Format("hud_dm_head_{0}", i));
        }


        // Draw the heads-up display for the player.
        public void DrawHud(Camera camera, Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
        {
            Player player = Player;

            // Health and armor are always drawn; the owned-weapon column appears only on the
            // full-size hud.
            DrawHealth(camera, spriteBatch);

            if (DrawFullHud)
                DrawOwnedWeapons(camera, spriteBatch);

            // DrawSelectedWeapon dereferences the selected weapon, so it is only called when one
            // exists.
            if (player.SelectedWeapon != null)
                DrawSelectedWeapon(camera, spriteBatch);

            // A PlayerIndex of -1 lies outside the enum's defined values and marks a player with
            // no local controller; only such players get the join prompt.
            if (player.LocalPlayerIndex == (Microsoft.Xna.Framework.PlayerIndex)(-1))
                DrawPressStartToJoin(camera, spriteBatch);
        }


        // Draw the press start label when the player hasn't joined the game.
        private void DrawPressStartToJoin(Camera camera, Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
        {
            Microsoft.Xna.Framework.Graphics.SpriteFont font = ComponentBase<HudManager>.Instance.HudBigFont;
            Microsoft.Xna.Framework.Rectangle safeArea = camera.LocalSafeRegion;
            string text = "Press Start to join!";
            Microsoft.Xna.Framework.Vector2 textSize = font.MeasureString(text);

            Microsoft.Xna.Framework.Point centerPoint = safeArea.Center;
            Microsoft.Xna.Framework.Vector2 position = new Microsoft.Xna.Framework.Vector2(centerPoint.X, centerPoint.Y);
            position.X -= textSize.X / 2;
            position.Y -= textSize.Y / 2;
            // Centering halves the text size, which can leave a .5 offset; rounding puts the text
            // back on whole pixels.
            Util.Round(ref position);

            spriteBatch.DrawString(font, text, position, Microsoft.Xna.Framework.Color.White);
        }


        // Draw the icon and ammunition information of the weapon that is
        // currently selected by the player.
        private void DrawSelectedWeapon(Camera camera, Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
        {
            Player player = Player;
            Weapon weapon = player.SelectedWeapon;
            Microsoft.Xna.Framework.Graphics.SpriteFont font = ComponentBase<HudManager>.Instance.HudMediumFont;
            StringBuilder ammoString = weapon.HudAmmoString;
            Microsoft.Xna.Framework.Vector2 ammoStringSize = font.MeasureString(ammoString);

            Microsoft.Xna.Framework.Rectangle safeArea = camera.LocalSafeRegion;
            // The anchor is 10 px in from the right edge and 30 px up from the bottom of the safe
            // region.
            Microsoft.Xna.Framework.Vector2 position = new Microsoft.Xna.Framework.Vector2(safeArea.Right - 10, safeArea.Bottom - 30);

            // Shifting left by the measured width right-aligns the ammo text to the anchor, so its
            // left edge moves as the digit count changes.
            position.X -= ammoStringSize.X;
            Microsoft.Xna.Framework.Vector2 iconBgPosition = position;

            string weaponName = weapon.Name;
            Microsoft.Xna.Framework.Vector2 weaponNameSize;
            if (DrawFullHud)
            {
                weaponNameSize = font.MeasureString(weaponName);
                // On the full hud, the weapon name sits to the left of the ammo text with a 10 px
                // gap; otherwise the icon is placed relative to the ammo text.
                iconBgPosition.X -= weaponNameSize.X + 10;
            }

            Microsoft.Xna.Framework.Vector2 iconPosition = iconBgPosition;
            // The icon sits 60 px left of and 10 px above where the name (or ammo) text starts.
            iconPosition.X -= 60;
            iconPosition.Y -= 10;

            // The lookup uses the weapon's runtime type, so each weapon class needs its own icon
            // entry. Despite its name, this rectangle is later passed as the source region in the
            // sprite sheet texture.
            Microsoft.Xna.Framework.Rectangle destRectangle = 
                ComponentBase<HudManager>.Instance.WeaponIcons[weapon.GetType()];

            Microsoft.Xna.Framework.Vector2 bgPosition = iconPosition;
            bgPosition.Y += 8;
            bgPosition.X -= 5;

            // The panel's far corner is the safe region's bottom-right; with right 1200, bottom
            // 680 and bgPosition (1000, 650), the rectangle is 1000, 650, 200 by 30.
            Microsoft.Xna.Framework.Vector2 bgSize = new Microsoft.Xna.Framework.Vector2(safeArea.Right, safeArea.Bottom);
            Microsoft.Xna.Framework.Rectangle bgRectangle = new Microsoft.Xna.Framework.Rectangle(
                (int)bgPosition.X, (int)bgPosition.Y, (int)(bgSize.X - bgPosition.X), (int)(bgSize.Y - bgPosition.Y));

            // The panel is drawn before the name, ammo and icon calls that follow.
            ComponentBase<HudManager>.Instance.DrawPanel(bgRectangle);

            if (DrawFullHud)
                spriteBatch.DrawString(font, weaponName, iconBgPosition, new Microsoft.Xna.Framework.Color(0.94f, 0.77f, 0.11f));

            spriteBatch.DrawString(font, ammoString, position, Microsoft.Xna.Framework.Color.White);
            spriteBatch.Draw(ComponentBase<HudManager>.Instance.SpriteSheet.Texture, iconPosition, destRectangle, Microsoft.Xna.Framework.Color.White);
        }


        // Draw the weapon icon and ammunition info of all the weapons that
        // are currently owned by the player.
        void DrawOwnedWeapons(Camera camera, Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
        {
            Player player = Player;
            Microsoft.Xna.Framework.Rectangle safeArea = camera.LocalSafeRegion;
            Microsoft.Xna.Framework.Rectangle bgRectangle = new Microsoft.Xna.Framework.Rectangle();
            // The column starts 10 px right of and 45 px below the safe region's top-left corner,
            // and steps 36 px down per weapon.
            Microsoft.Xna.Framework.Vector2 weaponPosition = new Microsoft.Xna.Framework.Vector2(safeArea.Left, safeArea.Top);
            Microsoft.Xna.Framework.Point ammoBarPosition = new Microsoft.Xna.Framework.Point();

            weaponPosition.X += 10;
            weaponPosition.Y += 45;

            foreach (Weapon w in player.Weapons)
            {
                bgRectangle.X = (int)weaponPosition.X - 5;
                bgRectangle.Y = (int)weaponPosition.Y + 5;
                // Fixed 52 by 23 highlight panel, offset 5 px left of and 5 px below the icon
                // position.
                bgRectangle.Width = 52;
                bgRectangle.Height = 23;

                // Only the selected weapon gets the highlight panel behind its icon.
                if (player.SelectedWeapon == w)
                    ComponentBase<HudManager>.Instance.DrawPanel(bgRectangle);

                Microsoft.Xna.Framework.Rectangle destRectangle =
                    ComponentBase<HudManager>.Instance.WeaponIcons[w.GetType()];

                // Icons here are drawn at 0.7 scale, smaller than the full-size icon of the
                // selected weapon.
                spriteBatch.Draw(
                    ComponentBase<HudManager>.Instance.SpriteSheet.Texture, weaponPosition,
                    destRectangle, Microsoft.Xna.Framework.Color.White, 0, Microsoft.Xna.Framework.Vector2.Zero,
                    0.7f, Microsoft.Xna.Framework.Graphics.SpriteEffects.None, 0);

                // The ammo bar sits 40 px right of the panel's left edge, level with its top, and
                // takes the weapon's total-ammo fraction.
                ammoBarPosition.X = bgRectangle.X + 40;
                ammoBarPosition.Y = bgRectangle.Y;
                ComponentBase<HudManager>.Instance.DrawAmmoBar(ammoBarPosition, w.TotalAmmoFraction);

                weaponPosition.Y += 36;
            }
        }


        // Animate the health border and draw the health indicators of the 
        // player.
        public void DrawHealth(Camera camera, Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
        {
            Player player = Player;
            SpriteSheet spriteSheet = ComponentBase<HudManager>.Instance.SpriteSheet;
            Microsoft.Xna.Framework.Rectangle safeArea = camera.LocalSafeRegion;

            // At 25 health or less, the icons and both numbers turn red, and the full hud switches
            // to the red fill.
            bool low = player.Health <= 25;
            Microsoft.Xna.Framework.Color indicatorColor = Microsoft.Xna.Framework.Color.White;
            if (low) indicatorColor = Microsoft.Xna.Framework.Color.Red;

            if (DrawFullHud)
            {
                Microsoft.Xna.Framework.Vector2 position = new Microsoft.Xna.Framework.Vector2();
                position.X = safeArea.Left;
                position.Y = safeArea.Bottom;

                position.Y -= ComponentBase<HudManager>.Instance.healthBorders.Height;

                // Health over 100 is clamped so the fill never exceeds the border height.
                float amount = player.Health / 100.0f;

                if (amount > 1) amount = 1;

                Microsoft.Xna.Framework.Rectangle source;

                if (low)
                    source = ComponentBase<HudManager>.Instance.healthRed;
                else
                    source = ComponentBase<HudManager>.Instance.healthYellow;

                // Trims the fill from the top. With health 60 and a border height of 100, cutOf is
                // 40: the source starts 40 rows lower and the destination moves 40 px down, so the
                // bar drains downward from the top.
                int cutOf = (int)((1 - amount) * ComponentBase<HudManager>.Instance.healthBorders.Height);
                source.Height -= cutOf;
                source.Y += cutOf;

                Microsoft.Xna.Framework.Rectangle destRectangle =
                    new Microsoft.Xna.Framework.Rectangle(0, cutOf, source.Width, source.Height);
                // The destination keeps the cutOf offset inside the border, so the remaining fill
                // stays aligned with the bottom of the border frame.
                destRectangle.X += (int)position.X;
                destRectangle.Y += (int)position.Y;

                spriteBatch.Draw(
                    spriteSheet.Texture, destRectangle,
                    source, Microsoft.Xna.Framework.Color.White);

                // Draw borders.
                spriteBatch.Draw(
                    spriteSheet.Texture, position,
                    ComponentBase<HudManager>.Instance.healthBorders, Microsoft.Xna.Framework.Color.White);
            }

            // Draw health icon and count text.
            Microsoft.Xna.Framework.Vector2 iconPosition = new Microsoft.Xna.Framework.Vector2();
            iconPosition.X = safeArea.Left;
            iconPosition.Y = safeArea.Bottom;

            // The icons move right by the border width only when the border is actually drawn.
            if (DrawFullHud)
                iconPosition.X += ComponentBase<HudManager>.Instance.healthBorders.Width;

            iconPosition.X += 50;

            // The armor icon's bottom meets the safe region's bottom; the health icon sits 35 px
            // above it.
            iconPosition.Y -= ComponentBase<HudManager>.Instance.armorIcon.Height;

            Microsoft.Xna.Framework.Vector2 healthIconPosition = iconPosition;
            healthIconPosition.Y -= 35;

            spriteBatch.Draw(spriteSheet.Texture, healthIconPosition, ComponentBase<HudManager>.Instance.healthIcon, indicatorColor);
            spriteBatch.Draw(spriteSheet.Texture, iconPosition, ComponentBase<HudManager>.Instance.armorIcon, indicatorColor);

            StringBuilder health = HealthString;
            StringBuilder armor = ArmorString;

            Microsoft.Xna.Framework.Graphics.SpriteFont font = ComponentBase<HudManager>.Instance.HudBigFont;
            Microsoft.Xna.Framework.Vector2 healthSize = font.MeasureString(health);
            Microsoft.Xna.Framework.Vector2 armorSize = font.MeasureString(armor);

            Microsoft.Xna.Framework.Vector2 healthTextPosition = healthIconPosition;
            // Each number is right-aligned to the left edge of its icon and raised 4 px.
            healthTextPosition.X -= healthSize.X;
            healthTextPosition.Y -= 4;
            Microsoft.Xna.Framework.Vector2 armorTextPosition = iconPosition;
            armorTextPosition.X -= armorSize.X;
            armorTextPosition.Y -= 4;

            spriteBatch.DrawString(font, health, healthTextPosition, indicatorColor);
            spriteBatch.DrawString(font, armor, armorTextPosition, indicatorColor);
        }


        // Displays the current rank & number of kills required to become first-
        // ranked.
        public void DrawDeathMatchScore(Camera camera, Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
        {
            Player player = Player;
            int prevHighScore = 0;
            int killCount = player.Kills;
            // Rank starts at 1 and grows by one for each other player with strictly more kills, so
            // tied players share a rank.
            int rank = 1;

            // Check every player to see aggregrate data.
            foreach (Player p in ComponentBase<EntityManager>.Instance.PlayerEntities)
            {
                // We don't want to check the player against themselves.
                if (player == p)
                    continue;

                // Keep track of highest kill count.
                if (p.Kills > prevHighScore)
                    prevHighScore = p.Kills;

                // If other player has more kills, they're higher ranked than us.
                if (p.Kills > killCount)
                    rank++;
            }

            // HUD information is organized with an offset from the safe area.
            Microsoft.Xna.Framework.Rectangle safeArea = camera.LocalSafeRegion;

            // The head's right edge sits 10 px left of the safe region's horizontal center, at its
            // top.
            Microsoft.Xna.Framework.Rectangle headPos = headSource;
            headPos.X = safeArea.Center.X - headSource.Width - 10;
            headPos.Y = safeArea.Top;

            Microsoft.Xna.Framework.Rectangle headBackPos = headBackSource;
            // The background and rank digit sit 27 px right of and 20 px below the head's corner.
            headBackPos.X = headPos.X + 27;
            headBackPos.Y = headPos.Y + 20;

            Microsoft.Xna.Framework.Color backgroundColor = new Microsoft.Xna.Framework.Color(210, 190, 3);

            // Draw the background, the rank number and the head.
            spriteBatch.Draw(
                ComponentBase<HudManager>.Instance.SpriteSheet.Texture, headBackPos,
                headBackSource, backgroundColor);
            // Only ranks 1 to 9 have a digit piece; lower ranks show the background and head
            // without a number.
            if (rank <= headNumbersSource.Length)
            {
                spriteBatch.Draw(
                    ComponentBase<HudManager>.Instance.SpriteSheet.Texture, headBackPos,
                    headNumbersSource[rank - 1], Microsoft.Xna.Framework.Color.White);
            }
            // The head is drawn after the background and digit.
            spriteBatch.Draw(
                ComponentBase<HudManager>.Instance.SpriteSheet.Texture, headPos,
                headSource, Microsoft.Xna.Framework.Color.White);

            // The text indicating rank and number of kills we have.
            Microsoft.Xna.Framework.Vector2 textPos = new Microsoft.Xna.Framework.Vector2(
                safeArea.Center.X, safeArea.Top + 10);

            var hudFont = ComponentBase<HudManager>.Instance.HudSmallFont;

            // If info has changed since last frame (new kill, rank, etc...) update
            // the cached strings.
            if (dmKillsString == null || dmRankString == null ||
                dmPrevScore != killCount ||
                dmPrevRank != rank ||
                dmPrevTopScore != prevHighScore)
            {
                // Storing the values used for this build lets later frames skip the rebuild while
                // they still match.
                dmPrevTopScore = prevHighScore;
                dmPrevScore = killCount;
                dmPrevRank = rank;

                // Concatenation calls ToString on the cached StringBuilder, producing a separate
                // string that stays valid on later frames.
                dmKillsString = "Kills: " + KillsString;

                var tempRankString = new StringBuilder();
                tempRankString.Append(rank);
                if (rank == 1)
                    tempRankString.Append("st");
                else if (rank == 2)
                    tempRankString.Append("nd");
                else if (rank == 3)
                    tempRankString.Append("rd");
                else
                    tempRankString.Append("th");
                tempRankString.Append(" / ");
                // The leader shows its lead over the best other player and everyone else shows
                // their gap. With 5 kills against a top of 7 the text is "2nd / -2"; with 9
                // against 7 it is "1st / +2"; a tie at 7 gives rank 1 and "1st / +0".
                if (rank == 1)
                    tempRankString.Append("+");
                else
                    tempRankString.Append("-");
                // prevHighScore counts only other players and starts at 0, so a player alone in
                // the match shows their own kill count as the lead.
                tempRankString.Append(Math.Abs(player.Kills - prevHighScore));

                // The rank text is kept as a string so frames with unchanged values reuse it
                // without rebuilding.
                dmRankString = tempRankString.ToString();
            }

            // Draw the aforementioned text.
            Util.DrawShadowedString(
                spriteBatch, hudFont, dmKillsString, textPos, Microsoft.Xna.Framework.Color.White);

            // The rank line sits 30 px below the kills line.
            textPos.Y += 30;
            Util.DrawShadowedString(
                spriteBatch, hudFont, dmRankString, textPos, Microsoft.Xna.Framework.Color.White);
        }


        // Cached strings.
        StringCachedValue hudHealthString =
            new StringCachedValue();
        StringCachedValue hudArmorString =
            new StringCachedValue();
        StringCachedValue killsString =
            new StringCachedValue();
        StringCachedValue deathsString =
            new StringCachedValue();
        StringCachedValue flagCapsString =
            new StringCachedValue();
        /// <summary>
        /// The same cache serves both the remote round-trip value and the 0 fallback in PingString.
        /// </summary>
        StringCachedValue pingString =
            new StringCachedValue();
    }
}
