/*
 * Shows a yes/no confirmation in one of two modes chosen by _useYesNoForTitleConfirm. In overlay
 * mode it locates an overlay root, finds or creates a YesNoOverlayWindow there, and opens it with
 * callbacks. Yes closes the overlay and calls the controller's OnYesClicked one frame later, while
 * no plays a sound and returns the owner to its main menu. When no overlay can be obtained, or in
 * the other mode, the controller's own view is shown through this window instead. The _isOpening
 * and _isClosing flags keep repeated Open and Close calls from stacking.
 */
using UnityEngine;

namespace NovelGame.WindowSystem
{
    [AddComponentMenu("WindowSystem/Legacy/Title Confirmation Window Adapter")]
    public class TitleConfirmationWindowAdapter : BaseWindow
    {
        private TitleConfirmationController _controller;
        private bool _isOpening;
        private bool _isClosing;
        private bool _yesHandled;
        [SerializeField]
        private bool _useYesNoForTitleConfirm = true;
        [SerializeField]
        private YesNoOverlayWindow _yesNoPrefab;
        [SerializeField]
        private Transform _overlayRoot;
        private YesNoOverlayWindow _yesNoInstance;

        public void Open(
            TitleConfirmationController controller,
            IDetailedMenuWindow owner,
            TMPro.TMP_Text descriptionText)
        {
            if (_isOpening)
            {
                return;
            }

            // While the overlay is already visible in overlay mode, a further Open is ignored
            // rather than reopening it.
            if (_useYesNoForTitleConfirm &&
                _yesNoInstance != null &&
                _yesNoInstance.gameObject.activeInHierarchy)
            {
                return;
            }

            _controller = controller;

            if (_useYesNoForTitleConfirm)
            {
                _isOpening = true;
                _yesHandled = false;
                var overlayRoot = EnsureOverlayRoot();
                var overlay = EnsureYesNoInstance(overlayRoot);
                // Without an overlay root or instance, the controller's view is shown through this
                // window just as in non-overlay mode, but only when a controller was passed.
                if (overlayRoot == null || overlay == null)
                {
                    _isOpening = false;
                    if (controller != null)
                    {
                        _controller.ShowView(owner, descriptionText);
                        Show();
                        if (!IsActive)
                        {
                            _isOpening = false;
                        }
                    }

                    return;
                }

                System.Action yesAction = () =>
                {
                    // _yesHandled makes later invocations of this delegate do nothing until the
                    // next Open resets it.
                    if (_yesHandled)
                    {
                        return;
                    }

                    _yesHandled = true;
                    if (_yesNoInstance != null)
                    {
                        _yesNoInstance.Close();
                    }

                    // The overlay close is requested first, and OnYesClicked runs on the following
                    // frame through a coroutine on this component. If _controller is null by then,
                    // nothing is called.
                    StartCoroutine(InvokeYesNextFrame());
                };
                System.Action noAction = () =>
                {
                    if (SEManager.Instance != null)
                    {
                        SEManager.Instance.PlaySE("A_cancel_pocket", 1f);
                    }

                    owner?.ReturnToMainMenu();
                };

                // Configure takes effect even if the overlay's Open returns early because the
                // overlay is already opening or active, so the callbacks are current either way.
                overlay.Configure(yesAction, noAction);
                overlay.Open(
                    "確認",
                    "タイトル画面に戻りますか？",
                    yesAction,
                    noAction);
                _isOpening = false;
                return;
            }

            if (controller == null)
            {
                return;
            }

            _isOpening = true;
            _controller.ShowView(owner, descriptionText);
            Show();
            if (!IsActive)
            {
                _isOpening = false;
            }
        }

        public void Close()
        {
            // In overlay mode only the overlay is closed; this window is not hidden and _isClosing
            // is untouched.
            if (_useYesNoForTitleConfirm)
            {
                if (_yesNoInstance != null && _yesNoInstance.IsActive)
                {
                    _yesNoInstance.Close();
                }

                return;
            }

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
        }

        protected override void OnWindowHidden()
        {
            // The controller's view is hidden along with this window only when overlay mode is
            // off.
            if (!_useYesNoForTitleConfirm)
            {
                _controller?.HideView();
            }

            _isClosing = false;
        }

        private System.Collections.IEnumerator InvokeYesNextFrame()
        {
            yield return null;
            if (_controller != null)
            {
                _controller.OnYesClicked();
            }
        }

