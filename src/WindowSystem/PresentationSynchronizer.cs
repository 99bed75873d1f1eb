/*
 * Sets the visibility and interaction state of the WindowContentRoot components under one window.
 * It combines up to three filters: the session store's window and text-window flags, a
 * visible/enabled id set pushed in through ApplyStateContentSets, and a tab selection from
 * ApplyTabSelection/ClearTabSelection. Each setter replaces its hash set, tracks with a flag
 * whether the filter is active at all, and calls Refresh only when something changed. Refresh then
 * walks the cached content roots and applies the combined result. LateUpdate polls the session
 * store every frame and refreshes when either flag flips. When the sync option is on, the
 * component registers with InteractionCoordinator while enabled. ValidateStructure reports setup
 * problems as warnings only.
 */
using System.Collections.Generic;
using NovelGame.CurrentSystem;
using NovelGame.DebugSystem;
using NovelGame.InputSystem;
using UnityEngine;

namespace NovelGame.WindowSystem
{
    [AddComponentMenu("WindowSystem/V1/Presentation Synchronizer")]
    public class PresentationSynchronizer : MonoBehaviour
    {
        /// <summary>
        /// Optional search root for content roots; when unset, this component's own transform is
        /// searched.
        /// </summary>
        [SerializeField] private Transform _contentHost;
        /// <summary>
        /// Serialized cache of the roots to drive. It is overwritten by each CollectContentRoots
        /// call, so values set by hand in the Inspector do not last.
        /// </summary>
        [SerializeField] private WindowContentRoot[] _contentRoots;

        [Tooltip("Refresh時にContentRootを再収集します。固定構成のwindowではOFFのままで構いません。")]
        [SerializeField] private bool _collectContentRootsOnRefresh;

        [Tooltip("ONの時、InteractionCoordinatorからvisible/enabledを受けます。")]
        [SerializeField] private bool _syncInteractionStateOnEnable;
        /// <summary>
        /// A flag beside each set tells "filter inactive" (null input) apart from "filter active
        /// but empty", which hides or disables everything.
        /// </summary>
        private readonly HashSet<string> _stateVisibleIds = new HashSet<string>();
        private readonly HashSet<string> _stateEnabledIds = new HashSet<string>();
        private readonly HashSet<string> _tabSelectedIds = new HashSet<string>();
        /// <summary>
        /// Ids of the cached roots, rebuilt on every collect; ContainsContentId reads it.
        /// </summary>
        private readonly HashSet<string> _contentIdLookup = new HashSet<string>();

        private bool _hasStateVisibleSet;
        private bool _hasStateEnabledList;
        private bool _hasTabSelection;
        /// <summary>
        /// Both start true, so until the session store is first read, no window-scoped content is
        /// hidden.
        /// </summary>
        private bool _lastWindowVisible = true;
        private bool _lastTextWindowVisible = true;

        public WindowContentRoot[] ContentRoots => _contentRoots;
        public bool SyncInteractionStateOnEnable => _syncInteractionStateOnEnable;
        public bool CollectContentRootsOnRefresh => _collectContentRootsOnRefresh;

        private void Awake()
        {
            // Awake collects before OnEnable runs, so the roots exist before the first
            // registration and visibility read.
            CollectContentRoots();
        }

        private void OnValidate()
        {
            // Re-collecting on each Inspector change keeps the serialized array and the lookup in
            // line with the hierarchy while editing.
            CollectContentRoots();
        }

        private void OnEnable()
        {
            if (_syncInteractionStateOnEnable)
            {
                // Registration and unregistration depend on the same serialized flag, so changing
                // that flag while the component is enabled can leave them unbalanced.
                InteractionCoordinator.Instance.Register(this);
            }

            // Passing false only records the current store flags without refreshing, so the next
            // Refresh or the LateUpdate poll applies them.
            SyncCurrentPresentationVisibility(false);
        }

        private void OnDisable()
        {
            if (_syncInteractionStateOnEnable)
            {
                InteractionCoordinator.Instance.Unregister(this);
            }
        }

        public void CollectContentRoots()
        {
            Transform searchRoot = _contentHost != null ? _contentHost : transform;
            // Passing true includes inactive children, so roots hidden by an earlier
            // SetVisible(false) stay in the list.
            _contentRoots = searchRoot.GetComponentsInChildren<WindowContentRoot>(true);
            RebuildContentIdLookup();
        }

        [ContextMenu("WindowSystem/Collect Content Roots")]
        private void CollectContentRootsFromContextMenu()
        {
            CollectContentRoots();
            Debug.Log("[PresentationSynchronizer] ContentRoots を再収集しました。");
        }

