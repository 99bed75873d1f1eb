using System.Collections;
using System.Collections.Generic; // Dictionary を使用するために必要
using UnityEngine;
using UnityEngine.Audio;

namespace NovelGame
{
    /// <summary>
    /// Persistent singleton that plays SEs through three kinds of AudioSource: one shared one-shot
    /// source, one typewriter source and a growable pool for progress-tracked playback.
    /// </summary>
    public class SEManager : MonoBehaviour
    {
        // === インスペクターで設定する項目 ===
        [System.Serializable]
        public class SENamedClip
        {
            [Tooltip("Unique SE name used by commands and catalogs.")]
            public string clipName;
            [Tooltip("Audio clip played for this SE entry.")]
            public AudioClip audioClip;
            [Tooltip("Default SE volume multiplier.")]
            [Range(0f, 2f)] public float defaultVolume = 2.0f;
            [Tooltip("Whether this SE may play during skip.")]
            public bool playDuringSkip = false;
        }

        /// <summary>
        /// Optional SE metadata source. If assigned and populated, runtime lookup uses this catalog before inline entries.
        /// </summary>
        [Header("SE Asset Management")]
        [Tooltip("Optional SE catalog. If unset, the list below is used.")]
        [SerializeField] private SECatalogSO _seCatalog;

        // === References to internal components ===
        private AudioSource _typewriterAudioSource;  // 文字送り用のAudioSource (一つ)
        /// <summary>
        /// Kept separate from the typewriter source so that StopNovelTextSE never cuts off effects
        /// started through PlaySE.
        /// </summary>
        private AudioSource _oneShotAudioSource; // PlayOneShot用のAudioSource

        // === Audio Mixer ===
        [Header("Audio Mixer Settings")]
        [Tooltip("AudioMixer used for SE output.")]
        public AudioMixer audioMixer;

        [Tooltip("Registered SE clip list used at runtime.")]
        [SerializeField] private List<SENamedClip> _seNamedClips = new List<SENamedClip>();
        /// <summary>
        /// Decibel offset added at full slider volume in SetVolume; 1.0 maps to +7.5 dB and 0.5 to
        /// about +1.5 dB.
        /// </summary>
        [SerializeField] private float maxDB = GameConstants.Audio.MAX_DB;


        // SE name -> SENamedClip dictionary
        private Dictionary<string, SENamedClip> _seDictionary;

        // === 複数の特定進行度コールバックを管理するためのAudioSourceプール ===
        private List<AudioSource> _managedAudioSourcePool = new List<AudioSource>();

        [Header("Playback Configuration")]
        [Tooltip("Initial pool size for managed SE AudioSources.")]
        [SerializeField] private int _initialManagedPoolSize = GameConstants.Audio.SE_INITIAL_MANAGED_POOL_SIZE; // 管理用AudioSourceの初期プールサイズ

        [Tooltip("AudioMixer group name used for SE output.")]
        [SerializeField] private string _seMixerGroupName = "SE";

        // === Singleton instance ===
        private static SEManager _instance;
        public static SEManager Instance // PublicなプロパティとしてInstanceへのアクセスを提供
        {
            get
            {
                // Delegates creation to the bootstrapper so callers can reach the manager before
                // any scene object has run Awake.
                _instance = PersistentManagerBootstrapper.EnsureSEManager(_instance);
                return _instance;
            }
        }
        // === End of singleton instance ===


        // === Lifecycle ===
        void Awake()
        {
            // Singleton implementation
            if (_instance == null)
            {
                // Must be set before initialization so that lookups of Instance made during setup
                // return this object instead of creating another one.
                _instance = this;
                DontDestroyOnLoad(this.gameObject);

                InitializeManagerComponents();

                SubscribeToGameEvents();
            }
            else if (_instance != this)
            {
                // Sources on the duplicate are silenced before Destroy because destruction is
                // deferred to the end of the frame and they could still be heard.
                StopAttachedAudioSourcesForDuplicate();
                Destroy(this.gameObject);
            }
        }

