/*
 * Shows the dialogue log as a scrollable panel, using one of two layouts chosen in Start from the
 * child hierarchy. If a Viewport/Content pair exists, one prefab per recent log entry is created
 * under Content, and a ScrollRect scrolls it while Update applies held navigation input.
 * Otherwise, if a Contents child holds Window rows with NameText and Sentence texts, those rows
 * become hidden templates. One clone per entry is stacked upward from the lowest template, and a
 * pixel offset measured from the newest entry shifts every clone. Update eases that offset toward
 * a target set by navigation, the mouse wheel, slider presses and content drags. Closing plays a
 * sound, tells the display menu to turn the log off, and destroys this object.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine.Events;
using TMP_Ruby;

namespace NovelGame
{
    public class BacklogDisplay : MonoBehaviour , IScrollHandler, IPointerDownHandler, IPointerUpHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Log list taken from the main text controller in Start; both builders read its tail, so
        /// the last element is treated as the newest entry.
        /// </summary>
        List<LogText> backlogLogTextList;
        [SerializeField] GameObject viewportContentsPrefab;
        ScrollRect _scrollRect;
        /// <summary>
        /// Vertical navigation stored by TryHandleNavigation for the ScrollRect layout; Update
        /// scrolls by it every frame until weak input or disabling interaction sets it to zero.
        /// </summary>
        Vector2 _navigationInput;
        RectTransform contentRectTransform;
        RectTransform scrollViewRectTransform;
        CanvasGroup _canvasGroup;
        bool _interactionEnabled;

        [SerializeField] float _scrollSpeed = 0.1f;
        [SerializeField] Color _emphasisColorForBacklog = Color.cyan;
        /// <summary>
        /// Cap on how many of the newest entries get cloned in the row layout; values below 1 act
        /// as 1.
        /// </summary>
        [SerializeField] int _maxFinalBacklogEntries = 200;
        /// <summary>
        /// Rows moved per navigation call in the row layout; values below 1 act as 1.
        /// </summary>
        [SerializeField] int _finalScrollRowsPerInput = 1;
        [SerializeField] float _finalMouseWheelScrollPixels = 36f;
        /// <summary>
        /// SmoothDamp time used while easing toward the target offset, floored at 0.01 seconds.
        /// </summary>
        [SerializeField] float _finalScrollSmoothTime = 0.08f;

        Transform _finalContents;
        /// <summary>
        /// Lowest template row after sorting; every generated row is cloned from its Root.
        /// </summary>
        FinalBacklogRow _finalWindowTemplate;
        RectTransform _finalScrollFrame;
        RectTransform _finalScrollSlider;
        /// <summary>
        /// Template rows found under Contents, sorted from highest anchored Y to lowest; their
        /// count is the number of slots visible at once, and the first and last mark the top and
        /// bottom slots.
        /// </summary>
        readonly List<FinalBacklogRow> _finalBacklogRows = new List<FinalBacklogRow>();
        /// <summary>
        /// Clones in entry order, oldest first; this can be shorter than the entry list when a
        /// clone lacks its text children.
        /// </summary>
        readonly List<FinalBacklogRow> _finalGeneratedRows = new List<FinalBacklogRow>();
        readonly List<LogText> _finalBacklogEntries = new List<LogText>();
        /// <summary>
        /// Current offset in pixels from the newest entry; 0 puts the newest entry in the bottom
        /// slot, and larger values move every row down so that older rows come into view.
        /// </summary>
        float _finalScrollPixelsFromLatest;
        /// <summary>
        /// Offset the easing heads toward; wheel and navigation change only this, and Update moves
        /// the current offset after it.
        /// </summary>
        float _finalTargetScrollPixelsFromLatest;
        float _finalScrollVelocity;
        /// <summary>
        /// Largest allowed offset: spacing times the number of clones beyond the slot count. With
        /// 10 clones, 4 slots and 180 spacing it is 1080, which brings the oldest row from
        /// bottom+1620 down to bottom+540, the top slot.
        /// </summary>
        float _finalMaxScrollPixels;
        float _finalTopVisibleY;
        float _finalBottomVisibleY;
        /// <summary>
        /// Vertical distance between neighbouring rows, used both to stack clones and to turn row
        /// steps into pixels.
        /// </summary>
        float _finalRowSpacing;
        bool _isDraggingFinalSlider;
        bool _isDraggingFinalContents;
        /// <summary>
        /// Pointer position at the previous drag event; each OnDrag scrolls by the Y change since
        /// then.
        /// </summary>
        Vector2 _lastFinalDragPosition;
        bool _usesFinalBacklogLayout;
        /// <summary>
        /// Set when closing starts so that later close requests, cancels and pointer input are
        /// ignored.
        /// </summary>
        bool _isClosing;

        [SerializeField] MainTextController _mainTextController;
        [SerializeField] DisplayMenuBase _displayMenu;

        /// <summary>
        /// Overwrites both serialized references with the ones held by the scene's GameManager, so
        /// inspector values are replaced every time this runs.
        /// </summary>
        void EnsureLegacyReferences(){
            var gameManager = UnityEngine.Object.FindFirstObjectByType<GameManager>();
            _mainTextController = gameManager.mainTextController;
            _displayMenu = gameManager.displayMenu;
        }

        /// <summary>
        /// The error is logged only when neither layout can work: there is no ScrollRect here and
        /// no Contents child.
        /// </summary>
        private void Awake(){
            _scrollRect = GetComponent<ScrollRect>();
            _canvasGroup = GetOrCreateCanvasGroup();

            if(_scrollRect == null && transform.Find("Contents") == null){
                Debug.LogError("BacklogDisplayにScrollRectコンポーネントが見つかりません。");
            }
        }

        /// <summary>
        /// Row easing runs even while interaction is off. ScrollRect scrolling moves by input ×
        /// speed × deltaTime × 3, clamped to 0–1; at input 1, speed 0.1 and 60 fps that is about
        /// 0.005 per frame.
        /// </summary>
        private void Update()
        {
            if (_usesFinalBacklogLayout)
            {
                UpdateFinalSmoothScroll();
            }

            if (_interactionEnabled && _scrollRect != null && _navigationInput.y != 0)
            {
                float scrollAmount = _navigationInput.y * _scrollSpeed * Time.deltaTime * 3;
                _scrollRect.verticalNormalizedPosition = Mathf.Clamp01(_scrollRect.verticalNormalizedPosition + scrollAmount);
            }
        }

        /// <summary>
        /// A Viewport/Content pair is checked first, so it wins over a Contents child when both
        /// exist. Both scroll resets at the end set position 0, the bottom end.
        /// </summary>
        private void Start()
        {
            SetInteractionEnabled(true);
            EnsureLegacyReferences();
            backlogLogTextList = _mainTextController.GetLogTextList();

            Transform backlog = transform;
            Transform viewport = backlog.Find("Viewport");
            Transform contents = viewport != null ? viewport.Find("Content") : null;
            Button closeButton = GetOrCreateCloseButton(backlog);
            if (closeButton != null)
            {
                closeButton.onClick.AddListener(BacklogClose);
            }

            if (viewport != null && contents != null)
            {
                contentRectTransform = contents.GetComponent<RectTransform>();
                // The scroll view rect is taken from the Viewport's parent.
                scrollViewRectTransform = viewport.parent.GetComponent<RectTransform>();

                const int displayCount = GameConstants.BackLog.MAX_LOG_COUNT;
                // Only the newest MAX_LOG_COUNT entries are shown; start is 0 when the log is
                // shorter.
                int start = Mathf.Max(0, backlogLogTextList.Count - displayCount);
                for (int i = start; i < backlogLogTextList.Count; i++)
                {
                    InstanceViewportContents(backlogLogTextList[i].name, backlogLogTextList[i].text, contents);
                }
            }
            else if (TrySetupFinalBacklogLayout(backlog))
            {
                // Entries must be gathered before clones are built from them, and both offsets are
                // reset before positions are computed so the view opens at the newest entry.
                _usesFinalBacklogLayout = true;
                BuildFinalBacklogEntries();
                BuildFinalBacklogWindows();
                _finalScrollPixelsFromLatest = 0f;
                _finalTargetScrollPixelsFromLatest = 0f;
                RefreshFinalBacklogWindowPositions();
            }

            // This lookup and the one in Awake return the same ScrollRect, so both resets reach
            // one component when it exists.
            ScrollRect legacyScrollRect = GetComponent<ScrollRect>();
            if (legacyScrollRect != null)
            {
                legacyScrollRect.verticalNormalizedPosition = 0f;
            }
            if (_scrollRect != null)
            {
                _scrollRect.verticalNormalizedPosition = 0f;
            }
        }

        /// <summary>
        /// The prefab must have the name text as its first child and a ruby text as its second; the
        /// sentence goes through ParseTextForDisplay with the backlog emphasis color.
        /// </summary>
        private void InstanceViewportContents(string nameText, string sentenceText, Transform content)
        {
            GameObject instance = Instantiate(viewportContentsPrefab, content);
            GameObject nameObject = instance.transform.GetChild(0).gameObject;
            GameObject sentenceObject = instance.transform.GetChild(1).gameObject;
            TextMeshProUGUI textName = nameObject.GetComponent<TextMeshProUGUI>();
            TextMeshProRuby textSentence = sentenceObject.GetComponent<TextMeshProRuby>();

            textName.text = nameText;

            // ルビ対応のテキストを設定します
            string rubySentence = MainTextController.ParseTextForDisplay(sentenceText, _emphasisColorForBacklog);
            textSentence.Text = rubySentence;
        }

        /// <summary>
        /// Tries BacklogClose, then ClosedButton, and adds a Button if the object lacks one;
        /// returns null when neither exists, and then Start wires no close handler.
        /// </summary>
        Button GetOrCreateCloseButton(Transform backlog)
        {
            GameObject closeObject = backlog.Find("BacklogClose")?.gameObject;
            if (closeObject == null)
            {
                closeObject = backlog.Find("ClosedButton")?.gameObject;
            }
            if (closeObject == null)
            {
                return null;
            }

            Button closeButton = closeObject.GetComponent<Button>();
            if (closeButton == null)
            {
                closeButton = closeObject.AddComponent<Button>();
            }

            return closeButton;
        }

        /// <summary>
        /// Accepts only direct children whose names start with Window and that hold both a NameText
        /// and a Sentence text; returns true only if at least one qualifies, otherwise Start uses
        /// neither layout.
        /// </summary>
        bool TrySetupFinalBacklogLayout(Transform backlog)
        {
            Transform oldContents = backlog.Find("Contents");
            if (oldContents == null)
            {
                return false;
            }

            _finalContents = oldContents;
            // The mask clips clones that are positioned outside the Contents rect.
            EnsureFinalContentsMask();
            _finalBacklogRows.Clear();

            foreach (Transform child in oldContents)
            {
                if (child.name.StartsWith("Window") == false)
                {
                    continue;
                }

                TextMeshProUGUI nameText = FindTextChild(child, "NameText");
                TextMeshProUGUI sentenceText = FindTextChild(child, "Sentence");
                if (nameText == null || sentenceText == null)
                {
                    continue;
                }

                _finalBacklogRows.Add(new FinalBacklogRow
                {
                    Root = child.gameObject,
                    RectTransform = child as RectTransform,
                    NameText = nameText,
                    SentenceText = sentenceText,
                    BaseY = (child as RectTransform)?.anchoredPosition.y ?? 0f
                });
            }

            // Sorts by anchored Y in descending order, so index 0 is the top slot and the last
            // index is the bottom slot.
            _finalBacklogRows.Sort((left, right) =>
            {
                float leftY = left.RectTransform != null ? left.RectTransform.anchoredPosition.y : 0f;
                float rightY = right.RectTransform != null ? right.RectTransform.anchoredPosition.y : 0f;
                return rightY.CompareTo(leftY);
            });

            _finalScrollFrame = backlog.Find("Scroll_frame") as RectTransform;
            _finalScrollSlider = backlog.Find("Scroll_Slider") as RectTransform;
            // The slider image has to receive pointer hits so that presses on it reach this
            // handler.
            SetupFinalSliderRaycastTarget();

            if (_finalBacklogRows.Count > 0)
            {
                _finalTopVisibleY = _finalBacklogRows[0].BaseY;
                _finalBottomVisibleY = _finalBacklogRows[_finalBacklogRows.Count - 1].BaseY;
                _finalRowSpacing = CalculateFinalRowSpacing();
                _finalWindowTemplate = _finalBacklogRows[_finalBacklogRows.Count - 1];
                foreach (FinalBacklogRow row in _finalBacklogRows)
                {
                    // Templates are hidden so that only generated clones appear.
                    row.Root.SetActive(false);
                }
            }

            Transform titleLine = backlog.Find("TitleLine");
            if (titleLine != null)
            {
                // Made the last sibling so that it draws over the other children of the backlog.
                titleLine.SetAsLastSibling();
            }

            return _finalBacklogRows.Count > 0;
        }

        void SetupFinalSliderRaycastTarget()
        {
            if (_finalScrollSlider == null)
            {
                return;
            }

            Image sliderImage = _finalScrollSlider.GetComponent<Image>();
            if (sliderImage != null)
            {
                sliderImage.raycastTarget = true;
            }
        }

        void EnsureFinalContentsMask()
        {
            if (_finalContents == null)
            {
                return;
            }

            if (_finalContents.GetComponent<RectMask2D>() == null)
            {
                _finalContents.gameObject.AddComponent<RectMask2D>();
            }
        }

        /// <summary>
        /// Uses the gap between the top two templates, e.g. rows at 300 and 120 give 180. With a
        /// single row it uses that row's height, and 180 if the row has no RectTransform.
        /// </summary>
        float CalculateFinalRowSpacing()
        {
            if (_finalBacklogRows.Count >= 2)
            {
                return Mathf.Abs(_finalBacklogRows[0].BaseY - _finalBacklogRows[1].BaseY);
            }

            RectTransform rowRect = _finalBacklogRows[0].RectTransform;
            if (rowRect != null)
            {
                return rowRect.rect.height;
            }

            return 180f;
        }

        /// <summary>
        /// Includes inactive descendants, which matters because templates are deactivated; returns
        /// the first exact name match, or null.
        /// </summary>
        TextMeshProUGUI FindTextChild(Transform parent, string objectName)
        {
            TextMeshProUGUI[] texts = parent.GetComponentsInChildren<TextMeshProUGUI>(true);
            foreach (TextMeshProUGUI text in texts)
            {
                if (text.gameObject.name == objectName)
                {
                    return text;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies the newest entries in log order; with 250 entries and a cap of 200 it takes
        /// indices 50 to 249.
        /// </summary>
        void BuildFinalBacklogEntries()
        {
            _finalBacklogEntries.Clear();

            int maxEntries = Mathf.Max(1, _maxFinalBacklogEntries);
            int start = Mathf.Max(0, backlogLogTextList.Count - maxEntries);
            for (int i = start; i < backlogLogTextList.Count; i++)
            {
                _finalBacklogEntries.Add(backlogLogTextList[i]);
            }
        }

        /// <summary>
        /// Builds one clone of the bottom template per entry, numbered from 001, and fills in the
        /// name and a ruby-expanded sentence wrapped to a fixed line height. It does nothing
        /// without Contents or a template.
        /// </summary>
        void BuildFinalBacklogWindows()
        {
            if (_finalContents == null || _finalWindowTemplate == null)
            {
                return;
            }

            _finalGeneratedRows.Clear();

            for (int i = 0; i < _finalBacklogEntries.Count; i++)
            {
                GameObject instance = Instantiate(_finalWindowTemplate.Root, _finalContents);
                instance.name = $"Window_Log_{i + 1:000}";
                instance.SetActive(true);

                FinalBacklogRow row = CreateFinalBacklogRow(instance.transform);
                if (row == null)
                {
                    // A clone without both text children is destroyed and skipped, so later rows
                    // still get their own entry.
                    Destroy(instance);
                    continue;
                }

                LogText entry = _finalBacklogEntries[i];
                row.NameText.text = entry.name;
                row.SentenceText.text = TMProRubyUtil.WrapWithFixedLineHeight(
                    row.SentenceText,
                    MainTextController.ExpandTextForDisplay(entry.text, _emphasisColorForBacklog));

                // The newest entry sits in the bottom slot and each older one is one spacing
                // higher: with 3 entries, bottom -300 and spacing 180, the rows land at 60, -120
                // and -300.
                int latestToOldestIndex = _finalBacklogEntries.Count - 1 - i;
                row.BaseY = _finalBottomVisibleY + latestToOldestIndex * _finalRowSpacing;
                _finalGeneratedRows.Add(row);
            }

            // Templates are deactivated again so only the clones show.
            foreach (FinalBacklogRow templateRow in _finalBacklogRows)
            {
                templateRow.Root.SetActive(false);
            }
        }

        /// <summary>
        /// Returns null if either text child is missing; the BaseY read here is replaced by the
        /// caller.
        /// </summary>
        FinalBacklogRow CreateFinalBacklogRow(Transform rowTransform)
        {
            TextMeshProUGUI nameText = FindTextChild(rowTransform, "NameText");
            TextMeshProUGUI sentenceText = FindTextChild(rowTransform, "Sentence");
            if (nameText == null || sentenceText == null)
            {
                return null;
            }

            return new FinalBacklogRow
            {
                Root = rowTransform.gameObject,
                RectTransform = rowTransform as RectTransform,
                NameText = nameText,
                SentenceText = sentenceText,
                BaseY = (rowTransform as RectTransform)?.anchoredPosition.y ?? 0f
            };
        }

        /// <summary>
        /// Recomputes the scroll range and clamps both offsets into it, then places each clone at
        /// BaseY minus the current offset, activates it, and moves the slider. With no more clones
        /// than slots the range is 0 and the view stays at the newest entry.
        /// </summary>
        void RefreshFinalBacklogWindowPositions()
        {
            _finalMaxScrollPixels = Mathf.Max(0f, (_finalGeneratedRows.Count - _finalBacklogRows.Count) * _finalRowSpacing);
            _finalTargetScrollPixelsFromLatest = Mathf.Clamp(
                _finalTargetScrollPixelsFromLatest,
                0f,
                _finalMaxScrollPixels);
            _finalScrollPixelsFromLatest = Mathf.Clamp(
                _finalScrollPixelsFromLatest,
                0f,
                _finalMaxScrollPixels);

            float offsetY = -_finalScrollPixelsFromLatest;
            foreach (FinalBacklogRow row in _finalGeneratedRows)
            {
                if (row.RectTransform == null)
                {
                    continue;
                }

                Vector2 position = row.RectTransform.anchoredPosition;
                position.y = row.BaseY + offsetY;
                row.RectTransform.anchoredPosition = position;

                if (!row.Root.activeSelf)
                {
                    row.Root.SetActive(true);
                }
            }

            RefreshFinalScrollSlider();
        }

        /// <summary>
        /// Skipped while dragging, because drags set the offset directly. Within 0.1 pixel it snaps
        /// to the target and refreshes only if the two still differ, so an idle view is not laid
        /// out every frame. Unscaled time keeps easing going when the time scale is 0.
        /// </summary>
        void UpdateFinalSmoothScroll()
        {
            if (_isDraggingFinalSlider || _isDraggingFinalContents)
            {
                return;
            }

            _finalTargetScrollPixelsFromLatest = Mathf.Clamp(
                _finalTargetScrollPixelsFromLatest,
                0f,
                _finalMaxScrollPixels);

            if (Mathf.Abs(_finalScrollPixelsFromLatest - _finalTargetScrollPixelsFromLatest) < 0.1f)
            {
                if (!Mathf.Approximately(_finalScrollPixelsFromLatest, _finalTargetScrollPixelsFromLatest))
                {
                    _finalScrollPixelsFromLatest = _finalTargetScrollPixelsFromLatest;
                    RefreshFinalBacklogWindowPositions();
                }
                return;
            }

            _finalScrollPixelsFromLatest = Mathf.SmoothDamp(
                _finalScrollPixelsFromLatest,
                _finalTargetScrollPixelsFromLatest,
                ref _finalScrollVelocity,
                Mathf.Max(0.01f, _finalScrollSmoothTime),
                float.PositiveInfinity,
                Time.unscaledDeltaTime);
            RefreshFinalBacklogWindowPositions();
        }

        /// <summary>
        /// The slider moves half the height difference above and below the frame's Y. With a frame
        /// of 600 and a slider of 100 it moves 250 each way; offset 0 puts it at the bottom and the
        /// largest offset puts it at the top.
        /// </summary>
        void RefreshFinalScrollSlider()
        {
            if (_finalScrollFrame == null || _finalScrollSlider == null)
            {
                return;
            }

            float travelY = Mathf.Max(0f, (_finalScrollFrame.rect.height - _finalScrollSlider.rect.height) * 0.5f);
            float normalized = _finalMaxScrollPixels > 0f
                ? _finalScrollPixelsFromLatest / _finalMaxScrollPixels
                : 0f;
            Vector2 position = _finalScrollSlider.anchoredPosition;
            position.y = Mathf.Lerp(
                _finalScrollFrame.anchoredPosition.y - travelY,
                _finalScrollFrame.anchoredPosition.y + travelY,
                normalized);
            _finalScrollSlider.anchoredPosition = position;
        }

        /// <summary>
        /// Maps the pointer's Y in frame-local space from -travel..travel to 0..max offset, and
        /// sets the current offset, target and velocity together so the jump is immediate. With no
        /// scroll range it pins to 0; with no slider travel it changes nothing.
        /// </summary>
        void SetFinalScrollOffsetFromSliderPosition(PointerEventData eventData)
        {
            if (!_usesFinalBacklogLayout || _finalScrollFrame == null || _finalScrollSlider == null || eventData == null)
            {
                return;
            }

            if (_finalMaxScrollPixels <= 0f)
            {
                _finalScrollPixelsFromLatest = 0f;
                _finalTargetScrollPixelsFromLatest = 0f;
                RefreshFinalBacklogWindowPositions();
                return;
            }

            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _finalScrollFrame,
                eventData.position,
                eventData.pressEventCamera,
                out Vector2 localPoint);

            float travelY = Mathf.Max(0f, (_finalScrollFrame.rect.height - _finalScrollSlider.rect.height) * 0.5f);
            if (travelY <= 0f)
            {
                return;
            }

            float normalized = Mathf.InverseLerp(-travelY, travelY, localPoint.y);
            _finalScrollPixelsFromLatest = Mathf.Clamp(normalized * _finalMaxScrollPixels, 0f, _finalMaxScrollPixels);
            _finalTargetScrollPixelsFromLatest = _finalScrollPixelsFromLatest;
            _finalScrollVelocity = 0f;
            RefreshFinalBacklogWindowPositions();
        }

        /// <summary>
        /// Converts a row count into pixels; positive values reveal older rows.
        /// </summary>
        void ScrollFinalBacklogRows(int rowDelta)
        {
            if (!_usesFinalBacklogLayout || rowDelta == 0)
            {
                return;
            }

            ScrollFinalBacklogPixels(rowDelta * _finalRowSpacing);
        }

        /// <summary>
        /// Moves only the target, clamped to the range, and ignores steps below 0.01 or steps that
        /// clamp to no change, such as scrolling newer while already at 0.
        /// </summary>
        void ScrollFinalBacklogPixels(float pixelDelta)
        {
            if (!_usesFinalBacklogLayout || Mathf.Abs(pixelDelta) < 0.01f)
            {
                return;
            }

            float nextTarget = Mathf.Clamp(_finalTargetScrollPixelsFromLatest + pixelDelta, 0f, _finalMaxScrollPixels);
            if (Mathf.Approximately(nextTarget, _finalTargetScrollPixelsFromLatest))
            {
                return;
            }

            _finalTargetScrollPixelsFromLatest = nextTarget;

            // While contents are dragged the easing is paused, so the current offset follows the
            // target at once.
            if (_isDraggingFinalContents)
            {
                _finalScrollPixelsFromLatest = _finalTargetScrollPixelsFromLatest;
                _finalScrollVelocity = 0f;
                RefreshFinalBacklogWindowPositions();
            }
        }

        /// <summary>
        /// The guard makes a second trigger from the button or cancel do nothing; interaction is
        /// turned off before the sound, the menu call and the destroy.
        /// </summary>
        void BacklogClose(){
            if (_isClosing)
            {
                return;
            }

            _isClosing = true;
            SetInteractionEnabled(false);
            if (SEManager.Instance != null)
            {
                SEManager.Instance.PlaySE("A_cancel_pocket", 1.0f); // キャンセル時のSE
            }
            
            EnsureLegacyReferences();
            _displayMenu.TurnOffLog();
            Destroy(gameObject);
        }

        CanvasGroup GetOrCreateCanvasGroup()
        {
            CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }
            return canvasGroup;
        }

        /// <summary>
        /// The CanvasGroup is created here if this runs before Awake. Disabling also clears held
        /// navigation so Update stops scrolling.
        /// </summary>
        public void SetInteractionEnabled(bool enabled)
        {
            _interactionEnabled = enabled;

            if (_canvasGroup == null)
            {
                _canvasGroup = GetOrCreateCanvasGroup();
            }

            _canvasGroup.interactable = enabled;
            _canvasGroup.blocksRaycasts = enabled;

            if (!enabled)
            {
                _navigationInput = Vector2.zero;
            }
        }

        /// <summary>
        /// Returns whether the input was consumed. Input weaker than 0.5 clears held input and
        /// returns false. The row layout scrolls one step per call, with positive Y revealing older
        /// rows, while the ScrollRect layout stores the input for Update.
        /// </summary>
        public bool TryHandleNavigation(Vector2 navigationInput)
        {
            if (!_interactionEnabled || _isClosing)
            {
                return false;
            }

            if (Mathf.Abs(navigationInput.y) < 0.5f)
            {
                _navigationInput = Vector2.zero;
                return false;
            }

            if (_usesFinalBacklogLayout)
            {
                int rowDelta = navigationInput.y > 0f ? 1 : -1;
                ScrollFinalBacklogRows(rowDelta * Mathf.Max(1, _finalScrollRowsPerInput));
                return true;
            }

            if (_scrollRect == null)
            {
                return false;
            }

            _navigationInput = navigationInput;
            return true;
        }

        /// <summary>
        /// Submit is never consumed here, so callers handle it themselves.
        /// </summary>
        public bool TryHandleSubmit()
        {
            return false;
        }

        /// <summary>
        /// Closes the backlog and reports the cancel as consumed, unless interaction is off or
        /// closing has already started.
        /// </summary>
        public bool TryHandleCancel()
        {
            if (!_interactionEnabled || _isClosing)
            {
                return false;
            }

            BacklogClose();
            return true;
        }

        /// <summary>
        /// Row layout only; each wheel event moves a fixed number of pixels in the direction of its
        /// sign, whatever its size.
        /// </summary>
        public void OnScroll(PointerEventData eventData)
        {
            if (!_interactionEnabled || _isClosing || !_usesFinalBacklogLayout || eventData == null)
            {
                return;
            }

            if (Mathf.Abs(eventData.scrollDelta.y) < 0.01f)
            {
                return;
            }

            float direction = eventData.scrollDelta.y > 0f ? 1f : -1f;
            ScrollFinalBacklogPixels(direction * _finalMouseWheelScrollPixels);
            eventData.Use();
        }

        /// <summary>
        /// The scroll frame is checked before Contents, so a press where they overlap drives the
        /// slider, which jumps to the pointer right away.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            if (!_interactionEnabled || _isClosing || !_usesFinalBacklogLayout || eventData == null)
            {
                return;
            }

            if (_finalScrollFrame != null && RectTransformUtility.RectangleContainsScreenPoint(_finalScrollFrame, eventData.position, eventData.pressEventCamera))
            {
                _isDraggingFinalSlider = true;
                SetFinalScrollOffsetFromSliderPosition(eventData);
                eventData.Use();
                return;
            }

            if (_finalContents != null && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)_finalContents, eventData.position, eventData.pressEventCamera))
            {
                _isDraggingFinalContents = true;
                _lastFinalDragPosition = eventData.position;
                eventData.Use();
            }
        }

        /// <summary>
        /// Both flags are recomputed from the point where the drag starts, replacing whatever the
        /// press set.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            if (!_interactionEnabled || _isClosing || !_usesFinalBacklogLayout || eventData == null)
            {
                return;
            }

            _isDraggingFinalSlider = _finalScrollFrame != null &&
                                    RectTransformUtility.RectangleContainsScreenPoint(_finalScrollFrame, eventData.position, eventData.pressEventCamera);
            if (_isDraggingFinalSlider)
            {
                SetFinalScrollOffsetFromSliderPosition(eventData);
                eventData.Use();
                return;
            }

            _isDraggingFinalContents = _finalContents != null &&
                                     RectTransformUtility.RectangleContainsScreenPoint((RectTransform)_finalContents, eventData.position, eventData.pressEventCamera);
            if (_isDraggingFinalContents)
            {
                _lastFinalDragPosition = eventData.position;
                eventData.Use();
            }
        }

        /// <summary>
        /// A content drag scrolls by the raw Y change; moving the pointer up 20 pixels raises the
        /// offset by 20, which moves the rows 20 pixels down.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            if (!_interactionEnabled || _isClosing || eventData == null)
            {
                return;
            }

            if (_isDraggingFinalSlider)
            {
                SetFinalScrollOffsetFromSliderPosition(eventData);
                eventData.Use();
                return;
            }

            if (_isDraggingFinalContents)
            {
                Vector2 currentPosition = eventData.position;
                float deltaY = currentPosition.y - _lastFinalDragPosition.y;
                _lastFinalDragPosition = currentPosition;

                ScrollFinalBacklogPixels(deltaY);
                eventData.Use();
            }
        }

        /// <summary>
        /// Clearing both flags lets Update resume easing.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData)
        {
            _isDraggingFinalSlider = false;
            _isDraggingFinalContents = false;
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            // A press released without dragging gets no end-drag event, so the flags are cleared here too.
            _isDraggingFinalSlider = false;
            _isDraggingFinalContents = false;
        }

        /// <summary>
        /// BaseY is the row's Y at offset 0; its shown Y is BaseY minus the current offset.
        /// </summary>
        class FinalBacklogRow
        {
            public GameObject Root;
            public RectTransform RectTransform;
            public TextMeshProUGUI NameText;
            public TextMeshProUGUI SentenceText;
            public float BaseY;
        }

    }
}
