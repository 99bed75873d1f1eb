/*
 * Maps three script commands onto the progress-bar service. Start and update both replace the bar
 * with a visible state built from the command's words, and end clears it. TryHandle returns false
 * for any other name.
 */
using System.Collections.Generic;
using System.Globalization;
using NovelGame.CommandSystem;

namespace NovelGame.PresentationSystem
{
    internal sealed class ProgressPresentationCommandHandler : IPresentationCommandHandler
    {
        /// <summary>
        /// These must match the case labels in TryHandle; a name listed here but missing there is
        /// reported as not handled.
        /// </summary>
        private static readonly string[] _supportedCommandNames =
        {
            "startprogressbar",
            "updateprogressbar",
            "endprogressbar"
        };

        private readonly ProgressPresentationService _progressPresentationService;

        public ProgressPresentationCommandHandler(ProgressPresentationService progressPresentationService)
        {
            _progressPresentationService = progressPresentationService;
        }

        public IReadOnlyCollection<string> SupportedCommandNames => _supportedCommandNames;

        public bool TryHandle(ScriptCommandRequest request)
        {
            switch (request.NormalizedCommandName)
            {
                // Start and update share one path, so an update naming a different id simply
                // replaces the current bar.
                case "startprogressbar":
                case "updateprogressbar":
                    _progressPresentationService.Apply(BuildProgressRequest(request, true));
                    return true;

                case "endprogressbar":
                    _progressPresentationService.Clear();
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Word 1 becomes the id and word 2 the value. Words from index 3 on are joined with a
        /// comma to form the label.
        /// </summary>
        private static ProgressPresentationRequest BuildProgressRequest(ScriptCommandRequest request, bool isVisible)
        {
            string progressId = request.GetWordOrEmpty(1);
            // NumberStyles.Float allows no thousands separator, so "0.4" gives 0.4 while "1,5"
            // fails and gives 0. Values outside 0 to 1 are clamped later by the state.
            float value = ParseFloatOrDefault(request.GetWordOrEmpty(2), 0f);
            string label = request.JoinWords(3, ",");
            return new ProgressPresentationRequest(progressId, label, value, isVisible);
        }

        /// <summary>
        /// Uses the invariant culture's number format; an unparsable or missing value falls back to
        /// 0.
        /// </summary>
        private static float ParseFloatOrDefault(string raw, float defaultValue)
        {
            return float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : defaultValue;
        }
    }
}
