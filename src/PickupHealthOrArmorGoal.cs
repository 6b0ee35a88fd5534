/*
 * AI goal whose only desired state is FullHealthAndArmor being true; a shared static Instance is
 * provided.
 */
namespace Sollevia
{
    public class PickupHealthOrArmorGoal : Goal
    {
        public static readonly PickupHealthOrArmorGoal Instance = new PickupHealthOrArmorGoal();

        public PickupHealthOrArmorGoal()
        {
            goals[(int)AIStateKey.FullHealthAndArmor] = true;
        }
    }
}
