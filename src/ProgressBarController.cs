/*
 * Shows a 0–100 progress value as a bar fill and an optional percentage text, animating the bar
 * from its displayed value toward each new target over animationDuration. SetInitialProgress must
 * run first to set the start value and, in width mode, to capture the full width; UpdateProgress
 * calls it itself if that has not happened yet. Both methods raise ProgressValueChanged with the
 * raw value, and onComplete runs when an update finishes.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace NovelGame
{
    public class ProgressBarController : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private Image barFillImage;
        [SerializeField] private TextMeshProUGUI percentText;
        [Tooltip("BarFillをRectTransformの幅で制御するかどうか")]
        [SerializeField] private bool controlWidthWithRectTransform = false;

        [Header("Progress Settings")]
        [Tooltip("バーの進捗が100%の時のImageのFill Amount (通常は1) または RectTransformの目標幅")]
        [SerializeField] private float fullProgressValue = 1f;
        [Tooltip("アニメーションの総時間 (秒)。0以下の場合は即時反映。")]
        [SerializeField] private float animationDuration = GameConstants.Progress.DEFAULT_ANIMATION_DURATION;

        [Header("Color Settings")]
        [Tooltip("進行度に応じたバーの色のグラデーション")]
        [SerializeField] private Gradient barColorGradient;

        private float _targetProgressNormalized = 0f;
        private float _currentDisplayProgressNormalized = 0f;
        /// <summary>
        /// The full width in width mode, copied from fullProgressValue only by SetInitialProgress.
        /// </summary>
        private float _maxBarWidthForRectControl = 0f;
        private bool _isInitialized = false;
        private Coroutine _progressAnimationCoroutine = null;

        public void SetInitialProgress(int initialProgressValue)
        {
            if (controlWidthWithRectTransform)
            {
                _maxBarWidthForRectControl = fullProgressValue;
                if (barFillImage == null)
                {
                    Debug.LogError("ProgressBarController: BarFillImageが設定されていません。幅制御ができません。");
                    // Returns before _isInitialized is set, so the next UpdateProgress will try to
                    // initialise again.
                    return;
                }
            }

            // Integers map to the 0–1 range with clamping: 40 gives 0.4, 150 gives 1 and -5 gives
            // 0.
            _currentDisplayProgressNormalized = Mathf.Clamp01(initialProgressValue / 100f);
            _targetProgressNormalized = _currentDisplayProgressNormalized;
            UpdateUI(_currentDisplayProgressNormalized);
            _isInitialized = true;

            GameEvents.Trigger.ProgressValueChanged(initialProgressValue);
        }

        public void UpdateProgress(int newProgressValue, Action onComplete)
        {
            if (!_isInitialized)
            {
                SetInitialProgress(newProgressValue);
                onComplete?.Invoke();
                return;
            }

            _targetProgressNormalized = Mathf.Clamp01(newProgressValue / 100f);
            GameEvents.Trigger.ProgressValueChanged(newProgressValue);

            if (_progressAnimationCoroutine != null)
            {
                // A stopped animation never reaches its end, so its onComplete is not invoked; the
                // new animation starts from whatever value was last displayed.
                StopCoroutine(_progressAnimationCoroutine);
            }

            // Coroutines cannot start on an inactive GameObject, so inactive bars, and bars with a
            // zero or negative duration, jump straight to the target.
            if (animationDuration > 0f && gameObject.activeInHierarchy)
            {
                _progressAnimationCoroutine = StartCoroutine(AnimateProgressCoroutine(onComplete));
            }
            else
            {
                _currentDisplayProgressNormalized = _targetProgressNormalized;
                UpdateUI(_currentDisplayProgressNormalized);
                onComplete?.Invoke();
                _progressAnimationCoroutine = null;
            }
        }

        private IEnumerator AnimateProgressCoroutine(Action onComplete)
        {
            float journeyStartTime = Time.time;
            float startProgress = _currentDisplayProgressNormalized;

            while (Time.time < journeyStartTime + animationDuration)
            {
                // The fraction of the duration that has elapsed; for example, 0.25 s into a 1 s
                // animation from 0.2 to 0.6 displays 0.3.
                float percent = (Time.time - journeyStartTime) / animationDuration;
                _currentDisplayProgressNormalized = Mathf.Lerp(startProgress, _targetProgressNormalized, percent);
                UpdateUI(_currentDisplayProgressNormalized);
                yield return null;
            }

            _currentDisplayProgressNormalized = _targetProgressNormalized;
            UpdateUI(_currentDisplayProgressNormalized);
            _progressAnimationCoroutine = null;
            onComplete?.Invoke();
        }

        private void UpdateUI(float normalizedProgress)
        {
            if (barFillImage != null)
            {
                if (controlWidthWithRectTransform)
                {
                    // Before initialisation a zero width just draws an empty bar; after it, a zero
                    // width means there is no usable full width, so sizing is skipped.
                    if (_maxBarWidthForRectControl <= 0f && _isInitialized)
                    {
                        return;
                    }
                    // The width is the full width times the progress: a full width of 300 at 0.4
                    // gives 120, and the height is unchanged.
                    barFillImage.rectTransform.sizeDelta = new Vector2(_maxBarWidthForRectControl * normalizedProgress, barFillImage.rectTransform.sizeDelta.y);
                }
                else
                {
                    barFillImage.fillAmount = normalizedProgress;
                }

                if (barColorGradient != null)
                {
                    barFillImage.color = barColorGradient.Evaluate(normalizedProgress);
                }
            }

            if (percentText != null)
            {
                // F0 rounds to a whole percent, so 0.456 shows "46%".
                percentText.text = (normalizedProgress * 100f).ToString("F0") + "%";
            }
        }
    }
}
