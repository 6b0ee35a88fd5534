/*
 * Lists player kinds: human, bot, remote and menu.
 */
namespace Sollevia
{
    public enum PlayerType
    {
        Human,
        Bot,
        Remote,
        Menu,
    }
}
