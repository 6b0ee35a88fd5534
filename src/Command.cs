/*
 * Two commands, Save and Load, with the default values 0 and 1.
 */
namespace Sollevia
{
    internal enum Command
    {
        Save,
        Load,
    }
}
