/*
 * Runs the capture-the-flag rules for a two-team match: it spawns one flag per team, decides from
 * each flag contact whether the player takes, returns or captures a flag, keeps the team scores
 * and ends the game at the capture limit. Each flag event goes through a handler that changes the
 * flag, plays a cue, posts a HUD message and, on the network host only, sends a reliable packet.
 * Clients apply those packets through ReceivePacket, which calls the same handlers, so the host's
 * order of events is replayed locally. A blink flag toggled in Update animates the HUD markers for
 * flags that are away from home.
 */
using System;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;

namespace Sollevia
{
    class CaptureTheFlag : TeamGameMode
    {
        public Flag RedFlag { get { return redFlag; } }
        public Flag BlueFlag { get { return blueFlag; } }

        /// <summary>
        /// Number of captures either team needs to end the game, checked in OnFlagCaptured after
        /// each capture. If it is left at its default of 0, the first capture ends the game.
        /// </summary>
        public int CaptureLimit
        {
            get { return captureLimit; }
            set { captureLimit = value; }
        }

        private Flag redFlag;
        private Flag blueFlag;

        /// <summary>
        /// Half-second period for the HUD blink. Update flips blinkToggle whenever AddTime reports
        /// true, so an away flag's marker switches between its two looks on that beat.
        /// </summary>
        private GameTimer hudBlinkTimer = new GameTimer(TimeSpan.FromSeconds(0.5));
        private bool blinkToggle;

        private int captureLimit;
        
        /// <summary>
        /// Sprite-sheet source rectangles for the HUD flag icons, looked up by name in Initialize.
        /// They also serve as size templates when the draw rectangles are built.
        /// </summary>
        private Rectangle hudFlagBlueSource;
        private Rectangle hudFlagDroppedSource;
        private Rectangle hudFlagRedSource;
        private Rectangle hudFlagTakenSource;

        public CaptureTheFlag()
        {
            hudBlinkTimer.InfiniteLoop();
        }
        
        public override void Initialize()
        {
            base.Initialize();

            hudFlagBlueSource = HudManager.Instance.SpriteSheet.SourceRectangle("hud_flag_blue");
            hudFlagDroppedSource = HudManager.Instance.SpriteSheet.SourceRectangle("hud_flag_dropped");
            hudFlagRedSource = HudManager.Instance.SpriteSheet.SourceRectangle("hud_flag_red");
            hudFlagTakenSource = HudManager.Instance.SpriteSheet.SourceRectangle("hud_flag_taken");

            redFlag = new Flag(Team.Red);
            blueFlag = new Flag(Team.Blue);

            // A square is picked at random among those carrying the spawn name. When the map has
            // none, the null check leaves the flag at whatever position it was constructed with.
            GridSquare square = Grid.Instance.GetRandomSquare("Flag Spawn Red");
            if (square != null)
                redFlag.Position = square.GetTopCenterPosition();
            square = Grid.Instance.GetRandomSquare("Flag Spawn Blue");
            if (square != null)
                blueFlag.Position = square.GetTopCenterPosition();

            EntityManager.Instance.AddEntity(redFlag);
            EntityManager.Instance.AddEntity(blueFlag);

            // Manually initializing flags. They may be delayed in their initialization since they're new.
            redFlag.Initialize();
            blueFlag.Initialize();
        }

        public override void Update(TimeSpan elapsedTime)
        {
            base.Update(elapsedTime);

            if (hudBlinkTimer.AddTime(elapsedTime))
                blinkToggle = !blinkToggle;
        }

