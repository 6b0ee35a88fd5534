/*
 * Lists the reasons for a purchase request: Xbox Live or unlocking maps.
 */
namespace Sollevia
{
    public enum PurchaseReason
    {
        XboxLive,
        UnlockMaps,
    }
}
