/*
 * Tracks two visibility flags, one for the whole window and one for its text window, and both
 * start shown. Showing or hiding the window sets both flags together, while the text-window
 * methods change only the inner flag. CreateState copies both flags into a state that pushes them
 * to the presentation facade.
 */
namespace NovelGame.PresentationSystem
{
    public sealed class WindowPresentationService
    {
        private bool _isWindowVisible = true;
        private bool _isTextWindowVisible = true;

        public void ShowWindow()
        {
            _isWindowVisible = true;
            _isTextWindowVisible = true;
        }

        /// <summary>
        /// After HideWindow, a call to ShowTextWindow alone sets the text-window flag to true while
        /// the window flag stays false.
        /// </summary>
        public void HideWindow()
        {
            _isWindowVisible = false;
            _isTextWindowVisible = false;
        }

        public void HideTextWindow()
        {
            _isTextWindowVisible = false;
        }

        public void ShowTextWindow()
        {
            _isTextWindowVisible = true;
        }

        public WindowPresentationState CreateState()
        {
            return new WindowPresentationState(_isWindowVisible, _isTextWindowVisible);
        }
    }

    public readonly struct WindowPresentationState : IProjectablePresentationState
    {
        public WindowPresentationState(bool isWindowVisible, bool isTextWindowVisible)
        {
            IsWindowVisible = isWindowVisible;
            IsTextWindowVisible = isTextWindowVisible;
        }

        public bool IsWindowVisible { get; }
        public bool IsTextWindowVisible { get; }

        public void ApplyTo(
            NovelGame.CurrentSystem.CurrentNarrativeFacade narrative,
            NovelGame.CurrentSystem.CurrentPresentationFacade presentation)
        {
            // The window flag is set first, then the text-window flag, each taken as stored
            // without combining them.
            presentation.SetWindowVisible(IsWindowVisible);
            presentation.SetTextWindowVisible(IsTextWindowVisible);
        }
    }
}
