using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HoldTheLine
{
    /// <summary>
    /// An edge image around a choice, shown while the choice is selected and briefly after Pulse
    /// (a shortcut press). Disabled, it stays hidden.
    /// </summary>
    internal sealed class ChoiceEdge : MonoBehaviour, ISelectHandler, IDeselectHandler
    {
        internal static readonly Lazy<Sprite> Arrow = new(() => OfferCard.LoadArt("ArrowEdge"));
        internal static readonly Lazy<Sprite> Card = new(() => OfferCard.LoadArt("CardEdge"));
        private const float PulseSeconds = .25f;
        private GameObject edge;
        private bool selected;
        private float pulseUntil = -1f;

        /// <summary>The edge extends past the target by outset on each side.</summary>
        internal static ChoiceEdge Add(Selectable target, Sprite sprite, Vector2 outset)
        {
            var edge = new GameObject("Edge", typeof(RectTransform), typeof(Image));
            edge.transform.SetParent(target.transform, false);
            var rect = (RectTransform)edge.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = -outset;
            rect.offsetMax = outset;
            var image = edge.GetComponent<Image>();
            image.sprite = sprite;
            image.raycastTarget = false;
            edge.SetActive(false);
            var component = target.gameObject.AddComponent<ChoiceEdge>();
            component.edge = edge;
            return component;
        }

        public void OnSelect(BaseEventData eventData) => selected = true;
        public void OnDeselect(BaseEventData eventData) => selected = false;
        internal void Pulse() => pulseUntil = Time.unscaledTime + PulseSeconds;

        private void Update() => edge.SetActive(selected || Time.unscaledTime < pulseUntil);

        /// <summary>A disabled edge gets no deselect, so it forgets the selection here.</summary>
        private void OnDisable()
        {
            selected = false;
            if (edge != null) edge.SetActive(false);
        }
    }
}
