using UnityEngine;

namespace NovelGame
{
    /// <summary>
    /// 치트 점프 게이트.
    ///
    /// - 단일 Play 세션 동안만 치트 점프를 허용합니다.
    /// - Play 시작 시 항상 비활성화됩니다.
    /// </summary>
    public static class CheatJumpGate
    {
        private const string EditorPrefsKey = "NovelGame.CheatJumpGate.EnabledForNextPlay";

        private static bool _enabled;

        public static bool Enabled => _enabled;

        /// <summary>
        /// 플레이 시작 시 치트 점프 활성화 상태를 초기화합니다.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void ApplyEditorStartupFlag()
        {
            // ⚠ 플레이 시작 시 ALWAYS false로 초기화.
            // 플레이 버튼 = 새로운 게임 시작 = 치트 점프 허용 안 됨.
            SetEnabled(false);
        }

        /// <summary>
        /// 게이트 켜기/끄기 진입점.
        /// </summary>
        public static void SetEnabled(bool enabled)
        {
            // SkipCheatGate also calls this and later restores the value it saw, so a change made
            // here while a skip is active is overwritten when the skip ends.
            _enabled = enabled;
        }
    }
}
