/*
 * Carries a request to play a player animation: which animation to play, and how it should start
 * and end.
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
    public struct PlayAnimationCommand
    {
        public PlayerAnimationComponent.AnimationID animationID;
        public AnimationStartBehaviour startBehaviour;
        public AnimationEndBehaviour endBehaviour;
    }
}
