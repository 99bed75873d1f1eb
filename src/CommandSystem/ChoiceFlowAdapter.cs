/*
 * Turns the script's choice commands into choice-session state and flow notifications. choicebegin
 * opens a session, each choice appends an entry, and choiceend makes sure something is selected
 * and switches the mode to Choice. TryCommitSelection later closes the session and returns to
 * Novel mode. All choice data lives in the shared session store, and the adapter keeps none of its
 * own. Each step also informs the narrative flow coordinator under the "choice-session" flow name.
 * The order matters: choiceend returns false until at least one choice exists, and a commit fails
 * without an open session and a selected entry.
 */
using NovelGame.DebugSystem;
using NovelGame.FlowSystem;
using NovelGame.CurrentSystem;
using System;
using System.Collections.Generic;

namespace NovelGame.CommandSystem
{
    /// <summary>
    /// choicebegin / choice / choiceend と choice select / submit の受け口です。
    /// 保持先は ModernCurrentSessionStore を使います。
    /// </summary>
    public sealed class ChoiceFlowAdapter
    {
        /// <summary>
        /// Shared with every other user of the store; choices added here are read back through it
        /// when counting, selecting and committing.
        /// </summary>
        private readonly ModernCurrentSessionStore _currentSessionStore;
        private readonly NarrativeFlowCoordinator _narrativeFlowCoordinator;

        public ChoiceFlowAdapter(
            ModernCurrentSessionStore ModernCurrentSessionStore,
            NarrativeFlowCoordinator narrativeFlowCoordinator)
        {
            // Both dependencies are rejected when null, so the request methods can use the fields
            // without further checks.
            _currentSessionStore = ModernCurrentSessionStore
                                   ?? throw new ArgumentNullException(nameof(ModernCurrentSessionStore));
            _narrativeFlowCoordinator = narrativeFlowCoordinator ?? throw new ArgumentNullException(nameof(narrativeFlowCoordinator));
        }

        /// <summary>
        /// 選択肢要求境界の受け口。
        /// choice の状態は ModernCurrentSessionStore に残し、command の入口だけをここへ集約する。
        /// </summary>
        public static ChoiceFlowAdapter Instance { get; } = new(
            ModernCurrentSessionStore.Instance,
            NarrativeFlowCoordinator.Instance);

        /// <summary>
        /// Wraps the raw name and words in a request so both overloads dispatch through the same
        /// switch.
        /// </summary>
        public bool TryHandleCommand(string commandName, IReadOnlyList<string> words)
        {
            return TryHandleCommand(new ScriptCommandRequest(commandName, words));
        }

        public bool TryHandleCommand(ScriptCommandRequest request)
        {
            // Logged before dispatch, so names this adapter does not handle are traced as well.
            ModernDebugTrace.Log(
                "Choice",
                $"choice command received. name={request.NormalizedCommandName}, words={request.JoinWords(0, " | ")}",
                null);

            // Matching is on the normalized name; any other name returns false, reporting the
            // command as not handled here.
            switch (request.NormalizedCommandName)
            {
                case "choicebegin":
                    return RequestChoiceBegin(request);
                case "choice":
                    return RequestChoice(request);
                case "choiceend":
                    return RequestChoiceEnd(request);
                default:
                    return false;
            }
        }

        public bool RequestChoiceBegin(ScriptCommandRequest request)
        {
            // A missing first argument yields an empty session ID rather than a failure.
            var sessionId = request.GetWordOrEmpty(1);
            ModernDebugTrace.Log(
                "Choice",
                $"BeginChoiceSessionRequested. sessionId={sessionId}",
                null);
            _currentSessionStore.BeginChoiceSession(sessionId);
            // The result of TryStartFlow is not checked; the store has already opened the session,
            // and the method returns true in every case.
            _narrativeFlowCoordinator.TryStartFlow(
                new NarrativeFlowRequest(
                    "choice-session",
                    "choicebegin"));
            return true;
        }