        [ContextMenu("WindowSystem/Validate Presentation")]
        public void ValidateStructure()
        {
            // Validation re-collects first, so it always checks the live hierarchy rather than a
            // stale array.
            CollectContentRoots();

            if (_contentRoots == null || _contentRoots.Length == 0)
            {
                Debug.LogWarning("[PresentationSynchronizer] ContentRoots が 0 件です。contentHost の配下に WindowContentRoot を配置してください。");
                return;
            }

            // The first root with a given ContentId is accepted; each later duplicate logs a
            // warning. The extra coordinator warning appears only when that id is one the
            // coordinator declares.
            HashSet<string> seenIds = new HashSet<string>();
            for (int i = 0; i < _contentRoots.Length; i++)
            {
                WindowContentRoot current = _contentRoots[i];
                if (current == null)
                {
                    continue;
                }

                if (!seenIds.Add(current.ContentId))
                {
                    Debug.LogWarning($"[PresentationSynchronizer] WindowContentRoot.ContentId が重複しています。contentId={current.ContentId}");
                    if (_syncInteractionStateOnEnable && InteractionStateContentRules.IsDeclaredContentId(current.ContentId))
                    {
                        Debug.LogWarning($"[PresentationSynchronizer] 重複した ContentId を InteractionCoordinator と突き合わせると、どちらの content が反映対象か分からなくなります。contentId={current.ContentId}");
                    }
                }
            }

            // The remaining checks apply only when coordinator sync is on. Each scans all roots
            // and warns at most once, whatever the number of offending roots.
            if (_syncInteractionStateOnEnable && !HasDeclaredGlobalContentId())
            {
                Debug.LogWarning("[PresentationSynchronizer] InteractionCoordinator 同期を使う場合は少なくとも 1 件の WindowContentRoot に Coordinator が宣言している ContentId を設定してください。");
            }

            if (_syncInteractionStateOnEnable && HasStateDrivenContentWithoutExplicitId())
            {
                Debug.LogWarning("[PresentationSynchronizer] StateDrivenContent_Template または NovelContent には WindowContentRoot の contentId を明示してください。ContentController 固有契約を満たす公式 template では、subAction / simulatedButton ではなく内容面から識別できる contentId が必要です。");
            }

            if (_syncInteractionStateOnEnable && HasEnabledStateContentWithoutCoordinatorRegistration())
            {
                Debug.LogWarning("[PresentationSynchronizer] inputContent に入力を有効化する ContentId（NovelContent / ChoicesContent / LogContent）を設定している場合は WindowContentRoot.registerToInteractionCoordinator を ON にしてください。OFF のままだと ApplyStateContentSets は見た目だけ反映し、入力表面への接続は無効な生成物になります。");
            }

            if (_syncInteractionStateOnEnable && HasCoordinatorRegisteredContentWithoutVisibleRule())
            {
                Debug.LogWarning("[PresentationSynchronizer] content 請負 shell の ContentId が required visible content に無い場合、Host 有効化だけでは content 自身が表示されない生成物になります。tab / popup scope なら PresentationSynchronizer 所有 route を同期してください。通常 content 所有なら Coordinator の required visible content に含めてください。");
            }
        }

        public void ApplyStateContentSets(
            IReadOnlyList<string> visibleContentIds,
            IReadOnlyList<string> enabledContentIds)
        {
            // Only logs a warning and does not change the input; Refresh still disables any root
            // that ends up hidden.
            WarnIfEnabledIdsAreOutsideVisibleIds(visibleContentIds, enabledContentIds);

            bool changed = false;
            // Non-short-circuiting |= makes sure both ReplaceIds calls run, so both sets are
            // updated even when the first already reports a change.
            changed |= ReplaceIds(visibleContentIds, _stateVisibleIds);
            changed |= ReplaceIds(enabledContentIds, _stateEnabledIds);
            // The flags are set after ReplaceIds runs. Switching between null and an empty list
            // counts as a change too, so Refresh runs when the filter starts or stops hiding
            // everything.
            changed |= _hasStateVisibleSet != (visibleContentIds != null);
            changed |= _hasStateEnabledList != (enabledContentIds != null);
            _hasStateVisibleSet = visibleContentIds != null;
            _hasStateEnabledList = enabledContentIds != null;

            if (changed)
            {
                // Example: the visible set is {A} and the call passes {A} plus a null enabled
                // list, when it was null before. Nothing changes and there is no refresh. Passing
                // {A, B} refreshes once.
                Refresh();
            }
        }

        public void ApplyTabSelection(IReadOnlyList<string> selectedContentIds)
        {
            // Empty and null ids in the input are dropped, so ["Tab1", ""] selects only Tab1.
            bool changed = ReplaceIds(selectedContentIds, _tabSelectedIds);
            // Switching between null and an empty list also counts as a change here.
            changed |= _hasTabSelection != (selectedContentIds != null);
            _hasTabSelection = selectedContentIds != null;
            if (changed)
            {
                Refresh();
            }
        }