        public void ConfigureYesNo(YesNoOverlayWindow prefab, Transform overlayRoot)
        {
            // Replacing these does not drop an overlay instance that is already cached, and
            // EnsureYesNoInstance keeps reusing it.
            _yesNoPrefab = prefab;
            _overlayRoot = overlayRoot;
        }

        private Transform EnsureOverlayRoot()
        {
            // A cached root is reused. Otherwise the search tries a ConfirmScreen object first,
            // then the first active canvas in a loaded scene, and caches whichever it finds.
            if (_overlayRoot != null)
            {
                return _overlayRoot;
            }

            var confirmScreen = FindConfirmScreenUnderMainCanvas();
            if (confirmScreen != null)
            {
                _overlayRoot = confirmScreen;
                return _overlayRoot;
            }

            // FindObjectsOfTypeAll also returns inactive objects and assets such as prefabs. The
            // scene validity check drops the assets, and isActiveAndEnabled keeps only live
            // canvases.
            var canvases = Resources.FindObjectsOfTypeAll<Canvas>();
            foreach (var canvas in canvases)
            {
                if (!canvas.gameObject.scene.IsValid() || !canvas.isActiveAndEnabled)
                {
                    continue;
                }

                _overlayRoot = canvas.transform;
                return _overlayRoot;
            }

            return null;
        }

        private RectTransform FindConfirmScreenUnderMainCanvas()
        {
            var all = Resources.FindObjectsOfTypeAll<RectTransform>();
            RectTransform fallback = null;
            // Any scene object named ConfirmScreen qualifies, active or not. The first one under
            // both a Canvas and a Game ancestor wins; otherwise the first name match in
            // FindObjectsOfTypeAll order is returned.
            foreach (var rect in all)
            {
                if (!rect.gameObject.scene.IsValid())
                {
                    continue;
                }

                if (rect.name != "ConfirmScreen")
                {
                    continue;
                }

                if (IsUnderMainCanvasGame(rect))
                {
                    return rect;
                }

                if (fallback == null)
                {
                    fallback = rect;
                }
            }

            return fallback;
        }

        private bool IsUnderMainCanvasGame(Transform target)
        {
            var hasCanvas = false;
            var hasGame = false;
            var current = target;
            // The walk starts at the target itself and checks names only, in any order:
            // Canvas/Game/ConfirmScreen and Game/Canvas/ConfirmScreen both pass, while
            // Canvas/ConfirmScreen does not.
            while (current != null)
            {
                if (current.name == "Canvas")
                {
                    hasCanvas = true;
                }

                if (current.name == "Game")
                {
                    hasGame = true;
                }

                current = current.parent;
            }

            return hasCanvas && hasGame;
        }

        private string GetTransformPath(Transform target)
        {
            if (target == null)
            {
                return "<null>";
            }

            var names = new System.Collections.Generic.List<string>();
            var current = target;
            while (current != null)
            {
                names.Add(current.name);
                current = current.parent;
            }

            names.Reverse();
            return string.Join("/", names);
        }

        private YesNoOverlayWindow EnsureYesNoInstance(Transform overlayRoot)
        {
            // A cached overlay is reactivated and moved to last sibling so it draws above its
            // siblings. It is not moved under a different overlayRoot.
            if (_yesNoInstance != null)
            {
                _yesNoInstance.gameObject.SetActive(true);
                _yesNoInstance.transform.SetAsLastSibling();
                return _yesNoInstance;
            }

            if (_yesNoPrefab == null)
            {
                // With no prefab assigned, any YesNoOverlayWindow in the loaded scenes is adopted,
                // including an inactive one, wherever it sits in the hierarchy.
                var existing = FindFirstObjectByType<YesNoOverlayWindow>(FindObjectsInactive.Include);
                if (existing != null)
                {
                    _yesNoInstance = existing;
                    _yesNoInstance.gameObject.SetActive(true);
                    _yesNoInstance.transform.SetAsLastSibling();
                    return _yesNoInstance;
                }
            }

            if (_yesNoPrefab == null)
            {
                return null;
            }

            var parent = overlayRoot != null ? overlayRoot : transform;
            // The prefab is instantiated under the overlay root, or under this object when no root
            // was given, keeping its local layout because worldPositionStays is false.
            _yesNoInstance = Instantiate(_yesNoPrefab, parent, false);
            _yesNoInstance.gameObject.SetActive(true);
            _yesNoInstance.transform.SetAsLastSibling();
            return _yesNoInstance;
        }
    }
}
