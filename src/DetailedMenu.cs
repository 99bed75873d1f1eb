/*
 * Runs a full-screen in-game menu: a column of six section buttons on a background it
 * instantiates, plus sub-views for characters, the glossary, options, save/load and a
 * return-to-title confirmation. Input arrives through SetInput with navigation rate-limited, and
 * each Update routes it by _currentMenuMode, either to the button column or to the open sub-view,
 * then clears it. Choosing a button plays a sound, swaps button sprites, hides every sub-view and
 * opens the matching one; if that view's controller is missing, the menu falls back to Menu mode.
 * A cancel inside a sub-view goes back through ReturnToMainMenu, and a cancel at the top level
 * runs CloseMenu.
 */
using System.Collections.Generic;
using NovelGame.WindowSystem;
using UnityEngine;
using UnityEngine.UI; // Button や Image などを使用するために追加

namespace NovelGame
{
    /// <summary>
    /// The public entry points are ShowMenu, SetInput, CloseMenu and the parameterless
    /// ReturnToMainMenu; everything else runs from Update, from button clicks or from those
    /// methods.
    /// </summary>
    public class DetailedMenu : MonoBehaviour, IDetailedMenuWindow
    {
        // メニューの状態
        public enum MenuMode
        {
            None,
            Menu,
            Chara,
            Dict,
            Option,
            Save,
            Load,
            TitleConfirm
        }
        /// <summary>
        /// Decides in Update which handler gets the frame's input. It starts as Menu, switches to a
        /// section mode when a section opens, and goes back to Menu when that section is cancelled
        /// or cannot be opened.
        /// </summary>
        private MenuMode _currentMenuMode = MenuMode.Menu;

        // メインメニューで表示するボタンの種類
        public enum MainButtonType
        {
            /// <summary>
            /// Declaration order is the cursor order: MoveMainMenuSelection steps through
            /// Enum.GetValues in this order, and the button y positions also run from top to bottom
            /// in this order.
            /// </summary>
            Chara,
            Dict,
            Option,
            Save,
            Load,
            Title
        }

        // インスペクターからメインメニューのUI要素を設定
        [Header("Main Menu UI Elements")]
        [SerializeField] private GameObject _menuButtonPrefab;
        [SerializeField] private GameObject _detailedMenuBackgroundPrefab;
        [SerializeField] private GameObject _backlogCloseButtonPrefab; // 閉じるボタンのプレハブ
        [SerializeField] private GameObject _TextPrefab;
        /// <summary>
        /// Created once from _TextPrefab by CreateTextObject. The same label is passed to every
        /// sub-view's ShowView, so the sections write their text into it too.
        /// </summary>
        private TMPro.TMP_Text _mainDescriptionText; // 説明文表示用

        // インスペクターからメインメニューボタンのスプライトを設定
        [Header("Main Menu Button Sprites")]
        [SerializeField] private Sprite _charaButtonInactiveSprite;
        [SerializeField] private Sprite _charaButtonActiveSprite;
        [SerializeField] private Sprite _dictButtonInactiveSprite;
        [SerializeField] private Sprite _dictButtonActiveSprite;
        [SerializeField] private Sprite _optionButtonInactiveSprite;
        [SerializeField] private Sprite _optionButtonActiveSprite;
        [SerializeField] private Sprite _saveButtonInactiveSprite;
        [SerializeField] private Sprite _saveButtonActiveSprite;
        [SerializeField] private Sprite _loadButtonInactiveSprite;
        [SerializeField] private Sprite _loadButtonActiveSprite;
        [SerializeField] private Sprite _titleButtonInactiveSprite;
        [SerializeField] private Sprite _titleButtonActiveSprite;
        /// <summary>
        /// Shown on a separate child Image of each button to mark the cursor, while the
        /// active/inactive sprites above mark which section is open.
        /// </summary>
        [SerializeField] private Sprite _selectedButtonHighlightSprite; // 選択されているボタンの背景用

