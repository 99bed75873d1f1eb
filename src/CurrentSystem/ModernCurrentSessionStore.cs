/*
 * Holds the session state shared across systems as one process-wide Unity-side instance: mode,
 * narrative line and timers, choices, flags and variables, presentation, and audio. Each group
 * lives in its own state object wrapped by a facade. The facades are exposed for grouped access,
 * the store's methods forward writes to them, and its properties read the state objects directly.
 * Mode changes reach ModeChanged subscribers through a callback handed to the mode facade. Because
 * the static instance survives between Play runs, a subsystem-registration hook drops subscribers
 * and clears every group before each run. The file also defines the backlog entry and a
 * multi-typed variable value.
 */
using System.Collections.Generic;

namespace NovelGame.CurrentSystem
{
    /// <summary>
    /// 全系统で共有する現在セッション状態を保持する中核ストアです。
    /// </summary>
    public sealed class ModernCurrentSessionStore
    {
        /// <summary>
        /// Facades and state objects come in matched pairs, and each facade wraps the state of its
        /// own group. Writes through a facade are therefore visible to the store's read properties.
        /// </summary>
        private readonly CurrentModeFacade _modeFacade;
        private readonly CurrentNarrativeFacade _narrativeFacade;
        private readonly CurrentChoiceFacade _choiceFacade;
        private readonly CurrentVariableFacade _variableFacade;
        private readonly CurrentPresentationFacade _presentationFacade;
        private readonly CurrentAudioFacade _audioFacade;

        /// <summary>
        /// Field initializers run before the constructor body, so every state object exists by the
        /// time the facades are built around it.
        /// </summary>
        private readonly CurrentModeState _modeState = new ();
        private readonly CurrentNarrativeState _narrativeState = new ();
        private readonly CurrentChoiceState _choiceState = new ();
        private readonly CurrentVariableState _variableState = new ();
        private readonly CurrentPresentationState _presentationState = new ();
        private readonly CurrentAudioState _audioState = new ();

        /// <summary>
        /// Private, so the Instance property holds the only instance and every system shares its
        /// state.
        /// </summary>
        private ModernCurrentSessionStore()
        {
            // The mode facade receives RaiseModeChanged as its notification hook. Besides its own
            // state, the narrative facade is the only one handed another facade: the mode facade.
            _modeFacade = new CurrentModeFacade(_modeState, RaiseModeChanged);
            _narrativeFacade = new CurrentNarrativeFacade(_narrativeState, _modeFacade);
            _choiceFacade = new CurrentChoiceFacade(_choiceState);
            _variableFacade = new CurrentVariableFacade(_variableState);
            _presentationFacade = new CurrentPresentationFacade(_presentationState);
            _audioFacade = new CurrentAudioFacade(_audioState);
        }

        /// <summary>
        /// Created when the type is first used and kept for the rest of the process.
        /// </summary>
        public static ModernCurrentSessionStore Instance { get; } = new ();

        /// <summary>
        /// static インスタンスはドメインリロードを OFF にしてもプロセス中保持されるため、
        /// 毎回の Play 開始前にモードと一括状態をリセットする。
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticStateOnSubsystemRegistration()
        {
            // The event is nulled first so handlers registered in an earlier Play run are dropped;
            // Clear then resets every state group.
            Instance.ModeChanged = null;
            Instance.Clear();
        }

        /// <summary>
        /// Invoked only from RaiseModeChanged, which the mode facade holds as its callback; the
        /// Play-start reset removes every handler.
        /// </summary>
        public event System.Action<GameSystemMode> ModeChanged;

        /// <summary>
        /// Each property returns the same facade object for the store's lifetime.
        /// </summary>
        public CurrentModeFacade Mode => _modeFacade;
        public CurrentNarrativeFacade Narrative => _narrativeFacade;
        public CurrentChoiceFacade Choice => _choiceFacade;
        public CurrentVariableFacade Variables => _variableFacade;
        public CurrentPresentationFacade Presentation => _presentationFacade;
        public CurrentAudioFacade Audio => _audioFacade;

