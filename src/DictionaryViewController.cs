/*
 * Shows a single-column list of glossary terms that have appeared in the story. Up and down move
 * the selection with wrapping, and the scroll view follows the highlight. Entries come from a CSV
 * asset parsed once in Awake, with a fallback to entries the GameManager's userScriptManager reads
 * from script files. ShowView creates the view once, rebuilds the list on every call and scrolls
 * to the top, while HandleInput takes the directional input. There is no detail mode: clicking an
 * item only selects it, and its text goes to the shared description display.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System; // StringSplitOptionsを使用するために追加

namespace NovelGame
{
    /// <summary>
    /// One glossary entry. ScriptName is matched against names reported by the script manager; Name
    /// and Description are what the list item shows.
    /// </summary>
    [Serializable]
    public class DictionaryData
    {
        public string ScriptName;
        public string Name;
        public string Description;

        public DictionaryData(string scriptName, string name, string description)
        {
            ScriptName = scriptName;
            Name = name;
            Description = description;
        }
    }

    /// <summary>
    /// Keeps all CSV entries for its lifetime and rebuilds the visible subset each time ShowView
    /// runs.
    /// </summary>
    public class DictionaryViewController : MonoBehaviour
    {
        [Header("UI Prefabs & References")]
        [SerializeField] private GameObject _dictionaryViewPrefab;
        /// <summary>
        /// Must have DictionaryContent and Button components; both are read without null checks.
        /// </summary>
        [SerializeField] private GameObject _dictionaryContentPrefab;
        [SerializeField] private Sprite _selectedSprite;

        [Header("Data")]
        [SerializeField] private TextAsset _dictionaryCsv;

        private List<DictionaryData> _allDictionaryDataList = new List<DictionaryData>();
        /// <summary>
        /// Visible entries in list order; null until the first list build.
        /// </summary>
        private List<DictionaryData> _currentDictionaryDataList;
        private GameObject _dictionaryViewInstance;
        private Transform _dictContentsParent;
        private DictionaryContent _currentSelectedDictContent;
        private TMP_Text _descriptionTextDisplay;

        /// <summary>
        /// Taken from the root of the view prefab; when absent, scroll handling is skipped.
        /// </summary>
        private ScrollRect _scrollRect;

        // Number of columns in the grid (for a single column list, this is 1)
        private const int GRID_COLUMNS = 1;

        /// <summary>
        /// Parsing here, before any ShowView call, means the CSV is read once per component
        /// instance.
        /// </summary>
        void Awake()
        {
            LoadDictionaryDataFromCsv();
        }

        private void LoadDictionaryDataFromCsv()
        {
            _allDictionaryDataList = new List<DictionaryData>();
            if (_dictionaryCsv == null)
            {
                Debug.LogError("用語集のCSVファイルが設定されていません！", this);
                return;
            }

            // Accepts any line-ending style and drops blank lines, so they never count as rows.
            string[] lines = _dictionaryCsv.text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length <= 1) // Check for at least 2 lines (header + 1 data row)
                {
                Debug.LogWarning("CSVファイルが空か、ヘッダー行しかありません。", this);
                return;
            }

            // Assuming first line is header: scriptName,name,description
            for (int i = 1; i < lines.Length; i++)
            {
                // Only the first two commas act as separators; the rest is rejoined as the
                // description. Example: k,Term,"a, b" splits into four parts, rejoins to a quoted
                // "a, b", and the quotes are then stripped to a, b. Rows with fewer than three
                // parts are skipped without a warning.
                string[] parts = lines[i].Split(',');
                if (parts.Length >= 3)
                {
                    // Combine parts if description contains commas (basic CSV handling)
                    string scriptName = parts[0]; // scriptName
                    string name = parts[1];       // name
                    string description = string.Join(",", parts.Skip(2).ToArray());
                    // Remove quotes if present
                    if (description.StartsWith("\"") && description.EndsWith("\""))
                    {
                        // Removes one quote from each end, and only when both ends have one.
                        description = description.Substring(1, description.Length - 2);
                    }
                    _allDictionaryDataList.Add(new DictionaryData(scriptName, name, description));
                }
            }
        }

        /// <summary>
        /// The display is taken on every opening, so the caller may pass a different text object
        /// each time.
        /// </summary>
        public void ShowView(TMP_Text descriptionDisplay)
        {
            _descriptionTextDisplay = descriptionDisplay;

            if (_dictionaryViewInstance == null && _dictionaryViewPrefab != null)
            {
                // Created once; if the Viewport child is missing, the method returns before
                // activating anything.
                _dictionaryViewInstance = Instantiate(_dictionaryViewPrefab, transform);
                Transform viewport = _dictionaryViewInstance.transform.Find("Viewport");
                if (viewport != null)
                {
                    _dictContentsParent = viewport.Find("Content");
                    _scrollRect = _dictionaryViewInstance.GetComponent<ScrollRect>();
                }
                else
                {
                    Debug.LogError("DictionaryViewPrefabにViewportが見つかりません！");
                    return;
                }
            }
            else if (_dictionaryViewPrefab == null)
            {
                Debug.LogError("_dictionaryViewPrefabが設定されていません！");
                return;
            }


            _dictionaryViewInstance.SetActive(true);
            GenerateDictionaryList();

            if (_scrollRect != null)
            {
                // Runs after the rebuild, so the list always opens showing its first item.
                _scrollRect.verticalNormalizedPosition = 1f; // Scroll to top
            }


            UpdateDescription();
        }

        public void HideView()
        {
            if (_dictionaryViewInstance != null)
            {
                _dictionaryViewInstance.SetActive(false);
            }
        }

        // single-column grid/list
        public void HandleInput(Vector2 navigationInput)
        {
            // An empty list or a missing content parent leaves nothing selected, so input is
            // ignored.
            if (_currentSelectedDictContent == null || _dictContentsParent == null)
            {
                return;
            }

            // UP and DOWN keys move selection within the single column
            if (navigationInput.y > 0.5f) // Up key
                {
                MoveDictionarySelection(Vector2Int.up);
            }
            else if (navigationInput.y < -0.5f) // Down key
            {
                MoveDictionarySelection(Vector2Int.down);
            }
            // No horizontal movement for a single-column list/grid
        }

        private void GenerateDictionaryList()
        {
            if (_dictContentsParent == null || _allDictionaryDataList == null)
            {
                return;
            }

            foreach (Transform child in _dictContentsParent)
            {
                Destroy(child.gameObject);
            }

            _currentSelectedDictContent = null;

            // Looked up on every rebuild; both name lists come from the same userScriptManager.
            GameManager gameManager = FindFirstObjectByType<GameManager>();
            List<string> appearedScriptNames = gameManager.userScriptManager.GetDictionaryList();
            List<UserScriptManager.FileDictionaryEntry> fileDictionaryEntries = gameManager.userScriptManager.GetFileDictionaryEntries();
            _currentDictionaryDataList = new List<DictionaryData>(); // Initialize for the current view

            foreach (string appearedScriptName in appearedScriptNames)
            {
                // CSV entries take priority. The ScriptName match is exact and case-sensitive, and
                // only the first matching row is used.
                DictionaryData dictionaryData = _allDictionaryDataList.FirstOrDefault(dictionaryData => dictionaryData.ScriptName == appearedScriptName);
                if (dictionaryData == null)
                {
                    // Fall back to entries defined in the script files
                    UserScriptManager.FileDictionaryEntry fileEntry = fileDictionaryEntries.FirstOrDefault(entry => entry.ScriptName == appearedScriptName);
                    if (fileEntry != null)
                    {
                        // A script-file entry is copied into a new DictionaryData so the visible
                        // list holds a single type.
                        dictionaryData = new DictionaryData(fileEntry.ScriptName, fileEntry.Name, fileEntry.Description);
                    }
                }
                // Names found in neither source are skipped, and a name reported twice adds its
                // entry twice.
                if (dictionaryData != null)
                {
                    _currentDictionaryDataList.Add(dictionaryData);
                }
            }

            // With nothing to show, a fixed message goes to the display and there is no selection.
            if (_currentDictionaryDataList.Count == 0)
            {
                if (_descriptionTextDisplay != null)
                {
                    _descriptionTextDisplay.text = "登録されている用語がありません。";
                }
                return;
            }

            for (int i = 0; i < _currentDictionaryDataList.Count; i++)
            {
                // Get data for each filtered term
                DictionaryData data = _currentDictionaryDataList[i];

                GameObject contentInstance = Instantiate(_dictionaryContentPrefab, _dictContentsParent);
                DictionaryContent contentScript = contentInstance.GetComponent<DictionaryContent>();

                // The description is stored on the item, and UpdateDescription later reads it back
                // through GetDescription.
                contentScript.SetDictionaryData(data.Name, data.Description);

                Image selectionOverlay = CreateSelectionImage(contentInstance.transform);
                contentScript.selectionImage = selectionOverlay;

                Button button = contentInstance.GetComponent<Button>();
                button.onClick.RemoveAllListeners();
                // Each click handler captures its own item, so a click selects that item.
                button.onClick.AddListener(() => OnDictionaryContentClick(contentScript));

                // The first item starts selected; all other overlays stay off.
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

        // Helper to create the selection overlay image (reused)
        private Image CreateSelectionImage(Transform parent)
        {
            GameObject selectionObj = new GameObject("SelectionImage");
            selectionObj.transform.SetParent(parent, false);

            RectTransform rectTransform = selectionObj.AddComponent<RectTransform>();
            // Stretched anchors with zero offsets make the overlay cover the whole item.
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;

            Image img = selectionObj.AddComponent<Image>();
            img.sprite = _selectedSprite;
            img.enabled = false;

            return img;
        }

        private void OnDictionaryContentClick(DictionaryContent selectedContent)
        {
            SelectContent(selectedContent);
            // No separate detail view for dictionary in this design
        }

        private void SelectContent(DictionaryContent contentToSelect)
        {
            // Turns off the previous overlay, shows the new one, then refreshes the description.
            if (_currentSelectedDictContent != null && _currentSelectedDictContent.selectionImage != null)
            {
                _currentSelectedDictContent.selectionImage.enabled = false;
            }

            _currentSelectedDictContent = contentToSelect;

            if (_currentSelectedDictContent != null && _currentSelectedDictContent.selectionImage != null)
            {
                _currentSelectedDictContent.selectionImage.enabled = true;
            }

            UpdateDescription();
        }

        // Vertical movement for a single-column list/grid
        private void MoveDictionarySelection(Vector2Int direction)
        {
            if (_dictContentsParent == null || _currentSelectedDictContent == null || _currentDictionaryDataList.Count == 0)
            {
                return;
            }

            int currentIndex = _currentSelectedDictContent.transform.GetSiblingIndex();
            int nextIndex = currentIndex;
            // The wrap is bounded by the child count under Content, not by the data list.
            int totalItems = _dictContentsParent.childCount;

            // Wrapping uses modulo: with 5 items, up from 0 gives (0 - 1 + 5) % 5 = 4, and down
            // from 4 gives (4 + 1) % 5 = 0. With a single item both directions stay at 0, so no
            // sound plays.
            if (direction == Vector2Int.up)
            {
                // Move up, wrap around to bottom if at top
                nextIndex = (currentIndex - 1 + totalItems) % totalItems;
            }
            else if (direction == Vector2Int.down)
            {
                // Move down, wrap around to top if at bottom
                nextIndex = (currentIndex + 1) % totalItems;
            }

            // Apply selection
            if (nextIndex >= 0 && nextIndex < totalItems)
            {
                // The cursor sound plays only when the index actually changes.
                if (currentIndex != nextIndex && SEManager.Instance != null)
                {
                    SEManager.Instance.PlaySE("A_CursorMove");
                }
                DictionaryContent nextContent = _dictContentsParent.GetChild(nextIndex).GetComponent<DictionaryContent>();
                if (nextContent != null)
                {
                    SelectContent(nextContent);
                }
            }

            // --- Automatic Scrolling Logic ---
            if (_scrollRect != null && totalItems > 1)
            {
                // The first item maps to the top (1) and the last item to the bottom (0)
                float normalizedPos = 1f - ((float)nextIndex / Mathf.Max(1, totalItems - 1));
                // Maps the index linearly onto the scroll range, from 1 at the top to 0 at the
                // bottom. With 5 items, index 2 gives 1 - 2/4 = 0.5, the middle.
                _scrollRect.verticalNormalizedPosition = Mathf.Clamp01(normalizedPos);
            }
        }

        private void UpdateDescription()
        {
            // Clears the text when nothing is selected; does nothing without a display.
            if (_descriptionTextDisplay != null && _currentSelectedDictContent != null)
            {
                _descriptionTextDisplay.text = _currentSelectedDictContent.GetDescription();
            }
            else if (_descriptionTextDisplay != null)
            {
                _descriptionTextDisplay.text = "";
            }
        }

        // Helper to check if this view is currently active
        public bool IsViewActive()
        {
            // True only after ShowView has created the instance and while it and all its parents
            // are active.
            return _dictionaryViewInstance != null && _dictionaryViewInstance.activeInHierarchy;
        }
    }
}
