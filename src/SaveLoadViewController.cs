/*
 * Shows a scrollable list of save slots and lets the player save into a slot or load from it,
 * using keys, a pad or mouse clicks. ShowView builds the view from a prefab once, then rebuilds
 * one row per SaveLoadFile from SaveFileManager. Each row gets its own highlight overlay, and the
 * first row starts selected. HandleInput and each row's click listener share the current
 * selection, the save/load mode, a busy flag and the frame of the last handled interaction, so at
 * most one action runs per frame and none runs during a save or load. Saving writes the slot and
 * refreshes its row; loading passes the file to SaveFileManager and closes the menu set by
 * SetDetailedMenuReference.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections; // ★ コルーチンを使用するために必要
using Fungus;
using System.Collections.Generic;

namespace NovelGame
{
    public class SaveLoadViewController : MonoBehaviour
    {
        [Header("UI Prefabs & References")]
        [SerializeField] private GameObject _saveLoadViewPrefab;
        [SerializeField] private GameObject _saveLoadContentPrefab;
        [SerializeField] private Sprite _selectedSprite;
        [SerializeField] private Transform _viewContainer;

        /// <summary>
        /// Created on the first successful ShowView and reused afterwards; HideView only
        /// deactivates it.
        /// </summary>
        private GameObject _saveLoadViewInstance;
        /// <summary>
        /// The Viewport/Content child of the view, which is the parent of one row per save file;
        /// rows are matched to _saveLoadFilesData by their sibling index.
        /// </summary>
        private Transform _saveLoadContentsParent;
        private SaveLoadContent _currentSelectedSaveLoadContent;
        private ScrollRect _scrollRect;
        private TMP_Text _descriptionTextDisplay;
        
        private bool _isSaveMode;
        /// <summary>
        /// Snapshot taken from SaveFileManager on each rebuild; HandleInput and the click listeners
        /// index it by a row's sibling position to check whether that slot holds play data.
        /// </summary>
        private SaveLoadFile[] _saveLoadFilesData;
        private SaveFileManager _saveFileManager;

        // 操作中を表すフラグ
        private bool _operationInProgress = false;

        private const int GRID_COLUMNS = 1;

        /// <summary>
        /// Finds the SaveFileManager in the scene on first use and caches it; while none is found
        /// it stays null and the search repeats on the next access.
        /// </summary>
        private SaveFileManager SaveFileManagerRef
        {
            get
            {
                if (_saveFileManager == null)
                {
                    _saveFileManager = FindFirstObjectByType<SaveFileManager>();
                }
                return _saveFileManager;
            }
        }

        public void SetViewContainer(Transform container)
        {
            _viewContainer = container;
        }

        /// <summary>
        /// Sets the mode and prompt, creates the view on the first call (under parent, or under
        /// this object when parent is null), then rebuilds the rows and scrolls to the top. Returns
        /// the view, or null when the prefab is unset or has no Viewport child. Once the view
        /// exists, the parent argument is ignored.
        /// </summary>
        public GameObject ShowView(bool isSave, TMP_Text descriptionDisplay, Transform parent = null)
        {
            _isSaveMode = isSave;
            // Clearing these lets a reopened view accept input at once, even when a load left the
            // busy flag set.
            _operationInProgress = false; // ★ 状態をリセット
            _lastInteractionFrame = -1;
            _descriptionTextDisplay = descriptionDisplay;
            if (_descriptionTextDisplay != null)
            {
                _descriptionTextDisplay.text = _isSaveMode ? "どのファイルにセーブしますか？" : "どのファイルからロードしますか？";
            }

            if (_saveLoadViewInstance == null && _saveLoadViewPrefab != null)
            {
                if (parent == null)
                {
                    parent = this.transform;
                }
                _saveLoadViewInstance = Instantiate(_saveLoadViewPrefab, parent);
                
                // Expects the prefab hierarchy Viewport/Content and a ScrollRect on the root;
                // without a Viewport the method logs and returns null.
                var viewportTransform = _saveLoadViewInstance.transform.Find("Viewport");
                if (viewportTransform != null)
                {
                    _saveLoadContentsParent = viewportTransform.Find("Content");
                    _scrollRect = _saveLoadViewInstance.GetComponent<ScrollRect>();
                }
                else
                {
                    Debug.LogError("SaveLoadViewPrefabにViewportが見つかりません！");
                    return null;
                }
            }
            else if (_saveLoadViewPrefab == null)
            {
                Debug.LogError("_saveLoadViewPrefabが設定されていません！");
                return null;
            }

            _saveLoadViewInstance.SetActive(true);

            // Rows are rebuilt on every show from the manager's current data.
            LoadAndDisplaySaveFiles();
            if (_scrollRect != null)
            {
                _scrollRect.verticalNormalizedPosition = 1f; // Set initial scroll position to the top
            }
            return _saveLoadViewInstance;
        }

        public void HideView()
        {
            if (_saveLoadViewInstance != null)
            {
                _saveLoadViewInstance.SetActive(false);
            }
        }

        /// <summary>
        /// Moves the selection when navigationInput.y is beyond ±0.5 and otherwise acts on
        /// submitPressed, so vertical movement wins when both arrive together. Input is dropped
        /// while busy, when no row is selected (for example, with an empty file list) and when a
        /// click listener already handled this frame.
        /// </summary>
        public void HandleInput(Vector2 navigationInput, bool submitPressed)
        {
            // 操作中（コルーチン実行中）は、他のインタラクションを無視
            if (_operationInProgress || _currentSelectedSaveLoadContent == null || _saveLoadContentsParent == null)
            {
                return;
            }

            if ((navigationInput.y <= 0.5f && navigationInput.y >= -0.5f) &&
                !submitPressed)
            {
                return;
            }
            // Shares _lastInteractionFrame with the row click listeners, so within one frame only
            // the first of them to run has any effect.
            if (_lastInteractionFrame == Time.frameCount) return;
            _lastInteractionFrame = Time.frameCount;

            if (navigationInput.y > 0.5f)
            {
                MoveSaveLoadSelection(Vector2Int.up);
            }
            else if (navigationInput.y < -0.5f)
            {
                MoveSaveLoadSelection(Vector2Int.down);
            }
            else if (submitPressed)
            {
                if (_isSaveMode)
                {
                    ExecuteSave(_currentSelectedSaveLoadContent);
                }
                else
                {
                    // In load mode, an empty slot (null or empty FilePlayData) plays an error
                    // sound instead of loading; the row's sibling index serves as its position in
                    // _saveLoadFilesData.
                    int index = _currentSelectedSaveLoadContent.transform.GetSiblingIndex();
                    if (index >= 0 && index < _saveLoadFilesData.Length)
                    {
                        if (!string.IsNullOrEmpty(_saveLoadFilesData[index].FilePlayData))
                        {
                            ExecuteLoad(_currentSelectedSaveLoadContent);
                        }
                        else
                        {
                            if (SEManager.Instance != null)
                            {
                                SEManager.Instance.PlaySE("A_beep_lab", 1.0f);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Destroys the old rows, fetches the current files and creates one row per file in array
        /// order, wiring each row's button and selection overlay. An empty array leaves the list
        /// empty with nothing selected, and HandleInput then ignores all input.
        /// </summary>
        private void LoadAndDisplaySaveFiles()
        {
            if (_saveLoadContentsParent == null || SaveFileManagerRef == null)
            {
                Debug.LogError("_saveLoadContentsParentまたはSaveFileManagerがnullです。");
                return;
            }

            foreach (Transform child in _saveLoadContentsParent)
            {
                Destroy(child.gameObject);
            }
            // Cleared first so a reference to a destroyed row cannot remain selected when the new
            // list is empty.
            _currentSelectedSaveLoadContent = null;

            _saveLoadFilesData = SaveFileManagerRef.GetSaveLoadFiles();

            if (_saveLoadFilesData.Length == 0)
            {
                return;
            }

            for (int i = 0; i < _saveLoadFilesData.Length; i++)
            {
                SaveLoadFile fileData = _saveLoadFilesData[i];
                GameObject contentGO = Instantiate(_saveLoadContentPrefab, _saveLoadContentsParent);
                SaveLoadContent contentScript = contentGO.GetComponent<SaveLoadContent>();

                contentScript.SetData(fileData);

                // Each row gets its own overlay, stored on the row so SelectSaveLoadFile can
                // toggle it.
                Image selImage = CreateSelectionImage(contentGO.transform);
                contentScript.selectionImage = selImage;
                
                Button contentButton = contentGO.GetComponent<Button>();
                if (contentButton != null)
                {
                    contentButton.onClick.RemoveAllListeners();
                    // Mouse clicks work in two steps: clicking an unselected row only selects it
                    // and plays a cursor sound, while clicking the already selected row saves, or
                    // loads when the slot has play data. The listener checks the same busy flag
                    // and frame guard as HandleInput.
                    contentButton.onClick.AddListener(() =>
                    {
                        if (_operationInProgress || _lastInteractionFrame == Time.frameCount) return;
                        _lastInteractionFrame = Time.frameCount;

                        if (_currentSelectedSaveLoadContent == contentScript)
                        {
                            if (_isSaveMode)
                            {
                                ExecuteSave(contentScript);
                            }
                            else
                            {
                                int index = contentScript.transform.GetSiblingIndex();
                                if (index >= 0 && index < _saveLoadFilesData.Length)
                                {
                                    if (!string.IsNullOrEmpty(_saveLoadFilesData[index].FilePlayData))
                                    {
                                        ExecuteLoad(contentScript);
                                    }
                                    else
                                    {
                                        if (SEManager.Instance != null)
                                        {
                                            SEManager.Instance.PlaySE("A_beep_lab", 1.0f);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (SEManager.Instance != null)
                            {
                                SEManager.Instance.PlaySE("A_CursorMove", 1.0f);
                            }
                            SelectSaveLoadFile(contentScript);
                        }
                    });
                }

                // The first row becomes the selection; every other row's overlay stays hidden, as
                // CreateSelectionImage already left it.
                if (i == 0)
                {
                    SelectSaveLoadFile(contentScript);
                }
                else
                {
                    selImage.enabled = false;
                }
            }
        }
        
        /// <summary>
        /// Adds a child Image stretched over the row's whole rect with zero offsets, showing
        /// _selectedSprite. It starts disabled, and because it is added after the row's existing
        /// children it draws over them.
        /// </summary>
        private Image CreateSelectionImage(Transform parent)
        {
            GameObject selectionGO = new GameObject("SelectionImage");
            selectionGO.transform.SetParent(parent, false);
            RectTransform rt = selectionGO.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            Image img = selectionGO.AddComponent<Image>();
            img.sprite = _selectedSprite;
            img.enabled = false;
            return img;
        }

        /// <summary>
        /// Hides the old highlight and shows the new one; passing null clears the selection and
        /// highlights nothing.
        /// </summary>
        private void SelectSaveLoadFile(SaveLoadContent selectedContent)
        {
            if (_currentSelectedSaveLoadContent != null && _currentSelectedSaveLoadContent.selectionImage != null)
            {
                _currentSelectedSaveLoadContent.selectionImage.enabled = false;
            }
            _currentSelectedSaveLoadContent = selectedContent;
            if (_currentSelectedSaveLoadContent != null && _currentSelectedSaveLoadContent.selectionImage != null)
            {
                _currentSelectedSaveLoadContent.selectionImage.enabled = true;
            }
        }
        
        /// <summary>
        /// Moves one row up or down with wraparound and plays a cursor sound when the index
        /// changes. It then scrolls just enough to bring the new row fully into view.
        /// </summary>
        private void MoveSaveLoadSelection(Vector2Int direction)
        {
            if (_saveLoadContentsParent == null || _currentSelectedSaveLoadContent == null || _saveLoadFilesData.Length == 0)
            {
                return;
            }

            int currentIndex = _currentSelectedSaveLoadContent.transform.GetSiblingIndex();
            int newIndex = currentIndex;
            int itemCount = _saveLoadContentsParent.childCount;

            if (direction == Vector2Int.up)
            {
                // With 5 rows, up from index 0 gives (0 - 1 + 5) % 5 = 4 and down from 4 gives (4
                // + 1) % 5 = 0. Adding itemCount keeps the left operand non-negative, because C# %
                // keeps the sign of that operand.
                newIndex = (currentIndex - 1 + itemCount) % itemCount;
            }
            else if (direction == Vector2Int.down)
            {
                newIndex = (currentIndex + 1) % itemCount;
            }

            if (newIndex >= 0 && newIndex < itemCount)
            {
                if (currentIndex != newIndex) // Only play sound if selection actually changes
                {
                    if (SEManager.Instance != null)
                    {
                        SEManager.Instance.PlaySE("A_CursorMove", 1.0f);
                    }
                }
                SaveLoadContent newSelectedContent = _saveLoadContentsParent.GetChild(newIndex).GetComponent<SaveLoadContent>();
                if (newSelectedContent != null)
                {
                    SelectSaveLoadFile(newSelectedContent);
                }
            }

            // Positions are measured down from the content's top and converted to ScrollRect's
            // normalized value, where 1 is the top and 0 the bottom. Row height comes from the row
            // prefab, so the math assumes equal-height rows laid out by the VerticalLayoutGroup.
            if (_scrollRect != null && itemCount > 1)
            {
                RectTransform contentRT = _saveLoadContentsParent.GetComponent<RectTransform>();
                RectTransform viewportRT = _scrollRect.viewport;
                
                RectTransform itemPrefabRT = _saveLoadContentPrefab.GetComponent<RectTransform>();
                VerticalLayoutGroup layoutGroup = _saveLoadContentsParent.GetComponent<VerticalLayoutGroup>();

                if (itemPrefabRT == null || layoutGroup == null || contentRT == null || viewportRT == null)
                {
                    Debug.LogWarning("スクロール計算に必要なコンポーネントが見つかりません。");
                    return;
                }

                float itemHeight = itemPrefabRT.rect.height;
                float spacing = layoutGroup.spacing;
                float viewportHeight = viewportRT.rect.height;
                float contentHeight = contentRT.rect.height;

                // When all content fits in the viewport there is nothing to scroll, and this
                // return also keeps scrollableHeight from being zero in the divisions below.
                if (contentHeight <= viewportHeight)
                {
                    return;
                }

                float scrollableHeight = contentHeight - viewportHeight;

                // Example: with content 1000 and viewport 400, 600 is scrollable; at normalized
                // position 1 the view spans 0 to 400.
                float currentViewTop = (1 - _scrollRect.verticalNormalizedPosition) * scrollableHeight;
                float currentViewBottom = currentViewTop + viewportHeight;

                // Continuing the example with row height 100, spacing 10 and top padding 0, index
                // 4 spans 440 to 540, which lies below the view. The new view top becomes 540 -
                // 400 = 140 and the position becomes 1 - 140 / 600 ≈ 0.767, which puts the row's
                // bottom at the viewport's bottom. A row above the view is instead aligned to the
                // viewport's top.
                float itemTop = layoutGroup.padding.top + newIndex * (itemHeight + spacing);
                float itemBottom = itemTop + itemHeight;

                float newNormalizedPosition = _scrollRect.verticalNormalizedPosition;
                bool scrollNeeded = false;

                if (itemBottom > currentViewBottom) // Item is below visible area
                {
                    float newViewTop = itemBottom - viewportHeight;
                    newNormalizedPosition = 1 - (newViewTop / scrollableHeight);
                    scrollNeeded = true;
                }
                else if (itemTop < currentViewTop) // Item is above visible area
                {
                    float newViewTop = itemTop;
                    newNormalizedPosition = 1 - (newViewTop / scrollableHeight);
                    scrollNeeded = true;
                }

                if (scrollNeeded)
                {
                    _scrollRect.verticalNormalizedPosition = Mathf.Clamp01(newNormalizedPosition);
                }
            }
            else if (_scrollRect != null && itemCount > 0) // If only one item, ensure it's at the top
            {
                // With a single row, the list is kept at the top.
                _scrollRect.verticalNormalizedPosition = 1f;
            }
        }
        
        /// <summary>
        /// Builds a SaveLoadFile from the current chapter name, the latest log text and the local
        /// time, then stores it in the manager under the row's file number. It writes the file to
        /// disk and refreshes the row in place, all behind the busy flag.
        /// </summary>
        private void ExecuteSave(SaveLoadContent selectedContent)
        {
            if (_operationInProgress) return;
            _operationInProgress = true;

            if (SEManager.Instance != null)
            {
                SEManager.Instance.PlaySE("A_Addition_action", 1.0f);
            }

            GameManager gameManager = FindFirstObjectByType<GameManager>();
            if (selectedContent == null || gameManager == null || SaveFileManagerRef == null)
            {
                Debug.LogError("セーブ実行に必要なコンポーネントが不足しています。");
                _operationInProgress = false;
                return;
            }

            int fileIndex = selectedContent.GetFileNumber();
            string chapter = CurrentSessionStore.Instance.ChapterName;
            string text = gameManager.mainTextController.GetLatestLogText();
            // Local timestamp to the minute, in year/month/day hour:minute form.
            string time = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm");

            SaveLoadFile saveData = new SaveLoadFile(chapter, fileIndex, text, time);
            SaveFileManagerRef.SetSaveLoadFile(fileIndex, saveData);
            // The file name comes from the slot number, so slot 3 is written to "SaveFile_3.es3";
            // ExecuteLoad reads the same name.
            SaveFileManagerRef.SaveGame("SaveFile_" + fileIndex + ".es3");
            
            selectedContent.SetData(saveData);
            
            // The busy flag is released only on the next frame, so further saves stay blocked for
            // the rest of this frame.
            StartCoroutine(ReleaseSaveOperationNextFrame());
        }

        /// <summary>
        /// Loads the slot's file through SaveFileManager and closes the detailed menu if one was
        /// set. The busy flag stays set until a later ShowView clears it.
        /// </summary>
        private void ExecuteLoad(SaveLoadContent selectedContent)
        {
            if (_operationInProgress) return;
            _operationInProgress = true;

            if (SEManager.Instance != null)
            {
                SEManager.Instance.PlaySE("A_Addition_action", 1.0f);
            }

            if (selectedContent == null || SaveFileManagerRef == null)
            {
                Debug.LogError("ロード実行に必要なコンポーネントが不足しています。");
                _operationInProgress = false;
                return;
            }

            int fileIndex = selectedContent.GetFileNumber();
            // Uses the same "SaveFile_<n>.es3" name that ExecuteSave writes for this slot number.
            SaveFileManagerRef.LoadGame("SaveFile_" + fileIndex + ".es3", false, false);

            if (_detailedMenuReference != null)
            {
                _detailedMenuReference.CloseMenu();
            }
            // この後の遷移は別のコンポーネントが担当するため、フラグをリセットする必要はない
        }
        
        /// <summary>
        /// Waits one frame, then clears the busy flag.
        /// </summary>
        private IEnumerator ReleaseSaveOperationNextFrame()
        {
            yield return null; // 1フレーム待つ
            _operationInProgress = false;
        }

        private IDetailedMenuWindow _detailedMenuReference;
        /// <summary>
        /// The value -1 never equals Time.frameCount, so the frame guard never blocks the first
        /// interaction after ShowView.
        /// </summary>
        private int _lastInteractionFrame = -1;

        public void SetDetailedMenuReference(IDetailedMenuWindow menuRef)
        {
            _detailedMenuReference = menuRef;
        }

        /// <summary>
        /// Uses activeInHierarchy, so this is also false when the view is inactive because one of
        /// its ancestors is.
        /// </summary>
        public bool IsViewActive()
        {
            return _saveLoadViewInstance != null && _saveLoadViewInstance.activeInHierarchy;
        }
    }
}
