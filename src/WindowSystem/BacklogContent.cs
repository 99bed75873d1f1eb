/*
 * Keeps a scrollable copy of the backlog that mirrors ModernCurrentSessionStore. Every LateUpdate,
 * SyncFromCurrentStore compares the store's list with the local one and rebuilds the local list
 * when they differ. Navigation input moves ScrollIndex within the entries, and back and cancel
 * both ask the store to restore the previous mode. Submit and commands are never consumed, and
 * navigation and back are refused while interaction is disabled.
 */
using System.Collections.Generic;
using NovelGame.CurrentSystem;
using NovelGame.DebugSystem;
using NovelGame.InputSystem;
using UnityEngine;

namespace NovelGame.WindowSystem
{
    [DisallowMultipleComponent]
    [AddComponentMenu("WindowSystem/V1/GameSystem/Backlog Content")]
    public sealed class BacklogContent : MonoBehaviour, IInteractiveContent, IBackHandler
    {
        [SerializeField]
        private string _contentId = "LogContent";

        private readonly List<BacklogEntry> _entries = new List<BacklogEntry>();
        private bool _isEnabled = true;
        /// <summary>
        /// Starts at -1 so the first sync never matches: even an empty store (count 0) differs from
        /// -1 and triggers the initial copy.
        /// </summary>
        private int _lastSyncedCount = -1;

        public string ContentId => _contentId;
        public int ScrollIndex { get; private set; }
        public IReadOnlyList<BacklogEntry> Entries => _entries;

        private void LateUpdate()
        {
            // Polled every frame, but a sync only rebuilds the list when the count or an entry's
            // speaker or body text differs.
            SyncFromCurrentStore();
        }

        public void AddEntry(BacklogEntry entry)
        {
            _entries.Add(entry);
            // Jumps the view to the newest entry at the last index. An entry added here stays only
            // until a sync finds that the store's list differs, and then the store's list replaces
            // the local one wholesale.
            ScrollIndex = _entries.Count > 0 ? _entries.Count - 1 : 0;
            _lastSyncedCount = _entries.Count;
            ModernDebugTrace.Log("UI", $"backlog entry added. count={_entries.Count}, speaker={entry.SpeakerName}", this);
        }

        public void Clear()
        {
            _entries.Clear();
            ScrollIndex = 0;
            _lastSyncedCount = 0;
            ModernDebugTrace.Log("UI", "backlog content was cleared.", this);
        }

        public void SetInteractionEnabled(bool enabled)
        {
            _isEnabled = enabled;
            ModernDebugTrace.Log("UI", $"backlog interaction changed. enabled={enabled}, entryCount={_entries.Count}", this);
        }

        public bool TryHandleNavigation(Vector2 navigationInput)
        {
            if (!_isEnabled || _entries.Count == 0)
            {
                ModernDebugTrace.Warning("UI", $"backlog navigation ignored. enabled={_isEnabled}, entryCount={_entries.Count}", this);
                return false;
            }

            // Positive y moves toward index 0 and negative y toward the end, and both clamp at the
            // bounds but still report handled. With 5 entries at index 0, up stays at 0 and
            // returns true, and a y of exactly zero returns false.
            if (navigationInput.y > 0f)
            {
                ScrollIndex = Mathf.Max(0, ScrollIndex - 1);
                ModernDebugTrace.Log("UI", $"backlog scrolled up. index={ScrollIndex}", this);
                return true;
            }

            if (navigationInput.y < 0f)
            {
                ScrollIndex = Mathf.Min(_entries.Count - 1, ScrollIndex + 1);
                ModernDebugTrace.Log("UI", $"backlog scrolled down. index={ScrollIndex}", this);
                return true;
            }

            return false;
        }

        public bool TryHandleSubmit()
        {
            return false;
        }

        public bool TryHandleCancel()
        {
            return TryHandleBack();
        }

        public bool TryHandleCommand(InteractionCommand command)
        {
            return false;
        }

        public bool TryHandleBack()
        {
            if (!_isEnabled)
            {
                ModernDebugTrace.Warning("UI", "backlog back action ignored because content is disabled.", this);
                return false;
            }

            ModernCurrentSessionStore.Instance.RestorePreviousMode();
            ModernDebugTrace.Log("UI", "backlog requested mode restore.", this);
            return true;
        }

        private void SyncFromCurrentStore()
        {
            var sourceEntries = ModernCurrentSessionStore.Instance.GetBacklogEntries();
            // The count is checked against the last sync first, then EntriesMatch compares speaker
            // and body text at each index. Other fields of an entry are not compared, so a change
            // only there does not cause a rebuild.
            if (sourceEntries.Count == _lastSyncedCount && EntriesMatch(sourceEntries))
            {
                return;
            }

            _entries.Clear();
            for (int index = 0; index < sourceEntries.Count; index++)
            {
                _entries.Add(sourceEntries[index]);
            }

            _lastSyncedCount = _entries.Count;
            // Keeps the scroll position where possible: with ScrollIndex 7 and a store that
            // shrinks to 3 entries it clamps to 2, and an empty list resets it to 0.
            ScrollIndex = _entries.Count > 0 ? Mathf.Clamp(ScrollIndex, 0, _entries.Count - 1) : 0;
            ModernDebugTrace.Log("UI", $"backlog synced from ModernCurrentSessionStore. count={_entries.Count}, scrollIndex={ScrollIndex}", this);
        }

        private bool EntriesMatch(IReadOnlyList<BacklogEntry> sourceEntries)
        {
            if (sourceEntries.Count != _entries.Count)
            {
                return false;
            }

            for (int index = 0; index < sourceEntries.Count; index++)
            {
                BacklogEntry source = sourceEntries[index];
                BacklogEntry local = _entries[index];
                if (source.SpeakerName != local.SpeakerName || source.BodyText != local.BodyText)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
