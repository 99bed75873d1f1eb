using UnityEngine;

namespace NovelGame
{
    /// <summary>
    /// 치트 스킵 게이트.
    ///
    /// - 목표 파일/행을 지정해 활성화하면 CheatJumpGate를 켜고,
    ///   목표 전역 행에 도달하면 자동 해제하며 CheatJumpGate의 이전 상태를 복원합니다.
    /// - Play 시작 시 항상 비활성화됩니다.
    /// </summary>
    public static class SkipCheatGate
    {
        private const string EditorPrefsEnabledKey = "NovelGame.SkipCheatGate.EnabledForNextPlay";

        private const string EditorPrefsTargetFileKey = "NovelGame.SkipCheatGate.TargetFileForNextPlay";

        private const string EditorPrefsTargetLocalLineKey = "NovelGame.SkipCheatGate.TargetLocalLineForNextPlay";
        private static bool _enabled;
        private static string _targetFileName = "";
        private static int _targetLocalLine;
        private static int _targetGlobalLine;
        private static bool _cheatJumpWasEnabled;

        public static bool Enabled => _enabled;
        public static string TargetFileName => _targetFileName;
        public static int TargetLocalLine => _targetLocalLine;
        public static int TargetGlobalLine => _targetGlobalLine;

        /// <summary>
        /// 플레이 시작 시 스킵 상태를 초기화합니다.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void ResetOnPlay()
        {
            // ✅ 활성화 중이었다면 CheatJumpGate의 이전 상태 복원
            if (_enabled)
            {
                // Static fields can keep their values between play sessions, so an active skip
                // restores the jump gate before everything is cleared.
                CheatJumpGate.SetEnabled(_cheatJumpWasEnabled);
            }
            _enabled = false;
            _targetFileName = "";
            _targetLocalLine = 0;
            _targetGlobalLine = 0;
            _cheatJumpWasEnabled = false;
        }

        public static bool SetEnabled(bool enabled, string targetFileName, int targetLocalLine, int targetGlobalLine)
        {
            if (!enabled)
            {
                // Turning off always reports success, even when nothing was active.
                Disable();
                return true;
            }

            // Invalid targets are rejected before any state changes, so a failed call leaves a
            // running skip and the jump gate as they were.
            if (string.IsNullOrWhiteSpace(targetFileName)
                || targetLocalLine < 0
                || targetGlobalLine < 0)
            {
                return false;
            }

            // Disable 시 이전 상태 복원 필요하므로 현재 상태 저장
            if (!_enabled)
            {
                // The jump state is captured only on the first enable; re-targeting an active skip
                // keeps the original value instead of the forced true.
                _cheatJumpWasEnabled = CheatJumpGate.Enabled;
            }

            _targetFileName = targetFileName;
            _targetLocalLine = targetLocalLine;
            _targetGlobalLine = targetGlobalLine;
            _enabled = true;

            // ✅ CheatSkip 활성화 시 CheatJumpGate를 무조건 켜짐으로 활성화
            CheatJumpGate.SetEnabled(true);
            return true;
        }

        public static bool UpdatePosition(int globalLineNumber)
        {
            if (!_enabled)
            {
                return false;
            }

            // Reaching or passing the target ends the skip, so a line jumped past still counts.
            // With target 120, global line 120 or 125 disables it.
            if (globalLineNumber >= _targetGlobalLine)
            {
                Disable();
            }

            // Returns false on the call that reaches the target, so the caller sees the skip end
            // on the same line.
            return _enabled;
        }

        private static void Disable()
        {
            if (!_enabled)
            {
                return;
            }

            _enabled = false;
            _targetFileName = "";
            _targetLocalLine = 0;
            _targetGlobalLine = 0;

            // ✅ CheatSkip 해제 시 이전 상태 복원
            CheatJumpGate.SetEnabled(_cheatJumpWasEnabled);
            _cheatJumpWasEnabled = false;
        }
    }
}
