/*
 * Two capture-the-flag roles, Attacker with value 0 and Defender with value 1.
 */
namespace Sollevia
{
    public enum CtfRole
    {
        Attacker,
        Defender
    }
}