        private void StopAttachedAudioSourcesForDuplicate()
        {
            AudioSource[] attachedSources = GetComponents<AudioSource>();
            foreach (AudioSource source in attachedSources)
            {
                if (source == null)
                {
                    continue;
                }

                // The duplicate object will be destroyed, but disabling playback first prevents
                // any in-flight SE from carrying over to the restarted initialization.
                source.Stop();
                source.clip = null;
                source.volume = 0f;
            }
        }

        void OnDestroy()
        {
            // Runs for duplicates too; removing a handler that was never added is a no-op for C#
            // events, so this is harmless.
            UnsubscribeFromGameEvents();
            if (_instance == this)
            {
                _instance = null; // Release singleton reference when destroyed
            }
        }

        private void SubscribeToGameEvents()
        {
            // GameEvents static events 経由で購読
            GameEvents.OnSERequested += HandleSERequested;
        }

        private void UnsubscribeFromGameEvents()
        {
            GameEvents.OnSERequested -= HandleSERequested;
        }

        /// <summary>
        /// 即時再生（非同期）用ハンドラ
        /// </summary>
        private void HandleSERequested(string seName)
        {
            // Event-driven requests always play at unscaled volume; per-call scaling is only
            // available through direct calls.
            PlaySE(seName, 1.0f);
        }
        // === End of lifecycle ===


        // === Component initialization ===
        private void InitializeManagerComponents()
        {
            // Create the dedicated typewriter AudioSource.
            _typewriterAudioSource = gameObject.AddComponent<AudioSource>();
            _typewriterAudioSource.playOnAwake = false; // Playback is driven by WrapChar or scripts.
            // Called after the mixer reference is serialized, so the group lookup already sees the
            // assigned mixer.
            AssignAudioMixerGroup(_typewriterAudioSource);

            // Reuse an existing AudioSource for PlayOneShot, or add a separate one
            // so it is not shared with the typewriter AudioSource.
            if (!TryGetComponent(out _oneShotAudioSource) || _oneShotAudioSource == _typewriterAudioSource)
            {
                _oneShotAudioSource = gameObject.AddComponent<AudioSource>();
            }
            _oneShotAudioSource.playOnAwake = false;
            AssignAudioMixerGroup(_oneShotAudioSource);

            // The dictionary must exist before any playback call, since every Play or Stop method
            // dereferences it without a null check.
            RebuildSEDictionary();

            AudioSource[] existingSources = GetComponents<AudioSource>();
            int currentPoolCount = 0;
            foreach (var source in existingSources)
            {
                // Only sources with playOnAwake off are adopted into the pool, so a source meant
                // to auto-play is never reused for managed SEs.
                if (source != _oneShotAudioSource && source != _typewriterAudioSource && !source.playOnAwake)
                {
                    if (!_managedAudioSourcePool.Contains(source))
                    {
                        _managedAudioSourcePool.Add(source);
                        AssignAudioMixerGroup(source); // プールした既存ソースにもAudioMixerを適用
                    }
                    // Counts sources already in the pool as well, so the top-up loop below tops
                    // the pool up to the configured size instead of adding on top of it.
                    currentPoolCount++;
                }
            }

            // If the count already meets or exceeds the initial size, nothing is added; the pool
            // is never shrunk.
            for (int i = currentPoolCount; i < _initialManagedPoolSize; i++)
            {
                CreateAndPoolManagedAudioSource();
            }
        }
        // === End of component initialization ===


        // === Dictionary / pool helpers ===
        private bool IsSENamedClipValid(SENamedClip namedClip)
        {
            return namedClip != null && !string.IsNullOrEmpty(namedClip.clipName) && namedClip.audioClip != null;
        }

        private void RebuildSEDictionary()
        {
            // Lookups ignore case, so "Click" and "click" resolve to the same entry, and such
            // pairs count as duplicates when inserted.
            _seDictionary = new Dictionary<string, SENamedClip>(System.StringComparer.OrdinalIgnoreCase);

            if (_seCatalog != null && _seCatalog.HasEntries)
            {
                foreach (var seEntry in _seCatalog.Entries)
                {
                    AddSEToDictionary(CreateRuntimeSENamedClip(seEntry));
                }

                // The catalog and the inline list are never merged; when the catalog has entries,
                // the inline list is ignored entirely.
                return;
            }

            if (_seNamedClips == null)
            {
                return;
            }

            for (int i = 0; i < _seNamedClips.Count; i++)
            {
                AddSEToDictionary(_seNamedClips[i]);
            }
        }

