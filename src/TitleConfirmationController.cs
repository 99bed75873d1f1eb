/*
 * Asks whether to return to the title screen, using a view with a yes option and a no option.
 * ShowView builds the view from a prefab on first use, finds its YesObject and NoObject children
 * with their Selection overlays, wires their buttons and resets the choice to yes. HandleInput
 * flips the choice on horizontal input and confirms it on submit. Keys and mouse clicks both end
 * in OnYesClicked, which loads TitleScene, or in OnNoClicked, which hides the view and returns the
 * detailed menu to its main menu.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace NovelGame // ★ SaveLoadViewController.cs と同じ名前空間 ★
{
    public class TitleConfirmationController : MonoBehaviour
    {
        [Header("UI Prefabs & References")]
        [SerializeField] private GameObject _confirmationViewPrefab;
        
        /// <summary>
        /// Inactive and active base sprites for each button; UpdateSelectionVisuals swaps between
        /// them.
        /// </summary>
        [SerializeField] private Sprite _yesInactiveSprite;
        [SerializeField] private Sprite _yesActiveSprite;
        [SerializeField] private Sprite _noInactiveSprite;
        [SerializeField] private Sprite _noActiveSprite;
        /// <summary>
        /// One sprite, shared by whichever Selection overlay is shown.
        /// </summary>
        [SerializeField] private Sprite _selectedOptionSprite;

        private GameObject _confirmationViewInstance;
        
        private Button _yesButton;
        private Image _yesButtonImage;
        private Image _yesSelectionImage;

        private Button _noButton;
        private Image _noButtonImage;
        private Image _noSelectionImage;

        /// <summary>
        /// True means the yes option is chosen; ShowView resets it to true on every show.
        /// </summary>
        private bool _isYesCurrentlySelected = true;
        
        /// <summary>
        /// Set on each ShowView and used by OnNoClicked to return control to the menu.
        /// </summary>
        private IDetailedMenuWindow _detailedMenuReference;

        /// <summary>
        /// 確認ビューを表示します。
        /// </summary>
        public void ShowView(IDetailedMenuWindow detailedMenu, TMP_Text descriptionDisplay)
        {
            _detailedMenuReference = detailedMenu;

            // 説明文を更新
            if (descriptionDisplay != null)
            {
                descriptionDisplay.text = "タイトル画面に戻りますか？";
            }

            if (_confirmationViewInstance == null && _confirmationViewPrefab != null)
            {
                // Created once under this object and reused, with child lookups and button
                // listeners set only here, so later shows do not add listeners twice. A missing
                // child or component leaves its field null, and the visual and click code then
                // skips it.
                _confirmationViewInstance = Instantiate(_confirmationViewPrefab, this.transform);
                
                Transform yesTransform = _confirmationViewInstance.transform.Find("YesObject");
                Transform noTransform = _confirmationViewInstance.transform.Find("NoObject");

                if (yesTransform != null)
                {
                    _yesButton = yesTransform.GetComponent<Button>();
                    _yesButtonImage = yesTransform.GetComponent<Image>();
                    Transform yesSelectionChild = yesTransform.Find("Selection");
                    if (yesSelectionChild != null)
                    {
                        _yesSelectionImage = yesSelectionChild.GetComponent<Image>();
                    }
                    if(_yesButton != null) _yesButton.onClick.AddListener(OnYesClicked);
                }

                if (noTransform != null)
                {
                    _noButton = noTransform.GetComponent<Button>();
                    _noButtonImage = noTransform.GetComponent<Image>();
                    Transform noSelectionChild = noTransform.Find("Selection");
                    if (noSelectionChild != null)
                    {
                        _noSelectionImage = noSelectionChild.GetComponent<Image>();
                    }
                    if(_noButton != null) _noButton.onClick.AddListener(OnNoClicked);
                }
            }
            else if (_confirmationViewPrefab == null)
            {
                Debug.LogError("_confirmationViewPrefabが設定されていません！");
                return;
            }

            // Resets the choice to yes and refreshes the sprites on every show that has a view.
            if (_confirmationViewInstance != null)
            {
                _confirmationViewInstance.SetActive(true);
                _isYesCurrentlySelected = true; // 初期選択を「はい」にリセット
                UpdateSelectionVisuals(); // 視覚状態を更新
            }
        }

        /// <summary>
        /// 確認ビューを非表示にします。
        /// </summary>
        public void HideView()
        {
            if (_confirmationViewInstance != null)
            {
                _confirmationViewInstance.SetActive(false);
            }
        }

        /// <summary>
        /// KeyHandlerから受け取った入力を処理します。
        /// </summary>
        public void HandleInput(Vector2 navigationInput, bool submitPressed)
        {
            // With only two options, left and right both just flip the choice; x input within ±0.5
            // is ignored.
            if (navigationInput.x > 0.5f || navigationInput.x < -0.5f)
            {
                if (SEManager.Instance != null)
                {
                    SEManager.Instance.PlaySE("A_CursorMove", 1.0f);
                }
                _isYesCurrentlySelected = !_isYesCurrentlySelected;
                UpdateSelectionVisuals();
            }
            
            // Runs after any flip in the same call, so a move and a submit that arrive together
            // confirm the newly chosen option.
            if (submitPressed)
            {
                if (_isYesCurrentlySelected)
                {
                    OnYesClicked();
                }
                else
                {
                    OnNoClicked();
                }
            }
        }

        /// <summary>
        /// Gives the chosen option its active sprite and the other option its inactive sprite, and
        /// shows the Selection overlay only on the chosen option.
        /// </summary>
        private void UpdateSelectionVisuals()
        {
            if (_yesButtonImage != null)
            {
                _yesButtonImage.sprite = _isYesCurrentlySelected ? _yesActiveSprite : _yesInactiveSprite;
            }
            if (_noButtonImage != null)
            {
                _noButtonImage.sprite = !_isYesCurrentlySelected ? _noActiveSprite : _noInactiveSprite;
            }

            if (_yesSelectionImage != null)
            {
                _yesSelectionImage.enabled = _isYesCurrentlySelected;
                if (_isYesCurrentlySelected)
                {
                    _yesSelectionImage.sprite = _selectedOptionSprite;
                }
            }
            if (_noSelectionImage != null)
            {
                _noSelectionImage.enabled = !_isYesCurrentlySelected;
                if (!_isYesCurrentlySelected)
                {
                    _noSelectionImage.sprite = _selectedOptionSprite;
                }
            }
        }

        public void OnYesClicked()
        {
            if (SEManager.Instance != null)
            {
                SEManager.Instance.PlaySE("A_decision_lab", 1.0f);
            }
            // Loads the scene by the name "TitleScene", so a scene with that name must be in the
            // build; in the default single mode this unloads the current scene.
            UnityEngine.SceneManagement.SceneManager.LoadScene("TitleScene");
        }

        /// <summary>
        /// Hides the view, then returns the detailed menu to its main menu; with no menu reference
        /// it only hides the view.
        /// </summary>
        private void OnNoClicked()
        {
            if (SEManager.Instance != null)
            {
                SEManager.Instance.PlaySE("A_cancel_pocket", 1.0f);
            }
            HideView();
            if (_detailedMenuReference != null)
            {
                _detailedMenuReference.ReturnToMainMenu();
            }
        }
        
        /// <summary>
        /// 確認ビューがアクティブかどうかを返します。
        /// </summary>
        public bool IsViewActive()
        {
            // False before the first show, and false when the view or one of its ancestors is
            // inactive.
            return _confirmationViewInstance != null && _confirmationViewInstance.activeInHierarchy;
        }
    }
}
