/*
 * Serializable scale and timing settings for three icon animations: sparkle, notice and anxious.
 * The sparkle settings hold separately at normal size and at 1.2×. The anxious settings carry two
 * float arrays whose notes call for three entries each. That length is not checked by the struct
 * itself, so whoever fills the arrays must keep it.
 */
namespace NovelGame
{
    [System.Serializable]
    public struct IconSparkleSettings
    {
        public float Scale;
        public float fadeInDuration;
        public float holdDurationB; // 1倍状態の保持時間
        public float holdDurationC; // 1.2倍状態の保持時間
        public float fadeOutDuration;
        public int repeatCount;
    }

    [System.Serializable]
    public struct IconNoticeSettings
    {
        public float Scale;
        public float fadeInDuration;
        public float firstNormalScaleHoldDuration;
        public float VanishDuration;
        public float secondNormalScaleHoldDuration;
        public float fadeOutDuration;
    }

    [System.Serializable]
    public struct IconAnxiousSettings
    {
        public float Scale;
        public float[] Delays;          // 要素数3
        public float[] FadeOutDelays;  // 要素数3
        public float Duration;
        public float HoldDuration;
        public float FadeOutDuration;
    }
}
