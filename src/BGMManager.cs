/*
 * Plays named background music through a pool of AudioSources on one object that persists across
 * scene loads. Tracks are looked up in a name-keyed dictionary that is built once in Awake from
 * the catalog asset or the Inspector list. Public calls and the two subscribed game events lead
 * into coroutines that ramp source volumes with the fade curves. Tracks with a loop start point
 * are handled by a monitor coroutine that crossfades between a primary and a secondary source on
 * each pass. The current name, the loop source pair, the paused flag and the coroutine handles are
 * shared state, and each new play resets them first so it does not compete with an older fade.
 * Save and load exchange the name, the pause flag and the playback time as a dictionary through
 * GetBGMState and RestoreBGMState.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

namespace NovelGame
{
    public class BGMManager : MonoBehaviour
    {
        /// <summary>
        /// Backing field for the singleton. Awake sets it on the first instance and OnDestroy
        /// clears it only when the destroyed object is that instance.
        /// </summary>
        private static BGMManager instance;
        public static BGMManager Instance
        {
            get
            {
                // Every read passes the cached field to
                // PersistentManagerBootstrapper.EnsureBGMManager and stores whatever comes back,
                // so the getter's result depends on that call.
                instance = PersistentManagerBootstrapper.EnsureBGMManager(instance);
                return instance;
            }
        }

        /// <summary>
        /// When the catalog is assigned and reports HasEntries, RebuildBGMDictionary registers only
        /// its entries and ignores _bgmNamedClips completely.
        /// </summary>
        [Header("BGM Asset Management")]
        [Tooltip("Optional BGM catalog. If unset, the list below is used.")]
        [SerializeField] private BGMCatalogSO _bgmCatalog;

        // List of BGM resources to register (edited in the Inspector)
        [Tooltip("Registered BGM clip list used at runtime.")]
        [SerializeField] private List<BGMNamedClip> _bgmNamedClips = new List<BGMNamedClip>();

        /// <summary>
        /// Used only by the fallback pass of GetAvailableAudioSource when no source is idle. It
        /// keeps its value between calls, so repeated fallbacks rotate through the pool instead of
        /// reusing one slot.
        /// </summary>
        private int _currentSourceIndex = 0;  // GetAvailableAudioSource用のインデックス保持

        /// <summary>
        /// This is a minimum pool size. InitializeManagerComponents adds sources until the count is
        /// reached and keeps every AudioSource already on the object, even when there are more of
        /// them than this count.
        /// </summary>
        [Header("Audio Configuration")]
        [SerializeField] private int _audioSourceCount = GameConstants.Audio.BGM_AUDIO_SOURCE_COUNT;  // Number of AudioSources to create for crossfading

        /// <summary>
        /// Order matters: GetAvailableAudioSource returns the first idle entry, so sources earlier
        /// in the list are reused first.
        /// </summary>
        private List<AudioSource> _audioSources = new List<AudioSource>();  // AudioSource list

        [Header("Crossfade Settings")]
        [SerializeField] private float _defaultCrossfadeDuration = GameConstants.Audio.DEFAULT_CROSSFADE_DURATION;  // Default crossfade duration
        /// <summary>
        /// Both curves are evaluated at normalized fade time t. The fade-in curve scales the target
        /// volume and the fade-out curve scales the volume a source had when its fade began, so the
        /// defaults run 0 to 1 and 1 to 0.
        /// </summary>
        [SerializeField] private AnimationCurve _fadeInCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
        [SerializeField] private AnimationCurve _fadeOutCurve = AnimationCurve.EaseInOut(0, 1, 1, 0);

        [Header("Audio Mixer Settings")]
        [Tooltip("AudioMixer used for BGM output.")]
        public AudioMixer audioMixer;
        /// <summary>
        /// Start reads this parameter once to capture the baseline. BGMFadeOutExecute drives it
        /// toward MIN_DB, and StopAllFadeCoroutines writes the baseline back.
        /// </summary>
        [Tooltip("AudioMixer parameter name for BGM volume.")]
        public string bgmVolumeParameter = "BGMVolume";  // AudioMixer volume parameter name
        /// <summary>
        /// Each pooled source is routed to the first group that FindMatchingGroups returns for this
        /// name.
        /// </summary>
        [SerializeField] private string _bgmMixerGroupName = "BGM";

        /// <summary>
        /// One registry entry. Entries built from the catalog are new copies, but list entries go
        /// into the dictionary by reference, so the dictionary and the Inspector list share the
        /// same objects.
        /// </summary>
        [System.Serializable]
        public class BGMNamedClip
        {
            [Tooltip("Unique BGM name used by commands and catalogs.")]
            public string clipName;                // BGM name
            [Tooltip("Audio clip played for this BGM entry.")]
            public AudioClip audioClip;            // BGM file
            [Range(0f, 1f)]
            [Tooltip("Default BGM volume, from 0.0 to 1.0.")]
            public float defaultVolume = 0.8f;    // Default volume
            [Tooltip("Whether this BGM should loop.")]
            public bool loop = true;              // Whether to loop
            [Tooltip("Whether this BGM may continue during skip.")]
            public bool playDuringSkip = true;    // Play during skip or not

            /// <summary>
            /// A seamless loop runs only when loop is true and both loopStartTime and
            /// loopCrossfadeDuration are above zero. Example: on a 120 s clip with start 10, end 0
            /// and crossfade 0.5, the monitor begins crossfading at 119.5 s, and the other source
            /// starts from 10 s.
            /// </summary>
            [Min(0)]
            [Tooltip("Loop start time in seconds. Zero uses normal looping.")]
            public float loopStartTime; // Loop start position (0 means normal loop)
            /// <summary>
            /// With zero the clip's full length is the loop end. Otherwise this value becomes the
            /// end used by the loop monitor, even if it is shorter than the clip.
            /// </summary>
            [Min(0)]
            [Tooltip("Loop end time in seconds. Zero uses the clip length.")]
            public float loopEndTime; // Loop end position (0 means clip end)
            [Range(0.05f, 2f)]
            [Tooltip("Crossfade duration used for seamless loop playback.")]
            public float loopCrossfadeDuration = 0.5f; // Crossfade duration for loop
        }

        /// <summary>
        /// Keyed by clipName. The first valid entry for a name wins, and entries with no name or no
        /// clip are never added.
        /// </summary>
        private Dictionary<string, BGMNamedClip> _bgmDictionary;  // Quick lookup dictionary
        /// <summary>
        /// The empty string means nothing is current. PlayBGM and CrossfadeToBGM compare against it
        /// to ignore a request for the track already set.
        /// </summary>
        private string _currentBGM = "";     // Currently playing BGM name
        private string _previousBGM = "";        // Previously playing BGM name
        /// <summary>
        /// The four handles are stored so a later call can stop exactly the coroutine it replaces.
        /// StopAllFadeCoroutines covers the fade, crossfade and loop monitor handles, but not the
        /// pause/resume or restore handles.
        /// </summary>
        private Coroutine _fadeCoroutine;    // Current Coroutine for fade
        private Coroutine _crossfadeCoroutine; // Current Coroutine for crossfade
        private Coroutine _restoreCoroutine; // Current Coroutine for BGM restoration
        private Coroutine _loopMonitorCoroutine; // Current Coroutine for loop monitor
        /// <summary>
        /// A multiplier from 0 to 1. Each source's effective volume is the entry's defaultVolume
        /// times this value, for example 0.8 × 0.5 = 0.4.
        /// </summary>
        private float _masterVolume = 1.0f;  // Master volume

        /// <summary>
        /// Both the loop monitor and the loop crossfade stop advancing while this is true, so time
        /// spent paused does not count toward a fade.
        /// </summary>
        private bool _isPaused;  // Track pause state
        private Coroutine _pauseResumeCoroutine; // Track pause/resume coroutine
        /// <summary>
        /// A value in mixer decibels, not a 0–1 volume.
        /// </summary>
        private float _originalMasterVolume; // Mixer volume captured on Start

        // Track which AudioClip each AudioSource is playing
        private Dictionary<AudioSource, BGMNamedClip> _sourceToClipMap = new Dictionary<AudioSource, BGMNamedClip>();

        // Track primary/secondary loop sources (for seamless crossfade)
        private AudioSource _loopPrimarySource;    // Current primary loop source
        /// <summary>
        /// Receives the clip at loopStartTime during each loop crossfade. It then swaps roles with
        /// the primary, so the two sources alternate on every pass.
        /// </summary>
        private AudioSource _loopSecondarySource; // Secondary loop source
        /// <summary>
        /// While true the monitor waits and ExecuteLoopCrossfade refuses a second start, so two
        /// loop crossfades never overlap on the same pair.
        /// </summary>
        private bool _isLoopCrossfading = false; // Whether loop crossfade is running

        private void Awake()
        {
            // The first instance claims the singleton, survives scene loads, builds its pool and
            // registry, and subscribes to events. When instance already equals this, neither
            // branch runs and nothing is set up here.
            if (instance == null)
            {
                instance = this;
                DontDestroyOnLoad(gameObject);
                InitializeManagerComponents();

                // Subscribe to game events
                SubscribeToGameEvents();
            }
            else if (instance != this)
            {
                // Destroy takes effect later in the frame, so the duplicate's own sources are
                // silenced first to keep them from being heard before the object goes away.
                StopAttachedAudioSourcesForDuplicate();
                Destroy(gameObject);
                return;
            }
        }

        private void StopAttachedAudioSourcesForDuplicate()
        {
            // Only this duplicate's components are touched; the live manager's sources are on a
            // different object.
            AudioSource[] sources = GetComponents<AudioSource>();
            for (int i = 0; i < sources.Length; i++)
            {
                AudioSource source = sources[i];
                if (source == null)
                {
                    continue;
                }

                source.Stop();
                source.clip = null;
                source.volume = 0f;
            }
        }

        private void OnDestroy()
        {
            // Unsubscribe from game events
            UnsubscribeFromGameEvents();

            // OnDestroy also runs for duplicates that never subscribed. Removing a handler that
            // was never added to a C# event does nothing, so the unsubscribe above is harmless for
            // them.
            if (instance == this)
            {
                instance = null;
            }
        }

        // Capture Mixer volume on Start.
        private void Start()
        {
            // Captures the mixer's dB level once, so a cut-short mixer fade can restore the level
            // it started from.
            if (audioMixer != null)
            {
                audioMixer.GetFloat(bgmVolumeParameter, out _originalMasterVolume);
            }
        }

        /// <summary>
        /// Subscribe to game events
        /// </summary>
        private void SubscribeToGameEvents()
        {
            // The events are static, so without the matching removal in OnDestroy they would keep
            // calling a destroyed manager.
            GameEvents.OnBGMRequested += HandleBGMRequested;
            GameEvents.OnVolumeChanged += HandleVolumeChanged;
        }

        /// <summary>
        /// Unsubscribe from game events
        /// </summary>
        private void UnsubscribeFromGameEvents()
        {
            GameEvents.OnBGMRequested -= HandleBGMRequested;
            GameEvents.OnVolumeChanged -= HandleVolumeChanged;
        }

        /// <summary>
        /// Handle BGM requests from commands
        /// </summary>
        private void HandleBGMRequested(string bgmName, float fadeTime)
        {
            // fadeTime becomes the fade-in length. Zero or a negative value plays the track at
            // once.
            PlayBGM(bgmName, fadeTime);
        }

        /// <summary>
        /// Handle volume changes from options
        /// </summary>
        private void HandleVolumeChanged(float volume)
        {
            SetVolume(volume);
        }

        private void InitializeManagerComponents()
        {
            // Sources already on the object are adopted before any are created. Example: one
            // existing source with a count of 2 means one more is added.
            AudioSource[] existing = GetComponents<AudioSource>();
            _audioSources.Clear();

            for (int i = 0; i < existing.Length; i++)
            {
                // Each source starts silent with playOnAwake off, so nothing sounds until a play
                // call sets its clip and volume.
                ConfigureAudioSource(existing[i]);
                _audioSources.Add(existing[i]);
            }

            while (_audioSources.Count < _audioSourceCount)
            {
                AudioSource newSource = gameObject.AddComponent<AudioSource>();
                ConfigureAudioSource(newSource);
                _audioSources.Add(newSource);
            }

            // Build BGM registry
            RebuildBGMDictionary();
        }

        private void ConfigureAudioSource(AudioSource source)
        {
            source.playOnAwake = false;
            source.volume = 0f;
            AssignAudioMixerGroup(source);
        }

        private bool IsBGMNamedClipValid(BGMNamedClip namedClip)
        {
            // An entry is usable only with an object, a non-empty name and a clip. Anything else
            // is dropped silently at registration.
            return namedClip != null && !string.IsNullOrEmpty(namedClip.clipName) && namedClip.audioClip != null;
        }

        private void RebuildBGMDictionary()
        {
            // The dictionary is replaced rather than cleared, so callers never see a half-built
            // registry from an earlier build.
            _bgmDictionary = new Dictionary<string, BGMNamedClip>();

            if (_bgmCatalog != null && _bgmCatalog.HasEntries)
            {
                foreach (BGMCatalogSO.Entry entry in _bgmCatalog.Entries)
                {
                    AddBGMToDictionary(CreateRuntimeBGMNamedClip(entry));
                }
                // Returning here makes the catalog and the Inspector list mutually exclusive.
                return;
            }

            if (_bgmNamedClips == null)
            {
                return;
            }

            foreach (BGMNamedClip namedClip in _bgmNamedClips)
            {
                AddBGMToDictionary(namedClip);
            }
        }

        private void AddBGMToDictionary(BGMNamedClip namedClip)
        {
            if (!IsBGMNamedClipValid(namedClip))
            {
                return;
            }

            // Duplicate names are ignored rather than overwritten, so the earlier entry in the
            // catalog or list keeps the name.
            if (_bgmDictionary.ContainsKey(namedClip.clipName))
            {
                return;
            }

            _bgmDictionary.Add(namedClip.clipName, namedClip);
        }

        private BGMNamedClip CreateRuntimeBGMNamedClip(BGMCatalogSO.Entry entry)
        {
            // A null catalog entry becomes null, and AddBGMToDictionary then drops it as invalid.
            if (entry == null)
            {
                return null;
            }

            return new BGMNamedClip
            {
                clipName = entry.clipName,
                audioClip = entry.audioClip,
                defaultVolume = entry.defaultVolume,
                loop = entry.loop,
                playDuringSkip = entry.playDuringSkip,
                loopStartTime = entry.loopStartTime,
                loopEndTime = entry.loopEndTime,
                loopCrossfadeDuration = entry.loopCrossfadeDuration
            };
        }

        private void AssignAudioMixerGroup(AudioSource source)
        {
            // Without a mixer, a group name or a source, the source keeps its existing output
            // unchanged.
            if (audioMixer != null && !string.IsNullOrEmpty(_bgmMixerGroupName) && source != null)
            {
                AudioMixerGroup[] groups = audioMixer.FindMatchingGroups(_bgmMixerGroupName);
                if (groups.Length > 0)
                {
                    source.outputAudioMixerGroup = groups[0];
                }
            }
        }


        public void PlayBGM(string name, float fadeInDuration = 0, float? volumeOverride = null)
        {
            // TryGetValue throws ArgumentNullException for a null name. An unregistered name only
            // logs a warning.
            if (!_bgmDictionary.TryGetValue(name, out BGMNamedClip namedClip))
            {
                Debug.LogWarning($"PlayBGM: BGM '{name}' is not registered.");
                return;
            }

            // Return early if skip is active and this clip should be skipped during skip
            if (IsSkipActive() && !namedClip.playDuringSkip)
            {
                return;
            }

            // Return early if this BGM is already playing
            if (_currentBGM == name && IsPlaying())
            {
                // IsPlaying checks every pooled source, and a paused source does not count as
                // playing. A repeat request for the current name while paused therefore restarts
                // the track.
                return;
            }

            // Use provided volume if given, otherwise keep current master volume
            if (volumeOverride.HasValue)
            {
                // The override is clamped and applied through SetVolume, which also retunes every
                // source that currently holds a registered clip.
                _masterVolume = Mathf.Clamp01(volumeOverride.Value);
                SetVolume(_masterVolume);
            }

            // Stopping earlier fades first keeps an old fade from writing volumes onto the source
            // this call is about to use.
            StopAllFadeCoroutines();

            // Stop current BGM and play new one with fade-in
            if (fadeInDuration > 0)
            {
                // All sources are cut before the fade, so the new track rises from silence instead
                // of crossfading. CrossfadeToBGM is the path that blends.
                StopAllAudioSources();
                _fadeCoroutine = StartCoroutine(FadeInCoroutine(namedClip, fadeInDuration));
            }
            else
            {
                PlayImmediate(namedClip);
            }
        }

        public void CrossfadeToBGM(string name, float duration = -1)
        {
            // Any negative value, including the default of -1, selects the Inspector crossfade
            // duration.
            if (duration < 0) duration = _defaultCrossfadeDuration;

            if (!_bgmDictionary.TryGetValue(name, out BGMNamedClip namedClip))
            {
                Debug.LogWarning($"CrossfadeToBGM: BGM '{name}' is not registered.");
                return;
            }

            // Return early if already playing requested BGM
            if (_currentBGM == name)
            {
                // Unlike PlayBGM, this check ignores whether anything is audible. A matching name
                // alone ends the call.
                return;
            }

            StopAllFadeCoroutines();

            // Stop all sources except the current one
            AudioSource currentSource = _loopPrimarySource;
            // Only the current primary survives, so it can fade out. When there is no primary,
            // every source is stopped and the new track only fades in.
            StopAllAudioSourcesExcept(currentSource);

            // Reset loop source references (new clip setup will happen in CrossfadeCoroutine)
            _loopSecondarySource = null;
            // Any secondary left from a loop crossfade has just been stopped, so its reference is
            // dropped. CrossfadeCoroutine picks a fresh pair.
            _isLoopCrossfading = false;

            _crossfadeCoroutine = StartCoroutine(CrossfadeCoroutine(namedClip, duration));
        }

        private void PlayImmediate(BGMNamedClip namedClip)
        {
            // After this stop every source is idle, so GetAvailableAudioSource returns the first
            // non-null source in the pool.
            StopAllAudioSources();

            AudioSource source = GetAvailableAudioSource();
            source.clip = namedClip.audioClip;
            source.volume = namedClip.defaultVolume * _masterVolume;

            // Set loop setting (disable loop if seamless loop settings are present)
            if (namedClip.loop && namedClip.loopStartTime > 0 && namedClip.loopCrossfadeDuration > 0)
            {
                // Native looping is switched off because the monitor starts the loop section on
                // the other source. Leaving it on would also wrap the primary back to 0 s.
                source.loop = false;
                SetupSeamlessLoop(source, namedClip);
            }
            else
            {
                source.loop = namedClip.loop;
            }

            source.Play();

            // The map entry lets a fading resume find this track's defaultVolume for the source.
            _sourceToClipMap[source] = namedClip;
            _loopPrimarySource = source;

            _previousBGM = _currentBGM;
            _currentBGM = namedClip.clipName;
        }

        private void SetupSeamlessLoop(AudioSource primarySource, BGMNamedClip namedClip)
        {
            // The primary is chosen before the secondary, and the secondary excludes it, so the
            // pair is always two different sources when the pool allows.
            _loopPrimarySource = primarySource;
            _loopSecondarySource = GetAvailableAudioSource(exclude: primarySource);

            // Stop existing loop monitor coroutine
            if (_loopMonitorCoroutine != null)
            {
                // Only one monitor may run, so any earlier one is stopped before the new one
                // starts.
                StopCoroutine(_loopMonitorCoroutine);
            }

            _loopMonitorCoroutine = StartCoroutine(SeamlessLoopCoroutine(namedClip));
        }

        private IEnumerator SeamlessLoopCoroutine(BGMNamedClip namedClip)
        {
            // The guards repeat PlayImmediate's seamless-loop conditions, so a monitor started
            // with other settings ends at once.
            if (_loopPrimarySource == null || namedClip == null || !namedClip.loop || namedClip.loopStartTime <= 0)
            {
                yield break;
            }

            AudioClip clip = namedClip.audioClip;
            // This is the loop end, not necessarily the clip's length.
            float clipLength = namedClip.loopEndTime > 0 ? namedClip.loopEndTime : clip.length;
            float crossfadeDuration = namedClip.loopCrossfadeDuration;

            // Basic validation for loop settings
            if (namedClip.loopStartTime >= clipLength || (clipLength - namedClip.loopStartTime) < crossfadeDuration)
            {
                // Invalid settings fall back to native looping from 0 s. Example: start 119.8 and
                // end 120 leave only 0.2 s, which is shorter than a 0.5 s crossfade.
                Debug.LogWarning($"BGM '{namedClip.clipName}' loop settings are invalid. Normal loop is used.");
                if (_loopPrimarySource != null)
                {
                    _loopPrimarySource.loop = true;
                }
                yield break;
            }

            // Example: end 120 and crossfade 0.5 give 119.5, so the fade finishes exactly at the
            // loop end.
            float crossfadeStartTime = clipLength - crossfadeDuration;

            // Every caller starts the source only after setting this loop up, so the first check
            // waits one frame for the source to be playing.
            yield return null;

            // The loop continues while the primary plays or playback is paused. It ends once the
            // primary stops or StopAllAudioSources clears the reference.
            while (_loopPrimarySource != null && (_loopPrimarySource.isPlaying || _isPaused))
            {
                // Wait during pause state
                if (_isPaused || _isLoopCrossfading)
                {
                    yield return null;
                    continue;
                }

                // If playback time is near the end point, start crossfade
                if (_loopPrimarySource.time >= crossfadeStartTime)
                {
                    // Waits for the whole crossfade to finish before swapping, so the old primary
                    // is already stopped when it becomes the secondary for the next pass. Run as a
                    // nested enumerator, so stopping this monitor also ends a crossfade in flight.
                    yield return ExecuteLoopCrossfade(namedClip);

                    // Swap primary/secondary for next loop
                    AudioSource temp = _loopPrimarySource;
                    // After the swap the new primary is playing from loopStartTime, so the next
                    // crossfade waits until its time reaches crossfadeStartTime again.
                    _loopPrimarySource = _loopSecondarySource;
                    _loopSecondarySource = temp;
                }

                // Checked once per frame, so the crossfade can begin up to one frame after
                // crossfadeStartTime.
                yield return null;
            }
        }

        private IEnumerator ExecuteLoopCrossfade(BGMNamedClip namedClip)
        {
            // Without a secondary source no crossfade is possible, and the primary simply runs
            // out.
            if (_loopSecondarySource == null || _isLoopCrossfading)
            {
                yield break;
            }

            _isLoopCrossfading = true;

            float duration = namedClip.loopCrossfadeDuration;
            // The master volume is read once here, so a SetVolume call during this crossfade only
            // reaches the secondary at the next pass.
            float targetVolume = namedClip.defaultVolume * _masterVolume;

            // Start loop start position on secondary source
            _loopSecondarySource.clip = namedClip.audioClip;
            // The secondary starts at the loop start point and is silent until the first faded
            // frame.
            _loopSecondarySource.time = namedClip.loopStartTime;
            _loopSecondarySource.volume = 0f;
            // The monitor, not native looping, keeps this source cycling.
            _loopSecondarySource.loop = false;
            _loopSecondarySource.Play();

            _sourceToClipMap[_loopSecondarySource] = namedClip;

            float elapsed = 0f;
            // The fade-out scales from the primary's actual volume, which may differ from the
            // target after a SetVolume call.
            float primaryStartVolume = _loopPrimarySource != null ? _loopPrimarySource.volume : 0f;

            while (elapsed < duration)
            {
                // elapsed does not grow while paused, so the crossfade resumes where it stopped.
                if (_isPaused)
                {
                    yield return null;
                    continue;
                }

                // Unscaled time keeps the crossfade running when Time.timeScale is 0. Example: a
                // 0.5 s duration with 0.1 s frames gives t = 0.2 after the first frame.
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / duration);

                // Fade out primary source
                if (_loopPrimarySource != null && _loopPrimarySource.isPlaying)
                {
                    _loopPrimarySource.volume = primaryStartVolume * _fadeOutCurve.Evaluate(t);
                }

                // Fade in secondary source
                if (_loopSecondarySource != null)
                {
                    _loopSecondarySource.volume = targetVolume * _fadeInCurve.Evaluate(t);
                }

                yield return null;
            }

            // Stop and clean up primary source
            if (_loopPrimarySource != null)
            {
                // The old primary is stopped but keeps its clip. It becomes the next secondary,
                // and ExecuteLoopCrossfade sets its clip again anyway.
                _loopPrimarySource.Stop();
                _sourceToClipMap.Remove(_loopPrimarySource);
            }
            if (_loopSecondarySource != null)
            {
                // The final volume is pinned, because the last curve sample may fall short of the
                // target.
                _loopSecondarySource.volume = targetVolume;
            }

            _isLoopCrossfading = false;
        }

        public void StopBGM(float fadeOutDuration = 0)
        {
            // A pending restore or pause/resume coroutine could otherwise start or unpause audio
            // after the stop.
            if (_restoreCoroutine != null)
            {
                StopCoroutine(_restoreCoroutine);
                _restoreCoroutine = null;
            }

            if (_pauseResumeCoroutine != null)
            {
                StopCoroutine(_pauseResumeCoroutine);
                _pauseResumeCoroutine = null;
            }

            StopAllFadeCoroutines();

            // The names and the paused flag are cleared at once, even when the sources are still
            // fading out.
            _currentBGM = "";
            _previousBGM = "";
            _isPaused = false;

            if (fadeOutDuration > 0)
            {
                // FadeOutCoroutine snapshots the sources playing now, fades them, then calls
                // StopAllAudioSources.
                _fadeCoroutine = StartCoroutine(FadeOutCoroutine(fadeOutDuration, true));
            }
            else
            {
                StopAllAudioSources();
            }
        }

        public void FadeOutBGM(float duration)
        {
            // Only the previous fade is stopped here. The crossfade and loop monitor keep running
            // until the mixer fade ends in StopBGM.
            if (_fadeCoroutine != null)
            {
                StopCoroutine(_fadeCoroutine);
            }
            _fadeCoroutine = StartCoroutine(BGMFadeOutExecute(duration));
        }

        private void StopAllAudioSources()
        {
            // Stop loop monitor coroutine
            if (_loopMonitorCoroutine != null)
            {
                StopCoroutine(_loopMonitorCoroutine);
                _loopMonitorCoroutine = null;
            }

            foreach (var source in _audioSources)
            {
                if (source != null)
                {
                    // The clip is cleared as well as stopped, because SetVolume and immediate
                    // resume treat any source with a clip as part of the current BGM.
                    source.Stop();
                    source.clip = null;
                    source.volume = 0f;

                    // Remove from map
                    _sourceToClipMap.Remove(source);
                }
            }

            // Reset loop source references
            _loopPrimarySource = null;
            _loopSecondarySource = null;
            _isLoopCrossfading = false;
        }

        // Stop all sources except the specified one (for crossfade)
        private void StopAllAudioSourcesExcept(AudioSource keepSource)
        {
            // keepSource also keeps its clip-map entry. The loop monitor and the loop references
            // are left alone; the caller resets them.
            foreach (var source in _audioSources)
            {
                if (source != null && source != keepSource)
                {
                    source.Stop();
                    source.clip = null;
                    source.volume = 0f;
                    _sourceToClipMap.Remove(source);
                }
            }
        }

        private void StopAllFadeCoroutines()
        {
            if (_fadeCoroutine != null)
            {
                StopCoroutine(_fadeCoroutine);
                _fadeCoroutine = null;
                // A mixer fade-out that is cut short, or ends in StopBGM, puts the mixer back.
                if (audioMixer != null) audioMixer.SetFloat(bgmVolumeParameter, _originalMasterVolume);
            }
            if (_crossfadeCoroutine != null)
            {
                StopCoroutine(_crossfadeCoroutine);
                _crossfadeCoroutine = null;
            }
            if (_loopMonitorCoroutine != null)
            {
                StopCoroutine(_loopMonitorCoroutine);
                _loopMonitorCoroutine = null;
            }
        }


        /// <summary>
        /// Pause BGM playback
        /// </summary>
        /// <param name="useFade">Whether to use fade-out</param>
        /// <param name="duration">Fade duration (-1 for default)</param>
        public void PauseBGM(bool useFade = false, float duration = -1f)
        {
            // A second pause is ignored, so a running fade-out-and-pause is not restarted.
            if (_isPaused)
            {
                return;
            }

            // Stop existing Pause/Resume Coroutine
            if (_pauseResumeCoroutine != null)
            {
                StopCoroutine(_pauseResumeCoroutine);
                _pauseResumeCoroutine = null;
            }

            // Use default crossfade duration if default value
            if (duration < 0)
            {
                duration = _defaultCrossfadeDuration;
            }

            // A fade of zero length, even when requested, takes the immediate path.
            if (useFade && duration > 0)
            {
                _pauseResumeCoroutine = StartCoroutine(FadeOutAndPauseCoroutine(duration));
            }
            else
            {
                // Pause immediately
                foreach (var source in _audioSources)
                {
                    // Only playing sources are paused. Stopped sources are left as they are.
                    if (source != null && source.isPlaying)
                    {
                        source.Pause();
                    }
                }
                _isPaused = true;
            }
        }

        /// <summary>
        /// Resume paused BGM
        /// </summary>
        /// <param name="useFade">Whether to use fade-in</param>
        /// <param name="duration">Fade duration (-1 for default)</param>
        public void ResumeBGM(bool useFade = false, float duration = -1f)
        {
            // Ignored unless a pause has been recorded, so calling it during normal playback
            // changes nothing.
            if (!_isPaused)
            {
                return;
            }

            // Stop existing pause/resume coroutine
            if (_pauseResumeCoroutine != null)
            {
                StopCoroutine(_pauseResumeCoroutine);
                _pauseResumeCoroutine = null;
            }

            // Use default crossfade duration if default value
            if (duration < 0)
            {
                duration = _defaultCrossfadeDuration;
            }

            if (useFade && duration > 0)
            {
                _pauseResumeCoroutine = StartCoroutine(FadeInAndResumeCoroutine(duration));
            }
            else
            {
                // Resume immediately (only paused sources)
                foreach (var source in _audioSources)
                {
                    // Every stopped source with a clip is unpaused, not just the ones PauseBGM
                    // paused.
                    if (source != null && source.clip != null && !source.isPlaying)
                    {
                        source.UnPause();
                    }
                }
                _isPaused = false;
            }
        }

        public void SetVolume(float volume)
        {
            // The value is clamped to 0–1, so 1.5 becomes 1 and -0.2 becomes 0.
            _masterVolume = Mathf.Clamp01(volume);

            // 全てのAudioSourceの音量を更新
            foreach (var source in _audioSources)
            {
                if (source != null && source.clip != null)
                {
                    // The entry is found by comparing clips, not through _sourceToClipMap. When
                    // two entries share one clip, the first one the dictionary yields supplies
                    // defaultVolume.
                    var namedClip = _bgmDictionary.Values.FirstOrDefault(c => c.audioClip == source.clip);
                    if (namedClip != null)
                    {
                        // A fade still running overwrites this value on its next frame, but fades
                        // read _masterVolume only when they start.
                        source.volume = namedClip.defaultVolume * _masterVolume;
                    }
                }
            }
        }

        public float GetVolume()
        {
            return _masterVolume;
        }

        public void LoadOptions(CurrentOptionStore.OptionRequest optionRequest)
        {
            if (optionRequest == null)
            {
                return;
            }

            // A null request is ignored and the current master volume stays.
            SetVolume(optionRequest.BgmVolume);
        }

        public string GetCurrentBGMName()
        {
            return _currentBGM;
        }

        public bool IsPlaying()
        {
            // The check covers every pooled source, so a source that is only fading out or is a
            // loop secondary counts as playing.
            return _audioSources.Any(source => source != null && source.isPlaying);
        }

        public bool HasBGM(string name)
        {
            return _bgmDictionary.ContainsKey(name);
        }

        // Basic implementation of skip state check
        private bool IsSkipActive()
        {
            return false;
        }

        /// <summary>
        /// Get current playback time
        /// </summary>
        /// <returns>Current playback time (-1 if not playing)</returns>
        public float GetCurrentPlaybackTime()
        {
            // Reads the primary source only. It returns -1 while paused, because a paused
            // AudioSource does not report isPlaying.
            if (_loopPrimarySource != null && _loopPrimarySource.isPlaying)
            {
                return _loopPrimarySource.time;
            }
            return -1f;
        }

        /// <summary>
        /// Get current BGM information
        /// </summary>
        /// <returns>Current BGM information (null if not playing)</returns>
        public BGMNamedClip GetCurrentBGMInfo()
        {
            if (string.IsNullOrEmpty(_currentBGM))
            {
                return null;
            }

            // The result is the registry object itself, so changes made by a caller affect later
            // playback of that name.
            _bgmDictionary.TryGetValue(_currentBGM, out BGMNamedClip clip);
            return clip;
        }

        /// <summary>
        /// Legacy API entry point for callers that do not provide playback options.
        /// </summary>
        public void LoadData(Dictionary<string, object> bgmState)
        {
            // Passing null options leaves the current master volume untouched.
            LoadData(bgmState, null);
        }

        /// <summary>
        /// Apply the given option settings and restore BGM state from savedata
        /// </summary>
        /// <param name="bgmState">BGM state data to restore</param>
        public void LoadData(Dictionary<string, object> bgmState, CurrentOptionStore.OptionRequest optionRequest)
        {
            if (optionRequest != null)
            {
                // Options are applied first, so the restored track's target volume uses the loaded
                // master volume.
                LoadOptions(optionRequest);
            }

            // Stop current BGM
            StopBGM();

            // Restore savedata state
            RestoreBGMState(bgmState, useFade: true);
        }

        /// <summary>
        /// Get BGM-only state
        /// Contains only BGM-specific state (SaveManager handles overall save)
        /// </summary>
        /// <returns>BGM state dictionary</returns>
        public Dictionary<string, object> GetBGMState()
        {
            // The keys are "currentBGM" as a string, "isPaused" as a bool and "playbackTime" as a
            // float, and RestoreBGMState reads exactly these names and types.
            Dictionary<string, object> state = new Dictionary<string, object>();

            // Save currently playing BGM name
            state["currentBGM"] = _currentBGM;

            // Save pause state
            state["isPaused"] = _isPaused;

            // Save current playback time
            if (!string.IsNullOrEmpty(_currentBGM) && IsPlaying())
            {
                // The time comes from the primary source, which is the one that moves on to the
                // loop section in seamless loops.
                if (_loopPrimarySource != null && _loopPrimarySource.clip != null)
                {
                    state["playbackTime"] = _loopPrimarySource.time;
                }
                else
                {
                    state["playbackTime"] = 0f;
                }
            }
            else
            {
                state["playbackTime"] = 0f;
            }

            return state;
        }


        /// <summary>
        /// Restore BGM-only state
        /// SaveManager calls this method to restore BGM state
        /// </summary>
        /// <param name="state">BGM state data to restore</param>
        public void RestoreBGMState(Dictionary<string, object> state, bool useFade = true)
        {
            // A null state, a missing or empty name, or a name that is not registered leaves
            // playback unchanged; the last case also logs.
            if (state == null) return;

            // Restore currently playing BGM
            if (state.TryGetValue("currentBGM", out object currentBGM))
            {
                string bgmName = currentBGM as string;
                if (!string.IsNullOrEmpty(bgmName))
                {
                    // Get playback time
                    float playbackTime = 0f;
                    // Only a boxed float is accepted. Any other type, such as a double produced by
                    // a serializer, leaves the time at 0.
                    if (state.TryGetValue("playbackTime", out object timeObj) && timeObj is float time)
                    {
                        playbackTime = time;
                    }

                    // Get pause state
                    bool wasPaused = false;
                    if (state.TryGetValue("isPaused", out object pausedObj) && pausedObj is bool paused)
                    {
                        wasPaused = paused;
                    }

                    // Check if BGM exists
                    if (_bgmDictionary.ContainsKey(bgmName))
                    {
                        if (useFade)
                        {
                            // Only the newest restore handle is kept, and StopBGM cancels that
                            // one.
                            _restoreCoroutine = StartCoroutine(RestoreBGMWithFadeCoroutine(bgmName, playbackTime, wasPaused));
                        }
                        else
                        {
                            // Without a fade, PlayBGM sets the primary source right away, so it
                            // can be sought on the next line.
                            PlayBGM(bgmName);

                            // Seeking happens only for times strictly inside the clip. On a 120 s
                            // clip, 30.5 is used, while 0 or 130 keeps playback at the start.
                            if (_loopPrimarySource != null && _loopPrimarySource.clip != null && playbackTime > 0 && playbackTime < _loopPrimarySource.clip.length)
                            {
                                _loopPrimarySource.time = playbackTime;
                            }

                            if (wasPaused)
                            {
                                // An immediate pause, which also sets _isPaused for the loop
                                // monitor.
                                PauseBGM();
                            }
                        }
                    }
                    else
                    {
                        Debug.LogWarning($"BGMManager: BGM '{bgmName}' was not found while restoring state.");
                    }
                }
            }
        }

        private IEnumerator RestoreBGMWithFadeCoroutine(string bgmName, float playbackTime, bool wasPaused)
        {
            // StartCoroutine runs FadeInCoroutine up to its first yield right away, so the primary
            // source is already assigned when PlayBGM returns.
            PlayBGM(bgmName, 2f);

            float waitElapsed = 0f;
            // Waits at most about one second of unscaled time for the primary to report playing
            // before seeking anyway.
            while (waitElapsed < 1f && !IsPrimarySourceReadyForRestore())
            {
                waitElapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            if (_loopPrimarySource != null && _loopPrimarySource.clip != null && playbackTime > 0 && playbackTime < _loopPrimarySource.clip.length)
            {
                _loopPrimarySource.time = playbackTime;
            }

            if (wasPaused)
            {
                PauseBGM();
            }

            // The handle is cleared so StopBGM does not try to stop a finished coroutine.
            _restoreCoroutine = null;
        }

        private bool IsPrimarySourceReadyForRestore()
        {
            return _loopPrimarySource != null && _loopPrimarySource.clip != null && _loopPrimarySource.isPlaying;
        }

        private IEnumerator FadeInCoroutine(BGMNamedClip namedClip, float duration)
        {
            // The callers stop every source first, so this returns an idle source.
            AudioSource source = GetAvailableAudioSource();
            source.clip = namedClip.audioClip;
            source.volume = 0f;

            // Set loop setting (disable loop if seamless loop settings are present)
            if (namedClip.loop && namedClip.loopStartTime > 0 && namedClip.loopCrossfadeDuration > 0)
            {
                source.loop = false;
                SetupSeamlessLoop(source, namedClip);
            }
            else
            {
                source.loop = namedClip.loop;
            }

            // Playback begins at zero volume, and the loop below raises it.
            source.Play();

            _sourceToClipMap[source] = namedClip;
            _loopPrimarySource = source;

            _previousBGM = _currentBGM;
            _currentBGM = namedClip.clipName;

            float elapsed = 0f;
            // Example: a defaultVolume of 0.8 with master 1 over 2 s puts the volume at 0.4 after
            // 1 s on the default symmetric curve.
            float targetVolume = namedClip.defaultVolume * _masterVolume;

            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = elapsed / duration;
                source.volume = targetVolume * _fadeInCurve.Evaluate(t);
                yield return null;
            }

            // Pinned after the loop, so the track always ends the fade at exactly the target
            // volume.
            source.volume = targetVolume;
        }

        private IEnumerator FadeOutCoroutine(float duration, bool stopAfterFade)
        {
            // Only sources playing at the start are faded. A source started later during the fade
            // is not touched.
            List<AudioSource> sourcesToFade = _audioSources.Where(s => s != null && s.isPlaying).ToList();
            if (sourcesToFade.Count == 0)
            {
                // With nothing playing the coroutine ends at once, even when stopAfterFade is set.
                yield break;
            }

            // Start volumes are stored so each source fades from its own level.
            Dictionary<AudioSource, float> startVolumes = sourcesToFade.ToDictionary(s => s, s => s.volume);

            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = elapsed / duration;

                foreach (var source in sourcesToFade)
                {
                    if (source != null)
                    {
                        source.volume = startVolumes[source] * _fadeOutCurve.Evaluate(t);
                    }
                }
                yield return null;
            }

            if (stopAfterFade)
            {
                // _currentBGM is cleared again here because a play call could have set it during
                // the fade.
                StopAllAudioSources();
                _currentBGM = "";
            }
        }

        private IEnumerator CrossfadeCoroutine(BGMNamedClip namedClip, float duration)
        {
            // A null current source means a plain fade-in with nothing fading out.
            AudioSource currentSource = _loopPrimarySource;
            AudioSource nextSource = GetAvailableAudioSource(exclude: currentSource);

            nextSource.clip = namedClip.audioClip;
            nextSource.volume = 0f;

            if (namedClip.loop && namedClip.loopStartTime > 0 && namedClip.loopCrossfadeDuration > 0)
            {
                nextSource.loop = false;
                // Stopping the old monitor keeps the previous track's loop crossfade from running
                // on the new primary.
                if (_loopMonitorCoroutine != null)
                {
                    StopCoroutine(_loopMonitorCoroutine);
                }
                SetupSeamlessLoop(nextSource, namedClip);
            }
            else
            {
                if (_loopMonitorCoroutine != null)
                {
                    StopCoroutine(_loopMonitorCoroutine);
                }
                nextSource.loop = namedClip.loop;
            }

            nextSource.Play();

            _sourceToClipMap[nextSource] = namedClip;
            // The primary switches before the fade begins, so playback time and saved state
            // already report the new track.
            _loopPrimarySource = nextSource;

            _previousBGM = _currentBGM;
            _currentBGM = namedClip.clipName;

            float elapsed = 0f;
            // The outgoing track fades from its actual volume. Example: 0.6 out and 0.8 in give
            // 0.3 and 0.4 at t = 0.5 on the default curves.
            float currentStartVolume = currentSource != null ? currentSource.volume : 0f;
            float nextTargetVolume = namedClip.defaultVolume * _masterVolume;

            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = elapsed / duration;

                // A source that has stopped on its own is skipped rather than given volume again.
                if (currentSource != null && currentSource.isPlaying)
                {
                    currentSource.volume = currentStartVolume * _fadeOutCurve.Evaluate(t);
                }

                nextSource.volume = nextTargetVolume * _fadeInCurve.Evaluate(t);
                yield return null;
            }

            // The old source is fully cleared, so SetVolume and immediate resume no longer treat
            // it as part of the current BGM.
            if (currentSource != null)
            {
                currentSource.Stop();
                currentSource.clip = null;
                currentSource.volume = 0f;
                _sourceToClipMap.Remove(currentSource);
            }

            nextSource.volume = nextTargetVolume;
        }

        private IEnumerator BGMFadeOutExecute(float duration)
        {
            // Without a mixer the sources fade directly and are then stopped.
            if (audioMixer == null)
            {
                yield return FadeOutCoroutine(duration, true);
                yield break;
            }

            float currentVolumeDB;
            // If the parameter cannot be read, 0 dB is used as the starting point.
            if (!audioMixer.GetFloat(bgmVolumeParameter, out currentVolumeDB))
            {
                currentVolumeDB = 0f;
            }

            float targetVolumeDB = GameConstants.Audio.MIN_DB;

            float elapsed = 0f;
            while (elapsed < duration)
            {
                float currentTime = Time.unscaledDeltaTime;
                elapsed += currentTime;

                // The fade is linear in decibels. Mathf.Lerp clamps t, so the last frame lands
                // exactly on MIN_DB.
                float t = elapsed / duration;
                // The computed value is written to the mixer each frame until StopBGM, which puts
                // the mixer back.
                float newVolumeDB = Mathf.Lerp(currentVolumeDB, targetVolumeDB, t);
                audioMixer.SetFloat(bgmVolumeParameter, newVolumeDB);

                yield return null;
            }

            // StopBGM stops this coroutine through StopAllFadeCoroutines, which also writes the
            // captured mixer level back before the sources are cut.
            StopBGM();
        }

        private IEnumerator FadeOutAndPauseCoroutine(float duration)
        {
            // The flag is set before the fade, so the loop monitor freezes and a second PauseBGM
            // is ignored for the whole fade.
            _isPaused = true;

            // The snapshot limits the pause to sources playing now.
            List<AudioSource> sourcesToPause = _audioSources.Where(s => s != null && s.isPlaying).ToList();
            if (sourcesToPause.Count == 0)
            {
                yield break;
            }

            // Each source's start volume is kept for the fade and for the reset after Pause.
            Dictionary<AudioSource, float> startVolumes = sourcesToPause.ToDictionary(s => s, s => s.volume);

            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / duration);

                foreach (var source in sourcesToPause)
                {
                    if (source != null && startVolumes.ContainsKey(source))
                    {
                        source.volume = startVolumes[source] * _fadeOutCurve.Evaluate(t);
                    }
                }
                yield return null;
            }

            // Actually pause after fade completes
            foreach (var source in sourcesToPause)
            {
                if (source != null)
                {
                    source.Pause();
                    // The volume from before the fade is put back, so an immediate ResumeBGM is
                    // heard; a fading resume starts again from silence.
                    source.volume = startVolumes[source];
                }
            }

            _pauseResumeCoroutine = null;
        }

        private IEnumerator FadeInAndResumeCoroutine(float duration)
        {
            // A paused source keeps its time, so the time > 0 test skips stopped sources that sit
            // at the start of their clip.
            List<AudioSource> sourcesToResume = _audioSources.Where(s =>
                s != null && s.clip != null && !s.isPlaying && s.time > 0f).ToList();

            if (sourcesToResume.Count == 0)
            {
                // With nothing to resume the flag is still cleared, so a later PauseBGM is
                // accepted.
                _isPaused = false;
                yield break;
            }

            // Actually resume immediately
            foreach (var source in sourcesToResume)
            {
                // Sources are unpaused before the fade, and the first loop pass sets their volume
                // near zero in the same frame.
                source.UnPause();
            }
            _isPaused = false;

            Dictionary<AudioSource, float> targetVolumes = new Dictionary<AudioSource, float>();
            foreach (var source in sourcesToResume)
            {
                if (_sourceToClipMap.TryGetValue(source, out BGMNamedClip namedClip))
                {
                    targetVolumes[source] = namedClip.defaultVolume * _masterVolume;
                }
                else
                {
                    // A source with no map entry fades up to the master volume alone.
                    targetVolumes[source] = _masterVolume;
                }
            }

            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / duration);

                foreach (var source in sourcesToResume)
                {
                    if (source != null && targetVolumes.ContainsKey(source))
                    {
                        source.volume = targetVolumes[source] * _fadeInCurve.Evaluate(t);
                    }
                }
                yield return null;
            }

            // ボリューム設定を確実に完了
            foreach (var source in sourcesToResume)
            {
                if (source != null && targetVolumes.ContainsKey(source))
                {
                    source.volume = targetVolumes[source];
                }
            }

            _pauseResumeCoroutine = null;
        }
        private AudioSource GetAvailableAudioSource(AudioSource exclude = null)
        {
            // The first pass returns the first idle non-null source in pool order that is not
            // excluded.
            foreach (var source in _audioSources)
            {
                if (source != exclude && source != null && !source.isPlaying)
                {
                    return source;
                }
            }

            // All sources are busy at this point, so a playing source is taken over. The primary
            // and the excluded source are skipped while others remain.
            int startIndex = _currentSourceIndex;
            do
            {
                // The pool must not be empty, or the modulo divides by zero. Example: with three
                // sources and the index at 2, the search tries 0, then 1, then 2.
                _currentSourceIndex = (_currentSourceIndex + 1) % _audioSources.Count;
                if (_audioSources[_currentSourceIndex] != exclude &&
                    _audioSources[_currentSourceIndex] != _loopPrimarySource)
                {
                    return _audioSources[_currentSourceIndex];
                }
            } while (_currentSourceIndex != startIndex);

            // If every candidate was the primary or the excluded source, the next index is
            // returned anyway, even though it is one of those two.
            _currentSourceIndex = (_currentSourceIndex + 1) % _audioSources.Count;
            return _audioSources[_currentSourceIndex];
        }

        private AudioSource GetCurrentAudioSource()
        {
            if (_loopPrimarySource != null)
            {
                return _loopPrimarySource;
            }

            if (_audioSources.Count == 0)
            {
                Debug.LogError("BGMManager: AudioSource is not initialized.");
                return null;
            }

            return _audioSources.FirstOrDefault(s => s.isPlaying) ?? _audioSources[0];
        }
    }
}
