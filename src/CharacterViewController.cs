/*
 * Shows a grid of the characters that have appeared so far. The player moves a highlight with
 * directional input and can open a larger detail panel for the highlighted character. ShowView
 * rebuilds the grid on every opening: it takes the names reported by the GameManager's
 * userScriptManager, keeps the matching entries from the supplied data in that order, and creates
 * one item per entry with a hidden overlay image. HandleInput routes input according to the
 * list/detail mode field, which ShowDetailView sets and HideDetailView clears. SelectContent is
 * the only method that turns an overlay on, and it also refreshes the shared description text.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using NovelGame;

namespace NovelGame
{
    /// <summary>
    /// Owns the list view instance, the detail view (created on first use) and the selection state.
    /// All of these persist between ShowView calls; only the grid items are rebuilt each time.
    /// </summary>
    public class CharacterViewController : MonoBehaviour
    {
        // Enum to manage the current view mode
        private enum ViewModeState { List, Detail }

        [Header("UI Prefabs & References")]
        [SerializeField] private GameObject _characterViewPrefab;
        /// <summary>
        /// Instantiated once per character under the Content object. It must carry CharacterContent
        /// and Button components, because both are fetched without null checks.
        /// </summary>
        [SerializeField] private GameObject _characterContentPrefab;
        /// <summary>
        /// Sprite placed on every item's overlay image; the overlay is visible only on the selected
        /// item.
        /// </summary>
        [SerializeField] private Sprite _selectedSprite;
        [SerializeField] private GameObject _characterDetailViewPrefab; // For showing character details
        private GameObject _characterDetailViewInstance; // Instance of the detail view
        private CharacterDetailView _characterDetailViewScript; // Script component of the detail view

        /// <summary>
        /// Decides which handler HandleInput uses. ShowView and HideDetailView set it to List, and
        /// only ShowDetailView sets it to Detail.
        /// </summary>
        private ViewModeState _currentViewMode = ViewModeState.List;

        [Header("Data")]
        private List<CharacterInfo.CharacterData> _currentCharacterDataList; // This list corresponds to the displayed grid
        private GameObject _characterViewInstance;
        /// <summary>
        /// The Content transform found under the prefab's Viewport child. It stays null if there is
        /// no Viewport, and then list building and input do nothing.
        /// </summary>
        private Transform _charaContentsParent;
        /// <summary>
        /// Null when the grid is empty. Input handlers and ShowDetailView return early while it is
        /// null.
        /// </summary>
        private CharacterContent _currentSelectedContent;
        private TMP_Text _descriptionText; // Reference to the description text passed from MessageListViewController

        // Number of columns in the grid. Must match GridLayoutGroup settings.
        private const int GRID_COLUMNS = 4;

        // Called by MessageListViewController to show/setup the view
        public void ShowView(List<CharacterInfo.CharacterData> allCharaData, TMP_Text descriptionDisplay)
        {
            _currentViewMode = ViewModeState.List; // Always open in list mode
            _descriptionText = descriptionDisplay; // Store the passed TMP_Text reference

            // Instantiate the CharacterViewPrefab ONLY if it doesn't already exist
            if (_characterViewInstance == null)
            {
                // Created only on the first call; later calls reuse this instance and only rebuild
                // its children.
                _characterViewInstance = Instantiate(_characterViewPrefab, transform);
                Transform viewport = _characterViewInstance.transform.Find("Viewport");
                if (viewport != null)
                {
                    _charaContentsParent = viewport.Find("Content");
                }
                else
                {
                    // The instance stays assigned after this return, so later calls skip this
                    // block, and with no content parent GenerateCharacterList does nothing.
                    Debug.LogError("CharacterViewPrefabにViewportが見つかりません！");
                    return;
                }
            }
            _characterViewInstance.SetActive(true); // Ensure it's active

            // Generate the character list based on the input data
            GenerateCharacterList(allCharaData);

            // Update description based on currently selected content
            UpdateDescription();
        }

        // Called by MessageListViewController to hide this view
        public void HideView()
        {
            // Always hide detail view if it's active
            if (_characterDetailViewInstance != null)
            {
                // Hides the panel without changing the mode field; ShowView resets the mode on the
                // next opening.
                _characterDetailViewInstance.SetActive(false);
            }

            // Also hide the main character view instance
            if (_characterViewInstance != null)
            {
                _characterViewInstance.SetActive(false);
            }
        }

        // Called by MessageListViewController to handle input for this specific view
        public void HandleInput(Vector2 navigationInput, bool submitPressed, bool cancelPressed)
        {
            // Only one handler runs per call: in Detail mode directional input is ignored, and in
            // List mode cancel is ignored.
            switch (_currentViewMode)
            {
                case ViewModeState.List:
                    HandleListInput(navigationInput, submitPressed);
                    break;
                case ViewModeState.Detail:
                    HandleDetailInput(submitPressed, cancelPressed);
                    break;
            }
        }

        // Helper to check if this view is currently active
        public bool IsViewActive()
        {
            // Check if the instance exists and is active in the hierarchy
            return _characterViewInstance != null && _characterViewInstance.activeInHierarchy;
        }

        // Helper to check if the detail view is active
        public bool IsDetailViewActive()
        {
            // Reports the mode field, not whether the detail GameObject is active in the
            // hierarchy.
            return _currentViewMode == ViewModeState.Detail;
        }

        // Method to hide the detail view
        public void HideDetailView()
        {
            // The sound is skipped when no SEManager singleton exists.
            if (SEManager.Instance != null)
            {
                SEManager.Instance.PlaySE("A_cancel_pocket");
            }
            if (_characterDetailViewInstance != null)
            {
                _characterDetailViewInstance.SetActive(false);
            }
            _currentViewMode = ViewModeState.List; // Switch back to list mode
        }

        // --- Internal Input Handling Methods ---
        private void HandleListInput(Vector2 navigationInput, bool submitPressed)
        {
            // Ensure current selection and content parent are valid to avoid null errors
            if (_currentSelectedContent == null || _charaContentsParent == null)
            {
                // Nothing is selected when the grid is empty or the content parent was not found,
                // so both navigation and submit are ignored.
                return;
            }

            // Each axis uses a 0.5 dead zone and vertical is tested first, so a diagonal input
            // moves only up or down.
            if (navigationInput.y > 0.5f) // Up key
            {
                MoveCharacterSelection(Vector2Int.up);
            }
            else if (navigationInput.y < -0.5f) // Down key
            {
                MoveCharacterSelection(Vector2Int.down);
            }
            else if (navigationInput.x < -0.5f) // Left key
            {
                MoveCharacterSelection(Vector2Int.left);
            }
            else if (navigationInput.x > 0.5f) // Right key
            {
                MoveCharacterSelection(Vector2Int.right);
            }

            // Checked after navigation, so a move and a submit in the same call open the detail of
            // the newly selected item.
            if (submitPressed)
            {
                ShowDetailView();
            }
        }

        private void HandleDetailInput(bool submitPressed, bool cancelPressed)
        {
            // Either button closes the panel and returns to list mode.
            if (submitPressed || cancelPressed)
            {
                HideDetailView();
            }
        }

        // --- Character List View Methods ---
        // allCharaData is the source for the currently displayed grid
        private void GenerateCharacterList(List<CharacterInfo.CharacterData> allCharaData)
        {
            if (_charaContentsParent == null)
            {
                return;
            }

            // Old items are destroyed before new ones are added, and the selection is cleared
            // because it points at one of the old items.
            foreach (Transform child in _charaContentsParent)
            {
                Destroy(child.gameObject);
            }

            _currentSelectedContent = null;

            // The grid follows the order of this name list, not of allCharaData. A name with no
            // entry whose SpriteName matches (ignoring case) is skipped, and a repeated name adds
            // its entry again.
            List<string> appearedCharacterNames = FindFirstObjectByType<GameManager>().userScriptManager.GetCharacterList();
            _currentCharacterDataList = new List<CharacterInfo.CharacterData>(); // Initialize for the current view

            foreach (string appearedCharacterName in appearedCharacterNames)
            {
                // Filter allCharaData based on names found in scripts
                CharacterInfo.CharacterData characterData = allCharaData.Find(character =>
                    character != null && character.SpriteName.Equals(appearedCharacterName, System.StringComparison.OrdinalIgnoreCase));

                if (characterData != null)
                {
                    _currentCharacterDataList.Add(characterData);
                }
            }

            // With no matches, a fixed message is written to the description text and no items or
            // selection exist.
            if (_currentCharacterDataList.Count == 0)
            {
                if (_descriptionText != null)
                {
                    _descriptionText.text = "登場キャラクターがいません。";
                }
                return;
            }

            for (int i = 0; i < _currentCharacterDataList.Count; i++)
            {
                // Get data for each filtered character
                CharacterInfo.CharacterData data = _currentCharacterDataList[i];

                GameObject contentInstance = Instantiate(_characterContentPrefab, _charaContentsParent);
                CharacterContent contentScript = contentInstance.GetComponent<CharacterContent>();

                Sprite characterSprite = null;
                if (SpriteDatabase.Instance != null)
                {
                    // Grid items use the Face view of the default sprite, while the detail panel
                    // uses the Body view. Without a SpriteDatabase or a matching entry, the item
                    // gets a null sprite.
                    SpriteInfo spriteInfo = SpriteDatabase.Instance.GetDefaultSpriteInfo(data.SpriteName, ViewMode.Face, "default");
                    if (spriteInfo != null)
                    {
                        characterSprite = spriteInfo.Image;
                    }
                }
                contentScript.SetCharacterData(characterSprite, data.FullName, data.HiraganaName);
                contentScript.SetDescription(data.Description);

                // The overlay is created in code for each item and stored in selectionImage so
                // SelectContent can toggle it.
                Image selectionOverlay = CreateSelectionImage(contentInstance.transform);
                contentScript.selectionImage = selectionOverlay;

                Button button = contentInstance.GetComponent<Button>();
                // Clears old listeners, then captures this item's contentScript, so a click
                // selects this item and opens its detail.
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() => OnCharacterButtonClick(contentScript));

                // The first item becomes the selection, which enables its overlay and writes its
                // description; every other overlay stays off.
                if (i == 0)
                {
                    SelectContent(contentScript);
                }
                else
                {
                    selectionOverlay.enabled = false;
                }
            }
        }

        private Image CreateSelectionImage(Transform parent)
        {
            GameObject selectionObj = new GameObject("SelectionImage");
            selectionObj.transform.SetParent(parent, false);

            // Anchors at 0 and 1 with zero offsets stretch the overlay over the whole item rect.
            RectTransform rectTransform = selectionObj.AddComponent<RectTransform>();
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;

            Image img = selectionObj.AddComponent<Image>();
            img.sprite = _selectedSprite;
            // Starts hidden; only SelectContent turns it on.
            img.enabled = false;

            return img;
        }

        private void OnCharacterButtonClick(CharacterContent selectedContent)
        {
            SelectContent(selectedContent);
            ShowDetailView();
        }

        private void SelectContent(CharacterContent contentToSelect)
        {
            // Hides the previous overlay, if there is one, before switching.
            if (_currentSelectedContent?.selectionImage != null)
            {
                _currentSelectedContent.selectionImage.enabled = false;
            }

            _currentSelectedContent = contentToSelect;

            if (_currentSelectedContent?.selectionImage != null)
            {
                _currentSelectedContent.selectionImage.enabled = true;
            }

            // Every selection change refreshes the shared description text.
            UpdateDescription();
        }

        private void ShowDetailView()
        {
            // Played before the selection check, so the sound also plays when no panel opens.
            if (SEManager.Instance != null)
            {
                SEManager.Instance.PlaySE("A_decision_lab");
            }

            if (_currentSelectedContent == null)
            {
                return;
            }

            // The panel is created once and reused afterwards; Initialize hands it a reference to
            // this controller.
            if (_characterDetailViewInstance == null)
            {
                Canvas parentCanvas = GetComponentInParent<Canvas>();
                // Instantiated under the canvas, then moved under this object with
                // worldPositionStays false, which keeps its local position, rotation and scale
                // values.
                _characterDetailViewInstance = Instantiate(_characterDetailViewPrefab, parentCanvas.transform);
                _characterDetailViewInstance.transform.SetParent(this.transform, false);

                _characterDetailViewScript = _characterDetailViewInstance.GetComponent<CharacterDetailView>();
                _characterDetailViewScript.Initialize(this);
            }

            // Reset on every show: zero anchored position and size delta, unit scale.
            RectTransform rt = _characterDetailViewInstance.GetComponent<RectTransform>();
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = Vector2.zero;
            rt.localScale = Vector3.one;

            // The item's sibling index selects the data entry. If it is out of range, the method
            // returns before filling the panel, and the mode stays List.
            int selectedIndex = _currentSelectedContent.transform.GetSiblingIndex();

            // ここで_currentCharacterDataListの範囲チェックを行う
            if (selectedIndex < 0 || selectedIndex >= _currentCharacterDataList.Count)
            {
                return; // Invalid index, cannot show details
            }

            CharacterInfo.CharacterData currentCharacterData = _currentCharacterDataList[selectedIndex];

            Sprite detailSprite = null;
            if (SpriteDatabase.Instance != null)
            {
                // SetData receives a null sprite when no Body sprite is found.
                SpriteInfo spriteInfo = SpriteDatabase.Instance.GetDefaultSpriteInfo(currentCharacterData.SpriteName, ViewMode.Body, "default");
                if (spriteInfo != null)
                {
                    detailSprite = spriteInfo.Image;
                }
            }
            _characterDetailViewScript.SetData(detailSprite, currentCharacterData.HiraganaName, currentCharacterData.FullName, currentCharacterData.DetailedDescription);
            _characterDetailViewInstance.SetActive(true);
            // Detail mode is set last, so HandleInput switches to HandleDetailInput only after the
            // panel has been filled and shown.
            _currentViewMode = ViewModeState.Detail;
        }

        /// <summary>
        /// Works in row and column coordinates of a four-column grid and wraps at the edges.
        /// Example with 6 items (rows 0 and 1, totalRows 2): up from index 1 goes to row 1, column
        /// 1, which is index 5; up from index 2 computes index 6, which is past the end, so it
        /// becomes the last item, 5.
        /// </summary>
        private void MoveCharacterSelection(Vector2Int direction)
        {
            if (_charaContentsParent == null || _currentSelectedContent == null || _currentCharacterDataList.Count == 0)
            {
                return;
            }

            int currentIndex = _currentSelectedContent.transform.GetSiblingIndex();
            int nextIndex = currentIndex;

            // _currentCharacterDataList が空でないことを前提とした計算
            int currentRow = currentIndex / GRID_COLUMNS;
            int currentCol = currentIndex % GRID_COLUMNS;
            // 現在表示されているキャラクター数に基づいて総行数を計算
            int totalRows = (_currentCharacterDataList.Count + GRID_COLUMNS - 1) / GRID_COLUMNS;

            if (direction == Vector2Int.up)
            {
                // From the top row, jump to the same column in the last row; that slot may lie
                // beyond a short last row.
                nextIndex = (currentRow > 0) ? currentIndex - GRID_COLUMNS : (totalRows - 1) * GRID_COLUMNS + currentCol;
            }
            else if (direction == Vector2Int.down)
            {
                // From the last row, wrap to the same column in row 0.
                nextIndex = (currentRow < totalRows - 1) ? currentIndex + GRID_COLUMNS : currentCol;
            }
            else if (direction == Vector2Int.left)
            {
                // Left from column 0 wraps to column 3 of the same row, and right from column 3
                // wraps to column 0. With 6 items, left from index 4 gives 7, which the bounds
                // check below turns into 5.
                nextIndex = (currentCol > 0) ? currentIndex - 1 : currentIndex + GRID_COLUMNS - 1;
            }
            else if (direction == Vector2Int.right)
            {
                nextIndex = (currentCol < GRID_COLUMNS - 1) ? currentIndex + 1 : currentIndex - GRID_COLUMNS + 1;
            }

            // If a horizontal move lands in another row, it is pulled back to this row's first
            // slot when moving right or its last slot when moving left.
            if (direction.x != 0)
            {
                if ((nextIndex / GRID_COLUMNS) != currentRow)
                {
                    nextIndex = (direction.x == 1) ? currentRow * GRID_COLUMNS : currentRow * GRID_COLUMNS + GRID_COLUMNS - 1;
                }
            }

            // 計算された nextIndex が現在のキャラクター数を超えていないか確認 (例: 空のスロットに行きそうになった場合)
            if (nextIndex >= _currentCharacterDataList.Count)
            {
                // デフォルトでは、最後の有効なアイテムに移動
                if (direction == Vector2Int.down)
                {
                    // 下キーの場合、その列の最初のアイテムに戻るか、有効な最後のアイテムに。 
                    nextIndex = currentCol; // 同じ列の最初の行
                    // With 6 items, down from index 2 computes 6, then falls back to column 2 of
                    // row 0, which is the current item, so the selection does not move.
                    if (nextIndex >= _currentCharacterDataList.Count) nextIndex = _currentCharacterDataList.Count - 1;
                }
                else // 右、左、または上が範囲外の場合
                {
                    // With 6 items, right from index 5 computes 6 and is clamped back to 5, so the
                    // selection stays put.
                    nextIndex = _currentCharacterDataList.Count - 1; // 最後の有効なアイテム
                }
            }

            // Final bound is the actual child count; the cursor sound plays only when the index
            // really changes.
            if (nextIndex >= 0 && nextIndex < _charaContentsParent.childCount)
            {
                if (currentIndex != nextIndex && SEManager.Instance != null)
                {
                    SEManager.Instance.PlaySE("A_CursorMove");
                }
                CharacterContent nextContent = _charaContentsParent.GetChild(nextIndex).GetComponent<CharacterContent>();
                if (nextContent != null)
                {
                    SelectContent(nextContent);
                }
            }
        }

        /// <summary>
        /// Shows the selected item's description, or clears the text when nothing is selected; the
        /// text is left untouched if no display was passed.
        /// </summary>
        private void UpdateDescription()
        {
            // Check if _descriptionText (passed from MessageListViewController) is not null.
            if (_descriptionText != null && _currentSelectedContent != null)
            {
                _descriptionText.text = _currentSelectedContent.GetDescription();
            }
            else if (_descriptionText != null)
            {
                _descriptionText.text = "";
            }
        }
    }
}
