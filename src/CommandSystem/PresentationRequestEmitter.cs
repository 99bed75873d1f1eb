/*
 * Presentation entry point for command dispatch, built as a single instance around
 * PresentationRuntimeCoordinator.Instance. Commands, ticks, staff-roll start/stop and click
 * effects are logged on the "Presentation" channel and passed to the coordinator unchanged. The
 * state properties and Create*State/CreateSnapshot methods read straight from the coordinator, so
 * they show whatever it holds at the moment of the call. It also serves as the
 * IStaffRollRequestSink, sending staff-roll requests to the same coordinator.
 */
using System.Collections.Generic;
using NovelGame.DebugSystem;
using NovelGame.FlowSystem;
using NovelGame.PresentationSystem;
using UnityEngine;

namespace NovelGame.CommandSystem
{
    /// <summary>
    /// command ディスパッチ経由の presentation 要求を受ける境界。
    /// 個別 request 型は `NovelGame.PresentationSystem` 側へ薄く橋渡しし、
    /// `Command System` 側では型の詳細を増やさないまま intent だけを渡す。
    /// </summary>
    public sealed class PresentationRequestEmitter : IStaffRollRequestSink
    {
        /// <summary>
        /// Bound when the type is first used; the private constructor makes this the only instance.
        /// </summary>
        private static readonly PresentationRequestEmitter _instance =
            new PresentationRequestEmitter(PresentationRuntimeCoordinator.Instance);

        private readonly PresentationRuntimeCoordinator _runtimeCoordinator;

        private PresentationRequestEmitter(PresentationRuntimeCoordinator runtimeCoordinator)
        {
            _runtimeCoordinator = runtimeCoordinator;
        }

        public static PresentationRequestEmitter Instance => _instance;
        /// <summary>
        /// These read-through properties fetch the coordinator's current values on each access;
        /// nothing is cached here.
        /// </summary>
        public string LastRequestCommandName => _runtimeCoordinator.LastRequestCommandName;
        public string LastRequestPayload => _runtimeCoordinator.LastRequestPayload;
        public bool HasScreenFade => _runtimeCoordinator.HasScreenFade;
        public float ScreenFadeAlpha => _runtimeCoordinator.ScreenFadeAlpha;
        public string ScreenFadeDirection => _runtimeCoordinator.ScreenFadeDirection;
        public bool IsAdvanceBlocked => _runtimeCoordinator.IsAdvanceBlocked;

        public bool TryHandleCommand(string commandName, IReadOnlyList<string> words)
        {
            return TryHandleCommand(new ScriptCommandRequest(commandName, words));
        }

        public bool TryHandleCommand(ScriptCommandRequest request)
        {
            // The logged payload joins words from index 1 onward with commas.
            ModernDebugTrace.Log(
                "Presentation",
                $"emitter が command を受けました。name={request.NormalizedCommandName}, payload={request.JoinWords(1, ",")}");
            // Whether the command counts as handled is decided entirely by the coordinator.
            return _runtimeCoordinator.TryHandleCommand(request);
        }

        public ImagePresentationState CreateImageState()
        {
            return _runtimeCoordinator.CreateImageState();
        }

        public TextOverlayState CreateTextOverlayState()
        {
            return _runtimeCoordinator.CreateTextOverlayState();
        }

        public ProgressPresentationState CreateProgressState()
        {
            return _runtimeCoordinator.CreateProgressState();
        }

        public ScreenFadePresentationState CreateScreenFadeState()
        {
            return _runtimeCoordinator.CreateScreenFadeState();
        }

        public StaffRollPresentationState CreateStaffRollState()
        {
            return _runtimeCoordinator.CreateStaffRollState();
        }

        public ClickFeedbackState CreateClickFeedbackState()
        {
            return _runtimeCoordinator.CreateClickFeedbackState();
        }

        public PresentationSnapshot CreateSnapshot()
        {
            return _runtimeCoordinator.CreateSnapshot();
        }

        /// <summary>
        /// deltaTime is passed on unclamped, unlike NovelTickRequest, which turns negative deltas
        /// into 0.
        /// </summary>
        public void Tick(float deltaTime)
        {
            ModernDebugTrace.Log("Presentation", $"emitter を tick します。deltaTime={deltaTime}");
            _runtimeCoordinator.Tick(deltaTime);
        }

        public void StartStaffRoll(string staffRollId)
        {
            ModernDebugTrace.Log("Presentation", $"emitter から staff roll 開始を要求します。staffRollId={staffRollId}");
            _runtimeCoordinator.StartStaffRoll(staffRollId);
        }

        public void StopStaffRoll()
        {
            ModernDebugTrace.Log("Presentation", "emitter から staff roll 停止を要求します。");
            _runtimeCoordinator.StopStaffRoll();
        }

        /// <summary>
        /// The source id and screen position are logged, then passed on unchanged.
        /// </summary>
        public void TriggerClickEffect(string sourceId, Vector2 screenPosition)
        {
            ModernDebugTrace.Log(
                "Presentation",
                $"emitter から click effect を要求します。source={sourceId}, position={screenPosition}");
            _runtimeCoordinator.TriggerClickEffect(sourceId, screenPosition);
        }
    }
}
