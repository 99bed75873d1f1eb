/*
 * Connects a UI Button to a TabSetController as one tab. A click asks the controller to select
 * this binder's tab index. The OnTabChanged event makes the binder switch its selected and
 * unselected decoration objects, and it can also lock the button while its tab is current.
 * References left empty are filled in from the same GameObject (Button) and its parents
 * (TabSetController) in Awake and OnValidate. OnEnable then subscribes to both, and OnDisable
 * removes both subscriptions. The binder's own GameObject is never toggled by the decoration
 * arrays.
 */
using NovelGame.DebugSystem;
using UnityEngine;
using UnityEngine.UI;

namespace NovelGame.WindowSystem
{
    [AddComponentMenu("WindowSystem/V1/Tab Set Button Binder")]
    public class TabSetButtonBinder : MonoBehaviour
    {
        [SerializeField] private TabSetController _tabSetController;
        [SerializeField] private Button _button;
        [SerializeField] private int _tabIndex;
        [SerializeField] private GameObject[] _selectedStateObjects;
        [SerializeField] private GameObject[] _unselectedStateObjects;
        [SerializeField] private bool _disableButtonWhenSelected;
        /// <summary>
        /// Per-instance flag so the self-reference warning is logged at most once and never reset.
        /// </summary>
        private bool _warnedSelfVisualTarget;

        public TabSetController TabSetController => _tabSetController;
        public Button BoundButton => _button;
        public int TabIndex => _tabIndex;
        /// <summary>
        /// Checked by ValidateStructure; SetActiveArray skips such entries at runtime.
        /// </summary>
        public bool HasSelfReferenceInVisualStateObjects => ContainsSelfReference(_selectedStateObjects) || ContainsSelfReference(_unselectedStateObjects);

        private void Awake()
        {
            // Runs before OnEnable, so auto-assigned references are in place before the listeners
            // are added.
            AutoAssignReferencesIfNeeded();
        }

        private void OnValidate()
        {
            AutoAssignReferencesIfNeeded();
        }

        [ContextMenu("WindowSystem/Validate Tab Button")]
        public void ValidateStructure()
        {
            AutoAssignReferencesIfNeeded();

            if (_button == null)
            {
                Debug.LogWarning($"[TabSetButtonBinder] Button が見つかりません。object={gameObject.name}", this);
            }

            if (_tabSetController == null)
            {
                Debug.LogWarning($"[TabSetButtonBinder] TabSetController が見つかりません。object={gameObject.name}", this);
                // Returns here because the remaining checks depend on the controller. A missing
                // Button only warns and validation continues.
                return;
            }

            if (!_tabSetController.HasBindingForTabIndex(_tabIndex))
            {
                Debug.LogWarning($"[TabSetButtonBinder] tabIndex に対応する TabBinding がありません。tabIndex={_tabIndex}, object={gameObject.name}", this);
            }

            // Looks only at this GameObject for an InteractionCommandButtonBinder, not at its
            // children.
            if (GetComponent<InteractionCommandButtonBinder>() != null)
            {
                Debug.LogWarning($"[TabSetButtonBinder] 同じ Button に InteractionCommandButtonBinder が付いています。tab と action は分離してください。object={gameObject.name}", this);
            }

            if (HasSelfReferenceInVisualStateObjects)
            {
                Debug.LogWarning($"[TabSetButtonBinder] selected/unselected の見た目配列に自分自身が入っています。自己 SetActive は危険です。object={gameObject.name}", this);
            }
        }

        [ContextMenu("WindowSystem/Auto Assign References")]
        public void AutoAssignReferencesIfNeeded()
        {
            if (_button == null)
            {
                // Fills only empty fields; references set in the Inspector are never overwritten.
                _button = GetComponent<Button>();
            }

            if (_tabSetController == null)
            {
                // Passing true includes inactive parents in the search.
                _tabSetController = GetComponentInParent<TabSetController>(true);
            }
        }

