/*
 * Shows a character detail panel. SetData fills in the image, the names and a description parsed
 * with white emphasis, skipping any unassigned field. Awake spawns a close button, and clicking it
 * asks the controller given to Initialize to hide the view.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Ruby = TMP_Ruby;

namespace NovelGame
{
    public class CharacterDetailView : MonoBehaviour
    {
        [SerializeField] Image _characterImage;
        [SerializeField] TextMeshProUGUI _rubyNameText;
        [SerializeField] TextMeshProUGUI _mainNameText;
        [SerializeField] TextMeshProUGUI _descriptionText;
        [SerializeField] GameObject _closeButtonPrefab;

        CharacterViewController _viewController;

        void Awake()
        {
            if (_closeButtonPrefab != null)
            {
                // The button is placed at a fixed anchored position inside this panel, and the
                // listener is added only if the prefab carries a Button.
                GameObject closeObj = Instantiate(_closeButtonPrefab, transform);
                RectTransform rt = closeObj.GetComponent<RectTransform>();
                rt.anchoredPosition = new Vector2(805f, 375f);
                Button btn = closeObj.GetComponent<Button>();
                if (btn != null)
                {
                    btn.onClick.AddListener(CloseView);
                }
            }
        }

        public void Initialize(CharacterViewController controller)
        {
            _viewController = controller;
        }

        public void SetData(Sprite sprite, string rubyName, string mainName, string description)
        {
            if (_characterImage != null) _characterImage.sprite = sprite;
            if (_rubyNameText != null) _rubyNameText.text = rubyName;
            if (_mainNameText != null) _mainNameText.text = mainName;
            
            if (_descriptionText != null)
            {
                // The description is parsed the same way as backlog sentences, with white as the
                // emphasis color.
                _descriptionText.text = MainTextController.ParseTextForDisplay(description, Color.white);
            }
        }

        /// <summary>
        /// Does nothing if Initialize was never called.
        /// </summary>
        public void CloseView()
        {
            if (_viewController != null)
            {
                _viewController.HideDetailView();
            }
        }
    }
}
