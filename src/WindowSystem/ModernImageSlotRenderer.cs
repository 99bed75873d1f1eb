/*
 * Mirrors image presentation state onto UI Images every LateUpdate. While a
 * ModernSceneImageCatalog is found in the scene (the search includes inactive objects), it creates
 * one runtime Image per slot under the catalog-resolved root. It then applies sprite, position,
 * scale, alpha and visibility from PresentationRequestEmitter's image state, and cached views for
 * slots missing from that state are hidden. Without a catalog, it falls back to Inspector
 * ImageSlotBindings, which read asset ids from ModernCurrentSessionStore and pick sprites from
 * their own arrays. Runtime views are cached by slot id, case-insensitively, and are hidden rather
 * than destroyed here.
 */
using System;
using System.Collections.Generic;
using NovelGame.CommandSystem;
using NovelGame.CurrentSystem;
using NovelGame.DebugSystem;
using NovelGame.PresentationSystem;
using UnityEngine;
using UnityEngine.UI;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// PresentationRequestEmitter が作る Image 系の状態を実際の UI に反映します。
    /// Scene 上の ModernSceneImageCatalog を正本にし、slot ごとに runtime view を生成します。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Modern/GameSystem/Modern Image Slot Renderer")]
    public sealed class ModernImageSlotRenderer : MonoBehaviour
    {
        /// <summary>
        /// Fallback binding used only without a catalog. It ties one slot id to an existing Image
        /// and a sprite list that is searched by sprite name.
        /// </summary>
        [Serializable]
        private sealed class ImageSlotBinding
        {
            [SerializeField] private string _slotId;
            [SerializeField] private Image _targetImage;
            [SerializeField] private Sprite[] _sprites = Array.Empty<Sprite>();

            /// <summary>
            /// The last asset id applied or attempted for this slot. It is used to skip reassigning
            /// the same sprite and is cleared when the slot has no asset.
            /// </summary>
            private string _lastAssetId = string.Empty;

            public void Apply(ModernCurrentSessionStore store)
            {
                if (store == null || _targetImage == null || string.IsNullOrWhiteSpace(_slotId))
                {
                    return;
                }

                // A missing or blank asset id hides the image and clears the cache, so the same
                // asset is fully reapplied when it returns.
                if (!store.TryGetImageState(_slotId, out string assetId) || string.IsNullOrWhiteSpace(assetId))
                {
                    SetVisible(false);
                    _lastAssetId = string.Empty;
                    return;
                }

                // Skips work only when the asset id matches by ordinal (case-sensitive) comparison
                // and the image still shows an enabled sprite. If the image was disabled or lost
                // its sprite, the sprite is looked up and applied again.
                if (string.Equals(_lastAssetId, assetId, StringComparison.Ordinal) && _targetImage.sprite != null && _targetImage.enabled)
                {
                    return;
                }

                if (!TryFindSprite(assetId, out Sprite sprite))
                {
                    ModernDebugTrace.Warning("UI", $"legacy binding sprite was not found. slot={_slotId}, asset={assetId}", _targetImage);
                    SetVisible(false);
                    _lastAssetId = assetId;
                    return;
                }

                _targetImage.sprite = sprite;
                _targetImage.preserveAspect = true;
                SetVisible(true);
                _lastAssetId = assetId;
                ModernDebugTrace.Log("UI", $"legacy binding sprite applied. slot={_slotId}, asset={assetId}", _targetImage);
            }

            private bool TryFindSprite(string assetId, out Sprite sprite)
            {
                sprite = null;
                if (_sprites == null)
                {
                    return false;
                }

                for (int i = 0; i < _sprites.Length; i++)
                {
                    Sprite candidate = _sprites[i];
                    // Matches sprite names case-insensitively, unlike the ordinal cache check
                    // above. Null entries are skipped, and the first match wins.
                    if (candidate == null || !string.Equals(candidate.name, assetId, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    sprite = candidate;
                    return true;
                }

                return false;
            }

            private void SetVisible(bool visible)
            {
                // Writes enabled only when it differs from the requested state.
                if (_targetImage != null && _targetImage.enabled != visible)
                {
                    _targetImage.enabled = visible;
                }
            }
        }

        [SerializeField] private ImageSlotBinding[] _slots = Array.Empty<ImageSlotBinding>();

        private ModernSceneImageCatalog _sceneImageCatalog;
        /// <summary>
        /// Case-insensitive keys make "Background" and "background" share one view, in line with
        /// desiredSlotIds and ShouldStretchToRoot.
        /// </summary>
        private readonly Dictionary<string, RuntimeImageView> _runtimeViews = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One-shot flags, so the catalog-found and fallback messages are logged at most once per
        /// component instance.
        /// </summary>
        private bool _hasLoggedSceneCatalogFound;
        private bool _hasLoggedFallbackBindingMode;

        private void LateUpdate()
        {
            // The scene search repeats every frame until a catalog is found. Unity's overloaded
            // null check also makes a destroyed catalog count as missing, which starts the search
            // again.
            if (_sceneImageCatalog == null)
            {
                _sceneImageCatalog = FindAnyObjectByType<ModernSceneImageCatalog>(FindObjectsInactive.Include);
                if (_sceneImageCatalog != null && !_hasLoggedSceneCatalogFound)
                {
                    ModernDebugTrace.Log("UI", "scene image catalog was discovered.", this);
                    _hasLoggedSceneCatalogFound = true;
                }
            }

            if (_sceneImageCatalog != null)
            {
                ApplyPresentationState();
                // In catalog mode the Inspector bindings are skipped entirely, so the two modes
                // never run in the same frame.
                return;
            }

            if (_slots == null)
            {
                return;
            }

            if (!_hasLoggedFallbackBindingMode)
            {
                ModernDebugTrace.Warning("UI", "scene image catalog is missing, so fallback Inspector bindings will be used.", this);
                _hasLoggedFallbackBindingMode = true;
            }

            for (int i = 0; i < _slots.Length; i++)
            {
                _slots[i].Apply(ModernCurrentSessionStore.Instance);
            }
        }

        private void ApplyPresentationState()
        {
            // Collects this frame's slot ids so that cached views missing from the state can be
            // hidden afterwards.
            var desiredSlotIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ImagePresentationState imageState = PresentationRequestEmitter.Instance.CreateImageState();
            ModernDebugTrace.Log("UI", $"presentation image state will be applied. entryCount={imageState.Entries.Count}", this);

            foreach (ImagePresentationEntry entry in imageState.Entries)
            {
                // The slot id is added before the entry is validated. An entry whose root cannot
                // be resolved therefore counts as desired, and any cached view for that slot is
                // left exactly as it was.
                desiredSlotIds.Add(entry.SlotId);
                ApplyRuntimeEntry(entry);
            }

            foreach (KeyValuePair<string, RuntimeImageView> pair in _runtimeViews)
            {
                if (desiredSlotIds.Contains(pair.Key))
                {
                    continue;
                }

                // Only hidden, so the view object and its last sprite stay cached for reuse when
                // the slot reappears.
                pair.Value.SetVisible(false);
            }
        }

        private void ApplyRuntimeEntry(ImagePresentationEntry entry)
        {
            if (string.IsNullOrWhiteSpace(entry.SlotId))
            {
                ModernDebugTrace.Warning("UI", "image entry was ignored because slotId is empty.", this);
                return;
            }

            // The root is resolved before the visibility check, so even a hidden entry creates a
            // view once its root exists.
            if (!_sceneImageCatalog.TryResolveRoot(entry.SlotId, out RectTransform root))
            {
                ModernDebugTrace.Warning("UI", "slot root was not found in scene catalog. slot=" + entry.SlotId, this);
                return;
            }

            RuntimeImageView view = GetOrCreateRuntimeView(entry.SlotId, root);
            // Hidden entries and blank asset ids only disable the view and leave its sprite and
            // transform untouched.
            if (!entry.IsVisible || string.IsNullOrWhiteSpace(entry.AssetId))
            {
                ModernDebugTrace.Log("UI", "slot will be hidden. slot=" + entry.SlotId + ", asset=" + entry.AssetId, this);
                view.SetVisible(false);
                return;
            }

            if (!_sceneImageCatalog.TryResolveSprite(entry.SlotId, entry.AssetId, out Sprite sprite))
            {
                ModernDebugTrace.Warning("UI", "sprite was not found. slot=" + entry.SlotId + ", asset=" + entry.AssetId, this);
                view.SetVisible(false);
                return;
            }

            ModernDebugTrace.Log(
                "UI",
                $"apply sprite. slot={entry.SlotId}, asset={entry.AssetId}, pos={entry.LocalPosition}, scale={entry.LocalScale}, alpha={entry.Alpha}",
                this);

            // entry.IsVisible is always true at this point, because the false case returned above.
            view.Apply(entry.SlotId, sprite, entry.LocalPosition, entry.LocalScale, entry.Alpha, entry.IsVisible);
        }

        private RuntimeImageView GetOrCreateRuntimeView(string slotId, RectTransform root)
        {
            // A cached view is reused while both of its components still exist. If the catalog now
            // resolves a different root, the view is reparented with worldPositionStays false,
            // which keeps its local values relative to the new root.
            if (_runtimeViews.TryGetValue(slotId, out RuntimeImageView existing) && existing.IsValid)
            {
                if (existing.Root != root)
                {
                    existing.Root = root;
                    existing.RectTransform.SetParent(root, false);
                }

                return existing;
            }

            // The new object starts with centered anchors and pivot and zero size until ApplySize
            // runs. raycastTarget is off, so the image does not intercept pointer events. The view
            // is stored under slotId and replaces any entry whose components were destroyed.
            var go = new GameObject("ModernImage_" + slotId, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            RectTransform rectTransform = go.GetComponent<RectTransform>();
            rectTransform.SetParent(root, false);
            rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.sizeDelta = Vector2.zero;

            Image image = go.GetComponent<Image>();
            image.raycastTarget = false;
            image.preserveAspect = true;

            var view = new RuntimeImageView(root, rectTransform, image);
            _runtimeViews[slotId] = view;
            ModernDebugTrace.Log("UI", "runtime image view was created. slot=" + slotId + ", root=" + root.name, go);
            return view;
        }

        private sealed class RuntimeImageView
        {
            public RuntimeImageView(RectTransform root, RectTransform rectTransform, Image image)
            {
                Root = root;
                RectTransform = rectTransform;
                Image = image;
            }

            public RectTransform Root { get; set; }
            public RectTransform RectTransform { get; }
            public Image Image { get; }
            /// <summary>
            /// Uses Unity's null semantics, so this becomes false once either component is
            /// destroyed, and GetOrCreateRuntimeView then builds a replacement.
            /// </summary>
            public bool IsValid => RectTransform != null && Image != null;

            public void Apply(string slotId, Sprite sprite, Vector3 localPosition, Vector3 localScale, float alpha, bool isVisible)
            {
                if (!IsValid)
                {
                    return;
                }

                if (Image.sprite != sprite)
                {
                    Image.sprite = sprite;
                }

                RectTransform.localPosition = localPosition;
                // A zero scale is treated as unset and becomes one, so (0,0,0) becomes (1,1,1); a
                // partly zero scale such as (0,1,1) is kept as given.
                RectTransform.localScale = localScale == Vector3.zero ? Vector3.one : localScale;
                ApplySize(slotId, sprite);

                Color color = Image.color;
                // Only alpha changes, clamped into 0..1: 1.5 becomes 1 and -0.2 becomes 0. The
                // existing RGB values are kept.
                color.a = Mathf.Clamp01(alpha);
                Image.color = color;
                SetVisible(isVisible);
                ModernDebugTrace.Log("UI", $"runtime image view updated. slot={slotId}, sprite={sprite.name}, visible={isVisible}", Image);
            }

            private void ApplySize(string slotId, Sprite sprite)
            {
                if (!IsValid || sprite == null)
                {
                    return;
                }

                // Full-screen slots stretch to fill the root with zero offsets. Setting
                // anchoredPosition to zero overwrites the x and y that Apply just set from the
                // entry's position.
                if (ShouldStretchToRoot(slotId) && Root != null)
                {
                    RectTransform.anchorMin = Vector2.zero;
                    RectTransform.anchorMax = Vector2.one;
                    RectTransform.pivot = new Vector2(0.5f, 0.5f);
                    RectTransform.anchoredPosition = Vector2.zero;
                    RectTransform.sizeDelta = Vector2.zero;
                    return;
                }

                RectTransform.anchorMin = new Vector2(0.5f, 0.5f);
                RectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                RectTransform.pivot = new Vector2(0.5f, 0.5f);
                // All other slots use the sprite's pixel rect size, so a 512x1024 sprite gets
                // sizeDelta (512, 1024) before localScale is applied.
                RectTransform.sizeDelta = sprite.rect.size;
            }

            private static bool ShouldStretchToRoot(string slotId)
            {
                // A fixed set of four slot ids, compared case-insensitively, that stretch to their
                // root.
                return string.Equals(slotId, "background", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(slotId, "backevent", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(slotId, "screenfade", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(slotId, "colorfilter", StringComparison.OrdinalIgnoreCase);
            }

            public void SetVisible(bool visible)
            {
                if (!IsValid)
                {
                    return;
                }

                // Writes and logs only when visibility actually changes, so repeated hide calls
                // from the per-frame sweep do not log.
                if (Image.enabled != visible)
                {
                    Image.enabled = visible;
                    ModernDebugTrace.Log("UI", $"runtime image view visibility changed. image={Image.name}, visible={visible}", Image);
                }
            }
        }
    }
}