        // --- ここからビューコントローラーへの参照 ---
        [Header("View Controllers (ここに各ビューのコントローラーをアタッチ)")]
        [SerializeField] private CharacterViewController _characterViewController;
        [SerializeField] private DictionaryViewController _dictionaryViewController;
        [SerializeField] private OptionViewController _optionViewController;
        [SerializeField] private SaveLoadViewController _saveLoadViewController;
        [SerializeField] private TitleConfirmationController _titleConfirmationController;
        [SerializeField] private NovelGame.WindowSystem.YesNoOverlayWindow _titleConfirmYesNoPrefab;
        [SerializeField] private Transform _overlayRoot;
        /// <summary>
        /// Found or created by EnsureTitleConfirmationAdapter. When it exists, HideAllSubViews
        /// closes the confirmation through it instead of hiding the controller directly.
        /// </summary>
        private NovelGame.WindowSystem.TitleConfirmationWindowAdapter _titleConfirmationAdapter;
        // --- ここまでビューコントローラーへの参照 ---


        // 受け取った入力状態を保持するフィールド
        private Vector2 _navigationInput;
        private bool _submitButtonPressedThisFrame;
        private bool _cancelButtonPressedThisFrame;
        /// <summary>
        /// Minimum number of seconds between two accepted navigation inputs;
        /// FilterNavigationInputByCooldown drops anything that arrives sooner.
        /// </summary>
        private const float NavigationInputCooldown = 0.18f;
        private float _lastNavigationInputTime;

        // メインメニュー内だけで使う
        private Dictionary<MainButtonType, (Button button, Sprite inactive, Sprite active, Vector2 position, Image highlightImage)> _mainButtonConfigs;
        private MainButtonType _selectedMainMenuButton;

        // メインメニュー自身の中央背景などのUI要素 (メインメニューの要素として残す)
        private GameObject _backgroundInstance;
        private GameObject _closeButtonInstance;

        // キャラクターデータのリストをメインメニュー側で保持して、ビューにも渡す
        private List<CharacterInfo.CharacterData> _allCharacterDataList;

        // CloseMenu の重複呼び出しを防ぐフラグ
        private bool _isClosing;

        /// <summary>
        /// Loads the character list once and prepares the title adapter early, so HideAllSubViews
        /// can already route through the adapter on the first ShowMenu.
        /// </summary>
        void Awake()
        {
            // CharacterInfo.Instance を通じてキャラクターデータをロード
            // CharacterInfo.cs が GameManager の子にあり、GameManager.Awake で CharacterInfo.Instance が初期化されることを想定
            if (CharacterInfo.Instance != null)
            {
                _allCharacterDataList = CharacterInfo.Instance.GetAllCharacters();
            }
            else
            {
                Debug.LogError("CharacterInfo.Instance が見つかりません！キャラクターデータをロードできません。");
                _allCharacterDataList = new List<CharacterInfo.CharacterData>();
            }

            // タイトル確認用アダプターを用意する
            EnsureTitleConfirmationAdapter();
        }

