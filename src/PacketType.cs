/*
 * Names the network packet kinds, grouped into game, player, weapon, item, projectile and Ctf flag
 * events.
 */
namespace Sollevia
{
    /// <summary>
    /// Stored as a byte and numbered from zero in declared order, so inserting or reordering
    /// members changes the values that sender and receiver compare.
    /// </summary>
    public enum PacketType : byte
    {
        GameSettings,
        FinishedLoading,
        EndGame,
        ServerLevelTime,

        PlayerUpdate,
        PlayerSettings,
        PlayerLoadout,

        PlayerWeaponChanged,
        PlayerWeaponFire,
        PlayerWeaponAltFire,
        PlayerStartReload,

        PlayerTryBlock,
        PlayerEnterPortal,

        Scores,

        ItemSpawnStates,

        SuggestedTeam,

        RegisterDamage,
        RegisterDeath,

        ItemPickup,

        WeaponDropped,
        WeaponPickup,
        WeaponExpire,
        
        ProjectileCreated,
        ProjectileUpdate,
        ProjectileExplode,
        ProjectileEnterPortal,

        CtfFlagDropped,
        CtfFlagTaken,
        CtfFlagReturned,
        CtfFlagCaptured,

        CtfFlagStates,
    }
}
