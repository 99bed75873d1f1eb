/*
 * Describes one scenario line: scenario id, line index, speaker, text and the number of characters
 * to display. The shorter constructors chain into the five-argument one, filling missing strings
 * with empty and the count with 0, so all normalization happens in one place.
 */
namespace NovelGame.CurrentSystem
{
    public readonly struct CurrentLineRequest
    {
        public CurrentLineRequest(string scenarioId, int lineIndex)
            : this(
                scenarioId,
                lineIndex,
                string.Empty,
                string.Empty,
                0)
        {
        }

        public CurrentLineRequest(string scenarioId, int lineIndex, string lineText, int displayCharacterCount)
            : this(
                scenarioId,
                lineIndex,
                string.Empty,
                lineText,
                displayCharacterCount)
        {
        }

        public CurrentLineRequest(
            string scenarioId,
            int lineIndex,
            string speakerName,
            string lineText,
            int displayCharacterCount)
        {
            ScenarioId = scenarioId ?? string.Empty;
            LineIndex = lineIndex;
            SpeakerName = speakerName ?? string.Empty;
            LineText = lineText ?? string.Empty;
            // A negative count becomes zero, e.g. -3 is stored as 0. LineIndex is stored without
            // any check.
            DisplayCharacterCount = displayCharacterCount < 0 ? 0 : displayCharacterCount;
        }

        public string ScenarioId { get; }
        public int LineIndex { get; }
        public string SpeakerName { get; }
        public string LineText { get; }
        public int DisplayCharacterCount { get; }

        public string GetSummary()
        {
            // LineText is not part of the summary.
            return "scenarioId=" + ScenarioId +
                   ", lineIndex=" + LineIndex +
                   ", speaker=" + SpeakerName +
                   ", chars=" + DisplayCharacterCount;
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }
}
