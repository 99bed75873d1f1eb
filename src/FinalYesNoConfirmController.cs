using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NovelGame
{
    /// <summary>
    /// A yes/no confirmation window. Yes sits on the left (index 0) and No on the right (index 1);
    /// keys or clicks run one of the two actions, once.
    /// </summary>
    public class FinalYesNoConfirmController : MonoBehaviour
    {
        private const int YesIndex = 0;
        private const int NoIndex = 1;

        private TMP_Text _messageText;
        private Button _yesButton;
        private Button _noButton;
        private Image _yesSelectionImage;
        private Image _noSelectionImage;
        private Action _onYes;
        private Action _onNo;
        private Coroutine _openAnimationCoroutine;
        private int _selectedIndex = NoIndex;
        private int _lastInteractionFrame = -1;
        private bool _submitted;

        /// <summary>
        /// Finds the window's parts, shows the message, wires the buttons and selects No.
        /// </summary>
        public void Initialize(Action onYes, Action onNo, string message)
        {
            _onYes = onYes;
            _onNo = onNo;
            _submitted = false;
            // The opening frame is stamped, so the input that opened the window cannot also
            // move or submit in it.
            _lastInteractionFrame = Time.frameCount;

            _messageText = FindChildRecursive(transform, "QuestionText")?.GetComponent<TMP_Text>();
            if (_messageText != null)
            {
                _messageText.text = message;
            }
            else
            {
                Debug.LogWarning("[FinalYesNoConfirmController] QuestionText was not found.");
            }

            Transform yes = FindChildRecursive(transform, "YesButton");
            Transform no = FindChildRecursive(transform, "NoButton");
            if (yes == null || no == null)
            {
                Debug.LogWarning("[FinalYesNoConfirmController] YesButton or NoButton was not found.");
            }

            _yesButton = EnsureButton(yes);
            _noButton = EnsureButton(no);
            _yesSelectionImage = EnsureSelectionImage(yes);
            _noSelectionImage = EnsureSelectionImage(no);
            RegisterClick(_yesButton, YesIndex);
            RegisterClick(_noButton, NoIndex);

            // Quitting is the destructive choice, so the window starts on No; a second press of
            // the key that opened it does not end the game.
            SelectIndex(NoIndex);
        }

        /// <summary>
        /// Moves between Yes and No (right is +1). Returns false when nothing moved; the caller
        /// plays the cursor sound when it returns true.
        /// </summary>
        public bool MoveSelectionFromInput(int direction)
        {
            if (_submitted || direction == 0 || !TryAcceptInteraction())
            {
                return false;
            }

            // Movement stops at either end and does not wrap, as in the other menu controllers.
            int next = Mathf.Clamp(_selectedIndex + direction, YesIndex, NoIndex);
            if (next == _selectedIndex)
            {
                return false;
            }

            SelectIndex(next);
            return true;
        }

        /// <summary>
        /// Runs the selected action. Returns false when the input was ignored.
        /// </summary>
        public bool SubmitSelectionFromInput()
        {
            if (_submitted || !TryAcceptInteraction())
            {
                return false;
            }

            Submit(_selectedIndex);
            return true;
        }

        /// <summary>
        /// Scales the window in from nothing, with the same curve and settings as the title's
        /// other windows.
        /// </summary>
        public void PlayOpenScaleAnimation()
        {
            if (_openAnimationCoroutine != null)
            {
                StopCoroutine(_openAnimationCoroutine);
            }

            _openAnimationCoroutine = StartCoroutine(OpenScaleCoroutine());
        }

        private IEnumerator OpenScaleCoroutine()
        {
            float targetScale = FinalMenuConfig.GetFloat("window.scale", 1.2f);
            float overshootScale = FinalMenuConfig.GetFloat("window.open.overshootScale", 1.08f);
            float overshootDuration = FinalMenuConfig.GetFloat("window.open.overshootDuration", 0.08f);
            float settleDuration = FinalMenuConfig.GetFloat("window.open.settleDuration", 0.06f);

            // Grows from 0 past the target scale, then settles back onto it.
            transform.localScale = Vector3.zero;
            float elapsed = 0f;
            while (elapsed < overshootDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / overshootDuration);
                transform.localScale = Vector3.one * (targetScale * Mathf.Lerp(0f, overshootScale, EaseOutCubic(t)));
                yield return null;
            }

            elapsed = 0f;
            while (elapsed < settleDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / settleDuration);
                transform.localScale = Vector3.one * (targetScale * Mathf.Lerp(overshootScale, 1f, EaseOutCubic(t)));
                yield return null;
            }

            transform.localScale = Vector3.one * targetScale;
            _openAnimationCoroutine = null;
        }

        private void RegisterClick(Button button, int index)
        {
            if (button == null)
            {
                return;
            }

            // Listeners added from script are replaced, so a second Initialize does not stack them.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => HandleClicked(index));
        }

        private void HandleClicked(int index)
        {
            // A click runs its own button at once, whichever one is selected.
            if (_submitted || !TryAcceptInteraction())
            {
                return;
            }

            SelectIndex(index);
            Submit(index);
        }

        private void Submit(int index)
        {
            // Latched before the callback runs, so nothing the callback triggers can submit again.
            _submitted = true;
            SetButtonsInteractable(false);
            FinalMenuSE.PlaySubmit();
            Action action = index == YesIndex ? _onYes : _onNo;
            action?.Invoke();
        }

        private bool TryAcceptInteraction()
        {
            // One input per frame, so a key and a click in the same frame cannot both act.
            if (_lastInteractionFrame == Time.frameCount)
            {
                return false;
            }

            _lastInteractionFrame = Time.frameCount;
            return true;
        }

        private void SelectIndex(int index)
        {
            _selectedIndex = index;
            if (_yesSelectionImage != null)
            {
                _yesSelectionImage.enabled = index == YesIndex;
            }

            if (_noSelectionImage != null)
            {
                _noSelectionImage.enabled = index == NoIndex;
            }
        }

        private void SetButtonsInteractable(bool interactable)
        {
            if (_yesButton != null)
            {
                _yesButton.interactable = interactable;
            }

            if (_noButton != null)
            {
                _noButton.interactable = interactable;
            }
        }

        /// <summary>
        /// Uses the button's "SelectionImage" child, or adds one stretched behind its label.
        /// </summary>
        private static Image EnsureSelectionImage(Transform parent)
        {
            if (parent == null)
            {
                return null;
            }

            Image existing = FindChildRecursive(parent, "SelectionImage")?.GetComponent<Image>();
            if (existing != null)
            {
                existing.raycastTarget = false;
                return existing;
            }

            GameObject go = new GameObject("SelectionImage");
            go.transform.SetParent(parent, false);
            RectTransform rect = go.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.SetAsFirstSibling();

            Image image = go.AddComponent<Image>();
            image.color = FinalMenuConfig.GetColor("yesno.selection.color", new Color(1f, 0.95f, 0.35f, 0.35f));
            // The mark ignores raycasts so clicks reach the button.
            image.raycastTarget = false;
            image.enabled = false;
            return image;
        }

        /// <summary>
        /// Adds a Button when absent and turns on raycasting so the element receives clicks.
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

            button.interactable = true;
            return button;
        }

        private static Transform FindChildRecursive(Transform root, string objectName)
        {
            if (root == null)
            {
                return null;
            }

            // Case-insensitive and depth-first; the first match wins, the root included.
            if (root.name.Equals(objectName, StringComparison.OrdinalIgnoreCase))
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

        private static float EaseOutCubic(float t)
        {
            float inverse = 1f - t;
            return 1f - inverse * inverse * inverse;
        }
    }
}
