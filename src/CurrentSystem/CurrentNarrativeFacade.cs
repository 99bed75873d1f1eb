/*
 * Exposes the internal narrative state to public callers, passing each read and write straight to
 * CurrentNarrativeState so that clamping and timer resets happen there. The only added behaviour
 * is in TickWait, which ties the end of a wait to the mode stack held by CurrentModeFacade.
 * Because the constructor is internal, instances are built inside this assembly from a state
 * object and a mode facade.
 */
namespace NovelGame.CurrentSystem
{
    public sealed class CurrentNarrativeFacade
    {
        private readonly CurrentNarrativeState _state;
        private readonly CurrentModeFacade _modeFacade;

        /// <summary>
        /// Stores both references without checks: every member calls into the state and TickWait
        /// calls the mode facade, so a null argument fails only when that member is first used.
        /// </summary>
        internal CurrentNarrativeFacade(CurrentNarrativeState state, CurrentModeFacade modeFacade)
        {
            _state = state;
            _modeFacade = modeFacade;
        }

        public string CurrentScenarioId => _state.CurrentScenarioId;

        public int CurrentLineIndex => _state.CurrentLineIndex;

        public string CurrentSpeakerName => _state.CurrentSpeakerName;

        public string CurrentLineText => _state.CurrentLineText;

        public int VisibleCharacterCount => _state.VisibleCharacterCount;

        public int DisplayCharacterCount => _state.DisplayCharacterCount;

        public bool IsAutoEnabled => _state.IsAutoEnabled;

        public bool IsSkipEnabled => _state.IsSkipEnabled;

        public bool IsTelepathyEnabled => _state.IsTelepathyEnabled;

        public float WaitRemainingSeconds => _state.WaitRemainingSeconds;

        public float TextFeedElapsedSeconds => _state.TextFeedElapsedSeconds;

        public float AutoAdvanceElapsedSeconds => _state.AutoAdvanceElapsedSeconds;

        public float SkipAdvanceElapsedSeconds => _state.SkipAdvanceElapsedSeconds;

        public string CurrentChapterId => _state.CurrentChapterId;

        public string LastPutTextId => _state.LastPutTextId;

        public bool IsCurrentLineFullyVisible => _state.IsCurrentLineFullyVisible;

        public void SetCurrentLine(CurrentLineRequest request)
        {
            _state.SetCurrentLine(request);
        }

        public void SetVisibleCharacterCount(int visibleCharacterCount)
        {
            _state.SetVisibleCharacterCount(visibleCharacterCount);
        }

        public bool TryRevealNextCharacter()
        {
            return _state.TryRevealNextCharacter();
        }

        public void SetAutoEnabled(bool enabled)
        {
            _state.SetAutoEnabled(enabled);
        }

        public void SetSkipEnabled(bool enabled)
        {
            _state.SetSkipEnabled(enabled);
        }

        public void SetTelepathyEnabled(bool enabled)
        {
            _state.SetTelepathyEnabled(enabled);
        }

        public void SetWaitRemainingSeconds(float waitRemainingSeconds)
        {
            _state.SetWaitRemainingSeconds(waitRemainingSeconds);
        }

        public void AddTextFeedElapsed(float deltaTime)
        {
            _state.AddTextFeedElapsed(deltaTime);
        }

        public void AddAutoAdvanceElapsed(float deltaTime)
        {
            _state.AddAutoAdvanceElapsed(deltaTime);
        }

        public void AddSkipAdvanceElapsed(float deltaTime)
        {
            _state.AddSkipAdvanceElapsed(deltaTime);
        }

        /// <summary>
        /// Removes one feed interval from the accumulated text feed time; the state keeps any
        /// leftover for the next step.
        /// </summary>
        public void ConsumeTextFeedStep(float feedIntervalSeconds)
        {
            _state.ConsumeTextFeedStep(feedIntervalSeconds);
        }

        public void ResetAdvanceTimers()
        {
            _state.ResetAdvanceTimers();
        }

        public void SetCurrentChapter(string chapterId)
        {
            _state.SetCurrentChapter(chapterId);
        }

        public void SetLastPutTextId(string putTextId)
        {
            _state.SetLastPutTextId(putTextId);
        }

        /// <summary>
        /// Restores the previous mode only on the tick where the wait reaches zero; once the wait
        /// is zero the state returns false, so later ticks do not pop the mode stack again.
        /// Example: 0.2 seconds left and a 0.25 second tick completes the wait and pops one mode.
        /// </summary>
        public bool TickWait(float deltaTime)
        {
            bool completed = _state.TickWait(deltaTime);
            if (completed)
            {
                _modeFacade.RestorePreviousMode();
            }

            return completed;
        }
    }
}
