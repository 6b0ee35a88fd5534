namespace Sollevia
{
    /// <summary>
    /// Goal requiring locations that can be picked up by players.
    /// </summary>
    public class PickupItemsGoal : Goal
    {
        /// <summary>
        /// Instantiate this goal.
        /// </summary>
        public PickupItemsGoal()
        {
            // Every item-related state a bot can want is set, so a bot with this goal heads for
            // any pickup: health, armor, ammo, flare ammo or a flag.
            goals[(int)AIStateKey.HealthAtLeast10] = true;
            goals[(int)AIStateKey.HealthAtLeast150] = true;
            goals[(int)AIStateKey.ArmorAtLeast25] = true;
            goals[(int)AIStateKey.ArmorAtLeast100] = true;
            goals[(int)AIStateKey.HasAmmo] = true;
            goals[(int)AIStateKey.CanUseCocoFlash] = true;
            goals[(int)AIStateKey.HasEnemyFlag] = true;
        }

        /// <summary>
        /// Issue a static instance of this goal by-default. This is immutable.
        /// </summary>
        public static readonly PickupItemsGoal Instance = new PickupItemsGoal();
    }
}
