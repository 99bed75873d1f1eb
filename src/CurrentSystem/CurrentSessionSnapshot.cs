/*
 * Captures one read-only picture of the whole session: the mode, the current line and its reveal
 * progress, choice status, auto, skip and wait state, presentation flags, background music and
 * backlog size, plus the id collections of flags, variables, image slots and active sound effects.
 * The constructor replaces null strings with empty strings and clamps negative counts, wait and
 * progress to zero, while the collections are kept as the references passed in. GetSummary
 * condenses part of it into one text line, which ToString also returns.
 */
using System.Collections.Generic;

namespace NovelGame.CurrentSystem
{
    /// <summary>
    /// A default-constructed snapshot skips the constructor, so its strings and collections are
    /// null rather than empty.
    /// </summary>
    public readonly struct CurrentSessionSnapshot
    {
        /// <summary>
        /// Inputs are normalized one by one with no cross-checks, so a snapshot may hold a visible
        /// count above the display count or a selected index outside the choice count.
        /// </summary>
        public CurrentSessionSnapshot(
            GameSystemMode currentMode,
            string currentScenarioId,
            int currentLineIndex,
            string currentSpeakerName,
            string currentLineText,
            int visibleCharacterCount,
            int displayCharacterCount,
            bool isChoiceSessionActive,
            string currentChoiceId,
            int selectedChoiceIndex,
            int choiceCount,
            bool isAutoEnabled,
            bool isSkipEnabled,
            bool isTelepathyEnabled,
            float waitRemainingSeconds,
            bool isProgressActive,
            float progressValue,
            bool isWindowVisible,
            bool isTextWindowVisible,
            bool isScreenFadeActive,
            string lastScreenFadeDirection,
            string currentStaffRollId,
            bool isStaffRollVisible,
            string lastClickFeedbackSourceId,
            string currentBgmId,
            bool isBgmPaused,
            string currentChapterId,
            string lastPutTextId,
            int backlogCount,
            IReadOnlyCollection<string> flagIds,
            IReadOnlyCollection<string> variableIds,
            IReadOnlyCollection<string> imageSlotIds,
            IReadOnlyCollection<string> activeSeIds)
        {
            CurrentMode = currentMode;
            CurrentScenarioId = currentScenarioId ?? string.Empty;
            // The line index is copied as given, so -1 for no loaded line is preserved.
            CurrentLineIndex = currentLineIndex;
            CurrentSpeakerName = currentSpeakerName ?? string.Empty;
            CurrentLineText = currentLineText ?? string.Empty;
            VisibleCharacterCount = visibleCharacterCount < 0 ? 0 : visibleCharacterCount;
            DisplayCharacterCount = displayCharacterCount < 0 ? 0 : displayCharacterCount;
            IsChoiceSessionActive = isChoiceSessionActive;
            CurrentChoiceId = currentChoiceId ?? string.Empty;
            // Copied unchanged and may be negative, unlike ChoiceCount below.
            SelectedChoiceIndex = selectedChoiceIndex;
            ChoiceCount = choiceCount < 0 ? 0 : choiceCount;
            IsAutoEnabled = isAutoEnabled;
            IsSkipEnabled = isSkipEnabled;
            IsTelepathyEnabled = isTelepathyEnabled;
            WaitRemainingSeconds = waitRemainingSeconds < 0f ? 0f : waitRemainingSeconds;
            IsProgressActive = isProgressActive;
            // Floored at zero only; a value above 1 is kept as passed.
            ProgressValue = progressValue < 0f ? 0f : progressValue;
            IsWindowVisible = isWindowVisible;
            IsTextWindowVisible = isTextWindowVisible;
            IsScreenFadeActive = isScreenFadeActive;
            LastScreenFadeDirection = lastScreenFadeDirection ?? string.Empty;
            CurrentStaffRollId = currentStaffRollId ?? string.Empty;
            IsStaffRollVisible = isStaffRollVisible;
            LastClickFeedbackSourceId = lastClickFeedbackSourceId ?? string.Empty;
            CurrentBgmId = currentBgmId ?? string.Empty;
            IsBgmPaused = isBgmPaused;
            CurrentChapterId = currentChapterId ?? string.Empty;
            LastPutTextId = lastPutTextId ?? string.Empty;
            BacklogCount = backlogCount < 0 ? 0 : backlogCount;
            // The four collections are stored as passed, without copying or null checks; if a
            // caller passes a live view such as a dictionary's Keys, the snapshot reflects later
            // changes to that dictionary.
            FlagIds = flagIds;
            VariableIds = variableIds;
            ImageSlotIds = imageSlotIds;
            ActiveSeIds = activeSeIds;
        }

        public GameSystemMode CurrentMode { get; }

        public string CurrentScenarioId { get; }

        public int CurrentLineIndex { get; }

        public string CurrentSpeakerName { get; }

        public string CurrentLineText { get; }

        public int VisibleCharacterCount { get; }

        public int DisplayCharacterCount { get; }

        public bool IsChoiceSessionActive { get; }

        public string CurrentChoiceId { get; }

        public int SelectedChoiceIndex { get; }

        public int ChoiceCount { get; }

        public bool IsAutoEnabled { get; }

        public bool IsSkipEnabled { get; }

        public bool IsTelepathyEnabled { get; }

        public float WaitRemainingSeconds { get; }

        public bool IsProgressActive { get; }

        public float ProgressValue { get; }

        public bool IsWindowVisible { get; }

        public bool IsTextWindowVisible { get; }

        public bool IsScreenFadeActive { get; }

        public string LastScreenFadeDirection { get; }

        public string CurrentStaffRollId { get; }

        public bool IsStaffRollVisible { get; }

        public string LastClickFeedbackSourceId { get; }

        public string CurrentBgmId { get; }

        public bool IsBgmPaused { get; }

        public string CurrentChapterId { get; }

        public string LastPutTextId { get; }

        public int BacklogCount { get; }

        public IReadOnlyCollection<string> FlagIds { get; }

        public IReadOnlyCollection<string> VariableIds { get; }

        public IReadOnlyCollection<string> ImageSlotIds { get; }

        public IReadOnlyCollection<string> ActiveSeIds { get; }

        /// <summary>
        /// Null collections count as 0, so the summary also works for default snapshots. Flags are
        /// counted but placed last, and several fields, such as speaker, line text, choice id,
        /// auto, skip, wait, progress and chapter, are left out. Example start: mode=Novel,
        /// scenarioId=s1, lineIndex=3, visible=2/5, choiceCount=0.
        /// </summary>
        public string GetSummary()
        {
            int flagCount = FlagIds == null ? 0 : FlagIds.Count;
            int variableCount = VariableIds == null ? 0 : VariableIds.Count;
            int imageCount = ImageSlotIds == null ? 0 : ImageSlotIds.Count;
            int seCount = ActiveSeIds == null ? 0 : ActiveSeIds.Count;
            return "mode=" + CurrentMode
                + ", scenarioId=" + CurrentScenarioId
                + ", lineIndex=" + CurrentLineIndex
                + ", visible=" + VisibleCharacterCount + "/" + DisplayCharacterCount
                + ", choiceCount=" + ChoiceCount
                + ", backlog=" + BacklogCount
                + ", variables=" + variableCount
                + ", images=" + imageCount
                + ", activeSe=" + seCount
                + ", bgm=" + CurrentBgmId
                + ", window=" + IsWindowVisible
                + ", textWindow=" + IsTextWindowVisible
                + ", fade=" + LastScreenFadeDirection + ":" + IsScreenFadeActive
                + ", staffRoll=" + CurrentStaffRollId + ":" + IsStaffRollVisible
                + ", clickFx=" + LastClickFeedbackSourceId
                + ", flags=" + flagCount;
        }

        /// <summary>
        /// Delegates to GetSummary so string conversion yields the summary line.
        /// </summary>
        public override string ToString()
        {
            return GetSummary();
        }
    }
}
