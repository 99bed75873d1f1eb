/*
 * Scene component that maps names to BGM clips from an inspector list; it only answers lookups and
 * holds no playback state. TryResolve walks the list in order, skips entries missing a clip or a
 * name, and returns the first entry whose name matches ignoring case, together with its default
 * volume. The audio adapter finds one instance in the scene and asks it only after its own BGM
 * array has no match. Each lookup logs its outcome.
 */
using System.Collections.Generic;
using NovelGame.DebugSystem;
using UnityEngine;

namespace NovelGame.InfrastructureSystem
{
    /// <summary>
    /// 参照先 sample project の BgmScriptableObject に対応する Modern 側の検索専用コンポーネント。
    /// 再生状態は持たない。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Modern/GameSystem/Scene BGM Catalog")]
    public sealed class ModernSceneBgmCatalog : MonoBehaviour
    {
        [System.Serializable]
        public sealed class BgmNamedClip
        {
            public string clipName;
            public AudioClip audioClip;
            [Min(0f)] public float loopStartTime;
            [Min(0f)] public float loopEndTime;
            /// <summary>
            /// Returned as TryResolve's defaultVolume. The adapter uses it only when the requested
            /// volume is 0 or less.
            /// </summary>
            [Range(0f, 1f)] public float defaultVolume = 0.8f;
            public bool loop = true;
            public bool playDuringSkip = true;
            [Range(0.05f, 2f)] public float loopCrossfadeDuration = 0.5f;
        }

        [SerializeField] private ScriptableObject _bgmCatalog;
        [SerializeField] private List<BgmNamedClip> _bgmNamedClips = new();

        public bool TryResolve(string clipName, out AudioClip clip, out float defaultVolume)
        {
            // Outputs are set first, so every failing path hands the caller a null clip and volume
            // 0.8.
            clip = null;
            defaultVolume = 0.8f;
            // A blank name or a missing list logs a warning and fails without scanning.
            if (string.IsNullOrWhiteSpace(clipName) || _bgmNamedClips == null)
            {
                ModernDebugTrace.Warning(
                    "Infrastructure",
                    $"BGM resolve skipped. clipName={clipName}, catalogReady={_bgmNamedClips != null}",
                    this);
                return false;
            }

            for (var i = 0; i < _bgmNamedClips.Count; i++)
            {
                var value = _bgmNamedClips[i];
                // Entries lacking a clip or a name are skipped, so a nameless entry can never
                // match.
                if (value == null || value.audioClip == null || string.IsNullOrWhiteSpace(value.clipName))
                {
                    continue;
                }

                // Ordinal comparison ignoring case: "Title" matches an entry named "title". With
                // duplicate names, the earliest entry wins.
                if (string.Equals(value.clipName, clipName, System.StringComparison.OrdinalIgnoreCase))
                {
                    clip = value.audioClip;
                    defaultVolume = value.defaultVolume;
                    ModernDebugTrace.Log(
                        "Infrastructure",
                        $"BGM clip resolved from scene catalog. clipName={clipName}, clip={clip.name}, volume={defaultVolume}",
                        clip);
                    return true;
                }
            }

            // Reached when no usable entry matches. The adapter then logs its own "not found"
            // warning as well.
            ModernDebugTrace.Warning("Infrastructure", $"BGM clip was not found in scene catalog. clipName={clipName}", this);
            return false;
        }
    }
}
