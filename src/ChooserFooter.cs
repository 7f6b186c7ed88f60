using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HoldTheLine
{
    internal static class ChooserFooter
    {
        private const float Padding = 32f, MinWidth = 160f;

        /// <summary>
        /// Widens or narrows a footer button to its label and returns the undo, which restores the
        /// button's earlier size.
        /// </summary>
        internal static Action Fit(Button button, TextMeshProUGUI label)
        {
            var rect = (RectTransform)button.transform;
            var previous = rect.sizeDelta;
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
                Mathf.Max(MinWidth, label.preferredWidth + Padding));
            return () => { if (rect != null) rect.sizeDelta = previous; };
        }
    }
}
