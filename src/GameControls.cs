/*
 * Builds one input action map, Gameplay, in code and exposes its three actions through the
 * Gameplay property. The map starts disabled, so callers call Gameplay.Enable before reading
 * Navigate, Submit or Cancel, and Disable to stop them.
 */
using UnityEngine.InputSystem;

namespace NovelGame
{
    /// <summary>
    /// The project's input actions: one map, Gameplay, with Navigate (arrow keys), Submit (Enter,
    /// Space) and Cancel (Escape).
    /// </summary>
    public class GameControls
    {
        public GameControls()
        {
            Gameplay = new GameplayActions();
        }

        public GameplayActions Gameplay { get; }

        public sealed class GameplayActions
        {
            private readonly InputActionMap _map = new InputActionMap("Gameplay");

            public GameplayActions()
            {
                Navigate = _map.AddAction("Navigate", InputActionType.Value);
                // The 2DVector composite turns the four arrows into one Vector2 and normalizes by
                // default: right alone gives (1, 0), and up with right gives about (0.71, 0.71).
                Navigate.AddCompositeBinding("2DVector")
                    .With("Up", "<Keyboard>/upArrow")
                    .With("Down", "<Keyboard>/downArrow")
                    .With("Left", "<Keyboard>/leftArrow")
                    .With("Right", "<Keyboard>/rightArrow");
                Submit = _map.AddAction("Submit", InputActionType.Button, "<Keyboard>/enter");
                Submit.AddBinding("<Keyboard>/space");
                Cancel = _map.AddAction("Cancel", InputActionType.Button, "<Keyboard>/escape");
            }

            public InputAction Navigate { get; }
            public InputAction Submit { get; }
            public InputAction Cancel { get; }

            public void Enable() => _map.Enable();
            public void Disable() => _map.Disable();
        }
    }
}