        /// <summary>
        /// These read-only properties look straight at the state objects instead of going through
        /// the facades.
        /// </summary>
        public GameSystemMode CurrentMode => _modeState.CurrentMode;
        public string CurrentScenarioId => _narrativeState.CurrentScenarioId;
        public int CurrentLineIndex => _narrativeState.CurrentLineIndex;
        public string CurrentSpeakerName => _narrativeState.CurrentSpeakerName;
        /// <summary>
        /// 現在行本文を返します。
        /// </summary>
        public string CurrentLineText => _narrativeState.CurrentLineText;
        /// <summary>
        /// 逐次表示済み文字数を返します。
        /// </summary>
        public int VisibleCharacterCount => _narrativeState.VisibleCharacterCount;
        /// <summary>
        /// 現在行の表示文字数を返します。
        /// </summary>
        public int DisplayCharacterCount => _narrativeState.DisplayCharacterCount;

        /// <summary>
        /// 選択肢セッションが現在も開かれているかを返します。
        /// </summary>
        public bool IsChoiceSessionActive => _choiceState.IsChoiceSessionActive;

        /// <summary>
        /// 現在選択中の choice ID を返します。
        /// </summary>
        public string CurrentChoiceId => _choiceState.CurrentChoiceId;

        /// <summary>
        /// 現在選択中の choice index を返します。
        /// </summary>
        public int SelectedChoiceIndex => _choiceState.SelectedChoiceIndex;

        /// <summary>
        /// Auto 状態を返します。
        /// </summary>
        public bool IsAutoEnabled => _narrativeState.IsAutoEnabled;

        /// <summary>
        /// Skip 状態を返します。
        /// </summary>
        public bool IsSkipEnabled => _narrativeState.IsSkipEnabled;

        /// <summary>
        /// Telepathy 状態を返します。
        /// </summary>
        public bool IsTelepathyEnabled => _narrativeState.IsTelepathyEnabled;

        /// <summary>
        /// Wait の残り時間を返します。
        /// </summary>
        public float WaitRemainingSeconds => _narrativeState.WaitRemainingSeconds;

        /// <summary>
        /// textfeed の経過時間を返します。
        /// </summary>
        public float TextFeedElapsedSeconds => _narrativeState.TextFeedElapsedSeconds;

        /// <summary>
        /// auto の経過時間を返します。
        /// </summary>
        public float AutoAdvanceElapsedSeconds => _narrativeState.AutoAdvanceElapsedSeconds;

        /// <summary>
        /// skip の経過時間を返します。
        /// </summary>
        public float SkipAdvanceElapsedSeconds => _narrativeState.SkipAdvanceElapsedSeconds;

        /// <summary>
        /// progress の active 状態を返します。
        /// </summary>
        public bool IsProgressActive => _presentationState.IsProgressActive;

        /// <summary>
        /// progress の現在値を返します。
        /// </summary>
        public float ProgressValue => _presentationState.ProgressValue;

        /// <summary>
        /// window の visible 状態を返します。
        /// </summary>
        public bool IsWindowVisible => _presentationState.IsWindowVisible;

        /// <summary>
        /// text window の visible 状態を返します。
        /// </summary>
        public bool IsTextWindowVisible => _presentationState.IsTextWindowVisible;

        /// <summary>
        /// screen fade の active 状態を返します。
        /// </summary>
        public bool IsScreenFadeActive => _presentationState.IsScreenFadeActive;

        /// <summary>
        /// screen fade の最後の方向を返します。
        /// </summary>
        public string LastScreenFadeDirection => _presentationState.LastScreenFadeDirection;

        /// <summary>
        /// staff roll の現在 ID を返します。
        /// </summary>
        public string CurrentStaffRollId => _presentationState.CurrentStaffRollId;

        /// <summary>
        /// staff roll の visible 状態を返します。
        /// </summary>
        public bool IsStaffRollVisible => _presentationState.IsStaffRollVisible;

        /// <summary>
        /// click feedback の元 ID を返します。
        /// </summary>
        public string LastClickFeedbackSourceId => _presentationState.LastClickFeedbackSourceId;

        /// <summary>
        /// 現在の BGM ID を返します。
        /// </summary>
        public string CurrentBgmId => _audioState.CurrentBgmId;

        /// <summary>
        /// BGM が一時停止中かを返します。
        /// </summary>
        public bool IsBgmPaused => _audioState.IsBgmPaused;

        /// <summary>
        /// 現在章 ID を返します。
        /// </summary>
        public string CurrentChapterId => _narrativeState.CurrentChapterId;

        /// <summary>
        /// 直近に保存した putText の ID を返します。
        /// </summary>
        public string LastPutTextId => _narrativeState.LastPutTextId;

        /// <summary>
        /// 現在行が全体表示済みかを返します。
        /// </summary>
        public bool IsCurrentLineFullyVisible => _narrativeState.IsCurrentLineFullyVisible;

