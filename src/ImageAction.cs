/*
 * Plays script-driven effects on character images: tweens and frame loops that jump, shake, dash,
 * knock down, scale, rotate, pulse, swing or recolour a RectTransform, plus short-lived emotion
 * icons spawned over a character. Each public coroutine takes nextFlag and calls
 * AdvanceScenarioLine once. It does so before the animation when nextFlag is true, so the script
 * runs on during the effect, and after the animation when it is false, so the script waits for it.
 * ShowMark picks an icon animation, wraps its setup in a factory and hands it to
 * HandleScriptAdvancement, which advances the script once a given percentage of an estimated
 * duration has passed. A one-shot flag lets a caller ask for the previous game mode to be restored
 * on the next advance.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using DG.Tweening.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NovelGame
{
    public class ImageAction : MonoBehaviour
    {
        // --- SerializeField Variables ---
        [SerializeField] private UserScriptManager _userScriptManager;
        /// <summary>
        /// Like _userScriptManager above, these inspector references may be left unassigned; the
        /// GameManagerRef, UserScriptManager and CharacterInfo properties fill them from the scene
        /// on first use, so code reads the properties rather than these fields.
        /// </summary>
        [SerializeField] private CharacterInfo _characterInfo;
        [SerializeField] private GameManager _gameManager;
        /// <summary>
        /// Set by RestorePreviousModeOnNextAdvance and cleared inside AdvanceScenarioLine, so the
        /// mode restore happens on a single advance, whichever coroutine triggers it.
        /// </summary>
        private bool _restorePreviousModeOnNextAdvance;

        // 【アイコンアニメーション設定】
        [Header("【アイコンアニメーション設定】")]
        [Tooltip("不安（ガーン）アイコンのアニメーション設定")]
        [SerializeField]
        private IconAnxiousSettings anxiousSettings = new IconAnxiousSettings
        {
            Scale = 0.1f,
            Delays = new float[] { 0.0f, 0.05f, 0.08f },
            FadeOutDelays = new float[] { 0.44f, 0.48f, 0.50f },
            Duration = 0.1f,
            HoldDuration = 0.6f,
            FadeOutDuration = 0.2f
        };

        /// <summary>
        /// fadeInDuration serves both grow-in phases of AnimateNoticeMove, which is why ShowMark
        /// counts it twice when estimating the notice duration.
        /// </summary>
        [Tooltip("気づき（！）アイコンのアニメーション設定")]
        [SerializeField]
        private IconNoticeSettings _noticeAnimationSettings = new IconNoticeSettings
        {
            Scale = 0.07f,
            fadeInDuration = 0.02f,
            firstNormalScaleHoldDuration = 0.02f,
            VanishDuration = 0.05f,
            secondNormalScaleHoldDuration = 0.3f,
            fadeOutDuration = 0.1f
        };

        /// <summary>
        /// repeatCount includes the final pass that overlaps the fade-out: with 3,
        /// AnimateSparkleIcon plays two full eight-step cycles at full opacity and then steps
        /// through the table again while fading.
        /// </summary>
        [Tooltip("キラキラアイコンのアニメーション設定")]
        [SerializeField]
        private IconSparkleSettings sparkleSettings = new IconSparkleSettings
        {
            Scale = 0.1f,
            fadeInDuration = 0.2f,
            holdDurationB = 0.1f,
            holdDurationC = 0.05f,
            fadeOutDuration = 0.3f,
            repeatCount = 3
        };

        /// <summary>
        /// Delay that ShowMark waits before it parses the icon name or spawns anything, so every
        /// icon starts this long after the call.
        /// </summary>
        [Tooltip("汗・ショックアイコンのアニメーション設定")]
        [SerializeField]
        private float waitTime = 0.1f;

        /// <summary>
        /// ShowMark takes the first entry whose IconType matches; for an icon type with no matching
        /// entry it logs a warning and keeps the 0.5 second default estimate.
        /// </summary>
        [SerializeField]
        [Tooltip("スケールイン＆フェードアウトするアイコン（怒り、はてな等）のアニメーション設定リスト")]
        private List<ScaleInFadeOutAnimationSettings> scaleInFadeOutAnimationSettings =
            new List<ScaleInFadeOutAnimationSettings>();

        /// <summary>
        /// Used for IconType.Sweat; both this and shockSettings drive the same AnimateSweatMove
        /// routine.
        /// </summary>
        [SerializeField]
        private SweatAnimationSettings sweatSettings;

        /// <summary>
        /// Read for IconType.Shock in place of sweatSettings; its totalDuration also becomes the
        /// timing estimate passed to HandleScriptAdvancement.
        /// </summary>
        [SerializeField]
        private SweatAnimationSettings shockSettings;

        // 【特殊アニメーション設定】
        [Header("【特殊アニメーション設定】")]
        [Tooltip("倒れる（ノックダウン）アニメーションの設定")]
        [SerializeField]
        private KnockdownSettings knockdownSettings = new KnockdownSettings
        {
            rotationAngle = 90.0f,
            scaleReductionY = 0.3f,
            dropDistance = 1000.0f,
            fallSpeed = 4f,
            swayTiming = 5f,
            swayAngle = 2f,
            landingSEName = "A_knockdown"
        };

        // 【移動アニメーション設定】
        [Header("【移動アニメーション設定】")]
        [Tooltip("ダッシュアウト（画面外へ退場）のアニメーション設定")]
        [SerializeField]
        private DashOutSettings dashOutSettings;

        [Tooltip("ジャンプ（1回）のフレームごとのY座標変化量")]
        [SerializeField]
        private int[] JumpMoveArray;

        [Tooltip("ダブルジャンプのフレームごとのY座標変化量")]
        [SerializeField]
        private int[] DoubleJumpMoveArray;

        [Tooltip("シェイク（横揺れ）のフレームごとのX座標変化量")]
        [SerializeField]
        private int[] ShakeMoveArray;

        private int[] MoveArray;

        /// <summary>
        /// Resolves the GameManager lazily: an unassigned or destroyed reference compares equal to
        /// null under Unity's overloaded equality, so the first GameManager in the scene is
        /// searched for and cached; if none exists the search repeats on every access and null is
        /// returned.
        /// </summary>
        private GameManager GameManagerRef
        {
            get
            {
                if (_gameManager == null)
                {
                    _gameManager = FindFirstObjectByType<GameManager>();
                }

                return _gameManager;
            }
        }

        /// <summary>
        /// Falls back to the GameManager's userScriptManager only when the field is empty and a
        /// GameManager can be found; otherwise the field value, possibly null, is returned as is.
        /// </summary>
        private UserScriptManager UserScriptManager
        {
            get
            {
                if (_userScriptManager == null && GameManagerRef != null)
                {
                    _userScriptManager = GameManagerRef.userScriptManager;
                }

                return _userScriptManager;
            }
        }

        /// <summary>
        /// Same lazy fallback as UserScriptManager, pulling characterInfo from the GameManager;
        /// ShowMark reads icon positions through it.
        /// </summary>
        private CharacterInfo CharacterInfo
        {
            get
            {
                if (_characterInfo == null && GameManagerRef != null)
                {
                    _characterInfo = GameManagerRef.characterInfo;
                }

                return _characterInfo;
            }
        }

        /// <summary>
        /// Arms the one-shot flag; nothing changes until some coroutine next calls
        /// AdvanceScenarioLine.
        /// </summary>
        public void RestorePreviousModeOnNextAdvance()
        {
            _restorePreviousModeOnNextAdvance = true;
        }

        /// <summary>
        /// Single point through which every effect moves the script on; the pending mode restore
        /// runs before GoToTheNextLine is called, and clearing the flag keeps it from repeating on
        /// later lines.
        /// </summary>
        private void AdvanceScenarioLine()
        {
            if (_restorePreviousModeOnNextAdvance)
            {
                // With no GameManager or no gameUpdateManager the restore is skipped, but the flag
                // is still cleared on the next line.
                GameManagerRef?.gameUpdateManager?.RestorePreviousMode();
                _restorePreviousModeOnNextAdvance = false;
            }

            this.UserScriptManager.GoToTheNextLine();
        }

        /// <summary>
        /// Gives each knockdown curve an ease-in-out from (0,0) to (1,1) when the inspector left it
        /// unset or without keys, so code reading these curves never gets null or an empty curve.
        /// </summary>
        void Awake()
        {
            if (knockdownSettings.rotationCurve == null || knockdownSettings.rotationCurve.keys.Length == 0)
            {
                knockdownSettings.rotationCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
            }

            if (knockdownSettings.scaleCurve == null || knockdownSettings.scaleCurve.keys.Length == 0)
            {
                knockdownSettings.scaleCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
            }

            if (knockdownSettings.positionCurve == null || knockdownSettings.positionCurve.keys.Length == 0)
            {
                knockdownSettings.positionCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
            }
        }

        #region 移動・変形系コルーチン（Jump, Shake, DashOut, Knockdown, Scale, Rotate, Pulse, Pendulum）

        /// <summary>
        /// Jumps in place: DOJumpAnchorPos targets the starting position, so the image rises by
        /// jumpPower (100) units and lands where it began, twice for DoubleJump and once otherwise,
        /// within 0.5 seconds in total.
        /// </summary>
        public IEnumerator JumpImageCoroutine(RectTransform rectTransform, ImageActionType moveType, bool nextFlag)
        {
            if (nextFlag)
            {
                AdvanceScenarioLine();
            }

            int jumpCount = (moveType == ImageActionType.DoubleJump) ? 2 : 1;
            float jumpPower = 100f;
            float duration = 0.5f;
            Vector2 initialPosition = rectTransform.anchoredPosition;

            yield return rectTransform.DOJumpAnchorPos(
                initialPosition,
                jumpPower,
                jumpCount,
                duration
            ).SetEase(Ease.OutQuad).WaitForCompletion();

            // Writes the start position back after the tween so the image ends exactly where it
            // began.
            rectTransform.anchoredPosition = initialPosition;

            if (!nextFlag)
            {
                AdvanceScenarioLine();
            }
        }

        /// <summary>
        /// Shakes along x only: the strength vector has a zero y, so the image jitters up to 20
        /// units left and right for 0.5 seconds, with fadeOut shrinking the swings toward the end.
        /// </summary>
        public IEnumerator ShakeImageCoroutine(RectTransform rectTransform, bool nextFlag)
        {
            // シェイク設定
            // 揺れの時間（秒）
            float duration = 0.5f;
            // 揺れの強さ (振れ幅)
            float strength = 20f;
            // 揺れの速さに相当する vibrato を本来の値から少し増やす
            int vibrato = 20;

            if (nextFlag)
            {
                AdvanceScenarioLine();
            }

            yield return rectTransform.DOShakeAnchorPos(
                    duration,
                    new Vector2(strength, 0),
                    vibrato,
                    90f, // randomnessを90に設定
                    snapping: false,
                    fadeOut: true
                )
                .WaitForCompletion();

            if (!nextFlag)
            {
                AdvanceScenarioLine();
            }
        }

        /// <summary>
        /// Moves the image horizontally from its current x to targetX over duration seconds,
        /// keeping y fixed at the start value.
        /// </summary>
        public IEnumerator DashOutImageCoroutine(RectTransform rectTransform, float targetX, float duration,
            bool nextFlag)
        {
            if (nextFlag)
            {
                AdvanceScenarioLine();
            }

            // 開始地点を現在位置に設定
            Vector2 initialPosition = rectTransform.anchoredPosition;

            float currentX = initialPosition.x;

            // The tween drives a plain 0 to 1 value, and each update runs it through an OutQuad
            // curve before lerping x. For example, value 0.5 eases to 0.75, so a move from x 0 to
            // x 1000 puts the image at 750 at that moment.
            Tween tween = DOTween.To(
                () => 0f,
                value =>
                {
                    float easedT = DOVirtual.EasedValue(0f, 1f, value, Ease.OutQuad);
                    currentX = Mathf.Lerp(initialPosition.x, targetX, easedT);
                    rectTransform.anchoredPosition =
                        new Vector2(currentX, initialPosition.y);
                },
                1f, // to
                duration
            );
            yield return tween.WaitForCompletion();

            // 待ち時間なしだった場合、ここで次のスクリプトに移動
            if (!nextFlag)
            {
                AdvanceScenarioLine();
            }
        }

        /// <summary>
        /// Slides the image from its current x to targetX along a decelerating curve, then pins it
        /// to targetX; y stays at its start value throughout.
        /// </summary>
        public IEnumerator DashInImageCoroutine(RectTransform rectTransform, float targetX, float duration,
            bool nextFlag)
        {
            if (nextFlag)
            {
                AdvanceScenarioLine();
            }

            // 開始地点を現在位置に設定
            Vector2 initialPosition = rectTransform.anchoredPosition;

            float initialX = initialPosition.x;

            // The tween counts elapsedT from 0 up to duration in seconds with a linear ease, so
            // the setter sees real elapsed time; the guard skips updates once the RectTransform
            // has been destroyed.
            Tween tween = DOTween.To(
                () => 0f,
                elapsedT =>
                {
                    if (rectTransform == null)
                    {
                        // オブジェクトが破棄されている場合は何もしない
                        return;
                    }

                    float t = elapsedT;

                    // 二次関数で減速しながら targetX に近づける
                    float y;
                    // y holds the new x coordinate: targetX minus (targetX - initialX) times the
                    // squared remaining fraction (duration - t) / duration. It equals initialX at
                    // t = 0 and targetX at t = duration; from -1000 to 0 over 1 second, t = 0.5
                    // gives -250, three quarters of the way after half the time.
                    y = -(targetX - initialX) * (duration - t) * (duration - t) / (duration * duration) + targetX;


                    rectTransform.anchoredPosition = new Vector2(y, initialPosition.y);
                },
                duration,
                duration
            ).SetEase(Ease.Linear);

            yield return tween.WaitForCompletion();

            // 最終的な位置を明示的に設定
            // nullチェックを追加
            if (rectTransform != null)
            {
                rectTransform.anchoredPosition = new Vector2(targetX, initialPosition.y);
            }

            if (!nextFlag)
            {
                AdvanceScenarioLine();
            }
        }

        /// <summary>
        /// Topples the image about its bottom edge. It tilts a little, then rotates around X with
        /// growing speed while dropping and swaying, snaps flat and shakes the camera, waits, then
        /// restores the saved layout values and parks the image at x 1500. The script advances at
        /// the start when nextFlag is true; otherwise it advances at the landing sound's callback
        /// or at the end, whichever comes first.
        /// </summary>
        public IEnumerator KnockdownImageCoroutine(RectTransform rectTransform, float animationTime, bool nextFlag)
        {
            // Shared by the sound callback and the final ScenarioAdvance call, so the script is
            // advanced at most once.
            var scenarioAdvanced = false;

            if (nextFlag)
            {
                scenarioAdvanced = true;
                AdvanceScenarioLine();
            }

            // 衝撃SEの再生を開始したかどうか
            var landingStarted = false;

            // 元の値を保存
            Vector2 initialAnchorMin = rectTransform.anchorMin;
            Vector2 initialAnchorMax = rectTransform.anchorMax;
            Vector2 initialOffsetMin = rectTransform.offsetMin;
            Vector2 initialOffsetMax = rectTransform.offsetMax;
            Vector2 initialPivot = rectTransform.pivot;
            Quaternion initialRotation = rectTransform.localRotation;
            Vector3 initialScale = rectTransform.localScale;
            Vector2 initialPosition = rectTransform.anchoredPosition;

            // 足元（下辺の中央）を軸に倒れるよう、アンカーとピボットを付け替える
            Vector3[] corners = new Vector3[4];
            // GetLocalCorners returns bottom-left, top-left, top-right and bottom-right, so
            // corners 0 and 3 span the bottom edge. Their midpoint, scaled and rotated like the
            // rect and added to localPosition, gives the feet position in parent space.
            rectTransform.GetLocalCorners(corners);
            Vector3 bottomCenter = (corners[0] + corners[3]) / 2f;
            bottomCenter.x *= initialScale.x;
            bottomCenter.y *= initialScale.y;
            Vector3 bottomCenterPosition = rectTransform.localPosition + rectTransform.localRotation * bottomCenter;

            // Re-anchors to the parent centre with a bottom-centre pivot and folds the scale into
            // sizeDelta, so the image keeps its visible size while rotations hinge on its bottom
            // edge; placing localPosition at the computed bottom centre keeps it from jumping.
            rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            rectTransform.pivot = new Vector2(0.5f, 0f);
            rectTransform.localScale = Vector3.one;
            rectTransform.sizeDelta = new Vector2((corners[3].x - corners[0].x) * initialScale.x,
                (corners[1].y - corners[0].y) * initialScale.y);
            rectTransform.localPosition = bottomCenterPosition;
            // Start of the drop, measured under the new centre anchors; the fall lerps y down from
            // here.
            Vector2 fallStartPosition = rectTransform.anchoredPosition;

            float elapsedTime = 0f;
            // 最初の横揺れ（ストラット）
            float shakeTime = animationTime * GameConstants.Animation.KNOCKDOWN_ANTICIPATION_RATIO;
            // 倒れる動作の時間
            float fallTime = animationTime * GameConstants.Animation.KNOCKDOWN_FALL_RATIO;
            // ストラット（前のめり）の最大角度
            float maxStrutAngle = GameConstants.Animation.KNOCKDOWN_ANTICIPATION_ANGLE;
            // 倒れきる角度
            float fallEndAngle = GameConstants.Animation.KNOCKDOWN_OVERSHOOT_ANGLE;
            // 着地後の待ち時間
            float slamMotionDelay = GameConstants.Animation.CAMERA_SHAKE_DURATION;
            // カメラシェイクの強さ
            float cameraShakeMagnitude = GameConstants.Animation.CAMERA_SHAKE_MAGNITUDE;
            float cameraShakeRotation = GameConstants.Animation.CAMERA_SHAKE_ROTATION_MAGNITUDE;

            // Anticipation phase: the X rotation rises linearly from 0 to maxStrutAngle over
            // shakeTime seconds, one step per frame.
            while (elapsedTime < shakeTime)
            {
                float t = elapsedTime / shakeTime;
                float currentAngle = Mathf.Lerp(0f, maxStrutAngle, t);
                rectTransform.localRotation = Quaternion.Euler(currentAngle, 0f, 0f); // X軸回転

                elapsedTime += Time.deltaTime;
                yield return null;
            }

            elapsedTime = 0f;

            // 倒れる動作
            while (elapsedTime < fallTime)
            {
                // Fall phase. Squaring t makes the tilt and the drop speed up over time; halfway
                // through fallTime the angle and the drop have covered only a quarter of their
                // range.
                float t = elapsedTime / fallTime;
                // 徐々に速くなるよう二乗する
                float acceleratedT = t * t;
                float currentAngle = Mathf.Lerp(maxStrutAngle, fallEndAngle, acceleratedT);

                // 40度を超えたら衝撃SEを再生し、その進行に合わせて次へ進む
                if (currentAngle > 40f && !landingStarted)
                {
                    // The landing sound starts once, on the first frame the angle passes 40
                    // degrees. Its progress callback, registered with the argument 100f, advances
                    // the script through the shared guard. With no sound name the advance is
                    // attempted right away.
                    if (!string.IsNullOrEmpty(knockdownSettings.landingSEName))
                    {
                        SEManager.Instance.PlaySEWithProgressCallback(knockdownSettings.landingSEName,
                            100f,
                            () => { this.ScenarioAdvance(nextFlag, ref scenarioAdvanced); },
                            volumeScale: 1f,
                            stopAfterSeconds: -1f
                        );
                    }
                    else
                    {
                        // SEがなかった場合はすぐに次へ進む
                        ScenarioAdvance(nextFlag, ref scenarioAdvanced);
                    }

                    landingStarted = true;
                }

                // Once the angle reaches 60 degrees the image is snapped flat to 90 degrees around
                // X, the camera shake starts as a separate coroutine and the fall loop ends. If
                // the angle never gets there, the loop runs out with no snap and no shake.
                if (currentAngle >= 60f)
                {
                    rectTransform.localRotation = Quaternion.Euler(90f, 0f, 0f); // X軸回転
                    StartCoroutine(CameraUtils.Shake(slamMotionDelay, cameraShakeMagnitude, cameraShakeRotation));
                    break;
                }


                // ねじれ (back and forth)
                float swayFactor = Mathf.Sin(t * 3.1415926535f * 2f) * (1f - t); // 時間と共に減衰する揺れ
                // swayFactor runs one full sine cycle over the fall and shrinks to zero by its
                // end; with swayAngle 2, t = 0.25 gives sin(pi/2) * 0.75 * 2 = 1.5 degrees of Z
                // twist.
                float currentSway = swayFactor * knockdownSettings.swayAngle;

                // 回転 (Z軸回転) ＋ みょーんみょーん
                rectTransform.localRotation = Quaternion.Euler(currentAngle, 0f, currentSway);

                // The drop follows the same accelerated t: with dropDistance 1000 the image is 250
                // units lower halfway through the fall.
                var dropPosY = Mathf.Lerp(fallStartPosition.y, fallStartPosition.y - knockdownSettings.dropDistance,
                    acceleratedT);

                rectTransform.anchoredPosition = new Vector2(fallStartPosition.x, dropPosY);

                elapsedTime += Time.deltaTime;
                yield return null;
            }

            // Waits as long as the camera shake lasts before undoing the layout changes.
            yield return new WaitForSeconds(slamMotionDelay);

            // 元の値に戻し、画面外へ退避させる
            rectTransform.anchorMin = initialAnchorMin;
            rectTransform.anchorMax = initialAnchorMax;
            rectTransform.pivot = initialPivot;
            rectTransform.localRotation = initialRotation;
            rectTransform.localScale = initialScale;
            // Offsets are restored after anchors and pivot so the original size and placement come
            // back under the original anchors; anchoredPosition.x is then overwritten with 1500.
            rectTransform.offsetMin = initialOffsetMin;
            rectTransform.offsetMax = initialOffsetMax;
            rectTransform.anchoredPosition = new Vector2(1500f, initialPosition.y);

            // Final advance for a nextFlag-false call whose landing sound never started or whose
            // callback has not fired yet; the guard makes it a no-op otherwise.
            ScenarioAdvance(nextFlag, ref scenarioAdvanced);
        }

        /// <summary>
        /// Advances only for calls that wait on the animation (nextFlag false) and only the first
        /// time, flipping the caller's flag through ref so both the sound callback and the end of
        /// the coroutine see it.
        /// </summary>
        private void ScenarioAdvance(bool nextFlag, ref bool scenarioAdvanced)
        {
            if (!scenarioAdvanced && !nextFlag)
            {
                scenarioAdvanced = true;
                AdvanceScenarioLine();
            }
        }

        /// <summary>
        /// DOScale with a single float sets x, y and z alike, so a targetScale of 1.5 makes the
        /// image 1.5 times its native size on every axis, whatever its previous scale.
        /// </summary>
        public IEnumerator ScaleImageCoroutine(RectTransform rectTransform, float targetScale = 1.0f,
            float duration = 1.0f, bool nextFlag = false)
        {
            if (nextFlag)
            {
                AdvanceScenarioLine();
            }

            yield return rectTransform.DOScale(targetScale, duration).SetEase(Ease.OutCubic).WaitForCompletion();

            if (!nextFlag)
            {
                AdvanceScenarioLine();
            }
        }

        public IEnumerator RotateImageCoroutine(RectTransform rectTransform, float targetAngle, float duration,
            bool nextFlag)
        {
            if (nextFlag)
            {
                AdvanceScenarioLine();
            }

            // SetRelative adds targetAngle to the current Z rotation instead of rotating to it,
            // and FastBeyond360 lets values over 360 spin fully: 720 makes two complete turns and
            // ends at the starting angle.
            yield return rectTransform
                .DOLocalRotate(new Vector3(0, 0, targetAngle), duration, RotateMode.FastBeyond360)
                .SetEase(Ease.InOutCubic).SetRelative()
                .WaitForCompletion();

            if (!nextFlag)
            {
                AdvanceScenarioLine();
            }
        }

        // ドクンドクンと心臓が脈打つようなアニメーション
        // strength: 強さ、loopCount: 何回繰り返すか、duration: 一周にかける時間
        public IEnumerator PulseImageCoroutine(
            RectTransform rectTransform,
            float strength = 1.2f,
            int loopCount = 1,
            float duration = 0.5f,
            bool nextFlag = false)
        {
            if (nextFlag)
            {
                AdvanceScenarioLine();
            }

            var initialScale = rectTransform.localScale;
            // The punch amount is the extra scale above the current one: with strength 1.2 and a
            // scale of 1 the image briefly reaches about 1.2. The vibrato of loopCount * 2 sets
            // how often it oscillates within duration, and 0.5 is the elasticity.
            Vector3 punchScale =
                new Vector3(initialScale.x * (strength - 1), initialScale.y * (strength - 1), 0); // 拡大縮小の方向と量
            yield return rectTransform.DOPunchScale(
                    punchScale,
                    duration,
                    loopCount * 2,
                    0.5f
                )
                .SetEase(Ease.OutQuad)
                .WaitForCompletion();

            // 元のスケールに戻す（DOPunchScaleの挙動を安定させるため）
            rectTransform.localScale = initialScale;

            if (!nextFlag)
            {
                AdvanceScenarioLine();
            }
        }

        // ブランコ 左右に揺れ続ける
        // angle: 最大角度、loopCount: 何回繰り返すか
        // duration: 端から端まで移動にかかる時間
        public IEnumerator PendulumImageCoroutine(
            RectTransform rectTransform,
            float angle = 15f,
            int loopCount = 2,
            float duration = 1.0f,
            bool nextFlag = false)
        {
            if (nextFlag)
            {
                AdvanceScenarioLine();
            }

            var initialRotation = rectTransform.localRotation;

            // Zを基準とした、回転とかの処理
            Sequence sequence = DOTween.Sequence();
            // Rotations are absolute Z angles: half a duration to +angle, a full duration across
            // to -angle, then half a duration back to the starting euler angles, so one pass takes
            // 2 * duration. Yoyo loops replay the pass backwards on alternate loops; the defaults
            // (1 second, 2 loops) run for 4 seconds.
            sequence.Append(
                rectTransform.DOLocalRotate(new Vector3(0, 0, angle), duration / 2, RotateMode.Fast)
                    .SetEase(Ease.InOutSine)
            );
            sequence.Append(
                rectTransform.DOLocalRotate(new Vector3(0, 0, -angle), duration, RotateMode.Fast)
                    .SetEase(Ease.InOutSine)
            );
            sequence.Append(
                rectTransform.DOLocalRotate(initialRotation.eulerAngles, duration / 2, RotateMode.Fast)
                    .SetEase(Ease.InOutSine)
            );
            sequence.SetLoops(loopCount, LoopType.Yoyo); // 往復運動

            yield return sequence.WaitForCompletion();

            if (!nextFlag)
            {
                AdvanceScenarioLine();
            }
        }

        #endregion

        #region カラー変更・シェイク系コルーチン

        /// <summary>
        /// Fades every Image on the rect and its children from its own current colour to the parsed
        /// target colour over animationTime, then leaves each image enabled or disabled according
        /// to visibled.
        /// </summary>
        public IEnumerator FadeImageColorCoroutine(RectTransform rectTransform,
            string targetColorCode, float animationTime, bool nextFlag, bool visibled)
        {
            // 暗転はセリフが切り替わる先に対して行う演出
            if (nextFlag)
            {
                AdvanceScenarioLine();
            }

            // GetComponentsInChildren without includeInactive skips images on inactive
            // GameObjects, so those keep their colour.
            var images = rectTransform.GetComponentsInChildren<Image>();

            // Images that are to be shown are enabled before the fade so the change can be seen;
            // images that are to be hidden stay enabled during the fade and are switched off only
            // after it.
            if (visibled)
            {
                foreach (Image image in images)
                {
                    if (image != null)
                    {
                        image.enabled = visibled;
                    }
                }
            }

            Color[] startColors = new Color[images.Length];
            Color endColor = ImageInfo.ParseColorCode(targetColorCode);

            for (var i = 0; i < images.Length; i++)
            {
                if (images[i] != null)
                {
                    startColors[i] = images[i].color;
                }
            }

            float elapsedTime = 0;
            while (elapsedTime < animationTime)
            {
                for (var i = 0; i < images.Length; i++)
                {
                    if (images[i] != null)
                    {
                        // The lerp fraction is elapsed / animationTime: at 0.3 seconds of a 1
                        // second fade each image is 30% of the way to endColor. An animationTime
                        // of 0 skips the loop and jumps straight to the final colour below.
                        Color current = Color.Lerp(startColors[i], endColor, elapsedTime / animationTime);
                        images[i].color = current;
                    }
                }

                elapsedTime += Time.deltaTime;
                yield return null;
            }

            // 最終的な色を直接設定
            foreach (Image image in images)
            {
                if (image != null)
                {
                    image.color = endColor;
                    image.enabled = visibled; // 指定された visibled 値を適用
                }
            }

            if (!nextFlag)
            {
                // Waits one more frame after the final colour is applied before moving the script
                // on.
                yield return null;
                AdvanceScenarioLine();
            }
        }

        #endregion

        #region メインから呼び出されるアクション処理

        // アニメーションの指定割合（waitPercentage %）が経過した時点で次の行へ進める
        private IEnumerator HandleScriptAdvancement(float waitPercentage, float totalAnimationDuration,
            System.Func<IEnumerator> animationCoroutineFactory)
        {
            // Starts the animation at once and advances the script once: immediately when
            // waitPercentage is 0 or less, otherwise on the first frame elapsed time reaches
            // callbackTime. For example, 50% of a 0.5 second estimate advances after 0.25 seconds,
            // while the coroutine keeps waiting for the animation itself to finish.
            bool nextLineCalled = false;
            float callbackTime = totalAnimationDuration * (waitPercentage / 100f);
            float elapsedTime = 0f;
            Coroutine animationRoutine = StartCoroutine(animationCoroutineFactory());

            if (waitPercentage <= 0f)
            {
                AdvanceScenarioLine();
                nextLineCalled = true;
            }

            // animationRoutine is never reassigned, so with a non-null handle this loop ends only
            // at the callback time, even if the animation ends sooner; a waitPercentage above 100
            // therefore advances late, for example 150% of 0.5 seconds at 0.75 seconds.
            while (animationRoutine != null && !nextLineCalled)
            {
                elapsedTime += Time.deltaTime;
                if (elapsedTime >= callbackTime)
                {
                    AdvanceScenarioLine();
                    nextLineCalled = true;
                }

                yield return null;
            }

            // Yields on the handle so HandleScriptAdvancement, and ShowMark above it, finish only
            // after the icon animation does.
            if (animationRoutine != null)
            {
                yield return animationRoutine;
            }

            // Reached without an advance only when the handle is null and the loop never ran; the
            // script is then advanced here instead.
            if (!nextLineCalled)
            {
                AdvanceScenarioLine();
            }
        }

        /// <summary>
        /// Spawns an emotion icon for the named character after waitTime, chooses the animation by
        /// IconType and hands it to HandleScriptAdvancement. Any path that cannot animate (unknown
        /// name, too few sparkle sprites, unhandled type) logs and advances the script at once, so
        /// the scenario still moves on.
        /// </summary>
        public IEnumerator ShowMark(
            GameObject characterObject, string characterName,
            List<Sprite> iconImages, GameObject _imagePrefab, string iconName, float waitPercentage)
        {
            yield return new WaitForSeconds(waitTime);

            // Enum.TryParse with ignoreCase true accepts names in any letter case; numeric strings
            // also parse.
            if (!System.Enum.TryParse(iconName, true, out IconType iconType))
            {
                Debug.LogWarning($"ShowMark: Unknown icon type '{iconName}'.");
                AdvanceScenarioLine();

                yield break;
            }

            // The icon position per type and character comes from CharacterInfo; every branch
            // places its spawned icon there, relative to the character object.
            Vector2 iconPosition = CharacterInfo.GetCharacterIconPosition(iconType, characterName);

            // This estimate only decides when the script advances via waitPercentage; the icon
            // coroutines keep their own timing.
            var totalAnimationDuration = 0.5f; // Default
            System.Func<IEnumerator> animationCoroutineFactory = null;

            switch (iconType)
            {
                case IconType.Angry:
                case IconType.Exclaim:
                case IconType.Question:
                case IconType.Sigh:
                case IconType.Confusion:
                    var settingsSIFO =
                        scaleInFadeOutAnimationSettings
                            .FirstOrDefault(s => s.IconType == iconType); // Find specific setting

                    // A result whose IconType is 0 is taken as no match (unless the requested type
                    // is itself 0) and the default estimate is kept; otherwise the four phase
                    // durations are summed, in the order AnimateScaleInFadeOut plays them.
                    if (settingsSIFO.IconType == 0 && iconType != 0) // Fallback if specific setting not found
                    {
                        Debug.LogWarning(
                            $"ShowMark: Settings for icon type '{iconType}' not found. Using default animation duration.");
                    }
                    else
                    {
                        totalAnimationDuration = settingsSIFO.bigScaleDuration + settingsSIFO.normalScaleDuration +
                                                 settingsSIFO.holdDuration + settingsSIFO.fadeOutDuration;
                    }

                    // Each factory defers creating the icon until HandleScriptAdvancement starts
                    // it; the icon is parented to the character object, starts at zero scale and
                    // uses the first sprite.
                    animationCoroutineFactory = () =>
                    {
                        GameObject iconItemSIFO = Instantiate(_imagePrefab, characterObject.transform);
                        iconItemSIFO.GetComponent<Image>().sprite = iconImages[0];
                        iconItemSIFO.name = $"{characterName}'s icon {iconType.ToString()}";
                        var rectTransformSIFO = iconItemSIFO.GetComponent<RectTransform>();
                        rectTransformSIFO.anchoredPosition = iconPosition;
                        rectTransformSIFO.localScale = Vector3.zero;
                        return AnimateScaleInFadeOut(iconItemSIFO, settingsSIFO);
                    };
                    break;

                case IconType.Notice:
                    // The fade-in counts twice because AnimateNoticeMove grows the icon in twice;
                    // with the defaults this gives 0.02 * 2 + 0.02 + 0.05 + 0.3 + 0.1 = 0.51
                    // seconds.
                    totalAnimationDuration = _noticeAnimationSettings.fadeInDuration * 2 +
                                             _noticeAnimationSettings.firstNormalScaleHoldDuration +
                                             _noticeAnimationSettings.VanishDuration +
                                             _noticeAnimationSettings.secondNormalScaleHoldDuration +
                                             _noticeAnimationSettings.fadeOutDuration;
                    animationCoroutineFactory = () =>
                    {
                        GameObject iconItemNotice = Instantiate(_imagePrefab, characterObject.transform);
                        iconItemNotice.GetComponent<Image>().sprite = iconImages[0];
                        iconItemNotice.name = $"{characterName}'s icon {iconType.ToString()}";
                        var rectTransformNotice = iconItemNotice.GetComponent<RectTransform>();
                        rectTransformNotice.anchoredPosition = iconPosition;
                        rectTransformNotice.localScale = Vector3.zero;
                        return AnimateNoticeMove(iconItemNotice, _noticeAnimationSettings);
                    };
                    break;

                case IconType.Sweat:
                case IconType.Shock:
                    // Sweat and Shock differ only in which settings object is used; its scale sets
                    // the icon's starting scale and its totalDuration becomes the estimate.
                    var sweatAnimSettings = iconType == IconType.Sweat ? sweatSettings : shockSettings;
                    totalAnimationDuration = sweatAnimSettings.totalDuration;
                    animationCoroutineFactory = () =>
                    {
                        GameObject iconItemSweat = Instantiate(_imagePrefab, characterObject.transform);
                        iconItemSweat.GetComponent<Image>().sprite = iconImages[0];
                        iconItemSweat.name = $"{characterName}'s icon {iconType.ToString()}";
                        var rectTransformSweat = iconItemSweat.GetComponent<RectTransform>();
                        rectTransformSweat.anchoredPosition = iconPosition;
                        rectTransformSweat.localScale =
                            new Vector3(sweatAnimSettings.scale, sweatAnimSettings.scale, 1f);
                        return AnimateSweatMove(iconItemSweat, sweatAnimSettings);
                    };
                    break;

                case IconType.Sparkle:
                    // The sparkle cycle indexes sprites 0 to 4, so with fewer than five sprites
                    // the effect is skipped and the script advances.
                    if (iconImages == null || iconImages.Count < 5)
                    {
                        Debug.LogWarning($"Sparkle icon '{iconName}' requires at least 5 sprites.");
                        AdvanceScenarioLine();

                        yield break;
                    }

                    // Estimate with the defaults: 0.2 + (0.1 + 0.05) * 4 * 3 + 0.3 = 2.3 seconds.
                    totalAnimationDuration =
                        sparkleSettings.fadeInDuration +
                        (sparkleSettings.holdDurationB + sparkleSettings.holdDurationC) * 4f *
                        sparkleSettings.repeatCount + sparkleSettings.fadeOutDuration;
                    animationCoroutineFactory = () =>
                    {
                        GameObject iconItemSparkle = Instantiate(_imagePrefab, characterObject.transform);
                        iconItemSparkle.name = $"{characterName}'s SparkleIcon";
                        Image imageComponentSparkle = iconItemSparkle.GetComponent<Image>();
                        imageComponentSparkle.sprite = iconImages[2];
                        var rectTransformSparkle = iconItemSparkle.GetComponent<RectTransform>();
                        rectTransformSparkle.anchoredPosition = iconPosition;
                        rectTransformSparkle.localScale =
                            new Vector3(sparkleSettings.Scale, sparkleSettings.Scale, 1f);
                        // The icon starts fully transparent on sprite 2, so the fade-in in
                        // AnimateSparkleIcon begins from nothing.
                        Color originalColorSparkle = imageComponentSparkle.color;
                        imageComponentSparkle.color = new Color(originalColorSparkle.r, originalColorSparkle.g,
                            originalColorSparkle.b, 0f);
                        return AnimateSparkleIcon(iconItemSparkle, iconImages, sparkleSettings);
                    };
                    break;

                case IconType.Anxious:
                    // The last icon to start sets the length: with delays up to 0.08 the default
                    // estimate is 0.08 + 0.1 + 0.6 + 0.2 = 0.98 seconds.
                    totalAnimationDuration =
                        Enumerable.Max(anxiousSettings.Delays) + anxiousSettings.Duration +
                        anxiousSettings.HoldDuration + anxiousSettings.FadeOutDuration;
                    animationCoroutineFactory = () =>
                        AnimateAllAnxiousIconsWrapper(characterObject, iconImages, iconPosition, _imagePrefab,
                            anxiousSettings);
                    break;

                default:
                    Debug.LogWarning(
                        $"ShowMark: Animation for icon type '{iconName}' not implemented or type unknown.");
                    AdvanceScenarioLine();
                    yield break;
            }

            // Every handled case sets a factory, so the else branch only logs and advances if a
            // new case leaves it unset.
            if (animationCoroutineFactory != null)
            {
                yield return StartCoroutine(
                    HandleScriptAdvancement(waitPercentage, totalAnimationDuration, animationCoroutineFactory));
            }
            else
            {
                Debug.LogError(
                    $"ShowMark: animationCoroutineFactory was null for icon type {iconType}. This shouldn't happen unless it's a new unhandled type.");
                AdvanceScenarioLine(); // Fallback to advance script
            }
        }

        /// <summary>
        /// Spawns three icons from the first three sprites at the same position, one per Delays and
        /// FadeOutDelays entry, and starts them side by side; iconSpritesList and both arrays
        /// therefore need at least three entries.
        /// </summary>
        private IEnumerator AnimateAllAnxiousIconsWrapper(
            GameObject parentObject, List<Sprite> iconSpritesList, Vector2 basePosition, GameObject prefab,
            IconAnxiousSettings settings)
        {
            Sprite[] anxiousSprites =
                { iconSpritesList[0], iconSpritesList[1], iconSpritesList[2] };
            string[] iconNamesForLog = { "anxious_up", "anxious_center", "anxious_down" };

            List<Coroutine> anxiousAnimationCoroutines = new List<Coroutine>();
            for (var i = 0; i < anxiousSprites.Length; i++)
            {
                GameObject iconItemAnx = Instantiate(prefab, parentObject.transform);
                iconItemAnx.name = iconNamesForLog[i];
                iconItemAnx.GetComponent<Image>().sprite = anxiousSprites[i];
                var rectAnx = iconItemAnx.GetComponent<RectTransform>();
                rectAnx.anchoredPosition = basePosition;
                rectAnx.localScale = Vector3.zero;
                anxiousAnimationCoroutines.Add(StartCoroutine(
                    AnimateAnxiousIcon(iconItemAnx, settings.Delays[i], settings.FadeOutDelays[i])));
            }

            // Yielding each handle in turn ends this wrapper only when all three icons have
            // finished, whatever order they finish in.
            foreach (Coroutine c in anxiousAnimationCoroutines)
            {
                yield return c;
            }
        }

        /// <summary>
        /// Reads its timing from the anxiousSettings field, not from a parameter. After delay it
        /// grows from 0 to Scale over Duration, then holds until fadeOutStartDelayFromAnimBegin
        /// seconds after the wrapper started. It then fades alpha to 0 over FadeOutDuration and
        /// destroys itself; the null checks stop it if the icon was destroyed meanwhile.
        /// </summary>
        private IEnumerator AnimateAnxiousIcon(GameObject iconItem, float delay, float fadeOutStartDelayFromAnimBegin)
        {
            var rectTransform = iconItem.GetComponent<RectTransform>();
            var imageComponent = iconItem.GetComponent<Image>();
            yield return new WaitForSeconds(delay);
            var elapsedTime = 0f;
            while (elapsedTime < anxiousSettings.Duration)
            {
                if (iconItem == null) yield break;
                var currentScale = Mathf.Lerp(0f, anxiousSettings.Scale,
                    elapsedTime / anxiousSettings.Duration);
                rectTransform.localScale = new Vector3(currentScale, currentScale, 1f);
                elapsedTime += Time.deltaTime;
                yield return null;
            }

            if (iconItem == null) yield break;
            rectTransform.localScale = new Vector3(anxiousSettings.Scale, anxiousSettings.Scale, 1f);
            // The fade-out delay counts from the start of the wrapper, so the time already spent
            // is subtracted: for the third icon 0.50 - (0.08 + 0.1) = 0.32 seconds of hold. A
            // result of zero or less starts the fade at once.
            float actualWaitForFadeOut = fadeOutStartDelayFromAnimBegin - (delay + anxiousSettings.Duration);
            if (actualWaitForFadeOut > 0) yield return new WaitForSeconds(actualWaitForFadeOut);
            if (iconItem == null) yield break;
            elapsedTime = 0f;
            Color originalColor = imageComponent.color;
            while (elapsedTime < anxiousSettings.FadeOutDuration)
            {
                if (iconItem == null) yield break;
                var currentAlpha = Mathf.Lerp(originalColor.a, 0f,
                    elapsedTime / anxiousSettings.FadeOutDuration);
                imageComponent.color = new Color(originalColor.r, originalColor.g, originalColor.b, currentAlpha);
                elapsedTime += Time.deltaTime;
                yield return null;
            }

            if (iconItem != null) Destroy(iconItem);
        }

        /// <summary>
        /// Fades in on sprite 2, cycles through a fixed eight-step sprite table repeatCount - 1
        /// times at full opacity, then fades out while stepping through the table once more, and
        /// destroys the icon. A missing icon or a short sprite list ends it at once, destroying the
        /// icon if there is one.
        /// </summary>
        private IEnumerator AnimateSparkleIcon(GameObject iconObject, List<Sprite> iconSprites,
            IconSparkleSettings settings)
        {
            if (iconObject == null || iconSprites == null || iconSprites.Count < 5)
            {
                Debug.LogError("AnimateSparkleIcon: Invalid parameters.");
                if (iconObject != null) Destroy(iconObject);
                yield break;
            }

            Image imageComponent = iconObject.GetComponent<Image>();
            Color originalColor = imageComponent.color;

            // Step i waits sequenceDurations[i], alternating holdDurationB and holdDurationC, and
            // then shows sprite sequenceSpriteIndices[i]; one cycle with the defaults lasts 4 *
            // (0.1 + 0.05) = 0.6 seconds.
            int[] sequenceSpriteIndices = new int[] { 1, 0, 1, 2, 3, 4, 3, 2 };
            float[] sequenceDurations = new float[]
            {
                settings.holdDurationB, settings.holdDurationC, settings.holdDurationB,
                settings.holdDurationC, settings.holdDurationB, settings.holdDurationC,
                settings.holdDurationB, settings.holdDurationC
            };

            imageComponent.color = new Color(originalColor.r, originalColor.g, originalColor.b, 0f);
            imageComponent.sprite = iconSprites[2];

            var fadeInElapsedTime = 0f;
            while (fadeInElapsedTime < settings.fadeInDuration)
            {
                var alpha = Mathf.Lerp(0f, 1f, fadeInElapsedTime / settings.fadeInDuration);
                imageComponent.color = new Color(originalColor.r, originalColor.g, originalColor.b, alpha);
                fadeInElapsedTime += Time.deltaTime;
                yield return null;
            }

            imageComponent.color = new Color(originalColor.r, originalColor.g, originalColor.b, 1f);

            // With repeatCount 3 this loop runs twice; a repeatCount of 1 or less skips it and
            // goes straight to the fade-out pass.
            for (var repeat = 0; repeat < Mathf.Max(0, settings.repeatCount - 1); repeat++)
            {
                for (var step = 0; step < 8; step++)
                {
                    yield return new WaitForSeconds(sequenceDurations[step]);
                    imageComponent.sprite = iconSprites[sequenceSpriteIndices[step]];
                }
            }

            float elapsedTime = 0f;
            int sequenceStepIndex = 0;
            var timeInCurrentSequenceStep = 0f;
            imageComponent.sprite = iconSprites[2];

            while (elapsedTime < settings.fadeOutDuration)
            {
                float deltaTime = Time.deltaTime;
                elapsedTime += deltaTime;
                var currentAlpha = Mathf.Lerp(1f, 0f, elapsedTime / settings.fadeOutDuration);
                imageComponent.color = new Color(originalColor.r, originalColor.g, originalColor.b,
                    Mathf.Max(0f, currentAlpha));

                // During the fade-out the table advances on accumulated frame time instead of
                // WaitForSeconds, carrying leftover time into the next step; after the eighth step
                // the sprite stays put until the fade finishes.
                if (sequenceStepIndex < 8)
                {
                    timeInCurrentSequenceStep += deltaTime;
                    float stepDuration = sequenceDurations[sequenceStepIndex];
                    if (timeInCurrentSequenceStep >= stepDuration)
                    {
                        timeInCurrentSequenceStep -= stepDuration;
                        sequenceStepIndex++;
                        if (sequenceStepIndex < 8)
                        {
                            imageComponent.sprite = iconSprites[sequenceSpriteIndices[sequenceStepIndex]];
                        }
                    }
                }

                yield return null;
            }

            imageComponent.color = new Color(originalColor.r, originalColor.g, originalColor.b, 0f);
            Destroy(iconObject);
        }

        /// <summary>
        /// Grows the icon from 0 to bigScale, shrinks it to normalScale, holds for holdDuration,
        /// fades alpha from 1 to 0 and destroys it. Each phase is snapped to its end value
        /// afterwards because the last frame's lerp fraction stays below 1.
        /// </summary>
        private IEnumerator AnimateScaleInFadeOut(GameObject iconObject, ScaleInFadeOutAnimationSettings settings)
        {
            RectTransform rectTransform = iconObject.GetComponent<RectTransform>();
            Image imageComponent = iconObject.GetComponent<Image>();
            rectTransform.localScale = Vector3.zero;
            Color startColor = imageComponent.color;
            Color transparentColor = new Color(startColor.r, startColor.g, startColor.b, 0);

            var elapsedTime = 0f;
            while (elapsedTime < settings.bigScaleDuration)
            {
                var currentScale = Mathf.Lerp(0f, settings.bigScale,
                    elapsedTime / settings.bigScaleDuration);
                rectTransform.localScale = new Vector3(currentScale, currentScale, 1f);
                elapsedTime += Time.deltaTime;
                yield return null;
            }

            rectTransform.localScale = new Vector3(settings.bigScale, settings.bigScale, 1f);

            elapsedTime = 0f;
            while (elapsedTime < settings.normalScaleDuration)
            {
                var currentScale = Mathf.Lerp(settings.bigScale, settings.normalScale,
                    elapsedTime / settings.normalScaleDuration);
                rectTransform.localScale = new Vector3(currentScale, currentScale, 1f);
                elapsedTime += Time.deltaTime;
                yield return null;
            }

            rectTransform.localScale = new Vector3(settings.normalScale, settings.normalScale, 1f);
            yield return new WaitForSeconds(settings.holdDuration);

            elapsedTime = 0f;
            while (elapsedTime < settings.fadeOutDuration)
            {
                var currentAlpha = Mathf.Lerp(1f, 0f, elapsedTime / settings.fadeOutDuration);
                imageComponent.color = new Color(startColor.r, startColor.g, startColor.b, currentAlpha);
                elapsedTime += Time.deltaTime;
                yield return null;
            }

            imageComponent.color = transparentColor;
            Destroy(iconObject);
        }

        /// <summary>
        /// Grows in, holds, disappears, waits, grows in again, holds, fades out and is destroyed.
        /// Phases with a zero duration are skipped, and the null checks end the routine early if
        /// the icon is destroyed partway.
        /// </summary>
        private IEnumerator AnimateNoticeMove(GameObject iconObject, IconNoticeSettings settings)
        {
            if (iconObject == null)
            {
                Debug.LogError("AnimateNoticeMove: iconObject is null. Animation cannot proceed.");
                yield break;
            }

            RectTransform rectTransform = iconObject.GetComponent<RectTransform>();
            if (rectTransform == null)
            {
                Debug.LogError("AnimateNoticeMove: RectTransform not found on iconObject. Animation cannot proceed.");
                Destroy(iconObject);
                yield break;
            }

            Image iconImage = iconObject.GetComponent<Image>();
            if (iconImage == null)
            {
                Debug.LogError("AnimateNoticeMove: Image component not found on iconObject. Fade out by alpha will not work.");
            }

            Vector3 targetScaleVector = new Vector3(settings.Scale, settings.Scale, 1f);
            var timer = 0f;

            Vector3 initialScale = Vector3.zero;
            rectTransform.localScale = initialScale;

            if (settings.fadeInDuration > 0)
            {
                while (timer < settings.fadeInDuration)
                {
                    if (rectTransform == null) yield break;
                    timer += Time.deltaTime;
                    // Clamp01 keeps a long last frame from overshooting the target scale, since
                    // timer is increased before the lerp.
                    var progress = Mathf.Clamp01(timer / settings.fadeInDuration);
                    rectTransform.localScale = Vector3.Lerp(initialScale, targetScaleVector, progress);
                    yield return null;
                }
            }
            if (rectTransform == null) yield break;
            rectTransform.localScale = targetScaleVector;

            if (settings.firstNormalScaleHoldDuration > 0)
            {
                yield return new WaitForSeconds(settings.firstNormalScaleHoldDuration);
            }

            if (rectTransform == null) yield break;
            // A zero scale hides the icon at once for VanishDuration before it grows in a second
            // time.
            rectTransform.localScale = Vector3.zero;

            if (settings.VanishDuration > 0)
            {
                yield return new WaitForSeconds(settings.VanishDuration);
            }

            if (rectTransform == null) yield break;
            timer = 0f;
            if (settings.fadeInDuration > 0)
            {
                while (timer < settings.fadeInDuration)
                {
                    if (rectTransform == null) yield break;
                    timer += Time.deltaTime;
                    var progress = Mathf.Clamp01(timer / settings.fadeInDuration);
                    rectTransform.localScale = Vector3.Lerp(initialScale, targetScaleVector, progress);
                    yield return null;
                }
            }
            if (rectTransform == null) yield break;
            rectTransform.localScale = targetScaleVector;

            if (settings.secondNormalScaleHoldDuration > 0)
            {
                yield return new WaitForSeconds(settings.secondNormalScaleHoldDuration);
            }

            if (rectTransform == null) yield break;

            // Without an Image the alpha fade is skipped and the icon is destroyed right after the
            // second hold; with a fadeOutDuration of 0 the alpha is set to 0 at once.
            if (iconImage != null && settings.fadeOutDuration > 0)
            {
                timer = 0f;
                Color currentColor = iconImage.color;
                float startAlpha = currentColor.a;
                while (timer < settings.fadeOutDuration)
                {
                    if (iconImage == null || rectTransform == null) yield break;
                    timer += Time.deltaTime;
                    var progress = Mathf.Clamp01(timer / settings.fadeOutDuration);
                    currentColor.a = Mathf.Lerp(startAlpha, 0f, progress);
                    iconImage.color = currentColor;
                    yield return null;
                }
                if (iconImage == null) yield break;
                currentColor.a = 0f;
                iconImage.color = currentColor;
            }
            else if (iconImage != null)
            {
                Color currentColor = iconImage.color;
                currentColor.a = 0f;
                iconImage.color = currentColor;
            }
            Destroy(iconObject);
        }

        /// <summary>
        /// Drifts the icon straight down, fading in at the start and out over the last
        /// fadeOutDuration seconds of totalDuration, then destroys it. The fall speed has four
        /// phases: normalSpeed, a linear ramp down to slowSpeed, slowSpeed, and a linear ramp to
        /// zero over finalSpeedDuration.
        /// </summary>
        private IEnumerator AnimateSweatMove(GameObject iconObject, SweatAnimationSettings settings)
        {
            RectTransform rectTransform = iconObject.GetComponent<RectTransform>();
            rectTransform.localScale = new Vector3(0.075f, 0.075f, 1f);
            float elapsedTime = 0f;
            Vector2 startPosition = rectTransform.anchoredPosition;

            // The fade-out starts fadeOutDuration before the end: a 1.0 second total with a 0.3
            // second fade-out starts it at 0.7 seconds.
            float fadeOutStartTime = settings.totalDuration - settings.fadeOutDuration;
            Image imageComponent = iconObject.GetComponent<Image>();
            Color originalColor = imageComponent.color;
            Color transparentColor = originalColor;
            transparentColor.a = 0;
            imageComponent.color = transparentColor;
            float yPos = startPosition.y;
            var speed = 0f;

            while (elapsedTime < settings.totalDuration)
            {
                // The fade-in wins where it overlaps the fade-out window because of the else-if;
                // between the two, alpha stays at the last value written.
                if (elapsedTime < settings.fadeInDuration)
                {
                    transparentColor.a = Mathf.Lerp(0f, originalColor.a, elapsedTime / settings.fadeInDuration);
                    imageComponent.color = transparentColor;
                }
                else if (elapsedTime >= fadeOutStartTime)
                {
                    transparentColor.a = Mathf.Lerp(originalColor.a, 0f,
                        (elapsedTime - fadeOutStartTime) / settings.fadeOutDuration);
                    imageComponent.color = transparentColor;
                }

                if (elapsedTime < settings.normalSpeedDuration)
                {
                    speed = settings.normalSpeed * Time.deltaTime;
                }
                else if (elapsedTime < settings.normalSpeedDuration + settings.decelSpeedDuration)
                {
                    // Per-second speed falls linearly from normalSpeed to slowSpeed across
                    // decelSpeedDuration; for example 100 to 20 over 0.2 seconds gives 60 after
                    // 0.1 seconds, which is then multiplied by the frame time.
                    speed = Time.deltaTime * ((settings.slowSpeed - settings.normalSpeed) / settings.decelSpeedDuration *
                                              (elapsedTime - settings.normalSpeedDuration) + settings.normalSpeed);
                }
                else if (elapsedTime < settings.normalSpeedDuration + settings.decelSpeedDuration +
                         settings.slowSpeedDuration)
                {
                    speed = settings.slowSpeed * Time.deltaTime;
                }
                else
                {
                    // The final ramp lowers the speed linearly from slowSpeed to zero over
                    // finalSpeedDuration, counted from the end of the first three phases.
                    speed = Time.deltaTime *
                            (-settings.slowSpeed / settings.finalSpeedDuration *
                             (elapsedTime - (settings.normalSpeedDuration + settings.decelSpeedDuration +
                                             settings.slowSpeedDuration)) + settings.slowSpeed);
                }

                // Max(0) keeps the final ramp from turning negative and pushing the icon back up
                // once finalSpeedDuration has passed.
                yPos -= Mathf.Max(0f, speed);
                rectTransform.anchoredPosition = new Vector2(startPosition.x, yPos);
                elapsedTime += Time.deltaTime;
                yield return null;
            }

            transparentColor.a = 0;
            imageComponent.color = transparentColor;
            rectTransform.anchoredPosition = new Vector2(startPosition.x, yPos);
            Destroy(iconObject);
        }
        #endregion

        #region カメラシェイク処理

        /// <summary>
        /// Helpers for shaking the main camera; the knockdown effect starts Shake as its own
        /// coroutine.
        /// </summary>
        public static class CameraUtils
        {
            /// <summary>
            /// Jitters Camera.main's local position in x and y and its local Z rotation with Perlin
            /// noise that fades out over duration, then restores the saved pose. When there is no
            /// main camera it logs and does nothing.
            /// </summary>
            public static IEnumerator Shake(float duration, float magnitude, float rotationMagnitude = 1.0f)
            {
                if (Camera.main == null)
                {
                    Debug.LogError("Main Cameraが見つかりません。カメラシェイクをスキップします。");
                    yield break;
                }

                Vector3 originalPos = Camera.main.transform.localPosition;
                Quaternion originalRot = Camera.main.transform.localRotation;

                var elapsed = 0f;
                // Random row offsets give each axis its own noise track, so x, y and rotation do
                // not move in step.
                float seedX = Random.value * 100f;
                float seedY = Random.value * 100f;
                float seedZ = Random.value * 100f;

                // シェイクの振動数 (値が大きいほど細かく揺れる)
                var frequency = GameConstants.Camera.SHAKE_FREQUENCY;

                while (elapsed < duration)
                {
                    // 減衰率を計算 (徐々に小さく)
                    float complete = elapsed / duration;
                    // damping falls from 1 to 0 as the shake completes; with a decay power of 2,
                    // the shake runs at a quarter of its strength halfway through.
                    float damping = Mathf.Pow(1.0f - complete, GameConstants.Camera.SHAKE_DECAY_POWER); // 二乗にすることでより自然に減衰

                    float currentMagnitude = magnitude * damping;
                    float currentRotationMagnitude = rotationMagnitude * damping;

                    // PerlinNoise returns roughly 0 to 1, so * 2 - 1 centres the offset on zero
                    // before it is scaled by the current magnitude.
                    float x = (Mathf.PerlinNoise(seedX, Time.time * frequency) * 2 - 1) * currentMagnitude;
                    float y = (Mathf.PerlinNoise(seedY, Time.time * frequency) * 2 - 1) * currentMagnitude;
                    float z = (Mathf.PerlinNoise(seedZ, Time.time * frequency) * 2 - 1) * currentRotationMagnitude;

                    Camera.main.transform.localPosition = originalPos + new Vector3(x, y, 0);
                    Camera.main.transform.localRotation = originalRot * Quaternion.Euler(0, 0, z);

                    elapsed += Time.deltaTime;
                    yield return null;
                }

                // Restores the saved pose so the shake leaves no leftover offset.
                Camera.main.transform.localPosition = originalPos;
                Camera.main.transform.localRotation = originalRot;
            }
        }
        #endregion
    }
}
