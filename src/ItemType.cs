/*
 * Lists pickup item types, grouped as health packs, armor items and weapons, numbered from zero in
 * declared order.
 */
namespace Sollevia
{
    public enum ItemType
    {
        SmallHealthPack,
        MediumHealthPack,
        BigHealthPack,
        MegaHealthPack,

        ArmoredVest,
        Helmet,
        ArmorRepair,

        MachineGun,
        Shotgun,
        BananaCocktail,
        RocketLauncher,
        ShockRifle,
        CocoFlash,
    }
}
