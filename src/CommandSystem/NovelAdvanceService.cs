/*
 * Moves novel text forward for one shared session store. BeginLine stores a new line, adds it to
 * the backlog and switches to Novel mode. TryTick runs once per frame: in Wait mode it only counts
 * down the wait; in Novel mode it reveals characters and runs the auto/skip timers.
 * TryHandleSubmit and TryHandleCancel react to confirm input and turn timed advance off. The wait
 * script command parses a duration and pushes Wait mode. Line advances are only requested from
 * NarrativeFlowCoordinator, and callers apply the returned counts and time scale themselves.
 */
using System;
using NovelGame.CurrentSystem;
using NovelGame.DebugSystem;
using NovelGame.FlowSystem;

namespace NovelGame.CommandSystem
{
    /// <summary>
    /// 通常進行、フラグ付き待機、生テキスト送り判定を担当する command サービス。
    /// </summary>
    public sealed class NovelAdvanceService
    {
        /// <summary>
        /// Created when the type is first used and bound to ModernCurrentSessionStore.Instance; the
        /// public constructor still accepts any other store.
        /// </summary>
        private static readonly NovelAdvanceService _instance = new NovelAdvanceService(ModernCurrentSessionStore.Instance);

        private readonly ModernCurrentSessionStore _currentSessionStore;
        /// <summary>
        /// These three fields hold the scenario, index and text of the last line appended to the
        /// backlog, so a repeated BeginLine for the same line does not append it twice. The -1
        /// start index can never match, because lines with a negative index are rejected before the
        /// comparison.
        /// </summary>
        private string _lastBacklogScenarioId = string.Empty;
        private int _lastBacklogLineIndex = -1;
        private string _lastBacklogBodyText = string.Empty;

        public NovelAdvanceService(ModernCurrentSessionStore ModernCurrentSessionStore)
        {
            // A null store is rejected here, so every later member can use _currentSessionStore
            // without a check.
            _currentSessionStore = ModernCurrentSessionStore ?? throw new ArgumentNullException(nameof(ModernCurrentSessionStore));
        }

        public static NovelAdvanceService Instance => _instance;

        public bool TryHandleCommand(string commandName, System.Collections.Generic.IReadOnlyList<string> words)
        {
            // Wrapping in ScriptCommandRequest trims and lowercases the name, so " WAIT " matches
            // ScriptCommandNames.Wait.
            return TryHandleCommand(new ScriptCommandRequest(commandName, words));
        }

        public bool TryHandleCommand(ScriptCommandRequest request)
        {
            ModernDebugTrace.Log("NovelAdvance", $"advance command received. name={request.NormalizedCommandName}, words={request.JoinWords(0, " | ")}");

            // Wait is the only command this service accepts; any other name returns false, meaning
            // it was not handled here.
            if (request.NormalizedCommandName == ScriptCommandNames.Wait)
            {
                return RequestWait(request);
            }

            return false;
        }

        /// <summary>
        /// The store receives the line before the mode becomes Novel, so the first TryTick or
        /// submit in Novel mode already works on this line.
        /// </summary>
        public void BeginLine(CurrentLineRequest request)
        {
            ModernDebugTrace.Log("NovelAdvance", $"Text");
            _currentSessionStore.SetCurrentLine(request);
            AppendBacklogIfNeeded(request);
            _currentSessionStore.SetMode(GameSystemMode.Novel);
        }

        public NovelTickResult TryTick(NovelTickRequest request)
        {
            // While waiting, the wait timer is the only thing that moves; text reveal and the
            // auto/skip timers stay untouched until the mode changes.
            if (_currentSessionStore.CurrentMode == GameSystemMode.Wait)
            {
                _currentSessionStore.TickWait(request.DeltaTime);
                ModernDebugTrace.Log("NovelAdvance", $"Text");
                return NovelTickResult.NoChange(_currentSessionStore.VisibleCharacterCount, request.NormalTimeScale);
            }

            // Any mode other than Novel or Wait makes the tick a no-op that reports the current
            // count.
            if (_currentSessionStore.CurrentMode != GameSystemMode.Novel)
            {
                return NovelTickResult.NoChange(_currentSessionStore.VisibleCharacterCount, request.NormalTimeScale);
            }

            // The caller's toggles are copied into the store on every Novel tick, so a caller that
            // keeps sending true undoes a TryHandleCancel on the next tick unless it clears its
            // own flags too.
            _currentSessionStore.SetAutoEnabled(request.IsAutoEnabled);
            _currentSessionStore.SetSkipEnabled(request.IsSkipEnabled);

            // The reveal runs before TryApplyAutoSkip, so once the store reports the line fully
            // visible, the same tick's delta already counts toward the auto/skip delay.
            bool revealedText = TryAdvanceVisibleCharacter(request);
            bool requestedAdvance = TryApplyAutoSkip(request);
            // This uses the effective skip state. For example, with skip on, ReadSkipOnly true and
            // the line unread, the normal scale is returned.
            float requestedTimeScale = IsEffectiveSkipEnabled(request) ? request.SkipTimeScale : request.NormalTimeScale;

            if (revealedText || requestedAdvance)
            {
                ModernDebugTrace.Log("NovelAdvance", $"Text");
            }

            // A tick never sets the complete flag; only a submit that reveals the rest of a line
            // does.
            return new NovelTickResult(
                _currentSessionStore.VisibleCharacterCount,
                revealedText,
                false,
                requestedAdvance,
                requestedTimeScale);
        }

