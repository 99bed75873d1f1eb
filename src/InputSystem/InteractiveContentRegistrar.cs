/*
 * Unity component that registers an IInteractiveContent with the shared InteractionCoordinator
 * while it is enabled and unregisters it on disable. The content comes from the serialized
 * controller field, which Awake and OnValidate fill with the first other component on the object
 * that implements the interface; GetComponent is the fallback. OnEnable skips registration with a
 * warning when no content is found, or when a parent WindowContentRoot reports that it registers
 * to the coordinator itself.
 */
namespace NovelGame.InputSystem
{
    using UnityEngine;
    using NovelGame.WindowSystem;

    [DisallowMultipleComponent]
    [AddComponentMenu("WindowSystem/V1/Interactive Content Registrar")]
    public class InteractiveContentRegistrar : MonoBehaviour
    {
        /// <summary>
        /// Typed as MonoBehaviour so Unity can serialize it. If the assigned component does not
        /// implement the interface, lookup falls back to GetComponent.
        /// </summary>
        [Tooltip("登録対象の controller。未設定なら同じ GameObject 上の IInteractiveContent を自動取得します。")]
        [SerializeField] private MonoBehaviour _interactiveContentController;
        /// <summary>
        /// Holds exactly what was registered, so OnDisable unregisters that same object. It stays
        /// null when OnEnable skipped registration, so nothing is unregistered in that case.
        /// </summary>
        private IInteractiveContent _registeredContent;

        /// <summary>
        /// Empty when no content can be found.
        /// </summary>
        public string ContentId => GetInteractiveContent()?.ContentId ?? string.Empty;

        private void Awake()
        {
            AutoAssignReferencesIfNeeded();
        }

        private void OnValidate()
        {
            AutoAssignReferencesIfNeeded();
        }

        private void OnEnable()
        {
            var content = GetInteractiveContent();
            if (content == null)
            {
                Debug.LogWarning($"[InteractiveContentRegistrar] IInteractiveContent が見つかりません。Object={gameObject.name}", this);
                return;
            }

            // Checked on every enable, so adding or enabling a registering WindowContentRoot
            // parent later makes this registrar skip its next registration.
            if (IsCoveredByParentContentRootRegistration(content))
            {
                Debug.LogWarning($"[InteractiveContentRegistrar] 親 WindowContentRoot が登録を担っています。registrar は不要です。Object={gameObject.name}", this);
                return;
            }

            _registeredContent = content;
            InteractionCoordinator.Instance.Register(_registeredContent);
        }

        private void OnDisable()
        {
            if (_registeredContent == null)
            {
                return;
            }

            InteractionCoordinator.Instance.Unregister(_registeredContent);
            // Cleared so a repeated OnDisable, or one after a skipped enable, does nothing.
            _registeredContent = null;
        }

        /// <summary>
        /// IInteractiveContent を自動取得します。
        /// </summary>
        [ContextMenu("WindowSystem/Auto Assign Interactive Content")]
        public void AutoAssignReferencesIfNeeded()
        {
            // An assigned field is never replaced, even when it does not implement the interface.
            if (_interactiveContentController != null)
            {
                return;
            }

            var components = GetComponents<MonoBehaviour>();
            foreach (var component in components)
            {
                // Skips this registrar itself and null entries.
                if (component == null || ReferenceEquals(component, this))
                {
                    continue;
                }

                // Component order decides which one is taken when several implement the interface.
                if (component is IInteractiveContent)
                {
                    _interactiveContentController = component;
                    return;
                }
            }
        }

        /// <summary>
        /// registrar 専用化確認用。
        /// </summary>
        [ContextMenu("WindowSystem/Validate Registrar")]
        public void ValidateStructure()
        {
            // Logs warnings only; it changes no fields and does no registration.
            var content = GetInteractiveContent();
            if (content == null)
            {
                Debug.LogWarning($"[InteractiveContentRegistrar] IInteractiveContent が見つかりません。Object={gameObject.name}", this);
            }

            if (content != null && IsCoveredByParentContentRootRegistration(content))
            {
                Debug.LogWarning($"[InteractiveContentRegistrar] 親 WindowContentRoot と役割が重複しています。Object={gameObject.name}", this);
            }
        }

        private IInteractiveContent GetInteractiveContent()
        {
            if (_interactiveContentController is IInteractiveContent content)
            {
                return content;
            }

            return GetComponent<IInteractiveContent>();
        }

        private bool IsCoveredByParentContentRootRegistration(IInteractiveContent content)
        {
            // Searches upward from the content's own component when it is one, otherwise from this
            // registrar. The true argument lets inactive parents count.
            var componentContent = content as Component;
            var contentRoot = componentContent != null
                ? componentContent.GetComponentInParent<WindowContentRoot>(true)
                : GetComponentInParent<WindowContentRoot>(true);

            return contentRoot != null && contentRoot.RegistersToInteractionCoordinator;
        }
    }
}