        void Update()
        {
            // Even if the component is still enabled, an inactive hierarchy handles no input.
            if (!gameObject.activeInHierarchy) return;

            switch (_currentMenuMode)
            {
                case MenuMode.Menu:
                    HandleMainMenuInput();
                    break;
                case MenuMode.Chara:
                    if (_characterViewController != null && _characterViewController.IsViewActive())
                    {
                        // Read before HandleInput runs. If the detail view was already open, this
                        // cancel is left to the character view alone and does not leave the
                        // section, so one press backs out only one level.
                        bool canLeaveDetailView = _characterViewController.IsDetailViewActive();
                        _characterViewController.HandleInput(_navigationInput, _submitButtonPressedThisFrame, _cancelButtonPressedThisFrame);
                        // 詳細表示中でなければ キャンセルでメインメニューへ戻る
                        if (_cancelButtonPressedThisFrame && !canLeaveDetailView)
                        {
                            ReturnToMainMenu(MainButtonType.Chara);
                        }
                    }
                    break;
                case MenuMode.Dict:
                    if (_dictionaryViewController != null && _dictionaryViewController.IsViewActive())
                    {
                        _dictionaryViewController.HandleInput(_navigationInput);
                        if (_cancelButtonPressedThisFrame) ReturnToMainMenu(MainButtonType.Dict);
                    }
                    break;
                case MenuMode.Option:
                    if (_optionViewController != null && _optionViewController.IsViewActive())
                    {
                        _optionViewController.HandleInput(_navigationInput);
                        if (_cancelButtonPressedThisFrame) ReturnToMainMenu(MainButtonType.Option);
                    }
                    break;
                case MenuMode.Save:
                case MenuMode.Load:
                    if (_saveLoadViewController != null && _saveLoadViewController.IsViewActive())
                    {
                        _saveLoadViewController.HandleInput(_navigationInput, _submitButtonPressedThisFrame);
                        if (_cancelButtonPressedThisFrame)
                        {
                            // Save and Load share one controller, so the mode decides which button
                            // gets the cursor back.
                            ReturnToMainMenu(_currentMenuMode == MenuMode.Save ? MainButtonType.Save : MainButtonType.Load);
                        }
                    }
                    break;
                case MenuMode.TitleConfirm:
                    if (_titleConfirmationController != null && _titleConfirmationController.IsViewActive())
                    {
                        _titleConfirmationController.HandleInput(_navigationInput, _submitButtonPressedThisFrame);
                        if (_cancelButtonPressedThisFrame)
                        {
                            // Hides the controller directly; ReturnToMainMenu then also closes the
                            // adapter through HideAllSubViews.
                            _titleConfirmationController.HideView();
                            ReturnToMainMenu(MainButtonType.Title);
                        }
                    }
                    break;
            }

            // Each input set by SetInput is used by exactly one Update and then cleared, so a
            // press is never handled twice, and a frame without a new SetInput sees no input.
            _submitButtonPressedThisFrame = false;
            _cancelButtonPressedThisFrame = false;
            _navigationInput = Vector2.zero;
        }

        public void SetInput(Vector2 navigationInput, bool submitPressed, bool cancelPressed)
        {
            // Only navigation is rate-limited. Submit and cancel pass straight through, so a quick
            // confirm is never dropped.
            _navigationInput = FilterNavigationInputByCooldown(navigationInput);
            _submitButtonPressedThisFrame = submitPressed;
            _cancelButtonPressedThisFrame = cancelPressed;
        }

        /// <summary>
        /// Order matters here. InitializeMainMenuVisuals resets the cursor to Chara and creates the
        /// label, so the highlight and description that follow use that fresh state. Hiding the
        /// sub-views last leaves only the button column visible.
        /// </summary>
        public void ShowMenu()
        {
            gameObject.SetActive(true);
            InitializeMainMenuVisuals();
            _currentMenuMode = MenuMode.Menu;
            UpdateMainMenuButtonHighlight();
            UpdateMainDescriptionText();
            HideAllSubViews();
        }

/// <summary>
/// Hides the sub-views and the menu's own visuals, deactivates this object, and then asks
/// GameManager's displayMenu to turn the menu off. Once the object is inactive, the early return
/// also turns any later call into a no-op.
/// </summary>
public void CloseMenu()
{
    // すでに閉じまたは非アクティブなら再実行しない
    if (_isClosing || !gameObject.activeInHierarchy) return;
    _isClosing = true;
    try
    {
        if (SEManager.Instance != null)
        {
            SEManager.Instance.PlaySE("A_cancel_pocket", 1.0f);
        }

        HideAllSubViews();

        if (_backgroundInstance != null) _backgroundInstance.SetActive(false);
        if (_closeButtonInstance != null) _closeButtonInstance.SetActive(false);

        // メインメニュー自体を非アクティブにする
        gameObject.SetActive(false);

        GameManager gm = FindFirstObjectByType<GameManager>();
        if (gm != null && gm.displayMenu != null)
        {
            gm.displayMenu.TurnOffMenu();
        }
    }
    finally
    {
        // Reset even when a step throws, so the menu can be closed again after it is next shown.
        _isClosing = false;
    }
}

