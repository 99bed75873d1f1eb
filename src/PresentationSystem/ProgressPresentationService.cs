/*
 * Holds the progress bar's current state. Apply turns a request into a ProgressPresentationState,
 * Clear swaps in a hidden zeroed one, and CreateState hands the current one out. When applied, the
 * state pushes only visibility and value to the presentation facade; id and label are kept but not
 * projected.
 */
using UnityEngine;

namespace NovelGame.PresentationSystem
{
    public readonly struct ProgressPresentationRequest
    {
        public ProgressPresentationRequest(string progressId, string label, float value, bool isVisible)
        {
            ProgressId = progressId ?? string.Empty;
            Label = label ?? string.Empty;
            Value = value;
            IsVisible = isVisible;
        }

        public string ProgressId { get; }
        public string Label { get; }
        public float Value { get; }
        public bool IsVisible { get; }
    }

    public sealed class ProgressPresentationService
    {
        /// <summary>
        /// Until Apply or Clear runs, this is the default struct, whose string properties are null
        /// rather than empty.
        /// </summary>
        private ProgressPresentationState _state;

        public void Apply(ProgressPresentationRequest request)
        {
            // A default-constructed request bypasses its constructor and can carry null strings,
            // so they are folded to empty here as well.
            string normalizedProgressId = request.ProgressId ?? string.Empty;
            string normalizedLabel = request.Label ?? string.Empty;
            _state = new ProgressPresentationState(normalizedProgressId, normalizedLabel, request.Value, request.IsVisible);
        }

        public void Clear()
        {
            _state = new ProgressPresentationState(string.Empty, string.Empty, 0f, false);
        }

        public ProgressPresentationState CreateState()
        {
            return _state;
        }
    }

    public readonly struct ProgressPresentationState : IProjectablePresentationState
    {
        public ProgressPresentationState(string progressId, string label, float value, bool isVisible)
        {
            ProgressId = progressId ?? string.Empty;
            Label = label ?? string.Empty;
            // Out-of-range values are clamped, so 1.4 becomes 1 and -0.2 becomes 0.
            Value = Mathf.Clamp01(value);
            IsVisible = isVisible;
        }

        public string ProgressId { get; }
        public string Label { get; }
        public float Value { get; }
        public bool IsVisible { get; }

        public void ApplyTo(
            NovelGame.CurrentSystem.CurrentNarrativeFacade narrative,
            NovelGame.CurrentSystem.CurrentPresentationFacade presentation)
        {
            presentation.SetProgressActive(IsVisible);
            presentation.SetProgressValue(Value);
        }
    }
}
