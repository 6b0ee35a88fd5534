/*
 * Chooses how particles are blended: additively or by alpha.
 */
namespace Sollevia
{
    public enum ParticleBlendType
    {
        Additive,
        AlphaBlend,
    }
}