        /// <summary>
        /// Picks a random spawn square of the player's team and places the player there. It tries
        /// up to 10 squares, looking for one with no other living player within 8 units
        /// horizontally. If every try hits a null or occupied square, this method sets no position
        /// at all.
        /// </summary>
        public override void SetRespawnPosition(Player player)
        {
            GridSquare square;
            string spawnName;
            if (player.Team == Team.Blue)
                spawnName = "Player Spawn Blue";
            else
                spawnName = "Player Spawn Red";

            // Get 10 chances at unoccupied spawn points
            for (int i = 0; i < 10; i++)
            {
                square = Grid.Instance.GetRandomSquare(spawnName);
                if (square != null)
                {
                    bool isOccupied = false;
                    foreach (Player otherPlayer in EntityManager.Instance.PlayerEntities)
                    {
                        // Dead players and the respawning player itself are skipped, so a body
                        // lying on a spawn square doesn't block it.
                        if (otherPlayer.Alive && player != otherPlayer)
                        {
                            // Height is zeroed so only horizontal distance counts, and comparing
                            // the squared length against 64 gives a radius of 8. Example: a player
                            // 6 units away gives 36 < 64, so the square is occupied; one 9 units
                            // away gives 81, so it is free.
                            Vector3 toGridSquare = square.Center - otherPlayer.Position;
                            toGridSquare.Y = 0;
                            float dist = toGridSquare.LengthSquared();
                            if (dist < 64.0f)
                            {
                                isOccupied = true;
                                break;
                            }
                        }
                    }
                    if (!isOccupied)
                    {
                        SetPlayerPosition(player, square);
                        break;
                    }
                }
            }
        }

        public override void RegisterDeath(Player victim, Player aggressor, int damageAmount, DamageType damageType, Vector3 damageDirection, ref PlayerAnimationComponent.AnimationID deathAnimation)
        {
            base.RegisterDeath(victim, aggressor, damageAmount, damageType, damageDirection, ref deathAnimation);

            // The respawn timer starts on every death in this mode. A flag drop then follows only
            // if the victim was a carrier.
            victim.StartRespawnTimer();

            // Drop the flag if the victim was carrying one.
            if (victim == redFlag.Carrier)
                OnFlagDropped(victim, redFlag);
            else if (victim == blueFlag.Carrier)
                OnFlagDropped(victim, blueFlag);
        }

        /// <summary>
        /// Called when a player contacts a flag.
        /// </summary>
        public void OnFlagContact(Player player, Flag flag)
        {
            // Can't do anything if you aren't alive.
            if (!player.Alive)
                return;

            // Can't return an enemy flag.
            if (player.Team != flag.Team)
            {
                // Any contact with an enemy flag makes this player its carrier, whatever state the
                // flag was in.
                OnFlagTaken(player, flag);
            }
            else
            {
                // Allow the player to return a flag that is not home, even if is being carried by another.
                if (player.Team == Team.Red)
                {
                    // Returning takes priority over capturing. A red player carrying the blue flag
                    // whose own flag is away first returns the red flag, and only a later contact
                    // with it, now at home, scores. A capture therefore needs the player's own
                    // flag to be at home.
                    if (!redFlag.IsAtHome)
                        OnFlagReturned(player, redFlag);
                    else if (blueFlag.Carrier == player)
                        OnFlagCaptured(player, blueFlag);
                }
                else if (player.Team == Team.Blue)
                {
                    // Mirror of the red branch with the team colours swapped.
                    if (!blueFlag.IsAtHome)
                        OnFlagReturned(player, blueFlag);
                    else if (redFlag.Carrier == player)
                        OnFlagCaptured(player, redFlag);
                }
            }
        }

