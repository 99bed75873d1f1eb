// Stand-in for Unity's Input System package: Keyboard, Mouse and Touchscreen devices holding the state that the
// start sets for a frame, InputActions with keyboard bindings that fire `performed`/`canceled` while enabled,
// and `SimulatedInput`, the start's side: a queue of key presses and clicks, one per frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem
{
    namespace Controls
    {
        public class ButtonControl
        {
            internal bool down, pressedNow, releasedNow;
            public bool isPressed => down;
            public bool wasPressedThisFrame => pressedNow;
            public bool wasReleasedThisFrame => releasedNow;
            internal void Set(bool value)
            {
                pressedNow = value && !down; releasedNow = !value && down; down = value;
            }
            internal void EndFrame() { pressedNow = releasedNow = false; }
        }

        public sealed class KeyControl : ButtonControl
        {
            internal readonly string path;
            internal KeyControl(string path) { this.path = path; }
        }

        public sealed class Vector2Control
        {
            internal Vector2 value;
            public Vector2 ReadValue() => value;
        }

        public sealed class TouchControl
        {
            public ButtonControl press { get; } = new ButtonControl();
        }
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        /// <summary>
        /// Only these seven keys exist, unlike Unity's Keyboard, which has every key; looking up
        /// any other key name throws KeyNotFoundException.
        /// </summary>
        internal readonly Dictionary<string, Controls.KeyControl> keys = new[] { "enter", "space", "escape", "upArrow", "downArrow", "leftArrow", "rightArrow" }
            .ToDictionary(k => k, k => new Controls.KeyControl(k));
        public Controls.KeyControl enterKey => keys["enter"];
        public Controls.KeyControl spaceKey => keys["space"];
    }

    public sealed class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public Controls.ButtonControl leftButton { get; } = new Controls.ButtonControl();
        public Controls.Vector2Control position { get; } = new Controls.Vector2Control();
    }

    public sealed class Touchscreen
    {
        public static Touchscreen current { get; } = new Touchscreen();
        public Controls.TouchControl primaryTouch { get; } = new Controls.TouchControl();
    }

    public enum InputActionType { Value, Button }

    public sealed class InputAction
    {
        public struct CallbackContext
        {
            readonly object _value;
            internal CallbackContext(object value) { _value = value; }
            /// <summary>
            /// A value of a mismatched type gives default here, whereas Unity throws
            /// InvalidOperationException.
            /// </summary>
            public T ReadValue<T>() where T : struct => _value is T t ? t : default;
        }

        internal static readonly List<InputAction> Enabled = new List<InputAction>();
        readonly List<string> _bindings = new List<string>();
        readonly Dictionary<string, Vector2> _composite = new Dictionary<string, Vector2>();
        Vector2 _lastValue;

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name; this.type = type;
            if (binding != null) AddBinding(binding);
        }

        public void AddBinding(string path) => _bindings.Add(KeyName(path));

        /// <summary>A "2DVector" composite: parts Up, Down, Left and Right, each bound to a key with With().</summary>
        public CompositeSyntax AddCompositeBinding(string composite) => new CompositeSyntax(this);

        public readonly struct CompositeSyntax
        {
            readonly InputAction _action;
            internal CompositeSyntax(InputAction action) { _action = action; }
            /// <summary>
            /// The composite name passed to AddCompositeBinding is ignored, so every composite acts
            /// as a 2D vector, unlike Unity, which picks the composite type by that name.
            /// </summary>
            public CompositeSyntax With(string part, string path)
            {
                _action._composite[KeyName(path)] = part.ToLowerInvariant() switch
                {
                    "up" => Vector2.up, "down" => Vector2.down, "left" => Vector2.left, _ => Vector2.right,
                };
                return this;
            }
        }

        static string KeyName(string path) => path.Substring(path.LastIndexOf('/') + 1);

        public void Enable() { if (!enabled) { enabled = true; Enabled.Add(this); } }
        /// <summary>
        /// No canceled is raised on disable here, whereas Unity cancels an action that is in
        /// progress when it is disabled.
        /// </summary>
        public void Disable() { if (enabled) { enabled = false; Enabled.Remove(this); _lastValue = Vector2.zero; } }

        internal void Process(Keyboard kb)
        {
            if (_composite.Count > 0)
            {
                Vector2 v = Vector2.zero;
                // Directions are summed without normalizing, so up plus right gives (1, 1),
                // whereas Unity's default 2DVector mode gives a unit-length diagonal.
                foreach (var p in _composite) if (kb.keys[p.Key].isPressed) v += p.Value;
                if (v == _lastValue) return;
                _lastValue = v;
                if (v == Vector2.zero) canceled?.Invoke(new CallbackContext(v));
                else performed?.Invoke(new CallbackContext(v));
                return;
            }
            // The action's type is ignored and a key release never raises canceled, unlike Unity,
            // where releasing the bound key cancels the action.
            foreach (var k in _bindings)
                if (kb.keys[k].wasPressedThisFrame) { performed?.Invoke(new CallbackContext(1f)); return; }
        }
    }

    public sealed class InputActionMap
    {
        readonly List<InputAction> _actions = new List<InputAction>();
        public string name { get; }
        public InputActionMap(string name) { this.name = name; }
        public InputAction AddAction(string actionName, InputActionType type = InputActionType.Value, string binding = null)
        {
            var a = new InputAction(actionName, type, binding);
            _actions.Add(a);
            return a;
        }
        public void Enable() { foreach (var a in _actions) a.Enable(); }
        public void Disable() { foreach (var a in _actions) a.Disable(); }
    }

    /// <summary>The start's side of input: what the player typed, played in one frame at a time.</summary>
    public static class SimulatedInput
    {
        static readonly Queue<Action> _queue = new Queue<Action>();
        static readonly List<string> _heldKeys = new List<string>();
        static bool _mouseHeld;

        static SimulatedInput()
        {
            Engine.InputPhase += Step;
            Engine.ResetPhase += () =>
            {
                _queue.Clear(); _heldKeys.Clear(); _mouseHeld = false; InputAction.Enabled.Clear();
                // A new run starts with every key and button up, also when the last one quit while one was held.
                foreach (var b in Keyboard.current.keys.Values.Concat(new[] { Mouse.current.leftButton, Touchscreen.current.primaryTouch.press })) { b.Set(false); b.EndFrame(); }
            };
        }

        public static bool Idle => _queue.Count == 0 && _heldKeys.Count == 0 && !_mouseHeld;

        /// <summary>A key (enter, space, escape, up, down, left, right) pressed for one frame.</summary>
        public static void PressKey(string key)
        {
            string name = key switch { "up" => "upArrow", "down" => "downArrow", "left" => "leftArrow", "right" => "rightArrow", _ => key };
            if (!Keyboard.current.keys.ContainsKey(name)) throw new ArgumentException("unknown key " + key);
            _queue.Enqueue(() => { Keyboard.current.keys[name].Set(true); _heldKeys.Add(name); });
        }

        /// <summary>A mouse press at the centre of <paramref name="target"/>, released in the next frame.</summary>
        public static void Click(GameObject target)
        {
            _queue.Enqueue(() =>
            {
                var p = EventSystem.ScreenPointOf(target);
                Mouse.current.position.value = p;
                Mouse.current.leftButton.Set(true);
                _mouseHeld = true;
                EventSystem.current?.PointerDown(target, p);
            });
        }

        static void Step()
        {
            var kb = Keyboard.current;
            foreach (var k in kb.keys.Values) k.EndFrame();
            Mouse.current.leftButton.EndFrame();
            Touchscreen.current.primaryTouch.press.EndFrame();
            foreach (var k in _heldKeys) kb.keys[k].Set(false);
            _heldKeys.Clear();
            if (_mouseHeld)
            {
                _mouseHeld = false;
                Mouse.current.leftButton.Set(false);
                EventSystem.current?.PointerUp(Mouse.current.position.value);
            }
            else if (_queue.Count > 0) _queue.Dequeue()();
            foreach (var a in InputAction.Enabled.ToArray()) a.Process(kb);
        }
    }
}
