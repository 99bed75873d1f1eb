/*
 * Holds an asset-editable list of sound-effect entries, each pairing a name with a clip, a
 * skip-playback flag and a default volume from 0 to 2, and exposes the list read-only. HasEntries
 * is false for a null or empty list, which lets a consumer fall back to other data.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NovelGame
{
    /// <summary>
    /// Registers SE metadata used by SEManager.
    /// </summary>
    [CreateAssetMenu(fileName = "SECatalog", menuName = "NovelGame/Audio/SE Catalog")]
    public class SECatalogSO : ScriptableObject
    {
        [System.Serializable]
        public class Entry
        {
            [Tooltip("SE の識別名。再生時はこの名前で指定する。")]
            public string clipName;

            [Tooltip("再生する AudioClip。")]
            public AudioClip audioClip;

            [Tooltip("スキップ中でもこの SE を再生するかどうか。")]
            public bool playDuringSkip;

            [Tooltip("この SE のデフォルト音量。")]
            [Range(0f, 2f)] public float defaultVolume = 2.0f;
        }

        [SerializeField] private List<Entry> _entries = new List<Entry>();
        public IReadOnlyList<Entry> Entries => _entries;

        public bool HasEntries => _entries != null && _entries.Count > 0;
    }
}
