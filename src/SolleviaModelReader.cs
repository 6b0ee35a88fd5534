using Microsoft.Xna.Framework.Content;

namespace Sollevia
{
    /// <summary>
    /// Content pipeline reader that builds a SolleviaModel straight from the stream.
    /// </summary>
    class SolleviaModelReader : ContentTypeReader<SolleviaModel>
    {
        protected override SolleviaModel Read(ContentReader input, SolleviaModel existingInstance)
        {
            return new SolleviaModel(input);
        }
    }
}
