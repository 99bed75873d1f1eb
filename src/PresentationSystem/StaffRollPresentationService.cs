/*
 * Keeps the staff roll's id and visibility as set by the last Show or Clear, and returns them as a
 * state. When applied, that state passes both values to the presentation facade.
 */
namespace NovelGame.PresentationSystem
{
    public readonly struct StaffRollPresentationRequest
    {
        public StaffRollPresentationRequest(string staffRollId, bool isVisible)
        {
            StaffRollId = staffRollId ?? string.Empty;
            IsVisible = isVisible;
        }

        public string StaffRollId { get; }
        public bool IsVisible { get; }
    }

    public sealed class StaffRollPresentationService
    {
        /// <summary>
        /// Until Show or Clear runs, this is the default struct, whose StaffRollId is null and
        /// would be projected as such.
        /// </summary>
        private StaffRollPresentationState _state;

        public void Show(StaffRollPresentationRequest request)
        {
            // Each Show replaces the whole state. A request with IsVisible false hides the roll
            // but keeps its id.
            _state = new StaffRollPresentationState(request.StaffRollId, request.IsVisible);
        }

        public void Tick(float deltaTime)
        {
        }

        public void Clear()
        {
            // Clearing empties the id as well as hiding the roll.
            _state = new StaffRollPresentationState(string.Empty, false);
        }

        public StaffRollPresentationState CreateState()
        {
            return _state;
        }
    }

    public readonly struct StaffRollPresentationState : IProjectablePresentationState
    {
        public StaffRollPresentationState(string staffRollId, bool isVisible)
        {
            StaffRollId = staffRollId ?? string.Empty;
            IsVisible = isVisible;
        }

        public string StaffRollId { get; }
        public bool IsVisible { get; }

        public void ApplyTo(
            NovelGame.CurrentSystem.CurrentNarrativeFacade narrative,
            NovelGame.CurrentSystem.CurrentPresentationFacade presentation)
        {
            presentation.SetStaffRollState(StaffRollId, IsVisible);
        }
    }
}
