/*
 * Lists weapon types as sbyte values, with display names in Description attributes; None is -1 and
 * Count is seven.
 */
using System.ComponentModel;

namespace Sollevia
{
    /// <summary>
    /// The real weapons run from 0 to 6 in declared order, so a value can index arrays sized by
    /// Count.
    /// </summary>
    public enum WeaponType : sbyte
    {
        None = -1,
        [Description("Katana")]
        Katana = 0,
        [Description("Machine Gun")]
        MachineGun = 1,
        [Description("Shotgun")]
        Shotgun = 2,
        [Description("Banana Cocktail")]
        BananaCocktail = 3,
        [Description("Rocket Launcher")]
        RocketLauncher = 4,
        [Description("Shock Rifle")]
        ShockRifle = 5,
        [Description("Coco Flash")]
        CocoFlash = 6,
        Count = 7,
    }
}
