/*
 * Declares an object that exposes a callback that receives outputs of the given type.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

namespace Sollevia
{
    public interface ICommandBufferOutput<OutputType>
    {
        OutputCallback<OutputType> Callback { get; }
    }
}
