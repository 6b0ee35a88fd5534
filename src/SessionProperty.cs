/*
 * Names the session properties: map, game mode and version.
 */
using System;

namespace Sollevia
{
    public enum SessionProperty
    {
        Map,
        GameMode,
        Version,
    }
}
