/*
 * Unity component that serves the gateway's audio requests through two AudioSources, one for BGM
 * and one for sound effects. Awake makes sure both sources exist, caches any BGM and SE catalogs
 * in the scene, and then registers HandleAudioPlayback as the gateway's audio handler, replacing
 * any earlier handler. Play requests look up a clip by name, first in the inspector arrays and
 * then in the scene catalog. Stop, pause and resume act on the sources directly. A play request
 * whose clip is not found returns false and leaves current playback untouched.
 */
namespace NovelGame.InfrastructureSystem
{
    using System;
    using NovelGame.DebugSystem;
    using UnityEngine;

    /// <summary>
    /// V1 で AudioPlaybackHandler に接続する Unity 境界。
    /// InfrastructureGateway はここへ渡された登録クリップのみを再生し、未登録時は変化を発生させない。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Modern/GameSystem/Modern Audio Playback Adapter")]
    public sealed class ModernAudioPlaybackAdapter : MonoBehaviour
    {
        /// <summary>
        /// Clips are matched by AudioClip name, ignoring case, with the first match winning. These
        /// arrays are searched before the scene catalogs.
        /// </summary>
        [SerializeField] private AudioClip[] _bgmClips = Array.Empty<AudioClip>();
        [SerializeField] private AudioClip[] _seClips = Array.Empty<AudioClip>();
        [SerializeField] private AudioSource _bgmSource;
        [SerializeField] private AudioSource _seSource;
        /// <summary>
        /// Applied to the BGM source on every successful PlayBgm.
        /// </summary>
        [SerializeField] private bool _loopBgm = true;

        /// <summary>
        /// Looked up once in Awake. If the scene has no catalog, the field stays null and only the
        /// arrays are searched.
        /// </summary>
        private ModernSceneBgmCatalog _sceneBgmCatalog;
        private ModernSceneSeCatalog _sceneSeCatalog;

        private void Awake()
        {
            EnsureAudioSources();
            CacheSceneCatalogs();
            // Sources are created before registration so the handler can use them as soon as the
            // gateway calls it.
            InfrastructureGateway.Instance.RegisterAudioPlaybackHandler(HandleAudioPlayback);
            ModernDebugTrace.Log(
                "Infrastructure",
                $"audio adapter initialized. bgmSource={_bgmSource != null}, seSource={_seSource != null}, bgmCatalog={_sceneBgmCatalog != null}, seCatalog={_sceneSeCatalog != null}",
                this);
        }

        public bool HandleAudioPlayback(AudioPlaybackRequest request)
        {
            // Unity's overloaded equality treats a destroyed component as null. A call arriving
            // through the gateway's stored delegate after destruction therefore returns false
            // without touching the sources.
            if (this == null)
            {
                return false;
            }

            ModernDebugTrace.Log(
                "Infrastructure",
                $"audio request received. action={request.Action}, audioId={request.AudioId}, volume={request.Volume}",
                this);

            switch (request.Action)
            {
                case AudioPlaybackAction.PlayBgm:
                    return TryPlayBgm(request.AudioId, request.Volume);
                case AudioPlaybackAction.StopBgm:
                    // Stop, pause and resume return true without checking which clip is loaded or
                    // whether anything is playing.
                    _bgmSource.Stop(); return true;
                case AudioPlaybackAction.PauseBgm:
                    _bgmSource.Pause(); return true;
                case AudioPlaybackAction.ResumeBgm:
                    _bgmSource.UnPause(); return true;
                case AudioPlaybackAction.PlaySe:
                    return TryPlaySe(request.AudioId, request.Volume);
                case AudioPlaybackAction.StopSe:
                    // Stops the whole SE source, including all one-shots playing on it. The
                    // request's id is not used.
                    _seSource.Stop(); return true;
                default:
                    return false;
            }
        }

