/*
 * Gives public callers access to the internal presentation state, forwarding every read and write
 * unchanged to CurrentPresentationState, which does the clamping, null handling and collection
 * upkeep. The constructor is internal, so instances are built within this assembly.
 */
using System.Collections.Generic;

namespace NovelGame.CurrentSystem
{
    public sealed class CurrentPresentationFacade
    {
        private readonly CurrentPresentationState _state;

        /// <summary>
        /// The state reference is stored without a null check; every member uses it.
        /// </summary>
        internal CurrentPresentationFacade(CurrentPresentationState state)
        {
            _state = state;
        }

        public bool IsProgressActive => _state.IsProgressActive;

        public float ProgressValue => _state.ProgressValue;

        public bool IsWindowVisible => _state.IsWindowVisible;

        public bool IsTextWindowVisible => _state.IsTextWindowVisible;

        public bool IsScreenFadeActive => _state.IsScreenFadeActive;

        public string LastScreenFadeDirection => _state.LastScreenFadeDirection;

        public string CurrentStaffRollId => _state.CurrentStaffRollId;

        public bool IsStaffRollVisible => _state.IsStaffRollVisible;

        public string LastClickFeedbackSourceId => _state.LastClickFeedbackSourceId;

        public void SetProgressActive(bool active)
        {
            _state.SetProgressActive(active);
        }

        public void SetProgressValue(float progressValue)
        {
            _state.SetProgressValue(progressValue);
        }

        public void SetWindowVisible(bool isVisible)
        {
            _state.SetWindowVisible(isVisible);
        }

        public void SetTextWindowVisible(bool isVisible)
        {
            _state.SetTextWindowVisible(isVisible);
        }

        /// <summary>
        /// The direction is recorded as given, with null stored as empty, alongside the active
        /// flag.
        /// </summary>
        public void SetScreenFadeState(bool isActive, string direction)
        {
            _state.SetScreenFadeState(isActive, direction);
        }

        public void SetStaffRollState(string staffRollId, bool isVisible)
        {
            _state.SetStaffRollState(staffRollId, isVisible);
        }

        public void SetLastClickFeedbackSourceId(string sourceId)
        {
            _state.SetLastClickFeedbackSourceId(sourceId);
        }

        /// <summary>
        /// An empty slot id is ignored and an empty asset id removes the slot, as handled in the
        /// state class.
        /// </summary>
        public void SetImageState(string slotId, string assetId)
        {
            _state.SetImageState(slotId, assetId);
        }

        public void ClearImageStates()
        {
            _state.ClearImageStates();
        }

        public bool TryGetImageState(string slotId, out string assetId)
        {
            return _state.TryGetImageState(slotId, out assetId);
        }

        /// <summary>
        /// Returns the state's key collection itself, so it changes as image slots are set, removed
        /// or cleared.
        /// </summary>
        public IReadOnlyCollection<string> GetImageSlotIds()
        {
            return _state.GetImageSlotIds();
        }

        public void AddBacklogEntry(string speakerName, string bodyText)
        {
            _state.AddBacklogEntry(speakerName, bodyText);
        }

        /// <summary>
        /// Returns the state's backlog list directly rather than a copy, so entries added later
        /// appear in it.
        /// </summary>
        public IReadOnlyList<BacklogEntry> GetBacklogEntries()
        {
            return _state.GetBacklogEntries();
        }
    }
}
