using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using System.Xml.Serialization;

namespace Sollevia
{
    /// <summary>
    /// Keeps one settings record and one storage device per local player slot (four slots, indexed
    /// by PlayerIndex). A null device slot means that player's settings have not come from storage
    /// yet.
    /// </summary>
    public class SettingsManager : ComponentBase<SettingsManager>
    {
        private const string TitleName = "Sollevia360";
        private const string SaveFileName = "player_settings.xml";

        /// <summary>
        /// Every slot is filled with defaults in Initialize, so GetSettings never returns null,
        /// even before any load.
        /// </summary>
        private PlayerSettings[] playerSettings = new PlayerSettings[4];
        private StorageDevice[] storageDevices = new StorageDevice[4];
        private Queue<QueuedStorageCommand> queuedCommands = new Queue<QueuedStorageCommand>();
        /// <summary>
        /// Set before the selector opens and cleared at the end of its callback; BlockUntilFinished
        /// spins on this flag, so it must be cleared on every path or the wait never ends.
        /// </summary>
        private volatile bool waitingForStorage = false;

        public SettingsManager()
        {
            loadingName = "Settings";
        }

        public override void Initialize()
        {
            base.Initialize();

            for ( int i = 0; i < 4; i++ )
            {
                playerSettings[i] = new PlayerSettings();

                SetDefaultSettings((PlayerIndex)i);
            }

            // A signing-out player goes back to defaults and loses their device, so the next
            // GetSettings prompts again.
            SignedInGamer.SignedOut += SignedInGamer_SignedOut;
        }

        public bool SettingsLoaded(PlayerIndex playerIndex)
        {
            // True once a selector callback has stored a device, even if that device later
            // disconnects.
            return storageDevices[(int)playerIndex] != null;
        }

        public PlayerSettings GetSettings(PlayerIndex playerIndex)
        {
            if (storageDevices[(int)playerIndex] == null)
            {
                // Not loaded, so try to load now.
                LoadPlayerSettings(playerIndex);
            }

            return playerSettings[(int)playerIndex];
        }

        public override void Update( TimeSpan elapsedTime )
        {
            // Check if there's a queued up storage request
            if (queuedCommands.Count > 0 && !Guide.IsVisible)
            {
                QueuedStorageCommand queuedCommand = queuedCommands.Dequeue();
                PromptStorageDevice(queuedCommand.PlayerIndex, queuedCommand.Command);
            }
        }

        /// <summary>
        /// Blocks until any queued up storage requests have been completed
        /// and the user has dismissed the storage prompt.
        /// </summary>
        private void BlockUntilFinished()
        {
            // Captured before waiting, because the loop keeps networking running and the session
            // can drop meanwhile.
            bool wasLoading = Game.Instance.GameState == GameState.Loading;
            bool wasNetworkGame = ComponentBase<NetworkManager>.Instance.IsNetworkGame;

            // Show the message box while waiting for the storage device
            ComponentBase<GuiManager>.Instance.ShowMessageBox("Please wait while accessing the storage device...", MessageBoxButtons.None);

            // Runs its own small frame loop until the selector callback has finished and nothing
            // is queued.
            while (waitingForStorage || queuedCommands.Count > 0)
            {
                if (queuedCommands.Count > 0 && !Guide.IsVisible)
                {
                    QueuedStorageCommand queuedCommand = queuedCommands.Dequeue();
                    PromptStorageDevice(queuedCommand.PlayerIndex, queuedCommand.Command);
                }

                // Dispatch gamer services or the popup won't go away!
                GamerServicesDispatcher.Update();

                // Need to gradually update these during the blocking otherwise
                // audio playback and networking become messed up!
                ComponentBase<SoundManager>.Instance.Update(TimeSpan.Zero);
                ComponentBase<NetworkManager>.Instance.Update(TimeSpan.Zero);
    
                // Drawing and presenting here keeps the screen and the message box up while the
                // normal game loop is stalled.
                Game.Instance.Draw();
                Game.Instance.GraphicsDevice.Present();

                Thread.Sleep(1);
            }

            bool isNetworkGame = ComponentBase<NetworkManager>.Instance.IsNetworkGame;
            if (wasLoading)
            {
                // The network game was lost while waiting during loading.
                if (wasNetworkGame && !isNetworkGame)
                {
                    // Thrown only when a network game was lost during loading; the message box is
                    // then left for the handler.
                    throw new DisconnectWhileLoadingException();
                }
            }

            // Closes the "please wait" message box opened above.
            ComponentBase<GuiManager>.Instance.RemoveWindow();
        }

        private void SignedInGamer_SignedOut(object sender, SignedOutEventArgs e)
        {
            // Reset the settings for the signed out player
            SetDefaultSettings(e.Gamer.PlayerIndex);
            storageDevices[(int)e.Gamer.PlayerIndex] = null;
        }

