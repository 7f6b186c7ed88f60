/*
 * Builds a wager offer dialog inside the game's reused overlay message. It adds a copied heading,
 * a coin card with a stake counter and arrows, a relic card, and a Pass button. Every callback
 * passes through Invoke, which ignores input on the opening frame and while a submit press held
 * since opening is still down. UpdateTerms keeps the chosen profit affordable and resets texts,
 * enabled states and explicit gamepad navigation. Refresh is the only place that clears that
 * held-press latch, rescales for a new screen size and picks up coin changes.
 */
using System;
using System.IO;
using System.Reflection;

using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;

using TMPro;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.Events;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace HoldTheLine;

internal sealed class OfferCard {
    /// <summary>
    /// Card and gap sizes are in UI units, before FitDialog scales the whole dialog.
    /// </summary>
    private const float CardWidth = 280f;
    private const float CardHeight = 420f;
    private const float Gap = 16f;

    /// <summary>
    /// Lazy decodes each embedded image once, on first use, and shares the sprite across every
    /// dialog.
    /// </summary>
    private static readonly Lazy<Sprite> Treasury = new(() => LoadArt("Coin"));

    private static readonly Lazy<Sprite> Reliquary = new(() => LoadArt("Relic"));

    private static readonly Lazy<Sprite> BronzeFrame = new(() => LoadArt("CoinFrame"));

    private static readonly Lazy<Sprite> SilverFrame = new(() => LoadArt("RelicFrame"));

    private readonly UIOverlayMessage view;
    private readonly Vector2 center;
    private Vector2 viewport;
    private readonly Button coin;
    private readonly Button pass;
    private readonly Button relic;
    private readonly Button lower;
    private readonly Button higher;
    private readonly TextMeshProUGUI priceText;
    private readonly TextMeshProUGUI relicText;
    private readonly Text stakeCount;
    private bool hasThree;
    /// <summary>
    /// Net profit the player has chosen. It starts at 1, and UpdateTerms lowers it to the highest
    /// affordable value.
    /// </summary>
    private int profit = 1;
    /// <summary>
    /// Coins seen by the last UpdateTerms. Adjust checks prices against it, and Refresh compares
    /// against it to spot changes.
    /// </summary>
    private int lastCoins = -1;
    /// <summary>
    /// Frame the dialog opened on. Invoke ignores actions on that frame so input from it can't pick
    /// an option.
    /// </summary>
    private readonly int opened;
    private readonly int night;
    /// <summary>
    /// True when submit was already held as the dialog opened. Actions stay blocked until Refresh
    /// sees it released.
    /// </summary>
    private bool release;
    private readonly TextMeshProUGUI body;

    internal bool Exists => view != null;

    internal OfferCard(int day, bool relicAvailable, Action<int> stake,
                       Action stakeRelic, Action decline) {
        night = day;
        hasThree = relicAvailable;
        view = OverlayManager.Instance.OverlayMessage(true);
        // The original position is captured before FitDialog moves the dialog, so every refit
        // offsets from it instead of adding up.
        center = ((RectTransform)view.transform).anchoredPosition;
        FitDialog();
        opened = Time.frameCount;
        release = Input?.submit?.action.IsPressed() ?? false;
        // body must be set before any Label call, because labels copy its font and material.
        body = view.transform.Find("Message").GetComponent<TextMeshProUGUI>();
        // 576 units, the same width given to the heading.
        body.GetComponent<LayoutElement>().preferredWidth = 576f;
        body.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 576f);
        body.enableWordWrapping = true;
        VerticalLayoutGroup layout = view.GetComponent<VerticalLayoutGroup>();
        layout.childAlignment = TextAnchor.UpperCenter;
        layout.spacing = 7f;

        Heading(576f);