        /// <summary>
        /// Reached on a carrier's death or departure. The host's packet is type, team byte, then
        /// the flag's position taken after DropFlag, so clients place the dropped flag where the
        /// host has it.
        /// </summary>
        private void OnFlagDropped(Player player, Flag flag)
        {
            flag.DropFlag();

            if (flag.Team == Team.Blue)
                SoundManager.Instance.PlayCue("Blue Flag Dropped");
            else
                SoundManager.Instance.PlayCue("Red Flag Dropped");
            HudManager.Instance.AddTextMessage("{0} dropped the {1} flag", player.Name, flag.Team);

            // Only the host broadcasts. Clients reach these handlers through ReceivePacket, and
            // this check keeps them from sending the event back out.
            if (NetworkManager.Instance.IsNetworkGame)
            {
                if (NetworkManager.Instance.IsHost)
                {
                    PacketWriter packetWriter = NetworkManager.Instance.PacketWriter;
                    packetWriter.Write(PacketType.CtfFlagDropped);
                    packetWriter.Write((byte)flag.Team);
                    packetWriter.WritePosition(flag.Position);
                    NetworkManager.Instance.SendData(SendDataOptions.ReliableInOrder);
                }
            }
        }

        private void OnFlagTaken(Player player, Flag flag)
        {
            // Setting Carrier is the whole state change here. The packet layout is type, player,
            // team byte, which the default branch of ReceivePacket reads back in that order.
            flag.Carrier = player;

            if (flag.Team == Team.Blue)
                SoundManager.Instance.PlayCue("Blue Flag Taken");
            else
                SoundManager.Instance.PlayCue("Red Flag Taken");
            HudManager.Instance.AddTextMessage("{0} has taken the {1} flag", player.Name, flag.Team);

            if (NetworkManager.Instance.IsNetworkGame)
            {
                if (NetworkManager.Instance.IsHost)
                {
                    PacketWriter packetWriter = NetworkManager.Instance.PacketWriter;
                    packetWriter.Write(PacketType.CtfFlagTaken);
                    packetWriter.Write(player);
                    packetWriter.Write((byte)flag.Team);
                    NetworkManager.Instance.SendData(SendDataOptions.ReliableInOrder);
                }
            }
        }

        /// <summary>
        /// Returns a flag with no player involved. The packet puts id 0 where a player would go,
        /// and ReceivePacket treats a lookup that finds no player as an automatic return.
        /// </summary>
        public void OnFlagAutomaticallyReturned(Flag flag)
        {
            flag.ReturnHome();

            if (flag.Team == Team.Blue)
                SoundManager.Instance.PlayCue("Blue Flag Returned");
            else
                SoundManager.Instance.PlayCue("Red Flag Returned");
            HudManager.Instance.AddTextMessage("The {0} flag was returned automatically", flag.Team);

            if (NetworkManager.Instance.IsNetworkGame)
            {
                if (NetworkManager.Instance.IsHost)
                {
                    PacketWriter packetWriter = NetworkManager.Instance.PacketWriter;
                    packetWriter.Write(PacketType.CtfFlagReturned);
                    packetWriter.Write((byte)0); // Null player id
                    packetWriter.Write((byte)flag.Team);
                    NetworkManager.Instance.SendData(SendDataOptions.ReliableInOrder);
                }
            }
        }

        private void OnFlagReturned(Player player, Flag flag)
        {
            // Same packet layout as a taken flag, but with the player who did the returning.
            flag.ReturnHome();

            if (flag.Team == Team.Blue)
                SoundManager.Instance.PlayCue("Blue Flag Returned");
            else
                SoundManager.Instance.PlayCue("Red Flag Returned");
            HudManager.Instance.AddTextMessage("{0} returned the {1} flag", player.Name, flag.Team);

            if (NetworkManager.Instance.IsNetworkGame)
            {
                if (NetworkManager.Instance.IsHost)
                {
                    PacketWriter packetWriter = NetworkManager.Instance.PacketWriter;
                    packetWriter.Write(PacketType.CtfFlagReturned);
                    packetWriter.Write(player);
                    packetWriter.Write((byte)flag.Team);
                    NetworkManager.Instance.SendData(SendDataOptions.ReliableInOrder);
                }
            }
        }

