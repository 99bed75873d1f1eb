/*
 * Represents one content panel. It shows and hides the panel through its CanvasGroup and forwards
 * navigation, submit, cancel, command and back input to a single controller component. It also
 * notifies every IViewController in its subtree when visibility changes. Input is forwarded only
 * while the component is active and enabled, visible and interaction-enabled. Only
 * TopLevelStateDriven roots register with InteractionCoordinator, in OnEnable and OnDisable.
 * Hiding never deactivates those roots, so a hide does not trigger their unregister. Controller
 * caches and the view-controller list are refreshed in Awake and OnValidate.
 */
using System;
using NovelGame.DebugSystem;
using NovelGame.InputSystem;
using UnityEngine;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// テンプレ化された window/content の 1 content = 1 root を表すコンポーネントです。
    /// Inspector で明示した ContentId と controller のみを運用の正本とします。
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CanvasGroup))]
    [AddComponentMenu("WindowSystem/V1/Window Content Root")]
    public class WindowContentRoot : MonoBehaviour, IInteractiveContent, IBackHandler
    {
        /// <summary>
        /// Null is exposed as an empty string through ContentId. HasExplicitContentId also treats
        /// whitespace-only text as unset.
        /// </summary>
        [SerializeField]
        private string _contentId;

        /// <summary>
        /// The single component that input is forwarded to. It is cast to IInteractiveContent and
        /// to IBackHandler separately, and either cast may give null.
        /// </summary>
        [SerializeField]
        private MonoBehaviour _contentController;

        [SerializeField]
        private CanvasGroup _canvasGroup;

        [Tooltip("ContentController が空の時だけ候補を 1 つ自動設定します。候補が複数ある場合は Inspector で明示してください。")]
        [SerializeField]
        private bool _autoAssignContentControllerOnAwake;

        /// <summary>
        /// When true, hiding also deactivates the GameObject. TopLevelStateDriven roots are the
        /// exception: they stay active and are hidden by the CanvasGroup alone.
        /// </summary>
        [SerializeField]
        private bool _disableGameObjectWhenHidden = true;

        /// <summary>
        /// When false, no view controllers are cached and SetVisible sends no activation callbacks.
        /// </summary>
        [SerializeField]
        private bool _notifyViewControllers = true;

        [Tooltip("この content がどの登録経路を使うかを明示します。TopLevelStateDriven 以外では root 自体は Coordinator に登録しません。")]
        [SerializeField]
        private ContentRegistrationMode _registrationMode = ContentRegistrationMode.LocalTabOnly;

        /// <summary>
        /// Makes the skipped-SetActive warning appear once per component instance instead of on
        /// every hide.
        /// </summary>
        private bool _warnedUnsafeDisableWhenHidden;

        /// <summary>
        /// Starts as false and is then overwritten in Awake from activeSelf. A root that starts
        /// inactive is therefore treated as hidden.
        /// </summary>
        private bool _isVisible = false;

        /// <summary>
        /// Starts true. Hiding forces it to false and showing does not restore it, so input stays
        /// blocked until SetInteractionEnabled(true) is called.
        /// </summary>
        private bool _isInteractionEnabled = true;

        /// <summary>
        /// Cached cast of _contentController. It is null when the controller lacks the interface or
        /// is this root itself.
        /// </summary>
        private IInteractiveContent _interactiveContentController;

        private IBackHandler _backHandler;

        /// <summary>
        /// Every IViewController under this root, including inactive children and this object's own
        /// components. It is empty when notification is off.
        /// </summary>
        private IViewController[] _viewControllers = Array.Empty<IViewController>();

        public string ContentId => _contentId ?? string.Empty;

        public bool HasExplicitContentId => !string.IsNullOrWhiteSpace(_contentId);

        public MonoBehaviour ContentController => _contentController;

        public bool IsVisible => _isVisible;

        public bool IsInteractionEnabled => _isInteractionEnabled;

        public ContentRegistrationMode RegistrationMode => _registrationMode;

        public bool DisableGameObjectWhenHidden => _disableGameObjectWhenHidden;

        public bool RegistersToInteractionCoordinator => _registrationMode == ContentRegistrationMode.TopLevelStateDriven;

        private void Awake()
        {
            if (_autoAssignContentControllerOnAwake)
            {
                // Auto-assignment runs first, so the cache refresh below sees the chosen
                // controller.
                AutoAssignContentControllerIfNeeded();
            }

            EnsureCanvasGroup();
            RefreshControllerCaches();
            CacheViewControllers();
            _isVisible = gameObject.activeSelf;
        }

        /// <summary>
        /// Repeats the Awake setup in the editor so edits to the controller or the notification
        /// flag refresh the caches. It leaves _isVisible untouched.
        /// </summary>
        private void OnValidate()
        {
            if (_autoAssignContentControllerOnAwake)
            {
                AutoAssignContentControllerIfNeeded();
            }

            EnsureCanvasGroup();
            RefreshControllerCaches();
            CacheViewControllers();
        }

        private void OnEnable()
        {
            // Registration follows the enabled state, which is why hidden TopLevelStateDriven
            // roots are kept active.
            if (RegistersToInteractionCoordinator)
            {
                InteractionCoordinator.Instance.Register(this);
            }
        }

        private void OnDisable()
        {
            if (RegistersToInteractionCoordinator)
            {
                InteractionCoordinator.Instance.Unregister(this);
            }
        }

        /// <summary>
        /// テンプレ整合が取れる場合だけ ContentController を自動補完します。
        /// ContentId が未設定、または対応表に無い場合は自動推測しません。
        /// </summary>
        [ContextMenu("WindowSystem/Auto Assign Content Controller")]
        public void AutoAssignContentControllerIfNeeded()
        {
            // An assigned controller is kept, and only the caches are refreshed.
            if (_contentController != null)
            {
                RefreshControllerCaches();
                return;
            }

            // When the template rules know this ContentId, only the controller they find is
            // accepted. If none is found, the field stays empty and the generic search below is
            // skipped.
            if (ModernWindowSystemTemplateRules.TryGetControllerRequirement(ContentId, out ContentControllerRequirement requirement))
            {
                if (ModernWindowSystemTemplateRules.TryFindRequiredController(gameObject, ContentId, out MonoBehaviour autoAssignedController))
                {
                    _contentController = autoAssignedController;
                    RefreshControllerCaches();
                }

                return;
            }

            // Generic fallback that takes the first other component on this object implementing
            // any of the three controller interfaces, in GetComponents order.
            MonoBehaviour[] behaviours = GetComponents<MonoBehaviour>();
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null || ReferenceEquals(behaviour, this))
                {
                    continue;
                }

                if (behaviour is IInteractiveContent || behaviour is IBackHandler || behaviour is IViewController)
                {
                    _contentController = behaviour;
                    RefreshControllerCaches();
                    return;
                }
            }
        }

        /// <summary>
        /// root の ContentId / controller の基本的な整合をコンソールへ警告表示します。
        /// </summary>
        [ContextMenu("WindowSystem/Validate Content Root")]
        public void ValidateStructure()
        {
            if (!HasExplicitContentId)
            {
                Debug.LogWarning($"[WindowContentRoot] ContentId が未設定です。テンプレ運用では明示設定が必須です。Object={gameObject.name}", this);
            }

            if (RegistersToInteractionCoordinator && !HasExplicitContentId)
            {
                Debug.LogWarning($"[WindowContentRoot] TopLevelStateDriven content なのに ContentId が未設定です。Object={gameObject.name}", this);
            }

            // The type check below runs only when a controller is assigned and the template rules
            // have a requirement for this ContentId.
            if (_contentController == null)
            {
                Debug.LogWarning($"[WindowContentRoot] ContentController が未設定です。{BuildControllerSetupMessage()}", this);
            }
            else if (ModernWindowSystemTemplateRules.TryGetControllerRequirement(ContentId, out ContentControllerRequirement requirement) &&
                     !ModernWindowSystemTemplateRules.IsExpectedController(ContentId, _contentController))
            {
                Debug.LogWarning(
                    $"[WindowContentRoot] ContentController の型が ContentId と一致していません。" +
                    $"ContentId={ContentId}, 必要={requirement.ControllerTypeName}, 現在={_contentController.GetType().Name}, Template={requirement.TemplateName}",
                    this);
            }

            if (RegistersToInteractionCoordinator && _interactiveContentController == null && _backHandler == null)
            {
                Debug.LogWarning($"[WindowContentRoot] TopLevelStateDriven ですが入力を処理する controller がありません。ContentId={ContentId}", this);
            }

            if (HasParentWindowContentRoot())
            {
                Debug.LogWarning($"[WindowContentRoot] WindowContentRoot が入れ子です。1 content = 1 root を守ってください。ContentId={ContentId}", this);
            }

            if (RegistersToInteractionCoordinator && !InteractionStateContentRules.IsDeclaredContentId(ContentId))
            {
                Debug.LogWarning($"[WindowContentRoot] TopLevelStateDriven ですが、この ContentId は InteractionStateContentRules に未登録です。ContentId={ContentId}", this);
            }

            if (RegistersToInteractionCoordinator && HasNestedInteractiveContentRegistrar())
            {
                Debug.LogWarning($"[WindowContentRoot] TopLevelStateDriven と InteractiveContentRegistrar が重複しています。ContentId={ContentId}", this);
            }

            // A controller with an empty ContentId is not treated as a mismatch.
            if (_interactiveContentController != null && !string.IsNullOrEmpty(_interactiveContentController.ContentId) && _interactiveContentController.ContentId != ContentId)
            {
                Debug.LogWarning($"[WindowContentRoot] root と controller の ContentId が一致していません。Root={ContentId}, Controller={_interactiveContentController.ContentId}", this);
            }

            // Candidates are counted with the same rules as the generic auto-assign. The warning
            // applies only while the field is empty.
            int candidateCount = CountContentControllerCandidates();
            if (_contentController == null && candidateCount > 1)
            {
                Debug.LogWarning($"[WindowContentRoot] ContentController 候補が複数あります。Inspector で明示設定してください。ContentId={ContentId}, Count={candidateCount}", this);
            }

            if (RegistersToInteractionCoordinator && _disableGameObjectWhenHidden)
            {
                Debug.LogWarning(
                    $"[WindowContentRoot] TopLevelStateDriven content で hidden 時 SetActive(false) は危険設定です。Coordinator 登録解除や入力経路断絶を避けるため、実行時は CanvasGroup 非表示だけにします。ContentId={ContentId}",
                    this);
            }
        }

        /// <inheritdoc />
        public void SetVisible(bool visible)
        {
            // Components are reapplied even when the state is unchanged, which corrects any
            // outside change to alpha or active state. View controllers are notified only on a
            // real change.
            if (_isVisible == visible)
            {
                ApplyVisibilityToComponents(visible);
                return;
            }

            _isVisible = visible;
            ApplyVisibilityToComponents(visible);
            if (_notifyViewControllers)
            {
                NotifyViewControllers(visible);
            }
        }

        /// <inheritdoc />
        public void SetInteractionEnabled(bool enabled)
        {
            // The flag is stored even without a CanvasGroup, so CanProcessInteraction still
            // respects it.
            _isInteractionEnabled = enabled;

            CanvasGroup canvasGroup = EnsureCanvasGroup();
            if (canvasGroup == null)
            {
                return;
            }

            canvasGroup.interactable = enabled;
            // With raycast blocking off, the group's graphics no longer receive pointer hits.
            canvasGroup.blocksRaycasts = enabled;

            if (_interactiveContentController != null)
            {
                // The controller receives the same flag after the CanvasGroup has been updated.
                _interactiveContentController.SetInteractionEnabled(enabled);
            }
        }

        /// <inheritdoc />
        public bool TryHandleNavigation(Vector2 navigationInput)
        {
            return CanProcessInteraction() &&
                _interactiveContentController != null &&
                _interactiveContentController.TryHandleNavigation(navigationInput);
        }

        /// <inheritdoc />
        public bool TryHandleSubmit()
        {
            return CanProcessInteraction() &&
                _interactiveContentController != null &&
                _interactiveContentController.TryHandleSubmit();
        }

        /// <inheritdoc />
        public bool TryHandleCancel()
        {
            // Back handling is tried before the controller's own cancel. Cancel reaches the
            // controller only when back returns false.
            if (!CanProcessInteraction())
            {
                return false;
            }

            if (TryHandleBack())
            {
                return true;
            }

            return _interactiveContentController != null &&
                _interactiveContentController.TryHandleCancel();
        }

        /// <inheritdoc />
        public bool TryHandleCommand(InteractionCommand command)
        {
            return CanProcessInteraction() &&
                _interactiveContentController != null &&
                _interactiveContentController.TryHandleCommand(command);
        }

        /// <inheritdoc />
        public bool TryHandleBack()
        {
            return CanProcessInteraction() &&
                _backHandler != null &&
                _backHandler.TryHandleBack();
        }

        private void ApplyVisibilityToComponents(bool visible)
        {
            CanvasGroup canvasGroup = EnsureCanvasGroup();
            if (canvasGroup != null)
            {
                // Alpha alone makes the panel invisible. Interaction is cut separately below.
                canvasGroup.alpha = visible ? 1f : 0f;
            }

            if (!visible)
            {
                // Hiding always disables interaction, which also stops input forwarding through
                // CanProcessInteraction.
                SetInteractionEnabled(false);
            }

            // The activeSelf comparison avoids redundant SetActive calls.
            // CanDisableGameObjectWhenHidden is evaluated last, so its one-time warning fires only
            // when a state change would actually happen.
            if (_disableGameObjectWhenHidden &&
                gameObject.activeSelf != visible &&
                CanDisableGameObjectWhenHidden())
            {
                gameObject.SetActive(visible);
            }
        }

        private CanvasGroup EnsureCanvasGroup()
        {
            if (_canvasGroup == null)
            {
                // Falls back to the attached CanvasGroup, which RequireComponent adds. Null is
                // returned only if none exists.
                _canvasGroup = GetComponent<CanvasGroup>();
            }

            return _canvasGroup;
        }

        private bool CanProcessInteraction()
        {
            // isActiveAndEnabled covers both an inactive GameObject and a disabled component.
            return isActiveAndEnabled && _isVisible && _isInteractionEnabled;
        }

        private bool CanDisableGameObjectWhenHidden()
        {
            if (!RegistersToInteractionCoordinator)
            {
                return true;
            }

            if (!_warnedUnsafeDisableWhenHidden)
            {
                Debug.LogWarning($"[WindowContentRoot] TopLevelStateDriven content の SetActive 切り替えを無視しました。CanvasGroup で非表示にします。ContentId={ContentId}", this);
                _warnedUnsafeDisableWhenHidden = true;
            }

            // Registered roots stay active, so OnDisable does not unregister them from the
            // coordinator.
            return false;
        }

        private string BuildControllerSetupMessage()
        {
            if (ModernWindowSystemTemplateRules.TryGetControllerRequirement(ContentId, out ContentControllerRequirement requirement))
            {
                return $"ContentId={ContentId} には {requirement.ControllerTypeName} が必要です。{requirement.SetupHint} Template={requirement.TemplateName}";
            }

            return $"ContentId={ContentId}。IInteractiveContent / IBackHandler / IViewController のいずれかを持つ controller を Inspector で設定してください。";
        }

        private void RefreshControllerCaches()
        {
            _interactiveContentController = _contentController as IInteractiveContent;
            // Prevents the root from being its own controller, which would make the forwarding
            // methods call themselves.
            if (ReferenceEquals(_interactiveContentController, this))
            {
                _interactiveContentController = null;
            }

            // The same self-check is applied to the back handler cache, so TryHandleBack never
            // calls itself.
            _backHandler = _contentController as IBackHandler;
            if (ReferenceEquals(_backHandler, this))
            {
                _backHandler = null;
            }
        }

        /// <summary>
        /// Uses the same criteria as the generic fallback in AutoAssignContentControllerIfNeeded.
        /// </summary>
        private int CountContentControllerCandidates()
        {
            int count = 0;
            MonoBehaviour[] behaviours = GetComponents<MonoBehaviour>();
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null || ReferenceEquals(behaviour, this))
                {
                    continue;
                }

                if (behaviour is IInteractiveContent || behaviour is IBackHandler || behaviour is IViewController)
                {
                    count++;
                }
            }

            return count;
        }

        private void NotifyViewControllers(bool isActive)
        {
            for (int i = 0; i < _viewControllers.Length; i++)
            {
                IViewController viewController = _viewControllers[i];
                if (viewController == null)
                {
                    continue;
                }

                // Callbacks are sent in cached order, and null entries are skipped.
                if (isActive)
                {
                    viewController.OnViewActivated();
                }
                else
                {
                    viewController.OnViewDeactivated();
                }
            }
        }

        private void CacheViewControllers()
        {
            if (!_notifyViewControllers)
            {
                _viewControllers = Array.Empty<IViewController>();
                return;
            }

            // Inactive children are included. The first pass counts matches to size the array
            // exactly, and the second pass fills it. View controllers added after caching are not
            // notified until the next refresh.
            MonoBehaviour[] behaviours = GetComponentsInChildren<MonoBehaviour>(true);
            int count = 0;
            for (int i = 0; i < behaviours.Length; i++)
            {
                if (behaviours[i] is IViewController)
                {
                    count++;
                }
            }

            _viewControllers = new IViewController[count];
            int index = 0;
            for (int i = 0; i < behaviours.Length; i++)
            {
                if (behaviours[i] is IViewController viewController)
                {
                    _viewControllers[index] = viewController;
                    index++;
                }
            }
        }

        private bool HasNestedInteractiveContentRegistrar()
        {
            // Searches inactive children and this object itself. Any registrar found triggers the
            // duplication warning.
            InteractiveContentRegistrar[] registrars = GetComponentsInChildren<InteractiveContentRegistrar>(true);
            for (int i = 0; i < registrars.Length; i++)
            {
                if (registrars[i] != null)
                {
                    return true;
                }
            }

            return false;
        }

        private bool HasParentWindowContentRoot()
        {
            // Starts at the parent so this root's own component is not counted, then walks up to
            // the scene root.
            Transform parent = transform.parent;
            while (parent != null)
            {
                if (parent.GetComponent<WindowContentRoot>() != null)
                {
                    return true;
                }

                parent = parent.parent;
            }

            return false;
        }
    }
}
