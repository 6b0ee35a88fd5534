/*
 * Delegate for portal events that receives the portal involved.
 */
namespace Sollevia
{
    public delegate void PortalEventHandler(Portal portal);
}
