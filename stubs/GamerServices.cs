// Stand-in for XNA 4.0's Microsoft.Xna.Framework.GamerServices (Xbox LIVE sign-in, presence and
// marketplace), which MonoGame does not have. It is not a LIVE service: one gamer is signed in
// at PlayerIndex.One from start-up, named by SOLLEVIA_GAMERTAG (default "Player One"), the game
// is always in trial mode, the marketplace never unlocks anything and the Guide never shows.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum GamerPresenceMode
    {
        None,
        AtMenu,
        InCombat,
        StartingGame,
    }

    public enum ControllerSensitivity
    {
        Low,
        Medium,
        High,
    }

    public enum GameDifficulty
    {
        Easy,
        Normal,
        Hard,
    }

    public class GamerPresence
    {
        public GamerPresenceMode PresenceMode { get; set; }
    }

    /// <summary>
    /// The game settings a profile holds; this stand-in's profiles set no colour and the middle
    /// values.
    /// </summary>
    public class GameDefaults
    {
        public Color? PrimaryColor { get; internal set; }
        public ControllerSensitivity ControllerSensitivity { get; internal set; }
        public GameDifficulty GameDifficulty { get; internal set; }

        internal GameDefaults()
        {
            ControllerSensitivity = ControllerSensitivity.Medium;
            GameDifficulty = GameDifficulty.Normal;
        }
    }

    public abstract class Gamer
    {
        static readonly SignedInGamerCollection signedInGamers = new SignedInGamerCollection(
            new List<SignedInGamer> { new SignedInGamer(GamertagSetting(), PlayerIndex.One) });

        public string Gamertag { get; protected set; }
        public object Tag { get; set; }

        public static SignedInGamerCollection SignedInGamers
        {
            get { return signedInGamers; }
        }

        static string GamertagSetting()
        {
            string gamertag = Environment.GetEnvironmentVariable("SOLLEVIA_GAMERTAG");
            return string.IsNullOrEmpty(gamertag) ? "Player One" : gamertag;
        }

        public override string ToString()
        {
            return Gamertag;
        }
    }

    public class SignedInGamer : Gamer
    {
        public PlayerIndex PlayerIndex { get; private set; }
        public GamerPresence Presence { get; private set; }
        public GameDefaults GameDefaults { get; private set; }

        // Nobody signs in or out after start-up here; the events exist for the game to subscribe.
#pragma warning disable 67
        public static event EventHandler<SignedInEventArgs> SignedIn;
        public static event EventHandler<SignedOutEventArgs> SignedOut;
#pragma warning restore 67

        internal SignedInGamer(string gamertag, PlayerIndex playerIndex)
        {
            Gamertag = gamertag;
            PlayerIndex = playerIndex;
            Presence = new GamerPresence();
            GameDefaults = new GameDefaults();
        }
    }

    public class SignedInGamerCollection : ReadOnlyCollection<SignedInGamer>
    {
        internal SignedInGamerCollection(IList<SignedInGamer> gamers)
            : base(gamers)
        {
        }

        /// <summary>
        /// The gamer signed in at a controller, or null where nobody is.
        /// </summary>
        public SignedInGamer this[PlayerIndex index]
        {
            get
            {
                foreach (SignedInGamer gamer in this)
                {
                    if (gamer.PlayerIndex == index)
                        return gamer;
                }
                return null;
            }
        }
    }

    public class SignedInEventArgs : EventArgs
    {
        public SignedInEventArgs(SignedInGamer gamer)
        {
            Gamer = gamer;
        }

        public SignedInGamer Gamer { get; private set; }
    }

    public class SignedOutEventArgs : EventArgs
    {
        public SignedOutEventArgs(SignedInGamer gamer)
        {
            Gamer = gamer;
        }

        public SignedInGamer Gamer { get; private set; }
    }

    public class GuideAlreadyVisibleException : Exception
    {
        public GuideAlreadyVisibleException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The Guide is never shown: the game stays in trial mode and keyboard input gives back the
    /// text it was handed.
    /// </summary>
    public static class Guide
    {
        public static bool IsTrialMode
        {
            get { return true; }
        }

        public static bool IsVisible
        {
            get { return false; }
        }

        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
        }

        public static void ShowGamerCard(PlayerIndex player, Gamer gamer)
        {
        }

        public static void ShowMarketplace(PlayerIndex player)
        {
            throw new InvalidOperationException("The marketplace is not available.");
        }

        public static IAsyncResult BeginShowKeyboardInput(PlayerIndex player, string title, string description, string defaultText, AsyncCallback callback, object state)
        {
            StubAsyncResult result = new StubAsyncResult(callback, state);
            result.Complete(defaultText, true);
            return result;
        }

        public static string EndShowKeyboardInput(IAsyncResult result)
        {
            return (string)((StubAsyncResult)result).WaitForResult();
        }
    }

    /// <summary>
    /// Runs the callbacks that the stand-ins queue for the main thread.
    /// </summary>
    public static class GamerServicesDispatcher
    {
        static readonly Queue<Action> pending = new Queue<Action>();

        internal static void Post(Action action)
        {
            lock (pending)
            {
                pending.Enqueue(action);
            }
        }

        public static void Update()
        {
            while (true)
            {
                Action action;
                lock (pending)
                {
                    if (pending.Count == 0)
                        return;
                    action = pending.Dequeue();
                }
                action();
            }
        }
    }

    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Microsoft.Xna.Framework.Game game)
            : base(game)
        {
        }

        public override void Update(GameTime gameTime)
        {
            GamerServicesDispatcher.Update();
            base.Update(gameTime);
        }
    }
}
