/*
 * Enumerations for the game's operating mode and for a session variable's value type, with None as
 * its zero default.
 */
namespace NovelGame.CurrentSystem
{
    /// <summary>
    /// ゲーム全体の操作モード
    /// </summary>
    public enum GameSystemMode
    {
        Novel,
        Wait,
        Choice,
        Menu,
        Log
    }

    /// <summary>
    /// セッション変数の型
    /// </summary>
    public enum SessionVariableType
    {
        None,
        Bool,
        Int,
        Float,
        String
    }
}
