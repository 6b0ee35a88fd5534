/*
 * Numbers the physics layers from zero, with Count after them equal to seven.
 */
namespace Sollevia
{
    public enum PhysicsLayer
    {
        WorldDetail,
        WorldSimple,
        InvisibleWalls,
        Dynamic,
        Projectile,
        CharacterAlive,
        CharacterDead,
        Count
    }
}