        /// <summary>
        /// The point goes to the team opposite the captured flag, so bringing the blue flag home
        /// adds one to red. Example with a limit of 3: red at 2 captures blue, redTeamScore becomes
        /// 3, 3 &gt;= 3, and EndGame runs.
        /// </summary>
        private void OnFlagCaptured(Player player, Flag flag)
        {
            player.FlagCaps++;

            flag.ReturnHome();

            if (flag.Team == Team.Blue)
            {
                redTeamScore++;
                SoundManager.Instance.PlayCue("Blue Flag Captured");
            }
            else
            {
                blueTeamScore++;
                SoundManager.Instance.PlayCue("Red Flag Captured");
            }
            HudManager.Instance.AddTextMessage("{0} captured the {1} flag", player.Name, flag.Team);

            if (NetworkManager.Instance.IsNetworkGame)
            {
                if (NetworkManager.Instance.IsHost)
                {
                    PacketWriter packetWriter = NetworkManager.Instance.PacketWriter;
                    packetWriter.Write(PacketType.CtfFlagCaptured);
                    packetWriter.Write(player);
                    packetWriter.Write((byte)flag.Team);
                    NetworkManager.Instance.SendData(SendDataOptions.ReliableInOrder);
                }
            }

            // By the time this check runs, the capture packet has already been sent to clients.
            if (redTeamScore >= captureLimit || blueTeamScore >= captureLimit)
                EndGame();
        }

