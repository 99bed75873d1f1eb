/*
 * Sets what callers can use on a display menu: ask whether auto or skip is on, turn off skip, log
 * or menu, and route input, where both input hooks report unhandled unless overridden.
 */
using UnityEngine;

namespace NovelGame
{
    public abstract class DisplayMenuBase : MonoBehaviour
    {
        public abstract bool IsAutoActive();
        public abstract bool IsSkipActive();
        public abstract void TurnOffSkip();
        public abstract void TurnOffLog();
        public abstract void TurnOffMenu();

        public virtual bool HandleDetailedMenuInputFromInputManager(Vector2 navigationInput, bool submitPressed, bool cancelPressed)
        {
            return false;
        }

        public virtual bool HandleQuickMenuInputFromInputManager(Vector2 navigationInput, bool submitPressed, bool cancelPressed)
        {
            return false;
        }
    }
}
