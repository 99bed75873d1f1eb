/*
 * A modal yes/no dialog built on BaseWindow. Open fills in a title and body and stores one yes and
 * one no callback, and the first button press commits the decision, runs the matching callback and
 * closes the window. The close button counts as no. Button and text references come from
 * serialized fields or, when missing, from direct children found by name in Awake. Each text is
 * written to both its TextMeshPro and its legacy UI text when present. Clickability is forced on
 * whenever the object is enabled or shown, and again one frame later.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace NovelGame.WindowSystem
{
    [AddComponentMenu("WindowSystem/Legacy/Yes No Overlay Window")]
    public class YesNoOverlayWindow : BaseWindow
    {
        [SerializeField]
        private TMP_Text _titleText;
        [SerializeField]
        private TMP_Text _bodyText;
        [SerializeField]
        private Text _legacyTitleText;
        [SerializeField]
        private Text _legacyBodyText;
        [SerializeField]
        private Button _yesButton;
        [SerializeField]
        private Button _noButton;
        [SerializeField]
        private Button _closeButton;

        private bool _isOpening;
        private bool _isClosing;
        private bool _decisionCommitted;

        private System.Action _onYes;
        private System.Action _onNo;

        protected override void Awake()
        {
            base.Awake();
            // Turning off raycasts on every child text, inactive ones included, keeps labels from
            // taking UI pointer hits.
            DisableTextRaycasts();
            EnsureButtonReferences();
            EnsureTextReferences();

            if (_yesButton != null)
            {
                // Listeners are added once here and removed in OnDestroy, so repeated opens do not
                // stack handlers.
                _yesButton.onClick.AddListener(OnYesClicked);
            }

            if (_noButton != null)
            {
                _noButton.onClick.AddListener(OnNoClicked);
            }

            if (_closeButton != null)
            {
                // Close and No share OnNoClicked, so closing the dialog runs the no callback.
                _closeButton.onClick.AddListener(OnNoClicked);
            }
        }

        private void OnEnable()
        {
            // Applied now and again after one frame through EnableRaycastNextFrame, which repeats
            // the same settings after anything else changed them during the enable frame.
            EnsureClickable();
            StartCoroutine(EnableRaycastNextFrame());
        }

        private void OnDestroy()
        {
            if (_yesButton != null)
            {
                _yesButton.onClick.RemoveListener(OnYesClicked);
            }

            if (_noButton != null)
            {
                _noButton.onClick.RemoveListener(OnNoClicked);
            }

            if (_closeButton != null)
            {
                _closeButton.onClick.RemoveListener(OnNoClicked);
            }
        }

        private void DisableTextRaycasts()
        {
            var tmpTexts = GetComponentsInChildren<TMP_Text>(true);
            foreach (var text in tmpTexts)
            {
                text.raycastTarget = false;
            }

            var legacyTexts = GetComponentsInChildren<Text>(true);
            foreach (var text in legacyTexts)
            {
                text.raycastTarget = false;
            }
        }

        private void EnsureButtonReferences()
        {
            if (_yesButton == null)
            {
                // Transform.Find with a plain name searches only direct children, so a button
                // nested deeper must be assigned in the inspector.
                var button = transform.Find("YesButton");
                if (button != null)
                {
                    _yesButton = button.GetComponent<Button>();
                }
            }

            if (_noButton == null)
            {
                var button = transform.Find("NoButton");
                if (button != null)
                {
                    _noButton = button.GetComponent<Button>();
                }
            }

            if (_closeButton == null)
            {
                var button = transform.Find("CloseButton");
                if (button != null)
                {
                    _closeButton = button.GetComponent<Button>();
                }
            }
        }

        private void EnsureTextReferences()
        {
            // Searched only when neither the TextMeshPro nor the legacy field is set. Both are
            // then read from the same child, and either may come back null.
            if (_titleText == null && _legacyTitleText == null)
            {
                var title = transform.Find("Title");
                if (title != null)
                {
                    _titleText = title.GetComponent<TMP_Text>();
                    _legacyTitleText = title.GetComponent<Text>();
                }
            }

            if (_bodyText == null && _legacyBodyText == null)
            {
                var body = transform.Find("Body");
                if (body != null)
                {
                    _bodyText = body.GetComponent<TMP_Text>();
                    _legacyBodyText = body.GetComponent<Text>();
                }
            }
        }

        private void EnsureClickable()
        {
            // _canvasGroup comes from BaseWindow. Full alpha with interactable and raycast
            // blocking on makes the dialog visible and clickable, and re-enabling the buttons
            // undoes the lock set by TryCommitDecision.
            if (_canvasGroup != null)
            {
                _canvasGroup.interactable = true;
                _canvasGroup.blocksRaycasts = true;
                _canvasGroup.alpha = 1f;
            }

            if (_yesButton != null)
            {
                _yesButton.interactable = true;
            }

            if (_noButton != null)
            {
                _noButton.interactable = true;
            }

            if (_closeButton != null)
            {
                _closeButton.interactable = true;
            }
        }

        private System.Collections.IEnumerator EnableRaycastNextFrame()
        {
            yield return null;
            EnsureClickable();
        }

        public void Open(
            string title,
            string body,
            System.Action onYes,
            System.Action onNo)
        {
            // An Open while the window is already opening or visible is ignored, so none of this
            // call's title, body or callbacks are applied.
            if (_isOpening || IsActive)
            {
                return;
            }

            _isOpening = true;
            Configure(onYes, onNo);
            SetTitleText(title);
            SetBodyText(body);
            Show();

            // If Show did not make the window active, _isOpening is cleared here; otherwise
            // OnWindowShown clears it.
            if (!IsActive)
            {
                _isOpening = false;
            }
        }

        public void Close()
        {
            if (_isClosing || !IsActive)
            {
                return;
            }

            _isClosing = true;
            Hide();
        }

        protected override void OnWindowShown()
        {
            _isOpening = false;
            EnsureClickable();
            StartCoroutine(EnableRaycastNextFrame());
        }

        protected override void OnWindowHidden()
        {
            _isClosing = false;
            // Callbacks are dropped on hide, so each later Open must supply new ones.
            _onYes = null;
            _onNo = null;
        }

        public void Configure(System.Action onYes, System.Action onNo)
        {
            // Reset here so that every Open allows at most one decision.
            _decisionCommitted = false;
            _onYes = onYes;
            _onNo = onNo;
        }

        private void SetTitleText(string title)
        {
            if (_titleText != null)
            {
                _titleText.text = title;
            }

            if (_legacyTitleText != null)
            {
                _legacyTitleText.text = title;
            }
        }

        private void SetBodyText(string body)
        {
            if (_bodyText != null)
            {
                _bodyText.text = body;
            }

            if (_legacyBodyText != null)
            {
                _legacyBodyText.text = body;
            }
        }

        private void OnYesClicked()
        {
            if (!TryCommitDecision())
            {
                return;
            }

            // The callback runs before Close is requested, while the window is still active;
            // OnWindowHidden clears the callbacks afterwards.
            _onYes?.Invoke();
            Close();
        }

        private void OnNoClicked()
        {
            if (!TryCommitDecision())
            {
                return;
            }

            _onNo?.Invoke();
            Close();
        }

        private bool TryCommitDecision()
        {
            // A decision is refused once one is already committed, while closing, or when the
            // window is not active, so a double click or a click during the hide runs no callback.
            // The buttons are disabled at once, and only EnsureClickable turns them back on.
            if (_decisionCommitted || _isClosing || !IsActive)
            {
                return false;
            }

            _decisionCommitted = true;

            if (_yesButton != null)
            {
                _yesButton.interactable = false;
            }

            if (_noButton != null)
            {
                _noButton.interactable = false;
            }

            if (_closeButton != null)
            {
                _closeButton.interactable = false;
            }

            return true;
        }
    }
}