        private void AddSEToDictionary(SENamedClip namedClip)
        {
            if (!IsSENamedClipValid(namedClip))
            {
                return;
            }

            // The first valid entry with a given name wins; later duplicates are dropped without a
            // warning.
            if (_seDictionary.ContainsKey(namedClip.clipName))
            {
                return;
            }

            _seDictionary.Add(namedClip.clipName, namedClip);
        }

        /// <summary>
        /// Copies the catalog entry into a new object so that runtime entries share one type
        /// whichever source they came from.
        /// </summary>
        private SENamedClip CreateRuntimeSENamedClip(SECatalogSO.Entry entry)
        {
            if (entry == null)
            {
                return null;
            }

            return new SENamedClip
            {
                clipName = entry.clipName,
                audioClip = entry.audioClip,
                defaultVolume = entry.defaultVolume,
                playDuringSkip = entry.playDuringSkip
            };
        }

        private AudioSource CreateAndPoolManagedAudioSource()
        {
            AudioSource newSource = gameObject.AddComponent<AudioSource>();
            newSource.playOnAwake = false;
            AssignAudioMixerGroup(newSource);
            _managedAudioSourcePool.Add(newSource);
            return newSource;
        }

        private void AssignAudioMixerGroup(AudioSource source)
        {
            if (audioMixer != null && !string.IsNullOrEmpty(_seMixerGroupName) && source != null)
            {
                AudioMixerGroup[] groups = audioMixer.FindMatchingGroups(_seMixerGroupName);
                if (groups.Length > 0)
                {
                    // FindMatchingGroups matches by path, so several groups can match; the first
                    // match is used.
                    source.outputAudioMixerGroup = groups[0];
                }
                else
                {
                    Debug.LogWarning($"AudioMixer group '{_seMixerGroupName}' was not found. AudioSource '{source.GetInstanceID()}' uses default output.");
                }
            }
        }

        private AudioSource GetAvailableManagedAudioSource()
        {
            foreach (var source in _managedAudioSourcePool)
            {
                if (source == null)
                {
                    continue;
                }

                if (!source.isPlaying)
                {
                    return source;
                }
            }
            // The pool grows without limit: when every source is busy, a new component is added
            // and kept permanently.
            return CreateAndPoolManagedAudioSource();
        }

        private bool IsSkipActive()
        {
            // Searches the scene on every call because GameManager is scene-bound while this
            // manager persists across scenes; returns false when no GameManager exists.
            GameManager gameManager = FindFirstObjectByType<GameManager>();
            if (gameManager != null && gameManager.mainTextController != null)
            {
                // The text controller's skip flag takes precedence; the menu's skip state is only
                // consulted when no text controller is assigned.
                return gameManager.mainTextController.IsSkipFlag();
            }

            return gameManager != null && gameManager.displayMenu != null && gameManager.displayMenu.IsSkipActive();
        }
        // === End of dictionary / pool helpers ===


        // === Playback ===

        /// <summary>
        /// Play the requested SE immediately through the one-shot AudioSource.
        /// </summary>
        public void PlaySE(string name, float volumeScale = 1.0f)
        {
            // Keep behavior consistent with the PlayNovelTextSE implementation for any legacy call path.
            if (
                string.Equals(name, "A_Char_springin", System.StringComparison.OrdinalIgnoreCase)
                ||
                string.Equals(name, "A_Char_springin_telepathy", System.StringComparison.OrdinalIgnoreCase)
            )
            {
                // These two names are sent to the typewriter source so that StopNovelTextSE can
                // cut them off like other typewriter sounds.
                PlayNovelTextSE(name, volumeScale);
                return;
            }

            // Throws ArgumentNullException when name is null, because Dictionary lookups reject
            // null keys.
            if (!_seDictionary.TryGetValue(name, out SENamedClip namedClip))
            {
                Debug.LogWarning($"PlaySE: SE '{name}' is not registered.");
                return;
            }

            if (IsSkipActive() && !namedClip.playDuringSkip)
            {
                return;
            }

            if (_oneShotAudioSource != null)
            {
                // The per-entry default (0 to 2) is multiplied by the caller's scale, so the call
                // can pass a scale above 1.
                _oneShotAudioSource.PlayOneShot(namedClip.audioClip, namedClip.defaultVolume * volumeScale);
                return;
            }

            Debug.LogError("PlaySE: _oneShotAudioSource is not initialized. SE playback failed.");
        }

