/*
 * Layout settings placed on a window's parent that supply a fixed anchoredPosition and a single
 * uniform scale factor for the child window root. TryGetUniformScale first resolves a base size,
 * preferring the configured design size and falling back to the size the caller passes. It then
 * divides the target width, the target height, or both by that base size, depending on the mode.
 * It returns false with a factor of 1 whenever a size it needs is 0.01 or less, and SpecialWindow
 * then resets the scale to one.
 */
using UnityEngine;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// SpecialWindow などの親 Transform に付くレイアウト。
    /// 子 Window root の anchoredPosition と scale を上書きします。
    /// 非等比拡縮は行わず、倍率は常に等比で適用します。
    /// </summary>
    [AddComponentMenu("WindowSystem/Legacy/Special Window Host Layout")]
    public class SpecialWindowHostLayout : MonoBehaviour
    {
        /// <summary>
        /// Selects which target dimension drives the factor; the explicit numbers fix the value
        /// stored for each mode.
        /// </summary>
        public enum SizeControlMode
        {
            WidthDriven = 0,
            HeightDriven = 1,
            FitWithinBox = 2,
        }

        [Header("適用フラグ")]
        [SerializeField] private bool _shouldApplyLayout = true;

        [Header("子Window root に適用する位置")]
        [SerializeField] private Vector2 _anchoredPosition = Vector2.zero;

        /// <summary>
        /// Used only when both components exceed 0.01; if either component is zero, the caller's
        /// size is used for both axes.
        /// </summary>
        [Header("基準サイズ（0なら子Window rootの sizeDelta を使う）")]
        [SerializeField] private Vector2 _designSize = Vector2.zero;

        [Header("サイズ指定（非等比にはしない）")]
        [SerializeField] private SizeControlMode _sizeControlMode = SizeControlMode.WidthDriven;
        [SerializeField] private float _targetWidth = 0f;
        [SerializeField] private float _targetHeight = 0f;

        public bool ShouldApplyLayout => _shouldApplyLayout;
        public Vector2 AnchoredPosition => _anchoredPosition;
        public Vector2 DesignSize => _designSize;
        public SizeControlMode ControlMode => _sizeControlMode;
        public float TargetWidth => _targetWidth;
        public float TargetHeight => _targetHeight;

        public bool TryGetUniformScale(Vector2 fallbackDesignSize, out float uniformScale)
        {
            // Set first, so every false return leaves the out value at 1.
            uniformScale = 1f;

            Vector2 baseSize = ResolveDesignSize(fallbackDesignSize);
            // Rejecting near-zero base sizes prevents division by zero in the ratios below.
            if (baseSize.x <= 0.01f || baseSize.y <= 0.01f)
            {
                return false;
            }

            switch (_sizeControlMode)
            {
                case SizeControlMode.WidthDriven:
                    if (_targetWidth <= 0.01f)
                    {
                        return false;
                    }
                    uniformScale = _targetWidth / baseSize.x;
                    return true;

                case SizeControlMode.HeightDriven:
                    if (_targetHeight <= 0.01f)
                    {
                        return false;
                    }
                    uniformScale = _targetHeight / baseSize.y;
                    return true;

                case SizeControlMode.FitWithinBox:
                    if (_targetWidth <= 0.01f || _targetHeight <= 0.01f)
                    {
                        return false;
                    }
                    // Example: a base of 1000x500 with a target of 800x600 gives min(0.8, 1.2) =
                    // 0.8, so the height becomes 400 and the window stays inside the box on both
                    // axes.
                    uniformScale = Mathf.Min(_targetWidth / baseSize.x, _targetHeight / baseSize.y);
                    return true;

                default:
                    // Any mode value outside the three members yields false.
                    return false;
            }
        }

        private Vector2 ResolveDesignSize(Vector2 fallbackDesignSize)
        {
            if (_designSize.x > 0.01f && _designSize.y > 0.01f)
            {
                return _designSize;
            }

            return fallbackDesignSize;
        }
    }
}
