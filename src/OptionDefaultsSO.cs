/*
 * ScriptableObject asset, created from the editor's Create menu, that holds default option values
 * (BGM and SE volume, text speed, auto display and two flags) and exposes them through read-only
 * properties.
 */
using UnityEngine;

namespace NovelGame
{
    [CreateAssetMenu(
        fileName = "OptionDefaults",
        menuName = "NovelGame/Settings/Option Defaults"
    )]
    public class OptionDefaultsSO : ScriptableObject
    {
        /// <summary>
        /// Range limits these values to 0–1 only in the Inspector; the initializers take
        /// GameConstants values, which apply when the asset is first created.
        /// </summary>
        [Header("Audio")]
        [SerializeField, Range(0f, 1f)]
        private float _bgmVolume = GameConstants.Option.DEFAULT_BGM_VOLUME;

        [SerializeField, Range(0f, 1f)]
        private float _seVolume = GameConstants.Option.DEFAULT_SE_VOLUME;

        [Header("Text")]
        [SerializeField, Range(0f, 1f)]
        private float _textSpeed = GameConstants.Option.DEFAULT_TEXT_SPEED;

        [SerializeField, Range(0f, 1f)]
        private float _autoDisplay = GameConstants.Option.DEFAULT_AUTO_DISPLAY;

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
