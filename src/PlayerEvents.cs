/*
 * Delegate for player events that passes the player that raised the event.
 */
namespace Sollevia
{
    public delegate void PlayerEventHandler(Player sender);
}