        /// <summary>
        /// Plays the typewriter sound on the shared dedicated typewriter AudioSource.
        /// </summary>
        public void PlayNovelTextSE(string name, float volumeScale = 1.0f)
        {
            if (!_seDictionary.TryGetValue(name, out SENamedClip namedClip))
            {
                Debug.LogWarning($"PlayNovelTextSE: SE '{name}' is not registered.");
                return;
            }

            if (IsSkipActive() && !namedClip.playDuringSkip)
            {
                return;
            }

            if (_typewriterAudioSource != null)
            {
                _typewriterAudioSource.PlayOneShot(namedClip.audioClip, namedClip.defaultVolume * volumeScale);
            }
        }

        public void StopNovelTextSE()
        {
            if (_typewriterAudioSource != null) _typewriterAudioSource.Stop();
        }

        /// <summary>
        /// Play an SE and invoke the callback after playback reaches the configured progress point.
        /// </summary>
        public void PlaySEAndWaitForCompletion(string name, System.Action onCompleted, float volumeScale = 1.0f)
        {
            // Default to the end of playback and disable early stopping.
            PlaySEWithProgressCallback(name, 100.0f, onCompleted, volumeScale, -1);
        }

        /// <summary>
        /// Play an SE and invoke the callback once the requested progress point is reached.
        /// </summary>
        public void PlaySEWithProgressCallback(string name, float progressPercentage, System.Action onProgressReached, float volumeScale = 1.0f, float stopAfterSeconds = -1f)
        {
            if (!_seDictionary.TryGetValue(name, out SENamedClip namedClip))
            {
                Debug.LogWarning($"PlaySEWithProgressCallback: SE '{name}' is not registered.");
                // Callers may wait on this callback, so every early exit still invokes it exactly
                // once.
                onProgressReached?.Invoke(); // Reached
                return;
            }
            if (namedClip.audioClip == null)
            {
                Debug.LogError($"PlaySEWithProgressCallback: AudioClip for SE '{name}' is null.");
                onProgressReached?.Invoke();
                return;
            }

            if (IsSkipActive() && !namedClip.playDuringSkip)
            {
                onProgressReached?.Invoke();
                return;
            }

            AudioSource sourceToUse = GetAvailableManagedAudioSource();
            if (sourceToUse == null)
            {
                Debug.LogError($"PlaySEWithProgressCallback: No available AudioSource for SE '{name}'.");
                onProgressReached?.Invoke(); // Always call the callback to avoid stalling the flow controller.
                return;
            }

            StartCoroutine(PlayProgressCoroutine(sourceToUse, namedClip, progressPercentage, onProgressReached, volumeScale, stopAfterSeconds));
        }

