/*
 * Parameterless delegate for handlers that are notified when settings change.
 */
namespace Sollevia
{
    public delegate void SettingsChangedEventHandler();
}
