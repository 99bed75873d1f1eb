/*
 * Singleton that routes navigation, submit, cancel and button commands to registered interactive
 * contents, picking the enabled ones from the game mode held by ModernCurrentSessionStore.
 * Register adds a content to a flat list and to lookup tables by ContentId and by owner,
 * subscribes once to the store's ModeChanged, and syncs to the current mode. ApplyState then sets
 * each content's interaction flag and pushes the rule's content sets to every registered
 * PresentationSynchronizer. Routing first purges destroyed Unity objects and refreshes the mode,
 * then offers the input to enabled contents in rule order, and falls back to rule-driven
 * transitions that end in a SetMode call on the store.
 */
using System.Collections.Generic;
using NovelGame.CommandSystem;
using NovelGame.CurrentSystem;
using NovelGame.DebugSystem;
using NovelGame.WindowSystem;
using UnityEngine;

namespace NovelGame.InputSystem
{
    public sealed class InteractionCoordinator
    {
        /// <summary>
        /// Created lazily by Instance and cleared at play start by
        /// ResetStaticStateOnSubsystemRegistration.
        /// </summary>
        private static InteractionCoordinator _instance;
        /// <summary>
        /// Null until the first ApplyState runs. After PrepareForRouting it always holds a mode,
        /// because RefreshStateFromCurrentSession treats null as different from any mode.
        /// </summary>
        private GameSystemMode? _currentState;
        /// <summary>
        /// Keeps HandleStateModeChanged from being added to ModeChanged more than once; only
        /// UnsubscribeFromCurrentStore clears it.
        /// </summary>
        private bool _isSubscribed;

        /// <summary>
        /// ApplyState walks contents in this registration order. Entries are removed only through
        /// RemoveRegisteredContentAt, so the lookup tables below stay in step with this list.
        /// </summary>
        private readonly List<IInteractiveContent> _registeredContents = new List<IInteractiveContent>();
        /// <summary>
        /// Buckets are keyed by the ContentId captured at registration. Within a bucket, contents
        /// keep registration order, which is their routing order among equal ids. Empty buckets are
        /// removed.
        /// </summary>
        private readonly Dictionary<string, List<IInteractiveContent>> _contentsById = new Dictionary<string, List<IInteractiveContent>>();
        private readonly Dictionary<IInteractiveContent, string> _contentIdsByContent = new Dictionary<IInteractiveContent, string>();
        /// <summary>
        /// Forward and reverse maps for the owner key; only contents that are Components get an
        /// entry.
        /// </summary>
        private readonly Dictionary<IInteractiveContent, RegistrationOwnerKey> _ownerKeysByContent = new Dictionary<IInteractiveContent, RegistrationOwnerKey>();
        private readonly Dictionary<RegistrationOwnerKey, IInteractiveContent> _contentByOwnerKey = new Dictionary<RegistrationOwnerKey, IInteractiveContent>();
        /// <summary>
        /// Reused by BuildEnabledContentsInPriorityOrder so that no list is allocated per input.
        /// The list it returns is overwritten on the next build.
        /// </summary>
        private readonly List<IInteractiveContent> _routingBuffer = new List<IInteractiveContent>(8);
        private readonly HashSet<IInteractiveContent> _routingDedupSet = new HashSet<IInteractiveContent>();
        private readonly List<PresentationSynchronizer> _registeredPresentations = new List<PresentationSynchronizer>();

        public static InteractionCoordinator Instance => _instance ??= new InteractionCoordinator();

        private InteractionCoordinator()
        {
        }

        /// <summary>
        /// Unity calls this at play start, before scenes load. Dropping the instance and its
        /// ModeChanged handler keeps a static left over from an earlier play session, when statics
        /// survive between sessions, from still receiving store events.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticStateOnSubsystemRegistration()
        {
            _instance?.UnsubscribeFromCurrentStore();
            _instance = null;
        }

