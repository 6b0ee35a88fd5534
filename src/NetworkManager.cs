/*
 * Keeps the game in sync with a peer-to-peer XNA network session: it creates, joins and tears down
 * the session, decides which lobby, loading and in-game steps happen, and turns game events into
 * packets and packets back into game changes. Every send goes through one shared PacketWriter and
 * every receive through one shared PacketReader. Update drives it each frame: it sends periodic
 * local-player and projectile updates, pumps the session, reads packets per local gamer, and
 * retries weapon pickups that had to wait. Remote players are found through NetworkGamer.Tag.
 * Remote projectiles and dropped weapons are found through dictionaries keyed by the sending
 * gamer's id combined with that gamer's local id.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;

namespace Sollevia
{
    /// <summary>
    /// Single instance reached as NetworkManager.Instance elsewhere in this class. With no session,
    /// IsHost is true and IsClient false, so single-player code runs as the host.
    /// </summary>
    public class NetworkManager : ComponentBase<NetworkManager>
    {
        public NetworkManager()
        {
            loadingName = "Networking";
            // The timer repeats, so Update fires a send each time the interval elapses, not just
            // once.
            sendDataTimer.InfiniteLoop();
        }

        public override void Initialize()
        {
            base.Initialize();

            // Settings changes and window closing matter here: changes are broadcast by the host,
            // and closing the window while the session is still in the lobby cancels that session.
            GuiManager.Instance.GameSettingsWindow.SettingsChanged += new SettingsChangedEventHandler(GameSettingsWindow_SettingsChanged);
            GuiManager.Instance.GameSettingsWindow.Closed += new WindowClosedEventHandler(GameSettingsWindow_Closed);
        }

        /// <summary>
        /// The projectile and weapon maps hold entity ids from the level being unloaded. Pending
        /// pickups point at entities of that level too, so all three are cleared to stop lookups
        /// from reaching entities of another level.
        /// </summary>
        public override void OnUnloadLevel()
        {
            projectiles.Clear();
            weapons.Clear();
            queuedWeaponPickups.Clear();
        }

        public void OnEndGame()
        {
            // Broadcasts the end time so every peer calls GameMode.OnEndGame with the same value.
            if (networkSession != null)
            {
                SendEndGame();
            }
        }

        public void OnReturnToLobby()
        {
            // Only the host ends the game. The resulting GameEnded event sends clients back to the
            // lobby through the GameEnded handler.
            if (networkSession != null && networkSession.IsHost)
            {
                networkSession.EndGame();
            }
        }

        public void OnReturnToMainMenu()
        {
            if (networkSession != null)
            {
                // Disposing and nulling the session turns IsNetworkGame false, and Update then
                // stops sending and reading.
                networkSession.Dispose();
                networkSession = null;
            }
        }

        /// <summary>
        /// Order each frame: periodic sends, then networkSession.Update, which raises the session
        /// events handled below, then packet reading, then the retry of queued pickups. The session
        /// is checked again before reading because the error path or an event handler may have
        /// disposed it.
        /// </summary>
        public override void Update(TimeSpan elapsedTime)
        {
            if (networkSession != null)
            {
                // Send updates if in game
                if (Game.Instance.GameState == GameState.InGame && sendDataTimer.AddTime(elapsedTime))
                {
                    foreach (EntityReference<Player> localPlayer in Game.Instance.LocalPlayers)
                    {
                        // Each local player writes and sends its own update through the shared
                        // writer.
                        localPlayer.Target.GetComponent<LocalPlayerNetworkComponent>().SendUpdate(packetWriter);
                    }

                    foreach (Projectile projectile in EntityManager.Instance.ProjectileEntities)
                    {
                        projectile.GetComponent<ProjectileNetworkComponent>().SendUpdate(packetWriter);
                    }
                }

                // Update network session
                try
                {
                    // An InvalidOperationException from the session update is treated as a lost
                    // connection. The session is dropped, a running game returns to the main menu,
                    // and any open windows give way to an error box.
                    networkSession.Update();
                }
                catch (InvalidOperationException)
                {
                    if (networkSession != null)
                    {
                        networkSession.Dispose();
                        networkSession = null;
                    }

                    if (Game.Instance.GameState == GameState.InGame)
                    {
                        Game.Instance.ReturnToMainMenu();
                    }

                    GuiManager.Instance.ClearWindows();
                    GuiManager.Instance.ShowMessageBox("Unexpected network error, you have been disconnected");
                }
            }

            if (networkSession != null)
            {
                // Read incoming packets
                foreach (LocalNetworkGamer gamer in networkSession.LocalGamers)
                {
                    ReadIncomingPackets(gamer);
                }
            }

            // Players who died queue up weapon pickup events to avoid state inconsistencies while they are dead
            for (int i = 0; i < queuedWeaponPickups.Count; ++i)
            {
                // A pending pickup holds entity ids rather than references, so a weapon or player
                // that has since been removed resolves to null. Every branch except "player exists
                // but is dead" removes the entry, so a dead player's pickup stays queued across
                // frames until respawn.
                WeaponPickupEvent weaponPickup = queuedWeaponPickups[i];
                Weapon weapon = weaponPickup.WeaponId.Entity as Weapon;
                if (weapon != null)
                {
                    Player player = weaponPickup.PlayerId.Entity as Player;
                    if (player != null)
                    {
                        if (player.Alive)
                        {
                            player.PickupWeapon(weapon);
                            queuedWeaponPickups.RemoveAt(i);
                            // Stepping i back after RemoveAt keeps the next entry from being
                            // skipped: with [A, B], removing A at i = 0 sets i to -1, the loop's
                            // ++i makes it 0, and B is checked.
                            --i;
                        }
                    }
                    else
                    {
                        // The player who picked the weapon up has left, so the weapon is removed
                        // rather than left lying around.
                        EntityManager.Instance.RemoveEntity(weapon);
                        queuedWeaponPickups.RemoveAt(i);
                        --i;
                    }
                }
                else
                {
                    queuedWeaponPickups.RemoveAt(i);
                    --i;
                }
            }
        }

        /// <summary>
        /// Drains every packet waiting for this local gamer. ReceiveData refills the shared
        /// packetReader each time, so a handler that stops reading early leaves nothing behind for
        /// the next packet.
        /// </summary>
        private void ReadIncomingPackets(LocalNetworkGamer gamer)
        {
            while (gamer.IsDataAvailable)
            {
                NetworkGamer sender;
                // Every packet starts with a PacketType, and the handlers then read the remaining
                // fields in the order the matching Send or On method wrote them.
                gamer.ReceiveData(packetReader, out sender);

                // Discard packets sent by locally controlled entities
                if (sender.IsLocal)
                {
                    // A broadcast also reaches the other local gamers on the sending machine,
                    // whose state is already current here.
                    continue;
                }

                // Look for a special packet
                PacketType packetType = packetReader.ReadPacketType();

                // While loading, only FinishedLoading is kept. It is stored by gamer id and
                // answered in OnFinishedLoading once this machine's level exists. All other
                // packets are dropped.
                if (Game.Instance.GameState == GameState.Loading)
                {
                    // Packets that can be received while loading a level
                    switch (packetType)
                    {
                        // A gamer id is added on each FinishedLoading received, so the same id can
                        // appear more than once if it is sent again.
                        case PacketType.FinishedLoading: networkGamersFinishedLoading.Add(sender.Id); break;
                    }
                }
                else if (Game.Instance.GameState != GameState.MainMenu || packetType == PacketType.GameSettings)
                {
                    // All other packets must be received while in a network session
                    switch (packetType)
                    {
                        // In the main menu (the lobby) GameSettings is the only packet accepted,
                        // because no level or players exist yet.
                        case PacketType.GameSettings:
                        {
                            GameSettings gameSettings = GameSettings.Deserialize(packetReader);
                            GuiManager.Instance.GameSettingsWindow.GameSettings = gameSettings;
                            // Loading starts only when this peer was still waiting for settings
                            // and the session is already Playing. That is the join-in-progress
                            // case, because GameStarted has already fired and skipped loading for
                            // this peer.
                            if (this.waitingForSettings && networkSession.SessionState == NetworkSessionState.Playing)
                            {
                                // Start loading the map (we do this last because calling StartLoading will change this.waitingForSettings)
                                GuiManager.Instance.RemoveWindow();
                                Game.Instance.StartLoading(gameSettings);
                            }
                            this.waitingForSettings = false;
                            break;
                        }
                        case PacketType.FinishedLoading:
                            // Any in-game peer, host or not, answers a newly loaded gamer with its
                            // own players' data, and the host also adds the authoritative state.
                            SendDataToNewClient(sender);
                            break;
                        case PacketType.EndGame:
                            ReceiveEndGame(sender);
                            break;
                        case PacketType.Scores:
                            ReceiveScores(sender);
                            break;
                        case PacketType.ServerLevelTime:
                            ReceiveServerLevelTime(sender);
                            break;
                        case PacketType.ItemSpawnStates:
                            ReceiveItemSpawnStates(sender);
                            break;
                        case PacketType.SuggestedTeam:
                            ReceiveSuggestedTeam(sender);
                            break;
                        case PacketType.PlayerUpdate:
                        case PacketType.PlayerSettings:
                        case PacketType.PlayerLoadout:
                        case PacketType.PlayerWeaponChanged:
                        case PacketType.PlayerWeaponFire:
                        case PacketType.PlayerWeaponAltFire:
                        case PacketType.PlayerStartReload:
                        case PacketType.PlayerTryBlock:
                        case PacketType.PlayerEnterPortal:
                        {
                            // The remote player's network component decodes these packet types
                            // itself; the packet is dropped when the sender has no Player in its
                            // Tag yet.
                            Player player = GetPlayer(sender);
                            if (player != null)
                            {
                                player.GetComponent<RemotePlayerNetworkComponent>().ReceivePacket(packetType, packetReader);
                            }
                            break;
                        }
                        case PacketType.RegisterDamage:
                            ReceiveRegisterDamage(sender);
                            break;
                        case PacketType.RegisterDeath:
                            ReceiveRegisterDeath(sender);
                            break;
                        case PacketType.ItemPickup:
                            ReceiveItemPickup(sender);
                            break;
                        case PacketType.WeaponDropped:
                            ReceiveWeaponDropped(sender);
                            break;
                        case PacketType.WeaponPickup:
                            ReceiveWeaponPickup(sender);
                            break;
                        case PacketType.WeaponExpire:
                            ReceiveWeaponExpire(sender);
                            break;
                        case PacketType.ProjectileCreated:
                            ReceiveProjectileCreated(sender);
                            break;
                        case PacketType.ProjectileUpdate:
                            ReceiveProjectileUpdate(sender);
                            break;
                        case PacketType.ProjectileExplode:
                            ReceiveProjectileExplode(sender);
                            break;
                        case PacketType.ProjectileEnterPortal:
                            ReceiveProjectileEnterPortal(sender);
                            break;
                        case PacketType.CtfFlagDropped:
                        case PacketType.CtfFlagTaken:
                        case PacketType.CtfFlagReturned:
                        case PacketType.CtfFlagCaptured:
                        case PacketType.CtfFlagStates:
                            // Flag packets are passed on only when the running mode is capture the
                            // flag; otherwise they are ignored.
                            CaptureTheFlag captureTheFlagGameMode = GameMode.Instance as CaptureTheFlag;
                            if (captureTheFlagGameMode != null)
                            {
                                captureTheFlagGameMode.ReceivePacket(packetType, packetReader);
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Called for each newly loaded gamer. Every machine sends its local players' settings and
        /// loadouts to that gamer, so it learns about players on all peers. Only the host sends
        /// level time, scores, item spawn timers, a team and spawn position, and the game mode's
        /// state, so those come from a single source.
        /// </summary>
        private void SendDataToNewClient(NetworkGamer gamer)
        {
            // When a client tells the host that it is finished loading, the host sends all necessary data to sync the new client

            SendPlayerSettings(gamer);
            SendPlayerLoadout(gamer);

            if (IsHost)
            {
                SendServerLevelTime(gamer);
                SendScores(gamer);
                SendItemSpawnStates(gamer);
                SendSuggestedTeam(gamer);
                GameMode.Instance.SendGameState(gamer);
            }
        }

        /// <summary>
        /// Reads the signed-in gamer first and then shows the sign-in guide when there is none, so
        /// in that case the method still returns null. Callers treat null as "not signed in". The
        /// online flag asks for an online profile only for PlayerMatch and Ranked sessions. A
        /// GuideAlreadyVisibleException is swallowed, so a guide that is already open does not
        /// throw.
        /// </summary>
        public SignedInGamer GetSignedInGamer(PlayerIndex playerIndex)
        {
            bool online = networkType == NetworkSessionType.PlayerMatch || networkType == NetworkSessionType.Ranked;
            SignedInGamer gamer = Gamer.SignedInGamers[playerIndex];

            if (gamer == null)
            {
                try
                {
                    Guide.ShowSignIn(1, online);
                }
                catch (GuideAlreadyVisibleException)
                {

                }
            }

            return gamer;
        }

        #region Network session creation and management

        public void CreateSession()
        {
            // Uses the controller that last pressed a button, so the player who chose "create"
            // becomes the session's local gamer.
            SignedInGamer gamer = GetSignedInGamer(InputManager.Instance.LastButtonPressIndex);

            // Don't create the session if the gamer specified is not signed in
            if (gamer == null)
            {
                // Don't change state, the user probably just canceled the signin guide
                return;
            }

            // Create a game session
            try
            {
                // One local gamer, up to MaxPlayers (8) players, no private slots, and no search
                // properties at creation. Session properties are filled later by
                // UpdateSessionProperties.
                networkSession = NetworkSession.Create(networkType, new List<SignedInGamer>(){gamer}, MaxPlayers, 0, null);

                OnSessionInitialized();
            }
            catch (Exception exception)
            {
                // Any creation failure closes the current window and shows the exception's own
                // message.
                GuiManager.Instance.RemoveWindow();
                GuiManager.Instance.ShowMessageBox(exception.Message);
            }
        }

        /// <summary>
        /// Closing the settings window while the session is still in the Lobby state counts as
        /// backing out, so the session is discarded. Once play has started, the session is kept.
        /// </summary>
        private void GameSettingsWindow_Closed(Window sender)
        {
            // Check to see if we need to cancel the session creation
            if (networkSession != null && networkSession.SessionState == NetworkSessionState.Lobby)
            {
                networkSession.Dispose();
                networkSession = null;
            }
        }

        public void ReadyToAcceptInvite()
        {
            // Subscribes to a static event. Each call adds another subscription, so this is called
            // once.
            NetworkSession.InviteAccepted += new EventHandler<InviteAcceptedEventArgs>(NetworkSession_InviteAccepted);
        }

        private void NetworkSession_InviteAccepted(object sender, InviteAcceptedEventArgs e)
        {
            if (e.IsCurrentSession)
            {
                // Current session also fires the invite accepted event, so ignore it
                return;
            }

            // Invites are ignored while a level loads, and the current session stays intact.
            if (Game.Instance.GameState == GameState.Loading)
            {
                return;
            }

            // Cleanup any existing session the user is in
            if (networkSession != null)
            {
                networkSession.Dispose();
                networkSession = null;
            }

            // A running game is left before joining, so the level is unloaded before the new
            // session's settings window appears.
            if (Game.Instance.GameState == GameState.InGame)
            {
                Game.Instance.ReturnToMainMenu();
            }

            GuiManager.Instance.ClearWindows();

            try
            {
                // The gamer who accepted the invite becomes the sole local gamer of the joined
                // session.
                networkSession = NetworkSession.JoinInvited(new List<SignedInGamer>() { e.Gamer });

                OnSessionInitialized();
            }
            catch (Exception exception)
            {
                GuiManager.Instance.RemoveWindow();
                GuiManager.Instance.ShowMessageBox(exception.Message);
            }
        }

        public void JoinSession(AvailableNetworkSession session)
        {
            // The host publishes NetworkManager.Version in its session properties. A missing value
            // is treated like an older host.
            int? protocolVersion = session.SessionProperties[(int)SessionProperty.Version];
            if (protocolVersion == null || protocolVersion.Value != NetworkManager.Version)
            {
                string errorMessage = "";

                // Example: our Version is 4 and the host advertises 3, so the host is older and we
                // are told we run a later version. If the host advertises 5, we are told to
                // update.
                if (protocolVersion == null || protocolVersion.Value < NetworkManager.Version)
                {
                    errorMessage = "Unable to join session. You are running a later version of the game than the host. Either ask the host to update their version of the game or find/create another session.";
                }
                else
                {
                    errorMessage = "Unable to join session. You are running an earlier version of the game than the host. You will need to update your version of the game in order to join the session.";
                }

                GuiManager.Instance.RemoveWindow();
                GuiManager.Instance.ShowMessageBox(errorMessage);
                return;
            }

            try
            {
                networkSession = NetworkSession.Join(session);

                OnSessionInitialized();
            }
            catch (Exception exception)
            {
                GuiManager.Instance.RemoveWindow();
                GuiManager.Instance.ShowMessageBox(exception.Message);
            }
        }

        public void StartGame()
        {
            // Clears the host's list before the session starts, so only gamers that report
            // FinishedLoading for this game are answered later.
            networkGamersFinishedLoading.Clear();

            networkSession.StartGame();
        }

        public void OnFinishedLoading()
        {
            if (networkSession == null)
            {
                return;
            }

            // Remote players must exist before local players are tagged and before any data is
            // sent, since packets are mapped to players through gamer tags.
            AddNetworkPlayers();

            try
            {
                AddTagToLocalPlayers();
            }
            catch (Exception exception)
            {
                // A tagging failure (local player not signed in, or not in the session) cancels
                // the network game and shows the exception message.
                Game.Instance.ReturnToMainMenu();
                GuiManager.Instance.ShowMessageBox(exception.Message);
                return;
            }

            if (networkSession.IsHost)
            {
                // Last step for host is to send everything out to all the already connected clients
                foreach (byte gamerId in networkGamersFinishedLoading)
                {
                    // A gamer that finished loading first may have left since, so the id can
                    // resolve to null and is skipped.
                    NetworkGamer gamer = networkSession.FindGamerById(gamerId);
                    if (gamer != null)
                    {
                        SendDataToNewClient(gamer);
                    }
                }

                networkGamersFinishedLoading.Clear();
            }
            else
            {
                // A client broadcasts its settings and then FinishedLoading with ReliableInOrder,
                // so peers get the settings before they answer with their own data.
                SendPlayerSettings(null);

                // Last step for a client is to tell the host it's now finished loading
                packetWriter.Write(PacketType.FinishedLoading);
                SendData(SendDataOptions.ReliableInOrder);
            }
        }
        #endregion

        #region Network Events

        /// <summary>
        /// Common setup after creating, joining, or invite-joining a session. Join-in-progress and
        /// host migration are enabled, session events are routed to the handlers below, and a
        /// non-host waits for the host's GameSettings. The settings window replaces whatever window
        /// was showing, and the host publishes map, mode and version.
        /// </summary>
        private void OnSessionInitialized()
        {
            // Allow players to join the network session
            networkSession.AllowJoinInProgress = true;

            // Allow host migration
            networkSession.AllowHostMigration = true;

            // Setup event handlers
            networkSession.GamerJoined += GamerJoined;
            // These handlers all run from inside networkSession.Update, called in Update.
            networkSession.GamerLeft += GamerLeft;
            networkSession.GameStarted += GameStarted;
            networkSession.GameEnded += GameEnded;
            networkSession.HostChanged += HostChanged;
            networkSession.SessionEnded += SessionEnded;

            // Wait for game settings from the session host, if not us
            this.waitingForSettings = !networkSession.IsHost;

            GuiManager.Instance.RemoveWindow();

            // Show the game settings window, to allow the user to see the settings and change settings if the session host
            GuiManager.Instance.AddWindow(GuiManager.Instance.GameSettingsWindow);

            UpdateSessionProperties();
        }

        /// <summary>
        /// A null recipient broadcasts to everyone; otherwise only that gamer receives each local
        /// player's settings packet.
        /// </summary>
        public void SendPlayerSettings(NetworkGamer recipient)
        {
            foreach (EntityReference<Player> localPlayer in Game.Instance.LocalPlayers)
            {
                localPlayer.Target.GetComponent<LocalPlayerNetworkComponent>().SendPlayerSettings(packetWriter, recipient);
            }
        }

        private void SendGameSettings(NetworkGamer recipient)
        {
            // The host's settings window is the source of truth, and clients overwrite theirs when
            // a GameSettings packet arrives.
            GameSettings gameSettings = GuiManager.Instance.GameSettingsWindow.GameSettings;

            packetWriter.Write(PacketType.GameSettings);
            gameSettings.Serialize(packetWriter);

            SendData(SendDataOptions.ReliableInOrder, recipient);
        }

        private void SendPlayerLoadout(NetworkGamer recipient)
        {
            foreach (EntityReference<Player> localPlayer in Game.Instance.LocalPlayers)
            {
                localPlayer.Target.GetComponent<LocalPlayerNetworkComponent>().SendPlayerLoadout(packetWriter, recipient);
            }
        }

        /// <summary>
        /// Layout after the type: blue then red team scores as Int16, only in team modes, then one
        /// 6-byte entry per gamer that has a Player: gamer id byte, kills Int16, deaths Int16, flag
        /// caps byte. Both sides must agree on whether the mode is a team mode, or the reader takes
        /// player entries as team scores.
        /// </summary>
        private void SendScores(NetworkGamer recipient)
        {
            packetWriter.Write(PacketType.Scores);
            if (GameMode.Instance is TeamGameMode)
            {
                TeamGameMode teamMode = (TeamGameMode)GameMode.Instance;
                packetWriter.Write((short)teamMode.BlueTeamScore);
                packetWriter.Write((short)teamMode.RedTeamScore);
            }

            foreach (NetworkGamer networkGamer in networkSession.AllGamers)
            {
                Player player = GetPlayer(networkGamer);
                if (player != null)
                {
                    packetWriter.Write(networkGamer.Id);
                    packetWriter.Write((short)player.Kills);
                    packetWriter.Write((short)player.Deaths);
                    packetWriter.Write((byte)player.FlagCaps);
                }
            }

            SendData(SendDataOptions.ReliableInOrder, recipient);
        }

        /// <summary>
        /// Entries are read until the packet is exhausted. Ids that no longer map to a Player are
        /// read and discarded, so later entries still line up.
        /// </summary>
        private void ReceiveScores(NetworkGamer sender)
        {
            if (GameMode.Instance is TeamGameMode)
            {
                TeamGameMode teamMode = (TeamGameMode)GameMode.Instance;
                teamMode.BlueTeamScore = packetReader.ReadInt16();
                teamMode.RedTeamScore = packetReader.ReadInt16();
            }

            while (packetReader.Position < packetReader.Length)
            {
                byte networkGamerId = packetReader.ReadByte();
                int killCount = packetReader.ReadInt16();
                int deathCount = packetReader.ReadInt16();
                int flagCaps = packetReader.ReadByte();

                Player player = FindPlayerById(networkGamerId);
                if (player != null)
                {
                    player.Kills = killCount;
                    player.Deaths = deathCount;
                    player.FlagCaps = flagCaps;
                }
            }
        }

        private void SendEndGame()
        {
            packetWriter.Write(PacketType.EndGame);
            // The end time is sent as float seconds, and ReceiveEndGame turns it back into a
            // TimeSpan.
            packetWriter.Write((float)GameMode.Instance.GameEndTime.TotalSeconds);

            SendData(SendDataOptions.ReliableInOrder);
        }

        private void ReceiveEndGame(NetworkGamer sender)
        {
            TimeSpan time = TimeSpan.FromSeconds(packetReader.ReadSingle());
            GameMode.Instance.OnEndGame(time);
        }

        private void SendServerLevelTime(NetworkGamer recipient)
        {
            packetWriter.Write(PacketType.ServerLevelTime);
            packetWriter.Write((float)Game.Instance.ServerLevelTime.TotalSeconds);

            // Sent Reliable rather than ReliableInOrder, so this packet may arrive out of order
            // with respect to the other sync packets.
            SendData(SendDataOptions.Reliable, recipient);
        }

        private void ReceiveServerLevelTime(NetworkGamer sender)
        {
            TimeSpan time = TimeSpan.FromSeconds(packetReader.ReadSingle());
            Game.Instance.ServerLevelTime = time;
        }

        /// <summary>
        /// Each entry is a spawn index (Int16) and the remaining respawn seconds (float), 6 bytes
        /// in all. Spawns that are available are left out, so the receiver keeps its own values for
        /// them.
        /// </summary>
        private void SendItemSpawnStates(NetworkGamer recipient)
        {
            // Only sends item spawn states that are unavailable
            packetWriter.Write(PacketType.ItemSpawnStates);
            foreach (ItemSpawn itemSpawn in BlockManager.Instance.ItemSpawns)
            {
                if (!itemSpawn.ItemAvailable)
                {
                    short itemSpawnId = GetItemSpawnId(itemSpawn);
                    packetWriter.Write(itemSpawnId);
                    packetWriter.Write((float)itemSpawn.SpawnTimeLeft.TotalSeconds);
                }
            }
            SendData(SendDataOptions.ReliableInOrder, recipient);
        }

        private void ReceiveItemSpawnStates(NetworkGamer sender)
        {
            // Unknown or out-of-range spawn indices are read and skipped, so later entries stay
            // aligned.
            while (packetReader.Position < packetReader.Length)
            {
                short itemSpawnId = packetReader.ReadInt16();
                float spawnTimeLeft = packetReader.ReadSingle();

                ItemSpawn itemSpawn = GetItemSpawnById(itemSpawnId);
                if (itemSpawn != null)
                {
                    itemSpawn.SpawnTimeLeft = TimeSpan.FromSeconds(spawnTimeLeft);
                }
            }
        }

        /// <summary>
        /// The host picks the team and respawns the joining gamer's Player in its own world first.
        /// The chosen team and that respawn position are then sent, so both sides place the player
        /// at the same spot.
        /// </summary>
        private void SendSuggestedTeam(NetworkGamer recipient)
        {
            Player player = GetPlayer(recipient);
            player.Team = Game.Instance.GetRandomTeam(player);
            player.Respawn();

            packetWriter.Write(PacketType.SuggestedTeam);
            packetWriter.Write((byte)player.Team);
            packetWriter.WritePosition(player.Position);

            SendData(SendDataOptions.ReliableInOrder, recipient);
        }

        /// <summary>
        /// Ends the waitingForTeam phase. From here on, a host change no longer aborts the game.
        /// </summary>
        private void ReceiveSuggestedTeam(NetworkGamer sender)
        {
            this.waitingForTeam = false;

            Team team = (Team)packetReader.ReadByte();
            Vector3 position = packetReader.ReadPosition();

            // The one team and position received are applied to every local player on this
            // machine.
            foreach (EntityReference<Player> reference in Game.Instance.LocalPlayers)
            {
                Player player = reference.Target;
                if (player != null)
                {
                    player.Team = team;
                    player.Respawn();
                    player.Position = position;
                }
            }

            // Broadcasts the new team so all peers update this machine's players.
            SendPlayerSettings(null);
        }

        private void AddNetworkPlayers()
        {
            if (networkSession != null)
            {
                foreach (NetworkGamer gamer in networkSession.RemoteGamers)
                {
                    AddNetworkPlayer(gamer);
                }

                // Make sure the players are in the EntityManager before other entities are created
                EntityManager.Instance.AddRemoveQueuedEntities();
            }
        }

        /// <summary>
        /// Creates a Remote Player named after the gamertag, links it to its NetworkGamer, and
        /// stores a reference in gamer.Tag. GetPlayer relies on that Tag to map incoming packets to
        /// this Player.
        /// </summary>
        private void AddNetworkPlayer(NetworkGamer gamer)
        {
            // Create a new body for the player
            Player player = new Player(PlayerType.Remote);
            player.GetComponent<RemotePlayerNetworkComponent>().NetworkGamer = gamer;
            player.Name = gamer.Gamertag;
            player.Initialize();

            // Add the player to the entity manager
            EntityManager.Instance.AddEntity(player);

            // Set a reference from the network session to the player
            gamer.Tag = new EntityReference<Player>(player);
        }

        private void RemoveNetworkPlayer(NetworkGamer gamer)
        {
            Player player = GetPlayer(gamer);
            // The game mode is told before removal, while the Player is still in the
            // EntityManager.
            GameMode.Instance.OnPlayerLeave(player);

            EntityManager.Instance.RemoveEntity(player);
        }

        /// <summary>
        /// Links each local Player to the LocalNetworkGamer with the same gamertag as the profile
        /// signed in on its controller. GetPlayerId and the damage and death sends depend on this
        /// link. Throws NetworkException when a profile is not signed in or is not in the session.
        /// </summary>
        private void AddTagToLocalPlayers()
        {
            if (networkSession != null)
            {
                foreach (EntityReference<Player> reference in Game.Instance.LocalPlayers)
                {
                    Player player = reference.Target;
                    if (player != null)
                    {
                        SignedInGamer signedIn = SignedInGamer.SignedInGamers[player.LocalPlayerIndex];
                        if (signedIn == null)
                        {
                            throw new NetworkException("The player must be signed in to participate in a network game");
                        }

                        // We have to find the local network gamer by matching it up with the signed in gamer
                        LocalNetworkGamer networkGamer = null;
                        foreach (LocalNetworkGamer gamer in networkSession.LocalGamers)
                        {
                            if (signedIn.Gamertag == gamer.Gamertag)
                            {
                                networkGamer = gamer;
                                break;
                            }
                        }

                        if (networkGamer == null)
                        {
                            throw new NetworkException("The player must be added to the network session in order to participate in a network game");
                        }

                        networkGamer.Tag = new EntityReference<Player>(player);
                        player.GetComponent<LocalPlayerNetworkComponent>().NetworkGamer = networkGamer;
                    }
                }
            }
        }

        /// <summary>
        /// The index in BlockManager's ItemSpawns list serves as the wire id, so every peer must
        /// build that list in the same order. A spawn not in the list gives -1, which
        /// GetItemSpawnById rejects.
        /// </summary>
        private short GetItemSpawnId(ItemSpawn itemSpawn)
        {
            return (short)BlockManager.Instance.ItemSpawns.IndexOf(itemSpawn);
        }

        private ItemSpawn GetItemSpawnById(short id)
        {
            if (id >= 0 && id < BlockManager.Instance.ItemSpawns.Count)
            {
                return BlockManager.Instance.ItemSpawns[id];
            }

            return null;
        }

        /// <summary>
        /// The id comes from whichever network component the player type carries. A local player
        /// needs AddTagToLocalPlayers to have run first, or its NetworkGamer is not set.
        /// </summary>
        public byte GetPlayerId(Player player)
        {
            if (player.PlayerType == PlayerType.Remote)
            {
                return player.GetComponent<RemotePlayerNetworkComponent>().NetworkGamer.Id;
            }

            return player.GetComponent<LocalPlayerNetworkComponent>().NetworkGamer.Id;
        }

        public Player FindPlayerById(byte id)
        {
            // Needs an active session. Returns null when the gamer has left or has no Player yet.
            NetworkGamer networkGamer = networkSession.FindGamerById(id);
            if (networkGamer != null)
            {
                return GetPlayer(networkGamer);
            }

            return null;
        }

        public Player GetPlayer(NetworkGamer networkGamer)
        {
            // Null when the gamer's Tag holds no Player reference, such as a remote gamer that has
            // not been added yet.
            EntityReference<Player> reference = networkGamer.Tag as EntityReference<Player>;
            if (reference != null)
            {
                return reference.Target;
            }

            return null;
        }

        /// <summary>
        /// In game, a joining gamer is announced and given a remote Player right away. The host
        /// also sends that gamer the current settings, which then decide whether it starts loading.
        /// </summary>
        private void GamerJoined(object sender, GamerJoinedEventArgs e)
        {
            if (Game.Instance.GameState == GameState.InGame)
            {
                HudManager.Instance.AddTextMessage("{0} has joined the game", e.Gamer.Gamertag);
            }

            GuiManager.Instance.GameSettingsWindow.UpdatePlayersLabel();

            // Only the host sends settings, so joiners never get conflicting settings from several
            // peers.
            if (networkSession.IsHost)
            {
                SendGameSettings(e.Gamer);
            }

            if (Game.Instance.GameState == GameState.InGame)
            {
                AddNetworkPlayer(e.Gamer);
            }
        }

        private void GamerLeft(object sender, GamerLeftEventArgs e)
        {
            if (Game.Instance.GameState == GameState.InGame)
            {
                HudManager.Instance.AddTextMessage("{0} has left the game", e.Gamer.Gamertag);
            }

            GuiManager.Instance.GameSettingsWindow.UpdatePlayersLabel();

            // Players are removed only in game, since lobby gamers have no Player.
            if (Game.Instance.GameState == GameState.InGame)
            {
                RemoveNetworkPlayer(e.Gamer);
            }
        }

        /// <summary>
        /// Every peer that already holds settings loads the level here, and only a peer still
        /// waiting for settings defers to the GameSettings handler. waitingForTeam then stays set
        /// until the host's SuggestedTeam packet arrives.
        /// </summary>
        private void GameStarted(object sender, GameStartedEventArgs e)
        {
            if (!this.waitingForSettings)
            {
                // Load level for host (we do this last because calling StartLoading will change this.waitingForSettings)
                GuiManager.Instance.RemoveWindow();
                Game.Instance.StartLoading(GuiManager.Instance.GameSettingsWindow.GameSettings);
            }

            this.waitingForTeam = true;
        }

        private void GameEnded(object sender, GameEndedEventArgs e)
        {
            // Only clients react here. The host reached the lobby through OnReturnToLobby before
            // calling EndGame.
            if (IsClient && Game.Instance.GameState != GameState.MainMenu)
            {
                Game.Instance.ReturnToLobby();
            }
        }

        private void HostChanged(object sender, HostChangedEventArgs e)
        {
            // While loading, or before a team has been received, the new host cannot be relied on
            // to send the pending sync data. The session is dropped and the player goes back to
            // the main menu.
            if (Game.Instance.GameState == GameState.Loading || this.waitingForTeam)
            {
                if (networkSession != null)
                {
                    networkSession.Dispose();
                    networkSession = null;
                }

                Game.Instance.ReturnToMainMenu();
                GuiManager.Instance.RemoveWindow();
                GuiManager.Instance.ShowMessageBox("Connection to host has been lost, please try again");
            }
            else if (Game.Instance.GameState == GameState.InGame)
            {
                HudManager.Instance.AddTextMessage("Host changed from {0} to {1}", e.OldHost.Gamertag, e.NewHost.Gamertag);

                // Only the machine that becomes host recreates the item-spawn and flag triggers;
                // other peers just show the message.
                if (e.NewHost.IsLocal)
                {
                    // Some blocks need to be recreated as triggers
                    foreach (ItemSpawn itemSpawn in BlockManager.Instance.ItemSpawns)
                    {
                        itemSpawn.CreateTrigger();
                    }

                    CaptureTheFlag captureTheFlagGameMode = GameMode.Instance as CaptureTheFlag;
                    if (captureTheFlagGameMode != null)
                    {
                        captureTheFlagGameMode.RedFlag.CreateTrigger();
                        captureTheFlagGameMode.BlueFlag.CreateTrigger();
                    }
                }
            }
            else if (Game.Instance.GameState == GameState.MainMenu)
            {
                GuiManager.Instance.GameSettingsWindow.UpdateGameType();

                // In the lobby, a peer that never received settings from the old host cannot
                // continue, so it leaves the session.
                if (this.waitingForSettings)
                {
                    if (networkSession != null)
                    {
                        networkSession.Dispose();
                        networkSession = null;
                    }

                    GuiManager.Instance.RemoveWindow();
                    GuiManager.Instance.ShowMessageBox("Connection to host has been lost, please try again");
                }
            }
        }

        private void SessionEnded(object sender, NetworkSessionEndedEventArgs e)
        {
            if (networkSession != null)
            {
                networkSession.Dispose();
                networkSession = null;
            }

            if (Game.Instance.GameState == GameState.InGame)
            {
                Game.Instance.ReturnToMainMenu();
            }
            else if (Game.Instance.GameState == GameState.MainMenu)
            {
                GuiManager.Instance.RemoveWindow();
            }

            // End reasons without a case get no message box.
            switch (e.EndReason)
            {
                case NetworkSessionEndReason.ClientSignedOut: GuiManager.Instance.ShowMessageBox("Game ended because you signed out"); break;
                case NetworkSessionEndReason.Disconnected: GuiManager.Instance.ShowMessageBox("You were disconnected from the game"); break;
                case NetworkSessionEndReason.HostEndedSession: GuiManager.Instance.ShowMessageBox("The host ended the game"); break;
                case NetworkSessionEndReason.RemovedByHost: GuiManager.Instance.ShowMessageBox("The host kicked you from the game"); break;
            }
        }

        /// <summary>
        /// Each settings change on the host is broadcast at once and reflected in the searchable
        /// session properties. Clients' settings changes are not sent.
        /// </summary>
        private void GameSettingsWindow_SettingsChanged()
        {
            if (networkSession != null && networkSession.IsHost)
            {
                // Send settings to all the clients
                SendGameSettings(null);
                UpdateSessionProperties();
            }
        }

        private void UpdateSessionProperties()
        {
            if (networkSession != null && networkSession.IsHost)
            {
                GameSettingsWindow window = GuiManager.Instance.GameSettingsWindow;
                // Publishes the map's index in the window's map list. When the current map name is
                // not in the list (index -1), the Map property keeps its previous value.
                int mapIndex = Util.FindIndex<MapInfo>(window.MapList, x => { return x.MapName == window.MapName; });

                if (mapIndex >= 0)
                {
                    networkSession.SessionProperties[(int)SessionProperty.Map] = mapIndex;
                }

                networkSession.SessionProperties[(int)SessionProperty.GameMode] = (int)window.GameMode;
                // Version is rewritten with every update, so JoinSession on other machines always
                // finds it.
                networkSession.SessionProperties[(int)SessionProperty.Version] = NetworkManager.Version;
            }
        }
        #endregion

        #region Weapons and items

        /// <summary>
        /// The item spawn index (Int16) and picking player's id (byte) are broadcast; receivers
        /// apply the pickup only when both resolve.
        /// </summary>
        public void OnItemPickup(ItemSpawn itemSpawn, Player player)
        {
            short itemId = GetItemSpawnId(itemSpawn);
            byte playerId = GetPlayerId(player);

            packetWriter.Write(PacketType.ItemPickup);
            packetWriter.Write(itemId);
            packetWriter.Write(playerId);

            SendData(SendDataOptions.ReliableInOrder);
        }

        private void ReceiveItemPickup(NetworkGamer sender)
        {
            short itemId = packetReader.ReadInt16();
            byte playerId = packetReader.ReadByte();

            ItemSpawn itemSpawn = GetItemSpawnById(itemId);
            Player player = FindPlayerById(playerId);
            if (itemSpawn != null && player != null)
            {
                itemSpawn.PlayerPickupItem(player);
            }
        }

        /// <summary>
        /// The weapon is identified by its UniqueWeaponId, which RegisterDeath or
        /// ReceiveRegisterDeath assigned when it was dropped. Receivers that never registered that
        /// id ignore the packet.
        /// </summary>
        public void OnWeaponDropped(Weapon weapon, Vector3 position, Quaternion rotation, float dropTime)
        {
            uint weaponId = weapon.UniqueWeaponId;

            packetWriter.Write(PacketType.WeaponDropped);
            packetWriter.Write(weaponId);
            packetWriter.WritePosition(position);
            packetWriter.WriteCompressedQuaternion(rotation);
            packetWriter.Write(dropTime);

            SendData(SendDataOptions.ReliableInOrder);
        }

        private void ReceiveWeaponDropped(NetworkGamer sender)
        {
            uint weaponId = packetReader.ReadUInt32();
            Vector3 position = packetReader.ReadPosition();
            Quaternion rotation = packetReader.ReadCompressedQuaternion();
            float dropTime = packetReader.ReadSingle();

            // The rotation is written compressed, and the reader must use the matching compressed
            // read.
            Weapon weapon = GetWeapon(weaponId);
            if (weapon != null)
            {
                weapon.SetDropTarget(position, rotation, dropTime);
            }
        }

        /// <summary>
        /// Broadcasts weapon id then player id, matching the read order in ReceiveWeaponPickup.
        /// </summary>
        public void OnWeaponPickup(Weapon weapon, Player player)
        {
            uint weaponId = weapon.UniqueWeaponId;
            byte playerId = GetPlayerId(player);

            packetWriter.Write(PacketType.WeaponPickup);
            packetWriter.Write(weaponId);
            packetWriter.Write(playerId);

            SendData(SendDataOptions.ReliableInOrder);
        }

        private void ReceiveWeaponPickup(NetworkGamer sender)
        {
            uint weaponId = packetReader.ReadUInt32();
            byte playerId = packetReader.ReadByte();

            Weapon weapon = GetWeapon(weaponId);
            if (weapon != null)
            {
                Player player = FindPlayerById(playerId);
                if (player != null)
                {
                    // A dead player cannot take the weapon yet, so the pickup is stored by entity
                    // ids and retried in Update once the player is alive.
                    if (player.Alive)
                    {
                        player.PickupWeapon(weapon);
                    }
                    else
                    {
                        // The player is dead, so queue the weapon pickup event
                        queuedWeaponPickups.Add(new WeaponPickupEvent() { PlayerId = player.UniqueEntityId, WeaponId = weapon.UniqueEntityId });
                    }
                }
                else
                {
                    // The weapon is known but its picker has left, so the weapon is removed, as in
                    // the queued case.
                    EntityManager.Instance.RemoveEntity(weapon);
                }
            }
        }

        /// <summary>
        /// Broadcasts only the weapon id; receivers remove the weapon if it is registered.
        /// </summary>
        public void OnWeaponExpire(Weapon weapon)
        {
            uint weaponId = weapon.UniqueWeaponId;

            packetWriter.Write(PacketType.WeaponExpire);
            packetWriter.Write(weaponId);

            SendData(SendDataOptions.ReliableInOrder);
        }

        private void ReceiveWeaponExpire(NetworkGamer sender)
        {
            uint weaponId = packetReader.ReadUInt32();

            Weapon weapon = GetWeapon(weaponId);
            if (weapon != null)
            {
                EntityManager.Instance.RemoveEntity(weapon);
            }
        }
        #endregion

        #region Projectiles
        /// <summary>
        /// The gamer id goes in the upper 16 bits and the local projectile id in the lower 16, so
        /// ids from different senders never collide. Example: gamer 3, projectile 5 gives 5 + (3
        /// &lt;&lt; 16) = 196613.
        /// </summary>
        private uint GetProjectileUniqueId(byte gamerId, ushort projectileId)
        {
            // Combine the network gamer id and the projectile id
            return projectileId + ((uint)gamerId << 16);
        }

        private void RegisterProjectile(byte gamerId, ushort projectileId, Projectile projectile)
        {
            uint uniqueProjectileId = GetProjectileUniqueId(gamerId, projectileId);
            // Registering the same combined id again replaces the earlier entry.
            projectiles[uniqueProjectileId] = projectile.UniqueEntityId;
        }

        private Projectile GetProjectile(byte gamerId, ushort projectileId)
        {
            uint uniqueProjectileId = GetProjectileUniqueId(gamerId, projectileId);

            UniqueEntityId uniqueEntityId;
            if (projectiles.TryGetValue(uniqueProjectileId, out uniqueEntityId))
            {
                // Null when the entity has since been removed or is not a Projectile.
                return uniqueEntityId.Entity as Projectile;
            }

            return null;
        }

        /// <summary>
        /// Same packing as projectile ids: the gamer id in the high 16 bits and the local weapon id
        /// in the low 16.
        /// </summary>
        private uint GetWeaponUniqueId(byte gamerId, ushort weaponId)
        {
            return weaponId + ((uint)gamerId << 16);
        }

        private void RegisterWeapon(byte gamerId, ushort weaponId, Weapon weapon)
        {
            uint uniqueWeaponId = GetWeaponUniqueId(gamerId, weaponId);
            // The weapon keeps the packed id, so the OnWeapon methods can send it without looking
            // it up.
            weapon.UniqueWeaponId = uniqueWeaponId;
            weapons[uniqueWeaponId] = weapon.UniqueEntityId;
        }

        private Weapon GetWeapon(uint id)
        {
            UniqueEntityId uniqueEntityId;
            if (weapons.TryGetValue(id, out uniqueEntityId))
            {
                return uniqueEntityId.Entity as Weapon;
            }

            return null;
        }

        /// <summary>
        /// The sender owns the projectile. Its local id combined with the sender's gamer id keys
        /// later update, explode and portal packets. The fields after the type depend on the type,
        /// so the reader must follow the same branch the sender wrote.
        /// </summary>
        private void ReceiveProjectileCreated(NetworkGamer sender)
        {
            // Decode and create the new projectile
            ushort localProjectileId = packetReader.ReadUInt16();
            ProjectileType projectileType = (ProjectileType)packetReader.ReadSByte();

            Player owner = GetPlayer(sender);
            Projectile projectile;

            switch (projectileType)
            {
                case ProjectileType.Rocket:
                case ProjectileType.ShockBall:
                {
                    Vector3 position = packetReader.ReadPosition();
                    Vector3 targetPosition = packetReader.ReadPosition();
                    Vector3 normal = packetReader.ReadNormal();
                    float speed = packetReader.ReadSingle();

                    if (projectileType == ProjectileType.Rocket)
                    {
                        projectile = EntityManager.Instance.CreateRocket(owner, position, targetPosition, normal, speed);
                    }
                    else
                    {
                        projectile = EntityManager.Instance.CreateShockBall(owner, position, targetPosition, normal, speed);
                    }

                    break;
                }
                case ProjectileType.CocoFlash:
                case ProjectileType.Banana:
                {
                    Vector3 position = packetReader.ReadPosition();
                    Quaternion rotation = packetReader.ReadCompressedQuaternion();
                    Vector3 velocity = packetReader.ReadVelocity();
                    Vector3 angularVelocity = packetReader.ReadAngularVelocity();

                    if (projectileType == ProjectileType.CocoFlash)
                    {
                        projectile = EntityManager.Instance.CreateCocoFlash(owner, position, rotation, velocity, angularVelocity, false);
                    }
                    else
                    {
                        // Only Banana carries an extra explosion time after the shared fields.
                        TimeSpan explosionTime = TimeSpan.FromSeconds(packetReader.ReadSingle());
                        projectile = EntityManager.Instance.CreateBananaProjectile(owner, position, rotation, velocity, angularVelocity, explosionTime, null, null, false);
                    }

                    break;
                }
                default:
                    // Unknown types are not created or registered, and any later packets for that
                    // id are dropped by GetProjectile.
                    return;
            }

            // Register the projectile for future updates and events
            RegisterProjectile(sender.Id, localProjectileId, projectile);
        }

        private void ReceiveProjectileUpdate(NetworkGamer sender)
        {
            ushort localProjectileId = packetReader.ReadUInt16();

            Projectile projectile = GetProjectile(sender.Id, localProjectileId);
            if (projectile != null)
            {
                ProjectileNetworkComponent networkComponent = projectile.GetComponent<ProjectileNetworkComponent>();
                if (networkComponent != null)
                {
                    networkComponent.ReceiveUpdate(packetReader);
                }
            }
        }

        /// <summary>
        /// When the projectile is unknown, the rest of the packet is left unread, since the next
        /// ReceiveData refills the reader.
        /// </summary>
        private void ReceiveProjectileExplode(NetworkGamer sender)
        {
            ushort localProjectileId = packetReader.ReadUInt16();

            Projectile projectile = GetProjectile(sender.Id, localProjectileId);
            if (projectile != null)
            {
                Vector3 position = packetReader.ReadPosition();
                Vector3 normal = packetReader.ReadNormal();

                projectile.Position = position;

                if (projectile is ShockProjectile)
                {
                    ShockProjectile shockProjectile = (ShockProjectile)projectile;

                    // The extra flag exists only for shock projectiles. It chooses ShockExplode
                    // for a direct hit, and the normal Explode otherwise.
                    bool direct = packetReader.ReadBoolean();
                    if (direct)
                    {
                        shockProjectile.ShockExplode();
                    }
                    else
                    {
                        projectile.Explode(normal);
                    }
                }
                else
                {
                    projectile.Explode(normal);
                }
            }
        }

        private void ReceiveProjectileEnterPortal(NetworkGamer sender)
        {
            ushort localProjectileId = packetReader.ReadUInt16();

            Projectile projectile = GetProjectile(sender.Id, localProjectileId);
            if (projectile != null)
            {
                projectile.GetComponent<ProjectileNetworkComponent>().ReceiveEnterPortal(packetReader);
            }
        }
        #endregion

        #region Damage and death registration

        /// <summary>
        /// Damage is applied and reported by the aggressor's machine only, so each hit is counted
        /// once. It goes through the aggressor's own gamer, so receivers map the sender to the
        /// aggressor. The packet is victim id, damage as Int32, type byte and direction normal,
        /// sent Reliable without ordering.
        /// </summary>
        public void RegisterDamage(Player victim, Player aggressor, int damageAmount, DamageType damageType, Vector3 damageDirection)
        {
            if (aggressor.PlayerType == PlayerType.Remote)
            {
                return;
            }

            GameMode.Instance.RegisterDamage(victim, aggressor, damageAmount, damageType, damageDirection);

            byte victimId = GetPlayerId(victim);

            packetWriter.Write(PacketType.RegisterDamage);
            packetWriter.Write(victimId);
            packetWriter.Write(damageAmount);
            packetWriter.Write((byte)damageType);
            packetWriter.WriteNormal(damageDirection);

            LocalNetworkGamer localGamer = aggressor.GetComponent<LocalPlayerNetworkComponent>().NetworkGamer;
            localGamer.SendData(packetWriter, SendDataOptions.Reliable);
        }

        /// <summary>
        /// Deaths are reported only by the victim's machine, through the victim's gamer, so
        /// receivers map the sender to the victim. The selected weapon is captured before
        /// GameMode.RegisterDeath. If the weapon has no owner afterwards, it is registered under
        /// the victim's id and its LocalWeaponId, and that id is sent. 0 means no weapon to
        /// register.
        /// </summary>
        public void RegisterDeath(Player victim, Player aggressor, int damageAmount, DamageType damageType, Vector3 damageDirection)
        {
            if (victim.PlayerType == PlayerType.Remote)
            {
                return;
            }

            Weapon weapon = victim.SelectedWeapon;
            PlayerAnimationComponent.AnimationID deathAnimation = PlayerAnimationComponent.AnimationID.None;

            // The game mode may choose the death animation through the ref argument, and that
            // choice is sent so remote machines play the same one.
            GameMode.Instance.RegisterDeath(victim, aggressor, damageAmount, damageType, damageDirection, ref deathAnimation);

            ushort weaponId = 0;
            if (weapon != null && weapon.Owner == null)
            {
                weaponId = weapon.LocalWeaponId;
                RegisterWeapon(GetPlayerId(victim), weaponId, weapon);
            }

            byte aggressorId = GetPlayerId(aggressor);

            packetWriter.Write(PacketType.RegisterDeath);
            packetWriter.Write(aggressorId);
            packetWriter.Write(damageAmount);
            packetWriter.Write((byte)damageType);
            packetWriter.WriteNormal(damageDirection);
            packetWriter.Write((sbyte)deathAnimation);
            packetWriter.Write(weaponId);

            LocalNetworkGamer localGamer = victim.GetComponent<LocalPlayerNetworkComponent>().NetworkGamer;
            localGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
        }

        private void ReceiveRegisterDamage(NetworkGamer sender)
        {
            byte victimId = packetReader.ReadByte();
            int damageAmount = packetReader.ReadInt32();
            DamageType damageType = (DamageType)packetReader.ReadByte();
            Vector3 damageDirection = packetReader.ReadNormal();
    
            Player victim = FindPlayerById(victimId);
            Player aggressor = GetPlayer(sender);
            if (victim != null && aggressor != null)
            {
                GameMode.Instance.RegisterDamage(victim, aggressor, damageAmount, damageType, damageDirection);
            }
        }

        private void ReceiveRegisterDeath(NetworkGamer sender)
        {
            // Fields are read in the order RegisterDeath wrote them, including the weapon id read
            // after the player lookups.
            byte aggressorId = packetReader.ReadByte();
            int damageAmount = packetReader.ReadInt32();
            DamageType damageType = (DamageType)packetReader.ReadByte();
            Vector3 damageDirection = packetReader.ReadNormal();
            PlayerAnimationComponent.AnimationID deathAnimation = (PlayerAnimationComponent.AnimationID)packetReader.ReadSByte();

            Player victim = GetPlayer(sender);
            Player aggressor = FindPlayerById(aggressorId);
            ushort weaponId = packetReader.ReadUInt16();

            if (victim != null && aggressor != null)
            {
                Weapon weapon = victim.SelectedWeapon;

                // The received animation is passed in by ref, so the game mode here starts from
                // the sender's choice.
                GameMode.Instance.RegisterDeath(victim, aggressor, damageAmount, damageType, damageDirection, ref deathAnimation);

                // A non-zero id registers the victim's dropped weapon under the sender's gamer id,
                // the same packed id the victim's machine built, so later weapon packets match on
                // both sides.
                if (weaponId != 0 && weapon != null && weapon.Owner == null)
                {
                    RegisterWeapon(sender.Id, weaponId, weapon);
                }
            }
        }
        #endregion

        #region Sending data
        /// <summary>
        /// All broadcasts go out through the first local gamer, whatever local player the data
        /// describes. This needs a live session with at least one local gamer.
        /// </summary>
        public void SendData(SendDataOptions options)
        {
            networkSession.LocalGamers[0].SendData(packetWriter, options);
        }

        public void SendData(SendDataOptions options, NetworkGamer recipient)
        {
            // A null recipient means broadcast, so callers can pass their recipient argument
            // through unchanged.
            if (recipient == null)
            {
                SendData(options);
                return;
            }

            networkSession.LocalGamers[0].SendData(packetWriter, options, recipient);
        }
        #endregion

        #region Game Logic Properties

        /// <summary>
        /// Exposed so components can write their own packets into the same buffer before calling
        /// SendData.
        /// </summary>
        public PacketWriter PacketWriter
        {
            get
            {
                return packetWriter;
            }
        }

        public bool IsNetworkGame
        {
            get
            {
                return networkSession != null;
            }
        }

        public bool IsHost
        {
            get
            {
                // True without a session, so code that runs host-only work does it in
                // single-player games too.
                return networkSession == null || networkSession.IsHost;
            }
        }

        public bool IsClient
        {
            get
            {
                return networkSession != null && !networkSession.IsHost;
            }
        }

        public NetworkSessionType NetworkType
        {
            get
            {
                return networkType;
            }
            set
            {
                networkType = value;
            }
        }

        public NetworkSession NetworkSession
        {
            get
            {
                return networkSession;
            }
        }
        #endregion

        /// <summary>
        /// Null whenever no network game is active. Every teardown path disposes it and then sets
        /// it to null.
        /// </summary>
        private NetworkSession networkSession;
        /// <summary>
        /// True from session start for non-hosts until the first GameSettings packet. It decides
        /// whether GameStarted or that packet starts loading, and whether a lobby host change drops
        /// the session.
        /// </summary>
        private bool waitingForSettings;
        /// <summary>
        /// Set when a game starts and cleared by SuggestedTeam. While set, a host change aborts the
        /// game.
        /// </summary>
        private bool waitingForTeam;

        /// <summary>
        /// Shared by every send. A sequence of writes has to be followed by its SendData before
        /// another packet is begun.
        /// </summary>
        private PacketWriter packetWriter = new PacketWriter();
        private PacketReader packetReader = new PacketReader();
        /// <summary>
        /// Built with UpdateRate, 0.1 seconds, which paces the periodic sends in Update.
        /// </summary>
        private GameTimer sendDataTimer = new GameTimer(UpdateRate);

        /// <summary>
        /// Published by the host as a session property and compared exactly in JoinSession.
        /// </summary>
        public const int Version = 4;
        /// <summary>
        /// Passed as the session's player limit in CreateSession.
        /// </summary>
        public const int MaxPlayers = 8;
        public static readonly TimeSpan UpdateRate = TimeSpan.FromSeconds(0.1);

        // Entities created remotely, key is combination of gamer id and local projectile id
        private Dictionary<uint, UniqueEntityId> projectiles = new Dictionary<uint, UniqueEntityId>();

        // Entities created remotely, key is combination of gamer id and local weapon id
        private Dictionary<uint, UniqueEntityId> weapons = new Dictionary<uint, UniqueEntityId>();

        // Host or client
        private NetworkSessionType networkType = NetworkSessionType.PlayerMatch;

        // Host only
        private List<byte> networkGamersFinishedLoading = new List<byte>();

        // Clients only
        private List<WeaponPickupEvent> queuedWeaponPickups = new List<WeaponPickupEvent>();
    }
}