        /// <summary>
        /// A submit works in two steps: on a partly shown line it reveals the whole line and
        /// reports refresh plus complete; on a fully shown line it asks for the next line if
        /// canAdvanceLine allows. The time scale is always 1 here.
        /// </summary>
        public NovelTickResult TryHandleSubmit(bool canAdvanceLine)
        {
            ModernDebugTrace.Log("NovelAdvance", $"Text");

            if (_currentSessionStore.CurrentMode != GameSystemMode.Novel)
            {
                return NovelTickResult.NoChange(_currentSessionStore.VisibleCharacterCount, 1f);
            }

            // Any submit in Novel mode restarts the auto and skip countdowns from zero, including
            // the reveal-only case.
            _currentSessionStore.ResetAdvanceTimers();

            if (!_currentSessionStore.IsCurrentLineFullyVisible)
            {
                // Jumps straight to the display count instead of revealing one character at a
                // time.
                _currentSessionStore.SetVisibleCharacterCount(_currentSessionStore.DisplayCharacterCount);
                ModernDebugTrace.Log("NovelAdvance", "submit revealed the current line.");
                return new NovelTickResult(_currentSessionStore.VisibleCharacterCount, true, true, false, 1f);
            }

            bool requestedAdvance = RequestAdvanceLineIfNeeded(canAdvanceLine);
            ModernDebugTrace.Log("NovelAdvance", $"Text");
            return new NovelTickResult(_currentSessionStore.VisibleCharacterCount, false, false, requestedAdvance, 1f);
        }

        /// <summary>
        /// Works in any mode. Example: auto on and skip off clears auto and returns true; with both
        /// off, nothing changes and the result is false.
        /// </summary>
        public bool TryHandleCancel()
        {
            ModernDebugTrace.Log("NovelAdvance", $"Text");

            bool turnedOffTimedAdvance = false;

            if (_currentSessionStore.IsSkipEnabled)
            {
                _currentSessionStore.SetSkipEnabled(false);
                turnedOffTimedAdvance = true;
            }

            if (_currentSessionStore.IsAutoEnabled)
            {
                _currentSessionStore.SetAutoEnabled(false);
                turnedOffTimedAdvance = true;
            }

            return turnedOffTimedAdvance;
        }

        public bool TryApplyAutoSkip(NovelTickRequest request)
        {
            // Timers only build up while the line may advance and is fully shown; until then they
            // keep their previous values.
            if (!request.CanAdvanceLine || !_currentSessionStore.IsCurrentLineFullyVisible)
            {
                return false;
            }

            bool effectiveSkipEnabled = IsEffectiveSkipEnabled(request);

            // With neither auto nor effective skip, it returns early and no timer changes.
            if (!_currentSessionStore.IsAutoEnabled && !effectiveSkipEnabled)
            {
                return false;
            }

            // Auto state is read from the store, while skip comes from the request's read-only
            // rule; TryTick keeps the store in step with the request.
            if (_currentSessionStore.IsAutoEnabled)
            {
                _currentSessionStore.AddAutoAdvanceElapsed(request.DeltaTime);
            }

            if (effectiveSkipEnabled)
            {
                _currentSessionStore.AddSkipAdvanceElapsed(request.DeltaTime);
            }

            // Auto is checked first. Example: with a 2 s delay and 0.5 s ticks, the fourth
            // qualifying tick reaches 2.0 and requests an advance; a delay of 0 fires on the first
            // qualifying tick.
            if (_currentSessionStore.IsAutoEnabled &&
                _currentSessionStore.AutoAdvanceElapsedSeconds >= request.AutoAdvanceDelaySeconds)
            {
                // Both timers reset before the request, so at most one advance happens per call
                // even if both delays have elapsed.
                _currentSessionStore.ResetAdvanceTimers();
                return RequestAdvanceLineIfNeeded(true);
            }

            if (effectiveSkipEnabled &&
                _currentSessionStore.SkipAdvanceElapsedSeconds >= request.SkipAdvanceDelaySeconds)
            {
                _currentSessionStore.ResetAdvanceTimers();
                return RequestAdvanceLineIfNeeded(true);
            }

            return false;
        }

