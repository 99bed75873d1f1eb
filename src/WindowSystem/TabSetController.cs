/*
 * Switches which content set is shown for a tab group. Each serialized binding maps a TabIndex to
 * a list of ContentIds. Selecting a tab hands that binding's ContentIds to the
 * PresentationSynchronizer and raises OnTabChanged with the new index. SelectTab reads only a
 * dictionary keyed by TabIndex, which is rebuilt from the serialized array on enable and on
 * validate, so array edits take effect after the next rebuild. On enable, the first non-null
 * binding can be selected automatically. ValidateStructure only logs warnings: for a missing
 * synchronizer, for empty or duplicate ids, for content shared across tabs, and for ids the
 * synchronizer does not know.
 */
using System;
using System.Collections.Generic;
using NovelGame.DebugSystem;
using UnityEngine;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// 中央 tab を切り替えるコントローラーです。
    /// </summary>
    [AddComponentMenu("WindowSystem/V1/Tab Set Controller")]
    public class TabSetController : MonoBehaviour
    {
        /// <summary>
        /// Receives the ContentIds of the selected tab. When it is null, selecting a tab still
        /// updates the index and fires the event, but no content is shown or hidden.
        /// </summary>
        [SerializeField]
        private PresentationSynchronizer _presentationSynchronizer;

        /// <summary>
        /// Entries may be null and TabIndex values may repeat. Both are tolerated at runtime and
        /// reported by ValidateStructure.
        /// </summary>
        [SerializeField]
        private TabBinding[] _tabBindings;

        [Tooltip("window を開いた直後に、最初の tab を自動選択するなら ON にします。")]
        [SerializeField]
        private bool _selectFirstTabOnEnable = true;

        /// <summary>
        /// -1 means no tab is selected. It holds this value before any selection and after
        /// Initialize finds no usable binding.
        /// </summary>
        private int _currentTabIndex = -1;

        /// <summary>
        /// TabIndex lookup built from _tabBindings. When two bindings share a TabIndex, the earlier
        /// array entry wins.
        /// </summary>
        private readonly Dictionary<int, TabBinding> _bindingByIndex = new Dictionary<int, TabBinding>();

        public int CurrentTabIndex => _currentTabIndex;

        public int TabCount => _tabBindings?.Length ?? 0;

        public IReadOnlyList<TabBinding> TabBindings => _tabBindings;

        public bool SelectFirstTabOnEnable => _selectFirstTabOnEnable;

        /// <summary>
        /// Raised after every successful SelectTab and when Initialize falls back to -1. It is not
        /// raised when SelectTab rejects an unknown index.
        /// </summary>
        public event Action<int> OnTabChanged;

        private void OnEnable()
        {
            // The lookup must be rebuilt before Initialize runs, because SelectTab finds bindings
            // only through the dictionary.
            RebuildBindingLookup();
            ModernDebugTrace.Log(
                "Window.TabSet",
                $"tab set を有効化しました。object={gameObject.name}, bindingCount={TabCount}, autoSelect={_selectFirstTabOnEnable}",
                null);

            if (_selectFirstTabOnEnable)
            {
                Initialize();
            }
        }

        /// <summary>
        /// Runs in the editor when serialized values change, so the synchronizer reference is
        /// filled and the lookup matches the edited array.
        /// </summary>
        private void OnValidate()
        {
            AutoAssignPresentationSynchronizerIfNeeded();
            RebuildBindingLookup();
        }

        /// <summary>
        /// 中央 content 同期コンポーネントを親階層から自動補完します。
        /// </summary>
        [ContextMenu("WindowSystem/Auto Assign Presentation Synchronizer")]
        public void AutoAssignPresentationSynchronizerIfNeeded()
        {
            if (_presentationSynchronizer != null)
            {
                return;
            }

            // Searches this object and its ancestors, including inactive ones. A reference already
            // set in the Inspector is never replaced.
            _presentationSynchronizer = GetComponentInParent<PresentationSynchronizer>(true);
        }

        /// <summary>
        /// TabSetController の最低限の前提を警告付きで検査します。
        /// </summary>
        [ContextMenu("WindowSystem/Validate Tab Set")]
        public void ValidateStructure()
        {
            AutoAssignPresentationSynchronizerIfNeeded();

            if (_presentationSynchronizer == null)
            {
                Debug.LogWarning(
                    $"[TabSetController] PresentationSynchronizer が未設定です。tab で content を切り替えるなら設定してください。object={gameObject.name}",
                    this);
            }

            if (_tabBindings == null || _tabBindings.Length == 0)
            {
                Debug.LogWarning(
                    $"[TabSetController] TabBinding がありません。tab を持つ window なら 1 件以上設定してください。object={gameObject.name}",
                    this);
                // Returns early because the remaining checks iterate _tabBindings and cannot work
                // on a null or empty array.
                return;
            }

            ListTabIndexWarnings();
            WarnWhenContentIsSharedAcrossTabs();
            // Runs last because it makes the synchronizer collect its content roots before any id
            // is looked up.
            ValidateContentIdTargets();
        }

        /// <summary>
        /// 最初の有効な tab を選択状態へ入れます。
        /// </summary>
        public void Initialize()
        {
            // Uses the first non-null array entry, not the smallest TabIndex. For bindings stored
            // as TabIndex 2 then 0, tab 2 is selected.
            TabBinding firstBinding = FindFirstValidBinding();
            if (firstBinding == null)
            {
                _currentTabIndex = -1;
                // Clears the synchronizer so no content from an earlier selection stays visible.
                _presentationSynchronizer?.ClearTabSelection();
                ModernDebugTrace.Warning(
                    "Window.TabSet",
                    "有効な tab binding が無いため初期化を中断しました。object=" + gameObject.name,
                    null);
                // Listeners still receive -1, so they can show the no-tab state.
                OnTabChanged?.Invoke(_currentTabIndex);
                return;
            }

            ModernDebugTrace.Log(
                "Window.TabSet",
                $"最初の tab を初期化します。object={gameObject.name}, tabIndex={firstBinding.TabIndex}",
                null);
            SelectTab(firstBinding.TabIndex);
        }

        /// <summary>
        /// 指定した TabIndex へ切り替えます。
        /// </summary>
        /// <param name="tabIndex">見たい tab の TabIndex</param>
        public void SelectTab(int tabIndex)
        {
            // An unknown index leaves the current selection and the shown content unchanged.
            TabBinding binding = FindBinding(tabIndex);
            if (binding == null)
            {
                Debug.LogWarning($"[TabSetController] TabBinding が見つかりません。tabIndex={tabIndex}, object={gameObject.name}");
                return;
            }

            // The index is stored before content is applied and the event is raised, so handlers
            // read the new value from CurrentTabIndex.
            _currentTabIndex = tabIndex;
            ModernDebugTrace.Log("Window.TabSet", "Text", null);
            _presentationSynchronizer?.ApplyTabSelection(binding.ContentIds);
            OnTabChanged?.Invoke(_currentTabIndex);
        }

        public bool HasBindingForTabIndex(int tabIndex)
        {
            // Reflects the last rebuilt lookup, not the serialized array directly.
            return _bindingByIndex.ContainsKey(tabIndex);
        }

        private void ListTabIndexWarnings()
        {
            for (int i = 0; i < _tabBindings.Length; i++)
            {
                TabBinding binding = _tabBindings[i];
                if (binding == null)
                {
                    Debug.LogWarning($"[TabSetController] null の TabBinding があります。index={i}", this);
                    continue;
                }

                if (binding.ContentIds == null || binding.ContentIds.Length == 0)
                {
                    Debug.LogWarning($"[TabSetController] ContentId が空の TabBinding があります。tabIndex={binding.TabIndex}", this);
                }

                // A new set is made for each binding, so this loop reports duplicates only within
                // one tab. Sharing across tabs is checked in WarnWhenContentIsSharedAcrossTabs.
                HashSet<string> localContentIds = new HashSet<string>();
                for (int contentIndex = 0; binding.ContentIds != null && contentIndex < binding.ContentIds.Length; contentIndex++)
                {
                    string contentId = binding.ContentIds[contentIndex];
                    if (string.IsNullOrEmpty(contentId))
                    {
                        Debug.LogWarning(
                            $"[TabSetController] 空の ContentId があります。tabIndex={binding.TabIndex}, index={contentIndex}",
                            this);
                        continue;
                    }

                    if (!localContentIds.Add(contentId))
                    {
                        Debug.LogWarning(
                            $"[TabSetController] 同じ tab 内で ContentId が重複しています。tabIndex={binding.TabIndex}, contentId={contentId}",
                            this);
                    }
                }

                // Compares only with earlier entries. A TabIndex used three times therefore gives
                // two warnings, one for the second entry and one for the third.
                for (int j = 0; j < i; j++)
                {
                    TabBinding otherBinding = _tabBindings[j];
                    if (otherBinding != null && otherBinding.TabIndex == binding.TabIndex)
                    {
                        Debug.LogWarning($"[TabSetController] TabIndex が重複しています。tabIndex={binding.TabIndex}", this);
                        break;
                    }
                }
            }
        }

        private void ValidateContentIdTargets()
        {
            if (_presentationSynchronizer == null)
            {
                return;
            }

            // Roots are collected once here, before ContainsContentId is queried for every id in
            // the loop below.
            _presentationSynchronizer.CollectContentRoots();

            for (int i = 0; i < _tabBindings.Length; i++)
            {
                TabBinding binding = _tabBindings[i];
                if (binding == null || binding.ContentIds == null)
                {
                    continue;
                }

                for (int contentIndex = 0; contentIndex < binding.ContentIds.Length; contentIndex++)
                {
                    string contentId = binding.ContentIds[contentIndex];
                    if (string.IsNullOrEmpty(contentId))
                    {
                        continue;
                    }

                    if (!_presentationSynchronizer.ContainsContentId(contentId))
                    {
                        Debug.LogWarning(
                            $"[TabSetController] TabBinding が未知の ContentId を参照しています。tabIndex={binding.TabIndex}, contentId={contentId}",
                            this);
                    }
                }
            }
        }

        private void WarnWhenContentIsSharedAcrossTabs()
        {
            // Maps each ContentId to the TabIndex of the first binding that used it.
            Dictionary<string, int> ownerTabIndices = new Dictionary<string, int>();

            for (int i = 0; i < _tabBindings.Length; i++)
            {
                TabBinding binding = _tabBindings[i];
                if (binding == null || binding.ContentIds == null)
                {
                    continue;
                }

                for (int contentIndex = 0; contentIndex < binding.ContentIds.Length; contentIndex++)
                {
                    string contentId = binding.ContentIds[contentIndex];
                    if (string.IsNullOrEmpty(contentId))
                    {
                        continue;
                    }

                    // A repeat under the same TabIndex is not reported here. Example: id A listed
                    // under tab 0 and then tab 1 warns with firstTabIndex=0 and currentTabIndex=1.
                    if (!ownerTabIndices.TryAdd(contentId, binding.TabIndex))
                    {
                        int firstTabIndex = ownerTabIndices[contentId];
                        if (firstTabIndex != binding.TabIndex)
                        {
                            Debug.LogWarning(
                                $"[TabSetController] 同じ ContentId が複数 tab から参照されています。contentId={contentId}, firstTabIndex={firstTabIndex}, currentTabIndex={binding.TabIndex}",
                                this);
                        }
                    }
                }
            }
        }

        private TabBinding FindBinding(int tabIndex)
        {
            // The out value stays null when the key is absent, and callers treat null as not
            // found.
            _bindingByIndex.TryGetValue(tabIndex, out TabBinding binding);
            return binding;
        }

        private TabBinding FindFirstValidBinding()
        {
            if (_tabBindings == null)
            {
                return null;
            }

            for (int i = 0; i < _tabBindings.Length; i++)
            {
                if (_tabBindings[i] != null)
                {
                    return _tabBindings[i];
                }
            }

            return null;
        }

        private void RebuildBindingLookup()
        {
            // Cleared first so bindings removed from the array can no longer be selected.
            _bindingByIndex.Clear();
            if (_tabBindings == null)
            {
                return;
            }

            for (int i = 0; i < _tabBindings.Length; i++)
            {
                TabBinding binding = _tabBindings[i];
                if (binding == null)
                {
                    continue;
                }

                // Keeps the first binding for a repeated TabIndex instead of letting Add throw on
                // the duplicate key.
                if (!_bindingByIndex.ContainsKey(binding.TabIndex))
                {
                    _bindingByIndex.Add(binding.TabIndex, binding);
                }
            }

            ModernDebugTrace.Log(
                "Window.TabSet",
                $"tab binding lookup を再構築しました。object={gameObject.name}, count={_bindingByIndex.Count}",
                null);
        }
    }
}
