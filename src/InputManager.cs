/*
 * Polls the keyboard, the mouse and four gamepads on each Update, keeping the previous and current
 * states so "pressed" queries can detect an up-to-down change. Initialize builds a grid of
 * ActionMap bindings, one per pad and action, and must run before Update, which reads that grid.
 * For each human local player with a pad, Update packs held actions into bit flags, moves the
 * crosshair from the right stick and the mouse, applies auto-aim and sets a clamped move
 * direction. A human player with no pad claims the first free pad whose Start is pressed. Rumble
 * requests queued by ApplyRumble are summed and sent to each pad at the end of every Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Sollevia
{
    public class InputManager : ComponentBase<InputManager>
    {
        #region Fields
        /// <summary>
        /// Scales right-stick deflection, which is then multiplied by elapsed seconds, so a full
        /// push at sensitivity 1 moves the crosshair 1 unit per second in Classic style.
        /// </summary>
        private const float padAimSensitivity = 1f;

        private const int NumGamePads = 4;
        private KeyboardState previousKeyboardState;
        private KeyboardState currentKeyboardState;
        private MouseState currentMouseState;

        /// <summary>
        /// All three arrays are indexed by (int)PlayerIndex, from 0 to NumGamePads - 1.
        /// </summary>
        private GamePadState[] previousGamePadStates = new GamePadState[InputManager.NumGamePads];
        private GamePadState[] currentGamePadStates = new GamePadState[InputManager.NumGamePads];
        private List<PadRumble>[] padRumbleSettings = new List<PadRumble>[InputManager.NumGamePads];

        /// <summary>
        /// Set only by IsButtonPressed, and only when it returns true.
        /// </summary>
        private PlayerIndex lastButtonPressIndex;
        /// <summary>
        /// Stays null until Initialize; Update enumerates it, so Update must not run first.
        /// </summary>
        private ActionMap[,] actionMappings; // [PlayerIndex, InputAction]

        /// <summary>
        /// Turns mouse pixels into crosshair units: for a 1280-pixel-wide viewport this is 2 / 1280
        /// = 0.0015625, so moving half the width moves the crosshair 1 unit. Reading the graphics
        /// device here means it must exist when the manager is constructed.
        /// </summary>
        private float mouseAimSensitivity = 2.0f / Game.Instance.GraphicsDevice.Viewport.Width;
        /// <summary>
        /// Viewport centre, set in Initialize; the mouse is moved back here on each Update, so the
        /// reading minus this centre is the movement since the last Update.
        /// </summary>
        private int defaultMousePosX;
        private int defaultMousePosY;

        private bool mouseLookEnabled = true;
        /// <summary>
        /// Whether the GUI had focus during the previous Update; it is written at the end of
        /// Update.
        /// </summary>
        private bool wasMenuActive;
        #endregion

        #region Properties
        public bool MouseLookEnabled
        {
            get { return mouseLookEnabled; }
            set { mouseLookEnabled = value; }
        }
        /// <summary>
        /// Used to figure out which controller the user is using.
        /// </summary>
        public PlayerIndex LastButtonPressIndex
        {
            get { return lastButtonPressIndex; }
        }
        #endregion

        #region Construction/Initialization
        public InputManager()
        {
            loadingName = "Input Manager";

            for (int i = 0; i < NumGamePads; i++)
            {
                padRumbleSettings[i] = new List<PadRumble>();
            }
        }
        #endregion

        #region Update
        public override void Update(TimeSpan elapsedTime)
        {
            // Update input states
            previousKeyboardState = currentKeyboardState;
            // The old state is copied before the new one is read, so IsKeyPressed reports a press
            // during exactly one Update.
            currentKeyboardState = Keyboard.GetState();
            if (mouseLookEnabled && Game.Instance.IsActive)
            {
                // The mouse is read and then recentred. When mouse look is off or the window is
                // inactive, the stored state goes stale, but GetMouseXMovement and
                // GetMouseYMovement return 0 in that case.
                currentMouseState = Mouse.GetState();
                Mouse.SetPosition(defaultMousePosX, defaultMousePosY);
            }
            for (int i = 0; i < InputManager.NumGamePads; i++)
            {
                previousGamePadStates[i] = currentGamePadStates[i];
                // The circular dead zone treats stick deflection as a single radius rather than
                // clamping each axis on its own.
                currentGamePadStates[i] = GamePad.GetState((PlayerIndex)i, GamePadDeadZone.Circular);
            }

            // Update action mappings
            foreach (ActionMap a in actionMappings)
            {
                // Mappings are refreshed before IsDown is read for any player below.
                a.Update();
            }

            // Update input for all players
            foreach (EntityReference<Player> playerRef in Game.Instance.LocalPlayers)
            {
                Player player = playerRef.Target;

                if (player != null && player.PlayerType == PlayerType.Human)
                {
                    // An index of -1 marks a player with no pad yet; the else branch lets such a
                    // player claim one.
                    if ((int)player.LocalPlayerIndex != -1)
                    {
                        // While the GUI has focus, the else branch clears this player's actions
                        // and movement.
                        if (ComponentBase<GuiManager>.Instance.HasFocus == false)
                        {
                            // Detect action inputs from mapping
                            int newActionsDown = 0;
                            int index = (int)player.LocalPlayerIndex;
                            // For example, with only actions 0 and 2 held, newActionsDown ends up
                            // as 0b101 = 5.
                            for (int action = 0; action < (int)InputAction.Count; action++)
                            {
                                // Each action takes bit (1 << action), which IsActionFlagOn
                                // decodes; Count must stay at or below 31 so the bits fit in
                                // an int.
                                if (actionMappings[index, action].IsDown)
                                    newActionsDown |= (1 << action);
                            }
                            // On the first Update after the GUI gives up focus, the flags go
                            // through OverrideActionsDown instead of the ActionsDown setter.
                            if (wasMenuActive)
                            {
                                player.OverrideActionsDown(newActionsDown);
                            }
                            else
                            {
                                player.ActionsDown = newActionsDown;
                            }
                        
                            GamePadState padState = GetGamePadState(player.LocalPlayerIndex);

                            // Start on this player's pad, or Escape on the keyboard, opens the
                            // in-game menu.
                            if (IsButtonPressed(player.LocalPlayerIndex, Buttons.Start) ||
                                ComponentBase<InputManager>.Instance.IsKeyPressed(Keys.Escape))
                            {
                                ComponentBase<GuiManager>.Instance.AddWindow(ComponentBase<GuiManager>.Instance.InGameMenu);
                            }

                            Camera cam = player.Camera;
                            float elapsedTimeSeconds = (float)elapsedTime.TotalSeconds;
                            Vector2 lastPos = player.CrosshairNormalisedPosition;
                            // In Classic style the crosshair moves in screen-like axes: stick X
                            // adds to X, while stick Y is subtracted because screen Y points down.
                            // Example: sensitivity 1, stick X 1.0 and 0.016 s elapsed give X +=
                            // 0.016.
                            if (player.ControlStyle == ControlStyle.Classic)
                            {
                                lastPos.X += player.Sensitivity * padAimSensitivity * padState.ThumbSticks.Right.X * elapsedTimeSeconds;
                                lastPos.Y -= player.Sensitivity * padAimSensitivity * padState.ThumbSticks.Right.Y * elapsedTimeSeconds;
                                // Only player one is driven by the mouse.
                                if (player.LocalPlayerIndex == PlayerIndex.One)
                                {
                                    lastPos.X += player.Sensitivity * mouseAimSensitivity * GetMouseXMovement();
                                    lastPos.Y += player.Sensitivity * mouseAimSensitivity * GetMouseYMovement();
                                }
                            }
                            else // topdown/back shooter
                            {
                                // The other style holds the crosshair in polar form. Stick X
                                // rotates the angle by Sensitivity * X * dt * PI radians, so a
                                // full push for one second at sensitivity 1 turns it half a
                                // circle. Stick Y changes the radius, and moving the mouse up (a
                                // negative Y delta) makes the radius larger.
                                double dist = lastPos.Length();
                                double theta = Math.Atan2(lastPos.Y, lastPos.X);
                                theta += (player.Sensitivity * padAimSensitivity * padState.ThumbSticks.Right.X * elapsedTimeSeconds) * Math.PI;
                                dist += player.Sensitivity * padAimSensitivity * padState.ThumbSticks.Right.Y * elapsedTimeSeconds;
                                if (player.LocalPlayerIndex == PlayerIndex.One)
                                {
                                    theta += player.Sensitivity * mouseAimSensitivity * GetMouseXMovement();
                                    dist -= player.Sensitivity * mouseAimSensitivity * GetMouseYMovement();
                                }

                                // The player's own turn amount, such as a turn-around, is added to
                                // the same angle.
                                theta += player.GetTurnAmount(elapsedTime);

                                // Don't want the player to be staring in the exact center of the screen.
                                if (dist < 0.05)
                                    dist = 0.05;

                                lastPos.X = (float)(Math.Cos(theta) * dist);
                                lastPos.Y = (float)(Math.Sin(theta) * dist);
                            }
                            
                            // The unchanged stored position is passed as prevPos, so the
                            // correction is judged against this Update's aim motion only.
                            lastPos = this.AutoAimAdjustment(player, player.CrosshairNormalisedPosition, lastPos);

                            player.CrosshairNormalisedPosition = lastPos;

                            // Calculate raw movement direction
                            Vector2 newMove = Vector2.Zero;
                            // Keys and the left stick add together and Y is negative for up. With
                            // W and D held and the stick at rest, the result is (1, -1); its
                            // squared length of 2 leads to normalizing it to about (0.707,
                            // -0.707). A stick-only push shorter than 1 is kept as it is, so
                            // analog speed is preserved.
                            if (player.IsActionDown(InputAction.MoveLeft))
                                newMove.X -= 1;
                            if (player.IsActionDown(InputAction.MoveRight))
                                newMove.X += 1;
                            if (player.IsActionDown(InputAction.MoveUp))
                                newMove.Y -= 1;
                            if (player.IsActionDown(InputAction.MoveDown))
                                newMove.Y += 1;
                            newMove.X += padState.ThumbSticks.Left.X;
                            newMove.Y -= padState.ThumbSticks.Left.Y;
                            if (newMove.LengthSquared() > 1.0f)
                                newMove.Normalize();

                            player.MoveDirection = newMove;
                        }
                        else
                        {
                            player.ActionsDown = 0;
                            player.MoveDirection = Vector2.Zero;
                        }
                    }
                    else
                    {
                        // Look for new inputs from all controllers to control this player
                        for (int pi = 0; pi < NumGamePads; pi++)
                        {
                            if (IsButtonPressed((PlayerIndex)pi, Buttons.Start) && Game.Instance.IsControllerFree((PlayerIndex)pi, true))
                            {
                                player.SetLocalPlayerIndex((PlayerIndex)pi);
                                player.Respawn();
                                break;
                            }
                        }
                    }
                }
            }

            // Rumble runs every Update, even when no player is handled.
            UpdateRumble(elapsedTime);

            // Written after the player loop, so the next Update sees this Update's focus state.
            wasMenuActive = ComponentBase<GuiManager>.Instance.HasFocus;
        }

        /// <summary>
        /// Returns newPos unchanged unless the player has an auto-aim target. Otherwise the target
        /// is projected into viewport pixels, shifted to be relative to the viewport's corner, then
        /// mapped into the same crosshair space the player's control style uses.
        /// </summary>
        public Vector2 AutoAimAdjustment(Player player, Vector2 prevPos, Vector2 newPos)
        {
            if (player.AutoAimPosition.HasValue)
            {
                Camera cam = player.Camera;
                Viewport vp = cam.Viewport;
                // 3D position -> normalized screen position
                Vector3 autoAimScreenSpace = vp.Project(player.AutoAimPosition.Value, cam.ProjectionMatrix, cam.ViewMatrix, Matrix.Identity);

                autoAimScreenSpace.X -= vp.X;
                autoAimScreenSpace.Y -= vp.Y;
                
                Vector2 autoAimNormalizedScreenSpace = new Vector2();

                if (player.ControlStyle == ControlStyle.Classic)
                {
                    // Dividing by the larger side makes the longer axis span -1 to 1 with 0 at the
                    // centre. For 1280x720, pixel (960, 360) maps to ((1920 - 1280) / 1280, (720 -
                    // 720) / 1280) = (0.5, 0).
                    int viewAspectMax = Math.Max(vp.Width, vp.Height);
                    autoAimNormalizedScreenSpace.X = ((autoAimScreenSpace.X * 2.0f) - vp.Width) / viewAspectMax;
                    autoAimNormalizedScreenSpace.Y = ((autoAimScreenSpace.Y * 2.0f) - vp.Height) / viewAspectMax;
                }
                else
                {
                    // For the polar style, the target's height on screen becomes the radius, and
                    // its horizontal offset divided by that radius is added to the previous angle.
                    float normScreenX = (autoAimScreenSpace.X - (vp.Width / 2f)) / vp.Height;
                    float normScreenY = 1.0f - autoAimScreenSpace.Y / (vp.Height * 0.75f);
                    double dist = normScreenY;

                    double theta = Math.Atan2(prevPos.Y, prevPos.X);
                    theta += normScreenX / normScreenY;

                    autoAimNormalizedScreenSpace.X = (float)(Math.Cos(theta) * dist);
                    autoAimNormalizedScreenSpace.Y = (float)(Math.Sin(theta) * dist);
                }

                // moveDir is the player's aim motion this Update, and autoAimDir points from the
                // new position toward the target.
                Vector2 moveDir = newPos - prevPos;
                Vector2 autoAimDir = autoAimNormalizedScreenSpace - newPos;

                // Apply a correction that turns 'aimVec' towards 'autoAimDir'
                //   where 'aimVec = newPos - prevPos' is the player's controlled motion.

                const float maxAutoAimScale = 0.5f;
                float aimVecLen = moveDir.Length();

                // When the aim did not move (length at most 1e-6), no correction is made, so
                // auto-aim only bends motion the player is making.
                if (aimVecLen > 0.000001f)
                {
                    // First remove the component of autoAimDir along aimVec,
                    //   to make sure it is perpendicular.
                    float dirDot = Vector2.Dot(moveDir, autoAimDir);
                    // The part of autoAimDir that lies along the motion is taken out only when it
                    // points forward. For moveDir (1, 0) and autoAimDir (2, 1), the dot product is
                    // 2, (2, 0) is subtracted, and (0, 1) remains.
                    if (dirDot > 0.0f)
                    {
                        autoAimDir -= moveDir * (dirDot / (aimVecLen * aimVecLen));
                    }

                    // Correction should never be more than half the aiming input
                    // so you can always stay on target.

                    float autoAimDirLen = autoAimDir.Length();
                    if (autoAimDirLen > 0.000001f)
                    {
                        // Continuing that example, aimVecLen 1 caps the correction at 0.5 and
                        // autoAimDirLen is 1, so (0, 0.5) is added to newPos.
                        float corrLen = Math.Min(aimVecLen * maxAutoAimScale, autoAimDirLen);
                        newPos += autoAimDir * (corrLen / autoAimDirLen);
                    }
                }
            }

            return newPos;
        }

        
        /// <summary>
        /// For each pad, this advances every queued rumble, drops finished ones, sums what remains,
        /// and sends the sum. A pad with an empty list is sent zero on every Update, which stops
        /// any vibration.
        /// </summary>
        private void UpdateRumble(TimeSpan elapsedTime)
        {
            for (int i = 0; i < NumGamePads; i++)
            {
                var rumbles = padRumbleSettings[i];

                float finalLowRumble = 0.0f;
                float finalHighRumble = 0.0f;

                for (int j = 0; j < rumbles.Count; j++)
                {
                    PadRumble padRumble = rumbles[j];
                    // Update the rumble time, returns true when finished.
                    if (padRumble.RumbleTime.AddTime(elapsedTime))
                    {
                        // Stepping j back after RemoveAt keeps the next entry, which has shifted
                        // into slot j, from being skipped.
                        rumbles.RemoveAt(j);
                        j--;
                        continue;
                    }

                    // Writing the entry back keeps the advanced timer in the list.
                    rumbles[j] = padRumble;

                    finalLowRumble += rumbles[j].LowFrequencyRumble;
                    finalHighRumble += rumbles[j].HighFrequencyRumble;
                }

                // Overlapping rumbles can sum above 1, so each motor value is clamped to the 0 to
                // 1 range.
                finalLowRumble = MathHelper.Clamp(finalLowRumble, 0.0f, 1.0f);
                finalHighRumble = MathHelper.Clamp(finalHighRumble, 0.0f, 1.0f);

                GamePad.SetVibration((PlayerIndex)i, finalLowRumble, finalHighRumble);
            }
        }

        /// <summary>
        /// Rumble the gamepad specified by the player index for the rumbleTime timespan.
        /// </summary>
        /// <param name="playerIndex">the player index of the gamepad</param>
        public void ApplyRumble(PlayerIndex playerIndex, TimeSpan rumbleTime, float lowFrequencyRumble, float highFrequencyRumble)
        {
            // The timer is set to play once, so UpdateRumble removes the entry on the first
            // AddTime that carries it past rumbleTime. New requests stack with any rumbles already
            // queued for that pad.
            PadRumble padRumble = new PadRumble();
            padRumble.RumbleTime = new GameTimer(rumbleTime);
            padRumble.RumbleTime.PlayOnce();
            padRumble.LowFrequencyRumble = lowFrequencyRumble;
            padRumble.HighFrequencyRumble = highFrequencyRumble;

            padRumbleSettings[(int)playerIndex].Add(padRumble);
        }
        #endregion

        #region Action Mapping
        public override void Initialize()
        {
            base.Initialize();

            int numActions = (int)InputAction.Count;
            // One ActionMap is created per pad and action, and each one is given its pad's index.
            actionMappings = new ActionMap[InputManager.NumGamePads, numActions];
            for (int i = 0; i < InputManager.NumGamePads; i++)
            {
                for (int j = 0; j < numActions; j++)
                {
                    actionMappings[i, j] = new ActionMap((PlayerIndex)i);
                }
            }

            SetDefaultActionMap();

            defaultMousePosX = Game.Instance.GraphicsDevice.Viewport.Width / 2;
            defaultMousePosY = Game.Instance.GraphicsDevice.Viewport.Height / 2;
            if (mouseLookEnabled && Game.Instance.IsActive)
            {
                Mouse.SetPosition(defaultMousePosX, defaultMousePosY);
            }
        }

        /// <summary>
        /// Keyboard keys are bound only in player one's row, while every pad gets the same button
        /// bindings.
        /// </summary>
        private void SetDefaultActionMap()
        {
            // WASD movement
            actionMappings[(int)PlayerIndex.One, (int)InputAction.MoveLeft].Bind(Keys.A);
            actionMappings[(int)PlayerIndex.One, (int)InputAction.MoveRight].Bind(Keys.D);
            actionMappings[(int)PlayerIndex.One, (int)InputAction.MoveUp].Bind(Keys.W);
            actionMappings[(int)PlayerIndex.One, (int)InputAction.MoveDown].Bind(Keys.S);

            // Space to jump
            actionMappings[(int)PlayerIndex.One, (int)InputAction.Jump].Bind(Keys.Space);

            // ctrl to fire, shift to alt-fire
            actionMappings[(int)PlayerIndex.One, (int)InputAction.Fire].Bind(Keys.LeftControl);
            actionMappings[(int)PlayerIndex.One, (int)InputAction.AltFire].Bind(Keys.LeftShift);
            actionMappings[(int)PlayerIndex.One, (int)InputAction.NextWeapon].Bind(Keys.Down);
            actionMappings[(int)PlayerIndex.One, (int)InputAction.PreviousWeapon].Bind(Keys.Up);
            actionMappings[(int)PlayerIndex.One, (int)InputAction.SelectKatana].Bind(Keys.D1);
            actionMappings[(int)PlayerIndex.One, (int)InputAction.SelectMachineGun].Bind(Keys.D2);
            actionMappings[(int)PlayerIndex.One, (int)InputAction.SelectShotgun].Bind(Keys.D3);
            actionMappings[(int)PlayerIndex.One, (int)InputAction.SelectBananaCocktail].Bind(Keys.D4);
            actionMappings[(int)PlayerIndex.One, (int)InputAction.SelectRocketLauncher].Bind(Keys.D5);
            actionMappings[(int)PlayerIndex.One, (int)InputAction.SelectShockRifle].Bind(Keys.D6);
            actionMappings[(int)PlayerIndex.One, (int)InputAction.SelectCocoFlash].Bind(Keys.D7);
            actionMappings[(int)PlayerIndex.One, (int)InputAction.Reload].Bind(Keys.R);

            for (int i = 0; i < InputManager.NumGamePads; i++)
            {
                this.SetDefaultPadActionMap((PlayerIndex)i);
            }
        }

        private void SetDefaultPadActionMap(PlayerIndex playerIndex)
        {
            // Triggers to fire and alt-fire
            this.actionMappings[(int)playerIndex, (int)InputAction.Fire].Bind(Buttons.RightTrigger);
            this.actionMappings[(int)playerIndex, (int)InputAction.AltFire].Bind(Buttons.LeftTrigger);

            // D Pad down/up to change slot
            this.actionMappings[(int)playerIndex, (int)InputAction.NextWeapon].Bind(Buttons.DPadDown);
            this.actionMappings[(int)playerIndex, (int)InputAction.PreviousWeapon].Bind(Buttons.DPadUp);

            // Bumpers to change slot
            this.actionMappings[(int)playerIndex, (int)InputAction.NextWeapon].Bind(Buttons.RightShoulder);
            this.actionMappings[(int)playerIndex, (int)InputAction.PreviousWeapon].Bind(Buttons.LeftShoulder);

            // A to jump
            this.actionMappings[(int)playerIndex, (int)InputAction.Jump].Bind(Buttons.A);

            // X to reload
            this.actionMappings[(int)playerIndex, (int)InputAction.Reload].Bind(Buttons.X);

            // Right stick click to turn around
            this.actionMappings[(int)playerIndex, (int)InputAction.TurnAround].Bind(Buttons.RightStick);
        }
        #endregion

        #region Input Queries
        public bool IsKeyDown(Keys key)
        {
            return (currentKeyboardState.IsKeyDown(key));
        }

        /// <summary>
        /// True only during the Update in which the key went from up to down.
        /// </summary>
        public bool IsKeyPressed(Keys key)
        {
            return (currentKeyboardState.IsKeyDown(key) && previousKeyboardState.IsKeyUp(key));
        }

        public bool IsButtonDown(PlayerIndex playerIndex, Buttons button)
        {
            return (currentGamePadStates[(int)playerIndex].IsButtonDown(button));
        }

        /// <summary>
        /// Reports an up-to-down change on one pad. A newly pressed left-thumbstick direction is
        /// refused while the stick is also held along the other axis: pushing up-right makes
        /// LeftThumbstickUp return false because LeftThumbstickRight is down. A true result records
        /// the pad in lastButtonPressIndex.
        /// </summary>
        public bool IsButtonPressed(PlayerIndex playerIndex, Buttons button)
        {
            int playerIndexInt = (int)playerIndex;
            if ((currentGamePadStates[playerIndexInt].IsButtonDown(button) && previousGamePadStates[playerIndexInt].IsButtonUp(button)))
            {
                // Left thumbstick direction presses are suppressed while the stick
                // is also pushed along the other axis (diagonals).
                if ((button & 
                    (Buttons.LeftThumbstickLeft | Buttons.LeftThumbstickRight |
                    Buttons.LeftThumbstickUp | Buttons.LeftThumbstickDown)) != 0)
                {
                    if ((button & 
                        (Buttons.LeftThumbstickUp | Buttons.LeftThumbstickDown)) != 0)
                    {
                        if (currentGamePadStates[playerIndexInt].IsButtonDown(Buttons.LeftThumbstickLeft) ||
                            currentGamePadStates[playerIndexInt].IsButtonDown(Buttons.LeftThumbstickRight))
                        {
                            return (false);
                        }
                    }
                    else
                    {
                        if (currentGamePadStates[playerIndexInt].IsButtonDown(Buttons.LeftThumbstickDown) ||
                            currentGamePadStates[playerIndexInt].IsButtonDown(Buttons.LeftThumbstickUp))
                        {
                            return (false);
                        }
                    }
                }
                lastButtonPressIndex = playerIndex;
                return (true);
            }
            return (false);
        }

        /// <summary>
        /// True if the button is held on any of the pads.
        /// </summary>
        public bool IsButtonDown(Buttons button)
        {
            foreach (GamePadState padState in currentGamePadStates)
            {
                if (padState.IsButtonDown(button))
                {
                    return (true);
                }
            }
            return (false);
        }

        /// <summary>
        /// Stops at the first pad, in index order, that reports the press, so only that pad is
        /// recorded in lastButtonPressIndex.
        /// </summary>
        public bool IsButtonPressed(Buttons button)
        {
            for (int i = 0; i < InputManager.NumGamePads; i++)
            {
                if (IsButtonPressed((PlayerIndex)i, button))
                {
                    return (true);
                }
            }
            return (false);
        }

        public GamePadState GetGamePadState(PlayerIndex playerIndex)
        {
            return (currentGamePadStates[(int)playerIndex]);
        }

        /// <summary>
        /// Pixels moved since the last recentring; 0 when mouse look is off or the window is
        /// inactive.
        /// </summary>
        public int GetMouseXMovement()
        {
            if (mouseLookEnabled && Game.Instance.IsActive)
                return currentMouseState.X - defaultMousePosX;
            else
                return 0;
        }

        public int GetMouseYMovement()
        {
            if (mouseLookEnabled && Game.Instance.IsActive)
                return currentMouseState.Y - defaultMousePosY;
            else
                return 0;
        }

        /// <summary>
        /// Checks if an input action is true from a bitwise combination of input actions.
        /// </summary>
        public static bool IsActionFlagOn(int actionFlags, InputAction action)
        {
            // Tests the bit that Update sets for each action: action 2 checks the value 4.
            return ((actionFlags & (1 << (int)action)) != 0);
        }
        #endregion
    }
}
