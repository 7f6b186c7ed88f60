/*
 * A button that tints its face and illustration itself instead of using Unity's transitions,
 * greying both when disabled and whitening them otherwise.
 */
using UnityEngine;
using UnityEngine.UI;

namespace HoldTheLine
{
    internal sealed class WagerChoiceButton : Button
    {
        private Image face;
        private Image illustration;

        internal void SetArtwork(Image face, Image illustration)
        {
            this.face = face;
            this.illustration = illustration;
            targetGraphic = face;
            transition = Transition.None;
            // Applies the current state at once, so the artwork is correct before any interaction.
            DoStateTransition(currentSelectionState, true);
        }

        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            // Before SetArtwork there is nothing to tint, so state changes are ignored.
            if (face == null) return;
            var disabled = state == SelectionState.Disabled;
            face.color = disabled ? new Color(.72f, .72f, .72f) : Color.white;
            illustration.color = disabled ? new Color(.52f, .52f, .52f) : Color.white;
        }
    }
}
