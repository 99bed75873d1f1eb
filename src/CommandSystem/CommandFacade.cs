/*
 * Routes application-level script commands to the use-case coordinator and the infrastructure
 * gateway; at present the switch recognizes only gototitle. Both collaborators come in through the
 * constructor, and the static Instance wires up the shared singletons. Commands arrive either as a
 * name with words or as a ScriptCommandRequest. Unmatched names return false, so they count as
 * unhandled.
 */
using System;
using System.Collections.Generic;
using NovelGame.ApplicationSystem;
using NovelGame.FlowSystem;
using NovelGame.DebugSystem;
using NovelGame.InfrastructureSystem;

namespace NovelGame.CommandSystem
{
    /// <summary>
    /// 専用コマンドを application / infrastructure 側へ束ねる窓口。
    /// </summary>
    public sealed class CommandFacade
    {
        private readonly ApplicationUseCaseCoordinator _applicationUseCaseCoordinator;
        private readonly InfrastructureGateway _infrastructureGateway;

        public CommandFacade(
            ApplicationUseCaseCoordinator applicationUseCaseCoordinator,
            InfrastructureGateway infrastructureGateway)
        {
            // Null dependencies are rejected here, so the request methods can call both fields
            // without checks.
            _applicationUseCaseCoordinator = applicationUseCaseCoordinator ?? throw new ArgumentNullException(nameof(applicationUseCaseCoordinator));
            _infrastructureGateway = infrastructureGateway ?? throw new ArgumentNullException(nameof(infrastructureGateway));
        }

        /// <summary>
        /// 応用層へ要求を橋渡しする境界です。
        /// command 受け取りまでの窓口として使います。
        /// </summary>
        public static CommandFacade Instance { get; } = new(
            ApplicationUseCaseCoordinator.Instance,
            InfrastructureGateway.Instance);

        public bool TryHandleCommand(string commandName, IReadOnlyList<string> words)
        {
            // Builds the request so both overloads share one dispatch path.
            return TryHandleCommand(new ScriptCommandRequest(commandName, words));
        }

        public bool TryHandleCommand(ScriptCommandRequest request)
        {
            // The trace is written before matching, so names this facade ignores are logged too.
            ModernDebugTrace.Log(
                "Command",
                $"application command received. name={request.NormalizedCommandName}, words={request.JoinWords(0, " | ")}",
                null);

            switch (request.NormalizedCommandName)
            {
                case "gototitle":
                    return RequestGoToTitle(request);
                default:
                    return false;
            }
        }

        /// <summary>
        /// タイトルへ戻る要求です。
        /// </summary>
        public bool RequestGoToTitle(ScriptCommandRequest request)
        {
            // Both the use case and the scene change run before their results are combined, so
            // neither call is skipped based on the other's outcome.
            var applicationAccepted = _applicationUseCaseCoordinator.TryRunUseCase(
                new ApplicationUseCaseRequest("GoToTitle"));
            var sceneChanged = _infrastructureGateway.TryChangeScene(SceneChangeRequest.TitleScene);

            ModernDebugTrace.Log(
                "Command",
                $"gototitle executed. useCaseAccepted={applicationAccepted}, sceneChanged={sceneChanged}",
                null);
            // Reports success when either side accepted: useCaseAccepted=false with
            // sceneChanged=true still returns true, and only both false gives false.
            return applicationAccepted || sceneChanged;
        }
    }
}
