/*
 * Orders target ranges from melee to long, with None at -1 and Count equal to four.
 */
namespace Sollevia
{
    public enum TargetRange
    {
        None = -1,
        MeleeRange = 0,
        CloseRange = 1,
        MediumRange = 2,
        LongRange = 3,
        Count = 4,
    }
   
}
