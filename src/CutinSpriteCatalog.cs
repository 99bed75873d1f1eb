/*
 * Asset that stores the cut-in prefab and a list of named cut-in sprites. CutinController loads it
 * from Resources by name and calls FindCutinSprite to turn a script's cut-in name into a sprite.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NovelGame
{
    [CreateAssetMenu(fileName = "CutinSpriteCatalog", menuName = "NovelGame/Cutin Sprite Catalog")]
    public class CutinSpriteCatalog : ScriptableObject
    {
        [SerializeField] private GameObject _cutinImagePrefab;
        [SerializeField] private List<CutinSpriteEntry> _cutinSprites = new();

        public GameObject CutinImagePrefab => _cutinImagePrefab;

        public Sprite FindCutinSprite(string cutinName)
        {
            if (string.IsNullOrWhiteSpace(cutinName))
            {
                return null;
            }

            // The name is trimmed and compared without regard to case against both the entry's
            // name and the sprite's asset name. The first match in list order wins, entries
            // without a sprite are skipped, and a blank name returns null.
            var normalizedName = cutinName.Trim();
            foreach (var entry in _cutinSprites)
            {
                if (entry == null || entry.sprite == null)
                {
                    continue;
                }

                if (string.Equals(entry.name, normalizedName, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(entry.sprite.name, normalizedName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return entry.sprite;
                }
            }

            return null;
        }

        [System.Serializable]
        private class CutinSpriteEntry
        {
            public string name;
            public Sprite sprite;
        }
    }
}
