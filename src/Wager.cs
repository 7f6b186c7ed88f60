/*
 * Runs a wager that the wall takes no damage in the coming battle, staked in coins for either a
 * coin payout or a choice of relics. Each Wager is one run-and-day record that moves from Offered
 * to Passed or Staked, then to Lost, Paid or RelicWon. CoinTerms sets coin stakes and RelicPrize
 * picks relic choices. The WallHit patch reports each write of the wall's hit points to
 * Plugin.Current. Won relic prizes wait in Unclaimed until Claim grants one, and StakeShortcutHint
 * shows the input that places a stake.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SuperFantasyKingdom;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.DualShock;
using UnityEngine.InputSystem.UI;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace HoldTheLine {
    /// <summary>
    /// Shows an action's binding for the player's current control scheme, as a gamepad sprite or as
    /// bracketed text.
    /// </summary>
    internal sealed class StakeShortcutHint {
        private readonly GameObject hint;
        private readonly TMP_Text label;
        private readonly Image glyph;
        private InputControl displayedControl;
        private string displayedPath;
        /// <summary>
        /// The last shown control, index and path; -1 makes the first refresh redraw.
        /// </summary>
        private int displayedIndex = -1;
        internal StakeShortcutHint(GameObject hint, TMP_Text label, Image glyph) {
            this.hint = hint;
            this.label = label;
            this.glyph = glyph;
            hint.SetActive(false);
        }
        /// <summary>
        /// Uses the first control of the enabled action that is on one of the player's devices and
        /// whose binding fits the scheme, and returns whether the hint is shown. A null player or
        /// empty scheme hides it.
        /// </summary>
        internal bool Refresh(InputAction action, PlayerInput player, GamepadManager pad, bool available) {
            var scheme = player?.currentControlScheme;
            if (action != null && action.enabled && !string.IsNullOrEmpty(scheme)) {
                var group = InputBinding.MaskByGroup(scheme);
                foreach (var control in action.controls) {
                    if (!player.devices.Contains(control.device)) continue;
                    var index = action.GetBindingIndexForControl(control);
                    if (index < 0) continue;
                    var binding = action.bindings[index];
                    // A binding with no groups fits every scheme.
                    if (!string.IsNullOrEmpty(binding.groups) && !group.Matches(binding)) continue;
                    var path = binding.effectivePath;
                    // Redraws only when the control, index or effective path changes, so a runtime
                    // rebind is still picked up.
                    if (!ReferenceEquals(displayedControl, control) || displayedIndex != index || displayedPath != path) {
                        displayedControl = control;
                        displayedIndex = index;
                        displayedPath = path;
                        // Only DualShock pads, plain Gamepad layouts and XInput-based layouts get
                        // sprites; every other device falls back to text.
                        var gamepad = control.device is DualShockGamepad
                            || control.device is Gamepad && (control.device.layout == "Gamepad" || InputSystem.IsFirstLayoutBasedOnSecond(control.device.layout, "XInputController"));
                        glyph.sprite = gamepad ? pad.GetButtonPrompt(path, false) : null;
                        glyph.enabled = glyph.sprite != null;
                        label.text = glyph.enabled ? "" : "[" + action.GetBindingDisplayString(index) + "]";
                    }
                    // Colour is set outside the cache check because availability can change while
                    // the binding stays the same.
                    var color = available ? Color.white : new Color(0.62f, 0.59f, 0.55f);
                    glyph.color = color;
                    label.color = color;
                    hint.SetActive(true);
                    return true;
                }
            }
            // Clearing the cached control makes the next successful call redraw.
            displayedControl = null;
            hint.SetActive(false);
            return false;
        }
    }

    internal static class CoinTerms {
        /// <summary>
        /// The stake is the triangular number profit(profit+1)/2 and the total returned is stake
        /// plus profit; for profit 3 the stake is 6 and the total 9. Profit below 1, or a total
        /// past int.MaxValue, returns false with zeros.
        /// </summary>
        internal static bool Quote(int profit, out int stake, out int total) {
            stake = total = 0;
            if (profit < 1) return false;
            // The 1L widens the product to long so it cannot overflow before the check.
            var exact = profit * (profit + 1L) / 2;
            if (exact + profit > int.MaxValue) return false;
            stake = (int)exact;
            total = stake + profit;
            return true;
        }
    }

    internal sealed class RelicPrize {
        public int Night { get; set; }
        public string[] Choices { get; set; }

        /// <summary>
        /// Ranks each distinct id by the hex text of SHA-256 over "run/day/id" and keeps the first
        /// three, so the same run and day always give the same choices. With fewer than three
        /// eligible ids the array is shorter.
        /// </summary>
        internal static string[] Draw(string run, int day, IEnumerable<string> eligible) {
            using (var hash = SHA256.Create()) {
                return eligible.Distinct(StringComparer.Ordinal)
                    .OrderBy(id => BitConverter.ToString(hash.ComputeHash(
                        Encoding.UTF8.GetBytes(run + "/" + day.ToString(CultureInfo.InvariantCulture) + "/" + id))),
                        StringComparer.Ordinal)
                    .Take(3).ToArray();
            }
        }
        internal static bool Valid(string[] choices) =>
            choices != null && choices.Length == 3 && choices.All(id => !string.IsNullOrWhiteSpace(id)) && choices.Distinct().Count() == 3;
    }

    internal enum Decision { Offered, Passed, Staked, Lost, Paid, RelicWon }
    internal enum WagerKind { Coin, Relic }

    internal sealed class Wager {
        internal const int RelicCost = 20;
        public string Run { get; set; }
        public int Day { get; set; }
        public Decision State { get; set; }
        public int Stake { get; set; } = 1;
        public int Payout { get; set; } = 3;
        public WagerKind Kind { get; set; }
        public string[] Choices { get; set; }
        /// <summary>
        /// Open hands this same list on to later days of the same run.
        /// </summary>
        public List<RelicPrize> Unclaimed { get; set; } = new List<RelicPrize>();

        internal bool Matches(string run, int day) => Run == run && Day == day;
        /// <summary>
        /// An offer needs a run, a positive day, a wall and a time before battle. A day already
        /// decided is refused, but a still-Offered wager for that day may be offered again.
        /// </summary>
        internal static bool CanOffer(Wager previous, string run, int day, bool hasWall, bool beforeBattle) =>
            !string.IsNullOrEmpty(run) && day > 0 && hasWall && beforeBattle
            && (previous?.Matches(run, day) != true || previous.State == Decision.Offered);

        internal static Wager Open(Wager previous, string run, int day) {
            // Reopening the same run and day keeps the existing record and its state.
            if (previous?.Matches(run, day) == true) return previous;
            return new Wager { Run = run, Day = day, Unclaimed = previous?.Run == run ? previous.Unclaimed : new List<RelicPrize>() };
        }

        internal bool AcceptCoin(int profit, int coins, Action<int> changeCoins) {
            // Refuses when the quote fails, the coins don't cover the stake, coins plus profit
            // would pass int.MaxValue, or the wager is no longer Offered.
            if (!CoinTerms.Quote(profit, out var stake, out var total) || coins < stake
                || (long)coins + profit > int.MaxValue || State != Decision.Offered) return false;
            // Payout includes the stake taken now, so a win turns 6 paid into 9 returned.
            Stake = stake; Payout = total; Kind = WagerKind.Coin;
            return Charge(changeCoins);
        }
        internal bool AcceptRelic(string[] choices, int coins, Action<int> changeCoins) {
            if (State != Decision.Offered || coins < RelicCost || !RelicPrize.Valid(choices)) return false;
            // The clone keeps later changes to the caller's array out of the prize.
            Stake = RelicCost; Payout = 0; Kind = WagerKind.Relic; Choices = (string[])choices.Clone();
            return Charge(changeCoins);
        }
        private bool Charge(Action<int> changeCoins) { changeCoins(-Stake); State = Decision.Staked; return true; }
        internal void Pass() { if (State == Decision.Offered) State = Decision.Passed; }
        /// <summary>
        /// Any drop in hit points while staked loses the wager at once.
        /// </summary>
        internal void Hit(float previous, float remaining) {
            if (State == Decision.Staked && remaining < previous) State = Decision.Lost;
        }
        /// <summary>
        /// Only a staked wager settles; a relic win stores this night's choices as a prize, and a
        /// coin win pays Payout.
        /// </summary>
        internal bool Finish(bool survived, Action<int> changeCoins) {
            if (State != Decision.Staked) return false;
            if (!survived) { State = Decision.Lost; return false; }
            if (Kind == WagerKind.Relic) { Unclaimed.Add(new RelicPrize { Night = Day, Choices = Choices }); State = Decision.RelicWon; }
            else { changeCoins(Payout); State = Decision.Paid; }
            return true;
        }
        // Remove, grant, restore on failure. Never drop a selected prize silently.
        internal bool Claim(RelicPrize prize, string id, Func<string, bool> grant) {
            // Remove matches by reference, so the prize must be the object held in Unclaimed.
            if (prize == null || !prize.Choices.Contains(id) || !Unclaimed.Remove(prize)) return false;
            if (grant(id)) return true;
            // A failed grant puts the prize back at the front, not at its old position.
            Unclaimed.Insert(0, prize); return false;
        }
    }

    // Records that the unmodified public wall loss wrote are a hit. The transpiler
    // observes without changing the arithmetic or any public member.
    [HarmonyPatch(typeof(WallManager), "WallGetsHit")]
    internal static class WallHit {
        /// <summary>
        /// Inserts a call to Observe just before the single store into m_Hitpoints. It throws
        /// instead of patching if the field is missing or stored more or fewer than once.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            var il = instructions.ToList();
            var hp = typeof(WallManager).GetField("m_Hitpoints", BindingFlags.NonPublic | BindingFlags.Instance)
                ?? throw new MissingFieldException(typeof(WallManager).FullName, "m_Hitpoints");
            var writes = il.FindAll(i => i.StoresField(hp));
            if (writes.Count != 1) throw new InvalidOperationException("Expected one HP write in WallGetsHit. Wagers disabled.");
            var write = writes[0];
            // Moving the store's labels to the inserted ldarg.0 makes branches that jumped to the
            // store run Observe too.
            var self = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(write);
            // The stack holds the wall and the new value; Observe takes that value and a second
            // copy of the wall and returns the value, leaving the store's operands as they were.
            il.InsertRange(il.IndexOf(write), new[] { self, new CodeInstruction(OpCodes.Call,
                typeof(WallHit).GetMethod(nameof(Observe), BindingFlags.Static | BindingFlags.NonPublic)
                    ?? throw new MissingMethodException(nameof(WallHit), nameof(Observe))) });
            return il;
        }
        /// <summary>
        /// This runs before the store, so GetWallHitpoints reads the wall before the new value is
        /// written and is passed as previous.
        /// </summary>
        private static float Observe(float remaining, WallManager wall) { Plugin.Current?.Hit(wall.GetWallHitpoints(), remaining); return remaining; }
    }
}
