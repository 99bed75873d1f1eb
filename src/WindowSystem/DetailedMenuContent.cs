/*
 * Keeps a current tab id chosen from an Inspector-configured list and cycles it with horizontal
 * input, wrapping at both ends. EnsureTabSelection runs on Awake, in SetCurrentTab and before each
 * move; after it, the current id is a listed entry or empty. A missing id falls back to the first
 * tab. Back, cancel and the Cancel command all ask ModernCurrentSessionStore to restore the
 * previous mode. Submit performs no action and only reports whether a tab is selected.
 */
using NovelGame.CurrentSystem;
using NovelGame.DebugSystem;
using NovelGame.InputSystem;
using UnityEngine;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// detailedMenu DisplayArea に置く標準コンテンツです。
    /// HideAreaPanel の表示実体を直接オン・オフしません。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("WindowSystem/V1/GameSystem/Detailed Menu Content")]
    public sealed class DetailedMenuContent : MonoBehaviour, IInteractiveContent, IBackHandler
    {
        [SerializeField] private string _contentId = "DetailedMenuContent";
        /// <summary>
        /// Array order is the navigation order. A null entry becomes an empty current tab once
        /// selected.
        /// </summary>
        [SerializeField] private string[] _tabIds = System.Array.Empty<string>();
        /// <summary>
        /// The serialized starting tab. Awake replaces it with the first tab when it is not in
        /// _tabIds.
        /// </summary>
        [SerializeField] private string _currentTabId = string.Empty;

        private bool _isEnabled = true;

        public string ContentId => _contentId;
        public string CurrentTabId => _currentTabId;

        private void Awake()
        {
            EnsureTabSelection();
            ModernDebugTrace.Log("UI", "detailed menu content awakened.", this);
        }

        public void SetCurrentTab(string tabId)
        {
            // Null is stored as empty, which EnsureTabSelection treats as missing. While tabs
            // exist, an unknown or null id therefore falls back to the first tab instead of being
            // kept.
            _currentTabId = tabId ?? string.Empty;
            EnsureTabSelection();
            ModernDebugTrace.Log("UI", "detailed menu tab set. currentTab=" + _currentTabId, this);
        }

        public void SetInteractionEnabled(bool enabled)
        {
            _isEnabled = enabled;
            ModernDebugTrace.Log("UI", $"detailed menu interaction changed. enabled={enabled}, currentTab={_currentTabId}", this);
        }

        public bool TryHandleNavigation(Vector2 navigationInput)
        {
            // Mathf.Approximately treats a near-zero x as no input, so purely vertical input is
            // returned as unhandled and only logged.
            if (!_isEnabled || _tabIds == null || _tabIds.Length == 0 || Mathf.Approximately(navigationInput.x, 0f))
            {
                ModernDebugTrace.Warning(
                    "UI",
                    "detailed menu navigation ignored. tabs=" + (_tabIds != null ? _tabIds.Length : 0) + ", input=" + navigationInput,
                    this);
                return false;
            }

            // Re-validates the current id before it is used, so GetCurrentTabIndex looks up a
            // listed entry.
            EnsureTabSelection();
            int currentIndex = GetCurrentTabIndex();
            int nextIndex = currentIndex + (navigationInput.x > 0f ? 1 : -1);
            // Wraps around. With 3 tabs, moving left from index 0 gives -1, which becomes 2;
            // moving right from index 2 gives 3, which becomes 0.
            if (nextIndex < 0)
            {
                nextIndex = _tabIds.Length - 1;
            }
            else if (nextIndex >= _tabIds.Length)
            {
                nextIndex = 0;
            }

            _currentTabId = _tabIds[nextIndex] ?? string.Empty;
            ModernDebugTrace.Log("UI", $"detailed menu tab moved. index={nextIndex}, currentTab={_currentTabId}", this);
            return true;
        }

        public bool TryHandleSubmit()
        {
            ModernDebugTrace.Log("UI", $"detailed menu submit. enabled={_isEnabled}, currentTab={_currentTabId}", this);
            // Submit performs no action. It returns true only when the content is enabled and a
            // non-empty tab is selected, so the caller can treat the input as consumed.
            return _isEnabled && !string.IsNullOrEmpty(_currentTabId);
        }

        public bool TryHandleCancel()
        {
            // Delegates to TryHandleBack, which applies the enabled check and logs.
            return TryHandleBack();
        }

        public bool TryHandleCommand(InteractionCommand command)
        {
            if (!_isEnabled)
            {
                ModernDebugTrace.Warning("UI", $"detailed menu command ignored because content is disabled. command={command}", this);
                return false;
            }

            ModernDebugTrace.Log("UI", $"detailed menu command received. command={command}", this);

            // Only Cancel is handled. Confirm and every other command return false even while
            // enabled.
            if (command == InteractionCommand.Cancel)
            {
                return TryHandleBack();
            }

            return false;
        }

        public bool TryHandleBack()
        {
            if (!_isEnabled)
            {
                ModernDebugTrace.Warning("UI", "detailed menu back ignored because content is disabled.", this);
                return false;
            }

            // Asks the store to restore the previous mode on every enabled back request and
            // returns true without checking the result.
            ModernCurrentSessionStore.Instance.RestorePreviousMode();
            ModernDebugTrace.Log("UI", "detailed menu requested mode restore.", this);
            return true;
        }

        private void EnsureTabSelection()
        {
            if (_tabIds == null || _tabIds.Length == 0)
            {
                _currentTabId = string.Empty;
                ModernDebugTrace.Warning("UI", "detailed menu has no tabs. currentTab was cleared.", this);
                return;
            }

            if (HasCurrentTab())
            {
                return;
            }

            // Falls back to the first entry. If that entry is null, the current tab becomes empty,
            // and HasCurrentTab fails again on the next check.
            _currentTabId = _tabIds[0] ?? string.Empty;
            ModernDebugTrace.Log("UI", "detailed menu selected fallback tab. currentTab=" + _currentTabId, this);
        }

        private int GetCurrentTabIndex()
        {
            if (_tabIds == null || _tabIds.Length == 0)
            {
                return 0;
            }

            // Uses ordinal string equality, and with duplicate ids the first match wins. An id
            // that is not found returns 0, the same as the first tab.
            for (int i = 0; i < _tabIds.Length; i++)
            {
                if (_tabIds[i] == _currentTabId)
                {
                    return i;
                }
            }

            return 0;
        }

        private bool HasCurrentTab()
        {
            // An empty current id counts as missing, even when the list contains an empty string.
            if (string.IsNullOrEmpty(_currentTabId) || _tabIds == null)
            {
                return false;
            }

            for (int i = 0; i < _tabIds.Length; i++)
            {
                if (_tabIds[i] == _currentTabId)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
