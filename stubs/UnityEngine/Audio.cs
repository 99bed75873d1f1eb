// Stand-in for Unity's audio: AudioClip (a name and a length), AudioSource (plays, pauses, loops, stops by
// itself when its clip has run out, PlayOneShot voices) and AudioMixer (named float parameters and groups).
// Nothing is heard; the text renderer shows what plays. Audio runs on real (unscaled) time, as in Unity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public float length { get; private set; }
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public int channels { get; private set; }

        /// <summary>
        /// The stream argument is ignored and no sample data is kept; only the length is derived,
        /// for example 44100 samples at 22050 Hz gives 2 seconds, whereas Unity uses stream to
        /// choose streamed playback.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };
    }

    public sealed class AudioSource : Behaviour, IScreenDescribable
    {
        static readonly List<AudioSource> _active = new List<AudioSource>();
        static AudioSource()
        {
            Engine.AudioPhase += () => { foreach (var s in _active.ToArray()) s.Advance(Time.unscaledDeltaTime); };
            Engine.ResetPhase += () => _active.Clear();
        }

        [SerializeField] AudioClip m_Clip;
        [SerializeField] float m_Volume = 1f;
        [SerializeField] bool m_Loop;
        [SerializeField] bool m_PlayOnAwake = true;
        float _time;
        bool _playing, _paused, _playedOnAwake;
        readonly List<(AudioClip clip, float left, float volume)> _oneShots = new List<(AudioClip, float, float)>();

        public AudioClip clip { get => m_Clip; set => m_Clip = value; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying => (_playing && !_paused) || _oneShots.Count > 0;
        public float time
        {
            get => _time;
            set => _time = m_Clip == null ? 0f : Mathf.Clamp(value, 0f, m_Clip.length);
        }

        public void Play()
        {
            if (m_Clip == null) return;
            // A stopped source starts where `time` was set; a playing or paused one starts over.
            if (_playing) _time = 0f;
            _playing = true; _paused = false;
            Track();
        }
        public void Stop() { _playing = false; _paused = false; _time = 0f; _oneShots.Clear(); }
        public void Pause() { if (_playing) _paused = true; }
        public void UnPause() => _paused = false;
        public void PlayOneShot(AudioClip c, float volumeScale = 1f)
        {
            if (c == null) return;
            _oneShots.Add((c, c.length, volumeScale));
            Track();
        }

        void Track() { if (!_active.Contains(this)) _active.Add(this); }

        internal override void EngineEnabled()
        {
            if (m_PlayOnAwake && !_playedOnAwake && m_Clip != null) { _playedOnAwake = true; Play(); }
        }
        internal override void EngineDisabled() { _playing = _paused = false; _oneShots.Clear(); }

        void Advance(float dt)
        {
            if (this == null || !isActiveAndEnabled) { _active.Remove(this); _playing = false; _oneShots.Clear(); return; }
            for (int i = _oneShots.Count - 1; i >= 0; i--)
            {
                var s = _oneShots[i];
                if (s.left - dt <= 0f) _oneShots.RemoveAt(i); else _oneShots[i] = (s.clip, s.left - dt, s.volume);
            }
            if (_playing && !_paused && m_Clip != null)
            {
                _time += dt;
                if (_time >= m_Clip.length)
                {
                    if (m_Loop && m_Clip.length > 0f) _time %= m_Clip.length;
                    else { _playing = false; _time = 0f; }
                }
            }
            if (!_playing && _oneShots.Count == 0) _active.Remove(this);
        }

        string IScreenDescribable.DescribeOnScreen()
        {
            var parts = new List<string>();
            if (_playing && m_Clip != null)
                parts.Add($"♪ {m_Clip.name}{(_paused ? " (paused)" : "")}{(m_Loop ? " (loop)" : "")} vol {m_Volume:0.00}");
            parts.AddRange(_oneShots.Select(s => $"♪ {s.clip.name} (once) vol {m_Volume * s.volume:0.00}"));
            return parts.Count > 0 ? string.Join(", ", parts) : null;
        }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }

    public sealed class AudioMixer : Object
    {
        readonly Dictionary<string, float> _parameters = new Dictionary<string, float>();
        readonly List<AudioMixerGroup> _groups = new List<AudioMixerGroup>();


        /// <summary>
        /// Nothing in this stub adds entries to _parameters, so SetFloat and GetFloat return false
        /// for every name, unlike Unity, where a mixer's exposed parameters can be set and read.
        /// </summary>
        public bool SetFloat(string name, float value)
        {
            if (!_parameters.ContainsKey(name)) return false;
            _parameters[name] = value;
            return true;
        }
        public bool GetFloat(string name, out float value) => _parameters.TryGetValue(name, out value);
        /// <summary>
        /// _groups is never filled here, so this always returns an empty array, while a Unity mixer
        /// returns its matching groups.
        /// </summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
            => _groups.Where(g => g.name.Split('/').Any(p => p.Equals(subPath, StringComparison.OrdinalIgnoreCase))).ToArray();
    }
}