        /// <summary>
        /// Mode writes go through the mode facade, the holder of the change callback; PushMode and
        /// RestorePreviousMode forward the same way.
        /// </summary>
        public void SetMode(GameSystemMode mode)
        {
            DebugSystem.ModernDebugTrace.Log("Current", "Text", null);
            _modeFacade.SetMode(mode);
        }

        public void PushMode(GameSystemMode mode)
        {
            _modeFacade.PushMode(mode);
        }

        /// <summary>
        /// Returns the facade's result unchanged.
        /// </summary>
        public bool RestorePreviousMode()
        {
            return _modeFacade.RestorePreviousMode();
        }

        public void SetCurrentLine(string scenarioId, int lineIndex)
        {
            // Convenience overload; it builds the request and takes the traced path below.
            SetCurrentLine(new CurrentLineRequest(scenarioId, lineIndex));
        }

        public void SetCurrentLine(CurrentLineRequest request)
        {
            DebugSystem.ModernDebugTrace.Log("Current", "Text", null);
            _narrativeFacade.SetCurrentLine(request);
        }

        /// <summary>
        /// 現在の選択肢 ID を差し替えます。
        /// </summary>
        public void SetCurrentChoice(string choiceId)
        {
            SetCurrentChoice(new CurrentChoiceRequest(choiceId));
        }

        public void SetCurrentChoice(CurrentChoiceRequest request)
        {
            _choiceFacade.SetCurrentChoice(request);
        }

        public void BeginChoiceSession()
        {
            // Opens a session with an empty session ID, the same value ChoiceFlowAdapter passes
            // when choicebegin has no argument.
            BeginChoiceSession(string.Empty);
        }

        public void BeginChoiceSession(string choiceSessionId)
        {
            DebugSystem.ModernDebugTrace.Log("Current", "Text", null);
            _choiceFacade.BeginChoiceSession(choiceSessionId);
        }

        public void AddChoice(CurrentChoiceRequest request)
        {
            // ChoiceFlowAdapter appends each choice command here and reads the list back through
            // GetChoices to count entries.
            _choiceFacade.AddChoice(request);
        }

        public bool SelectChoice(int index)
        {
            // Returns the facade's result; ChoiceFlowAdapter calls this with index 0 as a default
            // selection and ignores the result.
            return _choiceFacade.SelectChoice(index);
        }

        public System.Collections.Generic.IReadOnlyList<CurrentChoiceRequest> GetChoices()
        {
            return _choiceFacade.GetChoices();
        }

        public bool TryGetChoice(int index, out CurrentChoiceRequest choice)
        {
            return _choiceFacade.TryGetChoice(index, out choice);
        }

        public bool TryGetSelectedChoice(out CurrentChoiceRequest choice)
        {
            // Used at commit time together with IsChoiceSessionActive.
            return _choiceFacade.TryGetSelectedChoice(out choice);
        }

        public void EndChoiceSession()
        {
            // Session end is traced with its own message before the facade runs.
            DebugSystem.ModernDebugTrace.Log("Current", "choice session ended.", null);
            _choiceFacade.EndChoiceSession();
        }

        public void ClearCurrentChoice()
        {
            _choiceFacade.ClearCurrentChoice();
        }

        public void SetFlag(string flagId, bool value)
        {
            // Flag and variable shortcuts build a request and go through the traced overloads.
            SetFlag(new CurrentFlagRequest(flagId, value));
        }

        public void SetFlag(CurrentFlagRequest request)
        {
            DebugSystem.ModernDebugTrace.Log("Current", "Text", null);
            _variableFacade.SetFlag(request);
        }

        public bool TryGetFlag(string flagId, out bool value)
        {
            // Lookups hand the facade's out value and result back unchanged.
            return _variableFacade.TryGetFlag(flagId, out value);
        }

        public System.Collections.Generic.IReadOnlyCollection<string> GetFlagIds()
        {
            return _variableFacade.GetFlagIds();
        }

        public void SetVariable(string variableId, SessionVariableValue value)
        {
            SetVariable(new CurrentVariableRequest(variableId, value));
        }

        public void SetVariable(CurrentVariableRequest request)
        {
            DebugSystem.ModernDebugTrace.Log("Current", "Text", null);
            _variableFacade.SetVariable(request);
        }

        public bool TryGetVariable(string variableId, out SessionVariableValue value)
        {
            return _variableFacade.TryGetVariable(variableId, out value);
        }

        public System.Collections.Generic.IReadOnlyCollection<string> GetVariableIds()
        {
            return _variableFacade.GetVariableIds();
        }

