/*
 * ScriptableObject loaded from Resources before the first scene loads, holding a menu config CSV
 * asset, menu config text and one sprite for code in the same assembly. Load only returns the
 * cached instance and never loads the asset itself.
 */
using UnityEngine;

namespace NovelGame
{
    internal sealed class PlayerRuntimeContentCatalog : ScriptableObject
    {
        private const string ResourcePath = "Generated/PlayerRuntimeContentCatalog";

        /// <summary>
        /// LoadBeforeFirstScene sets this field; it stays null if no asset exists at ResourcePath,
        /// so callers of Load must handle null.
        /// </summary>
        private static PlayerRuntimeContentCatalog _loadedCatalog;

        [SerializeField]
        private TextAsset _menuConfigCsv;

        [SerializeField, TextArea]
        private string _menuConfigText;

        [SerializeField]
        private Sprite _fileArrowSelectedSprite;

        internal TextAsset MenuConfigCsv
        {
            get { return _menuConfigCsv; }
        }

        internal string MenuConfigText
        {
            get { return _menuConfigText; }
        }

        internal Sprite FileArrowSelectedSprite
        {
            get { return _fileArrowSelectedSprite; }
        }

        internal static PlayerRuntimeContentCatalog Load()
        {
            return _loadedCatalog;
        }

        /// <summary>
        /// BeforeSceneLoad runs before the first scene's Awake calls, so the catalog is already
        /// cached when scene objects call Load.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void LoadBeforeFirstScene()
        {
            _loadedCatalog = Resources.Load<PlayerRuntimeContentCatalog>(ResourcePath);
        }
    }
}
