/*
 * Result of classifying one InputEvent in the current GameSystemMode. It carries the kind (script
 * command, interaction command, raw input or unsupported) with the event, mode, script route
 * target and the payload that fits that kind. The constructor is private, so each value comes from
 * one of the three factories. Fields that don't apply to a kind get fixed defaults (Unsupported
 * route, default ScriptCommand, InteractionCommand.Confirm), so callers should check Kind before
 * reading them.
 */
using NovelGame.CurrentSystem;
using NovelGame.InputSystem;

namespace NovelGame.CommandSystem
{
    public readonly struct ResolvedCommand
    {
        private ResolvedCommand(
            ResolvedCommandKind kind,
            InputEvent inputEvent,
            GameSystemMode currentMode,
            ScriptCommandRouteTarget scriptRouteTarget,
            ScriptCommandRequest scriptCommand,
            InteractionCommand interactionCommand)
        {
            Kind = kind;
            InputEvent = inputEvent;
            CurrentMode = currentMode;
            ScriptRouteTarget = scriptRouteTarget;
            ScriptCommand = scriptCommand;
            InteractionCommand = interactionCommand;
        }

        public ResolvedCommandKind Kind { get; }
        public InputEvent InputEvent { get; }
        public GameSystemMode CurrentMode { get; }
        public ScriptCommandRouteTarget ScriptRouteTarget { get; }
        public ScriptCommandRequest ScriptCommand { get; }
        public InteractionCommand InteractionCommand { get; }

        public bool IsScriptCommand => Kind == ResolvedCommandKind.ScriptCommand;
        public bool IsInteractionCommand => Kind == ResolvedCommandKind.InteractionCommand;
        public bool IsUnsupported => Kind == ResolvedCommandKind.Unsupported;

        /// <summary>
        /// An Unsupported route target turns the kind into Unsupported, but the event's
        /// ScriptCommand is still copied so it can be inspected.
        /// </summary>
        public static ResolvedCommand ForScriptCommand(
            InputEvent inputEvent,
            GameSystemMode currentMode,
            ScriptCommandRouteTarget routeTarget)
        {
            return new ResolvedCommand(
                routeTarget == ScriptCommandRouteTarget.Unsupported
                    ? ResolvedCommandKind.Unsupported
                    : ResolvedCommandKind.ScriptCommand,
                inputEvent,
                currentMode,
                routeTarget,
                inputEvent.ScriptCommand,
                InteractionCommand.Confirm);
        }

        /// <summary>
        /// The interaction command is taken from the event; the script fields get their defaults.
        /// </summary>
        public static ResolvedCommand ForInteractionCommand(
            InputEvent inputEvent,
            GameSystemMode currentMode)
        {
            return new ResolvedCommand(
                ResolvedCommandKind.InteractionCommand,
                inputEvent,
                currentMode,
                ScriptCommandRouteTarget.Unsupported,
                default,
                inputEvent.InteractionCommand);
        }

        /// <summary>
        /// Raw input keeps only the event and the mode; the script and interaction fields get their
        /// defaults.
        /// </summary>
        public static ResolvedCommand ForRawInput(InputEvent inputEvent, GameSystemMode currentMode)
        {
            return new ResolvedCommand(
                ResolvedCommandKind.RawInput,
                inputEvent,
                currentMode,
                ScriptCommandRouteTarget.Unsupported,
                default,
                InteractionCommand.Confirm);
        }

        public string GetSummary()
        {
            // Reads Source, Locate and Command from InputEvent, so the summary describes the event
            // rather than the resolved payload.
            return $"kind={Kind}, mode={CurrentMode}, source={InputEvent.Source}, locate={InputEvent.Locate}, command={InputEvent.Command}, route={ScriptRouteTarget}";
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }
}
