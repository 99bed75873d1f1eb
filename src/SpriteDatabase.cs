/*
 * Stores character sprites grouped by character and looks them up by mode, outfit and expression.
 * SpriteInfo describes one sprite, and CharacterSpriteCollection groups sprites under a character
 * name as edited in the Inspector. SpriteDatabase, a scene singleton, builds a case-insensitive
 * dictionary from name to sprite list in Awake. Queries return null or an empty list until that
 * dictionary exists and whenever nothing matches, and a separate no-image sprite is exposed for
 * callers to use as a fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace NovelGame
{
    [Serializable]
    public class SpriteInfo
    {
        public ViewMode Mode;
        public string Outfit;
        public string Expression;
        public Sprite Image;

        public SpriteInfo(ViewMode mode, string outfit, string expression, Sprite image)
        {
            this.Mode = mode;
            this.Outfit = outfit;
            this.Expression = expression;
            this.Image = image;
        }

        /// <summary>
        /// Builds mode_outfit_expression with the mode's enum name lowercased, so outfit "school"
        /// and expression "happy" end in "_school_happy".
        /// </summary>
        public string GetSpriteName()
        {
            return ModeToString(Mode) + "_" + Outfit + "_" + Expression;
        }      

        private string ModeToString(ViewMode mode)
        {
            return mode.ToString().ToLower();
        }        

    }
        
    [Serializable]
    public class CharacterSpriteCollection
    {
        public string characterName;
        public List<SpriteInfo> sprites = new List<SpriteInfo>();
    }

    public class SpriteDatabase : MonoBehaviour
    {
        [SerializeField]
        private List<CharacterSpriteCollection> characterSpriteCollections = new List<CharacterSpriteCollection>();
                
        [SerializeField] private Sprite _noImageSprite;
        private Dictionary<string, List<SpriteInfo>> _spriteLookup;
        public static SpriteDatabase Instance { get; private set; }
        private void Awake()
        {
            // The first instance becomes Instance and builds the lookup; any later instance
            // destroys its whole GameObject, including other components on it.
            if (Instance == null)
            {
                Instance = this;
                InitializeLookup();
            }
            else if (Instance != this)
            {
                Destroy(gameObject);
            }
        }

        private void InitializeLookup()
        {
            // Keys ignore case, so names that differ only in case collide; the first collection
            // wins and later ones only log a warning. The dictionary stores the serialized lists
            // themselves, not copies.
            _spriteLookup = new Dictionary<string, List<SpriteInfo>>(StringComparer.OrdinalIgnoreCase);
            foreach (var collection in characterSpriteCollections)
            {
                if (!string.IsNullOrEmpty(collection.characterName) && !_spriteLookup.ContainsKey(collection.characterName))
                {
                    _spriteLookup.Add(collection.characterName, collection.sprites);
                }
                else
                {
                    Debug.LogWarning($"SpriteDatabase: Duplicate or empty characterName found: '{collection.characterName}'");
                }
            }
        }

                /// <param name="characterName">キャラクター名</param>
        /// <param name="mode">表示モード (full, face)</param>
        /// <param name="outfit">服装 (school, casual など)</param>
        /// <param name="expression">表情 (neutral, happy, sad など)</param>
        /// <returns>見つかったSpriteInfo、またはnull</returns>
        public SpriteInfo GetSpriteInfo(string characterName, ViewMode mode, string outfit, string expression)
        {
            // _spriteLookup is null on any instance whose Awake did not build it, such as a
            // duplicate being destroyed.
            if (_spriteLookup == null || string.IsNullOrEmpty(characterName)) return null;

            if (_spriteLookup.TryGetValue(characterName, out List<SpriteInfo> collection))
            {
                // Returns the first sprite in list order whose mode matches exactly and whose
                // outfit and expression match ignoring case, so later duplicates are never
                // returned.
                return collection.FirstOrDefault(s => s.Mode == mode && 
                                                     s.Outfit.Equals(outfit, StringComparison.OrdinalIgnoreCase) && 
                                                     s.Expression.Equals(expression, StringComparison.OrdinalIgnoreCase));
            }
            return null;
        }

        /// <summary>
        /// キャラクターのデフォルト表情を取得
        /// </summary>
        /// <param name="characterName">キャラクター名</param>
        /// <param name="viewMode">表示モード</param>
        /// <param name="outfit">指定した服装</param>    
        /// <returns>デフォルトのSpriteInfo、またはnull</returns>
        public SpriteInfo GetDefaultSpriteInfo(string characterName, ViewMode viewMode, string outfit = "default") 
        {
            // 表情は "default" 
            return GetSpriteInfo(characterName, viewMode, outfit, "default"); 
        }

        /// <summary>
        /// 指定キャラクターのスプライト一覧を返す
        /// </summary>
        public List<SpriteInfo> GetAllSpritesForCharacter(string characterName)
        {
            // A miss returns a new empty list, but a hit returns the stored list itself, so
            // changes made by the caller alter what later lookups see.
            if (_spriteLookup == null || string.IsNullOrEmpty(characterName))
                return new List<SpriteInfo>();

            _spriteLookup.TryGetValue(characterName, out List<SpriteInfo> collection);
            return collection ?? new List<SpriteInfo>();
        }

        public List<CharacterSpriteCollection> GetAllSpriteCollections()
        {
            // Returns the serialized list itself, including entries that InitializeLookup skipped
            // as duplicates or empty names.
            return characterSpriteCollections;
        }

        public Sprite GetNoImageSprite()
        {
            return _noImageSprite;
        }
    }
}
