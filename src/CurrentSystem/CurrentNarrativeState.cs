/*
 * Holds the per-line reading state of the narrative: which scenario line is shown, how many of its
 * characters are revealed, the auto, skip and telepathy toggles, a wait countdown and three
 * elapsed-time accumulators. SetCurrentLine loads a line and resets reveal progress and timers,
 * after which callers reveal characters with TryRevealNextCharacter or SetVisibleCharacterCount
 * and feed frame time into the Add methods and TickWait. Setters turn null strings into empty
 * ones, and character counts and the wait never go below zero.
 */
using UnityEngine;

namespace NovelGame.CurrentSystem
{
    internal sealed class CurrentNarrativeState
    {
        public string CurrentScenarioId { get; private set; } = string.Empty;

        /// <summary>
        /// -1 marks no loaded line; SetCurrentLine copies the request's index without range checks.
        /// </summary>
        public int CurrentLineIndex { get; private set; } = -1;

        public string CurrentSpeakerName { get; private set; } = string.Empty;

        public string CurrentLineText { get; private set; } = string.Empty;

        public int VisibleCharacterCount { get; private set; }

        public int DisplayCharacterCount { get; private set; }

        public bool IsAutoEnabled { get; private set; }

        public bool IsSkipEnabled { get; private set; }

        public bool IsTelepathyEnabled { get; private set; }

        public float WaitRemainingSeconds { get; private set; }

        public float TextFeedElapsedSeconds { get; private set; }

        public float AutoAdvanceElapsedSeconds { get; private set; }

        public float SkipAdvanceElapsedSeconds { get; private set; }

        public string CurrentChapterId { get; private set; } = string.Empty;

        public string LastPutTextId { get; private set; } = string.Empty;

        /// <summary>
        /// Also true when DisplayCharacterCount is 0, as with an empty line or after Clear, so such
        /// a line counts as fully shown at once.
        /// </summary>
        public bool IsCurrentLineFullyVisible => VisibleCharacterCount >= DisplayCharacterCount;

        /// <summary>
        /// Text is normalized before its length is used, so a null line caps the display count at
        /// 0. Example: text "Hello" with a requested count of 8 yields 5, and -3 yields 0.
        /// </summary>
        public void SetCurrentLine(CurrentLineRequest request)
        {
            string normalizedLineText = request.LineText ?? string.Empty;
            int normalizedDisplayCharacterCount = NormalizeDisplayCharacterCount(
                request.DisplayCharacterCount,
                normalizedLineText.Length);

            CurrentScenarioId = request.ScenarioId ?? string.Empty;
            CurrentLineIndex = request.LineIndex;
            CurrentSpeakerName = request.SpeakerName ?? string.Empty;
            CurrentLineText = normalizedLineText;
            DisplayCharacterCount = normalizedDisplayCharacterCount;
            // Reveal progress and all three timers restart for each new line, so time spent on the
            // previous line does not carry over.
            VisibleCharacterCount = 0;
            ResetAdvanceTimers();
        }

        public void SetVisibleCharacterCount(int visibleCharacterCount)
        {
            if (visibleCharacterCount < 0)
            {
                VisibleCharacterCount = 0;
                return;
            }

            // Clamps into 0 to DisplayCharacterCount, e.g. 9 becomes 5 when the display count is
            // 5.
            VisibleCharacterCount = visibleCharacterCount > DisplayCharacterCount
                ? DisplayCharacterCount
                : visibleCharacterCount;
        }

        public bool TryRevealNextCharacter()
        {
            if (VisibleCharacterCount >= DisplayCharacterCount)
            {
                return false;
            }

            VisibleCharacterCount++;
            return true;
        }

        public void SetAutoEnabled(bool enabled)
        {
            IsAutoEnabled = enabled;
            // Turning the mode off also zeroes its accumulator so it starts from zero when enabled
            // again; enabling leaves it as it is.
            if (!enabled)
            {
                AutoAdvanceElapsedSeconds = 0f;
            }
        }

