/*
 * Per-frame input for NovelAdvanceService.TryTick: delta time, auto/skip toggles, read state,
 * whether a line advance is allowed, reveal and advance delays, and time scales. The constructor
 * clamps every time value so the service never sees a negative duration or a non-positive scale.
 */
namespace NovelGame.CommandSystem
{
    /// <summary>
    /// 現行 MainGameController の Update が毎フレーム持っている入力・時間・表示状態を、
    /// 生ゲームオブジェクトへ触れない判定入力へ切り出す。
    /// </summary>
    public readonly struct NovelTickRequest
    {
        public NovelTickRequest(
            float deltaTime,
            bool isAutoEnabled,
            bool isSkipEnabled,
            bool readSkipOnly,
            bool isCurrentLineRead,
            bool canAdvanceLine,
            float textFeedIntervalSeconds,
            float autoAdvanceDelaySeconds,
            float skipAdvanceDelaySeconds,
            float normalTimeScale = 1f,
            float skipTimeScale = 1f)
        {
            // Negative delta becomes 0, so timers can never run backwards.
            DeltaTime = deltaTime < 0f ? 0f : deltaTime;
            IsAutoEnabled = isAutoEnabled;
            IsSkipEnabled = isSkipEnabled;
            ReadSkipOnly = readSkipOnly;
            IsCurrentLineRead = isCurrentLineRead;
            CanAdvanceLine = canAdvanceLine;
            // Clamping to 0 has a meaning downstream: a zero interval reveals a character every
            // tick, and a zero delay advances on the first qualifying tick.
            TextFeedIntervalSeconds = textFeedIntervalSeconds < 0f ? 0f : textFeedIntervalSeconds;
            AutoAdvanceDelaySeconds = autoAdvanceDelaySeconds < 0f ? 0f : autoAdvanceDelaySeconds;
            SkipAdvanceDelaySeconds = skipAdvanceDelaySeconds < 0f ? 0f : skipAdvanceDelaySeconds;
            // A zero or negative normal scale becomes 1.
            NormalTimeScale = normalTimeScale <= 0f ? 1f : normalTimeScale;
            // Falls back to the already-clamped NormalTimeScale, which is why that property is
            // assigned first. For example, normal 0 and skip -2 both end up as 1.
            SkipTimeScale = skipTimeScale <= 0f ? NormalTimeScale : skipTimeScale;
        }

        public float DeltaTime { get; }
        public bool IsAutoEnabled { get; }
        public bool IsSkipEnabled { get; }
        public bool ReadSkipOnly { get; }
        public bool IsCurrentLineRead { get; }
        public bool CanAdvanceLine { get; }
        public float TextFeedIntervalSeconds { get; }
        public float AutoAdvanceDelaySeconds { get; }
        public float SkipAdvanceDelaySeconds { get; }
        public float NormalTimeScale { get; }
        public float SkipTimeScale { get; }

        public string GetSummary()
        {
            // Lists delta, auto, skip and canAdvance only.
            return $"delta={DeltaTime:0.###}, auto={IsAutoEnabled}, skip={IsSkipEnabled}, canAdvance={CanAdvanceLine}";
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }
}
