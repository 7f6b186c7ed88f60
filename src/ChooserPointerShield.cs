using UnityEngine;
using UnityEngine.UI;

namespace HoldTheLine
{
    /// <summary>
    /// A full-size image behind a chooser: it dims what lies behind and, as a raycast target, takes
    /// the clicks meant for it.
    /// </summary>
    internal static class ChooserPointerShield
    {
        internal static GameObject Add(Transform parent, Color color)
        {
            var shield = new GameObject("Pointer shield", typeof(RectTransform), typeof(Image));
            shield.transform.SetParent(parent, false);
            shield.transform.SetAsFirstSibling();
            var rect = (RectTransform)shield.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            var image = shield.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = true;
            return shield;
        }
    }
}
