/*
 * Shows a vertical list of script choice buttons, or a file-selection strip, inside a choices
 * window, and turns pointer or navigation input into the picked result. Buttons are added one at a
 * time by PutChoicesButton. Each one slides and scales into place while the shared container fades
 * in, and input is only enabled once that container animation ends. A click or submit sets the
 * 1-based "choiceValue" variable and advances the script. The file-selection path hands its result
 * to a caller-supplied callback instead. The _commitInProgress and _inputEnabled flags, the window
 * adapter and the container CanvasGroup are shared by both paths, so each entry point first tears
 * down whatever the other path left behind.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using NovelGame.WindowSystem;

namespace NovelGame
{
    /// <summary>
    /// Holds the choice buttons in _buttons, in creation order. A button's position in that list is
    /// both its selection index and, plus one, the value written to "choiceValue".
    /// </summary>
    public class ChoicesButtonController : MonoBehaviour
    {
        [SerializeField] private Color _selectedColorForMain = Color.yellow;
        [SerializeField] private Color _submittedColorForMain = Color.yellow;
        private List<Button> _buttons = new List<Button>();
        /// <summary>
        /// Holds one coroutine per button entrance animation, so StopChoicesAnimations can halt
        /// them all together.
        /// </summary>
        private readonly List<Coroutine> _choiceButtonAnimationCoroutines = new List<Coroutine>();
        [SerializeField] private GameObject _ChoicesObject = null;
        [SerializeField] private GameObject _ChoicesButtonPrefab;
        [SerializeField] private GameObject _finalFileBackgroundPrefab;
        [SerializeField] private GameObject _finalFileOnlyPrefab;
        private int _currentSelectedIndex;
        /// <summary>
        /// The cooldown is in seconds of unscaled time and is shared by button navigation and
        /// file-strip navigation, so a held stick moves at most one step per 0.18 s.
        /// </summary>
        private const float INPUT_COOLDOWN = 0.18f;
        private const float CHOICES_APPEAR_DURATION = 0.12f;
        private const float CHOICES_DISAPPEAR_DURATION = 0.10f;
        /// <summary>
        /// Each later button starts its entrance this many seconds after the one before it. With
        /// three buttons, the third waits 0.04 s.
        /// </summary>
        private const float CHOICE_APPEAR_STAGGER = 0.02f;
        private const float CHOICE_APPEAR_OFFSET = 12f;
        private const float CHOICE_APPEAR_START_SCALE = 0.98f;
        private float _lastInputTime = 0;
        /// <summary>
        /// Set false while the container fades in or out and true once the appearance animation
        /// finishes. Clicks and input-manager calls are ignored while it is false.
        /// </summary>
        private bool _inputEnabled = false;
        private ChoicesWindowAdapter _windowAdapter;
        private CanvasGroup _choicesCanvasGroup;
        private Coroutine _choicesContainerAnimationCoroutine;
        private bool _isChoicesDisappearing;
        [SerializeField] private UserScriptManager _userScriptManager;
        [SerializeField] private VariablesManager _variablesManager;
        private GameObject _activeFileSelectionsObject;
        private FinalFileCharacterStripController _activeFileSelectionsController;
        /// <summary>
        /// Callback given to ShowFileSelections; it is cleared whenever the strip closes.
        /// </summary>
        private Action<string> _fileSelectionsCommitted;
        /// <summary>
        /// Set as soon as a choice is committed, so repeated clicks or submits in the same frames
        /// cannot commit twice. It is cleared when a new first button is placed, when new file
        /// selections are shown, or on load.
        /// </summary>
        private bool _commitInProgress;

        /// <summary>
        /// Per-button snapshot of where the entrance animation starts and ends, captured before the
        /// button is moved to its start pose.
        /// </summary>
        private sealed class ChoiceButtonAnimationState
        {
            public RectTransform rectTransform;
            public CanvasGroup canvasGroup;
            public Vector2 startPosition;
            public Vector2 targetPosition;
            public Vector3 startScale;
            public Vector3 targetScale;
            public float delay;
        }

        /// <summary>
        /// Looks up the first GameManager on every call and overwrites both serialized references
        /// with its managers. This throws if no GameManager exists in the scene.
        /// </summary>
        private void EnsureLegacyReferences()
        {
            var gameManager = FindFirstObjectByType<GameManager>();
            _userScriptManager = gameManager.userScriptManager;
            _variablesManager = gameManager.variablesManager;
        }

        private void Awake()
        {
            EnsureWindowAdapter();
            _choicesCanvasGroup = GetOrCreateCanvasGroup();
        }

        /// <summary>
        /// Adds one choice button at anchored position (img_x, img_y). Placing the first button of
        /// a set also resets the commit flag and sets the container alpha to 0, so the fade starts
        /// from invisible. Input stays off until AnimateChoicesAppearance ends. The buttonNum
        /// argument is not used; a button's index comes from how many buttons already exist.
        /// </summary>
        public void PutChoicesButton(int buttonNum, string choiceText, int img_x = 0, int img_y = 0)
        {
            // If an earlier set is still fading out, it is discarded at once, so the new buttons
            // are not destroyed when that fade completes.
            CancelChoicesDisappearanceForNewChoices();

            if (_buttons.Count == 0)
            {
                _commitInProgress = false;
                PrepareChoicesAppearance();
            }

            EnsureWindowAdapter();
            _windowAdapter?.Open();
            // Clicks are blocked while the buttons animate in, but the group stays interactable so
            // the buttons keep their normal look instead of their disabled tint.
            SetInputDisabledWithoutButtonTint();

            GameObject buttonObject = Instantiate(_ChoicesButtonPrefab, _ChoicesObject.transform);
            RectTransform rectTransform = buttonObject.GetComponent<RectTransform>();
            rectTransform.anchoredPosition = new Vector2(img_x, img_y);

            TextMeshProUGUI textMeshPro = buttonObject.GetComponentInChildren<TextMeshProUGUI>();
            if (textMeshPro != null)
            {
                textMeshPro.text = choiceText;
            }
            else
            {
                Debug.LogWarning("Button prefab does not have a TextMeshProUGUI component.");
            }

            Button button = buttonObject.GetComponent<Button>();
            if (button != null)
            {
                // The index is captured before the Add, so the first button gets 0, the second 1,
                // and so on.
                int index = _buttons.Count;
                button.onClick.AddListener(() => OnChoiceButtonClicked(index));
                _buttons.Add(button);
                PrepareChoiceButtonAppearance(button, rectTransform);

                // Hover, press, release and exit are handled through an EventTrigger added to each
                // button, so the selection highlight follows the pointer as well as navigation
                // input.
                EventTrigger trigger = button.gameObject.AddComponent<EventTrigger>();

                EventTrigger.Entry entryDown = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
                entryDown.callback.AddListener((data) => OnPointerDown(button));
                trigger.triggers.Add(entryDown);

                EventTrigger.Entry entryUp = new EventTrigger.Entry { eventID = EventTriggerType.PointerUp };
                entryUp.callback.AddListener((data) => OnPointerUp(button, index, data));
                trigger.triggers.Add(entryUp);

                EventTrigger.Entry entryExit = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
                entryExit.callback.AddListener((data) => OnPointerExit(button));
                trigger.triggers.Add(entryExit);

                EventTrigger.Entry entryEnter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
                entryEnter.callback.AddListener((data) => OnPointerEnter(button, index));
                trigger.triggers.Add(entryEnter);
            }
            else
            {
                Debug.LogWarning("Button prefab does not have a Button component.");
            }

            // Only the first button resets the selection to the top entry; later buttons leave the
            // current selection alone.
            if (_buttons.Count == 1)
            {
                _currentSelectedIndex = 0;
                UpdateButtonSelection();
            }

            // One container animation serves the whole set. It reads _buttons.Count every frame,
            // so buttons added while it runs lengthen it.
            if (_choicesContainerAnimationCoroutine == null)
            {
                _choicesContainerAnimationCoroutine = StartCoroutine(AnimateChoicesAppearance());
            }
        }

        /// <summary>
        /// Ends the choice in the user script, then fades the container out and destroys the
        /// buttons when the fade ends. If there is nothing to animate, everything is torn down and
        /// the window closes in the same call.
        /// </summary>
        public void ClearChoices()
        {
            EnsureLegacyReferences();
            _userScriptManager.ChoiceEnd();
            CloseFileSelections();
            StopChoicesAnimations();
            SetInteractionEnabled(false);

            if (_buttons.Count == 0 || _choicesCanvasGroup == null)
            {
                ClearChoiceButtonsOnly();
                ResetChoicesVisualState();
                _windowAdapter?.Close();
                return;
            }

            _isChoicesDisappearing = true;
            _choicesContainerAnimationCoroutine = StartCoroutine(AnimateChoicesDisappearance());
        }

        /// <summary>
        /// Tears everything down at once for a save load, without notifying the user script and
        /// without the fade-out animation, and clears the commit flag.
        /// </summary>
        public void ClearChoicesForLoad()
        {
            CloseFileSelections();
            StopChoicesAnimations();
            SetInteractionEnabled(false);
            ClearChoiceButtonsOnly();
            ResetChoicesVisualState();
            _windowAdapter?.Close();
            _commitInProgress = false;
        }

        /// <summary>
        /// Replaces any buttons or previous strip with a file-selection prefab for the given scope
        /// and reports whether it could be shown. If the prefab has no selectable entries, the
        /// window is closed again and false is returned, so the committed callback is never called.
        /// </summary>
        public bool ShowFileSelections(string scope, Action<string> committed)
        {
            if (!TryBuildFileSelectionsRequest(scope, out GameObject prefab, out List<FinalFileCharacterStripController.FileCategory> categories, out bool combineCategories))
            {
                return false;
            }

            if (_ChoicesObject == null || prefab == null)
            {
                Debug.LogError("[ChoicesButtonController] fileselections prefab or choices object is not set.");
                return false;
            }

            // Teardown runs before the new strip is created, so leftover buttons, running fades
            // and a previous strip cannot overlap the new one.
            StopChoicesAnimations();
            _isChoicesDisappearing = false;
            ClearChoiceButtonsOnly();
            ResetChoicesVisualState();
            CloseFileSelections();
            _commitInProgress = false;
            EnsureWindowAdapter();
            _windowAdapter?.Open();
            SetInteractionEnabled(true);

            _fileSelectionsCommitted = committed;
            // The instance is reset to the container's origin, unit scale and no rotation,
            // whatever transform the prefab was saved with.
            _activeFileSelectionsObject = Instantiate(prefab, _ChoicesObject.transform);
            RectTransform activeRectTransform = _activeFileSelectionsObject.GetComponent<RectTransform>();
            if (activeRectTransform != null)
            {
                activeRectTransform.anchoredPosition = Vector2.zero;
                activeRectTransform.localScale = Vector3.one;
                activeRectTransform.localRotation = Quaternion.identity;
            }
            // Any descendant named "Closedbutton" is removed from this instance, so the strip
            // offers no close button here.
            RemoveClosedButton(_activeFileSelectionsObject.transform);

            _activeFileSelectionsController = _activeFileSelectionsObject.GetComponent<FinalFileCharacterStripController>();
            if (_activeFileSelectionsController == null)
            {
                _activeFileSelectionsController = _activeFileSelectionsObject.AddComponent<FinalFileCharacterStripController>();
            }
            // OnFileSelectionsSelected is passed as the strip's selection callback; it commits the
            // result and closes the strip.
            _activeFileSelectionsController.InitializeForChoice(categories, combineCategories, OnFileSelectionsSelected);

            if (!_activeFileSelectionsController.HasSelectableEntries())
            {
                Debug.LogError($"[ChoicesButtonController] fileselections has no selectable content. scope={scope}");
                CloseFileSelections();
                SetInteractionEnabled(false);
                _windowAdapter?.Close();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps a scope string to a prefab, the categories to list and whether they are combined.
        /// Matching ignores case and surrounding spaces, so " Item " selects the item category, and
        /// a null scope falls through to the invalid branch. Only "all" uses the background prefab
        /// and keeps categories apart.
        /// </summary>
        private bool TryBuildFileSelectionsRequest(string scope, out GameObject prefab, out List<FinalFileCharacterStripController.FileCategory> categories, out bool combineCategories)
        {
            prefab = null;
            categories = new List<FinalFileCharacterStripController.FileCategory>();
            combineCategories = true;
            string normalizedScope = (scope ?? string.Empty).Trim().ToLowerInvariant();

            switch (normalizedScope)
            {
                case "chara":
                    prefab = ResolveFinalFileOnlyPrefab();
                    categories.Add(FinalFileCharacterStripController.FileCategory.Character);
                    return true;
                case "item":
                    prefab = ResolveFinalFileOnlyPrefab();
                    categories.Add(FinalFileCharacterStripController.FileCategory.Item);
                    return true;
                // "info" lists all three info categories together, while the info_* scopes each
                // list one of them.
                case "info":
                    prefab = ResolveFinalFileOnlyPrefab();
                    categories.Add(FinalFileCharacterStripController.FileCategory.InfoShikinuri);
                    categories.Add(FinalFileCharacterStripController.FileCategory.InfoSpirit);
                    categories.Add(FinalFileCharacterStripController.FileCategory.InfoEvent);
                    return true;
                case "info_shikinuri":
                    prefab = ResolveFinalFileOnlyPrefab();
                    categories.Add(FinalFileCharacterStripController.FileCategory.InfoShikinuri);
                    return true;
                case "info_spirit":
                    prefab = ResolveFinalFileOnlyPrefab();
                    categories.Add(FinalFileCharacterStripController.FileCategory.InfoSpirit);
                    return true;
                case "info_event":
                    prefab = ResolveFinalFileOnlyPrefab();
                    categories.Add(FinalFileCharacterStripController.FileCategory.InfoEvent);
                    return true;
                case "all":
                    prefab = ResolveFinalFileBackgroundPrefab();
                    combineCategories = false;
                    categories.Add(FinalFileCharacterStripController.FileCategory.Character);
                    categories.Add(FinalFileCharacterStripController.FileCategory.Item);
                    categories.Add(FinalFileCharacterStripController.FileCategory.InfoShikinuri);
                    categories.Add(FinalFileCharacterStripController.FileCategory.InfoSpirit);
                    categories.Add(FinalFileCharacterStripController.FileCategory.InfoEvent);
                    return true;
                default:
                    Debug.LogError($"[ChoicesButtonController] fileselections scope is invalid: {scope}");
                    return false;
            }
        }

        /// <summary>
        /// Returns the serialized prefab, or null if it is unset; ShowFileSelections checks for the
        /// null.
        /// </summary>
        private GameObject ResolveFinalFileBackgroundPrefab()
        {
            if (_finalFileBackgroundPrefab != null)
            {
                return _finalFileBackgroundPrefab;
            }

            return null;
        }

        private GameObject ResolveFinalFileOnlyPrefab()
        {
            if (_finalFileOnlyPrefab != null)
            {
                return _finalFileOnlyPrefab;
            }

            return null;
        }

        /// <summary>
        /// Commits a strip selection once. The callback is copied to a local first because
        /// CloseFileSelections clears the field, and it is invoked only after the strip is
        /// destroyed and the window closed.
        /// </summary>
        private void OnFileSelectionsSelected(string selectedVariableName)
        {
            if (_commitInProgress)
            {
                return;
            }

            _commitInProgress = true;
            SetInteractionEnabled(false);
            if (SEManager.Instance != null)
            {
                SEManager.Instance.PlaySE("A_decision_lab", 1f);
            }

            Action<string> committed = _fileSelectionsCommitted;
            CloseFileSelections();
            SetInteractionEnabled(false);
            _windowAdapter?.Close();
            committed?.Invoke(selectedVariableName);
        }

        /// <summary>
        /// Destroy takes effect at the end of the frame, but the references are cleared now, so
        /// input handlers fall back to the button path at once.
        /// </summary>
        private void CloseFileSelections()
        {
            if (_activeFileSelectionsObject != null)
            {
                Destroy(_activeFileSelectionsObject);
            }

            _activeFileSelectionsObject = null;
            _activeFileSelectionsController = null;
            _fileSelectionsCommitted = null;
        }

        /// <summary>
        /// Destroys every button, skipping entries that are already destroyed, and resets the
        /// selection to index 0.
        /// </summary>
        private void ClearChoiceButtonsOnly()
        {
            foreach (var button in _buttons)
            {
                if (button != null)
                {
                    Destroy(button.gameObject);
                }
            }
            _buttons.Clear();
            _currentSelectedIndex = 0;
        }

        private void RemoveClosedButton(Transform root)
        {
            Transform closedButton = FindChildRecursive(root, "Closedbutton");
            if (closedButton != null)
            {
                Destroy(closedButton.gameObject);
            }
        }

        /// <summary>
        /// Searches depth-first, root first, with a case-insensitive name match, and returns the
        /// first match or null.
        /// </summary>
        private Transform FindChildRecursive(Transform root, string objectName)
        {
            if (root == null)
            {
                return null;
            }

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

        /// <summary>
        /// Hovering moves the selection to the hovered button unless a choice has already been
        /// committed.
        /// </summary>
        private void OnPointerEnter(Button button, int index)
        {
            if (_commitInProgress)
            {
                return;
            }

            _currentSelectedIndex = index;
            UpdateButtonSelection();
        }

        /// <summary>
        /// Clears a leftover pressed tint when the pointer leaves a button that is not the current
        /// selection; the selected button keeps its highlight.
        /// </summary>
        private void OnPointerExit(Button button)
        {
            if (_buttons.IndexOf(button) != _currentSelectedIndex)
            {
                Image buttonImage = button.GetComponent<Image>();
                if (buttonImage != null)
                {
                    buttonImage.color = Color.white;
                }
            }
        }

        private void OnPointerDown(Button button)
        {
            Image buttonImage = button.GetComponent<Image>();
            if (buttonImage != null)
            {
                buttonImage.color = _submittedColorForMain;
            }
        }

        /// <summary>
        /// Releasing inside the pressed button selects it. Releasing outside it just repaints every
        /// tint, which removes the pressed color without changing the selection.
        /// </summary>
        private void OnPointerUp(Button button, int index, BaseEventData data)
        {
            if (data is PointerEventData pointerData && RectTransformUtility.RectangleContainsScreenPoint(button.GetComponent<RectTransform>(), pointerData.position, pointerData.pressEventCamera))
            {
                _currentSelectedIndex = index;
                UpdateButtonSelection();
            }
            else
            {
                UpdateButtonSelection();
            }
        }

        /// <summary>
        /// Repaints all buttons: the current index gets the selected color and the rest get white.
        /// Buttons without an Image are skipped.
        /// </summary>
        private void UpdateButtonSelection()
        {
            for (int i = 0; i < _buttons.Count; i++)
            {
                Image buttonImage = _buttons[i].GetComponent<Image>();
                if (buttonImage == null)
                {
                    continue;
                }

                if (i == _currentSelectedIndex)
                {
                    buttonImage.color = _selectedColorForMain;
                }
                else
                {
                    buttonImage.color = Color.white;
                }
            }
        }

        /// <summary>
        /// Moves the selection one step vertically and wraps at both ends. Up (y = 1) gives
        /// direction -1, so with three buttons at index 0 the result is (0 - 1 + 3) % 3 = 2. Inputs
        /// with |y| of 0.5 or less change nothing and leave the cooldown unused.
        /// </summary>
        private void Navigate(Vector2 input)
        {
            if (_buttons.Count == 0 || Time.unscaledTime < _lastInputTime + INPUT_COOLDOWN)
            {
                return;
            }

            if (Mathf.Abs(input.y) > 0.5f)
            {
                int direction = -Mathf.RoundToInt(input.y);
                if (SEManager.Instance != null)
                {
                    SEManager.Instance.PlaySE("A_CursorMove", 1f);
                }
                _currentSelectedIndex = (_currentSelectedIndex + direction + _buttons.Count) % _buttons.Count;
                UpdateButtonSelection();
                _lastInputTime = Time.unscaledTime;
            }
        }

        /// <summary>
        /// Submitting goes through the button's onClick, so keyboard or pad submits take the same
        /// guarded commit path as mouse clicks.
        /// </summary>
        private void Submit()
        {
            if (_buttons.Count > _currentSelectedIndex)
            {
                if (SEManager.Instance != null)
                {
                    SEManager.Instance.PlaySE("A_decision_lab", 1f);
                }
                _buttons[_currentSelectedIndex].onClick.Invoke();
            }
        }

        /// <summary>
        /// Stops any running animations and starts the container from alpha 0 for a new set of
        /// buttons.
        /// </summary>
        private void PrepareChoicesAppearance()
        {
            StopChoicesAnimations();
            _isChoicesDisappearing = false;

            if (_choicesCanvasGroup != null)
            {
                _choicesCanvasGroup.alpha = 0f;
            }
        }

        /// <summary>
        /// Records the button's current anchored position and scale as the target, then puts it 12
        /// units lower at 98% scale and starts its entrance. A button placed at (0, 100) starts at
        /// (0, 88). Its own alpha stays 1; visibility is faded through the container group.
        /// </summary>
        private void PrepareChoiceButtonAppearance(Button button, RectTransform rectTransform)
        {
            if (button == null || rectTransform == null)
            {
                return;
            }

            CanvasGroup buttonCanvasGroup = button.GetComponent<CanvasGroup>();
            if (buttonCanvasGroup == null)
            {
                buttonCanvasGroup = button.gameObject.AddComponent<CanvasGroup>();
            }

            Vector2 targetPosition = rectTransform.anchoredPosition;
            Vector3 targetScale = rectTransform.localScale;
            var state = new ChoiceButtonAnimationState
            {
                rectTransform = rectTransform,
                canvasGroup = buttonCanvasGroup,
                startPosition = targetPosition + Vector2.down * CHOICE_APPEAR_OFFSET,
                targetPosition = targetPosition,
                startScale = targetScale * CHOICE_APPEAR_START_SCALE,
                targetScale = targetScale,
                delay = Mathf.Max(0, _buttons.Count - 1) * CHOICE_APPEAR_STAGGER
            };

            buttonCanvasGroup.alpha = 1f;
            rectTransform.anchoredPosition = state.startPosition;
            rectTransform.localScale = state.startScale;
            _choiceButtonAnimationCoroutines.Add(StartCoroutine(AnimateChoiceButtonAppearance(state)));
        }

        /// <summary>
        /// Fades the container linearly from its current alpha to 1 over 0.12 s, but keeps running
        /// until the last button's staggered entrance has also had time to finish. With three
        /// buttons that is 0.12 + 2 × 0.02 = 0.16 s.
        /// </summary>
        private IEnumerator AnimateChoicesAppearance()
        {
            float startTime = Time.unscaledTime;
            float startAlpha = _choicesCanvasGroup != null ? _choicesCanvasGroup.alpha : 1f;

            while (true)
            {
                float elapsed = Time.unscaledTime - startTime;
                float containerT = Mathf.Clamp01(elapsed / CHOICES_APPEAR_DURATION);
                if (_choicesCanvasGroup != null)
                {
                    _choicesCanvasGroup.alpha = Mathf.Lerp(startAlpha, 1f, containerT);
                }

                float totalDuration = CHOICES_APPEAR_DURATION + Mathf.Max(0, _buttons.Count - 1) * CHOICE_APPEAR_STAGGER;
                if (elapsed >= totalDuration)
                {
                    break;
                }

                yield return null;
            }

            if (_choicesCanvasGroup != null)
            {
                _choicesCanvasGroup.alpha = 1f;
            }

            _choicesContainerAnimationCoroutine = null;
            // Input is only turned on if no fade-out has started, buttons still exist and nothing
            // has been committed while the animation ran.
            if (!_isChoicesDisappearing && _buttons.Count > 0 && !_commitInProgress)
            {
                SetInteractionEnabled(true);
            }
        }

        /// <summary>
        /// The start time lies in the future by the delay, so elapsed is negative and t clamps to
        /// 0, holding the button at its start pose until its turn. The loop quits quietly if the
        /// button or its CanvasGroup has been destroyed.
        /// </summary>
        private IEnumerator AnimateChoiceButtonAppearance(ChoiceButtonAnimationState state)
        {
            float startTime = Time.unscaledTime + state.delay;
            while (true)
            {
                if (state == null || state.rectTransform == null || state.canvasGroup == null)
                {
                    yield break;
                }

                float elapsed = Time.unscaledTime - startTime;
                float t = Mathf.Clamp01(elapsed / CHOICES_APPEAR_DURATION);
                float eased = EaseOutCubic(t);
                state.rectTransform.anchoredPosition = Vector2.LerpUnclamped(state.startPosition, state.targetPosition, eased);
                state.rectTransform.localScale = Vector3.LerpUnclamped(state.startScale, state.targetScale, eased);

                if (t >= 1f)
                {
                    break;
                }

                yield return null;
            }

            // The button ends exactly on its target position and scale, whatever the last frame's
            // t was.
            if (state != null && state.rectTransform != null && state.canvasGroup != null)
            {
                state.rectTransform.anchoredPosition = state.targetPosition;
                state.rectTransform.localScale = state.targetScale;
            }
        }

        /// <summary>
        /// Fades the container to 0 with ease-out over 0.10 s, then destroys the buttons, restores
        /// the alpha to 1 for the next use and closes the window.
        /// </summary>
        private IEnumerator AnimateChoicesDisappearance()
        {
            float startTime = Time.unscaledTime;
            float startAlpha = _choicesCanvasGroup != null ? _choicesCanvasGroup.alpha : 1f;

            while (true)
            {
                float elapsed = Time.unscaledTime - startTime;
                float t = Mathf.Clamp01(elapsed / CHOICES_DISAPPEAR_DURATION);
                float eased = EaseOutCubic(t);

                if (_choicesCanvasGroup != null)
                {
                    _choicesCanvasGroup.alpha = Mathf.Lerp(startAlpha, 0f, eased);
                }

                if (t >= 1f)
                {
                    break;
                }

                yield return null;
            }

            ClearChoiceButtonsOnly();
            ResetChoicesVisualState();
            _choicesContainerAnimationCoroutine = null;
            _windowAdapter?.Close();
        }

        /// <summary>
        /// Stops the container coroutine and every button entrance. Buttons that are stopped
        /// mid-entrance stay where they were.
        /// </summary>
        private void StopChoicesAnimations()
        {
            if (_choicesContainerAnimationCoroutine != null)
            {
                StopCoroutine(_choicesContainerAnimationCoroutine);
                _choicesContainerAnimationCoroutine = null;
            }

            foreach (Coroutine coroutine in _choiceButtonAnimationCoroutines)
            {
                if (coroutine != null)
                {
                    StopCoroutine(coroutine);
                }
            }
            _choiceButtonAnimationCoroutines.Clear();
        }

        /// <summary>
        /// Only acts while a fade-out is running. It removes those outgoing buttons and clears the
        /// commit flag so a new set can be built at once.
        /// </summary>
        private void CancelChoicesDisappearanceForNewChoices()
        {
            if (!_isChoicesDisappearing)
            {
                return;
            }

            StopChoicesAnimations();
            ClearChoiceButtonsOnly();
            ResetChoicesVisualState();
            _commitInProgress = false;
        }

        private void ResetChoicesVisualState()
        {
            _isChoicesDisappearing = false;
            if (_choicesCanvasGroup != null)
            {
                _choicesCanvasGroup.alpha = 1f;
            }
        }

        private void SetInputDisabledWithoutButtonTint()
        {
            _inputEnabled = false;
            if (_choicesCanvasGroup != null)
            {
                _choicesCanvasGroup.interactable = true;
                _choicesCanvasGroup.blocksRaycasts = false;
            }
        }

        /// <summary>
        /// Eases out with a cubic curve: t = 0.5 gives 1 - 0.5³ = 0.875, so most of the motion
        /// happens early.
        /// </summary>
        private float EaseOutCubic(float t)
        {
            t = Mathf.Clamp01(t);
            return 1f - Mathf.Pow(1f - t, 3f);
        }

        /// <summary>
        /// Creates the window adapter once, on an inactive child object of this controller, and
        /// reuses it afterwards.
        /// </summary>
        private void EnsureWindowAdapter()
        {
            if (_windowAdapter != null)
            {
                return;
            }

            GameObject adapterObject = new GameObject("ChoicesWindowAdapter");
            adapterObject.transform.SetParent(this.transform, false);
            adapterObject.SetActive(false);
            _windowAdapter = adapterObject.AddComponent<ChoicesWindowAdapter>();
            _windowAdapter.Initialize(this);
        }

        /// <summary>
        /// Commits a button choice once input is enabled. buttonNum is 0-based, so the second
        /// button stores choiceValue 2. ClearChoices runs before the variable is set and the script
        /// advances, so the user script's ChoiceEnd comes first and the fade-out is already
        /// running.
        /// </summary>
        private void OnChoiceButtonClicked(int buttonNum)
        {
            if (_commitInProgress || !_inputEnabled)
            {
                return;
            }

            _commitInProgress = true;
            SetInteractionEnabled(false);
            if (SEManager.Instance != null)
            {
                SEManager.Instance.PlaySE("A_decision_lab", 1f);
            }
            buttonNum += 1;
            ClearChoices();

            EnsureLegacyReferences();
            _variablesManager.SetVariable("choiceValue", "=", Convert.ToString(buttonNum), "int");

            GameEvents.Trigger.LineAdvanced();
            _userScriptManager.GoToTheNextLine();
        }

        /// <summary>
        /// Returns null when no choices object is assigned; every caller checks for that before
        /// using the group.
        /// </summary>
        private CanvasGroup GetOrCreateCanvasGroup()
        {
            if (_ChoicesObject == null) return null;

            var canvasGroup = _ChoicesObject.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
                canvasGroup = _ChoicesObject.AddComponent<CanvasGroup>();

            return canvasGroup;
        }

        /// <summary>
        /// Sets the input flag and, with it, both the group's interactable state and its raycast
        /// blocking. It tries again to get the CanvasGroup if Awake could not create one.
        /// </summary>
        public void SetInteractionEnabled(bool enabled)
        {
            _inputEnabled = enabled;
            if (_choicesCanvasGroup == null)
            {
                _choicesCanvasGroup = GetOrCreateCanvasGroup();
            }
            if (_choicesCanvasGroup != null)
            {
                _choicesCanvasGroup.interactable = enabled;
                _choicesCanvasGroup.blocksRaycasts = enabled;
            }
        }

        /// <summary>
        /// Returns whether the navigation input was consumed. With a file strip open, horizontal
        /// input moves within the strip and vertical input moves between categories, where up gives
        /// -1. Input during the cooldown is swallowed, and any nonzero input counts as consumed
        /// even if nothing moved. Without a strip, only vertical input of at least 0.5 is taken.
        /// </summary>
        public bool HandleNavigationInputFromInputManager(Vector2 navigationInput)
        {
            if (!_inputEnabled)
            {
                return false;
            }

            if (_activeFileSelectionsController != null)
            {
                if (Time.unscaledTime < _lastInputTime + INPUT_COOLDOWN)
                {
                    return true;
                }

                bool moved = false;
                if (Mathf.Abs(navigationInput.x) >= 0.5f)
                {
                    int direction = navigationInput.x > 0f ? 1 : -1;
                    moved = _activeFileSelectionsController.MoveSelectionFromInput(direction);
                }
                else if (Mathf.Abs(navigationInput.y) >= 0.5f)
                {
                    int direction = navigationInput.y > 0f ? -1 : 1;
                    moved = _activeFileSelectionsController.MoveCategoryFromInput(direction);
                }

                if (moved && SEManager.Instance != null)
                {
                    SEManager.Instance.PlaySE("A_CursorMove", 1f);
                }

                // The cooldown restarts even when nothing moved, including for zero input.
                _lastInputTime = Time.unscaledTime;
                return navigationInput != Vector2.zero;
            }

            if (Mathf.Abs(navigationInput.y) < 0.5f)
            {
                return false;
            }

            Navigate(navigationInput);
            return true;
        }

        /// <summary>
        /// Returns true during a commit so the submit is swallowed rather than passed on. An open
        /// file strip handles the submit itself; otherwise the selected button is submitted when
        /// input is enabled and buttons exist.
        /// </summary>
        public bool HandleSubmitInputFromInputManager()
        {
            if (_commitInProgress)
            {
                return true;
            }

            if (_inputEnabled && _activeFileSelectionsController != null)
            {
                return _activeFileSelectionsController.SubmitSelectionFromInput();
            }

            if (!_inputEnabled || _buttons.Count == 0)
            {
                return false;
            }

            Submit();
            return true;
        }

        /// <summary>
        /// Cancel input is never consumed here.
        /// </summary>
        public bool HandleCancelInputFromInputManager()
        {
            return false;
        }
    }
}
