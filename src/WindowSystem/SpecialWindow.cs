/*
 * Modal window that halts the novel while it is open. Show switches the GameUpdateManager into
 * wait mode before showing, and the hidden hook asks the manager to restore its previous mode. On
 * show, the window lays itself out from a SpecialWindowHostLayout on its parent, enables the
 * background blocker, initializes its tabs or standalone views, and focuses a starting control.
 * Content is either a TabManager or the active children of a content root, and both paths send
 * activate and deactivate notices to ILegacyViewController components.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// 設定・サウンドテスト・回想のように Novel を直接止める大きな UI 用。
    /// wait 系モードへ入り、window 閉鎖時に前状態へ戻します。
    /// Cancel では「下位戻り対象への委譲」→「Window Close」の順で処理します。
    /// </summary>
    [AddComponentMenu("WindowSystem/Legacy/Special Window")]
    public class SpecialWindow : BaseWindow
    {
        /// <summary>
        /// Optional CanvasGroup behind the window; it is made interactable and raycast-blocking
        /// each time the window is shown.
        /// </summary>
        [SerializeField] protected CanvasGroup _backgroundCanvasGroup;
        [SerializeField] protected Button _closeButton;
        /// <summary>
        /// When this is assigned, the tabs own content state and back handling; when it is null,
        /// the direct children of _contentRootContainer are treated as standalone views.
        /// </summary>
        [SerializeField] protected TabManager _tabManager;
        [SerializeField] protected Transform _contentRootContainer;
        [SerializeField] protected Selectable _initialFocusTarget;

        /// <summary>
        /// Null when this object has no RectTransform, and in that case host layout is never
        /// applied.
        /// </summary>
        private RectTransform _cachedRectTransform;

        protected override void Awake()
        {
            base.Awake();
            _cachedRectTransform = transform as RectTransform;
            // Layout is applied in Awake, in OnEnable and again on show, so it always follows
            // whatever the parent is at each of those points.
            ApplyParentHostLayoutIfPresent();
        }

        protected virtual void OnEnable()
        {
            if (_closeButton != null)
            {
                // The close button calls Hide directly. The listener is added in OnEnable and
                // removed in OnDisable, so repeated enable/disable cycles do not stack listeners.
                _closeButton.onClick.AddListener(Hide);
            }

            ApplyParentHostLayoutIfPresent();
        }

        protected virtual void OnDisable()
        {
            if (_closeButton != null)
            {
                _closeButton.onClick.RemoveListener(Hide);
            }
        }

        public override void Show()
        {
            // Returning early when the window is already active keeps wait mode from being entered
            // twice for one show.
            if (IsActive)
            {
                return;
            }

            // Wait mode is entered before base.Show is called.
            EnterModalWaitMode();
            base.Show();
        }

        public override void HandleInput(Vector2 navigationInput, bool submitPressed, bool cancelPressed)
        {
            // Any exception from back handlers or Hide is logged here instead of propagating to
            // the code that supplies input.
            try
            {
                // Input is ignored while the window is hidden or not interactable.
                if (!IsActive || !_isInteractable)
                {
                    return;
                }

                if (cancelPressed)
                {
                    // When the content consumes the back action, the window stays open; only an
                    // unhandled cancel closes it.
                    if (TryHandleBackOnActiveContent())
                    {
                        return;
                    }

                    Hide();
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[SpecialWindow.HandleInput] Exception occurred: {e.Message}\n{e.StackTrace}");
            }
        }

        public int GetCurrentTabIndex()
        {
            // Returns 0 when there is no TabManager; otherwise it returns the manager's index,
            // which is -1 before Initialize.
            return _tabManager?.CurrentTabIndex ?? 0;
        }

        public void SetCurrentTab(int tabIndex)
        {
            // Does nothing without a TabManager, and SelectTab itself ignores indices that are out
            // of range.
            if (_tabManager != null)
            {
                _tabManager.SelectTab(tabIndex);
            }
        }

        public int GetTabCount()
        {
            return _tabManager?.TabCount ?? 0;
        }

        protected override void OnWindowShown()
        {
            // Focus comes last, so the target's activeInHierarchy check runs after the content has
            // been activated.
            ApplyParentHostLayoutIfPresent();
            ConfigureModalBackground();
            InitializeContentState();
            FocusInitialSelectable();
        }

        protected override void OnWindowHidden()
        {
            // Mirrors InitializeContentState: the tab content or the standalone views are told
            // they were deactivated before the previous mode is restored.
            if (_tabManager != null)
            {
                _tabManager.NotifyCurrentContentDeactivated();
            }
            else
            {
                NotifyActiveStandaloneViews(false);
            }

            RestoreModalWaitMode();
        }

        private GameUpdateManager GameUpdateManager
        {
            get
            {
                // Looked up on each access; when no GameManager exists, both mode helpers do
                // nothing.
                GameManager gameManager = FindFirstObjectByType<GameManager>();
                return gameManager == null ? null : gameManager.gameUpdateManager;
            }
        }

        private void EnterModalWaitMode()
        {
            GameUpdateManager manager = GameUpdateManager;
            if (manager == null)
            {
                return;
            }

            manager.TurnOnWaitMode();
        }

        private void RestoreModalWaitMode()
        {
            GameUpdateManager manager = GameUpdateManager;
            if (manager == null)
            {
                return;
            }

            // Restores whatever mode GameUpdateManager itself remembers, because this class keeps
            // no copy of it.
            manager.RestorePreviousMode();
        }

        private void ConfigureModalBackground()
        {
            if (_backgroundCanvasGroup == null)
            {
                return;
            }

            _backgroundCanvasGroup.interactable = true;
            _backgroundCanvasGroup.blocksRaycasts = true;
        }

        private void InitializeContentState()
        {
            if (_tabManager != null)
            {
                // Initialize hides every tab content and selects tab 0, which sends the activation
                // notice; standalone views are not notified in this case.
                _tabManager.Initialize();
                return;
            }

            NotifyActiveStandaloneViews(true);
        }

        private void FocusInitialSelectable()
        {
            // Skipped when no EventSystem exists or when the target is inactive in the hierarchy.
            if (_initialFocusTarget == null || EventSystem.current == null)
            {
                return;
            }

            if (!_initialFocusTarget.gameObject.activeInHierarchy)
            {
                return;
            }

            EventSystem.current.SetSelectedGameObject(_initialFocusTarget.gameObject);
        }

        /// <summary>
        /// The current tab content gets the first chance. If it does not handle back, the active
        /// children of the content root are searched in sibling order, even when a TabManager
        /// exists, and the first handler that returns true ends the search.
        /// </summary>
        private bool TryHandleBackOnActiveContent()
        {
            if (_tabManager != null && _tabManager.TryHandleCurrentContentBack())
            {
                return true;
            }

            if (_contentRootContainer == null)
            {
                return false;
            }

            int count = _contentRootContainer.childCount;
            for (int i = 0; i < count; i++)
            {
                Transform child = _contentRootContainer.GetChild(i);
                if (!child.gameObject.activeSelf)
                {
                    continue;
                }

                if (TryHandleBackInHierarchy(child))
                {
                    return true;
                }
            }

            return false;
        }

        private bool TryHandleBackInHierarchy(Transform root)
        {
            // Passing true gathers components on inactive descendants too, but the
            // isActiveAndEnabled check below leaves only enabled components on active objects.
            MonoBehaviour[] behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null || !behaviour.isActiveAndEnabled)
                {
                    continue;
                }

                // Handlers are tried in the order GetComponentsInChildren returns them, and the
                // first one that returns true wins.
                if (behaviour is ILegacyBackHandler backHandler && backHandler.TryHandleBack())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Unlike the back search, these notices reach every ILegacyViewController under an active
        /// child, including disabled components and inactive descendants.
        /// </summary>
        private void NotifyActiveStandaloneViews(bool isActive)
        {
            if (_contentRootContainer == null)
            {
                return;
            }

            int count = _contentRootContainer.childCount;
            for (int i = 0; i < count; i++)
            {
                Transform child = _contentRootContainer.GetChild(i);
                if (!child.gameObject.activeSelf)
                {
                    continue;
                }

                MonoBehaviour[] behaviours = child.GetComponentsInChildren<MonoBehaviour>(true);
                for (int j = 0; j < behaviours.Length; j++)
                {
                    MonoBehaviour behaviour = behaviours[j];
                    if (behaviour == null)
                    {
                        continue;
                    }

                    if (behaviour is ILegacyViewController viewController)
                    {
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
            }
        }

        /// <summary>
        /// Sets anchoredPosition from the host, then applies a uniform scale computed from this
        /// window's sizeDelta, or resets the scale to 1 when the host cannot compute one. Example:
        /// a 1920x1080 sizeDelta in WidthDriven mode with a target width of 960 gives a scale of
        /// (0.5, 0.5, 1).
        /// </summary>
        private void ApplyParentHostLayoutIfPresent()
        {
            if (_cachedRectTransform == null)
            {
                return;
            }

            Transform parent = _cachedRectTransform.parent;
            if (parent == null)
            {
                return;
            }

            // Only a host component on the immediate parent is used; hosts higher up the hierarchy
            // are ignored.
            SpecialWindowHostLayout hostLayout = parent.GetComponent<SpecialWindowHostLayout>();
            if (hostLayout == null || !hostLayout.ShouldApplyLayout)
            {
                return;
            }

            _cachedRectTransform.anchoredPosition = hostLayout.AnchoredPosition;

            // sizeDelta serves only as a fallback, and the host's own design size wins when both
            // of its components exceed 0.01.
            Vector2 designSize = _cachedRectTransform.sizeDelta;
            float uniformScale;
            if (!hostLayout.TryGetUniformScale(designSize, out uniformScale))
            {
                _cachedRectTransform.localScale = Vector3.one;
                return;
            }

            // The clamp keeps the scale at 0.01 or more, so a very small target cannot shrink the
            // window below 1%.
            uniformScale = Mathf.Max(0.01f, uniformScale);
            _cachedRectTransform.localScale = new Vector3(uniformScale, uniformScale, 1f);
        }
    }
}
