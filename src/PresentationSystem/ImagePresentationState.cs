/*
 * Holds the current image state for each slot and turns it into snapshots.
 * ImagePresentationService keeps one ImagePresentationEntry per slot id. Apply replaces that
 * entry, while ApplyVariant and Move read the existing entry, change one field and send it back
 * through Apply. CreateState copies the entries into an ImagePresentationState sorted by slot id,
 * and its ApplyTo pushes only visible slots and their asset ids into the presentation facade.
 */
using System;
using System.Collections.Generic;
using NovelGame.CurrentSystem;
using UnityEngine;

namespace NovelGame.PresentationSystem
{
    /// <summary>
    /// Stored, immutable form of one slot's image. Null strings become empty and alpha is clamped
    /// to 0..1, so 1.4 becomes 1.
    /// </summary>
    public readonly struct ImagePresentationEntry
    {
        public ImagePresentationEntry(
            string slotId,
            string assetId,
            string variantId,
            Vector3 localPosition,
            Vector3 localScale,
            float alpha,
            bool isVisible)
        {
            SlotId = slotId ?? string.Empty;
            AssetId = assetId ?? string.Empty;
            VariantId = variantId ?? string.Empty;
            LocalPosition = localPosition;
            LocalScale = localScale;
            Alpha = Mathf.Clamp01(alpha);
            IsVisible = isVisible;
        }

        public string SlotId { get; }
        public string AssetId { get; }
        public string VariantId { get; }
        public Vector3 LocalPosition { get; }
        public Vector3 LocalScale { get; }
        public float Alpha { get; }
        public bool IsVisible { get; }
    }

