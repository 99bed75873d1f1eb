/*
 * Enumerations shared by the command code: where an input event came from, what kind a resolved
 * command is, and which area a script command is routed to. Unknown and Unsupported come first, so
 * they are the zero default of an unset field.
 */
namespace NovelGame.CommandSystem
{
    /// <summary>
    /// 入力イベントの発生元
    /// </summary>
    public enum InputEventSource
    {
        Unknown,
        ScriptCommand,
        Button,
        Keyboard,
        Pointer,
        System,
        InputSystem
    }

    /// <summary>
    /// 解決済みコマンドの種類
    /// </summary>
    public enum ResolvedCommandKind
    {
        Unsupported,
        RawInput,
        ScriptCommand,
        InteractionCommand
    }

    /// <summary>
    /// スクリプトコマンドの振り分け先
    /// </summary>
    public enum ScriptCommandRouteTarget
    {
        Unsupported,
        NovelAdvance,
        ChoiceFlow,
        Presentation,
        Flow,
        Domain,
        Infrastructure,
        Application
    }
}
