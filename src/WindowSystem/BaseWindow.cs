/*
 * Base MonoBehaviour for stack-managed windows. Show activates the GameObject and pushes the
 * window onto the WindowManager stack, and Hide later deactivates it and removes its stack entry.
 * When a subclass also implements IAnimatable, both directions run as coroutines that block input
 * through _isInteractable until the animation ends, and Hide defers the real teardown to
 * ExecuteHide. IsActive turns false as soon as Hide starts, so a Show during a running hide
 * animation cancels that coroutine and reuses the stack entry that was never removed. Subclasses
 * react through OnWindowShown and OnWindowHidden and filter input in HandleInput.
 */
using UnityEngine;
using System.Collections;

namespace NovelGame.WindowSystem
{
    [AddComponentMenu("WindowSystem/Legacy/Base Window")]
    public class BaseWindow : MonoBehaviour, IWindow
    {
        /// <summary>
        /// ウィンドウの表示状態を保持するプロパティ
        /// </summary>
        public bool IsActive { get; protected set; }

        /// <summary>
        /// UI の操作ブロックや非表示時の操作不能化に使用する CanvasGroup 参照
        /// </summary>
        [SerializeField]
        protected CanvasGroup _canvasGroup;

        /// <summary>
        /// 操作制御フラグ
        /// </summary>
        protected bool _isInteractable = true;

        /// <summary>
        /// Hide animation still running, if any
        /// </summary>
        private IEnumerator _hideCoroutine;

