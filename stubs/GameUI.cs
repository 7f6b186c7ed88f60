// Stand-in for the game's screens (SuperFantasyKingdom.UI): the overlay with its empty panel, the
// merchant screen with relic cards, the game-over screen, and the prefabs UI/OverlayMessage and
// UI/OverlayElementWorker. Plain objects and texts; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace SuperFantasyKingdom.UI
{
    public class OverlayManager
    {
        public static OverlayManager Instance { get; internal set; }
        public static event Action OnOverlayClose;
        private readonly Transform root, empty;
        private readonly UIMerchantScreen merchant;
        private readonly TextMeshProUGUI gameOver;
        private bool open, canClose = true;

        internal OverlayManager()
        {
            root = new GameObject("Overlay", typeof(RectTransform)).transform;
            empty = Child(root, "Empty");
            merchant = Child(root, "Merchant", typeof(UIMerchantScreen)).GetComponent<UIMerchantScreen>();
            var panel = Child(merchant.transform, "Panel");
            Child(panel, "Title", typeof(TextMeshProUGUI));
            Child(panel, "Text", typeof(TextMeshProUGUI));
            Child(panel, "Cards", typeof(HorizontalLayoutGroup));
            var cancel = Child(Child(Child(panel, "Buttons"), "Cancel"), "Button", typeof(Image), typeof(Button));
            Child(cancel, "Text", typeof(TextMeshProUGUI), typeof(LocalizeStringEvent)).GetComponent<TMP_Text>().text = "Leave";
            merchant.gameObject.SetActive(false);
            gameOver = Child(root, "GameOver", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            gameOver.gameObject.SetActive(false);

            var message = new GameObject("OverlayMessage", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup), typeof(UIOverlayMessage));
            Child(message.transform, "Message", typeof(TextMeshProUGUI), typeof(LayoutElement));
            var buttons = Child(message.transform, "Buttons");
            Child(Child(buttons, "Cancel", typeof(Image), typeof(Button), typeof(ContentSizeFitter)), "Text", typeof(TextMeshProUGUI));
            Child(Child(buttons, "BuyButton", typeof(Image), typeof(Button)), "Text", typeof(TextMeshProUGUI));
            Resources.Assets["UI/OverlayMessage"] = message;
            var worker = new GameObject("OverlayElementWorker", typeof(RectTransform));
            var amount = Child(worker.transform, "Amount", typeof(Image));
            Child(amount, "Less", typeof(Image), typeof(Button));
            Child(amount, "Text", typeof(Text)).GetComponent<Text>().text = "0";
            Child(amount, "More", typeof(Image), typeof(Button));
            Resources.Assets["UI/OverlayElementWorker"] = worker;
        }

        internal static Transform Child(Transform parent, string name, params Type[] components)
        {
            var child = new GameObject(name, components.Append(typeof(RectTransform)).ToArray());
            child.transform.SetParent(parent, false);
            return child.transform;
        }

        /// <summary>Opens the overlay empty; the caller fills the returned panel.</summary>
        public Transform OverlayEmpty() { open = true; canClose = true; return empty; }
        public Transform GetOverlayEmpty() => empty;
        public bool IsOpen() => open;
        public UIMerchantScreen GetMerchantScreen() => merchant;
        public void SetCanCloseOverlay(bool value) => canClose = value;
        /// <summary>What the player sees while the overlay is open.</summary>
        public IEnumerable<Transform> Shown()
            => open ? root.children.Where(t => t.gameObject.activeSelf).SelectMany(t => t == empty ? t.children.ToList() : new List<Transform> { t })
                : Enumerable.Empty<Transform>();

        /// <summary>The back action; forced, it closes even an overlay that may not be closed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Cancel(bool force)
        {
            if (open && (force || canClose)) CloseOverlay(false);
        }

        public void CloseOverlay(bool instant)
        {
            if (!open) return;
            open = false;
            foreach (var child in empty.children.ToArray()) UnityEngine.Object.Destroy(child.gameObject);
            merchant.gameObject.SetActive(false);
            gameOver.gameObject.SetActive(false);
            OnOverlayClose?.Invoke();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OpenGameOver(bool lost)
        {
            CloseOverlay(true);
            gameOver.text = lost ? "Defeat. The kingdom has fallen." : "Victory! The kingdom stands.";
            gameOver.gameObject.SetActive(true);
            open = true;
            canClose = false;
        }

        internal void Display(UIMerchantScreen screen) { screen.gameObject.SetActive(true); open = true; }
    }

    public class UIOverlayMessage : MonoBehaviour
    {
        public void SetMessage(string text) => transform.Find("Message").GetComponent<TMP_Text>().text = text;
        public void SetCancel(string text, UnityAction action) => SetButton("Buttons/Cancel", text, action);
        public void SetAccept(string text, UnityAction action) => SetButton("Buttons/BuyButton", text, action);
        private void SetButton(string path, string text, UnityAction action)
        {
            var button = transform.Find(path);
            button.Find("Text").GetComponent<TMP_Text>().text = text;
            button.GetComponent<Button>().onClick.AddListener(action);
        }
    }

    public class UIMerchantScreen : MonoBehaviour
    {
        private bool useCardSelectCallback = true;
        private Transform Panel => transform.Find("Panel");

        /// <summary>Clears the cards of an earlier visit and sets the title.</summary>
        public void Init(string title)
        {
            foreach (var card in Panel.Find("Cards").children.ToArray()) Destroy(card.gameObject);
            Panel.Find("Title").GetComponent<TMP_Text>().text = title;
        }
        public void SetText(string text) => Panel.Find("Text").GetComponent<TMP_Text>().text = text;
        public void SetUseCardSelectCallback(bool value) => useCardSelectCallback = value;

        /// <summary>
        /// Adds a relic card; with the select callback on, choosing it shows the relic's title as the text.
        /// </summary>
        public GameObject AddRelic(RelicData relic)
        {
            var card = OverlayManager.Child(Panel.Find("Cards"), relic.GetIdentifier(), typeof(Image), typeof(Button), typeof(UICardRelic));
            OverlayManager.Child(card, "Title", typeof(TextMeshProUGUI)).GetComponent<TMP_Text>().text = relic.GetTitle();
            if (useCardSelectCallback) card.GetComponent<UICardRelic>().AddCallback(() => SetText(relic.GetTitle()));
            return card.gameObject;
        }

        /// <summary>Sets the cancel button; unless keepOpen, it closes the overlay after the action.</summary>
        public GameObject SetCancel(string text, UnityAction action, bool keepOpen)
        {
            var button = Panel.Find("Buttons/Cancel/Button");
            button.Find("Text").GetComponent<TMP_Text>().text = text;
            var click = button.GetComponent<Button>().onClick;
            click.RemoveAllListeners();
            if (action != null) click.AddListener(action);
            if (!keepOpen) click.AddListener(() => OverlayManager.Instance.CloseOverlay(false));
            return button.gameObject;
        }
        public void Display() => OverlayManager.Instance.Display(this);
    }

    public class UICardRelic : MonoBehaviour
    {
        public void AddCallback(UnityAction callback) => GetCardButton().onClick.AddListener(callback);
        public Button GetCardButton() => GetComponent<Button>();
    }
}
