/*
 * Looks up the scene objects and sprites used for image display. A slot id maps through a fixed
 * switch to one of several root GameObjects, and an asset id maps to a Sprite through two
 * case-insensitive dictionaries built from inspector lists, one for the "chara" slot and one for
 * all other slots. Non-character lookups also fall back to two built-in sprites. GetViewPrefab
 * uses the same "chara" test to choose which prefab a caller should spawn under the resolved root.
 */
using System;
using System.Collections.Generic;
using NovelGame.DebugSystem;
using UnityEngine;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// Modern シーンで使う slot と sprite の参照辞書です。
    ///
    /// 責務:
    /// - slotId から root RectTransform を解決する
    /// - assetId から sprite を解決する
    /// - 汎用画像用 prefab を返す
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Modern/GameSystem/Scene Image Catalog")]
    public sealed class ModernSceneImageCatalog : MonoBehaviour
    {
        private const string NoImageSpriteAlias = "noimage";

        [SerializeField] private Sprite _background1;
        [SerializeField] private Sprite _angryMark;

        /// <summary>
        /// Serializable pair edited in the inspector; entries with a blank name or no image are
        /// ignored when the lookups are built.
        /// </summary>
        [Serializable]
        public sealed class NameSprite
        {
            public string name;
            public Sprite image;
        }

        [SerializeField] private GameObject _backgroundObject;
        [SerializeField] private GameObject _backEventObject;
        [SerializeField] private GameObject _charaObject;
        [SerializeField] private GameObject _eventObject;
        [SerializeField] private GameObject _frontEventObject;
        [SerializeField] private GameObject _screenFadeObject;

        [SerializeField] private GameObject _imagePrefab_chara;
        [SerializeField] private GameObject _imagePrefab_events;
        [SerializeField]
        private List<NameSprite> eventsImages = new List<NameSprite>();

        [SerializeField]
        private List<NameSprite> _characterSprites = new List<NameSprite>();
        /// <summary>
        /// Both dictionaries use OrdinalIgnoreCase, so "Hero" and "hero" are the same asset id.
        /// </summary>
        private readonly Dictionary<string, Sprite> _eventSpriteById = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Sprite> _characterSpriteById = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        [SerializeField] private GameObject _colorFilterObject;


        /// <summary>
        /// Builds both lookups once at startup; EnsureLookups covers calls that arrive when a
        /// dictionary is still empty.
        /// </summary>
        private void Awake()
        {
            RebuildLookups();
            ModernDebugTrace.Log("UI", "Text", this);
        }

        /// <summary>
        /// slotId から画面 root を解決します。
        /// </summary>
        public bool TryResolveRoot(string slotId, out RectTransform root)
        {
            root = null;

            GameObject rootObject = ResolveRootObject(slotId);

            if (rootObject == null)
            {
                ModernDebugTrace.Warning(
                    "UI",
                    "root object was not resolved. slot=" +
                    slotId,
                    this);

                return false;
            }

            // The cast gives null when the root is not a UI object with a RectTransform, and then
            // false is returned without a warning.
            root = rootObject.transform as RectTransform;
            if (root != null)
            {
                ModernDebugTrace.Log(
                    "UI",
                    "root resolved. slot=" +
                    slotId +
                    ", root=" +
                    root.name,
                    root);
            }
            return root != null;
        }

        /// <summary>
        /// assetId から sprite を解決します。
        /// event slot は eventsImages、chara slot は _characterSprites から検索します。
        /// event 側で見つからない場合は組み込み sprite を確認します。
        /// </summary>
        public bool TryResolveSprite(string slotId, string assetId, out Sprite sprite)
        {
            sprite = null;
            if (string.IsNullOrWhiteSpace(assetId))
            {
                ModernDebugTrace.Warning("UI", "sprite resolve skipped because assetId is empty. slot=" + slotId, this);
                return false;
            }

            EnsureLookups();
            // Character ids are looked up only in _characterSpriteById; a miss here returns false
            // without trying the event list or the built-in sprites.
            if (IsCharacterSlot(slotId))
            {
                bool found = _characterSpriteById.TryGetValue(assetId, out sprite) && sprite != null;
                if (found)
                {
                    ModernDebugTrace.Log("UI", "character sprite resolved. slot=" + slotId + ", asset=" + assetId, sprite);
                    return found;
                }

                ModernDebugTrace.Warning("UI", "character sprite was not found. slot=" + slotId + ", asset=" + assetId, this);
                return found;
            }

            // Entries with null images are never added, so a hit here yields a non-null sprite.
            if (_eventSpriteById.TryGetValue(assetId, out sprite))
            {
                ModernDebugTrace.Log("UI", "event sprite resolved. slot=" + slotId + ", asset=" + assetId, sprite);
                return sprite != null;
            }

            // Built-in sprites are checked only after the event lookup misses, so an event entry
            // with the same name takes precedence.
            if (string.Equals(assetId, "background1", StringComparison.OrdinalIgnoreCase) && _background1 != null)
            {
                sprite = _background1;
                ModernDebugTrace.Log("UI", "built-in background sprite resolved. slot=" + slotId + ", asset=" + assetId, sprite);
                return true;
            }

            if (string.Equals(assetId, "angryMark", StringComparison.OrdinalIgnoreCase) && _angryMark != null)
            {
                sprite = _angryMark;
                ModernDebugTrace.Log("UI", "built-in mark sprite resolved. slot=" + slotId + ", asset=" + assetId, sprite);
                return true;
            }

            ModernDebugTrace.Warning("UI", "sprite was not found in catalog. slot=" + slotId + ", asset=" + assetId, this);
            return false;
        }

        /// <summary>
        /// 汎用画像用の prefab を返します。
        /// slot が chara の場合は立ち絵 prefab、それ以外は event prefab を返します。
        /// </summary>
        public GameObject GetViewPrefab(string slotId)
        {
            // Any slot other than "chara", including null or an unknown id, gets the event prefab.
            if (!IsCharacterSlot(slotId))
                return _imagePrefab_events;

            return _imagePrefab_chara;
        }

        private void EnsureLookups()
        {
            // Rebuilds a dictionary only when it is empty and its source list has entries. If
            // every entry in a list is skipped as invalid, that dictionary stays empty and is
            // rebuilt on each call.
            if (_eventSpriteById.Count == 0 && (eventsImages?.Count ?? 0) > 0)
                RebuildEventLookup();
            if (_characterSpriteById.Count == 0 && (_characterSprites?.Count ?? 0) > 0)
                RebuildCharacterLookup();
        }

        private void RebuildLookups()
        {
            RebuildEventLookup();
            RebuildCharacterLookup();
            ModernDebugTrace.Log("UI", "image lookups rebuilt. eventSprites=" + _eventSpriteById.Count + ", characterSprites=" + _characterSpriteById.Count, this);
        }

        private void RebuildEventLookup()
        {
            _eventSpriteById.Clear();
            AddEntriesToLookup(eventsImages, _eventSpriteById);
        }

        private void RebuildCharacterLookup()
        {
            _characterSpriteById.Clear();
            AddEntriesToLookup(_characterSprites, _characterSpriteById);
        }

        private static void AddEntriesToLookup(List<NameSprite> source, Dictionary<string, Sprite> destination)
        {
            if (source == null)
                return;

            for (int i = 0; i < source.Count; i++)
            {
                NameSprite entry = source[i];
                if (entry == null || string.IsNullOrWhiteSpace(entry.name))
                    continue;

                if (entry.image == null)
                    continue;

                // When a name appears twice, ignoring case, the first entry in list order wins and
                // later ones are ignored.
                if (!destination.ContainsKey(entry.name))
                    destination.Add(entry.name, entry.image);
            }
        }

        private GameObject ResolveRootObject(string slotId)
        {
            if (string.IsNullOrWhiteSpace(slotId))
                return null;

            // Trims and lowercases the id, so " Chara " resolves to the chara root.
            // IsCharacterSlot does not trim, so padded ids are not treated as the character slot
            // there.
            switch (slotId.Trim().ToLowerInvariant())
            {
                case "background":
                    return _backgroundObject;
                case "backevent":
                    return _backEventObject;
                case "chara":
                    return _charaObject;
                case "event":
                    return _eventObject;
                case "frontevent":
                    return _frontEventObject;
                case "colorfilter":
                    return _colorFilterObject;
                case "screenfade":
                    return _screenFadeObject;

                default:
                    return null;
            }
        }

        private static bool IsCharacterSlot(string slotId)
        {
            return string.Equals(slotId, "chara", StringComparison.OrdinalIgnoreCase);
        }
    }
}