        public void SetVisibleCharacterCount(int visibleCharacterCount)
        {
            DebugSystem.ModernDebugTrace.Log("Current", "Text", null);
            _narrativeFacade.SetVisibleCharacterCount(visibleCharacterCount);
        }

        /// <summary>
        /// 表示済み文字数を 1 文字分進めます。
        /// </summary>
        public bool TryRevealNextCharacter()
        {
            // The reveal step and its bool result both come from the narrative facade; the store
            // adds nothing.
            return _narrativeFacade.TryRevealNextCharacter();
        }

        public void SetAutoEnabled(bool enabled)
        {
            _narrativeFacade.SetAutoEnabled(enabled);
        }

        public void SetSkipEnabled(bool enabled)
        {
            _narrativeFacade.SetSkipEnabled(enabled);
        }

        public void SetTelepathyEnabled(bool enabled)
        {
            _narrativeFacade.SetTelepathyEnabled(enabled);
        }

        public void SetWaitRemainingSeconds(float waitRemainingSeconds)
        {
            _narrativeFacade.SetWaitRemainingSeconds(waitRemainingSeconds);
        }

        /// <summary>
        /// Wait 残りを deltaTime 消化します。
        /// </summary>
        public bool TickWait(float deltaTime)
        {
            // The remaining-time arithmetic and the bool result come from the narrative facade.
            return _narrativeFacade.TickWait(deltaTime);
        }

        /// <summary>
        /// 逐次表示の経過時間を進めます。
        /// </summary>
        public void AddTextFeedElapsed(float deltaTime)
        {
            _narrativeFacade.AddTextFeedElapsed(deltaTime);
        }

        /// <summary>
        /// Auto 用経過時間を進めます。
        /// </summary>
        public void AddAutoAdvanceElapsed(float deltaTime)
        {
            _narrativeFacade.AddAutoAdvanceElapsed(deltaTime);
        }

        /// <summary>
        /// Skip 用経過時間を進めます。
        /// </summary>
        public void AddSkipAdvanceElapsed(float deltaTime)
        {
            _narrativeFacade.AddSkipAdvanceElapsed(deltaTime);
        }

        public void ConsumeTextFeedStep(float feedIntervalSeconds)
        {
            _narrativeFacade.ConsumeTextFeedStep(feedIntervalSeconds);
        }

        public void ResetAdvanceTimers()
        {
            _narrativeFacade.ResetAdvanceTimers();
        }

        public void SetProgressActive(bool active)
        {
            DebugSystem.ModernDebugTrace.Log("Current", "Text", null);
            // Progress, window, text window and fade setters are traced, while SetStaffRollState
            // and SetLastClickFeedbackSourceId forward without a trace.
            _presentationFacade.SetProgressActive(active);
        }

        public void SetProgressValue(float progressValue)
        {
            DebugSystem.ModernDebugTrace.Log("Current", "Text", null);
            _presentationFacade.SetProgressValue(progressValue);
        }

        public void SetWindowVisible(bool isVisible)
        {
            DebugSystem.ModernDebugTrace.Log("Current", "Text", null);
            _presentationFacade.SetWindowVisible(isVisible);
        }

        public void SetTextWindowVisible(bool isVisible)
        {
            DebugSystem.ModernDebugTrace.Log("Current", "Text", null);
            _presentationFacade.SetTextWindowVisible(isVisible);
        }

        public void SetScreenFadeState(bool isActive, string direction)
        {
            DebugSystem.ModernDebugTrace.Log("Current", "Text", null);
            _presentationFacade.SetScreenFadeState(isActive, direction);
        }

        public void SetStaffRollState(string staffRollId, bool isVisible)
        {
            _presentationFacade.SetStaffRollState(staffRollId, isVisible);
        }

        public void SetLastClickFeedbackSourceId(string sourceId)
        {
            _presentationFacade.SetLastClickFeedbackSourceId(sourceId);
        }

        public void SetCurrentBgm(string bgmId)
        {
            DebugSystem.ModernDebugTrace.Log("Current", "Text", null);
            // Only the BGM ID change is traced; pause and sound-effect changes forward silently.
            _audioFacade.SetCurrentBgm(bgmId);
        }

        public void SetBgmPaused(bool paused)
        {
            _audioFacade.SetBgmPaused(paused);
        }

        public void AddActiveSe(string seId)
        {
            // Sound-effect IDs are added and removed by ID; GetActiveSeIds returns the facade's
            // list.
            _audioFacade.AddActiveSe(seId);
        }