        private void SetDefaultSettings(PlayerIndex playerIndex)
        {
            PlayerSettings settings = playerSettings[(int)playerIndex];

            // Example: PlayerIndex.Two gives the name "Player Two".
            settings.Name = string.Format("Player {0}", playerIndex);
            
            switch(playerIndex)
            {
                case PlayerIndex.One      : settings.Color = Color.Red;    break;
                case PlayerIndex.Two      : settings.Color = Color.Green;  break;
                case PlayerIndex.Three    : settings.Color = Color.Blue;   break;
                case PlayerIndex.Four     : settings.Color = Color.Purple; break;
            }

            settings.ControlStyle       = ControlStyle.Chasecam;
            settings.AutoSwitchType     = AutoSwitchType.MorePowerful;
            settings.Sensitivity        = 1f;
            settings.MinimalHud         = false;
            settings.ForceFeedback      = true;
            settings.PreferredDifficulty = BotSkill.Medium;
        }


        /// <summary>
        /// Load player settings from the specified player's storage device.
        /// </summary>
        public void LoadPlayerSettings(PlayerIndex playerIndex)
        {
            if ( SignedInGamer.SignedInGamers[playerIndex] == null )
            {
                // Player not signed in.
                return;
            }

            StorageDevice storageDevice = storageDevices[(int)playerIndex];

            // A disconnected device is treated as missing, so the player is prompted for a new
            // one.
            if ( storageDevice != null && storageDevice.IsConnected )
            {
                // We've already got storage for this player. Just call LoadPlayerSettings.
                LoadPlayerSettings(playerIndex, storageDevice);
            }
            else
            {
                // First ask for a storage device.
                PromptStorageDevice(playerIndex, Command.Load);
                // Blocks until the selector callback has loaded the file, so the caller sees the
                // loaded settings on return.
                BlockUntilFinished();
            }
        }

        /// <summary>
        /// Save player settings to the specified player's storage device.
        /// If requestStorage == false, we will skip attempting to obtain a storage device
        /// if one doesn't exist. This is used when exitting the game so a storage device
        /// guide pops up before the game closes.
        /// </summary>
        public void SavePlayerSettings( PlayerIndex playerIndex, bool requestStorage)
        {
            if ( SignedInGamer.SignedInGamers[playerIndex] == null )
            {
                // Player not signed in.
                return;
            }

            StorageDevice storageDevice = storageDevices[(int)playerIndex];

            if ( storageDevice != null && storageDevice.IsConnected )
            {
                // We've already got storage for this player. Just call SavePlayerSettings.
                SavePlayerSettings(playerIndex, storageDevice);
            }
            else
            {
                // With requestStorage false, a player without a device just skips saving and sees
                // no prompt.
                if ( requestStorage )
                {
                    // First ask for a storage device.
                    PromptStorageDevice(playerIndex, Command.Save); 
                    BlockUntilFinished();
                }
            }
        }

        public void UpdatePlayersInGame()
        {
            // Update any players that are in the current game
            foreach (Player player in ComponentBase<EntityManager>.Instance.PlayerEntities)
            {
                player.LoadPlayerSettings();
            }
        }

        /// <summary>
        /// Request a new storage device for the specified player by popping up a storage device selector.
        /// When the Guide is presented it causes an inactive game, so if this is called synchronously
        /// (for instance because a player wants to change their profile while the game is running)
        /// it will fail. In this instance it is saved for later.
        /// </summary>
        private void PromptStorageDevice( PlayerIndex playerIndex, Command command)
        {

            QueuedStorageCommand queuedCommand = new QueuedStorageCommand();
            queuedCommand.PlayerIndex = playerIndex;
            queuedCommand.Command = command;

            // If the Guide is already visible the selector can't open, so the command is queued
            // for Update or BlockUntilFinished.
            bool guideIsVisible = Guide.IsVisible;
            if (!guideIsVisible)
            {
                // Wrap everything so we can check for potential race conditions
                // where the Guide become visible after we've checked that it's
                // not visible (unlikely, and a fatal race condition anyway)
                try
                {
                    waitingForStorage = true;
                    StorageDevice.BeginShowSelector( playerIndex, StorageDeviceCallback, queuedCommand);
                }
                catch (GuideAlreadyVisibleException)
                {
                    // The selector never opened, so no callback will clear the flag; clear it here
                    // instead.
                    waitingForStorage = false;
                    guideIsVisible = true;
                }

            }
            
            // The Guide was visible so queue the command
            if (guideIsVisible)
            {
                queuedCommands.Enqueue(queuedCommand);
            }
        }

