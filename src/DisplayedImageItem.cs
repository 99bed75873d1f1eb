/*
 * Drives one displayed image slot, which can switch from a single Image to a composite: a scaled
 * background frame layer with a mask and a drop shadow, with a foreground layer nested inside it.
 * SetSprites crops some oversized foreground sprites, chooses the foreground scale and builds the
 * layers the first time a background sprite arrives. After that, _imageComponent points at the
 * foreground layer, so SetColor, SetVisibility and SetScale act on it. The layers are never
 * removed; clearing the background only disables them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace NovelGame
{
    /// <summary>
    /// 表示された画像情報を保持するクラス
    /// </summary>
    public class DisplayedImageItem : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private Image _imageComponent;
        [SerializeField] private RectTransform _rectTransform;

        /// <summary>
        /// The background layer is scaled by 1.10 and the foreground divides by it, so its net size
        /// stays as intended. For example, a foreground scale of 1 becomes a local 1/1.10 ≈ 0.909,
        /// which the parent's 1.10 brings back to 1.0.
        /// </summary>
        private const float BackgroundScale = 1.10f;
        /// <summary>
        /// Applied to the foreground instead of 1 when the resolved sprite or its texture is named
        /// a_yuipaper.
        /// </summary>
        private const float YuipaperForegroundScale = 1.50f;
        /// <summary>
        /// While a composite background is active, SetScale fixes the whole item at this scale and
        /// applies the caller's scale to the foreground only.
        /// </summary>
        private const float BackgroundFrameScale = 0.63f;
        /// <summary>
        /// The item's original Image, kept so it can stay disabled once the layers have replaced
        /// it.
        /// </summary>
        private Image _sourceImageComponent;
        private Image _backgroundImageComponent;
        /// <summary>
        /// True only while the latest SetSprites call supplied a background sprite.
        /// </summary>
        private bool _hasCompositeBackground;
        private float _activeForegroundScale = 1f;
        /// <summary>
        /// Keys are the sprite name plus a suffix, compared without regard to case, so each
        /// oversized sprite is cropped once per item; nothing here removes entries.
        /// </summary>
        private readonly Dictionary<string, Sprite> _trimmedSpriteCache = new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 表示中の画像コンポーネント
        /// </summary>
        public Image ImageComponent => _imageComponent;

        /// <summary>
        /// Rect Transform コンポーネント
        /// </summary>
        public RectTransform RectTransform => _rectTransform;

        public void SetSprites(Sprite foregroundSprite, Sprite backgroundSprite, bool preserveAspect)
        {
            // The foreground is resolved and its scale chosen first, because EnsureCompositeLayers
            // and ApplyCompositeScaleCorrection both read _activeForegroundScale.
            foregroundSprite = ResolveForegroundSprite(foregroundSprite);
            _activeForegroundScale = IsYuipaper(foregroundSprite) ? YuipaperForegroundScale : 1f;

            if (backgroundSprite != null)
            {
                _hasCompositeBackground = true;

                // If no source Image can be found, the layers are not built and the background
                // branch below is skipped, while _hasCompositeBackground stays true.
                EnsureCompositeLayers();
                
                if (_backgroundImageComponent != null)
                {
                    _backgroundImageComponent.sprite = backgroundSprite;
                    _backgroundImageComponent.color = Color.white;
                    _backgroundImageComponent.preserveAspect = preserveAspect;
                    _backgroundImageComponent.enabled = true;
                    var backgroundMask = _backgroundImageComponent.GetComponent<Mask>();
                    if (backgroundMask != null) backgroundMask.enabled = true;
                }
                
                // The scales are written again because _activeForegroundScale may differ from its
                // value when the layers were first built.
                ApplyCompositeScaleCorrection();
            }
            else if (_backgroundImageComponent != null)
            {
                // The layers stay in place; the background is emptied and its Mask turned off so
                // the foreground, still its child, is not clipped by an empty graphic.
                _hasCompositeBackground = false;
                _backgroundImageComponent.sprite = null;
                _backgroundImageComponent.enabled = false;
                var backgroundMask = _backgroundImageComponent.GetComponent<Mask>();
                if (backgroundMask != null) backgroundMask.enabled = false;
            }

            if (_imageComponent != null)
            {
                // After composite setup, this is the Foreground layer rather than the original
                // Image.
                _imageComponent.sprite = foregroundSprite;
                _imageComponent.preserveAspect = preserveAspect;
            }
        }

        private Sprite ResolveForegroundSprite(Sprite sprite)
        {
            // A sprite is cropped only when its sprite or texture name is one of two specific
            // names and its rect is larger than 5000 by 3000. Example: a 6400 by 3600 rect at the
            // origin matching the first name gives a crop at x ≈ 1629, y = 1035, with size ≈ 3153
            // by 1908.
            var spriteTextureName = sprite != null && sprite.texture != null ? sprite.texture.name : string.Empty;
            var isFighting = sprite != null && (string.Equals(sprite.name, "a_fighting_game", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(spriteTextureName, "a_fighting_game", System.StringComparison.OrdinalIgnoreCase));
            var isPaper = sprite != null && (string.Equals(sprite.name, "a_paper2", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(spriteTextureName, "a_paper2", System.StringComparison.OrdinalIgnoreCase));
            var rect = sprite != null ? sprite.rect : default;
            var shouldTrimGame = isFighting && rect.width > 5000f && rect.height > 3000f;
            var shouldTrimPaper = isPaper && rect.width > 5000f && rect.height > 3000f;
            if (sprite == null || (!shouldTrimGame && !shouldTrimPaper))
            {
                return sprite;
            }

            var cacheKey = sprite.name + "_trimmed_for_frame";
            // The cached value is also checked against null because a destroyed Sprite compares
            // equal to null in Unity.
            if (_trimmedSpriteCache.TryGetValue(cacheKey, out var cachedSprite) && cachedSprite != null)
            {
                return cachedSprite;
            }

            var crop = shouldTrimGame
                ? new Rect(rect.x + rect.width * 0.25453126f, rect.y + rect.height * 0.2875f, rect.width * 0.49265626f, rect.height * 0.53f)
                : new Rect(rect.x + rect.width * 0.263f, rect.y + rect.height * 0.01944444f, rect.width * 0.560625f, rect.height * 0.9411111f);
            // The crop keeps the source texture and pixelsPerUnit with a centred pivot, so each
            // pixel keeps its size.
            var trimmedSprite = Sprite.Create(sprite.texture, crop, new Vector2(0.5f, 0.5f), sprite.pixelsPerUnit);
            trimmedSprite.name = cacheKey;
            _trimmedSpriteCache[cacheKey] = trimmedSprite;
            return trimmedSprite;
        }
        
        private void EnsureCompositeLayers()
        {
            // Returns at once once the layers exist, so the hierarchy is built only once per item.
            if (_backgroundImageComponent != null)
            {
                return;
            }

            _sourceImageComponent = _imageComponent != null
                ? _imageComponent
                : GetComponent<Image>();

            if (_sourceImageComponent == null)
            {
                Debug.LogError($"Image Component missing on {gameObject.name}");
                return;
            }

            // Resulting hierarchy: the item, then Background as its first child (scale 1.10,
            // masks, shadow), then Foreground inside Background (stretched, scale active/1.10).
            // The original Image stays on the item but is disabled.
            _backgroundImageComponent = CreateLayerImage("Background", _sourceImageComponent);
            var backgroundRect = _backgroundImageComponent.rectTransform;
            backgroundRect.localScale = new Vector3(BackgroundScale, BackgroundScale, 1f);
            backgroundRect.SetAsFirstSibling();
            _backgroundImageComponent.raycastTarget = false;
            // The Mask clips the foreground to the background sprite's shape while still drawing
            // that sprite; the RectMask2D additionally clips to its rectangle.
            _backgroundImageComponent.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            _backgroundImageComponent.gameObject.AddComponent<RectMask2D>();
            var backgroundShadow = _backgroundImageComponent.gameObject.AddComponent<Shadow>();
            // Black shadow at 42% alpha, offset 10 units right and 10 down, taking its alpha from
            // the graphic.
            backgroundShadow.effectColor = new Color(0f, 0f, 0f, 0.42f);
            backgroundShadow.effectDistance = new Vector2(10f, -10f);
            backgroundShadow.useGraphicAlpha = true;

            var foregroundImage = CreateLayerImage("Foreground", _sourceImageComponent);
            var foregroundRect = foregroundImage.rectTransform;
            foregroundRect.SetParent(_backgroundImageComponent.rectTransform, false);
            foregroundRect.anchorMin = Vector2.zero;
            foregroundRect.anchorMax = Vector2.one;
            foregroundRect.offsetMin = Vector2.zero;
            foregroundRect.offsetMax = Vector2.zero;
            var foregroundScale = _activeForegroundScale / BackgroundScale;
            foregroundRect.localScale = new Vector3(foregroundScale, foregroundScale, 1f);
            foregroundRect.SetAsLastSibling();

            _sourceImageComponent.raycastTarget = false;
            _sourceImageComponent.enabled = false;
            // From here on, colour, visibility and scale calls go to the foreground layer, not to
            // the original Image.
            _imageComponent = foregroundImage;
        }

        private void ApplyCompositeScaleCorrection()
        {
            if (_backgroundImageComponent == null || _imageComponent == null)
            {
                return;
            }

            _backgroundImageComponent.rectTransform.localScale = new Vector3(BackgroundScale, BackgroundScale, 1f);

            var foregroundScale = _activeForegroundScale / BackgroundScale;
            _imageComponent.rectTransform.localScale = new Vector3(foregroundScale, foregroundScale, 1f);
        }

        private static bool IsYuipaper(Sprite sprite)
        {
            // Matches when either the sprite name or its texture name equals a_yuipaper, without
            // regard to case.
            return sprite != null
                && (string.Equals(sprite.name, "a_yuipaper", System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(sprite.texture != null ? sprite.texture.name : string.Empty, "a_yuipaper", System.StringComparison.OrdinalIgnoreCase));
        }


        private Image CreateLayerImage(string objectName, Image sourceImage)
        {
            // The layer gets a CanvasRenderer so its Image can draw, is parented under this item
            // without keeping its world position and is stretched to fill it.
            var layerObject = new GameObject(objectName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var layerRect = layerObject.GetComponent<RectTransform>();
            layerRect.SetParent(transform, false);
            layerRect.anchorMin = Vector2.zero;
            layerRect.anchorMax = Vector2.one;
            layerRect.offsetMin = Vector2.zero;
            layerRect.offsetMax = Vector2.zero;

            var layerImage = layerObject.GetComponent<Image>();
            // The source's appearance is copied only at creation; later changes to the source are
            // not mirrored.
            layerImage.sprite = sourceImage.sprite;
            layerImage.color = sourceImage.color;
            layerImage.material = sourceImage.material;
            layerImage.type = sourceImage.type;
            layerImage.preserveAspect = sourceImage.preserveAspect;
            layerImage.raycastTarget = sourceImage.raycastTarget;
            layerImage.maskable = sourceImage.maskable;

            return layerImage;
        }

        private void Awake()
        {
            // References left empty in the Inspector are filled from this object, and an error is
            // logged for each one still missing.
            if (_imageComponent == null) _imageComponent = GetComponent<Image>();
            if (_rectTransform == null) _rectTransform = GetComponent<RectTransform>();

            if (_imageComponent == null)
                Debug.LogError($"Image Component missing on {gameObject.name}");

            if (_rectTransform == null)
                Debug.LogError($"Rect Transform missing on {gameObject.name}");
        }

        /// <summary>
        /// 色を設定
        /// </summary>
        public void SetColor(Color color)
        {
            if (_imageComponent != null)
            {
                _imageComponent.color = color;
            }
        }
        
        /// <summary>
        /// 表示/非表示を設定
        /// </summary>
        public void SetVisibility(bool visibled)
        {
            // The current foreground follows the flag, and the original source Image always stays
            // off. The background shows only when visible and it has a sprite, and any other child
            // Image follows the flag.
            if (_imageComponent != null)
            {
                _imageComponent.enabled = visibled;
            }

            foreach (var image in GetComponentsInChildren<Image>(true))
            {
                if (image == _imageComponent)
                {
                    continue;
                }

                if (image == _sourceImageComponent)
                {
                    image.enabled = false;
                }
                else if (image == _backgroundImageComponent)
                {
                    image.enabled = visibled && image.sprite != null;
                }
                else
                {
                    image.enabled = visibled;
                }
            }
        }

        /// <summary>
        /// 位置を設定
        /// </summary>
        public void SetPosition(Vector2 position)
        {
            if (_rectTransform != null)
            {
                _rectTransform.anchoredPosition = position;
            }
        }

        /// <summary>
        /// スケールを設定
        /// </summary>
        public void SetScale(float scale)
        {
            if (_rectTransform == null)
            {
                return;
            }

            // Example: with a composite background, a scale of 1 and a yuipaper sprite, the
            // foreground gets 1/1.10*1.5 ≈ 1.364 locally, which the 1.10 background brings to 1.5
            // and the item's 0.63 to about 0.945 overall.
            if (_hasCompositeBackground && _backgroundImageComponent != null && _imageComponent != null)
            {
                _rectTransform.localScale = new Vector3(BackgroundFrameScale, BackgroundFrameScale, 1f);

                var foregroundScale = scale / BackgroundScale * _activeForegroundScale;
                _imageComponent.rectTransform.localScale = new Vector3(foregroundScale, foregroundScale, 1f);
                return;
            }

            // Without a composite background, the requested scale applies directly to the whole
            // item.
            _rectTransform.localScale = new Vector3(scale, scale, 1f);
        }
    }
}
