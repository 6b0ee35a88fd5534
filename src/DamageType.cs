/*
 * Nine damage kinds, with Other at value 0 followed by the weapon and shock kinds.
 */
namespace Sollevia {
	public enum DamageType {
		Other,
		Katana,
		MachineGun,
		Shotgun,
		BananaCocktail,
		RocketLauncher,
		ShockRifle,
		ShockBall,
		ShockCombo
	};
}
