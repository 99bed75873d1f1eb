/*
 * Tracks which background music id is current, whether it is paused, and which sound effect ids
 * are active. CurrentAudioFacade is the public surface and forwards every call to the
 * CurrentAudioState given to its internal constructor, so facades built on the same state see the
 * same values. Only the state offers Clear, which resets all three to empty and unpaused.
 */
using System.Collections.Generic;

namespace NovelGame.CurrentSystem
{
    public sealed class CurrentAudioFacade
    {
        private readonly CurrentAudioState _state;

        internal CurrentAudioFacade(CurrentAudioState state)
        {
            _state = state;
        }

        public string CurrentBgmId => _state.CurrentBgmId;
        public bool IsBgmPaused => _state.IsBgmPaused;

        public void SetCurrentBgm(string bgmId)
        {
            _state.SetCurrentBgm(bgmId);
        }

        public void SetBgmPaused(bool paused)
        {
            _state.SetBgmPaused(paused);
        }

        public void AddActiveSe(string seId)
        {
            _state.AddActiveSe(seId);
        }

        public void RemoveActiveSe(string seId)
        {
            _state.RemoveActiveSe(seId);
        }

        public IReadOnlyList<string> GetActiveSeIds()
        {
            return _state.GetActiveSeIds();
        }
    }

    internal sealed class CurrentAudioState
    {
        /// <summary>
        /// Keeps insertion order and holds no duplicate or empty ids, because AddActiveSe filters
        /// out both.
        /// </summary>
        private readonly List<string> _activeSeIds = new();

        public string CurrentBgmId { get; private set; } = string.Empty;
        public bool IsBgmPaused { get; private set; }

        public void SetCurrentBgm(string bgmId)
        {
            // A null id is stored as empty, so CurrentBgmId never returns null.
            CurrentBgmId = bgmId ?? string.Empty;
        }

        public void SetBgmPaused(bool paused)
        {
            IsBgmPaused = paused;
        }

        public void AddActiveSe(string seId)
        {
            // Adding "se_a" twice leaves one entry, and null or empty ids are dropped without
            // error. The string comparison is case-sensitive, so "SE_A" would be a separate entry.
            if (string.IsNullOrEmpty(seId) || _activeSeIds.Contains(seId))
            {
                return;
            }

            _activeSeIds.Add(seId);
        }

        public void RemoveActiveSe(string seId)
        {
            if (string.IsNullOrEmpty(seId))
            {
                return;
            }

            // Removes the matching entry if it is present; an id that is not in the list changes
            // nothing.
            _activeSeIds.Remove(seId);
        }

        public IReadOnlyList<string> GetActiveSeIds()
        {
            // Returns the list itself, not a copy, so a held reference shows later adds and
            // removes.
            return _activeSeIds;
        }

        public void Clear()
        {
            _activeSeIds.Clear();
            CurrentBgmId = string.Empty;
            IsBgmPaused = false;
        }
    }
}
