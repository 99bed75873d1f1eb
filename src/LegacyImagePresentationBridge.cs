/*
 * Gives static, call-anywhere access to the scene's image manager by forwarding each call to the
 * ImageManager held by the first GameManager found in the scene. Nothing is cached: the manager is
 * looked up again on every call, so it follows whichever GameManager is currently loaded. The
 * three layer-effect methods check for a missing manager, log a warning and return. The other
 * methods forward the call without that check.
 */
using UnityEngine;

namespace NovelGame
{
    public static class LegacyImagePresentationBridge
    {
        private static ImageManager ImageManager
        {
            // Runs a scene-wide search on each access and yields null when no GameManager exists
            // or its imageManager is unset.
            get
            {
                GameManager gameManager = Object.FindFirstObjectByType<GameManager>();
                return gameManager != null ? gameManager.imageManager : null;
            }
        }

        public static void PutImage(ImageInfo imageInfo)
        {
            ImageManager.PutImage(imageInfo);
        }

        public static void RemoveImage(string imageName)
        {
            ImageManager.RemoveImage(imageName);
        }

        public static void MoveImage(ActionImageInfo actionImageInfo, CharacterInfo.CharacterData character, ImageSettings parsedSettings)
        {
            ImageManager.MoveImage(actionImageInfo, character, parsedSettings);
        }

        public static System.Collections.Generic.List<ImageInfo> GetImageInfo()
        {
            return ImageManager.GetImageInfo();
        }

        public static void PutCharacterIcon(string characterName, string iconName, bool playSE, float waitPercentage)
        {
            ImageManager.PutCharacterIcon(characterName, iconName, playSE, waitPercentage);
        }

        public static void ChangeColorImage(string spriteName, string colorCode)
        {
            ImageManager.ChangeColorImage(spriteName, colorCode);
        }

        public static void SetAllCharactersToColor(string colorCode)
        {
            ImageManager.SetAllCharactersToColor(colorCode);
        }

        public static void SetLayerDistortion(string layerName, bool enabled = true)
        {
            ImageManager imageManager = ImageManager;
            if (imageManager == null)
            {
                Debug.LogWarning("LegacyImagePresentationBridge: ImageManager が見つからないため distlayer を適用できません。");
                return;
            }

            imageManager.SetLayerDistortion(layerName, enabled);
        }

        public static void SetLayerDistortionForDuration(string layerName, float duration, System.Action callback = null)
        {
            ImageManager imageManager = ImageManager;
            if (imageManager == null)
            {
                Debug.LogWarning("LegacyImagePresentationBridge: ImageManager が見つからないため blurlayer を適用できません。");
                // The callback is still invoked, so a caller waiting for the effect to end can
                // carry on even though nothing was applied.
                callback?.Invoke();
                return;
            }

            imageManager.SetLayerDistortionForDuration(layerName, duration, callback);
        }

        public static void ShakeLayerForDuration(string layerName, float duration, float strength, System.Action callback = null)
        {
            ImageManager imageManager = ImageManager;
            if (imageManager == null)
            {
                Debug.LogWarning("LegacyImagePresentationBridge: ImageManager が見つからないため shakelayer を適用できません。");
                // As in the blur case, the callback runs at once so the caller's sequence is not
                // left waiting.
                callback?.Invoke();
                return;
            }

            imageManager.ShakeLayerForDuration(layerName, duration, strength, callback);
        }
    }
}