        public void Register(IInteractiveContent content)
        {
            // Null is ignored, and so is a repeat registration of the same reference.
            if (content == null || _registeredContents.Contains(content))
            {
                return;
            }

            string contentId = GetContentId(content);
            // An empty id only logs a warning and the content is still registered.
            // ContainsContentId rejects empty ids, so ApplyState disables such a content and it
            // never appears in a routing list.
            if (string.IsNullOrEmpty(contentId))
            {
                Debug.LogWarning("ContentId が未設定のため、InteractionCoordinator に登録できません。", content as Object);
            }

            WarnIfDeclaredContentBypassesWindowContentRoot(content, contentId);

            // Rejects a second, different content with the same ContentId under the same owner,
            // which is the nearest WindowContentRoot or else the content's own GameObject.
            // Example: two components that both report "NovelContent" under one window root build
            // equal keys, so the later one is refused and enters no table. Contents that are not
            // Components build no key and skip this check.
            if (TryBuildRegistrationOwnerKey(content, out RegistrationOwnerKey incomingOwnerKey)
                && _contentByOwnerKey.TryGetValue(incomingOwnerKey, out IInteractiveContent alreadyRegisteredContent)
                && !ReferenceEquals(alreadyRegisteredContent, content))
            {
                Debug.LogWarning("同一 Owner / ContentId の IInteractiveContent 登録が競合しています。InteractionCoordinator という共通入口では対象を一意に解決できません。", content as Object);
                return;
            }

            _registeredContents.Add(content);
            RegisterContentLookup(content, contentId);
            ModernDebugTrace.Log("Input", "IInteractiveContent を登録しました。", content as Object);
            // These calls subscribe to the store and sync to its mode, but ApplyState runs only
            // when the store's mode differs from the cached one.
            EnsureSubscribed();
            RefreshStateFromCurrentSession();
        }

        public void Unregister(IInteractiveContent content)
        {
            if (content == null)
            {
                return;
            }

            // Removal by index goes through RemoveRegisteredContentAt, so the lookup tables are
            // cleared together with the list.
            int index = _registeredContents.IndexOf(content);
            if (index >= 0)
            {
                RemoveRegisteredContentAt(index);
            }
        }

        public void Register(PresentationSynchronizer presentationSynchronizer)
        {
            if (presentationSynchronizer == null || _registeredPresentations.Contains(presentationSynchronizer))
            {
                return;
            }

            _registeredPresentations.Add(presentationSynchronizer);
            EnsureSubscribed();
            RefreshStateFromCurrentSession();

            // RefreshStateFromCurrentSession skips ApplyState when the mode is unchanged, so the
            // new synchronizer is given the current content sets directly.
            if (_currentState.HasValue)
            {
                ApplyStateToPresentation(presentationSynchronizer, _currentState.Value);
            }
        }

        public void Unregister(PresentationSynchronizer presentationSynchronizer)
        {
            if (presentationSynchronizer == null)
            {
                return;
            }

            // The store subscription stays in place after the last synchronizer is removed.
            _registeredPresentations.Remove(presentationSynchronizer);
        }

