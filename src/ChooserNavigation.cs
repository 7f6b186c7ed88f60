using SuperFantasyKingdom;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HoldTheLine
{
    /// <summary>
    /// Keeps gamepad focus inside a chooser: focus that is empty, outside the root, inactive or on a
    /// disabled button goes back to the fallback, except while the pause menu is open.
    /// </summary>
    internal sealed class ChooserNavigation : MonoBehaviour
    {
        private Transform root;
        private Button fallback;

        internal void Initialize(Transform root, Button fallback)
        {
            this.root = root;
            this.fallback = fallback;
            Focus(fallback);
        }

        internal void Focus(Button button)
        {
            GamepadManager.Instance.SetGameObjectToSelect(button.gameObject, true);
            EventSystem.current?.SetSelectedGameObject(button.gameObject);
        }

        private void Update()
        {
            var events = EventSystem.current;
            if (events == null || fallback == null || PauseMenuManger.Instance.InMenu()) return;
            var selected = events.currentSelectedGameObject;
            var button = selected == null ? null : selected.GetComponent<Button>();
            if (selected == null || !selected.transform.IsChildOf(root) || !selected.activeInHierarchy ||
                button != null && (!button.IsActive() || !button.IsInteractable()))
                Focus(fallback);
        }
    }
}