        private void CacheSceneCatalogs()
        {
            if (_sceneBgmCatalog == null)
            {
                // FindObjectsInactive.Include lets a catalog on an inactive object count. If
                // several exist, any one of them may be returned.
                _sceneBgmCatalog = FindAnyObjectByType<ModernSceneBgmCatalog>(FindObjectsInactive.Include);
            }

            if (_sceneSeCatalog == null)
            {
                _sceneSeCatalog = FindAnyObjectByType<ModernSceneSeCatalog>(FindObjectsInactive.Include);
            }
        }

        private bool TryPlayBgm(string audioId, float volume)
        {
            if (!TryFindBgmClip(audioId, out var clip, out var defaultVolume))
            {
                ModernDebugTrace.Warning("Infrastructure", $"BGM clip was not found. audioId={audioId}", this);
                return false;
            }

            _bgmSource.clip = clip;
            // A volume of 0 or less means "use the default". For example, request 0 with an array
            // clip gives 0.8, and request 1.5 is clamped to 1.
            _bgmSource.volume = Mathf.Clamp01(volume <= 0f ? defaultVolume : volume);
            _bgmSource.loop = _loopBgm;
            _bgmSource.Play();
            ModernDebugTrace.Log(
                "Infrastructure",
                $"BGM started. clip={clip.name}, volume={_bgmSource.volume}, loop={_bgmSource.loop}",
                _bgmSource);
            return true;
        }

        private bool TryPlaySe(string audioId, float volume)
        {
            if (!TryFindSeClip(audioId, out var clip, out var defaultVolume))
            {
                ModernDebugTrace.Warning("Infrastructure", $"SE clip was not found. audioId={audioId}", this);
                return false;
            }

            // SE catalog defaults can be as high as 2, but Clamp01 caps them at 1. For example,
            // request 0 with a catalog default of 2 plays at 1. The log shows the requested
            // volume, not the applied one.
            _seSource.PlayOneShot(clip, Mathf.Clamp01(volume <= 0f ? defaultVolume : volume));
            ModernDebugTrace.Log(
                "Infrastructure",
                $"SE played. clip={clip.name}, volume={volume}",
                _seSource);
            return true;
        }

        private void EnsureAudioSources()
        {
            if (_bgmSource == null)
            {
                // Sources added here carry AudioSource defaults and sit on this GameObject.
                _bgmSource = gameObject.AddComponent<AudioSource>();
                ModernDebugTrace.Log(
                    "Infrastructure",
                    "BGM AudioSource was missing, so a new one was added.",
                    _bgmSource);
            }

            if (_seSource == null)
            {
                _seSource = gameObject.AddComponent<AudioSource>();
                ModernDebugTrace.Log(
                    "Infrastructure",
                    "SE AudioSource was missing, so a new one was added.",
                    _seSource);
            }
        }

        private bool TryFindBgmClip(string audioId, out AudioClip clip, out float defaultVolume)
        {
            // Clips found in the array use 0.8. A catalog hit overwrites this with the entry's own
            // default.
            defaultVolume = 0.8f;
            if (TryFindClip(audioId, _bgmClips, out clip))
            {
                return true;
            }

            return _sceneBgmCatalog != null && _sceneBgmCatalog.TryResolve(audioId, out clip, out defaultVolume);
        }

        private bool TryFindSeClip(string audioId, out AudioClip clip, out float defaultVolume)
        {
            defaultVolume = 1f;
            if (TryFindClip(audioId, _seClips, out clip))
            {
                return true;
            }

            return _sceneSeCatalog != null && _sceneSeCatalog.TryResolve(audioId, out clip, out defaultVolume);
        }

        /// <summary>
        /// Returns false for a blank id or a null array. Null entries are skipped, and the first
        /// clip whose name matches ordinally ignoring case wins.
        /// </summary>
        private static bool TryFindClip(string audioId, AudioClip[] clips, out AudioClip clip)
        {
            clip = null;
            if (string.IsNullOrWhiteSpace(audioId) || clips == null)
            {
                return false;
            }

            for (var i = 0; i < clips.Length; i++)
            {
                var value = clips[i];
                if (value != null && string.Equals(value.name, audioId, StringComparison.OrdinalIgnoreCase))
                {
                    clip = value;
                    return true;
                }
            }

            return false;
        }
    }
}
