/*
 * Bundles one state per presentation area (image, window, text overlay, progress, screen fade,
 * staff roll and click feedback) into a single immutable value. GetProjectableStates hands the
 * seven states back as IProjectablePresentationState entries in a fixed order. GetSummary renders
 * them as a one-line text for logging.
 */
using System.Collections.Generic;

namespace NovelGame.PresentationSystem
{
    public readonly struct PresentationSnapshot
    {
        private static readonly IProjectablePresentationState[] EmptyProjectables =
            System.Array.Empty<IProjectablePresentationState>();

        public PresentationSnapshot(
            ImagePresentationState image,
            WindowPresentationState window,
            TextOverlayState textOverlay,
            ProgressPresentationState progress,
            ScreenFadePresentationState screenFade,
            StaffRollPresentationState staffRoll,
            ClickFeedbackState clickFeedback)
        {
            Image = image;
            Window = window;
            TextOverlay = textOverlay;
            Progress = progress;
            ScreenFade = screenFade;
            StaffRoll = staffRoll;
            ClickFeedback = clickFeedback;
        }

        public ImagePresentationState Image { get; }
        public WindowPresentationState Window { get; }
        public TextOverlayState TextOverlay { get; }
        public ProgressPresentationState Progress { get; }
        public ScreenFadePresentationState ScreenFade { get; }
        public StaffRollPresentationState StaffRoll { get; }
        public ClickFeedbackState ClickFeedback { get; }

        /// <summary>
        /// Each struct state is boxed into a new array on every call. The returned list is
        /// therefore a copy, and later changes in the services do not reach it.
        /// </summary>
        public IReadOnlyList<IProjectablePresentationState> GetProjectableStates()
        {
            // The order matters when entries are applied in sequence. Window and TextOverlay both
            // call SetTextWindowVisible, so the overlay, listed after the window, sets the final
            // text-window visibility.
            IProjectablePresentationState[] states = new IProjectablePresentationState[]
            {
                Window,
                TextOverlay,
                Image,
                Progress,
                ScreenFade,
                StaffRoll,
                ClickFeedback
            };

            return states.Length != 0 ? states : EmptyProjectables;
        }

        /// <summary>
        /// Image entries count as 0 when Entries is null. Progress value and fade alpha are printed
        /// in the current culture with at most three decimals, so 0.5 prints as "0.5" and 0.33333
        /// as "0.333".
        /// </summary>
        public string GetSummary()
        {
            return
                "images=" + (Image.Entries == null ? 0 : Image.Entries.Count) +
                ", window=" + Window.IsWindowVisible + "/" + Window.IsTextWindowVisible +
                ", overlay=" + TextOverlay.OverlayId + ":" + TextOverlay.IsVisible +
                ", progress=" + Progress.ProgressId + ":" + Progress.Value.ToString("0.###") +
                ", fade=" + ScreenFade.Direction + ":" + ScreenFade.Alpha.ToString("0.###") + ":" + ScreenFade.IsActive +
                ", staffRoll=" + StaffRoll.StaffRollId + ":" + StaffRoll.IsVisible +
                ", clickFx=" + ClickFeedback.SourceId + ":" + ClickFeedback.IsActive;
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }
}
