/*
 * Builds a settings panel from a prefab, hooks its sliders and buttons to handlers, and keeps the
 * widgets, CurrentOptionStore and the live BGM, SE and main-text systems in step. ShowView creates
 * the panel once, finds its children by name, registers listeners and then loads the store into
 * the widgets. Each handler republishes the full widget state to the store and pushes its one
 * value to the matching system. Disk saving waits for HideView, which saves before destroying the
 * panel. Reset opens a Yes/No dialog inside the panel: Yes restores defaults, saves and reapplies
 * everything, while No, Back or hiding closes it.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using System.Collections.Generic;

namespace NovelGame
{
    public class OptionViewController : MonoBehaviour
    {
        [Header("UI Prefabs & References")]
        [SerializeField] private GameObject _optionViewPrefab;
        [SerializeField] private GameObject _confirmationViewPrefab;
        /// <summary>
        /// Each skip or text-SE button pair shows one active and one inactive sprite, chosen from
        /// the current flag. The sprite updaters change nothing unless both images and all four
        /// sprites of that pair are set.
        /// </summary>
        [Header("Option Sprites")]
        [SerializeField] private Sprite _readSkipInactiveSprite;
        [SerializeField] private Sprite _readSkipActiveSprite;
        [SerializeField] private Sprite _wholeSkipInactiveSprite;
        [SerializeField] private Sprite _wholeSkipActiveSprite;
        [SerializeField] private Sprite _textSEOnInactiveSprite;
        [SerializeField] private Sprite _textSEOnActiveSprite;
        [SerializeField] private Sprite _textSEOffInactiveSprite;
        [SerializeField] private Sprite _textSEOffActiveSprite;

        /// <summary>
        /// The panel instance and the widget references below are filled only when ShowView
        /// instantiates the prefab. HideView destroys the instance and nulls it, so the next
        /// ShowView builds the panel and looks everything up again. A child that is not found
        /// leaves its field as it was, and its handler is not registered.
        /// </summary>
        private GameObject _optionViewInstance;
        private Slider _bgmSlider;
        private TMP_Text _bgmVolumeText;
        private Slider _seSlider;
        private TMP_Text _seVolumeText;
        private Slider _textSpeedSlider;
        private TMP_Text _textSpeedText;
        private Slider _autoDisplaySlider;
        private TMP_Text _autoDisplayText;
        private Button _readSkipButton, _wholeSkipButton, _textSEOnButton, _textSEOffButton, _resetButton;
        private Image _readSkipImage, _wholeSkipImage, _textSEOnImage, _textSEOffImage;

        /// <summary>
        /// These sprites are paired with their buttons in _confirmationButtons, so
        /// UpdateConfirmationSelection can swap them by index.
        /// </summary>
        [Header("Confirmation Button Sprites")]
        [SerializeField] private Sprite _yesButtonActiveSprite;
        [SerializeField] private Sprite _yesButtonInactiveSprite;
        [SerializeField] private Sprite _noButtonActiveSprite;
        [SerializeField] private Sprite _noButtonInactiveSprite;
        [SerializeField] private Transform _confirmationParent;

        /// <summary>
        /// True means read skip is chosen and false means whole skip. The two skip buttons show
        /// opposite states from this single flag.
        /// </summary>
        private bool _isReadSkipActive = false;
        private TMP_Text _descriptionTextDisplay;
        private bool _isTextSEActive;

        /// <summary>
        /// Serialized, but EnsureLegacyReferences overwrites it from the GameManager before each
        /// use in the handlers, and sets it to null when no GameManager exists.
        /// </summary>
        [SerializeField] private MainTextController _mainTextController;
        /// <summary>
        /// Set while the reset dialog exists; HideView and TryHandleBack check it so they can close
        /// the dialog first.
        /// </summary>
        private bool _isConfirmationActive = false;
        private Transform _uiParent;
        private SaveFileManager _saveFileManager;
        private GameObject _confirmationViewInstance;
        /// <summary>
        /// Entries are (button, active sprite, inactive sprite), with Yes at index 0 and No at
        /// index 1. _selectedConfirmationIndex points into this list and starts at 1, so No is
        /// highlighted when the dialog opens.
        /// </summary>
        private List<(Button, Sprite, Sprite)> _confirmationButtons;
        private int _selectedConfirmationIndex = 1;

        /// <summary>
        /// Looks up the SaveFileManager lazily and caches it. If none is found, the field stays
        /// null and the next access searches again. Unity's null check also treats a destroyed
        /// manager as null, so a replacement is found anew.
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
        /// Creates the reset dialog under the panel's child 'ComfirmScreen', falling back to the
        /// panel itself, so it needs _optionViewInstance to exist. The flag is raised before the
        /// buttons are checked. If either button is missing, HideConfirmationView destroys the new
        /// instance and lowers the flag again.
        /// </summary>
        private void ShowConfirmationView(Transform parent = null)
        {
            if (_confirmationViewPrefab == null)
            {
                Debug.LogError("確認画面のプレハブが設定されていません。");
                return;
            }

            Transform confirmationParent = this._confirmationParent;
            confirmationParent = _optionViewInstance.transform.Find("ComfirmScreen");
            if (confirmationParent == null)
            {
                Debug.LogWarning("親オブジェクト 'ComfirmScreen' が見つかりませんでした。オプション画面を親にします。");
                confirmationParent = _optionViewInstance.transform;
            }

            _isConfirmationActive = true;
            _confirmationViewInstance = Instantiate(_confirmationViewPrefab, confirmationParent);

            var questionText = _confirmationViewInstance.transform.Find("QuestionText")?.GetComponent<TMP_Text>();
            if (questionText != null)
            {
                questionText.text = "設定を初期状態にリセットしますか？";
            }

            // A fresh list is made for each dialog, so its indexes refer to this dialog's buttons.
            _confirmationButtons = new List<(Button, Sprite, Sprite)>();
            Button yesButton = _confirmationViewInstance.transform.Find("YesButton")?.GetComponent<Button>();
            Button noButton = _confirmationViewInstance.transform.Find("NoButton")?.GetComponent<Button>();

            if (yesButton == null || noButton == null)
            {
                Debug.LogError("確認画面プレハブに'YesButton'または'NoButton'が見つかりません。");
                HideConfirmationView();
                return;
            }

            yesButton.onClick.AddListener(OnResetConfirm);
            noButton.onClick.AddListener(OnResetCancel);

            _confirmationButtons.Add((yesButton, _yesButtonActiveSprite, _yesButtonInactiveSprite));
            _confirmationButtons.Add((noButton, _noButtonActiveSprite, _noButtonInactiveSprite));

            _selectedConfirmationIndex = 1;
            UpdateConfirmationSelection();
        }

        /// <summary>
        /// Destroys the dialog and lowers the flag. The Yes path and the missing-button path use
        /// it, while No, Back and HideView go through OnResetCancel, which also nulls the
        /// reference.
        /// </summary>
        private void HideConfirmationView()
        {
            if (_confirmationViewInstance != null)
            {
                Destroy(_confirmationViewInstance);
            }
            _isConfirmationActive = false;
        }

        /// <summary>
        /// Moves the highlight to the next button with wraparound: with two buttons, index 1
        /// becomes (1+1)%2 = 0 and 0 becomes 1. With a single button the index would not change, so
        /// neither the sprites nor the cursor sound are touched.
        /// </summary>
        private void MoveConfirmationSelection()
        {
            int nextIndex = (_selectedConfirmationIndex + 1) % _confirmationButtons.Count;
            if (nextIndex != _selectedConfirmationIndex)
            {
                _selectedConfirmationIndex = nextIndex;
                UpdateConfirmationSelection();
                if (SEManager.Instance != null) SEManager.Instance.PlaySE("A_CursorMove");
            }
        }

        /// <summary>
        /// Gives the button at _selectedConfirmationIndex its active sprite and every other button
        /// its inactive sprite; a button without an Image component is skipped.
        /// </summary>
        private void UpdateConfirmationSelection()
        {
            for (int i = 0; i < _confirmationButtons.Count; i++)
            {
                var (button, activeSprite, inactiveSprite) = _confirmationButtons[i];
                var image = button.GetComponent<Image>();
                if (image != null)
                {
                    image.sprite = (i == _selectedConfirmationIndex) ? activeSprite : inactiveSprite;
                }
            }
        }

        /// <summary>
        /// Opens the panel under parent, or under this object when parent is null. The prefab is
        /// instantiated and wired only while no instance exists. The position is set as
        /// anchoredPosition when the root has a RectTransform and as a world position otherwise, so
        /// objectX and objectY mean different units in the two cases. Each call reactivates the
        /// instance and reloads the store into the widgets, including a call that reuses an
        /// existing instance.
        /// </summary>
        public void ShowView(TMP_Text descriptionDisplay, Transform parent = null, int objectX = 0, int objectY = 0)
        {
            _descriptionTextDisplay = descriptionDisplay;
            if (_descriptionTextDisplay != null)
            {
                _descriptionTextDisplay.text = "各種設定を変更します。";
            }

            _uiParent = parent != null ? parent : this.transform;

            if (_optionViewInstance == null && _optionViewPrefab != null)
            {
                _optionViewInstance = Instantiate(_optionViewPrefab, _uiParent);
                RectTransform rt = _optionViewInstance.GetComponent<RectTransform>();
                if (rt != null)
                {
                    rt.anchoredPosition = new Vector2(objectX, objectY);
                }
                else
                {
                    _optionViewInstance.transform.position = new Vector2(objectX, objectY);
                }

                // Transform.Find with a plain name searches only direct children, so these widgets
                // must sit directly under the prefab root.
                Transform bgmSliderTransform = _optionViewInstance.transform.Find("bgmSlider");
                if (bgmSliderTransform != null) _bgmSlider = bgmSliderTransform.GetComponent<Slider>();

                Transform bgmVolumeTextTransform = _optionViewInstance.transform.Find("bgmVolumeText");
                if (bgmVolumeTextTransform != null) _bgmVolumeText = bgmVolumeTextTransform.GetComponent<TMP_Text>();

                Transform seSliderTransform = _optionViewInstance.transform.Find("seSlider");
                if (seSliderTransform != null) _seSlider = seSliderTransform.GetComponent<Slider>();

                Transform seVolumeTextTransform = _optionViewInstance.transform.Find("seVolumeText");
                if (seVolumeTextTransform != null) _seVolumeText = seVolumeTextTransform.GetComponent<TMP_Text>();

                Transform textSpeedSliderTransform = _optionViewInstance.transform.Find("textSpeedSlider");
                if (textSpeedSliderTransform != null) _textSpeedSlider = textSpeedSliderTransform.GetComponent<Slider>();

                Transform textSpeedTextTransform = _optionViewInstance.transform.Find("textSpeedText");
                if (textSpeedTextTransform != null) _textSpeedText = textSpeedTextTransform.GetComponent<TMP_Text>();

                Transform autoDisplaySliderTransform = _optionViewInstance.transform.Find("autoDisplaySlider");
                if (autoDisplaySliderTransform != null) _autoDisplaySlider = autoDisplaySliderTransform.GetComponent<Slider>();

                Transform autoDisplayTextTransform = _optionViewInstance.transform.Find("autoDisplayText");
                if (autoDisplayTextTransform != null) _autoDisplayText = autoDisplayTextTransform.GetComponent<TMP_Text>();

                Transform readSkipButtonTransform = _optionViewInstance.transform.Find("readSkip");
                if (readSkipButtonTransform != null)
                {
                    _readSkipButton = readSkipButtonTransform.GetComponent<Button>();
                    _readSkipImage = readSkipButtonTransform.GetComponent<Image>();
                }

                Transform wholeSkipButtonTransform = _optionViewInstance.transform.Find("wholeSkip");
                if (wholeSkipButtonTransform != null)
                {
                    _wholeSkipButton = wholeSkipButtonTransform.GetComponent<Button>();
                    _wholeSkipImage = wholeSkipButtonTransform.GetComponent<Image>();
                }

                Transform textSEOnButtonTransform = _optionViewInstance.transform.Find("textSEOn");
                if (textSEOnButtonTransform != null)
                {
                    _textSEOnButton = textSEOnButtonTransform.GetComponent<Button>();
                    _textSEOnImage = textSEOnButtonTransform.GetComponent<Image>();
                }

                Transform textSEOffButtonTransform = _optionViewInstance.transform.Find("textSEOff");
                if (textSEOffButtonTransform != null)
                {
                    _textSEOffButton = textSEOffButtonTransform.GetComponent<Button>();
                    _textSEOffImage = textSEOffButtonTransform.GetComponent<Image>();
                }

                Transform resetButtonTransform = _optionViewInstance.transform.Find("ResetButton");
                if (resetButtonTransform != null)
                {
                    _resetButton = resetButtonTransform.GetComponent<Button>();
                }

                // Listeners are added before LoadOptionSettings runs below. Loading values into
                // the sliders therefore already fires these handlers wherever a value changes,
                // which pushes the loaded values to the audio managers and the text controller.
                if (_bgmSlider != null) _bgmSlider.onValueChanged.AddListener(OnBGMVolumeChanged);
                if (_seSlider != null) _seSlider.onValueChanged.AddListener(OnSEVolumeChanged);
                if (_textSpeedSlider != null) _textSpeedSlider.onValueChanged.AddListener(OnTextSpeedChanged);
                if (_autoDisplaySlider != null) _autoDisplaySlider.onValueChanged.AddListener(OnAutoDisplaySpeedChanged);
                if (_readSkipButton != null) _readSkipButton.onClick.AddListener(OnReadSkipButtonClicked);
                if (_wholeSkipButton != null) _wholeSkipButton.onClick.AddListener(OnWholeSkipButtonClicked);
                if (_textSEOnButton != null) _textSEOnButton.onClick.AddListener(OnTextSEOnButtonClicked);
                if (_textSEOffButton != null) _textSEOffButton.onClick.AddListener(OnTextSEOffButtonClicked);
                if (_resetButton != null) _resetButton.onClick.AddListener(OnResetButtonClicked);
            }
            else if (_optionViewPrefab == null)
            {
                Debug.LogError("_optionViewPrefabが設定されていません！");
                return;
            }

            if (_optionViewInstance != null)
            {
                _optionViewInstance.SetActive(true);
                LoadOptionSettings();
            }
        }

        /// <summary>
        /// Closes the dialog first, then saves while the sliders still belong to a live panel, and
        /// only then destroys the panel. With no panel open, nothing happens after the dialog
        /// check.
        /// </summary>
        public void HideView()
        {
            if (_isConfirmationActive)
            {
                OnResetCancel();
            }

            if (_optionViewInstance != null)
            {
                SaveOptionSettings();
                Destroy(_optionViewInstance);
                _optionViewInstance = null;
            }
        }

        /// <summary>
        /// Closes the dialog without touching any setting; this is also the path for Back and for
        /// HideView.
        /// </summary>
        private void OnResetCancel()
        {
            if (_confirmationViewInstance != null)
            {
                Destroy(_confirmationViewInstance);
            }
            _confirmationViewInstance = null;
            _isConfirmationActive = false;
        }

        public void HandleInput(Vector2 navigationInput)
        {
        }

        /// <summary>
        /// Returns true only when a reset dialog was open and has now been closed, consuming the
        /// Back input; false leaves Back to the caller.
        /// </summary>
        public bool TryHandleBack()
        {
            if (!_isConfirmationActive)
            {
                return false;
            }

            OnResetCancel();
            return true;
        }

        /// <summary>
        /// Reads the store once into optionState and sets the flags before touching any slider.
        /// Setting a slider's value fires its onValueChanged handler when the value changes, and
        /// that handler republishes every widget to the store. Reading the store again mid-way
        /// could therefore pick up values from sliders not yet loaded. Texts and sprites are
        /// refreshed at the end, since flag changes fire no handler.
        /// </summary>
        private void LoadOptionSettings()
        {
            var optionState = CurrentOptionStore.Instance.CreateOptionRequest();

            _isReadSkipActive = optionState.ReadSkipEnabled;
            _isTextSEActive = optionState.TextSeEnabled;

            if (_bgmSlider != null) _bgmSlider.value = optionState.BgmVolume;
            if (_seSlider != null) _seSlider.value = optionState.SeVolume;
            if (_textSpeedSlider != null) _textSpeedSlider.value = optionState.TextSpeed;
            if (_autoDisplaySlider != null) _autoDisplaySlider.value = optionState.AutoDisplay;

            UpdateAllOptionTextsAndSprites();
        }

        /// <summary>
        /// Writes the current widgets into the store and then calls SaveOptionValues; a missing
        /// slider is stored as 0.5. Without a SaveFileManager it logs and returns before the store
        /// is touched, so the store keeps whatever the handlers last published.
        /// </summary>
        private void SaveOptionSettings()
        {
            SaveFileManager saveFileManager = SaveFileManagerRef;
            if (saveFileManager == null)
            {
                Debug.LogError("SaveFileManager is missing. Option values cannot be saved.");
                return;
            }

            float bgm = _bgmSlider != null ? _bgmSlider.value : 0.5f;
            float se = _seSlider != null ? _seSlider.value : 0.5f;
            float textSpeed = _textSpeedSlider != null ? _textSpeedSlider.value : 0.5f;
            float autoDisplay = _autoDisplaySlider != null ? _autoDisplaySlider.value : 0.5f;

            CurrentOptionStore.Instance.ApplyOptionState(new CurrentOptionStore.OptionState
            {
                BgmVolume = bgm,
                SeVolume = se,
                TextSpeed = textSpeed,
                AutoDisplay = autoDisplay,
                ReadSkipEnabled = _isReadSkipActive,
                TextSeEnabled = _isTextSEActive
            });

            saveFileManager.SaveOptionValues();
        }

        /// <summary>
        /// Called by every change handler. It rebuilds a whole OptionState from all widgets and
        /// both flags, not just the one that changed, and applies it to the store without saving to
        /// disk.
        /// </summary>
        private void PublishCurrentOptionState()
        {
            // A missing slider is published as its option default, 0.75 for the first three and
            // 0.5 for auto display.
            float bgm = _bgmSlider != null ? _bgmSlider.value : GameConstants.Option.DEFAULT_BGM_VOLUME;
            float se = _seSlider != null ? _seSlider.value : GameConstants.Option.DEFAULT_SE_VOLUME;
            float textSpeed = _textSpeedSlider != null ? _textSpeedSlider.value : GameConstants.Option.DEFAULT_TEXT_SPEED;
            float autoDisplay = _autoDisplaySlider != null ? _autoDisplaySlider.value : GameConstants.Option.DEFAULT_AUTO_DISPLAY;

            CurrentOptionStore.Instance.ApplyOptionState(new CurrentOptionStore.OptionState
            {
                BgmVolume = bgm,
                SeVolume = se,
                TextSpeed = textSpeed,
                AutoDisplay = autoDisplay,
                ReadSkipEnabled = _isReadSkipActive,
                TextSeEnabled = _isTextSEActive
            });
        }

        /// <summary>
        /// Each slider handler publishes to the store, applies the new value to its live system,
        /// then refreshes its percentage label. The manager call is skipped when no instance
        /// exists.
        /// </summary>
        private void OnBGMVolumeChanged(float value)
        {
            PublishCurrentOptionState();
            if (BGMManager.Instance != null) BGMManager.Instance.SetVolume(value);
            UpdateBGMVolumeText();
        }

        private void OnSEVolumeChanged(float value)
        {
            PublishCurrentOptionState();
            if (SEManager.Instance != null) SEManager.Instance.SetVolume(value);
            UpdateSEVolumeText();
        }

        /// <summary>
        /// Text speed and auto display go to the main text controller found through
        /// EnsureLegacyReferences. With no GameManager in the scene, only the store and the label
        /// change.
        /// </summary>
        private void OnTextSpeedChanged(float value)
        {
            PublishCurrentOptionState();
            EnsureLegacyReferences();
            if (_mainTextController != null) _mainTextController.SetSpeedTime(value);
            UpdateTextSpeedText();
        }

        private void OnAutoDisplaySpeedChanged(float value)
        {
            PublishCurrentOptionState();
            EnsureLegacyReferences();
            if (_mainTextController != null) _mainTextController.SetAutoDisplayTime(value);
            UpdateAutoDisplaySpeedText();
        }

        /// <summary>
        /// Read skip and whole skip are two exclusive choices over one flag. This handler sets it
        /// true and OnWholeSkipButtonClicked sets it false; both then reload the controller and
        /// redraw both sprites.
        /// </summary>
        private void OnReadSkipButtonClicked()
        {
            if (SEManager.Instance != null) SEManager.Instance.PlaySE("A_decision_lab");
            _isReadSkipActive = true;
            PublishCurrentOptionState();
            // The controller reads the published choice at once, so the next Skip press uses it.
            EnsureLegacyReferences();
            if (_mainTextController != null) _mainTextController.LoadOptions(CurrentOptionStore.Instance.CreateOptionRequest());
            UpdateSkipButtonSprites();
        }

        private void OnWholeSkipButtonClicked()
        {
            if (SEManager.Instance != null) SEManager.Instance.PlaySE("A_decision_lab");
            _isReadSkipActive = false;
            PublishCurrentOptionState();
            // The controller reads the published choice at once, so the next Skip press uses it.
            EnsureLegacyReferences();
            if (_mainTextController != null) _mainTextController.LoadOptions(CurrentOptionStore.Instance.CreateOptionRequest());
            UpdateSkipButtonSprites();
        }

        /// <summary>
        /// Turns text SE on in the controller before publishing, then redraws the on/off pair;
        /// OnTextSEOffButtonClicked does the same with false.
        /// </summary>
        private void OnTextSEOnButtonClicked()
        {
            if (SEManager.Instance != null) SEManager.Instance.PlaySE("A_decision_lab");
            _isTextSEActive = true;
            EnsureLegacyReferences();
            if (_mainTextController != null) _mainTextController.SetTextSEActive(true);
            PublishCurrentOptionState();
            UpdateTextSEButtonSprites();
        }

        private void OnTextSEOffButtonClicked()
        {
            if (SEManager.Instance != null) SEManager.Instance.PlaySE("A_decision_lab");
            _isTextSEActive = false;
            EnsureLegacyReferences();
            if (_mainTextController != null) _mainTextController.SetTextSEActive(false);
            PublishCurrentOptionState();
            UpdateTextSEButtonSprites();
        }

        /// <summary>
        /// Reset needs confirmation: this only opens the dialog, and nothing changes until Yes
        /// calls OnResetConfirm.
        /// </summary>
        private void OnResetButtonClicked()
        {
            ShowConfirmationView();
        }

        /// <summary>
        /// Order matters: the store is reset and saved, LoadOptionSettings moves the defaults into
        /// the widgets, and ApplyAllSettings then pushes them out. The explicit push is needed
        /// because loading fires a slider handler only when its value changes and fires none for
        /// the text-SE flag. Saving is skipped silently when no SaveFileManager exists, and the
        /// dialog is closed last.
        /// </summary>
        private void OnResetConfirm()
        {
            if (SEManager.Instance != null) SEManager.Instance.PlaySE("A_decision_lab");

            CurrentOptionStore.Instance.ResetToDefaults();

            SaveFileManager saveFileManager = SaveFileManagerRef;
            if (saveFileManager != null)
            {
                saveFileManager.SaveOptionValues();
            }

            LoadOptionSettings();
            ApplyAllSettings();
            HideConfirmationView();
        }

        /// <summary>
        /// Pushes slider values and the text-SE flag straight to BGMManager, SEManager and the main
        /// text controller without going through the store. Each push is skipped when its slider or
        /// target is missing.
        /// </summary>
        private void ApplyAllSettings()
        {
            if (_bgmSlider != null && BGMManager.Instance != null)
                BGMManager.Instance.SetVolume(_bgmSlider.value);
            if (_seSlider != null && SEManager.Instance != null)
                SEManager.Instance.SetVolume(_seSlider.value);

            EnsureLegacyReferences();
            if (_textSpeedSlider != null && _mainTextController != null)
                _mainTextController.SetSpeedTime(_textSpeedSlider.value);
            if (_autoDisplaySlider != null && _mainTextController != null)
                _mainTextController.SetAutoDisplayTime(_autoDisplaySlider.value);
            if (_mainTextController != null)
                _mainTextController.SetTextSEActive(_isTextSEActive);
        }

        /// <summary>
        /// Searches the scene for a GameManager on every call and takes its mainTextController, so
        /// a value assigned in the inspector is replaced. With no GameManager, the field becomes
        /// null and later calls in the same handler skip the controller.
        /// </summary>
        private void EnsureLegacyReferences()
        {
            GameManager gameManager = FindFirstObjectByType<GameManager>();
            if (gameManager == null)
            {
                _mainTextController = null;
                return;
            }

            _mainTextController = gameManager.mainTextController;
        }

        private void UpdateAllOptionTextsAndSprites()
        {
            UpdateBGMVolumeText();
            UpdateSEVolumeText();
            UpdateTextSpeedText();
            UpdateAutoDisplaySpeedText();
            UpdateSkipButtonSprites();
            UpdateTextSEButtonSprites();
        }

        /// <summary>
        /// Labels show slider values as whole percentages, value*100 rounded by Mathf.RoundToInt.
        /// For example, 0.756 gives 75.6 and shows 76, while 0.125 gives 12.5, which rounds to the
        /// even 12. Nothing is written unless both the label and its slider exist.
        /// </summary>
        private void UpdateBGMVolumeText()
        {
            if (_bgmVolumeText != null && _bgmSlider != null)
            {
                _bgmVolumeText.text = Mathf.RoundToInt(_bgmSlider.value * 100).ToString();
            }
        }

        private void UpdateSEVolumeText()
        {
            if (_seVolumeText != null && _seSlider != null)
            {
                _seVolumeText.text = Mathf.RoundToInt(_seSlider.value * 100).ToString();
            }
        }

        private void UpdateTextSpeedText()
        {
            if (_textSpeedText != null && _textSpeedSlider != null)
            {
                _textSpeedText.text = Mathf.RoundToInt(_textSpeedSlider.value * 100).ToString();
            }
        }

        private void UpdateAutoDisplaySpeedText()
        {
            if (_autoDisplayText != null && _autoDisplaySlider != null)
            {
                _autoDisplayText.text = Mathf.RoundToInt(_autoDisplaySlider.value * 100).ToString();
            }
        }

        /// <summary>
        /// Updates both images together from one flag, so read skip active means whole skip
        /// inactive and the reverse. If any image or sprite is missing, neither image changes.
        /// </summary>
        private void UpdateSkipButtonSprites()
        {
            if (_readSkipImage != null && _wholeSkipImage != null &&
                _readSkipActiveSprite != null && _readSkipInactiveSprite != null &&
                _wholeSkipActiveSprite != null && _wholeSkipInactiveSprite != null)
            {
                _readSkipImage.sprite = _isReadSkipActive ? _readSkipActiveSprite : _readSkipInactiveSprite;
                _wholeSkipImage.sprite = !_isReadSkipActive ? _wholeSkipActiveSprite : _wholeSkipInactiveSprite;
            }
        }

        /// <summary>
        /// Same rule for the text-SE on and off buttons, driven by _isTextSEActive.
        /// </summary>
        private void UpdateTextSEButtonSprites()
        {
            if (_textSEOnImage != null && _textSEOffImage != null &&
                _textSEOnActiveSprite != null && _textSEOnInactiveSprite != null &&
                _textSEOffActiveSprite != null && _textSEOffInactiveSprite != null)
            {
                _textSEOnImage.sprite = _isTextSEActive ? _textSEOnActiveSprite : _textSEOnInactiveSprite;
                _textSEOffImage.sprite = !_isTextSEActive ? _textSEOffActiveSprite : _textSEOffInactiveSprite;
            }
        }

        /// <summary>
        /// True only while a panel instance exists and is active in the hierarchy, so an inactive
        /// parent also makes it false.
        /// </summary>
        public bool IsViewActive()
        {
            return _optionViewInstance != null && _optionViewInstance.activeInHierarchy;
        }
    }
}
