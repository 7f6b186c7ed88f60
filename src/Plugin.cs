/*
 * Runs a nightly coin or relic wager on top of the game. Update waits until a promoted wall stands
 * and battle has not begun, then opens a Wager and shows an OfferCard, and Accept stakes coins
 * through the resource manager. Game-state transitions settle the wager through Finish, pay out
 * and announce the result, with the announced field preventing repeats. Won relic prizes are
 * offered in a merchant-screen picker from RelicRewards.Show, and its restore callback must run
 * when the overlay closes. Harmony prefixes route the back action to the card and swap the victory
 * screen for an unclaimed prize, and Reset clears all per-run state.
 */
using BepInEx;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace HoldTheLine
{
    [BepInPlugin("calsatro.holdtheline", "Hold the Line", "0.2.12")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The active wager, shared with SaveHooks, which sets it on load and writes it into game
        /// saves.
        /// </summary>
        internal static Wager Current;
        private Harmony patches;
        private OfferCard card;
        /// <summary>
        /// The wager whose result was last shown, compared by reference so each result is announced
        /// once.
        /// </summary>
        private Wager announced;
        private RelicPrize openPrize;
        /// <summary>
        /// Undoes the picker's changes to the merchant screen, and must be invoked before that
        /// screen is reused.
        /// </summary>
        private Action restorePicker;
        /// <summary>
        /// finishingRun marks a victory screen held back for prize claims, resumeVictory asks
        /// Update to continue it next frame, and claimedAtVictory records that the last claim
        /// happened then.
        /// </summary>
        private bool finishingRun, resumeVictory, claimedAtVictory;
        private static Plugin instance;
        /// <summary>
        /// Unscaled time before which no new offer or claim prompt opens, giving alerts and closing
        /// overlays time to finish.
        /// </summary>
        private float nextOfferAt;

        private void Awake()
        {
            var version = Application.version;
            // Warns but still loads. For example, the string 0.8.071 parses to build 71, equals
            // the literal and gives no warning, while an unparsable string always warns.
            if (!Version.TryParse(version, out var current) || current > new Version(0, 8, 071))
                Logger.LogWarning($"Super Fantasy Kingdom {version} is untested for this mod. Last tested on 0.8.071. If you encounter an issue while playing with this mod, report it at https://tracker.example/hold-the-line/issues");
            patches = new Harmony("calsatro.holdtheline");
            // If any patch throws, the component disables itself and removes the patches that did
            // apply, so the game never runs with a partial set of hooks and the event
            // subscriptions below are skipped.
            try { patches.PatchAll(typeof(Plugin).Assembly); }
            catch (Exception e)
            {
                enabled = false;
                patches.UnpatchSelf();
                Logger.LogError("Hold the Line could not install its game hooks. " + e);
                return;
            }
            // The static Harmony patch classes reach this component's state through this field.
            instance = this;
            GameManager.OnGameInit += Reset;
            GameManager.BeforeStateChange += Transition;
            OverlayManager.OnOverlayClose += Closed;
            Logger.LogInfo("Hold the Line ready.");
        }

        private void OnDestroy()
        {
            instance = null;
            GameManager.OnGameInit -= Reset;
            GameManager.BeforeStateChange -= Transition;
            OverlayManager.OnOverlayClose -= Closed;
            patches?.UnpatchSelf();
            // Reset also runs any pending picker restore, so the merchant screen is not left
            // modified after unload.
            Reset();
        }

        /// <summary>
        /// Runs on each game init and on destroy. A stale wager, card or picker from a previous run
        /// never carries over.
        /// </summary>
        private void Reset()
        {
            Current = null;
            card = null;
            readySince = -1;
            announced = null;
            claimPromptDay = -1;
            restorePicker?.Invoke();
            restorePicker = null;
            openPrize = null;
            finishingRun = resumeVictory = claimedAtVictory = false;
            nextOfferAt = 0;
        }

        [HarmonyPatch(typeof(OverlayManager), nameof(OverlayManager.Cancel), new Type[] { typeof(bool) })]
        private static class ConfirmationBack
        {
            // A forced cancel (argument true) always runs the game's Cancel. Otherwise the open
            // offer card may consume the back action, and a handled result skips the original.
            private static bool Prefix(OverlayManager __instance, bool __0)
                => __0 || !(instance?.card?.HandleConfirmationBack(__instance) ?? false);
        }

        [HarmonyPatch(typeof(OverlayManager), nameof(OverlayManager.OpenGameOver))]
        private static class VictoryReward
        {
            /// <summary>
            /// Holds back the victory screen while the current run still has unclaimed prizes,
            /// opening the first one instead. Update reopens the screen once the picker closes.
            /// </summary>
            private static bool Prefix(bool __0)
            {
                if (__0 || instance == null || instance.finishingRun || Current == null ||
                    Current.Unclaimed.Count == 0 ||
                    Current.Run != GameDataManager.Instance.GetRunID() ||
                    GameManager.Instance.GetGameState() != GameState.GAMEWON)
                    return true;
                instance.finishingRun = true;
                instance.OpenClaim(Current, Current.Unclaimed[0]);
                return false;
            }
        }

        /// <summary>
        /// Time an offer first became possible, or -1 while it is not. Used to delay the card by
        /// 0.65 seconds.
        /// </summary>
        private float readySince = -1;
        /// <summary>
        /// Day the claim prompt last opened, so it appears at most once per day.
        /// </summary>
        private int claimPromptDay = -1;

        private void Update()
        {
            // Resumes a held victory screen. A claim with prizes left opens the next picker.
            // Otherwise finishingRun is cleared only after OpenGameOver, so the VictoryReward
            // prefix still lets that call through.
            if (resumeVictory)
            {
                resumeVictory = false;
                if (claimedAtVictory && Current != null && Current.Unclaimed.Count > 0)
                {
                    claimedAtVictory = false;
                    OpenClaim(Current, Current.Unclaimed[0]);
                    return;
                }
                OverlayManager.Instance.OpenGameOver(false);
                finishingRun = false;
                return;
            }
            if (card != null)
            {
                // While the card is open nothing else runs. If it disappeared without a close
                // event, Closed runs so the wager is still passed.
                if (card.Exists) { card.Refresh(); return; }
                Closed();
            }
            var game = GameManager.Instance;
            if (game == null || !game.IsGameRunning() || game.IsGameOver() || game.IsUnloading()) return;
            var day = DaytimeManager.Instance;
            string run = GameDataManager.Instance.GetRunID();
            int turn = day.CurrentDay();
            bool actionable = UIManager.Instance.IsWorldInteractable() &&
                !DialogueManager.Instance.IsInDialogue();
            if (actionable && Current != null && Current.Run == run && Current.Unclaimed.Count > 0 &&
                claimPromptDay != turn && BeforeBattle(day) && Time.unscaledTime >= nextOfferAt)
            {
                claimPromptDay = turn;
                // Only a prize with at least one choice still obtainable is offered. If none
                // qualify, the prompt waits for the next day.
                var pending = Current.Unclaimed.Find(p => Array.Exists(p.Choices,
                    id => !RelicManager.Instance.HasRelic(id) &&
                        RelicManager.Instance.CanAddRelic(id)));
                if (pending != null) { OpenClaim(Current, pending); return; }
            }
            if (Current != null && !ReferenceEquals(announced, Current) && Current.Run == run &&
                actionable)
            {
                // A result is reported the morning after its night, for example a day-4 wager on
                // day 5, or on the same day when the wager is already lost.
                bool morning = Current.Day == turn - 1;
                bool breach = Current.Day == turn && Current.State == Decision.Lost;
                if ((morning || breach) && ShowResult(Current, breach))
                {
                    announced = Current;
                    // Pushes the next offer 5 seconds out so it does not cover the result alert.
                    nextOfferAt = Time.unscaledTime + 5;
                }
            }
            if (!Wager.CanOffer(Current, run, turn, HasWall(), BeforeBattle(day)) || !actionable ||
                Time.unscaledTime < nextOfferAt)
            { readySince = -1; return; }
            if (readySince < 0) readySince = Time.unscaledTime;
            // Let the native battlefield transition settle before taking over.
            if (Time.unscaledTime - readySince < .65f) return;
            // Current is replaced before drawing, so Draw reads the new wager. The card callbacks
            // capture this wager, which lets Accept and Close ignore a stale card.
            var wager = Current = Wager.Open(Current, run, turn);
            var offer = RelicRewards.Draw(wager);
            card = new OfferCard(turn, offer.Length == 3, p => Accept(wager, p), () => Close(wager));
        }

        /// <summary>
        /// True only for a standing wall with hitpoints above zero that has been promoted by either
        /// walls event.
        /// </summary>
        private static bool HasWall()
            => WallManager.Instance != null && WallManager.Instance.HasWall() &&
                WallManager.Instance.GetWallHitpoints() > 0 &&
                (CityManager.Instance.DidCityEventHappen(CityEvent.WALLS_PROMOTED) ||
                CityManager.Instance.DidCityEventHappen(CityEvent.WALLS_PROMOTED_ADAMANT));

        /// <summary>
        /// True in the morning or day with no combat running or just ended and no monsters on the
        /// field.
        /// </summary>
        private static bool BeforeBattle(DaytimeManager clock)
            => (clock.IsMorning() || clock.IsDay()) &&
                !CombatManager.Instance.IsCombat() && !CombatManager.Instance.IsCombatOver() &&
                CombatManager.Instance.CurrentMonstersAmount() == 0;

        private void OpenClaim(Wager wager, RelicPrize prize)
        {
            openPrize = prize;
            restorePicker = RelicRewards.Show(prize, finishingRun, id =>
            {
                // A click arriving after the wager or open prize has changed, or for a relic
                // already owned or not addable, is ignored.
                if (!ReferenceEquals(Current, wager) || !ReferenceEquals(openPrize, prize)) return;
                var relics = RelicManager.Instance;
                if (relics.HasRelic(id) || !relics.CanAddRelic(id)) return;
                if (wager.Claim(prize, id, name =>
                {
                    // A non-null AddRelic result counts as a grant. If the game throws, ownership
                    // of the relic decides success instead.
                    try { return relics.AddRelic(name) != null; }
                    catch (Exception e)
                    {
                        Logger.LogWarning("Native relic grant interrupted: " + e.Message);
                        return relics.HasRelic(name);
                    }
                }))
                {
                    // Closing the overlay runs Closed, which restores the picker and, during a
                    // finishing run, lets Update open the next prize.
                    claimedAtVictory = finishingRun;
                    OverlayManager.Instance.CloseOverlay(false);
                    Notify(() => AlertManager.Instance.DisplayMessage("Hold the Line",
                        "Relic claimed: " +
                        AddressablesManager.Instance.GetRelic(id).GetTitle()));
                }
            });
        }

        private void Accept(Wager wager, int profit)
        {
            // Time passes between showing the card and the click, so run, day, wall and battle
            // state are checked again, and any mismatch just closes the card.
            if (card == null || !ReferenceEquals(Current, wager)) return;
            var game = GameManager.Instance;
            var day = DaytimeManager.Instance;
            var purse = ResourceManager.Instance;
            if (game == null || game.IsUnloading() || !game.IsGameRunning() || game.IsGameOver() ||
                !wager.Matches(GameDataManager.Instance.GetRunID(), day.CurrentDay()) ||
                !HasWall() || !BeforeBattle(day)) { Close(wager); return; }
            bool staked;
            // A profit of 0 selects the relic wager. Its choices are drawn again at acceptance and
            // the card is told whether a full three were found.
            if (profit == 0)
            {
                var choices = RelicRewards.Draw(wager);
                card.RefreshRelicOffer(choices.Length == 3);
                staked = wager.AcceptRelic(choices, purse.GetCoins(), purse.AddToCoins);
            }
            else staked = wager.AcceptCoin(profit, purse.GetCoins(), purse.AddToCoins);
            // A refused stake leaves the card open.
            if (!staked) return;
            Notify(() => purse.ResourceAmountChanged(ResourceType.COINS));
            Logger.LogInfo($"Night {wager.Day}: {wager.Stake} coins staked on {wager.Kind}.");
            Close(wager);
        }

        private void Close(Wager wager)
        {
            // Only the card for the current wager closes. The overlay close then reaches Closed
            // through OnOverlayClose.
            if (card != null && ReferenceEquals(Current, wager))
                OverlayManager.Instance.CloseOverlay(false);
        }

        private void Closed()
        {
            // A closing picker is restored and a one-second pause follows. During a finishing run,
            // Update resumes the victory screen on the next frame.
            if (openPrize != null)
            {
                restorePicker?.Invoke();
                restorePicker = null;
                openPrize = null;
                if (finishingRun) resumeVictory = true;
                nextOfferAt = Time.unscaledTime + 1;
            }
            if (card == null) return;
            // Pass is called on every card close, including after an accepted stake.
            Current?.Pass();
            card = null;
        }

        private void Transition(GameState state)
        {
            // Only loading, victory, defeat and main-loot states settle a wager, and only one
            // matching the current run and day.
            bool worldReset = state == GameState.LOADING_DATA || state == GameState.GAMEWON;
            if (!worldReset && state != GameState.LOST && state != GameState.MAIN_LOOT)
                return;
            if (Current == null || !Current.Matches(GameDataManager.Instance.GetRunID(),
                DaytimeManager.Instance.CurrentDay())) return;
            var resources = ResourceManager.Instance;
            // A reset counts as returning only after combat ended or once night has fallen.
            bool returning = worldReset &&
                (CombatManager.Instance.IsCombatOver() || DaytimeManager.Instance.IsNight());
            // Coins are added by Finish. Statistics and the coin display update only when it
            // reports a change and the wager ended paid.
            if (Current.Finish(returning, resources.AddToCoins) && Current.State == Decision.Paid)
            {
                Notify(() => StatisticsManager.Instance.AddCoins(Current.Payout));
                Notify(() => resources.ResourceAmountChanged(ResourceType.COINS));
                Logger.LogInfo($"Night {Current.Day}: paid {Current.Payout} coins.");
            }
            // At the end of a run the result is shown at once, because no next morning will come.
            if ((state == GameState.GAMEWON || state == GameState.LOST) &&
                !ReferenceEquals(announced, Current))
                Notify(() => { if (ShowResult(Current)) announced = Current; });
        }

        /// <summary>
        /// Returns false when no alert manager exists or the wager is undecided, so callers leave
        /// announced unset and retry. For example, stake 50 and payout 120 read "+70 net".
        /// </summary>
        private static bool ShowResult(Wager wager, bool wallHit = false)
        {
            if (AlertManager.Instance == null) return false;
            string text = wager.State == Decision.Paid
                ? $"The wall held! {wager.Payout} coins paid (+{wager.Payout - wager.Stake} net)."
                : wager.State == Decision.Lost
                    ? (wallHit ? $"Wall damaged! Your {wager.Stake} coin stake is lost."
                        : $"Wager lost. Your {wager.Stake} coin stake is spent.")
                    : null;
            if (text == null) return false;
            AlertManager.Instance.DisplayMessage($"Hold the Line / Night {wager.Day}", text);
            return true;
        }

        private void Notify(Action publish)
        {
            // Failures in game UI or statistics calls are only logged. Wager state changed before
            // the call is kept.
            try { publish(); }
            catch (Exception e)
            {
                Logger.LogWarning("Wager recorded. Notification failed: " + e.Message);
            }
        }
    }

    internal static class RelicRewards
    {
        /// <summary>
        /// Names of relics eligible as prizes, read once from an embedded resource with one name
        /// per line, blank lines dropped and matched case-sensitively.
        /// </summary>
        private static readonly HashSet<string> Ordinary = LoadNames();

        private static HashSet<string> LoadNames()
        {
            using var r = new StreamReader(typeof(RelicRewards).Assembly
                .GetManifestResourceStream("HoldTheLine.OrdinaryRelics"));
            return new HashSet<string>(r.ReadToEnd().Split(new[] { '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
        }

        /// <summary>
        /// A relic qualifies when it is on the list, its identifier matches its asset name, it is
        /// not a law, racial or cartographer relic, it fits the player's kingdom and level, and any
        /// unit link is to a unit in the army. Identifiers already reserved by unclaimed prizes, or
        /// that are locked, owned or not addable, are then removed.
        /// </summary>
        internal static string[] Draw(Wager wager)
        {
            var relics = RelicManager.Instance;
            var reserved = new HashSet<string>(wager.Unclaimed.SelectMany(p => p.Choices));
            var race = RaceManager.Instance.GetRace();
            var army = new HashSet<string>(UnitManager.Instance.GetAllUnits()
                .Where(u => u != null).SelectMany(u => u.GetRelatedRelics() ?? Enumerable.Empty<string>()));
            var pool = AddressablesManager.Instance.GetAllRelics().Values
                .Where(r => r != null && Ordinary.Contains(r.name) &&
                    r.GetIdentifier() == r.name && !r.IsLaw() && !r.IsRacial() &&
                    !r.SoldAtCartographer() &&
                    (r.GetKingdom() == Races.NO_RACE || r.GetKingdom() == race) &&
                    r.GetRequiredKingdomLevel() <= RaceDataManager.Instance.GetKingdomLevel() &&
                    (string.IsNullOrEmpty(r.GetRelatedUnit()) || army.Contains(r.GetIdentifier())))
                .Select(r => r.GetIdentifier())
                .Distinct()
                .Where(id => !reserved.Contains(id) && relics.IsUnlocked(id) &&
                    !relics.HasRelic(id) && relics.CanAddRelic(id));
            return RelicPrize.Draw(wager.Run, wager.Day, pool);
        }

        /// <summary>
        /// Turns the merchant screen into the prize picker. The returned action undoes the changes
        /// and disables the card callbacks, and the caller must invoke it when the overlay closes.
        /// </summary>
        internal static Action Show(RelicPrize prize, bool finalNight, Action<string> claim)
        {
            var overlays = OverlayManager.Instance;
            var merchant = overlays.GetMerchantScreen();
            overlays.SetCanCloseOverlay(true);
            merchant.Init("Relic Wager");
            var shield = ChooserPointerShield.Add(merchant.transform, Color.clear);
            merchant.SetText($"Night {prize.Night} won. Choose one relic.");
            var buttons = new List<Button>();
            bool open = true;
            // The game's own card-select callback is off while relic cards are added and is
            // switched back on in finally, even if adding fails.
            merchant.SetUseCardSelectCallback(false);
            try
            {
                foreach (var id in prize.Choices)
                {
                    var relic = AddressablesManager.Instance.GetRelic(id);
                    if (relic == null) continue;
                    var card = merchant.AddRelic(relic).GetComponent<UICardRelic>();
                    card.AddCallback(delegate
                    {
                        if (!open) return;
                        claim(id);
                        // A successful claim already closes the overlay, which clears open, so the
                        // overlay is never closed twice.
                        if (open) overlays.CloseOverlay(false);
                    });
                    var cardButton = card.GetCardButton();
                    // Unobtainable relics stay visible but disabled and are left out of
                    // navigation.
                    cardButton.interactable = !RelicManager.Instance.HasRelic(id) &&
                        RelicManager.Instance.CanAddRelic(id);
                    if (cardButton.interactable) buttons.Add(cardButton);
                }
            }
            finally { merchant.SetUseCardSelectCallback(true); }
            var cancelText = merchant.transform.Find("Panel/Buttons/Cancel/Button/Text")
                .GetComponent<TextMeshProUGUI>();
            var localize = cancelText.GetComponent<LocalizeStringEvent>();
            bool wasLocalized = localize != null && localize.enabled;
            string previousText = cancelText.text;
            // The label's localizer is turned off so it cannot overwrite the custom cancel text.
            // The original text and localizer state are saved for the restore.
            if (wasLocalized) localize.enabled = false;
            var cancel = merchant.SetCancel(finalNight ? "Finish Run" : "Claim Later", null, false)
                .GetComponent<Button>();
            Action restoreFooter = ChooserFooter.Fit(cancel, cancelText);
            var previousNavigation = cancel.navigation;
            if (buttons.Count > 0)
            {
                // Navigation wraps. With three cards, up or down from cancel goes to the middle
                // card, and left from the first card goes to the third.
                var home = buttons[buttons.Count / 2];
                cancel.navigation = new Navigation { mode = Navigation.Mode.Explicit,
                    selectOnUp = home, selectOnDown = home,
                    selectOnLeft = buttons[0], selectOnRight = buttons[buttons.Count - 1] };
                for (int i = 0; i < buttons.Count; i++)
                {
                    var button = buttons[i];
                    button.navigation = new Navigation { mode = Navigation.Mode.Explicit,
                        selectOnLeft = buttons[(i + buttons.Count - 1) % buttons.Count],
                        selectOnRight = buttons[(i + 1) % buttons.Count],
                        selectOnUp = cancel, selectOnDown = cancel };
                }
            }
            merchant.Display();
            shield.AddComponent<ChooserNavigation>().Initialize(merchant.transform, cancel);
            // Each reference is null-checked, because the restore may run after the screen's
            // objects were destroyed.
            return delegate
            {
                open = false;
                if (shield != null) { shield.SetActive(false); UnityEngine.Object.Destroy(shield); }
                restoreFooter?.Invoke();
                if (cancel != null) cancel.navigation = previousNavigation;
                if (cancelText != null) cancelText.text = previousText;
                if (wasLocalized && localize != null) localize.enabled = true;
            };
        }
    }
}