    public readonly struct ImagePresentationRequest
    {
        public ImagePresentationRequest(
            string slotId,
            string assetId,
            string variantId,
            Vector3 localPosition,
            Vector3 localScale,
            float alpha,
            bool isVisible)
        {
            SlotId = slotId ?? string.Empty;
            AssetId = assetId ?? string.Empty;
            VariantId = variantId ?? string.Empty;
            LocalPosition = localPosition;
            // A zero scale vector is replaced by (1,1,1), so a request never stores an image
            // shrunk to nothing; a scale like (0,0,1) is kept as given.
            LocalScale = localScale == Vector3.zero ? Vector3.one : localScale;
            Alpha = Mathf.Clamp01(alpha);
            IsVisible = isVisible;
        }

        public string SlotId { get; }
        public string AssetId { get; }
        public string VariantId { get; }
        public Vector3 LocalPosition { get; }
        public Vector3 LocalScale { get; }
        public float Alpha { get; }
        public bool IsVisible { get; }

        public string GetSummary()
        {
            return $"slot={SlotId}, asset={AssetId}, variant={VariantId}, alpha={Alpha}, visible={IsVisible}";
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }

    public sealed class ImagePresentationService
    {
        /// <summary>
        /// Keys are compared case-sensitively, so "Event" and "event" are separate entries.
        /// </summary>
        private readonly Dictionary<string, ImagePresentationEntry> _entries = new Dictionary<string, ImagePresentationEntry>(StringComparer.Ordinal);

        public void Apply(ImagePresentationRequest request)
        {
            // A request with a blank slot is logged and dropped.
            if (string.IsNullOrWhiteSpace(request.SlotId))
            {
                NovelGame.DebugSystem.ModernDebugTrace.Warning("Presentation", "image apply を拒否しました。slotId が空です。");
                return;
            }

            float alpha = Mathf.Clamp01(request.Alpha);
            NovelGame.DebugSystem.ModernDebugTrace.Log("Presentation", $"image state を更新します。slot={request.SlotId}, asset={request.AssetId}, variant={request.VariantId}, position={request.LocalPosition}, scale={request.LocalScale}, alpha={alpha}, visible={request.IsVisible}");
            // The whole entry is replaced, and no field from an earlier entry for this slot
            // survives.
            _entries[request.SlotId] = new ImagePresentationEntry(
                request.SlotId,
                request.AssetId,
                request.VariantId,
                request.LocalPosition,
                request.LocalScale,
                alpha,
                request.IsVisible);
        }

        /// <summary>
        /// Removing a slot that is not present does nothing beyond the log line.
        /// </summary>
        public void Remove(string slotId)
        {
            if (string.IsNullOrWhiteSpace(slotId))
            {
                return;
            }

            NovelGame.DebugSystem.ModernDebugTrace.Log("Presentation", $"image state を削除します。slot={slotId}");
            _entries.Remove(slotId);
        }

        public bool TryGetEntry(string slotId, out ImagePresentationEntry entry)
        {
            // A blank id reports not found without reaching the dictionary, which would throw on
            // null.
            if (string.IsNullOrWhiteSpace(slotId))
            {
                entry = default;
                return false;
            }

            return _entries.TryGetValue(slotId, out entry);
        }

        /// <summary>
        /// Copies the stored entry and changes only the variant id. A slot that was never applied,
        /// or was removed, is logged and skipped.
        /// </summary>
        public void ApplyVariant(string slotId, string variantId)
        {
            if (!TryGetEntry(slotId, out ImagePresentationEntry entry))
            {
                NovelGame.DebugSystem.ModernDebugTrace.Warning("Presentation", $"variant 適用を拒否しました。slot が見つかりません。slot={slotId}, variant={variantId}");
                return;
            }

            NovelGame.DebugSystem.ModernDebugTrace.Log("Presentation", $"variant を適用します。slot={slotId}, variant={variantId}");
            Apply(new ImagePresentationRequest(
                entry.SlotId,
                entry.AssetId,
                variantId,
                entry.LocalPosition,
                entry.LocalScale,
                entry.Alpha,
                entry.IsVisible));
        }

        /// <summary>
        /// Same pattern as ApplyVariant, but only the position is replaced.
        /// </summary>
        public void Move(string slotId, Vector3 localPosition)
        {
            if (!TryGetEntry(slotId, out ImagePresentationEntry entry))
            {
                NovelGame.DebugSystem.ModernDebugTrace.Warning("Presentation", $"move を拒否しました。slot が見つかりません。slot={slotId}, position={localPosition}");
                return;
            }

            NovelGame.DebugSystem.ModernDebugTrace.Log("Presentation", $"image の位置を更新します。slot={slotId}, position={localPosition}");
            Apply(new ImagePresentationRequest(
                entry.SlotId,
                entry.AssetId,
                entry.VariantId,
                localPosition,
                entry.LocalScale,
                entry.Alpha,
                entry.IsVisible));
        }

        public void Clear()
        {
            NovelGame.DebugSystem.ModernDebugTrace.Log("Presentation", $"image state を全消去します。count={_entries.Count}");
            _entries.Clear();
        }

        /// <summary>
        /// Entries are copied into a new list, so later Apply or Remove calls leave an existing
        /// snapshot unchanged. Ordinal sorting gives a stable order, such as "background" before
        /// "chara" before "event".
        /// </summary>
        public ImagePresentationState CreateState()
        {
            var list = new List<ImagePresentationEntry>(_entries.Values);
            list.Sort((left, right) => string.Compare(left.SlotId, right.SlotId, StringComparison.Ordinal));
            return new ImagePresentationState(list);
        }
    }

    public readonly struct ImagePresentationState : IProjectablePresentationState
    {
        public ImagePresentationState(IReadOnlyList<ImagePresentationEntry> entries)
        {
            Entries = entries;
        }

        public IReadOnlyList<ImagePresentationEntry> Entries { get; }

        public void ApplyTo(CurrentNarrativeFacade narrative, CurrentPresentationFacade presentation)
        {
            // Clearing first makes the projection a full replacement, so a slot removed from the
            // service also disappears from the facade.
            presentation.ClearImageStates();

            // A default-constructed state has null Entries and projects as no images.
            if (Entries == null)
            {
                return;
            }

            for (int index = 0; index < Entries.Count; index++)
            {
                ImagePresentationEntry entry = Entries[index];
                // Hidden entries are left out, and only the slot and asset reach the facade;
                // position, scale, alpha and variant stay in the entry.
                if (!entry.IsVisible)
                {
                    continue;
                }

                presentation.SetImageState(entry.SlotId, entry.AssetId);
            }
        }
    }
}
