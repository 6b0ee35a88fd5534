/*
 * Delegate types for work callbacks given elapsed time, for entity events, and for a portal exit
 * together with its entity.
 */
using System;

namespace Sollevia
{
    public delegate void DoWorkEventHandler(TimeSpan elapsedTime);
    public delegate void EntityEventHandler(Entity entity);
    public delegate void ExitPortalEventHandler(Portal portal, Entity entity);
}