        /// <summary>
        /// Lays out two score panels mirrored about the safe area's centre with a 100-pixel gap,
        /// and puts each team's flag icon on the outer side of its panel. A taken or dropped marker
        /// is overlaid on any flag not at home, then the scores are printed centred on the panels.
        /// Example: with a centre X of 640 and a panel width of 200, red starts at 390 and ends at
        /// 590, and blue starts at 690.
        /// </summary>
        public override void DrawGameModeHudElements(SpriteBatch spriteBatch)
        {
            Rectangle titleSafeArea = Game.Instance.TitleSafeArea;
            // Copying the source rectangles keeps each sprite's width and height; only X and Y are
            // moved below.
            Rectangle scoreRedRect = hudScoreRedSource;
            Rectangle scoreBlueRect = hudScoreBlueSource;
            Rectangle flagRedRect = hudFlagRedSource;
            Rectangle flagBlueRect = hudFlagBlueSource;

            scoreRedRect.X = titleSafeArea.Center.X - hudScoreRedSource.Width - 50;
            scoreRedRect.Y = titleSafeArea.Top;
            scoreBlueRect.X = titleSafeArea.Center.X + 50;
            scoreBlueRect.Y = titleSafeArea.Top;

            flagRedRect.X = scoreRedRect.X - flagRedRect.Width;
            flagRedRect.Y = scoreRedRect.Y;
            flagBlueRect.X = scoreBlueRect.X + scoreBlueRect.Width;
            flagBlueRect.Y = scoreBlueRect.Y;

            spriteBatch.Draw(HudManager.Instance.SpriteSheet.Texture, scoreRedRect, hudScoreRedSource, Color.White);
            spriteBatch.Draw(HudManager.Instance.SpriteSheet.Texture, scoreBlueRect, hudScoreBlueSource, Color.White);
            spriteBatch.Draw(HudManager.Instance.SpriteSheet.Texture, flagRedRect, hudFlagRedSource, Color.White);
            spriteBatch.Draw(HudManager.Instance.SpriteSheet.Texture, flagBlueRect, hudFlagBlueSource, Color.White);

            if (!redFlag.IsAtHome)
            {
                if (redFlag.Carrier != null)
                {
                    // The redFlag is currently taken. Display this.
                    Rectangle takenSource = hudFlagTakenSource;
                    Rectangle takenRect = takenSource;
                    // The marker sits 8 pixels into the flag icon. On blink frames it grows 20
                    // pixels each way and shifts back 10, so it swells by 10 on every side around
                    // the same centre.
                    takenRect.X = flagRedRect.X + 8;
                    takenRect.Y = flagRedRect.Y;
                    if (blinkToggle)
                    {
                        takenRect.Width += 20;
                        takenRect.Height += 20;
                        takenRect.X -= 10;
                        takenRect.Y -= 10;
                    }
                    spriteBatch.Draw(HudManager.Instance.SpriteSheet.Texture, takenRect, takenSource, Color.White);
                }
                else
                {
                    // The redFlag is currently dropped. Display this.
                    Rectangle droppedSource = hudFlagDroppedSource;
                    Rectangle droppedRect = droppedSource;
                    droppedRect.X = flagRedRect.X + 8;
                    droppedRect.Y = flagRedRect.Y;
                    if (blinkToggle)
                    {
                        // A dropped flag's marker bobs 25 pixels down on blink frames instead of
                        // growing.
                        droppedRect.Y += 25;
                    }
                    spriteBatch.Draw(HudManager.Instance.SpriteSheet.Texture, droppedRect, droppedSource, Color.White);
                }
            }

            // Same markers for blue, anchored on the blue flag icon.
            if (!blueFlag.IsAtHome)
            {
                if (blueFlag.Carrier != null)
                {
                    // The blueFlag is currently taken. Display this.
                    Rectangle takenSource = hudFlagTakenSource;
                    Rectangle takenRect = takenSource;
                    takenRect.X = flagBlueRect.X + 8;
                    takenRect.Y = flagBlueRect.Y;
                    if (blinkToggle)
                    {
                        takenRect.Width += 20;
                        takenRect.Height += 20;
                        takenRect.X -= 10;
                        takenRect.Y -= 10;
                    }
                    spriteBatch.Draw(HudManager.Instance.SpriteSheet.Texture, takenRect, takenSource, Color.White);
                }
                else
                {
                    // The blueFlag is currently dropped. Display this.
                    Rectangle droppedSource = hudFlagDroppedSource;
                    Rectangle droppedRect = droppedSource;
                    droppedRect.X = flagBlueRect.X + 8;
                    droppedRect.Y = flagBlueRect.Y;
                    if (blinkToggle)
                    {
                        droppedRect.Y += 25;
                    }
                    spriteBatch.Draw(HudManager.Instance.SpriteSheet.Texture, droppedRect, droppedSource, Color.White);
                }
            }

            // Draw the scores on top of the score panels
            SpriteFont font = HudManager.Instance.HudBigFont;
            StringBuilder redScoreString = RedTeamScoreString;
            StringBuilder blueScoreString = BlueTeamScoreString;
            Vector2 redScoreSize = font.MeasureString(redScoreString);
            Vector2 blueScoreSize = font.MeasureString(blueScoreString);
            Vector2 redScorePosition = new Vector2(scoreRedRect.Center.X, scoreRedRect.Center.Y);
            Vector2 blueScorePosition = new Vector2(scoreBlueRect.Center.X, scoreBlueRect.Center.Y);
            // To centre the text, half the measured size is subtracted from the panel centre.
            // Example: text 30 by 40 at centre (400, 60) starts at (385, 40).
            redScorePosition -= (redScoreSize / 2.0f);
            blueScorePosition -= (blueScoreSize / 2.0f);
            // Snap to the nearest pixels to make sure the font draws cleanly.
            Util.Round(ref redScorePosition);
            Util.Round(ref blueScorePosition);

            spriteBatch.DrawString(font, redScoreString, redScorePosition, Color.White);
            spriteBatch.DrawString(font, blueScoreString, blueScorePosition, Color.White);

            // The base mode's HUD elements are drawn after the ones above.
            base.DrawGameModeHudElements(spriteBatch);
        }