        /// <summary>
        /// Navigation, then submit, then cancel are tried in that order, and the first one handled
        /// ends the call. A call that carries both navigation and submit therefore never reaches
        /// submit if navigation was consumed. Returns true when a content or a transition rule
        /// consumed the input.
        /// </summary>
        public bool RouteInput(Vector2 navigationInput, bool submitPressed, bool cancelPressed)
        {
            ModernDebugTrace.Log("Input", "通常入力の受け渡しを開始します。");

            PrepareForRouting();

            List<IInteractiveContent> enabledContents = BuildEnabledContentsInPriorityOrder(GetCurrentState());
            // With no enabled content, as in any mode that maps to the empty Wait rule, the call
            // returns false before CommandResolver or any transition rule is consulted.
            if (enabledContents.Count == 0)
            {
                return false;
            }

            if (navigationInput != Vector2.zero)
            {
                // CommandResolver is told about the event before any content sees it, and its
                // result does not affect routing.
                CommandResolver.Instance.Resolve(InputEvent.FromRawInput("NavigationInput", $"{nameof(InteractionCoordinator)}.{nameof(RouteInput)}", InputEventSource.InputSystem));
                for (int i = 0; i < enabledContents.Count; i++)
                {
                    // Contents are asked in priority order, and the first one that returns true
                    // consumes the input.
                    if (enabledContents[i].TryHandleNavigation(navigationInput))
                    {
                        return true;
                    }
                }

                // Transition rules are tried only after every enabled content has declined.
                if (TryResolveRuleDrivenTransition(new InteractionEventSelector(InteractionEventKind.NavigationInput)))
                {
                    return true;
                }
            }

            if (submitPressed)
            {
                CommandResolver.Instance.Resolve(InputEvent.FromRawInput("SubmitInput", $"{nameof(InteractionCoordinator)}.{nameof(RouteInput)}", InputEventSource.InputSystem));
                for (int i = 0; i < enabledContents.Count; i++)
                {
                    if (enabledContents[i].TryHandleSubmit())
                    {
                        return true;
                    }
                }

                if (TryResolveRuleDrivenTransition(new InteractionEventSelector(InteractionEventKind.SubmitInput)))
                {
                    return true;
                }
            }

            if (cancelPressed)
            {
                CommandResolver.Instance.Resolve(InputEvent.FromRawInput("CancelInput", $"{nameof(InteractionCoordinator)}.{nameof(RouteInput)}", InputEventSource.InputSystem));
                for (int i = 0; i < enabledContents.Count; i++)
                {
                    if (enabledContents[i].TryHandleCancel())
                    {
                        return true;
                    }
                }

                if (TryResolveRuleDrivenTransition(new InteractionEventSelector(InteractionEventKind.CancelInput)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Unlike RouteInput, this notifies the resolver and still tries transition rules even when
        /// no content is enabled.
        /// </summary>
        public bool RouteCommand(InteractionCommand command)
        {
            ModernDebugTrace.Log("Input", "ボタン由来コマンドの受け渡しを開始します。");

            PrepareForRouting();

            CommandResolver.Instance.Resolve(InputEvent.FromInteractionCommand(command, $"{nameof(InteractionCoordinator)}.{nameof(RouteCommand)}", InputEventSource.Button));

            List<IInteractiveContent> enabledContents = BuildEnabledContentsInPriorityOrder(GetCurrentState());
            for (int i = 0; i < enabledContents.Count; i++)
            {
                if (enabledContents[i].TryHandleCommand(command))
                {
                    return true;
                }
            }

            return TryResolveRuleDrivenTransition(InteractionEventSelector.ForCommand(command));
        }

        public void RequestTransition(TransitionRequest request)
        {
            if (!request.IsValid)
            {
                return;
            }

            // Skips a request for the mode already cached. _currentState is not changed here; it
            // follows only when the store raises ModeChanged and HandleStateModeChanged runs.
            if (_currentState.HasValue && _currentState.Value == request.NextState)
            {
                return;
            }

            ModernDebugTrace.Log("Input", $"遷移要求を現行系統へ渡します。NextState={request.NextState}");
            ModernCurrentSessionStore.Instance.SetMode(request.NextState);
        }

        private void EnsureSubscribed()
        {
            if (_isSubscribed)
            {
                return;
            }

            ModernCurrentSessionStore.Instance.ModeChanged += HandleStateModeChanged;
            _isSubscribed = true;
        }

        private void UnsubscribeFromCurrentStore()
        {
            if (!_isSubscribed)
            {
                return;
            }

            ModernCurrentSessionStore.Instance.ModeChanged -= HandleStateModeChanged;
            _isSubscribed = false;
        }

        private void HandleStateModeChanged(GameSystemMode stateMode)
        {
            ApplyState(stateMode);
        }

        /// <summary>
        /// Compares the store's mode with the cache. A null cache counts as different, so the first
        /// call always applies the mode.
        /// </summary>
        private void RefreshStateFromCurrentSession()
        {
            GameSystemMode currentMode = ModernCurrentSessionStore.Instance.CurrentMode;
            if (_currentState != currentMode)
            {
                ApplyState(currentMode);
            }
        }

        private void ApplyState(GameSystemMode stateMode)
        {
            // Purging first keeps SetInteractionEnabled from being called on destroyed Unity
            // objects.
            PurgeDestroyedReferences();
            _currentState = stateMode;
            ModernDebugTrace.Log("Input", $"現在状態を反映します。StateMode={stateMode}");

            InteractionStateContentRule rule = InteractionStateContentRules.GetRule(stateMode);
            for (int i = 0; i < _registeredContents.Count; i++)
            {
                IInteractiveContent content = _registeredContents[i];
                // A content is enabled exactly when its ContentId appears in the rule's enabled
                // list. This reads the live ContentId, not the id stored in the lookup tables.
                content.SetInteractionEnabled(InteractionStateContentRules.ContainsContentId(rule.EnabledContentIds, content.ContentId));
            }

            for (int i = 0; i < _registeredPresentations.Count; i++)
            {
                PresentationSynchronizer presentationSynchronizer = _registeredPresentations[i];
                if (presentationSynchronizer != null)
                {
                    ApplyStateToPresentation(presentationSynchronizer, stateMode);
                }
            }
        }

        /// <summary>
        /// Builds the routing order from the ids in the order the rule lists them, and within each
        /// id from the bucket's registration order. In Novel, for example, every DisplayMenuContent
        /// comes before every NovelContent.
        /// </summary>
        private List<IInteractiveContent> BuildEnabledContentsInPriorityOrder(GameSystemMode currentState)
        {
            _routingBuffer.Clear();
            _routingDedupSet.Clear();

            IReadOnlyList<string> enabledContentIds = InteractionStateContentRules.GetEnabledContentIds(currentState);
            for (int i = 0; i < enabledContentIds.Count; i++)
            {
                string contentId = enabledContentIds[i];
                if (!_contentsById.TryGetValue(contentId, out List<IInteractiveContent> contentsForId))
                {
                    continue;
                }

                for (int j = 0; j < contentsForId.Count; j++)
                {
                    IInteractiveContent content = contentsForId[j];
                    // Destroyed objects can still sit in buckets between purges, so they are
                    // filtered again here.
                    if (content == null || IsDestroyedContent(content))
                    {
                        continue;
                    }

                    // Drops a content that was already added, which matters when an id is listed
                    // twice in the enabled list.
                    if (!_routingDedupSet.Add(content))
                    {
                        continue;
                    }

                    _routingBuffer.Add(content);
                }
            }

            // This is the shared buffer, so callers must finish with it before the next build.
            return _routingBuffer;
        }

        private void ApplyStateToPresentation(PresentationSynchronizer presentationSynchronizer, GameSystemMode stateMode)
        {
            InteractionStateContentRule rule = InteractionStateContentRules.GetRule(stateMode);
            presentationSynchronizer.ApplyStateContentSets(rule.VisibleContentIds, rule.EnabledContentIds);
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift entries not yet visited.
        /// </summary>
        private void PurgeDestroyedReferences()
        {
            for (int i = _registeredContents.Count - 1; i >= 0; i--)
            {
                if (IsDestroyedContent(_registeredContents[i]))
                {
                    RemoveRegisteredContentAt(i);
                }
            }

            for (int i = _registeredPresentations.Count - 1; i >= 0; i--)
            {
                if (_registeredPresentations[i] == null)
                {
                    _registeredPresentations.RemoveAt(i);
                }
            }
        }

        private static bool IsDestroyedContent(IInteractiveContent content)
        {
            if (content == null)
            {
                return true;
            }

            // A destroyed Unity object is not a C# null but compares equal to null through
            // UnityEngine.Object's equality operator, so the cast is needed to detect it.
            return content is Object unityObject && unityObject == null;
        }

        /// <summary>
        /// The order matters. Subscription comes first, then the purge so that ApplyState and
        /// routing see only live contents, then the mode sync that ensures _currentState has a
        /// value.
        /// </summary>
        private void PrepareForRouting()
        {
            EnsureSubscribed();
            PurgeDestroyedReferences();
            RefreshStateFromCurrentSession();
        }

        /// <summary>
        /// Returns the enum's default only if no mode was ever applied, which PrepareForRouting
        /// rules out on the routing paths.
        /// </summary>
        private GameSystemMode GetCurrentState()
        {
            return _currentState.GetValueOrDefault();
        }

        /// <summary>
        /// Uses indexer assignment, so entries for the same content are overwritten rather than
        /// throwing. Register's Contains check keeps a content from arriving twice.
        /// </summary>
        private void RegisterContentLookup(IInteractiveContent content, string contentId)
        {
            _contentIdsByContent[content] = contentId;

            if (!_contentsById.TryGetValue(contentId, out List<IInteractiveContent> contentsForId))
            {
                contentsForId = new List<IInteractiveContent>();
                _contentsById.Add(contentId, contentsForId);
            }

            // The check runs before the add, so the incoming content is compared only against
            // earlier entries.
            WarnIfContentIdRegistrationMayConflict(content, contentId, contentsForId);
            contentsForId.Add(content);

            if (TryBuildRegistrationOwnerKey(content, out RegistrationOwnerKey ownerKey))
            {
                _ownerKeysByContent[content] = ownerKey;
                _contentByOwnerKey[ownerKey] = content;
            }
        }

        private void RemoveRegisteredContentAt(int index)
        {
            IInteractiveContent content = _registeredContents[index];
            _registeredContents.RemoveAt(index);
            RemoveContentLookup(content);
        }

        /// <summary>
        /// A content that never reached the tables is ignored.
        /// </summary>
        private void RemoveContentLookup(IInteractiveContent content)
        {
            if (!_contentIdsByContent.TryGetValue(content, out string contentId))
            {
                return;
            }

            _contentIdsByContent.Remove(content);

            if (_contentsById.TryGetValue(contentId, out List<IInteractiveContent> contentsForId))
            {
                contentsForId.Remove(content);
                // Removing empty buckets keeps _contentsById holding only ids that have at least
                // one content.
                if (contentsForId.Count == 0)
                {
                    _contentsById.Remove(contentId);
                }
            }

            if (_ownerKeysByContent.TryGetValue(content, out RegistrationOwnerKey ownerKey))
            {
                _ownerKeysByContent.Remove(content);
                _contentByOwnerKey.Remove(ownerKey);
            }
        }

        /// <summary>
        /// Normalizes null to an empty string, so every content has a usable dictionary key.
        /// </summary>
        private static string GetContentId(IInteractiveContent content)
        {
            string contentId = content.ContentId;
            if (!string.IsNullOrEmpty(contentId))
            {
                return contentId;
            }

            return string.Empty;
        }

        /// <summary>
        /// sourceContentId is passed through to InteractionTransitionRules; callers in this class
        /// leave it null.
        /// </summary>
        private bool TryResolveRuleDrivenTransition(InteractionEventSelector eventSelector, string sourceContentId = null)
        {
            if (!InteractionTransitionRules.TryResolve(GetCurrentState(), eventSelector, sourceContentId, out TransitionRequest request))
            {
                return false;
            }

            RequestTransition(request);
            return true;
        }

        /// <summary>
        /// The owner is the nearest WindowContentRoot on the component's GameObject or its
        /// ancestors, inactive ones included, or else the component's own GameObject. The key pairs
        /// that owner's instance ID with the ContentId.
        /// </summary>
        private static bool TryBuildRegistrationOwnerKey(IInteractiveContent content, out RegistrationOwnerKey ownerKey)
        {
            ownerKey = default;

            Component component = content as Component;
            if (component == null)
            {
                return false;
            }

            WindowContentRoot ownerRoot = component.GetComponentInParent<WindowContentRoot>(true);
            int ownerInstanceId = ownerRoot != null
                ? ownerRoot.gameObject.GetInstanceID()
                : component.gameObject.GetInstanceID();

            ownerKey = new RegistrationOwnerKey(GetContentId(content), ownerInstanceId);
            return true;
        }

        /// <summary>
        /// Formats a Component as "TypeName(GameObjectName)" and any other content by its type name
        /// only.
        /// </summary>
        private static string DescribeContent(IInteractiveContent content)
        {
            Component component = content as Component;
            if (component == null)
            {
                return content.GetType().Name;
            }

            return $"{component.GetType().Name}({component.gameObject.name})";
        }

        /// <summary>
        /// Logs at most one warning, for the first earlier content in the bucket whose owner
        /// differs. The incoming content is still registered, and both then share routing in bucket
        /// order.
        /// </summary>
        private void WarnIfContentIdRegistrationMayConflict(IInteractiveContent incomingContent, string contentId, List<IInteractiveContent> existingBucket)
        {
            if (existingBucket == null || existingBucket.Count == 0 || string.IsNullOrEmpty(contentId))
            {
                return;
            }

            for (int i = 0; i < existingBucket.Count; i++)
            {
                IInteractiveContent existingContent = existingBucket[i];
                if (existingContent == null || ReferenceEquals(existingContent, incomingContent))
                {
                    continue;
                }

                if (BelongsToSameRegistrationOwner(existingContent, incomingContent))
                {
                    continue;
                }

                Debug.LogWarning("同一 ContentId に別 Owner の IInteractiveContent が登録されています。現行状態へ反映する入口で競合する可能性があります。", incomingContent as Object);
                return;
            }
        }

        /// <summary>
        /// Compares owner instance IDs only, and returns false whenever either side is not a
        /// Component.
        /// </summary>
        private bool BelongsToSameRegistrationOwner(IInteractiveContent left, IInteractiveContent right)
        {
            if (!TryBuildRegistrationOwnerKey(left, out RegistrationOwnerKey leftOwnerKey) ||
                !TryBuildRegistrationOwnerKey(right, out RegistrationOwnerKey rightOwnerKey))
            {
                return false;
            }

            return leftOwnerKey.OwnerInstanceId == rightOwnerKey.OwnerInstanceId;
        }

        /// <summary>
        /// Warns when a Component whose ContentId is named by some rule has no WindowContentRoot on
        /// itself or on any ancestor, inactive ones included. Undeclared ids and contents that are
        /// not Components are not checked.
        /// </summary>
        private static void WarnIfDeclaredContentBypassesWindowContentRoot(IInteractiveContent content, string contentId)
        {
            if (string.IsNullOrEmpty(contentId) || !InteractionStateContentRules.IsDeclaredContentId(contentId))
            {
                return;
            }

            Component component = content as Component;
            if (component == null)
            {
                return;
            }

            if (component.GetComponent<WindowContentRoot>() != null)
            {
                return;
            }

            if (component.GetComponentInParent<WindowContentRoot>(true) != null)
            {
                return;
            }

            Debug.LogWarning("既知 ContentId を持っているのに WindowContentRoot 配下にいないため、親側の責務 ownership が曖昧になりやすい状態です。", component);
        }

        /// <summary>
        /// Serves as a dictionary key through default struct equality, which compares both fields.
        /// </summary>
        private readonly struct RegistrationOwnerKey
        {
            public RegistrationOwnerKey(string contentId, int ownerInstanceId)
            {
                ContentId = contentId ?? string.Empty;
                OwnerInstanceId = ownerInstanceId;
            }

            public string ContentId { get; }
            public int OwnerInstanceId { get; }
        }
    }
}
