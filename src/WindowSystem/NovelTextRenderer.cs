/*
 * Draws the current novel line (speaker name, body text, typewriter reveal and an advance
 * indicator) from shared session state, either each frame in LateUpdate from
 * ModernCurrentSessionStore or from a given CurrentSessionSnapshot. Both paths clamp the visible
 * count, decide on the indicator and pass a NovelTextRenderState to ApplyRenderState, which writes
 * to the TMP components only for values that changed since the last render. Submit input from a
 * click, a Confirm command or TryHandleSubmit passes several gates and is then forwarded to
 * NovelAdvanceService, which owns the advance state.
 */
using System;
using NovelGame.CommandSystem;
using NovelGame.CurrentSystem;
using NovelGame.DebugSystem;
using NovelGame.InputSystem;
using TMP_Ruby;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// v1 novel text renderer.
    ///
    /// This renderer only displays the current text data and does not own advance state.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("WindowSystem/V1/Novel Text Renderer")]
    public sealed class NovelTextRenderer : MonoBehaviour, IInteractiveContent, IPointerClickHandler
    {
        [SerializeField] private string _contentId = "NovelContent";
        [SerializeField] private TMP_Text _speakerText;
        [SerializeField] private TMP_Text _bodyText;
        [SerializeField] private GameObject _advanceIndicator;
        [SerializeField] private bool _allowPointerAdvance = true;

        private bool _isInteractionEnabled = true;
        private string _lastSpeakerName = string.Empty;
        private string _lastBodyText = string.Empty;
        /// <summary>
        /// Starts at -1 so it never equals a real count before the first render; _hasRenderedOnce
        /// also forces every field to be written that first time.
        /// </summary>
        private int _lastVisibleCharacterCount = -1;
        private bool _lastShowAdvanceIndicator;
        private bool _hasRenderedOnce;
        /// <summary>
        /// Single-entry cache: metrics are recomputed only when the body text differs ordinally
        /// from the last one measured.
        /// </summary>
        private string _cachedMetricsBodyText = string.Empty;
        private TMProRubyUtil.RubyTextMetrics _cachedTextMetrics;

        public string ContentId => _contentId;

        private void LateUpdate()
        {
            ApplyCurrentState();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            ModernDebugTrace.Log("UI", "Text", this);
            // Only left clicks advance. The click effect is triggered before TryHandleSubmit, so
            // it plays even when the submit is then rejected.
            if (!_allowPointerAdvance || eventData == null || eventData.button != PointerEventData.InputButton.Left)
                return;

            PresentationRequestEmitter.Instance.TriggerClickEffect(_contentId, eventData.position);
            TryHandleSubmit();
        }

        public void SetInteractionEnabled(bool enabled)
        {
            ModernDebugTrace.Log("UI", "Text", this);
            _isInteractionEnabled = enabled;
        }

        public bool TryHandleNavigation(Vector2 navigationInput)
        {
            return false;
        }

        public bool TryHandleSubmit()
        {
            ModernCurrentSessionStore store = ModernCurrentSessionStore.Instance;
            ModernDebugTrace.Log("UI", "Text", this);
            // Gates run in order: interaction disabled, mode not Novel, no current line, or an
            // advance block from presentation each return false before the advance service is
            // called.
            if (!_isInteractionEnabled || store.CurrentMode != GameSystemMode.Novel)
            {
                return false;
            }

            if (!HasModernLine(store.CurrentLineIndex, store.CurrentLineText))
            {
                return false;
            }

            if (PresentationRequestEmitter.Instance.IsAdvanceBlocked)
            {
                return false;
            }

            NovelTickResult result = NovelAdvanceService.Instance.TryHandleSubmit(true);
            ModernDebugTrace.Log("UI", "Text", this);
            // True when the service did anything, such as revealing more characters, completing
            // the line or moving to the next one.
            return result.ShouldRefreshVisibleCharacters ||
                   result.ShouldCompleteCurrentLine ||
                   result.ShouldAdvanceLine;
        }

        public bool TryHandleCancel()
        {
            ModernDebugTrace.Log("UI", "Text", this);
            // Short-circuits, so the advance service is not asked to cancel while interaction is
            // disabled.
            return _isInteractionEnabled &&
                   NovelAdvanceService.Instance.TryHandleCancel();
        }

        public bool TryHandleCommand(InteractionCommand command)
        {
            if (!_isInteractionEnabled)
                return false;

            switch (command)
            {
                case InteractionCommand.Confirm:
                    return TryHandleSubmit();
                case InteractionCommand.Cancel:
                    return TryHandleCancel();
                default:
                    return false;
            }
        }

        public void ApplySnapshot(CurrentSessionSnapshot snapshot)
        {
            if (!HasModernLine(snapshot.CurrentLineIndex, snapshot.CurrentLineText))
            {
                return;
            }

            string bodyText = snapshot.CurrentLineText ?? string.Empty;

            TMProRubyUtil.RubyTextMetrics metrics = GetTextMetrics(bodyText);
            // The visible count is clamped to the logical length; for example, 12 visible on a
            // 10-character line becomes 10, and -3 becomes 0.
            int visibleCount = Mathf.Clamp(snapshot.VisibleCharacterCount, 0, metrics.LogicalCharacterCount);

            // The indicator compares the unclamped visible count with DisplayCharacterCount, so it
            // shows once the reveal has reached the display length, and only in Novel mode with no
            // advance block.
            bool showAdvanceIndicator =
                snapshot.CurrentMode == GameSystemMode.Novel &&
                snapshot.VisibleCharacterCount >= snapshot.DisplayCharacterCount &&
                !PresentationRequestEmitter.Instance.IsAdvanceBlocked;

            ApplyRenderState(new NovelTextRenderState(
                snapshot.CurrentSpeakerName,
                bodyText,
                visibleCount,
                showAdvanceIndicator));
        }

        private void ApplyCurrentState()
        {
            ModernCurrentSessionStore store = ModernCurrentSessionStore.Instance;
            // Runs every frame after Update, so whatever changed the store this frame is drawn in
            // the same frame. When there is no line, the previous display is left as it is.
            if (!HasModernLine(store.CurrentLineIndex, store.CurrentLineText))
            {
                return;
            }

            string bodyText = store.CurrentLineText ?? string.Empty;

            TMProRubyUtil.RubyTextMetrics metrics = GetTextMetrics(bodyText);
            int visibleCount = Mathf.Clamp(store.VisibleCharacterCount, 0, metrics.LogicalCharacterCount);

            bool showAdvanceIndicator =
                store.CurrentMode == GameSystemMode.Novel &&
                store.VisibleCharacterCount >= store.DisplayCharacterCount &&
                !PresentationRequestEmitter.Instance.IsAdvanceBlocked;

            ApplyRenderState(new NovelTextRenderState(
                store.CurrentSpeakerName,
                bodyText,
                visibleCount,
                showAdvanceIndicator));
        }

        public void ApplyRenderState(NovelTextRenderState state)
        {
            ModernDebugTrace.Log("UI", "Text", this);
            if (_speakerText != null)
            {
                if (!_hasRenderedOnce || _lastSpeakerName != state.SpeakerName)
                {
                    // The speaker text is reassigned only when the name changes, which avoids
                    // reformatting and re-layout every frame.
                    _speakerText.text = MainTextController.FormatSpeakerNameForDisplay(state.SpeakerName);
                }
            }

            if (_bodyText != null)
            {
                TMProRubyUtil.RubyTextMetrics metrics = GetTextMetrics(state.BodyText);
                string expandedBody = metrics.ExpandedText;
                // The logical visible count is converted to a count in the expanded text, since
                // ruby expansion adds characters that maxVisibleCharacters must also cover.
                int expandedVisibleCount = metrics.GetExpandedVisibleCharacterCount(state.VisibleCharacterCount);

                if (!_hasRenderedOnce || _lastBodyText != state.BodyText)
                {
                    // The text is rewritten only for a new body string; typewriter progress alone
                    // changes only maxVisibleCharacters, which avoids rebuilding the text mesh for
                    // each revealed character.
                    _bodyText.text = TMProRubyUtil.WrapWithFixedLineHeight(_bodyText, expandedBody);
                }

                if (!_hasRenderedOnce || _lastVisibleCharacterCount != expandedVisibleCount)
                {
                    _bodyText.maxVisibleCharacters = expandedVisibleCount;
                }
            }

            if (_advanceIndicator != null)
            {
                if (!_hasRenderedOnce || _lastShowAdvanceIndicator != state.ShowAdvanceIndicator)
                {
                    _advanceIndicator.SetActive(state.ShowAdvanceIndicator);
                }
            }

            _lastSpeakerName = state.SpeakerName;
            _lastBodyText = state.BodyText;
            // Stores what was actually applied to TMP, 0 when there is no body text, so the next
            // comparison is made against the component's real state.
            _lastVisibleCharacterCount = _bodyText != null ? _bodyText.maxVisibleCharacters : 0;
            _lastShowAdvanceIndicator = state.ShowAdvanceIndicator;
            _hasRenderedOnce = true;
        }

        private TMProRubyUtil.RubyTextMetrics GetTextMetrics(string bodyText)
        {
            string sourceText = bodyText ?? string.Empty;
            if (_cachedTextMetrics == null || !string.Equals(_cachedMetricsBodyText, sourceText, StringComparison.Ordinal))
            {
                _cachedMetricsBodyText = sourceText;
                _cachedTextMetrics = MainTextController.GetTextDisplayMetrics(sourceText);
            }

            return _cachedTextMetrics;
        }

        /// <summary>
        /// A line counts as present when the index is non-negative or the text is non-empty; only
        /// index -1 with null or empty text means there is nothing to draw.
        /// </summary>
        private static bool HasModernLine(int lineIndex, string lineText)
        {
            return lineIndex >= 0 || !string.IsNullOrEmpty(lineText);
        }
    }

    /// <summary>
    /// Immutable input to ApplyRenderState; the constructor turns null strings into empty strings
    /// and negative counts into 0.
    /// </summary>
    public readonly struct NovelTextRenderState
    {
        public NovelTextRenderState(
            string speakerName,
            string bodyText,
            int visibleCharacterCount,
            bool showAdvanceIndicator)
        {
            SpeakerName = speakerName ?? string.Empty;
            BodyText = bodyText ?? string.Empty;
            VisibleCharacterCount = visibleCharacterCount < 0 ? 0 : visibleCharacterCount;
            ShowAdvanceIndicator = showAdvanceIndicator;
        }

        public string SpeakerName { get; }
        public string BodyText { get; }
        public int VisibleCharacterCount { get; }
        public bool ShowAdvanceIndicator { get; }
    }
}
