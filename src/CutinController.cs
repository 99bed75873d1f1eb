/*
 * Plays a one-shot cut-in: a prefab named in a catalog loaded from Resources is instantiated under
 * a full-stretch display root, given a cut-in sprite and a character body sprite, slid in from the
 * right, held at the centre, slid out to the left, then destroyed. GetOrCreate returns the scene's
 * controller or adds one to the display root. PlayCutin is a coroutine, so a caller that yields on
 * it waits for the exit slide. Only the instance in _currentInstance is tracked, and starting a
 * new cut-in destroys the one still showing.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace NovelGame
{
    /// <summary>
    /// _Cut_XXX を表示して横方向にスライドさせ、表示開始時に SE を鳴らす。
    /// </summary>
    public class CutinController : MonoBehaviour
    {
        private const string DisplayRootName = "CutinDisplay";
        private const string CatalogResourceName = "CutinSpriteCatalog";
        private const string CharacterObjectName = "Character";
        /// <summary>
        /// The three phases add up to 0.16 + 0.42 + 0.13 = 0.71 seconds of motion per cut-in.
        /// </summary>
        private const float EntranceDuration = 0.16f;
        private const float CenterHoldDuration = 0.42f;
        private const float ExitDuration = 0.13f;
        /// <summary>
        /// This width is used whenever the parent or the cut-in rect reports a width of zero or
        /// less, for example before layout has run.
        /// </summary>
        private const float DefaultCanvasWidth = 1920f;
        /// <summary>
        /// These Y values are written to the Character child for three specific character names;
        /// any other name keeps the prefab's Y.
        /// </summary>
        private const float NaokoCharacterY = -892f;
        private const float ManacaCharacterY = -789f;
        private const float YasuhimeCharacterY = -484f;

        private CutinSpriteCatalog _catalog;
        private RectTransform _displayRoot;
        private GameObject _currentInstance;

        /// <summary>
        /// Any controller already in the scene wins, even one not on the display root; only when
        /// none exists is a new one attached to the root, which is found by name or created.
        /// </summary>
        public static CutinController GetOrCreate()
        {
            var existing = FindFirstObjectByType<CutinController>();
            if (existing != null)
            {
                return existing;
            }

            var displayRoot = FindOrCreateDisplayRoot();
            var controller = displayRoot.gameObject.AddComponent<CutinController>();
            controller._displayRoot = displayRoot;
            return controller;
        }

        public IEnumerator PlayCutin(string characterName, string expressionName, string cutinImageName)
        {
            // The catalog is loaded lazily; if the Resources lookup fails, _catalog stays null and
            // the load is tried again on the next call.
            EnsureCatalog();
            if (_catalog == null || _catalog.CutinImagePrefab == null)
            {
                Debug.LogWarning("cutin: CutinSpriteCatalog または CutinImage prefab が見つかりません。");
                yield break;
            }

            var characterSprite = ResolveCharacterSprite(characterName, expressionName);
            var cutinSprite = _catalog.FindCutinSprite(cutinImageName);
            if (characterSprite == null || cutinSprite == null)
            {
                Debug.LogWarning($"cutin: 画像解決に失敗しました。character={characterName}, express={expressionName}, cutin={cutinImageName}");
                yield break;
            }

            // Destroying the previous instance first keeps at most one cut-in on screen.
            ClearCurrentInstance();
            var displayRoot = EnsureDisplayRoot();
            _currentInstance = Instantiate(_catalog.CutinImagePrefab, displayRoot);
            _currentInstance.name = "CutinImage";

            var cutinImage = _currentInstance.GetComponent<Image>();
            var characterImage = FindChildImage(_currentInstance.transform, CharacterObjectName);
            if (cutinImage == null || characterImage == null)
            {
                Debug.LogWarning("cutin: CutinImage prefab に必要な Image / Character がありません。");
                // A prefab that lacks either Image is destroyed right away, so a half-set-up
                // cut-in is not left on screen.
                ClearCurrentInstance();
                yield break;
            }

            cutinImage.sprite = cutinSprite;
            characterImage.sprite = characterSprite;
            ApplyCharacterPosition(characterImage.rectTransform, characterName);
            cutinImage.preserveAspect = true;
            characterImage.preserveAspect = true;
            // The Mask clips the Character child to the cut-in image's shape, and showMaskGraphic
            // keeps the cut-in image itself drawn.
            EnsureMaskGraphic(_currentInstance);

            // The instance is captured here so that if another PlayCutin replaces _currentInstance
            // during the animation, this coroutine does not destroy the newer cut-in afterwards.
            var playedInstance = _currentInstance;
            var cutinTransform = _currentInstance.GetComponent<RectTransform>();
            var soundSettings = _currentInstance.GetComponent<CutinSoundSettings>();
            if (soundSettings != null)
            {
                // The sound effect starts together with the entrance slide, not after it.
                soundSettings.Play();
            }

            yield return AnimateCutin(cutinTransform);
            if (_currentInstance == playedInstance)
            {
                ClearCurrentInstance();
            }
        }

        private static RectTransform FindOrCreateDisplayRoot()
        {
            // GameObject.Find only returns active objects. A found object without a RectTransform
            // is ignored, and a second root with the same name is created.
            var existing = GameObject.Find(DisplayRootName);
            if (existing != null && existing.TryGetComponent<RectTransform>(out var existingRect))
            {
                return existingRect;
            }

            // With no Canvas in the scene, the new root stays at the top level of the hierarchy,
            // outside any canvas.
            var canvas = FindFirstObjectByType<Canvas>();
            var go = new GameObject(DisplayRootName, typeof(RectTransform));
            var rect = go.GetComponent<RectTransform>();
            if (canvas != null)
            {
                rect.SetParent(canvas.transform, false);
            }

            // Stretch anchors with zero offsets make the root fill its parent, and being the last
            // sibling makes it draw above the other children.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.SetAsLastSibling();
            return rect;
        }

        private RectTransform EnsureDisplayRoot()
        {
            if (_displayRoot == null)
            {
                _displayRoot = FindOrCreateDisplayRoot();
            }

            // The root is moved to the last sibling again on every play, so it stays above UI that
            // was added after it was created.
            _displayRoot.SetAsLastSibling();
            return _displayRoot;
        }

        private void EnsureCatalog()
        {
            if (_catalog == null)
            {
                _catalog = Resources.Load<CutinSpriteCatalog>(CatalogResourceName);
            }
        }

        private Sprite ResolveCharacterSprite(string characterName, string expressionName)
        {
            if (SpriteDatabase.Instance == null)
            {
                Debug.LogWarning("cutin: SpriteDatabase.Instance が見つかりません。");
                return null;
            }

            // A blank character name becomes an empty string and a blank expression becomes
            // "default". The lookup always asks for ViewMode.Body with "default" as the third
            // argument, and it yields null when no sprite info is returned.
            var normalizedCharacter = string.IsNullOrWhiteSpace(characterName) ? "" : characterName.Trim();
            var normalizedExpression = string.IsNullOrWhiteSpace(expressionName) ? "default" : expressionName.Trim();
            var spriteInfo = SpriteDatabase.Instance.GetSpriteInfo(normalizedCharacter, ViewMode.Body, "default", normalizedExpression);
            return spriteInfo?.Image;
        }

        private static Image FindChildImage(Transform root, string childName)
        {
            // Inactive children are searched as well; the first Image whose object name matches
            // exactly, with case-sensitive comparison, is returned.
            foreach (var image in root.GetComponentsInChildren<Image>(true))
            {
                if (image.gameObject.name == childName)
                {
                    return image;
                }
            }

            return null;
        }

        private static void ApplyCharacterPosition(RectTransform characterTransform, string characterName)
        {
            if (characterTransform == null || string.IsNullOrWhiteSpace(characterName))
            {
                return;
            }

            // Names are trimmed and compared without regard to case, so a name with surrounding
            // spaces or different case still matches. Only Y is changed; X keeps the prefab's
            // value.
            var normalizedName = characterName.Trim();
            var anchored = characterTransform.anchoredPosition;
            if (string.Equals(normalizedName, "naoko", System.StringComparison.OrdinalIgnoreCase))
            {
                anchored.y = NaokoCharacterY;
            }
            else if (string.Equals(normalizedName, "manaca", System.StringComparison.OrdinalIgnoreCase))
            {
                anchored.y = ManacaCharacterY;
            }
            else if (string.Equals(normalizedName, "yasuhime", System.StringComparison.OrdinalIgnoreCase))
            {
                anchored.y = YasuhimeCharacterY;
            }

            characterTransform.anchoredPosition = anchored;
        }

        private static void EnsureMaskGraphic(GameObject cutinObject)
        {
            var mask = cutinObject.GetComponent<Mask>();
            if (mask == null)
            {
                mask = cutinObject.AddComponent<Mask>();
            }

            mask.showMaskGraphic = true;
        }

        private IEnumerator AnimateCutin(RectTransform cutinTransform)
        {
            if (cutinTransform == null)
            {
                yield break;
            }

            var parent = cutinTransform.parent as RectTransform;
            // Example: with a parent 1920 wide and a cut-in 1920 wide, offscreenX = 960 + 960 =
            // 1920. With centred anchors and pivot, the cut-in starts fully off the right edge and
            // ends at -1920, fully off the left edge.
            var parentWidth = parent != null && parent.rect.width > 0f ? parent.rect.width : DefaultCanvasWidth;
            var cutinWidth = cutinTransform.rect.width > 0f ? cutinTransform.rect.width : DefaultCanvasWidth;
            var offscreenX = parentWidth * 0.5f + cutinWidth * 0.5f;
            // Only X is animated; the prefab's Y is kept for the whole sequence.
            var centeredPosition = new Vector2(0f, cutinTransform.anchoredPosition.y);
            cutinTransform.anchoredPosition = new Vector2(offscreenX, centeredPosition.y);

            // OutQuint slows the entrance as it reaches the centre, and InQuint speeds the exit up
            // as it leaves.
            var sequence = DOTween.Sequence();
            sequence.Append(cutinTransform.DOAnchorPos(centeredPosition, EntranceDuration).SetEase(Ease.OutQuint));
            sequence.AppendInterval(CenterHoldDuration);
            sequence.Append(cutinTransform.DOAnchorPos(new Vector2(-offscreenX, centeredPosition.y), ExitDuration).SetEase(Ease.InQuint));
            // Waiting for the sequence here is what makes a caller of PlayCutin block until the
            // cut-in has left the screen.
            yield return sequence.WaitForCompletion();
        }

        private void ClearCurrentInstance()
        {
            if (_currentInstance == null)
            {
                return;
            }

            var rectTransform = _currentInstance.GetComponent<RectTransform>();
            if (rectTransform != null)
            {
                // Tweens that target this RectTransform are killed before the object is destroyed.
                DOTween.Kill(rectTransform);
            }

            Destroy(_currentInstance);
            _currentInstance = null;
        }
    }

    /// <summary>
    /// Cut 画像プレハブ上で SE 設定を持つためのマーカー。
    /// </summary>
    public class CutinSoundSettings : MonoBehaviour
    {
        /// <summary>
        /// Serialized on the prefab; an empty or whitespace-only name makes Play do nothing.
        /// </summary>
        [SerializeField] private string _seName = "A_Snap_Finger";
        [SerializeField] private float _volumeScale = 1.0f;

        public string SeName => _seName;
        public float VolumeScale => _volumeScale;

        public void Play()
        {
            if (string.IsNullOrWhiteSpace(_seName) || SEManager.Instance == null)
            {
                return;
            }

            // The name is trimmed before it is passed on, and nothing plays when no SEManager
            // instance exists.
            SEManager.Instance.PlaySE(_seName.Trim(), _volumeScale);
        }
    }
}
