/*
 * Classifies an InputEvent into a ResolvedCommand and attaches the current game mode. Script
 * commands take precedence over interaction commands, and those take precedence over raw input.
 * Script commands are also mapped to a route target through a lookup built once from the route
 * catalog; names missing from it get Unsupported. The public overloads wrap requests and
 * interaction commands into InputEvents and read the mode from the shared session store.
 */
using System;
using System.Collections.Generic;
using NovelGame.CurrentSystem;
using NovelGame.InputSystem;

namespace NovelGame.CommandSystem
{
    /// <summary>
    /// InputEvent / 各系 command / current mode / script command rule を束ね、
    /// route result を生成する。
    /// </summary>
    public sealed class CommandResolver
    {
        public static CommandResolver Instance { get; } = new CommandResolver();

        /// <summary>
        /// Read from the catalog once, when the type is initialized, and shared by every call.
        /// </summary>
        private static readonly Dictionary<string, ScriptCommandRouteTarget> RouteTargetByCommand =
            BuildRouteTargetLookup(ScriptCommandRouteCatalog.GetRouteDefinitions());

        public ResolvedCommand Resolve(InputEvent inputEvent)
        {
            return Resolve(inputEvent, ModernCurrentSessionStore.Instance);
        }

        public ResolvedCommand Resolve(InputEvent inputEvent, ModernCurrentSessionStore ModernCurrentSessionStore)
        {
            // A null store is tolerated and treated as Novel mode.
            var currentMode = ModernCurrentSessionStore is null
                ? GameSystemMode.Novel
                : ModernCurrentSessionStore.CurrentMode;
            // Checks run in a fixed order, so an event carrying both flags resolves as a script
            // command.
            if (inputEvent.HasScriptCommand)
            {
                return ResolveScriptCommand(inputEvent, currentMode);
            }

            if (inputEvent.HasInteractionCommand)
            {
                return ResolvedCommand.ForInteractionCommand(inputEvent, currentMode);
            }

            return ResolvedCommand.ForRawInput(inputEvent, currentMode);
        }

        public ResolvedCommand ResolveScriptCommand(ScriptCommandRequest request)
        {
            // Wraps the request with the "ScriptCommand" locate and resolves it against the shared
            // store.
            return Resolve(InputEvent.FromScriptCommand(request, "ScriptCommand"));
        }

        public ResolvedCommand ResolveInteractionCommand(InteractionCommand command, string locate = "InteractionCoordinator")
        {
            return Resolve(InputEvent.FromInteractionCommand(command, locate));
        }

        private static ResolvedCommand ResolveScriptCommand(InputEvent inputEvent, GameSystemMode currentMode)
        {
            var request = inputEvent.ScriptCommand;
            var routeTarget = ScriptCommandRouteTarget.Unsupported;

            // Empty names and names absent from the lookup keep Unsupported; the lookup is
            // ordinal, so a name matches only in exactly the stored case.
            if (!string.IsNullOrEmpty(request.NormalizedCommandName)
                && RouteTargetByCommand.TryGetValue(request.NormalizedCommandName, out var matchedRouteTarget))
            {
                routeTarget = matchedRouteTarget;
            }

            return ResolvedCommand.ForScriptCommand(inputEvent, currentMode, routeTarget);
        }

        private static Dictionary<string, ScriptCommandRouteTarget> BuildRouteTargetLookup(
            IReadOnlyList<ScriptCommandRouteDefinition> routeDefinitions)
        {
            // Ordinal comparison makes keys case-sensitive and culture-independent.
            var routeTargetByCommand = new Dictionary<string, ScriptCommandRouteTarget>(StringComparer.Ordinal);

            for (var i = 0; i < routeDefinitions.Count; i++)
            {
                var definition = routeDefinitions[i];
                // Definitions without a name are skipped. For a repeated name the first definition
                // wins and later ones are ignored, so Add never throws on a duplicate.
                if (!string.IsNullOrEmpty(definition.CommandName) && !routeTargetByCommand.ContainsKey(definition.CommandName))
                {
                    routeTargetByCommand.Add(definition.CommandName, definition.RouteTarget);
                }
            }

            return routeTargetByCommand;
        }
    }
}