        /// <summary>
        /// Awake()
        /// </summary>
        protected virtual void Awake()
        {
            try
            {
                // IsActive starts from the GameObject's own active flag, so a window placed active
                // in the scene counts as shown without ever being pushed onto the stack.
                IsActive = gameObject.activeSelf;

                // Inspector 設定がなかった場合は自動取得で補完する
                if (_canvasGroup == null)
                {
                    _canvasGroup = GetComponent<CanvasGroup>();
                    if (_canvasGroup == null)
                    {
                        _canvasGroup = gameObject.AddComponent<CanvasGroup>();
                        if (_canvasGroup == null)
                        {
                            Debug.LogError($"[BaseWindow.Awake] Failed to create CanvasGroup. Window: {gameObject.name}");
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[BaseWindow.Awake] Exception occurred: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// ウィンドウ表示処理
        /// </summary>
        public virtual void Show()
        {
            try
            {
                if (IsActive) return;

                // A hide still animating out has not popped this window yet; cancel it and keep that entry.
                bool wasHiding = _hideCoroutine != null;
                if (wasHiding)
                {
                    StopCoroutine(_hideCoroutine);
                    _hideCoroutine = null;
                }

                // Activation comes before any coroutine starts, because Unity cannot start a
                // coroutine on an inactive GameObject.
                gameObject.SetActive(true);
                IsActive = true;

                // ウィンドウ管理をスタックへ積む
                WindowManager windowManager = ResolveWindowManager();
                if (windowManager == null)
                {
                    Debug.LogWarning($"[BaseWindow.Show] WindowManager.Instance is null. Window: {gameObject.name}");
                }
                else if (!wasHiding)
                {
                    // Skipping the push after a cancelled hide keeps exactly one entry per window;
                    // a missing manager only logs, and the window still shows.
                    windowManager.PushWindow(this);
                }

                // IAnimatable があればアニメーションはコルーチンで再生し、終了後にOnWindowShownを呼ぶ
                IAnimatable animatable = this as IAnimatable;
                if (animatable != null)
                {
                    // On the animated path OnWindowShown waits for the coroutine to finish;
                    // otherwise it runs synchronously below.
                    StartCoroutine(PlayShowAnimationCoroutine(animatable));
                }
                else
                {
                    OnWindowShown();
                }
            }
            catch (System.Exception e)
            {
                // On an exception the window is forced back to inactive so that IsActive matches
                // the GameObject.
                Debug.LogError($"[BaseWindow.Show] Exception occurred: {e.Message}\n{e.StackTrace}");
                // エラー時でもウィンドウ状態を一貫性のある状態に戻す
                gameObject.SetActive(false);
                IsActive = false;
            }
        }

        /// <summary>
        /// ウィンドウ表示アニメーションのコルーチン
        /// </summary>
        private IEnumerator PlayShowAnimationCoroutine(IAnimatable animatable)
        {
            // アニメーション中は誤入力防止のために操作を止める
            _isInteractable = false;
            // Waiting on a nested coroutine keeps input blocked for the whole show animation
            // before the flag is restored.
            yield return StartCoroutine(animatable.PlayShowAnimation());
            _isInteractable = true;
            OnWindowShown();
        }

        /// <summary>
        /// ウィンドウ非表示処理
        /// </summary>
        public virtual void Hide()
        {
            try
            {
                // IsActive is cleared before the animation, so repeated Hide calls during it
                // return here and only one hide coroutine runs.
                if (!IsActive) return;

                // IAnimatable があればアニメーションはコルーチンで再生し、終了後に実際の非表示処理を行う
                IsActive = false;
                IAnimatable animatable = this as IAnimatable;
                if (animatable != null)
                {
                    // The enumerator is stored so that Show can stop this exact coroutine; the
                    // coroutine clears the field itself just before ExecuteHide.
                    _hideCoroutine = PlayHideAnimationCoroutine(animatable);
                    StartCoroutine(_hideCoroutine);
                }
                else
                {
                    ExecuteHide();
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[BaseWindow.Hide] Exception occurred: {e.Message}\n{e.StackTrace}");
                // Even after an exception the hide completes synchronously, so the window does not
                // stay visible with IsActive false.
                ExecuteHide();
            }
        }

        /// <summary>
        /// ウィンドウ非表示アニメーションのコルーチン
        /// </summary>
        private IEnumerator PlayHideAnimationCoroutine(IAnimatable animatable)
        {
            _isInteractable = false;
            // Unlike the show path, the animation enumerator is yielded directly instead of
            // through StartCoroutine, so it runs inside this coroutine and stops with it when Show
            // cancels the hide.
            yield return animatable.PlayHideAnimation();
            _hideCoroutine = null;
            ExecuteHide();
        }

        /// <summary>
        /// 実際に非表示にする処理
        /// </summary>
        private void ExecuteHide()
        {
            try
            {
                // Deactivation happens first; OnWindowHidden runs after the stack update, or
                // immediately when no manager can be found.
                gameObject.SetActive(false);

                // スタックからポップする
                WindowManager windowManager = ResolveWindowManager();
                if (windowManager == null)
                {
                    Debug.LogWarning($"[BaseWindow.ExecuteHide] WindowManager.Instance is null. Window: {gameObject.name}");
                    OnWindowHidden();
                    return;
                }

                // Only this window's own entry leaves the stack: popped when on top, else taken
                // from under the top; a window that was never pushed removes nothing.
                if (windowManager.GetTopWindow() == (IWindow)this)
                {
                    windowManager.PopWindow();
                }
                else
                {
                    windowManager.RemoveWindow(this);
                }

                OnWindowHidden();
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[BaseWindow.ExecuteHide] Exception occurred: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// ウィンドウの入力操作を制御する
        /// </summary>
        public virtual void SetInteractable(bool interactable)
        {
            try
            {
                // The flag is stored even when no CanvasGroup exists, so HandleInput filtering
                // still follows it.
                _isInteractable = interactable;

                if (_canvasGroup == null)
                {
                    Debug.LogWarning($"[BaseWindow.SetInteractable] _canvasGroup is null. Window: {gameObject.name}");
                    return;
                }

                _canvasGroup.interactable = interactable;
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[BaseWindow.SetInteractable] Exception occurred: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// 入力処理（オーバーライド可能）
        /// </summary>
        public virtual void HandleInput(Vector2 navigationInput, bool submitPressed, bool cancelPressed)
        {
            // 派生クラスでオーバーライド
            if (!IsActive) return;
            // The base version only applies the IsActive and _isInteractable guards and does
            // nothing else; the overrides repeat these checks themselves.
            if (!_isInteractable) return;
        }

        /// <summary>
        /// ウインドウ表示完了時の処理（オーバーライド可能）
        /// </summary>
        protected virtual void OnWindowShown()
        {
            // 派生クラスでオーバーライド
        }

        /// <summary>
        /// ウインドウ非表示完了時の処理（オーバーライド可能）
        /// </summary>
        protected virtual void OnWindowHidden()
        {
            // 派生クラスでオーバーライド
        }

        private WindowManager ResolveWindowManager()
        {
            // The manager's own EnsureInstance is tried first, and the scene searches by type are
            // fallbacks; the result can still be null, and callers log that case and carry on.
            WindowManager windowManager = WindowManager.EnsureInstance();
            if (windowManager != null)
            {
                return windowManager;
            }

            windowManager = Object.FindFirstObjectByType<WindowManager>();
            if (windowManager == null)
            {
                windowManager = Object.FindAnyObjectByType<WindowManager>();
            }

            return windowManager;
        }
    }
}
