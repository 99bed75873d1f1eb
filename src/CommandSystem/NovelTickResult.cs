/*
 * Answer from NovelAdvanceService's tick and submit handlers: the visible character count plus
 * flags asking the caller to refresh the shown text, treat the line as complete or go to the next
 * line, and the time scale to run at. The constructor keeps the count at zero or above and the
 * scale above zero.
 */
namespace NovelGame.CommandSystem
{
    /// <summary>
    /// tick が状態を変えた場合でも、生テキスト送り本体はまず要求だけを返す。
    /// 実際の可視文字数反映や終端処理は、次段の薄い呼び出し側で行う。
    /// </summary>
    public readonly struct NovelTickResult
    {
        public NovelTickResult(
            int visibleCharacterCount,
            bool shouldRefreshVisibleCharacters,
            bool shouldCompleteCurrentLine,
            bool shouldAdvanceLine,
            float requestedTimeScale)
        {
            // A negative count is stored as 0.
            VisibleCharacterCount = visibleCharacterCount < 0 ? 0 : visibleCharacterCount;
            ShouldRefreshVisibleCharacters = shouldRefreshVisibleCharacters;
            ShouldCompleteCurrentLine = shouldCompleteCurrentLine;
            ShouldAdvanceLine = shouldAdvanceLine;
            // A zero or negative scale becomes 1.
            RequestedTimeScale = requestedTimeScale <= 0f ? 1f : requestedTimeScale;
        }

        public int VisibleCharacterCount { get; }
        public bool ShouldRefreshVisibleCharacters { get; }
        public bool ShouldCompleteCurrentLine { get; }
        public bool ShouldAdvanceLine { get; }
        public float RequestedTimeScale { get; }

        /// <summary>
        /// All three flags are false, so the caller only has to reapply the count and time scale.
        /// </summary>
        public static NovelTickResult NoChange(int visibleCharacterCount, float requestedTimeScale = 1f)
        {
            return new NovelTickResult(
                visibleCharacterCount,
                false,
                false,
                false,
                requestedTimeScale);
        }

        public string GetSummary()
        {
            return $"visible={VisibleCharacterCount}, refresh={ShouldRefreshVisibleCharacters}, complete={ShouldCompleteCurrentLine}, advance={ShouldAdvanceLine}, timeScale={RequestedTimeScale:0.###}";
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }
}
