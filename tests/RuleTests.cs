using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using SuperFantasyKingdom;
using Xunit;

namespace HoldTheLine.Tests
{
    /// <summary>The rules the features rest on: terms, the wager's states, prizes, the save record and the wall hook.</summary>
    public class RuleTests
    {
        private static Wager Offered(string run = "r1", int day = 1) => Wager.Open(null, run, day);

        [Fact]
        public void QuoteIsTriangularAndStaysWithinInt()
        {
            Assert.True(CoinTerms.Quote(3, out var stake, out var total));
            Assert.Equal((6, 9), (stake, total));
            Assert.False(CoinTerms.Quote(0, out _, out _));
            Assert.True(CoinTerms.Quote(65534, out _, out total));
            Assert.Equal(2147450879, total);
            Assert.False(CoinTerms.Quote(65535, out _, out _));
            Assert.False(CoinTerms.Quote(int.MaxValue, out _, out _));
        }

        [Fact]
        public void OfferNeedsARunAWallAndTheTimeBeforeBattleOncePerDay()
        {
            Assert.True(Wager.CanOffer(null, "r1", 1, true, true));
            Assert.False(Wager.CanOffer(null, "", 1, true, true));
            Assert.False(Wager.CanOffer(null, "r1", 0, true, true));
            Assert.False(Wager.CanOffer(null, "r1", 1, false, true));
            Assert.False(Wager.CanOffer(null, "r1", 1, true, false));
            var wager = Offered();
            Assert.True(Wager.CanOffer(wager, "r1", 1, true, true));
            wager.Pass();
            Assert.False(Wager.CanOffer(wager, "r1", 1, true, true));
            Assert.True(Wager.CanOffer(wager, "r1", 2, true, true));
        }

        [Fact]
        public void OpenKeepsTodaysWagerAndCarriesPrizesWithinARunOnly()
        {
            var wager = Offered();
            Assert.Same(wager, Wager.Open(wager, "r1", 1));
            wager.Unclaimed.Add(new RelicPrize { Night = 1, Choices = new[] { "a", "b", "c" } });
            Assert.Same(wager.Unclaimed, Wager.Open(wager, "r1", 2).Unclaimed);
            Assert.Empty(Wager.Open(wager, "r2", 2).Unclaimed);
        }

        [Fact]
        public void StakesAreRefusedWithoutCoinsRoomOrAValidPrize()
        {
            int coins = 0;
            Assert.False(Offered().AcceptCoin(4, 9, c => coins += c));
            Assert.False(Offered().AcceptCoin(1, int.MaxValue, c => coins += c));
            Assert.False(Offered().AcceptRelic(new[] { "a", "b", "c" }, 19, c => coins += c));
            Assert.False(Offered().AcceptRelic(new[] { "a", "b", "b" }, 20, c => coins += c));
            Assert.Equal(0, coins);
            var wager = Offered();
            Assert.True(wager.AcceptCoin(4, 10, c => coins += c));
            Assert.False(wager.AcceptCoin(1, 10, c => coins += c));
            Assert.Equal((-10, 10, 14, Decision.Staked), (coins, wager.Stake, wager.Payout, wager.State));
        }

        [Fact]
        public void OnlyAStakedWagerIsLostToAHitAndSettledOnce()
        {
            var passed = Offered();
            passed.Pass();
            passed.Hit(100, 90);
            Assert.Equal(Decision.Passed, passed.State);
            Assert.False(passed.Finish(true, _ => throw new InvalidOperationException()));

            int coins = 0;
            var hit = Offered();
            hit.AcceptCoin(1, 1, c => coins += c);
            hit.Hit(100, 100);
            Assert.Equal(Decision.Staked, hit.State);
            hit.Hit(100, 95);
            Assert.Equal(Decision.Lost, hit.State);
            Assert.False(hit.Finish(true, c => coins += c));
            Assert.Equal(-1, coins);

            var lost = Offered();
            lost.AcceptCoin(1, 1, c => coins += c);
            Assert.False(lost.Finish(false, c => coins += c));
            Assert.Equal(Decision.Lost, lost.State);

            var paid = Offered();
            paid.AcceptCoin(1, 1, c => coins += c);
            Assert.True(paid.Finish(true, c => coins += c));
            Assert.Equal((Decision.Paid, -1), (paid.State, coins));

            var relic = Offered();
            var choices = new[] { "a", "b", "c" };
            relic.AcceptRelic(choices, 20, c => coins += c);
            choices[0] = "z";
            Assert.True(relic.Finish(true, c => coins += c));
            Assert.Equal(Decision.RelicWon, relic.State);
            Assert.Equal(new[] { "a", "b", "c" }, relic.Unclaimed.Single().Choices);
        }