        private void OnEnable()
        {
            if (_button != null)
            {
                // Listeners are added only if references exist at enable time. A reference
                // assigned later is not subscribed until the next disable and enable.
                _button.onClick.AddListener(OnButtonClicked);
            }

            if (_tabSetController != null)
            {
                _tabSetController.OnTabChanged += HandleTabChanged;
            }

            ModernDebugTrace.Log(
                "Window.TabButton",
                $"tab button を有効化しました。object={gameObject.name}, tabIndex={_tabIndex}");
            // Refreshes right away, so decorations are correct even if the tab changed while this
            // binder was disabled.
            RefreshVisualState();
        }

        private void OnDisable()
        {
            if (_button != null)
            {
                _button.onClick.RemoveListener(OnButtonClicked);
            }

            if (_tabSetController != null)
            {
                _tabSetController.OnTabChanged -= HandleTabChanged;
            }

            ModernDebugTrace.Log(
                "Window.TabButton",
                $"tab button を無効化しました。object={gameObject.name}, tabIndex={_tabIndex}");
        }

        private void OnButtonClicked()
        {
            if (_tabSetController == null)
            {
                Debug.LogWarning($"[TabSetButtonBinder] TabSetController が未設定です。object={gameObject.name}", this);
                return;
            }

            ModernDebugTrace.Log(
                "Window.TabButton",
                $"tab button が押されました。object={gameObject.name}, tabIndex={_tabIndex}");
            // The controller decides the result; visuals update only through the OnTabChanged
            // callback, not here.
            _tabSetController.SelectTab(_tabIndex);
        }

        private void HandleTabChanged(int currentTabIndex)
        {
            ModernDebugTrace.Log(
                "Window.TabButton",
                $"tab 変更通知を受けました。object={gameObject.name}, self={_tabIndex}, current={currentTabIndex}");
            RefreshVisualState();
        }

        private void RefreshVisualState()
        {
            // With no controller the tab counts as unselected, so unselected objects show and
            // selected ones hide.
            bool selected = _tabSetController != null && _tabSetController.CurrentTabIndex == _tabIndex;

            ModernDebugTrace.Log(
                "Window.TabButton",
                $"tab 見た目を更新します。object={gameObject.name}, tabIndex={_tabIndex}, selected={selected}");

            SetActiveArray(_selectedStateObjects, selected);
            // The two arrays get opposite states; an object listed in both ends up in the
            // unselected state because it is set last.
            SetActiveArray(_unselectedStateObjects, !selected);

            if (_button != null && _disableButtonWhenSelected)
            {
                // Only touched when the option is on; otherwise the button's interactable state is
                // left as it is.
                _button.interactable = !selected;
            }
        }

        private void SetActiveArray(GameObject[] targets, bool isActive)
        {
            if (targets == null)
            {
                return;
            }

            for (int i = 0; i < targets.Length; i++)
            {
                if (targets[i] == null)
                {
                    continue;
                }

                // Deactivating this GameObject would disable the binder itself and remove its
                // subscriptions, so such entries are skipped with a single warning.
                if (ReferenceEquals(targets[i], gameObject))
                {
                    WarnSelfVisualTargetOnce();
                    continue;
                }

                targets[i].SetActive(isActive);
            }
        }

        private bool ContainsSelfReference(GameObject[] targets)
        {
            if (targets == null)
            {
                return false;
            }

            for (int i = 0; i < targets.Length; i++)
            {
                // Null entries do not match here, because gameObject is never null while this
                // component exists.
                if (ReferenceEquals(targets[i], gameObject))
                {
                    return true;
                }
            }

            return false;
        }

        private void WarnSelfVisualTargetOnce()
        {
            if (_warnedSelfVisualTarget)
            {
                return;
            }

            Debug.LogWarning($"[TabSetButtonBinder] 自分自身を selected/unselected 配列へ入れないでください。自己 SetActive を防止しました。object={gameObject.name}", this);
            ModernDebugTrace.Warning("Window.TabButton", $"自己参照の見た目設定を検知しました。object={gameObject.name}, tabIndex={_tabIndex}");
            _warnedSelfVisualTarget = true;
        }
    }
}