        view.SetMessage(string.Format(
            "Keep the Castle Wall unharmed through Night {0}.\nAny damage costs your stake, even if repaired.",
            night));
        // The accept button is removed; Cancel is reused as Pass and routed through Invoke like
        // the cards.
        view.RemoveAccept();
        pass = view.transform.Find("Buttons/Cancel").GetComponent<Button>();
        view.SetCancel("Pass", () => Invoke(decline));
        HorizontalLayoutGroup layoutGroup = pass.transform.parent.gameObject
                                                .AddComponent<HorizontalLayoutGroup>();
        layoutGroup.childAlignment = TextAnchor.MiddleCenter;
        layoutGroup.childControlWidth = layoutGroup.childControlHeight = false;
        layoutGroup.childForceExpandWidth = layoutGroup.childForceExpandHeight = false;

        // Row places itself just before Buttons, so the cards sit above Pass.
        GameObject row = Row("Wager cards", Gap);
        // The lambda reads profit when clicked, so arrow changes made after construction apply.
        coin = Choice(row, "Coin Wager", Treasury.Value, BronzeFrame.Value,
                        () => stake(profit));
        relic = Choice(row, "Relic Wager", Reliquary.Value, SilverFrame.Value,
                       stakeRelic);
        Label(coin.transform, "Stake in coins", 282f,
              27f, 25f);
        // The Amount widget is copied from the worker overlay prefab, and its Less and More
        // children are reused by Arrow.
        RectTransform amount = (RectTransform)
            UnityEngine.Object.Instantiate(
                Resources.Load<GameObject>("UI/OverlayElementWorker").transform.Find(
                    "Amount"),
                coin.transform, false);
        amount.name = "Stake";
        Place(amount, 0f, 314f, 94f, 32f);
        lower = Arrow(amount, "Less", -1);
        higher = Arrow(amount, "More", 1);
        // A raycast-catching image plus StakeCounter's empty click handler stop clicks on the
        // counter there. Otherwise they would bubble up to the coin card's button and place the
        // stake.
        Image clickBlock = amount.GetComponent<Image>() ?? amount.gameObject
                                                                 .AddComponent<Image>();
        clickBlock.color = new Color(0.09f, 0.08f, 0.08f);
        clickBlock.raycastTarget = true;
        amount.gameObject.AddComponent<StakeCounter>();
        stakeCount = amount.Find("Text").GetComponent<Text>();
        stakeCount.color = new Color(1f, 0.96f, 0.84f);
        // With its own raycasts off, hits on the number fall through to the backing image.
        stakeCount.raycastTarget = false;
        stakeCount.resizeTextForBestFit = true;
        stakeCount.resizeTextMinSize = 11;
        stakeCount.resizeTextMaxSize = 24;
        priceText = Label(coin.transform, "", 369f, 60f, 26f);
        Label(relic.transform, "Stake 20 coins", 308f, 46f,
              29f);
        relicText = Label(relic.transform, "", 369f,
                          60f, 26f);