        public void ClearTabSelection()
        {
            // Returns early when no selection filter is active and the set is empty, so repeated
            // clears do not refresh.
            if (!_hasTabSelection && _tabSelectedIds.Count == 0)
            {
                return;
            }

            _tabSelectedIds.Clear();
            // Clearing turns the tab filter off, which shows all roots that the other filters
            // allow. ApplyTabSelection with an empty list would instead hide every root.
            _hasTabSelection = false;
            Refresh();
        }

        public void Refresh()
        {
            if (_collectContentRootsOnRefresh)
            {
                // Re-collecting here picks up roots added or removed at runtime, at the cost of a
                // hierarchy search on every refresh.
                CollectContentRoots();
            }

            if (_contentRoots == null)
            {
                return;
            }

            for (int i = 0; i < _contentRoots.Length; i++)
            {
                WindowContentRoot current = _contentRoots[i];
                if (current == null)
                {
                    continue;
                }

                // Visibility is the AND of three gates: the session store flags, the state visible
                // set (when active) and the tab selection (when active).
                bool visible = IsContentVisible(current.ContentId);
                current.SetVisible(visible);

                if (!visible)
                {
                    // Hidden roots are always disabled for interaction, whatever the enabled list
                    // says.
                    current.SetInteractionEnabled(false);
                }
                else if (_hasStateEnabledList)
                {
                    // With an active enabled list, a visible root is interactive only if its id is
                    // listed. An active but empty list disables every visible root.
                    current.SetInteractionEnabled(_stateEnabledIds.Contains(current.ContentId));
                }
                else
                {
                    // With no enabled list, every visible root is interactive.
                    current.SetInteractionEnabled(true);
                }
            }
        }

        private void LateUpdate()
        {
            // Polls every frame; Refresh runs only on frames where either store flag differs from
            // the cached value.
            SyncCurrentPresentationVisibility(true);
        }

        public bool ContainsContentId(string contentId)
        {
            // Null and empty ids are never reported, because the lookup skips them when it is
            // built.
            return !string.IsNullOrEmpty(contentId) && _contentIdLookup.Contains(contentId);
        }

        private bool IsContentVisible(string contentId)
        {
            // Gates are checked in order and the first failing one hides the content. Example:
            // with the text window hidden, NovelContent is hidden even if it is in both the
            // visible set and the tab selection.
            if (!IsContentAllowedByCurrent(contentId))
            {
                return false;
            }

            if (_hasStateVisibleSet && !_stateVisibleIds.Contains(contentId))
            {
                return false;
            }

            if (_hasTabSelection && !_tabSelectedIds.Contains(contentId))
            {
                return false;
            }

            return true;
        }

        private void SyncCurrentPresentationVisibility(bool forceRefresh)
        {
            ModernCurrentSessionStore store = ModernCurrentSessionStore.Instance;
            // Both differences are computed before the cache is overwritten. Otherwise the change
            // would be lost and Refresh would never run.
            bool windowVisibilityChanged = _lastWindowVisible != store.IsWindowVisible;
            bool textVisibilityChanged = _lastTextWindowVisible != store.IsTextWindowVisible;
            _lastWindowVisible = store.IsWindowVisible;
            _lastTextWindowVisible = store.IsTextWindowVisible;

            if (forceRefresh && (windowVisibilityChanged || textVisibilityChanged))
            {
                Refresh();
            }
        }

        private bool IsContentAllowedByCurrent(string contentId)
        {
            // Reads the cached flags, not the store, so the outcome matches the last sync rather
            // than any later change in the store.
            if (!_lastWindowVisible && IsWindowScopedContent(contentId))
            {
                return false;
            }

            if (!_lastTextWindowVisible && IsTextWindowScopedContent(contentId))
            {
                return false;
            }

            return true;
        }

        private static bool IsWindowScopedContent(string contentId)
        {
            // The same five ids have controller requirements in ModernWindowSystemTemplateRules;
            // all of them hide when the whole window is hidden.
            return contentId == "NovelContent"
                || contentId == "DisplayMenuContent"
                || contentId == "ChoicesContent"
                || contentId == "DetailedMenuContent"
                || contentId == "LogContent";
        }

        private static bool IsTextWindowScopedContent(string contentId)
        {
            // Only NovelContent also depends on the text-window flag. The other four stay visible
            // when just the text window is hidden.
            return contentId == "NovelContent";
        }

