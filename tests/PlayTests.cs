/*
 * Tests that drive the plug-in through a Host, which takes one text command per line, by playing
 * the game from a new run. Each test builds its own host with a game version, a save folder and a
 * log writer, then checks three outputs: the log text, Host.Show (the open overlay, with labels,
 * button states and the selected element) and Host.Status (coins, day and relics). Wagers are
 * staked by clicking paths under the overlay and are settled by the fight commands and the
 * next-day command.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using HoldTheLine.Example;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using Xunit;

// The stand-in game, the plug-in's hooks and its state are global, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HoldTheLine.Tests
{
    /// <summary>Each feature played from the start, as the example plays it.</summary>
    public class PlayTests
    {
        /// <summary>
        /// Collects everything the host logs; some tests clear it so that later checks see only
        /// newer lines.
        /// </summary>
        private readonly StringWriter log = new StringWriter();
        /// <summary>
        /// A new folder for every test, because xUnit creates a new instance of the class for each
        /// test, so save files never carry over from one test to another.
        /// </summary>
        private readonly string saves = Path.Combine(Path.GetTempPath(), "hold-the-line-tests", Guid.NewGuid().ToString("N"));
        private Host host;

        private void Start(string version = "0.8.071") => host = new Host(version, saves, log);
        /// <summary>
        /// Each command must report success, so an unknown or rejected command fails the test at
        /// that line instead of being skipped.
        /// </summary>
        private void Run(params string[] lines) { foreach (var line in lines) Assert.True(host.Run(line)); }
        private string Log => log.ToString();
        private static string Show => Host.Show();
        /// <summary>
        /// New run r1 with the given coins and a promoted wall; after one second of morning the
        /// wager overlay is open (see the next test for the timing).
        /// </summary>
        private void OpenOffer(int coins) => Run("newgame r1", "coins " + coins, "promote", "phase morning", "wait 1");
        /// <summary>
        /// The steps of a night won with the wall unharmed; on the next day any stake is settled.
        /// </summary>
        private void WinNight() => Run("phase night", "fight 3", "kill", "nextday");

        [Fact]
        public void LoadInstallsHooksWarnsOnLaterVersionsAndUnhooks()
        {
            Start();
            Assert.Contains("Hold the Line ready.", Log);
            Assert.DoesNotContain("untested", Log);
            Assert.DoesNotContain("Error", Log);
            Assert.NotEmpty(Harmony.GetAllPatchedMethods());
            Scene.Clear();
            // Clearing the scene destroys the plug-in as a game quit would, and afterwards no
            // patch may have an owner, so every hook must have been removed.
            Assert.All(Harmony.GetAllPatchedMethods(), method => Assert.Empty(Harmony.GetPatchInfo(method).Owners));
            Start("0.9.0");
            Assert.Contains("0.9.0 is untested", Log);
        }

        [Fact]
        public void OfferOpensOnlyBeforeBattleWithAPromotedWall()
        {
            Start();
            Run("newgame r1", "coins 50", "phase morning", "wait 1");
            Assert.Equal("(no overlay open)\n", Show);
            Run("promote", "phase night", "wait 1");
            Assert.Equal("(no overlay open)\n", Show);
            // After 0.5 s of morning no overlay is open yet; 0.2 s more opens it.
            Run("phase morning", "wait 0.5");
            Assert.Equal("(no overlay open)\n", Show);
            Run("wait 0.2");
            Assert.Contains("Keep the Castle Wall unharmed through Night 1.", Show);
            // The default stake of 1 coin returns 2, a net profit of 1.
            Assert.Contains("Total Return 2 | Net Profit +1", Show);
            Assert.Contains("Text: \"Pass\"", Show);
            Assert.Contains("Cancel [enabled] <selected>", Show);
        }

        [Fact]
        public void CoinWagerIsReviewedStakedAndPaidNextMorning()
        {
            Start();
            OpenOffer(10);
            Run("click Wager cards/Coin Wager/Stake/More", "click Wager cards/Coin Wager/Stake/More", "click Wager cards/Coin Wager/Stake/More");
            // Three steps up bring the stake to all 10 coins: a return of 14, a net profit of 4,
            // and More is disabled.
            Assert.Contains("Total Return 14 | Net Profit +4", Show);
            Assert.Contains("More [disabled]", Show);
            Run("click Wager cards/Coin Wager/Stake", "click Wager cards/Coin Wager");
            Assert.Contains("Review Wager", Show);
            Assert.Contains("Stake 10 coins", Show);
            Run("back");
            Assert.DoesNotContain("Review Wager", Show);
            Assert.Contains("Net Profit +4", Show);
            Run("click Wager cards/Coin Wager", "click Buttons/BuyButton", "wait 2");
            Assert.Contains("Night 1: 10 coins staked on Coin.", Log);
            Assert.Equal("(no overlay open)\n", Show);
            WinNight();
            Assert.Contains("Night 1: paid 14 coins.", Log);
            Assert.Contains("The wall held! 14 coins paid (+4 net).", Log);
            Assert.StartsWith("Coins 14, day 2", Host.Status());
            // The second offer opens between 5.5 s and 5.8 s after the new day starts.
            Run("wait 5.5");
            Assert.Equal("(no overlay open)\n", Show);
            Run("wait 0.3");
            Assert.Contains("Night 2.", Show);
        }

        [Fact]
        public void ShortcutsStepTheProfitAndFocusLeavesDisabledButtons()
        {
            Start();
            OpenOffer(10);
            Run("shortcut right");
            Assert.Contains("Net Profit +2", Show);
            Assert.Contains("[rightShoulder]", Show);
            Run("move up", "submit");
            Assert.Contains("Review Wager", Show);
            Run("submit");
            Assert.Contains("Coin Wager [enabled] <selected>", Show);
            // With no coins the Coin Wager card is disabled, so the focus has to move off it to
            // Cancel.
            Run("coins 0");
            Assert.Contains("Need 1 more coin", Show);
            Assert.Contains("Cancel [enabled] <selected>", Show);
            Run("click Wager cards/Coin Wager", "click Buttons/Cancel", "wait 2");
            Assert.Equal("(no overlay open)\n", Show);
            Assert.DoesNotContain("staked", Log);
        }

        [Fact]
        public void AWallHitLosesTheStakeAtOnceAndADefeatAnnouncesIt()
        {
            Start();
            OpenOffer(10);
            Run("click Wager cards/Coin Wager", "click Buttons/BuyButton", "phase night", "fight 3", "hit 5");
            // A hit during the night settles the wager at once as lost; winning the night
            // afterwards pays nothing.
            Assert.Contains("Wall damaged! Your 1 coin stake is lost.", Log);
            WinNight();
            Assert.DoesNotContain("paid", Log);
            Run("wait 6", "click Wager cards/Coin Wager", "click Buttons/BuyButton", "state LOST");
            Assert.Contains("Night 2: Wager lost. Your 1 coin stake is spent.", Log);
        }

        [Fact]
        public void RelicWagerWinsAPrizeThatIsClaimedOrKept()
        {
            Start();
            // 25 coins are enough for the Relic Wager, which stakes 20.
            OpenOffer(25);
            Assert.Contains("Choose 1 of 3 relics", Show);
            Run("click Wager cards/Relic Wager", "click Buttons/BuyButton");
            Assert.Contains("Night 1: 20 coins staked on Relic.", Log);
            WinNight();
            Assert.Contains("Night 1 won. Choose one relic.", Show);
            Assert.Contains("Claim Later", Show);
            // Claim Later keeps the prize; on the next day a relic already owned is offered
            // disabled.
            Run("click Panel/Buttons/Cancel/Button", "nextday", "own StoneIdol", "wait 1");
            Assert.Contains("StoneIdol [disabled]", Show);
            Run("click Panel/Cards/IronHorseshoe");
            Assert.Contains("Relic claimed: Iron Horseshoe", Log);
            Assert.EndsWith("relics: IronHorseshoe, StoneIdol", Host.Status());
            var cancel = OverlayManager.Instance.GetMerchantScreen().transform.Find("Panel/Buttons/Cancel/Button");
            // After the prize screen, the merchant screen's Cancel button must read Leave again
            // and use automatic navigation.
            Assert.Equal("Leave", cancel.Find("Text").GetComponent<TMP_Text>().text);
            Assert.Equal(UnityEngine.UI.Navigation.Mode.Automatic, cancel.GetComponent<UnityEngine.UI.Button>().navigation.mode);
        }

        [Fact]
        public void VictoryOffersEachPrizeBeforeTheGameOverScreen()
        {
            Start();
            OpenOffer(100);
            Run("click Wager cards/Relic Wager", "click Buttons/BuyButton");
            WinNight();
            Run("click Panel/Buttons/Cancel/Button", "wait 2", "click Wager cards/Relic Wager", "click Buttons/BuyButton",
                "phase night", "fight 3", "kill", "state GAMEWON");
            // With two won nights, each prize is offered in turn and only then the Victory screen.
            Assert.Contains("Night 1 won.", Show);
            Assert.Contains("Finish Run", Show);
            Run("click Panel/Cards/StoneIdol");
            Assert.Contains("Night 2 won.", Show);
            Run("click Panel/Buttons/Cancel/Button");
            Assert.Contains("Victory!", Show);
        }

        [Fact]
        public void TheWagerIsSavedOnceAndRestoredOnlyForItsRun()
        {
            Start();
            OpenOffer(10);
            Run("click Wager cards/Coin Wager", "click Buttons/BuyButton", "save", "save");
            string game = File.ReadAllText(Path.Combine(saves, "slot0_game"));
            // Saving twice still writes the plug-in's entry once, and only into the game file.
            Assert.Single(game.Split("calsatroHoldTheLine").Skip(1));
            Assert.DoesNotContain("calsatroHoldTheLine", File.ReadAllText(Path.Combine(saves, "slot0_stats")));
            foreach (var load in new[] { "load", "tavern" })
            {
                log.GetStringBuilder().Clear();
                // Both loading the slot and entering through the tavern must restore the 1 coin
                // stake, which pays 2.
                Run("newgame r2", load);
                WinNight();
                Assert.Contains("Night 1: paid 2 coins.", Log);
            }
            // With the run name in the save changed from r1 to r2, the same steps must pay
            // nothing.
            File.WriteAllText(Path.Combine(saves, "slot0_game"), game.Replace("\"Run\":\"r1\"", "\"Run\":\"r2\""));
            log.GetStringBuilder().Clear();
            Run("newgame r2", "load");
            WinNight();
            Assert.DoesNotContain("paid", Log);
        }
    }
}
