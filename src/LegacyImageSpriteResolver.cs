/*
 * Picks the Sprite to show for an ImageInfo. For non-character images, and for all images when no
 * SpriteDatabase can be found, it does a plain lookup of spriteName in the given dictionary and
 * gives null if the name is absent. Character images (parent "chara") try the dictionary first,
 * then the SpriteDatabase by a name parsed into base, view, outfit and expression, then three
 * dictionary fallbacks built from the character's current outfit with defaults substituted in. A
 * fallback hit rewrites imageInfo.spriteName, so afterwards the caller's ImageInfo names the
 * sprite actually used.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NovelGame
{
    public static class LegacyImageSpriteResolver
    {
        public static Sprite ResolveSprite(Dictionary<string, Sprite> textToSprite, ImageInfo imageInfo)
        {
            Sprite sprite = null;
            SpriteDatabase spriteDatabase = FindSpriteDatabase();

            if (spriteDatabase != null && imageInfo.parentObjectName == "chara")
            {
                string originalSpriteName = imageInfo.spriteName;

                if (textToSprite.ContainsKey(originalSpriteName))
                {
                    sprite = textToSprite[originalSpriteName];
                    return sprite;
                }

                Sprite resolvedFromDatabase = ResolveSpriteFromDatabase(originalSpriteName, spriteDatabase);
                if (resolvedFromDatabase != null)
                {
                    return resolvedFromDatabase;
                }

                // Looked up by imageName, not by sprite name, to get the base name and current
                // outfit that the fallback keys are built from; without character data, no
                // fallback is tried.
                CharacterInfo.CharacterData charData = CharacterInfo.Instance != null
                    ? CharacterInfo.Instance.GetCharacterBySpriteName(imageInfo.imageName)
                    : null;
                if (charData == null)
                {
                    return sprite;
                }

                string baseName = charData.SpriteName;
                string outfit = charData.CurrentOutfit;
                string prefix = baseName + "_body_" + outfit + "_";
                string rawExpression = "";
                // Recovers the expression only if the sprite name used the current outfit; for
                // example, with base "hero" and outfit "casual", "hero_body_casual_smile" gives
                // "smile". Any other outfit leaves the expression empty and skips the second
                // fallback.
                if (originalSpriteName.StartsWith(prefix))
                {
                    rawExpression = originalSpriteName.Substring(prefix.Length);
                }

                // The fallbacks go from closest to most generic: current outfit with the default
                // expression, then the default outfit with the requested expression, then the
                // default outfit and default expression.
                string fallback1 = baseName + "_body_" + outfit + "_default";
                if (textToSprite.ContainsKey(fallback1))
                {
                    sprite = textToSprite[fallback1];
                    Debug.LogWarning($"ImageManager: Sprite '{originalSpriteName}' not found. Using fallback (expression -> default): '{fallback1}'.");
                    imageInfo.spriteName = fallback1;
                    return sprite;
                }

                if (!string.IsNullOrEmpty(rawExpression))
                {
                    string fallback2 = baseName + "_body_default_" + rawExpression;
                    if (textToSprite.ContainsKey(fallback2))
                    {
                        sprite = textToSprite[fallback2];
                        Debug.LogWarning($"ImageManager: Sprite '{originalSpriteName}' not found. Using fallback (outfit -> default): '{fallback2}'.");
                        imageInfo.spriteName = fallback2;
                        return sprite;
                    }
                }

                string fallback3 = baseName + "_body_default_default";
                if (textToSprite.ContainsKey(fallback3))
                {
                    sprite = textToSprite[fallback3];
                    Debug.LogWarning($"ImageManager: Sprite '{originalSpriteName}' and other fallbacks not found. Using ultimate fallback: '{fallback3}'.");
                    imageInfo.spriteName = fallback3;
                    return sprite;
                }

                return sprite;
            }

            if (textToSprite.ContainsKey(imageInfo.spriteName))
            {
                sprite = textToSprite[imageInfo.spriteName];
            }

            return sprite;
        }

        private static Sprite ResolveSpriteFromDatabase(string spriteName, SpriteDatabase spriteDatabase)
        {
            if (spriteDatabase == null || string.IsNullOrWhiteSpace(spriteName))
            {
                return null;
            }

            string normalizedSpriteName = spriteName.Trim();
            ViewMode viewMode;
            string marker;
            // Body names are checked first, so a name containing both markers is read as a body
            // sprite; matching ignores case.
            int markerIndex = normalizedSpriteName.IndexOf("_body_", System.StringComparison.OrdinalIgnoreCase);
            if (markerIndex >= 0)
            {
                viewMode = ViewMode.Body;
                marker = "_body_";
            }
            else
            {
                markerIndex = normalizedSpriteName.IndexOf("_face_", System.StringComparison.OrdinalIgnoreCase);
                if (markerIndex < 0)
                {
                    return null;
                }

                viewMode = ViewMode.Face;
                marker = "_face_";
            }

            string baseName = normalizedSpriteName.Substring(0, markerIndex);
            string suffix = normalizedSpriteName.Substring(markerIndex + marker.Length);
            // Only the first underscore splits outfit from expression, so
            // "hero_face_school_big_smile" gives outfit "school" and expression "big_smile".
            int suffixSeparatorIndex = suffix.IndexOf('_');
            // Rejects an empty base, an empty outfit (underscore at position 0, or no underscore
            // at all) and an empty expression (underscore as the last character).
            if (string.IsNullOrWhiteSpace(baseName) || suffixSeparatorIndex <= 0 || suffixSeparatorIndex >= suffix.Length - 1)
            {
                return null;
            }

            string outfit = suffix.Substring(0, suffixSeparatorIndex);
            string expression = suffix.Substring(suffixSeparatorIndex + 1);
            SpriteInfo exactSprite = spriteDatabase.GetSpriteInfo(baseName, viewMode, outfit, expression);
            if (exactSprite != null && exactSprite.Image != null)
            {
                return exactSprite.Image;
            }

            // When the exact outfit and expression have no image, this falls back to the
            // database's default for this base and view.
            SpriteInfo defaultSprite = spriteDatabase.GetDefaultSpriteInfo(baseName, viewMode, "default");
            return defaultSprite != null ? defaultSprite.Image : null;
        }

        private static SpriteDatabase FindSpriteDatabase()
        {
            if (SpriteDatabase.Instance != null)
            {
                return SpriteDatabase.Instance;
            }

            return Object.FindFirstObjectByType<SpriteDatabase>();
        }
    }
}
