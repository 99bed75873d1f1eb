/*
 * Dispatches script commands to one of seven handler services according to a resolved route
 * target. A command name and optional words become a ScriptCommandRequest, which is wrapped in an
 * InputEvent and passed to the shared CommandResolver. The resolved ScriptRouteTarget picks the
 * service whose TryHandleCommand receives the request. The router logs each received command, and
 * it logs a warning and returns false when the target is unsupported or the chosen service reports
 * failure. A shared instance is built from each service's Instance, while the public constructor
 * accepts any other set.
 */
using System;
using System.Collections.Generic;
using NovelGame.DebugSystem;
using NovelGame.DomainSystem;
using NovelGame.FlowSystem;
using NovelGame.InfrastructureSystem;

namespace NovelGame.CommandSystem
{
    /// <summary>
    /// .s コマンド名を、コマンドごとの文脈へ振り分ける中継器。
    /// 送られたコマンドを分類し、小説進行、選択肢、演出 request、進行、規則、基盤、応用窓口へ渡す。
    /// </summary>
    public sealed class ScriptCommandRouter
    {
        private readonly NovelAdvanceService _novelAdvanceService;
        private readonly ChoiceFlowAdapter _choiceFlowAdapter;
        private readonly PresentationRequestEmitter _presentationRequestEmitter;
        private readonly NarrativeFlowCoordinator _narrativeFlowCoordinator;
        private readonly DomainRuleEvaluator _domainRuleEvaluator;
        private readonly InfrastructureGateway _infrastructureGateway;
        private readonly CommandFacade _commandFacade;

        /// <summary>
        /// Static initialization reads each service's Instance when this type is first used, and
        /// the constructor throws if any of them is null at that moment.
        /// </summary>
        private static readonly ScriptCommandRouter _instance = new ScriptCommandRouter(
            NovelAdvanceService.Instance,
            ChoiceFlowAdapter.Instance,
            PresentationRequestEmitter.Instance,
            NarrativeFlowCoordinator.Instance,
            DomainRuleEvaluator.Instance,
            InfrastructureGateway.Instance,
            CommandFacade.Instance);

        public ScriptCommandRouter(
            NovelAdvanceService novelAdvanceService,
            ChoiceFlowAdapter choiceFlowAdapter,
            PresentationRequestEmitter presentationRequestEmitter,
            NarrativeFlowCoordinator narrativeFlowCoordinator,
            DomainRuleEvaluator domainRuleEvaluator,
            InfrastructureGateway infrastructureGateway,
            CommandFacade commandFacade)
        {
            // Every dependency is required: a null argument throws ArgumentNullException naming
            // the parameter, so TryRoute needs no null checks.
            _novelAdvanceService = novelAdvanceService ?? throw new ArgumentNullException(nameof(novelAdvanceService));
            _choiceFlowAdapter = choiceFlowAdapter ?? throw new ArgumentNullException(nameof(choiceFlowAdapter));
            _presentationRequestEmitter = presentationRequestEmitter ?? throw new ArgumentNullException(nameof(presentationRequestEmitter));
            _narrativeFlowCoordinator = narrativeFlowCoordinator ?? throw new ArgumentNullException(nameof(narrativeFlowCoordinator));
            _domainRuleEvaluator = domainRuleEvaluator ?? throw new ArgumentNullException(nameof(domainRuleEvaluator));
            _infrastructureGateway = infrastructureGateway ?? throw new ArgumentNullException(nameof(infrastructureGateway));
            _commandFacade = commandFacade ?? throw new ArgumentNullException(nameof(commandFacade));
        }

        public static ScriptCommandRouter Instance => _instance;

        public static IReadOnlyList<ScriptCommandRouteDefinition> GetRouteDefinitions()
        {
            return ScriptCommandRouteCatalog.GetRouteDefinitions();
        }

        public bool CanRoute(string commandName)
        {
            // Builds a request with null words and reports whether resolving it yields anything
            // other than Unsupported.
            return CanRoute(new ScriptCommandRequest(commandName, null));
        }

        public bool CanRoute(ScriptCommandRequest request)
        {
            return ResolveRouteTarget(request) != ScriptCommandRouteTarget.Unsupported;
        }

        public ScriptCommandRouteTarget ResolveRouteTarget(string commandName)
        {
            return ResolveRouteTarget(new ScriptCommandRequest(commandName, null));
        }

        /// <summary>
        /// コマンド名から、流入先を決める。
        /// </summary>
        public ScriptCommandRouteTarget ResolveRouteTarget(ScriptCommandRequest request)
        {
            // The request is wrapped as an InputEvent tagged with the source label "ScriptCommand"
            // and resolved by the shared CommandResolver; the router keeps no name table of its
            // own, and GetRouteDefinitions reads a separate catalog.
            InputEvent inputEvent = InputEvent.FromScriptCommand(request, "ScriptCommand");
            ResolvedCommand intent = CommandResolver.Instance.Resolve(inputEvent);
            return intent.ScriptRouteTarget;
        }

        /// <summary>
        /// コマンド名から、対応する処理窓口へ request を渡す。
        /// 振り分け先が見つからないとき、または処理できなかったときは false を返す。
        /// </summary>
        public bool TryRoute(string commandName, IReadOnlyList<string> words)
        {
            ScriptCommandRequest request = new ScriptCommandRequest(commandName, words);
            return TryRoute(request);
        }

        public bool TryRoute(ScriptCommandRequest request)
        {
            // The target is resolved once and reused for both the logs and the dispatch, so they
            // always agree.
            ScriptCommandRouteTarget target = ResolveRouteTarget(request);
            ModernDebugTrace.Log(
                "Command",
                $"command を受信しました。name={request.NormalizedCommandName}, route={target}, words={request.JoinWords(0, " | ")}");

            bool handled;
            // Each target maps to exactly one service; Unsupported and any other value fall to
            // default and count as not handled. For example, a command resolving to ChoiceFlow
            // goes only to ChoiceFlowAdapter, and that bool becomes the router's result.
            switch (target)
            {
                case ScriptCommandRouteTarget.NovelAdvance:
                    handled = _novelAdvanceService.TryHandleCommand(request);
                    break;
                case ScriptCommandRouteTarget.ChoiceFlow:
                    handled = _choiceFlowAdapter.TryHandleCommand(request);
                    break;
                case ScriptCommandRouteTarget.Presentation:
                    handled = _presentationRequestEmitter.TryHandleCommand(request);
                    break;
                case ScriptCommandRouteTarget.Flow:
                    handled = _narrativeFlowCoordinator.TryHandleCommand(request);
                    break;
                case ScriptCommandRouteTarget.Domain:
                    handled = _domainRuleEvaluator.TryHandleCommand(request);
                    break;
                case ScriptCommandRouteTarget.Infrastructure:
                    handled = _infrastructureGateway.TryHandleCommand(request);
                    break;
                case ScriptCommandRouteTarget.Application:
                    handled = _commandFacade.TryHandleCommand(request);
                    break;
                default:
                    handled = false;
                    break;
            }

            // A service returning false and an unsupported route produce the same warning and the
            // same false result, so a caller that needs to tell them apart uses CanRoute or
            // ResolveRouteTarget.
            if (!handled)
            {
                ModernDebugTrace.Warning(
                    "Command",
                    $"command を処理できませんでした。name={request.NormalizedCommandName}, route={target}, words={request.JoinWords(0, " | ")}");
                return false;
            }

            ModernDebugTrace.Log(
                "Command",
                $"command の処理が完了しました。name={request.NormalizedCommandName}, route={target}");
            return true;
        }
    }
}
