/*
 * Content pipeline reader that rebuilds an AnimationClip by passing the ContentReader stream
 * straight to its constructor.
 */
using Microsoft.Xna.Framework.Content;

namespace Sollevia
{
    public class AnimationClipReader : ContentTypeReader<AnimationClip>
    {
        protected override AnimationClip Read(ContentReader input, AnimationClip existingInstance)
        {
            return new AnimationClip(input);
        }
    }
}