        /// <summary>
        /// Runs when the selector closes, so it also clears waitingForStorage for
        /// BlockUntilFinished. The returned device is stored even if null, and a null device makes
        /// the load below fall back to profile defaults.
        /// </summary>
        private void StorageDeviceCallback(IAsyncResult result)
        {
            QueuedStorageCommand queuedCommand = (QueuedStorageCommand)result.AsyncState;

            StorageDevice storageDevice = StorageDevice.EndShowSelector(result);

            storageDevices[(int)queuedCommand.PlayerIndex] = storageDevice;

            if ( queuedCommand.Command == Command.Load )
            {
                LoadPlayerSettings(queuedCommand.PlayerIndex, storageDevice);
            }
            else if (queuedCommand.Command == Command.Save)
            {
                SavePlayerSettings(queuedCommand.PlayerIndex, storageDevice);
            }
            
            waitingForStorage = false;
        }

        private void LoadPlayerSettings( PlayerIndex playerIndex, StorageDevice storageDevice )
        {
            // The player may have signed out while the selector was open.
            SignedInGamer gamer = SignedInGamer.SignedInGamers[playerIndex];            
            if ( gamer == null )
            {
                return;
            }

            // Try in try/catch to avoid exceptions incase the file doesn't exist.
            try
            {
                // Begin async operation of opening container.
                IAsyncResult result = storageDevice.BeginOpenContainer(TitleName, null, null);

                // Wait for the operation to complete.
                result.AsyncWaitHandle.WaitOne();

                // Get the result of the operation.
                StorageContainer container = storageDevice.EndOpenContainer(result);

                // Need to dispose everything so store results in using statement.

                using (container)
                {
                    // Waiting is done once EndOpenContainer returns, so the handle is released
                    // straight away.
                    result.AsyncWaitHandle.Close();

                    using (Stream stream = container.OpenFile(SaveFileName, FileMode.Open))
                    {
                        XmlSerializer xmlSerializer = new XmlSerializer(typeof(PlayerSettings));

                        // Store the settings in the proper array slot, indexed by the player index.
                        PlayerSettings settings = (PlayerSettings)xmlSerializer.Deserialize(stream);

                        // A null result keeps the current settings instead of storing null into
                        // the slot.
                        if ( settings != null )
                        {
                            playerSettings[(int)playerIndex] = settings;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // It was most lkely a file not found exception.

                PlayerSettings settings = playerSettings[(int)playerIndex];
                settings.Name = gamer.Gamertag;

                // Update control style based on the xbox 360 settings, which will get transferred to PC.
                GameDefaults defaults = gamer.GameDefaults;
                // A profile may set no primary colour, in which case the current colour is kept.
                if (defaults.PrimaryColor != null)
                {
                    settings.Color          = defaults.PrimaryColor.Value;
                }

                switch (defaults.ControllerSensitivity)
                {
                    // Profile sensitivity maps to a multiplier around 1: Low 0.6, Medium 1, High
                    // 1.4.
                    case ControllerSensitivity.Low      : settings.Sensitivity          = 0.6f;                 break;
                    case ControllerSensitivity.Medium   : settings.Sensitivity          = 1f;                   break;
                    case ControllerSensitivity.High     : settings.Sensitivity          = 1.4f;                 break;
                }

                switch (defaults.GameDifficulty)
                {
                    case GameDifficulty.Easy  : settings.PreferredDifficulty     = BotSkill.Easy;        break;
                    case GameDifficulty.Normal: settings.PreferredDifficulty     = BotSkill.Medium;      break;
                    case GameDifficulty.Hard  : settings.PreferredDifficulty     = BotSkill.Hard;        break;
                }
            }
        }

        private void SavePlayerSettings( PlayerIndex playerIndex, StorageDevice storageDevice )
        {
            if ( SignedInGamer.SignedInGamers[playerIndex] == null )
            {
                return;
            }

            // The stored name always follows the current gamertag, not an edited value.
            playerSettings[(int)playerIndex].Name = SignedInGamer.SignedInGamers[playerIndex].Gamertag;

            // Try in try/catch to avoid exceptions incase the container is read-only.
            try
            {
                // Begin async operation of opening container.
                IAsyncResult result = storageDevice.BeginOpenContainer(TitleName, null, null);

                // Wait for the operation to complete.
                result.AsyncWaitHandle.WaitOne();

                // Get the result of the operation.
                StorageContainer container = storageDevice.EndOpenContainer(result);

                // Dispose everything.
                using (container)
                {
                    result.AsyncWaitHandle.Close();

                    // FileMode.Create replaces any earlier file, so no stale trailing XML is left
                    // behind.
                    using (Stream stream = container.OpenFile(SaveFileName, FileMode.Create))
                    {
                        XmlSerializer xmlSerializer = new XmlSerializer(typeof(PlayerSettings));

                        xmlSerializer.Serialize(stream, playerSettings[(int)playerIndex]);
                    }
                }
            }
            catch (Exception)
            {
                // Read only.
            }
        }

        #region Inner Types

        /// <summary>
        /// Carries the player and the action through the selector's async state and through the
        /// retry queue.
        /// </summary>
        struct QueuedStorageCommand
        {
            public PlayerIndex PlayerIndex;
            public Command Command;
        }

        #endregion

    }
}
