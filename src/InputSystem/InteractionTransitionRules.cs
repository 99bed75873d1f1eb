/*
 * Ordered table of transition rules that InteractionCoordinator consults after no content has
 * handled an input; the first matching rule yields a TransitionRequest.
 */
using System;
using NovelGame.CurrentSystem;

namespace NovelGame.InputSystem
{
    public static class InteractionTransitionRules
    {
        /// <summary>
        /// As declared, the table is empty, so TryResolve returns false with TransitionRequest.None
        /// on every call. Any entries are matched in array order, and the first match wins.
        /// </summary>
        private static readonly TransitionRule[] Rules = Array.Empty<TransitionRule>();

        public static bool TryResolve(
            GameSystemMode currentState,
            InteractionEventSelector eventSelector,
            string sourceContentId,
            out TransitionRequest request)
        {
            for (int i = 0; i < Rules.Length; i++)
            {
                TransitionRule rule = Rules[i];
                if (!rule.Matches(currentState, eventSelector, sourceContentId))
                {
                    continue;
                }

                request = rule.CreateRequest();
                return true;
            }

            request = TransitionRequest.None;
            return false;
        }
    }
}
