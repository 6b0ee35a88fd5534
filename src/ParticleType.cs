/*
 * Lists particle kinds: parallel, perpendicular and point.
 */
namespace Sollevia
{
    public enum ParticleType
    {
        Parallel,
        Perpendicular,
        Point,
    }
}
