/*
 * Connects a UI Button to the command routing system: a click calls SendCommand, which passes the
 * inspector-chosen InteractionCommand to InteractionCoordinator.Instance.RouteCommand. The Button
 * reference is filled from the same GameObject when it is unset. The click listener is added in
 * OnEnable and removed in OnDisable. ValidateStructure reports a missing Button and warns when a
 * component whose type is named TabSetButtonBinder sits on the same object.
 */
using System.Reflection;
using NovelGame.DebugSystem;
using NovelGame.InputSystem;
using UnityEngine;
using UnityEngine.UI;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// UI Button が NovelGame command を送るための共通 binder です。
    ///
    /// 責務:
    /// - Button.onClick から SendCommand を呼ぶ
    /// - command 名と button の対応を inspector で明示する
    /// - tab / action の責務分離を支える
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Button))]
    [AddComponentMenu("WindowSystem/V1/Interaction Command Button Binder")]
    public class InteractionCommandButtonBinder : MonoBehaviour
    {
        /// <summary>
        /// Filled from this GameObject by AutoAssignReferencesIfNeeded when left empty;
        /// RequireComponent ensures a Button is present to find.
        /// </summary>
        [SerializeField] private Button _button;
        [SerializeField] private InteractionCommand _command;
        [Tooltip("ON の時、この button の command が未処理なら warning を出します。")]
        [SerializeField] private bool _warnWhenUnhandled = false;

        public InteractionCommand Command => _command;
        public Button BoundButton => _button;
        public bool WarnWhenUnhandled => _warnWhenUnhandled;

        private void Awake()
        {
            AutoAssignReferencesIfNeeded();
        }

        private void OnValidate()
        {
            AutoAssignReferencesIfNeeded();
        }

        /// <summary>
        /// Unity calls Awake before the first OnEnable, so the auto-assigned Button is available
        /// here. Each OnEnable adds the listener once and the matching OnDisable removes it, so
        /// toggling the object does not stack duplicate handlers.
        /// </summary>
        private void OnEnable()
        {
            if (_button != null)
            {
                _button.onClick.AddListener(SendCommand);
                ModernDebugTrace.Log(
                    "Window.Button",
                    "command button を有効化しました。object=" + gameObject.name + ", command=" + _command);
            }
        }

        private void OnDisable()
        {
            if (_button != null)
            {
                _button.onClick.RemoveListener(SendCommand);
                ModernDebugTrace.Log(
                    "Window.Button",
                    "command button を無効化しました。object=" + gameObject.name + ", command=" + _command);
            }
        }

        [ContextMenu("WindowSystem/Auto Assign References")]
        public void AutoAssignReferencesIfNeeded()
        {
            // Only fills a missing reference; a Button assigned by hand, even one on another
            // object, is kept.
            if (_button == null)
            {
                _button = GetComponent<Button>();
            }
        }

        [ContextMenu("WindowSystem/Validate Command Button")]
        public void ValidateStructure()
        {
            AutoAssignReferencesIfNeeded();

            if (_button == null)
            {
                Debug.LogWarning(
                    "[InteractionCommandButtonBinder] Button が見つかりません。" +
                    "object=" + gameObject.name,
                    this);
            }

            // The check is by simple type name only, so it matches any class named
            // TabSetButtonBinder regardless of namespace.
            if (HasSiblingComponentNamed("TabSetButtonBinder"))
            {
                Debug.LogWarning(
                    "[InteractionCommandButtonBinder] 同じ Button に TabSetButtonBinder が付いています。" +
                    "tab と action は分離してください。object=" + gameObject.name,
                    this);
            }
        }

        public void SendCommand()
        {
            ModernDebugTrace.Log(
                "Window.Button",
                "command button が押されました。object=" + gameObject.name + ", command=" + _command);

            // RouteCommand returns whether some receiver handled the command; the button does
            // nothing further with the result beyond logging and the optional warning.
            bool handled = InteractionCoordinator.Instance.RouteCommand(_command);

            ModernDebugTrace.Log(
                "Window.Button",
                "command button の処理結果です。object=" + gameObject.name + ", command=" + _command + ", handled=" + handled);

            // Unhandled commands warn only when _warnWhenUnhandled is on, so buttons that are
            // expected to be ignored in some states stay quiet by default.
            if (!handled && _warnWhenUnhandled)
            {
                Debug.LogWarning(
                    "[InteractionCommandButtonBinder] Command が未処理でした。" +
                    "command=" + _command + ", object=" + gameObject.name,
                    this);
            }
        }

        private bool HasSiblingComponentNamed(string typeName)
        {
            MonoBehaviour[] components = GetComponents<MonoBehaviour>();

            for (int i = 0; i < components.Length; i++)
            {
                MonoBehaviour component = components[i];
                // GetComponents can return null entries for components whose script is missing, so
                // they are skipped before GetType is called.
                if (component == null) continue;
                if (component.GetType().Name == typeName)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
