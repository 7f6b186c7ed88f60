// Stand-in for the game (SuperFantasyKingdom, .Tavern): its managers on plain state (coins, day
// and phase, combat, the castle wall, city events, relics, saves in a folder) and a small relic
// catalogue of invented names. The methods the plug-in patches keep the shapes its hooks look for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using SuperFantasyKingdom.Tavern;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace SuperFantasyKingdom
{
    public enum GameState { MAIN_MENU, LOADING_DATA, RUNNING, MAIN_LOOT, GAMEWON, LOST }
    public enum CityEvent { WALLS_BUILT, WALLS_PROMOTED, WALLS_PROMOTED_ADAMANT }
    public enum ResourceType { COINS, WOOD, STONE }
    public enum Races { NO_RACE, HUMAN, ELF, DWARF }
    public enum Phase { Morning, Day, Night }

    /// <summary>What a save holds.</summary>
    public class GameData
    {
        public string runID, hash;
        public int day, coins;
        public Phase phase;
        public float wallHitpoints;
        public List<CityEvent> cityEvents = new List<CityEvent>();
        public List<string> relics = new List<string>();
    }

    public class GameManager
    {
        public static GameManager Instance { get; private set; }
        public static event Action OnGameInit;
        /// <summary>Raised with the new state before the state changes.</summary>
        public static event Action<GameState> BeforeStateChange;
        private GameState state = GameState.MAIN_MENU;

        /// <summary>Starts the game with its managers and screens; saves go to saveFolder.</summary>
        public static void Boot(string saveFolder)
        {
            Scene.Clear();
            Instance = new GameManager();
            GameDataManager.Instance = new GameDataManager();
            SaveManager.Instance = new SaveManager(saveFolder);
            TavernSaveManager.Instance = new TavernSaveManager();
            DaytimeManager.Instance = new DaytimeManager();
            CombatManager.Instance = new CombatManager();
            WallManager.Instance = new WallManager();
            CityManager.Instance = new CityManager();
            UIManager.Instance = new UIManager();
            DialogueManager.Instance = new DialogueManager();
            ResourceManager.Instance = new ResourceManager();
            StatisticsManager.Instance = new StatisticsManager();
            AlertManager.Instance = new AlertManager();
            RelicManager.Instance = new RelicManager();
            AddressablesManager.Instance = new AddressablesManager();
            RaceManager.Instance = new RaceManager();
            RaceDataManager.Instance = new RaceDataManager();
            UnitManager.Instance = new UnitManager();
            SettingsManager.Instance = new SettingsManager();
            PauseMenuManger.Instance = new PauseMenuManger();
            var events = new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule), typeof(PlayerInput));
            EventSystem.current = events.GetComponent<EventSystem>();
            EventSystem.current.currentInputModule = events.GetComponent<InputSystemUIInputModule>();
            GamepadManager.Instance = new GamepadManager(events.GetComponent<PlayerInput>());
            OverlayManager.Instance = new OverlayManager();
        }

        public GameState GetGameState() => state;
        public bool IsGameRunning() => state == GameState.RUNNING;
        public bool IsGameOver() => state == GameState.GAMEWON || state == GameState.LOST;
        public bool IsUnloading() => state == GameState.LOADING_DATA;

        /// <summary>Victory and defeat open the game-over screen.</summary>
        public void SetState(GameState next)
        {
            BeforeStateChange?.Invoke(next);
            state = next;
            if (IsGameOver()) OverlayManager.Instance.OpenGameOver(next == GameState.LOST);
        }

        public void NewGame(string run)
        {
            OverlayManager.Instance.CloseOverlay(true);
            GameDataManager.Instance.Use(new GameData
            {
                runID = run, hash = Guid.NewGuid().ToString("N"), day = 1, wallHitpoints = WallManager.MaxHitpoints,
                cityEvents = { CityEvent.WALLS_BUILT },
            });
            OnGameInit?.Invoke();
        }

        /// <summary>After the night the world resets: it loads, then the next morning starts.</summary>
        public void NextDay()
        {
            SetState(GameState.LOADING_DATA);
            CombatManager.Instance = new CombatManager();
            DaytimeManager.Instance.day++;
            DaytimeManager.Instance.phase = Phase.Morning;
            SetState(GameState.RUNNING);
        }

        public void Save()
        {
            var saves = SaveManager.Instance;
            saves.Save(saves.GamePath, JsonConvert.SerializeObject(GameDataManager.Instance.Capture()), true);
            saves.Save(saves.GamePath.Replace("_game", "_stats"),
                JsonConvert.SerializeObject(new { StatisticsManager.Instance.coinsEarned }), false);
        }
    }

    public class GameDataManager
    {
        public static GameDataManager Instance { get; internal set; }
        private GameData m_GameData;

        public string GetRunID() => m_GameData?.runID;

        /// <summary>The world load: reads the game save and sets the world up from it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PositionWorldBuildings()
        {
            var text = SaveManager.Instance.Load(SaveManager.Instance.GamePath);
            Use(JsonConvert.DeserializeObject<GameData>(text ?? throw new FileNotFoundException("No game save.")));
        }

        internal void Use(GameData data)
        {
            m_GameData = data;
            ResourceManager.Instance.coins = data.coins;
            DaytimeManager.Instance.day = data.day;
            DaytimeManager.Instance.phase = data.phase;
            WallManager.Instance.Rebuild(data.wallHitpoints);
            CityManager.Instance.events = new HashSet<CityEvent>(data.cityEvents);
            RelicManager.Instance.owned = new List<string>(data.relics);
            CombatManager.Instance = new CombatManager();
            GameManager.Instance.SetState(GameState.RUNNING);
        }

        internal GameData Capture()
        {
            m_GameData.coins = ResourceManager.Instance.GetCoins();
            m_GameData.day = DaytimeManager.Instance.CurrentDay();
            m_GameData.phase = DaytimeManager.Instance.phase;
            m_GameData.wallHitpoints = WallManager.Instance.GetWallHitpoints();
            m_GameData.cityEvents = CityManager.Instance.events.ToList();
            m_GameData.relics = new List<string>(RelicManager.Instance.owned);
            return m_GameData;
        }
    }

    public class SaveManager
    {
        public static SaveManager Instance { get; internal set; }
        private readonly string folder;
        internal SaveManager(string folder) { this.folder = folder; Directory.CreateDirectory(folder); }
        public string GamePath => Path.Combine(folder, "slot0_game");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Load(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameData LoadGameData()
            => JsonConvert.DeserializeObject<GameData>(Load(GamePath) ?? throw new FileNotFoundException("No game save."));

        /// <summary>Writes the text; with backup the earlier file is kept beside it as .bak.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save(string path, string text, bool backup)
        {
            if (backup && File.Exists(path)) File.Copy(path, path + ".bak", true);
            File.WriteAllText(path, text);
        }
    }

    public class DaytimeManager
    {
        public static DaytimeManager Instance { get; internal set; }
        internal int day;
        internal Phase phase;
        public int CurrentDay() => day;
        public bool IsMorning() => phase == Phase.Morning;
        public bool IsDay() => phase == Phase.Day;
        public bool IsNight() => phase == Phase.Night;
        public void SetPhase(Phase next) => phase = next;
    }

    public class CombatManager
    {
        public static CombatManager Instance { get; internal set; }
        private bool fighting, over;
        private int monsters;
        public bool IsCombat() => fighting;
        public bool IsCombatOver() => over;
        public int CurrentMonstersAmount() => monsters;
        public void StartCombat(int monsterCount) { fighting = true; over = false; monsters = monsterCount; }
        /// <summary>The last monster falls.</summary>
        public void EndCombat() { fighting = false; over = true; monsters = 0; }
    }

    public class WallManager
    {
        public static WallManager Instance { get; internal set; }
        internal const float MaxHitpoints = 100f;
        private float m_Hitpoints = MaxHitpoints;
        public bool HasWall() => m_Hitpoints > 0f;
        public float GetWallHitpoints() => m_Hitpoints;
        internal void Rebuild(float hitpoints) => m_Hitpoints = hitpoints;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WallGetsHit(float damage)
        {
            m_Hitpoints = Mathf.Max(0f, m_Hitpoints - damage);
        }
    }

    public class CityManager
    {
        public static CityManager Instance { get; internal set; }
        internal HashSet<CityEvent> events = new HashSet<CityEvent>();
        public bool DidCityEventHappen(CityEvent cityEvent) => events.Contains(cityEvent);
        public void TriggerCityEvent(CityEvent cityEvent) => events.Add(cityEvent);
    }

    public class UIManager
    {
        public static UIManager Instance { get; internal set; }
        internal bool hudShown = true;
        /// <summary>The world takes input only while no overlay is open.</summary>
        public bool IsWorldInteractable() => !OverlayManager.Instance.IsOpen();
        public void HideUI(bool showHud, bool instant) => hudShown = showHud;
    }

    public class DialogueManager
    {
        public static DialogueManager Instance { get; internal set; }
        public bool IsInDialogue() => false;
    }

    public class PauseMenuManger
    {
        public static PauseMenuManger Instance { get; internal set; }
        public bool InMenu() => false;
    }

    public class SettingsManager
    {
        public static SettingsManager Instance { get; internal set; }
        public float GetUIScaling() => 1f;
    }

    public class ResourceManager
    {
        public static ResourceManager Instance { get; internal set; }
        internal int coins;
        public int GetCoins() => coins;
        public void SetCoins(int amount) => coins = amount;
        public void AddToCoins(int amount) => coins += amount;
        /// <summary>Would refresh the resource bar; there is none to draw.</summary>
        public void ResourceAmountChanged(ResourceType type) { }
    }

    public class StatisticsManager
    {
        public static StatisticsManager Instance { get; internal set; }
        internal int coinsEarned;
        public void AddCoins(int amount) => coinsEarned += amount;
    }

    public class AlertManager
    {
        public static AlertManager Instance { get; internal set; }
        public void DisplayMessage(string title, string text) => Debug.Log($"[Alert] {title}: {text}");
    }

    public class GamepadManager
    {
        public static GamepadManager Instance { get; internal set; }
        private readonly PlayerInput player;
        private readonly InputDevice keyboard = new InputDevice("Keyboard");
        private readonly Gamepad gamepad = new Gamepad("XInputControllerWindows");
        private GameObject toSelect;

        internal GamepadManager(PlayerInput player)
        {
            this.player = player;
            foreach (var (name, key, button) in new[] { ("Overlay/Left", "q", "leftShoulder"), ("Overlay/Right", "e", "rightShoulder") })
            {
                var action = new InputAction(name);
                action.AddBinding("<Keyboard>/" + key, "Keyboard&Mouse", keyboard);
                action.AddBinding("<Gamepad>/" + button, "Gamepad", gamepad);
                player.actions.actions.Add(action);
            }
            player.SwitchCurrentControlScheme("Keyboard&Mouse", keyboard);
        }
        public PlayerInput GetPlayerInput() => player;
        public void SetGameObjectToSelect(GameObject target, bool select) => toSelect = target;
        /// <summary>No button art ships with the stand-in, so callers fall back to text.</summary>
        public Sprite GetButtonPrompt(string path, bool alternative) => null;
        /// <summary>A gamepad button press: the player is on the gamepad scheme from then on.</summary>
        public void Press(string action)
        {
            player.SwitchCurrentControlScheme("Gamepad", gamepad);
            player.actions.FindAction(action, true).Perform();
        }
    }

    public class RelicData : UnityEngine.Object
    {
        internal string identifier, title, relatedUnit;
        internal bool law, racial, cartographer;
        internal Races kingdom;
        internal int level;
        public string GetIdentifier() => identifier;
        public string GetTitle() => title;
        public bool IsLaw() => law;
        public bool IsRacial() => racial;
        public bool SoldAtCartographer() => cartographer;
        public Races GetKingdom() => kingdom;
        public int GetRequiredKingdomLevel() => level;
        public string GetRelatedUnit() => relatedUnit;
    }

    public class AddressablesManager
    {
        public static AddressablesManager Instance { get; internal set; }
        private readonly Dictionary<string, RelicData> relics = new Dictionary<string, RelicData>();

        internal AddressablesManager()
        {
            void Add(string name, string title, Action<RelicData> set = null)
            {
                var relic = new RelicData { name = name, identifier = name, title = title };
                set?.Invoke(relic);
                relics[name] = relic;
            }
            Add("IronHorseshoe", "Iron Horseshoe");
            Add("LuckyCoin", "Lucky Coin");
            Add("OldLantern", "Old Lantern");
            Add("StoneIdol", "Stone Idol");
            Add("SilverBell", "Silver Bell");
            Add("SoldierBanner", "Soldier Banner", r => r.relatedUnit = "Soldier");
            Add("ArcherQuiver", "Archer Quiver", r => r.relatedUnit = "Archer");
            Add("DragonEgg", "Dragon Egg");
            Add("GildedCup", "Gilded Cup", r => r.identifier = "GildedCupOld");
            Add("LawOfTithes", "Law of Tithes", r => r.law = true);
            Add("ElvenBow", "Elven Bow", r => r.racial = true);
            Add("StarChart", "Star Chart", r => r.cartographer = true);
            Add("DwarfHammer", "Dwarf Hammer", r => r.kingdom = Races.DWARF);
            Add("CrownJewel", "Crown Jewel", r => r.level = 3);
            Add("WarDrum", "War Drum");
        }
        public Dictionary<string, RelicData> GetAllRelics() => relics;
        public RelicData GetRelic(string id) => relics.Values.FirstOrDefault(r => r.GetIdentifier() == id);
    }

    public class RelicManager
    {
        public static RelicManager Instance { get; internal set; }
        internal List<string> owned = new List<string>();
        private readonly HashSet<string> locked = new HashSet<string> { "WarDrum" };
        public bool HasRelic(string id) => owned.Contains(id);
        public bool IsUnlocked(string id) => !locked.Contains(id);
        public bool CanAddRelic(string id) => AddressablesManager.Instance.GetRelic(id) != null && !HasRelic(id);
        public RelicData AddRelic(string id)
        {
            if (!CanAddRelic(id)) return null;
            owned.Add(id);
            return AddressablesManager.Instance.GetRelic(id);
        }
    }

    public class RaceManager
    {
        public static RaceManager Instance { get; internal set; }
        public Races GetRace() => Races.HUMAN;
    }

    public class RaceDataManager
    {
        public static RaceDataManager Instance { get; internal set; }
        public int GetKingdomLevel() => 1;
    }

    public class Unit
    {
        private readonly string[] relatedRelics;
        internal Unit(params string[] relatedRelics) { this.relatedRelics = relatedRelics; }
        public IEnumerable<string> GetRelatedRelics() => relatedRelics;
    }

    public class UnitManager
    {
        public static UnitManager Instance { get; internal set; }
        private readonly List<Unit> units = new List<Unit> { new Unit("SoldierBanner") };
        public List<Unit> GetAllUnits() => units;
    }
}

namespace SuperFantasyKingdom.Tavern
{
    public class TavernSaveManager
    {
        public static TavernSaveManager Instance { get; internal set; }

        /// <summary>The tavern load: reads the game data and the world resumes from it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load() => GameDataManager.Instance.Use(SaveManager.Instance.LoadGameData());
    }
}