        public void RemoveActiveSe(string seId)
        {
            _audioFacade.RemoveActiveSe(seId);
        }

        public System.Collections.Generic.IReadOnlyList<string> GetActiveSeIds()
        {
            return _audioFacade.GetActiveSeIds();
        }

        public void SetImageState(string slotId, string assetId)
        {
            // Records an asset ID for a slot ID. TryGetImageState reads it back by slot, and
            // GetImageSlotIds lists the slots.
            DebugSystem.ModernDebugTrace.Log("Current", "Text", null);
            _presentationFacade.SetImageState(slotId, assetId);
        }

        public bool TryGetImageState(string slotId, out string assetId)
        {
            return _presentationFacade.TryGetImageState(slotId, out assetId);
        }

        public System.Collections.Generic.IReadOnlyCollection<string> GetImageSlotIds()
        {
            return _presentationFacade.GetImageSlotIds();
        }

        public void AddBacklogEntry(string speakerName, string bodyText)
        {
            // Adds an entry through the presentation facade without a trace.
            _presentationFacade.AddBacklogEntry(speakerName, bodyText);
        }

        public void AppendBacklog(string speakerName, string bodyText)
        {
            DebugSystem.ModernDebugTrace.Log("Current", "Text", null);
            // Traces and then writes to the presentation state directly rather than through the
            // facade; both backlog methods take the same speaker and body.
            _presentationState.AddBacklogEntry(speakerName, bodyText);
        }

        /// <summary>
        /// バックログの一覧を返します。
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<BacklogEntry> GetBacklogEntries()
        {
            return _presentationFacade.GetBacklogEntries();
        }

        public void SetCurrentChapter(string chapterId)
        {
            _narrativeFacade.SetCurrentChapter(chapterId);
        }

        public void SetLastPutTextId(string putTextId)
        {
            _narrativeFacade.SetLastPutTextId(putTextId);
        }

        public CurrentSessionSnapshot CreateSnapshot()
        {
            // Copies current values into one snapshot. Choice count, backlog count and the ID
            // collections come from the state objects directly, since the store has no public
            // property for them.
            return new CurrentSessionSnapshot(
                CurrentMode,
                CurrentScenarioId,
                CurrentLineIndex,
                CurrentSpeakerName,
                CurrentLineText,
                VisibleCharacterCount,
                DisplayCharacterCount,
                IsChoiceSessionActive,
                CurrentChoiceId,
                SelectedChoiceIndex,
                _choiceState.ChoiceCount,
                IsAutoEnabled,
                IsSkipEnabled,
                IsTelepathyEnabled,
                WaitRemainingSeconds,
                IsProgressActive,
                ProgressValue,
                IsWindowVisible,
                IsTextWindowVisible,
                IsScreenFadeActive,
                LastScreenFadeDirection,
                CurrentStaffRollId,
                IsStaffRollVisible,
                LastClickFeedbackSourceId,
                CurrentBgmId,
                IsBgmPaused,
                CurrentChapterId,
                LastPutTextId,
                _presentationState.BacklogCount,
                _variableState.GetFlagIds(),
                _variableState.GetVariableIds(),
                _presentationState.GetImageSlotIds(),
                _audioState.GetActiveSeIds());
        }

        public void Clear()
        {
            // Resets every group in a fixed order, mode first. ModeChanged handlers stay attached,
            // unlike the Play-start reset that nulls them.
            DebugSystem.ModernDebugTrace.Log("Current", "ModernCurrentSessionStore cleared.", null);
            _modeState.Clear();
            _narrativeState.Clear();
            _choiceState.Clear();
            _variableState.Clear();
            _presentationState.Clear();
            _audioState.Clear();
        }

        private void RaiseModeChanged(GameSystemMode mode)
        {
            // Does nothing when there are no subscribers.
            ModeChanged?.Invoke(mode);
        }
    }

    public readonly struct BacklogEntry
    {
        public BacklogEntry(string speakerName, string bodyText)
        {
            // Null inputs become empty strings; default(BacklogEntry) skips this constructor and
            // keeps null.
            SpeakerName = speakerName ?? string.Empty;
            BodyText = bodyText ?? string.Empty;
        }

        public string SpeakerName { get; }
        public string BodyText { get; }
    }

