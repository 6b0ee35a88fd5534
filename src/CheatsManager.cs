using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

namespace Sollevia
{
    /// <summary>
    /// Holds the debug toggles that change the rules for local players.
    /// </summary>
    public class CheatsManager : ComponentBase<CheatsManager>
    {
        /// <summary>
        /// Sets whether all local players have infinite ammo, including compensating for new
        /// players and new weapon spawns ever since.
        /// </summary>
        public bool InfiniteAmmo
        {
            get { return infiniteAmmo; }
            set
            {
                infiniteAmmo = value;

                // Turning the flag on tops up the spare ammo once; turning it off takes no ammo
                // away.
                if (value)
                    GiveMaxAmmoToPlayers();
            }
        }

        private bool infiniteAmmo;

        private void GiveMaxAmmoToPlayers()
        {
            // Every local player reference is assumed to point at a live player, because Target is
            // used without a null check.
            foreach (EntityReference<Player> entityRef in Game.Instance.LocalPlayers)
            {
                Player player = entityRef.Target;

                foreach (Weapon weapon in player.Weapons)
                {
                    weapon.SpareAmmo = weapon.MaxSpareAmmo;
                }
            }
        }

        /// <summary>
        /// Sets whether primary weapons stay fired whenever a local player holds the fire
        /// button down.  It is sustained until the player lets go of the fire button.
        /// </summary>
        public bool AutoFire
        {
            get { return autoFire; }
            set { autoFire = value; }
        }
        
        private bool autoFire;

        /// <summary>
        /// Sets whether alternate-mode weapons stay fired whenever a local player holds the
        /// alternate fire button down. It is sustained until the player lets go of the
        /// alternate fire button.
        /// </summary>
        public bool AutoAltFire
        {
            get { return autoAltFire; }
            set { autoAltFire = value; }
        }

        private bool autoAltFire;

        /// <summary>
        /// Ensure that cheat keys can actually be pressed and have an effect.
        /// </summary>
        /// <param name="elapsedTime">Time between each update.</param>
        public override void Update(TimeSpan elapsedTime)
        {
            // F6 toggles the flag through the property, so switching it on refills the ammo each
            // time.
            if (InputManager.Instance.IsKeyPressed(Keys.F6))
                InfiniteAmmo = !InfiniteAmmo;
        }
    }
}