        /// <summary>
        /// Builds the visuals lazily. The background, text label, close button and six buttons are
        /// instantiated only on the first call and are only re-activated on later calls.
        /// </summary>
        private void InitializeMainMenuVisuals()
        {
            // 背景、閉じるボタンのインスタンスを生成 (メインメニューの要素として)
            if (_backgroundInstance == null && _detailedMenuBackgroundPrefab != null)
            {
                _backgroundInstance = Instantiate(_detailedMenuBackgroundPrefab, transform);
                // Sibling index 0 makes the background the first child, so Unity UI draws it
                // behind the label and everything else under this object.
                _backgroundInstance.transform.SetSiblingIndex(0);
                RectTransform bgRect = _backgroundInstance.GetComponent<RectTransform>();
                if (bgRect != null)
                {
                    bgRect.anchoredPosition = Vector2.zero;
                    // Fixed size in canvas units, centered by the zero anchored position above.
                    bgRect.sizeDelta = new Vector2(1850, 1110);
                }
            }
            if (_backgroundInstance != null) _backgroundInstance.SetActive(true);

            // 文章を表示するTexオブジェクトを表示
            CreateTextObject();

            if (_closeButtonInstance == null && _backlogCloseButtonPrefab != null)
            {
                // The close button is parented to the background, so it follows it; (870, 473)
                // places it relative to the background's anchor.
                _closeButtonInstance = Instantiate(_backlogCloseButtonPrefab, _backgroundInstance.transform);
                _closeButtonInstance.GetComponent<RectTransform>().anchoredPosition = new Vector2(870, 473);
                Button closeBtn = _closeButtonInstance.GetComponent<Button>();
                if (closeBtn != null) closeBtn.onClick.AddListener(CloseMenu);
            }
            if (_closeButtonInstance != null) _closeButtonInstance.SetActive(true);

            // メインメニューボタンのインスタンスを生成
            if (_mainButtonConfigs == null) // 一度だけ初期化
            {
                // All buttons share x = -760, and y steps down by 100 from 350 (Chara) to -150
                // (Title), giving one vertical column.
                _mainButtonConfigs = new Dictionary<MainButtonType, (Button, Sprite, Sprite, Vector2, Image)>
                {
                    { MainButtonType.Chara, (null, _charaButtonInactiveSprite, _charaButtonActiveSprite, new Vector2(-760, 350), null) },
                    { MainButtonType.Dict,  (null, _dictButtonInactiveSprite, _dictButtonActiveSprite, new Vector2(-760, 250), null) },
                    { MainButtonType.Option,(null, _optionButtonInactiveSprite, _optionButtonActiveSprite, new Vector2(-760, 150), null) },
                    { MainButtonType.Save,  (null, _saveButtonInactiveSprite, _saveButtonActiveSprite, new Vector2(-760, 50), null) },
                    { MainButtonType.Load,  (null, _loadButtonInactiveSprite, _loadButtonActiveSprite, new Vector2(-760, -50), null) },
                    { MainButtonType.Title, (null, _titleButtonInactiveSprite, _titleButtonActiveSprite, new Vector2(-760, -150), null) }
                };

                // Creates one button per enum value. Each CreateMainMenuButton call writes the new
                // Button and highlight Image back into this same dictionary entry.
                foreach (MainButtonType type in System.Enum.GetValues(typeof(MainButtonType)))
                {
                    if (_mainButtonConfigs.ContainsKey(type))
                    {
                        var config = _mainButtonConfigs[type];
                        CreateMainMenuButton(type, config.inactive, config.position);
                    }
                }
            }
            // 既存ボタンを再表示
            if (_mainButtonConfigs != null)
            {
                foreach (var config in _mainButtonConfigs.Values)
                {
                    if (config.button != null) config.button.gameObject.SetActive(true);
                }
            }
            // The cursor always starts on Chara when the menu is shown, whatever was selected
            // before it closed.
            _selectedMainMenuButton = MainButtonType.Chara; // 初期選択
        }

        void CreateTextObject()
        {
            // Guards against making a second label. The label's position and background come from
            // the prefab, not from this code.
            if (_mainDescriptionText != null) return;
            //  背景のSprite画像は_detailedMenuBackgroundPrefabで指定している
            GameObject TextInstance;
            TextInstance = Instantiate(_TextPrefab, transform);
            _mainDescriptionText = TextInstance.GetComponent<TMPro.TMP_Text>();
            RectTransform TextRect = TextInstance.GetComponent<RectTransform>();
            // 位置座標の中央下寄せは_TextPrefabで変更して指定している
        }

