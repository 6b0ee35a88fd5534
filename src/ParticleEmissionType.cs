/*
 * Chooses whether particles are emitted throughout a volume or only from its surface.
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
    public enum ParticleEmissionType
    {
        Volume,
        Surface,
    }
}
