using System;
using UnityEngine;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// 互換 TabManager。
    /// - いずれかのボタンに TabIndex が指定されていればその値を、なければ登録順をタブ index として使う
    /// - Initialize でリスナーを登録し直し、全コンテンツを非アクティブ化してから先頭タブを選択する
    /// - タブ選択時に OnTabChanged イベントを発火する
    /// </summary>
    [AddComponentMenu("WindowSystem/Legacy/Tab Manager")]
    public class TabManager : MonoBehaviour, ITabable
    {
        [SerializeField] private TabButtonData[] _tabButtons;
        [SerializeField] private Transform[] _tabContentContainers;

        /// <summary>
        /// -1 means no tab is selected; it stays -1 until Initialize or SelectTab is called with a
        /// valid index.
        /// </summary>
        private int _currentTabIndex = -1;

        public int CurrentTabIndex => _currentTabIndex;
        /// <summary>
        /// Example: 3 buttons and 2 containers give a count of 3, so selecting index 2 changes the
        /// index but there is no content root to show.
        /// </summary>
        public int TabCount => Mathf.Max(_tabButtons != null ? _tabButtons.Length : 0, _tabContentContainers != null ? _tabContentContainers.Length : 0);
        public event Action<int> OnTabChanged;

        public void Initialize()
        {
            UnregisterButtonListeners();
            RegisterButtonListeners();
            DeactivateAllContents();
            // Reset after hiding the contents, so the following SelectTab(0) finds no previous
            // root and sends no deactivation notice.
            _currentTabIndex = -1;

            if (TabCount <= 0)
            {
                return;
            }

            SelectTab(0);
        }

        public void SelectTab(int tabIndex)
        {
            // Out-of-range indices return without raising OnTabChanged.
            if (tabIndex < 0 || tabIndex >= TabCount)
            {
                return;
            }

            // Reselecting the current tab still runs the full cycle: its root is notified, hidden,
            // shown and notified again, and the event fires.
            Transform previousRoot = GetCurrentContentRoot();
            if (previousRoot != null)
            {
                NotifyViewDeactivated(previousRoot);
                previousRoot.gameObject.SetActive(false);
            }

            _currentTabIndex = tabIndex;

            Transform currentRoot = GetCurrentContentRoot();
            if (currentRoot != null)
            {
                // The root is activated before the activation notice, mirroring the deactivation
                // path, where the notice is sent before the root is hidden.
                currentRoot.gameObject.SetActive(true);
                NotifyViewActivated(currentRoot);
            }

            OnTabChanged?.Invoke(_currentTabIndex);
        }

        public bool TryHandleCurrentContentBack()
        {
            Transform root = GetCurrentContentRoot();
            if (root == null)
            {
                return false;
            }

            // Searches inactive descendants too, but only enabled components on active objects are
            // offered the back action; the first one that returns true ends the search.
            MonoBehaviour[] behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null || !behaviour.isActiveAndEnabled)
                {
                    continue;
                }

                if (behaviour is ILegacyBackHandler backHandler && backHandler.TryHandleBack())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends only the deactivation notice; the root stays active and the index stays the same.
        /// </summary>
        public void NotifyCurrentContentDeactivated()
        {
            Transform root = GetCurrentContentRoot();
            if (root != null)
            {
                NotifyViewDeactivated(root);
            }
        }

        /// <summary>
        /// tabIndex here is the array position, not the resolved index used for clicks; indices out
        /// of range are ignored.
        /// </summary>
        public void SetTabName(int tabIndex, string name)
        {
            if (_tabButtons == null)
            {
                return;
            }

            if (tabIndex >= 0 && tabIndex < _tabButtons.Length)
            {
                _tabButtons[tabIndex].TabName = name;
            }
        }

        private void RegisterButtonListeners()
        {
            if (_tabButtons == null)
            {
                return;
            }

            // If any button has a nonzero TabIndex, every button uses its own TabIndex; otherwise
            // array order is used. Example: values 0,0,0 give 0,1,2, and values 2,0,1 give 2,0,1.
            bool hasExplicitTabIndex = HasExplicitTabIndex();
            for (int i = 0; i < _tabButtons.Length; i++)
            {
                TabButtonData data = _tabButtons[i];
                if (data == null || data.Button == null)
                {
                    continue;
                }

                // Declared inside the loop, so each lambda captures its own index.
                int resolvedTabIndex = hasExplicitTabIndex ? data.TabIndex : i;
                // The delegate is stored so that UnregisterButtonListeners can later remove this
                // exact instance.
                data.ClickAction = () => SelectTab(resolvedTabIndex);
                data.Button.onClick.AddListener(data.ClickAction);
            }
        }

        private void UnregisterButtonListeners()
        {
            if (_tabButtons == null)
            {
                return;
            }

            for (int i = 0; i < _tabButtons.Length; i++)
            {
                TabButtonData data = _tabButtons[i];
                // Entries without a stored delegate are skipped, so calling this before any
                // registration changes nothing.
                if (data == null || data.Button == null || data.ClickAction == null)
                {
                    continue;
                }

                data.Button.onClick.RemoveListener(data.ClickAction);
                data.ClickAction = null;
            }
        }

        private void DeactivateAllContents()
        {
            if (_tabContentContainers == null)
            {
                return;
            }

            for (int i = 0; i < _tabContentContainers.Length; i++)
            {
                if (_tabContentContainers[i] != null)
                {
                    _tabContentContainers[i].gameObject.SetActive(false);
                }
            }
        }

        private Transform GetCurrentContentRoot()
        {
            if (_tabContentContainers == null)
            {
                return null;
            }

            // An index within TabCount but beyond the container array returns null, so that tab
            // has no content.
            if (_currentTabIndex < 0 || _currentTabIndex >= _tabContentContainers.Length)
            {
                return null;
            }

            return _tabContentContainers[_currentTabIndex];
        }

        private void NotifyViewActivated(Transform root)
        {
            NotifyViewControllers(root, true);
        }

        private void NotifyViewDeactivated(Transform root)
        {
            NotifyViewControllers(root, false);
        }

        private void NotifyViewControllers(Transform root, bool isActive)
        {
            if (root == null)
            {
                return;
            }

            // Notices reach every ILegacyViewController in the subtree, including disabled
            // components and inactive objects.
            MonoBehaviour[] behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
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

        private bool HasExplicitTabIndex()
        {
            if (_tabButtons == null)
            {
                return false;
            }

            for (int i = 0; i < _tabButtons.Length; i++)
            {
                TabButtonData data = _tabButtons[i];
                // 0 is the default value, so a set where every index is 0 counts as unset rather
                // than as explicit indices.
                if (data != null && data.TabIndex != 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