        private IEnumerator PlayProgressCoroutine(AudioSource source, SENamedClip namedClip, float progressPercentage, System.Action onProgressReached, float volumeScale, float stopAfterSeconds)
        {
            // Start with a clean playback state.
            if (source.isPlaying)
            {
                source.Stop();
                // Waiting one frame after Stop lets isPlaying read false before the source is
                // reconfigured.
                yield return null; // Allow the stop to settle.
            }

            source.clip = namedClip.audioClip;
            // Apply the SE-specific volume and scale.
            source.volume = namedClip.defaultVolume * volumeScale;
            source.loop = false;

            source.Play();


            bool callbackHasBeenInvoked = false;
            float audioClipLength = namedClip.audioClip.length;
            if (audioClipLength <= 0 && namedClip.audioClip != null)
            {
                Debug.LogWarning($"[SEManager_Debug] AudioClip '{namedClip.clipName}' has zero or invalid length ({audioClipLength}s). A fallback duration is used.");
                // A nonzero length keeps the failsafe and target-time arithmetic meaningful; with
                // 50% the target becomes 0.005 s.
                audioClipLength = 0.01f; // Fallback to avoid a zero-length target.
            }

            // Percent of clip length; for a 2 s clip, 50 gives 1 s and 100 gives 2 s. Values of 0
            // or less fire on the first loop pass, and values above 100 fall back to the
            // stop-detection branch.
            float targetCallbackTime = (progressPercentage <= 0.0f) ? 0.0f : audioClipLength * (progressPercentage / 100.0f);

            float totalElapsedTimeInCoroutine = 0f;

            // Wait briefly for playback to start, but do not stall block initialization indefinitely.
            float safetyTimer = 0f;
            // Bounded wait of half a second in unscaled time, so a paused timescale cannot block
            // it.
            while (!source.isPlaying && safetyTimer < 0.5f && source.clip != null)
            {
                safetyTimer += Time.unscaledDeltaTime;
                yield return null;
            }

            // If playback never started, the callback fires immediately rather than waiting out
            // the failsafe; a zero target skips this check because it fires in the loop anyway.
            if (source.clip == null || (!source.isPlaying && targetCallbackTime > 0))
            {
                if (!callbackHasBeenInvoked)
                { onProgressReached?.Invoke(); }
                StartCoroutine(MonitorManagedSourceCoroutine(source, namedClip.clipName));
                yield break;
            }

            while (true)
            {
                // Unscaled time measures the wait, so a timescale of zero does not freeze
                // callbacks; source.time itself is not used for the callback target.
                totalElapsedTimeInCoroutine += Time.unscaledDeltaTime;

                // Truncation uses the clip position, not elapsed time, so stopAfterSeconds counts
                // from the start of the clip.
                if (stopAfterSeconds > 0 && source.isPlaying && source.time >= stopAfterSeconds)
                {
                    source.Stop();
                }

                if (!callbackHasBeenInvoked)
                {
                    bool conditionMetForCallback = false;
                    if (totalElapsedTimeInCoroutine >= targetCallbackTime)
                    {
                        conditionMetForCallback = true;
                    }
                    else if (!source.isPlaying)
                    {
                        // A source that ends early, whether by StopSE or by truncation, still
                        // releases the waiter.
                        conditionMetForCallback = true;
                    }

                    if (conditionMetForCallback)
                    {
                        onProgressReached?.Invoke();
                        callbackHasBeenInvoked = true;
                    }
                }

                // Once the callback has been invoked, keep the SE playing for its natural duration (or until stopAfterSeconds stops it).
                if (callbackHasBeenInvoked && !source.isPlaying)
                {
                    break;
                }

                // Failsafe: invoke the callback if playback stalled and did not naturally hit the target time.
                if (!source.isPlaying && (totalElapsedTimeInCoroutine > Mathf.Max(audioClipLength, targetCallbackTime) + 2.0f) && !callbackHasBeenInvoked)
                {
                    Debug.LogWarning($"[SEManager_Debug] Failsafe callback executed for '{namedClip.clipName}' after playback timeout.");
                    if (!callbackHasBeenInvoked) onProgressReached?.Invoke();
                    callbackHasBeenInvoked = true;
                }

                yield return null;
            }

            // Start monitoring for SEs with custom or callback-driven lifecycles.
            StartCoroutine(MonitorManagedSourceCoroutine(source, namedClip.clipName));
        }

        /// <summary>
        /// Monitors a managed AudioSource until its playback stops.
        /// </summary>
        private IEnumerator MonitorManagedSourceCoroutine(AudioSource source, string seNameForDebug)
        {
            // Unity objects compare equal to null after destruction, so these checks also cover
            // components destroyed mid-wait.
            if (source == null) yield break;

            // Wait briefly to confirm that playback actually started.
            float safetyTimer = 0f;
            while (!source.isPlaying && safetyTimer < 0.2f && source.clip != null)
            {
                if (source == null) yield break;
                safetyTimer += Time.unscaledDeltaTime;
                yield return null;
            }

            if (source == null || source.clip == null)
            {
                yield break;
            }

            // Continue monitoring playback until it ends.
            while (source.isPlaying)
            {
                if (source == null)
                {
                    yield break; // Monitoring stops if the source is destroyed early.
                }
                yield return null; // Re-check once per frame while still playing.
            }
        }