        public void SetSkipEnabled(bool enabled)
        {
            IsSkipEnabled = enabled;
            if (!enabled)
            {
                SkipAdvanceElapsedSeconds = 0f;
            }
        }

        public void SetTelepathyEnabled(bool enabled)
        {
            IsTelepathyEnabled = enabled;
        }

        public void SetWaitRemainingSeconds(float waitRemainingSeconds)
        {
            WaitRemainingSeconds = waitRemainingSeconds < 0f ? 0f : waitRemainingSeconds;
        }

        /// <summary>
        /// Counts down and reports completion once. Example: 0.5 left, a 0.3 tick leaves 0.2 and
        /// returns false; the next 0.3 tick reaches -0.1, is snapped to 0 and returns true; later
        /// ticks hit the first check and return false. Negative deltas count as 0.
        /// </summary>
        public bool TickWait(float deltaTime)
        {
            if (WaitRemainingSeconds <= 0f)
            {
                return false;
            }

            WaitRemainingSeconds -= deltaTime < 0f ? 0f : deltaTime;
            if (WaitRemainingSeconds > 0f)
            {
                return false;
            }

            WaitRemainingSeconds = 0f;
            return true;
        }

        public void AddTextFeedElapsed(float deltaTime)
        {
            // Zero and negative deltas are ignored, so the accumulator never decreases here.
            if (deltaTime <= 0f)
            {
                return;
            }

            TextFeedElapsedSeconds += deltaTime;
        }

        public void AddAutoAdvanceElapsed(float deltaTime)
        {
            if (deltaTime <= 0f)
            {
                return;
            }

            AutoAdvanceElapsedSeconds += deltaTime;
        }

        public void AddSkipAdvanceElapsed(float deltaTime)
        {
            if (deltaTime <= 0f)
            {
                return;
            }

            SkipAdvanceElapsedSeconds += deltaTime;
        }

        /// <summary>
        /// Subtracts one interval and keeps the remainder, so time left after a step counts toward
        /// the next one. Example: 0.07 accumulated with a 0.03 interval leaves 0.04, then 0.01. A
        /// non-positive interval discards all accumulated time.
        /// </summary>
        public void ConsumeTextFeedStep(float feedIntervalSeconds)
        {
            if (feedIntervalSeconds <= 0f)
            {
                TextFeedElapsedSeconds = 0f;
                return;
            }

            TextFeedElapsedSeconds -= feedIntervalSeconds;
            if (TextFeedElapsedSeconds < 0f)
            {
                TextFeedElapsedSeconds = 0f;
            }
        }

        public void ResetAdvanceTimers()
        {
            TextFeedElapsedSeconds = 0f;
            AutoAdvanceElapsedSeconds = 0f;
            SkipAdvanceElapsedSeconds = 0f;
        }

        public void SetCurrentChapter(string chapterId)
        {
            CurrentChapterId = chapterId ?? string.Empty;
        }

        public void SetLastPutTextId(string putTextId)
        {
            LastPutTextId = putTextId ?? string.Empty;
        }

        public void Clear()
        {
            CurrentScenarioId = string.Empty;
            CurrentLineIndex = -1;
            CurrentSpeakerName = string.Empty;
            CurrentLineText = string.Empty;
            VisibleCharacterCount = 0;
            DisplayCharacterCount = 0;
            IsAutoEnabled = false;
            IsSkipEnabled = false;
            IsTelepathyEnabled = false;
            WaitRemainingSeconds = 0f;
            CurrentChapterId = string.Empty;
            LastPutTextId = string.Empty;
            // ResetAdvanceTimers zeroes the feed, auto and skip accumulators, which the
            // assignments above leave out.
            ResetAdvanceTimers();
        }

        private static int NormalizeDisplayCharacterCount(int requestedCharacterCount, int lineLength)
        {
            if (requestedCharacterCount < 0)
            {
                return 0;
            }

            if (requestedCharacterCount > lineLength)
            {
                return lineLength;
            }

            return requestedCharacterCount;
        }
    }
}
