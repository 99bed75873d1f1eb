/*
 * Keeps a stack of windows in which only the top entry receives routed input and stays
 * interactable. The bottom is always a root entry: a no-op sentinel until RegisterBaseWindow swaps
 * in the base window. PopWindow and RemoveWindow never take the root out. Pushing makes the
 * previous top non-interactable and popping makes the new top interactable again, but neither
 * shows nor hides a window. One instance is kept in Instance, found or created on demand by
 * EnsureInstance, and Awake destroys any extra instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NovelGame.WindowSystem
{
    [AddComponentMenu("WindowSystem/Legacy/Window Manager")]
    public class WindowManager : MonoBehaviour
    {
        /// <summary>
        /// Created lazily by EnsureRootOnStack, so it is null until Awake or EnsureInstance has
        /// run.
        /// </summary>
        private Stack<IWindow> _windowStack;
        private BaseWindow _baseWindow;

        public static WindowManager Instance { get; private set; }

        public static WindowManager EnsureInstance()
        {
            if (Instance != null)
            {
                return Instance;
            }

            // The search includes inactive objects. For a found manager whose Awake has not run
            // yet, EnsureRootOnStack here creates the stack and its sentinel.
            var found = FindFirstObjectByType<WindowManager>(FindObjectsInactive.Include);
            if (found != null)
            {
                Instance = found;
                Instance.EnsureRootOnStack();
                return Instance;
            }

            var managerObject = new GameObject("[WindowManager]");
            // AddComponent runs Awake at once, which already sets Instance and the stack. The
            // following call has no further effect, because EnsureRootOnStack only acts on a
            // missing or empty stack.
            Instance = managerObject.AddComponent<WindowManager>();
            Instance.EnsureRootOnStack();
            return Instance;
        }

        private void Awake()
        {
            try
            {
                // A second manager destroys its whole GameObject, not just the component, and
                // leaves Instance pointing at the first manager.
                if (Instance != null && Instance != this)
                {
                    Debug.LogWarning("[WindowManager.Awake] Multiple WindowManager instances detected. Destroying this instance.");
                    Destroy(gameObject);
                    return;
                }

                Instance = this;
                EnsureRootOnStack();
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[WindowManager.Awake] Exception occurred: {ex.Message}\n{ex.StackTrace}");
            }
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Sits at the bottom so Peek and Pop never meet an empty stack. It reports IsActive true
        /// and ignores every call, so routed input reaches nothing until a real window is on top.
        /// </summary>
        private readonly SentinelWindow _sentinelWindow = new SentinelWindow();

        private class SentinelWindow : IWindow
        {
            public bool IsActive => true;

            public void Show()
            {
            }

            public void Hide()
            {
            }

            public void SetInteractable(bool interactable)
            {
            }

            public void HandleInput(Vector2 navigationInput, bool submitPressed, bool cancelPressed)
            {
            }
        }

        private void EnsureRootOnStack()
        {
            if (_windowStack == null)
            {
                _windowStack = new Stack<IWindow>();
            }

            // Only an empty stack receives the sentinel, so repeated calls never add a second
            // root.
            if (_windowStack.Count == 0)
            {
                _windowStack.Push(_sentinelWindow);
            }
        }

        public void RegisterBaseWindow(BaseWindow baseWindow)
        {
            try
            {
                if (baseWindow == null)
                {
                    Debug.LogError("[WindowManager.RegisterBaseWindow] baseWindow is null");
                    return;
                }

                if (_windowStack == null)
                {
                    Debug.LogError("[WindowManager.RegisterBaseWindow] _windowStack is not initialized");
                    return;
                }

                // Registration succeeds only while the sentinel is the sole entry. Example:
                // [sentinel] becomes [base], but [sentinel, A] stays unchanged and logs a warning,
                // as does a stack whose base is already registered.
                if (_windowStack.Count == 1 && ReferenceEquals(_windowStack.Peek(), _sentinelWindow))
                {
                    _windowStack.Pop();
                }
                else if (_windowStack.Count > 0)
                {
                    Debug.LogWarning("[WindowManager.RegisterBaseWindow] Base window already registered. Ignoring new base window.");
                    return;
                }

                _baseWindow = baseWindow;
                _windowStack.Push(baseWindow);
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[WindowManager.RegisterBaseWindow] Exception occurred: {ex.Message}\n{ex.StackTrace}");
            }
        }

        public void PushWindow(IWindow window)
        {
            EnsureRootOnStack();

            try
            {
                if (window == null)
                {
                    Debug.LogError("[WindowManager.PushWindow] window is null");
                    return;
                }

                // Only the top entry is compared, so a window already lower in the stack can be
                // pushed a second time.
                if (_windowStack.Count > 0 && _windowStack.Peek() == window)
                {
                    Debug.LogWarning("[WindowManager.PushWindow] Window is already on top of stack");
                    return;
                }

                if (_windowStack.Count > 0)
                {
                    try
                    {
                        // If deactivating the old top throws, the error is logged and the new
                        // window is still pushed.
                        _windowStack.Peek().SetInteractable(false);
                    }
                    catch (System.Exception ex)
                    {
                        Debug.LogError($"[WindowManager.PushWindow] Failed to deactivate previous window: {ex.Message}");
                    }
                }

                _windowStack.Push(window);
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[WindowManager.PushWindow] Exception occurred: {ex.Message}\n{ex.StackTrace}");
            }
        }

        public void PopWindow()
        {
            EnsureRootOnStack();

            try
            {
                // A count of 1 means only the root is left, so nothing is popped.
                if (_windowStack.Count <= 1)
                {
                    return;
                }

                // Only the stack and the interactable state change: with [base, A, B], popping B
                // makes A interactable again and leaves B's visibility as it was.
                var removingWindow = _windowStack.Pop();
                if (removingWindow == null)
                {
                    Debug.LogError("[WindowManager.PopWindow] Removing window is null");
                    return;
                }

                if (_windowStack.Count > 0)
                {
                    try
                    {
                        _windowStack.Peek().SetInteractable(true);
                    }
                    catch (System.Exception ex)
                    {
                        Debug.LogError($"[WindowManager.PopWindow] Failed to activate next window: {ex.Message}");
                    }
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[WindowManager.PopWindow] Exception occurred: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Takes a window's entry out from under the top, keeping the order of the others. The
        /// root window is never removed.
        /// </summary>
        public void RemoveWindow(IWindow window)
        {
            EnsureRootOnStack();

            // Entries above the target move to a temporary stack and are pushed back afterwards.
            // Example: [root, A, B, C] minus B gives [root, A, C]. A window not on the stack
            // drains everything down to the root, which is then restored unchanged. Interactable
            // state is not adjusted here, unlike PopWindow.
            var above = new Stack<IWindow>();
            while (_windowStack.Count > 1 && _windowStack.Peek() != window)
            {
                above.Push(_windowStack.Pop());
            }

            // A count above 1 here means the loop stopped on the target, not on the root.
            if (_windowStack.Count > 1)
            {
                _windowStack.Pop();
            }

            while (above.Count > 0)
            {
                _windowStack.Push(above.Pop());
            }
        }

        public IWindow GetTopWindow()
        {
            try
            {
                if (_windowStack == null || _windowStack.Count == 0)
                {
                    return null;
                }

                return _windowStack.Peek();
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[WindowManager.GetTopWindow] Exception occurred: {ex.Message}\n{ex.StackTrace}");
                return null;
            }
        }

        public int GetWindowStackCount()
        {
            // The root entry is counted too, so a fresh manager reports 1.
            return _windowStack.Count;
        }

        public void RouteInput(Vector2 navigationInput, bool submitPressed, bool cancelPressed)
        {
            try
            {
                var topWindow = GetTopWindow();
                if (topWindow == null)
                {
                    return;
                }

                // With the sentinel on top, IsActive is true and HandleInput does nothing. A top
                // window that reports inactive gets no input, and the call only logs a warning.
                if (!topWindow.IsActive)
                {
                    Debug.LogWarning("[WindowManager.RouteInput] Top window is not active");
                    return;
                }

                try
                {
                    topWindow.HandleInput(navigationInput, submitPressed, cancelPressed);
                }
                catch (System.Exception ex)
                {
                    Debug.LogError($"[WindowManager.RouteInput] Failed to handle input: {ex.Message}\n{ex.StackTrace}");
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[WindowManager.RouteInput] Exception occurred: {ex.Message}\n{ex.StackTrace}");
            }
        }
    }
}
