/*
 * Content pipeline reader that constructs each Keyframe directly from the ContentReader stream.
 */
using Microsoft.Xna.Framework.Content;

namespace Sollevia
{
    public class KeyframeReader : ContentTypeReader<Keyframe>
    {
        protected override Keyframe Read(ContentReader input, Keyframe existingInstance)
        {
            return new Keyframe(input);
        }
    }
}
