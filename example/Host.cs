/*
 * Builds a game session from scratch and drives it from text commands. The constructor points
 * Debug and the game version at the given values, boots the game's managers and screens, loads the
 * plug-in DLL through the Chainloader, then runs one frame. Run turns one line into a command word
 * and an optional argument, calls the matching manager method, then steps one frame; commands that
 * only read or wait return before that step. Show and Status turn the open overlay tree and the
 * main counters into text. The constructor must run before Run, Show or Status, since Boot creates
 * every instance they read.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Tavern;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace HoldTheLine.Example
{
    /// <summary>
    /// Starts the stand-in game, loads the plug-in as BepInEx would, and runs one command a line,
    /// each followed by a frame.
    /// </summary>
    public sealed class Host
    {
        private readonly TextWriter output;

        /// <summary>
        /// Boot has to come before the plug-in load so the plug-in finds GameManager.Instance and
        /// the other managers already set; the frame step comes last.
        /// </summary>
        public Host(string gameVersion, string saveFolder, TextWriter output)
        {
            this.output = output;
            Debug.Output = output;
            Application.version = gameVersion;
            GameManager.Boot(saveFolder);
            // The DLL is looked up beside this program's own files (AppContext.BaseDirectory), so
            // the working directory does not matter.
            Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "HoldTheLine.dll"));
            Scene.Step();
        }

        /// <summary>Runs one command; false after quit.</summary>
        public bool Run(string line)
        {
            // Split with a count of 2 keeps everything after the first space as the argument, so
            // "newgame my run" passes "my run"; trimming first makes an all-blank line the empty
            // command.
            var parts = line.Trim().Split(' ', 2);
            // Without an argument arg is "", which makes the number parses throw FormatException
            // and lands in the catch below.
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            try
            {
                switch (parts[0])
                {
                    // A blank line returns before the frame step and so changes nothing.
                    case "": return true;
                    case "newgame": GameManager.Instance.NewGame(arg); break;
                    case "coins": ResourceManager.Instance.SetCoins(int.Parse(arg)); break;
                    case "promote": CityManager.Instance.TriggerCityEvent(CityEvent.WALLS_PROMOTED); break;
                    // Phase and MoveDirection parse ignoring case ("night" works); GameState below
                    // is case-sensitive and needs e.g. "RUNNING". An unknown name throws
                    // ArgumentException.
                    case "phase": DaytimeManager.Instance.SetPhase(Enum.Parse<Phase>(arg, true)); break;
                    case "fight": CombatManager.Instance.StartCombat(int.Parse(arg)); break;
                    case "kill": CombatManager.Instance.EndCombat(); break;
                    // Floats parse with the invariant culture, so "2.5" reads as 2.5 on any
                    // locale; the int.Parse calls use the current culture.
                    case "hit": WallManager.Instance.WallGetsHit(float.Parse(arg, CultureInfo.InvariantCulture)); break;
                    case "nextday": GameManager.Instance.NextDay(); break;
                    case "state": GameManager.Instance.SetState(Enum.Parse<GameState>(arg)); break;
                    // wait advances time by the given seconds itself and returns, skipping the
                    // extra frame step.
                    case "wait": Scene.Run(float.Parse(arg, CultureInfo.InvariantCulture)); return true;
                    // Find throws ArgumentException when no shown panel has that path, so a bad
                    // target is reported as a failed command.
                    case "click": EventSystem.current.Click(Find(arg).gameObject); break;
                    case "move": EventSystem.current.Move(Enum.Parse<MoveDirection>(arg, true)); break;
                    // Boot makes the current input module an InputSystemUIInputModule; if it were
                    // replaced, the cast would throw InvalidCastException, which the catch does
                    // not take.
                    case "submit": ((InputSystemUIInputModule)EventSystem.current.currentInputModule).Submit(); break;
                    // Any argument other than "left" presses the right shortcut.
                    case "shortcut": GamepadManager.Instance.Press(arg == "left" ? "Overlay/Left" : "Overlay/Right"); break;
                    // Not forced, so an overlay marked as not closable, such as the game-over
                    // screen, stays open.
                    case "back": OverlayManager.Instance.Cancel(false); break;
                    case "own": RelicManager.Instance.AddRelic(arg); break;
                    case "save": GameManager.Instance.Save(); break;
                    // Reads the game save and applies it; with no save it throws
                    // FileNotFoundException, an IOException, which is reported.
                    case "load": GameDataManager.Instance.PositionWorldBuildings(); break;
                    case "tavern": TavernSaveManager.Instance.Load(); break;
                    // show and status write and return before the frame step, so looking at the
                    // state never advances it.
                    case "show": output.Write(Show()); return true;
                    case "status": output.WriteLine(Status()); return true;
                    case "quit": return false;
                    // The whole line is echoed back, and no frame runs.
                    default: output.WriteLine("Unknown command: " + line); return true;
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IOException || e is NullReferenceException)
            {
                output.WriteLine($"{parts[0]} failed: {e.Message}");
            }
            // Reached after every command that acted, including one that threw partway, so
            // whatever it changed still gets a frame.
            Scene.Step();
            return true;
        }

        /// <summary>A path below one of the open overlay's panels, e.g. Buttons/Cancel.</summary>
        private static Transform Find(string path)
            => OverlayManager.Instance.Shown().Select(t => t.Find(path)).FirstOrDefault(t => t != null)
                ?? throw new ArgumentException("Nothing to click at " + path);

        /// <summary>The open overlay as a player sees it: active objects, texts, buttons, the selection.</summary>
        public static string Show()
        {
            var text = new StringBuilder();
            void Write(Transform t, int depth)
            {
                // activeSelf tests only the object's own flag; returning here skips its whole
                // subtree too.
                if (!t.gameObject.activeSelf) return;
                text.Append(' ', depth * 2).Append(t.name);
                // A TMP_Text label wins over a legacy Text on the same object.
                var label = t.GetComponent<TMP_Text>()?.text ?? t.GetComponent<Text>()?.text;
                // Newlines become " | " so each object stays on one output line: "Title\nBody"
                // prints as "Title | Body".
                if (!string.IsNullOrEmpty(label)) text.Append(": \"").Append(label.Replace("\n", " | ")).Append('"');
                var button = t.GetComponent<Selectable>();
                // A Selectable prints [enabled] only when it is both active and interactable.
                if (button != null) text.Append(button.IsActive() && button.IsInteractable() ? " [enabled]" : " [disabled]");
                if (ReferenceEquals(EventSystem.current.currentSelectedGameObject, t.gameObject)) text.Append(" <selected>");
                text.AppendLine();
                // Children in sibling order, depth-first, two spaces deeper each level.
                for (int i = 0; i < t.childCount; i++) Write(t.GetChild(i), depth + 1);
            }
            // Shown yields nothing while the overlay is closed, which leaves text empty.
            foreach (var panel in OverlayManager.Instance.Shown()) Write(panel, 0);
            return text.Length == 0 ? "(no overlay open)\n" : text.ToString();
        }

        public static string Status()
        {
            var day = DaytimeManager.Instance;
            // Any phase that is neither morning nor day prints as night. Relics walk the whole
            // catalogue and keep the owned identifiers, so they print in catalogue order, not the
            // order they were gained; names are GetIdentifier values, which can differ from the
            // catalogue key (GildedCup's is GildedCupOld).
            return $"Coins {ResourceManager.Instance.GetCoins()}, day {day.CurrentDay()}, " +
                $"{(day.IsMorning() ? "morning" : day.IsDay() ? "day" : "night")}, wall {WallManager.Instance.GetWallHitpoints()} HP, " +
                $"relics: {string.Join(", ", AddressablesManager.Instance.GetAllRelics().Values.Select(r => r.GetIdentifier()).Where(RelicManager.Instance.HasRelic))}";
        }
    }
}
