/*
 * Binds one tab button to a TabManager. A click asks the manager to select this binder's index,
 * and each OnTabChanged event refreshes which state objects are shown. Both subscriptions are
 * added in OnEnable and removed in OnDisable. The visual state is also refreshed on enable, so a
 * binder enabled after a tab change still shows the right state. The button can optionally be
 * disabled while its tab is selected.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// タブボタンの Button に付けるコンポーネント。
    /// クリック時に TabManager へ指定 index を通知し、
    /// 選択状態に応じて表示オブジェクトを切り替える。
    /// </summary>
    [AddComponentMenu("WindowSystem/Legacy/Tab Button Binder")]
    public class TabButtonBinder : MonoBehaviour
    {
        [SerializeField] private TabManager _tabManager;
        [SerializeField] private Button _button;
        /// <summary>
        /// Compared directly with TabManager.CurrentTabIndex, so it must equal the index the
        /// manager resolves for this tab.
        /// </summary>
        [SerializeField] private int _tabIndex;

        [SerializeField] private GameObject[] _selectedStateObjects;

        [SerializeField] private GameObject[] _unselectedStateObjects;

        [SerializeField] private bool _disableButtonWhenSelected = false;

        public TabManager TabManager => _tabManager;
        public Button Button => _button;
        public int TabIndex => _tabIndex;

        private void Awake()
        {
            if (_button == null)
            {
                // Falls back to a Button on the same GameObject when none is assigned.
                _button = GetComponent<Button>();
            }
        }

        private void OnEnable()
        {
            if (_button != null)
            {
                _button.onClick.AddListener(OnButtonClicked);
            }

            if (_tabManager != null)
            {
                _tabManager.OnTabChanged += HandleTabChanged;
            }

            RefreshVisualState();
        }

        private void OnDisable()
        {
            if (_button != null)
            {
                _button.onClick.RemoveListener(OnButtonClicked);
            }

            if (_tabManager != null)
            {
                _tabManager.OnTabChanged -= HandleTabChanged;
            }
        }

        private void OnButtonClicked()
        {
            if (_tabManager == null)
            {
                Debug.LogWarning($"[TabButtonBinder] TabManager is not assigned. Object: {gameObject.name}");
                return;
            }

            _tabManager.SelectTab(_tabIndex);
        }

        private void HandleTabChanged(int currentTabIndex)
        {
            // The event argument is ignored, because RefreshVisualState reads the manager's
            // current index itself.
            RefreshVisualState();
        }

        private void RefreshVisualState()
        {
            // Without a TabManager, or before any tab is selected (index -1), the button shows its
            // unselected state.
            bool isSelected = _tabManager != null && _tabManager.CurrentTabIndex == _tabIndex;

            SetActiveArray(_selectedStateObjects, isSelected);
            SetActiveArray(_unselectedStateObjects, !isSelected);

            // interactable is written only when the option is on, so turning the option off never
            // re-enables a button that was disabled elsewhere.
            if (_button != null && _disableButtonWhenSelected)
            {
                _button.interactable = !isSelected;
            }
        }

        private void SetActiveArray(GameObject[] targets, bool isActive)
        {
            // Null arrays and null entries are skipped, so either state list may be left empty.
            if (targets == null)
            {
                return;
            }

            for (int i = 0; i < targets.Length; i++)
            {
                if (targets[i] != null)
                {
                    targets[i].SetActive(isActive);
                }
            }
        }
    }
}
