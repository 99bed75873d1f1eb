/*
 * Root component of a window. It locates and caches the standard child references, drives
 * visibility and input through the required CanvasGroup, and turns close-button clicks into close
 * requests. References are filled in during Awake and OnValidate, and Awake takes the initial
 * visible state from the GameObject's own active flag. SetVisible changes alpha, input and,
 * optionally, the active flag together. RequestClose only notifies subscribers and leaves hiding
 * to them. ValidateStructure is an editor menu check that logs warnings and then asks the tab and
 * content components to check themselves.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// window の標準ルートです。
    /// window 全体の visible / hidden、共通部品の参照、構造検証をここへ集めます。
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CanvasGroup))]
    [AddComponentMenu("WindowSystem/V1/Window Root")]
    public class WindowRoot : MonoBehaviour
    {
        /// <summary>
        /// Any of these left empty is filled by AutoAssignReferencesIfNeeded; a value already
        /// assigned is never replaced.
        /// </summary>
        [SerializeField] private Transform _windowView; // window の見た目本体
        [SerializeField] private Transform _tabHost; // tab 領域の入口
        [SerializeField] private Transform _contentHost; // content 領域の入口
        [SerializeField] private PresentationSynchronizer _presentationSynchronizer; // presentation 同期役
        [SerializeField] private Button _closeTrigger; // close button
        [SerializeField] private CanvasGroup _canvasGroup; // 表示 / 操作可否の制御
        /// <summary>
        /// When off, hiding only zeroes alpha and turns input off, so the GameObject and its
        /// scripts keep running.
        /// </summary>
        [SerializeField] private bool _disableGameObjectWhenHidden; // 非表示時に GameObject 自体も止めたいときだけ ON
        /// <summary>
        /// Within this class, this flag only decides whether ValidateStructure warns about a
        /// missing close button.
        /// </summary>
        [SerializeField, Tooltip("この window に close button を置く設計なら ON にします。HUD など close を持たない window は OFF にします。")]
        private bool _expectsCloseTrigger = true;
        [SerializeField] private UnityEvent _onCloseRequested; // close 要求を UnityEvent でも流す

        /// <summary>
        /// Raised right after the UnityEvent on every RequestClose.
        /// </summary>
        public event Action CloseRequested; // close 要求の C# event

        public Transform WindowView => _windowView;
        public Transform TabHost => _tabHost;
        public Transform ContentHost => _contentHost;
        public PresentationSynchronizer PresentationSynchronizer => _presentationSynchronizer;
        public Button CloseTrigger => _closeTrigger;
        public bool IsVisible => _isVisible;

        /// <summary>
        /// Starts true, but Awake overwrites it from activeSelf. After that only SetVisible changes
        /// it, so activating the GameObject elsewhere does not update it.
        /// </summary>
        private bool _isVisible = true; // いま見えている状態

        /// <summary>
        /// Filling the references here matters because Unity calls OnEnable after Awake, so an
        /// auto-found close button is already set when the listener is added.
        /// </summary>
        private void Awake()
        {
            AutoAssignReferencesIfNeeded();
            EnsureCanvasGroup();
            _isVisible = gameObject.activeSelf;
            NovelGame.DebugSystem.ModernDebugTrace.Log("Window.Root", $"window root を初期化しました。object={gameObject.name}, visible={_isVisible}");
        }

        /// <summary>
        /// Runs in the editor when the component loads or an inspector value changes, so auto-found
        /// references are stored in the serialized fields before play.
        /// </summary>
        private void OnValidate()
        {
            AutoAssignReferencesIfNeeded();
            EnsureCanvasGroup();
        }

        /// <summary>
        /// Each lookup runs only when its field is null. For the hosts, the first child name found
        /// in the listed order wins: a window with both TabSet and TabGroupHost children gets
        /// TabSet.
        /// </summary>
        [ContextMenu("WindowSystem/Auto Assign Standard References")]
        public void AutoAssignReferencesIfNeeded()
        {
            if (_windowView == null)
            {
                _windowView = FindDirectChild("WindowView");
            }

            if (_tabHost == null)
            {
                _tabHost = FindDirectChild("TabHost") ?? FindDirectChild("TabSet") ?? FindDirectChild("TabGroupHost");
            }

            if (_contentHost == null)
            {
                _contentHost = FindDirectChild("ContentHost") ?? FindDirectChild("WindowContentHost") ?? FindDirectChild("ContentSet");
            }

            if (_presentationSynchronizer == null)
            {
                _presentationSynchronizer = GetComponent<PresentationSynchronizer>();
            }

            if (_closeTrigger == null)
            {
                _closeTrigger = FindButtonByRole(ViewRole.CloseTrigger);
            }
        }

        /// <summary>
        /// Running auto-assign first means the warnings reflect what it can find, and the check may
        /// itself fill empty fields.
        /// </summary>
        [ContextMenu("WindowSystem/Validate Window Root")]
        public void ValidateStructure()
        {
            AutoAssignReferencesIfNeeded();

            if (_windowView == null)
            {
                Debug.LogWarning($"[WindowRoot] WindowView が未設定です。object={gameObject.name}", this);
            }

            if (_expectsCloseTrigger && _closeTrigger == null)
            {
                Debug.LogWarning($"[WindowRoot] CloseTrigger が未設定です。object={gameObject.name}", this);
            }

            // includeInactive is true, so controllers on disabled children count as present.
            var hasTabHost = _tabHost != null;
            var hasContentHost = _contentHost != null;
            var hasTabController = hasTabHost && _tabHost.GetComponentInChildren<TabSetController>(true) != null;
            var hasContentRoot = hasContentHost && _contentHost.GetComponentInChildren<WindowContentRoot>(true) != null;

            if (hasTabHost && !hasTabController)
            {
                Debug.LogWarning($"[WindowRoot] TabHost はありますが TabSetController が見つかりません。object={gameObject.name}", this);
            }

            if (hasContentHost && !hasContentRoot)
            {
                Debug.LogWarning($"[WindowRoot] ContentHost はありますが WindowContentRoot が見つかりません。object={gameObject.name}", this);
            }

            if (hasContentRoot && _presentationSynchronizer == null)
            {
                Debug.LogWarning($"[WindowRoot] content はありますが PresentationSynchronizer が未設定です。object={gameObject.name}", this);
            }

            if (hasTabHost && ContainsComponentNamed(_tabHost, "TabManager"))
            {
                Debug.LogWarning($"[WindowRoot] Legacy TabManager が残っています。V1 では TabSetController と TabSetButtonBinder を使ってください。object={gameObject.name}", this);
            }

            // Checked only when a TabSetController exists; a tab host without one gets the earlier
            // warning instead.
            if (hasTabHost && hasTabController && _tabHost.GetComponentInChildren<InteractionCommandButtonBinder>(true) != null)
            {
                Debug.LogWarning($"[WindowRoot] TabHost 配下に action button binder があります。tab と action は別 button に分離してください。object={gameObject.name}", this);
            }

            // The method only logs, returns nothing and does not stop at a warning before handing
            // off to the child checks.
            _presentationSynchronizer?.ValidateStructure();

            if (_tabHost != null)
            {
                var tabController = _tabHost.GetComponentInChildren<TabSetController>(true);
                tabController?.ValidateStructure();

                foreach (var binderCandidate in _tabHost.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (binderCandidate != null && binderCandidate.GetType().Name == "TabSetButtonBinder")
                    {
                        // SendMessage reaches every script on that GameObject with a
                        // ValidateStructure method, and DontRequireReceiver silences the case
                        // where none has one. Two matching binders on one object send it twice.
                        binderCandidate.SendMessage(nameof(ValidateStructure), SendMessageOptions.DontRequireReceiver);
                    }
                }
            }

            if (_contentHost != null)
            {
                foreach (var contentRoot in _contentHost.GetComponentsInChildren<WindowContentRoot>(true))
                {
                    contentRoot?.ValidateStructure();
                }

                foreach (var commandBinder in _contentHost.GetComponentsInChildren<InteractionCommandButtonBinder>(true))
                {
                    commandBinder?.ValidateStructure();
                }
            }
        }

        private void OnEnable()
        {
            if (_closeTrigger != null)
            {
                // The listener goes onto the button referenced at enable time and is removed from
                // the one referenced at disable time, so _closeTrigger should not be swapped while
                // the component is enabled.
                _closeTrigger.onClick.AddListener(RequestClose);
            }
            NovelGame.DebugSystem.ModernDebugTrace.Log("Window.Root", $"window root を有効化しました。object={gameObject.name}");
        }

        private void OnDisable()
        {
            if (_closeTrigger != null)
            {
                _closeTrigger.onClick.RemoveListener(RequestClose);
            }
            NovelGame.DebugSystem.ModernDebugTrace.Log("Window.Root", $"window root を無効化しました。object={gameObject.name}");
        }

        /// <summary>
        /// window の表示状態を切り替えます。alpha と入力可否を揃え、
        /// 設定があれば GameObject の active も合わせます。
        /// </summary>
        public void SetVisible(bool visible)
        {
            _isVisible = visible;
            NovelGame.DebugSystem.ModernDebugTrace.Log(
                "Window.Root",
                $"window の表示状態を更新します。object={gameObject.name}, visible={visible}, disableWhenHidden={_disableGameObjectWhenHidden}");

            var canvasGroup = EnsureCanvasGroup();
            if (canvasGroup != null)
            {
                // Alpha switches fully between 0 and 1; no fade happens here.
                canvasGroup.alpha = visible ? 1f : 0f;
            }

            SetWindowInteractionEnabled(visible);

            // Deactivating here runs OnDisable, which drops the close-button listener until the
            // object is enabled again. With the flag off, SetVisible(true) on an inactive object
            // sets alpha and input but leaves it inactive.
            if (_disableGameObjectWhenHidden && gameObject.activeSelf != visible)
            {
                gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Without a CanvasGroup the method does nothing and logs nothing; RequireComponent
        /// normally keeps one present.
        /// </summary>
        public void SetWindowInteractionEnabled(bool enabled)
        {
            var canvasGroup = EnsureCanvasGroup();
            if (canvasGroup == null)
            {
                return;
            }

            // Both flags move together, so a disabled window neither takes input nor blocks clicks
            // meant for whatever lies beneath it.
            canvasGroup.interactable = enabled;
            canvasGroup.blocksRaycasts = enabled;
            NovelGame.DebugSystem.ModernDebugTrace.Log("Window.Root", $"window の入力可否を更新しました。object={gameObject.name}, enabled={enabled}");
        }

        /// <summary>
        /// close 要求を発行します。window 自身の表示状態は変えず、
        /// UnityEvent と C# event の両 subscriber へ同じ要求を流します。
        /// </summary>
        public void RequestClose()
        {
            NovelGame.DebugSystem.ModernDebugTrace.Log("Window.Root", $"close 要求を発行しました。object={gameObject.name}");
            // Neither event changes visibility. With no subscribers, the request has no effect
            // beyond the log.
            _onCloseRequested?.Invoke();
            CloseRequested?.Invoke();
        }

        public void RefreshPresentation()
        {
            NovelGame.DebugSystem.ModernDebugTrace.Log("Window.Root", $"presentation を再反映します。object={gameObject.name}");
            // Without a synchronizer this only logs.
            _presentationSynchronizer?.Refresh();
        }

        /// <summary>
        /// Fetches and caches the CanvasGroup on first need, so calls that arrive before Awake
        /// still find it.
        /// </summary>
        private CanvasGroup EnsureCanvasGroup()
        {
            if (_canvasGroup == null)
            {
                _canvasGroup = GetComponent<CanvasGroup>();
            }
            return _canvasGroup;
        }

        private Transform FindDirectChild(string childName)
        {
            // Transform.Find with a plain name checks direct children only, so a matching object
            // deeper in the hierarchy is not found.
            return transform.Find(childName);
        }

        /// <summary>
        /// Returns false for a null root or an empty name. Otherwise it returns true on the first
        /// component, inactive ones and the root included, whose runtime type name matches exactly,
        /// ignoring the namespace.
        /// </summary>
        private static bool ContainsComponentNamed(Transform root, string typeName)
        {
            if (root == null || string.IsNullOrEmpty(typeName))
            {
                return false;
            }

            foreach (var component in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (component != null && component.GetType().Name == typeName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the Button on the first marker with the given role, in GetComponentsInChildren
        /// order. If that marker's object has no Button, it returns null without trying later
        /// markers.
        /// </summary>
        private Button FindButtonByRole(ViewRole role)
        {
            var markers = GetComponentsInChildren<ViewRoleMarker>(true);
            foreach (var marker in markers)
            {
                if (marker != null && marker.Role == role)
                {
                    return marker.GetComponent<Button>();
                }
            }

            return null;
        }
    }
}
