/*
 * Models a short click feedback effect as immutable state. Trigger starts a 0.2 second countdown,
 * Tick counts it down and marks it inactive at zero, and Clear resets it. CreateState returns the
 * current snapshot, whose ApplyTo passes only the source id to the presentation facade.
 */
using UnityEngine;

namespace NovelGame.PresentationSystem
{
    public readonly struct ClickFeedbackRequest
    {
        public ClickFeedbackRequest(string sourceId, Vector2 screenPosition)
        {
            // A null id becomes empty, so readers never see null from a constructed request.
            SourceId = sourceId ?? string.Empty;
            ScreenPosition = screenPosition;
        }

        public string SourceId { get; }
        public Vector2 ScreenPosition { get; }
    }

    public readonly struct ClickFeedbackState : IProjectablePresentationState, ITransientEffectState
    {
        public ClickFeedbackState(
            string sourceId,
            Vector2 screenPosition,
            float remainingSeconds,
            bool isActive)
        {
            SourceId = sourceId ?? string.Empty;
            ScreenPosition = screenPosition;
            // Negative durations are clamped to zero.
            RemainingSeconds = remainingSeconds < 0f ? 0f : remainingSeconds;
            IsActive = isActive;
        }

        public string SourceId { get; }
        public Vector2 ScreenPosition { get; }
        public float RemainingSeconds { get; }
        public bool IsActive { get; }

        public void ApplyTo(
            CurrentSystem.CurrentNarrativeFacade narrative,
            CurrentSystem.CurrentPresentationFacade presentation)
        {
            // Only the source id is projected. Position and timing stay inside the state.
            presentation.SetLastClickFeedbackSourceId(SourceId);
        }
    }

    public sealed class ClickFeedbackEffectService
    {
        private const float DefaultDurationSeconds = 0.2f;

        /// <summary>
        /// Until Trigger or Clear runs, this is the default struct, which is inactive and has a
        /// null SourceId because the constructor never ran.
        /// </summary>
        private ClickFeedbackState _state;

        public void Trigger(ClickFeedbackRequest request)
        {
            // A new trigger restarts the full duration, replacing any effect still running.
            _state = new ClickFeedbackState(
                request.SourceId,
                request.ScreenPosition,
                DefaultDurationSeconds,
                true);
        }

        public void Tick(float deltaTime)
        {
            if (!_state.IsActive || _state.RemainingSeconds <= 0f)
            {
                return;
            }

            // A negative delta counts as zero. For example, 0.2 − 0.15 leaves 0.05 and stays
            // active, and a further 0.1 reaches 0 and becomes inactive.
            float nextRemainingSeconds = Mathf.Max(0f, _state.RemainingSeconds - Mathf.Max(0f, deltaTime));
            _state = new ClickFeedbackState(
                _state.SourceId,
                _state.ScreenPosition,
                nextRemainingSeconds,
                nextRemainingSeconds > 0f);
        }

        public void Clear()
        {
            _state = new ClickFeedbackState(string.Empty, Vector2.zero, 0f, false);
        }

        public ClickFeedbackState CreateState()
        {
            return _state;
        }
    }
}
