/*
 * Lists the player input actions: movement, jump, firing, reload, turning and weapon selection.
 */
namespace Sollevia
{
    public enum InputAction
    {
        MoveLeft,
        MoveRight,
        MoveUp,
        MoveDown,
        Jump,
        Fire,
        AltFire,
        Reload,
        TurnAround,
        NextWeapon,
        PreviousWeapon,
        SelectKatana,
        SelectMachineGun,
        SelectShotgun,
        SelectBananaCocktail,
        SelectRocketLauncher,
        SelectShockRifle,
        SelectCocoFlash,
        /// <summary>
        /// Count follows the last action, so its value equals the number of actions and can size
        /// per-action arrays.
        /// </summary>
        Count
    }
}
