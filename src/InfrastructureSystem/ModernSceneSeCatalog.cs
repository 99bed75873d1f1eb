/*
 * Scene component that maps names to sound-effect clips from an inspector list; it only answers
 * lookups and holds no playback state. TryResolve walks the list in order, skips entries missing a
 * clip or a name, and returns the first entry whose name matches ignoring case, together with its
 * default volume. The audio adapter finds one instance in the scene and consults it after its own
 * SE array.
 */
using System.Collections.Generic;
using NovelGame.DebugSystem;
using UnityEngine;

namespace NovelGame.InfrastructureSystem
{
    /// <summary>
    /// 参照先 sample の SeBySceneObject に対応する Modern 側の検索専用コンポーネント。
    /// 再生状態は持たない。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Modern/GameSystem/Scene SE Catalog")]
    public sealed class ModernSceneSeCatalog : MonoBehaviour
    {
        [System.Serializable]
        public sealed class SeNamedClip
        {
            public string clipName;
            public AudioClip audioClip;
            public bool playDuringSkip;
            /// <summary>
            /// Allowed range is 0 to 2, with 2 as the default. The adapter clamps playback volume
            /// to at most 1, so any value above 1 plays at 1.
            /// </summary>
            [Range(0f, 2f)] public float defaultVolume = 2f;
        }

        [SerializeField] private ScriptableObject _seCatalog;
        [SerializeField] private List<SeNamedClip> _seNamedClips = new();

        public bool TryResolve(string clipName, out AudioClip clip, out float defaultVolume)
        {
            clip = null;
            // On failure the caller gets a null clip and volume 1, matching the adapter's default
            // for SE array clips.
            defaultVolume = 1f;
            if (string.IsNullOrWhiteSpace(clipName) || _seNamedClips == null)
            {
                ModernDebugTrace.Warning(
                    "Infrastructure",
                    $"SE resolve skipped. clipName={clipName}, catalogReady={_seNamedClips != null}",
                    this);
                return false;
            }

            for (var i = 0; i < _seNamedClips.Count; i++)
            {
                var value = _seNamedClips[i];
                // Incomplete entries are skipped rather than treated as an error.
                if (value == null || value.audioClip == null || string.IsNullOrWhiteSpace(value.clipName))
                {
                    continue;
                }

                // Ordinal comparison ignoring case; the first matching entry wins over later
                // duplicates.
                if (string.Equals(value.clipName, clipName, System.StringComparison.OrdinalIgnoreCase))
                {
                    clip = value.audioClip;
                    defaultVolume = value.defaultVolume;
                    ModernDebugTrace.Log(
                        "Infrastructure",
                        $"SE clip resolved from scene catalog. clipName={clipName}, clip={clip.name}, volume={defaultVolume}",
                        clip);
                    return true;
                }
            }

            ModernDebugTrace.Warning("Infrastructure", $"SE clip was not found in scene catalog. clipName={clipName}", this);
            return false;
        }
    }
}
