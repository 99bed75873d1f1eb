/*
 * Collects navigation, submit and cancel from the Input System's Gameplay actions and, once per
 * frame in Update, hands them to the legacy game objects found through the scene's GameManager.
 * The action callbacks only set fields. Update first lets any input switch skip mode off, then
 * resolves pointer conflicts, then offers the input to choices, the detailed menu, the quick menu
 * and the novel text in that order, stopping at the first that handles it. The one-frame fields
 * are cleared at the end, so each press is seen in a single Update. Navigation is edge-triggered:
 * a held direction yields one step until it returns to zero or is cancelled.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace NovelGame.WindowSystem
{
    public class GameInputManager : MonoBehaviour
    {
        private GameControls _gameControls;
        private Vector2 _navigationInput = Vector2.zero;
        /// <summary>
        /// True while a non-zero navigation value is held; it blocks further values until the
        /// direction is released.
        /// </summary>
        private bool _navigationHeld = false;
        private bool _submitPressed = false;
        private bool _cancelPressed = false;

        /// <summary>
        /// These serialized references are overwritten from the GameManager on every
        /// EnsureLegacyReferences call, so Inspector values do not survive the first Update.
        /// </summary>
        [SerializeField] private GameUpdateManager _gameUpdateManager;
        [SerializeField] private MainTextController _mainTextController;
        [SerializeField] private DisplayMenuBase _displayMenu;
        [SerializeField] private ChoicesButtonController _choicesButtonController;
        [SerializeField] private DetailedMenu _detailedMenu;

        private void Awake()
        {
            try
            {
                _gameControls = new GameControls();
                if (_gameControls == null)
                {
                    Debug.LogError("[GameInputManager.Awake] Failed to create GameControls");
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[GameInputManager.Awake] Exception occurred: {e.Message}\n{e.StackTrace}");
            }
        }

        private void OnEnable()
        {
            // Callbacks are attached after the map is enabled and removed in OnDisable before it
            // is disabled, pairing each subscription with one unsubscription.
            _gameControls.Gameplay.Enable();
            _gameControls.Gameplay.Navigate.performed += OnNavigatePerformed;
            _gameControls.Gameplay.Navigate.canceled += OnNavigateCanceled;
            _gameControls.Gameplay.Submit.performed += OnSubmitPerformed;
            _gameControls.Gameplay.Cancel.performed += OnCancelPerformed;
        }

        private void OnDisable()
        {
            _gameControls.Gameplay.Navigate.performed -= OnNavigatePerformed;
            _gameControls.Gameplay.Navigate.canceled -= OnNavigateCanceled;
            _gameControls.Gameplay.Submit.performed -= OnSubmitPerformed;
            _gameControls.Gameplay.Cancel.performed -= OnCancelPerformed;
            _gameControls.Gameplay.Disable();
        }

        private void Update()
        {
            try
            {
                // When input switches skip off, that frame's input is consumed and reaches no
                // other handler.
                if (TryTurnOffSkipByInput())
                {
                    ResetOneFrameInputFlags();
                    return;
                }

                // Pointer interaction this frame, meaning a button or touch held or just released,
                // is passed along with the three input fields by reference, so the resolver may
                // change what the routers below receive.
                UIInputConflictResolver.Resolve(
                    WasPointerInteractionThisFrame(),
                    ref _navigationInput,
                    ref _submitPressed,
                    ref _cancelPressed);

                // Order sets priority: choices are tried first, and in novel mode the quick menu
                // is tried before the text, so input the quick menu handles never reaches the text
                // controller.
                bool routed = RouteLegacyChoiceInput();
                if (!routed)
                {
                    routed = RouteLegacyDetailedMenuInput();
                }

                if (!routed)
                {
                    routed = RouteLegacyQuickMenuInput();
                }

                if (!routed)
                {
                    routed = RouteLegacyNovelInput();
                }

                ResetOneFrameInputFlags();
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[GameInputManager.Update] Exception occurred: {e.Message}\n{e.StackTrace}");
            }
        }

        private bool RouteLegacyNovelInput()
        {
            EnsureLegacyReferences();

            if (_gameUpdateManager == null || _mainTextController == null || !_gameUpdateManager.IsNovelMode)
            {
                return false;
            }

            bool handled = false;
            // Each kind of input is offered independently and the results are ORed, so the text
            // controller can take both navigation and submit in the same frame.
            if (_navigationInput != Vector2.zero)
            {
                handled |= _mainTextController.HandleNavigationInputFromInputManager(_navigationInput);
            }

            if (_submitPressed)
            {
                handled |= _mainTextController.HandleSubmitInputFromInputManager();
            }

            if (_cancelPressed)
            {
                handled |= _mainTextController.HandleCancelInputFromInputManager();
            }

            return handled;
        }

        private bool RouteLegacyQuickMenuInput()
        {
            EnsureLegacyReferences();

            if (_gameUpdateManager == null || _displayMenu == null || !_gameUpdateManager.IsNovelMode)
            {
                return false;
            }

            // All three inputs go to the quick menu together, even when all are empty, and its
            // return value decides whether novel text input is tried.
            return _displayMenu.HandleQuickMenuInputFromInputManager(_navigationInput, _submitPressed, _cancelPressed);
        }

        private bool RouteLegacyChoiceInput()
        {
            EnsureLegacyReferences();

            if (_gameUpdateManager == null || _choicesButtonController == null || !_gameUpdateManager.IsChoiceMode)
            {
                return false;
            }

            bool handled = false;
            if (_navigationInput != Vector2.zero)
            {
                handled |= _choicesButtonController.HandleNavigationInputFromInputManager(_navigationInput);
            }

            if (_submitPressed)
            {
                handled |= _choicesButtonController.HandleSubmitInputFromInputManager();
            }

            if (_cancelPressed)
            {
                handled |= _choicesButtonController.HandleCancelInputFromInputManager();
            }

            return handled;
        }

        private bool RouteLegacyDetailedMenuInput()
        {
            EnsureLegacyReferences();

            if (_gameUpdateManager == null || !_gameUpdateManager.IsMenuMode)
            {
                return false;
            }

            // With no input at all this router returns false, so the frame falls through to the
            // quick menu and novel routers.
            if (_navigationInput == Vector2.zero && !_submitPressed && !_cancelPressed)
            {
                return false;
            }

            bool handled = false;
            // An active DetailedMenu counts as handled as soon as it receives the input, and the
            // display menu also gets the same input, so both can act in one frame.
            if (_detailedMenu != null && _detailedMenu.gameObject.activeInHierarchy)
            {
                _detailedMenu.SetInput(_navigationInput, _submitPressed, _cancelPressed);
                handled = true;
            }

            if (_displayMenu != null)
            {
                handled |= _displayMenu.HandleDetailedMenuInputFromInputManager(_navigationInput, _submitPressed, _cancelPressed);
            }

            return handled;
        }

        private void EnsureLegacyReferences()
        {
            // This runs a scene search on every call, and one Update can call it up to five times;
            // with no GameManager all references are cleared, so every router returns false.
            GameManager gameManager = Object.FindFirstObjectByType<GameManager>();
            if (gameManager == null)
            {
                _gameUpdateManager = null;
                _mainTextController = null;
                _displayMenu = null;
                _choicesButtonController = null;
                _detailedMenu = null;
                return;
            }

            _gameUpdateManager = gameManager.gameUpdateManager;
            _mainTextController = gameManager.mainTextController;
            _displayMenu = gameManager.displayMenu;
            _choicesButtonController = gameManager.choicesButtonController;
            _detailedMenu = gameManager.detailedMenu;
        }

        private bool TryTurnOffSkipByInput()
        {
            EnsureLegacyReferences();

            if (_gameUpdateManager == null || _displayMenu == null || !_displayMenu.IsSkipActive())
            {
                return false;
            }

            // Skip is left on during choice mode, so input there goes to the choices instead.
            if (_gameUpdateManager.IsChoiceMode)
            {
                return false;
            }

            // A mouse click or touch that started this frame turns skip off even when no Gameplay
            // action fired; WasScreenPressedThisFrame counts only the press itself, not holding or
            // release.
            if (!WasScreenPressedThisFrame() && _navigationInput == Vector2.zero && !_submitPressed && !_cancelPressed)
            {
                return false;
            }

            _displayMenu.TurnOffSkip();
            return true;
        }

        private bool WasScreenPressedThisFrame()
        {
            return (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
                || (Touchscreen.current != null && Touchscreen.current.primaryTouch.press.wasPressedThisFrame);
        }

        private bool WasPointerInteractionThisFrame()
        {
            bool mouseInteracted = Mouse.current != null
                && (Mouse.current.leftButton.isPressed || Mouse.current.leftButton.wasReleasedThisFrame);
            bool touchInteracted = Touchscreen.current != null
                && (Touchscreen.current.primaryTouch.press.isPressed || Touchscreen.current.primaryTouch.press.wasReleasedThisFrame);
            return mouseInteracted || touchInteracted;
        }

        private void ResetOneFrameInputFlags()
        {
            _navigationInput = Vector2.zero;
            _submitPressed = false;
            _cancelPressed = false;
        }

        private void OnNavigatePerformed(InputAction.CallbackContext ctx)
        {
            Vector2 input = ctx.ReadValue<Vector2>();
            if (input == Vector2.zero)
            {
                _navigationHeld = false;
                _navigationInput = Vector2.zero;
                return;
            }

            // While a direction is held, later non-zero values are ignored, and Update clears
            // _navigationInput after one frame, so a held stick gives exactly one step. For
            // example, (1,0) followed by (0.9,0.2) gives one step right until release.
            if (_navigationHeld)
            {
                return;
            }

            _navigationHeld = true;
            _navigationInput = input;
        }

        private void OnNavigateCanceled(InputAction.CallbackContext ctx)
        {
            _navigationHeld = false;
            _navigationInput = Vector2.zero;
        }

        private void OnSubmitPerformed(InputAction.CallbackContext ctx)
        {
            // Set here and cleared by Update, so each performed submit is seen by exactly one
            // Update.
            _submitPressed = true;
        }

        private void OnCancelPerformed(InputAction.CallbackContext ctx)
        {
            _cancelPressed = true;
        }

        // ===== 外部から入力を取得するためのメソッド（必要に応じて使用） =====
        public Vector2 GetNavigationInput()
        {
            // Returns the current one-frame value, which Update resets to zero after routing;
            // callers see input only between the action callback and that reset.
            return _navigationInput;
        }

        public bool GetSubmitPressed()
        {
            return _submitPressed;
        }

        public bool GetCancelPressed()
        {
            return _cancelPressed;
        }
    }
}