        private static bool ReplaceIds(IReadOnlyList<string> source, HashSet<string> destination)
        {
            // A null source deactivates the filter. It counts as a change only if the set held
            // ids, so clearing an already empty set reports false.
            if (source == null)
            {
                bool hadContent = destination.Count > 0;
                destination.Clear();
                return hadContent;
            }

            // Builds the new set separately so it can be compared with the old one before
            // replacing it. Duplicates and null or empty ids collapse away.
            HashSet<string> next = new HashSet<string>();
            for (int i = 0; i < source.Count; i++)
            {
                string contentId = source[i];
                if (string.IsNullOrEmpty(contentId))
                {
                    continue;
                }

                next.Add(contentId);
            }

            // Set equality ignores order and duplicates, so ["A","B","A"] against a set holding
            // {B, A} reports no change.
            if (destination.SetEquals(next))
            {
                return false;
            }

            // The existing HashSet instance is refilled in place rather than swapped for `next`.
            destination.Clear();
            foreach (string value in next)
            {
                destination.Add(value);
            }

            return true;
        }

        private void RebuildContentIdLookup()
        {
            _contentIdLookup.Clear();
            if (_contentRoots == null)
            {
                return;
            }

            for (int i = 0; i < _contentRoots.Length; i++)
            {
                WindowContentRoot current = _contentRoots[i];
                // Roots with a null or empty ContentId are left out, so ContainsContentId never
                // finds them.
                if (current == null || string.IsNullOrEmpty(current.ContentId))
                {
                    continue;
                }

                _contentIdLookup.Add(current.ContentId);
            }
        }

        /// <summary>
        /// True if any root's ContentId is declared by InteractionStateContentRules;
        /// ValidateStructure uses this to warn when no root can be synchronized.
        /// </summary>
        private bool HasDeclaredGlobalContentId()
        {
            if (_contentRoots == null)
            {
                return false;
            }

            for (int i = 0; i < _contentRoots.Length; i++)
            {
                WindowContentRoot current = _contentRoots[i];
                if (current != null && InteractionStateContentRules.IsDeclaredContentId(current.ContentId))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks for roots without an explicitly set ContentId whose id
        /// InteractionStateContentRules still lists as a visible or enabled content id.
        /// </summary>
        private bool HasStateDrivenContentWithoutExplicitId()
        {
            if (_contentRoots == null)
            {
                return false;
            }

            for (int i = 0; i < _contentRoots.Length; i++)
            {
                WindowContentRoot current = _contentRoots[i];
                if (current == null || current.HasExplicitContentId)
                {
                    continue;
                }

                if (InteractionStateContentRules.IsVisibleContentId(current.ContentId) ||
                    InteractionStateContentRules.IsEnabledContentId(current.ContentId))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks for a root whose id InteractionStateContentRules lists as an enabled content id
        /// but that does not register with InteractionCoordinator.
        /// </summary>
        private bool HasEnabledStateContentWithoutCoordinatorRegistration()
        {
            if (_contentRoots == null)
            {
                return false;
            }

            for (int i = 0; i < _contentRoots.Length; i++)
            {
                WindowContentRoot current = _contentRoots[i];
                if (current == null)
                {
                    continue;
                }

                if (InteractionStateContentRules.IsEnabledContentId(current.ContentId) &&
                    !current.RegistersToInteractionCoordinator)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks for a root that registers with InteractionCoordinator although
        /// InteractionStateContentRules does not list its id as a visible content id.
        /// </summary>
        private bool HasCoordinatorRegisteredContentWithoutVisibleRule()
        {
            if (_contentRoots == null)
            {
                return false;
            }

            for (int i = 0; i < _contentRoots.Length; i++)
            {
                WindowContentRoot current = _contentRoots[i];
                if (current == null)
                {
                    continue;
                }

                if (current.RegistersToInteractionCoordinator &&
                    !InteractionStateContentRules.IsVisibleContentId(current.ContentId))
                {
                    return true;
                }
            }

            return false;
        }

        private static void WarnIfEnabledIdsAreOutsideVisibleIds(
            IReadOnlyList<string> visibleContentIds,
            IReadOnlyList<string> enabledContentIds)
        {
            // The check is skipped when either list is null, because an inactive filter places no
            // limit on the other.
            if (visibleContentIds == null || enabledContentIds == null)
            {
                return;
            }

            HashSet<string> visibleIds = new HashSet<string>();
            for (int i = 0; i < visibleContentIds.Count; i++)
            {
                string visibleId = visibleContentIds[i];
                if (string.IsNullOrEmpty(visibleId))
                {
                    continue;
                }

                visibleIds.Add(visibleId);
            }

            for (int i = 0; i < enabledContentIds.Count; i++)
            {
                string enabledId = enabledContentIds[i];
                // Logs once per listed id that is not visible. An id repeated in the enabled list
                // logs once for each time it appears.
                if (string.IsNullOrEmpty(enabledId) || visibleIds.Contains(enabledId))
                {
                    continue;
                }

                Debug.LogWarning($"[PresentationSynchronizer] enabled content は visible content に含まれている必要があります。contentId={enabledId}");
            }
        }
    }
}