        void CreateMainMenuButton(MainButtonType type, Sprite inactiveSprite, Vector2 position)
        {

            if (_menuButtonPrefab == null)
            {
                Debug.LogError("メインメニューボタンのプレハブ(_menuButtonPrefab)が設定されていません。");
                return;
            }
            if (_backgroundInstance == null)
            {
                Debug.LogError("背景インスタンス(_backgroundInstance)がまだ生成されていません。ボタンを配置できません。");
                return;
            }

            // The buttons are children of the background, so deactivating the background in
            // CloseMenu hides them too.
            GameObject buttonInstance = Instantiate(_menuButtonPrefab, _backgroundInstance.transform);
            RectTransform btnRect = buttonInstance.GetComponent<RectTransform>();
            btnRect.anchoredPosition = position;
            btnRect.sizeDelta = new Vector2(300.0f, 80.0f);//開発途中、このスクリプトか_menuButtonPrefabを変更すればボタン変更できる
            Button btn = buttonInstance.GetComponent<Button>();
            Image img = buttonInstance.GetComponent<Image>();
            if (img != null) img.sprite = inactiveSprite;

            // ハイライト用のImageコンポーネントを子オブジェクトとして追加
            GameObject highlightObj = new GameObject("HighlightImage");
            // Passing false keeps the new child's local values instead of preserving its world
            // position.
            highlightObj.transform.SetParent(buttonInstance.transform, false); // 親子関係を設定
            RectTransform highlightRect = highlightObj.AddComponent<RectTransform>();
            highlightRect.anchorMin = Vector2.zero;
            highlightRect.anchorMax = Vector2.one;
            highlightRect.offsetMin = Vector2.zero;
            // Anchors 0..1 with zero offsets stretch the highlight to cover the whole button.
            highlightRect.offsetMax = Vector2.zero;
            Image highlightImg = highlightObj.AddComponent<Image>();
            highlightImg.sprite = _selectedButtonHighlightSprite; // ハイライト用スプライトを使用
            highlightImg.raycastTarget = false; // クリックを妨げないようOFF
            highlightImg.enabled = false; // 初期状態は非表示

            // _mainButtonConfigs を更新
            var existingConfig = _mainButtonConfigs[type];
            _mainButtonConfigs[type] = (btn, existingConfig.inactive, existingConfig.active, existingConfig.position, highlightImg);

            // クリック時の処理
            if (btn != null)
            {
                // The lambda captures this call's type. A click moves the cursor to that button
                // and opens its section, just like navigating there and pressing submit.
                btn.onClick.AddListener(() =>
                {
                    _selectedMainMenuButton = type;
                    UpdateMainMenuButtonHighlight();
                    ActivateSelectedMainMenuButtonAction();
                });
            }
        }

        void HandleMainMenuInput()
        {
            // The buttons are ordered top to bottom, so pushing up (y > 0.5) moves to the previous
            // enum value. For example, from Dict up goes to Chara. Small stick tilts within ±0.5
            // are ignored.
            if (_navigationInput.y > 0.5f) MoveMainMenuSelection(-1);
            else if (_navigationInput.y < -0.5f) MoveMainMenuSelection(1);

            if (_submitButtonPressedThisFrame) ActivateSelectedMainMenuButtonAction();
            // Cancel at the top level closes the whole menu rather than stepping back.
            if (_cancelButtonPressedThisFrame) CloseMenu();
        }

        private Vector2 FilterNavigationInputByCooldown(Vector2 navigationInput)
        {
            if (navigationInput == Vector2.zero) return Vector2.zero;
            // For example, an input accepted at t = 1.00 s blocks inputs at 1.10 s, while an input
            // at 1.20 s passes because 1.20 ≥ 1.18. Rejected inputs do not restart the cooldown.
            if (Time.time < _lastNavigationInputTime + NavigationInputCooldown) return Vector2.zero;

            _lastNavigationInputTime = Time.time;
            return navigationInput;
        }

