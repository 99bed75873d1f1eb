/*
 * Fades a full sprite overlay in or out while the game sits in wait mode, then advances the user
 * script by one line. FadeIn goes from opaque to transparent and FadeOut from transparent to
 * opaque, each changing alpha by fadeSpeed per second on every frame. isFading allows only one
 * fade at a time. The script and update managers are fetched from the scene's GameManager at the
 * start of each fade.
 */
using System.Collections;
using UnityEngine;

namespace NovelGame
{
    public class ScreenFadeController : MonoBehaviour
    {
        [SerializeField] private Sprite fadeSprite;

        private float fadeSpeed = 0f;
        private SpriteRenderer spriteRenderer;
        private bool isFading = false;

        [SerializeField] private UserScriptManager _userScriptManager;
        [SerializeField] private GameUpdateManager _gameUpdateManager;

        /// <summary>
        /// Overwrites the inspector-assigned managers whenever a GameManager exists; if none
        /// exists, the serialized references are kept.
        /// </summary>
        private void EnsureLegacyReferences()
        {
            GameManager gameManager = Object.FindFirstObjectByType<GameManager>();
            if (gameManager == null)
            {
                return;
            }

            _userScriptManager = gameManager.userScriptManager;
            _gameUpdateManager = gameManager.gameUpdateManager;
        }

        private void Start()
        {
            // A SpriteRenderer is added when one is missing, so the fades always have one to
            // drive.
            spriteRenderer = GetComponent<SpriteRenderer>();

            if (spriteRenderer == null)
            {
                spriteRenderer = gameObject.AddComponent<SpriteRenderer>();
            }

            //画像が指定されている場合は表示しない
            spriteRenderer.sprite = fadeSprite;
            if (fadeSprite != null)
            {
                spriteRenderer.enabled = false;
                return;
            }
        }
       
        /// <summary>
        /// t is the change in alpha per second, so t = 2 fades in about half a second; calls made
        /// while a fade is running are ignored, not queued.
        /// </summary>
        public void ExecuteScreenFadeIn(float t = 1f)
        {
            if (!isFading)
            {
                fadeSpeed = t;
                StartCoroutine(FadeIn());
            }
        }

        public void ExecuteScreenFadeOut(float t = 1f)
        {
            if (!isFading)
            {
                fadeSpeed = t;
                StartCoroutine(FadeOut());
            }
        }

        private IEnumerator FadeIn()
        {
            EnsureLegacyReferences();
            // Set before the first yield, so a second call in the same frame is already rejected.
            isFading = true;

            _gameUpdateManager.TurnOnWaitMode();

            //画像を表示する
            spriteRenderer.enabled = true;

            // 色を取得
            Color color = spriteRenderer.color;

            //不透明でない場合は不透明に設定
            if (color.a != 1.0f)
            {
                color.a = 1.0f;
                spriteRenderer.color = color;
            }

            // 0になるまでファイドアウト処理
            while (spriteRenderer.color.a > 0.0f)
            {
                // Fadeスピードに応じて透明度を減らす
                color.a -= fadeSpeed * Time.deltaTime;
                spriteRenderer.color = color;

                yield return null;
            }

            isFading = false;

            // 待ち時間を戻す
            _gameUpdateManager.RestorePreviousMode();
            // Wait mode is restored before the script advances, so the next line runs under the
            // previous mode.
            _userScriptManager.GoToTheNextLine();
        }

        private IEnumerator FadeOut()
        {
            EnsureLegacyReferences();
            isFading = true;

            //画像を表示する
            spriteRenderer.enabled = true;

            // ゲームを待機状態にする
            _gameUpdateManager.TurnOnWaitMode();

            // 色を取得
            Color color = spriteRenderer.color;

            //透明でない場合は透明に設定
            if (color.a != 0.0f)
            {
                color.a = 0.0f;
                spriteRenderer.color = color;
            }

            // 255になるまでファイドアウト処理
            while (spriteRenderer.color.a < 1.0f)
            {
                // Fadeスピードに応じてアルファ値を増やす
                color.a += fadeSpeed * Time.deltaTime;
                spriteRenderer.color = color;

                yield return null;
            }

            isFading = false;

            // 待ち時間を戻す
            _gameUpdateManager.RestorePreviousMode();
            _userScriptManager.GoToTheNextLine();
        }

        public bool IsFading()
        {
            return isFading;
        }

    }

}
