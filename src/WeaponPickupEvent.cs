/*
 * Records a weapon pickup by the unique ids of the player and of the weapon picked up.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Sollevia
{
    public struct WeaponPickupEvent
    {
        public UniqueEntityId PlayerId;
        public UniqueEntityId WeaponId;
    }
}
