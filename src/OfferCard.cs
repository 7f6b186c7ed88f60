/*
 * Builds and runs a modal wager chooser on the game overlay: a coin card with an adjustable net
 * profit, a relic card, and a footer holding Pass and Confirm. The constructor clones the overlay
 * message prefab, adds a heading, the card row and stake arrows, then prices everything from the
 * current coin count through UpdateTerms. Picking a card enters a review state held in
 * confirmationProfit (0 for the relic wager, the chosen profit for coins), where Confirm calls the
 * stake callback and Pass becomes Back; BackToOffer restores the offer. Refresh re-fits the scale,
 * reprices when coins change and polls gamepad shortcuts for the arrows. Every click goes through
 * Invoke, which drops input on the frame a state was entered and while a submit press held from
 * before is still down.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using TMPro;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using System.IO;

namespace HoldTheLine;

internal sealed class OfferCard
{
    /// <summary>
    /// Uses Unity's overloaded null check, so this turns false once the view object has been
    /// destroyed.
    /// </summary>
    internal bool Exists => view != null;
    /// <summary>
    /// Each sprite is decoded from the assembly's embedded art by LoadArt on first access and then
    /// shared by every later card.
    /// </summary>
    private static readonly System.Lazy<Sprite> Treasury = new(() => LoadArt("Coin"));
    private static readonly System.Lazy<Sprite> Reliquary = new(() => LoadArt("Relic"));
    private static readonly System.Lazy<Sprite> BronzeFrame = new(() => LoadArt("CoinFrame"));
    private static readonly System.Lazy<Sprite> SilverFrame = new(() => LoadArt("RelicFrame"));
    /// <summary>
    /// Card size in layout units, set on each card's LayoutElement; Gap spaces both the card row
    /// and the footer buttons.
    /// </summary>
    private const float CardWidth = 280f;
    private const float CardHeight = 420f;
    private const float Gap = 24f;
    private static readonly Color32 DialogInk = new(46, 32, 24, 255);
    private static readonly Color32 OfferText = new(248, 233, 204, 255);
    private static readonly Color32 OfferHeading = new(255, 245, 220, 255);
    private const string ConfirmWager = "Confirm Wager", StakeInCoins = "Stake in Coins";
    /// <summary>
    /// Null when there is no current EventSystem or its module is not the Input System UI module;
    /// callers then treat submit as not pressed.
    /// </summary>
    private static InputSystemUIInputModule Input
        => EventSystem.current?.currentInputModule as InputSystemUIInputModule;

    private readonly UIOverlayMessage view;
    private readonly Vector2 center;
    /// <summary>
    /// Last scaled screen size FitChooser applied; it starts at zero so the first FitChooser call
    /// always lays out.
    /// </summary>
    private Vector2 viewport;
    private readonly Button coin, pass, relic, lower, higher, confirm;
    private readonly GameObject choices;
    private readonly ChooserNavigation navigation;
    private readonly ChoiceEdge lowerEdge, higherEdge;
    private readonly StakeShortcutHint lowerHint, higherHint;
    private readonly RectTransform stakeControls;
    private readonly TextMeshProUGUI stakeLabel, priceText, coinRequirement, relicRequirement;
    private readonly Text stakeCount;
    private bool hasThree;
    private readonly int night;
    /// <summary>
    /// profit is the coin card's net profit, kept at 1 or more; lastCoins is the coin count the
    /// terms were last priced for; backFrame is the frame BackToOffer last ran, -1 before that.
    /// </summary>
    private int enteredFrame, profit = 1, lastCoins = -1, backFrame = -1;
    /// <summary>
    /// Null while the offer is shown; during review it holds the selected profit, with 0 meaning
    /// the relic wager.
    /// </summary>
    private int? confirmationProfit;
    /// <summary>
    /// True while a submit press that was already held when a state was entered is still down;
    /// Invoke ignores actions until Refresh sees it released.
    /// </summary>
    private bool release;
    private readonly TextMeshProUGUI body, heading, backLabel;

    /// <summary>
    /// stake receives the confirmed profit (0 for the relic wager); decline runs when Pass is used
    /// outside review.
    /// </summary>
    internal OfferCard(int day, bool relicAvailable,
        System.Action<int> stake, System.Action decline)
    {
        night = day;
        hasThree = relicAvailable;
        var parent = OverlayManager.Instance.OverlayEmpty();
        UIManager.Instance.HideUI(false, true);
        var prefab = Resources.Load<GameObject>("UI/OverlayMessage");
        ChooserPointerShield.Add(parent,
            new Color32(9, 12, 19, 190));
        view = UnityEngine.Object.Instantiate(prefab, parent)
            .GetComponent<UIOverlayMessage>();
        var dimmer = view.GetComponent<Image>();
        dimmer.enabled = false;
        dimmer.raycastTarget = false;
        // The prefab's position is captured before FitChooser moves the view, so every refit
        // offsets from this original point rather than from a previous fit.
        center = ((RectTransform)view.transform).anchoredPosition;
        FitChooser();
        // Guards the first frame, so the press that opened the chooser cannot also activate a
        // card.
        GuardNextInput();

        body = view.transform.Find("Message").GetComponent<TextMeshProUGUI>();
        // 584 is two 280-wide cards plus the 24 gap, so the message wraps to the width of the card
        // row.
        body.GetComponent<LayoutElement>().preferredWidth = 584f;
        body.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 584f);
        body.enableWordWrapping = true;
        body.raycastTarget = false;
        var column = view.GetComponent<VerticalLayoutGroup>();
        column.childAlignment = TextAnchor.UpperCenter;
        column.padding = new RectOffset(0, 0, 8, 8);
        column.spacing = 14f;
        heading = Heading(584f);
        ShowOfferText();

        pass = view.transform.Find("Buttons/Cancel").GetComponent<Button>();
        // Pass has two roles: in review it returns to the offer, otherwise it declines the wager.
        view.SetCancel("Pass", () => Invoke(() =>
        {
            if (confirmationProfit.HasValue) BackToOffer();
            else decline();
        }));
        backLabel = pass.transform.Find("Text")
            .GetComponent<TextMeshProUGUI>();
        FitFooter(pass, backLabel);

        confirm = view.transform.Find("Buttons/BuyButton").GetComponent<Button>();
        // A fresh click event clears any listeners the prefab's button already carried.
        confirm.onClick = new Button.ButtonClickedEvent();
        view.SetAccept(ConfirmWager, () => Invoke(() =>
        {
            // Stakes only in review and only while UpdateConfirmation left Confirm enabled; the
            // value passed is the selected profit, 0 for relic.
            if (confirmationProfit.HasValue && confirm.IsInteractable())
                stake(confirmationProfit.GetValueOrDefault());
        }));
        // The prefab's text is hidden and replaced by a TextMeshPro label centred in a 214 by 40
        // box.
        confirm.transform.Find("Text").gameObject.SetActive(false);
        var label = Label(confirm.transform,
            ConfirmWager, 0f, 44f, 30f);
        label.name = "Confirm label";
        label.color = DialogInk;
        label.enableWordWrapping = false;
        FitFooter(confirm, label);
        // Confirm is only visible during review, so it is sized once for the review footer and
        // then hidden.
        SetReviewFooter(confirm, label, true);
        var confirmText = label.rectTransform;
        confirmText.pivot = confirmText.anchorMin = confirmText.anchorMax
            = new Vector2(0.5f, 0.5f);
        confirmText.anchoredPosition = Vector2.zero;
        confirmText.sizeDelta = new Vector2(214f, 40f);
        confirm.gameObject.SetActive(false);

        // Lays Pass and Confirm side by side with the same gap as the cards.
        var footer = pass.transform.parent.gameObject.AddComponent<HorizontalLayoutGroup>();
        footer.childAlignment = TextAnchor.MiddleCenter;
        footer.childControlWidth = footer.childControlHeight = false;
        footer.childForceExpandWidth = footer.childForceExpandHeight = false;
        footer.spacing = Gap;

        choices = Row("Wager cards", Gap);
        // The lambda reads the profit field when clicked, so the card opens review with whatever
        // the arrows last set; the relic card passes 0.
        coin = Choice(choices, "Coin Wager",
            Treasury.Value, BronzeFrame.Value,
            () => OpenConfirmation(profit));
        relic = Choice(choices, "Relic Wager",
            Reliquary.Value, SilverFrame.Value,
            () => OpenConfirmation(0));
        stakeLabel = Label(coin.transform, StakeInCoins, 282f, 27f, 25f);

        // The stake strip is cloned from the worker overlay prefab's Amount element, reusing its
        // Less and More buttons and its Text.
        stakeControls = UnityEngine.Object.Instantiate(
            Resources.Load<GameObject>("UI/OverlayElementWorker").transform.Find("Amount"),
            coin.transform, false)
            .GetComponent<RectTransform>();
        stakeControls.name = "Stake";
        Place(stakeControls, 0f, 314f, 94f, 32f);
        lower = Arrow(stakeControls, "Less", -1);
        higher = Arrow(stakeControls, "More", 1);
        lowerEdge = ChoiceEdge.Add(lower, ChoiceEdge.Arrow.Value, new Vector2(13f / 6f, 2f));
        higherEdge = ChoiceEdge.Add(higher, ChoiceEdge.Arrow.Value, new Vector2(13f / 6f, 2f));
        lowerHint = ArrowHint(lower, -1);
        higherHint = ArrowHint(higher, 1);
        var backdrop = stakeControls.GetComponent<Image>()
            ?? stakeControls.gameObject.AddComponent<Image>();
        backdrop.color = new Color(0.09f, 0.08f, 0.08f);
        backdrop.raycastTarget = true;
        stakeControls.gameObject.AddComponent<StakeCounter>();

        stakeCount = stakeControls.Find("Text").GetComponent<Text>();
        stakeCount.color = new Color(1f, .96f, .84f);
        stakeCount.raycastTarget = false;
        // Best fit shrinks long stake numbers from 24 down to 11 points instead of overflowing the
        // 94-wide strip.
        stakeCount.resizeTextForBestFit = true;
        stakeCount.resizeTextMinSize = 11;
        stakeCount.resizeTextMaxSize = 24;

        // Two lines, return and profit; UpdateTerms moves its vertical position by whether the
        // coin card is affordable.
        priceText = Label(coin.transform, "", 369f, 60f, 26f);
        coinRequirement = Requirement(coin.transform, 391f, 23f);
        Label(relic.transform, $"Stake {Wager.RelicCost} coins", 308f, 46f, 29f);
        Label(relic.transform, "Choose 1 of 3 relics", 352f, 30f, 26f);
        relicRequirement = Requirement(relic.transform, 387f, 39f);
        UpdateTerms(ResourceManager.Instance.GetCoins());

        // Navigation is set up only after every button exists, with Pass passed in as its
        // reference button.
        navigation = view.gameObject.AddComponent<ChooserNavigation>();
        navigation.Initialize(view.transform, pass);
    }
    /// <summary>
    /// Turns off the prefab's automatic sizing so the label stretches over the whole button before
    /// ChooserFooter fits them.
    /// </summary>
    private static void FitFooter(Button button, TextMeshProUGUI label)
    {
        var fitter = button.GetComponent<ContentSizeFitter>();
        if (fitter != null) fitter.enabled = false;
        var layout = button.GetComponent<VerticalLayoutGroup>();
        if (layout != null) layout.enabled = false;
        label.rectTransform.anchorMin = Vector2.zero;
        label.rectTransform.anchorMax = Vector2.one;
        label.rectTransform.offsetMin = label.rectTransform.offsetMax = Vector2.zero;
        ChooserFooter.Fit(button, label);
    }
    /// <summary>
    /// Review footers are 44 tall with a fixed 30-point label; offer footers are 36 tall with
    /// auto-sized text.
    /// </summary>
    private static void SetReviewFooter(Button button,
        TextMeshProUGUI label, bool reviewing)
    {
        var transform = (RectTransform)button.transform;
        transform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
            reviewing ? 44f : 36f);
        label.enableAutoSizing = !reviewing;
        if (reviewing) label.fontSize = 30f;
    }
    /// <summary>
    /// Restores the offer state's heading and colours; the message matches UpdateConfirmation's,
    /// without its requirement line.
    /// </summary>
    private void ShowOfferText()
    {
        heading.text = "Hold the Line";
        heading.color = OfferHeading;
        body.color = OfferText;
        view.SetMessage("Keep the Castle Wall unharmed through Night "
            + $"{night}.\nAny damage costs your stake, even if repaired.");
    }
    /// <summary>
    /// The early return stops a second card click from re-entering review while one is open.
    /// </summary>
    private void OpenConfirmation(int selectedProfit)
    {
        if (confirmationProfit.HasValue) return;
        confirmationProfit = selectedProfit;
        GuardNextInput();
        heading.text = "Review Wager";
        backLabel.text = "Back";
        SetReviewFooter(pass, backLabel, true);
        // Only the chosen card stays visible, and it is disabled as a button so it acts as a
        // static preview of the wager.
        coin.gameObject.SetActive(selectedProfit != 0);
        relic.gameObject.SetActive(selectedProfit == 0);
        var chosen = selectedProfit == 0 ? relic : coin;
        chosen.enabled = false;
        chosen.targetGraphic.raycastTarget = false;
        chosen.GetComponent<ChoiceEdge>().enabled = false;
        // The row takes the message's sibling index, pushing the message below the card so the
        // preview sits under the heading.
        choices.transform.SetSiblingIndex(body.transform.GetSiblingIndex());
        stakeControls.gameObject.SetActive(false);
        // With the arrows hidden, the stake label moves up to 308, where the relic card shows its
        // stake line.
        SetStakeLabelPosition(308f, 46f);
        confirm.gameObject.SetActive(true);
        // confirmationProfit is already set, so this call takes the UpdateConfirmation path.
        UpdateTerms(ResourceManager.Instance.GetCoins());
        navigation.Focus(pass);
    }
    /// <summary>
    /// The chosen card is read before confirmationProfit is cleared, since that value decides which
    /// card to re-enable.
    /// </summary>
    private void BackToOffer()
    {
        var chosen = confirmationProfit == 0 ? relic : coin;
        confirmationProfit = null;
        // Lets HandleConfirmationBack claim any further back input for the rest of this frame.
        backFrame = Time.frameCount;
        GuardNextInput();
        ShowOfferText();
        backLabel.text = "Pass";
        SetReviewFooter(pass, backLabel, false);
        confirm.gameObject.SetActive(false);
        chosen.enabled = true;
        chosen.targetGraphic.raycastTarget = true;
        chosen.GetComponent<ChoiceEdge>().enabled = true;
        coin.gameObject.SetActive(true);
        relic.gameObject.SetActive(true);
        // Moves the message back to the row's index, placing it above the cards again.
        body.transform.SetSiblingIndex(choices.transform.GetSiblingIndex());
        stakeControls.gameObject.SetActive(true);
        stakeLabel.text = StakeInCoins;
        SetStakeLabelPosition(282f, 27f);
        UpdateTerms(ResourceManager.Instance.GetCoins());
        // Focus returns to the card just reviewed if it is still affordable, otherwise to Pass.
        navigation.Focus(chosen.IsInteractable() ? chosen : pass);
    }
    private void SetStakeLabelPosition(float y, float height)
    {
        var rect = stakeLabel.rectTransform;
        rect.anchoredPosition = new Vector2(0f, -y);
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
    }
    /// <summary>
    /// Returns true when a back input belongs to this chooser and is consumed; false when the view
    /// is gone or inactive, the overlay is closed, another overlay owns the slot, or the pause menu
    /// is open.
    /// </summary>
    internal bool HandleConfirmationBack(OverlayManager overlays)
    {
        if (view == null
            || !view.gameObject.activeInHierarchy
            || !overlays.IsOpen()
            || view.transform.parent != overlays.GetOverlayEmpty()
            || PauseMenuManger.Instance.InMenu())
            return false;
        // A back that arrives after BackToOffer on the same frame is still claimed, so it cannot
        // fall through and close the offer too.
        if (backFrame == Time.frameCount) return true;
        if (!confirmationProfit.HasValue) return false;
        // On the frame review was entered the back input is swallowed without leaving review.
        if (Time.frameCount != enteredFrame) BackToOffer();
        return true;
    }
    /// <summary>
    /// Example: at UI scale 1 on 1280 by 720, width allows 1280/664 &gt; 1 but height gives 720/756
    /// ≈ 0.952, so the view scales to 0.952 and sits about 30.5 units below centre; it never scales
    /// above 1.
    /// </summary>
    private void FitChooser()
    {
        var scale = SettingsManager.Instance.GetUIScaling();
        var size = new Vector2(Screen.width, Screen.height) / scale;
        if (size == viewport) return;
        viewport = size;
        var fit = Mathf.Min(1f, size.x / 664f, size.y / 756f);
        var rect = (RectTransform)view.transform;
        rect.localScale = Vector3.one * fit;
        rect.anchoredPosition = center + Vector2.down * (32f * fit);
    }
    private TextMeshProUGUI Heading(float width)
    {
        var text = Label(view.transform,
            "Hold the Line", 0f, 52f, 42f);
        text.name = "Wager heading";
        text.fontStyle = FontStyles.Bold;
        // First sibling puts the heading above the prefab's message in the vertical layout.
        text.transform.SetAsFirstSibling();
        var layout = text.gameObject.AddComponent<LayoutElement>();
        layout.preferredWidth = width;
        layout.minHeight = layout.preferredHeight = 52f;
        return text;
    }
    /// <summary>
    /// Inserted just before Buttons, so the row sits between the message and the footer.
    /// </summary>
    private GameObject Row(string name, float spacing)
    {
        var row = new GameObject(name, typeof(RectTransform),
            typeof(HorizontalLayoutGroup));
        row.transform.SetParent(view.transform, false);
        row.transform.SetSiblingIndex(view.transform
            .Find("Buttons").GetSiblingIndex());
        var layout = row.GetComponent<HorizontalLayoutGroup>();
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.childForceExpandWidth = layout.childForceExpandHeight = false;
        layout.spacing = spacing;
        return row;
    }
    /// <summary>
    /// Anchors to the parent's top centre, so y counts downward from the top edge; y=114 puts the
    /// centre 114 units below the top.
    /// </summary>
    private static void Place(RectTransform rect,
        float x, float y, float width, float height)
    {
        rect.anchorMin = rect.anchorMax = new Vector2(.5f, 1f);
        rect.pivot = new Vector2(.5f, .5f);
        rect.sizeDelta = new Vector2(width, height);
        rect.anchoredPosition = new Vector2(x, -y);
    }
    private Button Choice(GameObject row, string title, Sprite artwork,
        Sprite frameArt, System.Action action)
    {
        var choice = new GameObject(title, typeof(RectTransform),
            typeof(Image), typeof(LayoutElement), typeof(WagerChoiceButton));
        choice.transform.SetParent(row.transform, false);
        var layout = choice.GetComponent<LayoutElement>();
        layout.preferredWidth = CardWidth;
        layout.preferredHeight = CardHeight;
        var background = choice.GetComponent<Image>();
        background.sprite = frameArt;

        var icon = new GameObject("Illustration",
            typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        icon.transform.SetParent(choice.transform, false);
        icon.sprite = artwork;
        icon.raycastTarget = false;
        Place(icon.rectTransform, 0f, 114f, 264f, 212f);
        Label(choice.transform, title, 243f, 42f, 34f).fontStyle = FontStyles.Bold;

        var button = choice.GetComponent<WagerChoiceButton>();
        button.SetArtwork(background, icon);
        ChoiceEdge.Add(button, ChoiceEdge.Card.Value, new Vector2(2f, 2f));
        // Re-checks activity and interactability because the row can hide or disable cards, then
        // still routes through Invoke's frame and hold guard.
        button.onClick.AddListener(() => { if (button.IsActive() && button.IsInteractable()) Invoke(action); });
        return button;
    }
    /// <summary>
    /// If no resource has that name the stream is null and CopyTo throws.
    /// </summary>
    internal static Sprite LoadArt(string name)
    {
        using var stream = typeof(OfferCard).Assembly.GetManifestResourceStream("HoldTheLine.Art." + name);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        // LoadImage resizes the 2 by 2 texture to the image and marks it non-readable; point
        // filtering keeps the art sharp, and HideAndDontSave keeps both objects out of the
        // hierarchy and scene unloads.
        ImageConversion.LoadImage(texture, memory.ToArray(), true);
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.hideFlags = HideFlags.HideAndDontSave;
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(.5f, .5f));
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }
    private TextMeshProUGUI Label(Transform parent, string value, float y,
        float height, float size)
    {
        var label = new GameObject("Text",
            typeof(RectTransform), typeof(TextMeshProUGUI))
            .GetComponent<TextMeshProUGUI>();
        label.transform.SetParent(parent, false);
        label.font = body.font;
        label.fontSharedMaterial = body.fontSharedMaterial;
        label.fontSize = size;
        label.color = OfferHeading;
        label.raycastTarget = false;
        label.text = value;
        label.alignment = TextAlignmentOptions.Center;
        // Place sets the height and top offset; the anchors then stretch the label across its
        // parent with 6 units inset on each side.
        Place(label.rectTransform, 0f, y, 0f, height);
        label.rectTransform.anchorMin = new Vector2(0f, 1f);
        label.rectTransform.anchorMax = Vector2.one;
        label.rectTransform.sizeDelta = new Vector2(-12f, height);
        return label;
    }
    private TextMeshProUGUI Requirement(Transform parent, float y, float height)
    {
        var label = Label(parent, "", y, height, 22f);
        label.name = "Requirement";
        label.color = new Color32(255, 211, 145, 255);
        return label;
    }
    private Button Arrow(RectTransform amount, string name, int step)
    {
        var button = amount.Find(name).GetComponent<Button>();
        // step times 66 puts Less at x -66 and More at +66 on the strip.
        Place((RectTransform)button.transform, step * 66f, 16f, 26f, 32f);
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() =>
            Invoke(() => { if (!confirmationProfit.HasValue) Adjust(step); }));
        return button;
    }
    private StakeShortcutHint ArrowHint(Button arrow, int direction)
    {
        var hint = new GameObject("Shortcut",
            typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        hint.transform.SetParent(arrow.transform, false);
        // arrowMirrored is -1 when the arrow is flipped relative to its parent and 1 otherwise, so
        // the hint stays on the outer side and its scale cancels the flip to keep text readable.
        var arrowMirrored = Mathf.Sign(Vector3.Dot(arrow.transform.right,
            arrow.transform.parent.right) * arrow.transform.localScale.x);
        Place(hint.rectTransform, 43f * direction * arrowMirrored, 16f, 48f, 30f);
        hint.rectTransform.localScale = new Vector3(arrowMirrored, 1f, 1f);
        // The hint's own image is clear; only the fallback label and glyph children show.
        hint.color = Color.clear;
        var fallback = Label(hint.transform, "", 15f, 30f, 21f);
        fallback.enableAutoSizing = true;
        fallback.fontSizeMin = 12f;
        fallback.fontSizeMax = 21f;
        fallback.enableWordWrapping = false;
        var glyph = new GameObject("Game glyph",
            typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        glyph.transform.SetParent(hint.transform, false);
        Place(glyph.rectTransform, 0f, 15f, 46f, 28f);
        glyph.preserveAspect = true;
        glyph.raycastTarget = false;
        return new StakeShortcutHint(hint.gameObject, fallback, glyph);
    }
    private void UpdateShortcuts(GamepadManager pad)
    {
        var playerInput = pad.GetPlayerInput();
        var actions = playerInput?.actions;
        var left = actions?.FindAction("Overlay/Left", false);
        var right = actions?.FindAction("Overlay/Right", false);
        // Each hint reports whether it is shown; a direction counts only when its hint is visible
        // and its action fired this frame.
        var showLeft = lowerHint.Refresh(left, playerInput, pad,
            lower.interactable);
        var showRight = higherHint.Refresh(right, playerInput, pad,
            higher.interactable);
        var decreased = showLeft && left.WasPerformedThisFrame();
        var increased = showRight && right.WasPerformedThisFrame();
        // Returns when neither or both directions fired, so opposite presses cancel out.
        if (decreased == increased) return;
        var target = decreased ? lower : higher;
        if (!target.IsInteractable()) return;
        (decreased ? lowerEdge : higherEdge).Pulse();
        // Clicking runs the arrow's listener, so shortcuts pass through the same Invoke guard as
        // pointer clicks.
        target.onClick.Invoke();
    }
    internal void RefreshRelicOffer(bool available)
    {
        hasThree = available;
        UpdateTerms(ResourceManager.Instance.GetCoins());
    }
    /// <summary>
    /// A step is refused when Quote fails or the stake it prices exceeds the last known coins,
    /// leaving profit unchanged.
    /// </summary>
    private void Adjust(int delta)
    {
        var requested = profit + delta;
        if (!CoinTerms.Quote(requested, out var amount, out _)
            || amount > lastCoins) return;
        profit = requested;
        UpdateTerms(lastCoins);
        // If the selected arrow just became disabled, such as More at the affordable limit,
        // selection moves to the opposite arrow or, failing that, to the coin card.
        if (EventSystem.current
            ?.currentSelectedGameObject?.GetComponent<Button>()?.interactable == false)
        {
            var replacement = delta > 0 ? lower : higher;
            EventSystem.current.SetSelectedGameObject(
                replacement.interactable ? replacement.gameObject : coin.gameObject);
        }
    }
    private void UpdateTerms(int coins)
    {
        lastCoins = coins;
        if (confirmationProfit is int confirmed)
        {
            UpdateConfirmation(confirmed, coins);
            return;
        }
        // Lowers profit until its stake fits the coins, never below 1; with 10 coins, a profit
        // whose quote exceeds 10 drops step by step.
        while (profit > 1
            && CoinTerms.Quote(profit, out var stake, out _)
            && stake > coins) profit--;
        CoinTerms.Quote(profit, out var amount, out var payout);
        stakeCount.text = amount.ToString();
        priceText.text = $"Total Return {payout}\nNet Profit +{profit}";
        // The long sum avoids int overflow: at int.MaxValue coins even profit 1 disables the card
        // with the full-pouch message.
        coin.interactable = coins >= amount
            && coins + (long)profit <= int.MaxValue;
        relic.interactable = hasThree && coins >= Wager.RelicCost;
        var floating = priceText.rectTransform.anchoredPosition;
        floating.y = coin.interactable ? -369f : -353f;
        priceText.rectTransform.anchoredPosition = floating;
        coinRequirement.text = coins < amount ? NeedCoins(amount - coins)
            : coin.interactable ? "" : "Coin pouch is full";
        var relicShortfall = coins < Wager.RelicCost ? NeedCoins(Wager.RelicCost - coins) : "";
        // A missing relic offer and a coin shortfall can both show, each on its own line.
        relicRequirement.text = hasThree ? relicShortfall
            : relicShortfall.Length == 0 ? "Need 3 eligible relics"
            : relicShortfall + "\nNeed 3 eligible relics";
        lower.interactable = profit > 1;
        higher.interactable = CoinTerms.Quote(profit + 1, out var next, out _)
            && next <= coins && coins + (long)profit + 1L <= int.MaxValue;
        var coinTarget = coin.interactable ? coin : pass;
        var relicTarget = relic.interactable ? relic : pass;
        var adjustTarget = higher.interactable ? higher : lower.interactable ? lower : coinTarget;
        // Explicit links send focus to Pass wherever a target card is disabled, so navigation
        // never lands on an unusable button.
        Navigate(pass, coinTarget, relicTarget == pass ? coinTarget : relicTarget, coinTarget, relicTarget);
        Navigate(coin, pass, relicTarget, pass, adjustTarget == coin ? pass : adjustTarget);
        Navigate(relic, coinTarget, pass, pass, pass);
        Navigate(lower, coinTarget, higher.interactable ? higher : relicTarget, coinTarget, pass);
        Navigate(higher, lower.interactable ? lower : coinTarget, relicTarget, coinTarget, pass);
    }
    private void UpdateConfirmation(int selectedProfit, int coins)
    {
        // Starts from the relic price; a coin wager requotes its stake and can set the full-pouch
        // requirement.
        var amount = Wager.RelicCost;
        var requirement = hasThree ? "" : "Need 3 eligible relics";
        if (selectedProfit != 0)
        {
            CoinTerms.Quote(selectedProfit, out amount, out var payout);
            stakeLabel.text = amount == 1 ? "Stake 1 coin" : $"Stake {amount} coins";
            priceText.text = $"Total Return {payout}\nNet Profit +{selectedProfit}";
            requirement = coins + (long)selectedProfit <= int.MaxValue
                ? "" : "Coin pouch is full";
        }
        // A coin shortfall replaces any earlier requirement, so at most one requirement line is
        // added to the message.
        if (coins < amount) requirement = NeedCoins(amount - coins);
        view.SetMessage("Keep the Castle Wall unharmed through Night "
            + $"{night}.\nAny damage costs your stake, even if repaired."
            + (requirement.Length == 0 ? "" : "\n" + requirement));
        // Confirm is usable only when no requirement text remains; both footer buttons then link
        // only to each other.
        confirm.interactable = requirement.Length == 0;
        var target = confirm.IsInteractable() ? confirm : pass;
        Navigate(pass, target, target, target, target);
        Navigate(confirm, pass, pass, pass, pass);
    }
    private static string NeedCoins(int count)
        => count == 1 ? "Need 1 more coin" : $"Need {count} more coins";
    private static void Navigate(Button button, Button left, Button right,
        Button up, Button down) => button.navigation = new Navigation
        {
            mode = Navigation.Mode.Explicit,
            selectOnLeft = left,
            selectOnRight = right,
            selectOnUp = up,
            selectOnDown = down
        };
    /// <summary>
    /// Records the entry frame and whether submit is already held, arming both checks in Invoke.
    /// </summary>
    private void GuardNextInput()
    {
        enteredFrame = Time.frameCount;
        release = Input?.submit?.action.IsPressed() == true;
    }
    private void Invoke(System.Action action)
    {
        if (view != null && view.gameObject.activeInHierarchy
            && !release && Time.frameCount != enteredFrame) action();
    }
    internal void Refresh()
    {
        if (view == null || !view.gameObject.activeInHierarchy) return;
        FitChooser();
        // Clears the hold guard only once submit is released, so a held press cannot confirm on a
        // later frame.
        if (release && Input?.submit?.action.IsPressed() != true)
            release = false;
        var coins = ResourceManager.Instance.GetCoins();
        // Reprices only when the coin count changed since the last UpdateTerms.
        if (lastCoins != coins) UpdateTerms(coins);
        // Gamepad shortcuts run only on the offer screen and not under the pause menu.
        if (confirmationProfit.HasValue || PauseMenuManger.Instance.InMenu())
            return;
        UpdateShortcuts(GamepadManager.Instance);
    }
}