        public bool RequestWait(System.Collections.Generic.IReadOnlyList<string> words)
        {
            // Goes through the same parsing as a dispatched wait, so index 0 of words is not read
            // as the duration.
            return RequestWait(new ScriptCommandRequest(ScriptCommandNames.Wait, words));
        }

        public bool RequestWait(ScriptCommandRequest request)
        {
            // Example: words ["wait", "1.5"] gives 1.5 seconds.
            float durationSeconds = TryParseDurationSeconds(request);
            // A zero, negative, missing or unparseable duration still counts as handled (true) but
            // never enters Wait mode.
            if (durationSeconds <= 0f)
            {
                ModernDebugTrace.Warning("NovelAdvance", "wait command duration is zero or less.");
                return true;
            }

            ModernDebugTrace.Log("NovelAdvance", $"Text");
            // The mode is pushed before the remaining time is set, so the wait is in place before
            // the next TryTick reaches the Wait branch.
            _currentSessionStore.PushMode(GameSystemMode.Wait);
            _currentSessionStore.SetWaitRemainingSeconds(durationSeconds);
            return true;
        }

        private bool TryAdvanceVisibleCharacter(NovelTickRequest request)
        {
            if (_currentSessionStore.IsCurrentLineFullyVisible)
            {
                return false;
            }

            // A zero interval, which is also what a negative interval becomes after
            // NovelTickRequest clamps it, reveals one character on every tick.
            if (request.TextFeedIntervalSeconds <= 0f)
            {
                return _currentSessionStore.TryRevealNextCharacter();
            }

            _currentSessionStore.AddTextFeedElapsed(request.DeltaTime);
            // Example: with a 0.05 s interval and 0.016 s ticks, elapsed is 0.048 after three
            // ticks, so the fourth tick (0.064) reveals one character.
            if (_currentSessionStore.TextFeedElapsedSeconds < request.TextFeedIntervalSeconds)
            {
                return false;
            }

            // At most one character is revealed per tick, even when one delta covers several
            // intervals.
            _currentSessionStore.ConsumeTextFeedStep(request.TextFeedIntervalSeconds);
            return _currentSessionStore.TryRevealNextCharacter();
        }

        /// <summary>
        /// Scans from index 1 and skips blank words; the first word that parses decides, so
        /// ["wait", "fast", "2"] gives 2. InvariantCulture without thousands separators means "1.5"
        /// parses but "1,5" is skipped. A negative number becomes 0.
        /// </summary>
        private static float TryParseDurationSeconds(ScriptCommandRequest request)
        {
            for (int index = 1; index < request.Words.Count; index++)
            {
                string word = request.GetWordOrEmpty(index);
                if (string.IsNullOrWhiteSpace(word))
                {
                    continue;
                }

                if (float.TryParse(
                        word,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out float seconds))
                {
                    return seconds < 0f ? 0f : seconds;
                }
            }

            return 0f;
        }

        private static bool IsEffectiveSkipEnabled(NovelTickRequest request)
        {
            // Skip is off unless requested. With ReadSkipOnly it applies only to lines already
            // read; without it, it applies to every line.
            if (!request.IsSkipEnabled)
            {
                return false;
            }

            if (!request.ReadSkipOnly)
            {
                return true;
            }

            return request.IsCurrentLineRead;
        }

        /// <summary>
        /// Shared by manual submit and by auto/skip, all of which pass the same "submit" label; the
        /// coordinator's own answer is returned unchanged.
        /// </summary>
        private static bool RequestAdvanceLineIfNeeded(bool canAdvanceLine)
        {
            if (!canAdvanceLine)
            {
                return false;
            }

            bool requested =
                NarrativeFlowCoordinator.Instance.RequestAdvanceLine("submit");

            if (requested)
            {
                ModernDebugTrace.Log("NovelAdvance", $"Text");
            }

            return requested;
        }

        private void AppendBacklogIfNeeded(CurrentLineRequest request)
        {
            string bodyText = request.LineText ?? string.Empty;
            // A line with a negative index or empty text never reaches the backlog and leaves the
            // duplicate-check fields as they were.
            if (request.LineIndex < 0 || string.IsNullOrEmpty(bodyText))
            {
                return;
            }

            // Only a back-to-back repeat is suppressed; the sequence A, B, A appends A twice. All
            // three parts are compared ordinally.
            if (_lastBacklogLineIndex == request.LineIndex &&
                string.Equals(_lastBacklogScenarioId, request.ScenarioId, StringComparison.Ordinal) &&
                string.Equals(_lastBacklogBodyText, bodyText, StringComparison.Ordinal))
            {
                return;
            }

            _currentSessionStore.AppendBacklog(
                MainTextController.GetSpeakerNameForBacklog(request.SpeakerName),
                bodyText);
            // Recorded after the append, so the next call compares against the line just written.
            _lastBacklogScenarioId = request.ScenarioId ?? string.Empty;
            _lastBacklogLineIndex = request.LineIndex;
            _lastBacklogBodyText = bodyText;
        }
    }
}
