/*
 * MonoBehaviour front end that forwards single input events and fixed commands to
 * InteractionCoordinator.Instance, logs a trace, and returns whether anything consumed them.
 */
using NovelGame.DebugSystem;
using UnityEngine;

namespace NovelGame.InputSystem
{
    [DisallowMultipleComponent]
    [AddComponentMenu("WindowSystem/V1/Interaction Coordinator Input Bridge")]
    public class InteractionCoordinatorInputBridge : MonoBehaviour
    {
        /// <summary>
        /// Each raw method sets only one of RouteInput's three inputs, so only that branch of
        /// RouteInput runs.
        /// </summary>
        public bool RouteNavigation(Vector2 navigationInput)
        {
            ModernDebugTrace.Log("Input", $"input bridge が navigation を受けました。value={navigationInput}", this);
            return InteractionCoordinator.Instance.RouteInput(navigationInput, false, false);
        }

        public bool RouteSubmit()
        {
            ModernDebugTrace.Log("Input", "input bridge が submit を受けました。", this);
            return InteractionCoordinator.Instance.RouteInput(Vector2.zero, true, false);
        }

        public bool RouteCancel()
        {
            ModernDebugTrace.Log("Input", "input bridge が cancel を受けました。", this);
            return InteractionCoordinator.Instance.RouteInput(Vector2.zero, false, true);
        }

        public bool RouteCommand(InteractionCommand command)
        {
            ModernDebugTrace.Log("Input", $"input bridge が command を受けました。command={command}", this);
            return InteractionCoordinator.Instance.RouteCommand(command);
        }

        /// <summary>
        /// These shortcuts send a fixed InteractionCommand through RouteCommand, so each one also
        /// writes its trace log.
        /// </summary>
        public bool RouteMenuToggle() => RouteCommand(InteractionCommand.MenuToggle);
        public bool RouteLogToggle() => RouteCommand(InteractionCommand.LogToggle);
        public bool RouteAutoToggle() => RouteCommand(InteractionCommand.AutoToggle);
        public bool RouteSkipToggle() => RouteCommand(InteractionCommand.SkipToggle);
        public bool RouteConfirmCommand() => RouteCommand(InteractionCommand.Confirm);
        public bool RouteCancelCommand() => RouteCommand(InteractionCommand.Cancel);
    }
}
