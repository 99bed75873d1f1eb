/*
 * Copies presentation snapshots into the current session. The narrative and presentation facades
 * are taken from the store once, at construction, and ApplyRuntimeProjection calls ApplyTo on each
 * projectable state in the order the snapshot returns them.
 */
using NovelGame.CurrentSystem;

namespace NovelGame.PresentationSystem
{
    public sealed class PresentationCurrentStateProjector
    {
        private readonly CurrentNarrativeFacade _narrative;
        private readonly CurrentPresentationFacade _presentation;

        public PresentationCurrentStateProjector(ModernCurrentSessionStore ModernCurrentSessionStore)
        {
            _narrative = ModernCurrentSessionStore.Narrative;
            _presentation = ModernCurrentSessionStore.Presentation;
        }

        public void ApplyRuntimeProjection(PresentationSnapshot snapshot)
        {
            System.Collections.Generic.IReadOnlyList<IProjectablePresentationState> states = snapshot.GetProjectableStates();
            for (int index = 0; index < states.Count; index++)
            {
                states[index].ApplyTo(_narrative, _presentation);
            }
        }
    }
}