        void MoveMainMenuSelection(int direction)
        {
            MainButtonType[] buttonValues = (MainButtonType[])System.Enum.GetValues(typeof(MainButtonType));
            int currentIndex = System.Array.IndexOf(buttonValues, _selectedMainMenuButton);
            // Adding Length before the modulo keeps the index non-negative and wraps around. For
            // example, from Chara (0) moving -1 gives (0 - 1 + 6) % 6 = 5, which is Title; from
            // Title moving +1 gives 0, which is Chara.
            int targetIndex = (currentIndex + direction + buttonValues.Length) % buttonValues.Length;

            // The cursor sound plays only when the index actually changes.
            if (currentIndex != targetIndex && SEManager.Instance != null)
            {
                SEManager.Instance.PlaySE("A_CursorMove", 1.0f);
            }

            _selectedMainMenuButton = buttonValues[targetIndex];
            UpdateMainMenuButtonHighlight();
            UpdateMainDescriptionText();
            // Clears the navigation input it has just used, so nothing later in this frame acts on
            // it.
            _navigationInput = Vector2.zero;
        }

        void UpdateMainMenuButtonHighlight()
        {
            if (_mainButtonConfigs == null) return;
            foreach (var kvp in _mainButtonConfigs)
            {
                if (kvp.Value.highlightImage != null)
                {
                    // Exactly the entry matching the cursor gets its highlight enabled; every
                    // other highlight is switched off.
                    kvp.Value.highlightImage.enabled = (kvp.Key == _selectedMainMenuButton);
                }
            }
        }
        void SetAllMainMenuButtonsToInactiveSprite()
        {
            if (_mainButtonConfigs == null) return;
            foreach (var config in _mainButtonConfigs.Values)
            {
                if (config.button != null)
                {
                    Image img = config.button.GetComponent<Image>();
                    if (img != null) img.sprite = config.inactive;
                }
            }
        }

        // 選択されたボタンのスプライトをActive状態にする（例: CHARAスプライト）
        void SetMainMenuButtonToActiveSprite(MainButtonType type)
        {
            // A missing entry, or an entry whose button was never created, is skipped silently.
            if (_mainButtonConfigs != null && _mainButtonConfigs.TryGetValue(type, out var config) && config.button != null)
            {
                Image img = config.button.GetComponent<Image>();
                if (img != null) img.sprite = config.active;
            }
        }

        // キャンセルされたボタンのスプライトをInactive状態に戻す
        private void SetMainMenuButtonToInactiveSprite(MainButtonType type)
        {
            if (_mainButtonConfigs != null && _mainButtonConfigs.TryGetValue(type, out var config) && config.button != null)
            {
                Image img = config.button.GetComponent<Image>();
                if (img != null) img.sprite = config.inactive;
            }
        }

