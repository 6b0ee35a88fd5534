/*
 * Enumerates 31 keys for facts an AI state can record: the target, weapon use and distances,
 * flags, health and armor thresholds, ammo and protection. Count comes last, so its value is 31.
 */
namespace Sollevia {
	public enum AIStateKey {
		HasTarget = 0,
		TargetDead,
		TargetRange,
		TargetVisible,
		FullHealthAndArmor,
		SelectedWeapon,
		CanUseMachineGun,
		CanUseShotgun,
		CanUseBananaCocktail,
		CanUseRocketLauncher,
		CanUseShockRifle,
		CanUseCocoFlash,
		DistanceToMachineGun,
		DistanceToShotgun,
		DistanceToBananaCocktail,
		DistanceToRocketLauncher,
		DistanceToShockRifle,
		DistanceToCocoFlash,
		DistanceToClosestItem,
		DistanceToHealthOrArmorItem,
		TeamMateHasEnemyFlag,
		HasEnemyFlag,
		FriendlyFlagAtHome,
		FriendlyFlagDropped,
		EnemyFlagCaptured,
		HealthAtLeast10,
		HealthAtLeast150,
		ArmorAtLeast25,
		ArmorAtLeast100,
		HasAmmo,
		ProtectedByFriendlyBot,
		Count
	}
}
