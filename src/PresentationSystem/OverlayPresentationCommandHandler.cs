/*
 * Maps window, screen-fade and text-overlay script commands onto three presentation services
 * supplied by the constructor's caller. TryHandle switches on the normalized command name and
 * either calls a service directly or builds a request first; the fade and text commands read their
 * arguments from word 1 onward. The services are the caller's instances, so every change made here
 * shows in their state for anyone else who holds them.
 */
using System.Collections.Generic;
using NovelGame.CommandSystem;
using DebugTrace = NovelGame.DebugSystem.ModernDebugTrace;

namespace NovelGame.PresentationSystem
{
    internal sealed class OverlayPresentationCommandHandler : IPresentationCommandHandler
    {
        private readonly TextOverlayPresentationService _textOverlayPresentationService;
        private readonly ScreenFadePresentationService _screenFadePresentationService;
        private readonly WindowPresentationService _windowPresentationService;

        /// <summary>
        /// Must match the cases in TryHandle, because any other name returns false.
        /// </summary>
        private static readonly string[] _supportedCommandNames =
        {
            "windowin",
            "windowout",
            "textwindowout",
            "screenfadein",
            "screenfadeout",
            "puttext",
            "starttelepathy",
            "endtelepathy"
        };

        public OverlayPresentationCommandHandler(
            TextOverlayPresentationService textOverlayPresentationService,
            ScreenFadePresentationService screenFadePresentationService,
            WindowPresentationService windowPresentationService)
        {
            _textOverlayPresentationService = textOverlayPresentationService;
            _screenFadePresentationService = screenFadePresentationService;
            _windowPresentationService = windowPresentationService;
        }

        public IReadOnlyCollection<string> SupportedCommandNames
        {
            get { return _supportedCommandNames; }
        }

        /// <summary>
        /// Every listed command returns true once dispatched; no argument is checked here.
        /// </summary>
        public bool TryHandle(ScriptCommandRequest request)
        {
            DebugTrace.Log("Presentation", $"overlay command received. command={request.NormalizedCommandName}, words={request.JoinWords(0, " | ")}");

            switch (request.NormalizedCommandName)
            {
                case "windowin":
                    _windowPresentationService.ShowWindow();
                    DebugTrace.Log("Presentation", "window visible state set to ShowWindow().");
                    return true;

                case "windowout":
                    _windowPresentationService.HideWindow();
                    DebugTrace.Log("Presentation", "window visible state set to HideWindow().");
                    return true;

                case "textwindowout":
                    _windowPresentationService.HideTextWindow();
                    DebugTrace.Log("Presentation", "text window visible state set to HideTextWindow().");
                    return true;

                case "screenfadein":
                case "screenfadeout":
                    ApplyScreenFadeRequest(request);
                    return true;

                case "puttext":
                    DebugTrace.Log("Presentation", $"puttext request. overlayId={request.GetWordOrEmpty(1)}, text={request.JoinWords(2, ",")}");
                    _textOverlayPresentationService.Show(BuildPutTextRequest(request));
                    // Showing a text overlay also calls ShowTextWindow, which undoes an earlier
                    // textwindowout.
                    _windowPresentationService.ShowTextWindow();
                    return true;

                case "starttelepathy":
                    DebugTrace.Log("Presentation", $"starttelepathy request. overlayId={request.GetWordOrEmpty(1)}, text={request.JoinWords(2, ",")}");
                    _textOverlayPresentationService.Show(BuildTelepathyRequest(request));
                    _windowPresentationService.ShowTextWindow();
                    return true;

                case "endtelepathy":
                    DebugTrace.Log("Presentation", "endtelepathy request. overlay state will be cleared.");
                    // Calls Clear on the overlay service instead of removing only the telepathy
                    // id, and leaves the text window shown.
                    _textOverlayPresentationService.Clear();
                    return true;

                default:
                    return false;
            }
        }

        private void ApplyScreenFadeRequest(ScriptCommandRequest request)
        {
            string commandName = request.NormalizedCommandName;
            // screenfadeout drives the fade to alpha 1 and screenfadein drives it to 0; the
            // command name is passed on as the direction.
            float targetAlpha = commandName == "screenfadeout" ? 1f : 0f;
            // Word 1 is the duration; a missing or non-numeric value gives 0.
            float duration = ParseFloatOrDefault(request.GetWordOrEmpty(1), 0f);

            DebugTrace.Log("Presentation", $"screen fade request. direction={commandName}, targetAlpha={targetAlpha}, duration={duration}");
            _screenFadePresentationService.Show(new ScreenFadePresentationRequest(
                commandName,
                targetAlpha,
                duration,
                true));
        }

        private static TextOverlayRequest BuildPutTextRequest(ScriptCommandRequest request)
        {
            string overlayId = request.GetWordOrEmpty(1);
            // Words from 2 onward are joined with commas, so "puttext, title, Hello, world" shows
            // "Hello,world" under the id "title".
            string text = request.JoinWords(2, ",");
            return new TextOverlayRequest(overlayId, text, 0f, false, true);
        }

        private static TextOverlayRequest BuildTelepathyRequest(ScriptCommandRequest request)
        {
            // An empty first word falls back to the id "telepathy".
            string overlayId = string.IsNullOrEmpty(request.GetWordOrEmpty(1)) ? "telepathy" : request.GetWordOrEmpty(1);
            string text = request.JoinWords(2, ",");
            return new TextOverlayRequest(overlayId, text, 0f, false, true);
        }

        private static float ParseFloatOrDefault(string raw, float defaultValue)
        {
            // Parsed with the invariant culture, so "0.5" reads the same on any system and "0,5"
            // gives the default.
            return float.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float value) ? value : defaultValue;
        }
    }
}
