/*
 * Stored as an sbyte, with None set to -1 and Count equal to the four real types.
 */
namespace Sollevia
{
    public enum ProjectileType : sbyte
    {
        None = -1,
        Rocket = 0,
        ShockBall = 1,
        CocoFlash = 2,
        Banana = 3,
        Count = 4,
    }
}
