/*
 * Drives an options panel in which seven rows (four value bars, two two-image toggles and a reset
 * entry) are found by object name under this transform, and a cursor moves over them. Input comes
 * in through the public navigation, submit and cancel methods and through button clicks, and all
 * of these share a one-accept-per-frame gate. A row is first selected, and its label blinks from
 * Update; it is then confirmed, after which horizontal input changes its value. Every change is
 * written into CurrentOptionStore and forwarded to the BGM, SE or main text objects. Initialize
 * must run before any input arrives, because it caches the references and builds the row list. A
 * small handler at the end forwards scroll bar pointer events to a save/load controller.
 */
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace NovelGame
{
    /// <summary>
    /// Selection state lives in two fields, _selectedOptionIndex (-1 means no row) and
    /// _isOptionConfirmed. Only SelectOption writes them, and it refreshes both the row visuals and
    /// the toggle visuals afterwards.
    /// </summary>
    public class FinalMenuOptionController : MonoBehaviour
    {
        /// <summary>
        /// Positions in this list must match the OptionIndex constants, because the wrap-around
        /// arithmetic and the AdjustConfirmedOption switch use those constants directly as list
        /// indices.
        /// </summary>
        private readonly List<OptionSelectable> _optionItems = new List<OptionSelectable>();
        /// <summary>
        /// A bar stays null when its fill object is missing. Every use goes through a null check,
        /// so a missing bar is skipped rather than throwing.
        /// </summary>
        private OptionBar _bgmBar;
        private OptionBar _seBar;
        private OptionBar _textSpeedBar;
        private OptionBar _autoDisplayBar;

        private TMP_Text _bgmValueText;
        private TMP_Text _seValueText;
        private TMP_Text _textSpeedValueText;
        private TMP_Text _autoDisplayValueText;
        private Image _readSkipImage;
        private Image _wholeSkipImage;
        private Image _textSeOnImage;
        private Image _textSeOffImage;
        private Button _readSkipButton;
        private Button _wholeSkipButton;
        private Button _textSeOnButton;
        private Button _textSeOffButton;
        private Button _resetButton;
        /// <summary>
        /// -1 means no row is selected. Any out-of-range index passed to SelectOption collapses to
        /// this value.
        /// </summary>
        private int _selectedOptionIndex = -1;
        /// <summary>
        /// Set only while a row is selected. Horizontal input edits a value only while this is
        /// true.
        /// </summary>
        private bool _isOptionConfirmed;
        private bool _isReadSkipActive;
        private bool _isTextSeActive;
        private MainTextController _mainTextController;
        private SaveFileManager _saveFileManager;
        /// <summary>
        /// Holds the Time.frameCount of the last accepted interaction. -1 never equals a frame
        /// count, so the first interaction is always accepted.
        /// </summary>
        private int _lastInteractionFrame = -1;
        /// <summary>
        /// These static readonly colors are looked up once, when the class is first initialized, so
        /// later configuration changes are not seen here. The GetFloat lookups elsewhere run each
        /// time they are reached. OptionBar also reuses ConfirmedTextColor for a confirmed fill.
        /// </summary>
        private static readonly Color ConfirmedTextColor = FinalMenuConfig.GetColor("option.text.confirmedColor", new Color(1f, 0.96f, 0.34f, 1f));
        private static readonly Color ToggleActiveColor = FinalMenuConfig.GetColor("option.toggle.activeColor", new Color(1f, 0.98f, 0.72f, 1f));
        private static readonly Color ToggleInactiveColor = FinalMenuConfig.GetColor("option.toggle.inactiveColor", new Color(1f, 1f, 1f, 0.86f));
        private static readonly Color ToggleSelectedActiveColor = FinalMenuConfig.GetColor("option.toggle.selectedActiveColor", new Color(1f, 0.96f, 0.34f, 1f));
        private static readonly Color ToggleSelectedInactiveColor = FinalMenuConfig.GetColor("option.toggle.selectedInactiveColor", new Color(1f, 1f, 1f, 0.92f));

        /// <summary>
        /// Row order: four bars, then the skip toggle pair, the text SE toggle pair and reset.
        /// BuildOptionItems adds the rows in this same order.
        /// </summary>
        private const int OptionIndexBgm = 0;
        private const int OptionIndexSe = 1;
        private const int OptionIndexTextSpeed = 2;
        private const int OptionIndexAutoDisplay = 3;
        private const int OptionIndexSkip = 4;
        private const int OptionIndexTextSe = 5;
        private const int OptionIndexReset = 6;

        // =====================================
        // Initialize
        // =====================================
        public void Initialize()
        {
            // Clearing the gate lets an interaction in the same frame as a re-initialization
            // through, even if an earlier one in that frame was already accepted.
            _lastInteractionFrame = -1;
            // Deselecting before the rows are rebuilt puts every existing label back to its
            // snapshot color and style. Otherwise BuildOptionItems could capture a blinking or
            // confirmed appearance as the new base.
            SelectOption(-1, false);
            CacheReferences();
            RegisterEvents();
            LoadOptionSettings();
            // Deselecting again after loading clears any confirmation and draws the loaded toggle
            // state with no row highlighted.
            SelectOption(-1, false);
        }

        // =====================================
        // Update
        // 選択中かつ未確定の時だけ毎フレーム表示を更新（点滅）
        // =====================================
        private void Update()
        {
            // The blink alpha depends on time, so it is recomputed every frame. A confirmed or
            // absent selection keeps static visuals, which the event paths refresh themselves.
            if (_selectedOptionIndex >= 0 && _selectedOptionIndex < _optionItems.Count && !_isOptionConfirmed)
            {
                RefreshSelectionVisuals();
            }
        }

        // =====================================
        // 保存
        // =====================================
        public void SaveOptionSettings()
        {
            // The store is filled from the current UI state first, and only then is the save
            // manager asked to save. When the scene has no SaveFileManager, only the store is
            // updated.
            CurrentOptionStore.Instance.ApplyOptionState(CreateOptionStateFromUi());

            SaveFileManager saveFileManager = SaveFileManagerRef;
            if (saveFileManager != null)
            {
                saveFileManager.SaveOptionValues();
            }
        }

        /// <summary>
        /// Looks up the manager lazily and caches the first result found. While nothing is found,
        /// or the cached object has been destroyed, every access searches again.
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

        // =====================================
        // 参照取得
        // =====================================
        private void CacheReferences()
        {
            // Names are matched case-insensitively anywhere under this transform. An object that
            // is not found leaves its field null, and the later code checks for null.
            _bgmValueText = FindText("BGMvalue");
            _seValueText = FindText("SEvalue");
            _textSpeedValueText = FindText("TextSpeedvalue");
            _autoDisplayValueText = FindText("AutoDisplayvalue");
            _readSkipImage = FindImage("skipreadbutton");
            _wholeSkipImage = FindImage("wholebutton");
            _textSeOnImage = FindImage("TextSEOnImage");
            _textSeOffImage = FindImage("TextSEOffImage");
            // EnsureButton adds a Button to each toggle image that lacks one and turns on its
            // raycast target, so the images can be clicked.
            _readSkipButton = EnsureButton(_readSkipImage != null ? _readSkipImage.transform : null);
            _wholeSkipButton = EnsureButton(_wholeSkipImage != null ? _wholeSkipImage.transform : null);
            _textSeOnButton = EnsureButton(_textSeOnImage != null ? _textSeOnImage.transform : null);
            _textSeOffButton = EnsureButton(_textSeOffImage != null ? _textSeOffImage.transform : null);
            // The reset row's label object serves as both the clickable reset button and the reset
            // row anchor in BuildOptionItems.
            _resetButton = EnsureButton(FindRect("ResetName"));
            // The ?? keeps an existing bar when Initialize runs again. A new bar would measure its
            // full width from a fill that SetValue has already shrunk.
            _bgmBar = _bgmBar ?? CreateBar("BGMbackground", "BGMslider", _bgmValueText, OnBgmVolumeChanged, OptionIndexBgm);
            _seBar = _seBar ?? CreateBar("SEbackground", "SEslider", _seValueText, OnSeVolumeChanged, OptionIndexSe);
            _textSpeedBar = _textSpeedBar ?? CreateBar("TextSpeedbackground", "TextSpeedslider", _textSpeedValueText, OnTextSpeedChanged, OptionIndexTextSpeed);
            _autoDisplayBar = _autoDisplayBar ?? CreateBar("AutoDisplaybackground", "AutoDisplayslider", _autoDisplayValueText, OnAutoDisplayChanged, OptionIndexAutoDisplay);
            BuildOptionItems();

            // The main text controller comes from GameManager. Without one, text speed, auto
            // display and text SE changes reach only the store.
            GameManager gm = FindFirstObjectByType<GameManager>();
            _mainTextController = gm != null ? gm.mainTextController : null;
        }

        // =====================================
        // イベント登録
        // =====================================
        private void RegisterEvents()
        {
            if (_readSkipButton != null)
            {
                // Clearing runtime listeners first keeps a repeated Initialize from stacking
                // duplicate handlers on the same button.
                _readSkipButton.onClick.RemoveAllListeners();
                // Clicks go through HandlePointerAction so they share the per-frame gate with
                // navigation input. Clicking does not change which row is selected.
                _readSkipButton.onClick.AddListener(() => HandlePointerAction(SetReadSkip));
            }

            if (_wholeSkipButton != null)
            {
                _wholeSkipButton.onClick.RemoveAllListeners();
                _wholeSkipButton.onClick.AddListener(() => HandlePointerAction(SetWholeSkip));
            }

            if (_textSeOnButton != null)
            {
                _textSeOnButton.onClick.RemoveAllListeners();
                _textSeOnButton.onClick.AddListener(() => HandlePointerAction(SetTextSeOn));
            }

            if (_textSeOffButton != null)
            {
                _textSeOffButton.onClick.RemoveAllListeners();
                _textSeOffButton.onClick.AddListener(() => HandlePointerAction(SetTextSeOff));
            }

            if (_resetButton != null)
            {
                _resetButton.onClick.RemoveAllListeners();
                _resetButton.onClick.AddListener(() => HandlePointerAction(ResetToDefaults));
            }
        }

        // =====================================
        // 設定読込
        // =====================================
        private void LoadOptionSettings()
        {
            // Values come from the store, not from the bars. Passing notify=false through
            // SetBarValue keeps the bar callbacks, and their writes back to the store, from firing
            // during loading.
            CurrentOptionStore.OptionRequest optionRequest = CurrentOptionStore.Instance.CreateOptionRequest();
            _isReadSkipActive = optionRequest.ReadSkipEnabled;
            _isTextSeActive = optionRequest.TextSeEnabled;

            SetBarValue(_bgmBar, optionRequest.BgmVolume);
            SetBarValue(_seBar, optionRequest.SeVolume);
            SetBarValue(_textSpeedBar, optionRequest.TextSpeed);
            SetBarValue(_autoDisplayBar, optionRequest.AutoDisplay);

            RefreshToggleVisuals();
            RefreshSelectionVisuals();
        }

        // =====================================
        // Bar 作成
        // =====================================
        private OptionBar CreateBar(
            string backgroundName,
            string fillName,
            TMP_Text valueText,
            System.Action<float> valueChanged,
            int optionIndex)
        {
            // Only the fill is required. With no background, the bar's pointer handler sits on the
            // fill alone.
            RectTransform background = FindRect(backgroundName);
            RectTransform fill = FindRect(fillName);

            // fill が見つからなかった Bar は null で返す
            if (fill == null) return null;

            // The bar's Initialize moves the fill's pivot and adds the pointer handlers, so it has
            // to run before the bar is given any value.
            OptionBar bar = new OptionBar(background, fill, valueText, valueChanged);
            bar.Initialize();

            return bar;
        }

        // =====================================
        // Bar 値設定
        // =====================================
        private void SetBarValue(OptionBar bar, float value, bool notify = false)
        {
            if (bar == null) return;
            bar.SetValue(value, notify);
        }

        // =====================================
        // Option 項目リスト作成
        // =====================================
        private void BuildOptionItems()
        {
            // Clearing first keeps a second Initialize from appending a duplicate set of rows.
            // Each new entry snapshots its label's current color and style as that row's base.
            _optionItems.Clear();
            _optionItems.Add(new OptionSelectable(FindRect("BGMtitle")));
            _optionItems.Add(new OptionSelectable(FindRect("SEtitle")));
            _optionItems.Add(new OptionSelectable(FindRect("TextSpeedtitle")));
            _optionItems.Add(new OptionSelectable(FindRect("AutoDisplaytitle")));
            _optionItems.Add(new OptionSelectable(FindRect("skipreadtitle")));
            _optionItems.Add(new OptionSelectable(FindRect("TextSEtitle")));
            _optionItems.Add(new OptionSelectable(FindRect("ResetName")));
        }

        // =====================================
        // ナビゲーション入力処理
        // =====================================
        public bool HandleNavigationInputFromInputManager(Vector2 navigationInput)
        {
            // An input rejected by the gate still returns true. The method returns false only when
            // there are no rows.
            if (!TryAcceptInteraction())
            {
                return true;
            }

            if (_optionItems.Count == 0)
            {
                return false;
            }

            // When nothing is selected, any direction just selects the first row.
            if (_selectedOptionIndex < 0)
            {
                SelectOption(0);
                return true;
            }

            if (!_isOptionConfirmed)
            {
                // While no row is confirmed, input moves the cursor between rows.
                int moveDirection = ResolveOptionMoveDirection(navigationInput);
                if (moveDirection == 0)
                {
                    return true;
                }

                // The cursor wraps around. With seven rows, moving -1 from row 0 gives (0 - 1 + 7)
                // % 7 = 6, the reset row, and moving +1 from row 6 gives 0.
                int nextIndex = (_selectedOptionIndex + moveDirection + _optionItems.Count) % _optionItems.Count;
                SelectOption(nextIndex);
                return true;
            }

            // While a row is confirmed, vertical or weak horizontal input is consumed without
            // effect. The cursor cannot leave the row until a submit or cancel clears the
            // confirmation.
            if (Mathf.Abs(navigationInput.x) < 0.5f)
            {
                return true;
            }

            int direction = navigationInput.x > 0f ? 1 : -1;
            AdjustConfirmedOption(direction);
            return true;
        }

        // =====================================
        // 決定入力
        // 未確定なら確定、確定済みなら選択のまま維持する
        // =====================================
        public bool SubmitSelectionFromInput()
        {
            // As with navigation, a rejected input still reports true, and false means the panel
            // has no rows.
            if (!TryAcceptInteraction())
            {
                return true;
            }

            if (_optionItems.Count == 0)
            {
                return false;
            }

            if (_selectedOptionIndex < 0)
            {
                SelectOption(0);
                return true;
            }

            // Submitting on a confirmed row clears the confirmation, because SelectOption defaults
            // to unconfirmed, and the row stays selected.
            if (_isOptionConfirmed)
            {
                SelectOption(_selectedOptionIndex);
                return true;
            }

            // The reset row is never confirmed. It resets at once and stays selected but
            // unconfirmed.
            if (_selectedOptionIndex == OptionIndexReset)
            {
                ResetToDefaults();
                SelectOption(_selectedOptionIndex);
                return true;
            }

            // Bar and toggle rows play "A_decision_lab" and become confirmed.
            if (SEManager.Instance != null)
            {
                SEManager.Instance.PlaySE("A_decision_lab");
            }
            SelectOption(_selectedOptionIndex, true);
            return true;
        }

        // =====================================
        // 選択解除入力（ESC/Cancel）
        // 確定済み状態から非選択状態に戻す
        // =====================================
        public bool CancelSelectionFromInput()
        {
            if (!TryAcceptInteraction())
            {
                return true;
            }

            // Returns false when no row is confirmed, including when none is selected. An input
            // rejected by the gate has already returned true.
            if (!_isOptionConfirmed)
            {
                return false;
            }

            // Reselecting the same index with the default flag clears only the confirmation. The
            // row stays selected and starts blinking again.
            SelectOption(_selectedOptionIndex);
            return true;
        }

        /// <summary>
        /// Wraps click handlers so that at most one interaction per frame is acted on, whether it
        /// comes from a click or from navigation.
        /// </summary>
        private void HandlePointerAction(System.Action action)
        {
            if (!TryAcceptInteraction())
            {
                return;
            }

            action?.Invoke();
        }

        /// <summary>
        /// Accepts the first call in a frame and rejects every later call in the same frame, across
        /// all input paths.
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

        // =====================================
        // 移動方向算出
        // =====================================
        private int ResolveOptionMoveDirection(Vector2 navigationInput)
        {
            // The stronger axis decides, and a tie goes to vertical. For example, (0.3, 0.6) and
            // (0.7, 0.7) both give -1. (0.4, 0.2) is horizontal but below the 0.5 threshold, so it
            // gives 0.
            if (Mathf.Abs(navigationInput.y) >= Mathf.Abs(navigationInput.x))
            {
                if (Mathf.Abs(navigationInput.y) < 0.5f)
                {
                    return 0;
                }

                // Positive y moves to the previous index and negative y to the next.
                return navigationInput.y > 0f ? -1 : 1;
            }

            if (Mathf.Abs(navigationInput.x) < 0.5f)
            {
                return 0;
            }

            // Positive x moves to the next index, so horizontal input also walks the rows while
            // nothing is confirmed.
            return navigationInput.x > 0f ? 1 : -1;
        }

        // =====================================
        // 確定済みオプションの値調整
        // =====================================
        private void AdjustConfirmedOption(int direction)
        {
            // The reset row and any other index have no case, so they do nothing here.
            switch (_selectedOptionIndex)
            {
                case OptionIndexBgm:
                    AdjustBar(_bgmBar, direction);
                    break;
                case OptionIndexSe:
                    AdjustBar(_seBar, direction);
                    break;
                case OptionIndexTextSpeed:
                    AdjustBar(_textSpeedBar, direction);
                    break;
                case OptionIndexAutoDisplay:
                    AdjustBar(_autoDisplayBar, direction);
                    break;
                case OptionIndexSkip:
                    // On the skip row, left chooses read skip and right chooses whole skip. A
                    // repeated press re-applies the same choice and plays the sound again.
                    if (direction < 0) SetReadSkip();
                    else SetWholeSkip();
                    break;
                case OptionIndexTextSe:
                    // On the text SE row, left turns text SE on and right turns it off.
                    if (direction < 0) SetTextSeOn();
                    else SetTextSeOff();
                    break;
            }
        }

        private void AdjustBar(OptionBar bar, int direction)
        {
            if (bar == null) return;
            // The step is read from the config on every press. With a step of 0.05 and a bar at
            // 0.98, a press to the right gives 1.03, which SetValue clamps to 1 and shows as 100.
            bar.Adjust(direction * FinalMenuConfig.GetFloat("option.bar.adjustStep", 0.05f));
        }

        // =====================================
        // 選択状態変更
        // =====================================
        private void SelectOption(int index, bool confirmed = false)
        {
            // Any out-of-range index, including -1 and any index used before the rows exist,
            // clears both the selection and the confirmation.
            if (index < 0 || index >= _optionItems.Count)
            {
                _selectedOptionIndex = -1;
                _isOptionConfirmed = false;
            }
            else
            {
                _selectedOptionIndex = index;
                _isOptionConfirmed = confirmed;
            }
            // Both refreshes are needed, because toggle colors depend on the selected row and
            // toggle scale depends on the confirmation.
            RefreshSelectionVisuals();
            RefreshToggleVisuals();
        }

        // =====================================
        // CurrentOptionStore へ渡す状態
        // =====================================
        private CurrentOptionStore.OptionState CreateOptionStateFromUi()
        {
            // A missing bar reports its GameConstants default, so every field of the state is
            // filled even when some bars are absent.
            return new CurrentOptionStore.OptionState
            {
                BgmVolume = GetBarValue(_bgmBar, GameConstants.Option.DEFAULT_BGM_VOLUME),
                SeVolume = GetBarValue(_seBar, GameConstants.Option.DEFAULT_SE_VOLUME),
                TextSpeed = GetBarValue(_textSpeedBar, GameConstants.Option.DEFAULT_TEXT_SPEED),
                AutoDisplay = GetBarValue(_autoDisplayBar, GameConstants.Option.DEFAULT_AUTO_DISPLAY),
                ReadSkipEnabled = _isReadSkipActive,
                TextSeEnabled = _isTextSeActive
            };
        }

        // =====================================
        // Bar 値取得
        // =====================================
        private float GetBarValue(OptionBar bar, float fallback)
        {
            if (bar == null) return fallback;
            return bar.Value;
        }

        /// <summary>
        /// Every value callback and toggle setter calls this, so the store tracks the UI after each
        /// change.
        /// </summary>
        private void PublishCurrentOptionState()
        {
            CurrentOptionStore.Instance.ApplyOptionState(CreateOptionStateFromUi());
        }

        // =====================================
        // 値変更時コールバック
        // =====================================
        private void OnBgmVolumeChanged(float value)
        {
            // These callbacks run only when a bar's SetValue is called with notify set, which
            // happens on keyboard adjustment and pointer input, not on loading.
            PublishCurrentOptionState();
            if (BGMManager.Instance != null) BGMManager.Instance.SetVolume(value);
        }

        private void OnSeVolumeChanged(float value)
        {
            PublishCurrentOptionState();
            if (SEManager.Instance != null) SEManager.Instance.SetVolume(value);
        }

        private void OnTextSpeedChanged(float value)
        {
            PublishCurrentOptionState();
            // When no GameManager was found, the text timings change only in the store.
            if (_mainTextController != null) _mainTextController.SetSpeedTime(value);
        }

        private void OnAutoDisplayChanged(float value)
        {
            PublishCurrentOptionState();
            if (_mainTextController != null) _mainTextController.SetAutoDisplayTime(value);
        }

        // =====================================
        // 読み飛ばし設定
        // =====================================
        private void SetReadSkip()
        {
            // The store is updated before GameManager is asked to reapply its runtime options.
            // That call therefore comes after the store holds the new skip flag.
            if (SEManager.Instance != null) { SEManager.Instance.PlaySE("A_decision_lab"); }
            _isReadSkipActive = true;
            PublishCurrentOptionState();
            ReapplyRuntimeOptions();
            RefreshToggleVisuals();
        }

        private void SetWholeSkip()
        {
            if (SEManager.Instance != null) { SEManager.Instance.PlaySE("A_decision_lab"); }
            _isReadSkipActive = false;
            PublishCurrentOptionState();
            ReapplyRuntimeOptions();
            RefreshToggleVisuals();
        }

        // =====================================
        // テキストSE設定
        // =====================================
        private void SetTextSeOn()
        {
            // Text SE is pushed straight to the main text controller, not through GameManager.
            if (SEManager.Instance != null) { SEManager.Instance.PlaySE("A_decision_lab"); }
            _isTextSeActive = true;
            if (_mainTextController != null) _mainTextController.SetTextSEActive(true);
            PublishCurrentOptionState();
            RefreshToggleVisuals();
        }

        private void SetTextSeOff()
        {
            if (SEManager.Instance != null) { SEManager.Instance.PlaySE("A_decision_lab"); }
            _isTextSeActive = false;
            if (_mainTextController != null) _mainTextController.SetTextSEActive(false);
            PublishCurrentOptionState();
            RefreshToggleVisuals();
        }

        // =====================================
        // リセット
        // =====================================
        private void ResetToDefaults()
        {
            // Reset order: the store is reset, the defaults are loaded into the bars and toggles
            // without callbacks, they are applied to audio and text, and then they are written
            // back and saved.
            if (SEManager.Instance != null) { SEManager.Instance.PlaySE("A_decision_lab"); }
            CurrentOptionStore.Instance.ResetToDefaults();
            LoadOptionSettings();
            ApplyAllSettings();
            SaveOptionSettings();
        }

        private void ApplyAllSettings()
        {
            // Values are read from the store, not from the bars, so they apply even when a bar is
            // missing.
            CurrentOptionStore.OptionRequest optionRequest = CurrentOptionStore.Instance.CreateOptionRequest();

            if (BGMManager.Instance != null) BGMManager.Instance.SetVolume(optionRequest.BgmVolume);
            if (SEManager.Instance != null) SEManager.Instance.SetVolume(optionRequest.SeVolume);

            if (_mainTextController != null)
            {
                _mainTextController.SetSpeedTime(optionRequest.TextSpeed);
                _mainTextController.SetAutoDisplayTime(optionRequest.AutoDisplay);
                _mainTextController.SetTextSEActive(optionRequest.TextSeEnabled);
            }

            ReapplyRuntimeOptions();
        }

        private void ReapplyRuntimeOptions()
        {
            // GameManager is looked up again on every call rather than cached.
            GameManager gm = FindFirstObjectByType<GameManager>();
            if (gm != null)
            {
                gm.ReapplyRuntimeOptionsFromOptionStore();
            }
        }

        // =====================================
        // 選択ビジュアル更新
        // =====================================
        private void RefreshSelectionVisuals()
        {
            // Redraws all row labels and bar fills. The bars' highlight depends on both the
            // selection and the confirmation.
            RefreshOptionTextVisuals();
            SetBarHighlighted(_bgmBar, OptionIndexBgm);
            SetBarHighlighted(_seBar, OptionIndexSe);
            SetBarHighlighted(_textSpeedBar, OptionIndexTextSpeed);
            SetBarHighlighted(_autoDisplayBar, OptionIndexAutoDisplay);
        }

        // =====================================
        // オプション行テキストの点滅・確定表示
        // =====================================
        private void RefreshOptionTextVisuals()
        {
            // (sin + 1) * 0.5 maps time into 0..1, and Lerp maps that onto minimum alpha..1. With
            // 0.22 and a speed of 6, the period is about 1.05 s, and the midpoint gives 0.22 +
            // 0.78 * 0.5 = 0.61. Unscaled time keeps the blink running while the time scale is 0.
            float blinkAlpha = Mathf.Lerp(FinalMenuConfig.GetFloat("option.text.blinkMinAlpha", 0.22f), 1f,
                (Mathf.Sin(Time.unscaledTime * FinalMenuConfig.GetFloat("option.text.blinkSpeed", 6f)) + 1f) * 0.5f);
            for (int i = 0; i < _optionItems.Count; i++)
            {
                OptionSelectable item = _optionItems[i];
                // A row whose label has no TMP_Text is skipped.
                if (item.Text == null)
                {
                    continue;
                }

                // Starting from the snapshot on every pass keeps the blink and highlight from
                // building up. The blink multiplies the base alpha.
                Color color = item.BaseColor;
                FontStyles style = item.BaseStyle;

                if (i == _selectedOptionIndex)
                {
                    if (_isOptionConfirmed)
                    {
                        color = ConfirmedTextColor;
                        // The confirmed look adds bold and underline on top of the row's own base
                        // style.
                        style |= FontStyles.Bold | FontStyles.Underline;
                    }
                    else
                    {
                        color.a *= blinkAlpha;
                    }
                }

                item.Text.color = color;
                item.Text.fontStyle = style;
            }
        }

        // =====================================
        // バー行ハイライト
        // =====================================
        private void SetBarHighlighted(OptionBar bar, int index)
        {
            if (bar == null) return;
            // A bar counts as confirmed only when it is the selected row and that row is
            // confirmed.
            bool selected = _selectedOptionIndex == index;
            bool confirmed = selected && _isOptionConfirmed;
            bar.SetHighlighted(selected, confirmed);
        }

        // =====================================
        // トグルビジュアル
        // =====================================
        private void RefreshToggleVisuals()
        {
            // Selecting a toggle row highlights both images of its pair. The active image of the
            // pair is the one that gets the active colors.
            bool isSkipSelected = _selectedOptionIndex == OptionIndexSkip;
            bool isTextSeSelected = _selectedOptionIndex == OptionIndexTextSe;

            SetToggleVisual(_readSkipImage, _isReadSkipActive, isSkipSelected);
            // Whole skip shows as active exactly when read skip is not, and text SE off shows as
            // active exactly when text SE is not on.
            SetToggleVisual(_wholeSkipImage, !_isReadSkipActive, isSkipSelected);
            SetToggleVisual(_textSeOnImage, _isTextSeActive, isTextSeSelected);
            SetToggleVisual(_textSeOffImage, !_isTextSeActive, isTextSeSelected);
        }

        private void SetToggleVisual(Image image, bool active, bool rowSelected)
        {
            if (image == null) return;

            // Active times row-selected picks one of four colors. Because _isOptionConfirmed
            // refers to the selected row, rowSelected && _isOptionConfirmed means this row's pair
            // is confirmed.
            image.color = active
                ? (rowSelected ? ToggleSelectedActiveColor : ToggleActiveColor)
                : (rowSelected ? ToggleSelectedInactiveColor : ToggleInactiveColor);
            float confirmedScale = FinalMenuConfig.GetFloat("option.toggle.confirmedScale", 1.06f);
            float selectedScale = FinalMenuConfig.GetFloat("option.toggle.selectedScale", 1.03f);
            float activeScale = FinalMenuConfig.GetFloat("option.toggle.activeScale", 0.95f);
            // Active images use 1.06 when their row is confirmed, 1.03 when it is only selected
            // and 0.95 otherwise, with these factors read from the config. Inactive images go back
            // to scale 1.
            image.transform.localScale = active
                ? (rowSelected && _isOptionConfirmed ? new Vector3(confirmedScale, confirmedScale, 1f)
                : rowSelected ? new Vector3(selectedScale, selectedScale, 1f) : new Vector3(activeScale, activeScale, 1f))
                : Vector3.one;
        }

        // =====================================
        // 検索ユーティリティ
        // =====================================
        private TMP_Text FindText(string objectName)
        {
            // The search includes this transform itself, and the first match in depth-first order
            // wins.
            Transform target = FindChildRecursive(transform, objectName);
            return target != null ? target.GetComponent<TMP_Text>() : null;
        }

        private Image FindImage(string objectName)
        {
            Transform target = FindChildRecursive(transform, objectName);
            return target != null ? target.GetComponent<Image>() : null;
        }

        private RectTransform FindRect(string objectName)
        {
            // The as cast turns a matching object without a RectTransform into null.
            return FindChildRecursive(transform, objectName) as RectTransform;
        }

        /// <summary>
        /// Reuses an existing Button or adds one. It also turns on the raycast target of any
        /// Graphic on the object so the button can receive clicks.
        /// </summary>
        private static Button EnsureButton(Transform target)
        {
            if (target == null) return null;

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

        // =====================================
        // 再帰子検索
        // Transform.Find() は直下の子かパス指定でしか探せないため
        // 孫・曾孫を辿るには再帰検索が必要
        // =====================================
        private static Transform FindChildRecursive(Transform root, string objectName)
        {
            if (root == null) return null;
            // The match ignores case. Children are searched in order, depth first, so when names
            // repeat, the earliest in the hierarchy wins.
            if (root.name.Equals(objectName, System.StringComparison.OrdinalIgnoreCase)) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindChildRecursive(root.GetChild(i), objectName);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Snapshot of one row label, taken when the rows are built.
        /// </summary>
        private readonly struct OptionSelectable
        {
            public readonly RectTransform Anchor;
            public readonly TMP_Text Text;
            public readonly Color BaseColor;
            public readonly FontStyles BaseStyle;

            public OptionSelectable(RectTransform anchor)
            {
                Anchor = anchor;
                // Takes the TMP_Text on the anchor itself or, failing that, the first one among
                // its children, including inactive ones.
                Text = anchor != null ? anchor.GetComponent<TMP_Text>() : null;
                if (Text == null && anchor != null)
                {
                    Text = anchor.GetComponentInChildren<TMP_Text>(true);
                }
                // Without a text, the base values fall back to white and normal, but such rows are
                // skipped when drawn.
                BaseColor = Text != null ? Text.color : Color.white;
                BaseStyle = Text != null ? Text.fontStyle : FontStyles.Normal;
            }
        }

        /// <summary>
        /// Shows a 0..1 value as the width of a fill rect whose left edge stays fixed. Keyboard
        /// steps and pointer presses on the background or fill both set the value and fire the
        /// callback.
        /// </summary>
        public sealed class OptionBar
        {
            private readonly RectTransform _background;
            private readonly RectTransform _fill;
            private readonly TMP_Text _valueText;
            private readonly System.Action<float> _valueChanged;
            private readonly Image _fillImage;
            private readonly Color _baseFillColor;
            /// <summary>
            /// Both values are measured once in Initialize. _leftX is the fill's left edge in
            /// anchoredPosition units.
            /// </summary>
            private float _fullWidth;
            private float _leftX;

            public float Value { get; private set; }

            public OptionBar(
                RectTransform background,
                RectTransform fill,
                TMP_Text valueText,
                System.Action<float> valueChanged)
            {
                _background = background;
                _fill = fill;
                _valueText = valueText;
                _valueChanged = valueChanged;
                _fillImage = fill != null ? fill.GetComponent<Image>() : null;
                _baseFillColor = _fillImage != null ? _fillImage.color : Color.white;
            }

            public void Initialize()
            {
                // Assumes a non-null fill, which CreateBar guarantees. Max(1, ...) keeps the
                // pointer math from dividing by zero.
                _fullWidth = Mathf.Max(1f, _fill.rect.width);
                // For example, width 200, pivot x 0.5 and anchored x 50 give a left edge of 50 -
                // 100 = -50. Moving the pivot to 0 and the position to -50 leaves the bar in the
                // same place on screen.
                _leftX = _fill.anchoredPosition.x - (_fullWidth * _fill.pivot.x);
                _fill.pivot = new Vector2(0f, _fill.pivot.y);
                _fill.anchoredPosition = new Vector2(_leftX, _fill.anchoredPosition.y);
                AddHandler(_background);
                AddHandler(_fill);
            }

            public void SetValue(float value, bool notify)
            {
                // Clamps to 0..1 and shows a rounded percentage, so 0.456 displays as 46.
                Value = Mathf.Clamp01(value);
                // With the pivot at 0, resizing grows or shrinks the fill to the right of its
                // fixed left edge.
                _fill.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, _fullWidth * Value);

                if (_valueText != null)
                {
                    _valueText.text = Mathf.RoundToInt(Value * 100f).ToString();
                }

                // Loading passes false, so the controller's callback runs only for changes made by
                // the user.
                if (notify)
                {
                    _valueChanged?.Invoke(Value);
                }
            }

            public void Adjust(float delta)
            {
                // Adjusting always notifies, so each step updates the store and the matching
                // runtime object.
                SetValue(Value + delta, true);
            }

            public void SetHighlighted(bool selected, bool confirmed)
            {
                if (_fillImage == null) return;
                // A confirmed bar uses the confirmed label color. A selected bar reads its color
                // from the config on each call. Otherwise the fill gets back the color captured at
                // construction.
                if (confirmed)
                {
                    _fillImage.color = ConfirmedTextColor;
                    return;
                }

                _fillImage.color = selected ? FinalMenuConfig.GetColor("option.bar.selectedColor", new Color(1f, 1f, 1f, 1f)) : _baseFillColor;
            }

            /// <summary>
            /// Turns on pointer hits for the target and reuses any existing handler component.
            /// Initialize then points that handler at this bar.
            /// </summary>
            private void AddHandler(RectTransform target)
            {
                if (target == null) return;

                Image image = target.GetComponent<Image>();
                if (image != null)
                {
                    image.raycastTarget = true;
                }

                OptionBarPointerHandler handler = target.GetComponent<OptionBarPointerHandler>();
                if (handler == null)
                {
                    handler = target.gameObject.AddComponent<OptionBarPointerHandler>();
                }

                handler.Initialize(this);
            }

            public void SetValueFromPointer(PointerEventData eventData)
            {
                if (_fill == null || _fill.parent == null || eventData == null) return;

                // Prefers the press camera and falls back to the enter camera.
                // RectTransformUtility accepts a null camera, as used for overlay canvases.
                Camera cam = eventData.pressEventCamera != null
                    ? eventData.pressEventCamera
                    : eventData.enterEventCamera;

                RectTransform parent = _fill.parent as RectTransform;
                if (parent == null) return;

                Vector2 localPoint;
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                        parent,
                        eventData.position,
                        cam,
                        out localPoint))
                {
                    return;
                }

                // For example, a left edge of -50, a width of 200 and a pointer at local x 100
                // give 150 / 200 = 0.75. Points outside the bar are clamped by SetValue. This path
                // does not pass through the controller's frame gate.
                float value = (localPoint.x - _leftX) / _fullWidth;
                SetValue(value, true);
            }
        }
    }

    /// <summary>
    /// Forwards pointer presses and drags, when allowed, as a normalized scroll position, and
    /// always forwards wheel scrolling, to a FinalMenuSaveLoadController. Every event is ignored
    /// until Initialize supplies a controller.
    /// </summary>
    public class SaveLoadScrollBarHandler : MonoBehaviour, IPointerDownHandler, IDragHandler, IScrollHandler
    {
        private FinalMenuSaveLoadController _controller;
        private bool _allowPointerDrag;

        public void Initialize(FinalMenuSaveLoadController controller, bool allowPointerDrag)
        {
            _controller = controller;
            _allowPointerDrag = allowPointerDrag;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // With dragging off, presses and drags are ignored but wheel scrolling is still
            // forwarded.
            if (!_allowPointerDrag)
            {
                return;
            }

            UpdateScrollFromPointer(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!_allowPointerDrag)
            {
                return;
            }

            UpdateScrollFromPointer(eventData);
        }

        public void OnScroll(PointerEventData eventData)
        {
            _controller?.OnScroll(eventData);
        }

        private void UpdateScrollFromPointer(PointerEventData eventData)
        {
            if (_controller == null)
            {
                return;
            }

            // The controller first turns the pointer into a normalized position, and the handler
            // then passes that value back to it to set the offset.
            _controller.SetScrollOffsetFromNormalized(_controller.GetScrollNormalizedFromPointer(eventData));
        }
    }
}
