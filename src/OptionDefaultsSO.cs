using UnityEngine;

namespace NovelGame
{
    /// <summary>
    /// Designer-set starting values for the options screen, created through the asset menu.
    /// </summary>
    [CreateAssetMenu(
        fileName = "OptionDefaults",
        menuName = "NovelGame/Settings/Option Defaults"
    )]
    public class OptionDefaultsSO : ScriptableObject
    {
        [Header("Audio")]
        [SerializeField, Range(0f, 1f)]
        private float _bgmVolume = 0.75f;

        [SerializeField, Range(0f, 1f)]
        private float _seVolume = 0.75f;

        [Header("Text")]
        [SerializeField, Range(0f, 1f)]
        private float _textSpeed = 0.75f;

        /// <summary>
        /// Also a 0..1 slider value, used as the default for auto-advance.
        /// </summary>
        [SerializeField, Range(0f, 1f)]
        private float _autoDisplay = 0.5f;

        [Header("Flags")]
        [SerializeField]
        private bool _readSkipFlag = true;

        [SerializeField]
        private bool _textSEFlag = true;

        public float BGMVolume => _bgmVolume;
        public float SEVolume => _seVolume;

        public float TextSpeed => _textSpeed;
        public float AutoDisplay => _autoDisplay;

        public bool ReadSkipFlag => _readSkipFlag;
        public bool TextSEFlag => _textSEFlag;
    }
}
