// Replacement for XNA 4.0's Microsoft.Xna.Framework.Storage, which MonoGame does not have: a
// storage device is a folder on the file system. Containers live under
// <root>/<container name>/Player<N>/, the root being SOLLEVIA_SAVE_DIR or, by default,
// Sollevia/SavedGames in the user's local application-data folder.
using System;
using System.IO;

namespace Microsoft.Xna.Framework.Storage
{
    public class StorageDevice
    {
        readonly PlayerIndex playerIndex;

        StorageDevice(PlayerIndex playerIndex)
        {
            this.playerIndex = playerIndex;
        }

        public bool IsConnected
        {
            get { return true; }
        }

        static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("SOLLEVIA_SAVE_DIR");
                if (string.IsNullOrEmpty(root))
                {
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sollevia", "SavedGames");
                }
                return root;
            }
        }

        /// <summary>
        /// There is one device and nothing to choose, so the selector completes before it returns.
        /// </summary>
        public static IAsyncResult BeginShowSelector(PlayerIndex player, AsyncCallback callback, object state)
        {
            StubAsyncResult result = new StubAsyncResult(callback, state);
            result.Complete(new StorageDevice(player), true);
            return result;
        }

        public static StorageDevice EndShowSelector(IAsyncResult result)
        {
            return (StorageDevice)((StubAsyncResult)result).WaitForResult();
        }

        public IAsyncResult BeginOpenContainer(string displayName, AsyncCallback callback, object state)
        {
            StubAsyncResult result = new StubAsyncResult(callback, state);
            string folder = Path.Combine(Root, displayName, "Player" + ((int)playerIndex + 1));
            Directory.CreateDirectory(folder);
            result.Complete(new StorageContainer(folder), true);
            return result;
        }

        public StorageContainer EndOpenContainer(IAsyncResult result)
        {
            return (StorageContainer)((StubAsyncResult)result).WaitForResult();
        }
    }

    public class StorageContainer : IDisposable
    {
        readonly string folder;

        internal StorageContainer(string folder)
        {
            this.folder = folder;
        }

        /// <summary>
        /// Opens a file in the container; FileMode.Open throws where the file does not exist.
        /// </summary>
        public Stream OpenFile(string file, FileMode fileMode)
        {
            return new FileStream(Path.Combine(folder, file), fileMode);
        }

        public void Dispose()
        {
        }
    }
}
