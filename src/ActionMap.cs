/*
 * Tracks whether one logical action is held, combining any number of bound keyboard keys and
 * gamepad buttons for one player. It also derives a just-pressed edge from the previous frame.
 * Update must run once per frame before IsDown or IsPressed are read, because both only report the
 * state captured there.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Sollevia
{
    public class ActionMap
    {
        private bool wasDown;
        private bool isDown;

        private PlayerIndex playerIndex;
        private List<Keys> keys = new List<Keys>();
        private List<Buttons> buttons = new List<Buttons>();

        public ActionMap(PlayerIndex playerIndex)
        {
            this.playerIndex = playerIndex;
        }

        public void Update()
        {
            // Saving the old state first is what lets IsPressed be true only in the frame where
            // the action goes from up to down.
            wasDown = isDown;
            isDown = false;

            foreach (Keys key in keys)
            {
                if (InputManager.Instance.IsKeyDown(key))
                {
                    isDown = true;
                    return;
                }
            }

            foreach (Buttons button in buttons)
            {
                if (InputManager.Instance.IsButtonDown(playerIndex, button))
                {
                    isDown = true;
                    return;
                }
            }
        }

        public bool IsDown
        {
            get { return isDown; }
        }

        public bool IsPressed
        {
            get { return isDown && !wasDown; }
        }

        public void Bind(Keys key)
        {
            keys.Add(key);
        }

        public void Bind(Buttons button)
        {
            buttons.Add(button);
        }
    }
}
