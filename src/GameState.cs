/*
 * Game states, with None as value 0 and the default, then in-game, loading, main menu and
 * unloading.
 */
namespace Sollevia {
    public enum GameState {
        None = 0,
        InGame,
        Loading,
        MainMenu,
        Unloading,
    };
}