        /// <summary>
        /// Opens the section under the cursor. Every branch sets the mode first, then reverts to
        /// Menu and restores the inactive sprite if the controller is missing, writing a notice
        /// into the description label instead.
        /// </summary>
        void ActivateSelectedMainMenuButtonAction()
        {
            // 決定音
            if (SEManager.Instance != null)
            {
                SEManager.Instance.PlaySE("A_decision_lab", 1.0f);
            }

            // スプライト変更
            SetAllMainMenuButtonsToInactiveSprite();
            // Only the chosen button shows its active sprite, which marks the open section
            // separately from the cursor highlight.
            SetMainMenuButtonToActiveSprite(_selectedMainMenuButton);

            // 各ビューの表示制御
            HideAllSubViews();

            // HideAllSubViews has just run, so at most one sub-view is open after this switch.
            switch (_selectedMainMenuButton)
            {
                case MainButtonType.Chara:
                    _currentMenuMode = MenuMode.Chara;
                    if (_characterViewController != null)
                    {
                        // Passes the list loaded in Awake, which may be empty but is not null.
                        _characterViewController.ShowView(_allCharacterDataList, _mainDescriptionText);
                    }
                    else
                    {
                        Debug.LogError("CharacterViewControllerがアタッチされていません！");
                        if (_mainDescriptionText != null) _mainDescriptionText.text = "キャラクター表示の準備ができていません。";
                        _currentMenuMode = MenuMode.Menu;
                        SetMainMenuButtonToInactiveSprite(_selectedMainMenuButton);
                    }
                    break;
                case MainButtonType.Dict:
                    _currentMenuMode = MenuMode.Dict;
                    if (_dictionaryViewController != null)
                    {
                        _dictionaryViewController.ShowView(_mainDescriptionText);
                    }
                    else
                    {
                        Debug.LogError("DictionaryViewControllerが設定されていません！");
                        if (_mainDescriptionText != null) _mainDescriptionText.text = "用語集表示の準備ができていません。";
                        _currentMenuMode = MenuMode.Menu;
                        SetMainMenuButtonToInactiveSprite(_selectedMainMenuButton);
                    }
                    break;
                case MainButtonType.Option:
                    _currentMenuMode = MenuMode.Option;
                    if (_optionViewController != null)
                    {
                        _optionViewController.ShowView(_mainDescriptionText);
                    }
                    else
                    {
                        Debug.LogError("OptionViewControllerが設定されていません！");
                        if (_mainDescriptionText != null) _mainDescriptionText.text = "オプション表示の準備ができていません。";
                        _currentMenuMode = MenuMode.Menu;
                        SetMainMenuButtonToInactiveSprite(_selectedMainMenuButton);
                    }
                    break;
                case MainButtonType.Save:
                // break をなくして case 文の実装は Load と同一なので結合
                case MainButtonType.Load:
                    // Both buttons share this branch; the mode and ShowView's first argument
                    // distinguish saving from loading.
                    _currentMenuMode = (_selectedMainMenuButton == MainButtonType.Save) ? MenuMode.Save : MenuMode.Load;
                    if (_saveLoadViewController != null)
                    {
                        // Hands this menu to the save/load view before showing it.
                        _saveLoadViewController.SetDetailedMenuReference(this);
                        _saveLoadViewController.ShowView(_selectedMainMenuButton == MainButtonType.Save, _mainDescriptionText, null);
                    }
                    else
                    {
                        Debug.LogError("SaveLoadViewControllerが設定されていません！");
                        if (_mainDescriptionText != null) _mainDescriptionText.text = (_selectedMainMenuButton == MainButtonType.Save) ? "セーブ機能の準備ができていません。" : "ロード機能の準備ができていません。";
                        _currentMenuMode = MenuMode.Menu;
                        SetMainMenuButtonToInactiveSprite(_selectedMainMenuButton);
                    }
                    break;
                case MainButtonType.Title:
                    // タイトル確認は既存 CardLayout のビューではなく WindowSystem の YesNoOverlayWindow 経由で開く。
                    // DetailedMenu 側は「開く」だけを担当し、Yes/No の見た目と入力処理は Window adapter に寄せる。
                    _currentMenuMode = MenuMode.TitleConfirm;
                    if (_titleConfirmationController != null)
                    {
                        // Runs again here in case the adapter was not ready; thanks to its early
                        // return, it configures the adapter only once.
                        EnsureTitleConfirmationAdapter();
                        _titleConfirmationAdapter.Open(_titleConfirmationController, this, _mainDescriptionText);
                    }
                    else
                    {
                        Debug.LogError("TitleConfirmationControllerが設定されていません！");
                        if (_mainDescriptionText != null) _mainDescriptionText.text = "タイトル確認画面の準備ができていません。";
                        _currentMenuMode = MenuMode.Menu;
                        SetMainMenuButtonToInactiveSprite(_selectedMainMenuButton);
                    }
                    break;
                default:
                    // Reached only for a value outside the six handled above; it reports the
                    // section as unavailable and stays in Menu mode.
                    if (_mainDescriptionText != null) _mainDescriptionText.text = $"{_selectedMainMenuButton} は準備中です。";
                    _currentMenuMode = MenuMode.Menu;
                    SetMainMenuButtonToInactiveSprite(_selectedMainMenuButton);
                    break;
            }
        }

