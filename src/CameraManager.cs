/*
 * Animates the scene's main camera with DOTween: X/Y panning, orthographic zoom measured against
 * the starting size, Z rotation, positional shake, and a reset that tweens everything back. Awake
 * caches the camera together with its starting position, rotation and orthographic size.
 * ZoomCamera scales from that cached size, and ResetCamera returns to all three cached values, so
 * these baselines are fixed at Awake. Each public method starts a tween and forwards an optional
 * callback to the tween's completion. If no main camera was found, the methods skip their tweens.
 */
using UnityEngine;
using DG.Tweening;
using System;

namespace NovelGame
{
    public class CameraManager : MonoBehaviour
    {
        private Camera _mainCamera;
        private Transform _cameraTransform;
        /// <summary>
        /// These baselines are captured once in Awake, and later camera changes never update them.
        /// </summary>
        private Vector3 _initialPosition;
        private Quaternion _initialRotation;
        private float _initialOrthographicSize;

        private void Awake()
        {
            // Camera.main is the enabled camera tagged MainCamera; if none exists, the guards in
            // the methods below skip every tween.
            _mainCamera = Camera.main;
            if (_mainCamera != null)
            {
                _cameraTransform = _mainCamera.transform;
                _initialPosition = _cameraTransform.position;
                _initialRotation = _cameraTransform.rotation;
                _initialOrthographicSize = _mainCamera.orthographicSize;
            }
            else
            {
                GameLogger.LogError("Camera", "メインカメラが見つかりませんでした。CameraManagerは動作しません。", null);
            }
        }

        /// <summary>
        /// カメラを指定したワールド座標に移動させます。
        /// </summary>
        /// <param name="targetPosition">移動先のワールド座標。Z軸は現在のカメラのものが維持されます。</param>
        /// <param name="duration">移動にかかる時間（秒）。</param>
        /// <param name="onComplete">移動完了時に実行されるコールバック。</param>
        public void MoveCamera(Vector2 targetPosition, float duration, Action onComplete = null)
        {
            // With no camera this returns without invoking onComplete, unlike ZoomCamera.
            if (_cameraTransform == null) return;

            // Vector2で渡されたX, Y座標と、現在のZ座標を結合してVector3を作成
            Vector3 targetVector3 = new Vector3(targetPosition.x, targetPosition.y, _cameraTransform.position.z);

            // OutCubic moves quickly at first and eases into the target; the lambda wraps
            // onComplete so a null callback is tolerated.
            _cameraTransform.DOMove(targetVector3, duration)
                .SetEase(Ease.OutCubic)
                .OnComplete(() => onComplete?.Invoke());
        }

        /// <summary>
        /// カメラのズームレベルを変更します。
        /// </summary>
        /// <param name="targetZoom">目標のズームレベル (例: 1.0f, 0.5fなど)。値が小さいほどズームインします。</param>
        /// <param name="duration">ズームにかかる時間（秒）。</param>
        /// <param name="onComplete">ズーム完了時に実行されるコールバック。</param>
        public void ZoomCamera(float targetZoom, float duration, Action onComplete = null)
        {
            // Zoom works through orthographicSize, so a perspective camera is rejected here; the
            // callback still runs immediately so a caller chaining on it continues.
            if (_mainCamera == null || !_mainCamera.orthographic)
            {
                // 警告はOrthographicカメラでない場合に表示
                GameLogger.LogWarning("Camera", "ズーム機能はOrthographicカメラでのみサポートされています。");            
                onComplete?.Invoke();
                return;
            }

            // orthographicSizeは値が大きいほどズームアウトなので、targetZoomの逆数でサイズを計算
            float newOrthoSize = _initialOrthographicSize / targetZoom;

            // Zoom is relative to the Awake size, not the current size: with an initial size of 5,
            // targetZoom 2 gives 2.5 (closer), 0.5 gives 10 (wider) and 1 restores 5.
            _mainCamera.DOOrthoSize(newOrthoSize, duration)
                .SetEase(Ease.OutCubic)
                .OnComplete(() => onComplete?.Invoke());
        }
        
        /// <summary>
        /// カメラを指定した角度に回転させます。
        /// </summary>
        /// <param name="targetAngle">目標の回転角度（Z軸）。</param>
        /// <param name="duration">回転にかかる時間（秒）。</param>
        public void RotateCamera(float targetAngle, float duration, Action onComplete = null)
        {
            if (_cameraTransform == null) return;
            // This sets an absolute Euler rotation of (0, 0, targetAngle), so any X/Y tilt is
            // tweened back to zero; Fast takes the shortest path, e.g. from 10 to 350 it turns -20
            // degrees rather than +340.
            _cameraTransform.DORotate(new Vector3(0, 0, targetAngle), duration, RotateMode.Fast) // Z軸で回転
                .SetEase(Ease.OutCubic)
                .OnComplete(() => onComplete?.Invoke());
         }
        
        /// <summary>
        /// カメラを振動させます。
        /// </summary>
        /// <param name="duration">振動時間。</param>
        /// <param name="strength">振動の強さ。</param>
        /// <param name="vibrato">1秒間の振動回数。</param>
        public void ShakeCamera(float duration, float strength = 1f, int vibrato = 10, Action onComplete = null)
        {
            if (_cameraTransform == null) return;
            // The arguments after vibrato are randomness 90, no snapping and fade-out on, so the
            // shake decays toward its end around the current position.
            _cameraTransform.DOShakePosition(duration, strength, vibrato, 90, false, true, ShakeRandomnessMode.Full)
                .OnComplete(() => onComplete?.Invoke());
       }

        /// <summary>
        /// カメラを初期位置、初期回転、初期ズームに戻します。
        /// </summary>
        /// <param name="duration">リセットにかかる時間（秒）。</param>
        public void ResetCamera(float duration, Action onComplete = null)
        {
            if (_cameraTransform == null) return;

            // Append places the move at time 0 and each Join starts alongside it, so position,
            // rotation and size animate together and the whole sequence lasts duration seconds.
            Sequence resetSequence = DOTween.Sequence();
            resetSequence.Append(_cameraTransform.DOMove(_initialPosition, duration).SetEase(Ease.OutCubic));
            resetSequence.Join(_cameraTransform.DORotateQuaternion(_initialRotation, duration).SetEase(Ease.OutCubic)); // 回転をJoin
            resetSequence.Join(_mainCamera.DOOrthoSize(_initialOrthographicSize, duration).SetEase(Ease.OutCubic)); // ズームをJoin

            resetSequence.OnComplete(() => onComplete?.Invoke());
        }
    }
}
