using UnityEngine;

namespace NovelGame
{
    /// <summary>
    /// 현재 옵션 값의 시간 단위 스냅샷을 저장합니다.
    /// 확장 기능은 이 클래스에 저장된 "현재 옵션 값"을 읽기만 하며,
    /// 실제 저장소 관리와 적용은 OptionScene/Unit/OptionControlManager가 담당합니다.
    /// </summary>
    public sealed class CurrentOptionStore
    {
        /// <summary>
        /// OptionState and OptionRequest have the same fields but are kept as separate types; each
        /// Create method returns a new copy, so changing the result does not change the store.
        /// </summary>
        public sealed class OptionState
        {
            public float BgmVolume;
            public float SeVolume;
            public float TextSpeed;
            public float AutoDisplay;
            public bool ReadSkipEnabled;
            public bool TextSeEnabled;
        }

        /// <summary>옵션 씬에서 저장하고 닫을 때 OptionControlManager가 사용하는 요청 묶음</summary>
        public sealed class OptionRequest
        {
            public float BgmVolume;
            public float SeVolume;
            public float TextSpeed;
            public float AutoDisplay;
            public bool ReadSkipEnabled;
            public bool TextSeEnabled;
        }

        public static CurrentOptionStore Instance => _instance;

        /// <summary>BGM 볼륨 (0.0~1.0)</summary>
        public float BgmVolume => _bgmVolume;

        /// <summary>SE 볼륨 (0.0~1.0)</summary>
        public float SeVolume => _seVolume;

        /// <summary>텍스트 출력 속도 (0.0~1.0)</summary>
        public float TextSpeed => _textSpeed;

        /// <summary>오토 재생 속도 (0.0~1.0)</summary>
        public float AutoDisplay => _autoDisplay;

        /// <summary>읽은 문단 건너뛰기 활성화 여부</summary>
        public bool ReadSkipEnabled => _readSkipEnabled;

        /// <summary>텍스트 출력 효과음 활성화 여부</summary>
        public bool TextSeEnabled => _textSeEnabled;

        static readonly CurrentOptionStore _instance = new CurrentOptionStore();

        /// <summary>기본값으로 설정합니다.</summary>
        float _bgmVolume   = GameConstants.Option.DEFAULT_BGM_VOLUME;
        float _seVolume    = GameConstants.Option.DEFAULT_SE_VOLUME;
        float _textSpeed   = GameConstants.Option.DEFAULT_TEXT_SPEED;
        float _autoDisplay = GameConstants.Option.DEFAULT_AUTO_DISPLAY;
        bool  _readSkipEnabled = true;
        bool  _textSeEnabled   = true;

        /// <summary>
        /// Private constructor; Instance is the only way to reach the store.
        /// </summary>
        CurrentOptionStore() { }

        /// <summary>
        /// 현재 옵션 값을 저장 요청 형태로 반환합니다.
        /// </summary>
        public OptionRequest CreateOptionRequest()
        {
            return new OptionRequest
            {
                BgmVolume = _bgmVolume,
                SeVolume = _seVolume,
                TextSpeed = _textSpeed,
                AutoDisplay = _autoDisplay,
                ReadSkipEnabled = _readSkipEnabled,
                TextSeEnabled = _textSeEnabled
            };
        }

        /// <summary>
        /// 현재 옵션 값을 타이틀/로드 이동 시 보존할 상태로 반환합니다.
        /// </summary>
        public OptionState CreateOptionState()
        {
            return new OptionState
            {
                BgmVolume = _bgmVolume,
                SeVolume = _seVolume,
                TextSpeed = _textSpeed,
                AutoDisplay = _autoDisplay,
                ReadSkipEnabled = _readSkipEnabled,
                TextSeEnabled = _textSeEnabled
            };
        }

        /// <summary>
        /// 타이틀/로드로 마지막 상태 저장 후 돌아왔을 때 보존된 옵션을 복원합니다.
        /// </summary>
        public void ApplyOptionState(OptionState state)
        {
            // Null is ignored and the current values stay, so a missing saved state keeps defaults
            // or earlier values.
            if (state == null) return;

            // Values are copied as they are with no clamping, so values outside the documented 0.0
            // to 1.0 ranges pass through unchanged.
            _bgmVolume = state.BgmVolume;
            _seVolume = state.SeVolume;
            _textSpeed = state.TextSpeed;
            _autoDisplay = state.AutoDisplay;
            _readSkipEnabled = state.ReadSkipEnabled;
            _textSeEnabled = state.TextSeEnabled;
        }

        /// <summary>
        /// 기본값으로 초기화합니다.
        /// 외부 확장 기능과 충돌하지 않도록 현재 값만 기본값으로 바꾸며,
        /// PlayerPrefs 저장과 실제 적용은 OptionControlManager가 담당합니다.
        /// </summary>
        public void ResetToDefaults()
        {
            // ⚠ 기본값은 OptionControlManager.LoadOrInitialize()의 기본값과 일치해야 합니다.
            _bgmVolume   = GameConstants.Option.DEFAULT_BGM_VOLUME;
            _seVolume    = GameConstants.Option.DEFAULT_SE_VOLUME;
            _textSpeed   = GameConstants.Option.DEFAULT_TEXT_SPEED;
            _autoDisplay = GameConstants.Option.DEFAULT_AUTO_DISPLAY;
            _readSkipEnabled = true;
            _textSeEnabled   = true;
        }
    }
}
