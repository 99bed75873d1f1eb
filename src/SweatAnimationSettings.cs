/*
 * Serializable bundle of timings, scale and speeds for a sweat animation; totalDuration is the
 * only value derived from them.
 */
using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;

namespace NovelGame
{
    [System.Serializable]
    public struct SweatAnimationSettings
    {
        public float fadeInDuration;
        public float fadeOutDuration;
        public float normalSpeedDuration;
        public float decelSpeedDuration;
        public float slowSpeedDuration;
        public float finalSpeedDuration;
        public float scale;
        public float normalSpeed;
        public float slowSpeed;

        /// <summary>
        /// アニメーションの総時間を計算
        /// </summary>
        public float totalDuration
        {
            get
            {
                // Sums the six durations; scale and the speeds are not included. Example: 0.2 +
                // 0.3 + 1 + 0.5 + 1 + 0.5 = 3.5 seconds.
                return fadeInDuration + fadeOutDuration + normalSpeedDuration + 
                       decelSpeedDuration + slowSpeedDuration + finalSpeedDuration;
            }
        }
    }
}
