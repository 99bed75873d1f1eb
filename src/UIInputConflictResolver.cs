/*
 * Lets one input win when several arrive together: a pointer press clears navigation, submit and
 * cancel; otherwise cancel clears navigation and submit; otherwise submit clears navigation.
 * Values are changed in place through ref.
 */
using UnityEngine;

namespace NovelGame
{
    internal static class UIInputConflictResolver
    {
        internal static void Resolve(bool pointerPressed, ref Vector2 navigationInput, ref bool submitPressed, ref bool cancelPressed)
        {
            if (pointerPressed)
            {
                navigationInput = Vector2.zero;
                submitPressed = false;
                cancelPressed = false;
                return;
            }

            if (cancelPressed)
            {
                navigationInput = Vector2.zero;
                submitPressed = false;
                return;
            }

            if (submitPressed)
            {
                navigationInput = Vector2.zero;
            }
        }
    }
}
