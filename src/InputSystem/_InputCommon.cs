/*
 * Input vocabulary: the commands a player can issue, the kinds of interaction event, and string
 * identifiers for interactive content. Each identifier string equals its constant's name. Because
 * they are consts, changing one requires rebuilding every caller that compares against it.
 */
namespace NovelGame.InputSystem
{
    /// <summary>
    /// 操作コマンド
    /// </summary>
    public enum InteractionCommand
    {
        MenuToggle,
        LogToggle,
        AutoToggle,
        SkipToggle,
        Confirm,
        Cancel
    }

    /// <summary>
    /// 操作イベントの種類
    /// </summary>
    public enum InteractionEventKind
    {
        NavigationInput,
        SubmitInput,
        CancelInput,
        PointerInput,
        Command,
        TransitionRequest
    }

    /// <summary>
    /// 操作可能コンテンツの識別子
    /// </summary>
    public static class InteractiveContentIds
    {
        public const string NovelContent = "NovelContent";
        public const string DisplayMenuContent = "DisplayMenuContent";
        public const string ChoicesContent = "ChoicesContent";
        public const string DetailedMenuContent = "DetailedMenuContent";
        public const string LogContent = "LogContent";
    }
}