        /// <summary>
        /// Stop the registered SE immediately if any managed AudioSource is currently playing it.
        /// </summary>
        public void StopSE(string name)
        {
            if (!_seDictionary.TryGetValue(name, out SENamedClip namedClip))
            {
                Debug.LogWarning($"StopSE: SE '{name}' is not registered.");
                return;
            }

            foreach (var source in _managedAudioSourcePool)
            {
                // Matches by clip, so every pooled source playing this clip stops; one-shot and
                // typewriter playback of it are not affected.
                if (source != null && source.isPlaying && source.clip == namedClip.audioClip)
                {
                    source.Stop();
                    // Clearing the clip also ends the wait loops of any running progress
                    // coroutine, which then invokes its pending callback.
                    source.clip = null;  // Release the clip reference after stopping.
                }
            }
        }

        /// <summary>
        /// Stops every managed AudioSource currently in the pool without touching the shared effect source.
        /// </summary>
        public void StopAllManagedSEs()
        {
            foreach (var source in _managedAudioSourcePool)
            {
                if (source != null && source.isPlaying)
                {
                    source.Stop();
                    source.clip = null;
                }
            }
        }

        /// <summary>
        /// Stops every AudioSource attached to this SEManager GameObject. This is a last-resort helper for recovery flows.
        /// </summary>
        public void StopAllAudioSourcesOnManager()
        {
            // Includes the one-shot and typewriter sources as well as any pooled ones.
            AudioSource[] allSources = GetComponents<AudioSource>();
            foreach (var source in allSources)
            {
                if (source != null && source.isPlaying)
                {
                    source.Stop();
                    source.clip = null;
                }
            }
            Debug.Log($"All AudioSources on SEManager were stopped.");
        }
        // === End of playback ===

        // === Volume and options ===

        /// <summary>
        /// Adjusts the SE volume.
        /// Prefer driving this through an exposed AudioMixer parameter.
        /// </summary>
        public void SetVolume(float volume)
        {
            float mixerVolume;
            // Treats anything at or below 0.0001 as silent, using the usual -80 dB floor of a
            // mixer.
            if (volume <= 0.0001f)
            {
                mixerVolume = GameConstants.Audio.MIN_DB;
            }
            else
            {
                // 20·log10 converts linear gain to decibels: 0.1 gives maxDB - 20 dB and 1.0 gives
                // maxDB; inputs above 1 are clamped.
                mixerVolume = maxDB + Mathf.Log10(Mathf.Clamp(volume, 0.0001f, 1.0f)) * 20f;
                mixerVolume = Mathf.Max(mixerVolume, GameConstants.Audio.MIN_DB);
            }

            if (audioMixer != null && !string.IsNullOrEmpty(_seMixerGroupName))
            {
                // The exposed mixer parameter must be named group name plus "Volume", such as
                // "SEVolume".
                if (!audioMixer.SetFloat(_seMixerGroupName + "Volume", mixerVolume))
                {
                    Debug.LogWarning($"Failed to set AudioMixer parameter '{_seMixerGroupName}Volume'. Check the parameter name.");
                }
            }
            else
            {
                // Without a mixer, only the one-shot and typewriter sources are adjusted; pooled
                // sources keep their per-play volume.
                if (_oneShotAudioSource != null) _oneShotAudioSource.volume = Mathf.Clamp(volume, 0.0f, 1.0f);
                if (_typewriterAudioSource != null) _typewriterAudioSource.volume = Mathf.Clamp(volume, 0.0f, 1.0f);
                Debug.LogWarning("AudioMixer is not assigned. SE volume mainly affects the PlayOneShot AudioSource.");
            }
        }

        public void LoadOptions(CurrentOptionStore.OptionRequest optionRequest)
        {
            if (optionRequest == null) return;
            SetVolume(optionRequest.SeVolume);
        }
        // === End of volume and options ===
    }
}
