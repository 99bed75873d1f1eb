/*
 * Shows a scrolling word list for a dictionary screen. Session entries are drawn into a fixed set
 * of text slots found under SecondLayer, together with a highlight, a title with an optional
 * reading, a wrapped description and a custom scroll thumb. Initialize must run first: it finds
 * the objects, loads entries, builds the slots and attaches DictionaryScrollBarHandler components
 * that call back for wheel and thumb input. The shared state is the selected index, the first
 * visible entry index and a fractional scroll position. Each input path changes that state, then
 * redraws either the whole view or only the thumb, and input is accepted at most once per frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Steamworks;
using TMPro;
using DG.Tweening;

namespace NovelGame
{
    public class FinalMenuDictionaryController : MonoBehaviour
    {
        /// <summary>
        /// Shrink-to-fit never goes below this fraction of the starting size, so very long text can
        /// still overflow its rect.
        /// </summary>
        private static readonly float MinimumFitFontScale =
            FinalMenuConfig.GetFloat("dictionary.text.minimumFitFontScale", 0.55f);
        /// <summary>
        /// The fraction of a text rect's width treated as usable, both for single-line fitting and
        /// for wrapping the description.
        /// </summary>
        private static readonly float FitWidthPaddingRatio =
            FinalMenuConfig.GetFloat("dictionary.text.fitWidthPaddingRatio", 0.94f);
        /// <summary>
        /// The change in scroll position per wheel event, in entries. At 0.75, steps from 0 give
        /// positions 0.75, 1.5 and 2.25, which round to first entries 1, 2 and 2, so some steps
        /// move only the thumb.
        /// </summary>
        private static readonly float WheelScrollStep =
            FinalMenuConfig.GetFloat("dictionary.scroll.wheelStep", 0.75f);

        private readonly List<UserScriptManager.FileDictionaryEntry> _entries =
            new List<UserScriptManager.FileDictionaryEntry>();
        private readonly List<WordView> _wordViews = new List<WordView>();
        private RectTransform _selected;
        private TMP_Text _titleText;
        private TMP_Text _titleRubyText;
        private TMP_Text _sentenceText;
        private RectTransform _scrollFrame;
        private RectTransform _scrollSlider;
        /// <summary>
        /// A value of -1 means no base size was captured, and SetFittedText then keeps whatever
        /// size the text currently has.
        /// </summary>
        private float _titleBaseFontSize = -1f;
        private float _titleRubyBaseFontSize = -1f;
        private int _selectedIndex;
        /// <summary>
        /// The entry shown in slot 0, kept within 0..GetMaxFirstVisibleIndex.
        /// </summary>
        private int _firstVisibleIndex;
        /// <summary>
        /// A fractional position that drives the thumb. After wheel or thumb input, its rounded
        /// value becomes the first visible index, so the thumb can sit between entries.
        /// </summary>
        private float _scrollPosition;
        /// <summary>
        /// The frame number of the last accepted interaction. Starting at -1 lets the first input
        /// through.
        /// </summary>
        private int _lastInteractionFrame = -1;

        public void Initialize()
        {
            // Clearing first makes a repeat call rebuild the lists instead of appending to them.
            _entries.Clear();
            _wordViews.Clear();
            _selectedIndex = 0;
            _firstVisibleIndex = 0;
            _scrollPosition = 0f;
            _lastInteractionFrame = -1;

            // SecondLayer is searched at any depth, but selected, Scroll_frame, Scroll_Slider and
            // words must be its direct children. Names are compared without regard to case.
            var secondLayer = FindChildRecursive(transform, "SecondLayer");
            if (secondLayer == null)
            {
                Debug.LogWarning("[FinalMenuDictionaryController] SecondLayer was not found.");
                // Returning here leaves entries and slots empty, attaches no scroll handlers and
                // leaves the detail texts untouched.
                return;
            }
            _selected = FindDirectChild(secondLayer, "selected") as RectTransform;
            _scrollFrame = FindDirectChild(secondLayer, "Scroll_frame") as RectTransform;
            _scrollSlider = FindDirectChild(secondLayer, "Scroll_Slider") as RectTransform;

            var words = FindDirectChild(secondLayer, "words");
            if (words == null)
            {
                Debug.LogWarning("[FinalMenuDictionaryController] words was not found.");
                return;
            }

            _sentenceText = FindText("Sentence");
            ApplyDictionaryTextEffect(_sentenceText);

            _titleRubyText = FindText("ruby");
            if (_titleRubyText != null)
            {
                // The base sizes are captured before any fitting, so each later SetFittedText call
                // starts from the authored size.
                _titleRubyBaseFontSize = _titleRubyText.fontSize;
                ConfigureNoWrap(_titleRubyText);
                ApplyDictionaryTextEffect(_titleRubyText);
            }

            // This runs after the Sentence and ruby lookups because the title search skips both of
            // those texts.
            _titleText = FindDictionaryTitleText();
            if (_titleText != null)
            {
                _titleBaseFontSize = _titleText.fontSize;
                ConfigureNoWrap(_titleText);
            }
            // Entries and slots must exist before the scroll bar is set up, since it attaches
            // handlers to every slot, and before clamping, which depends on both counts.
            BuildEntries();
            BuildWordViews(words);
            InitializeScrollBar(secondLayer, words);
            ClampSelection();
            RefreshView();
            RefreshSelectedDetails();
        }

        /// <summary>
        /// Adds direction to the selection, clamps the result to the list ends and returns whether
        /// anything changed. For example, direction 3 from entry 8 of 10 lands on 9. If the
        /// selection is scrolled out of view, the input only snaps it to the nearest visible entry:
        /// with selection 2 and entries 10..14 shown, entry 10 is selected.
        /// </summary>
        public bool MoveSelectionFromInput(int direction)
        {
            if (!TryAcceptInteraction() || _entries.Count == 0)
            {
                return false;
            }
            if (!IsSelectedVisible())
            {
                SelectIndex(GetNearestVisibleIndex());
                return true;
            }

            var next = Mathf.Clamp(_selectedIndex + direction, 0, _entries.Count - 1);
            if (next == _selectedIndex)
            {
                return false;
            }
            SelectIndex(next);
            return true;
        }

        private void BuildEntries()
        {
            var source = CurrentSessionStore.Instance.FileDictEntries;

            if (source == null)
            {
                return;
            }

            // Null items are dropped, so indices here need not match the indices of the source
            // list.
            _entries.AddRange(source.Where(entry => entry != null));
        }

        /// <summary>
        /// Each direct child of words that has both a RectTransform and a TMP_Text becomes a slot,
        /// and other children are skipped. Slot text is made clickable and single-line, and its
        /// authored font size is stored for later fitting.
        /// </summary>
        private void BuildWordViews(Transform words)
        {
            for (var i = 0; i < words.childCount; i++)
            {
                var child = words.GetChild(i);
                var rectTransform = child as RectTransform;
                var text = child.GetComponent<TMP_Text>();
                if (rectTransform == null || text == null)
                {
                    continue;
                }

                text.raycastTarget = true;
                ConfigureNoWrap(text);
                var button = EnsureButton(child);
                var view = new WordView
                {
                    RectTransform = rectTransform,
                    Text = text,
                    Button = button,
                    BaseFontSize = text.fontSize
                };
                _wordViews.Add(view);
            }

            // Sorting by descending anchored Y makes slot 0 the topmost child, whatever the
            // hierarchy order.
            _wordViews.Sort((left, right) => right.RectTransform.anchoredPosition.y.CompareTo(left.RectTransform.anchoredPosition.y));

            for (var i = 0; i < _wordViews.Count; i++)
            {
                // Copying i gives each closure its own slot number. A for-loop variable is shared
                // across iterations in C#, so without the copy every listener would see the final
                // count.
                var capturedSlotIndex = i;
                if (_wordViews[i].Button != null)
                {
                    // Clearing the listeners first keeps a repeated Initialize from stacking
                    // duplicate click handlers on the same Button.
                    _wordViews[i].Button.onClick.RemoveAllListeners();
                    _wordViews[i].Button.onClick.AddListener(() => HandleWordClicked(capturedSlotIndex));
                }
            }
        }

        private void HandleWordClicked(int slotIndex)
        {
            if (!TryAcceptInteraction())
            {
                return;
            }

            // A slot maps to an entry by its offset from the first visible entry. For example,
            // slot 2 with first visible entry 7 selects entry 9.
            var entryIndex = _firstVisibleIndex + slotIndex;
            if (entryIndex < 0 || entryIndex >= _entries.Count)
            {
                return;
            }
            if (entryIndex != _selectedIndex)
            {
                FinalMenuSE.PlayCursorMove();
            }
            SelectIndex(entryIndex);
        }

        /// <summary>
        /// Ignores out-of-range indices. Otherwise it scrolls only as far as needed to show the new
        /// selection, snaps the fractional position to the new first index so the thumb matches,
        /// and redraws.
        /// </summary>
        private void SelectIndex(int index)
        {
            if (index < 0 || index >= _entries.Count)
            {
                return;
            }
            _selectedIndex = index;
            EnsureSelectedVisible();
            SyncScrollPositionToFirstVisible();
            RefreshView();
        }

        private void SetFirstVisibleIndex(int index)
        {
            var next = Mathf.Clamp(index, 0, GetMaxFirstVisibleIndex());
            if (next == _firstVisibleIndex)
            {
                _scrollPosition = next;
                RefreshScrollBar();
                return;
            }
            _firstVisibleIndex = next;
            _scrollPosition = next;
            RefreshView();
        }

        /// <summary>
        /// Clamps the position to 0..max and rounds it to choose the first visible entry: 2.4 shows
        /// entry 2 first and 2.6 shows entry 3. If only the fractional part moved, only the thumb
        /// is redrawn; a new first entry redraws every slot and the details.
        /// </summary>
        private void SetScrollPosition(float position)
        {
            var nextPosition = Mathf.Clamp(position, 0f, GetMaxFirstVisibleIndex());
            var nextFirstVisibleIndex = Mathf.RoundToInt(nextPosition);
            if (Mathf.Approximately(nextPosition, _scrollPosition) && nextFirstVisibleIndex == _firstVisibleIndex)
            {
                return;
            }

            _scrollPosition = nextPosition;
            if (nextFirstVisibleIndex == _firstVisibleIndex)
            {
                RefreshScrollBar();
                return;
            }

            _firstVisibleIndex = nextFirstVisibleIndex;
            RefreshView();
        }

        public void SetFirstVisibleFromScrollNormalized(float normalized)
        {
            if (!TryAcceptInteraction())
            {
                return;
            }

            // For example, normalized 0.4 with 20 entries and 5 slots gives max 15 and position 6.
            var max = GetMaxFirstVisibleIndex();
            // When there are no more entries than slots, there is nothing to scroll, so the
            // position stays at 0.
            if (max <= 0)
            {
                SetScrollPosition(0f);
                return;
            }
            SetScrollPosition(Mathf.Clamp01(normalized) * max);
        }

        public void ScrollWordsByWheel(float scrollDelta)
        {
            if (!TryAcceptInteraction())
            {
                return;
            }

            // This check comes after TryAcceptInteraction, so a zero delta still uses up this
            // frame's interaction.
            if (Mathf.Approximately(scrollDelta, 0f))
            {
                return;
            }

            // Mouse wheel uses the same direction as dragging the dictionary thumb.
            var direction = scrollDelta > 0f ? -1f : 1f;
            // Each event moves the position by WheelScrollStep, and SetScrollPosition clamps the
            // result at both ends.
            SetScrollPosition(_scrollPosition + direction * WheelScrollStep);
        }

        /// <summary>
        /// Accepts at most one input per frame across all callers, so when a slot click and a wheel
        /// event arrive in the same frame, only the first takes effect. The frame is recorded even
        /// if the caller then returns early.
        /// </summary>
        private bool TryAcceptInteraction()
        {
            if (_lastInteractionFrame == Time.frameCount)
            {
                return false;
            }

            _lastInteractionFrame = Time.frameCount;
            return true;
        }

        private void ClampSelection()
        {
            // Using Max(0, ...) keeps the upper bound from going negative when there are no
            // entries, so the selection becomes 0.
            _selectedIndex = Mathf.Clamp(_selectedIndex, 0, Mathf.Max(0, _entries.Count - 1));
            _firstVisibleIndex = Mathf.Clamp(_firstVisibleIndex, 0, GetMaxFirstVisibleIndex());
            SyncScrollPositionToFirstVisible();
        }

        private bool IsSelectedVisible()
        {
            if (_entries.Count == 0 || _wordViews.Count == 0)
            {
                return false;
            }

            var firstVisible = _firstVisibleIndex;
            // The window ends at the last slot or the last entry, whichever comes first. For
            // example, 12 entries, 5 slots and first entry 10 give a window of 10..11.
            var lastVisible = Mathf.Min(_entries.Count - 1, _firstVisibleIndex + _wordViews.Count - 1);
            return _selectedIndex >= firstVisible && _selectedIndex <= lastVisible;
        }

        private int GetNearestVisibleIndex()
        {
            if (_entries.Count == 0)
            {
                return 0;
            }

            var firstVisible = _firstVisibleIndex;
            // Max(0, ...) keeps the range from inverting when there are no slots; the range then
            // collapses to the first visible index.
            var lastVisible = Mathf.Min(_entries.Count - 1, _firstVisibleIndex + Mathf.Max(0, _wordViews.Count - 1));
            return Mathf.Clamp(_selectedIndex, firstVisible, lastVisible);
        }

        private void EnsureSelectedVisible()
        {
            if (_wordViews.Count == 0)
            {
                return;
            }

            // Scrolls by the least amount. A selection above the window becomes the first row, and
            // one below it becomes the last row: with 5 slots and first entry 0, selecting 7 sets
            // the first entry to 3.
            if (_selectedIndex < _firstVisibleIndex)
            {
                _firstVisibleIndex = _selectedIndex;
            }
            else if (_selectedIndex >= _firstVisibleIndex + _wordViews.Count)
            {
                _firstVisibleIndex = _selectedIndex - _wordViews.Count + 1;
            }

            _firstVisibleIndex = Mathf.Clamp(_firstVisibleIndex, 0, GetMaxFirstVisibleIndex());
        }

        private void SyncScrollPositionToFirstVisible()
        {
            _scrollPosition = Mathf.Clamp(_firstVisibleIndex, 0f, GetMaxFirstVisibleIndex());
        }

        private int GetMaxFirstVisibleIndex()
        {
            // The highest first index that still fills every slot. For example, 12 entries and 5
            // slots give 7, and fewer entries than slots give 0.
            return Mathf.Max(0, _entries.Count - _wordViews.Count);
        }

        private void RefreshView()
        {
            // Slots past the last entry are hidden, so the list ends short instead of wrapping
            // around. Slot labels show only the title part after SplitLegacyDisplayName.
            for (var i = 0; i < _wordViews.Count; i++)
            {
                var entryIndex = _firstVisibleIndex + i;
                var hasEntry = entryIndex >= 0 && entryIndex < _entries.Count;
                var view = _wordViews[i];
                view.RectTransform.gameObject.SetActive(hasEntry);
                if (hasEntry)
                {
                    SetFittedText(view.Text, view.BaseFontSize, BuildTitleOnly(_entries[entryIndex]));
                }
            }

            RefreshSelected();
            RefreshSelectedDetails();
            RefreshScrollBar();
        }

        private void RefreshSelected()
        {
            if (_selected == null)
            {
                return;
            }

            if (_entries.Count == 0 || _wordViews.Count == 0)
            {
                _selected.gameObject.SetActive(false);
                return;
            }

            // The highlight is hidden when the selection is scrolled out of the window. Otherwise
            // it takes the anchored position of the slot that shows the selection.
            var visibleSlot = _selectedIndex - _firstVisibleIndex;
            if (visibleSlot < 0 || visibleSlot >= _wordViews.Count)
            {
                _selected.gameObject.SetActive(false);
                return;
            }

            _selected.gameObject.SetActive(true);
            _selected.anchoredPosition = _wordViews[visibleSlot].RectTransform.anchoredPosition;
        }

        private void RefreshSelectedDetails()
        {
            // An empty list or an out-of-range selection clears the title, reading and
            // description.
            if (_entries.Count == 0 || _selectedIndex < 0 || _selectedIndex >= _entries.Count)
            {
                if (_titleText != null) _titleText.text = string.Empty;
                if (_titleRubyText != null) _titleRubyText.text = string.Empty;
                if (_sentenceText != null) _sentenceText.text = string.Empty;
                return;
            }

            var entry = _entries[_selectedIndex];
            RefreshTitleDetails(entry);

            if (_sentenceText != null)
            {
                _sentenceText.text = FormatDictionarySentence(entry.Description);
            }
        }

        private void RefreshTitleDetails(UserScriptManager.FileDictionaryEntry entry)
        {
            // Without a title text, nothing is updated here, including the reading.
            if (_titleText == null)
            {
                return;
            }

            var titleValue = BuildTitleOnly(entry);
            var rubyValue = BuildRubyOnly(entry);

            SetFittedText(_titleText, _titleBaseFontSize, titleValue);
            if (_titleRubyText == null)
            {
                return;
            }
            // A blank reading hides its object and clears its text, so a previous entry's reading
            // never lingers.
            _titleRubyText.gameObject.SetActive(!string.IsNullOrWhiteSpace(rubyValue));
            if (string.IsNullOrWhiteSpace(rubyValue))
            {
                _titleRubyText.text = string.Empty;
                return;
            }

            SetFittedText(_titleRubyText, _titleRubyBaseFontSize, rubyValue);
        }

        /// <summary>
        /// Resets to the base size before measuring, so each call fits from scratch instead of
        /// shrinking an already shrunk size. The width is scaled proportionally with a floor. For
        /// example, base size 40, rect width 200 (usable 188) and preferred width 376 give 20, but
        /// the 0.55 floor of 22 wins.
        /// </summary>
        private void SetFittedText(TMP_Text text, float baseFontSize, string value)
        {
            if (text == null)
            {
                return;
            }

            ConfigureNoWrap(text);
            text.fontSize = baseFontSize > 0f ? baseFontSize : text.fontSize;
            text.text = value ?? string.Empty;

            var rectTransform = text.rectTransform;
            var availableWidth = rectTransform != null ? rectTransform.rect.width * FitWidthPaddingRatio : 0f;
            // A rect with no width yet, or empty text, skips fitting and keeps the base size.
            if (availableWidth <= 0f || string.IsNullOrEmpty(text.text))
            {
                return;
            }

            // Infinite bounds measure the text as one unwrapped line.
            var preferredSize = text.GetPreferredValues(text.text, float.PositiveInfinity, float.PositiveInfinity);
            if (preferredSize.x <= availableWidth)
            {
                return;
            }

            var minFontSize = text.fontSize * MinimumFitFontScale;
            text.fontSize = Mathf.Max(minFontSize, text.fontSize * availableWidth / preferredSize.x);
        }

        private void ConfigureNoWrap(TMP_Text text)
        {
            if (text == null)
            {
                return;
            }

            text.textWrappingMode = TextWrappingModes.NoWrap;
        }

        /// <summary>
        /// Wraps the description by hand with explicit newlines, using the sentence text's own
        /// measurements. If the rect has no width, the raw text is passed to
        /// MainTextController.PreventLeadingJapanesePunctuation instead.
        /// </summary>
        private string FormatDictionarySentence(string value)
        {
            if (_sentenceText == null || string.IsNullOrEmpty(value))
            {
                return value ?? string.Empty;
            }

            var rectTransform = _sentenceText.rectTransform;
            var availableWidth = rectTransform != null ? rectTransform.rect.width * FitWidthPaddingRatio : 0f;
            if (availableWidth <= 0f)
            {
                return MainTextController.PreventLeadingJapanesePunctuation(value);
            }

            var lines = BuildDictionarySentenceLines(value, availableWidth);

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Wraps greedily one character at a time, measuring each candidate line. A character
        /// always joins an empty line, and Japanese commas and full stops always join the current
        /// line even past the width, so a wrap never starts a line with them. Existing newlines are
        /// kept and carriage returns dropped.
        /// </summary>
        private List<string> BuildDictionarySentenceLines(string value, float availableWidth)
        {
            var lines = new List<string>();
            var current = string.Empty;
            for (var i = 0; i < value.Length; i++)
            {
                var ch = value[i];
                if (ch == '\r')
                {
                    continue;
                }
                if (ch == '\n')
                {
                    lines.Add(current);
                    current = string.Empty;
                    continue;
                }

                var candidate = current + ch;
                if (string.IsNullOrEmpty(current) || IsJapaneseSentencePunctuation(ch) ||
                    FitsDictionarySentenceLine(candidate, availableWidth))
                {
                    current = candidate;
                    continue;
                }

                lines.Add(current);
                current = ch.ToString();
            }

            // Keeps the last partial line. A text ending in a newline gets no extra empty line,
            // and a text of only carriage returns still yields one empty line.
            if (!string.IsNullOrEmpty(current) || lines.Count == 0)
            {
                lines.Add(current);
            }
            return lines;
        }

        private bool FitsDictionarySentenceLine(string value, float availableWidth)
        {
            if (_sentenceText == null)
            {
                return true;
            }
            return _sentenceText.GetPreferredValues(value, float.PositiveInfinity, float.PositiveInfinity).x
                <= availableWidth;
        }

        private static bool IsJapaneseSentencePunctuation(char value)
        {
            return value == '、' || value == '。';
        }

        /// <summary>
        /// Only the frame and the thumb accept press and drag. SecondLayer, words and every slot
        /// get wheel-only handlers, so the wheel also works over the slots. The frame and thumb
        /// images are made raycast targets so that they receive pointer events.
        /// </summary>
        private void InitializeScrollBar(Transform secondLayer, Transform words)
        {
            if (_scrollFrame == null || _scrollSlider == null)
            {
                return;
            }

            var frameImage = _scrollFrame.GetComponent<Image>();
            if (frameImage != null)
            {
                frameImage.raycastTarget = true;
            }

            var sliderImage = _scrollSlider.GetComponent<Image>();
            if (sliderImage != null)
            {
                sliderImage.raycastTarget = true;
            }

            AddScrollHandler(_scrollFrame.gameObject, true);
            AddScrollHandler(_scrollSlider.gameObject, true);
            AddScrollHandler(secondLayer != null ? secondLayer.gameObject : null, false);
            AddScrollHandler(words != null ? words.gameObject : null, false);

            for (var i = 0; i < _wordViews.Count; i++)
            {
                AddScrollHandler(_wordViews[i].RectTransform != null ? _wordViews[i].RectTransform.gameObject : null, false);
            }
        }

        /// <summary>
        /// Reuses an existing handler on the object, so repeated setup does not stack components,
        /// and each call points that handler at this controller.
        /// </summary>
        private void AddScrollHandler(GameObject target, bool allowPointerDrag)
        {
            if (target == null)
            {
                return;
            }

            var handler = target.GetComponent<DictionaryScrollBarHandler>();
            if (handler == null)
            {
                handler = target.AddComponent<DictionaryScrollBarHandler>();
            }
            handler.Initialize(this, _scrollFrame, _scrollSlider, allowPointerDrag);
        }

        private void RefreshScrollBar()
        {
            if (_scrollFrame == null || _scrollSlider == null)
            {
                return;
            }

            var max = GetMaxFirstVisibleIndex();
            // The thumb follows the fractional position, so wheel steps move it between entries.
            // For example, position 3.75 out of max 15 places it a quarter of the way down the
            // track.
            var normalized = max > 0 ? _scrollPosition / max : 0f;
            _scrollSlider.anchoredPosition = GetScrollSliderPosition(normalized);
        }

        private Vector2 GetScrollSliderPosition(float normalized)
        {
            if (_scrollFrame == null || _scrollSlider == null)
            {
                return Vector2.zero;
            }

            // Top is where the thumb's upper edge meets the frame's upper edge, and bottom is
            // where the lower edges meet, with both pivots applied. For example, frame y 0, height
            // 400, thumb height 40 and both pivots 0.5 give top 180 and bottom -180, so normalized
            // 0.25 gives 90.
            var top = _scrollFrame.anchoredPosition.y + _scrollFrame.rect.height * (1f - _scrollFrame.pivot.y) - _scrollSlider.rect.height * (1f - _scrollSlider.pivot.y);
            var bottom = _scrollFrame.anchoredPosition.y - _scrollFrame.rect.height * _scrollFrame.pivot.y + _scrollSlider.rect.height * _scrollSlider.pivot.y;
            var y = Mathf.Lerp(top, bottom, Mathf.Clamp01(normalized));
            return new Vector2(_scrollSlider.anchoredPosition.x, y);
        }

        public float GetScrollNormalizedFromPointer(PointerEventData eventData)
        {
            if (_scrollFrame == null || _scrollSlider == null || eventData == null)
            {
                return 0f;
            }

            // Uses the press camera when there is one, otherwise the enter camera, to convert the
            // pointer into the frame's local space.
            Camera camera = eventData.pressEventCamera != null ? eventData.pressEventCamera : eventData.enterEventCamera;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_scrollFrame, eventData.position, camera, out var localPoint))
            {
                return 0f;
            }

            // The top maps to 0 and the bottom to 1, mirroring GetScrollSliderPosition.
            // InverseLerp clamps points beyond either end to 0 or 1.
            var top = _scrollFrame.rect.yMax - _scrollSlider.rect.height * (1f - _scrollSlider.pivot.y);
            var bottom = _scrollFrame.rect.yMin + _scrollSlider.rect.height * _scrollSlider.pivot.y;
            // A thumb as tall as the track leaves no travel, so the top is reported.
            if (Mathf.Approximately(top, bottom))
            {
                return 0f;
            }
            return Mathf.InverseLerp(top, bottom, localPoint.y);
        }

        /// <summary>
        /// Gives the text an outline and an underlay shadow, with values read from FinalMenuConfig
        /// using the shown defaults. If the text has no material instance, one is copied from the
        /// shared material and assigned, so the shared material itself is not changed.
        /// </summary>
        private void ApplyDictionaryTextEffect(TMP_Text text)
        {
            if (text == null)
            {
                return;
            }

            var material = text.fontMaterial;
            if (material == null && text.fontSharedMaterial != null)
            {
                material = new Material(text.fontSharedMaterial);
                text.fontMaterial = material;
            }
            if (material == null)
            {
                return;
            }

            material.SetColor(
                ShaderUtilities.ID_OutlineColor,
                FinalMenuConfig.GetColor("dictionary.text.outlineColor", new Color(1f, 0.84f, 0.24f, 0.28f)));
            material.SetFloat(
                ShaderUtilities.ID_OutlineWidth,
                FinalMenuConfig.GetFloat("dictionary.text.outlineWidth", 0.035f));
            material.SetColor(
                ShaderUtilities.ID_UnderlayColor,
                FinalMenuConfig.GetColor("dictionary.text.underlayColor", new Color(0.08f, 0.055f, 0.01f, 0.58f)));
            material.SetFloat(
                ShaderUtilities.ID_UnderlayOffsetX,
                FinalMenuConfig.GetFloat("dictionary.text.underlayOffsetX", 0.45f));
            material.SetFloat(
                ShaderUtilities.ID_UnderlayOffsetY,
                FinalMenuConfig.GetFloat("dictionary.text.underlayOffsetY", -0.45f));
            material.SetFloat(
                ShaderUtilities.ID_UnderlayDilate,
                FinalMenuConfig.GetFloat("dictionary.text.underlayDilate", 0.015f));
            material.SetFloat(
                ShaderUtilities.ID_UnderlaySoftness,
                FinalMenuConfig.GetFloat("dictionary.text.underlaySoftness", 0.08f));
            // The underlay settings take effect only once the underlay keyword is enabled on the
            // material.
            material.EnableKeyword(ShaderUtilities.Keyword_Underlay);
        }

        private string BuildTitleOnly(UserScriptManager.FileDictionaryEntry entry)
        {
            if (entry == null)
            {
                return string.Empty;
            }

            // This and BuildRubyOnly run the same split, so the title and reading always come from
            // one consistent parse.
            var title = entry.Name ?? string.Empty;
            var ruby = entry.Ruby ?? string.Empty;
            SplitLegacyDisplayName(ref title, ref ruby);
            return title;
        }

        private string BuildRubyOnly(UserScriptManager.FileDictionaryEntry entry)
        {
            if (entry == null)
            {
                return string.Empty;
            }

            var title = entry.Name ?? string.Empty;
            var ruby = entry.Ruby ?? string.Empty;
            SplitLegacyDisplayName(ref title, ref ruby);
            return ruby;
        }

        /// <summary>
        /// Runs only when no reading is given: a name ending in ')' is split at its last '('. For
        /// example, "AB(cd)" gives title "AB" and reading "cd", and a space before '(' stays on the
        /// end of the title. A '(' at index 0, or no ')' at the end, leaves both values unchanged.
        /// </summary>
        private void SplitLegacyDisplayName(ref string title, ref string ruby)
        {
            if (!string.IsNullOrWhiteSpace(ruby) || string.IsNullOrWhiteSpace(title))
            {
                return;
            }

            var start = title.LastIndexOf('(');
            var end = title.EndsWith(")", StringComparison.Ordinal) ? title.Length - 1 : -1;
            if (start <= 0 || end <= start)
            {
                return;
            }

            ruby = title.Substring(start + 1, end - start - 1);
            title = title.Substring(0, start);
        }

        private Button EnsureButton(Transform target)
        {
            if (target == null)
            {
                return null;
            }

            var button = target.GetComponent<Button>();
            if (button == null)
            {
                // Adds a Button if one is missing, so every slot can carry a click listener.
                button = target.gameObject.AddComponent<Button>();
            }
            return button;
        }

        private TMP_Text FindText(string objectName)
        {
            // A depth-first search starting at this object itself; names are compared without
            // regard to case and the first match wins.
            var target = FindChildRecursive(transform, objectName);
            return target != null ? target.GetComponent<TMP_Text>() : null;
        }

        private TMP_Text FindDictionaryTitleText()
        {
            // Picks the highest-placed active text under the description's parent, or under this
            // object. It skips the description, the reading, and any text named ruby or starting
            // with "word". On equal Y, the first text found is kept.
            var root = _sentenceText != null && _sentenceText.transform.parent != null
                ? _sentenceText.transform.parent
                : transform;
            var texts = root.GetComponentsInChildren<TMP_Text>(true);
            TMP_Text best = null;
            var bestY = float.MinValue;

            for (var i = 0; i < texts.Length; i++)
            {
                var candidate = texts[i];
                if (candidate == null || candidate == _sentenceText || candidate == _titleRubyText || !candidate.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (candidate.name.StartsWith("word", StringComparison.OrdinalIgnoreCase) ||
                    candidate.name.Equals("ruby", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var rectTransform = candidate.rectTransform;
                var y = rectTransform != null ? rectTransform.anchoredPosition.y : 0f;
                if (best == null || y > bestY)
                {
                    best = candidate;
                    bestY = y;
                }
            }

            return best;
        }

        private Transform FindDirectChild(Transform parent, string childName)
        {
            if (parent == null)
            {
                return null;
            }

            // Searches only one level deep, without regard to case, and returns the first match in
            // child order.
            for (var i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                if (child.name.Equals(childName, StringComparison.OrdinalIgnoreCase))
                {
                    return child;
                }
            }
            return null;
        }

        private Transform FindChildRecursive(Transform root, string objectName)
        {
            if (root == null)
            {
                return null;
            }

            // A pre-order depth-first search, so the root itself and the subtrees of earlier
            // siblings win over later ones.
            if (root.name.Equals(objectName, StringComparison.OrdinalIgnoreCase))
            {
                return root;
            }

            for (var i = 0; i < root.childCount; i++)
            {
                var found = FindChildRecursive(root.GetChild(i), objectName);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// One on-screen slot. BaseFontSize is the authored size that fitting restarts from on
        /// every refresh.
        /// </summary>
        private sealed class WordView
        {
            public RectTransform RectTransform;
            public TMP_Text Text;
            public Button Button;
            public float BaseFontSize;
        }
    }
}
