/*
 * Shows one text overlay at a time with an optional countdown. Show replaces the overlay, each
 * Tick lowers its remaining seconds and drops it at zero, and Clear drops it at once. CreateState
 * returns the live overlay or, when none is held, a hidden empty one that still carries the last
 * overlay id shown. On projection, the state records that id, enables telepathy only for a visible
 * overlay that blocks advance, and sets text-window visibility.
 */
using UnityEngine;

namespace NovelGame.PresentationSystem
{
    public readonly struct TextOverlayRequest
    {
        public TextOverlayRequest(
            string overlayId,
            string text,
            float durationSeconds,
            bool blocksAdvance,
            bool keepsTextWindowVisible = true)
        {
            OverlayId = overlayId ?? string.Empty;
            Text = text ?? string.Empty;
            DurationSeconds = durationSeconds < 0f ? 0f : durationSeconds;
            BlocksAdvance = blocksAdvance;
            KeepsTextWindowVisible = keepsTextWindowVisible;
        }

        public string OverlayId { get; }
        public string Text { get; }
        public float DurationSeconds { get; }
        public bool BlocksAdvance { get; }
        public bool KeepsTextWindowVisible { get; }
    }

    public sealed class TextOverlayPresentationService
    {
        private TextOverlayState _state;
        /// <summary>
        /// This survives Clear and expiry, so states built afterwards keep reporting the last id
        /// shown.
        /// </summary>
        private string _lastOverlayId = string.Empty;
        /// <summary>
        /// This flag, not _state.IsVisible, decides whether an overlay is active. _state keeps
        /// IsVisible true even after the countdown ends.
        /// </summary>
        private bool _hasState;

        public bool HasActiveOverlay => _hasState;

        public void Show(TextOverlayRequest request)
        {
            string overlayId = request.OverlayId ?? string.Empty;
            string text = request.Text ?? string.Empty;
            float durationSeconds = Mathf.Max(0f, request.DurationSeconds);

            // At Show time, LastOverlayId and OverlayId are the same value.
            _lastOverlayId = overlayId;
            _state = new TextOverlayState(
                _lastOverlayId,
                overlayId,
                text,
                durationSeconds,
                request.BlocksAdvance,
                request.KeepsTextWindowVisible,
                true);
            _hasState = true;
        }

        public void Tick(float deltaTime)
        {
            // A zero duration is never counted down, so such an overlay stays until Clear or the
            // next Show.
            if (!_hasState || _state.RemainingSeconds <= 0f)
            {
                return;
            }

            // Example: with 1.5 s left, a 1 s tick leaves 0.5 s; a second 1 s tick clamps to 0 and
            // ends the overlay.
            float remainingSeconds = Mathf.Max(0f, _state.RemainingSeconds - Mathf.Max(0f, deltaTime));
            _state = new TextOverlayState(
                _state.LastOverlayId,
                _state.OverlayId,
                _state.Text,
                remainingSeconds,
                _state.BlocksAdvance,
                _state.KeepsTextWindowVisible,
                true);

            // _state still holds the expired text afterwards, but CreateState no longer returns
            // it.
            if (remainingSeconds <= 0f)
            {
                _hasState = false;
            }
        }

        public void Clear()
        {
            // The last id is kept so projection can still report it after the overlay is gone.
            _state = new TextOverlayState(_lastOverlayId, string.Empty, string.Empty, 0f, false, false, false);
            _hasState = false;
        }

        public TextOverlayState CreateState()
        {
            return _hasState
                ? _state
                : new TextOverlayState(_lastOverlayId, string.Empty, string.Empty, 0f, false, false, false);
        }
    }

    public readonly struct TextOverlayState : IProjectablePresentationState
    {
        public TextOverlayState(
            string lastOverlayId,
            string overlayId,
            string text,
            float remainingSeconds,
            bool blocksAdvance,
            bool keepsTextWindowVisible,
            bool isVisible)
        {
            LastOverlayId = lastOverlayId ?? string.Empty;
            OverlayId = overlayId ?? string.Empty;
            Text = text ?? string.Empty;
            RemainingSeconds = remainingSeconds < 0f ? 0f : remainingSeconds;
            BlocksAdvance = blocksAdvance;
            KeepsTextWindowVisible = keepsTextWindowVisible;
            IsVisible = isVisible;
        }

        public string LastOverlayId { get; }
        public string OverlayId { get; }
        public string Text { get; }
        public float RemainingSeconds { get; }
        public bool BlocksAdvance { get; }
        public bool KeepsTextWindowVisible { get; }
        public bool IsVisible { get; }

        public void ApplyTo(
            NovelGame.CurrentSystem.CurrentNarrativeFacade narrative,
            NovelGame.CurrentSystem.CurrentPresentationFacade presentation)
        {
            // An empty id leaves the narrative's recorded id untouched instead of overwriting it.
            if (!string.IsNullOrEmpty(LastOverlayId))
            {
                narrative.SetLastPutTextId(LastOverlayId);
            }

            // A hidden overlay always disables telepathy and hides the text window. If applied
            // after the window state, this overrides that state's text-window setting.
            narrative.SetTelepathyEnabled(IsVisible && BlocksAdvance);
            presentation.SetTextWindowVisible(IsVisible && KeepsTextWindowVisible);
        }
    }
}
