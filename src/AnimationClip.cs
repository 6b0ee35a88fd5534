/*
 * Holds an animation's length, its keyframe lists and a separate movement keyframe list, filled
 * once from compiled content and exposed through getters only.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Design;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Sollevia
{
    public class AnimationClip
    {
        private TimeSpan duration;
        public TimeSpan Duration { get { return duration; } }

        private IList<List<Keyframe>> keyframes;
        public IList<List<Keyframe>> Keyframes { get { return keyframes; } }

        private List<Keyframe> movementKeyFrames;
        public List<Keyframe> MovementKeyFrames { get { return movementKeyFrames; } }

         /// <summary>
         /// ContentReader reads sequentially, so these three reads must stay in the order the
         /// content was written.
         /// </summary>
         internal AnimationClip(ContentReader input)
        {
            duration = input.ReadObject<TimeSpan>();
            keyframes = input.ReadObject<IList<List<Keyframe>>>();
            movementKeyFrames = input.ReadObject<List<Keyframe>>();
        }
    }
}