        // This also sets lastCoins, so Adjust has a real coin count from the start.
        UpdateTerms(ResourceManager.Instance.GetCoins());
        GamepadManager.Instance.SetGameObjectToSelect(pass.gameObject, true);
        EventSystem.current?.SetSelectedGameObject(pass.gameObject);
    }

    private void FitDialog() {
        // Screen size divided by UI scaling gives the space in UI units. Nothing is recomputed
        // while it is unchanged.
        float scale = SettingsManager.Instance.GetUIScaling();
        Vector2 viewport = new Vector2(Screen.width, Screen.height) / scale;
        if (viewport == this.viewport) { return; }
        this.viewport = viewport;
        // The scale never exceeds 1 and shrinks so a 656 by 756 dialog fits. At 1280 by 720 and
        // scaling 1: min(1, 1.95, 0.952) gives 0.952, and the dialog drops 38.1 units below its
        // original position.
        float fit = Mathf.Min(1f, viewport.x / 656f,
                              viewport.y / 756f);
        RectTransform rect = (RectTransform)view.transform;
        rect.localScale = Vector3.one * fit;
        rect.anchoredPosition = center + Vector2.down * (40f * fit);
    }

    /// <summary>
    /// Clones the header from another overlay. If that header isn't found the dialog simply has no
    /// heading.
    /// </summary>
    private void Heading(float width) {
        Transform source = OverlayManager.Instance.transform.Find(
            "Overlay/SizeSelection/HeaderContainer/Header");
        if (source == null) { return; }

        Transform copiedHeading = UnityEngine.Object.Instantiate(source, view.transform, false);
        copiedHeading.name = "Wager heading";
        copiedHeading.SetAsFirstSibling();
        copiedHeading.gameObject.SetActive(true);
        LayoutElement element = copiedHeading.GetComponent<LayoutElement>() ??
                                copiedHeading.gameObject.AddComponent<LayoutElement>();
        element.ignoreLayout = false;
        element.preferredWidth = width;
        element.minHeight = element.preferredHeight = 46f;
        TextMeshProUGUI text = copiedHeading.Find("Text").GetComponent<TextMeshProUGUI>();
        LocalizeStringEvent localized =
            text.GetComponent<LocalizeStringEvent>();
        // The localizer is switched off so it can't replace the custom heading text.
        if (localized != null) { localized.enabled = false; }
        text.text = "Hold the Line";
        text.rectTransform.anchoredPosition += Vector2.down * 4f;
        // All raycasts are turned off so the copied heading never blocks clicks.
        foreach (Graphic graphic in copiedHeading.GetComponentsInChildren<Graphic>()) {
            graphic.raycastTarget = false;
        }
    }

    private GameObject Row(string name, float spacing) {
        GameObject row = new(name, typeof(RectTransform), typeof(HorizontalLayoutGroup));
        row.transform.SetParent(view.transform, false);
        row.transform.SetSiblingIndex(view.transform.Find("Buttons").GetSiblingIndex());
        HorizontalLayoutGroup layout = row.GetComponent<HorizontalLayoutGroup>();
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.childForceExpandWidth = layout.childForceExpandHeight = false;
        layout.spacing = spacing;
        return row;
    }

    /// <summary>
    /// Anchors to the parent's top centre, so y counts downward from the top edge, hence the
    /// negation.
    /// </summary>
    private static void Place(RectTransform rect, float x, float y,
                             float width, float height) {
        rect.anchorMin = rect.anchorMax = new Vector2(.5f, 1f);
        rect.pivot = new Vector2(.5f, .5f);
        rect.sizeDelta = new Vector2(width, height);
        rect.anchoredPosition = new Vector2(x, -y);
    }

    private Button Choice(GameObject row, string title, Sprite artwork, Sprite frameArt,
                          Action action) {
        GameObject card = new(title, typeof(RectTransform), typeof(Image), typeof(LayoutElement),
                              typeof(Button));
        card.transform.SetParent(row.transform, false);
        LayoutElement element = card.GetComponent<LayoutElement>();
        element.preferredWidth = CardWidth;
        element.preferredHeight = CardHeight;

        Image frame = card.GetComponent<Image>();
        frame.sprite = frameArt;
        Button button = card.GetComponent<Button>();
        button.targetGraphic = frame;
        ColorBlock colors = button.colors;
        colors.normalColor = new Color(.94f, .94f, .94f);
        colors.selectedColor = colors.highlightedColor = Color.white;
        colors.disabledColor = new Color(.67f, .67f, .67f);
        button.colors = colors;
        // The outline is off until WagerCardFocus turns it on while the card is selected, giving
        // gamepad focus a visible frame.
        Outline frameGlow = card.AddComponent<Outline>();
        frameGlow.effectColor = Color.white;
        frameGlow.effectDistance = new Vector2(3f, -3f);
        frameGlow.enabled = false;
        card.AddComponent<WagerCardFocus>().Frame = frameGlow;

        button.onClick.AddListener(() => Invoke(action));
        GameObject illustration = new("Illustration", typeof(RectTransform), typeof(Image));
        Image image = illustration.GetComponent<Image>();
        image.transform.SetParent(card.transform, false);
        image.sprite = artwork;
        image.raycastTarget = false;
        Place(image.rectTransform, 0f, 114f, 264f, 212f);

        TextMeshProUGUI label = Label(card.transform, title, 243f,
                                      42f, 34f);
        label.fontStyle = FontStyles.Bold;
        return button;
    }

    /// <summary>
    /// Reads the embedded resource "HoldTheLine.Art." plus name. LoadImage resizes the 2 by 2
    /// placeholder texture to the image and marks it non-readable. HideAndDontSave keeps the
    /// texture and sprite out of scene saves and unused-asset unloading, which matters because the
    /// Lazy fields hold them for the whole process.
    /// </summary>
    private static Sprite LoadArt(string name) {
        using Stream stream = typeof(OfferCard).Assembly
            .GetManifestResourceStream("HoldTheLine.Art." + name);
        using MemoryStream bytes = new();
        stream.CopyTo(bytes);
        Texture2D texture = new(2, 2, TextureFormat.RGBA32, false);
        ImageConversion.LoadImage(texture, bytes.ToArray(), true);
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.hideFlags = HideFlags.HideAndDontSave;
        Sprite sprite = Sprite.Create(texture,
                                      new Rect(0, 0, texture.width, texture.height),
                                      new Vector2(.5f, .5f));
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    /// <summary>
    /// After Place sets y and height, the anchors are widened so the label spans its parent, inset
    /// 6 units on each side.
    /// </summary>
    private TextMeshProUGUI Label(Transform parent, string value, float y, float height,
                                  float size) {
        TextMeshProUGUI label = new GameObject("Text", typeof(RectTransform),
                                               typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        label.transform.SetParent(parent, false);
        label.font = body.font;
        label.fontSharedMaterial = body.fontSharedMaterial;
        label.fontSize = size;
        label.color = new Color32(255, 245, 220, 255);
        label.raycastTarget = false;
        label.text = value;
        label.alignment = TextAlignmentOptions.Center;
        Place(label.rectTransform, 0f, y, 0f, height);
        label.rectTransform.anchorMin = new Vector2(0f, 1f);
        label.rectTransform.anchorMax = Vector2.one;
        label.rectTransform.sizeDelta = new Vector2(-12f, height);
        return label;
    }

    private Button Arrow(RectTransform amount, string name, int step) {
        Button arrow = amount.Find(name).GetComponent<Button>();
        Place((RectTransform)arrow.transform, step * 66f, 16f, 26f, 32f);
        // A fresh event drops any listeners the copied prefab arrow carried. Less sits at x -66
        // and More at +66.
        arrow.onClick = new Button.ButtonClickedEvent();
        arrow.onClick.AddListener(() => Invoke(() => Adjust(step)));
        return arrow;
    }

    internal void RefreshRelicOffer(bool available) {
        hasThree = available;
        UpdateTerms(ResourceManager.Instance.GetCoins());
    }

    /// <summary>
    /// A step is refused if Quote rejects the new profit or its cost exceeds the last known coins.
    /// </summary>
    private void Adjust(int delta) {
        int next = profit + delta;
        if (!CoinTerms.Quote(next, out int cost, out int _) || cost > lastCoins) { return; }

        profit = next;
        UpdateTerms(lastCoins);
        // If the step greyed out the focused arrow, for example More at the affordable limit,
        // focus moves to the other arrow, or to the coin card when both are disabled.
        if (EventSystem.current?.currentSelectedGameObject?.GetComponent<Button>()
                ?.interactable == false) {
            Button replacement = delta > 0 ? lower : higher;
            EventSystem.current.SetSelectedGameObject(
                replacement.interactable ? replacement.gameObject : coin.gameObject);
        }
    }

    private void UpdateTerms(int coins) {
        lastCoins = coins;
        // Lowers profit one step at a time until its cost fits the coins or it reaches 1.
        while (profit > 1 && CoinTerms.Quote(profit, out int cost, out int _) &&
               cost > coins) {
            profit--;
        }

        CoinTerms.Quote(profit, out int stake, out int total);
        stakeCount.text = stake.ToString();
        priceText.text = string.Format("Total return {0}\nNet profit +{1}", total, profit);
        relicText.text = !hasThree
            ? "Fewer than 3 eligible relics"
            : coins < Wager.RelicCost
                ? $"Choose 1 of 3 relics\nNeed {Wager.RelicCost - coins} more coins"
                : "Choose 1 of 3 relics";
        // The long casts keep coins plus profit from wrapping past int.MaxValue.
        coin.interactable = coins >= stake && (long)coins + profit <= int.MaxValue;
        relic.interactable = hasThree && coins >= Wager.RelicCost;
        lower.interactable = profit > 1;
        higher.interactable = CoinTerms.Quote(profit + 1, out int nextCost, out int _) &&
                              nextCost <= coins && (long)coins + profit + 1 <= int.MaxValue;
        // Disabled buttons are replaced by Pass, or by the coin card, as navigation targets.
        // Gamepad moves therefore never land on a greyed-out control; for example, with the relic
        // card disabled, right from Pass goes to the coin target.
        Button coinTarget = coin.interactable ? coin : pass;
        Button relicTarget = relic.interactable ? relic : pass;
        Button adjustTarget = higher.interactable ? higher :
                              lower.interactable ? lower : coinTarget;
        Navigate(pass, coinTarget, relicTarget == pass ? coinTarget : relicTarget,
                 coinTarget, relicTarget);
        Navigate(coin, pass, relicTarget, pass,
                 adjustTarget == coin ? pass : adjustTarget);
        Navigate(relic, coinTarget, pass, pass, pass);
        Navigate(lower, coinTarget, higher.interactable ? higher : relicTarget, coinTarget, pass);
        Navigate(higher, lower.interactable ? lower : coinTarget, relicTarget,
                 coinTarget, pass);
    }

    /// <summary>
    /// Explicit mode replaces Unity's automatic navigation, so only the links chosen in UpdateTerms
    /// are used.
    /// </summary>
    private static void Navigate(Button button, Button left, Button right,
                                 Button up, Button down) {
        button.navigation = new Navigation {
            mode = Navigation.Mode.Explicit, selectOnLeft = left,
            selectOnRight = right, selectOnUp = up, selectOnDown = down
        };
    }

    private static InputSystemUIInputModule Input =>
        EventSystem.current?.currentInputModule as InputSystemUIInputModule;

    /// <summary>
    /// An action runs only while the dialog is live, after its opening frame, and once any held
    /// submit press has been released.
    /// </summary>
    private void Invoke(Action action) {
        if (view != null && view.gameObject.activeInHierarchy && !release &&
            Time.frameCount != opened) {
            action();
        }
    }

    /// <summary>
    /// Skips everything while the dialog is gone or hidden.
    /// </summary>
    internal void Refresh() {
        if (view == null || !view.gameObject.activeInHierarchy) { return; }
        FitDialog();
        if (release && (Input?.submit?.action.IsPressed() != true)) { release = false; }
        int coins = ResourceManager.Instance.GetCoins();
        if (lastCoins != coins) { UpdateTerms(coins); }
        EventSystem events = EventSystem.current;
        // Outside the pause menu, lost focus or focus left on a disabled button is moved back to
        // Pass, so the gamepad always has a usable selection.
        if (!PauseMenuManger.Instance.InMenu() && events != null &&
            (events.currentSelectedGameObject == null ||
             events.currentSelectedGameObject.GetComponent<Button>()
                ?.interactable == false)) {
            GamepadManager.Instance.SetGameObjectToSelect(pass.gameObject, true);
            events.SetSelectedGameObject(pass.gameObject);
        }
    }
}

/// <summary>
/// Its empty click handler ends pointer clicks on the stake counter so they never reach the card's
/// button.
/// </summary>
internal sealed class StakeCounter : MonoBehaviour, IPointerClickHandler {
    public void OnPointerClick(PointerEventData input) { }
}

/// <summary>
/// Toggles the card's outline on select and deselect; Frame must be set before the card can be
/// selected, as Choice does right after adding it.
/// </summary>
internal sealed class WagerCardFocus : MonoBehaviour, ISelectHandler, IDeselectHandler {
    internal Outline Frame;

    public void OnSelect(BaseEventData input) {
        Frame.enabled = true;
    }

    public void OnDeselect(BaseEventData input) {
        Frame.enabled = false;
    }
}