        [Fact]
        public void AFailedClaimPutsThePrizeBackFirst()
        {
            var wager = Offered();
            RelicPrize first = new() { Night = 1, Choices = new[] { "a", "b", "c" } }, second = new() { Night = 2, Choices = new[] { "d", "e", "f" } };
            wager.Unclaimed.AddRange(new[] { first, second });
            Assert.False(wager.Claim(second, "a", _ => true));
            Assert.False(wager.Claim(second, "d", _ => false));
            Assert.Equal(new[] { second, first }, wager.Unclaimed);
            Assert.True(wager.Claim(second, "e", id => id == "e"));
            Assert.Equal(new[] { first }, wager.Unclaimed);
        }

        [Fact]
        public void PrizeDrawIsFixedForARunAndNightAndHoldsThreeAtMost()
        {
            var pool = new[] { "a", "b", "c", "d", "e", "a" };
            var drawn = RelicPrize.Draw("r1", 1, pool);
            Assert.Equal(3, drawn.Length);
            Assert.Equal(drawn, RelicPrize.Draw("r1", 1, pool.Reverse()));
            Assert.True(RelicPrize.Valid(drawn));
            Assert.Equal(new[] { "a", "b" }, RelicPrize.Draw("r1", 1, new[] { "a", "b" }).OrderBy(x => x));
            Assert.False(RelicPrize.Valid(new[] { "a", " ", "c" }));
            Assert.False(RelicPrize.Valid(null));
        }

        [Fact]
        public void CheckpointRestoresOnlyAWellFormedWagerOfThisRunAndHash()
        {
            Assert.Null(Checkpoint.Read(""));
            Assert.Null(Checkpoint.Read("{\"runID\":"));
            var wager = Offered();
            wager.AcceptCoin(1, 1, _ => { });
            string save = Checkpoint.Attach("{\"runID\":\"r1\",\"hash\":\"h\"}", wager);
            Assert.Equal(save, Checkpoint.Attach(save, wager));
            Assert.Equal("{\"runID\":\"r2\"}", Checkpoint.Attach("{\"runID\":\"r2\"}", wager));
            var record = Checkpoint.Read(save);
            Assert.Equal(Decision.Staked, Checkpoint.Restore(record, "r1", "h").State);
            Assert.Null(Checkpoint.Restore(record, "r2", "h"));
            Assert.Null(Checkpoint.Restore(record, "r1", "other"));
            Assert.Null(Checkpoint.Restore(Checkpoint.Read(save.Replace("\"State\":2", "\"State\":9")), "r1", "h"));
            Assert.Null(Checkpoint.Restore(Checkpoint.Read(save.Replace("\"Kind\":0", "\"Kind\":1")), "r1", "h"));
        }

        [Fact]
        public void WallHookRefusesAMethodWithoutExactlyOneHitpointWrite()
        {
            var transpiler = typeof(WallHit).GetMethod("Transpiler", BindingFlags.Static | BindingFlags.NonPublic);
            var store = new CodeInstruction(OpCodes.Stfld, typeof(WallManager).GetField("m_Hitpoints", BindingFlags.NonPublic | BindingFlags.Instance));
            IEnumerable<CodeInstruction> Patch(params CodeInstruction[] il)
                => ((IEnumerable<CodeInstruction>)transpiler.Invoke(null, new object[] { il })).ToList();
            Assert.Equal(3, Patch(store).Count());
            var twice = Assert.Throws<TargetInvocationException>(() => Patch(store, store));
            Assert.IsType<InvalidOperationException>(twice.InnerException);
        }
    }
}
