/*
 * Builds and drives a scrollable list of save or load slot rows inside a menu window. Initialize
 * stores the mode and a confirmation callback, then CacheRows clones one template row per slot
 * under a generated content rect, LoadRows fills the rows from SaveFileManager, and SelectIndex
 * highlights one row. Key input, clicks, the mouse wheel and the scroll bar handlers all pass
 * through TryAcceptInteraction, which admits at most one interaction per frame and none while a
 * confirmation or an operation is pending. Submitting a row asks the callback to open a
 * confirmation, and ExecuteConfirmedSelection later performs the save or load. Scrolling shifts
 * the content rect by whole row spacings and moves the slider thumb to match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NovelGame
{
    /// <summary>
    /// セーブ・ロード画面の行表示を制御する。
    /// </summary>
    public class FinalMenuSaveLoadController : MonoBehaviour, IScrollHandler
    {
        /// <summary>
        /// Rows in slot order; a row's Index equals its position in this list, and its slot file
        /// number is Index + 1.
        /// </summary>
        private readonly List<SaveLoadRow> _rows = new List<SaveLoadRow>();
        private readonly Color _emphasisColorForSaveLoad = FinalMenuConfig.GetColor("saveload.description.emphasisColor", new Color(1f, 0.8f, 0.4f));
        /// <summary>
        /// Receives this controller and the row index and returns whether a confirmation was
        /// opened; when null, a submission executes at once.
        /// </summary>
        private Func<FinalMenuSaveLoadController, int, bool> _confirmRequested;
        /// <summary>
        /// Generated "RowsContent" rect that holds the cloned rows; moving its anchored position is
        /// what scrolls the list.
        /// </summary>
        private RectTransform _rowParent;
        private RectTransform _viewport;
        private RectTransform _scrollFrame;
        private RectTransform _scrollSlider;
        private TMP_Text _explainText;
        /// <summary>
        /// Captured in CacheRows before any scrolling, so UpdateScrollSlider always offsets from
        /// the unscrolled thumb position.
        /// </summary>
        private Vector2 _scrollSliderBasePosition;
        private SaveFileManager _saveFileManager;
        private SaveLoadFile[] _saveLoadFiles = Array.Empty<SaveLoadFile>();
        private int _selectedIndex;
        /// <summary>
        /// Index of the first row shown at the top of the viewport.
        /// </summary>
        private int _scrollOffset;
        /// <summary>
        /// Number of rows that fit at once, taken from the template count in CacheRows.
        /// </summary>
        private int _visibleCount = 1;
        /// <summary>
        /// Frame in which the last interaction was accepted; -1 means none yet.
        /// </summary>
        private int _lastInteractionFrame = -1;
        private bool _confirmationPending;
        private bool _operationInProgress;
        /// <summary>
        /// Templates shorter than this are left out of the set used as the clone source and for
        /// spacing.
        /// </summary>
        private float _minimumTemplateHeight = FinalMenuConfig.GetFloat("saveload.row.minimumTemplateHeight", 20f);
        /// <summary>
        /// Replaced in CacheRows by the measured template spacing; used only when no template
        /// layout is found.
        /// </summary>
        private float _rowSpacing = FinalMenuConfig.GetFloat("saveload.row.spacingFallback", 180f);
        private Vector2 _rowParentBasePosition;

        public bool IsSaveMode { get; private set; }
        /// <summary>
        /// Looks the manager up lazily, caches it once found, and retries the search on each access
        /// while it is still null.
        /// </summary>
        private SaveFileManager SaveFileManagerRef
        {
            get
            {
                if (_saveFileManager != null)
                {
                    return _saveFileManager;
                }

                _saveFileManager = FindFirstObjectByType<SaveFileManager>();
                return _saveFileManager;
            }
        }

        /// <summary>
        /// モードを設定して初期化する。
        /// </summary>
        public void Initialize(bool isSaveMode, Func<FinalMenuSaveLoadController, int, bool> confirmRequested)
        {
            // Resets all selection, scroll and busy state so a reopened menu starts fresh at the
            // top.
            IsSaveMode = isSaveMode;
            _confirmRequested = confirmRequested;
            _selectedIndex = 0;
            _scrollOffset = 0;
            _confirmationPending = false;
            _operationInProgress = false;
            _lastInteractionFrame = -1;

            // Must run before UpdateExplainText because the explain text reference is found inside
            // CacheRows.
            CacheRows();
            UpdateExplainText();
            LoadRows();
            // Selecting with ensureVisible resets the scroll so row 0 is in view.
            SelectIndex(0, true);
        }

        /// <summary>
        /// 上下入力で行選択を移動する。
        /// </summary>
        public bool MoveSelectionFromInput(int direction)
        {
            // Returns true only when the selection actually moved; a rejected or unchanged move
            // returns false.
            if (!TryAcceptInteraction())
            {
                return false;
            }

            if (_rows.Count == 0)
            {
                return false;
            }

            // No wrap-around: with 5 rows and row 4 selected, direction +1 gives 5, clamped to 4,
            // which equals the current index, so nothing happens.
            int next = Mathf.Clamp(_selectedIndex + direction, 0, _rows.Count - 1);
            if (next == _selectedIndex)
            {
                return false;
            }

            SelectIndex(next, true);
            return true;
        }

        /// <summary>
        /// 決定入力で選択中の行を処理する。
        /// </summary>
        public bool SubmitSelectionFromInput()
        {
            // Returns true while busy so the caller treats the input as consumed rather than
            // passing it on.
            if (_confirmationPending || _operationInProgress)
            {
                return true;
            }

            if (!TryAcceptInteraction())
            {
                return true;
            }

            return SubmitSelectedRow();
        }

        /// <summary>
        /// Save mode accepts any slot, empty or not; load mode accepts only slots that CanLoad
        /// reports as holding data.
        /// </summary>
        private bool SubmitSelectedRow()
        {
            if (_rows.Count == 0 || _selectedIndex < 0 || _selectedIndex >= _rows.Count)
            {
                return false;
            }

            if (IsSaveMode)
            {
                FinalMenuSE.PlaySubmit();
                return RequestConfirm(_selectedIndex);
            }

            // An empty slot in load mode plays a sound and returns true, consuming the input
            // without opening a confirmation.
            if (!CanLoad(_selectedIndex))
            {
                if (SEManager.Instance != null)
                {
                    SEManager.Instance.PlaySE("A_beep_lab");
                }

                return true;
            }

            FinalMenuSE.PlaySubmit();
            return RequestConfirm(_selectedIndex);
        }

        /// <summary>
        /// ポップアップでの確認後に実処理へ進むための入口。
        /// </summary>
        public bool ExecuteConfirmedSelection(int index)
        {
            // Public entry, so the range and load checks are repeated here rather than relying on
            // the submit path.
            if (_operationInProgress)
            {
                return true;
            }

            if (index < 0 || index >= _rows.Count)
            {
                return false;
            }

            if (IsSaveMode)
            {
                _confirmationPending = false;
                // Set before saving so no other interaction starts while the save runs.
                _operationInProgress = true;
                if (!ExecuteSave(index))
                {
                    _operationInProgress = false;
                    return false;
                }

                // Save mode releases the busy flag one frame later, so input arriving in the same
                // frame cannot start another action.
                StartCoroutine(ReleaseSaveOperationNextFrame());
                return true;
            }

            if (!CanLoad(index))
            {
                if (SEManager.Instance != null)
                {
                    SEManager.Instance.PlaySE("A_beep_lab");
                }

                return true;
            }

            _confirmationPending = false;
            _operationInProgress = true;
            // After a successful load the busy flag stays set; nothing in this class clears it
            // again.
            if (ExecuteLoad(index))
            {
                return true;
            }

            _operationInProgress = false;
            return false;
        }

        /// <summary>
        /// Marks the confirmation pending before invoking the callback and clears it again if no
        /// confirmation opened, so a failed open does not lock input.
        /// </summary>
        private bool RequestConfirm(int index)
        {
            if (_confirmRequested != null)
            {
                _confirmationPending = true;
                bool opened = _confirmRequested(this, index);
                if (!opened)
                {
                    _confirmationPending = false;
                }

                return opened;
            }

            return ExecuteConfirmedSelection(index);
        }

        /// <summary>
        /// Ignored while an operation runs; otherwise stamping the current frame makes
        /// TryAcceptInteraction reject the rest of this frame, so the input that closed the
        /// confirmation does not also act on the list.
        /// </summary>
        public void CancelPendingConfirmation()
        {
            if (_operationInProgress)
            {
                return;
            }

            _confirmationPending = false;
            _lastInteractionFrame = Time.frameCount;
        }

        /// <summary>
        /// マウスホイールで行を1行ずつスクロールする。
        /// </summary>
        public void OnScroll(PointerEventData eventData)
        {
            // The wheel does nothing unless there are more rows than fit in the viewport.
            if (!TryAcceptInteraction() || _rows.Count <= _visibleCount)
            {
                return;
            }

            // Wheel up (positive y) moves toward earlier rows, one row per event whatever the
            // delta size; the selection itself does not change.
            int direction = eventData.scrollDelta.y > 0f ? -1 : 1;
            // Example: 12 rows with 4 visible gives a largest offset of 8, showing rows 8 to 11.
            int maxOffset = Mathf.Max(0, _rows.Count - _visibleCount);
            int nextOffset = Mathf.Clamp(_scrollOffset + direction, 0, maxOffset);
            if (nextOffset == _scrollOffset)
            {
                return;
            }

            _scrollOffset = nextOffset;
            FinalMenuSE.PlayCursorMove();
            ApplyScrollOffset();
        }

        /// <summary>
        /// Rebuilds the row clones from the template rows found under this object and lays out
        /// viewport, mask and scroll bar around them.
        /// </summary>
        private void CacheRows()
        {
            if (_rowParent != null)
            {
                // Removes clones from an earlier call, walking backwards so child indices stay
                // valid while detaching; detaching first takes them out of the hierarchy at once,
                // since Destroy is deferred.
                for (int i = _rowParent.childCount - 1; i >= 0; i--)
                {
                    Transform child = _rowParent.GetChild(i);
                    if (child.name.StartsWith("SaveFilebackground", StringComparison.OrdinalIgnoreCase))
                    {
                        child.SetParent(null, false);
                        Destroy(child.gameObject);
                    }
                }
            }

            _rows.Clear();

            // Includes inactive objects, so templates hidden by an earlier call are found again.
            RectTransform[] allRects = GetComponentsInChildren<RectTransform>(true);
            RectTransform window = FindChildRecursive(transform, "Window") as RectTransform;
            // Templates are direct children of "Window" when it exists, sorted from top to bottom
            // by their anchored y.
            List<RectTransform> templates = allRects
                .Where(rect => rect != null
                               && rect.name.StartsWith("SaveFilebackground", StringComparison.OrdinalIgnoreCase)
                               && (window == null || rect.parent == window))
                .OrderByDescending(rect => rect.anchoredPosition.y)
                .ToList();

            List<RectTransform> visibleTemplates = templates
                .Where(rect => rect.rect.height >= _minimumTemplateHeight)
                .ToList();
            if (visibleTemplates.Count == 0)
            {
                Debug.LogWarning("[FinalMenuSaveLoadController] SaveFilebackground template was not found.");
                return;
            }

            // Without a "Window" object the first usable template's parent serves as the viewport.
            _viewport = window != null ? window : visibleTemplates[0].parent as RectTransform;
            _rowParent = CreateRowParent(_viewport);
            _rowParentBasePosition = _rowParent != null ? _rowParent.anchoredPosition : Vector2.zero;
            _explainText = FindChildRecursive(transform, "explaintext")?.GetComponent<TMP_Text>();
            BringExplainTextToFront();
            if (visibleTemplates.Count >= 2)
            {
                // Spacing is the y gap between the two top usable templates; y values 0 and -180
                // give 180.
                _rowSpacing = Mathf.Abs(visibleTemplates[0].anchoredPosition.y - visibleTemplates[1].anchoredPosition.y);
            }
            else
            {
                _rowSpacing = Mathf.Max(visibleTemplates[0].rect.height, 1f);
            }

            // Counts all templates, including ones too short to clone, as visible slots.
            _visibleCount = Mathf.Max(1, templates.Count);
            // The mask clips rows that scroll outside the viewport.
            if (_viewport != null && _viewport.GetComponent<RectMask2D>() == null)
            {
                _viewport.gameObject.AddComponent<RectMask2D>();
            }

            _scrollFrame = FindChildRecursive(transform, "Scroll_frame") as RectTransform;
            _scrollSlider = FindChildRecursive(transform, "Scroll_Slider") as RectTransform;
            _scrollSliderBasePosition = _scrollSlider != null ? _scrollSlider.anchoredPosition : Vector2.zero;
            InitializeScrollHandlers();
            BringScrollBarToFront();

            _saveLoadFiles = SaveFileManagerRef != null ? SaveFileManagerRef.GetSaveLoadFiles() : Array.Empty<SaveLoadFile>();
            // Never fewer rows than templates, so empty slots keep the layout filled; 3 templates
            // and 10 files give 10 rows.
            int rowCount = Mathf.Max(_saveLoadFiles.Length, templates.Count);
            RectTransform template = visibleTemplates[0];
            for (int i = 0; i < rowCount; i++)
            {
                RectTransform row = Instantiate(template, _rowParent);
                row.name = $"SaveFilebackground ({i + 1})";
                row.SetSiblingIndex(i);
                // Rows past the last template are extrapolated below the first one: with first y 0
                // and spacing 180, row 5 lands at y -900.
                Vector2 pos = i < templates.Count
                    ? templates[i].anchoredPosition
                    : new Vector2(templates[0].anchoredPosition.x, templates[0].anchoredPosition.y - _rowSpacing * i);
                row.anchoredPosition = pos;
                row.gameObject.SetActive(true);

                SaveLoadRow saveLoadRow = new SaveLoadRow(row, i);
                // The lambda captures this row, so a click reports that row's own index.
                saveLoadRow.Initialize(() => HandleRowClicked(saveLoadRow.Index));
                _rows.Add(saveLoadRow);
            }

            for (int i = 0; i < templates.Count; i++)
            {
                // Templates are hidden, not destroyed, so they stay available as the clone source
                // for the next call.
                templates[i].gameObject.SetActive(false);
            }

            if (_rowParent != null)
            {
                _rowParent.sizeDelta = _viewport != null ? _viewport.sizeDelta : _rowParent.sizeDelta;
            }

            // Repeated after the rows are added so the text and scroll bar draw above them; the
            // current offset is then applied.
            BringExplainTextToFront();
            BringScrollBarToFront();
            ApplyScrollOffset();
        }

        private void UpdateExplainText()
        {
            if (_explainText == null)
            {
                return;
            }

            // The mode decides which configured instruction text is shown, with a built-in default
            // for each.
            _explainText.text = IsSaveMode
                ? FinalMenuConfig.GetString("saveload.explain.save", "セーブするファイルを選択してください。")
                : FinalMenuConfig.GetString("saveload.explain.load", "ロードするファイルを選択してください。");
        }

        /// <summary>
        /// Moves the explain text's container, when it is not this object, to the end of its
        /// siblings, then the text within it, so both draw over the rows.
        /// </summary>
        private void BringExplainTextToFront()
        {
            if (_explainText == null)
            {
                return;
            }

            Transform target = _explainText.transform;
            target = target.parent != null && target.parent != transform ? target.parent : target;
            target.SetAsLastSibling();
            _explainText.transform.SetAsLastSibling();
        }

        private void BringScrollBarToFront()
        {
            if (_scrollFrame != null)
            {
                _scrollFrame.SetAsLastSibling();
            }

            if (_scrollSlider != null)
            {
                _scrollSlider.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Reuses a "RowsContent" object if one exists, otherwise creates it; either way it is
        /// stretched to fill the viewport with no offset, scale or rotation.
        /// </summary>
        private RectTransform CreateRowParent(RectTransform viewport)
        {
            if (viewport == null)
            {
                return null;
            }

            RectTransform existing = FindChildRecursive(viewport, "RowsContent") as RectTransform;
            if (existing == null)
            {
                GameObject go = new GameObject("RowsContent");
                go.transform.SetParent(viewport, false);
                existing = go.AddComponent<RectTransform>();
                // First sibling, so other children of the viewport draw above the rows.
                existing.SetAsFirstSibling();
            }

            existing.anchorMin = Vector2.zero;
            existing.anchorMax = Vector2.one;
            existing.offsetMin = Vector2.zero;
            existing.offsetMax = Vector2.zero;
            existing.localScale = Vector3.one;
            existing.localRotation = Quaternion.identity;
            return existing;
        }

        private void LoadRows()
        {
            // Re-reads the slot list each call, so it also refreshes the display after a save.
            _saveLoadFiles = SaveFileManagerRef != null ? SaveFileManagerRef.GetSaveLoadFiles() : Array.Empty<SaveLoadFile>();

            for (int i = 0; i < _rows.Count; i++)
            {
                // Rows with no matching file get a blank placeholder that still carries file
                // number i + 1.
                SaveLoadFile file = i < _saveLoadFiles.Length ? _saveLoadFiles[i] : new SaveLoadFile("", i + 1, "", "");
                _rows[i].SetData(file, _emphasisColorForSaveLoad);
            }
        }

        /// <summary>
        /// A click on an unselected row only selects it; a click on the row already selected
        /// submits it.
        /// </summary>
        private void HandleRowClicked(int rowIndex)
        {
            if (!TryAcceptInteraction() || rowIndex < 0 || rowIndex >= _rows.Count)
            {
                return;
            }

            if (rowIndex != _selectedIndex)
            {
                SelectIndex(rowIndex, true);
                if (SEManager.Instance != null)
                {
                    SEManager.Instance.PlaySE("A_CursorMove");
                }

                return;
            }

            SubmitSelectedRow();
        }

        private bool TryAcceptInteraction()
        {
            // Accepting stamps the current frame, so any second input in the same frame, from any
            // source, is rejected.
            if (_confirmationPending || _operationInProgress || _lastInteractionFrame == Time.frameCount)
            {
                return false;
            }

            _lastInteractionFrame = Time.frameCount;
            return true;
        }

        private IEnumerator ReleaseSaveOperationNextFrame()
        {
            yield return null;
            _operationInProgress = false;
        }

        /// <summary>
        /// The index is clamped into range; ensureVisible false keeps the current scroll position.
        /// </summary>
        private void SelectIndex(int index, bool ensureVisible)
        {
            if (_rows.Count == 0)
            {
                return;
            }

            _selectedIndex = Mathf.Clamp(index, 0, _rows.Count - 1);
            if (ensureVisible)
            {
                EnsureSelectionVisible();
            }

            for (int i = 0; i < _rows.Count; i++)
            {
                _rows[i].SetSelected(i == _selectedIndex);
            }
        }

        private void EnsureSelectionVisible()
        {
            // Scrolls just enough to show the selection: with 4 visible, offset 0 and row 5
            // selected, the offset becomes 5 - 4 + 1 = 2, showing rows 2 to 5.
            int maxOffset = Mathf.Max(0, _rows.Count - _visibleCount);
            if (_selectedIndex < _scrollOffset)
            {
                _scrollOffset = _selectedIndex;
            }
            else if (_selectedIndex >= _scrollOffset + _visibleCount)
            {
                _scrollOffset = _selectedIndex - _visibleCount + 1;
            }

            _scrollOffset = Mathf.Clamp(_scrollOffset, 0, maxOffset);
            ApplyScrollOffset();
        }

        private void ApplyScrollOffset()
        {
            if (_rowParent == null)
            {
                return;
            }

            // Raising the content by offset times spacing scrolls down the list: offset 2 with
            // spacing 180 moves it up by 360.
            _rowParent.anchoredPosition = _rowParentBasePosition + new Vector2(0f, _scrollOffset * _rowSpacing);
            UpdateScrollSlider();
        }

        private void UpdateScrollSlider()
        {
            if (_scrollFrame == null || _scrollSlider == null)
            {
                return;
            }

            int maxOffset = Mathf.Max(0, _rows.Count - _visibleCount);
            // Offset 0 maps to the top of the track and the largest offset to the bottom.
            float normalized = maxOffset > 0 ? _scrollOffset / (float)maxOffset : 0f;
            // Example: frame height 400, thumb height 100 and offset 4 of 8 move the thumb down by
            // 300 * 0.5 = 150.
            float travel = Mathf.Max(0f, _scrollFrame.rect.height - _scrollSlider.rect.height);
            _scrollSlider.anchoredPosition = _scrollSliderBasePosition + new Vector2(0f, -travel * normalized);
        }

        /// <summary>
        /// Maps a 0 to 1 track position to a whole row offset; with a largest offset of 8, 0.3
        /// gives 2.4, which rounds to 2.
        /// </summary>
        public void SetScrollOffsetFromNormalized(float normalized)
        {
            if (!TryAcceptInteraction())
            {
                return;
            }

            int maxOffset = Mathf.Max(0, _rows.Count - _visibleCount);
            // When everything fits, the list is pinned to offset 0 instead.
            if (maxOffset <= 0)
            {
                _scrollOffset = 0;
                ApplyScrollOffset();
                return;
            }

            int nextOffset = Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(normalized) * maxOffset), 0, maxOffset);
            if (nextOffset == _scrollOffset)
            {
                return;
            }

            _scrollOffset = nextOffset;
            FinalMenuSE.PlayCursorMove();
            ApplyScrollOffset();
        }

        /// <summary>
        /// Converts a pointer position into a 0 to 1 track value, 0 at the top and 1 at the bottom;
        /// any failed lookup yields 0.
        /// </summary>
        public float GetScrollNormalizedFromPointer(PointerEventData eventData)
        {
            if (_scrollFrame == null || _scrollSlider == null || eventData == null)
            {
                return 0f;
            }

            Camera camera = eventData.pressEventCamera != null ? eventData.pressEventCamera : eventData.enterEventCamera;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_scrollFrame, eventData.position, camera, out Vector2 localPoint))
            {
                return 0f;
            }

            // topY and bottomY are the thumb pivot positions when the thumb touches the top or the
            // bottom of the frame, so the pivot height is accounted for.
            float topY = _scrollFrame.rect.yMax - _scrollSlider.rect.height * (1f - _scrollSlider.pivot.y);
            float bottomY = _scrollFrame.rect.yMin + _scrollSlider.rect.height * _scrollSlider.pivot.y;
            if (Mathf.Approximately(topY, bottomY))
            {
                return 0f;
            }

            // InverseLerp clamps, so a pointer beyond either end still gives 0 or 1.
            return Mathf.InverseLerp(topY, bottomY, localPoint.y);
        }

        /// <summary>
        /// Frame and thumb receive raycasts and allow pointer dragging; the viewport handler is set
        /// up with dragging turned off.
        /// </summary>
        private void InitializeScrollHandlers()
        {
            SetScrollRaycastTarget(_scrollFrame);
            SetScrollRaycastTarget(_scrollSlider);

            AddScrollHandler(_scrollFrame != null ? _scrollFrame.gameObject : null, true);
            AddScrollHandler(_scrollSlider != null ? _scrollSlider.gameObject : null, true);
            AddScrollHandler(_viewport != null ? _viewport.gameObject : null, false);
        }

        private void AddScrollHandler(GameObject target, bool allowPointerDrag)
        {
            if (target == null)
            {
                return;
            }

            // Reuses a handler already present, so repeated initialization does not stack
            // components.
            SaveLoadScrollBarHandler handler = target.GetComponent<SaveLoadScrollBarHandler>();
            if (handler == null)
            {
                handler = target.AddComponent<SaveLoadScrollBarHandler>();
            }

            handler.Initialize(this, allowPointerDrag);
        }

        private static void SetScrollRaycastTarget(RectTransform target)
        {
            if (target == null)
            {
                return;
            }

            Graphic graphic = target.GetComponent<Graphic>();
            if (graphic != null)
            {
                graphic.raycastTarget = true;
            }
        }

        private bool CanLoad(int index)
        {
            // A slot is loadable only when a file entry exists at that index and its FilePlayData,
            // the value shown in the timestamp text, is non-empty.
            return index >= 0 && index < _saveLoadFiles.Length && !string.IsNullOrEmpty(_saveLoadFiles[index].FilePlayData);
        }

        /// <summary>
        /// Builds a slot record from the session's chapter name, the latest log line and the local
        /// time, registers it under the slot's file number, writes the matching file, then
        /// refreshes the rows.
        /// </summary>
        private bool ExecuteSave(int index)
        {
            if (SEManager.Instance != null)
            {
                SEManager.Instance.PlaySE("A_Addition_action");
            }

            SaveFileManager saveFileManager = SaveFileManagerRef;
            GameManager gameManager = FindFirstObjectByType<GameManager>();
            if (saveFileManager == null || index < 0)
            {
                Debug.LogError("[FinalMenuSaveLoadController] SaveFileManager is missing.");
                return false;
            }

            int fileNumber = index + 1;
            string chapterName = CurrentSessionStore.Instance.ChapterName;
            string sentence = gameManager != null && gameManager.mainTextController != null
                ? gameManager.mainTextController.GetLatestLogText()
                : string.Empty;
            // Year/month/day with hours and minutes, in local time.
            string timestamp = DateTime.Now.ToString("yyyy/MM/dd HH:mm");
            SaveLoadFile file = new SaveLoadFile(chapterName, fileNumber, sentence, timestamp);
            saveFileManager.SetSaveLoadFile(fileNumber, file);
            // File names follow "SaveFile_" plus the file number, the same pattern ExecuteLoad
            // reads.
            saveFileManager.SaveGame($"SaveFile_{fileNumber}.es3");

            LoadRows();
            // Keeps the saved row selected without changing the scroll position.
            SelectIndex(index, false);
            return true;
        }

        private bool ExecuteLoad(int index)
        {
            if (SEManager.Instance != null)
            {
                SEManager.Instance.PlaySE("A_Addition_action");
            }

            SaveFileManager saveFileManager = SaveFileManagerRef;
            if (saveFileManager == null)
            {
                Debug.LogError("[FinalMenuSaveLoadController] SaveFileManager is missing.");
                return false;
            }

            int fileNumber = index + 1;
            // Loads the file whose number matches the row, using the same naming as ExecuteSave.
            saveFileManager.LoadGame($"SaveFile_{fileNumber}.es3", false, false);
            return true;
        }

        /// <summary>
        /// Depth-first search that checks the root itself first and returns the first name match,
        /// ignoring case.
        /// </summary>
        private static Transform FindChildRecursive(Transform root, string objectName)
        {
            if (root == null)
            {
                return null;
            }

            if (root.name.Equals(objectName, StringComparison.OrdinalIgnoreCase))
            {
                return root;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindChildRecursive(root.GetChild(i), objectName);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Wraps one cloned row and holds the text and highlight elements found in it; any text
        /// element not found stays null and is skipped in SetData.
        /// </summary>
        private sealed class SaveLoadRow
        {
            private readonly RectTransform _rectTransform;
            private readonly TMP_Text _fileNumberText;
            private readonly TMP_Text _chapterText;
            private readonly TMP_Text _sentenceText;
            private readonly TMP_Text _timestampText;
            private readonly Image _selectionImage;

            public int Index { get; }

            public SaveLoadRow(RectTransform rectTransform, int index)
            {
                _rectTransform = rectTransform;
                Index = index;
                _fileNumberText = FindText(rectTransform, "filenumber");
                _chapterText = FindText(rectTransform, "chaptername");
                _sentenceText = FindText(rectTransform, "sentence");
                _timestampText = FindText(rectTransform, "timestamp");
                _selectionImage = CreateSelectionImage(rectTransform);
            }

            public void Initialize(Action clicked)
            {
                Button button = _rectTransform.GetComponent<Button>();
                if (button == null)
                {
                    button = _rectTransform.gameObject.AddComponent<Button>();
                }

                // Clears listeners added at runtime so a single click callback is attached to the
                // row's button.
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() => clicked?.Invoke());
            }

            public void SetData(SaveLoadFile saveLoadFile, Color emphasisColor)
            {
                if (_fileNumberText != null)
                {
                    // The configured format receives the file number as {0}.
                    _fileNumberText.text = FinalMenuConfig.GetFormat("saveload.fileNumber.format", "ファイル{0}", saveLoadFile.FileNumber);
                }

                if (_chapterText != null)
                {
                    _chapterText.text = saveLoadFile.FileChapter;
                }

                if (_sentenceText != null)
                {
                    // The description is run through the main text display parser with the
                    // emphasis color before being shown.
                    _sentenceText.text = MainTextController.ParseTextForDisplay(saveLoadFile.FileDescription, emphasisColor, false);
                }

                if (_timestampText != null)
                {
                    _timestampText.text = saveLoadFile.FilePlayData;
                }
            }

            public void SetSelected(bool selected)
            {
                if (_selectionImage != null)
                {
                    _selectionImage.enabled = selected;
                }
            }

            private static TMP_Text FindText(Transform root, string objectName)
            {
                Transform target = FinalMenuSaveLoadController.FindChildRecursive(root, objectName);
                return target != null ? target.GetComponent<TMP_Text>() : null;
            }

            /// <summary>
            /// Reuses an existing "SelectionImage" child, for example one already present in the
            /// template, or creates a new one stretched over the whole row.
            /// </summary>
            private static Image CreateSelectionImage(RectTransform parent)
            {
                Transform existingTransform = FinalMenuSaveLoadController.FindChildRecursive(parent, "SelectionImage");
                if (existingTransform != null)
                {
                    Image existing = existingTransform.GetComponent<Image>();
                    if (existing != null)
                    {
                        return existing;
                    }
                }

                GameObject go = new GameObject("SelectionImage");
                go.transform.SetParent(parent, false);
                RectTransform rect = go.AddComponent<RectTransform>();
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                // First sibling, so the highlight draws behind the row's text.
                rect.SetAsFirstSibling();

                Image image = go.AddComponent<Image>();
                image.color = FinalMenuConfig.GetColor("saveload.selection.color", new Color(1f, 0.95f, 0.35f, 0.35f));
                // Not a raycast target, so clicks still reach the row's button; it starts hidden
                // until SetSelected enables it.
                image.raycastTarget = false;
                image.enabled = false;
                return image;
            }
        }
    }
}