        void UpdateMainDescriptionText()
        {
            if (_mainDescriptionText == null) return;
            // Runs on cursor moves, on ShowMenu and on ReturnToMainMenu, so the label always
            // describes the button under the cursor while in Menu mode.
            switch (_selectedMainMenuButton)
            {
                case MainButtonType.Chara: _mainDescriptionText.text = "キャラクターの情報を確認します。"; break;
                case MainButtonType.Dict: _mainDescriptionText.text = "ゲーム中に登場した用語を確認します。"; break;
                case MainButtonType.Option: _mainDescriptionText.text = "各種設定を変更します。"; break;
                case MainButtonType.Save: _mainDescriptionText.text = "現在のゲームを保存します。"; break;
                case MainButtonType.Load: _mainDescriptionText.text = "保存したゲームを読み込みます。"; break;
                case MainButtonType.Title: _mainDescriptionText.text = "タイトル画面に戻ります。"; break;
                default: _mainDescriptionText.text = ""; break; // 説明文をクリア
            }
        }

        void HideAllSubViews()
        {
            if (_characterViewController != null) _characterViewController.HideView();
            if (_dictionaryViewController != null) _dictionaryViewController.HideView();
            if (_optionViewController != null) _optionViewController.HideView();
            if (_saveLoadViewController != null) _saveLoadViewController.HideView();
            // The adapter takes precedence. The controller is hidden directly here only when no
            // adapter exists, because the adapter otherwise handles the confirmation window.
            if (_titleConfirmationAdapter != null) _titleConfirmationAdapter.Close();
            else if (_titleConfirmationController != null) _titleConfirmationController.HideView();
        }

        /// <summary>
        /// Reuses an adapter already under this object, including inactive ones. Otherwise it
        /// creates one on an inactive child, so no Unity callbacks run on it before ConfigureYesNo
        /// gives it the prefab and overlay root; it is activated after that, because its Yes
        /// handler starts a coroutine on it.
        /// </summary>
        private void EnsureTitleConfirmationAdapter()
        {
            // Awake and the Title branch both call this, so the early return keeps the adapter
            // from being looked up or configured more than once.
            if (_titleConfirmationAdapter != null) return;

            // Passing true also finds adapters on inactive children.
            _titleConfirmationAdapter = GetComponentInChildren<NovelGame.WindowSystem.TitleConfirmationWindowAdapter>(true);
            if (_titleConfirmationAdapter == null)
            {
                GameObject adapterObject = new GameObject("TitleConfirmationWindowAdapter");
                adapterObject.transform.SetParent(transform, false);
                adapterObject.SetActive(false);
                _titleConfirmationAdapter = adapterObject.AddComponent<NovelGame.WindowSystem.TitleConfirmationWindowAdapter>();
            }

            // Yes/No ウィンドウのプレハブと表示先をアダプターに渡す
            _titleConfirmationAdapter.ConfigureYesNo(_titleConfirmYesNoPrefab, _overlayRoot);
            _titleConfirmationAdapter.gameObject.SetActive(true);
        }

        /// <summary>
        /// Plays the cancel sound, closes every sub-view and puts the cursor, active sprite,
        /// highlight and description back on the given button, so the user returns to the section
        /// they just left.
        /// </summary>
        void ReturnToMainMenu(MainButtonType lastSelectedButtonInMain)
        {
            if (SEManager.Instance != null)
            {
                SEManager.Instance.PlaySE("A_cancel_pocket", 1.0f); // キャンセル音
            }
            HideAllSubViews();
            _currentMenuMode = MenuMode.Menu;
            _selectedMainMenuButton = lastSelectedButtonInMain; // 必要に応じて選択ボタンを更新

            // メインメニューボタンのハイライトを元に戻す
            SetAllMainMenuButtonsToInactiveSprite();
            SetMainMenuButtonToActiveSprite(_selectedMainMenuButton); // 最後に選んでいたやつにハイライト
            UpdateMainMenuButtonHighlight(); // ハイライト状態の再描画
            UpdateMainDescriptionText();
        }

        /// <summary>
        /// Always puts the cursor back on Chara, whichever section was open.
        /// </summary>
        public void ReturnToMainMenu()
        {
            ReturnToMainMenu(MainButtonType.Chara);
        }
    }
}