        public bool RequestChoice(ScriptCommandRequest request)
        {
            var choiceId = request.GetWordOrEmpty(1);
            if (string.IsNullOrEmpty(choiceId))
            {
                // Auto IDs use the current choice count, so with two choices already added an
                // unnamed one becomes "choice-2".
                choiceId = $"choice-{_currentSessionStore.GetChoices().Count}";
            }

            // The label is the last word; with only an ID given, the last word is the ID itself,
            // and with no arguments the label falls back to the choice ID.
            var label = request.Words.Count > 1 ? request.GetWordOrEmpty(request.Words.Count - 1) : string.Empty;
            if (string.IsNullOrEmpty(label))
            {
                label = choiceId;
            }

            ModernDebugTrace.Log(
                "Choice",
                $"AddChoiceRequested. choiceId={choiceId}, label={label}",
                null);
            _currentSessionStore.AddChoice(new CurrentChoiceRequest(choiceId, label));
            // Each added choice is passed to the flow with its ID as the step name, and the method
            // returns true whatever the coordinator reports.
            _narrativeFlowCoordinator.TryContinueFlow(
                new NarrativeFlowRequest(
                    "choice-session",
                    choiceId));
            return true;
        }

        public bool RequestChoiceEnd(ScriptCommandRequest request)
        {
            // With no choices there is nothing to show or select, so the mode is left unchanged
            // and false is returned.
            if (_currentSessionStore.GetChoices().Count == 0)
            {
                ModernDebugTrace.Warning(
                    "Choice",
                    "choiceend ignored because there are no choices.",
                    null);
                return false;
            }

            // A negative index means nothing is selected yet; the first entry becomes the default
            // so a later commit finds a selection. The result of SelectChoice is not checked.
            if (_currentSessionStore.SelectedChoiceIndex < 0)
            {
                _currentSessionStore.SelectChoice(0);
            }

            ModernDebugTrace.Log(
                "Choice",
                $"RequestChoiceEnd. choiceCount={_currentSessionStore.GetChoices().Count}, selectedChoiceIndex={_currentSessionStore.SelectedChoiceIndex}",
                null);
            // The mode switches to Choice only after the empty check and the default selection
            // have passed.
            _currentSessionStore.SetMode(GameSystemMode.Choice);
            _narrativeFlowCoordinator.TryContinueFlow(
                new NarrativeFlowRequest(
                    "choice-session",
                    "choiceend"));
            return true;
        }

        /// <summary>
        /// 選択肢確定の正本処理です。
        /// 先に入力層へ戻してから、保持している要求を確定へ渡します。
        /// </summary>
        public bool TryCommitSelection(out CurrentChoiceRequest choice)
        {
            // Assigned up front because the || short-circuits: when the session is inactive,
            // TryGetSelectedChoice never runs, and the out value must still be set.
            choice = default;

            if (!_currentSessionStore.IsChoiceSessionActive
                || !_currentSessionStore.TryGetSelectedChoice(out choice))
            {
                ModernDebugTrace.Warning(
                    "Choice",
                    "choice submit failed because session or selected item is missing.",
                    null);
                return false;
            }

            ModernDebugTrace.Log(
                "Choice",
                $"TryCommitSelection. id={choice.ChoiceId}, label={choice.ChoiceLabel}",
                null);
            // The session is ended and the mode returned to Novel before the flow hears about the
            // commit; the step name carries the ID, e.g. "commit:choice-0".
            _currentSessionStore.EndChoiceSession();
            _currentSessionStore.SetMode(GameSystemMode.Novel);
            _narrativeFlowCoordinator.TryExecuteStep(
                "choice-session",
                "commit:" + choice.ChoiceId);
            // The flow is completed after the commit step; neither coordinator result changes the
            // returned true.
            _narrativeFlowCoordinator.TryCompleteFlow();
            return true;
        }
    }
}