        /// <summary>
        /// A coloured team portal turns away players of the other team. Non-player entities, and
        /// portals of any other colour, always let the entity through.
        /// </summary>
        public override bool EntityEnterPortal(Portal portal, Entity entity)
        {
            // Don't allow enemy players to go through team portals.
            Player player = entity as Player;
            if (player != null)
            {
                if (portal.Color == Portal.PortalColor.Blue && player.Team != Team.Blue)
                    return false;
                else if (portal.Color == Portal.PortalColor.Red && player.Team != Team.Red)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// A leaving carrier drops the flag just as on death, so the flag isn't left tied to a
        /// player who is gone.
        /// </summary>
        public override void OnPlayerLeave(Player player)
        {
            // Drop the flag if the player was carrying one.
            if (redFlag.Carrier == player)
                OnFlagDropped(player, redFlag);
            else if (blueFlag.Carrier == player)
                OnFlagDropped(player, blueFlag);
        }

        /// <summary>
        /// Sends one recipient the full flag state: both carriers, then for each flag its at-home
        /// bool, followed by a position only when the flag is away. The CtfFlagStates case in
        /// ReceivePacket reads the fields in exactly this order, so the two must change together.
        /// </summary>
        public override void SendGameState(NetworkGamer recipient)
        {
            PacketWriter packetWriter = NetworkManager.Instance.PacketWriter;
            packetWriter.Write(PacketType.CtfFlagStates);
            packetWriter.Write(redFlag.Carrier);
            packetWriter.Write(blueFlag.Carrier);
            packetWriter.Write(redFlag.IsAtHome);
            if (!redFlag.IsAtHome)
                packetWriter.WritePosition(redFlag.Position);
            packetWriter.Write(blueFlag.IsAtHome);
            if (!blueFlag.IsAtHome)
                packetWriter.WritePosition(blueFlag.Position);
            NetworkManager.Instance.SendData(SendDataOptions.ReliableInOrder, recipient);
        }

        /// <summary>
        /// Applies host packets on a client. Full state and drops are read directly. The other flag
        /// events share a player-then-team prefix and are replayed through the host's own handlers,
        /// which play the cues and messages locally; because the client isn't the host, nothing is
        /// resent.
        /// </summary>
        public void ReceivePacket(PacketType packetType, PacketReader packetReader)
        {
            switch (packetType)
            {
                case PacketType.CtfFlagStates:
                    redFlag.Carrier = packetReader.ReadPlayer();
                    blueFlag.Carrier = packetReader.ReadPlayer();
                    redFlag.IsAtHome = packetReader.ReadBoolean();
                    if (!redFlag.IsAtHome)
                        redFlag.Position = packetReader.ReadPosition();
                    blueFlag.IsAtHome = packetReader.ReadBoolean();
                    if (!blueFlag.IsAtHome)
                        blueFlag.Position = packetReader.ReadPosition();
                    break;
                case PacketType.CtfFlagDropped:
                    {
                        Team flagTeam = (Team)packetReader.ReadByte();
                        Flag flag = flagTeam == Team.Blue ? blueFlag : redFlag;
                        flag.DropFlag();
                        // The position is assigned after DropFlag, so the flag ends up at the
                        // position the host sent.
                        flag.Position = packetReader.ReadPosition();
                        break;
                    }
                default:
                    {
                        // By default, all incoming packets should have one byte for the player id and flag team.
                        byte playerId = packetReader.ReadByte();
                        Player player = NetworkManager.Instance.FindPlayerById(playerId);
                        Team flagTeam = (Team)packetReader.ReadByte();
                        Flag flag = flagTeam == Team.Blue ? blueFlag : redFlag;

                        switch (packetType)
                        {
                            case PacketType.CtfFlagTaken:
                                OnFlagTaken(player, flag);
                                break;
                            case PacketType.CtfFlagReturned:
                                // A null player, as produced from the id 0 written for automatic
                                // returns, selects the automatic-return handler.
                                if (player != null)
                                    OnFlagReturned(player, flag);
                                else
                                    OnFlagAutomaticallyReturned(flag);
                                break;
                            case PacketType.CtfFlagCaptured:
                                OnFlagCaptured(player, flag);
                                break;
                        }
                        break;
                    }
            }
        }
    }// END of class: CaptureTheFlag
}// END of namespace: Sollevia
