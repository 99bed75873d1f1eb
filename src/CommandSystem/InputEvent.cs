/*
 * Immutable value that records where an input came from and what it asked for. Its factory methods
 * build one of three shapes: a script command, an interaction command, or raw input. The two Has
 * flags say which payload is real, and the other payload fields hold filler values.
 */
using NovelGame.InputSystem;

namespace NovelGame.CommandSystem
{
    /// <summary>
    /// ボタンやショートカットなどの入口から渡される最小入力イベントです。
    /// </summary>
    public readonly struct InputEvent
    {
        private InputEvent(
            InputEventSource source,
            string locate,
            string command,
            ScriptCommandRequest scriptCommand,
            InteractionCommand interactionCommand,
            bool hasScriptCommand,
            bool hasInteractionCommand)
        {
            Source = source;
            // Null text becomes empty here. default(InputEvent) skips this constructor, so it
            // keeps null strings and both flags false.
            Locate = locate ?? string.Empty;
            Command = command ?? string.Empty;
            ScriptCommand = scriptCommand;
            InteractionCommand = interactionCommand;
            HasScriptCommand = hasScriptCommand;
            HasInteractionCommand = hasInteractionCommand;
        }

        public InputEventSource Source { get; }
        public string Locate { get; }
        public string Command { get; }
        public ScriptCommandRequest ScriptCommand { get; }
        public InteractionCommand InteractionCommand { get; }
        public bool HasScriptCommand { get; }
        public bool HasInteractionCommand { get; }

        public static InputEvent FromScriptCommand(ScriptCommandRequest request, string locate = "ScriptCommand")
        {
            // Command holds the normalized name. Confirm is only filler because
            // HasInteractionCommand is false, so consumers must test the flag rather than the
            // value.
            return new InputEvent(
                InputEventSource.ScriptCommand,
                locate,
                request.NormalizedCommandName,
                request,
                InteractionCommand.Confirm,
                true,
                false);
        }

        public static InputEvent FromInteractionCommand(
            InteractionCommand command,
            string locate = "InteractionCoordinator",
            InputEventSource source = InputEventSource.Button)
        {
            // The script request is left at its default, and Command holds the enum member's name
            // text.
            return new InputEvent(
                source,
                locate,
                command.ToString(),
                default,
                command,
                false,
                true);
        }

        public static InputEvent FromRawInput(
            string command,
            string locate,
            InputEventSource source)
        {
            // Both flags are false, which makes the resolver treat this as raw input; Confirm is
            // filler.
            return new InputEvent(
                source,
                locate,
                command,
                default,
                InteractionCommand.Confirm,
                false,
                false);
        }

        public string GetSummary()
        {
            // Only source, locate and command appear; the payloads are left out of the summary.
            return $"source={Source}, locate={Locate}, command={Command}";
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }
}