    /// <summary>
    /// A variable value stored in every representation at once, along with the Type it was created
    /// from, so readers can take whichever form they need.
    /// </summary>
    public readonly struct SessionVariableValue
    {
        public SessionVariableValue(bool boolValue)
        {
            // true fills 1, 1f and "true"; false fills 0, 0f and "false".
            Type = SessionVariableType.Bool;
            BoolValue = boolValue;
            IntValue = boolValue ? 1 : 0;
            FloatValue = boolValue ? 1f : 0f;
            StringValue = boolValue ? "true" : "false";
        }

        public SessionVariableValue(int intValue)
        {
            Type = SessionVariableType.Int;
            // Any non-zero int counts as true. For example, 5 gives FloatValue 5 and StringValue
            // "5", formatted with the invariant culture.
            BoolValue = intValue != 0;
            IntValue = intValue;
            FloatValue = intValue;
            StringValue = intValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public SessionVariableValue(float floatValue)
        {
            Type = SessionVariableType.Float;
            // BoolValue is false only when the value equals zero, which includes -0f. The int cast
            // truncates toward zero: 2.7f gives 2 and -2.7f gives -2.
            BoolValue = !floatValue.Equals(0f);
            IntValue = (int)floatValue;
            FloatValue = floatValue;
            // Invariant formatting keeps the decimal point, so 2.5f is "2.5" on any machine
            // culture.
            StringValue = floatValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public SessionVariableValue(string stringValue)
        {
            // Null becomes empty. Numeric fields stay zero even for numeric-looking text, and
            // BoolValue is true for any non-empty text, including "false".
            var safeStringValue = stringValue ?? string.Empty;
            Type = SessionVariableType.String;
            BoolValue = !string.IsNullOrEmpty(safeStringValue);
            IntValue = 0;
            FloatValue = 0f;
            StringValue = safeStringValue;
        }

        public SessionVariableType Type { get; }
        public bool BoolValue { get; }
        public int IntValue { get; }
        public float FloatValue { get; }
        public string StringValue { get; }

        /// <summary>
        /// A String-typed value with empty text, so BoolValue is false and the numeric forms are
        /// zero; a new value is built on each access.
        /// </summary>
        public static SessionVariableValue Empty => new SessionVariableValue(string.Empty);

        /// <summary>
        /// 生文字列を bool/int/float/string に自動解釈する。
        /// </summary>
        public static SessionVariableValue FromInferredText(string raw)
        {
            // Null, empty and whitespace-only input all give Empty.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return Empty;
            }

            // Surrounding spaces are removed, so " 7 " becomes the int 7.
            var text = raw.Trim();

            // Order matters: bool is tried first and parses case-insensitively ("True", "false"),
            // then int, then float, then string.
            if (bool.TryParse(text, out var parsedBool))
            {
                return new SessionVariableValue(parsedBool);
            }

            // Integer style allows no decimal point or exponent, so "3.5" and "1e3" fall through
            // to the float parse. Out-of-range text such as "99999999999" also fails here and ends
            // up a float.
            if (int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsedInt))
            {
                return new SessionVariableValue(parsedInt);
            }

            // Float style accepts a sign, a decimal point and an exponent but no group separators,
            // so "1,000" stays a string.
            if (float.TryParse(
                    text,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var parsedFloat))
            {
                return new SessionVariableValue(parsedFloat);
            }

            // Anything left is kept as the trimmed text.
            return new SessionVariableValue(text);
        }

        public double ToDouble()
        {
            // String values convert to 0.0 even when the text looks numeric; an undefined Type
            // also gives 0.0.
            switch (Type)
            {
                case SessionVariableType.Bool:
                    return BoolValue ? 1.0 : 0.0;
                case SessionVariableType.Int:
                    return IntValue;
                case SessionVariableType.Float:
                    return FloatValue;
                case SessionVariableType.String:
                    return 0.0;
                default:
                    return 0.0;
            }
        }

        public bool ToBoolean()
        {
            // Re-derives truthiness from Type using the same rules the constructors apply to
            // BoolValue.
            switch (Type)
            {
                case SessionVariableType.Bool:
                    return BoolValue;
                case SessionVariableType.Int:
                    return IntValue != 0;
                case SessionVariableType.Float:
                    return !FloatValue.Equals(0f);
                case SessionVariableType.String:
                    return !string.IsNullOrEmpty(StringValue);
                default:
                    return false;
            }
        }

        public string ToInvariantString()
        {
            // The fallback covers default(SessionVariableValue), whose StringValue is null.
            return StringValue ?? string.Empty;
        }

        public string GetSummary()
        {
            return $"type={Type}, value={ToInvariantString()}";
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }
}
