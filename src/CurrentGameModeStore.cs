using System.Collections.Generic;

namespace NovelGame
{
    /// <summary>
    /// 현재 메인 게임 상태(모드)의 시간 단위 스냅샷을 저장합니다.
    /// 확장 기능은 이 클래스에 저장된 "지금 상태"를 읽기만 합니다.
    /// </summary>
    public sealed class CurrentGameModeStore
    {
        public enum StateMode
        {
            Novel = 0,
            Wait = 1,
            Choice = 2,
            Menu = 3,
            Log = 4,
        }

        /// <summary>
        /// Created once when the type is first touched and never replaced, so every caller shares
        /// one mode and one history.
        /// </summary>
        private static readonly CurrentGameModeStore _instance = new CurrentGameModeStore();
        public static CurrentGameModeStore Instance => _instance;

        private CurrentGameModeStore() { }

        /// <summary>
        /// 현재 게임 모드를 읽기 전용으로 반환합니다.
        /// </summary>
        public StateMode CurrentMode => _currentMode;

        /// <summary>
        /// 현재 모드가 AVG 모드인지 여부
        /// </summary>
        public bool IsNovelMode => _currentMode == StateMode.Novel;

        /// <summary>
        /// 현재 모드가 Wait 모드인지 여부
        /// </summary>
        public bool IsWaitMode => _currentMode == StateMode.Wait;

        /// <summary>
        /// 현재 모드가 Choice 모드인지 여부
        /// </summary>
        public bool IsChoiceMode => _currentMode == StateMode.Choice;

        /// <summary>
        /// 현재 모드가 메뉴 모드인지 여부
        /// </summary>
        public bool IsMenuMode => _currentMode == StateMode.Menu;

        /// <summary>
        /// 현재 모드가 로그 모드인지 여부
        /// </summary>
        public bool IsLogMode => _currentMode == StateMode.Log;

        private StateMode _currentMode = StateMode.Novel;

        private readonly Stack<StateMode> _modeHistory = new Stack<StateMode>();


        /// <summary>
        /// 현재 모드를 직접 변경합니다.
        /// MainGameProduction 같은 상위 연출 단위에서만 호출합니다.
        /// </summary>
        public void SetState(StateMode newMode, bool pushHistory = false)
        {
            // Only pushed entries can be restored, so a caller that wants RestorePreviousMode to
            // return here must pass true.
            if (pushHistory)
            {
                _modeHistory.Push(_currentMode);
            }

            _currentMode = newMode;
        }


        /// <summary>
        /// History에서 이전 모드를 꺼냅니다.
        /// History가 비어있으면 Novel.
        /// </summary>
        public StateMode RestorePreviousMode()
        {
            // An empty history falls back to Novel rather than throwing, so an unmatched restore
            // call still leaves a valid mode.
            StateMode restoredMode = _modeHistory.Count > 0 ? _modeHistory.Pop() : StateMode.Novel;
            // pushHistory stays false here; pushing would put the popped mode straight back and
            // the stack would never shrink.
            SetState(restoredMode);

            return restoredMode;
        }

        /// <summary>
        /// 타이틀 진입처럼 게임 상태 기준점을 Novel로 되돌립니다.
        /// </summary>
        public void ResetToNovel()
        {
            // History is cleared before the mode is set, so modes from before a title return can
            // never be restored afterwards.
            _modeHistory.Clear();
            _currentMode = StateMode.Novel;
        }
    }
}
