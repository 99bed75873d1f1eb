/*
 * Runs the title-screen menu. Input System callbacks turn navigate, submit and cancel into
 * per-frame fields, and each Update passes them to the handler for the current menu state: the
 * main list, the load window, the options window or the quit confirmation. The four main entries
 * each get a generated underline and an action. Moving the selection grows the underline and
 * slides a pulsing cursor icon beside the row. Continue and Option hide the main buttons and
 * create a prefab window under SaveFiles, driven by its own controller; closing destroys it and
 * ClearAllSelections returns to the main state. The input fields are reset at the end of every
 * Update, so each press is acted on in one frame only.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using NovelGame.WindowSystem;

namespace NovelGame
{
    public class SceneSwitcher : MonoBehaviour
    {
        /// <summary>
        /// Chooses which input handler Update calls each frame. Every screen-opening click sets it,
        /// and ClearAllSelections or HideQuitConfirmationInternal return it to Main.
        /// </summary>
        private enum TitleMenuState
        {
            Main,
            SaveLoad,
            Option,
            QuitConfirmation
        }

        /// <summary>
        /// All durations are in seconds of unscaled time, so the animations also run while
        /// Time.timeScale is zero.
        /// </summary>
        const float SelectionLineExpandDuration = 0.13f;
        const float CurrentIconMoveDuration = 0.09f;
        /// <summary>
        /// One full fade-out-and-in of the cursor icon takes this long. The minimum alpha is a
        /// multiplier on the icon's own alpha, not an absolute value.
        /// </summary>
        const float CurrentIconPulseCycleDuration = 1.6f;
        const float CurrentIconPulseMinimumAlpha = 0.45f;

        [Header("UI Objects")]
        [SerializeField] private GameObject StartObject;

        [SerializeField] private GameObject ContinueObject;

        [SerializeField] private GameObject OptionObject;

        [SerializeField] private GameObject GameoverObject;

        [SerializeField] private GameObject CurrentIcon;

        [SerializeField] private GameObject SaveFiles;

        [Header("Prefabs")]
        [SerializeField] private GameObject saveFileBackgroundPrefab;
        [SerializeField] private GameObject titleOptionBackgroundPrefab;
        [SerializeField] private GameObject optionContentsPrefab;
        [SerializeField] private GameObject titleConfigPrefab;
        [SerializeField] private GameObject titleLoadPrefab;

        /// <summary>
        /// Destroyed by ClearAllSelections whenever it is set.
        /// </summary>
        private GameObject _currentBackgroundInstance;

        [Header("Sprites")]
        [SerializeField] private Sprite _selectedSprite;

        [SerializeField] private Sprite _readSkipInactiveSprite;
        [SerializeField] private Sprite _readSkipActiveSprite;

        [SerializeField] private Sprite _wholeSkipInactiveSprite;
        [SerializeField] private Sprite _wholeSkipActiveSprite;

        [SerializeField] private Sprite _textSEOnInactiveSprite;
        [SerializeField] private Sprite _textSEOnActiveSprite;
        [SerializeField] private Sprite _textSEOffInactiveSprite;
        [SerializeField] private Sprite _textSEOffActiveSprite;

        [Header("Confirmation Button Sprites")]
        [SerializeField] private Sprite _yesButtonActiveSprite;

        [SerializeField] private Sprite _yesButtonInactiveSprite;
        [SerializeField] private Sprite _noButtonActiveSprite;
        [SerializeField] private Sprite _noButtonInactiveSprite;

        [Header("Confirmation Prefabs")]
        [SerializeField] private GameObject quitConfirmationViewPrefab;
        /// <summary>
        /// Created on first use by EnsureQuitConfirmationAdapter and kept for later openings.
        /// </summary>
        private QuitConfirmationWindowAdapter _quitConfirmationAdapter;

        [Header("Controllers")]
        [SerializeField] private SaveLoadViewController _saveLoadViewController;
        [SerializeField] private OptionViewController _optionViewController;

        private TitleMenuState _currentState;
        private GameControls _gameControls;
        /// <summary>
        /// Written by the input callbacks and read by the state handlers. Update zeroes it after
        /// dispatch, so a direction counts for a single frame.
        /// </summary>
        private Vector2 _navigationInput;
        /// <summary>
        /// Latch that turns a held direction into one step: it is set on the first non-zero value
        /// and cleared only by a zero value or a cancel.
        /// </summary>
        private bool _navigationHeld;
        /// <summary>
        /// Both press fields are set by the callbacks and cleared at the end of Update.
        /// </summary>
        private bool _submitButtonPressedThisFrame;
        private bool _cancelButtonPressedThisFrame;
        /// <summary>
        /// Each entry holds the button object, the underline image created for it, and the action
        /// run on click or submit. The list order defines the selection index.
        /// </summary>
        private List<(GameObject obj, Image selection, System.Action action)> _mainMenuItems;
        private int _selectedMainMenuIndex;
        private Coroutine _selectionLineAnimationCoroutine;
        private Coroutine _currentIconAnimationCoroutine;
        private Image _currentIconImage;
        /// <summary>
        /// Replaced in Start by the icon's own scale and colour, so the animations always return to
        /// the values set in the scene.
        /// </summary>
        private Vector3 _currentIconBaseScale = Vector3.one;
        private Color _currentIconBaseColor = Color.white;
        /// <summary>
        /// With one column, MoveSaveLoadSelection treats the slots as a single vertical list.
        /// </summary>
        private readonly int gridDictionaryColumns = 1;
        GameObject charaView;
        SaveLoadContent currentSelectedSaveLoadContent;
        private SaveLoadFile[] saveLoadFiles = new SaveLoadFile[20];
        SaveFileManager _saveFileManager;
        private GameObject _optionBackgroundInstance;
        private GameObject _titleConfigInstance;
        private FinalMenuOptionController _titleConfigController;
        private GameObject _titleLoadInstance;
        private FinalMenuSaveLoadController _titleLoadController;
        private Coroutine _titleLoadAnimationCoroutine;
        /// <summary>
        /// Set while the load window's close animation runs, so a second cancel or click does not
        /// start another close.
        /// </summary>
        private bool _isClosingTitleLoad;

        private GameObject _quitConfirmationInstance;
        private FinalYesNoConfirmController _quitConfirmationController;
        /// <summary>
        /// One-shot switch read by HideQuitConfirmationInternal and reset to true there, so only
        /// the call that cleared it skips the cancel sound.
        /// </summary>
        private bool _playQuitCancelSound = true;

        /// <summary>
        /// Looks up the SaveFileManager the first time it is needed and caches it. While none
        /// exists, every access searches again and returns null.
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

        /// <summary>
        /// The controls are created here because OnEnable, which runs after Awake, subscribes to
        /// them right away.
        /// </summary>
        void Awake()
        {
            _gameControls = new GameControls();
        }

        /// <summary>
        /// Subscriptions mirror OnDisable exactly, so disabling and re-enabling the component never
        /// attaches a handler twice.
        /// </summary>
        void OnEnable()
        {
            _gameControls.Gameplay.Enable();
            _gameControls.Gameplay.Navigate.performed += OnNavigate;
            _gameControls.Gameplay.Navigate.canceled += OnNavigateCanceled;
            _gameControls.Gameplay.Submit.performed += OnSubmit;
            _gameControls.Gameplay.Cancel.performed += OnCancel;
        }

        void OnDisable()
        {
            _gameControls.Gameplay.Navigate.performed -= OnNavigate;
            _gameControls.Gameplay.Navigate.canceled -= OnNavigateCanceled;
            _gameControls.Gameplay.Submit.performed -= OnSubmit;
            _gameControls.Gameplay.Cancel.performed -= OnCancel;
            _gameControls.Gameplay.Disable();
        }

        /// <summary>
        /// A zero vector releases the latch. Any other value is stored only when the latch is open.
        /// Example: pushing the stick up gives (0,1) and stores it once; further performed events
        /// while it stays pushed are ignored until it returns to centre.
        /// </summary>
        void OnNavigate(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            Vector2 inputValue = context.ReadValue<Vector2>();

            if (inputValue == Vector2.zero)
            {
                _navigationHeld = false;
                _navigationInput = Vector2.zero;
                return;
            }

            if (_navigationHeld)
            {
                return;
            }

            _navigationHeld = true;
            _navigationInput = inputValue;
        }

        /// <summary>
        /// Releasing the control reopens the latch so the next push registers as a new step.
        /// </summary>
        void OnNavigateCanceled(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            _navigationHeld = false;
            _navigationInput = Vector2.zero;
        }

        /// <summary>
        /// Only sets a flag; the press is handled in the next Update by whichever state is active.
        /// </summary>
        void OnSubmit(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            _submitButtonPressedThisFrame = true;
        }

        void OnCancel(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            _cancelButtonPressedThisFrame = true;
        }

        /// <summary>
        /// 初期化処理
        /// </summary>
        public void Start()
        {
            // Index 0 is Start, 1 Continue, 2 Option and 3 Gameover. Each row's underline is
            // created hidden and shown later by UpdateMainMenuSelection.
            _mainMenuItems = new List<(GameObject obj, Image selection, System.Action action)>
            {
                (StartObject, attachSelection(StartObject, false), OnStartButtonClick),
                (ContinueObject, attachSelection(ContinueObject, false), OnContinueButtonClick),
                (OptionObject, attachSelection(OptionObject, false), OnOptionButtonClick),
                (GameoverObject, attachSelection(GameoverObject, false), OnGameoverButtonClick)
            };

            // Without an icon the menu still works, but the pulse and slide animations are
            // skipped.
            if (CurrentIcon == null)
            {
                Debug.LogError("SceneSwitcher: CurrentIcon が設定されていません。TitleScene の CurrentIcon をアサインしてください。");
            }
            else
            {
                _currentIconImage = CurrentIcon.GetComponent<Image>();
                if (_currentIconImage != null)
                {
                    // Raycasts are turned off so the icon never catches clicks meant for the
                    // buttons underneath it.
                    _currentIconImage.raycastTarget = false;
                    _currentIconBaseColor = _currentIconImage.color;
                    // The pulse loop keeps running for as long as _currentIconImage is non-null.
                    StartCoroutine(AnimateCurrentIconPulse());
                }

                RectTransform currentIconRectTransform = CurrentIcon.GetComponent<RectTransform>();
                if (currentIconRectTransform != null)
                {
                    _currentIconBaseScale = currentIconRectTransform.localScale;
                }
            }

            for (int i = 0; i < _mainMenuItems.Count; i++)
            {
                // A per-iteration copy is needed because a C# for-loop variable is shared by all
                // lambdas; without it every listener would see the final count.
                int index = i;
                Button button = _mainMenuItems[i].obj.GetComponent<Button>();
                if (button != null)
                {
                    // A click first moves the keyboard selection to the clicked row, so the
                    // underline and icon match, and then runs that row's action.
                    button.onClick.AddListener(() =>
                    {
                        _selectedMainMenuIndex = index;
                        UpdateMainMenuSelection();
                        _mainMenuItems[index].action();
                    });
                }
            }

            // Falls back to a SaveLoadViewController on this same object. The view is hidden at
            // startup so the title opens on the main menu.
            if (_saveLoadViewController == null)
            {
                _saveLoadViewController = GetComponent<SaveLoadViewController>();
            }
            if (_saveLoadViewController != null)
            {
                _saveLoadViewController.HideView();
            }
            else
            {
                Debug.LogError("SaveLoadViewControllerがこのオブジェクトにアタッチされていません！");
            }

            // Selecting row 0 here starts both the underline and the icon animations for the first
            // entry.
            _selectedMainMenuIndex = 0;
            UpdateMainMenuSelection();
            SetMainButtonsActive(true);

            // Stored options are applied to the BGM and SE managers before the title music starts,
            // so the first playback uses the saved settings.
            CurrentOptionStore.OptionRequest or = CurrentOptionStore.Instance.CreateOptionRequest();

            if (BGMManager.Instance != null)
            {
                BGMManager.Instance.LoadOptions(or);
            }

            if (SEManager.Instance != null)
            {
                SEManager.Instance.LoadOptions(or);
            }

            // Starts the title track by name.
            BGMManager.Instance.PlayBGM("20260715_Templete46(temp33arrange)");
        }

        void Update()
        {
            // This frame's pointer activity and the three input values are passed by reference to
            // UIInputConflictResolver before any handler reads them. The handlers see whatever
            // values it leaves.
            UIInputConflictResolver.Resolve(
                WasPointerInteractionThisFrame(),
                ref _navigationInput,
                ref _submitButtonPressedThisFrame,
                ref _cancelButtonPressedThisFrame);

            // Only the handler for the current state reads input, so an open window takes all keys
            // away from the main list.
            switch (_currentState)
            {
                case TitleMenuState.Main:
                    HandleMainMenuInput();
                    break;

                case TitleMenuState.SaveLoad:
                    HandleSaveLoadInput();
                    break;

                case TitleMenuState.Option:
                    HandleOptionInput();
                    break;

                case TitleMenuState.QuitConfirmation:
                    HandleQuitConfirmationInput();
                    break;
            }

            // Resetting here makes a press act once: the callbacks set the fields, one Update uses
            // them, and they are cleared before the next frame.
            _submitButtonPressedThisFrame = false;
            _cancelButtonPressedThisFrame = false;
            _navigationInput = Vector2.zero;
        }

        /// <summary>
        /// Returns true while the left mouse button is held or on the frame it is released, and
        /// likewise for the primary touch. A device that is absent counts as no interaction.
        /// </summary>
        static bool WasPointerInteractionThisFrame()
        {
            bool mousePressed = Mouse.current != null &&
                (Mouse.current.leftButton.isPressed || Mouse.current.leftButton.wasReleasedThisFrame);
            bool touchPressed = Touchscreen.current != null &&
                (Touchscreen.current.primaryTouch.press.isPressed ||
                 Touchscreen.current.primaryTouch.press.wasReleasedThisFrame);

            return mousePressed || touchPressed;
        }

        /// <summary>
        /// Up beyond 0.5 moves toward the top of the list (index minus one) and down moves toward
        /// the bottom. Navigation and submit can both happen in the same frame, in that order.
        /// </summary>
        private void HandleMainMenuInput()
        {
            if (_navigationInput.y > 0.5f)
            {
                MoveMainMenuSelection(-1);
            }
            else if (_navigationInput.y < -0.5f)
            {
                MoveMainMenuSelection(1);
            }

            if (_submitButtonPressedThisFrame)
            {
                _mainMenuItems[_selectedMainMenuIndex].action();
            }
        }

        /// <summary>
        /// While the load window exists, vertical input is passed on with up mapped to -1. The move
        /// sound plays only when the controller reports that the selection moved. Navigation or
        /// submit ends the frame's handling, so a cancel in the same frame is not seen.
        /// </summary>
        private void HandleSaveLoadInput()
        {
            if (_titleLoadInstance != null)
            {
                if (Mathf.Abs(_navigationInput.y) >= 0.5f)
                {
                    if (_titleLoadController != null &&
                        _titleLoadController.MoveSelectionFromInput(_navigationInput.y > 0f ? -1 : 1))
                    {
                        if (SEManager.Instance != null)
                        {
                            SEManager.Instance.PlaySE("A_CursorMove");
                        }
                    }

                    return;
                }

                if (_submitButtonPressedThisFrame)
                {
                    if (_titleLoadController != null)
                    {
                        _titleLoadController.SubmitSelectionFromInput();
                    }

                    return;
                }
            }

            // Also reached when no load window exists; CloseTitleLoad then only returns to the
            // main menu.
            if (_cancelButtonPressedThisFrame)
            {
                SEManager.Instance.PlaySE("A_cancel_pocket");
                CloseTitleLoad();
                return;
            }
        }

        /// <summary>
        /// Both axes go to the options controller, because its layout can move sideways as well as
        /// up and down. The order navigation, submit, cancel means only one of them acts per frame.
        /// </summary>
        private void HandleOptionInput()
        {
            if (_titleConfigInstance != null)
            {
                if (Mathf.Abs(_navigationInput.x) >= 0.5f || Mathf.Abs(_navigationInput.y) >= 0.5f)
                {
                    if (_titleConfigController != null &&
                        _titleConfigController.HandleNavigationInputFromInputManager(_navigationInput))
                    {
                        if (SEManager.Instance != null)
                        {
                            SEManager.Instance.PlaySE("A_CursorMove");
                        }
                    }

                    return;
                }

                if (_submitButtonPressedThisFrame)
                {
                    if (_titleConfigController != null)
                    {
                        _titleConfigController.SubmitSelectionFromInput();
                    }

                    return;
                }

                // Cancel is offered to the controller first. If it consumes the cancel (returns
                // true), for example to back out of an inner choice, only the sound plays;
                // otherwise the whole window closes.
                if (_cancelButtonPressedThisFrame)
                {
                    if (_titleConfigController != null && _titleConfigController.CancelSelectionFromInput())
                    {
                        if (SEManager.Instance != null)
                        {
                            SEManager.Instance.PlaySE("A_cancel_pocket");
                        }

                        return;
                    }

                    CloseTitleConfig();
                    return;
                }
            }

            // Used when the state is Option but no config window exists: it hides the older option
            // view if it is showing and returns to the main menu.
            if (_cancelButtonPressedThisFrame)
            {
                SEManager.Instance.PlaySE("A_cancel_pocket");
                if (_optionViewController != null && _optionViewController.IsViewActive())
                {
                    _optionViewController.HideView();
                }

                ClearAllSelections();
                return;
            }
        }

        /// <summary>
        /// The four buttons and the cursor icon are always shown or hidden together, so the icon
        /// never floats without its menu.
        /// </summary>
        private void SetMainButtonsActive(bool isActive)
        {
            foreach (var menuItem in _mainMenuItems)
            {
                menuItem.obj.SetActive(isActive);
            }

            if (CurrentIcon != null)
            {
                CurrentIcon.SetActive(isActive);
            }
        }

        /// <summary>
        /// The selection wraps around. With four items, index 0 and direction -1 give (0 - 1 + 4) %
        /// 4 = 3, the last row. The index stays the same only when the list has a single item, and
        /// then no sound plays.
        /// </summary>
        void MoveMainMenuSelection(int direction)
        {
            int nextIndex = (_selectedMainMenuIndex + direction + _mainMenuItems.Count) % _mainMenuItems.Count;

            if (nextIndex != _selectedMainMenuIndex)
            {
                _selectedMainMenuIndex = nextIndex;
                UpdateMainMenuSelection();
                SEManager.Instance.PlaySE("A_CursorMove");
            }
        }

        /// <summary>
        /// The previous underline animation is stopped first so two coroutines never fight over one
        /// scale. Unselected lines are hidden and reset to full width. The selected line starts at
        /// zero x-scale and grows from its left pivot.
        /// </summary>
        void UpdateMainMenuSelection()
        {
            if (_selectionLineAnimationCoroutine != null)
            {
                StopCoroutine(_selectionLineAnimationCoroutine);
                _selectionLineAnimationCoroutine = null;
            }

            Image selectedLine = null;
            for (int i = 0; i < _mainMenuItems.Count; i++)
            {
                bool isSelected = i == _selectedMainMenuIndex;
                Image selectionLine = _mainMenuItems[i].selection;

                selectionLine.enabled = isSelected;
                selectionLine.rectTransform.localScale = isSelected ? new Vector3(0f, 1f, 1f) : Vector3.one;

                if (isSelected)
                {
                    selectedLine = selectionLine;
                }
            }

            // 線アニメーション開始 (極短い時間で滑らかに表示)
            if (selectedLine != null)
            {
                _selectionLineAnimationCoroutine = StartCoroutine(AnimateSelectionLine(selectedLine));
            }

            // CurrentIcon: 選択行の左側に配置（シンプルな滑りアニメ）
            if (CurrentIcon == null || _mainMenuItems.Count == 0)
            {
                return;
            }

            // The icon is placed at the row's height, with its centre half its own width to the
            // left of the row's left edge. Example: row x 0 with xMin -100 and icon width 40 gives
            // x = -120.
            RectTransform selectedRectTransform = _mainMenuItems[_selectedMainMenuIndex].obj.GetComponent<RectTransform>();
            RectTransform iconRectTransform = CurrentIcon.GetComponent<RectTransform>();

            if (selectedRectTransform == null || iconRectTransform == null)
            {
                return; // レイアウトコンポーネント未設定時の防御
            }

            // ポジション計算: 選択行の左側に配置
            Vector2 targetPosition = new Vector2(
                selectedRectTransform.anchoredPosition.x + selectedRectTransform.rect.xMin - iconRectTransform.rect.width * 0.5f,
                selectedRectTransform.anchoredPosition.y
            );

            // Stopping the running slide lets the new one start from wherever the icon is now, so
            // rapid key presses stay smooth.
            if (_currentIconAnimationCoroutine != null)
            {
                StopCoroutine(_currentIconAnimationCoroutine);
            }

            // An interrupted slide can leave the icon scaled up, so the base scale is restored
            // before the new slide starts.
            iconRectTransform.localScale = _currentIconBaseScale;
            _currentIconAnimationCoroutine = StartCoroutine(AnimateCurrentIcon(iconRectTransform, targetPosition));
            CurrentIcon.SetActive(true);
        }

        /// <summary>
        /// SmoothStep eases the growth over 0.13 s. The final assignment makes sure the line ends
        /// at exactly full width even when the last frame overshoots the duration.
        /// </summary>
        IEnumerator AnimateSelectionLine(Image selectionLine)
        {
            RectTransform lineRect = selectionLine.rectTransform;
            float elapsed = 0f;
            while (elapsed < SelectionLineExpandDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.SmoothStep(0f, 1f, elapsed / SelectionLineExpandDuration);
                lineRect.localScale = new Vector3(t, 1f, 1f);
                yield return null;
            }

            lineRect.localScale = Vector3.one;
            _selectionLineAnimationCoroutine = null;
        }

        /// <summary>
        /// The icon slides by eased Lerp and gets a small size bump, sin(t·π)·0.08: zero at both
        /// ends and 8% at t = 0.5. At the end it snaps to the exact target and base scale.
        /// </summary>
        IEnumerator AnimateCurrentIcon(RectTransform iconRect, Vector2 targetPosition)
        {
            Vector2 startPosition = iconRect.anchoredPosition;
            float elapsed = 0f;

            while (elapsed < CurrentIconMoveDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.SmoothStep(0f, 1f, elapsed / CurrentIconMoveDuration);
                iconRect.anchoredPosition = Vector2.Lerp(startPosition, targetPosition, t);
                // わずかに拡大して滑る感じ（途中でスケールアップ）
                float scaleBump = Mathf.Sin(t * Mathf.PI) * 0.08f;
                iconRect.localScale = _currentIconBaseScale * (1f + scaleBump);
                yield return null;
            }

            iconRect.anchoredPosition = targetPosition;
            iconRect.localScale = _currentIconBaseScale;
            _currentIconAnimationCoroutine = null;
        }

        /// <summary>
        /// The pulse value runs 0 to 1 to 0 once every 1.6 s. The −π/2 phase makes it start at 0,
        /// so at elapsed 0 the alpha factor is 0.45 and at 0.8 s it is 1. That factor multiplies
        /// the icon's base alpha.
        /// </summary>
        IEnumerator AnimateCurrentIconPulse()
        {
            float elapsed = 0f;
            while (_currentIconImage != null)
            {
                elapsed += Time.unscaledDeltaTime;
                float pulse = (Mathf.Sin(elapsed / CurrentIconPulseCycleDuration * Mathf.PI * 2f - Mathf.PI * 0.5f) + 1f) * 0.5f;
                Color color = _currentIconBaseColor;
                color.a = _currentIconBaseColor.a * Mathf.Lerp(CurrentIconPulseMinimumAlpha, 1f, pulse);
                _currentIconImage.color = color;
                yield return null;
            }
        }

        /// <summary>
        /// Raises the load-requested event with "new_game" and then asks the save manager to load
        /// with an empty file name.
        /// </summary>
        void OnStartButtonClick()
        {
            SEManager.Instance.PlaySE("A_decision_lab");

            GameEvents.Trigger.LoadRequested("new_game");
            SaveFileManagerRef.LoadGame("", false, true);
        }

        /// <summary>
        /// The state changes before the window is built, so the next Update already sends input to
        /// HandleSaveLoadInput.
        /// </summary>
        void OnContinueButtonClick()
        {
            SEManager.Instance.PlaySE("A_decision_lab");
            _currentState = TitleMenuState.SaveLoad;
            SetMainButtonsActive(false);
            ShowTitleLoad();
        }

        /// <summary>
        /// If the prefab or the SaveFiles parent is missing, it logs and returns to the main menu.
        /// Otherwise the window is created under SaveFiles, centred, and animated open from zero
        /// scale. The controller is added if the prefab lacks one.
        /// </summary>
        private void ShowTitleLoad()
        {
            GameObject titleLoadPrefab = ResolveTitleLoadPrefab();
            if (titleLoadPrefab == null || SaveFiles == null)
            {
                Debug.LogError("TitleLoadプレハブまたはSaveFilesが設定されていません。");
                ClearAllSelections();
                return;
            }

            _isClosingTitleLoad = false;
            _titleLoadInstance = Instantiate(titleLoadPrefab, SaveFiles.transform);
            CenterWindowWithoutResizing(_titleLoadInstance.transform as RectTransform);
            // The previous window coroutine is handed over so it is stopped before the new open
            // animation starts.
            _titleLoadAnimationCoroutine = PlayWindowOpenScaleAnimation(_titleLoadInstance.transform, _titleLoadAnimationCoroutine);
            _titleLoadController = _titleLoadInstance.GetComponent<FinalMenuSaveLoadController>();
            if (_titleLoadController == null)
            {
                _titleLoadController = _titleLoadInstance.AddComponent<FinalMenuSaveLoadController>();
            }
            _titleLoadController.Initialize(false, null);

            // The close button is looked up by name and made clickable. Existing listeners are
            // removed so a click only runs CloseTitleLoad.
            Button closeButton = EnsureButton(FindChildRecursive(_titleLoadInstance.transform, "ClosedButton") ?? FindChildRecursive(_titleLoadInstance.transform, "Closedbutton"));
            if (closeButton != null)
            {
                closeButton.onClick.RemoveAllListeners();
                closeButton.onClick.AddListener(CloseTitleLoad);
            }
        }

        /// <summary>
        /// Returns the serialized load prefab, or null when none is assigned.
        /// </summary>
        private GameObject ResolveTitleLoadPrefab()
        {
            if (titleLoadPrefab != null)
            {
                return titleLoadPrefab;
            }

            return titleLoadPrefab;
        }

        /// <summary>
        /// With no window open this only returns to the main menu. A repeated call during the close
        /// animation is ignored. Otherwise the shrink animation runs and FinishCloseTitleLoad
        /// follows when it ends.
        /// </summary>
        private void CloseTitleLoad()
        {
            if (_titleLoadInstance == null)
            {
                ClearAllSelections();
                return;
            }

            if (_isClosingTitleLoad)
            {
                return;
            }

            _isClosingTitleLoad = true;
            _titleLoadAnimationCoroutine = PlayWindowCloseScaleAnimation(
                _titleLoadInstance.transform,
                _titleLoadAnimationCoroutine,
                FinishCloseTitleLoad);
        }

        /// <summary>
        /// Runs after the close animation: it destroys the window, clears every load-window field,
        /// and returns to the main menu.
        /// </summary>
        private void FinishCloseTitleLoad()
        {
            if (_titleLoadInstance != null)
            {
                Destroy(_titleLoadInstance);
                _titleLoadInstance = null;
            }

            _titleLoadAnimationCoroutine = null;
            _titleLoadController = null;
            _isClosingTitleLoad = false;
            ClearAllSelections();
        }

        /// <summary>
        /// The state changes before the window is built, so input goes to HandleOptionInput from
        /// the next frame.
        /// </summary>
        void OnOptionButtonClick()
        {
            SEManager.Instance.PlaySE("A_decision_lab");
            _currentState = TitleMenuState.Option;
            SetMainButtonsActive(false);
            ShowTitleConfig();
        }

        /// <summary>
        /// Unlike the load window, this one has no open animation. It is set at the centre and
        /// scaled straight to the configured window scale, 1.2 by default.
        /// </summary>
        private void ShowTitleConfig()
        {
            GameObject titleConfigPrefab = ResolveTitleConfigPrefab();
            if (titleConfigPrefab == null)
            {
                Debug.LogError("TitleConfigプレハブが設定されていません。");
                ClearAllSelections();
                return;
            }

            _titleConfigInstance = Instantiate(titleConfigPrefab, SaveFiles.transform);
            RectTransform rectTransform = _titleConfigInstance.transform as RectTransform;
            if (rectTransform != null)
            {
                rectTransform.anchoredPosition = Vector2.zero;
                rectTransform.localScale = Vector3.one * GetWindowTargetScale();
            }

            _titleConfigController = _titleConfigInstance.GetComponent<FinalMenuOptionController>();
            if (_titleConfigController == null)
            {
                _titleConfigController = _titleConfigInstance.AddComponent<FinalMenuOptionController>();
            }
            _titleConfigController.Initialize();

            // The close button gets the same rewiring as in the load window: found by name, made
            // clickable, and bound only to CloseTitleConfig.
            Transform closeTransform = FindChildRecursive(_titleConfigInstance.transform, "Closedbutton");
            if (closeTransform == null)
            {
                closeTransform = FindChildRecursive(_titleConfigInstance.transform, "ClosedButton");
            }
            Button closeButton = EnsureButton(closeTransform);
            if (closeButton != null)
            {
                closeButton.onClick.RemoveAllListeners();
                closeButton.onClick.AddListener(CloseTitleConfig);
            }
        }

        /// <summary>
        /// Returns the serialized config prefab, or null when none is assigned.
        /// </summary>
        private GameObject ResolveTitleConfigPrefab()
        {
            if (titleConfigPrefab != null)
            {
                return titleConfigPrefab;
            }

            return titleConfigPrefab;
        }

        /// <summary>
        /// Settings are saved before the window is destroyed. The controller reference is cleared
        /// here, so the save in ClearAllSelections does not run a second time.
        /// </summary>
        private void CloseTitleConfig()
        {
            if (SEManager.Instance != null)
            {
                SEManager.Instance.PlaySE("A_cancel_pocket");
            }

            if (_titleConfigController != null)
            {
                _titleConfigController.SaveOptionSettings();
                _titleConfigController = null;
            }

            if (_titleConfigInstance != null)
            {
                Destroy(_titleConfigInstance);
                _titleConfigInstance = null;
            }

            ClearAllSelections();
        }

        /// <summary>
        /// The quit path does not create a window itself; it hands off to the confirmation adapter.
        /// </summary>
        void OnGameoverButtonClick()
        {
            SEManager.Instance.PlaySE("A_decision_lab");
            _currentState = TitleMenuState.QuitConfirmation;
            SetMainButtonsActive(false);
            ShowQuitConfirmation();
        }

        private void ShowQuitConfirmation()
        {
            EnsureQuitConfirmationAdapter().Open();
        }

        private void HideQuitConfirmation()
        {
            HideQuitConfirmation(true);
        }

        /// <summary>
        /// The sound choice is stored before closing because HideQuitConfirmationInternal reads it.
        /// Without an adapter, the teardown runs directly.
        /// </summary>
        private void HideQuitConfirmation(bool playCancelSound)
        {
            _playQuitCancelSound = playCancelSound;

            if (_quitConfirmationAdapter != null)
            {
                _quitConfirmationAdapter.Close();
            }
            else
            {
                HideQuitConfirmationInternal();
            }
        }

        /// <summary>
        /// Only horizontal input moves the Yes/No choice (right is +1). Submit goes to the
        /// controller. Cancel closes the dialog with the cancel sound.
        /// </summary>
        private void HandleQuitConfirmationInput()
        {
            if (_navigationInput.x > 0.5f || _navigationInput.x < -0.5f)
            {
                int direction = _navigationInput.x > 0.5f ? 1 : -1;
                if (_quitConfirmationController != null &&
                    _quitConfirmationController.MoveSelectionFromInput(direction))
                {
                    SEManager.Instance.PlaySE("A_CursorMove");
                }
            }

            if (_submitButtonPressedThisFrame)
            {
                _quitConfirmationController?.SubmitSelectionFromInput();
                return;
            }

            if (_cancelButtonPressedThisFrame)
            {
                HideQuitConfirmation();
            }
        }

        /// <summary>
        /// The adapter is created once as an inactive child of this object. Initialize is still
        /// called with this menu on every request.
        /// </summary>
        private QuitConfirmationWindowAdapter EnsureQuitConfirmationAdapter()
        {
            if (_quitConfirmationAdapter == null)
            {
                GameObject adapterObject = new GameObject("QuitConfirmationWindowAdapter");
                adapterObject.transform.SetParent(transform, false);
                adapterObject.SetActive(false);
                _quitConfirmationAdapter = adapterObject.AddComponent<QuitConfirmationWindowAdapter>();
            }

            _quitConfirmationAdapter.Initialize(this);
            return _quitConfirmationAdapter;
        }

        /// <summary>
        /// If the prefab is missing, it quits at once. The dialog is stretched to its parent, but
        /// the prefab's own scale and position are put back afterwards. Moving it to last sibling
        /// draws it above the other children of SaveFiles.
        /// </summary>
        public void ShowQuitConfirmationInternal()
        {
            if (quitConfirmationViewPrefab == null)
            {
                Debug.LogError("終了確認画面のプレハブが設定されていません。");
                ExecuteQuit();
                return;
            }

            _quitConfirmationInstance = Instantiate(quitConfirmationViewPrefab, SaveFiles.transform);
            RectTransform rectTransform = _quitConfirmationInstance.GetComponent<RectTransform>();
            Vector3 previousScale = rectTransform != null ? rectTransform.localScale : Vector3.one;
            Vector2 previousPosition = rectTransform != null ? rectTransform.anchoredPosition : Vector2.zero;
            FitRectToParent(rectTransform);
            if (rectTransform != null)
            {
                rectTransform.localScale = previousScale;
                rectTransform.anchoredPosition = previousPosition;
            }

            _quitConfirmationInstance.transform.SetAsLastSibling();

            _quitConfirmationController = _quitConfirmationInstance.GetComponent<FinalYesNoConfirmController>();
            if (_quitConfirmationController == null)
            {
                _quitConfirmationController = _quitConfirmationInstance.AddComponent<FinalYesNoConfirmController>();
            }
            // Yes quits the application. No closes the dialog with HideQuitConfirmation(false), so
            // the cancel sound is skipped on that path.
            _quitConfirmationController.Initialize(ExecuteQuit, () => HideQuitConfirmation(false), "ゲームを終了しますか？");
            _quitConfirmationController.PlayOpenScaleAnimation();
        }

        /// <summary>
        /// Destroys the dialog, plays the cancel sound unless it was switched off, re-arms the
        /// sound switch, and shows the main menu again.
        /// </summary>
        public void HideQuitConfirmationInternal()
        {
            if (_quitConfirmationInstance != null)
            {
                Destroy(_quitConfirmationInstance);
                _quitConfirmationInstance = null;
            }

            _quitConfirmationController = null;

            if (_playQuitCancelSound)
            {
                SEManager.Instance.PlaySE("A_cancel_pocket");
            }

            _playQuitCancelSound = true;

            _currentState = TitleMenuState.Main;
            SetMainButtonsActive(true);
        }

        /// <summary>
        /// Application.Quit has no effect inside the Unity editor, so only the log line shows
        /// there.
        /// </summary>
        private void ExecuteQuit()
        {
            Debug.Log("ゲーム終了を実行します。");
            // アプリケーションを終了
            Application.Quit();
        }

        /// <summary>
        /// Central reset used by every close path. It can be called with nothing open. It destroys
        /// any open window or dialog, saves options if a config controller is still held, sets the
        /// Main state, and re-shows the buttons. The selection index is kept, and refreshing it
        /// restarts the underline and icon animations.
        /// </summary>
        void ClearAllSelections()
        {
            if (_currentBackgroundInstance != null)
            {
                Destroy(_currentBackgroundInstance);
                _currentBackgroundInstance = null;
            }

            if (_saveLoadViewController != null && _saveLoadViewController.IsViewActive())
            {
                _saveLoadViewController.HideView();
            }

            if (charaView != null)
            {
                Destroy(charaView);
                charaView = null;
            }

            if (_quitConfirmationInstance != null)
            {
                Destroy(_quitConfirmationInstance);
                _quitConfirmationInstance = null;
            }

            _currentState = TitleMenuState.Main;
            SetMainButtonsActive(true);
            UpdateMainMenuSelection();

            if (_optionBackgroundInstance != null)
            {
                Destroy(_optionBackgroundInstance);
                _optionBackgroundInstance = null;
            }

            if (_titleConfigController != null)
            {
                _titleConfigController.SaveOptionSettings();
                _titleConfigController = null;
            }

            if (_titleConfigInstance != null)
            {
                Destroy(_titleConfigInstance);
                _titleConfigInstance = null;
            }

            if (_titleLoadInstance != null)
            {
                Destroy(_titleLoadInstance);
                _titleLoadInstance = null;
                _titleLoadController = null;
            }

            _isClosingTitleLoad = false;
        }

        /// <summary>
        /// Builds the underline for one menu row. It spans the full width, is 4 units tall, and
        /// sits at the bottom edge. The left pivot makes its x-scale animation grow from the left.
        /// Gameover and Option sit 3 units higher instead of 2 below. Outline and Shadow give it a
        /// dark edge, and raycasts are off so clicks pass to the button.
        /// </summary>
        Image attachSelection(GameObject obj, bool enabled)
        {
            GameObject selectionObject = new GameObject("SelectionLine");
            selectionObject.transform.SetParent(obj.transform, false);

            RectTransform rect = selectionObject.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0f, 0.5f);

            // ゲームオーバーボタンとオプションボタンの場合は、下線の位置を3にする
            float yOffset = (obj == GameoverObject || obj == OptionObject) ? 3f : -2f;
            rect.anchoredPosition = new Vector2(0f, yOffset);
            rect.sizeDelta = new Vector2(0f, 4f);

            Image img = selectionObject.AddComponent<Image>();
            img.color = new Color(0.8f, 0.8f, 0.8f, 1f);
            img.raycastTarget = false;
            img.enabled = enabled;

            var outline = selectionObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.16f, 0.08f, 0.04f, 0.95f);
            outline.effectDistance = new Vector2(2f, -2f);
            outline.useGraphicAlpha = true;

            var shadow = selectionObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0.03f, 0.015f, 0.01f, 0.95f);
            shadow.effectDistance = new Vector2(0f, -7f);
            shadow.useGraphicAlpha = true;

            return img;
        }

        /// <summary>
        /// Depth-first search that checks the root itself first and compares names without regard
        /// to case. Returns the first match in child order, or null.
        /// </summary>
        private static Transform FindChildRecursive(Transform root, string objectName)
        {
            if (root == null)
            {
                return null;
            }

            if (root.name.Equals(objectName, System.StringComparison.OrdinalIgnoreCase))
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
        /// Adds a Button when the object has none and enables raycasts on its graphic so pointer
        /// clicks reach it. A null target gives null.
        /// </summary>
        private static Button EnsureButton(Transform target)
        {
            if (target == null)
            {
                return null;
            }

            Button button = target.GetComponent<Button>();
            if (button == null)
            {
                button = target.gameObject.AddComponent<Button>();
            }

            Graphic graphic = target.GetComponent<Graphic>();
            if (graphic != null)
            {
                graphic.raycastTarget = true;
            }

            return button;
        }

        /// <summary>
        /// Anchors at 0 and 1 with zero offsets make the rect fill its parent exactly, at unit
        /// scale and no rotation.
        /// </summary>
        private static void FitRectToParent(RectTransform rectTransform)
        {
            if (rectTransform == null)
            {
                return;
            }

            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;
            rectTransform.anchoredPosition = Vector2.zero;
            rectTransform.localScale = Vector3.one;
            rectTransform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Anchors are set to the centre with zero position, unit scale and no rotation. sizeDelta
        /// is left unchanged.
        /// </summary>
        private static void CenterWindowWithoutResizing(RectTransform rectTransform)
        {
            if (rectTransform == null)
            {
                return;
            }

            rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            rectTransform.anchoredPosition = Vector2.zero;
            rectTransform.localScale = Vector3.one;
            rectTransform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Stops the previous coroutine so two animations never drive the same window, and returns
        /// the new handle for the caller to store. A null target returns null without stopping
        /// anything.
        /// </summary>
        private Coroutine PlayWindowOpenScaleAnimation(Transform target, Coroutine runningCoroutine)
        {
            if (target == null)
            {
                return null;
            }

            if (runningCoroutine != null)
            {
                StopCoroutine(runningCoroutine);
            }

            return StartCoroutine(WindowOpenScaleCoroutine(target));
        }

        /// <summary>
        /// Two phases scaled by the window scale. First it grows from zero to the overshoot, then
        /// it settles back to the target. With the defaults 1.2 and 1.08 it peaks at 1.296 after
        /// 0.08 s and rests at 1.2 after another 0.06 s. The null checks end the coroutine if the
        /// window is destroyed mid-animation.
        /// </summary>
        private IEnumerator WindowOpenScaleCoroutine(Transform target)
        {
            if (target == null)
            {
                yield break;
            }

            float targetScale = GetWindowTargetScale();
            float overshootScale = FinalMenuConfig.GetFloat("window.open.overshootScale", 1.08f);
            float overshootDuration = FinalMenuConfig.GetFloat("window.open.overshootDuration", 0.08f);
            float settleDuration = FinalMenuConfig.GetFloat("window.open.settleDuration", 0.06f);

            target.localScale = Vector3.zero;

            float elapsed = 0f;
            while (elapsed < overshootDuration)
            {
                if (target == null)
                {
                    yield break;
                }

                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / overshootDuration);
                target.localScale = Vector3.one * (targetScale * Mathf.Lerp(0f, overshootScale, EaseOutCubic(t)));
                yield return null;
            }

            elapsed = 0f;
            while (elapsed < settleDuration)
            {
                if (target == null)
                {
                    yield break;
                }

                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / settleDuration);
                target.localScale = Vector3.one * (targetScale * Mathf.Lerp(overshootScale, 1f, EaseOutCubic(t)));
                yield return null;
            }

            if (target != null)
            {
                target.localScale = Vector3.one * targetScale;
            }
        }

        /// <summary>
        /// Same stop-then-start rule as the open animation. The completion callback is passed on to
        /// the coroutine.
        /// </summary>
        private Coroutine PlayWindowCloseScaleAnimation(Transform target, Coroutine runningCoroutine, System.Action completed)
        {
            if (target == null)
            {
                return null;
            }

            if (runningCoroutine != null)
            {
                StopCoroutine(runningCoroutine);
            }

            return StartCoroutine(WindowCloseScaleCoroutine(target, completed));
        }

        /// <summary>
        /// First it dips to the undershoot, then it shrinks to zero. With the defaults the scale
        /// goes 1.2, 1.104, 0. The callback runs only when both phases finish; if the window is
        /// destroyed mid-way, the coroutine exits and the callback is skipped.
        /// </summary>
        private IEnumerator WindowCloseScaleCoroutine(Transform target, System.Action completed)
        {
            if (target == null)
            {
                yield break;
            }

            float targetScale = GetWindowTargetScale();
            float undershootScale = FinalMenuConfig.GetFloat("window.close.undershootScale", 0.92f);
            float settleDuration = FinalMenuConfig.GetFloat("window.close.settleDuration", 0.05f);
            float shrinkDuration = FinalMenuConfig.GetFloat("window.close.shrinkDuration", 0.08f);

            float elapsed = 0f;
            while (elapsed < settleDuration)
            {
                if (target == null)
                {
                    yield break;
                }

                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / settleDuration);
                target.localScale = Vector3.one * (targetScale * Mathf.Lerp(1f, undershootScale, EaseOutCubic(t)));
                yield return null;
            }

            elapsed = 0f;
            while (elapsed < shrinkDuration)
            {
                if (target == null)
                {
                    yield break;
                }

                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / shrinkDuration);
                target.localScale = Vector3.one * (targetScale * Mathf.Lerp(undershootScale, 0f, EaseOutCubic(t)));
                yield return null;
            }

            completed?.Invoke();
        }

        /// <summary>
        /// Read from FinalMenuConfig each time it is called, with 1.2 as the fallback.
        /// </summary>
        private static float GetWindowTargetScale()
        {
            return FinalMenuConfig.GetFloat("window.scale", 1.2f);
        }

        /// <summary>
        /// Fast at first and slow at the end. Example: t = 0.5 gives 1 − 0.5³ = 0.875.
        /// </summary>
        private static float EaseOutCubic(float t)
        {
            float inverse = 1f - t;
            return 1f - inverse * inverse * inverse;
        }

        /// <summary>
        /// Treats the selected slot's siblings as a grid of gridDictionaryColumns columns. Vertical
        /// input wins over horizontal, and rows wrap. With one column and five slots, pressing up
        /// on index 0 moves to row 4, index 4. Left or right leaves the column at 0, so the index
        /// does not change and nothing moves.
        /// </summary>
        void MoveSaveLoadSelection(Vector2 directionInput)
        {
            if (currentSelectedSaveLoadContent == null) return;

            Transform parent = currentSelectedSaveLoadContent.transform.parent;
            int currentSiblingIndex = currentSelectedSaveLoadContent.transform.GetSiblingIndex();
            int totalCount = parent.childCount;

            // 現在の「行」と「列」を計算
            int currentRow = currentSiblingIndex / gridDictionaryColumns;
            int currentCol = currentSiblingIndex % gridDictionaryColumns;

            Vector2Int moveDir = Vector2Int.zero;

            // 入力方向の判定 (縦方向優先)
            if (directionInput.y > 0.5f) moveDir = Vector2Int.up;
            else if (directionInput.y < -0.5f) moveDir = Vector2Int.down;
            else if (directionInput.x < -0.5f) moveDir = Vector2Int.left;
            else if (directionInput.x > 0.5f) moveDir = Vector2Int.right;
            else return;

            // 列数に基づいた行数の計算 (例: 5個で4列なら 2行)
            int totalRows = (totalCount + gridDictionaryColumns - 1) / gridDictionaryColumns;

            int nextRow = (moveDir == Vector2Int.up) ? (currentRow - 1 + totalRows) % totalRows :
                          (moveDir == Vector2Int.down) ? (currentRow + 1) % totalRows : currentRow;

            int nextCol = (moveDir == Vector2Int.left) ? (currentCol - 1 + gridDictionaryColumns) % gridDictionaryColumns :
                          (moveDir == Vector2Int.right) ? (currentCol + 1) % gridDictionaryColumns : currentCol;

            // 最終的なインデックスの計算 (2次元 -> 1次元変換)
            // index = row * 列数 + col
            int nextIndex = nextRow * gridDictionaryColumns + nextCol;

            // インデックスが存在する場合のみ移動
            if (nextIndex < totalCount && nextIndex != currentSiblingIndex)
            {
                SaveLoadContent nextContent = parent.GetChild(nextIndex).GetComponent<SaveLoadContent>();
                SetSaveLoadSelection(nextContent);
                SEManager.Instance.PlaySE("A_CursorMove");

                var scrollRect = charaView.GetComponent<ScrollRect>();
                if (scrollRect != null && totalRows > 1)
                {
                    scrollRect.verticalNormalizedPosition = Mathf.Clamp01(1f - (float)nextRow / (totalRows - 1));
                }

            }
        }

        /// <summary>
        /// Keeps at most one slot highlighted. Passing null removes the highlight without selecting
        /// anything.
        /// </summary>
        void SetSaveLoadSelection(SaveLoadContent newSelection)
        {
            if (currentSelectedSaveLoadContent != null)
            {
                currentSelectedSaveLoadContent.selectionImage.enabled = false;
            }
            currentSelectedSaveLoadContent = newSelection;
            if (currentSelectedSaveLoadContent != null)
            {
                currentSelectedSaveLoadContent.selectionImage.enabled = true;
            }
        }

        /// <summary>
        /// The first click on a slot only selects it. A second click on the slot that is already
        /// selected loads it.
        /// </summary>
        void OnSaveLoadClick(SaveLoadContent selectedContent)
        {
            if (currentSelectedSaveLoadContent == selectedContent)
            {
                SEManager.Instance.PlaySE("A_decision_lab");
                ExecuteLoad(selectedContent);
                return;
            }

            SetSaveLoadSelection(selectedContent);
            SEManager.Instance.PlaySE("A_CursorMove");
        }

        /// <summary>
        /// The file name comes from the slot number; slot 3 gives "SaveFile_3.es3". The load event
        /// is raised before the save manager is asked to load.
        /// </summary>
        void ExecuteLoad(SaveLoadContent selectedContent)
        {
            int fileNumber = selectedContent.GetFileNumber();
            string fileName = "SaveFile_" + (fileNumber).ToString() + ".es3";

            GameEvents.Trigger.LoadRequested(fileName);

            SaveFileManagerRef.LoadGame(fileName, true, false);
        }
    }
}
