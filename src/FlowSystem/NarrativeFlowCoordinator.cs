/*
 * Keeps one process-wide record of the active narrative flow, an id plus a step key, along with
 * the last tag, file, chapter, staff roll and advance source it was given. TryHandleCommand
 * dispatches a normalized command name to a handler that records its argument and starts a flow
 * named after the command, replacing any active flow. None of the handlers move a script position.
 * RequestAdvanceLine sets the novel/advance step, which a caller can detect and then end with
 * TryCompleteFlow. Staffroll also forwards its id to the injected sink.
 */
using System;
using System.Collections.Generic;
using NovelGame.CommandSystem;
using NovelGame.DebugSystem;

namespace NovelGame.FlowSystem
{
    /// <summary>
    /// Null ids become empty strings, so callers can compare FlowId and StepKey without null
    /// checks.
    /// </summary>
    public readonly struct NarrativeFlowRequest
    {
        public NarrativeFlowRequest(string flowId, string stepKey)
        {
            FlowId = flowId ?? string.Empty;
            StepKey = stepKey ?? string.Empty;
        }

        public string FlowId { get; }
        public string StepKey { get; }

        public string GetSummary()
        {
            return $"flowId={FlowId}, stepKey={StepKey}";
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }

    /// <summary>
    /// Captures the two flow fields by value at creation; later changes to the coordinator do not
    /// affect it.
    /// </summary>
    public readonly struct NarrativeFlowSnapshot
    {
        public NarrativeFlowSnapshot(string activeFlowId, string activeStepKey)
        {
            ActiveFlowId = activeFlowId ?? string.Empty;
            ActiveStepKey = activeStepKey ?? string.Empty;
        }

        public string ActiveFlowId { get; }
        public string ActiveStepKey { get; }

        public string GetSummary()
        {
            return $"activeFlowId={ActiveFlowId}, activeStepKey={ActiveStepKey}";
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }

    public sealed class NarrativeFlowCoordinator
    {
        /// <summary>
        /// Built once during type initialization, with PresentationRequestEmitter.Instance as the
        /// staff roll sink.
        /// </summary>
        private static readonly NarrativeFlowCoordinator _instance = new NarrativeFlowCoordinator(PresentationRequestEmitter.Instance);
        private readonly IStaffRollRequestSink _staffRollRequestSink;
        private readonly Dictionary<string, Func<ScriptCommandRequest, bool>> _commandHandlers;

        public NarrativeFlowCoordinator(IStaffRollRequestSink staffRollRequestSink)
        {
            _staffRollRequestSink = staffRollRequestSink;
            // Keys use ordinal comparison, so only exact lower-case names match. Word 0 of a
            // request is the command name, so word 1 is the first argument. When the gate is off,
            // cheatjump short-circuits and returns false without recording a tag or touching the
            // flow.
            _commandHandlers = new Dictionary<string, Func<ScriptCommandRequest, bool>>(StringComparer.Ordinal)
            {
                ["changefile"] = request => TryChangeFile(request.GetWordOrEmpty(1)),
                ["return"] = _ => TryReturn(),
                ["tagjump"] = request => TryJumpTag(request.GetWordOrEmpty(1), "tagjump"),
                ["debugjump"] = request => TryJumpTag(request.GetWordOrEmpty(1), "debugjump"),
                ["cheatjump"] = request => CheatJumpGate.Enabled && TryJumpTag(request.GetWordOrEmpty(1), "cheatjump"),
                ["chapter"] = request => TryEnterChapter(request.GetWordOrEmpty(1)),
                ["staffroll"] = request => TryStartStaffRoll(request.GetWordOrEmpty(1))
            };
        }

        public static NarrativeFlowCoordinator Instance => _instance;

        /// <summary>
        /// Empty means no flow is active; TryCompleteFlow resets both fields to empty.
        /// </summary>
        public string ActiveFlowId { get; private set; } = string.Empty;
        public string ActiveStepKey { get; private set; } = string.Empty;

        public string CurrentTagId { get; private set; } = string.Empty;
        public string CurrentFileId { get; private set; } = string.Empty;
        public string CurrentChapterId { get; private set; } = string.Empty;
        public string LastStaffRollId { get; private set; } = string.Empty;
        public string LastAdvanceSource { get; private set; } = string.Empty;

        public bool TryStartFlow(string flowId)
        {
            return TryStartFlow(new NarrativeFlowRequest(flowId, string.Empty));
        }

        /// <summary>
        /// Rejects only a blank flow id. Otherwise it overwrites both fields without checking what
        /// was active, so starting any flow silently replaces the current one.
        /// </summary>
        public bool TryStartFlow(NarrativeFlowRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.FlowId))
            {
                ModernDebugTrace.Warning("Flow", "flow 開始を拒否しました。flowId が空です。", null);
                return false;
            }

            ModernDebugTrace.Log("Flow", $"flow を開始します。flowId={request.FlowId}, step={request.StepKey}", null);
            ActiveFlowId = request.FlowId;
            ActiveStepKey = request.StepKey;
            return true;
        }

        public bool TryContinueFlow(string stepKey)
        {
            return TryContinueFlow(new NarrativeFlowRequest(ActiveFlowId, stepKey));
        }

        /// <summary>
        /// Changes only the step, and only when a flow is active and the request names it exactly.
        /// The string overload fills in ActiveFlowId, so with no active flow it is rejected.
        /// </summary>
        public bool TryContinueFlow(NarrativeFlowRequest request)
        {
            if (string.IsNullOrEmpty(ActiveFlowId) || !string.Equals(ActiveFlowId, request.FlowId, StringComparison.Ordinal))
            {
                ModernDebugTrace.Warning(
                    "Flow",
                    $"flow 継続を拒否しました。active={ActiveFlowId}, requested={request.FlowId}, step={request.StepKey}",
                    null);
                return false;
            }

            ModernDebugTrace.Log("Flow", $"flow を継続します。flowId={request.FlowId}, step={request.StepKey}", null);
            ActiveStepKey = request.StepKey;
            return true;
        }

        /// <summary>
        /// Returns false when nothing is active. Otherwise both fields become empty, so checks
        /// against the old id and step stop matching.
        /// </summary>
        public bool TryCompleteFlow()
        {
            if (string.IsNullOrEmpty(ActiveFlowId))
            {
                ModernDebugTrace.Warning("Flow", "flow 完了を要求されましたが、active flow がありません。", null);
                return false;
            }

            ModernDebugTrace.Log("Flow", $"flow を完了します。flowId={ActiveFlowId}, step={ActiveStepKey}", null);
            ActiveFlowId = string.Empty;
            ActiveStepKey = string.Empty;
            return true;
        }

        /// <summary>
        /// An empty name returns false, and an unknown name returns false with a warning. Otherwise
        /// the handler's result is returned after logging the flow state it left.
        /// </summary>
        public bool TryHandleCommand(ScriptCommandRequest request)
        {
            if (string.IsNullOrEmpty(request.NormalizedCommandName))
            {
                return false;
            }

            if (!_commandHandlers.TryGetValue(request.NormalizedCommandName, out Func<ScriptCommandRequest, bool> handler))
            {
                ModernDebugTrace.Warning("Flow", $"flow handler が見つかりません。command={request.NormalizedCommandName}", null);
                return false;
            }

            ModernDebugTrace.Log(
                "Flow",
                $"flow command を処理します。command={request.NormalizedCommandName}, words={request.JoinWords(0, " | ")}",
                null);

            bool handled = handler(request);
            ModernDebugTrace.Log(
                "Flow",
                $"flow command の処理結果です。command={request.NormalizedCommandName}, handled={handled}, activeFlow={ActiveFlowId}, step={ActiveStepKey}",
                null);
            return handled;
        }

        /// <summary>
        /// Starts the flow when none is active or a different one is; otherwise only the step
        /// changes. With tagjump active, (novel, advance) replaces it; with novel already active,
        /// only the step becomes advance.
        /// </summary>
        public bool TryExecuteStep(string flowId, string stepKey)
        {
            if (string.IsNullOrWhiteSpace(flowId))
            {
                return false;
            }

            if (string.IsNullOrEmpty(ActiveFlowId) || !string.Equals(ActiveFlowId, flowId, StringComparison.Ordinal))
            {
                return TryStartFlow(new NarrativeFlowRequest(flowId, stepKey));
            }

            return TryContinueFlow(new NarrativeFlowRequest(flowId, stepKey));
        }

        public bool TryJumpTag(string tagId)
        {
            return TryJumpTag(tagId, "tagjump");
        }

        /// <summary>
        /// The tag is recorded before the flow starts. A null or empty flowId falls back to
        /// tagjump. A whitespace-only flowId passes through and is rejected by TryStartFlow, with
        /// CurrentTagId already changed.
        /// </summary>
        public bool TryJumpTag(string tagId, string flowId)
        {
            CurrentTagId = tagId ?? string.Empty;
            ModernDebugTrace.Log("Flow", $"tag jump を要求します。tag={CurrentTagId}, flowId={flowId}", null);
            return TryStartFlow(new NarrativeFlowRequest(string.IsNullOrEmpty(flowId) ? "tagjump" : flowId, CurrentTagId));
        }

        /// <summary>
        /// Only records the id and starts a changefile flow whose step is that id; no file is
        /// loaded here.
        /// </summary>
        public bool TryChangeFile(string fileId)
        {
            CurrentFileId = fileId ?? string.Empty;
            ModernDebugTrace.Log("Flow", $"changefile を要求します。fileId={CurrentFileId}", null);
            return TryStartFlow(new NarrativeFlowRequest("changefile", CurrentFileId));
        }

        /// <summary>
        /// Starts a return flow with the fixed step pop; no position is restored here.
        /// </summary>
        public bool TryReturn()
        {
            ModernDebugTrace.Log("Flow", "return を要求します。", null);
            return TryStartFlow(new NarrativeFlowRequest("return", "pop"));
        }

        public bool TryEnterChapter(string chapterId)
        {
            CurrentChapterId = chapterId ?? string.Empty;
            ModernDebugTrace.Log("Flow", $"chapter を開始します。chapterId={CurrentChapterId}", null);
            return TryStartFlow(new NarrativeFlowRequest("chapter", CurrentChapterId));
        }

        /// <summary>
        /// The sink is notified before the flow starts and is skipped when null. The result
        /// reflects only the flow start.
        /// </summary>
        public bool TryStartStaffRoll(string staffRollId)
        {
            LastStaffRollId = staffRollId ?? string.Empty;
            ModernDebugTrace.Log("Flow", $"staff roll を開始します。staffRollId={LastStaffRollId}", null);
            _staffRollRequestSink?.StartStaffRoll(LastStaffRollId);
            return TryStartFlow(new NarrativeFlowRequest("staffroll", LastStaffRollId));
        }

        /// <summary>
        /// The source is only recorded. Through TryExecuteStep, this starts the novel flow at step
        /// advance, or moves an already active novel flow to that step.
        /// </summary>
        public bool RequestAdvanceLine(string source)
        {
            LastAdvanceSource = source ?? string.Empty;
            ModernDebugTrace.Log("Flow", $"line advance を要求します。source={LastAdvanceSource}", null);
            return TryExecuteStep("novel", "advance");
        }

        /// <summary>
        /// 現在のフロー状態を読み取り専用で返します。
        /// ゲーム状態を直接持つ場所ではなく、UI や診断から参照するためのビューです。
        /// </summary>
        public NarrativeFlowSnapshot CreateSnapshot()
        {
            return new NarrativeFlowSnapshot(ActiveFlowId, ActiveStepKey);
        }
    }
}
