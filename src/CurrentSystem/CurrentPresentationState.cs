/*
 * Stores what the presentation layer is showing: the progress indicator, window visibility, screen
 * fade and staff roll status, the last click feedback source, which image asset occupies each
 * slot, and the ordered backlog of spoken lines. Setters turn null strings into empty ones and
 * keep empty ids out of the slot map, and Clear returns everything to its defaults, including both
 * windows visible.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NovelGame.CurrentSystem
{
    internal sealed class CurrentPresentationState
    {
        /// <summary>
        /// Slot ids compare by ordinal, so ids that differ only in case are separate slots.
        /// </summary>
        private readonly Dictionary<string, string> _imageAssetIdsBySlot = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<BacklogEntry> _backlogEntries = new List<BacklogEntry>();

        public bool IsProgressActive { get; private set; }

        public float ProgressValue { get; private set; }

        public bool IsWindowVisible { get; private set; } = true;

        public bool IsTextWindowVisible { get; private set; } = true;

        public bool IsScreenFadeActive { get; private set; }

        public string LastScreenFadeDirection { get; private set; } = string.Empty;

        public string CurrentStaffRollId { get; private set; } = string.Empty;

        public bool IsStaffRollVisible { get; private set; }

        public string LastClickFeedbackSourceId { get; private set; } = string.Empty;

        public int BacklogCount => _backlogEntries.Count;

        public void SetProgressActive(bool active)
        {
            IsProgressActive = active;
            // Deactivating also zeroes the value, so a later activation starts from 0.
            if (!active)
            {
                ProgressValue = 0f;
            }
        }

        public void SetProgressValue(float progressValue)
        {
            // Mathf.Clamp01 keeps the value within 0 to 1, e.g. 1.4 is stored as 1 and -0.2 as 0.
            ProgressValue = Mathf.Clamp01(progressValue);
        }

        public void SetWindowVisible(bool isVisible)
        {
            IsWindowVisible = isVisible;
        }

        public void SetTextWindowVisible(bool isVisible)
        {
            IsTextWindowVisible = isVisible;
        }

        public void SetScreenFadeState(bool isActive, string direction)
        {
            IsScreenFadeActive = isActive;
            LastScreenFadeDirection = direction ?? string.Empty;
        }

        public void SetStaffRollState(string staffRollId, bool isVisible)
        {
            CurrentStaffRollId = staffRollId ?? string.Empty;
            IsStaffRollVisible = isVisible;
        }

        public void SetLastClickFeedbackSourceId(string sourceId)
        {
            LastClickFeedbackSourceId = sourceId ?? string.Empty;
        }

        public void SetImageState(string slotId, string assetId)
        {
            if (string.IsNullOrEmpty(slotId))
            {
                return;
            }

            // An empty asset id clears the slot instead of being stored, so every stored entry has
            // a non-empty asset id.
            if (string.IsNullOrEmpty(assetId))
            {
                _imageAssetIdsBySlot.Remove(slotId);
                return;
            }

            _imageAssetIdsBySlot[slotId] = assetId;
        }

        public void ClearImageStates()
        {
            _imageAssetIdsBySlot.Clear();
        }

        public bool TryGetImageState(string slotId, out string assetId)
        {
            if (string.IsNullOrEmpty(slotId))
            {
                assetId = string.Empty;
                return false;
            }

            // A missing slot leaves assetId null, as Dictionary.TryGetValue does, whereas an empty
            // slot id yields an empty string.
            return _imageAssetIdsBySlot.TryGetValue(slotId, out assetId);
        }

        public IReadOnlyCollection<string> GetImageSlotIds()
        {
            // Dictionary.Keys is a live view, so callers see later changes to the slots.
            return _imageAssetIdsBySlot.Keys;
        }

        public void AddBacklogEntry(string speakerName, string bodyText)
        {
            // An entry is skipped only when both parts are empty; a line with no speaker name is
            // still kept.
            if (string.IsNullOrEmpty(speakerName) && string.IsNullOrEmpty(bodyText))
            {
                return;
            }

            _backlogEntries.Add(new BacklogEntry(speakerName, bodyText));
        }

        public IReadOnlyList<BacklogEntry> GetBacklogEntries()
        {
            return _backlogEntries;
        }

        public void Clear()
        {
            _imageAssetIdsBySlot.Clear();
            _backlogEntries.Clear();
            IsProgressActive = false;
            ProgressValue = 0f;
            IsWindowVisible = true;
            IsTextWindowVisible = true;
            IsScreenFadeActive = false;
            LastScreenFadeDirection = string.Empty;
            CurrentStaffRollId = string.Empty;
            IsStaffRollVisible = false;
            LastClickFeedbackSourceId = string.Empty;
        }
    }
}
