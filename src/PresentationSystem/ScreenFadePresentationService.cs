/*
 * Runs a timed screen fade. Show records the alpha currently shown as the start point along with
 * the request's target. Each Tick advances elapsed time and interpolates alpha linearly until the
 * duration is used up. CreateState returns the latest state, and projection passes only its active
 * flag and direction to the presentation facade.
 */
using UnityEngine;

namespace NovelGame.PresentationSystem
{
    public readonly struct ScreenFadePresentationRequest
    {
        public ScreenFadePresentationRequest(string direction, float targetAlpha, float durationSeconds, bool isActive)
        {
            Direction = direction ?? string.Empty;
            // The target is clamped into 0 to 1, and a negative duration becomes 0.
            TargetAlpha = targetAlpha < 0f ? 0f : (targetAlpha > 1f ? 1f : targetAlpha);
            DurationSeconds = durationSeconds < 0f ? 0f : durationSeconds;
            IsActive = isActive;
        }

        public string Direction { get; }
        public float TargetAlpha { get; }
        public float DurationSeconds { get; }
        public bool IsActive { get; }
    }

    public sealed class ScreenFadePresentationService
    {
        /// <summary>
        /// The default state has alpha 0, so the first fade starts from 0.
        /// </summary>
        private ScreenFadePresentationState _state;
        private float _startAlpha;
        private float _targetAlpha;
        private float _durationSeconds;
        private float _elapsedSeconds;

        public void Show(ScreenFadePresentationRequest request)
        {
            // A fade started mid-way through another continues from the alpha reached so far
            // instead of jumping.
            _startAlpha = _state.Alpha;
            _targetAlpha = Mathf.Clamp01(request.TargetAlpha);
            _durationSeconds = Mathf.Max(0f, request.DurationSeconds);
            _elapsedSeconds = 0f;

            // With a zero duration, the target alpha is applied at once and the state is inactive,
            // so Tick leaves it alone.
            if (_durationSeconds <= 0f)
            {
                _state = new ScreenFadePresentationState(
                    request.Direction,
                    _targetAlpha,
                    0f,
                    false);
                return;
            }

            // The state starts at the start alpha, with the full duration remaining. If the
            // request's IsActive is false, Tick returns immediately and alpha stays at the start
            // value.
            _state = new ScreenFadePresentationState(
                request.Direction,
                _startAlpha,
                _durationSeconds,
                request.IsActive);
        }

        public void Tick(float deltaTime)
        {
            if (!_state.IsActive || _durationSeconds <= 0f)
            {
                return;
            }

            // Elapsed time is capped at the duration, and a negative delta counts as zero.
            // Example: start 0, target 1, duration 2 s; ticks of 0.5 s give alpha 0.25, 0.5, 0.75
            // and 1, and the fourth tick leaves 0 s remaining and marks the fade inactive.
            _elapsedSeconds = Mathf.Min(_durationSeconds, _elapsedSeconds + Mathf.Max(0f, deltaTime));
            float progress = _durationSeconds <= 0f ? 1f : Mathf.Clamp01(_elapsedSeconds / _durationSeconds);
            float alpha = Mathf.Lerp(_startAlpha, _targetAlpha, progress);
            float remainingSeconds = Mathf.Max(0f, _durationSeconds - _elapsedSeconds);
            bool isActive = remainingSeconds > 0f;

            _state = new ScreenFadePresentationState(
                _state.Direction,
                alpha,
                remainingSeconds,
                isActive);
        }

        public void Clear()
        {
            // Resets the animation fields too, so the next Show starts from alpha 0.
            _startAlpha = 0f;
            _targetAlpha = 0f;
            _durationSeconds = 0f;
            _elapsedSeconds = 0f;
            _state = new ScreenFadePresentationState(string.Empty, 0f, 0f, false);
        }

        public ScreenFadePresentationState CreateState()
        {
            return _state;
        }
    }

    public readonly struct ScreenFadePresentationState : IProjectablePresentationState
    {
        public ScreenFadePresentationState(string direction, float alpha, float remainingSeconds, bool isActive)
        {
            Direction = direction ?? string.Empty;
            Alpha = alpha < 0f ? 0f : (alpha > 1f ? 1f : alpha);
            RemainingSeconds = remainingSeconds < 0f ? 0f : remainingSeconds;
            IsActive = isActive;
        }

        public string Direction { get; }
        public float Alpha { get; }
        public float RemainingSeconds { get; }
        public bool IsActive { get; }

        public void ApplyTo(
            NovelGame.CurrentSystem.CurrentNarrativeFacade narrative,
            NovelGame.CurrentSystem.CurrentPresentationFacade presentation)
        {
            // Alpha and remaining time are not passed on, only whether a fade is running and its
            // direction.
            presentation.SetScreenFadeState(IsActive, Direction);
        }
    }
}
