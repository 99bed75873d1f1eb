/*
 * Manages the images of a script-driven novel scene. It builds a case-insensitive name-to-sprite
 * table from an inspector list, a generated resource catalog and the sprite database, and it maps
 * fixed layer names to parent objects. PutImage creates or updates a displayed item under a layer,
 * sorts that layer's children by layer order and records the entry in the current session store.
 * The remove, move, icon and colour commands find items through the presentation state, and
 * speaker-based colouring turns the speakers white and every other character gray. SaveData copies
 * live positions, scales and visibility back into the store, and LoadData replays the saved
 * entries through PutImage.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using System.Collections;
using System.Text;

namespace NovelGame
{
    public class ImageManager : MonoBehaviour
    {
        /// <summary>
        /// Registered in Awake only if no sprite already uses this key. The sprite comes from
        /// _background1.
        /// </summary>
        private const string ScreenFadeSpriteAlias = "fade";
        private const string NoImageSpriteAlias = "noimage";

        [System.Serializable]
        public class NameSprite
        {
            public string name;
            public Sprite image;

            public NameSprite(string spriteName, Sprite image)
            {
                name = spriteName;
                this.image = image;
            }
        }

        [System.Serializable]
        public class IconInfo
        {
            public IconType Name;
            public List<Sprite> IconSprites;
            public string SEName;
            public IconInfo(IconType name, List<Sprite> iconSprites, string seName)
            {
                Name = name;
                IconSprites = iconSprites;
                SEName = seName;
            }
        }

        /// <summary>
        /// These four references are overwritten by EnsureLegacyReferences from the scene's
        /// GameManager, or set to null when no GameManager exists, so the inspector values count
        /// only until the first such call.
        /// </summary>
        [SerializeField] CharacterInfo _characterInfo;
        [SerializeField] GameUpdateManager _gameUpdateManager;
        [SerializeField] UserScriptManager _userScriptManager;
        [SerializeField] ImageAction _imageAction;
        [SerializeField] Sprite _background1;
        [SerializeField] Sprite _angryMark;
        [SerializeField] GameObject _backgroundObject;
        [SerializeField] GameObject _backEventObject;
        [SerializeField] GameObject _charaObject;
        [SerializeField] GameObject _eventObject;
        [SerializeField] GameObject _frontEventObject;
        [SerializeField] GameObject _screenFadeObject;
        [SerializeField] GameObject _imagePrefab_chara;
        [SerializeField] GameObject _imagePrefab_events;
        [SerializeField] GameObject _colorFilterObject;
        /// <summary>
        /// Scratch field. It is set to the chara or events prefab just before each instantiation,
        /// and PutCharacterIcon passes it on to ShowMark.
        /// </summary>
        GameObject _imagePrefab;
        [SerializeField] List<NameSprite> eventsImages;
        [SerializeField] List<IconInfo> iconList;
        [SerializeField] string SEEXCLAIM;
        [SerializeField] string SEQUESTION;

        /// <summary>
        /// Keys ignore case, so "Hero" and "hero" are the same key. A second Add of the same key
        /// throws ArgumentException, which is why later sources check ContainsKey first.
        /// </summary>
        Dictionary<string, Sprite> _textToSprite;
        /// <summary>
        /// Unlike the sprite table, this map compares keys with case, so a layer name must match
        /// one of the seven keys exactly after trimming.
        /// </summary>
        Dictionary<string, GameObject> _textToParentObject;
        /// <summary>
        /// Holds one tuple per displayed item: (image name, DisplayedImageItem, layer order, parent
        /// layer name). Sorting, lookups, removal and saving all read it.
        /// </summary>
        LegacyImagePresentationState _presentationState;

        void Awake()
        {
            // The order of these calls sets precedence. Inspector events are added
            // unconditionally, catalog entries only fill keys not yet present, and the fade alias
            // is added last only if still missing, so an inspector sprite named "fade" replaces
            // the fallback.
            _presentationState = new LegacyImagePresentationState();
            _textToSprite = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
            AddEventsSprites(eventsImages);
            AddPutImageBackgroundSprites();
            RegisterSpriteAliasIfMissing(ScreenFadeSpriteAlias, _background1, "screenfadeout fallback");
            // Layer keys used by ImageInfo.parentObjectName and by the layer effect commands. A
            // null inspector slot is stored as null, and the effect methods reject it.
            _textToParentObject = new Dictionary<string, GameObject>();
            _textToParentObject.Add("background", _backgroundObject);
            _textToParentObject.Add("backevent", _backEventObject);
            _textToParentObject.Add("chara", _charaObject);
            _textToParentObject.Add("event", _eventObject);
            _textToParentObject.Add("colorfilter", _colorFilterObject);
            _textToParentObject.Add("frontevent", _frontEventObject);
            _textToParentObject.Add("screenfade", _screenFadeObject);
        }
        /// <summary>
        /// Plain Add, so two inspector entries whose names differ only by case make Awake throw.
        /// </summary>
        void AddEventsSprites(List<NameSprite> sprites)
        {
            foreach (var p in sprites)
            {
                _textToSprite.Add(p.name, p.image);
            }
        }

        void AddPutImageBackgroundSprites()
        {
            // The catalog is optional. When the resource is absent, only inspector and database
            // sprites are available.
            var catalog = Resources.Load<PutImageBackgroundCatalog>("Generated/PutImageBackgroundCatalog");
            if (catalog == null)
            {
                return;
            }

            foreach (var entry in catalog.Entries)
            {
                // Entries with no name or sprite are skipped, and names already present keep their
                // existing sprite.
                if (entry == null || string.IsNullOrWhiteSpace(entry.Name) || entry.Sprite == null)
                {
                    continue;
                }

                if (!_textToSprite.ContainsKey(entry.Name))
                {
                    _textToSprite.Add(entry.Name, entry.Sprite);
                }
            }
        }

        /// <summary>
        /// Tries the shared table first and then scans eventsImages directly. The scan also finds a
        /// sprite before Awake has built the table, or when the table holds null under that name.
        /// </summary>
        public bool TryGetEventSprite(string spriteName, out Sprite sprite)
        {
            sprite = null;
            if (string.IsNullOrWhiteSpace(spriteName))
            {
                return false;
            }

            // A key that maps to a null sprite is treated as missing, so the code goes on to the
            // list scan.
            if (_textToSprite != null && _textToSprite.TryGetValue(spriteName, out sprite) && sprite != null)
            {
                return true;
            }

            NameSprite namedSprite = eventsImages
                ?.FirstOrDefault(candidate => candidate != null &&
                                              candidate.image != null &&
                                              string.Equals(candidate.name, spriteName, StringComparison.OrdinalIgnoreCase));
            sprite = namedSprite?.image;
            return sprite != null;
        }

        /// <summary>
        /// The session store records the new state only when the effect was actually applied. An
        /// unknown or empty layer name changes nothing and saves nothing.
        /// </summary>
        public void SetLayerDistortion(string layerName, bool enabled = true)
        {
            if (!TryApplyLayerDistortion(layerName, enabled))
            {
                return;
            }

            CurrentSessionStore.Instance.SetDistortionLayerState(layerName, enabled);
        }

        /// <summary>
        /// Finds the layer object and adds a DistortLayerEffect to it on first use, so any mapped
        /// layer can be distorted without preparing the component in advance.
        /// </summary>
        bool TryApplyLayerDistortion(string layerName, bool enabled)
        {
            if (_textToParentObject == null || string.IsNullOrWhiteSpace(layerName))
            {
                Debug.LogWarning("ImageManager: distlayer の対象レイヤーが空です。", this);
                return false;
            }

            if (!_textToParentObject.TryGetValue(layerName.Trim(), out GameObject layerObject) || layerObject == null)
            {
                Debug.LogWarning($"ImageManager: distlayer の対象レイヤーが見つかりません。layer={layerName}", this);
                return false;
            }

            DistortLayerEffect effect = layerObject.GetComponent<DistortLayerEffect>();
            if (effect == null)
            {
                effect = layerObject.AddComponent<DistortLayerEffect>();
            }

            effect.SetDistorted(enabled);
            return true;
        }

        /// <summary>
        /// Restores distortion states after a load without writing them back to the session store.
        /// Unknown layer names are skipped with a warning.
        /// </summary>
        public void ApplySavedLayerDistortionStates(Dictionary<string, bool> states)
        {
            if (states == null)
            {
                return;
            }

            // The loop runs over a copy, so a change to the caller's dictionary during the loop
            // cannot break the enumeration.
            foreach (KeyValuePair<string, bool> state in new Dictionary<string, bool>(states))
            {
                TryApplyLayerDistortion(state.Key, state.Value);
            }
        }

        /// <summary>
        /// Blurs a layer and clears the blur after the given duration. The callback also runs when
        /// the layer cannot be found, so a caller waiting on it always gets to continue.
        /// </summary>
        public void SetLayerDistortionForDuration(string layerName, float duration, Action callback = null)
        {
            if (_textToParentObject == null || string.IsNullOrWhiteSpace(layerName))
            {
                Debug.LogWarning("ImageManager: blurlayer の対象レイヤーが空です。", this);
                callback?.Invoke();
                return;
            }

            if (!_textToParentObject.TryGetValue(layerName.Trim(), out GameObject layerObject) || layerObject == null)
            {
                Debug.LogWarning($"ImageManager: blurlayer の対象レイヤーが見つかりません。layer={layerName}", this);
                callback?.Invoke();
                return;
            }

            DistortLayerEffect effect = layerObject.GetComponent<DistortLayerEffect>();
            if (effect == null)
            {
                effect = layerObject.AddComponent<DistortLayerEffect>();
            }

            effect.SetBlurred(true);
            // A negative duration is clamped to 0. The coroutine then never yields, so the blur is
            // cleared and the callback runs before StartCoroutine returns.
            StartCoroutine(DisableLayerDistortionAfterDelay(effect, Mathf.Max(0f, duration), callback));
        }

        IEnumerator DisableLayerDistortionAfterDelay(DistortLayerEffect effect, float duration, Action callback)
        {
            if (duration > 0f)
            {
                yield return new WaitForSeconds(duration);
            }

            // The effect may have been destroyed with its layer during the wait. Unity's null
            // check then skips SetBlurred but still runs the callback.
            if (effect != null)
            {
                effect.SetBlurred(false);
            }

            callback?.Invoke();
        }

        /// <summary>
        /// Shakes a layer object. As with the blur, failures invoke the callback at once instead of
        /// starting a coroutine.
        /// </summary>
        public void ShakeLayerForDuration(string layerName, float duration, float strength, Action callback = null)
        {
            if (_textToParentObject == null || string.IsNullOrWhiteSpace(layerName))
            {
                Debug.LogWarning("ImageManager: shakelayer の対象レイヤーが空です。", this);
                callback?.Invoke();
                return;
            }

            if (!_textToParentObject.TryGetValue(layerName.Trim(), out GameObject layerObject) || layerObject == null)
            {
                Debug.LogWarning($"ImageManager: shakelayer の対象レイヤーが見つかりません。layer={layerName}", this);
                callback?.Invoke();
                return;
            }

            StartCoroutine(ShakeLayerCoroutine(layerObject.transform, Mathf.Max(0f, duration), Mathf.Max(0f, strength), callback));
        }

        /// <summary>
        /// Saves the starting position, shakes, waits for the tween, then puts the position back,
        /// because the shake can leave a small offset when it ends.
        /// </summary>
        IEnumerator ShakeLayerCoroutine(Transform target, float duration, float strength, Action callback)
        {
            if (target is RectTransform rectTransform)
            {
                Vector2 originalPosition = rectTransform.anchoredPosition;
                // UI layers shake only horizontally, since the strength vector has no y part. The
                // arguments are vibrato 20, randomness 90, no snapping, and fade-out on.
                Tween shakeTween = rectTransform.DOShakeAnchorPos(Mathf.Max(0f, duration), new Vector2(strength, 0f), 20, 90f, false, true);
                yield return shakeTween.WaitForCompletion();
                rectTransform.anchoredPosition = originalPosition;
            }
            else if (target != null)
            {
                Vector3 originalPosition = target.localPosition;
                // Objects that are not UI use a float strength, so they shake on every axis with
                // the same vibrato and randomness.
                Tween shakeTween = target.DOShakePosition(Mathf.Max(0f, duration), strength, 20, 90f, false, true);
                yield return shakeTween.WaitForCompletion();
                target.localPosition = originalPosition;
            }

            callback?.Invoke();
        }

        /// <summary>
        /// Adds the key only when it is not taken. A missing sprite logs the purpose text so the
        /// empty slot can be traced.
        /// </summary>
        void RegisterSpriteAliasIfMissing(string alias, Sprite sprite, string purpose)
        {
            if (string.IsNullOrWhiteSpace(alias) || _textToSprite.ContainsKey(alias))
            {
                return;
            }

            if (sprite == null)
            {
                Debug.LogWarning($"ImageManager: '{alias}' sprite is missing. Purpose={purpose}");
                return;
            }

            _textToSprite.Add(alias, sprite);
        }

        /// <summary>
        /// Builds keys as "&lt;character SpriteName&gt;_&lt;sprite name&gt;", for example "hero"
        /// and "smile" give "hero_smile". Duplicate keys are logged and the first sprite is kept.
        /// </summary>
        void AddCharacterSpritesFromSpriteDatabase()
        {
            if (SpriteDatabase.Instance == null)
            {
                Debug.LogError("ImageManager: SpriteDatabase.Instanceが見つかりません。");
                return;
            }

            if (CharacterInfo.Instance == null)
            {
                Debug.LogError("ImageManager: CharacterInfo.Instanceが見つかりません。");
                return;
            }

            var characters = CharacterInfo.Instance.GetAllCharacters();
            foreach (var character in characters)
            {
                if (character != null && !string.IsNullOrEmpty(character.SpriteName))
                {
                    var sprites = SpriteDatabase.Instance.GetAllSpritesForCharacter(character.SpriteName);
                    foreach (var spriteInfo in sprites)
                    {
                        if (spriteInfo != null && spriteInfo.Image != null && !string.IsNullOrEmpty(spriteInfo.GetSpriteName()))
                        {
                            string key = character.SpriteName + "_" + spriteInfo.GetSpriteName();
                            if (!_textToSprite.ContainsKey(key))
                            {
                                _textToSprite.Add(key, spriteInfo.Image);
                            }
                            else
                            {
                                Debug.LogWarning($"ImageManager: Duplicate sprite key found while adding from SpriteDatabase: {key}");
                            }
                        }
                    }
                }
            }
        }

        void Start()
        {
            // Database sprites must be in the table before LoadData, because each replayed
            // PutImage resolves its sprite from _textToSprite.
            EnsureCharacterSpritesRegistered();
            LoadData(CurrentSessionStore.Instance.CreateImageStateRequest());
        }

        public List<ImageInfo> GetImageInfo()
        {
            return CurrentSessionStore.Instance.SaveImageInfo;
        }

        /// <summary>
        /// Reorders the children of one layer. Higher layerOrder gets a lower sibling index, and
        /// Unity UI draws lower indices first, so it appears further back. Ties keep their order in
        /// DisplayedItems. Example: layers 1, 3, 2 get indices 2, 0, 1, which puts layer 1 in
        /// front.
        /// </summary>
        void SetSiblingIndexForParentObjects(string parentObjectName)
        {
            var filterItems = _presentationState.DisplayedItems
                .Where(item => item.Item4.Equals(parentObjectName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(item => item.Item3)
                .ThenBy(item => _presentationState.DisplayedItems.IndexOf(item))
                .ToList();

            for (int i = 0; i < filterItems.Count; i++)
            {
                if (filterItems[i].Item2 != null && filterItems[i].Item2.transform != null)
                {
                    filterItems[i].Item2.transform.SetSiblingIndex(i);
                }
            }
        }

        public void UpdateSaveImageInfo(ImageInfo newImageInfo)
        {
            CurrentSessionStore.Instance.UpdateSaveImageInfo(newImageInfo);
        }

        /// <summary>
        /// Uses the singleton or, failing that, searches the scene. Keys follow
        /// "&lt;characterName&gt;_&lt;sprite name&gt;" and never replace a key that already exists,
        /// so calling this again only adds new sprites.
        /// </summary>
        void AddAllSpriteDatabaseEntries()
        {
            var spriteDatabase = SpriteDatabase.Instance != null
                ? SpriteDatabase.Instance
                : FindFirstObjectByType<SpriteDatabase>();

            if (spriteDatabase == null)
            {
                return;
            }

            var collections = spriteDatabase.GetAllSpriteCollections();
            if (collections == null)
            {
                return;
            }

            foreach (var collection in collections)
            {
                if (collection == null || string.IsNullOrWhiteSpace(collection.characterName) || collection.sprites == null)
                {
                    continue;
                }

                foreach (var spriteInfo in collection.sprites)
                {
                    if (spriteInfo == null || spriteInfo.Image == null || string.IsNullOrWhiteSpace(spriteInfo.GetSpriteName()))
                    {
                        continue;
                    }

                    string key = collection.characterName + "_" + spriteInfo.GetSpriteName();
                    if (!_textToSprite.ContainsKey(key))
                    {
                        _textToSprite.Add(key, spriteInfo.Image);
                    }
                }
            }
        }

        void EnsureCharacterSpritesRegistered()
        {
            // PutImage calls this on every use, so sprites added to the database after Start can
            // still be resolved.
            AddAllSpriteDatabaseEntries();
        }

        int GetExistingIndex(string imageName)
        {
            return CurrentSessionStore.Instance.GetImageInfoExistingIndex(imageName);
        }

        /// <summary>
        /// Shows a new image or updates one with the same name. The order is: resolve the sprite,
        /// find or create the item, apply sprite, colour, position, scale and visibility, re-sort
        /// the layer, save, then raise ImageDisplayed. An unresolved sprite returns before anything
        /// changes or is saved.
        /// </summary>
        public void PutImage(ImageInfo imageInfo)
        {
            EnsureCharacterSpritesRegistered();

            Sprite sprite = LegacyImageSpriteResolver.ResolveSprite(_textToSprite, imageInfo);

            if (sprite == null)
            {
                Debug.LogWarning($"ImageManager: Sprite '{imageInfo.spriteName}' and any possible fallbacks were not found. No image will be displayed or updated.");
                return;
            }

            // The background is optional. A name that is not found only logs, and SetSprites
            // receives null for it.
            Sprite backgroundSprite = null;
            if (!string.IsNullOrWhiteSpace(imageInfo.backgroundSpriteName) &&
                !_textToSprite.TryGetValue(imageInfo.backgroundSpriteName, out backgroundSprite))
            {
                Debug.LogWarning($"ImageManager: Background Sprite '{imageInfo.backgroundSpriteName}' was not found. Foreground only will be displayed.");
            }

            // The indexer throws KeyNotFoundException when parentObjectName is not one of the keys
            // set in Awake, matched with case.
            GameObject parentObject = _textToParentObject[imageInfo.parentObjectName];

            var existingDisplayedItemTuple = _presentationState.FindByExactImageName(imageInfo.imageName);
            DisplayedImageItem displayedImageItemScript = existingDisplayedItemTuple.Item2;


            // Creates a new item when no item with this exact name is displayed, or when its
            // script has been destroyed.
            if (existingDisplayedItemTuple == default || displayedImageItemScript == null)
            {
                Transform parentTransform = parentObject.transform;
                // Only the exact name "chara" selects the character prefab. Every other layer uses
                // the events prefab.
                if (imageInfo.parentObjectName == "chara")
                {
                    _imagePrefab = _imagePrefab_chara;
                }
                else
                {
                    _imagePrefab = _imagePrefab_events;
                }
                GameObject newImageItemInstance = Instantiate(_imagePrefab, parentObject.transform);
                newImageItemInstance.name = imageInfo.imageName;

                displayedImageItemScript = newImageItemInstance.GetComponent<DisplayedImageItem>();

                // A prefab without DisplayedImageItem is destroyed before it is registered, so
                // neither the presentation state nor the session store gains an entry.
                if (displayedImageItemScript == null)
                {
                    Debug.LogError($"_imagePrefab ({_imagePrefab.name}) に DisplayedImageItem スクリプトが見つかりません！");
                    Destroy(newImageItemInstance);
                    return;
                }
                _presentationState.AddDisplayedItem(imageInfo.imageName, displayedImageItemScript, imageInfo.layerOrder, imageInfo.parentObjectName);
            }
            else
            {
                _presentationState.UpdateDisplayedItem(existingDisplayedItemTuple, imageInfo.imageName, displayedImageItemScript, imageInfo.layerOrder, imageInfo.parentObjectName);
            }

            if (displayedImageItemScript != null)
            {
                displayedImageItemScript.SetSprites(sprite, backgroundSprite, imageInfo.preserveAspect);
                displayedImageItemScript.SetColor(imageInfo.GetColor());
                displayedImageItemScript.SetPosition(new Vector2(imageInfo.img_x, imageInfo.img_y));
                // scale_percent is a percentage, so 100 gives scale 1 and 150 gives 1.5.
                displayedImageItemScript.SetScale(imageInfo.scale_percent / 100f);
                displayedImageItemScript.SetVisibility(imageInfo.visibled);
            }

            SetSiblingIndexForParentObjects(imageInfo.parentObjectName);
            UpdateSaveImageInfo(imageInfo);
            GameEvents.Trigger.ImageDisplayed(imageInfo);
        }
        private void SetImageVisibility(RectTransform rectTransform, bool visibled)
        {
            Image[] childImages = rectTransform.GetComponentsInChildren<Image>();
            foreach (Image img in childImages)
            {
                img.enabled = visibled;
            }
        }
        /// <summary>
        /// Applies a colour to one displayed item, then mirrors the code into the matching
        /// character and saved entry. An item that is not on screen only logs, and no state
        /// changes.
        /// </summary>
        public void ChangeColorImage(string imageName, string colorCode)
        {
            Color color = ImageInfo.ParseColorCode(colorCode);

            DisplayedImageItem targetItem = _presentationState.FindDisplayedItemForCommandName(imageName);

            if (targetItem == null)
            {
                Debug.LogWarning($"Image item with name '{imageName}' not found or does not have DisplayedImageItem script.");
                return;
            }

            targetItem.SetColor(color);
            GameEvents.Trigger.ColorChanged(imageName, colorCode);

            UpdateCharacterColorCode(imageName, colorCode);
        }
        void UpdateCharacterColorCode(string imageName, string colorCode)
        {
            // Only the first character and the first saved entry whose name matches, ignoring
            // case, are updated.
            foreach (var character in _characterInfo.GetAllCharacters())
            {
                if (character.SpriteName.Equals(imageName, StringComparison.OrdinalIgnoreCase))
                {
                    character.CurrentColorCode = colorCode;
                    break;
                }
            }

            foreach (var saveInfo in CurrentSessionStore.Instance.SaveImageInfo)
            {
                if (saveInfo.imageName.Equals(imageName, StringComparison.OrdinalIgnoreCase))
                {
                    saveInfo.colorCode = colorCode;
                    break;
                }
            }
        }

        /// <summary>
        /// Colours the on-screen characters by who is speaking. An empty or all-parenthesised name,
        /// or one of the group words, turns every on-screen character white even if LockColor is
        /// set. Otherwise locked characters are left alone, the named speakers turn white and
        /// everyone else turns gray.
        /// </summary>
        public void UpdateCharacterColorState(string characterDisplayName)
        {
            EnsureLegacyReferences();

            string normalizedSpeakerName = NormalizeSpeakerName(characterDisplayName);
            bool isAllSpeakers = IsAllSpeakersName(normalizedSpeakerName);
            // The group-word check uses the whole normalised name, so it matches only when the
            // entire speaker text is one of those words.
            List<string> normalizedSpeakerNames = isAllSpeakers
                ? new List<string>()
                : SplitSpeakerNames(characterDisplayName);

            foreach (var character in _characterInfo.GetAllCharacters())
            {
                if (string.IsNullOrEmpty(normalizedSpeakerName))
                {
                    if (IsCharacterOnScreen(character.SpriteName))
                    {
                        character.CurrentColorCode = "white";
                        ChangeColorImage(character.SpriteName, "white");
                    }
                    continue;
                }

                if (!IsCharacterOnScreen(character.SpriteName)) continue;

                if (isAllSpeakers)
                {
                    character.CurrentColorCode = "white";
                    ChangeColorImage(character.SpriteName, "white");
                    continue;
                }
                if (character.LockColor) continue;

                if (IsSpeakerCharacter(normalizedSpeakerNames, character))
                {
                    character.CurrentColorCode = "white";
                    ChangeColorImage(character.SpriteName, "white");
                }
                else
                {
                    character.CurrentColorCode = "gray";
                    ChangeColorImage(character.SpriteName, "gray");
                }
            }
        }

        /// <summary>
        /// A character counts as speaking when any of the split names matches its display name,
        /// full name or sprite name.
        /// </summary>
        bool IsSpeakerCharacter(List<string> normalizedSpeakerNames, CharacterInfo.CharacterData character)
        {
            foreach (string normalizedSpeakerName in normalizedSpeakerNames)
            {
                if (IsSpeakerNameMatch(normalizedSpeakerName, character.DisplayName) ||
                    IsSpeakerNameMatch(normalizedSpeakerName, character.FullName) ||
                    IsSpeakerNameMatch(normalizedSpeakerName, character.SpriteName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches exactly, ignoring case, or by containment either way when the contained side has
        /// at least 2 characters. Example: speaker "abc" matches candidate "ab", but a
        /// one-character candidate "a" would not match by containment.
        /// </summary>
        bool IsSpeakerNameMatch(string normalizedSpeakerName, string candidateName)
        {
            string normalizedCandidateName = NormalizeSpeakerName(candidateName);
            if (string.IsNullOrEmpty(normalizedSpeakerName) || string.IsNullOrEmpty(normalizedCandidateName))
            {
                return false;
            }

            if (normalizedSpeakerName.Equals(normalizedCandidateName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (normalizedCandidateName.Length >= 2 &&
                normalizedSpeakerName.IndexOf(normalizedCandidateName, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return normalizedSpeakerName.Length >= 2 &&
                   normalizedCandidateName.IndexOf(normalizedSpeakerName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        bool IsAllSpeakersName(string normalizedSpeakerName)
        {
            return normalizedSpeakerName == "一同" ||
                   normalizedSpeakerName == "全員" ||
                   normalizedSpeakerName == "みんな" ||
                   normalizedSpeakerName == "皆" ||
                   normalizedSpeakerName == "全員一同";
        }

        /// <summary>
        /// Replaces the listed separators (ASCII and full-width slash, ampersand and commas, the
        /// ideographic comma and one kana character) with the middle dot, then splits. Example:
        /// "X/Y" gives ["X", "Y"], with suffixes removed and duplicates dropped.
        /// </summary>
        List<string> SplitSpeakerNames(string speakerName)
        {
            List<string> result = new();
            if (string.IsNullOrWhiteSpace(speakerName)) return result;

            string[] names = speakerName
                .Replace("／", "・")
                .Replace("/", "・")
                .Replace("＆", "・")
                .Replace("&", "・")
                .Replace("、", "・")
                .Replace(",", "・")
                .Replace("，", "・")
                .Replace("と", "・")
                .Split(new[] { '・' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string name in names)
            {
                string normalizedName = NormalizeSpeakerName(RemoveHonorificSuffix(name));
                if (!string.IsNullOrEmpty(normalizedName) && !result.Contains(normalizedName))
                {
                    result.Add(normalizedName);
                }
            }

            // When no piece survives normalisation, the whole input is normalised once more as a
            // single name.
            if (result.Count == 0)
            {
                string normalizedName = NormalizeSpeakerName(RemoveHonorificSuffix(speakerName));
                if (!string.IsNullOrEmpty(normalizedName)) result.Add(normalizedName);
            }

            return result;
        }

        /// <summary>
        /// Strips the listed suffixes from the end again and again, so stacked suffixes all go. The
        /// Length check keeps at least one character, so a name made only of a suffix is kept as it
        /// is.
        /// </summary>
        string RemoveHonorificSuffix(string name)
        {
            string result = NormalizeSpeakerName(name);
            string[] suffixes = { "ちゃん", "さん", "先輩", "様", "くん", "など", "たち" };

            bool removed;
            do
            {
                removed = false;
                foreach (string suffix in suffixes)
                {
                    if (result.EndsWith(suffix, StringComparison.Ordinal) && result.Length > suffix.Length)
                    {
                        result = result.Substring(0, result.Length - suffix.Length);
                        removed = true;
                        break;
                    }
                }
            } while (removed);

            return result;
        }

        /// <summary>
        /// Drops whitespace and everything inside ASCII or full-width parentheses, including nested
        /// ones. A closing parenthesis with no opener is dropped. Example: "A (B) C" gives "AC".
        /// </summary>
        string NormalizeSpeakerName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;

            StringBuilder result = new(name.Length);
            int parenDepth = 0;

            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];

                if (c == '(' || c == '（')
                {
                    parenDepth++;
                    continue;
                }

                if (c == ')' || c == '）')
                {
                    if (parenDepth > 0) parenDepth--;
                    continue;
                }

                if (parenDepth > 0) continue;

                if (char.IsWhiteSpace(c)) continue;

                result.Append(c);
            }

            string normalized = result.ToString().Trim();

            // Two specific names are folded into one fixed key before any comparison.
            if (normalized == "？？？_怜" ||
                normalized == "不知火")
            {
                return "rei";
            }

            return normalized;
        }

        /// <summary>
        /// Colours every on-screen character, ignoring LockColor, and records the code on each.
        /// </summary>
        public void SetAllCharactersToColor(string colorCode)
        {
            EnsureLegacyReferences();

            foreach (var character in _characterInfo.GetAllCharacters())
            {
                if (!IsCharacterOnScreen(character.SpriteName)) continue;

                character.CurrentColorCode = colorCode;
                ChangeColorImage(character.SpriteName, colorCode);
            }
        }

        bool IsCharacterOnScreen(string characterSpriteName)
        {
            return _presentationState.IsCharacterOnScreen(characterSpriteName);
        }

        /// <summary>
        /// Parses the icon name into IconType ignoring case, then returns the first matching entry
        /// in iconList. Both failures return null, and PutCharacterIcon then advances the script.
        /// </summary>
        IconInfo GetIconInfo(string iconName)
        {
            IconType enumIconType;
            if (!Enum.TryParse(iconName, true, out enumIconType))
            {
                // An unknown icon type returns null; the caller advances the script.
                Debug.LogWarning($"moveimage command: Unknown action type '{iconName}' in line {CurrentLineNumber}. Command ignored.");
                return null;
            }

            for (int i = 0; i < iconList.Count; i++)
            {
                if (iconList[i].Name == enumIconType)
                {
                    return iconList[i];
                }
            }
            Debug.LogWarning($"Icon with name '{iconName}' not found.");
            return null;
        }

        /// <summary>
        /// Attaches an animated icon to a displayed character. When the character or the icon
        /// frames are missing, it moves to the next script line at once so the script does not wait
        /// for an animation that never starts.
        /// </summary>
        public void PutCharacterIcon(string characterName, string iconName, bool playSE, float waitPercentage)
        {
            DisplayedImageItem item = _presentationState.FindDisplayedItemForCommandName(characterName);
            GameObject characterToAttachMark = item != null ? item.gameObject : null;

            if (characterToAttachMark == null)
            {
                Debug.LogWarning($"Character GameObject for '{characterName}' not found on screen to attach icon.");
                GoToNextLineFromImageCommand();
                return;
            }

            IconInfo iconInfo = GetIconInfo(iconName);
            if (iconInfo == null || iconInfo.IconSprites == null || iconInfo.IconSprites.Count == 0)
            {
                Debug.LogWarning($"Icon info or sprites not found for icon '{iconName}'.");
                GoToNextLineFromImageCommand();
                return;
            }

            if (playSE && !string.IsNullOrEmpty(iconInfo.SEName))
            {
                SEManager.Instance.PlaySE(iconInfo.SEName, 1f);
            }

            // Icons always use the character prefab, whatever the layer of the target item.
            _imagePrefab = _imagePrefab_chara;
            EnsureLegacyReferences();
            // As for a move, clicks wait until ImageAction advances the line, which restores the mode.
            _gameUpdateManager.TurnOnWaitMode();
            _imageAction.RestorePreviousModeOnNextAdvance();
            StartCoroutine(_imageAction.ShowMark(characterToAttachMark, characterName, iconInfo.IconSprites, _imagePrefab, iconName, waitPercentage));
        }

        public void RemoveImage(string imageName)
        {
            CurrentSessionStore.Instance.RemoveSaveImageInfo(imageName);

            var itemsToRemove = _presentationState.FindItemsToRemove(imageName);

            foreach (var item in itemsToRemove)
            {
                if (item.Item2 != null && item.Item2.gameObject != null)
                {
                    Destroy(item.Item2.gameObject);
                    GameEvents.Trigger.ImageRemoved(item.Item1);
                }
            }

            _presentationState.RemoveDisplayedItems(itemsToRemove);

            foreach (string parentName in _presentationState.GetParentNames(itemsToRemove))
            {
                SetSiblingIndexForParentObjects(parentName);
            }
        }

        /// <summary>
        /// Saves the move in the session store and then plays it. The saved position is replaced
        /// before the animation, whenever the name is already in the saved list. An item missing
        /// from the screen restores the previous mode at once, because no animation would advance
        /// the line.
        /// </summary>
        public void MoveImage(ActionImageInfo actionImageInfo, CharacterInfo.CharacterData character, ImageSettings parsedSettings)
        {
            if (GetExistingIndex(actionImageInfo.ImageName) >= 0)
            {
                CurrentSessionStore.Instance.ReplaceSaveImagePosition(actionImageInfo);
            }
            else
            {
                Debug.LogWarning($"Image with name {actionImageInfo.ImageName} not found.");
            }

            EnsureLegacyReferences();
            _gameUpdateManager.TurnOnWaitMode();

            DisplayedImageItem imageItemScript = _presentationState.FindDisplayedItemForCommandName(actionImageInfo.ImageName);

            if (imageItemScript == null)
            {
                Debug.LogError($"Error: Image item '{actionImageInfo.ImageName}' not found or does not have DisplayedImageItem script.");
                _gameUpdateManager.RestorePreviousMode();
                return;
            }

            RectTransform targetRectTransform = imageItemScript.RectTransform;

            // An empty SEName plays nothing. Any other value is passed to SEManager as given.
            if (parsedSettings.SEName != "")
            {
                SEManager.Instance.PlaySE(parsedSettings.SEName, 1f);
            }
            _imageAction.RestorePreviousModeOnNextAdvance();

            switch (actionImageInfo.ActionType)
            {
                // Most motion types first turn the given character white. FadeColor, Scale,
                // Rotate, Pulse and Pendulum leave the colour as it is.
                case ImageActionType.Jump:
                    if (character != null)
                    {
                        ChangeColorImage(character.SpriteName, "white");
                    }
                    StartCoroutine(_imageAction.JumpImageCoroutine(targetRectTransform, actionImageInfo.ActionType, parsedSettings.NextFlag));
                    break;
                case ImageActionType.DoubleJump:
                    if (character != null)
                    {
                        ChangeColorImage(character.SpriteName, "white");
                    }
                    StartCoroutine(_imageAction.JumpImageCoroutine(targetRectTransform, actionImageInfo.ActionType, parsedSettings.NextFlag));
                    break;
                case ImageActionType.Shake:
                    if (character != null)
                    {
                        ChangeColorImage(character.SpriteName, "white");
                    }
                    StartCoroutine(_imageAction.ShakeImageCoroutine(targetRectTransform, actionImageInfo.NextFlag));
                    break;
                case ImageActionType.DashOut:
                    if (character != null)
                    {
                        ChangeColorImage(character.SpriteName, "white");
                    }
                    StartCoroutine(_imageAction.DashOutImageCoroutine(targetRectTransform, actionImageInfo.X, actionImageInfo.Time, actionImageInfo.NextFlag));
                    break;
                case ImageActionType.DashIn:
                    if (character != null)
                    {
                        ChangeColorImage(character.SpriteName, "white");
                    }
                    StartCoroutine(_imageAction.DashInImageCoroutine(targetRectTransform, actionImageInfo.X, actionImageInfo.Time, actionImageInfo.NextFlag));
                    break;
                case ImageActionType.FadeColor:
                    StartCoroutine(_imageAction.FadeImageColorCoroutine(targetRectTransform, actionImageInfo.ColorCode, actionImageInfo.Time, actionImageInfo.NextFlag, actionImageInfo.Visibled));
                    break;
                case ImageActionType.Knockdown:
                    if (character != null)
                    {
                        ChangeColorImage(character.SpriteName, "white");
                    }
                    StartCoroutine(_imageAction.KnockdownImageCoroutine(targetRectTransform, actionImageInfo.Time, actionImageInfo.NextFlag));
                    break;
                case ImageActionType.Scale:
                    // A scale of 0 means unset and becomes 100%. Example: 0 gives 1.0 and 150
                    // gives 1.5.
                    float decimalScale = (parsedSettings.Scale == 0 ? 100f : parsedSettings.Scale) / 100f;
                    StartCoroutine(_imageAction.ScaleImageCoroutine(targetRectTransform, decimalScale, parsedSettings.Time, parsedSettings.NextFlag));
                    break;
                case ImageActionType.Rotate:
                    StartCoroutine(_imageAction.RotateImageCoroutine(targetRectTransform, parsedSettings.Angle, parsedSettings.Time, parsedSettings.NextFlag));
                    break;
                case ImageActionType.Pulse:
                    // The pulse peak is 1 plus the percentage. An unset 0 becomes 10%, so 0 gives
                    // 1.1 and 20 gives 1.2. An unset count becomes one pulse.
                    float pulseScale = (parsedSettings.Scale == 0 ? 10f : parsedSettings.Scale) / 100f + 1f;
                    int pulseCount = parsedSettings.Num == 0 ? 1 : parsedSettings.Num;
                    StartCoroutine(_imageAction.PulseImageCoroutine(targetRectTransform, pulseScale, pulseCount, parsedSettings.Time, parsedSettings.NextFlag));
                    break;
                case ImageActionType.Pendulum:
                    // An unset angle becomes 15 degrees and an unset swing count becomes 2.
                    float pendulumAngle = parsedSettings.Angle == 0 ? 15f : parsedSettings.Angle;
                    int pendulumCount = parsedSettings.Num == 0 ? 2 : parsedSettings.Num;
                    StartCoroutine(_imageAction.PendulumImageCoroutine(targetRectTransform, pendulumAngle, pendulumCount, parsedSettings.Time, parsedSettings.NextFlag));
                    break;
                default:
                    Debug.LogError("Error: The specified MoveType does not exist.");
                    // An unknown type would otherwise leave wait mode on with no coroutine to end
                    // it.
                    _gameUpdateManager.RestorePreviousMode();
                    break;
            }
        }

        /// <summary>
        /// The current script line from the session store. It is used only in warning text.
        /// </summary>
        private int CurrentLineNumber => CurrentSessionStore.Instance.LineNumber;

        void GoToNextLineFromImageCommand()
        {
            EnsureLegacyReferences();
            _userScriptManager.GoToTheNextLine();
        }

        /// <summary>
        /// Looks up GameManager each time it is called and copies its four references. With no
        /// GameManager present, all four become null, and calls made through them afterwards fail.
        /// </summary>
        void EnsureLegacyReferences()
        {
            GameManager gameManager = FindFirstObjectByType<GameManager>();
            if (gameManager == null)
            {
                _characterInfo = null;
                _gameUpdateManager = null;
                _userScriptManager = null;
                _imageAction = null;
                return;
            }

            _characterInfo = gameManager.characterInfo;
            _gameUpdateManager = gameManager.gameUpdateManager;
            _userScriptManager = gameManager.userScriptManager;
            _imageAction = gameManager.imageAction;
        }

        /// <summary>
        /// Brings the saved entries up to date with the live item transforms before returning the
        /// store's list, so moves and scale animations are kept in the save.
        /// </summary>
        public List<ImageInfo> SaveData()
        {
            SyncCurrentImageInfoFromDisplayedItems();
            return CurrentSessionStore.Instance.SaveImageInfo;
        }

        /// <summary>
        /// For each displayed item, it reads the current anchored position, scale and visibility
        /// and writes them into a rebuilt ImageInfo. The name, sprite, layer, colour, lock and
        /// background come from the existing saved entry.
        /// </summary>
        void SyncCurrentImageInfoFromDisplayedItems()
        {
            List<ImageInfo> saveImageInfo = CurrentSessionStore.Instance.SaveImageInfo;
            if (saveImageInfo == null)
            {
                return;
            }

            foreach (var displayedItem in _presentationState.DisplayedItems)
            {
                DisplayedImageItem itemScript = displayedItem.Item2;
                if (itemScript == null || itemScript.RectTransform == null)
                {
                    continue;
                }

                Vector2 currentPosition = itemScript.RectTransform.anchoredPosition;
                // Only x scale is read. For example, 1.25 becomes 125 percent.
                int currentScalePercent = Mathf.RoundToInt(itemScript.RectTransform.localScale.x * 100f);
                // An item with no Image component counts as visible.
                bool currentVisible = itemScript.ImageComponent == null || itemScript.ImageComponent.enabled;
                ImageInfo existingInfo = saveImageInfo.FirstOrDefault(info =>
                    info != null && string.Equals(info.imageName, displayedItem.Item1, StringComparison.OrdinalIgnoreCase));
                // A displayed item with no saved entry gets one built from its Image. When that
                // fails too, the item is left out of the save.
                if (existingInfo == null)
                {
                    existingInfo = CreateFallbackImageInfoFromDisplayedItem(
                        displayedItem.Item1,
                        displayedItem.Item4,
                        displayedItem.Item3,
                        itemScript,
                        currentPosition,
                        currentScalePercent,
                        currentVisible);
                    if (existingInfo == null)
                    {
                        continue;
                    }
                }

                bool currentPreserveAspect = itemScript.ImageComponent == null
                    ? existingInfo.preserveAspect
                    : itemScript.ImageComponent.preserveAspect;

                ImageInfo refreshedInfo = new ImageInfo(
                    existingInfo.imageName,
                    existingInfo.spriteName,
                    existingInfo.parentObjectName,
                    existingInfo.layerOrder,
                    Mathf.RoundToInt(currentPosition.x),
                    Mathf.RoundToInt(currentPosition.y),
                    currentScalePercent,
                    existingInfo.colorCode,
                    existingInfo.lockColor,
                    currentVisible,
                    currentPreserveAspect,
                    existingInfo.backgroundSpriteName);
                CurrentSessionStore.Instance.UpdateSaveImageInfo(refreshedInfo);
                // Also copies the refreshed values into the matching character, so the character
                // data and the save agree.
                SyncCharacterRuntimeStateFromDisplayedImage(refreshedInfo);
            }
        }

        /// <summary>
        /// Builds a saved entry from what is on screen. The sprite name comes from the sprite
        /// object, the colour becomes "#RRGGBBAA" (opaque white gives "#FFFFFFFF"), lockColor is
        /// set to true and the background is empty.
        /// </summary>
        ImageInfo CreateFallbackImageInfoFromDisplayedItem(
            string imageName,
            string parentName,
            int layer,
            DisplayedImageItem itemScript,
            Vector2 position,
            int scalePercent,
            bool visible)
        {
            Image image = itemScript.ImageComponent;
            if (image == null || image.sprite == null)
            {
                Debug.LogWarning($"ImageManager: 表示中画像が SaveImageInfo に無く、Sprite も取得できないため保存同期をスキップします。image={imageName}");
                return null;
            }

            string colorCode = "#" + ColorUtility.ToHtmlStringRGBA(image.color);
            return new ImageInfo(
                imageName,
                image.sprite.name,
                parentName,
                layer,
                Mathf.RoundToInt(position.x),
                Mathf.RoundToInt(position.y),
                scalePercent,
                colorCode,
                true,
                visible,
                image.preserveAspect,
                "");
        }

        /// <summary>
        /// Only entries on the "chara" layer are synced, and only the first matching character is
        /// updated.
        /// </summary>
        void SyncCharacterRuntimeStateFromDisplayedImage(ImageInfo refreshedInfo)
        {
            if (refreshedInfo == null || !string.Equals(refreshedInfo.parentObjectName, "chara", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            CharacterInfo characterInfo = _characterInfo != null ? _characterInfo : CharacterInfo.Instance;
            if (characterInfo == null)
            {
                Debug.LogWarning($"ImageManager: 立ち絵座標を CharacterInfo へ同期できません。CharacterInfo が見つかりません。image={refreshedInfo.imageName}, x={refreshedInfo.img_x}, y={refreshedInfo.img_y}");
                return;
            }

            foreach (CharacterInfo.CharacterData character in characterInfo.GetAllCharacters())
            {
                if (character == null || !IsImageInfoForCharacter(refreshedInfo, character.SpriteName))
                {
                    continue;
                }

                character.CurrentX = refreshedInfo.img_x;
                character.CurrentY = refreshedInfo.img_y;
                character.CurrentScale = refreshedInfo.scale_percent;
                character.CurrentLayer = refreshedInfo.layerOrder;
                character.CurrentColorCode = refreshedInfo.colorCode;
                character.Visibled = refreshedInfo.visibled;
                return;
            }
        }

        /// <summary>
        /// A saved entry belongs to a character when its image name equals the character's sprite
        /// name, or when its sprite name starts with "&lt;sprite name&gt;_body_". For example,
        /// "hero" matches sprite "hero_body_smile".
        /// </summary>
        bool IsImageInfoForCharacter(ImageInfo imageInfo, string characterSpriteName)
        {
            if (imageInfo == null || string.IsNullOrEmpty(characterSpriteName))
            {
                return false;
            }

            if (string.Equals(imageInfo.imageName, characterSpriteName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string bodyKeyPrefix = $"{characterSpriteName}_body_";
            return !string.IsNullOrEmpty(imageInfo.spriteName) &&
                   imageInfo.spriteName.StartsWith(bodyKeyPrefix, StringComparison.OrdinalIgnoreCase);
        }

        public void LoadData(List<ImageInfo> loadimageInfo)
        {
            // The loop runs over a copy, so it stays valid even if the list passed in is the
            // store's own list, which PutImage writes through UpdateSaveImageInfo. A null list
            // throws ArgumentNullException here.
            var loadImageInfoCopy = new List<ImageInfo>(loadimageInfo);

            foreach (var imageInfo in loadImageInfoCopy)
            {
                PutImage(imageInfo);
            }

            // The store is then set to exactly the loaded entries. Entries whose sprite could not
            // be resolved are still kept in the saved state.
            CurrentSessionStore.Instance.ApplyImageState(new CurrentSessionStore.ImageState
            {
                SaveImageInfo = loadImageInfoCopy
            });
        }

        /// <summary>
        /// A null request does nothing, and a null list inside the request is replaced with an
        /// empty one, so the other overload never receives null from here.
        /// </summary>
        public void LoadData(CurrentSessionStore.ImageStateRequest request)
        {
            if (request == null)
            {
                return;
            }

            LoadData(request.SaveImageInfo ?? new List<ImageInfo>());
        }
    }
}
