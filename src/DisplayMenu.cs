/*
 * Builds the quick-menu bar at Start: four buttons (menu, log, auto, skip) placed left to right,
 * each with a hover fade and a hidden highlight overlay for keyboard and gamepad focus. Button
 * clicks and HandleSubmit both run the same Toggle methods. These flip the auto and skip flags or
 * open a backlog or detailed-menu instance, and switch GameUpdateManager modes. After each change,
 * DisplaySprite redraws every button's sprite and alpha from the four flags. While skip is on, a
 * click on any button only turns skip off, and frame and time guards stop that same input from
 * turning it back on. Start must run before the toggle, alpha and sprite methods, because they use
 * the button instances it creates.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;

namespace NovelGame
{
    /// <summary>
    /// Concrete quick menu behind DisplayMenuBase; the four _isActive flags are the only state
    /// DisplaySprite reads, so every path that changes one of them calls DisplaySprite afterwards.
    /// </summary>
    public class DisplayMenu : DisplayMenuBase
    {
        /// <summary>
        /// Parent of the four button instances and owner of the CanvasGroup that
        /// SetInteractionEnabled switches.
        /// </summary>
        [SerializeField] private GameObject _displayMenuObject;
        [SerializeField] private GameObject _autoButtonPrefab;
        [SerializeField] private GameObject _skipButtonPrefab;
        [SerializeField] private GameObject _logButtonPrefab;
        [SerializeField] private GameObject _menuButtonPrefab;
        /// <summary>
        /// Parent under which ToggleLog creates a new backlog instance from backlogPrebab on each
        /// accepted call.
        /// </summary>
        [SerializeField] private GameObject backlogDisplay;
        [SerializeField] private GameObject backlogPrebab;
        [SerializeField] private GameObject detailedMenuDisplay;
        /// <summary>
        /// Fallback prefab, used when ResolveDetailedMenuPrefab gets no variant from
        /// uiVariantCatalog.
        /// </summary>
        [SerializeField] private GameObject detailedMenuPrebab;
        [SerializeField] private UIVariantCatalog uiVariantCatalog;
        /// <summary>
        /// Category key passed to uiVariantCatalog when looking up the detailed-menu prefab
        /// variant.
        /// </summary>
        [SerializeField] private UIVariantCatalog.UICategoryId detailedMenuCategory = UIVariantCatalog.UICategoryId.DetailedMenu;

        // 非アクティブ時とactive時のスプライト
        [SerializeField] private Sprite _autoButtonInactiveSprite;
        [SerializeField] private Sprite _autoButtonActiveSprite;
        [SerializeField] private Sprite _skipButtonInactiveSprite;
        [SerializeField] private Sprite _skipButtonActiveSprite;
        [SerializeField] private Sprite _logButtonInactiveSprite;
        [SerializeField] private Sprite _logButtonActiveSprite;
        [SerializeField] private Sprite _menuButtonInactiveSprite;
        [SerializeField] private Sprite _menuButtonActiveSprite;
        /// <summary>
        /// Sprite for the overlay child added to each button in Start; at most one overlay is
        /// shown, the one at the focused index.
        /// </summary>
        [SerializeField] private Sprite _buttonHighlightSprite;

        /// <summary>
        /// Index into _menuButtons and _highlightImages, in the order menu 0, log 1, auto 2, skip
        /// 3; it only matters while _isFocused is true.
        /// </summary>
        private int _currentSelectedIndex = 0;
        /// <summary>
        /// True while keyboard or gamepad focus is on the bar; when false, UpdateHighlight hides
        /// every overlay.
        /// </summary>
        private bool _isFocused = false;
        private const float INPUT_COOLDOWN = 0.1f;
        /// <summary>
        /// Time.time of the last accepted navigation step; HandleNavigation ignores input until
        /// INPUT_COOLDOWN seconds after it.
        /// </summary>
        private float _lastInputTime;

        [SerializeField][Range(0f, 1f)] private float _normalAlpha = GameConstants.UI.NORMAL_ALPHA;
        /// <summary>
        /// Used for pointer hover and also by DisplaySprite for any button whose mode is active.
        /// </summary>
        [SerializeField][Range(0f, 1f)] private float _hoverAlpha = GameConstants.UI.HOVER_ALPHA;

        // オート・スキップ・メニュー・ログの状態フラグ
        private bool _isActiveAuto = false;
        private bool _isActiveSkip = false;
        /// <summary>
        /// Besides choosing sprites, the log and menu flags make HandleNavigation ignore input
        /// while either is set.
        /// </summary>
        private bool _isActiveLog = false;
        private bool _isActiveMenu = false;

        // 各ボタンのインスタンス
        private GameObject _autoButtonInstance;
        private GameObject _skipButtonInstance;
        private GameObject _logButtonInstance;
        private GameObject _backlogInstance;
        private GameObject _menuButtonInstance;
        private GameObject _detailedMenuInstance;

        /// <summary>
        /// Parallel to _highlightImages: the same index refers to the same button in both lists.
        /// </summary>
        private List<Button> _menuButtons = new List<Button>();
        private List<Image> _highlightImages = new List<Image>();
        private CanvasGroup _displayMenuCanvasGroup;
        /// <summary>
        /// Starts false, so navigation, submit and cancel do nothing until
        /// SetInteractionEnabled(true) is called; pointer clicks are governed by the CanvasGroup
        /// instead.
        /// </summary>
        private bool _interactionEnabled;
        /// <summary>
        /// Time.frameCount of the last accepted quick action; TryAcceptQuickAction uses it to allow
        /// one action per frame.
        /// </summary>
        private int _lastQuickActionFrame = -1;
        private int _skipTurnedOffFrame = -1;
        /// <summary>
        /// Unscaled-time deadline set when skip turns off; until then ToggleSkip will not turn skip
        /// on.
        /// </summary>
        private float _skipReactivationBlockedUntil = -1f;
        private GameManager _gameManager;
        /// <summary>
        /// Overwritten by EnsureLegacyReferences, which replaces it with
        /// GameManager.gameUpdateManager or with null when no GameManager is found.
        /// </summary>
        [SerializeField] private GameUpdateManager _gameUpdateManager;

        /// <summary>
        /// Records when skip went off, for both guards. Example: off at frame 500, unscaled time
        /// 10.00 → any other toggle in frame 500 is swallowed, and ToggleSkip ignores clicks up to
        /// 10.25 inclusive.
        /// </summary>
        private void MarkSkipTurnedOff()
        {
            _skipTurnedOffFrame = Time.frameCount;
            _skipReactivationBlockedUntil = Time.unscaledTime + 0.25f;
        }

        /// <summary>
        /// Called at the start of every toggle. It returns true, and the caller stops, when skip
        /// was on (it is then turned off) or when skip was turned off earlier in this frame. A
        /// click during skip therefore only ends skip.
        /// </summary>
        private bool TryConsumeSkipReleaseInput()
        {
            if (_isActiveSkip)
            {
                TurnOffSkip();
                return true;
            }

            // 同一フレームの解除入力は次クリックへ持ち越さずここで消費する。
            return _skipTurnedOffFrame == Time.frameCount;
        }
        
        /// <summary>
        /// メニューインスタンスから DetailedMenu を取得する。
        /// </summary>
        private DetailedMenu GetDetailedMenuV1(GameObject menuInstance)
        {
            if (menuInstance == null) return null;
            return menuInstance.GetComponent<DetailedMenu>();
        }

        /// <summary>
        /// Returns false when the instance has no DetailedMenu component, so ToggleMenu can log an
        /// error instead of failing silently.
        /// </summary>
        private bool TryCloseDetailedMenu(GameObject menuInstance)
        {
            var detailedMenu = GetDetailedMenuV1(menuInstance);
            if (detailedMenu != null)
            {
                detailedMenu.CloseMenu();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Like TryCloseDetailedMenu but calls ShowMenu; ToggleMenu sets _isActiveMenu only when
        /// this returns true.
        /// </summary>
        private bool TryShowDetailedMenu(GameObject menuInstance)
        {
            var detailedMenu = GetDetailedMenuV1(menuInstance);
            if (detailedMenu != null)
            {
                detailedMenu.ShowMenu();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the catalog variant when a catalog is set, the lookup succeeds and the variant is
        /// non-null; otherwise it returns the serialized prefab, which may itself be null.
        /// </summary>
        private GameObject ResolveDetailedMenuPrefab()
        {
            if (uiVariantCatalog != null && uiVariantCatalog.TryGetPrefabVariant(detailedMenuCategory, out GameObject variantPrefab) && variantPrefab != null)
            {
                return variantPrefab;
            }
            return detailedMenuPrebab;
        }
        /// <summary>
        /// Searches the scene with FindFirstObjectByType on every call. Start and each toggle and
        /// turn-off call it, so references follow the current GameManager. The callers use
        /// _gameUpdateManager straight after, so they need a GameManager in the scene.
        /// </summary>
        private void EnsureLegacyReferences()
        {
            _gameManager = FindFirstObjectByType<GameManager>();
            if (_gameManager == null)
            {
                _gameUpdateManager = null;
                return;
            }

            _gameUpdateManager = _gameManager.gameUpdateManager;
        }
        private void OnEnable()
        {
            // CanvasGroup を表示メニューオブジェクトにキャッシュする。
            _displayMenuCanvasGroup = GetOrCreateCanvasGroup();
        }

        /// <summary>
        /// Creation order matters: the instances must exist before the hover setup, DisplaySprite
        /// and listener registration below, which all read them.
        /// </summary>
        void Start()
        {
            EnsureLegacyReferences();
            
            // 各ボタンのインスタンス化（親は表示メニュー）
            _autoButtonInstance = Instantiate(_autoButtonPrefab, _displayMenuObject.transform);
            _skipButtonInstance = Instantiate(_skipButtonPrefab, _displayMenuObject.transform);
            _logButtonInstance = Instantiate(_logButtonPrefab, _displayMenuObject.transform);
            _menuButtonInstance = Instantiate(_menuButtonPrefab, _displayMenuObject.transform);

            // This list order fixes the navigation indices, and it matches the left-to-right x
            // positions assigned further down.
            var buttons = new List<GameObject>
            {
                _menuButtonInstance,
                _logButtonInstance,
                _autoButtonInstance,
                _skipButtonInstance
            };

            foreach (var btn in buttons)
            {
                var button = btn.GetComponent<Button>();
                _menuButtons.Add(button);

                // Overlay child for keyboard or gamepad focus; it is parented with
                // worldPositionStays false so it takes the button's local layout.
                GameObject highlightGo = new GameObject("Highlight");
                highlightGo.transform.SetParent(button.transform, false);
                
                // 画像の表示サイズ調整
                var rt = highlightGo.AddComponent<RectTransform>();
                // Stretches the overlay over the button, then insets it 3 px left and right, 19 px
                // from the bottom and 6 px from the top.
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                float padding = 3f;
                rt.offsetMin = new Vector2(padding, 19f);
                rt.offsetMax = new Vector2(-padding, -padding * 2f);
                var img = highlightGo.AddComponent<Image>();
                img.sprite = _buttonHighlightSprite;
                // Keeps the overlay from catching raycasts, so it does not block the button's
                // click or hover events.
                img.raycastTarget = false;
                // Starts hidden; UpdateHighlight is the only place that turns overlays on.
                img.enabled = false;
                
                _highlightImages.Add(img);
            }

            int startX = GameConstants.UI.BUTTON_LEFT_X;
            // Horizontal step between buttons: menu at startX, log at startX+220, auto at
            // startX+440, skip at startX+660, all at the same y.
            int spacing = 220;
            int yPos = GameConstants.UI.BUTTON_Y;
            
            _menuButtonInstance.GetComponent<RectTransform>().anchoredPosition = new Vector2(startX, yPos);
            _logButtonInstance.GetComponent<RectTransform>().anchoredPosition = new Vector2(startX + spacing, yPos);
            _autoButtonInstance.GetComponent<RectTransform>().anchoredPosition = new Vector2(startX + spacing * 2, yPos);
            _skipButtonInstance.GetComponent<RectTransform>().anchoredPosition = new Vector2(startX + spacing * 3, yPos);

            // Each setup also sets its button to _normalAlpha; DisplaySprite right after overrides
            // the alpha according to the flags.
            SetupAutoButtonHoverEffect();
            SetupSkipButtonHoverEffect();
            SetupLogButtonHoverEffect();
            SetupMenuButtonHoverEffect();

            DisplaySprite();

            // Mouse clicks and HandleSubmit both reach these handlers through onClick, so the same
            // per-frame and skip guards apply to both.
            _autoButtonInstance.GetComponent<Button>().onClick.AddListener(ToggleAuto);
            _skipButtonInstance.GetComponent<Button>().onClick.AddListener(ToggleSkip);
            _logButtonInstance.GetComponent<Button>().onClick.AddListener(ToggleLog);
            _menuButtonInstance.GetComponent<Button>().onClick.AddListener(ToggleMenu);

            // Hides every overlay, since _isFocused is still false at this point.
            UpdateHighlight();
        }

        /// <summary>
        /// Returns null when there is no display object; otherwise it reuses the existing
        /// CanvasGroup or adds one.
        /// </summary>
        private CanvasGroup GetOrCreateCanvasGroup()
        {
            if (_displayMenuObject == null)
            {
                return null;
            }

            var canvasGroup = _displayMenuObject.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                canvasGroup = _displayMenuObject.AddComponent<CanvasGroup>();
            }

            return canvasGroup;
        }

        /// <summary>
        /// Handles horizontal input only. The first press gives focus: right selects index 0 and
        /// left selects the last button. Pressing past either end drops focus with the cancel sound
        /// instead of wrapping. It returns true whenever it acted on the input.
        /// </summary>
        private bool HandleNavigation(Vector2 input)
        {
            if (!_interactionEnabled)
            {
                return false;
            }


            // While the log or the detailed menu is open, the bar ignores navigation.
            if (_isActiveMenu || _isActiveLog)
            {
                return false;
            }


            // Uses scaled Time.time, unlike the skip block, which uses unscaled time.
            if (Time.time < _lastInputTime + INPUT_COOLDOWN)
            {
                return false;
            }

            // Dead zone: values with |x| under 0.5, including pure vertical input, are not
            // handled.
            if (Mathf.Abs(input.x) < 0.5f)
            {
                return false;
            }

            // Since |x| is at least 0.5 here, dir is only ever 1 or -1.
            int dir = (int)Mathf.Sign(input.x);

            if (!_isFocused)
            {
                _isFocused = true;
                if (SEManager.Instance != null)
                {
                    SEManager.Instance.PlaySE("A_CursorMove");
                }
                if (dir == 1)
                {
                    _currentSelectedIndex = 0;
                }
                else
                {
                    _currentSelectedIndex = _menuButtons.Count - 1;
                }
                UpdateHighlight();
                _lastInputTime = Time.time;
                return true;
            }

            int oldIndex = _currentSelectedIndex;
            // Edge exit. Example with 4 buttons: at index 3 pressing right, or at index 0 pressing
            // left, unfocuses instead of moving.
            if ( (oldIndex == 0 && dir == -1) || (oldIndex == _menuButtons.Count - 1 && dir == 1) )
            {
                _isFocused = false;
                if (SEManager.Instance != null)    
                {
                    SEManager.Instance.PlaySE("A_cancel_pocket");
                }
                UpdateHighlight();
                _lastInputTime = Time.time;
            }
            else
            {
                // Adding Count keeps the value non-negative before the modulo; example index 2,
                // dir -1 → (2-1+4)%4 = 1. The edge exit above means it never actually wraps.
                _currentSelectedIndex = (_currentSelectedIndex + dir + _menuButtons.Count) % _menuButtons.Count;
                // The move sound plays only when the index really changed.
                if (oldIndex != _currentSelectedIndex && SEManager.Instance != null)
                {
                    SEManager.Instance.PlaySE("A_CursorMove");
                }
                UpdateHighlight();
                _lastInputTime = Time.time;
            }

            return true;
        }

        /// <summary>
        /// Invokes the focused button's onClick, exactly as a click would. It returns false when
        /// the bar is disabled or unfocused, or when the index is out of range.
        /// </summary>
        private bool HandleSubmit()
        {
            if (!_interactionEnabled)
            {
                return false;
            }

            if (!_isFocused)
            {
                return false;
            }
            if (_menuButtons.Count > _currentSelectedIndex && _menuButtons[_currentSelectedIndex] != null)
            {
                _menuButtons[_currentSelectedIndex].onClick.Invoke();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only removes focus from the bar; when nothing is focused it returns false, leaving the
        /// cancel unhandled.
        /// </summary>
        private bool HandleCancel()
        {
            if (!_interactionEnabled)
            {
                return false;
            }

            if (_isFocused)
            {
                if (SEManager.Instance != null)
                {
                    SEManager.Instance.PlaySE("A_cancel_pocket");
                }

                _isFocused = false;
                UpdateHighlight();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Enables the overlay only at _currentSelectedIndex and only while focused, so at most one
        /// is visible.
        /// </summary>
        private void UpdateHighlight()
        {
            for (int i = 0; i < _highlightImages.Count; i++)
            {
                if (_highlightImages[i] != null)
                {
                    _highlightImages[i].enabled = _isFocused && (i == _currentSelectedIndex);
                }
            }
        }

        /// <summary>
        /// Reuses the button's EventTrigger or adds one, then appends enter and exit entries. On
        /// exit the alpha goes back to _normalAlpha even for an active button, until DisplaySprite
        /// runs again.
        /// </summary>
        private void SetupAutoButtonHoverEffect()
        {
            var eventTrigger = _autoButtonInstance.GetComponent<EventTrigger>();
            if (eventTrigger == null)
            {
                eventTrigger = _autoButtonInstance.AddComponent<EventTrigger>();
            }

            // マウスオーバー
            var pointerEnter = new EventTrigger.Entry();
            pointerEnter.eventID = EventTriggerType.PointerEnter;
            pointerEnter.callback.AddListener((data) => { OnAutoButtonHover(true); });
            eventTrigger.triggers.Add(pointerEnter);

            // マウスポインタ離す
            var pointerExit = new EventTrigger.Entry();
            pointerExit.eventID = EventTriggerType.PointerExit;
            pointerExit.callback.AddListener((data) => { OnAutoButtonHover(false); });
            eventTrigger.triggers.Add(pointerExit);

            SetAutoButtonAlpha(_normalAlpha);
        }

        /// <summary>
        /// Same hover wiring as the auto button, for the skip button.
        /// </summary>
        private void SetupSkipButtonHoverEffect()
        {
            var eventTrigger = _skipButtonInstance.GetComponent<EventTrigger>();
            if (eventTrigger == null)
            {
                eventTrigger = _skipButtonInstance.AddComponent<EventTrigger>();
            }

            var pointerEnter = new EventTrigger.Entry();
            pointerEnter.eventID = EventTriggerType.PointerEnter;
            pointerEnter.callback.AddListener((data) => { OnSkipButtonHover(true); });
            eventTrigger.triggers.Add(pointerEnter);

            var pointerExit = new EventTrigger.Entry();
            pointerExit.eventID = EventTriggerType.PointerExit;
            pointerExit.callback.AddListener((data) => { OnSkipButtonHover(false); });
            eventTrigger.triggers.Add(pointerExit);

            SetSkipButtonAlpha(_normalAlpha);
        }

        /// <summary>
        /// Same hover wiring, for the log button.
        /// </summary>
        private void SetupLogButtonHoverEffect()
        {
            var eventTrigger = _logButtonInstance.GetComponent<EventTrigger>();
            if (eventTrigger == null)
            {
                eventTrigger = _logButtonInstance.AddComponent<EventTrigger>();
            }

            var pointerEnter = new EventTrigger.Entry();
            pointerEnter.eventID = EventTriggerType.PointerEnter;
            pointerEnter.callback.AddListener((data) => { OnLogButtonHover(true); });
            eventTrigger.triggers.Add(pointerEnter);

            var pointerExit = new EventTrigger.Entry();
            pointerExit.eventID = EventTriggerType.PointerExit;
            pointerExit.callback.AddListener((data) => { OnLogButtonHover(false); });
            eventTrigger.triggers.Add(pointerExit);

            SetLogButtonAlpha(_normalAlpha);
        }

        /// <summary>
        /// Same hover wiring, for the menu button.
        /// </summary>
        private void SetupMenuButtonHoverEffect()
        {
            var eventTrigger = _menuButtonInstance.GetComponent<EventTrigger>();
            if (eventTrigger == null)
            {
                eventTrigger = _menuButtonInstance.AddComponent<EventTrigger>();
            }

            var pointerEnter = new EventTrigger.Entry();
            pointerEnter.eventID = EventTriggerType.PointerEnter;
            pointerEnter.callback.AddListener((data) => { OnMenuButtonHover(true); });
            eventTrigger.triggers.Add(pointerEnter);

            var pointerExit = new EventTrigger.Entry();
            pointerExit.eventID = EventTriggerType.PointerExit;
            pointerExit.callback.AddListener((data) => { OnMenuButtonHover(false); });
            eventTrigger.triggers.Add(pointerExit);

            SetMenuButtonAlpha(_normalAlpha);
        }

        // ボタンの装飾処理（数値設定）
        private void OnAutoButtonHover(bool isHovering)
        {
            float targetAlpha = isHovering ? _hoverAlpha : _normalAlpha;
            SetAutoButtonAlpha(targetAlpha);
        }

        private void OnSkipButtonHover(bool isHovering)
        {
            float targetAlpha = isHovering ? _hoverAlpha : _normalAlpha;
            SetSkipButtonAlpha(targetAlpha);
        }

        private void OnLogButtonHover(bool isHovering)
        {
            float targetAlpha = isHovering ? _hoverAlpha : _normalAlpha;
            SetLogButtonAlpha(targetAlpha);
        }

        private void OnMenuButtonHover(bool isHovering)
        {
            float targetAlpha = isHovering ? _hoverAlpha : _normalAlpha;
            SetMenuButtonAlpha(targetAlpha);
        }

        // ボタンの透明度（装飾処理実行）
        private void SetAutoButtonAlpha(float alpha)
        {
            // Changes only the alpha of the button's own Image color and keeps its RGB; the
            // highlight child is not touched. A button without an Image is skipped.
            var image = _autoButtonInstance.GetComponent<Image>();
            if (image != null)
            {
                var color = image.color;
                color.a = alpha;
                image.color = color;
            }
        }

        private void SetSkipButtonAlpha(float alpha)
        {
            var image = _skipButtonInstance.GetComponent<Image>();
            if (image != null)
            {
                var color = image.color;
                color.a = alpha;
                image.color = color;
            }
        }

        private void SetLogButtonAlpha(float alpha)
        {
            var image = _logButtonInstance.GetComponent<Image>();
            if (image != null)
            {
                var color = image.color;
                color.a = alpha;
                image.color = color;
            }
        }
            
        private void SetMenuButtonAlpha(float alpha)
        {
            var image = _menuButtonInstance.GetComponent<Image>();
            if (image != null)
            {
                var color = image.color;
                color.a = alpha;
                image.color = color;
            }
        }

        public override bool IsAutoActive()
        {
            return _isActiveAuto;
        }
        public override bool IsSkipActive()
        {
            return _isActiveSkip;
        }

        /// <summary>
        /// Does nothing when skip is already off, so the event and the options reapply are not
        /// repeated. It marks the turn-off for the release guards before raising
        /// SkipModeToggled(false).
        /// </summary>
        public override void TurnOffSkip()
        {
            if (!_isActiveSkip)
            {
                return;
            }

            EnsureLegacyReferences();

            _isActiveSkip = false;
            MarkSkipTurnedOff();

            // Reapplies stored runtime options only when a GameManager was found.
            if (_gameManager != null)
            {
                _gameManager.ReapplyRuntimeOptionsFromOptionStore();
            }

            GameEvents.Trigger.SkipModeToggled(false);
            DisplaySprite();
        }

        /// <summary>
        /// 各ボタンの状態に応じてスプライトを更新
        /// </summary>
        private void DisplaySprite()
        {
            // Sprites and alphas are both taken from the flags. Unlike the Set*Alpha methods, this
            // reads each Image without a null check, so every button prefab needs an Image.
            var autoImage = _autoButtonInstance.GetComponent<Image>();
            autoImage.sprite = _isActiveAuto ? _autoButtonActiveSprite : _autoButtonInactiveSprite;

            var skipImage = _skipButtonInstance.GetComponent<Image>();
            skipImage.sprite = _isActiveSkip ? _skipButtonActiveSprite : _skipButtonInactiveSprite;

            var logImage = _logButtonInstance.GetComponent<Image>();
            logImage.sprite = _isActiveLog ? _logButtonActiveSprite : _logButtonInactiveSprite;

            var menuImage = _menuButtonInstance.GetComponent<Image>();
            menuImage.sprite = _isActiveMenu ? _menuButtonActiveSprite : _menuButtonInactiveSprite;

            // フラグ判定後に表示の透明度を変更
            if (!_isActiveAuto)
            {
                SetAutoButtonAlpha(_normalAlpha);
            }
            else
            {
                SetAutoButtonAlpha(_hoverAlpha);
            }
            
            if (!_isActiveSkip)
            {
                SetSkipButtonAlpha(_normalAlpha);
            }
            else
            {
                SetSkipButtonAlpha(_hoverAlpha);
            }

            if (!_isActiveLog)
            {
                SetLogButtonAlpha(_normalAlpha);
            }
            else
            {
                SetLogButtonAlpha(_hoverAlpha);
            }
    
            if (!_isActiveMenu)
            {
                SetMenuButtonAlpha(_normalAlpha);
            }
            else
            {
                SetMenuButtonAlpha(_hoverAlpha);
            }
        }

        // オートボタンのイベント
        private void ToggleAuto()
        {
            // One action per frame, so a click and a submit arriving in the same frame toggle only
            // once.
            if (!TryAcceptQuickAction())
            {
                return;
            }


            // The sound plays before the skip and wait checks, so it is heard even when the click
            // is swallowed below.
            if (SEManager.Instance != null)
            {
                SEManager.Instance.PlaySE("A_decision_lab");
            }

            // Skip が動いている最中のクリックは Auto へ切り替えず、解除だけを行う。
            if (TryConsumeSkipReleaseInput())
            {
                return;
            }

            EnsureLegacyReferences();

            // wait中（何もできぬ状態）は無視
            if(_gameUpdateManager.IsWaitMode)
            {
                return;
            }

            // The flag change and event are wrapped in TurnOnWaitMode / RestorePreviousMode on the
            // GameUpdateManager.
            _gameUpdateManager.TurnOnWaitMode();

            // オートボタンが押されたら状態の更新を行う
            _isActiveAuto = !_isActiveAuto;
            // Listeners get the new state, so the event always matches the flag just set.
            GameEvents.Trigger.AutoModeToggled(_isActiveAuto);
            DisplaySprite();

            _gameUpdateManager.RestorePreviousMode();
        }

        // スキップボタンのイベント
        private void ToggleSkip()
        {
            if (!TryAcceptQuickAction())
            {
                return;
            }

            if (SEManager.Instance != null)
            {
                SEManager.Instance.PlaySE("A_decision_lab");
            }

            // OFFに切り替えたクリック直後は、同じクリックのリリースでSkipが再点灯しないようにする。
            if (TryConsumeSkipReleaseInput())
            {
                return;
            }

            // Strict time guard after skip went off: up to 0.25 s of unscaled time, so it also
            // works while the time scale is zero.
            if (Time.unscaledTime <= _skipReactivationBlockedUntil)
            {
                return;
            }

            EnsureLegacyReferences();

            if(_gameUpdateManager.IsWaitMode)
            {
                return;
            }

            _gameUpdateManager.TurnOnWaitMode();

            // Any earlier call while skip was on returned at TryConsumeSkipReleaseInput, so
            // reaching here turns skip on.
            _isActiveSkip = !_isActiveSkip;
            if (!_isActiveSkip)
            {
                MarkSkipTurnedOff();
            }
            if (!_isActiveSkip && _gameManager != null)
            {
                _gameManager.ReapplyRuntimeOptionsFromOptionStore();
            }

            // The event is raised after the flag and the turn-off bookkeeping, so listeners see
            // the final state.
            GameEvents.Trigger.SkipModeToggled(_isActiveSkip);
            DisplaySprite();

            _gameUpdateManager.RestorePreviousMode();
        }

        // ログボタンのイベント
        public void ToggleLog()
        {
            if (!TryAcceptQuickAction())
            {
                return;
            }

            if (SEManager.Instance != null)
            {
                SEManager.Instance.PlaySE("A_decision_lab");
            }

            // Skip 中のクリックは Skip の解除だけを行う。
            if (TryConsumeSkipReleaseInput())
            {
                return;
            }

            EnsureLegacyReferences();

            // wait中（何もできぬ状態）は無視
            if(_gameUpdateManager.IsWaitMode)
            {
                return;
            }

            // Drops bar focus before the log takes over input; HandleNavigation stays blocked
            // while _isActiveLog is set.
            _isFocused = false;
            UpdateHighlight();

            // Switches to log mode without the wait-mode wrapping used by the auto and skip
            // toggles; TurnOffLog later calls RestorePreviousMode.
            _gameUpdateManager.TurnOnLogMode();

            // A new backlog instance is created under backlogDisplay on each accepted call.
            _backlogInstance = Instantiate(backlogPrebab, backlogDisplay.transform);

            _isActiveLog = !_isActiveLog;

            DisplaySprite();
        }

        // メニューボタンのイベント
        public void ToggleMenu()
        {
            if (!TryAcceptQuickAction())
            {
                return;
            }

            if (SEManager.Instance != null)
            {
                SEManager.Instance.PlaySE("A_decision_lab");
            }

            // Skip 中のクリックは Skip の解除だけを行う。
            if (TryConsumeSkipReleaseInput())
            {
                return;
            }

            EnsureLegacyReferences();

            // wait中（何もできぬ状態）は無視
            if(_gameUpdateManager.IsWaitMode)
            {
                return;
            }

            // 詳細メニューが既に開いている場合は閉じる
            if (_detailedMenuInstance != null && _detailedMenuInstance.activeInHierarchy)
            {
                // A second press while the menu is showing only closes it; no new instance is
                // created.
                if (!TryCloseDetailedMenu(_detailedMenuInstance))
                {
                    Debug.LogError("開いている詳細メニューに DetailedMenu 系スクリプトが見つかりません。");
                }
                return;
            }

            // Removes bar focus so the highlight is not left showing under the opened menu.
            _isFocused = false;
            UpdateHighlight();

            // Menu mode and the MenuOpened event happen here, before the prefab is resolved;
            // TurnOffMenu undoes both.
            _gameUpdateManager.TurnOnMenuMode();
            GameEvents.Trigger.MenuOpened();

            // バリアントシステムを利用して詳細メニュー専用のプレハブを取得
            var detailedMenuCandidate = ResolveDetailedMenuPrefab();

            // _isActiveMenu ends true only when an instance was created and its DetailedMenu
            // accepted ShowMenu; each failure logs an error and leaves it false.
            if (detailedMenuCandidate != null && detailedMenuDisplay != null)
            {
                _detailedMenuInstance = Instantiate(detailedMenuCandidate, detailedMenuDisplay.transform);
                if (_detailedMenuInstance != null)
                {
                    if (TryShowDetailedMenu(_detailedMenuInstance))
                    {
                        _isActiveMenu = true;
                    }
                    else
                    {
                        Debug.LogError("Instantiate された DetailedMenu プレハブに DetailedMenu 系スクリプトが見つかりません。");
                        _isActiveMenu = false;
                    }
                }
                else
                {
                    Debug.LogError("DetailedMenuプレハブのInstantiateに失敗しました。");
                    _isActiveMenu = false;
                }
            }
            else
            {
                Debug.LogError("DetailedMenu 用 Prefab または detailedMenuDisplay が設定されていません。");
                _isActiveMenu = false;
            }

            DisplaySprite();
        }

        /// <summary>
        /// Clears the log flag and redraws first, then restores the GameUpdateManager mode that
        /// ToggleLog changed.
        /// </summary>
        public override void TurnOffLog()
        {
            _isActiveLog = false;

            DisplaySprite();

            EnsureLegacyReferences();
            _gameUpdateManager.RestorePreviousMode();
        }

        /// <summary>
        /// Mirror of the open path in ToggleMenu: it clears the flag, raises MenuClosed and
        /// restores the previous mode.
        /// </summary>
        public override void TurnOffMenu()
        {
            _isActiveMenu = false;
            GameEvents.Trigger.MenuClosed();

            DisplaySprite();

            EnsureLegacyReferences();
            _gameUpdateManager.RestorePreviousMode();
        }
        /// <summary>
        /// Passes input on only while a detailed-menu instance exists and is active. It reports
        /// handled whenever any input was non-empty, whatever the menu does with it.
        /// </summary>
        public override bool HandleDetailedMenuInputFromInputManager(Vector2 navigationInput, bool submitPressed, bool cancelPressed)
        {
            if (_detailedMenuInstance == null || !_detailedMenuInstance.activeInHierarchy)
            {
                return false;
            }

            var menu = GetDetailedMenuV1(_detailedMenuInstance);
            if (menu == null)
            {
                return false;
            }

            menu.SetInput(navigationInput, submitPressed, cancelPressed);
            return navigationInput != Vector2.zero || submitPressed || cancelPressed;
        }

        /// <summary>
        /// Each pressed input runs, in order navigation, submit, cancel, because bool |= does not
        /// short-circuit. Example: from unfocused, right plus submit in one call focuses index 0
        /// and then clicks the menu button.
        /// </summary>
        public override bool HandleQuickMenuInputFromInputManager(Vector2 navigationInput, bool submitPressed, bool cancelPressed)
        {
            bool handled = false;

            if (navigationInput != Vector2.zero)
            {
                handled |= HandleNavigation(navigationInput);
            }

            if (submitPressed)
            {
                handled |= HandleSubmit();
            }

            if (cancelPressed)
            {
                handled |= HandleCancel();
            }

            return handled;
        }

        /// <summary>
        /// Sets the flag for keyboard and gamepad, and sets the CanvasGroup's interactable and
        /// blocksRaycasts for the pointer. It creates the CanvasGroup lazily if OnEnable had none,
        /// and clears focus when disabling.
        /// </summary>
        public void SetInteractionEnabled(bool enabled)
        {
            _interactionEnabled = enabled;

            if (_displayMenuCanvasGroup == null)
            {
                _displayMenuCanvasGroup = GetOrCreateCanvasGroup();
            }

            if (_displayMenuCanvasGroup != null)
            {
                _displayMenuCanvasGroup.interactable = enabled;
                _displayMenuCanvasGroup.blocksRaycasts = enabled;
            }

            if (!enabled && _isFocused)
            {
                _isFocused = false;
                UpdateHighlight();
            }
        }

        /// <summary>
        /// Example: two calls in frame 120 return true then false; the next call, in frame 121,
        /// returns true again.
        /// </summary>
        private bool TryAcceptQuickAction()
        {
            if (_lastQuickActionFrame == Time.frameCount)
            {
                return false;
            }

            _lastQuickActionFrame = Time.frameCount;
            return true;
        }

        /// <summary>
        /// Public entry points to the same handlers, so _interactionEnabled, the cooldown and the
        /// focus rules still apply.
        /// </summary>
        public bool TryHandleNavigation(Vector2 navigationInput)
        {
            return HandleNavigation(navigationInput);
        }

        public bool TryHandleSubmit()
        {
            return HandleSubmit();
        }

        public bool TryHandleCancel()
        {
            return HandleCancel();
        }
    }
}
