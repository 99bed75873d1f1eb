using System.Collections.Generic;
using UnityEngine;

namespace NovelGame
{
    /// <summary>
    /// Registers BGM metadata used by BGMManager.
    /// </summary>
    [CreateAssetMenu(fileName = "BGMCatalog", menuName = "NovelGame/Audio/BGM Catalog")]
    public class BGMCatalogSO : ScriptableObject
    {
        [System.Serializable]
        public class Entry
        {
            [Tooltip("BGM の識別名。再生時はこの名前で指定する。")]
            public string clipName;

            [Tooltip("再生する AudioClip。")]
            public AudioClip audioClip;

            [Tooltip("この BGM のデフォルト音量。")]
            [Range(0f, 1f)] public float defaultVolume = 0.8f;

            [Tooltip("ループ再生するかどうか。")]
            public bool loop = true;

            [Tooltip("スキップ中でもこの BGM を再生し続けるかどうか。")]
            public bool playDuringSkip = true;

            [Tooltip("ループ開始位置（秒）。0 なら通常ループ。")]
            [Min(0)] public float loopStartTime;

            [Tooltip("ループ終了位置（秒）。0 ならクリップの長さ。")]
            [Min(0)] public float loopEndTime;

            [Tooltip("シームレスループのクロスフェード時間（秒）。")]
            [Range(0.05f, 2f)] public float loopCrossfadeDuration = 0.5f;
        }

        [SerializeField] private List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Read-only view for lookup code; entries are copied into runtime clips when the BGM
        /// dictionary is built.
        /// </summary>
        public IReadOnlyList<Entry> Entries => _entries;

        /// <summary>
        /// BGMManager uses the catalog only when this is true, so an assigned but empty catalog
        /// falls back to the inline list.
        /// </summary>
        public bool HasEntries => _entries != null && _entries.Count > 0;
    }
}
