/*
 * Pairs a storage Command with its PlayerIndex, so each queued command keeps the player it belongs
 * to.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;


namespace Sollevia
{
    /// <summary>
    /// Declared without an access modifier, so the struct is visible only inside this assembly.
    /// </summary>
    struct QueuedStorageCommand
    {
        public PlayerIndex PlayerIndex;
        public Command Command;
    }
}
